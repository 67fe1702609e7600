using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Renlato.Windows.Platform;

/// <summary>
/// Builds the planner's device context — the actionability
/// facts a suggestion must not contradict. Every fact is optional: a machine
/// that cannot be probed simply omits the field, which the planner and
/// validator read as "unknown" (ADR-0036) and must never invent.
///
/// The whole probe is clocked as one unit against a 100 ms budget
/// (ADR-0069 §5): the clock is checked after each probe and each one
/// is wrapped so a single failure — an access-denied WMI read, a missing
/// adapter — costs exactly its own fields, never the screenshot request
/// around it.
/// </summary>
public static class DeviceSnapshot
{
    /// <summary>
    /// The end-to-end probe budget (ADR-0069). Past it the snapshot ships
    /// with what it has; missing fields are valid by construction.
    /// </summary>
    public const int BudgetMs = 100;

    /// <summary>Largest value the schema's bounds admit.</summary>
    public const long MaxBytes = 1_099_511_627_776;

    /// <summary>
    /// These are matched as case-insensitive substrings anywhere in the adapter name.
    /// </summary>
    private static readonly string[] Virtual =
    [
        "microsoft basic", "remote display", "indirect display", "virtual",
        "citrix", "parsec", "meta virtual", "displaylink",
    ];

    public static JsonObject? Build(
        IDeviceReader reader,
        string appVersion,
        (int Width, int Height, double Scale)? screen,
        Func<long>? clockMs = null)
    {
        var clock = clockMs ?? StopwatchMs;
        long start = clock();
        // The budget is checked only between probes. A slow probe still runs to the end, so the
        // whole build can take longer than 100 ms.
        bool InBudget() => clock() - start <= BudgetMs;

        var device = new JsonObject { ["schemaVersion"] = 1, ["platform"] = "windows" };
        // appVersion is left out unless it is 1 to 32 characters of ASCII letters, digits, '.',
        // '-' or '+'.
        if (appVersion.Length is > 0 and <= 32 && appVersion.All(c =>
                char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '+'))
        {
            device["appVersion"] = appVersion;
        }

        Probe(() =>
        {
            int build = reader.OsBuild();
            if (build > 0)
            {
                // The build number is capped at 10,000,000. Build 22000 and above is named Windows
                // 11.
                device["windowsBuild"] = Math.Min(build, 10_000_000);
                device["windowsName"] = build >= 22000 ? "Windows 11" : "Windows 10";
            }

            string? version = Text(reader.OsVersion(), 32);
            if (version != null) device["windowsVersion"] = version;

            string? architecture = Text(reader.Architecture(), 16);
            if (architecture != null) device["architecture"] = architecture;
        });

        if (!InBudget()) return Finish(device);

        Probe(() =>
        {
            var cpu = new JsonObject();
            // The inner probes let a failing name read still keep the core count, and the reverse.
            Probe(() =>
            {
                if (Text(reader.CpuName(), 96) is { } name) cpu["name"] = name;
            });
            Probe(() =>
            {
                int cores = reader.LogicalCores();
                if (cores is > 0 and <= 1024) cpu["logicalCores"] = cores;
            });
            if (cpu.Count > 0) device["cpu"] = cpu;
        });

        if (!InBudget()) return Finish(device);

        Probe(() =>
        {
            long bytes = reader.TotalPhysicalBytes();
            // The size is capped at MaxBytes, which is 2^40 bytes.
            if (bytes > 0) device["memory"] = new JsonObject { ["totalBytes"] = Math.Min(bytes, MaxBytes) };
        });

        if (!InBudget()) return Finish(device);

        Probe(() =>
        {
            // device.gpu is one object; more than one distinct candidate is
            // ambiguity, and silence beats a guess.
            var candidates = Distinct(reader.Adapters());
            // Ambiguity and a name that cleans to nothing both leave the gpu field out entirely.
            if (candidates.Count == 1 && Text(candidates[0].Name, 96) is { } name)
            {
                var gpu = new JsonObject { ["name"] = name };
                if (Text(candidates[0].DriverVersion, 32) is { } driver) gpu["driverVersion"] = driver;
                if (candidates[0].VramMb > 0)
                {
                    // MiB are converted to bytes and capped at the same schema bound as memory.
                    gpu["vramBytes"] = Math.Min(candidates[0].VramMb * 1024 * 1024, MaxBytes);
                }
                device["gpu"] = gpu;
            }
        });

        if (!InBudget()) return Finish(device);

        // The screen field is left out whole if any of width, height or scale is out of range.
        if (screen is { } s
            && s.Width is > 0 and <= 16384
            && s.Height is > 0 and <= 16384
            && s.Scale is >= 0.25 and <= 10)
        {
            device["screen"] = new JsonObject
            {
                ["widthPx"] = s.Width,
                ["heightPx"] = s.Height,
                ["dpi"] = Math.Clamp((int)Math.Round(96 * s.Scale), 24, 1000),
                ["scalePercent"] = Math.Clamp((int)Math.Round(100 * s.Scale), 25, 1000),
            };
        }

        return Finish(device);
    }

    /// <summary>
    /// The physical display adapters, exposed for the probe test: virtual
    /// adapters, recognized by name, are dropped and the rest de-duplicated
    /// case-insensitively.
    /// </summary>
    public static IReadOnlyList<GpuInfo> Distinct(IReadOnlyList<GpuInfo> adapters)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var distinct = new List<GpuInfo>();
        foreach (var gpu in adapters)
        {
            string name = gpu.Name.Trim();
            // Blank names are dropped. Of adapters that share a name, only the first is kept.
            if (name is "" || Virtual.Any(v => name.Contains(v, StringComparison.OrdinalIgnoreCase))) continue;
            if (seen.Add(name)) distinct.Add(gpu);
        }

        return distinct;
    }

    /// <summary>A device with nothing but its schema envelope is equal to absence.</summary>
    private static JsonObject? Finish(JsonObject device)
        => device.Count <= 2 ? null : device;

    /// <summary>
    /// Control characters and the backslash out, trimmed, capped — the
    /// privacy boundary. A backslash would let a local
    /// path ride a GPU or version string, so it is refused.
    /// </summary>
    public static string? Text(string? value, int max)
    {
        if (value == null) return null;
        // Filtering runs before the trim, so whitespace left behind by a removed character is
        // trimmed too.
        string cleaned = new string(value.Where(c => !char.IsControl(c) && c != '\\').ToArray()).Trim();
        // Re-trim after the cut so a space exposed by the cap does not end
        // the string.
        if (cleaned.Length > max)
        {
            cleaned = cleaned[..max];
            // A high surrogate left last by the cut is dropped so that no half of a pair is
            // shipped.
            if (char.IsHighSurrogate(cleaned[^1])) cleaned = cleaned[..^1];
            cleaned = cleaned.TrimEnd();
        }

        return cleaned is "" ? null : cleaned;
    }

    internal static void Probe(Action read)
    {
        try { read(); } catch (Exception) { /* one failed field costs itself only */ }
    }

    private static long StopwatchMs()
        => Stopwatch.GetTimestamp() * 1000L / Stopwatch.Frequency;
}
