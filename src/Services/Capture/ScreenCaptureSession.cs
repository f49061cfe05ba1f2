using Vortice.Direct3D11;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

namespace ClipFit.App.Services.Capture;

/// <summary>
/// One captured frame. The texture belongs to the capture frame pool and is only valid during
/// the handler: copy from it before returning.
/// </summary>
public sealed class CapturedFrameEventArgs(ID3D11Texture2D texture, int width, int height) : EventArgs
{
    public ID3D11Texture2D Texture { get; } = texture;
    /// <summary>Size of the content within the texture, which may be smaller than the texture.</summary>
    public int Width { get; } = width;
    public int Height { get; } = height;
}

/// <summary>
/// Windows.Graphics.Capture of one window or display into a free-threaded frame pool: frames are
/// raised on a capture thread as D3D11 textures of the given device, and SourceLost when the
/// window closes or the display goes away.
/// </summary>
public sealed class ScreenCaptureSession : IDisposable
{
    private readonly GraphicsCaptureItem _item;
    private readonly Direct3D11CaptureFramePool _framePool;
    private readonly GraphicsCaptureSession _session;
    // The pool keeps the item's size at start: a window that grows later is cropped to it, and
    // the encode size stays fixed for the file.
    private readonly int _poolWidth;
    private readonly int _poolHeight;
    private bool _disposed;

    public event EventHandler<CapturedFrameEventArgs>? FrameArrived;
    public event EventHandler? SourceLost;

    public ScreenCaptureSession(IDirect3DDevice device, GraphicsCaptureItem item)
    {
        _item = item;
        _poolWidth = item.Size.Width;
        _poolHeight = item.Size.Height;
        // Two buffers: one being read while the next is captured.
        _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(
            device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, item.Size);
        _session = _framePool.CreateCaptureSession(item);
        _framePool.FrameArrived += OnFrameArrived;
        _item.Closed += OnItemClosed;
    }

    public void Start() => _session.StartCapture();

    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        using var frame = sender.TryGetNextFrame();
        if (frame is null || _disposed)
            return;
        int width = Math.Min(frame.ContentSize.Width, _poolWidth);
        int height = Math.Min(frame.ContentSize.Height, _poolHeight);
        // A minimised window reports an empty content size; there is nothing to draw.
        if (width <= 0 || height <= 0)
            return;
        using var texture = CaptureInterop.GetTexture2DFromSurface(frame.Surface);
        FrameArrived?.Invoke(this, new CapturedFrameEventArgs(texture, width, height));
    }

    private void OnItemClosed(GraphicsCaptureItem sender, object args) => SourceLost?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _item.Closed -= OnItemClosed;
        _framePool.FrameArrived -= OnFrameArrived;
        _session.Dispose();
        _framePool.Dispose();
    }
}
