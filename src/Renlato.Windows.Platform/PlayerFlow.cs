using System.Text.Json.Nodes;

namespace Renlato.Windows.Platform;

/// <summary>The player's way through one session: Code → Confirm → Game → Record → Send → Notes → Done, or Withdrawn / Unavailable.
/// The step follows from the server's view, the local recordings and whether the game is ready.</summary>
public sealed class PlayerFlow(PlatformApi api, string installId, string sessionsRoot, string appVersion, Func<JsonObject?> device)
{
    /// <summary>
    /// Only completed sends put answers here. While they are pending, Step shows Done instead of
    /// Notes.
    /// </summary>
    private readonly RecordingCleanup _cleanup = new(sessionsRoot);
    private (IReadOnlyDictionary<string, int> Answers, string? Comment)? _pendingNotes;

    public PlatformApi Api { get; } = api;

    public EnrollmentView? View { get; private set; }

    public GameStage Game { get; } = new();

    /// <summary>Set by the window once the game is installed or open; cleared when the participation changes.</summary>
    public bool GameReady { get; set; }

    /// <summary>Some recording files could not be deleted; <see cref="RetryCleanup"/> tries again.</summary>
    public bool CleanupFailed { get; private set; }

    /// <summary>
    /// False when there is no view.
    /// </summary>
    public bool HasLocalRecordings => View is { } view && _cleanup.HasRecordings(view);

    /// <summary>Answers that were given but not accepted yet; <see cref="RetryNotesAsync"/> sends them.</summary>
    public bool HasPendingNotes => _pendingNotes is not null;

    /// <summary>
    /// The order of the cases matters. Withdrawn wins over everything, and a submitted view never
    /// returns to Confirm or Send. Send also applies while local recordings are pending, even if
    /// the game is not ready.
    /// </summary>
    public PlayerStep Step => View switch
    {
        null => PlayerStep.Code,
        { IsWithdrawn: true } => PlayerStep.Withdrawn,
        var view when PlayerFlowPolicy.Support(view) != UnavailableReason.None => PlayerStep.Unavailable,
        { IsSubmitted: true } view => view.NeedsNotes && _pendingNotes is null ? PlayerStep.Notes : PlayerStep.Done,
        { ConsentConfirmed: false } => PlayerStep.Confirm,
        var view when MinimumReached(view) || Pending().Count > 0 => PlayerStep.Send,
        _ => GameReady ? PlayerStep.Record : PlayerStep.Game,
    };

    /// <summary>Back to the code screen; local recordings stay.</summary>
    public void Reset()
    {
        // The token and game binding are cleared; recording files and CleanupFailed stay.
        View = null;
        Api.SessionToken = null;
        GameReady = false;
        Game.Clear();
        _pendingNotes = null;
    }

    public async Task EnterCodeAsync(string code, CancellationToken ct)
    {
        // A malformed code fails locally with status 0, before any request.
        var accessCode = AccessCode.Normalize(code) ?? throw new PlatformException("code_format");
        Apply(await Api.EnrollAsync(accessCode, installId, ct));
    }

    /// <summary>Confirms the documents as shown; outdated documents are reloaded so they can be read and confirmed again.</summary>
    public async Task ConfirmAsync(IReadOnlyList<string> checkedBoxIds, CancellationToken ct)
    {
        // The documents are echoed exactly as the current view holds them.
        var documents = new JsonArray([.. View!.Documents.Select(d => (JsonNode?)new JsonObject
        {
            ["kind"] = d.Kind, ["version"] = d.Version, ["bodyHash"] = d.BodyHash,
        })]);
        try { Apply(await Api.ConfirmConsentAsync(documents, checkedBoxIds, ct)); }
        catch (PlatformException error) when (error.Code == "consent_outdated")
        {
            // The view is refreshed before rethrowing so the caller can show the new documents. If
            // the refresh fails, its error replaces consent_outdated.
            await RefreshAsync(ct);
            throw;
        }
    }

    public async Task RefreshAsync(CancellationToken ct) => Apply(await Api.ViewAsync(ct));

    public async Task ReportInstalledAsync(CancellationToken ct) => Apply(await Api.ReportInstalledAsync(ct));

    /// <summary>Start/stop events of one recording, sent to the platform.</summary>
    public RecordingEvents CreateRecordingEvents() =>
        new(View?.Kind == "onboarding", kind => Api.RecordingEventAsync(kind, CancellationToken.None));

    /// <summary>Completed local recordings of this participation that are not uploaded yet, oldest first.</summary>
    public IReadOnlyList<LocalRecording> Pending() => View is { } view ? DeliveryStore.Pending(sessionsRoot, view) : [];

    /// <summary>Uploads every pending recording (with automatic retries), then submits once the accepted time reaches the minimum.</summary>
    public async Task<SendResult> SendAsync(IProgress<int> progress, CancellationToken ct, Func<AudioNotice, Task> beforeUpload,
        Func<string?, Task> afterAttempt, Action<UploadRetryNotice> retrying)
    {
        var view = View ?? throw new InvalidOperationException("No participation.");
        var pending = Pending();
        // beforeUpload is called only when there is something to upload.
        if (pending.Count > 0) await beforeUpload(AudioNotice.From(pending));
        var uploader = new RecordingUploader(Api, appVersion, device);
        // Recordings upload one by one, oldest first. A failure that is not retried aborts the
        // rest and skips submit.
        foreach (var recording in pending) await UploadAsync(uploader, recording, view, progress, ct, afterAttempt, retrying);
        // Diagnostics go only after at least one recording was uploaded in this call.
        if (pending.Count > 0)
            await new DiagnosticsUploader(Api, sessionsRoot).UploadPendingAsync(view.ParticipationId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ct);
        // Accepted time comes from the server, so the view is reloaded before deciding to submit.
        await RefreshAsync(ct);
        view = View!;
        var reached = MinimumReached(view);
        // Submit only when the minimum is reached and not already submitted, so repeated sends
        // never submit twice.
        if (reached && !view.IsSubmitted)
        {
            Apply(await Api.SubmitAsync(ct));
            view = View!;
        }
        // The receipt's accepted time wins over the view's when a receipt exists.
        return new SendResult(view.Receipt, reached, pending.Count, view.Receipt?.AcceptedActiveMs ?? view.AcceptedActiveMs, view.MinimumActiveMs);
    }

