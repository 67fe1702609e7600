/*
 * Declares only behaviorless enums: player steps, unavailability reasons, microphone status,
 * recorder activity and recorder notices. Each enum's first member has value zero, so an
 * unassigned field holds None, Code, Off or Idle.
 */
namespace Renlato.Windows.Platform;

public enum PlayerStep
{
    Code,
    Confirm,
    Game,
    Record,
    Send,
    Notes,
    Done,
    Withdrawn,
    Unavailable,
}

public enum UnavailableReason
{
    None,
    NotForPc,
    GuidedByQa,
    Onboarding,
    MissingDuration,
    TimeCapped,
    NoGameConfig,
}

public enum MicStatus
{
    Off,
    Heard,
    Silent,
}

public enum RecorderActivity
{
    Idle,
    Preparing,
    Recording,
    PausedManual,
    PausedAutomatic,
    Finalizing,
    Uploading,
    Closing,
}

public enum RecorderNotice
{
    None,
    WarningOneMinute,
    ExtraTime,
    MicrophoneSilent,
}
