using Microsoft.Win32;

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
