using System.Globalization;

namespace Renlato.Windows.Steam;

/// <summary>A validated Steam app id (uint32).</summary>
public readonly record struct SteamAppId(uint Value)
{
    /// <summary>Parses decimal digits without sign, spaces or leading zeros; throws ArgumentException otherwise.</summary>
    public static SteamAppId Parse(string text) =>
        text is [>= '1' and <= '9', ..] && uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out uint value)
            ? new(value)
            : throw new ArgumentException("Invalid Steam app id.", nameof(text));

    /// <summary>The decimal id.</summary>
    public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
}

/// <summary>A game by app id, title and expected executable.</summary>
public sealed record SteamGame(SteamAppId AppId, string Title, string? ExpectedExecutable)
{
    /// <summary>The title, as shown in pickers.</summary>
    public override string ToString() => Title;
}

/// <summary>An immutable diagnosis of one game in the local Steam libraries.</summary>
public sealed record SteamDiscoveryResult(
    SteamGame? Game,
    SteamInstallState State,
    SteamIssue Issue,
    IReadOnlyList<string> Libraries,
    IReadOnlyList<string> Manifests,
    bool Frozen,
    Steam64 Account,
    string? InstallDir,
    string? InstallFolder)
{
    /// <summary>The app the diagnosis is about.</summary>
    public SteamAppId AppId => Game?.AppId ?? default;

    /// <summary>The expected install folder name and executable.</summary>
    public (string FolderName, string ExecutableRelativePath) Configuration => (InstallDir ?? "", Game?.ExpectedExecutable ?? "");

    /// <summary>Steam may be asked to install the game: it is known and not installed anywhere.</summary>
    public bool CanInstall => Game is not null && State == SteamInstallState.Missing && Issue == SteamIssue.None;

    /// <summary>Steam may be asked to run the game: it is installed.</summary>
    public bool CanLaunch => Game is not null && State == SteamInstallState.Installed;

    /// <summary>Some action may be handed to the Steam client.</summary>
    public bool CanRequestAction => CanInstall || CanLaunch;
}

/// <summary>Freeze marker of a diagnosis; only its empty value is used.</summary>
public sealed record SteamFreeze(bool State)
{
    /// <summary>Not frozen.</summary>
    public static SteamFreeze None { get; } = new(false);
}

/// <summary>A 64-bit Steam account id; only its empty value is used.</summary>
public readonly record struct Steam64(ulong Value)
{
    /// <summary>No account.</summary>
    public static Steam64 None => default;
}
