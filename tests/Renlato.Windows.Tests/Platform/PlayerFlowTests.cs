/*
 * Drives PlayerFlow through the player's steps against the fixture server on loopback: code entry,
 * consent, install report, sending recordings and notes. Each test gets a fresh server and
 * temporary root through IAsyncLifetime. ReadyToRecordAsync brings the flow to the Record step,
 * and LayOutRecording writes a finished session directory with a delivery record and a recording
 * file. The tests cover wrong codes and rate limiting, the minimum active duration, resumed part
 * uploads, session expiry, withdrawal and discarding ineligible recordings.
 */
using Renlato.Windows.Core;
using Renlato.Windows.Platform;
using Renlato.Windows.Tests.Fixture;

namespace Renlato.Windows.Tests.Platform;

/// <summary>The player's jobs, through PlayerFlow against the platform stand-in on loopback.</summary>
public sealed class PlayerFlowTests : IAsyncLifetime
{
    private readonly string _root = Directory.CreateTempSubdirectory("renlato-flow-").FullName;
    private FixtureServer _server = null!;
    private PlayerFlow _flow = null!;

    public async Task InitializeAsync()
    {
        _server = await FixtureServer.StartAsync();
        _flow = new PlayerFlow(new PlatformApi(_server.Endpoint, "1.0.0", "en"), Guid.NewGuid().ToString("D"), _root, "1.0.0", () => null);
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_root, true);
    }

    private sealed class Progress(Action<int> report) : IProgress<int> { public void Report(int value) => report(value); }

    /// <summary>
    /// The wrapper records each attempt's failure value. A successful send records null, as the
    /// completed-recording test shows.
    /// </summary>
    private Task<SendResult> SendAsync(CancellationToken ct = default, Action<int>? progress = null, List<string?>? attempts = null) =>
        _flow.SendAsync(new Progress(progress ?? (_ => { })), ct, _ => Task.CompletedTask,
            failure => { attempts?.Add(failure); return Task.CompletedTask; }, _ => { });

    private async Task ReadyToRecordAsync(string code = "STEAM1")
    {
        await _flow.EnterCodeAsync(code, default);
        // Every checkbox is ticked, because confirming only a subset is refused.
        await _flow.ConfirmAsync(_flow.View!.Checkboxes.Select(b => b.Id).ToList(), default);
        await _flow.ReportInstalledAsync(default);
        // GameReady tells the flow that the game can be played, so it moves past the game step.
        _flow.GameReady = true;
    }

    /// <summary>What the recorder leaves behind: session.json, delivery.json and recording.mp4.</summary>
    private string LayOutRecording(long activeMs, int bytes = 4096, SessionDocumentStatus status = SessionDocumentStatus.Completed, TimeSpan age = default)
    {
        // Each call creates a new GUID directory under the same root, so several recordings can
        // exist side by side.
        var store = SessionArtifactStore.Create(_root, out var document);
        var finished = document with
        {
            StartedAtUtc = document.StartedAtUtc - age, UpdatedAtUtc = document.UpdatedAtUtc - age,
            AudioTracks = [new("selected_process_tree", "recording.game.m4a", "encoded", 10, 10), new("microphone", "recording.mic.m4a", "encoded", 10, 10)],
        };
        finished.Status = status;
        finished.RecordedDurationMilliseconds = activeMs;
        finished.FinalizedAudio = new(["microphone", "game"]);
        store.Update(finished);
        var view = _flow.View!;
        // The delivery record ties the recording to the current participation and recording
        // context from the view.
        DeliveryStore.Save(store.SessionDirectory, new DeliveryRecord
        {
            ParticipationId = view.ParticipationId, RecordingContextId = view.RecordingContextId, CreatedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        });
        // The content is i * 7 truncated to a byte, so the file is not all one value.
        File.WriteAllBytes(Path.Combine(store.SessionDirectory, "recording.mp4"), Enumerable.Range(0, bytes).Select(i => (byte)(i * 7)).ToArray());
        return store.SessionDirectory;
    }

    [Fact]
    public async Task A_session_code_leads_to_the_confirmation_and_a_wrong_one_is_refused()
    {
        var wrong = await Assert.ThrowsAsync<PlatformException>(() => _flow.EnterCodeAsync("ZZZZZ9", default));
        Assert.True(wrong.IsCodeRejection);
        Assert.Equal(("code_invalid", 404), (wrong.Code, wrong.HttpStatus));
        // Strings.ErrorMessage turns the rejection into the player-facing English text.
        Assert.Equal("This code is not valid or has expired.", Strings.ErrorMessage(wrong, "en"));
        Assert.Equal(PlayerStep.Code, _flow.Step);

        // Lower-case "steam1" is accepted after STEAM1 has been used elsewhere, so code matching
        // ignores case.
        await _flow.EnterCodeAsync("steam1", default);
        Assert.Equal(PlayerStep.Confirm, _flow.Step);
        Assert.Equal("Spacewar", _flow.View!.GameName);
        Assert.Equal(2, _flow.View.Documents.Count);
    }

    [Fact]
    public async Task Consent_leads_to_the_game_step()
    {
        await _flow.EnterCodeAsync("STEAM1", default);
        await Assert.ThrowsAsync<PlatformException>(() => _flow.ConfirmAsync([_flow.View!.Checkboxes[0].Id], default));
        Assert.Equal(PlayerStep.Confirm, _flow.Step);

        await _flow.ConfirmAsync(_flow.View!.Checkboxes.Select(b => b.Id).ToList(), default);
        Assert.Equal(PlayerStep.Game, _flow.Step);
        Assert.Equal("480", _flow.Game.AppId);
    }

    [Fact]
    public async Task The_installed_report_leads_to_the_recording_step()
    {
        await ReadyToRecordAsync();
        Assert.Equal("installed", _flow.View!.State);
        Assert.Equal(PlayerStep.Record, _flow.Step);
        Assert.Empty(_flow.Pending());
    }

    [Fact]
    public async Task A_completed_recording_is_sent_in_parts_to_a_receipt_then_notes_and_done_with_the_files_cleaned()
    {
        await ReadyToRecordAsync();
        // A size of PartSize + 1000 bytes forces exactly two parts: one full part and a 1000-byte
        // tail. A pending recording moves the flow to Send.
        var directory = LayOutRecording(90_000, RecordingUploader.PartSize + 1000);
        Assert.Equal(PlayerStep.Send, _flow.Step);
        var attempts = new List<string?>();

        var result = await SendAsync(attempts: attempts);

        Assert.NotNull(result.Receipt);
        Assert.True(result.MinimumReached);
        // The 90,000 ms accepted meet the 60,000 ms minimum, so a receipt is issued.
        Assert.Equal((1, 90_000L, 60_000L), (result.Uploaded, result.AcceptedActiveMs, result.MinimumActiveMs));
        Assert.Equal([null], attempts);
        Assert.Equal(2, _server.State.Participations["STEAM1"].Uploads.Single().Parts.Count);
        // Only recording.mp4 is deleted after the upload. session.json stays as the record of the
        // session.
        Assert.False(File.Exists(Path.Combine(directory, "recording.mp4")));
        Assert.True(File.Exists(Path.Combine(directory, "session.json")));
        Assert.False(_flow.HasLocalRecordings);
        Assert.False(_flow.CleanupFailed);
        Assert.Equal(PlayerStep.Notes, _flow.Step);

        // Every question is answered with its maximum value. Leaving out the first answer is
        // refused.
        var answers = SessionNotes.Questions.ToDictionary(q => q.Key, q => q.Value.Maximum);
        await Assert.ThrowsAsync<PlatformException>(() => _flow.SaveNotesAsync(answers.Skip(1).ToDictionary(), null, default));
        await _flow.SaveNotesAsync(answers, "Fun.", default);
        Assert.False(_flow.HasPendingNotes);
        Assert.Equal(PlayerStep.Done, _flow.Step);
    }

    [Fact]
    public async Task A_recording_shorter_than_the_minimum_is_sent_without_a_receipt()
    {
        await ReadyToRecordAsync();
        LayOutRecording(30_000);
        // With GameReady false, a send that is still short of the minimum returns the flow to
        // Game. The missing time is 60,000 - 30,000 = 30,000 ms.
        _flow.GameReady = false;

        var result = await SendAsync();

        Assert.Null(result.Receipt);
        Assert.False(result.MinimumReached);
        Assert.Equal((1, 30_000L), (result.Uploaded, result.AcceptedActiveMs));
        Assert.Equal(30_000, PlayerFlowPolicy.MissingActiveMs(_flow.View!));
        Assert.Equal(PlayerStep.Game, _flow.Step);
    }

    [Fact]
    public async Task An_interrupted_upload_resumes_without_sending_its_stored_parts_again()
    {
        await ReadyToRecordAsync();
        var directory = LayOutRecording(90_000, RecordingUploader.PartSize + 1000);
        using var interrupt = new CancellationTokenSource();
        // Cancelling at the first progress value strictly between 0 and 100 interrupts the send
        // part-way through the upload.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SendAsync(interrupt.Token, p => { if (p is > 0 and < 100) interrupt.Cancel(); }));
        var upload = _server.State.Participations["STEAM1"].Uploads.Single();
        var first = upload.Parts[1];
        // The upload id is kept in delivery.json, so the next send resumes the same upload.
        Assert.Equal(upload.Id, DeliveryStore.Load(directory)!.UploadId);
        Assert.Equal(PlayerStep.Send, _flow.Step);

        var result = await SendAsync();

        Assert.NotNull(result.Receipt);
        // The stored first part object is unchanged, so it was not sent again, and the upload
        // still ends with two parts.
        Assert.Same(first, upload.Parts[1]);
        Assert.Equal(2, upload.Parts.Count);
    }

    [Fact]
    public async Task Repeated_wrong_codes_are_rate_limited()
    {
        // After five wrong codes even the valid code is refused with rate_limit, status 429 and
        // 600 s to wait, which the message shows as 10 minutes.
        for (var i = 0; i < 5; i++) await Assert.ThrowsAsync<PlatformException>(() => _flow.EnterCodeAsync("WRONG" + i, default));
        var limited = await Assert.ThrowsAsync<PlatformException>(() => _flow.EnterCodeAsync("STEAM1", default));
        Assert.Equal(("rate_limit", 429, 600), (limited.Code, limited.HttpStatus, limited.RetryAfterSeconds));
        Assert.EndsWith("(10 min)", Strings.ErrorMessage(limited, "en"));
        Assert.Equal(PlayerStep.Code, _flow.Step);
    }

    [Fact]
    public async Task An_expired_session_asks_for_the_code_again_and_keeps_the_recordings()
    {
        await ReadyToRecordAsync();
        var directory = LayOutRecording(90_000);
        _server.State.ExpireSessions();

        var expired = await Assert.ThrowsAsync<PlatformException>(() => SendAsync());
        // HandleError sends the flow back to code entry. The recording stays on disk and is
        // pending again once the code is re-entered.
        _flow.HandleError(expired);

        Assert.Equal("session_expired", expired.Code);
        Assert.Equal(PlayerStep.Code, _flow.Step);
        Assert.True(File.Exists(Path.Combine(directory, "recording.mp4")));
        await _flow.EnterCodeAsync("STEAM1", default);
        Assert.Single(_flow.Pending());
    }

    [Fact]
    public async Task A_withdrawn_participation_ends_the_flow_and_its_recordings_become_ineligible()
    {
        // This code leads straight to Withdrawn, and Reset lets the same flow be used again.
        await _flow.EnterCodeAsync("WDRAWN", default);
        Assert.Equal(PlayerStep.Withdrawn, _flow.Step);
        _flow.Reset();

        await ReadyToRecordAsync();
        var directory = LayOutRecording(90_000);
        _server.State.Withdraw("STEAM1");
        var closed = await Assert.ThrowsAsync<PlatformException>(() => SendAsync());
        _flow.HandleError(closed);

        Assert.Equal("participation_closed", closed.Code);
        Assert.Equal(PlayerStep.Withdrawn, _flow.Step);
        // The refusal is saved in the delivery record, and that recording is then listed as
        // ineligible.
        Assert.True(DeliveryStore.Load(directory)!.ClosedByServer);
        Assert.Equal([directory], _flow.IneligibleRecordings());
    }

    [Fact]
    public async Task Ineligible_recordings_are_discarded()
    {
        await ReadyToRecordAsync();
        // There are two interrupted recordings, 25 hours and 1 hour old, and a completed one that
        // is 25 hours old. Checked 24 hours ahead, both interrupted ones are ineligible but the
        // completed one is not. At the current time only the 25-hour-old one is ineligible, so the
        // age threshold lies between 1 and 25 hours.
        var abandoned = LayOutRecording(5_000, status: SessionDocumentStatus.Interrupted, age: TimeSpan.FromHours(25));
        var recent = LayOutRecording(5_000, status: SessionDocumentStatus.Interrupted, age: TimeSpan.FromHours(1));
        var completed = LayOutRecording(90_000, age: TimeSpan.FromHours(25));
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Assert.Equal(new[] { abandoned, recent }.Order(), new RecordingCleanup(_root).IneligibleRecordings(now + 24 * 3_600_000L).Order());

        var names = _flow.IneligibleRecordings();
        Assert.Equal([abandoned], names);
        // Discarding deletes only the named recording's file and marks its delivery record with
        // the reason "interrupted". The other recordings are left alone, and the list is empty
        // afterwards.
        _flow.DiscardIneligible(names);

        Assert.False(File.Exists(Path.Combine(abandoned, "recording.mp4")));
        Assert.Equal("interrupted", DeliveryStore.Load(abandoned)!.DiscardReason);
        Assert.True(File.Exists(Path.Combine(recent, "recording.mp4")));
        Assert.True(File.Exists(Path.Combine(completed, "recording.mp4")));
        Assert.Empty(_flow.IneligibleRecordings());
    }
}
