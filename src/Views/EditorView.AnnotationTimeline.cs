/*
 * Lays out the project's annotations as colored bars in stacked lanes on the annotation timeline,
 * lets the user drag a bar to move it or drag its edges to resize it, and draws one annotation's
 * shape on the video overlay canvas. A pointer press hit-tests the lanes and records the drag mode
 * and the original times. Each pointer move converts the horizontal distance from the press point
 * into a change in source time and writes new start and end times to the selected annotation, then
 * re-renders. Release ends the drag. The playhead can be moved on its own without rebuilding the
 * timeline.
 */
using ClipFit.App.Models.Editing;
using ClipFit.App.Services.Editing;
using Microsoft.UI;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Point = Windows.Foundation.Point;
using Rectangle = Microsoft.UI.Xaml.Shapes.Rectangle;

namespace ClipFit.App.Views;

public sealed partial class EditorView : UserControl
{
    private void RenderAnnotationTimeline()
    {
        // Rebuilds the whole canvas each call, so any element added elsewhere is dropped, and the
        // playhead is recreated at the end.
        AnnotationTimelineCanvas.Children.Clear();
        if (_project is null) return;

        var pieces = ComputeAnnotationPieces();
        var maxLane = pieces.Count == 0 ? 0 : pieces.Max(p => p.lane);
        // Each lane takes one row plus one gap, and all rows sit 2 px below the top, so the height
        // grows with the highest lane but never falls below 90. For example, lanes 0 to 2 give 3 ×
        // (row + gap) + 2.
        AnnotationTimelineCanvas.Height = Math.Max(90, (maxLane + 1) * (AnnotationRowHeight + AnnotationRowGap) + 2);

        for (var lane = 0; lane <= maxLane; lane++)
        {
            var y = lane * (AnnotationRowHeight + AnnotationRowGap) + 2;
            // Even lanes get a faint white stripe. The stripe is not hit-testable, so presses fall
            // through to the canvas handler, which does its own lane hit test.
            var row = new Rectangle { Width = Math.Max(0, AnnotationTimelineCanvas.ActualWidth), Height = AnnotationRowHeight, Fill = new SolidColorBrush(Colors.White) { Opacity = lane % 2 == 0 ? 0.03 : 0 }, IsHitTestVisible = false };
            Canvas.SetLeft(row, 0);
            Canvas.SetTop(row, y);
            AnnotationTimelineCanvas.Children.Add(row);
        }

        foreach (var (piece, lane) in pieces)
        {
            var annotation = piece.Annotation;
            var left = EditedTimeToAnnotationX(piece.EditedStart);
            var right = EditedTimeToAnnotationX(piece.EditedEnd);
            var selected = annotation == _selectedAnnotation;
            var y = lane * (AnnotationRowHeight + AnnotationRowGap) + 2;

            // A minimum width of 4 keeps very short pieces visible and easy to click. The selected
            // annotation is drawn more opaque, with a white, thicker outline.
            var rect = new Rectangle { Width = Math.Max(4, right - left), Height = AnnotationRowHeight, Fill = new SolidColorBrush(ColorFromHex(annotation.ColorHex)) { Opacity = selected ? .95 : .55 }, Stroke = new SolidColorBrush(selected ? Colors.White : Colors.Black), StrokeThickness = selected ? 2 : 1, RadiusX = 4, RadiusY = 4, Tag = annotation };
            Canvas.SetLeft(rect, left);
            Canvas.SetTop(rect, y);
            AnnotationTimelineCanvas.Children.Add(rect);

            // Only the piece flagged as the annotation's true start gets the start marker and
            // label, so an annotation drawn as several pieces is labeled once.
            if (piece.IsTrueStart)
            {
                var startMarker = new Rectangle { Width = 3, Height = AnnotationRowHeight, Fill = new SolidColorBrush(Colors.White) { Opacity = selected ? .9 : .5 }, IsHitTestVisible = false };
                Canvas.SetLeft(startMarker, left);
                Canvas.SetTop(startMarker, y);
                AnnotationTimelineCanvas.Children.Add(startMarker);
            }

            if (piece.IsTrueStart)
            {
                var label = new TextBlock { Text = AnnotationLabel(annotation), FontSize = 11, Foreground = new SolidColorBrush(Colors.White), IsHitTestVisible = false };
                Canvas.SetLeft(label, left + 4);
                Canvas.SetTop(label, y + 5);
                AnnotationTimelineCanvas.Children.Add(label);
            }
        }

        // Added last, so the playhead draws above the bars. Its named elements are what
        // RenderAnnotationTimelinePlayhead looks up later.
        AddPlayhead("AnnotationPlayheadLine", "AnnotationPlayheadFlag", 0, AnnotationTimelineCanvas.Height, EditedTimeToAnnotationX(_mediaPlayer.PlaybackSession?.Position ?? TimeSpan.Zero));
    }

