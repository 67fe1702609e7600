/*
 * Validates a server-described private game package, then downloads, verifies and unpacks it under
 * a root folder. GamePackage.Parse checks the descriptor. InstallAsync streams the archive into a
 * fresh GUID-named child of the root, checking length and SHA-256 as it goes. ExtractVerified
 * checks every zip entry before writing anything into a "game" subfolder. A held .lease file and
 * an .owner marker let CleanStale delete only abandoned directories. DeleteAsync resets state and
 * removes this instance's directory; InstallAsync calls it first and on any failure, and refuses
 * to work through reparse points.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

namespace Renlato.Windows.Platform;

public sealed record GamePackage(
    string DownloadUrl,
    long ExpiresAtUnixMs,
    string Sha256,
    long Bytes,
    long UnpackedBytes,
    string Executable)
{
    /// <summary>
    /// Parse rejects packages over 8 GiB compressed or 32 GiB unpacked; ExtractVerified also checks
    /// its running total against the unpacked cap.
    /// </summary>
    public const long MaxBytes = 8L * 1024 * 1024 * 1024;
    public const long MaxUnpackedBytes = 32L * 1024 * 1024 * 1024;

    /// <summary>
    /// Returns null instead of throwing when kind is not windows_private or when any check below
    /// fails.
    /// </summary>
    public static GamePackage? Parse(JsonObject? install, PlatformEndpoint endpoint)
    {
        if (install is null || ViewJson.Text(install["kind"]) != "windows_private") return null;
        var url = ViewJson.Text(install["downloadUrl"]);
        var sha = ViewJson.Text(install["sha256"]);
        var bytes = ViewJson.Time(install["bytes"]);
        var unpacked = ViewJson.Time(install["unpackedBytes"]);
        var executable = ViewJson.Text(install["executable"]);
        var expiresAt = ViewJson.Time(install["downloadExpiresAtUnixMs"]);
        // The digest must be exactly 64 lowercase hex characters, so an uppercase digest is
        // rejected; the executable must be a safe relative path ending in .exe, compared
        // case-insensitively.
        if (!endpoint.AllowsStorageUrl(url) || !Regex.IsMatch(sha, "^[a-f0-9]{64}$") ||
            bytes <= 0 || bytes > MaxBytes || unpacked <= 0 || unpacked > MaxUnpackedBytes ||
            expiresAt <= 0 || !SafeRelativePath(executable) || !executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return new GamePackage(url, expiresAt, sha, bytes, unpacked, executable);
    }

    /// <summary>
    /// Accepts 1–240 characters with forward slashes only; empty segments fail, and so do segments
    /// trimmed of spaces or dots. Only letters, digits, underscore, dot, space and hyphen are
    /// allowed, and device names fail. "bin/Game.exe" passes; "bin/../x.exe" fails because ".."
    /// trims to empty; "aux.dll" fails as a device name.
    /// </summary>
    public static bool SafeRelativePath(string value)
    {
        if (value.Length > 240 || value.Length == 0 || value.Contains('\\')) return false;
        return value.Split('/').All(part => part.Length > 0 && part.Trim(' ', '.') == part &&
            Regex.IsMatch(part, "^[A-Za-z0-9_. -]+$") &&
            !Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(?:\\.|$)", RegexOptions.IgnoreCase));
    }
}

public sealed class GameInstaller : IAsyncDisposable
{
    /// <summary>
    /// CleanStale deletes a directory only if its .owner file holds exactly this text.
    /// </summary>
    private const string Marker = "renlato-private-game-v1";
    private readonly string _root;
    private readonly PlatformEndpoint _endpoint;
    private readonly HttpClient _http;
    /// <summary>
    /// Held open with FileShare.None for the life of an install, so CleanStale elsewhere cannot
    /// open it and skips the directory.
    /// </summary>
    private FileStream? _lease;
    private string? _directory;
    public string? ExecutablePath { get; private set; }
    public string? PackageSha256 { get; private set; }
    /// <summary>
    /// Checks the disk on every read, so a file removed externally reads as not installed.
    /// </summary>
    public bool Installed => ExecutablePath is not null && File.Exists(ExecutablePath);
    /// <summary>
    /// Reset at the start of each CleanStale and set when any directory there was denied access.
    /// </summary>
    public bool CleanupPermissionFailed { get; private set; }

    public GameInstaller(string root, PlatformEndpoint endpoint, HttpMessageHandler? handler = null)
    {
        _root = Path.GetFullPath(root);
        _endpoint = endpoint;
        // Redirects are off, so the fetch stays on the URL that AllowsStorageUrl approved; a
        // redirect response then fails the 200 check.
        _http = new HttpClient(handler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        })
        {
            Timeout = TimeSpan.FromHours(2),
        };
    }

    // The target needs expansion plus the private archive while installation is
    // in progress, plus stable reserve for Windows and profile growth.
    public static long RequiredFreeBytes(GamePackage package) =>
        checked(package.Bytes + package.UnpackedBytes + 256L * 1024 * 1024);

    /// <summary>
    /// Walks from the path up to its drive root and throws if any existing level is a reparse
    /// point. Levels that do not exist yet are skipped.
    /// </summary>
    private static void RefuseLinks(string path)
    {
        for (var current = new DirectoryInfo(path); current is not null; current = current.Parent)
        {
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new PlatformException("game_unsafe_path");
            }
        }
    }

    public async Task InstallAsync(
        GamePackage package, IProgress<GameDownloadProgress>? progress, CancellationToken ct)
    {
        // Drops any earlier install from this instance, so a stale ExecutablePath or lease never
        // survives into the new attempt.
        await DeleteAsync();
        // Re-runs Parse on the fields, so a package built by hand must pass the same checks as one
        // read from the server.
        if (GamePackage.Parse(new JsonObject
            {
                ["kind"] = "windows_private",
                ["downloadUrl"] = package.DownloadUrl,
                ["downloadExpiresAtUnixMs"] = package.ExpiresAtUnixMs,
                ["sha256"] = package.Sha256,
                ["bytes"] = package.Bytes,
                ["unpackedBytes"] = package.UnpackedBytes,
                ["executable"] = package.Executable
            }, _endpoint) is null)
        {
            throw new PlatformException("invalid_response");
        }
        if (package.ExpiresAtUnixMs <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            throw new PlatformException("game_link_expired");
        RefuseLinks(_root);
        Directory.CreateDirectory(_root);
        // Needs archive plus unpacked size plus 256 MiB; for example 2 GiB + 5 GiB needs 7.25 GiB
        // free on the root's drive.
        if (new DriveInfo(Path.GetPathRoot(_root)!).AvailableFreeSpace < RequiredFreeBytes(package))
            throw new PlatformException("game_disk_space");
        // The "N" format (32 hex digits, no dashes) is the only name CleanStale and DeleteAsync
        // will treat as deletable.
        _directory = Path.Combine(_root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_directory);
        var archive = Path.Combine(_directory, "download.zip");
        try
        {
            _lease = new FileStream(Path.Combine(_directory, ".lease"), FileMode.CreateNew,
                FileAccess.ReadWrite, FileShare.None);
            // The marker is written after the lease exists, so any directory CleanStale recognises
            // already has a held lease file to contend for.
            await File.WriteAllTextAsync(Path.Combine(_directory, ".owner"), Marker, ct);
            using var response = await _http.GetAsync(
                package.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            // Only 200 is accepted, which also rejects redirects and partial content.
            if (response.StatusCode != HttpStatusCode.OK)
                throw new PlatformException("game_download_failed");
            // A missing Content-Length is allowed because the read loop counts bytes itself.
            if (response.Content.Headers.ContentLength is { } expectedLength
                && expectedLength != package.Bytes)
            {
                throw new PlatformException("game_download_failed");
            }
            await using (var input = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = new FileStream(archive, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 128 * 1024, true))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[128 * 1024];
                long received = 0;
                var timer = System.Diagnostics.Stopwatch.StartNew();
                var lastReportMs = 0L;
                progress?.Report(new GameDownloadProgress(0, package.Bytes, 0, null));
                int count;
                while ((count = await input.ReadAsync(buffer, ct)) > 0)
                {
                    received += count;
                    // Stops as soon as more than the declared size arrives, before the excess is
                    // hashed or written.
                    if (received > package.Bytes)
                        throw new PlatformException("game_download_failed");
                    hash.AppendData(buffer.AsSpan(0, count));
                    await output.WriteAsync(buffer.AsMemory(0, count), ct);
                    // Speed averages over the whole elapsed time; the 1 ms floor avoids dividing
                    // by zero on the first chunk.
                    var bytesPerSecond = received / Math.Max(0.001, timer.Elapsed.TotalSeconds);
                    // Reports at most every 100 ms, but always on the final chunk. With 10 MiB
                    // left at 2 MiB/s, remaining is Ceiling(5) = 5 seconds.
                    if (received == package.Bytes || timer.ElapsedMilliseconds - lastReportMs >= 100)
                    {
                        lastReportMs = timer.ElapsedMilliseconds;
                        progress?.Report(new GameDownloadProgress(
                            received, package.Bytes, bytesPerSecond,
                            (long)Math.Ceiling((package.Bytes - received) / bytesPerSecond)));
                    }
                }
                // A short body or a digest mismatch fails; FixedTimeEquals compares the 32-byte
                // digest against the decoded hex.
                if (received != package.Bytes ||
                    !CryptographicOperations.FixedTimeEquals(
                        hash.GetHashAndReset(), Convert.FromHexString(package.Sha256)))
                {
                    throw new PlatformException("game_checksum_failed");
                }
            }
            ct.ThrowIfCancellationRequested();
            try
            {
                // ZipArchive work is synchronous, so it runs on the thread pool; corrupt zip data
                // surfaces as InvalidDataException and is mapped below.
                await Task.Run(() => ExtractVerified(archive, package, ct), ct);
            }
            catch (InvalidDataException)
            {
                throw new PlatformException("game_archive_invalid");
            }
            File.Delete(archive);
            // Package paths use '/', converted here to the Windows separator under the "game"
            // folder.
            ExecutablePath = Path.Combine(_directory, "game",
                package.Executable.Replace('/', Path.DirectorySeparatorChar));
            PackageSha256 = package.Sha256;
        }
        catch
        {
            // Any failure, cancellation included, releases the lease and removes the whole GUID
            // directory before rethrowing.
            await DeleteAsync();
            throw;
        }
    }

    /// <summary>
    /// The first pass validates every entry and the declared totals; files are written only in the
    /// second pass.
    /// </summary>
    private void ExtractVerified(
        string archive, GamePackage package, CancellationToken ct)
    {
        using var zip = ZipFile.OpenRead(archive);
        if (zip.Entries.Count > 50_000 || zip.Entries.Count == 0)
            throw new PlatformException("game_archive_invalid");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var entry in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // Directory entries end in '/', which is trimmed before checking. The set is
            // case-insensitive, so "A.txt" and "a.txt", or "bin/" and "bin", count as duplicates.
            var name = entry.FullName.TrimEnd('/');
            // The high 16 bits hold a Unix mode, where file type 0xA000 marks a symlink; the low
            // bits are Windows attributes.
            if (!GamePackage.SafeRelativePath(name) || !paths.Add(name) ||
                (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000 ||
                (entry.ExternalAttributes & (int)FileAttributes.ReparsePoint) != 0)
            {
                throw new PlatformException("game_archive_invalid");
            }
            // Sums declared sizes with overflow checking and stops once the total passes either
            // limit.
            total = checked(total + entry.Length);
            if (total > package.UnpackedBytes || total > GamePackage.MaxUnpackedBytes)
                throw new PlatformException("game_archive_invalid");
        }
        // Declared sizes must add up exactly to UnpackedBytes, and the executable must appear
        // under its exact, case-sensitive name with nonzero length.
        if (total != package.UnpackedBytes || !zip.Entries.Any(
            entry => entry.FullName == package.Executable && entry.Length > 0))
            throw new PlatformException("game_archive_invalid");
        var outputRoot = Path.Combine(_directory!, "game");
        Directory.CreateDirectory(outputRoot);
        foreach (var entry in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            var target = Path.Combine(
                outputRoot, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
            if (entry.FullName.EndsWith('/'))
            {
                Directory.CreateDirectory(target);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var source = entry.Open();
            // CreateNew never overwrites, so a second write to the same path fails.
            using var destination = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var buffer = new byte[128 * 1024];
            long written = 0;
            int count;
            // Counts real decompressed bytes against the entry's declared Length, failing as soon
            // as it exceeds it or if it ends short.
            while ((count = source.Read(buffer)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                written += count;
                if (written > entry.Length) throw new PlatformException("game_archive_invalid");
                destination.Write(buffer, 0, count);
            }
            if (written != entry.Length) throw new PlatformException("game_archive_invalid");
        }
    }

    /// <summary>
    /// Removes abandoned GUID directories under the root, skipping the current one, other names,
    /// and any without the exact marker. Opening .lease exclusively fails with IOException while
    /// another holder keeps it open, and the directory is skipped.
    /// </summary>
    public void CleanStale()
    {
        CleanupPermissionFailed = false;
        RefuseLinks(_root);
        if (!Directory.Exists(_root)) return;
        foreach (var directory in Directory.EnumerateDirectories(_root))
        {
            if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out _) ||
                directory == _directory) continue;
            try
            {
                RefuseLinks(directory);
                var owner = Path.Combine(directory, ".owner");
                // The byte length is compared before reading, so a large .owner file is never
                // loaded; the marker is ASCII, so its character and byte counts agree.
                if (!File.Exists(owner) ||
                    (File.GetAttributes(owner) &
                     FileAttributes.ReparsePoint) != 0 ||
                    new FileInfo(owner).Length != Marker.Length ||
                    File.ReadAllText(owner) != Marker) continue;
                using (new FileStream(Path.Combine(directory, ".lease"), FileMode.Open,
                           FileAccess.ReadWrite, FileShare.None))
                {
                }
                DeleteTree(directory);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException)
            {
                CleanupPermissionFailed = true;
            }
        }
    }

    /// <summary>
    /// Deletes depth-first and throws on any reparse point rather than following it; read-only
    /// flags are cleared so files can be deleted.
    /// </summary>
    private static void DeleteTree(string path)
    {
        RefuseLinks(path);
        foreach (var item in new DirectoryInfo(path).EnumerateFileSystemInfos())
        {
            if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new PlatformException("game_unsafe_path");
            if (item is DirectoryInfo nested) DeleteTree(nested.FullName);
            else
            {
                item.Attributes &= ~FileAttributes.ReadOnly;
                item.Delete();
            }
        }
        Directory.Delete(path);
    }

    public Task DeleteAsync()
    {
        ExecutablePath = null;
        PackageSha256 = null;
        // The lease closes before deletion so the .lease file itself can be removed.
        _lease?.Dispose();
        _lease = null;
        if (_directory is not null)
        {
            RefuseLinks(_root);
            // Only ever remove a GUID child of this platform's game root.
            if (Path.GetDirectoryName(_directory) != _root ||
                !Guid.TryParseExact(Path.GetFileName(_directory), "N", out _))
            {
                throw new PlatformException("game_unsafe_path");
            }
            if (Directory.Exists(_directory)) DeleteTree(_directory);
            // Cleared only after deletion succeeds, so if DeleteTree throws, a later call retries
            // the same directory.
            _directory = null;
        }
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        // The HttpClient is disposed even when deletion throws.
        try { await DeleteAsync(); }
        finally { _http.Dispose(); }
    }
}
