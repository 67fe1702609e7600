namespace Renlato.Windows.Platform;

// • Contract-only Steam install payload. No download/install.

public sealed record SteamInstall(string AppId, string? ExpectedExecutable, IReadOnlyList<string> Steps);
/// <summary>
/// Describes a Windows download; nothing here fetches the URL.
/// </summary>
public sealed record WindowsInstall(string? DownloadUrl, IReadOnlyList<string> Steps);
