/*
 * Records, reloads and selects per-activity delivery state kept as delivery.json beside
 * session.json and recording.mp4 in a session directory named by an N-format GUID. Save writes the
 * record to a fresh temporary file, forces it to disk and moves it over the old file, and Load
 * reads it back with the same camelCase options. Pending scans every such directory for records
 * not yet uploaded or discarded that match the enrollment view and have a completed session
 * document and a non-empty video, and UploadMetadata turns each into a bounded JSON payload.
 * DevElapsedOffset reads an elapsed-time switch only for development endpoints and caps how much
 * of it counts.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Renlato.Windows.Core;

namespace Renlato.Windows.Platform;

/// <summary>Restart-survivable delivery proof for exactly one attempt.</summary>
public sealed record DeliveryRecord
{
    public int SchemaVersion { get; init; } = 1;
    public string ParticipationId { get; init; } = "";
    public string? RecordingContextId { get; init; }
    public bool AttemptRestarted { get; init; }
    public int CaptureWidth { get; init; }
    public int CaptureHeight { get; init; }
    public int PauseCount { get; init; }
    public long PausedDurationMs { get; init; }
    public long CreatedAtUnixMs { get; init; }
    public string? UploadId { get; init; }
    public bool Uploaded { get; init; }
    public string? RemoteChecksumSha256 { get; init; }
    public long AcceptedActiveMs { get; init; }
    public bool TestMode { get; init; }
    public bool CleanupRequested { get; init; }
    public bool Discarded { get; init; }
    public bool ClosedByServer { get; init; }
    public string? DiscardReason { get; init; }
    public long DeleteAtUnixMs { get; init; }
    public long DeleteConfirmedAtUnixMs { get; init; }
    public long ServerOffsetMs { get; init; }

    /// <summary>
    /// True only when both timestamps are set, the confirmation is 0 to 24 hours old on the local
    /// clock, and the server-adjusted now has reached DeleteAtUnixMs; e.g. confirmed 1000, now
    /// 2000, offset 500, deleteAt 2400 gives 2500 &gt;= 2400, so due.
    /// </summary>
    public bool DeleteDue(long nowUnixMs) =>
        DeleteAtUnixMs > 0 && DeleteConfirmedAtUnixMs > 0 &&
        nowUnixMs - DeleteConfirmedAtUnixMs is >= 0 and <= 86_400_000 &&
        nowUnixMs + ServerOffsetMs >= DeleteAtUnixMs;

    /// <summary>
    /// A null RecordingContextId matches only a view whose attempt was not restarted; otherwise the
    /// context ids must be equal, alongside the participation id.
    /// </summary>
    public bool Matches(EnrollmentView view) =>
        ParticipationId == view.ParticipationId &&
        (RecordingContextId is null
            ? !view.AttemptRestarted
            : RecordingContextId == view.RecordingContextId);
}

/// <summary>One remembered activity whose completed file and post state are in one directory.</summary>
public sealed record LocalRecording(string Directory, SessionDocument Document, DeliveryRecord Delivery)
{
    public string VideoPath => System.IO.Path.Combine(Directory, "recording.mp4");
    /// <summary>
    /// Converts the 32-digit form to the hyphenated form; ParseExact throws FormatException if
    /// SessionId is not in N format.
    /// </summary>
    public string ClientSessionId => Guid.ParseExact(Document.SessionId, "N").ToString("D");
}

public static class DeliveryStore
{
    private const string FileName = "delivery.json";
    /// <summary>
    /// Save and Load share these options, so property names round-trip in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    // Replacement after a flushed write makes restart distinguish attempt from proof.
    public static void Save(string sessionDirectory, DeliveryRecord record)
    {
        var path = System.IO.Path.Combine(sessionDirectory, FileName);
        // A random suffix keeps concurrent saves from writing the same temporary file.
        var replace = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // WriteThrough plus Flush(true) puts the bytes on disk before the move, so a reader
            // finds either the previous complete record or the new one.
            using (var stream = new FileStream(replace, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream, record, Json);
                stream.Flush(flushToDisk: true);
            }
            File.Move(replace, path, overwrite: true);
        }
        finally
        {
            // Reached with the temporary file still present only if serialization or the move
            // failed; after a successful move it no longer exists.
            if (File.Exists(replace))
            {
                File.Delete(replace);
            }
        }
    }

    public static DeliveryRecord? Load(string sessionDirectory)
    {
        try
        {
            using var stream = File.OpenRead(System.IO.Path.Combine(sessionDirectory, FileName));
            var record = JsonSerializer.Deserialize<DeliveryRecord>(stream, Json);
            // A JSON null or any schema version other than 1 is treated like a missing file.
            return record is { SchemaVersion: 1 } ? record : null;
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // Complete and finalized recordings are work; an absent or corrupt proof means
    // the attempt was never persisted and is safely inert.
    public static IReadOnlyList<LocalRecording> Pending(string sessionsRoot, EnrollmentView view)
    {
        var results = new List<LocalRecording>();
        // A missing root yields an empty list rather than an exception.
        if (!Directory.Exists(sessionsRoot)) return results;
        foreach (var directory in Directory.EnumerateDirectories(sessionsRoot))
        {
            // Directories not named by a 32-digit GUID are ignored.
            if (!Guid.TryParseExact(System.IO.Path.GetFileName(directory), "N", out _)) continue;
            var delivery = Load(directory);
            // The cheap delivery checks run before session.json is read.
            if (delivery is null || delivery.Uploaded || delivery.Discarded || !delivery.Matches(view)) continue;
            var document = ReadDocument(directory);
            if (document is not { Status: SessionDocumentStatus.Completed }) continue;
            var recording = new LocalRecording(directory, document, delivery);
            var video = new FileInfo(recording.VideoPath);
            // A zero-length video is left out, so the recording is not offered for upload.
            if (System.IO.File.Exists(recording.VideoPath) && video.Length > 0) results.Add(recording);
        }
        // Earliest started recordings come first.
        return results.OrderBy(r => r.Document.StartedAtUtc).ToList();
    }

    internal static SessionDocument? ReadDocument(string directory)
    {
        try
        {
            using var stream = File.OpenRead(System.IO.Path.Combine(directory, "session.json"));
            // session.json uses snake_case names and enum strings, unlike delivery.json.
            return JsonSerializer.Deserialize<SessionDocument>(stream, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) }
            });
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static JsonObject UploadMetadata(LocalRecording recording, string appVersion)
    {
        var document = recording.Document;
        // Durations are clamped to 0 through 86,400,000 ms (24 hours), pause count to 0 through
        // 100,000, and a negative creation time becomes 0.
        var value = new JsonObject
        {
            ["sessionId"] = recording.ClientSessionId,
            ["state"] = "completed",
            ["recorderFinalized"] = true,
            ["activeDurationMs"] = Math.Clamp(document.RecordedDurationMilliseconds, 0L, 24L * 60L * 60L * 1000L),
            ["pausedDurationMs"] = Math.Clamp(recording.Delivery.PausedDurationMs, 0L, 24L * 60L * 60L * 1000L),
            ["pauseCount"] = Math.Clamp(recording.Delivery.PauseCount, 0, 100_000),
            ["captureScope"] = "window",
            ["appVersion"] = appVersion,
            ["createdAtUnixMs"] = Math.Max(0L, recording.Delivery.CreatedAtUnixMs)
        };
        // Both dimensions must lie in 1 through 16,384 or neither is sent.
        if (recording.Delivery.CaptureWidth is > 0 and <= 16_384 &&
            recording.Delivery.CaptureHeight is > 0 and <= 16_384)
        {
            value["captureWidth"] = recording.Delivery.CaptureWidth;
            value["captureHeight"] = recording.Delivery.CaptureHeight;
        }
        if (document.EndReason is { } terminalReason)
        {
            // The enum member name is sent in snake_case, so a name shaped like AbcDef becomes
            // abc_def.
            value["terminalReason"] = JsonNamingPolicy.SnakeCaseLower.ConvertName(terminalReason.ToString());
        }
        return value;
    }
}

/// <summary>Development-only elapsed offset. Non-development endpoints ignore this switch.</summary>
public static class DevElapsedOffset
{
    public const string Switch = "--dev-elapsed-offset=";
    public const int MaximumSeconds = 86_400;

    public static TimeSpan Parse(IEnumerable<string> args, PlatformEndpoint endpoint)
    {
        // Non-development endpoints get zero whatever the arguments hold.
        if (!endpoint.IsDev) return TimeSpan.Zero;
        var seconds = 0;
        foreach (var arg in args)
        {
            // NumberStyles.None rejects signs, spaces and separators, out-of-range values are
            // ignored, and the last valid occurrence wins.
            if (arg.StartsWith(Switch, StringComparison.Ordinal) &&
                int.TryParse(arg[Switch.Length..], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var value) && value is > 0 and <= MaximumSeconds)
            {
                seconds = value;
            }
        }
        return TimeSpan.FromSeconds(seconds);
    }

    // Caps a positive offset to one second short of the required duration.
    public static TimeSpan Credit(TimeSpan offset, TimeSpan required)
    {
        // With a required duration of 60 s, an offset of 90 s yields 59 s and 30 s yields 30 s; a
        // required duration of 1 s or less yields zero.
        if (offset <= TimeSpan.Zero || required <= TimeSpan.FromSeconds(1)) return TimeSpan.Zero;
        return offset < required - TimeSpan.FromSeconds(1) ? offset : required - TimeSpan.FromSeconds(1);
    }
}
