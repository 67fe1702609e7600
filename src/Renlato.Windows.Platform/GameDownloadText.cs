/*
 * Builds localized game download status text from an optional progress snapshot.
 */
namespace Renlato.Windows.Platform;

public static class GameDownloadText
{
    /// <summary>
    /// Not downloading gives empty text, and no snapshot yet gives generic text; otherwise speed is
    /// passed in MiB/s and an unknown remaining time as a dash.
    /// </summary>
    public static string Render(
        GameDownloadProgress? progress, bool downloading, string language) => progress is null || !downloading
            ? downloading
                ? Strings.Get("game_downloading", language)
                : ""
            : Strings.Get("game_download_progress", language,
                progress.ReceivedBytes, progress.TotalBytes, progress.Percent,
                progress.BytesPerSecond / 1024.0 / 1024.0,
                progress.RemainingSeconds ?? (object)"—");
}
