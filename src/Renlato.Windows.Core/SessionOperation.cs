/*
 * Runs a session's startup delegate at most once and its finalization delegate at most once.
 * Finalization first waits for any startup that already exists to settle, whatever its outcome.
 * Finalize can be called repeatedly and returns the same task each time. One cancellation source
 * serves both startup and CancelStartup and is never replaced.
 */
namespace Renlato.Windows.Core;

/// <summary>
/// Permits at most one startup transition and one terminal media finalization for a Session.
/// </summary>
public sealed class SessionOperation
{
    private readonly object _sync = new();
    private readonly CancellationTokenSource _startupCancellation = new();
    private Task? _startup;
    private Task? _finalization;

    public bool HasWork
    {
        get
        {
            lock (_sync)
            {
                return _startup is not null || _finalization is not null;
            }
        }
    }

    public Task Start(Func<CancellationToken, Task> start)
    {
        TaskCompletionSource completion;
        lock (_sync)
        {
            // Start also throws after Finalize, so finalization can never be followed by a new
            // startup.
            if (_startup is not null || _finalization is not null)
            {
                throw new InvalidOperationException("Session work has already started.");
            }
            // Once CancelStartup has been called, every later Start throws
            // OperationCanceledException here.
            _startupCancellation.Token.ThrowIfCancellationRequested();
            // Asynchronous continuations keep awaiting code from running inline on the thread that
            // completes the task.
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _startup = completion.Task;
        }

        _ = RunStartAsync(start, completion);
        return completion.Task;
    }

    public void CancelStartup()
    {
        _startupCancellation.Cancel();
    }

    public Task Finalize(Func<Task> finalize)
    {
        TaskCompletionSource completion;
        Task startup;
        lock (_sync)
        {
            if (_finalization is not null)
            {
                return _finalization;
            }

            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _finalization = completion.Task;
            // If Finalize comes before Start, it waits on nothing, and later Start calls throw.
            startup = _startup ?? Task.CompletedTask;
        }

        _ = RunFinalizationAsync(startup, finalize, completion);
        return completion.Task;
    }

    private async Task RunStartAsync(Func<CancellationToken, Task> start, TaskCompletionSource completion)
    {
        try
        {
            await start(_startupCancellation.Token).ConfigureAwait(false);
            // If cancellation was requested while start ran, the task ends cancelled even if start
            // itself succeeded.
            _startupCancellation.Token.ThrowIfCancellationRequested();
            completion.TrySetResult();
        }
        catch (OperationCanceledException)
        {
            completion.TrySetCanceled(_startupCancellation.Token);
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
        }
    }

    private static async Task RunFinalizationAsync(Task startup, Func<Task> finalize, TaskCompletionSource completion)
    {
        try
        {
            await startup.ConfigureAwait(false);
        }
        catch
        {
            // Finalization still runs when startup failed or was cancelled.
        }

        try
        {
            await finalize().ConfigureAwait(false);
            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
        }
    }
}