    /// <summary>One recording; an interrupted upload resumes from the upload id kept in delivery.json.</summary>
    private async Task UploadAsync(RecordingUploader uploader, LocalRecording recording, EnrollmentView view, IProgress<int> progress,
        CancellationToken ct, Func<string?, Task> afterAttempt, Action<UploadRetryNotice> retrying)
    {
        // The recording's own context wins over the view's; with neither, an empty id is sent.
        var contextId = recording.Delivery.RecordingContextId ?? view.RecordingContextId ?? "";
        for (var retries = 0; ; retries++)
        {
            try
            {
                // Delivery is reloaded from disk on every attempt, so a retry resumes with the
                // upload id the previous attempt saved.
                var current = recording with { Delivery = DeliveryStore.Load(recording.Directory) ?? recording.Delivery };
                await uploader.UploadAsync(current, contextId, delivery => DeliveryStore.Save(recording.Directory, delivery), progress, ct);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // afterAttempt gets the error code ("unexpected" for non-platform errors), or null
                // on success. Cancellation skips it.
                await afterAttempt((error as PlatformException)?.Code ?? "unexpected");
                // A non-transient error, or a null wait from the policy, ends the retries and
                // rethrows. The notice counts attempts from 1.
                var wait = UploadRetryPolicy.IsTransient(error) ? UploadRetryPolicy.WaitFor(retries, (error as PlatformException)?.RetryAfterSeconds) : null;
                if (wait is null) throw;
                retrying(new UploadRetryNotice(retries + 1, UploadRetryPolicy.AutoRetries, wait.Value));
                // A cancellation during the wait ends the loop with OperationCanceledException.
                await Task.Delay(wait.Value, ct);
                continue;
            }
            await afterAttempt(null);
            return;
        }
    }

    /// <summary>Checks the answers, keeps them until the platform accepted them, and sends them.</summary>
    public async Task SaveNotesAsync(IReadOnlyDictionary<string, int> answers, string? comment, CancellationToken ct)
    {
        // Answers are validated before being kept, so invalid answers never become pending.
        SessionNotes.Validate(answers, comment);
        // They are kept before sending, so a failed send leaves them for RetryNotesAsync.
        _pendingNotes = (answers, comment);
        await RetryNotesAsync(ct);
    }

    public async Task RetryNotesAsync(CancellationToken ct)
    {
        if (_pendingNotes is not { } notes) return;
        Apply(await Api.NotesAsync(notes.Answers, notes.Comment, ct));
        // Cleared only after the platform accepted them and the view was applied.
        _pendingNotes = null;
    }

    /// <summary>Local recordings that can no longer be sent (closed, past the deadline, or abandoned).</summary>
    public IReadOnlyList<string> IneligibleRecordings() => _cleanup.IneligibleRecordings();

    public void DiscardIneligible(IReadOnlyList<string> directories)
    {
        // A successful discard does not clear an earlier failure; only RetryCleanup or a receipt
        // recomputes it.
        if (!_cleanup.Discard(directories)) CleanupFailed = true;
    }

    public void RetryCleanup() => CleanupFailed = !_cleanup.RetryRequested();

    /// <summary>What a platform failure means for the flow: an expired session or a changed attempt needs the code again;
    /// a closed participation ends here, and its local recordings become deletable after the server's deadline.</summary>
    public void HandleError(PlatformException error)
    {
        // A changed recording context also needs the code again.
        if (error.Code is "session_expired" or "recording_context_changed") Reset();
        else if (error.Code == "participation_closed" && View is { } view)
        {
            _cleanup.MarkParticipationClosed(view.ParticipationId);
            _cleanup.RecordDeleteDeadline(view.ParticipationId, ViewJson.Time(error.Details?["unsentMediaDeleteAtUnixMs"]),
                ViewJson.Time(error.Details?["serverTimeUnixMs"]));
            View = view with { State = "withdrawn" };
        }
    }

    private void Apply(JsonObject json)
    {
        var view = EnrollmentView.Parse(json, Api.Endpoint);
        // A change reported by Game.Bind clears GameReady, so the game step is shown again.
        if (Game.Bind(view.ParticipationId, view.Steam?.AppId)) GameReady = false;
        if (view.IsWithdrawn) _cleanup.MarkParticipationClosed(view.ParticipationId);
        _cleanup.RecordDeleteDeadline(view.ParticipationId, view.UnsentMediaDeleteAtUnixMs, view.ServerTimeUnixMs);
        // Every view with a receipt recomputes CleanupFailed.
        if (view.Receipt is not null) CleanupFailed = !_cleanup.AfterReceipt(view);
        View = view;
    }

    /// <summary>
    /// Zero accepted time never counts as reached, even when the minimum is 0.
    /// </summary>
    private static bool MinimumReached(EnrollmentView view) => view.AcceptedActiveMs > 0 && view.AcceptedActiveMs >= view.MinimumActiveMs;
}
