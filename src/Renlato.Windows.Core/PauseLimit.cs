namespace Renlato.Windows.Core;

/// <summary>Times one pause; a pause of more than <see cref="Maximum"/> closes the clip.</summary>
public sealed class PauseLimit(Func<TimeSpan>? now)
{
    public static readonly TimeSpan Maximum = TimeSpan.FromMinutes(5);
    private readonly Func<TimeSpan> _now = now ?? (() => CaptureClock.Now);
    private TimeSpan? _since;

    /// <summary>Starts timing, unless a pause is already being timed.</summary>
    public void Start() => _since ??= _now();

    public void Clear() => _since = null;

    public bool Expired => _since is { } since && _now() - since > Maximum;
}
