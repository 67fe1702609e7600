using System.IO;

namespace Renlato.Windows.Desktop;

/// <summary>Data used against a local dev platform, kept apart from the player's own.</summary>
internal static class DevData
{
    public static string Folder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renlato", "Playtest-Dev");
}
