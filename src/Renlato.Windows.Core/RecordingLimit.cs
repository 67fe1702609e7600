namespace Renlato.Windows.Core;

/// <summary>
/// The duration policy: clips add up to the required time, Finish is offered once a clip's nominal time is reached,
/// and a short bonus follows it (none for onboarding) before the recording closes by itself.
/// </summary>
public static class RecordingLimit
{
    /// <summary>The bonus after the required time.</summary>
    public static readonly TimeSpan Bonus = SessionTimeline.DefaultRecordedGrace;
    /// <summary>The shortest clip, so even a clip that tops up a nearly complete time can be recorded.</summary>
    public static readonly TimeSpan MinimumClip = TimeSpan.FromMinutes(1);
    /// <summary>How often the bonus countdown is refreshed and recalled.</summary>
    public static TimeSpan BonusReminderInterval { get; } = TimeSpan.FromMinutes(1);

    /// <summary>The time this clip still needs, given the time the server already accepted.</summary>
    public static TimeSpan NextClip(TimeSpan required, TimeSpan accepted) =>
        required - accepted > MinimumClip ? required - accepted : MinimumClip;

    /// <summary>The bonus after the clip: none for onboarding, nor once the required time is already accepted.</summary>
    public static TimeSpan BonusFor(bool onboarding, TimeSpan required, TimeSpan accepted) =>
        onboarding || accepted >= required ? TimeSpan.Zero : Bonus;

    public static bool CanFinish(bool active, TimeSpan recorded, TimeSpan nominal) => active && recorded >= nominal;

    /// <summary>The nominal length, capped by the server's maximum recording length (0 = none).</summary>
    public static TimeSpan Maximum(TimeSpan normal, long maxRecordingSeconds) => Cap(normal, maxRecordingSeconds);

    /// <summary>The hard end: the nominal length plus the bonus, within the same cap.</summary>
    public static TimeSpan Stop(TimeSpan normal, long maxRecordingSeconds, TimeSpan bonus) =>
        Cap(normal + (bonus > TimeSpan.Zero ? bonus : TimeSpan.Zero), maxRecordingSeconds);

    /// <summary>One minute before the nominal end, or half of a shorter nominal length, so the warning always falls inside it.</summary>
    public static TimeSpan WarningLead(TimeSpan maximum) =>
        maximum / 2 < SessionTimeline.DefaultWarningLead ? maximum / 2 : SessionTimeline.DefaultWarningLead;

    private static TimeSpan Cap(TimeSpan length, long maxRecordingSeconds) =>
        maxRecordingSeconds > 0 && maxRecordingSeconds < length.TotalSeconds ? TimeSpan.FromSeconds(maxRecordingSeconds) : length;
}
