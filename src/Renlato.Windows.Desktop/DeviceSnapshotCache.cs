using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Renlato.Windows.Platform;

namespace Renlato.Windows.Desktop;

/// <summary>The device estimate sent with uploads, built once in the background.</summary>
internal static class DeviceSnapshotCache
{
    static int _started;
    static volatile JsonObject? _current;

    public static JsonObject? Current => _current;

    /// <summary>The primary monitor's scale (the system DPI), or the window's when Windows cannot tell.</summary>
    public static double PrimaryDpiScale(double dpiScaleX)
    {
        try { return GetDpiForSystem() is var dpi and > 0 ? dpi / 96.0 : dpiScaleX; }
        catch (EntryPointNotFoundException) { return dpiScaleX; }
    }

    public static void StartOnce(string appVersion, int widthPx, int heightPx, double scale)
    {
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        _ = Task.Run(() => _current = DeviceSnapshot.Build(new WindowsDeviceReader(), appVersion, (widthPx, heightPx, scale)));
    }

    [DllImport("user32.dll")]
    static extern uint GetDpiForSystem();
}
