/*
 * Tests that SessionArtifactStore gives each session its own directory, named by a GUID, under a
 * temporary root and keeps session.json there current through Update, with DeliveryStore reading
 * the same values back. It also tests RecordingAudioLayout.Select, which decides which encoded
 * audio files go into the recording, in what order, and what to report when game audio is left
 * out. The class creates its root in a field initializer and deletes it recursively in Dispose, so
 * nothing remains after a test.
 */
using Renlato.Windows.Core;
using Renlato.Windows.Platform;

namespace Renlato.Windows.Tests.Core;

public sealed class SessionArtifactStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets a fresh directory
    /// of its own.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("renlato-sessions-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void Creates_a_guid_session_directory_and_rewrites_its_document()
    {
        var store = SessionArtifactStore.Create(_root, out var document);
        Assert.Equal(Path.Combine(_root, document.SessionId), store.SessionDirectory);
        // The "N" format is 32 hex digits with no hyphens, so the session id is safe to use
        // directly as a directory name.
        Assert.True(Guid.TryParseExact(document.SessionId, "N", out _));
        // Create already writes the document, so a new session reads back as Preparing before any
        // Update is called.
        Assert.Equal(SessionDocumentStatus.Preparing, DeliveryStore.ReadDocument(store.SessionDirectory)!.Status);

        // The with-expression copies the record, and the assignments below change only that copy.
        // The values written to disk are therefore exactly those of finished.
        var finished = document with
        {
            UpdatedAtUtc = document.StartedAtUtc.AddMinutes(10),
            AudioTracks = [new("microphone", "recording.mic.m4a", "encoded", 1200, 4800)],
            MicrophoneHistory = [new(0, "none", "gap"), new(0, "microphone_1", "selected")],
        };
        finished.Status = SessionDocumentStatus.Completed;
        finished.EndReason = SessionEndReason.PauseTimeout;
        finished.RecordedDurationMilliseconds = 600_000;
        finished.FinalizedAudio = new(["microphone"], "not_captured");
        store.Update(finished);

        // The raw JSON is checked as well as the parsed result: the enum value PauseTimeout must
        // appear as "pause_timeout", and the track's fourth constructor argument must appear as
        // "signal_samples", both in indented form.
        var text = File.ReadAllText(Path.Combine(store.SessionDirectory, "session.json"));
        Assert.Contains("\"end_reason\": \"pause_timeout\"", text);
        Assert.Contains("\"signal_samples\": 1200", text);
        var read = DeliveryStore.ReadDocument(store.SessionDirectory)!;
        // The scalar fields are compared as one tuple. The lists are compared separately so that
        // they get element-by-element equality.
        Assert.Equal((finished.SessionId, finished.Status, finished.EndReason, finished.RecordedDurationMilliseconds, finished.StartedAtUtc, finished.UpdatedAtUtc),
            (read.SessionId, read.Status, read.EndReason, read.RecordedDurationMilliseconds, read.StartedAtUtc, read.UpdatedAtUtc));
        Assert.Equal(finished.AudioTracks, read.AudioTracks);
        Assert.Equal(finished.MicrophoneHistory, read.MicrophoneHistory);
        Assert.Equal(finished.FinalizedAudio.Sources, read.FinalizedAudio!.Sources);
        Assert.Equal("not_captured", read.FinalizedAudio.GameAudioReason);
        // After Create and Update, session.json must be the only file in the session directory.
        Assert.Equal(["session.json"], Directory.GetFiles(store.SessionDirectory).Select(Path.GetFileName));
    }

    [Fact]
    public void Update_throws_when_the_document_cannot_be_written()
    {
        var store = SessionArtifactStore.Create(_root, out var document);
        // Removing the directory makes the write fail. Update must throw
        // DirectoryNotFoundException rather than ignore the failure or recreate the directory.
        Directory.Delete(store.SessionDirectory, true);
        Assert.Throws<DirectoryNotFoundException>(() => store.Update(document));
    }

    /// <summary>
    /// Both helpers fix the two trailing counts at 10, so only the source, file name and status
    /// vary between cases.
    /// </summary>
    private static AudioTrackDocument Game(string status) => new("selected_process_tree", "recording.game.m4a", status, 10, 10);
    private static AudioTrackDocument Mic(string status = "encoded", string file = "recording.mic.m4a") => new("microphone", file, status, 10, 10);

    [Theory]
    [InlineData("encoded", null)]
    [InlineData("silent", null)]
    [InlineData("no_samples", "no_samples")]
    [InlineData("failed", "failed")]
    [InlineData(null, "not_captured")]
    public void Audio_layout_puts_the_microphone_first_and_the_game_when_usable(string? game, string? reason)
    {
        // A null game means that only a microphone track with status no_samples is passed, and
        // that track is still kept. Encoded or silent game audio keeps both files in the order
        // microphone then game, with a null reason. A no_samples or failed game status drops the
        // game file and reports that status as the reason. A missing game track reports
        // "not_captured".
        AudioTrackDocument[] tracks = game is null ? [Mic("no_samples")] : [Game(game), Mic()];
        var (files, finalized) = RecordingAudioLayout.Select(tracks);
        string[] expectedFiles = reason is null ? ["recording.mic.m4a", "recording.game.m4a"] : ["recording.mic.m4a"];
        string[] sources = reason is null ? ["microphone", "game"] : ["microphone"];
        Assert.Equal(expectedFiles, files);
        Assert.Equal(sources, finalized.Sources);
        Assert.Equal(reason, finalized.GameAudioReason);
    }

    [Theory]
    [InlineData("silent", new[] { "recording.game.m4a" }, new[] { "game" }, null)]
    [InlineData("no_samples", new string[0], new string[0], "no_samples")]
    public void Audio_layout_without_a_microphone_keeps_the_game_when_usable(string game, string[] expectedFiles, string[] sources, string? reason)
    {
        // With no microphone, a silent game track is the only file kept. A no_samples game track
        // leaves an empty layout and gives no_samples as the reason.
        var (files, finalized) = RecordingAudioLayout.Select([Game(game)]);
        Assert.Equal(expectedFiles, files);
        Assert.Equal(sources, finalized.Sources);
        Assert.Equal(reason, finalized.GameAudioReason);
    }

    /// <summary>
    /// Each set must make Select throw InvalidDataException: a failed microphone, two microphone
    /// tracks, a microphone file that is not .m4a, or an unknown "desktop" source.
    /// </summary>
    public static TheoryData<AudioTrackDocument[]> Unusable => new()
    {
        { [Mic("failed"), Game("encoded")] },
        { [Mic(), Mic()] },
        { [Mic(file: "recording.mic.wav")] },
        { [Mic(), new("desktop", "recording.desktop.m4a", "encoded", 10, 10)] },
    };

    [Theory]
    [MemberData(nameof(Unusable))]
    public void Audio_layout_rejects_tracks_it_cannot_mux(AudioTrackDocument[] tracks) =>
        Assert.Throws<InvalidDataException>(() => RecordingAudioLayout.Select(tracks));
}
