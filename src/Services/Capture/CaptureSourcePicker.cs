/*
 * Lets the user pick a capture source and sets up the Direct3D 11 device that capture needs. The
 * device is available both in native form and as the WinRT wrapper that the capture API takes. The
 * provider creates the D3D device first and derives the WinRT device from its DXGI interface, so
 * both refer to the same GPU device.
 */
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;

namespace ClipFit.App.Services.Capture;

public sealed class CaptureSourcePicker
{
    public async Task<GraphicsCaptureItem> PickAsync(nint ownerHwnd)
    {
        // Checked before any picker is shown, so unsupported systems fail with a clear exception.
        if (!GraphicsCaptureSession.IsSupported())
            throw new PlatformNotSupportedException("Screen capture is not supported on this version of Windows.");

        var picker = new GraphicsCapturePicker();
        // Ties the picker to ownerHwnd before it is shown.
        WindowInterop.AttachOwner(picker, ownerHwnd);
        // Resolves to null if the user cancels.
        return await picker.PickSingleItemAsync();
    }
}

public sealed class Direct3DDeviceProvider : IDisposable
{
    public Vortice.Direct3D11.ID3D11Device D3DDevice { get; }
    public Vortice.Direct3D11.ID3D11DeviceContext D3DContext { get; }
    public IDirect3DDevice WinRtDevice { get; }

    public Direct3DDeviceProvider()
    {
        // BgraSupport lets the device work with BGRA-format surfaces.
        var creationFlags = Vortice.Direct3D11.DeviceCreationFlags.BgraSupport;

        // A null adapter selects the default adapter, and null feature levels use the default
        // list.
        var result = Vortice.Direct3D11.D3D11.D3D11CreateDevice(
            null,
            Vortice.Direct3D.DriverType.Hardware,
            creationFlags,
            null,
            out Vortice.Direct3D11.ID3D11Device? device);
        result.CheckError();
        D3DDevice = device!; // CheckError threw if creation failed, so the device is set.

        D3DContext = D3DDevice.ImmediateContext;

        // The DXGI interface is needed only to build the WinRT device, so it is disposed when the
        // constructor ends.
        using var dxgiDevice = D3DDevice.QueryInterface<Vortice.DXGI.IDXGIDevice>();
        WinRtDevice = CaptureInterop.CreateDirect3DDeviceFromDxgiDevice(dxgiDevice);
    }

    /// <summary>
    /// Releases the WinRT device wrapper and the D3D objects; the capture session made on
    /// WinRtDevice is disposed before this.
    /// </summary>
    public void Dispose()
    {
        // The WinRT wrapper is released before the context and device it was created from.
        WinRtDevice.Dispose();
        D3DContext.Dispose();
        D3DDevice.Dispose();
    }
}
