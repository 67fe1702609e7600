/*
 * Builds a small zip of diagnostics from hardware details, session state and collected events and
 * exceptions, for a size cap given by the caller. Text cleans free-form strings by replacing
 * control characters and masking user paths, emails and IPv4 addresses. LooksPersonal then acts as
 * a final gate: if any serialized part still matches, Build returns null instead of a package.
 * Build serializes hardware, session and errors once, then loops over zipping the five entries.
 * While the archive is over the cap, it drops the first fifth of the events (at least one) and
 * counts them as dropped. It returns null if no events are left and the archive is still too
 * large.
 */
namespace Renlato.Windows.Platform;

using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Renlato.Windows.Core;

public sealed record GpuInfo(string Name, string DriverVersion, long VramMb);

public sealed record HardwareSnapshot
{
    public string OsVersion { get; init; } = "";
    public string Architecture { get; init; } = "";
    public string CpuName { get; init; } = "";
    public int CpuLogicalCores { get; init; }
    public long RamMb { get; init; }
    public IReadOnlyList<GpuInfo> Gpus { get; init; } = Array.Empty<GpuInfo>();
    public int MonitorCount { get; init; }
    public int PrimaryWidth { get; init; }
    public int PrimaryHeight { get; init; }
    public double PrimaryDpiScale { get; init; }
    public int AudioOutputCount { get; init; }
    public int AudioInputCount { get; init; }
    public string DotNetVersion { get; init; } = "";
    public string Language { get; init; } = "";
}

/// <summary>
/// ChecksumSha256 is the Base64 text of the SHA-256 hash of Bytes, not hex.
/// </summary>
public sealed record DiagnosticsPackage(byte[] Bytes, string ChecksumSha256);

public static class DiagnosticsPackager
{
    public const int SchemaVersion = 1;
    /// <summary>
    /// Default cap of 256 KiB on the compressed archive size.
    /// </summary>
    public const int MaxBytes = 262144;

    /// <summary>
    /// The steps run in a fixed order: control characters become spaces, then the text is trimmed,
    /// masked and finally cut to max. Because masking runs before truncation, personal data past
    /// the cut is masked too, but a mask token at the end can itself be shortened, for example to
    /// "&lt;pa".
    /// </summary>
    public static string Text(string? value, int max = 80)
    {
        var text = Control.Replace(value ?? "", " ").Trim();
        text = UserPathMask.Replace(text, "<path>");
        text = Email.Replace(text, "<email>");
        text = Ipv4.Replace(text, "<ip>");
        return text.Length <= max ? text : text.Substring(0, max);
    }

    public static bool LooksPersonal(string text, bool checkIpv4 = true) =>
        UserPath.IsMatch(text) || Email.IsMatch(text) || (checkIpv4 && Ipv4.IsMatch(text));

    public static DiagnosticsPackage? Build(
        string clientSessionId,
        string appVersion,
        long createdAtUnixMs,
        HardwareSnapshot hardware,
        DiagnosticsSnapshot snapshot,
        SessionDocument document,
        DeliveryRecord? delivery,
        int maxBytes = MaxBytes)
    {
        var hardwareJson = HardwareJson(hardware).ToJsonString();
        var sessionJson = SessionJson(document, delivery).ToJsonString();
        // Exceptions are serialized once and never trimmed, so only events shrink when the archive
        // is too large.
        var errors = string.Join("\n", snapshot.Exceptions.Select(ErrorLine));
        var events = snapshot.Events.ToList();
        var droppedEvents = snapshot.DroppedEvents;
        while (true)
        {
            var eventLines = string.Join("\n", events.Select(EventLine));
            var manifest = new JsonObject
            {
                ["schemaVersion"] = SchemaVersion,
                ["platform"] = "windows",
                ["appVersion"] = Text(appVersion, 32),
                ["clientSessionId"] = clientSessionId,
                ["createdAtUnixMs"] = createdAtUnixMs,
                ["droppedEvents"] = droppedEvents,
                ["droppedExceptions"] = snapshot.DroppedExceptions,
            }.ToJsonString();
            // The first check runs on the plain joined text with no separators, so a match that
            // spans two parts also rejects the package.
            if (LooksPersonal(manifest + sessionJson + eventLines + errors) || LooksPersonal(hardwareJson, checkIpv4: false))
            {
                return null;
            }
            var data = Zip(
                ("manifest.json", manifest),
                ("hardware.json", hardwareJson),
                ("session.json", sessionJson),
                ("events.ndjson", eventLines),
                ("errors.ndjson", errors));
            if (data.Length <= maxBytes)
            {
                return new DiagnosticsPackage(data, Convert.ToBase64String(SHA256.HashData(data)));
            }
            // Errors and the other entries alone are over the cap, so no smaller package is
            // possible.
            if (events.Count == 0)
            {
                return null;
            }
            // With 100 events, the loop drops 20, then 16 of the 80 left, and so on; once fewer
            // than 5 remain, it drops one at a time. The manifest's droppedEvents then reports the
            // total.
            var drop = Math.Max(1, events.Count / 5);
            events = events.Skip(drop).ToList();
            droppedEvents += drop;
        }
    }

