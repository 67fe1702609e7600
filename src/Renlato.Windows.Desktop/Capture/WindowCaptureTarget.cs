using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Renlato.Windows.Platform;
using Windows.Graphics.Capture;

namespace Renlato.Windows.Desktop.Capture;

/// <summary>The one top-level window, and its process, that a recording captures.</summary>
internal static class WindowCaptureTarget
{
    private static readonly Guid CaptureItemId = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    /// <summary>Maps a picked item to one top-level window and one process; screens, ambiguous items and our own window are refused.</summary>
    public static WindowTargetResolution ResolveProcess(GraphicsCaptureItem item, nint owner, out uint processId, out nint window)
    {
        processId = 0; window = 0;
        var matches = TopLevel().Where(w => w.Title == item.DisplayName).ToList();
        if (matches.Count == 0) return WindowTargetResolution.NotWindow;
        if (matches.Any(w => w.Handle == owner || w.ProcessId == (uint)Environment.ProcessId)) return WindowTargetResolution.OwnWindow;
        if (matches.Count > 1 && matches.Where(w => FrameSize(w.Handle) == (item.Size.Width, item.Size.Height)).ToList() is [var sized])
            matches = [sized];
        if (matches.Count > 1) return WindowTargetResolution.AmbiguousProcess;
        (window, processId) = (matches[0].Handle, matches[0].ProcessId);
        return WindowTargetResolution.Resolved;
    }

    /// <summary>Whether the window still exists and still belongs to the process.</summary>
    public static bool IsCurrent(nint window, uint processId)
        => window != 0 && IsWindow(window) && GetWindowThreadProcessId(window, out var current) != 0 && current == processId;

    /// <summary>A capture item for the window, or null when the window is gone.</summary>
    public static GraphicsCaptureItem? CreateForWindow(nint window)
    {
        if (!IsWindow(window)) return null;
        var interop = GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>();
        var pointer = interop.CreateForWindow(window, in CaptureItemId);
        try { return GraphicsCaptureItem.FromAbi(pointer); }
        finally { Marshal.Release(pointer); }
    }

    public static void BringToForeground(nint window)
    {
        if (IsIconic(window)) ShowWindow(window, 9);
        SetForegroundWindow(window);
    }

    /// <summary>Whether the window, or a window it owns, has the foreground; automatic pause rests on this.</summary>
    public static bool IsForeground(nint window)
    {
        var foreground = GetForegroundWindow();
        return foreground != 0 && (foreground == window || GetAncestor(foreground, 3) == window);
    }

    /// <summary>The visible top-level windows except the owner, for game matching.</summary>
    public static IReadOnlyList<GameWindow> Enumerate(nint owner)
        => TopLevel().Where(w => w.Handle != owner).Select(w => new GameWindow(w.Handle, w.ProcessId, Executable(w.ProcessId), w.Title)).ToList();

    private static List<(nint Handle, uint ProcessId, string Title)> TopLevel()
    {
        var found = new List<(nint, uint, string)>();
        EnumWindows((handle, _) =>
        {
            if (!IsWindowVisible(handle) || GetWindow(handle, 4) != 0 || (GetWindowLongPtr(handle, -20) & 0x80) != 0) return true;
            if (DwmGetWindowAttribute(handle, 14, out int cloaked, sizeof(int)) >= 0 && cloaked != 0) return true;
            GetWindowThreadProcessId(handle, out var processId);
            var title = new StringBuilder(GetWindowTextLength(handle) + 1);
            GetWindowText(handle, title, title.Capacity);
            found.Add((handle, processId, title.ToString()));
            return true;
        }, 0);
        return found;
    }

    private static (int, int) FrameSize(nint window)
        => DwmGetWindowAttribute(window, 9, out Rect rect, Marshal.SizeOf<Rect>()) >= 0 ? (rect.Right - rect.Left, rect.Bottom - rect.Top) : (0, 0);

    private static string Executable(uint processId)
    {
        var process = OpenProcess(0x1000, false, processId);
        if (process == 0) return "";
        try
        {
            var path = new StringBuilder(1024);
            var size = path.Capacity;
            return QueryFullProcessImageName(process, 0, path, ref size) ? Path.GetFileName(path.ToString()) : "";
        }
        finally { CloseHandle(process); }
    }

    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        nint CreateForWindow(nint window, in Guid iid);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    private delegate bool EnumWindowsProc(nint window, nint parameter);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint window);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint window, uint command);
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint window, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint window, int index);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint window, StringBuilder text, int count);
    [DllImport("user32.dll")] private static extern int GetWindowTextLength(nint window);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint window, int command);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint window, int attribute, out Rect value, int size);
    [DllImport("kernel32.dll")] private static extern nint OpenProcess(uint access, bool inherit, uint processId);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder path, ref int size);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
}
