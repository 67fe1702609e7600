namespace Renlato.Windows.Platform;

/// <summary>Best-effort recording start/stop diagnostics. Failures and ordering never affect capture state.</summary>
public sealed class RecordingEvents(bool onboarding, Func<string, Task> send)
{
    private readonly bool _onboarding = onboarding;
    private readonly Func<string, Task> _send = send;
    private bool _started, _stopped;
    private readonly object _gate = new();

    /// <summary>Serializes the latest diagnostic report. Tests await this immediately after the stop call.</summary>
    public Task Pending { get; private set; } = Task.CompletedTask;

    /// <summary>Releases its event once and never reopens a stop event for an explicit status race.</summary>
    public void Started()
    {
        lock (_gate) StartedLocked();
    }

    /// <summary>Records exactly one observable running transition, whichever stop path reaches it first.</summary>
    public void Stopped(bool finalized)
    {
        lock (_gate) StoppedLocked(finalized);
    }

    /// <summary>Lock-free body: callers already hold <see cref="_gate"/>.</summary>
    private void StartedLocked()
    {
        // A start after any stop is ignored, and only the first start reports.
        if (_started || _stopped) return;
        _started = true;
        Report(_onboarding ? "onboarding_started" : "recording_started");
    }

    /// <summary>Lock-free body: callers already hold <see cref="_gate"/>.</summary>
    private void StoppedLocked(bool finalized)
    {
        if (_stopped) return;
        // Set even without a start, blocking later starts; an unstarted session reports nothing.
        _stopped = true;
        if (!_started) return;
        Report(_onboarding && finalized ? "onboarding_recorded" : "recording_stopped");
    }

    private void Report(string kind)
    {
        // Chaining on the previous task keeps reports in call order.
        var previous = Pending;
        Pending = Task.Run(async () =>
        {
            await previous.ConfigureAwait(false);
            // Swallowing send failures keeps the chain from faulting, so later reports still run.
            try { await _send(kind).ConfigureAwait(false); } catch (Exception) { }
        });
    }
}
