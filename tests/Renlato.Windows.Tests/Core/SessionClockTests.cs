/*
 * Tests the session timing parts. RecordingLimit values build a SessionTimeline, which turns
 * start, tick, pause, resume and stop calls at given elapsed times into phases and signals.
 * CaptureClock maps capture timestamps onto active recording time and leaves out pauses.
 * PauseLimit measures one pause, and SessionOperation orders startup against finalization. The
 * clocks take a delegate that returns the current time, so each test moves time forward by
 * assigning to a local variable.
 */
using Renlato.Windows.Core;

namespace Renlato.Windows.Tests.Core;

public sealed class SessionClockTests
{
    private static TimeSpan M(double minutes) => TimeSpan.FromMinutes(minutes);
    private static TimeSpan S(double seconds) => TimeSpan.FromSeconds(seconds);

    [Fact]
    public void Timeline_built_from_the_limits_warns_then_runs_the_bonus_to_its_end()
    {
        // As PlayerRecorder builds it: a 10-minute clip with the 5-minute bonus.
        var normal = RecordingLimit.NextClip(M(10), TimeSpan.Zero);
        var maximum = RecordingLimit.Maximum(normal, 0);
        // The bonus is the stop point minus the maximum. The asserts below show a 10-minute
        // maximum, a warning one minute before it and a 5-minute bonus.
        var bonus = RecordingLimit.Stop(normal, 0, RecordingLimit.BonusFor(false, M(10), TimeSpan.Zero)) - maximum;
        var timeline = new SessionTimeline(maximum, RecordingLimit.WarningLead(maximum), bonus, RecordingLimit.BonusReminderInterval);

        Assert.Equal([SessionSignal.Started], timeline.Start(TimeSpan.Zero).Signals);
        Assert.Empty(timeline.Tick(M(8.9)).Signals);
        Assert.Equal([SessionSignal.WarningOneMinute], timeline.Tick(M(9)).Signals);
        Assert.Equal(SessionPhase.Paused, timeline.Pause(M(9.5)).Phase);
        // Resume reports 9.5 minutes because the pause from 9.5 to 12 minutes is not counted.
        Assert.Equal(M(9.5), timeline.Resume(M(12)).RecordedDuration);

        // At 12.5 minutes the recorded time is 9.5 + 0.5 = 10 minutes, the maximum. One tick
        // therefore raises both GraceStarted and the five-minute warning.
        var grace = timeline.Tick(M(12.5));
        Assert.Equal([SessionSignal.GraceStarted, SessionSignal.WarningFiveMinutesRemaining], grace.Signals);
        Assert.Equal((SessionPhase.Grace, M(5)), (grace.Phase, grace.BonusRemaining));
        Assert.True(RecordingLimit.CanFinish(true, grace.RecordedDuration, maximum));

        // One recorded minute into grace, at 11 minutes recorded, a reminder fires and 4 minutes
        // of bonus remain.
        var reminder = timeline.Tick(M(13.5));
        Assert.Equal([SessionSignal.BonusReminder], reminder.Signals);
        Assert.Equal(M(4), reminder.BonusRemaining);
        Assert.Equal(SessionPhase.GracePaused, timeline.Pause(M(14)).Phase);
        timeline.Resume(M(20));

        // Recorded time is 9.5 + 0.5 + 1.5 + 3.5 = 15 minutes, the maximum plus the bonus. This
        // single tick gives a reminder followed by GraceExpired and finalizes the timeline.
        var end = timeline.Tick(M(23.5));
        Assert.Equal([SessionSignal.BonusReminder, SessionSignal.GraceExpired], end.Signals);
        Assert.Equal((SessionPhase.Finalized, M(15)), (end.Phase, end.RecordedDuration));
        // Once the timeline is finalized, Stop raises no further signals.
        Assert.Empty(timeline.Stop(M(24)).Signals);
    }

