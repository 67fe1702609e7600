using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using Renlato.Windows.Platform;

namespace Renlato.Windows.Desktop;

/// <summary>This PC's hardware, read from the registry and the system; shared by the device estimate and diagnostics.</summary>
internal sealed class WindowsDeviceReader : IDeviceReader
{
    const string DisplayClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    public string CpuName() =>
        Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", "") as string ?? "";

    public int LogicalCores() => Environment.ProcessorCount;

    public long TotalPhysicalBytes() => GetPhysicallyInstalledSystemMemory(out var kilobytes) ? kilobytes * 1024 : 0;

    public int OsBuild() => Environment.OSVersion.Version.Build;

    /// <summary>The feature release, e.g. 23H2.</summary>
    public string OsVersion()
    {
        const string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        return Registry.GetValue(key, "DisplayVersion", null) as string ?? Registry.GetValue(key, "ReleaseId", "") as string ?? "";
    }

    public string Architecture() => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    /// <summary>Display adapters with their driver and dedicated memory, from the display class in the registry.</summary>
    public IReadOnlyList<GpuInfo> Adapters()
    {
        var adapters = new List<GpuInfo>();
        using var display = Registry.LocalMachine.OpenSubKey(DisplayClass);
        if (display is null) return adapters;
        foreach (var name in display.GetSubKeyNames().Where(n => n.All(char.IsAsciiDigit)))
        {
            try
            {
                using var adapter = display.OpenSubKey(name);
                if (adapter?.GetValue("DriverDesc") is not string description) continue;
                var memory = adapter.GetValue("HardwareInformation.qwMemorySize") switch
                {
                    long q => q,
                    _ => adapter.GetValue("HardwareInformation.MemorySize") switch
                    {
                        int d => (uint)d,
                        byte[] { Length: >= 4 } b => BitConverter.ToUInt32(b, 0),
                        _ => 0L,
                    },
                };
                adapters.Add(new GpuInfo(description, adapter.GetValue("DriverVersion") as string ?? "", memory / (1024 * 1024)));
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException) { }
        }
        return adapters;
    }

    [DllImport("kernel32.dll")]
    static extern bool GetPhysicallyInstalledSystemMemory(out long totalMemoryInKilobytes);
}

/// <summary>The hardware.json of diagnostics.zip.</summary>
internal static class WindowsHardwareProbe
{
    public static HardwareSnapshot Collect(double dpiScale, int widthPx, int heightPx)
    {
        var reader = new WindowsDeviceReader();
        return new HardwareSnapshot
        {
            OsVersion = Read(() => $"{RuntimeInformation.OSDescription} {reader.OsVersion()}".Trim(), ""),
            Architecture = Read(reader.Architecture, ""),
            CpuName = Read(reader.CpuName, ""),
            CpuLogicalCores = reader.LogicalCores(),
            RamMb = Read(reader.TotalPhysicalBytes, 0L) / (1024 * 1024),
            Gpus = Read(() => DeviceSnapshot.Distinct(reader.Adapters()), []),
            MonitorCount = Read(() => System.Windows.Forms.Screen.AllScreens.Length, 0),
            PrimaryWidth = widthPx,
            PrimaryHeight = heightPx,
            PrimaryDpiScale = dpiScale,
            AudioOutputCount = Read(() => AudioEndpoints(DataFlow.Render), 0),
            AudioInputCount = Read(() => AudioEndpoints(DataFlow.Capture), 0),
            DotNetVersion = Environment.Version.ToString(),
            Language = CultureInfo.CurrentUICulture.Name,
        };
    }

    static int AudioEndpoints(DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        return enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active).Count;
    }

    /// <summary>One unreadable fact costs only itself.</summary>
    static T Read<T>(Func<T> read, T fallback)
    {
        try { return read(); } catch (Exception) { return fallback; }
    }
}
