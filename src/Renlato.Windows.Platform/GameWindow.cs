namespace Renlato.Windows.Platform;

/// <summary>A visible top-level window. <paramref name="Executable"/> is the process image file name, e.g. "Game.exe".</summary>
public sealed record GameWindow(long Handle, uint ProcessId, string Executable, string Title);

/// <summary>The result of searching the open windows for the game.</summary>
public sealed record GameWindowResult(GameWindowMatch Match, GameWindow? Window);

public static class GameWindowPolicy
{
    /// <summary>The windows of the expected executables (matched by file name), excluding this process.</summary>
    public static GameWindowResult Find(IReadOnlyCollection<string> executables, IEnumerable<GameWindow> windows, uint ownProcessId)
    {
        // Only the file name of each expected path is compared, case-insensitively, so
        // "bin/Game.exe" and "bin\Game.exe" both match a window of "game.exe".
        var names = executables.Select(e => e.Split('/', '\\')[^1]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // This process is excluded so the app's own window never counts. Two matches are enough to
        // tell One from Several, so the search stops there.
        var found = windows.Where(w => w.ProcessId != ownProcessId && names.Contains(w.Executable)).Take(2).ToList();
        // Several matches return no window, so the caller never binds to an arbitrary one.
        return found.Count switch
        {
            0 => new(GameWindowMatch.None, null),
            1 => new(GameWindowMatch.One, found[0]),
            _ => new(GameWindowMatch.Several, null),
        };
    }

    /// <summary>The Game step is skipped when the private build is installed and its window is already open, unless it is being installed.</summary>
    public static bool SkipGameStep(bool privateGameInstalled, bool gameOpen, bool installing) =>
        privateGameInstalled && gameOpen && !installing;
}

public static class DirectCapturePolicy
{
    /// <summary>Binds the capture directly to the one current game window and returns its size;
    /// null (use the Windows picker) otherwise or when Windows refuses permission.</summary>
    public static (int Width, int Height)? Resolve(GameWindowResult found, Func<GameWindow, bool> isCurrent,
        Func<GameWindow, (int, int)?> create, Func<Exception, bool> isPermission)
    {
        // The current-window check runs before create, so a window that went away is never bound.
        // Only permission errors fall back to the picker; any other error propagates.
        if (found is not { Match: GameWindowMatch.One, Window: { } window } || !isCurrent(window)) return null;
        try { return create(window); }
        catch (Exception error) when (isPermission(error)) { return null; }
    }
}
