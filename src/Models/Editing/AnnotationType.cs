/*
 * Six annotation kinds: freehand strokes, arrows, lines, rectangles, circles and text.
 */
namespace ClipFit.App.Models.Editing;

public enum AnnotationType
{
    Freehand,
    Arrow,
    Line,
    Rectangle,
    Circle,
    Text
}
