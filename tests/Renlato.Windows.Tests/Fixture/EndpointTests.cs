using Renlato.Windows.Platform;

namespace Renlato.Windows.Tests.Fixture;

public sealed class EndpointTests
{
    [Theory]
    [InlineData("production", "page", "https://playtest.studio.example/terms", true)]
    [InlineData("production", "page", "http://playtest.studio.example/terms", false)]
    [InlineData("production", "page", "https://user@playtest.studio.example/terms", false)]
    [InlineData("production", "page", "https://games.example/terms", false)]
    [InlineData("production", "game", "https://games.example/download", true)]
    [InlineData("production", "game", "http://games.example/download", false)]
    [InlineData("production", "game", "https://games.example:8443/download", false)]
    [InlineData("production", "game", "https://u:p@games.example/download", false)]
    [InlineData("production", "game", "file:///C:/game.exe", false)]
    [InlineData("production", "storage", "https://storage.studio.example/games/a.zip", true)]
    [InlineData("production", "storage", "https://playtest.studio.example/games/a.zip", false)]
    [InlineData("fixture", "page", "http://127.0.0.1:8080/pages/terms", true)]
    [InlineData("fixture", "page", "http://127.0.0.1:8081/pages/terms", false)]
    [InlineData("fixture", "page", "http://localhost:8080/pages/terms", false)]
    [InlineData("fixture", "storage", "http://127.0.0.1:8080/storage/games/a.zip", true)]
    [InlineData("fixture", "storage", "http://127.0.0.1:8080/api/v1/participation", false)]
    [InlineData("fixture", "storage", "https://storage.studio.example/games/a.zip", false)]
    [InlineData("dev", "page", "http://127.0.0.1:8080/pages/terms", true)]
    [InlineData("dev", "storage", "http://127.0.0.1:8080/storage/games/a.zip", true)]
    public void LinksAreAllowedOnlyWhereTheEndpointSays(string endpoint, string kind, string url, bool allowed)
    {
        // Any endpoint name other than fixture or dev falls back to Production.
        var target = endpoint switch { "fixture" => PlatformEndpoint.Fixture(8080, 9000), "dev" => PlatformEndpoint.Dev(8080), _ => PlatformEndpoint.Production };
        // Any kind other than page or game is checked as a storage URL.
        var result = kind switch { "page" => target.AllowsPageLink(url), "game" => target.AllowsGameLink(url), _ => target.AllowsStorageUrl(url) };
        Assert.Equal(allowed, result);
    }
}
