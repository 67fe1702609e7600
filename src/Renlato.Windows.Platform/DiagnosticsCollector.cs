using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Renlato.Windows.Platform;

/// <summary>
/// The one collector: owned by the app host, no
/// second store. Caps are the schema's (400 events, 30 exception shapes),
/// so a full cut validates server-side.
/// Thread-safe — screen/click/capture run on the UI thread, failures may
/// be recorded concurrently from the pipe thread.
/// </summary>
public sealed class DiagnosticsCollector
{
    public const int MaxEvents = 400;
    public const int MaxExceptions = 30;
    public const int MaxFrames = 20;

    /// <summary>
    /// Lower-case ASCII letters, digits, '_', '.' and '-', 1 to 40 characters; Safe lower-cases
    /// before matching.
    /// </summary>
    private static readonly Regex Identifier = new("^[a-z0-9_.-]{1,40}$", RegexOptions.Compiled);
    private static readonly Regex FrameName = new(@"^[A-Za-z0-9_.<>`+$\[\],]{1,200}$", RegexOptions.Compiled);

    private readonly object _gate = new();
    private readonly Func<long> _clock;
    private readonly Queue<DiagnosticEvent> _events = new();
    private readonly List<DiagnosticException> _exceptions = new();
    private int _droppedEvents;
    private int _droppedExceptions;
    private string? _lastScreen;

    public DiagnosticsCollector(Func<long>? clockMs = null)
    {
        var watch = Stopwatch.StartNew();
        // The default T values are milliseconds since this collector was created, not wall-clock
        // time.
        _clock = clockMs ?? (() => watch.ElapsedMilliseconds);
    }

    /// <summary>
    /// The value is trimmed and lower-cased; anything that is
    /// not a short identifier becomes "other".
    /// </summary>
    public static string Safe(string? value)
    {
        string normalized = (value ?? "").Trim().ToLowerInvariant();
        return Identifier.IsMatch(normalized) ? normalized : "other";
    }

    /// <summary>A repeated current screen is one row.</summary>
    public void Screen(string name)
    {
        string safe = Safe(name);
        lock (_gate)
        {
            // Only a consecutive repeat is suppressed: A, A, B, A records A, B, A.
            if (safe == _lastScreen) return;
            _lastScreen = safe;
            Add("screen", safe);
        }
    }

    public void Click(string control) { lock (_gate) Add("click", Safe(control)); }

    public void Capture(string name, string? detail = null)
    {
        lock (_gate) Add("capture", Safe(name), detail == null ? null : Safe(detail));
    }

    public void Failure(string code) { lock (_gate) Add("failure", Safe(code)); }

    public void Timing(string name, long milliseconds)
    {
        // The value is clamped to 0 to 86,400,000 ms, which is one day.
        lock (_gate) Add("timing", Safe(name), Math.Clamp(milliseconds, 0, 86_400_000).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Records one exception shape. A shape with the same type, area and
    /// top frame as a recorded one merges into it with a summed count;
    /// past the cap, new shapes are only counted as dropped.
    /// </summary>
    public void Exception(Exception error, string area)
    {
        string type = error.GetType().FullName ?? "unknown";
        var digest = new DiagnosticException(
            FrameName.IsMatch(type) ? type : "unknown",
            error.HResult,
            Safe(area),
            Frames(error),
            1);
        lock (_gate)
        {
            // Every exception adds a failure event, including ones that merge or are dropped.
            Add("failure", "exception");
            // HResult and the lower frames are not compared, so a merged shape keeps the first
            // occurrence's HResult and frames.
            int index = _exceptions.FindIndex(e => e.Type == digest.Type
                && e.Area == digest.Area
                && e.Frames.FirstOrDefault() == digest.Frames.FirstOrDefault());
            if (index >= 0)
            {
                _exceptions[index] = _exceptions[index] with { Count = _exceptions[index].Count + 1 };
            }
            else if (_exceptions.Count < MaxExceptions)
            {
                _exceptions.Add(digest);
            }
            else
            {
                _droppedExceptions++;
            }
        }
    }

    /// <summary>The tray's transparency view.</summary>
    public DiagnosticsSnapshot Peek()
    {
        lock (_gate) return new DiagnosticsSnapshot(_events.ToList(), _exceptions.ToList(), _droppedEvents, _droppedExceptions);
    }

    /// <summary>Transmission arm at cancellation.</summary>
    public DiagnosticsSnapshot Cut()
    {
        lock (_gate)
        {
            var snapshot = new DiagnosticsSnapshot(_events.ToList(), _exceptions.ToList(), _droppedEvents, _droppedExceptions);
            _events.Clear();
            _exceptions.Clear();
            // Resetting _lastScreen makes the first screen after a cut record again.
            _droppedEvents = _droppedExceptions = 0;
            _lastScreen = null;
            return snapshot;
        }
    }

    private void Add(string kind, string name, string? detail = null)
    {
        _events.Enqueue(new DiagnosticEvent(_clock(), kind, name, detail));
        // The oldest events are evicted first, and each eviction is counted in DroppedEvents.
        while (_events.Count > MaxEvents)
        {
            _events.Dequeue();
            _droppedEvents++;
        }
    }

    /// <summary>
    /// The first 20 frames of the stack trace: method names only, the line
    /// offset never read — the offset is the privacy boundary. A frame whose
    /// name falls outside the allowed characters is kept as "?".
    /// </summary>
    internal static IReadOnlyList<string> Frames(Exception error)
    {
        var frames = new List<string>();
        foreach (string raw in (error.StackTrace ?? "").Split('\n'))
        {
            string line = raw.Trim();
            if (!line.StartsWith("at ", StringComparison.Ordinal)) continue;
            line = line[3..];
            int paren = line.IndexOf('(');
            // Cutting at the first '(' removes the parameter list and any trailing " in file:line"
            // part.
            if (paren > 0) line = line[..paren];
            frames.Add(FrameName.IsMatch(line) ? line : "?");
            if (frames.Count == MaxFrames) break;
        }

        return frames;
    }
}
