/*
 * Checks how PlatformApi errors are classified. A storage PUT that the fixture refuses becomes
 * storage_http_403 with HttpStatus 403, and UploadRetryPolicy does not treat it as transient. A
 * connection to a closed port becomes "network" with status 0, and is treated as transient.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Renlato.Windows.Platform;

namespace Renlato.Windows.Tests.Fixture;

public sealed class PlatformApiTests
{
    [Fact]
    public async Task AStorageRefusalIsStorageHttpWithItsStatus()
    {
        await using var server = await FixtureServer.StartAsync();
        var api = new PlatformApi(server.Endpoint, "1.0.0", "en");
        // The upload id in this path is not one the fixture issued, so it refuses the part.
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
        // Binding port 0 and then stopping the listener gives a loopback port that has nothing
        // listening on it.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var api = new PlatformApi(PlatformEndpoint.Fixture(port, 0), "1.0.0", "en") { SessionToken = "token" };
        var error = await Assert.ThrowsAsync<PlatformException>(() => api.ViewAsync(default));
        Assert.Equal(("network", 0), (error.Code, error.HttpStatus));
        Assert.True(UploadRetryPolicy.IsTransient(error));
    }
}
