/*
 * Checks RecordingLimit's arithmetic with whole and fractional minutes built by M. It covers the
 * clip length still owed, the bonus, capping by the server's maximum in seconds, the warning lead
 * and when finishing is allowed.
 */
using Renlato.Windows.Core;

namespace Renlato.Windows.Tests.Core;

public sealed class RecordingLimitTests
{
    private static TimeSpan M(double minutes) => TimeSpan.FromMinutes(minutes);

    /// <summary>
    /// A clip is what remains of the required time but never less than one minute: 0.5 minute left
    /// or 2 minutes over both give 1. The 5-minute bonus goes away once the required time is met,
    /// and onboarding never gets it.
    /// </summary>
    [Theory]
    [InlineData(10, 0, false, 10, 5)]
    [InlineData(10, 4, false, 6, 5)]
    [InlineData(10, 9.5, false, 1, 5)]
    [InlineData(10, 12, false, 1, 0)]
    [InlineData(10, 0, true, 10, 0)]
    public void Clips_add_up_to_the_required_time_with_a_bonus_except_onboarding(double required, double accepted, bool onboarding, double clip, double bonus)
    {
        Assert.Equal(M(clip), RecordingLimit.NextClip(M(required), M(accepted)));
        Assert.Equal(M(bonus), RecordingLimit.BonusFor(onboarding, M(required), M(accepted)));
    }

    /// <summary>
    /// maxSeconds 0 means no cap. 720 s (12 min) leaves the nominal 10 but cuts stop at 15 down to
    /// 12. 300 s caps both at 5. A negative bonus adds nothing.
    /// </summary>
    [Theory]
    [InlineData(10, 0, 5, 10, 15)]
    [InlineData(10, 720, 5, 10, 12)]
    [InlineData(10, 300, 5, 5, 5)]
    [InlineData(10, 0, -1, 10, 10)]
    public void The_server_maximum_caps_the_nominal_time_and_the_bonus(double normal, long maxSeconds, double bonus, double maximum, double stop)
    {
        Assert.Equal(M(maximum), RecordingLimit.Maximum(M(normal), maxSeconds));
        Assert.Equal(M(stop), RecordingLimit.Stop(M(normal), maxSeconds, M(bonus)));
    }

    [Theory]
    [InlineData(10, 1)]
    [InlineData(1, 0.5)]
    public void The_warning_stays_inside_the_nominal_time(double maximum, double lead)
    {
        Assert.Equal(M(lead), RecordingLimit.WarningLead(M(maximum)));
        _ = new SessionTimeline(M(maximum), RecordingLimit.WarningLead(M(maximum)));
    }

    [Theory]
    [InlineData(true, 10, true)]
    [InlineData(true, 9.9, false)]
    [InlineData(false, 11, false)]
    public void Finish_opens_once_an_active_recording_reaches_the_nominal_time(bool active, double recorded, bool expected) =>
        Assert.Equal(expected, RecordingLimit.CanFinish(active, M(recorded), M(10)));
}
