using System;
using System.Collections.Generic;

namespace ClipFit.App.Models.Editing;

/// <summary>
/// A single annotation to be rendered onto video frames during export using Win2D.
/// </summary>
public sealed class Annotation
{
    /// <summary>
    /// Type decides how Points is read, so a change of type needs a matching point layout.
    /// </summary>
    public required AnnotationType Type { get; init; }

    /// <summary>
    /// Normalized [0,1] points.
    /// Freehand: ordered vertex list.
    /// Arrow/Line: 2 points, tail then head.
    /// Rectangle: 2 opposite corners. Circle: the centre, then a point on the circle.
    /// Text: single top-left anchor point.
    /// </summary>
    public required List<(double X, double Y)> Points { get; init; }

    /// <summary>
    /// Read only for text annotations; other types may leave it null.
    /// </summary>
    public string? Text { get; set; }
    public required string ColorHex { get; set; }

    /// <summary>
    /// Stroke thickness as a fraction of the output video height (e.g. 0.003 = 0.3 % of height).
    /// Renders proportionally at any resolution — preview, 4K export, crop, and scaled output all look identical.
    /// </summary>
    public required double ThicknessFraction { get; set; }

    /// <summary>
    /// Times are on the video timeline; nothing here checks that StartTime comes before EndTime.
    /// </summary>
    public required TimeSpan StartTime { get; set; }
    public required TimeSpan EndTime { get; set; }

    /// <summary>Returns a deep copy of this annotation for use as an overlay draft.</summary>
    public Annotation Clone() => new()
    {
        Type              = Type,
        Points            = new List<(double X, double Y)>(Points),
        Text              = Text,
        ColorHex          = ColorHex,
        ThicknessFraction = ThicknessFraction,
        StartTime         = StartTime,
        EndTime           = EndTime,
    };
}