    private void RenderAnnotationTimelinePlayhead(TimeSpan editedPosition)
    {
        var x = EditedTimeToAnnotationX(editedPosition);
        // Moves only the two named playhead elements and does not rebuild the canvas, so it is
        // suitable for frequent position updates.
        foreach (var child in AnnotationTimelineCanvas.Children)
        {
            if (child is Rectangle { Name: "AnnotationPlayheadLine" }) Canvas.SetLeft(child, x - 1);
            else if (child is Polygon { Name: "AnnotationPlayheadFlag" }) Canvas.SetLeft(child, x - 5);
        }
    }

    private void OnAnnotationTimelinePointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_project is null) return;
        FocusDefaultControl();
        var point = e.GetCurrentPoint(AnnotationTimelineCanvas).Position;
        // The lane comes from integer division of the pointer's Y by the row pitch.
        var lane = (int)(point.Y / (AnnotationRowHeight + AnnotationRowGap));
        // If nothing in that lane lies within the edge slop, FirstOrDefault returns a default
        // tuple whose annotation is null. The null check below relies on this.
        var hit = ComputeAnnotationPieces().Where(p => p.lane == lane && point.X >= EditedTimeToAnnotationX(p.piece.EditedStart) - AnnotationEdgeHitSlop && point.X <= EditedTimeToAnnotationX(p.piece.EditedEnd) + AnnotationEdgeHitSlop).FirstOrDefault();
        // The pointer is captured even on a miss, so the release handler still runs and clears the
        // state.
        AnnotationTimelineCanvas.CapturePointer(e.Pointer);
        if (hit.piece.Annotation == null)
        {
            _annotationDragMode = TimelineDragMode.None;
            return;
        }

        var a = hit.piece.Annotation; _selectedAnnotation = a; _selectedSegment = null;
        var left = EditedTimeToAnnotationX(hit.piece.EditedStart); var right = EditedTimeToAnnotationX(hit.piece.EditedEnd);
        // The end edge is tested before the start edge, so on a bar narrow enough for both edges
        // to be within slop, ResizeEnd wins. Only true start or end pieces can be resized, and any
        // other hit moves the whole annotation.
        _annotationDragMode = hit.piece.IsTrueEnd && Math.Abs(point.X - right) <= AnnotationEdgeHitSlop ? TimelineDragMode.ResizeEnd : hit.piece.IsTrueStart && Math.Abs(point.X - left) <= AnnotationEdgeHitSlop ? TimelineDragMode.ResizeStart : TimelineDragMode.MoveWhole;
        // The press X and the original times are stored so that each move computes from the same
        // fixed origin, and errors do not build up across move events.
        _annotationDragStartX = point.X; _annotationDragOriginalStart = a.StartTime; _annotationDragOriginalEnd = a.EndTime;
        // Selecting an annotation clears the segment selection, and both timelines and the overlay
        // are redrawn to show it.
        _annotationTimelineTransactionOpen = false; SyncSelectionUi(); RenderTimeline(); RenderAnnotationTimeline(); RenderAnnotationOverlay(_mediaPlayer.PlaybackSession?.Position ?? TimeSpan.Zero);
    }

    private void OnAnnotationTimelinePointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_project is null || _selectedAnnotation is null || _annotationDragMode == TimelineDragMode.None) return;
        // The manual edit begins lazily on the first move, so a plain click that selects without
        // dragging never begins one.
        if (!_annotationTimelineTransactionOpen) { _project.BeginManualEdit(); _annotationTimelineTransactionOpen = true; }
        var point = e.GetCurrentPoint(AnnotationTimelineCanvas).Position;
        var startSource = _project.EditedToSourceTime(AnnXToEditedTime(_annotationDragStartX));
        // Both X positions are mapped through edited time into source time, and the difference
        // between them is the offset applied to the stored original times.
        var deltaSource = _project.EditedToSourceTime(AnnXToEditedTime(point.X)) - startSource;
        var a = _selectedAnnotation;
        switch (_annotationDragMode)
        {
            case TimelineDragMode.MoveWhole:
                var duration = _annotationDragOriginalEnd - _annotationDragOriginalStart;
                var maxStart = _project.SourceDuration - duration;
                // The start is kept within 0 to SourceDuration − duration, so the length never
                // changes. For example, with a 60 s source, a 10 s annotation starting at 45 s and
                // a delta of +20 s, 65 s clamps to 50 s and the end lands on 60 s. If the
                // annotation is longer than the source, the upper bound falls to zero.
                var start = Clamp(_annotationDragOriginalStart + deltaSource, TimeSpan.Zero, maxStart > TimeSpan.Zero ? maxStart : TimeSpan.Zero);
                a.StartTime = start; a.EndTime = start + duration;
                break;
            case TimelineDragMode.ResizeStart:
                // The start can come no closer than MinAnnotationLength to the current end, and it
                // never goes below zero.
                var resizeStartMax = a.EndTime - MinAnnotationLength;
                a.StartTime = Clamp(_annotationDragOriginalStart + deltaSource, TimeSpan.Zero, resizeStartMax > TimeSpan.Zero ? resizeStartMax : TimeSpan.Zero);
                break;
            case TimelineDragMode.ResizeEnd:
                var resizeEndMin = a.StartTime + MinAnnotationLength;
                // The end stays at least MinAnnotationLength after the current start and no later
                // than the source's end.
                a.EndTime = Clamp(_annotationDragOriginalEnd + deltaSource, resizeEndMin, _project.SourceDuration);
                break;
        }
        RenderAnnotationTimeline(); RenderAnnotationOverlay(_mediaPlayer.PlaybackSession?.Position ?? TimeSpan.Zero); UpdateSelectedTimeBoxes();
    }

    private void OnAnnotationTimelinePointerReleased(object sender, PointerRoutedEventArgs e)
    {
        _annotationDragMode = TimelineDragMode.None;
        // The flag is reset so that the next drag opens a new manual edit.
        _annotationTimelineTransactionOpen = false;
        AnnotationTimelineCanvas.ReleasePointerCapture(e.Pointer);
        FocusDefaultControl();
    }

    private void DrawAnnotationOnCanvas(Annotation a, double w, double h)
    {
        var brush = new SolidColorBrush(ColorFromHex(a.ColorHex));
        // Points and thickness are stored as fractions of the canvas size. For example, a
        // thickness of 0.005 on a height of 720 gives a 3.6 px pen, with a floor of 1 px.
        var pen = Math.Max(1, a.ThicknessFraction * h);
        var points = a.Points.Select(p => new Point(p.X * w, p.Y * h)).ToList();
        // Shapes that need two points are matched by guarded cases, so with fewer points no case
        // matches and nothing is drawn.
        if (points.Count == 0) return;
        switch (a.Type)
        {
            case AnnotationType.Freehand:
                var strokeLine = new Polyline { Stroke = brush, StrokeThickness = pen, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
                foreach (var p in points) strokeLine.Points.Add(p);
                AnnotationCanvas.Children.Add(strokeLine);
                break;
            case AnnotationType.Arrow when points.Count >= 2:
                var head = ArrowGeometry.ComputeHead(new System.Numerics.Vector2((float)points[0].X, (float)points[0].Y), new System.Numerics.Vector2((float)points[1].X, (float)points[1].Y), (float)pen);
                // The shaft stops at the midpoint of the arrowhead's base, so the round cap does
                // not poke past the triangle. Without a head, the shaft runs to the second point.
                var lineEnd = head?.Left is { } left && head?.Right is { } right ? new Point((left.X + right.X) / 2, (left.Y + right.Y) / 2) : points[1];
                AnnotationCanvas.Children.Add(new Line { X1 = points[0].X, Y1 = points[0].Y, X2 = lineEnd.X, Y2 = lineEnd.Y, Stroke = brush, StrokeThickness = pen, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
                if (head is var (tip, left2, right2))
                {
                    var poly = new Polygon { Fill = brush };
                    poly.Points.Add(new Point(tip.X, tip.Y)); poly.Points.Add(new Point(left2.X, left2.Y)); poly.Points.Add(new Point(right2.X, right2.Y));
                    AnnotationCanvas.Children.Add(poly);
                }
                break;
            case AnnotationType.Line when points.Count >= 2:
                AnnotationCanvas.Children.Add(new Line { X1 = points[0].X, Y1 = points[0].Y, X2 = points[1].X, Y2 = points[1].Y, Stroke = brush, StrokeThickness = pen, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
                break;
            case AnnotationType.Rectangle when points.Count >= 2:
                // Abs and Min let the two corners be given in any order.
                var rect = new Rectangle { Width = Math.Abs(points[1].X - points[0].X), Height = Math.Abs(points[1].Y - points[0].Y), Stroke = brush, StrokeThickness = pen };
                Canvas.SetLeft(rect, Math.Min(points[0].X, points[1].X)); Canvas.SetTop(rect, Math.Min(points[0].Y, points[1].Y));
                AnnotationCanvas.Children.Add(rect);
                break;
            case AnnotationType.Circle when points.Count >= 2:
                // The first point is the center and the distance to the second point is the
                // radius. For example, (100,100) and (130,140) give a radius of 50 and a 100×100
                // ellipse placed at (50,50).
                var radius = Math.Sqrt(Math.Pow(points[1].X - points[0].X, 2) + Math.Pow(points[1].Y - points[0].Y, 2));
                var ellipse = new Ellipse { Width = radius * 2, Height = radius * 2, Stroke = brush, StrokeThickness = pen };
                Canvas.SetLeft(ellipse, points[0].X - radius); Canvas.SetTop(ellipse, points[0].Y - radius);
                AnnotationCanvas.Children.Add(ellipse);
                break;
            case AnnotationType.Text:
                // The font size scales with the pen at five times its width, with a minimum of 10,
                // and the text's top-left corner sits at the first point.
                var text = new TextBlock { Text = a.Text, Foreground = brush, FontSize = Math.Max(10, pen * 5) };
                Canvas.SetLeft(text, points[0].X); Canvas.SetTop(text, points[0].Y);
                AnnotationCanvas.Children.Add(text);
                break;
        }
    }
}
