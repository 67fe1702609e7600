using System.Runtime.InteropServices;
using System.Windows.Threading;
using Microsoft.Win32;
using Renlato.Windows.Platform;
using Windows.UI.Notifications;

namespace Renlato.Windows.Desktop;

/// <summary>Windows toasts for the recorder; a click on one opens the window.</summary>
internal sealed class DesktopToasts : IDisposable
{
    readonly string _appId;
    readonly ToastActivation? _activation;
    readonly ToastNotifier? _notifier;
    string _language;

    public DesktopToasts(string language, bool isFixture, bool isDev, Dispatcher dispatcher, Action open)
    {
        _language = language;
        _appId = isFixture ? "Renlato.Playtest.Fixture" : isDev ? "Renlato.Playtest.Dev" : "Renlato.Playtest";
        try
        {
            _activation = new ToastActivation(_appId, action => dispatcher.BeginInvoke(action), open);
            // An unpackaged app is known to the shell by its AppUserModelID key; the activator is this run's class.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + _appId))
            {
                key.SetValue("DisplayName", isFixture ? "Renlato Playtest FIXTURE" : isDev ? "Renlato Playtest DEV" : "Renlato Playtest");
                key.SetValue("CustomActivator", _activation.ClassId.ToString("B"));
            }
            Marshal.ThrowExceptionForHR(SetCurrentProcessExplicitAppUserModelID(_appId));
            _notifier = ToastNotificationManager.CreateToastNotifier(_appId);
        }
        catch (Exception) { /* toasts are optional: the tray and the window still show the state */ }
    }

    public void SetLanguage(string language) => _language = language;

    public void Show(RecorderToast toast)
    {
        if (_notifier is null) return;
        try
        {
            var xml = new global::Windows.Data.Xml.Dom.XmlDocument();
            xml.LoadXml(toast.Xml(_language));
            _notifier.Show(new ToastNotification(xml));
        }
        catch (Exception) { /* notifications turned off or unavailable */ }
    }

    public void Dispose() => _activation?.Dispose();

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
}
