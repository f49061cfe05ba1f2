// Stand-in for Win2D (Microsoft.Graphics.Win2D, not served here). A plain renderer for FrameCompositor:
// a render target keeps its pixels as BGRA bytes and a bitmap is drawn into it (scaled nearest-neighbour),
// so frames pass through unchanged; shape and text calls are accepted without being rasterised.
// Own code, written from the project's calls; only the members it uses.
using System.Numerics;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Windows.UI;

namespace Microsoft.Graphics.Canvas;

public sealed class CanvasDevice
{
    private static readonly CanvasDevice Shared = new();

    public static CanvasDevice GetSharedDevice() => Shared;
}

public class CanvasBitmap : IDisposable
{
    internal readonly byte[] Pixels;
    internal readonly int Width;
    internal readonly int Height;

    internal CanvasBitmap(byte[] pixels, int width, int height)
    {
        Pixels = pixels;
        Width = width;
        Height = height;
    }

    /// <summary>Only BGRA (B8G8R8A8) bytes are used by the project.</summary>
    public static CanvasBitmap CreateFromBytes(CanvasDevice device, byte[] bytes, int widthInPixels, int heightInPixels, DirectXPixelFormat format) =>
        new(bytes, widthInPixels, heightInPixels);

    public void Dispose()
    {
    }
}

public sealed class CanvasRenderTarget : CanvasBitmap
{
    /// <summary>Sizes are in DIPs; the project asks for 96 DPI, where DIPs are pixels.</summary>
    public CanvasRenderTarget(CanvasDevice device, float width, float height, float dpi)
        : base(new byte[(int)(width * dpi / 96) * (int)(height * dpi / 96) * 4], (int)(width * dpi / 96), (int)(height * dpi / 96))
    {
    }

    public CanvasDrawingSession CreateDrawingSession() => new(this);

    public byte[] GetPixelBytes() => (byte[])Pixels.Clone();
}

public sealed class CanvasDrawingSession : IDisposable
{
    private readonly CanvasRenderTarget _target;

    internal CanvasDrawingSession(CanvasRenderTarget target) => _target = target;

    public void Clear(Color color)
    {
        for (int i = 0; i < _target.Pixels.Length; i += 4)
        {
            _target.Pixels[i] = color.B;
            _target.Pixels[i + 1] = color.G;
            _target.Pixels[i + 2] = color.R;
            _target.Pixels[i + 3] = color.A;
        }
    }

    /// <summary>Copies the source rectangle onto the destination rectangle, nearest pixel; opaque source.</summary>
    public void DrawImage(CanvasBitmap image, Rect destinationRectangle, Rect sourceRectangle)
    {
        for (int y = Math.Max(0, (int)destinationRectangle.Y); y < Math.Min(_target.Height, (int)destinationRectangle.Bottom); y++)
        {
            int sy = (int)(sourceRectangle.Y + (y - destinationRectangle.Y) * sourceRectangle.Height / destinationRectangle.Height);
            for (int x = Math.Max(0, (int)destinationRectangle.X); x < Math.Min(_target.Width, (int)destinationRectangle.Right); x++)
            {
                int sx = (int)(sourceRectangle.X + (x - destinationRectangle.X) * sourceRectangle.Width / destinationRectangle.Width);
                int from = (sy * image.Width + sx) * 4;
                if (sx < 0 || sy < 0 || sx >= image.Width || sy >= image.Height || from + 4 > image.Pixels.Length) continue;
                Array.Copy(image.Pixels, from, _target.Pixels, (y * _target.Width + x) * 4, 4);
            }
        }
    }

    public void DrawLine(Vector2 point0, Vector2 point1, Color color, float strokeWidth)
    {
    }

    public void DrawRectangle(float x, float y, float w, float h, Color color, float strokeWidth)
    {
    }

    public void DrawCircle(Vector2 centerPoint, float radius, Color color, float strokeWidth)
    {
    }

    public void DrawText(string text, Vector2 point, Color color, CanvasTextFormat format)
    {
    }

    public void FillGeometry(CanvasGeometry geometry, Color color)
    {
    }

    public void Dispose()
    {
    }
}
