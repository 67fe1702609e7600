/*
 * Enumerations for session phases driven by SessionTimeline, reasons a session ended, timeline
 * signals, and status values for a session document.
 */
namespace Renlato.Windows.Core;

public enum SessionPhase
{
    Idle,
    Recording,
    Paused,
    Grace,
    GracePaused,
    Finalized,
    /// <summary>
    /// Reached only through SessionTimeline.Interrupt, whereas Stop and grace expiry end in
    /// Finalized.
    /// </summary>
    Interrupted
}

public enum SessionEndReason
{
    UserStop,
    GraceExpired,
    CaptureTargetClosed,
    CaptureTargetResized,
    CaptureRevoked,
    CaptureFailure,
    ProcessInterrupted,
    PauseTimeout,
    SaveFailed
}

public enum SessionSignal
{
    Started,
    WarningOneMinute,
    GraceStarted,
    WarningFiveMinutesRemaining,
    FinalizedByUser,
    GraceExpired,
    Interrupted,
    BonusReminder
}

public enum SessionDocumentStatus
{
    Preparing,
    Recording,
    Paused,
    Finalizing,
    Completed,
    Interrupted
}
