using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Renlato.Windows.Platform;

/// <summary>Where and with which headers to PUT one diagnostics package.</summary>
public sealed record DiagnosticsGrant(string Url, JsonObject Headers);

/// <summary>The platform's JSON API and its storage PUTs. After <see cref="EnrollAsync"/> it holds the session token of the participation.</summary>
public sealed class PlatformApi(PlatformEndpoint endpoint, string appVersion, string language)
{
    /// <summary>
    /// Redirects are not followed, so a 3xx surfaces as an http_3xx error rather than resending the
    /// bearer token or a storage PUT elsewhere. There are no cookies: the session travels only in
    /// the Authorization header. The 2-minute timeout covers every request, including part PUTs.
    /// </summary>
    private readonly HttpClient _http = new(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromMinutes(2) };

    public PlatformEndpoint Endpoint { get; } = endpoint;

    public string Language { get; set; } = language;

    public string? SessionToken { get; set; }

    /// <summary>Enters an access code: returns the participation view and keeps its session token.</summary>
    public async Task<JsonObject> EnrollAsync(string accessCode, string installId, CancellationToken ct)
    {
        // Enrollment is sent without the bearer token, even when one is left from an earlier
        // participation.
        var view = await SendAsync(HttpMethod.Post, "api/v1/enrollments", new JsonObject
        {
            ["accessCode"] = accessCode, ["installId"] = installId, ["appVersion"] = appVersion, ["language"] = Language, ["platform"] = "windows",
        }, ct, authorized: false);
        // A 2xx without a non-empty session.token counts as invalid. The token is replaced only on
        // success, so a failed enrollment keeps the old one.
        SessionToken = ViewJson.Text(view["session"]?["token"]) is { Length: > 0 } token ? token : throw new PlatformException("invalid_response");
        return view;
    }

    public Task<JsonObject> ViewAsync(CancellationToken ct) => SendAsync(HttpMethod.Get, "api/v1/participation", null, ct);

    /// <summary>Confirms the consent documents as shown (<c>{kind, version, bodyHash}</c>) and the ticked checkboxes.</summary>
    public Task<JsonObject> ConfirmConsentAsync(JsonArray documents, IReadOnlyList<string> checkboxIds, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "api/v1/participation/consent", new JsonObject
        {
            ["documents"] = documents.DeepClone(), ["checkboxes"] = new JsonArray([.. checkboxIds.Select(id => (JsonNode?)JsonValue.Create(id))]),
        }, ct);

    public Task<JsonObject> ReportInstalledAsync(CancellationToken ct) => SendAsync(HttpMethod.Post, "api/v1/participation/installed", new JsonObject(), ct);

    public Task RecordingEventAsync(string kind, CancellationToken ct) => SendAsync(HttpMethod.Post, "api/v1/participation/events", new JsonObject { ["kind"] = kind }, ct);

    public Task<JsonObject> UploadCreateAsync(string clientSessionId, long size, JsonObject metadata, string recordingContextId, CancellationToken ct,
        JsonObject? audioManifest, JsonObject? device)
    {
        var body = new JsonObject
        {
            ["clientSessionId"] = clientSessionId, ["size"] = size, ["metadata"] = metadata.DeepClone(), ["recordingContextId"] = recordingContextId,
        };
        // Optional parts are omitted, not sent as null.
        if (audioManifest is not null) body["audioManifest"] = audioManifest.DeepClone();
        if (device is not null) body["device"] = device.DeepClone();
        return SendAsync(HttpMethod.Post, "api/v1/participation/uploads", body, ct);
    }

    public Task<JsonObject> UploadStatusAsync(string uploadId, CancellationToken ct) =>
        SendAsync(HttpMethod.Get, $"api/v1/participation/uploads/{Uri.EscapeDataString(uploadId)}", null, ct);

    /// <summary>Asks where to PUT one part: <c>{url, headers}</c>.</summary>
    public Task<JsonObject> UploadPartAsync(string uploadId, int partNumber, string checksumSha256Base64, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, $"api/v1/participation/uploads/{Uri.EscapeDataString(uploadId)}/parts",
            new JsonObject { ["partNumber"] = partNumber, ["checksumSha256"] = checksumSha256Base64 }, ct);

    /// <summary>
    /// Only the first length bytes of buffer are sent, so a buffer larger than the part can be
    /// reused.
    /// </summary>
    public Task PutPartAsync(string url, JsonObject headers, byte[] buffer, int length, CancellationToken ct) => PutAsync(url, headers, buffer, length, ct);

