/*
 * Turns recorder activity and upload outcomes into notification and tray descriptions that carry
 * string keys rather than text. Observe is the only stateful member, so one instance must see
 * every activity change in order. Tray, Sent and Failed are pure mappings, and Sent reuses Failed
 * for its failure case.
 */
namespace Renlato.Windows.Platform;

public sealed class RecorderNotificationPolicy
{
    private RecorderActivity _previous;
    private bool _recordingAnnounced;

    public RecorderToast? Observe(RecorderActivity activity)
    {
        // The old value is read before being overwritten so that an Uploading toast fires only on
        // the change into Uploading. A repeated Uploading report returns null.
        var previous = _previous;
        _previous = activity;
        // The flag is reset before the Recording check, so only a return to Idle re-arms the
        // recording toast. For example, Recording, PausedManual, Recording gives a toast just the
        // first time.
        if (activity == RecorderActivity.Idle)
            _recordingAnnounced = false;
        if (activity == RecorderActivity.Recording && !_recordingAnnounced)
        {
            _recordingAnnounced = true;
            return new RecorderToast("notify_recording_title", "notify_recording_body");
        }

        return activity == RecorderActivity.Uploading && previous != activity
            ? new RecorderToast("notify_uploading_title", "notify_uploading_body")
            : null;
    }
    public static RecorderTrayState Tray(RecorderActivity activity) => new(
        activity != RecorderActivity.Idle,
        activity switch
        {
            RecorderActivity.Preparing => "rec_preparing",
            RecorderActivity.Recording => "rec_recording",
            RecorderActivity.PausedManual => "rec_paused",
            RecorderActivity.PausedAutomatic => "rec_paused_auto",
            RecorderActivity.Finalizing => "rec_finalizing",
            RecorderActivity.Uploading => "notify_uploading_title",
            RecorderActivity.Closing => "tray_closing",
            _ => "app_title"
        },
        activity switch
        {
            RecorderActivity.Recording => "rec_pause",
            RecorderActivity.PausedManual => "rec_resume",
            RecorderActivity.PausedAutomatic => "rec_keep_pause",
            _ => null
        });
    /// <summary>
    /// A receipt takes precedence over everything else. Without one, MinimumReached gives the
    /// generic failure toast. With neither, a positive uploaded count gives the partial toast and
    /// zero gives none.
    /// </summary>
    public static RecorderToast? Sent(SendResult result) => result.Receipt is not null
        ? new RecorderToast("notify_uploaded_title", "notify_delivered_body")
        : result.MinimumReached ? Failed(null)
        : result.Uploaded > 0 ? new RecorderToast("notify_uploaded_title", "notify_more_body") : null;
    public static RecorderToast Failed(string? errorCode) => new("notify_failed_title", errorCode switch
    {
        "session_expired" => "notify_reauth_body",
        "wrong_platform" => "err_wrong_platform",
        "code_replaced" => "err_code_replaced",
        "participation_closed" => "notify_closed_body",
        "recording_context_changed" => "notify_context_body",
        _ => "notify_failed_body"
    });
}
