using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Renlato.Windows.Platform;

namespace Renlato.Windows.Desktop;

/// <summary>Restores the window where the player left it on the same monitor, and saves it on close.</summary>
internal sealed class PlayerWindowPlacement
{
    readonly Window _window;
    readonly string _path;

    public PlayerWindowPlacement(Window window, string path)
    {
        _window = window;
        _path = path;
        Restore();
        window.Closing += (_, _) => Save();
    }

    double Scale => VisualTreeHelper.GetDpi(_window).DpiScaleX;

    void Restore()
    {
        WindowPlacement? saved;
        try { saved = File.Exists(_path) ? JsonSerializer.Deserialize<WindowPlacement>(File.ReadAllText(_path)) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return; }
        var screen = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(s => s.DeviceName == saved?.Monitor);
        if (saved is null || screen is null) return;
        var scale = Scale;
        var work = screen.WorkingArea;
        if (!saved.Fits(screen.DeviceName, work.Width / scale, work.Height / scale, _window.MinWidth, _window.MinHeight)) return;
        var (left, top, width, height) = saved.ToPixels(scale, scale);
        _window.WindowStartupLocation = WindowStartupLocation.Manual;
        _window.Left = (work.Left + left) / scale;
        _window.Top = (work.Top + top) / scale;
        _window.Width = width / scale;
        _window.Height = height / scale;
        if (saved.Maximized) _window.WindowState = WindowState.Maximized;
    }

    void Save()
    {
        var handle = new WindowInteropHelper(_window).Handle;
        if (handle == 0 || _window.WindowState == WindowState.Minimized && _window.RestoreBounds.IsEmpty) return;
        var scale = Scale;
        var bounds = _window.WindowState == WindowState.Normal ? new Rect(_window.Left, _window.Top, _window.ActualWidth, _window.ActualHeight) : _window.RestoreBounds;
        var screen = System.Windows.Forms.Screen.FromHandle(handle);
        var placement = WindowPlacement.FromPixels(screen.DeviceName,
            (int)Math.Round(bounds.Left * scale) - screen.WorkingArea.Left, (int)Math.Round(bounds.Top * scale) - screen.WorkingArea.Top,
            (int)Math.Round(bounds.Width * scale), (int)Math.Round(bounds.Height * scale), scale) with { Maximized = _window.WindowState == WindowState.Maximized };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(placement));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
