using System.Runtime.InteropServices;
using System.Windows;
using Renlato.Windows.Platform;
using Forms = System.Windows.Forms;

namespace Renlato.Windows.Desktop;

/// <summary>The notification-area icon: the recorder's state, pause/resume, open and quit.</summary>
internal sealed class RecorderTray : IDisposable
{
    readonly Window _owner;
    readonly Forms.NotifyIcon _icon;
    readonly System.Drawing.Icon _art;
    readonly Forms.ToolStripMenuItem _status, _pause, _open, _quit;
    string _language;
    RecorderActivity _activity = RecorderActivity.Idle;
    bool _busy;

    public RecorderTray(Window owner, string language, Func<Task> pauseResume, Action quit)
    {
        _owner = owner;
        _language = language;
        _status = new Forms.ToolStripMenuItem { Enabled = false };
        _pause = new Forms.ToolStripMenuItem();
        _pause.Click += (_, _) => _ = pauseResume();
        _open = new Forms.ToolStripMenuItem();
        _open.Click += (_, _) => Open();
        _quit = new Forms.ToolStripMenuItem();
        _quit.Click += (_, _) => quit();
        var menu = new Forms.ContextMenuStrip();
        menu.Items.AddRange([_status, _pause, new Forms.ToolStripSeparator(), _open, _quit]);
        _art = Placeholder();
        _icon = new Forms.NotifyIcon { Icon = _art, ContextMenuStrip = menu };
        _icon.DoubleClick += (_, _) => Open();
        Render();
    }

    public void SetLanguage(string language) { _language = language; Render(); }

    public void Update(RecorderActivity activity, bool busy) { _activity = activity; _busy = busy; Render(); }

    /// <summary>Restores and brings the owner window forward.</summary>
    public void Open()
    {
        _owner.Show();
        if (_owner.WindowState == WindowState.Minimized) _owner.WindowState = WindowState.Normal;
        _owner.Activate();
    }

    void Render()
    {
        var state = RecorderNotificationPolicy.Tray(_activity);
        var status = Strings.Get(state.StatusKey, _language);
        _status.Text = status;
        _pause.Visible = state.PauseKey is not null;
        _pause.Enabled = !_busy;
        if (state.PauseKey is { } pause) _pause.Text = Strings.Get(pause, _language);
        _open.Text = Strings.Get("tray_open", _language);
        _quit.Text = Strings.Get("tray_quit", _language);
        _icon.Text = status.Length <= 127 ? status : status[..127];
        _icon.Visible = state.Visible;
    }

    /// <summary>A plain blue square until the app has icon art; its handle is not owned by the icon, so Dispose destroys it.</summary>
    static System.Drawing.Icon Placeholder()
    {
        using var bitmap = new System.Drawing.Bitmap(16, 16);
        using (var g = System.Drawing.Graphics.FromImage(bitmap)) g.Clear(System.Drawing.Color.FromArgb(0x1F, 0x5F, 0xD6));
        return System.Drawing.Icon.FromHandle(bitmap.GetHicon());
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
        DestroyIcon(_art.Handle);
        _art.Dispose();
    }

    [DllImport("user32.dll")]
    static extern bool DestroyIcon(nint icon);
}
