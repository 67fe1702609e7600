/*
 * Turns loosely typed JSON nodes into typed records, using an empty string, zero or a caller's
 * fallback when a field is missing or has the wrong kind. ReceiptInfo.Parse checks the receipt id,
 * then reads every numeric field through ViewJson.Time.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Renlato.Windows.Platform;

public sealed record RemoteUpload(string UploadId, string ClientSessionId, string State, long ActiveDurationMs, long AcceptedActiveMs);
internal static class ViewJson
{
    internal static string Text(JsonNode? n)
    {
        return n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    }
    internal static long Time(JsonNode? n)
    {
        if (n is not JsonValue v)
        {
            return 0;
        }
        // Tries long first, then int; negatives clamp to zero, so -5 reads as 0, and a JSON string
        // such as "5" also yields 0.
        return v.TryGetValue<long>(out var n64) ? Math.Max(0, n64) : v.TryGetValue<int>(out var n32) ? Math.Max(0, n32) : 0;
    }
    internal static bool Flag(JsonNode? n, bool fallback)
    {
        return n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;
    }
}
public sealed record ReceiptInfo(string ReceiptId, long SubmittedAtUnixMs, long AcceptedActiveMs, long MinimumActiveSeconds)
{
    public static ReceiptInfo Parse(JsonObject json)
    {
        var id = ViewJson.Text(json["receiptId"]);
        // A missing id reads as empty, so it fails this 1 to 128 character check.
        if (!Regex.IsMatch(id, @"^[A-Za-z0-9_-]{1,128}$"))
        {
            throw new PlatformException("invalid_response");
        }
        return new ReceiptInfo(id, ViewJson.Time(json["submittedAtUnixMs"]), ViewJson.Time(json["acceptedActiveMs"]), ViewJson.Time(json["minimumActiveSeconds"]));
    }
}
