/*
 * SoundGate turns a stream of timestamped level readings into a latched "sound detected" flag. It
 * also reports when no sound has been detected for a while after construction or Reset.
 * VideoOutputSize scales a source frame down, never up, to even dimensions with the long side at
 * most 1920.
 */
namespace Renlato.Windows.Core;

public sealed class SoundGate
{
    public static readonly TimeSpan Hold = TimeSpan.FromMilliseconds(200), MaxGap = TimeSpan.FromSeconds(1), HintAfter = TimeSpan.FromSeconds(5);
    public const double Threshold = 0.003;

    private TimeSpan _since;
    private TimeSpan _loud, _lastLoud, _lastReading;
    private bool _hasLoud;

    public SoundGate(TimeSpan now)
    {
        _since = now;
    }

    public bool Detected { get; private set; }

    public void Reset(TimeSpan now)
    {
        Detected = false;
        _loud = TimeSpan.Zero;
        _hasLoud = false;
        _lastReading = now;
        _since = now;
    }

    public bool Update(double level, TimeSpan now)
    {
        if (Detected)
        {
            return true;
        }
        var interval = now - _lastReading;
        _lastReading = now;
        if (!double.IsFinite(level) || level < Threshold)
        {
            // A quiet reading clears the loud total only if more than a second has passed since
            // the last loud reading, so short dips keep the total.
            if (_hasLoud && now - _lastLoud > MaxGap)
            {
                _loud = TimeSpan.Zero;
                _hasLoud = false;
            }
            return false;
        }
        if (_hasLoud && now - _lastLoud > MaxGap)
        {
            _loud = TimeSpan.Zero;
            _hasLoud = false;
        }
        // The first loud reading after quiet counts as 100 ms, and later ones add the time since
        // the previous reading, capped at 250 ms. With readings every 50 ms the total goes 100,
        // 150, 200 ms, so detection latches on the third loud reading.
        _loud += _hasLoud
            ? TimeSpan.FromTicks(Math.Min(interval.Ticks, TimeSpan.FromMilliseconds(250).Ticks))
            : TimeSpan.FromMilliseconds(100);
        _hasLoud = true;
        _lastLoud = now;
        if (_loud >= Hold)
        {
            Detected = true;
        }
        return Detected;
    }

    public bool ShouldHint(TimeSpan now) => !Detected && now - _since >= HintAfter;
}

public static class VideoOutputSize
{
    public const int MaximumLongSide = 1920;

    public static (int Width, int Height) Fit(int sourceWidth, int sourceHeight)
    {
        if (sourceWidth <= 0 || sourceHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceWidth));
        }
        // 3840x2160 gives scale 0.5 and becomes 1920x1080, while 1001x601 keeps scale 1 and is
        // rounded down to 1000x600.
        var scale = Math.Min(1.0, MaximumLongSide / (double)Math.Max(sourceWidth, sourceHeight));
        return (Even((int)Math.Floor(sourceWidth * scale)), Even((int)Math.Floor(sourceHeight * scale)));
    }

    /// <summary>
    /// Clearing the low bit rounds down to even, and the floor of 2 keeps a 1-pixel side from
    /// becoming 0.
    /// </summary>
    private static int Even(int value) => Math.Max(2, value & ~1);
}
