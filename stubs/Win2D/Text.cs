// Stand-in for Win2D (Microsoft.Graphics.Win2D, not served here): text format, accepted but not rasterised.
// Own code, written from the project's calls; only the members it uses.
namespace Microsoft.Graphics.Canvas.Text;

public sealed class CanvasTextFormat
{
    public float FontSize { get; set; }
}
