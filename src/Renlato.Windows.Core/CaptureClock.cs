/*
 * Converts monotonic timestamps into recording time that leaves out paused intervals and is capped
 * at a maximum duration. Start fixes the origin once, Pause and Resume record closed pause
 * intervals, and Stop fixes an end. Map subtracts every pause overlap from the time since the
 * origin. TryMap rejects packets that come before the origin, overlap any pause, start at or after
 * the end, or map at or past the maximum. One lock guards all state, so these calls can come from
 * different threads.
 */
namespace Renlato.Windows.Core;

public sealed class CaptureClock(TimeSpan maximumDuration, Func<TimeSpan>? now = null)
{
    private readonly Func<TimeSpan> _now = now ?? (() => Now);
    private readonly object _sync = new();
    private readonly List<(TimeSpan Start, TimeSpan End)> _pauses = [];
    private TimeSpan? _origin, _pause, _end;

    public static TimeSpan Now => TimeSpan.FromSeconds(System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency);

    public void Start(TimeSpan origin)
    {
        lock (_sync) _origin ??= origin;
    }

    public TimeSpan WallElapsed
    {
        get
        {
            lock (_sync) return _origin is { } origin ? _now() - origin : TimeSpan.Zero;
        }
    }

    public TimeSpan ActiveElapsed
    {
        get
        {
            lock (_sync) return Map(_end ?? _pause ?? _now());
        }
    }

    public bool MaximumReached => ActiveElapsed >= maximumDuration;

    public TimeSpan RecordingLimit
    {
        get
        {
            lock (_sync) return _end is { } end ? Map(end) : maximumDuration;
        }
    }

    public void Pause()
    {
        lock (_sync) _pause ??= _now();
    }

    public void Resume()
    {
        lock (_sync)
        {
            if (_pause is not { } pause) return;
            _pauses.Add((pause, _now()));
            _pause = null;
        }
    }

    public void Stop()
    {
        lock (_sync) _end ??= _now();
    }

    public bool TryMap(TimeSpan timestamp, TimeSpan packetDuration, out TimeSpan mapped)
    {
        lock (_sync)
        {
            mapped = TimeSpan.Zero;
            if (_origin is not { } origin || timestamp < origin || _pause is { } paused && timestamp + packetDuration > paused
                || _end is { } ended && timestamp >= ended || _pauses.Any(p => timestamp < p.End && timestamp + packetDuration > p.Start)) return false;
            mapped = Map(timestamp);
            return mapped < maximumDuration;
        }
    }

    private TimeSpan Map(TimeSpan timestamp)
    {
        if (_origin is not { } origin) return TimeSpan.Zero;
        // Only the part of each closed pause before the timestamp is removed. For a pause from 10
        // s to 14 s, a timestamp of 12 s removes 2 s, 20 s removes 4 s, and 8 s removes nothing.
        long removed = _pauses.Sum(p => Math.Max(0, Math.Min(timestamp.Ticks, p.End.Ticks) - p.Start.Ticks));
        if (_pause is { } paused) removed += Math.Max(0, timestamp.Ticks - paused.Ticks);
        return TimeSpan.FromTicks(Math.Clamp(timestamp.Ticks - origin.Ticks - removed, 0, maximumDuration.Ticks));
    }
}
