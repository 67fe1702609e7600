using System.Globalization;

namespace Renlato.Windows.Platform;

/// <summary>The app language ("en", "pt" or "es") and its remembered choice.</summary>
public static class LanguageChoice
{
    /// <summary>
    /// Any other language falls back to "en", e.g. "fr-FR" gives "en".
    /// </summary>
    public static string FromCulture(CultureInfo culture) => culture.TwoLetterISOLanguageName switch
    {
        "pt" => "pt",
        "es" => "es",
        _ => "en",
    };

    public static string? Read(string path)
    {
        try
        {
            var text = File.ReadAllText(path).Trim();
            // Any value other than the three languages reads as no choice, the same as a missing
            // or unreadable file.
            return text is "en" or "pt" or "es" ? text : null;
        }
        catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
    }

    public static void Save(string path, string language)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Unlike Read, Save lets I/O and permission errors reach the caller.
        File.WriteAllText(path + ".tmp", language);
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
