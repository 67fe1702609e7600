namespace Renlato.Windows.Platform;

using System.IO;
using Renlato.Windows.Core;

/// <summary>Safely removes the recording artifacts after server verification.</summary>
public sealed class RecordingCleanup(string sessionsRoot)
{
    /// <summary>
    /// The root is normalised once here so that Safe can compare it exactly with GetDirectoryName
    /// of a full path.
    /// </summary>
    private readonly string _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sessionsRoot));
    /// <summary>
    /// Cleanup never deletes these files. Names compare case-insensitively, matching Windows file
    /// names.
    /// </summary>
    private static readonly HashSet<string> Retained = new(StringComparer.OrdinalIgnoreCase)
        { "session.json", "delivery.json", "diagnostics.zip", "diagnostics-state.json" };
    /// <summary>Grace period before an interrupted recording is considered unfinished. Normal closes never wait for it.</summary>
    public static readonly TimeSpan UnfinishedMinAge = TimeSpan.FromHours(24);

    private bool Safe(string directory)
    {
        var full = Path.GetFullPath(directory);
        // Accepts only a direct child of the root whose name is a 32-digit "N" GUID.
        if (!Guid.TryParseExact(Path.GetFileName(full), "N", out _) ||
            !string.Equals(Path.GetDirectoryName(full), _root, StringComparison.OrdinalIgnoreCase)) return false;
        // Walks up to the drive root, so a junction or link anywhere above the session also
        // refuses it.
        for (var current = new DirectoryInfo(full); current != null; current = current.Parent)
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0) return false;
        foreach (var name in Retained)
        {
            var path = Path.Combine(full, name);
            // A kept file that is a reparse point refuses the whole directory.
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return false;
        }
        return true;
    }

    /// <summary>Enumerates only GUID-named sessions. An unreadable sessions root is treated as empty, never as an unsafe path.</summary>
    private IEnumerable<string> Directories() => Directory.Exists(_root)
        ? Directory.EnumerateDirectories(_root).Where(path => Guid.TryParseExact(Path.GetFileName(path), "N", out _))
        : [];

    /// <summary>A verified empty-recording receipt allows only cleanup of remaining recording artifacts for that same view.</summary>
    public bool HasRecordings(EnrollmentView view)
    {
        try
        {
            // Any I/O or access error while scanning reports no recordings.
            return Directories().Any(directory =>
            {
                if (!Safe(directory)) return false;
                var record = DeliveryStore.Load(directory);
                // A session counts only when something besides the kept files remains in it.
                return record is { Discarded: false } && record.Matches(view) &&
                    Directory.EnumerateFileSystemEntries(directory).Any(path => !Retained.Contains(Path.GetFileName(path)));
            });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>No receipt means no server-finalized session can be deleted; otherwise an empty receipt authorizes only cleanup.</summary>
    public bool AfterReceipt(EnrollmentView view) => view.Receipt == null || Request(view);

    private bool Request(EnrollmentView view)
    {
        var complete = true;
        try
        {
            foreach (var directory in Directories())
            {
                // An unsafe directory makes the run incomplete but does not stop the others.
                if (!Safe(directory)) { complete = false; continue; }
                var record = DeliveryStore.Load(directory);
                if (record is null || !record.Matches(view) || !record.Uploaded) continue;
                try
                {
                    // CleanupRequested is saved before any deletion, so RetryRequested can finish
                    // this if Clean is interrupted.
                    DeliveryStore.Save(directory, record with { CleanupRequested = true });
                    complete &= Clean(directory);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { complete = false; }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { complete = false; }
        return complete;
    }

    /// <summary>Local sessions that are neither uploaded nor explicitly retained: finished (closed by the server) with nothing left to await, or verifiably interrupted past
    /// the grace period. Never mutates state; the caller obtains explicit consent before <see cref="Discard"/>. A recording whose metadata cannot be confirmed is never listed.</summary>
    public IReadOnlyList<string> IneligibleRecordings(long? nowUnixMs = null)
    {
        var now = nowUnixMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var found = new List<string>();
        try
        {
            foreach (var directory in Directories())
            {
                if (!Safe(directory)) continue;
                var record = DeliveryStore.Load(directory);
                // Uploaded, discarded or already queued sessions are handled elsewhere and never
                // listed.
                if (record is null || record.Uploaded || record.Discarded || record.CleanupRequested) continue;
                // A session holding only kept files has nothing left to discard.
                if (!Directory.EnumerateFileSystemEntries(directory).Any(path => !Retained.Contains(Path.GetFileName(path)))) continue;
                var document = DeliveryStore.ReadDocument(directory);
                if (document is null) continue;
                // Only unfinished sessions can be abandoned. Example: last updated 25 hours before
                // now passes the 24-hour grace period; 23 hours does not.
                var abandoned = document.Status != SessionDocumentStatus.Completed && DateTimeOffset.FromUnixTimeMilliseconds(now) - document.UpdatedAtUtc >= UnfinishedMinAge;
                var expired = record.DeleteDue(now);
                if (record.ClosedByServer || expired || abandoned) found.Add(directory);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        return found; }

    /// <summary>User-approved local removal of the specified GUID sessions. In-progress sessions and foreign retained data are never deleted.</summary>
    public bool Discard(IEnumerable<string> directories)
    {
        var complete = true;
        foreach (var directory in directories)
        {
            try
            {
                if (!Safe(directory)) continue;
                var record = DeliveryStore.Load(directory);
                if (record is null || record.Uploaded) continue;
                // Reason priority is closed, then expired, then interrupted.
                var reason = record.ClosedByServer ? "closed" :
                    record.DeleteDue(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) ? "expired" : "interrupted";
                // The flags are persisted before deleting, so an interrupted discard resumes
                // through RetryRequested.
                DeliveryStore.Save(directory, record with { Discarded = true, CleanupRequested = true, DiscardReason = reason });
                complete &= Clean(directory);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { complete = false; }
        }
        return complete;
    }

    /// <summary>Records the deadline the server reported when it finished this participation, and derives a local clock offset so a deliberately
    /// clock-shifted machine cannot escape the window.</summary>
    public void RecordDeleteDeadline(string participationId, long deleteAtUnixMs, long serverTimeUnixMs = 0, long? nowUnixMs = null)
    {
        // A non-positive deadline is ignored and nothing is saved.
        if (deleteAtUnixMs <= 0) return;
        var confirmed = nowUnixMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        try
        {
            foreach (var directory in Directories())
            {
                if (!Safe(directory)) continue;
                var record = DeliveryStore.Load(directory);
                if (record is null || record.Uploaded || record.Discarded || record.ParticipationId != participationId) continue;
                DeliveryStore.Save(directory, record with { DeleteAtUnixMs = deleteAtUnixMs, DeleteConfirmedAtUnixMs = confirmed,
                    ServerOffsetMs = serverTimeUnixMs > 0 ? serverTimeUnixMs - confirmed : 0 });
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Marks local recordings of a server-closed participation as deletable without deleting them.</summary>
    public void MarkParticipationClosed(string participationId)
    {
        try
        {
            foreach (var directory in Directories())
            {
                if (!Safe(directory)) continue;
                var record = DeliveryStore.Load(directory);
                if (record is null || record.Uploaded || record.Discarded || record.ClosedByServer || record.ParticipationId != participationId) continue;
                DeliveryStore.Save(directory, record with { ClosedByServer = true });
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>A previous interrupted cleanup is resumed only from retained diagnostics.</summary>
    /// <returns>False while unsafe artifacts remain and monitoring must stay available.</returns>
    public bool RetryRequested()
    {
        var complete = true;
        try
        {
            foreach (var directory in Directories())
            {
                if (!Safe(directory)) { complete = false; continue; }
                var record = DeliveryStore.Load(directory);
                // Resumes both post-upload cleanups and discards, since both set CleanupRequested.
                if (record is { CleanupRequested: true }) complete &= Clean(directory);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { complete = false; }
        return complete;
    }

    private bool Clean(string directory)
    {
        var complete = true;
        try
        {
            // Checked again right before deleting, because callers of Discard pass arbitrary
            // paths.
            if (!Safe(directory)) return false;
            foreach (var path in Directory.EnumerateFileSystemEntries(directory))
            {
                if (Retained.Contains(Path.GetFileName(path))) continue;
                try
                {
                    // Subdirectories and links are never deleted or followed. They leave the run
                    // incomplete so it is retried.
                    if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) complete = false;
                    else File.Delete(path);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { complete = false; }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { complete = false; }
        return complete;
    }
}
