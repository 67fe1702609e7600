/*
 * Turns command-line arguments into the player's startup settings: an optional link code, the UI
 * language and the platform endpoint. Arguments are scanned twice, first for an access link and
 * then for flags, and the endpoint is settled before the elapsed-offset and test-mode readers,
 * which both receive it.
 */
using Renlato.Windows.Platform;

namespace Renlato.Windows.Desktop;
/// <summary>Options bag for the Desktop player app.</summary>
internal sealed record PlayerOptions(
    PlatformEndpoint Endpoint,
    string Language,
    bool LanguageOverride = false,
    TimeSpan DevElapsedOffset = default,
    string? LinkCode = null,
    bool DevTestMode = false
)
{
    /// <summary>Parse CLI args into a PlayerOptions instance.</summary>
    public static PlayerOptions Parse(string[] args)
    {
        string? link = null;
        foreach (var arg in args)
        {
            if (arg.StartsWith(AccessLink.Scheme, StringComparison.OrdinalIgnoreCase))
            {
                // Only the first argument that starts with the link scheme is used; later ones are
                // ignored.
                if (link is null)
                {
                    link = AccessLink.CodeFromLink(arg);
                }
            }
        }

        // The device language applies unless a valid --lang flag replaces it.
        var language = Strings.DeviceLanguage();
        var languageOverride = false;
        var endpoint = PlatformEndpoint.Production;
        var usesFixture = false;
        var usesLocal = false;
        const int defaultLocalPort = 8090;
        var localPort = defaultLocalPort;
        const int defaultFixturePort = 8080;
        const int defaultFixtureWSPort = 9000;
        var fixturePort = defaultFixturePort;
        var fixtureWSPort = defaultFixtureWSPort;

        foreach (var arg in args)
        {
            if (arg == "--fixture")
            {
                usesFixture = true;
            }
            else if (arg.StartsWith("--fixture-ports=", StringComparison.Ordinal))
            {
                // Explicit ports: "API_PORT:WS_PORT" — validate.
                var pair = arg["--fixture-ports=".Length..].Split(':');
                // For example, "--fixture-ports=8081:9001" sets API port 8081 and WS port 9001; a
                // malformed value keeps the defaults and does not switch on fixture mode.
                if (pair.Length == 2
                    && int.TryParse(pair[0], out var p)
                    && int.TryParse(pair[1], out var w))
                {
                    fixturePort = p;
                    fixtureWSPort = w;
                    usesFixture = true;
                }
            }
            else if (arg == "--local-platform")
            {
                usesLocal = true;
            }
            else if (arg.StartsWith("--local-platform=", StringComparison.Ordinal))
            {
                // A non-numeric port or one outside 1024–65535 is ignored and does not switch on
                // local mode.
                if (int.TryParse(arg["--local-platform=".Length..], out var p) && p is >= 1024 and <= 65535)
                {
                    localPort = p;
                    usesLocal = true;
                }
            }
            else if (arg.StartsWith("--lang=", StringComparison.Ordinal) && arg[7..] is "pt" or "en" or "es")
            {
                // Only pt, en or es pass the check, and a later valid --lang flag overrides an
                // earlier one.
                language = arg[7..];
                languageOverride = true;
            }
        }

        // Fixture mode takes precedence when both modes are requested; with neither, Production
        // stays.
        if (usesFixture)
        {
            endpoint = PlatformEndpoint.Fixture(fixturePort, fixtureWSPort);
        }
        else if (usesLocal)
        {
            endpoint = PlatformEndpoint.Dev(localPort);
        }

        var offset = Platform.DevElapsedOffset.Parse(args, endpoint);

        return new PlayerOptions(
            endpoint,
            language,
            languageOverride,
            offset,
            link,
            Platform.DevTestMode.Parse(args, endpoint)
        );
    }
}
