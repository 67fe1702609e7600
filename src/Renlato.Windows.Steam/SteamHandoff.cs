using System.ComponentModel;
using System.Diagnostics;

namespace Renlato.Windows.Steam;

/// <summary>Hands install or run to the Steam client through steam:// links; nothing is bought or redeemed.</summary>
public static class SteamHandoff
{
    /// <summary>Opens the link with the shell, which passes it to the Steam client.</summary>
    public static void OpenClient(Uri uri) => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();

    /// <summary>Asks the client for the action; false when the link could not be opened.</summary>
    public static bool TryStartStore(SteamAppId appId, SteamAction action, Action<Uri> open)
    {
        try
        {
            open(Link(appId, action));
            return true;
        }
        catch (Win32Exception)
        {
            // Process.Start throws Win32Exception when the shell cannot open the link; other
            // exceptions, including one for an unknown action, propagate.
            return false;
        }
    }

    /// <summary>Asks the client for the action the diagnosis allows; throws InvalidOperationException otherwise.</summary>
    public static void Send(SteamGame game, SteamDiscoveryResult result, SteamAction action, Action<Uri> open)
    {
        // A result about another app cannot authorize this one; Install needs CanInstall, and any
        // other action needs CanLaunch.
        if (result.AppId != game.AppId || !(action == SteamAction.Install ? result.CanInstall : result.CanLaunch))
            throw new InvalidOperationException($"Steam cannot {action} app {game.AppId} in state {result.State}.");
        open(Link(game.AppId, action));
    }

    static Uri Link(SteamAppId appId, SteamAction action) => new(action switch
    {
        SteamAction.Install => $"steam://install/{appId}",
        SteamAction.Run => $"steam://run/{appId}",
        _ => throw new ArgumentOutOfRangeException(nameof(action)),
    });
}