    private static JsonObject HardwareJson(HardwareSnapshot hardware)
    {
        var gpus = new JsonArray();
        // At most four GPUs are written, and negative sizes are stored as 0.
        foreach (var gpu in hardware.Gpus.Take(4))
        {
            gpus.Add(new JsonObject
            {
                ["name"] = Text(gpu.Name, 80),
                ["driver"] = Text(gpu.DriverVersion, 40),
                ["vramMb"] = Math.Max(0L, gpu.VramMb),
            });
        }
        return new JsonObject
        {
            ["os"] = Text(hardware.OsVersion, 60),
            ["architecture"] = Text(hardware.Architecture, 20),
            ["cpu"] = Text(hardware.CpuName, 80),
            ["cpuLogicalCores"] = Math.Max(0, hardware.CpuLogicalCores),
            ["ramMb"] = Math.Max(0L, hardware.RamMb),
            ["gpus"] = gpus,
            ["monitors"] = Math.Max(0, hardware.MonitorCount),
            ["primaryWidth"] = Math.Max(0, hardware.PrimaryWidth),
            ["primaryHeight"] = Math.Max(0, hardware.PrimaryHeight),
            ["primaryDpiScale"] = Math.Round(Math.Max(0d, hardware.PrimaryDpiScale), 2),
            ["audioOutputs"] = Math.Max(0, hardware.AudioOutputCount),
            ["audioInputs"] = Math.Max(0, hardware.AudioInputCount),
            ["dotnet"] = Text(hardware.DotNetVersion, 20),
            ["language"] = Text(hardware.Language, 12),
        };
    }

    private static JsonObject SessionJson(SessionDocument document, DeliveryRecord? delivery)
    {
        var tracks = new JsonArray();
        // At most eight tracks are written, and the signal count is reduced to a yes/no flag.
        foreach (var track in document.AudioTracks.Take(8))
        {
            tracks.Add(new JsonObject
            {
                ["source"] = DiagnosticsCollector.Safe(track.Source),
                ["status"] = DiagnosticsCollector.Safe(track.Status),
                ["hasSignal"] = track.SignalSamples > 0L,
            });
        }
        var session = new JsonObject
        {
            ["status"] = JsonNamingPolicy.SnakeCaseLower.ConvertName(document.Status.ToString()),
            ["endReason"] = document.EndReason is { } reason
                ? JsonNamingPolicy.SnakeCaseLower.ConvertName(reason.ToString())
                : null,
            ["activeDurationMs"] = Math.Clamp(document.RecordedDurationMilliseconds, 0L, 86400000L),
            ["audioTracks"] = tracks,
        };
        // Delivery fields appear only when a record exists; otherwise the keys are left out, not
        // set to null.
        if (delivery is not null)
        {
            session["pauseCount"] = Math.Clamp(delivery.PauseCount, 0, 100000);
            session["pausedDurationMs"] = Math.Clamp(delivery.PausedDurationMs, 0L, 86400000L);
            session["captureWidth"] = Math.Clamp(delivery.CaptureWidth, 0, 16384);
            session["captureHeight"] = Math.Clamp(delivery.CaptureHeight, 0, 16384);
        }
        return session;
    }

    private static string EventLine(DiagnosticEvent diagnosticEvent)
    {
        // Event fields are written without Text, so only the final LooksPersonal check in Build
        // screens them.
        var line = new JsonObject
        {
            ["t"] = diagnosticEvent.T,
            ["kind"] = diagnosticEvent.Kind,
            ["name"] = diagnosticEvent.Name,
        };
        if (diagnosticEvent.Detail != null)
        {
            line["detail"] = diagnosticEvent.Detail;
        }
        return line.ToJsonString();
    }

    private static string ErrorLine(DiagnosticException exception)
    {
        var frames = new JsonArray();
        foreach (var frame in exception.Frames)
        {
            frames.Add(frame);
        }
        return new JsonObject
        {
            ["type"] = exception.Type,
            ["hresult"] = exception.HResult,
            ["area"] = exception.Area,
            ["count"] = exception.Count,
            ["frames"] = frames,
        }.ToJsonString();
    }

    /// <summary>
    /// Each entry holds its content as UTF-8 bytes. leaveOpen keeps the stream usable after the
    /// archive is disposed, which writes the central directory; ToArray has to follow that
    /// disposal, or the zip would be incomplete.
    /// </summary>
    private static byte[] Zip(params (string Name, string Content)[] files)
    {
        using var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, content) in files)
            {
                using var entry = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
                var bytes = Encoding.UTF8.GetBytes(content);
                entry.Write(bytes, 0, bytes.Length);
            }
        }
        return stream.ToArray();
    }

    /// <summary>
    /// UserPath matches a "users" folder after a slash (with an optional drive letter), or "/home/"
    /// followed by a name. UserPathMask replaces the whole path up to whitespace or a quote.
    /// </summary>
    private static readonly Regex UserPath = new(@"(?i)(?:[a-z]:)?[\\/]+users[\\/]+|[\\/]home[\\/]+[^\\/\s]", RegexOptions.Compiled);
    private static readonly Regex UserPathMask = new(@"(?i)(?:[a-z]:)?[\\/]+(?:users|home)[\\/]+[^\s""']*", RegexOptions.Compiled);
    private static readonly Regex Email = new(@"[\w.+-]+@[\w-]+\.[\w.-]+", RegexOptions.Compiled);
    /// <summary>
    /// Each octet must be between 0 and 255. The lookarounds reject numbers inside longer dotted
    /// runs, so "1.2.3.4.5" is not matched.
    /// </summary>
    private static readonly Regex Ipv4 = new(@"(?<![\d.])(?:25[0-5]|2[0-4]\d|1?\d?\d)(?:\.(?:25[0-5]|2[0-4]\d|1?\d?\d)){3}(?![\d.])", RegexOptions.Compiled);
    /// <summary>
    /// \p{C} covers control, format, private-use, surrogate and unassigned characters.
    /// </summary>
    private static readonly Regex Control = new(@"[\p{C}]", RegexOptions.Compiled);
}
