namespace Renlato.Windows.Platform;

/// <summary>Where the platform is: its API base, its own web pages and its storage, with the link allow-lists.</summary>
public sealed class PlatformEndpoint
{
    private readonly Uri _web;
    private readonly Uri _storage;

    private PlatformEndpoint(Uri apiBase, Uri web, Uri storage, bool isFixture, bool isDev)
    {
        ApiBase = apiBase;
        _web = web;
        _storage = storage;
        IsFixture = isFixture;
        IsDev = isDev;
    }

    /// <summary>
    /// In production the API and the web pages share one origin; storage is on its own host.
    /// </summary>
    public static PlatformEndpoint Production { get; } = new(
        new("https://playtest.studio.example/"), new("https://playtest.studio.example/"), new("https://storage.studio.example/"), false, false);

    /// <summary>The local platform stand-in (stubs/PlatformFixture). Its storage is its own origin under <c>/storage/</c>.
    /// <paramref name="wsPort"/> is the stand-in's WebSocket port, which the app does not use.</summary>
    public static PlatformEndpoint Fixture(int apiPort, int wsPort) => Local(apiPort, isFixture: true);

    /// <summary>A developer's local platform.</summary>
    public static PlatformEndpoint Dev(int port) => Local(port, isFixture: false);

    private static PlatformEndpoint Local(int port, bool isFixture)
    {
        var origin = new Uri($"http://127.0.0.1:{port}/");
        // IsDev is true only for Dev, never for Fixture.
        return new(origin, origin, new Uri(origin, "storage/"), isFixture, !isFixture);
    }

    public Uri ApiBase { get; }

    public bool IsFixture { get; }

    public bool IsDev { get; }

    /// <summary>A page of the platform's own web origin (consent documents, contact).</summary>
    public bool AllowsPageLink(string url) => Parse(url) is { } uri && SameOrigin(uri, _web);

    /// <summary>An external game download page: https, default port, no user info.</summary>
    public bool AllowsGameLink(string url) => Parse(url) is { } uri && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.Host.Length > 0;

    /// <summary>A pre-signed URL on the platform's storage.</summary>
    public bool AllowsStorageUrl(string url) =>
        Parse(url) is { } uri && SameOrigin(uri, _storage) && uri.AbsolutePath.StartsWith(_storage.AbsolutePath, StringComparison.Ordinal);

    /// <summary>
    /// Every allow-list goes through here: absolute http(s) only, with no user info.
    /// </summary>
    private static Uri? Parse(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.UserInfo.Length == 0 && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) ? uri : null;

    /// <summary>
    /// Scheme and port must match exactly, and the host case-insensitively. The path is not part of
    /// the origin.
    /// </summary>
    private static bool SameOrigin(Uri uri, Uri origin) =>
        uri.Scheme == origin.Scheme && uri.Port == origin.Port && string.Equals(uri.Host, origin.Host, StringComparison.OrdinalIgnoreCase);
}
