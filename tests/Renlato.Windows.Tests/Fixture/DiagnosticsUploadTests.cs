/*
 * Checks the diagnostics path against the in-process fixture server. It enrolls to get a
 * participation id, stores a completed session with a delivery record, saves a diagnostics package
 * and uploads the pending ones. The server must receive the exact package bytes under the session
 * id. Saving again for the same session is again reported as one upload, and nothing is left
 * pending.
 */
using Renlato.Windows.Core;
using Renlato.Windows.Platform;

namespace Renlato.Windows.Tests.Fixture;

public sealed class DiagnosticsUploadTests : IDisposable
{
    /// <summary>
    /// Only a path is built here, so Dispose checks that the directory exists before deleting it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "renlato-sessions-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Fact]
    public async Task SavedDiagnosticsAreUploadedOnceAndARepeatIsClosedAsReceived()
    {
        await using var server = await FixtureServer.StartAsync();
        var api = new PlatformApi(server.Endpoint, "1.0.0", "en");
        var participationId = (await api.EnrollAsync("STEAM1", "install-1", default))["participationId"]!.GetValue<string>();
        var store = SessionArtifactStore.Create(_root, out var document);
        document.Status = SessionDocumentStatus.Completed;
        document.RecordedDurationMilliseconds = 90_000;
        store.Update(document);
        DeliveryStore.Save(store.SessionDirectory, new DeliveryRecord { ParticipationId = participationId });
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The same timestamp is used for saving, uploading and listing pending packages, so all
        // three calls see the same time.
        bool Save() => DiagnosticsStore.SaveFor(store.SessionDirectory, "1.0.0", new HardwareSnapshot(), new DiagnosticsSnapshot([], [], 0, 0), now);
        var uploader = new DiagnosticsUploader(api, _root);

        Assert.True(Save());
        var package = await File.ReadAllBytesAsync(Path.Combine(store.SessionDirectory, DiagnosticsStore.PackageName));
        Assert.Equal(new DiagnosticsUploadResult(1, 0, false), await uploader.UploadPendingAsync(participationId, now, default));
        // Locally the session id uses the "N" form, but the server keys received packages by the
        // hyphenated "D" form, so the test converts between them.
        Assert.Equal(package, server.State.Diagnostics[Guid.ParseExact(document.SessionId, "N").ToString("D")]);
        Assert.Empty(DiagnosticsStore.Pending(_root, participationId, now));

        Assert.True(Save());
        Assert.Equal(new DiagnosticsUploadResult(1, 0, false), await uploader.UploadPendingAsync(participationId, now, default));
        Assert.Empty(DiagnosticsStore.Pending(_root, participationId, now));
    }
}
