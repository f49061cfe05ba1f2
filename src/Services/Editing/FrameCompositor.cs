/*
 * Renders one output frame at a time with Win2D: the source BGRA frame is scaled onto an opaque
 * canvas of the output size, each active annotation is drawn over it, and the canvas pixels come
 * back as a byte array. Annotation points are stored as fractions of the frame and thickness as a
 * fraction of its height, so ToPixel and the thickness formula map them to output pixels at any
 * resolution. Arrow heads come from ArrowGeometry.ComputeHead, and colors are parsed from
 * six-digit hex strings with an opaque fallback.
 */
using System.Numerics;
using ClipFit.App.Models.Editing;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;

namespace ClipFit.App.Services.Editing;

public sealed class FrameCompositor : IDisposable
{
    private readonly CanvasDevice _device;
    private readonly int _outWidth;
    private readonly int _outHeight;

    public FrameCompositor(int outWidth, int outHeight)
    {
        // The shared device is reused rather than owned, which is why Dispose releases nothing.
        _device = CanvasDevice.GetSharedDevice();
        _outWidth = outWidth;
        _outHeight = outHeight;
    }

    public byte[] Composite(byte[] sourceBgra, int srcWidth, int srcHeight, IReadOnlyList<Annotation> activeAnnotations)
    {
        // Bytes are read as 8-bit BGRA, so the array must hold srcWidth*srcHeight*4 bytes.
        using var srcBitmap = CanvasBitmap.CreateFromBytes(_device, sourceBgra, srcWidth, srcHeight,
            Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized);

        // At 96 DPI device-independent units equal pixels, so every drawing coordinate below is in
        // output pixels.
        using var renderTarget = new CanvasRenderTarget(_device, _outWidth, _outHeight, 96);
        using (var ds = renderTarget.CreateDrawingSession())
        {
            // Cleared to opaque black so the output alpha is always fully opaque. Plain ARGB rather
            // than Microsoft.UI.Colors, a WinRT class that needs the Windows App Runtime.
            ds.Clear(Windows.UI.Color.FromArgb(255, 0, 0, 0));
            // The whole source is stretched to the whole output with no letterboxing, e.g.
            // 1920x1080 into 1280x720 scales both axes by 2/3; differing aspect ratios distort the
            // image.
            ds.DrawImage(srcBitmap, new Windows.Foundation.Rect(0, 0, _outWidth, _outHeight),
                new Windows.Foundation.Rect(0, 0, srcWidth, srcHeight));

            // Drawn in list order, so later annotations paint over earlier ones.
            foreach (var annotation in activeAnnotations)
            {
                DrawAnnotation(ds, annotation);
            }
        }

        // Returns outWidth*outHeight*4 bytes in B8G8R8A8 order, e.g. 3,686,400 bytes for 1280x720.
        return renderTarget.GetPixelBytes();
    }

    private void DrawAnnotation(CanvasDrawingSession ds, Annotation a)
    {
        var color = ParseColor(a.ColorHex);
        // For example 0.005 of a 720-pixel height gives 3.6 px; tiny fractions are held at 1 px.
        float thickness = Math.Max(1, (float)(a.ThicknessFraction * _outHeight));

        var points = a.Points.Select(ToPixel).ToArray();
        // This early return is what makes points[0] safe in the Text case.
        if (points.Length == 0)
        {
            return;
        }

        switch (a.Type)
        {
            case AnnotationType.Freehand:
                // Joins consecutive points, so a single-point stroke draws nothing.
                for (int i = 0; i < points.Length - 1; i++)
                {
                    ds.DrawLine(points[i], points[i + 1], color, thickness);
                }
                break;
            case AnnotationType.Arrow:
                if (points.Length >= 2)
                {
                    DrawArrow(ds, points[0], points[1], color, thickness);
                }
                break;
            case AnnotationType.Line:
                if (points.Length >= 2)
                {
                    ds.DrawLine(points[0], points[1], color, thickness);
                }
                break;
            case AnnotationType.Rectangle:
                if (points.Length >= 2)
                {
                    var (x, y, w, h) = RectFromCorners(points[0], points[1]);
                    ds.DrawRectangle(x, y, w, h, color, thickness);
                }
                break;
            case AnnotationType.Circle:
                if (points.Length >= 2)
                {
                    // The first point is the centre and the second lies on the circle, e.g.
                    // (100,100) and (130,140) give radius 50.
                    float radius = Vector2.Distance(points[0], points[1]);
                    ds.DrawCircle(points[0], radius, color, thickness);
                }
                break;
            case AnnotationType.Text:
                {
                    // Font size is five times the stroke thickness, e.g. 3.6 px gives 18, with a
                    // floor of 10.
                    var format = new CanvasTextFormat { FontSize = Math.Max(10, thickness * 5) };
                    ds.DrawText(a.Text ?? string.Empty, points[0], color, format);
                }
                break;
        }
    }

    private void DrawArrow(CanvasDrawingSession ds, Vector2 tail, Vector2 head, Windows.UI.Color color, float thickness)
    {
        var geometry = ArrowGeometry.ComputeHead(tail, head, thickness);
        // With no head geometry the arrow degrades to a plain line.
        if (geometry is null)
        {
            ds.DrawLine(tail, head, color, thickness);
            return;
        }

        var (tip, back1, back2) = geometry.Value;
        // The shaft stops at the middle of the head's base so a thick line does not poke past the
        // filled tip.
        var shaftEnd = Vector2.Lerp(back1, back2, 0.5f);

        ds.DrawLine(tail, shaftEnd, color, thickness);

        using var pathBuilder = new CanvasPathBuilder(_device);
        pathBuilder.BeginFigure(tip);
        pathBuilder.AddLine(back1);
        pathBuilder.AddLine(back2);
        pathBuilder.EndFigure(CanvasFigureLoop.Closed);

        using var headGeometry = CanvasGeometry.CreatePath(pathBuilder);
        ds.FillGeometry(headGeometry, color);
    }

    /// <summary>
    /// Accepts corners in any order, e.g. (200,50) and (100,150) give x 100, y 50, w 100, h 100.
    /// </summary>
    private static (float x, float y, float w, float h) RectFromCorners(Vector2 a, Vector2 b)
    {
        float x = Math.Min(a.X, b.X);
        float y = Math.Min(a.Y, b.Y);
        return (x, y, Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
    }

    private Vector2 ToPixel((double x, double y) normalized)
        => new((float)(normalized.x * _outWidth), (float)(normalized.y * _outHeight));

    private static Windows.UI.Color ParseColor(string hex)
    {
        hex = hex.TrimStart('#');
        // "#FF8800" becomes 255, 136, 0; any length other than six after trimming, or a non-hex
        // digit, yields the fallback, and alpha is always 255.
        if (hex.Length != 6 || !byte.TryParse(hex[..2], System.Globalization.NumberStyles.HexNumber, null, out var r)
            || !byte.TryParse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out var g)
            || !byte.TryParse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, null, out var b))
        {
            return Windows.UI.Color.FromArgb(255, 255, 165, 0);
        }
        return Windows.UI.Color.FromArgb(255, r, g, b);
    }

    public void Dispose()
    {
    }
}
