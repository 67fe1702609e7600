// The Renlato platform stand-in. The real Renlato platform (its API and its storage) can't be had here, so this small
// ASP.NET Core program stands in for it: the routes PlatformApi calls and the storage they hand out, on loopback, with
// real state held in memory (FixtureState) and seeded from seed.json. The app uses it with `--fixture` (127.0.0.1:8080)
// or `--fixture-ports=API:WS`; run it with `dotnet run --project stubs/PlatformFixture [--port=N]` (or ASPNETCORE_URLS).
using PlatformFixture;

var port = args.FirstOrDefault(a => a.StartsWith("--port=", StringComparison.Ordinal)) is { } option ? int.Parse(option[7..])
    : Environment.GetEnvironmentVariable("ASPNETCORE_URLS") is { Length: > 0 } ? -1 : 8080;
var (app, _, bound) = await FixtureHost.StartAsync(port, args);
Console.WriteLine($"Renlato platform stand-in on http://127.0.0.1:{bound}/");
await app.WaitForShutdownAsync();
