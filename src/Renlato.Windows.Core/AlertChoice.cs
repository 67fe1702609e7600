/*
 * Holds whether alerts use sound and a notification, reads it from a short key=value file and
 * writes it back. Read returns both-on for a file over 64 characters or one it cannot read, and
 * only an exact "sound=0" or "notification=0" line turns a flag off. Save writes 1/0 lines to a
 * temporary file and then renames it over the target.
 */
using System.IO;

namespace Renlato.Windows.Core;

public readonly record struct AlertChoice(bool Sound, bool Notification)
{
    public static AlertChoice Default { get; } = new(true, true);

    public bool Any => Sound || Notification;

    /// <summary>
    /// Notification drives both the flash and the toast action, while sound alone drives the beep.
    /// </summary>
    public Actions Plan() => new(Sound, Notification, Notification);

    public static AlertChoice Read(string path)
    {
        try
        {
            string text = File.ReadAllText(path);
            if (text.Length > 64) return Default;
            bool sound = true, notification = true;
            foreach (string line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (line == "sound=0") sound = false;
                else if (line == "notification=0") notification = false;
            }
            return new AlertChoice(sound, notification);
        }
        catch (IOException)
        {
            return Default;
        }
        catch (UnauthorizedAccessException)
        {
            return Default;
        }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", $"sound={(Sound ? 1 : 0)}\nnotification={(Notification ? 1 : 0)}\n");
        File.Move(path + ".tmp", path, overwrite: true);
    }

    public readonly record struct Actions(bool Beep, bool Flash, bool Toast);
}
