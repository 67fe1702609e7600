namespace Renlato.Windows.Platform;

/// <summary>
/// Position relies on the steps up to Send being the first enum values, numbered from 0. In
/// Support, the first failing check wins. A cap of 0 means no cap; a 30-minute session with a 1200
/// s cap is TimeCapped (1200 &lt; 1800). The 60L keeps the product in long. MissingActiveMs never
/// goes below 0.
/// </summary>
public static class PlayerFlowPolicy
{
    /// <summary>The step number among the 5 numbered steps (code to send), or null.</summary>
    public static int? Position(PlayerStep step) => step <= PlayerStep.Send ? (int)step + 1 : null;

    /// <summary>Why this app cannot run the session, or <see cref="UnavailableReason.None"/>.</summary>
    public static UnavailableReason Support(EnrollmentView view) =>
        view.PlaytestPlatform != "windows" ? UnavailableReason.NotForPc
        : view.RecordedBy != "app" ? UnavailableReason.GuidedByQa
        : view.Kind == "onboarding" ? UnavailableReason.Onboarding
        : view.DurationMinutes <= 0 ? UnavailableReason.MissingDuration
        : view.MaxRecordingSeconds > 0 && view.MaxRecordingSeconds < view.DurationMinutes * 60L ? UnavailableReason.TimeCapped
        : view.Steam is null && view.Windows is null && view.Package is null ? UnavailableReason.NoGameConfig
        : UnavailableReason.None;

    /// <summary>Active time the server still needs before the session can be submitted.</summary>
    public static long MissingActiveMs(EnrollmentView view) => Math.Max(0, view.MinimumActiveMs - view.AcceptedActiveMs);
}
