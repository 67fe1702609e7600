/*
 * Tests GameInstaller against the fixture server using the package that enrollment with code
 * BUILD1 returns. A good package is downloaded, checked, unpacked and then removed from the
 * install root when the installer is disposed. A wrong checksum or a cancellation during the
 * download raises an error, leaves Installed false and leaves the root empty.
 */
using Renlato.Windows.Platform;

namespace Renlato.Windows.Tests.Fixture;

public sealed class GameInstallerTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "renlato-games-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    private static async Task<GamePackage> PrivateBuildAsync(FixtureServer server)
    {
        var api = new PlatformApi(server.Endpoint, "1.0.0", "en");
        // The null-forgiving operator marks that enrollment with this code is expected to return a
        // package.
        return EnrollmentView.Parse(await api.EnrollAsync("BUILD1", "install-1", default), server.Endpoint).Package!;
    }

    [Fact]
    public async Task APrivateBuildIsDownloadedCheckedAndUnpackedThenRemoved()
    {
        await using var server = await FixtureServer.StartAsync();
        var package = await PrivateBuildAsync(server);
        var reports = new List<GameDownloadProgress>();
        await using (var installer = new GameInstaller(_root, server.Endpoint))
        {
            await installer.InstallAsync(package, new Reporter(reports.Add), default);
            Assert.True(installer.Installed);
            Assert.Equal("MZ stand-in game executable", await File.ReadAllTextAsync(installer.ExecutablePath!));
            Assert.Equal(package.Sha256, installer.PackageSha256);
            // The download.zip archive must be gone once unpacking has finished.
            Assert.Empty(Directory.EnumerateFiles(_root, "download.zip", SearchOption.AllDirectories));
            // The last progress report must equal the package size, so progress reaches the full
            // byte count.
            Assert.Equal(package.Bytes, reports[^1].ReceivedBytes);
        }
        // Disposing the installer at the end of the using block removes everything under the root.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_root));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AWrongChecksumOrACancelLeavesNothingBehind(bool cancel)
    {
        await using var server = await FixtureServer.StartAsync();
        var package = await PrivateBuildAsync(server);
        using var stop = new CancellationTokenSource();
        await using var installer = new GameInstaller(_root, server.Endpoint);
        // The cancel case cancels on the first progress report, so cancellation lands during the
        // download. The checksum case swaps in a different Sha256 with no reporter, so
        // verification fails with game_checksum_failed.
        var install = cancel
            ? installer.InstallAsync(package, new Reporter(_ => stop.Cancel()), stop.Token)
            : installer.InstallAsync(package with { Sha256 = new string('0', 64) }, null, default);
        var error = await Record.ExceptionAsync(() => install);
        if (cancel) Assert.IsAssignableFrom<OperationCanceledException>(error);
        else Assert.Equal("game_checksum_failed", Assert.IsType<PlatformException>(error).Code);
        Assert.False(installer.Installed);
        Assert.Empty(Directory.EnumerateFileSystemEntries(_root));
    }

    /// <summary>
    /// Report calls the delegate directly, not through a posted callback as Progress&lt;T&gt; does,
    /// so each report is recorded before the install goes on.
    /// </summary>
    private sealed class Reporter(Action<GameDownloadProgress> report) : IProgress<GameDownloadProgress>
    {
        public void Report(GameDownloadProgress value) => report(value);
    }
}
