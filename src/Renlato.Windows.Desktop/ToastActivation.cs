/*
 * Registers a COM class object so toast notification activations reach the app. ToastActivation
 * creates a new class ID, wraps its callback in ToastNotificationActivator, and registers it
 * through ToastClassFactory with CoRegisterClassObject as a local server. Dispose revokes that
 * registration. An activation is forwarded only when its app ID matches exactly and the object is
 * not disposed, and it goes through the dispatch delegate, which checks disposal again before
 * calling open.
 */
using System.Runtime.InteropServices;

namespace Renlato.Windows.Desktop;

internal sealed class ToastActivation : IDisposable
{
    readonly IToastComRegistration _registration;
    readonly uint _cookie;
    /// <summary>
    /// Volatile so that activation callbacks arriving on COM threads see the write made by Dispose.
    /// </summary>
    volatile bool _disposed;

    /// <summary>
    /// Each instance registers under its own newly generated class ID.
    /// </summary>
    public Guid ClassId { get; } = Guid.NewGuid();

    public ToastActivation(string appId, Action<Action> dispatch, Action open, IToastComRegistration? registration = null)
    {
        _registration = registration ?? new ToastComRegistration();
        ToastNotificationActivator activator = new(activatedAppId =>
        {
            // The app ID is compared ordinally and case-sensitively.
            if (_disposed || !string.Equals(appId, activatedAppId, StringComparison.Ordinal))
                return;
            dispatch(() =>
            {
                // Checked again because Dispose can run between the activation and the moment the
                // dispatched delegate executes.
                if (!_disposed)
                    open();
            });
        });
        // The returned cookie identifies this registration for Revoke.
        _cookie = _registration.Register(ClassId, new ToastClassFactory(activator));
    }

    public void Dispose()
    {
        // A second Dispose returns early, so Revoke is called only once.
        if (_disposed)
            return;
        _disposed = true;
        _registration.Revoke(_cookie);
    }
}

internal sealed class ToastComRegistration : IToastComRegistration
{
    /// <summary>
    /// A local-server context lets other processes reach the object, and multiple-use lets one
    /// registration serve repeated activations.
    /// </summary>
    const uint CLSCTX_LOCAL_SERVER = 0x4;
    const uint REGCLS_MULTIPLEUSE = 1;

    public uint Register(Guid classId, ToastClassFactory factory)
    {
        // A failing HRESULT becomes an exception, so the ToastActivation constructor throws.
        Marshal.ThrowExceptionForHR(CoRegisterClassObject(ref classId, factory, CLSCTX_LOCAL_SERVER, REGCLS_MULTIPLEUSE, out uint cookie));
        return cookie;
    }

    public void Revoke(uint cookie) => Marshal.ThrowExceptionForHR(CoRevokeClassObject(cookie));

    [DllImport("ole32.dll")]
    private static extern int CoRegisterClassObject(ref Guid classId, [MarshalAs(UnmanagedType.Interface)] IToastClassFactory factory, uint context, uint flags, out uint cookie);

    [DllImport("ole32.dll")]
    private static extern int CoRevokeClassObject(uint cookie);
}

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class ToastNotificationActivator : IToastNotificationActivationCallback
{
    readonly Action<string> activate;

    public ToastNotificationActivator(Action<string> activate)
    {
        this.activate = activate;
    }

    public int Activate(string appUserModelId, string invokedArgs, nint data, uint count)
    {
        try
        {
            // Only the app ID is forwarded. The invoked arguments and input data are ignored, and
            // any exception is returned as E_FAIL.
            activate(appUserModelId);
            return 0;
        }
        catch (Exception)
        {
            return unchecked((int)0x80004005);
        }
    }
}

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class ToastClassFactory : IToastClassFactory
{
    readonly IToastNotificationActivationCallback activator;
    internal IToastNotificationActivationCallback Activator => activator;

    public ToastClassFactory(IToastNotificationActivationCallback activator)
    {
        this.activator = activator;
    }

    public int CreateInstance(nint outer, ref Guid interfaceId, out nint instance)
    {
        instance = nint.Zero;
        // Aggregation is refused with CLASS_E_NOAGGREGATION.
        if (outer != nint.Zero)
            return unchecked((int)0x80040110);
        // This is IID_IUnknown; IUnknown and the callback interface are the only interfaces this
        // factory hands out, and any other request gets E_NOINTERFACE.
        Guid unknown = new("00000000-0000-0000-C000-000000000046");
        if (interfaceId != typeof(IToastNotificationActivationCallback).GUID && interfaceId != unknown)
            return unchecked((int)0x80004002);
        if (!OperatingSystem.IsWindows())
            return unchecked((int)0x80004001);
        // QueryInterface adds its own reference to the returned pointer, so the temporary IUnknown
        // reference is released in the finally block.
        nint unknownPointer = Marshal.GetIUnknownForObject(activator);
        try
        {
            return Marshal.QueryInterface(unknownPointer, in interfaceId, out instance);
        }
        finally
        {
            Marshal.Release(unknownPointer);
        }
    }

    public int LockServer(bool locked)
    {
        // Locking is ignored and always reports S_OK.
        return 0;
    }
}
