using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using PlatformFixture;
using Renlato.Windows.Platform;

namespace Renlato.Windows.Tests.Fixture;

public sealed class PlatformApiTests
{
    [Fact]
    public async Task RejectedCodesShowTheServersTextThenTheRateLimitWithItsWait()
    {
        await using var server = await FixtureServer.StartAsync();
        var api = new PlatformApi(server.Endpoint, "1.0.0", "en");
        for (var attempt = 0; attempt < FixtureState.MaxCodeFailures; attempt++)
        {
            var rejected = await Assert.ThrowsAsync<PlatformException>(() => api.EnrollAsync("ZZ9ZZ9", "install-1", default));
            Assert.True(rejected.IsCodeRejection);
            Assert.Equal(("code_invalid", 404), (rejected.Code, rejected.HttpStatus));
            Assert.Equal("This code is not valid or has expired.", Strings.ErrorMessage(rejected, "en"));
        }
        var limited = await Assert.ThrowsAsync<PlatformException>(() => api.EnrollAsync("STEAM1", "install-1", default));
        Assert.Equal(("rate_limit", 429, (int?)600), (limited.Code, limited.HttpStatus, limited.RetryAfterSeconds));
        Assert.EndsWith("(10 min)", Strings.ErrorMessage(limited, "en"));
        Assert.Null(api.SessionToken);
    }

    [Fact]
    public async Task AnExpiredSessionIsSessionExpiredAndNotRetried()
    {
        await using var server = await FixtureServer.StartAsync();
        var api = new PlatformApi(server.Endpoint, "1.0.0", "en");
        var view = await api.EnrollAsync("steam1", "install-1", default);
        Assert.Equal(view["participationId"]!.GetValue<string>(), (await api.ViewAsync(default))["participationId"]!.GetValue<string>());
        server.State.ExpireSessions();
        var error = await Assert.ThrowsAsync<PlatformException>(() => api.ViewAsync(default));
        Assert.Equal(("session_expired", 401), (error.Code, error.HttpStatus));
        Assert.False(UploadRetryPolicy.IsTransient(error));
    }

    [Fact]
    public async Task AStorageRefusalIsStorageHttpWithItsStatus()
    {
        await using var server = await FixtureServer.StartAsync();
        var api = new PlatformApi(server.Endpoint, "1.0.0", "en");
        var url = new Uri(server.Endpoint.ApiBase, "storage/uploads/u_unknown/1").ToString();
        var error = await Assert.ThrowsAsync<PlatformException>(() => api.PutPartAsync(url, new JsonObject { ["x-amz-checksum-sha256"] = "AA==" }, new byte[4], 4, default));
        Assert.Equal(("storage_http_403", 403), (error.Code, error.HttpStatus));
        Assert.False(UploadRetryPolicy.IsTransient(error));
    }

    [Fact]
    public async Task AClosedPortIsANetworkFailureThatIsRetried()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var api = new PlatformApi(PlatformEndpoint.Fixture(port, 0), "1.0.0", "en") { SessionToken = "token" };
        var error = await Assert.ThrowsAsync<PlatformException>(() => api.ViewAsync(default));
        Assert.Equal(("network", 0), (error.Code, error.HttpStatus));
        Assert.True(UploadRetryPolicy.IsTransient(error));
    }
}
