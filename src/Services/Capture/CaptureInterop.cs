/*
 * Bridges Windows.Graphics.Capture and Direct3D 11 through raw COM and WinRT calls. A DXGI device
 * is wrapped as the WinRT IDirect3DDevice that capture APIs take. Capture surfaces are unwrapped
 * back into D3D11 textures. Capture items are created for a monitor or window handle through the
 * GraphicsCaptureItem interop factory. Each native HRESULT goes through ThrowExceptionForHR, and
 * try/finally blocks release raw pointers and the class-name string even when wrapping fails.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace ClipFit.App.Services.Capture;

internal static class CaptureInterop
{
    /// <summary>
    /// Returns an HRESULT and hands back a raw pointer to the WinRT device wrapper through
    /// graphicsDevice.
    /// </summary>
    [DllImport("d3d11.dll", EntryPoint = "CreateDirect3D11DeviceFromDXGIDevice")]
    private static extern int CreateDirect3D11DeviceFromDXGIDeviceNative(nint dxgiDevice, out nint graphicsDevice);

    [DllImport("combase.dll", EntryPoint = "RoGetActivationFactory")]
    private static extern int RoGetActivationFactory(nint activatableClassId, [In] ref Guid iid, out nint factory);

    [DllImport("combase.dll", EntryPoint = "WindowsCreateString")]
    private static extern int WindowsCreateString([MarshalAs(UnmanagedType.LPWStr)] string sourceString, int length, out nint hstring);

    [DllImport("combase.dll", EntryPoint = "WindowsDeleteString")]
    private static extern int WindowsDeleteString(nint hstring);

    public static IDirect3DDevice CreateDirect3DDeviceFromDxgiDevice(IDXGIDevice dxgiDevice)
    {
        int hr = CreateDirect3D11DeviceFromDXGIDeviceNative(dxgiDevice.NativePointer, out nint graphicsDevice);
        Marshal.ThrowExceptionForHR(hr);
        try
        {
            // The WinRT projection is built from the raw pointer, and the finally below then drops
            // the reference that came back through the out parameter.
            return MarshalInterface<IDirect3DDevice>.FromAbi(graphicsDevice);
        }
        finally
        {
            Marshal.Release(graphicsDevice);
        }
    }

    /// <summary>
    /// COM interface for reaching the DXGI object that sits behind a WinRT Direct3D surface or
    /// device.
    /// </summary>
    [ComImport]
    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        nint GetInterface([In] ref Guid iid);
    }

    public static ID3D11Texture2D GetTexture2DFromSurface(IDirect3DSurface surface)
    {
        var access = surface.As<IDirect3DDxgiInterfaceAccess>();
        var iid = typeof(ID3D11Texture2D).GUID;
        // Requests the interface that matches the Vortice texture type's GUID, and the Vortice
        // wrapper is built directly on the pointer that comes back.
        var nativePtr = access.GetInterface(ref iid);
        return new ID3D11Texture2D(nativePtr);
    }

    [ComImport]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        /// <summary>
        /// PreserveSig keeps the HRESULT as the return value instead of throwing, so each caller
        /// checks it through ThrowExceptionForHR.
        /// </summary>
        [PreserveSig]
        int CreateForWindow([In] nint window, [In] ref Guid riid, out nint result);
        [PreserveSig]
        int CreateForMonitor([In] nint monitor, [In] ref Guid riid, out nint result);
    }

    /// <summary>
    /// IID of the WinRT GraphicsCaptureItem interface. It is passed as riid so the created object
    /// comes back as that interface, ready for FromAbi to wrap.
    /// </summary>
    private static readonly Guid IGraphicsCaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    private static IGraphicsCaptureItemInterop GetGraphicsCaptureItemFactory()
    {
        // RoGetActivationFactory takes the class name as an HSTRING, so one is created here and
        // deleted in the outer finally even if activation throws.
        int hr = WindowsCreateString("Windows.Graphics.Capture.GraphicsCaptureItem", "Windows.Graphics.Capture.GraphicsCaptureItem".Length, out nint hstring);
        Marshal.ThrowExceptionForHR(hr);
        try
        {
            var iid = typeof(IGraphicsCaptureItemInterop).GUID;
            hr = RoGetActivationFactory(hstring, ref iid, out nint factoryPtr);
            Marshal.ThrowExceptionForHR(hr);
            try
            {
                // GetObjectForIUnknown builds a runtime wrapper that holds its own reference, so
                // the raw factory pointer can be released right afterwards.
                return (IGraphicsCaptureItemInterop)Marshal.GetObjectForIUnknown(factoryPtr);
            }
            finally
            {
                Marshal.Release(factoryPtr);
            }
        }
        finally
        {
            WindowsDeleteString(hstring);
        }
    }

    public static GraphicsCaptureItem CreateItemForMonitor(nint hmonitor)
    {
        // The factory is activated again on every call, because nothing caches it.
        var factory = GetGraphicsCaptureItemFactory();
        var iid = IGraphicsCaptureItemIid;
        int hr = factory.CreateForMonitor(hmonitor, ref iid, out nint itemPtr);
        Marshal.ThrowExceptionForHR(hr);
        try
        {
            return MarshalInterface<GraphicsCaptureItem>.FromAbi(itemPtr);
        }
        finally
        {
            Marshal.Release(itemPtr);
        }
    }

    public static GraphicsCaptureItem CreateItemForWindow(nint hwnd)
    {
        var factory = GetGraphicsCaptureItemFactory();
        var iid = IGraphicsCaptureItemIid;
        int hr = factory.CreateForWindow(hwnd, ref iid, out nint itemPtr);
        Marshal.ThrowExceptionForHR(hr);
        try
        {
            return MarshalInterface<GraphicsCaptureItem>.FromAbi(itemPtr);
        }
        finally
        {
            Marshal.Release(itemPtr);
        }
    }
}
