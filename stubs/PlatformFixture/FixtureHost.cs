// Part of the Renlato platform stand-in (see Program.cs): the real platform can't be had here.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PlatformFixture;

/// <summary>Hosts the stand-in: the routes PlatformApi calls, the storage they hand out, and the consent/contact pages.</summary>
public static class FixtureHost
{
    /// <summary>Starts on 127.0.0.1:<paramref name="port"/> (0 picks a free port) with the state seeded from seed.json.</summary>
    public static async Task<(WebApplication App, FixtureState State, int Port)> StartAsync(int port, string[]? args = null)
    {
        var builder = WebApplication.CreateSlimBuilder(args ?? []);
        builder.Logging.ClearProviders();
        if (port >= 0) builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var state = FixtureState.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        Map(app, state);
        await app.StartAsync();
        return (app, state, new Uri(app.Urls.First()).Port);
    }

    private static void Map(WebApplication app, FixtureState state)
    {
        var api = app.MapGroup("/api/v1");
        api.MapPost("/enrollments", (HttpContext http) => Handle(http, state, false, (_, body, origin) => state.Enroll(body, origin)));
        var me = api.MapGroup("/participation");
        me.MapGet("", (HttpContext http) => Handle(http, state, true, (p, _, origin) => state.View(p!, origin)));
        me.MapPost("/consent", (HttpContext http) => Handle(http, state, true, (p, body, origin) => state.Consent(p!, body, origin)));
        me.MapPost("/installed", (HttpContext http) => Handle(http, state, true, (p, _, origin) => state.Installed(p!, origin)));
        me.MapPost("/events", (HttpContext http) => Handle(http, state, true, (p, body, _) => state.Event(p!, body)));
        me.MapPost("/uploads", (HttpContext http) => Handle(http, state, true, (p, body, _) => state.CreateUpload(p!, body)));
        me.MapGet("/uploads/{id}", (HttpContext http, string id) => Handle(http, state, true, (p, _, _) => state.UploadStatus(p!, id)));
        me.MapPost("/uploads/{id}/parts", (HttpContext http, string id) => Handle(http, state, true, (p, body, origin) => state.GrantPart(p!, id, body, origin)));
        me.MapPost("/uploads/{id}/complete", (HttpContext http, string id) => Handle(http, state, true, (p, _, _) => state.CompleteUpload(p!, id)));
        me.MapPost("/submit", (HttpContext http) => Handle(http, state, true, (p, _, origin) => state.Submit(p!, origin)));
        me.MapPost("/notes", (HttpContext http) => Handle(http, state, true, (p, body, origin) => state.Notes(p!, body, origin)));
        me.MapPost("/diagnostics", (HttpContext http) => Handle(http, state, true, (p, body, origin) => state.GrantDiagnostics(p!, body, origin)));

        app.MapPut("/storage/uploads/{id}/{part:int}", async (HttpContext http, string id, int part) =>
        {
            var bytes = await Bytes(http);
            lock (state) return Results.StatusCode(state.PutPart(id, part, http.Request.Headers["x-amz-checksum-sha256"], bytes));
        });
        app.MapPut("/storage/diagnostics/{grant}", async (HttpContext http, string grant) =>
        {
            var bytes = await Bytes(http);
            lock (state) return Results.StatusCode(state.PutDiagnostics(grant, http.Request.Headers["x-amz-checksum-sha256"], bytes));
        });
        app.MapGet("/storage/games/{code}.zip", (string code, long expires) =>
        {
            lock (state)
                return expires < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() || !state.Games.TryGetValue(code, out var zip)
                    ? Results.StatusCode(403) : Results.Bytes(zip, "application/zip");
        });
        app.MapGet("/pages/{name}", (string name) =>
        {
            lock (state)
                return state.Seed.Documents.FirstOrDefault(d => d.Kind == name) is { } document
                    ? Results.Text($"{document.Title}\n\n{document.Body}")
                    : name == "contact" ? Results.Text("Renlato Playtest stand-in: write to the studio that invited you.") : Results.NotFound();
        });
    }

    private static async Task Handle(HttpContext http, FixtureState state, bool session, Func<Participation?, JsonObject, string, JsonObject> action)
    {
        IResult result;
        try
        {
            var body = http.Request.ContentLength > 0 || http.Request.Headers.TransferEncoding.Count > 0
                ? await JsonNode.ParseAsync(http.Request.Body) as JsonObject ?? throw new FixtureError(400, "invalid_request") : [];
            var origin = $"{http.Request.Scheme}://{http.Request.Host}";
            lock (state) result = Results.Json(action(session ? state.Session(http.Request.Headers.Authorization) : null, body, origin));
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException)
        {
            result = Results.Json(new JsonObject { ["error"] = "invalid_request" }, statusCode: 400);
        }
        catch (FixtureError error)
        {
            if (error.RetryAfter is { } seconds) http.Response.Headers.RetryAfter = seconds.ToString();
            result = Results.Json(new JsonObject { ["error"] = error.Code, ["details"] = error.Details }, statusCode: error.Status);
        }
        await result.ExecuteAsync(http);
    }

    private static async Task<byte[]> Bytes(HttpContext http)
    {
        using var buffer = new MemoryStream();
        await http.Request.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }
}
