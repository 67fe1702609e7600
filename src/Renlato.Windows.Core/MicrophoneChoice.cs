/*
 * Picks which microphone id to record from, where the string "none" means recording without one.
 * WithSignal takes the loudest finite level at or above the threshold. FromProbe prefers that
 * loudest device over Select unless the current choice is "none". Mandatory never returns "none";
 * it uses the remembered id, then the default, then the first available id. Read and Save keep the
 * chosen id as raw file text.
 */
namespace Renlato.Windows.Core;

public static class MicrophoneChoice
{
    public const string None = "none";
    public const double SignalThreshold = 0.001;

    public static string? WithSignal(IEnumerable<KeyValuePair<string, double>> levels) =>
        levels.Where(p => double.IsFinite(p.Value) && p.Value >= SignalThreshold)
            .OrderByDescending(p => p.Value).Select(p => p.Key).FirstOrDefault();

    public static string? FromProbe(string current, IReadOnlyDictionary<string, double> levels, string? defaultId) =>
        current == None ? None : WithSignal(levels) ?? Select(null, levels.Keys.ToArray(), defaultId);

    public static string? Mandatory(string? remembered, IReadOnlyList<string> available, string? defaultId) =>
        remembered is null || remembered == None || !available.Contains(remembered)
            ? defaultId is null || !available.Contains(defaultId) ? available.Count > 0 ? available[0] : null : defaultId
            : remembered;

    /// <summary>
    /// This is true only when a real selected device has stayed below the threshold for at least
    /// five seconds and a different candidate exists.
    /// </summary>
    public static bool Suggest(TimeSpan silentFor, double selectedLevel, string? selected, string? candidate) =>
        selected is not null && selected != None && selectedLevel < SignalThreshold
        && silentFor >= TimeSpan.FromSeconds(5) && candidate is not null && candidate != selected;

    /// <summary>
    /// A remembered id that is no longer available gives "none", not the default. The default is
    /// used only when nothing was remembered.
    /// </summary>
    public static string Select(string? remembered, IReadOnlyCollection<string> available, string? defaultId) =>
        remembered == None ? None : remembered is not null && available.Contains(remembered) ? remembered
            : remembered is null && defaultId is not null && available.Contains(defaultId) ? defaultId : None;

    public static string? Read(string path)
    {
        try
        {
            string text = File.ReadAllText(path);
            return text.Length is > 0 and <= 2048 ? text : null;
        }
        catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
    }

    public static void Save(string path, string id)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", id);
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
