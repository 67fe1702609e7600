/*
 * Tracks how long a session has actually recorded by adding up active spans between monotonic
 * timestamps. It moves from Recording into Grace once the normal duration is reached and finalizes
 * when grace runs out. Every public call first validates that time has not gone backwards. Pause,
 * Stop and Interrupt first Tick, so limits crossed by that moment emit their signals before the
 * span closes. Each call returns a TimelineUpdate carrying the phase, the recorded total and any
 * signals raised by that call.
 */
namespace Renlato.Windows.Core;

public sealed record TimelineUpdate(
    SessionPhase Phase,
    TimeSpan RecordedDuration,
    IReadOnlyList<SessionSignal> Signals,
    TimeSpan? BonusRemaining = null);

/// <summary>
/// Accumulates wall-clock spans that have actually been captured while tracking normal length and bonus grace.
/// Pausing closes a span; changing between normal length and grace continues the same document.
/// </summary>
public sealed class SessionTimeline
{
    public static readonly TimeSpan DefaultWarningLead = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan DefaultRecordedGrace = TimeSpan.FromMinutes(5);
    private readonly TimeSpan _normalDuration;
    private readonly TimeSpan _warningLead;
    private readonly TimeSpan _recordedGrace;
    private readonly TimeSpan? _reminderInterval;

    private TimeSpan _recorded;
    private TimeSpan? _activeSince;
    private TimeSpan _lastTimestamp;
    private bool _warningSent;
    private bool _graceWarningSent;
    private int _remindersSent = -1;

