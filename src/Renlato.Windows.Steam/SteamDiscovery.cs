using System.Security;
using Microsoft.Win32;

namespace Renlato.Windows.Steam;

/// <summary>A metadata or discovery failure, carrying its fixed-table issue.</summary>
public sealed class SteamDiscoveryException(SteamIssue issue) : Exception($"Steam discovery failed: {issue}.")
{
    /// <summary>The issue this failure reports.</summary>
    public SteamIssue Issue { get; } = issue;
}

/// <summary>Where the Steam client lives: the current user's registration or a folder the user picked.</summary>
public sealed class SteamLocation
{
    SteamLocation(string? folder, SteamIssue issue) { Folder = folder; Issue = issue; }

    /// <summary>The Steam client folder, or null when none is known.</summary>
    internal string? Folder { get; }

    /// <summary>Why no folder is known, when the registration could not be read.</summary>
    internal SteamIssue Issue { get; }

    /// <summary>The folder registered under HKCU\Software\Valve\Steam (SteamPath); none off Windows or when absent.</summary>
    public static SteamLocation CurrentUser()
    {
        if (!OperatingSystem.IsWindows()) return new(null, SteamIssue.None);
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            // A missing key or a non-string value gives no folder and no issue, which Find reports
            // as ClientNotFound.
            return new(key?.GetValue("SteamPath") as string, SteamIssue.None);
        }
        catch (Exception e) when (e is SecurityException or IOException or UnauthorizedAccessException)
        {
            return new(null, SteamIssue.LocationUnreadable);
        }
    }

    /// <summary>A Steam folder the user picked.</summary>
    public static SteamLocation UserSelected(string folder) => new(folder, SteamIssue.None);
}

/// <summary>Finds a game in the local Steam libraries and classifies its install state.</summary>
public sealed class SteamDiscovery(ISteamFiles files)
{
    // EAppState bits of a manifest's StateFlags.
    const ulong Uninstalled = 1, UpdateRequired = 2, FullyInstalled = 4, AppRunning = 64;
    // UpdateRunning/Paused/Started, Reconfiguring, Validating, AddingFiles, Preallocating,
    // Downloading, Staging, Committing, UpdateStopping.
    const ulong Transfers = 0x700 | 0xFF0000;

