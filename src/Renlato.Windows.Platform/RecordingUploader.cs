/*
 * Uploads a local recording's video file in fixed 8 MiB parts and checks the server's verdict
 * against hashes computed locally. UploadAsync reuses a stored upload id when the server still has
 * it, or creates a new upload. It saves the id through the caller's persist callback, then hashes
 * each part and sends only parts the server lacks or holds with a different size or checksum.
 * Completion succeeds only if the state, verified flag, byte count and CompositeChecksum of the
 * same part digests all match the server's reply. Only then is Uploaded saved.
 */
namespace Renlato.Windows.Platform;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>Immutable result of an accepted archive.</summary>
public sealed record UploadOutcome(string UploadId, string RemoteChecksumSha256, long AcceptedActiveMs);

/// <summary>Uploads a finalized video/JSONL pair as one immutable logical archive.</summary>
/// <param name="device">Runtime-only device estimate; never persisted into the delivery record.</param>
public sealed class RecordingUploader(PlatformApi api, string appVersion, Func<JsonObject?>? device = null)
{
    /// <summary>Exactly eight MiB. The final part may be smaller, but all others must match.</summary>
    public const int PartSize = 8 * 1024 * 1024;

    /// <summary>Returns the fixed number of parts for non-empty content.</summary>
    public static int PartCount(long bytes)
    {
        if (bytes <= 0) throw new ArgumentOutOfRangeException(nameof(bytes));
        // Ceiling division without floating point: 8 MiB plus one byte gives 8388608 / 8388608 + 1
        // = 2 parts, while exactly 8 MiB gives 1.
        var count = (bytes - 1) / PartSize + 1;
        // At 8 MiB per part, 10,000 parts caps content at about 78 GiB. Larger files throw instead
        // of being truncated.
        if (count > 10_000) throw new ArgumentOutOfRangeException(nameof(bytes), "Too many parts.");
        return (int)count;
    }

