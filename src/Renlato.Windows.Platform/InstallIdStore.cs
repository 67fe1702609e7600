namespace Renlato.Windows.Platform;

/// <summary>A stable id for this installation, kept in one small file.</summary>
public static class InstallIdStore
{
    public static string GetOrCreate(string path)
    {
        try
        {
            // A missing, unreadable or malformed file falls through to a new id. A valid id is
            // returned in the "D" form whatever its case or spacing in the file.
            if (Guid.TryParseExact(File.ReadAllText(path).Trim(), "D", out var existing)) return existing.ToString("D");
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        var id = Guid.NewGuid().ToString("D");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a .tmp file and moving it means a reader never sees a half-written id.
            // Write failures are ignored: the id is still returned, but the next call creates
            // another one.
            File.WriteAllText(path + ".tmp", id);
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        return id;
    }
}
