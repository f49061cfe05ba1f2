using System;
using System.Numerics;

namespace ClipFit.App.Services.Editing;

/// <summary>
/// Shared geometry for annotation arrows.
/// </summary>
public static class ArrowGeometry
{
    /// <summary>
    /// Triangle for the arrowhead at <paramref name="head"/>. The tip is the very same
    /// point as <paramref name="head"/> rather than one projected from <paramref name="tail"/>.
    /// <c>null</c> means the arrow is too short to draw.
    /// </summary>
    public static (Vector2 Tip, Vector2 Left, Vector2 Right)? ComputeHead(
        Vector2 tail,
        Vector2 head,
        float thickness)
    {
        // Returns null for near-zero length, since a direction cannot be normalised from it.
        Vector2 delta = head - tail;
        float length = delta.Length();
        if (length < 0.01f)
            return null;

        Vector2 dir = delta / length;
        // The head is 3.4 times the thickness with a minimum of 10, but never more than 80% of the
        // arrow length. For example, thickness 5 gives 17, and a length of 15 caps that at 12.
        float headLength = Math.Min(Math.Max(10f, thickness * 3.4f), length * 0.8f);
        float headWidth = headLength * 0.72f;
        // The perpendicular is the direction rotated 90 degrees, and the base corners lie half the
        // head width on each side of it.
        Vector2 normal = new(-dir.Y, dir.X);
        Vector2 baseCenter = head - dir * headLength;
        Vector2 left = baseCenter + normal * (headWidth / 2f);
        Vector2 right = baseCenter - normal * (headWidth / 2f);
        return (head, left, right);
    }
}