    /// <summary>AWS-style SHA256(concat(raw part digests)), base64, plus the part count. Must equal the server's value.</summary>
    public static string CompositeChecksum(IReadOnlyList<byte[]> partDigests)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var digest in partDigests) hash.AppendData(digest);
        // Raw digests are hashed in list order, which must be part order. The count suffix turns
        // three parts into a value ending in "-3".
        return $"{Convert.ToBase64String(hash.GetHashAndReset())}-{partDigests.Count}";
    }

    /// <summary>Idempotent resume using server ETags for each exact part.</summary>
    /// <param name="recordingContextId">Stable per on-disk recording. A new capture of the same
    /// view must use a fresh context id.</param>
    public async Task<UploadOutcome> UploadAsync(LocalRecording recording, string recordingContextId, Action<DeliveryRecord> persist, IProgress<int> progress, CancellationToken ct)
    {
        var size = new FileInfo(recording.VideoPath).Length;
        var count = PartCount(size);
        var delivery = recording.Delivery;
        JsonObject? upload = null;
        // A 404 means the server no longer knows the stored id, so execution falls through to
        // creating a fresh upload.
        if (!string.IsNullOrEmpty(delivery.UploadId))
            try { upload = await api.UploadStatusAsync(delivery.UploadId, ct); }
            catch (PlatformException exception) when (exception.HttpStatus == 404) { upload = null; }
        upload ??= await api.UploadCreateAsync(recording.ClientSessionId, size, DeliveryStore.UploadMetadata(recording, appVersion), recordingContextId, ct,
            RecordingAudio.Manifest(recording.Document), device?.Invoke()?.DeepClone() as JsonObject);
        if (Text(upload["uploadId"]).Length == 0) throw new PlatformException("invalid_response", 0);
        var uploadId = Text(upload["uploadId"]);
        delivery = delivery with { UploadId = uploadId };
        // The id is persisted before any part is sent, so an interrupted run resumes the same
        // upload.
        persist(delivery);
        var digests = new List<byte[]>(count);
        if (Text(upload["state"]) != "uploaded")
        {
            // Local part numbering is only meaningful if the server uses the same part size and
            // count.
            if (Number(upload["partSize"]) != PartSize || Number(upload["partCount"]) != count) throw new PlatformException("invalid_response", 0);
            var remote = new Dictionary<int, (long Size, string Checksum)>();
            // A missing or non-numeric partNumber reads as -1, which no loop number from 1 to
            // count can match.
            if (upload["parts"] is JsonArray listed) foreach (var item in listed.OfType<JsonObject>()) remote[(int)Number(item["partNumber"])] = (Number(item["size"]), Text(item["checksumSha256"]));
            await using var input = new FileStream(recording.VideoPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
            var buffer = new byte[PartSize];
            long total = 0;
            for (var number = 1; number <= count; number++)
            {
                ct.ThrowIfCancellationRequested();
                // Only the last part can be short: a 20 MiB file yields parts of 8, 8 and 4 MiB.
                var length = (int)Math.Min(PartSize, size - total);
                await input.ReadExactlyAsync(buffer.AsMemory(0, length), ct);
                var digest = SHA256.HashData(buffer.AsSpan(0, length)); digests.Add(digest);
                var partChecksum = Convert.ToBase64String(digest);
                // A part is skipped only when the server already holds it with an identical size
                // and checksum.
                if (!remote.TryGetValue(number, out var already) || already.Size != length || already.Checksum != partChecksum)
                {
                    var instruction = await api.UploadPartAsync(uploadId, number, partChecksum, ct);
                    if (instruction["headers"] is not JsonObject headers) throw new PlatformException("invalid_response", 0);
                    // The upload instruction must carry the same checksum header, so the stored
                    // part is checked against local bytes.
                    if (Text(headers["x-amz-checksum-sha256"]) != partChecksum) throw new PlatformException("invalid_response", 0);
                    await api.PutPartAsync(Text(instruction["url"]), headers, buffer, length, ct);
                }
                // Progress stops at 99 so that 100 is reported only after server verification.
                total += length; progress.Report((int)Math.Min(99, total * 100 / size));
            }
            // Once all size bytes are read, a different length or any further byte means the file
            // changed mid-upload.
            if (input.Length != size || input.ReadByte() != -1) throw new IOException("Local recording changed during upload.");
        }
        else
        {
            await using var input = File.OpenRead(recording.VideoPath); var buffer = new byte[PartSize];
            // For an already uploaded archive, parts are only re-hashed locally to rebuild the
            // composite checksum for verification.
            for (var number = 1; number <= count; number++) { var length = (int)Math.Min(PartSize, size - (number - 1L) * PartSize); await input.ReadExactlyAsync(buffer.AsMemory(0, length), ct); digests.Add(SHA256.HashData(buffer.AsSpan(0, length))); }
        }
        ct.ThrowIfCancellationRequested();
        var completed = await api.UploadCompleteAsync(uploadId, ct);
        if (Text(completed["state"]) != "uploaded" || completed["verified"] is not JsonValue value || !value.TryGetValue<bool>(out var verified) || !verified || Number(completed["videoBytes"]) != size) throw new PlatformException("verification_failed", 0);
        var checksum = Text(completed["checksumSha256"]);
        if (checksum.Length == 0 || checksum != CompositeChecksum(digests)) throw new PlatformException("verification_failed", 0);
        var accepted = Number(completed["acceptedActiveMs"]);
        // delivery still carries the UploadId set above, so the final save keeps it.
        persist(delivery with { Uploaded = true, RemoteChecksumSha256 = checksum, AcceptedActiveMs = accepted });
        progress.Report(100); return new UploadOutcome(uploadId, checksum, accepted);
    }

    /// <summary>
    /// Wrong-typed or missing fields become an empty string or -1, so the checks above fail instead
    /// of throwing.
    /// </summary>
    private static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";
    private static long Number(JsonNode? node) => node is JsonValue value && value.TryGetValue<long>(out var number) ? number : -1;
}
