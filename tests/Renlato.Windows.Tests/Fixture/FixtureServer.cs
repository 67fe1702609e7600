using Microsoft.AspNetCore.Builder;
using PlatformFixture;
using Renlato.Windows.Platform;

namespace Renlato.Windows.Tests.Fixture;

/// <summary>The platform stand-in (stubs/PlatformFixture) hosted in-process on a free 127.0.0.1 port.</summary>
public sealed class FixtureServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private FixtureServer(WebApplication app, FixtureState state, int port)
    {
        _app = app;
        State = state;
        Endpoint = PlatformEndpoint.Fixture(port, 0);
    }

    public static async Task<FixtureServer> StartAsync()
    {
        // Port 0 lets the OS pick a free port; the bound port is returned and used for the
        // endpoint.
        var (app, state, port) = await FixtureHost.StartAsync(0);
        return new FixtureServer(app, state, port);
    }

    public PlatformEndpoint Endpoint { get; }

    /// <summary>The stand-in's in-memory state, so tests can expire sessions, withdraw, read what it received.</summary>
    public FixtureState State { get; }

    /// <summary>
    /// Disposing the app stops the host and frees the port.
    /// </summary>
    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
