using System.Windows;

namespace Renlato.Windows.Desktop;

public partial class PlayerWindow
{
    /// <summary>Closing while recording, sending or cleaning up first finalizes the recording, waits for the work and
    /// removes the private game; an administrator restart closes at once.</summary>
    async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The second Close, issued once cleanup has finished, passes through here and lets the
        // window close.
        if (_closeDone) return;
        // A close request while cleanup is still running is refused, so cleanup never runs twice.
        if (_closeStarted) { e.Cancel = true; return; }
        _closing = true;
        UpdatePresence();
        _work.Cancel();
        _download?.Cancel();
        // An administrator relaunch skips cleanup. The close is not cancelled, so the window
        // closes at once.
        if (_restartRequested) return;
        // Must be set before the first await. After that, the close can no longer be cancelled.
        e.Cancel = true;
        _closeStarted = true;
        try
        {
            await _recorder.CloseAsync();
            // Failures of cancelled work are swallowed, so closing still goes on to cleanup.
            try { await _activeWork; } catch (Exception) { /* the work was cancelled; its own handler reports */ }
            await _diagnosticsSave;
            try { await _gameCleanup; } catch (Exception) { }
            await CleanupGameAsync();
            await _installer.DisposeAsync();
            await Microphone.CloseAsync();
        }
        catch (Exception error)
        {
            // On failure the window is reopened for use: the flags are cleared and a fresh token
            // source replaces the cancelled one.
            _permissionFailed |= AdministratorRetry.IsPermission(error);
            _gameCleanupFailed = true;
            _closeStarted = false;
            _closing = false;
            _work = new();
            UpdatePresence();
            Render();
            MessageBox.Show(this, L("game_cleanup_failed"), L("app_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _closeDone = true;
        // Queued background-priority dispatcher work runs before the second Close. That Close
        // re-enters Window_Closing and passes through because _closeDone is set.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
        Close();
    }

    /// <summary>Stops the private game's process and deletes the installed build; throws when either fails.</summary>
    async Task CleanupGameAsync()
    {
        // The process is stopped before the build is deleted. If StopAsync throws, _gameProcess is
        // kept and nothing is deleted.
        if (_gameProcess is { } game)
        {
            await game.StopAsync();
            _gameProcess = null;
        }
        await _installer.DeleteAsync();
    }
}