    public Task<JsonObject> UploadCompleteAsync(string uploadId, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, $"api/v1/participation/uploads/{Uri.EscapeDataString(uploadId)}/complete", new JsonObject(), ct);

    public Task<JsonObject> SubmitAsync(CancellationToken ct) => SendAsync(HttpMethod.Post, "api/v1/participation/submit", new JsonObject(), ct);

    public Task<JsonObject> NotesAsync(IReadOnlyDictionary<string, int> answers, string? comment, CancellationToken ct)
    {
        var values = new JsonObject();
        foreach (var (key, value) in answers) values[key] = value;
        // A null comment is sent as JSON null rather than omitted.
        return SendAsync(HttpMethod.Post, "api/v1/participation/notes", new JsonObject { ["answers"] = values, ["comment"] = comment }, ct);
    }

    public async Task<DiagnosticsGrant> DiagnosticsGrantAsync(string clientSessionId, int bytes, string sha256Base64, CancellationToken ct)
    {
        var grant = await SendAsync(HttpMethod.Post, "api/v1/participation/diagnostics",
            new JsonObject { ["clientSessionId"] = clientSessionId, ["bytes"] = bytes, ["checksumSha256"] = sha256Base64 }, ct);
        // Both a headers object and a non-empty url are required; anything else is
        // invalid_response.
        return grant["headers"] is JsonObject headers && ViewJson.Text(grant["url"]) is { Length: > 0 } url
            ? new DiagnosticsGrant(url, headers)
            : throw new PlatformException("invalid_response");
    }

    public Task PutDiagnosticsAsync(DiagnosticsGrant grant, byte[] bytes, CancellationToken ct) => PutAsync(grant.Url, grant.Headers, bytes, bytes.Length, ct);

    private async Task PutAsync(string url, JsonObject headers, byte[] buffer, int length, CancellationToken ct)
    {
        // A server-given URL is checked against the storage origin and path before any bytes
        // leave. These PUTs never carry the bearer token.
        if (!Endpoint.AllowsStorageUrl(url)) throw new PlatformException("invalid_response");
        using var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = new ByteArrayContent(buffer, 0, length) };
        // Content headers such as Content-Type are refused on the request, so they are added to
        // the content instead. Values are not validated.
        foreach (var (name, value) in headers)
            if (!request.Headers.TryAddWithoutValidation(name, ViewJson.Text(value))) request.Content.Headers.TryAddWithoutValidation(name, ViewJson.Text(value));
        using var response = await TransportAsync(request, ct);
        if (!response.IsSuccessStatusCode) throw new PlatformException($"storage_http_{(int)response.StatusCode}", (int)response.StatusCode);
    }

    private async Task<JsonObject> SendAsync(HttpMethod method, string path, JsonObject? body, CancellationToken ct, bool authorized = true)
    {
        // Paths have no leading slash, so they resolve under ApiBase, which ends with "/".
        using var request = new HttpRequestMessage(method, new Uri(Endpoint.ApiBase, path));
        if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        request.Headers.AcceptLanguage.ParseAdd(Language);
        if (authorized && SessionToken is { } token) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await TransportAsync(request, ct);
        var status = (int)response.StatusCode;
        JsonObject? json = null;
        // The body is parsed for errors too. A non-JSON or non-object body leaves json null.
        try { json = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct)) as JsonObject; }
        catch (JsonException) { }
        if (response.IsSuccessStatusCode) return json ?? throw new PlatformException("invalid_response", status);
        // A 401 is always session_expired, whatever the body, and HandleError turns it into a
        // reset. Otherwise the server's error code is used, else e.g. "http_503".
        var code = status == 401 ? "session_expired" : ViewJson.Text(json?["error"]) is { Length: > 0 } error ? error : $"http_{status}";
        // Retry-After may be a delay or a date. A past date clamps to 0, and fractions round up,
        // e.g. 1.2 s becomes 2.
        var retryAfter = response.Headers.RetryAfter is { } header
            ? header.Delta ?? (header.Date is { } date ? date - DateTimeOffset.UtcNow : null) : null;
        throw new PlatformException(code, status)
        {
            Details = json?["details"] as JsonObject,
            RetryAfterSeconds = retryAfter is { } wait ? (int)Math.Ceiling(Math.Max(0, wait.TotalSeconds)) : null,
        };
    }

    private async Task<HttpResponseMessage> TransportAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Transport failures and client timeouts (cancellation while ct is not cancelled) become
        // "network". A cancellation by ct propagates as OperationCanceledException.
        try { return await _http.SendAsync(request, ct); }
        catch (HttpRequestException) { throw new PlatformException("network"); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new PlatformException("network"); }
    }
}