    [Fact]
    public void Capture_clock_leaves_out_pauses_and_stops_at_its_maximum()
    {
        var now = TimeSpan.Zero;
        var clock = new CaptureClock(S(4), () => now);
        // Mapping before Start fails.
        Assert.False(clock.TryMap(S(0.5), S(0.01), out _));
        clock.Start(TimeSpan.Zero);
        now = S(2);
        clock.Pause();
        now = S(5);
        clock.Resume();

        // The clock starts at 0, pauses at 2 s and resumes at 5 s, so only 2 s of active time have
        // passed.
        Assert.Equal(S(2), clock.ActiveElapsed);
        // A sample at 3 s falls inside the pause. The one at 1.995 s is rejected as well, so in
        // this sequence only samples after the resume are mapped.
        Assert.False(clock.TryMap(S(3), S(0.01), out _));
        Assert.False(clock.TryMap(S(1.995), S(0.01), out _));
        // 5.5 s maps to 2 s of active time before the pause plus 0.5 s after the resume at 5 s,
        // which is 2.5 s.
        Assert.True(clock.TryMap(S(5.5), S(0.01), out var mapped));
        Assert.Equal(S(2.5), mapped);

        now = S(8);
        // At 8 s the active time would be 2 + 3 = 5 s, so it is capped at the 4 s maximum. A
        // sample at 7.5 s would map to 4.5 s, past that cap, and is rejected.
        Assert.True(clock.MaximumReached);
        Assert.Equal(S(4), clock.ActiveElapsed);
        Assert.False(clock.TryMap(S(7.5), S(0.01), out _));
        clock.Stop();
        now = S(9);
        Assert.Equal(S(4), clock.RecordingLimit);
        // After Stop, WallElapsed still follows the time source and includes the pause, while
        // RecordingLimit stays at 4 s.
        Assert.Equal(S(9), clock.WallElapsed);
    }

    [Fact]
    public void Pause_limit_expires_only_after_more_than_five_minutes_of_one_pause()
    {
        var now = TimeSpan.Zero;
        var limit = new PauseLimit(() => now);
        limit.Start();
        now = M(3);
        // A second Start during a pause does not restart the measurement, because expiry is still
        // counted from 0.
        limit.Start();
        now = M(5);
        // Exactly 5 minutes is not yet expired. Expiry needs strictly more than 5 minutes.
        Assert.False(limit.Expired);
        now = M(5) + S(1);
        Assert.True(limit.Expired);
        limit.Clear();
        Assert.False(limit.Expired);
        limit.Start();
        now = M(10);
        // After Clear, a new pause started at 5:01 has lasted only 4:59 at 10 minutes.
        Assert.False(limit.Expired);
    }

    [Fact]
    public async Task Session_operation_allows_one_start_and_runs_one_finalization_after_it()
    {
        var operation = new SessionOperation();
        var startup = new TaskCompletionSource();
        void StartAgain() => _ = operation.Start(_ => Task.CompletedTask);
        var started = operation.Start(_ => startup.Task);
        // A second Start while the first is still running throws.
        Assert.Throws<InvalidOperationException>(StartAgain);

        var runs = 0;
        var first = operation.Finalize(() => { runs++; return Task.CompletedTask; });
        // Repeated Finalize calls return the same task, and the callback waits until startup has
        // finished.
        Assert.Same(first, operation.Finalize(() => { runs++; return Task.CompletedTask; }));
        Assert.Equal(0, runs);

        startup.SetException(new IOException("start failed"));
        // Even when startup fails, the queued finalization runs exactly once. After that, Start
        // stays refused.
        await Assert.ThrowsAsync<IOException>(() => started);
        await first;
        Assert.Equal(1, runs);
        Assert.Throws<InvalidOperationException>(StartAgain);
    }

    [Fact]
    public async Task Session_operation_cancels_a_startup_in_progress()
    {
        var operation = new SessionOperation();
        // CancelStartup cancels the token passed to the startup delegate, so the pending start
        // ends in cancellation.
        var started = operation.Start(token => Task.Delay(Timeout.Infinite, token));
        operation.CancelStartup();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => started);
    }
}