    public SessionTimeline(TimeSpan normalDuration, TimeSpan? warningLead = null, TimeSpan? recordedGrace = null, TimeSpan? reminderInterval = null)
    {
        // A comparison with null is false, so a null, zero or negative interval disables bonus
        // reminders.
        _reminderInterval = reminderInterval > TimeSpan.Zero ? reminderInterval : null;
        _normalDuration = normalDuration;
        _warningLead = warningLead ?? DefaultWarningLead;
        _recordedGrace = recordedGrace ?? DefaultRecordedGrace;
        // Grace may be zero, in which case reaching the normal duration finalizes directly without
        // entering Grace.
        if (_normalDuration <= TimeSpan.Zero || _warningLead <= TimeSpan.Zero || _warningLead >= _normalDuration || _recordedGrace < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(normalDuration), "Normal duration and warning must be positive; grace must be nonnegative and the warning must precede the end.");
        }
    }

    public SessionPhase Phase { get; private set; } = SessionPhase.Idle;
    /// <summary>
    /// Includes the open span only up to the latest timestamp seen by any call.
    /// </summary>
    public TimeSpan RecordedDuration => CurrentRecordedDuration(_lastTimestamp);
    public TimeSpan NormalDuration => _normalDuration;
    public TimeSpan WarningLead => _warningLead;
    public TimeSpan RecordedGrace => _recordedGrace;

    public TimelineUpdate Start(TimeSpan monotonicNow)
    {
        Observe(monotonicNow);
        // A timeline starts once; calls in any other phase just report the current state.
        if (Phase != SessionPhase.Idle) return Update();
        _activeSince = monotonicNow;
        Phase = SessionPhase.Recording;
        return Update(SessionSignal.Started);
    }

    public TimelineUpdate Pause(TimeSpan monotonicNow)
    {
        Observe(monotonicNow);
        if (Phase is not SessionPhase.Recording and not SessionPhase.Grace) return Update();
        // If the recorded time has already used up grace, Tick finalizes and Pause returns that
        // result unchanged.
        var expiry = Tick(monotonicNow);
        if (expiry.Phase == SessionPhase.Finalized) return expiry;
        Accumulate(monotonicNow);
        // Uses the phase after Tick, because Tick may have just moved Recording into Grace.
        Phase = expiry.Phase == SessionPhase.Grace ? SessionPhase.GracePaused : SessionPhase.Paused;
        return new(Phase, RecordedDuration, expiry.Signals, expiry.BonusRemaining);
    }

    public TimelineUpdate Resume(TimeSpan monotonicNow)
    {
        Observe(monotonicNow);
        if (Phase is not SessionPhase.Paused and not SessionPhase.GracePaused) return Update();
        _activeSince = monotonicNow;
        Phase = Phase == SessionPhase.GracePaused ? SessionPhase.Grace : SessionPhase.Recording;
        return Tick(monotonicNow);
    }

    /// <summary>
    /// Advances the bounded-duration contract without creating a shutdown substitute for recorded limits.
    /// Callers decide whether an active interval has failed for another operational reason.
    /// </summary>
    public TimelineUpdate Tick(TimeSpan monotonicNow)
    {
        Observe(monotonicNow);
        if (Phase is not SessionPhase.Recording and not SessionPhase.Grace)
        {
            return Update();
        }

        var recorded = CurrentRecordedDuration(monotonicNow);
        var signals = new List<SessionSignal>(3);
        TimeSpan? remaining = null;
        // Sent once, when recorded time reaches the normal duration minus the warning lead, even
        // if a single tick jumps past several limits.
        if (!_warningSent && recorded >= _normalDuration - _warningLead)
        {
            _warningSent = true;
            signals.Add(SessionSignal.WarningOneMinute);
        }

        if (_recordedGrace > TimeSpan.Zero && recorded >= _normalDuration)
        {
            if (Phase != SessionPhase.Grace)
            {
                signals.Add(SessionSignal.GraceStarted);
            }
            Phase = SessionPhase.Grace;
            // The reminder index is the number of whole intervals spent in grace, capped at
            // ceil(grace/interval) - 1 so no reminder coincides with expiry. With 5 min grace and
            // a 1 min interval, 2.5 min into grace gives index 2 and 3 min remaining; the cap is
            // 4, which leaves 1 min.
            var reminder = _reminderInterval is { } interval
                ? (int)Math.Min((int)Math.Max(0, Math.Ceiling((double)_recordedGrace.Ticks / interval.Ticks) - 1), (recorded - _normalDuration).Ticks / interval.Ticks)
                : 0;
            var graceRemaining = _recordedGrace - TimeSpan.FromTicks((_reminderInterval?.Ticks ?? 0) * reminder);
            // The first tick in Grace records the current index, so reminders skipped by sparse
            // ticks are not replayed later.
            if (!_graceWarningSent)
            {
                _graceWarningSent = true;
                _remindersSent = reminder;
                remaining = graceRemaining;
                signals.Add(SessionSignal.WarningFiveMinutesRemaining);
            }
            else if (reminder > _remindersSent)
            {
                _remindersSent = reminder;
                remaining = graceRemaining;
                signals.Add(SessionSignal.BonusReminder);
            }
        }

        if (recorded >= _normalDuration + _recordedGrace)
        {
            // Clamps the total to exactly normal plus grace, even when the tick arrives late.
            _recorded = _normalDuration + _recordedGrace;
            _activeSince = null;
            Phase = SessionPhase.Finalized;
            signals.Add(SessionSignal.GraceExpired);
        }

        return new(Phase, RecordedDuration, signals, remaining);
    }

    public TimelineUpdate Stop(TimeSpan monotonicNow)
    {
        Observe(monotonicNow);
        var signals = new List<SessionSignal>();
        if (Phase is SessionPhase.Recording or SessionPhase.Grace or SessionPhase.Paused or SessionPhase.GracePaused)
        {
            if (Phase is SessionPhase.Recording or SessionPhase.Grace)
            {
                var active = Tick(monotonicNow);
                signals.AddRange(active.Signals);
            }
            // If Tick just ran out grace, the update carries GraceExpired and not FinalizedByUser.
            if (Phase == SessionPhase.Finalized)
            {
                return new(Phase, RecordedDuration, signals);
            }
            if (_activeSince is not null)
            {
                Accumulate(monotonicNow);
            }
            Phase = SessionPhase.Finalized;
            signals.Add(SessionSignal.FinalizedByUser);
            return new(Phase, RecordedDuration, signals);
        }
        return Update();
    }

    public TimelineUpdate Interrupt(TimeSpan monotonicNow)
    {
        Observe(monotonicNow);
        var signals = new List<SessionSignal>();
        if (Phase is SessionPhase.Recording or SessionPhase.Grace or SessionPhase.Paused or SessionPhase.GracePaused)
        {
            if (Phase is SessionPhase.Recording or SessionPhase.Grace)
            {
                var active = Tick(monotonicNow);
                signals.AddRange(active.Signals);
            }
            if (Phase == SessionPhase.Finalized)
            {
                return new(Phase, RecordedDuration, signals);
            }
            if (_activeSince is not null)
            {
                Accumulate(monotonicNow);
            }
            // A paused timeline has no open span, so it is interrupted without adding any time.
            Phase = SessionPhase.Interrupted;
            signals.Add(SessionSignal.Interrupted);
            return new(Phase, RecordedDuration, signals);
        }
        return Update();
    }

    private void Accumulate(TimeSpan now)
    {
        if (_activeSince is { } since)
        {
            _recorded += now - since;
            _activeSince = null;
        }
    }

    private TimeSpan CurrentRecordedDuration(TimeSpan now) => _activeSince is { } since
        ? _recorded + (now - since)
        : _recorded;

    private void Observe(TimeSpan now)
    {
        // The first timestamp is compared with zero, so a negative start time throws.
        if (now < _lastTimestamp)
        {
            throw new ArgumentOutOfRangeException(nameof(now), "Monotonic timestamps cannot go backwards.");
        }
        _lastTimestamp = now;
    }

    private TimelineUpdate Update(params SessionSignal[] signals) => new(Phase, RecordedDuration, signals);
}
