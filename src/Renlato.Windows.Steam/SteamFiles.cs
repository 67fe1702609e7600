using Microsoft.Win32;
using System.Text;

namespace Renlato.Windows.Steam;

/// <summary>Encapsulated file operations for deterministic integration tests.</summary>
public interface ISteamFiles
{
    /// <summary>Checks a directory without path canonicalisation.</summary>
    bool DirectoryPresent(string path);

    /// <summary>Checks a file without path canonicalisation.</summary>
    bool FilePresent(string path);

    /// <summary>Reads bounded metadata under its cancellation token.</summary>
    string ReadMetadata(string path, CancellationToken cancellationToken);
}

/// <summary>The real file system as seen by Steam discovery.</summary>
public sealed class SteamFiles : ISteamFiles
{
    /// <inheritdoc/>
    public bool DirectoryPresent(string path) => Path.IsPathFullyQualified(path) && Directory.Exists(path);

    /// <inheritdoc/>
    public bool FilePresent(string path) => Path.IsPathFullyQualified(path) && File.Exists(path);

    /// <inheritdoc/>
    public string ReadMetadata(string path, CancellationToken cancellationToken)
    {
        // A cancelled call fails before the file is opened.
        cancellationToken.ThrowIfCancellationRequested();
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using MemoryStream bytes = new();
        byte[] chunk = new byte[81920];
        int count;
        while ((count = stream.Read(chunk)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The limit is checked before appending, so at most MaximumBytes are buffered; a file
            // exactly at the limit is accepted.
            if (bytes.Length + count > SteamVdf.MaximumBytes) throw new SteamDiscoveryException(SteamIssue.MetadataTooLarge);
            bytes.Write(chunk, 0, count);
        }
        // GetBuffer can be longer than the data written, so only Length bytes are decoded.
        return Encoding.UTF8.GetString(bytes.GetBuffer(), 0, (int)bytes.Length);
    }
}
