using System.Runtime.InteropServices;
using Windows.Graphics.DirectX.Direct3D11;

namespace Renlato.Windows.Desktop.Capture;

/// <summary>The Direct3D device that window capture and the encoder share.</summary>
internal static class Direct3D11Helpers
{
    /// <summary>
    /// These are native driver-type and SDK-version values passed straight to D3D11CreateDevice.
    /// </summary>
    private const int DriverHardware = 1, DriverWarp = 5, SdkVersion = 7;
    private const uint BgraSupport = 0x20;
    private static readonly Guid DxgiDevice = new("54EC77FA-1377-44E6-8C32-88FD5F44C84C");
    private static readonly Guid Multithread = new("9B7E4E00-342C-4106-A19F-4F2704F689F0");

    /// <summary>A hardware D3D11 device (WARP where there is no GPU) as a WinRT device.</summary>
    public static IDirect3DDevice CreateDevice()
    {
        var hr = D3D11CreateDevice(0, DriverHardware, 0, BgraSupport, 0, 0, SdkVersion, out var device, out _, out var context);
        // If the hardware device fails, WARP is tried. Only the WARP result is thrown when both
        // fail, and nothing has been acquired at that point.
        if (hr < 0) hr = D3D11CreateDevice(0, DriverWarp, 0, BgraSupport, 0, 0, SdkVersion, out device, out _, out context);
        Marshal.ThrowExceptionForHR(hr);
        nint dxgi = 0, inspectable = 0;
        try
        {
            // Media Foundation uses the device from its own threads.
            if (Marshal.QueryInterface(device, in Multithread, out var multithread) >= 0)
            {
                // This turns on the device's own lock so that calls from encoder threads are
                // serialized with capture calls on the same device.
                try { ((ID3D10Multithread)Marshal.GetObjectForIUnknown(multithread)).SetMultithreadProtected(1); }
                finally { Marshal.Release(multithread); }
            }
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(device, in DxgiDevice, out dxgi));
            Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi, out inspectable));
            // The WinRT wrapper keeps its own reference. The finally block drops every raw
            // reference taken here, including the context, which is never used.
            return WinRT.MarshalInterface<IDirect3DDevice>.FromAbi(inspectable);
        }
        finally
        {
            if (inspectable != 0) Marshal.Release(inspectable);
            if (dxgi != 0) Marshal.Release(dxgi);
            if (context != 0) Marshal.Release(context);
            Marshal.Release(device);
        }
    }

    /// <summary>
    /// The method order must match the native vtable. Reordering these would call the wrong slot.
    /// </summary>
    [ComImport, Guid("9B7E4E00-342C-4106-A19F-4F2704F689F0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ID3D10Multithread
    {
        [PreserveSig] void Enter();
        [PreserveSig] void Leave();
        [PreserveSig] int SetMultithreadProtected(int protect);
    }

    [DllImport("d3d11.dll")]
    private static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags, nint featureLevels,
        uint featureLevelCount, uint sdkVersion, out nint device, out int featureLevel, out nint context);

    [DllImport("d3d11.dll")]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);
}
