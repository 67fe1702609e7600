namespace Renlato.Windows.Desktop.Capture;

/// <summary>The recorder's phase as the player window shows it.</summary>
internal enum RecorderPhase
{
    Idle,
    Preparing,
    Recording,
    /// <summary>
    /// PausedAutomatic starts when the target window leaves the foreground and ends when it
    /// returns. PausedManual starts and ends only through PauseResumeAsync.
    /// </summary>
    PausedManual,
    PausedAutomatic,
    Finalizing
}

/// <summary>The outcome of choosing the window to record.</summary>
internal enum PickResult
{
    Picked,
    Cancelled,
    Unsupported,
    Unclear,
    Failed,
    /// <summary>The picker closed because the game window was bound without it.</summary>
    Concluded
}

/// <summary>How window capture ended.</summary>
internal enum CaptureEnd
{
    /// <summary>
    /// Only Requested lets finalization mix the audio tracks. The other ends mark the session
    /// interrupted.
    /// </summary>
    Requested,
    TargetClosed,
    TargetResized,
    EncoderFailed
}

/// <summary>What a picked capture item resolved to.</summary>
internal enum WindowTargetResolution
{
    Resolved,
    /// <summary>Windows of more than one process, or several windows, match the item.</summary>
    AmbiguousProcess,
    /// <summary>No top-level window matches the item (a screen, or the window is gone).</summary>
    NotWindow,
    /// <summary>The item is the recorder's own window.</summary>
    OwnWindow
}
