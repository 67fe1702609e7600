using System.Runtime.InteropServices;

namespace Renlato.Windows.Desktop;

/// <summary>Registers the toast class factory with COM; a seam for tests.</summary>
internal interface IToastComRegistration
{
    uint Register(Guid classId, ToastClassFactory factory);
    void Revoke(uint cookie);
}

/// <summary>COM IClassFactory.</summary>
[ComImport, Guid("00000001-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IToastClassFactory
{
    [PreserveSig] int CreateInstance(nint outer, ref Guid iid, out nint instance);
    [PreserveSig] int LockServer([MarshalAs(UnmanagedType.Bool)] bool locked);
}

/// <summary>INotificationActivationCallback: Windows calls it when a toast is clicked.</summary>
[ComImport, Guid("53E31837-6600-4A81-9395-75CFFE746F94"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IToastNotificationActivationCallback
{
    [PreserveSig]
    int Activate([MarshalAs(UnmanagedType.LPWStr)] string appUserModelId, [MarshalAs(UnmanagedType.LPWStr)] string invokedArgs, nint data, uint count);
}
