using System.Runtime.InteropServices;

namespace Renlato.Windows.Desktop.Capture;

/// <summary>A beep and a flashing taskbar button for a recording alert.</summary>
internal static class SessionNotification
{
    public static void Show(nint hwnd, bool beep, bool flash)
    {
        if (beep) MessageBeep(0x40);
        if (!flash || hwnd == 0) return;
        // FLASHW_ALL | FLASHW_TIMERNOFG: flash until the window comes to the foreground.
        var info = new FlashInfo { Size = (uint)Marshal.SizeOf<FlashInfo>(), Window = hwnd, Flags = 3 | 12 };
        FlashWindowEx(ref info);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public nint Window;
        public uint Flags, Count, Timeout;
    }

    [DllImport("user32.dll")] private static extern bool MessageBeep(uint type);
    [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FlashInfo info);
}