    /// <summary>Diagnoses the game; read and parse failures become the result's issue (cancellation propagates).</summary>
    public SteamDiscoveryResult Find(SteamGame game, SteamLocation? location, CancellationToken ct)
    {
        // Without an explicit location, the current user's registration is used.
        location ??= SteamLocation.CurrentUser();
        List<string> libraries = [], manifests = [];
        string? installDir = null, installFolder = null, home = null;
        SteamDiscoveryResult Result(SteamInstallState state, SteamIssue issue) =>
            new(game, state, issue, libraries, manifests, SteamFreeze.None.State, Steam64.None, installDir, installFolder);

        try
        {
            if (location.Folder is not { } client || !files.DirectoryPresent(client))
                return Result(SteamInstallState.SteamMissing, location.Issue == SteamIssue.None ? SteamIssue.ClientNotFound : location.Issue);
            string catalog = Path.Combine(client, "steamapps", "libraryfolders.vdf");
            if (!files.FilePresent(catalog))
                return Result(SteamInstallState.SteamMissing, SteamIssue.ClientIncomplete);

            // The client folder is always a library; the catalog usually lists it again, in another spelling.
            foreach (string library in SteamVdf.LibraryPaths(files.ReadMetadata(catalog, ct), ct).Prepend(client))
            {
                // One relative library path stops the whole discovery, since later combinations
                // would depend on the working directory.
                if (!Path.IsPathFullyQualified(library)) return Result(SteamInstallState.NeedsAttention, SteamIssue.UnsafePath);
                // Duplicates are dropped, so the same library in two spellings cannot produce two
                // manifests.
                if (!libraries.Any(known => SameFolder(known, library))) libraries.Add(library);
            }
            foreach (string library in libraries)
            {
                string manifest = Path.Combine(library, "steamapps", $"appmanifest_{game.AppId}.acf");
                if (!files.FilePresent(manifest)) continue;
                manifests.Add(manifest);
                // home is only used when exactly one library holds the manifest.
                home = library;
            }
            if (manifests.Count == 0) return Result(SteamInstallState.Missing, SteamIssue.None);
            // Manifests in two libraries leave it unclear which install to use.
            if (manifests.Count > 1) return Result(SteamInstallState.Ambiguous, SteamIssue.DuplicateManifests);

            IReadOnlyDictionary<string, string> fields = SteamVdf.AppState(files.ReadMetadata(manifests[0], ct), ct);
            // A manifest whose appid differs from the file name is not trusted.
            if (SteamVdf.Number(fields, "appid") != game.AppId.Value)
                return Result(SteamInstallState.NeedsAttention, SteamIssue.WrongAppId);
            ulong flags = SteamVdf.Number(fields, "StateFlags");
            installDir = fields.TryGetValue("installdir", out string? dir) ? dir : throw new SteamDiscoveryException(SteamIssue.MalformedMetadata);
            // A plain name keeps the install folder under steamapps\common of that library.
            if (!PlainName(installDir)) return Result(SteamInstallState.NeedsAttention, SteamIssue.UnsafePath);
            // An installed game with a queued update stays launchable: Steam updates it when asked to run it.
            if ((flags & Transfers) != 0 || (flags & (UpdateRequired | FullyInstalled)) == UpdateRequired || Counter(fields, "BytesToDownload") > Counter(fields, "BytesDownloaded")
                || Counter(fields, "BytesToStage") > Counter(fields, "BytesStaged"))
                return Result(SteamInstallState.Incomplete, SteamIssue.PendingTransfer);
            // Exactly the Uninstalled bit and nothing else.
            if (flags == Uninstalled) return Result(SteamInstallState.Missing, SteamIssue.None);
            // Besides running and update bits, only FullyInstalled may be set. Flags 4, 6 and 68
            // pass; 0 and 5 do not.
            if ((flags & ~(AppRunning | UpdateRequired)) != FullyInstalled) return Result(SteamInstallState.NeedsAttention, SteamIssue.UnknownState);

            // home is set here, because exactly one manifest was found.
            installFolder = Path.Combine(home!, "steamapps", "common", installDir);
            if (!files.DirectoryPresent(installFolder)) return Result(SteamInstallState.NeedsAttention, SteamIssue.InstallFolderMissing);
            // Without an expected executable, the folder's presence is the only check.
            if (game.ExpectedExecutable is not { } executable) return Result(SteamInstallState.Installed, SteamIssue.ExecutableUnverified);
            if (!PlainName(executable)) return Result(SteamInstallState.NeedsAttention, SteamIssue.UnsafePath);
            return files.FilePresent(Path.Combine(installFolder, executable))
                ? Result(SteamInstallState.Installed, SteamIssue.None)
                : Result(SteamInstallState.NeedsAttention, SteamIssue.ExecutableMissing);
        }
        catch (SteamDiscoveryException e) { return Result(SteamInstallState.NeedsAttention, e.Issue); }
        catch (UnauthorizedAccessException) { return Result(SteamInstallState.NeedsAttention, SteamIssue.AccessDenied); }
        catch (IOException) { return Result(SteamInstallState.NeedsAttention, SteamIssue.ReadFailed); }
    }

    /// <summary>
    /// An absent counter reads as 0, so missing byte fields never signal a pending transfer.
    /// </summary>
    static ulong Counter(IReadOnlyDictionary<string, string> fields, string key) => fields.ContainsKey(key) ? SteamVdf.Number(fields, key) : 0;

    // One path segment that no path conversion can turn into another folder.
    static bool PlainName(string name) => name is not ("" or "." or "..") && Path.GetFileName(name) == name
        && !name.Contains('\\') && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    /// <summary>
    /// Full paths compare case-insensitively with any trailing separator ignored, so "C:\Steam\"
    /// equals "c:\steam".
    /// </summary>
    static bool SameFolder(string a, string b) => string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
}
