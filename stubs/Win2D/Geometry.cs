// Stand-in for Win2D (Microsoft.Graphics.Win2D, not served here): path geometry, accepted but not rasterised.
// Own code, written from the project's calls; only the members it uses.
using System.Numerics;

namespace Microsoft.Graphics.Canvas.Geometry;

public enum CanvasFigureLoop
{
    Open,
    Closed,
}

public sealed class CanvasPathBuilder : IDisposable
{
    public CanvasPathBuilder(CanvasDevice device)
    {
    }

    public void BeginFigure(Vector2 startPoint)
    {
    }

    public void AddLine(Vector2 endPoint)
    {
    }

    public void EndFigure(CanvasFigureLoop figureLoop)
    {
    }

    public void Dispose()
    {
    }
}

public sealed class CanvasGeometry : IDisposable
{
    public static CanvasGeometry CreatePath(CanvasPathBuilder pathBuilder) => new();

    public void Dispose()
    {
    }
}
