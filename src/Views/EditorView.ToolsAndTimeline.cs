/*
 * Lets the user pick drawing tools, draw, select, move and resize annotations on a canvas over the
 * video, and redraws that canvas and the annotation lanes. Annotation times are stored in source
 * time, while the player position is in edited time and is mapped through EditedToSourceTime
 * before any comparison. Points are stored as 0–1 fractions of the canvas size and become pixels
 * only when hit-testing or drawing. Shared fields tie the handlers together: _activeTool picks
 * drawing or select mode, and _drawingAnnotation lives from press to release. _canvasDragMode and
 * its snapshot drive a select-mode drag. Because the press handler awaits, a release that arrives
 * during a press is recorded in _canvasReleasedDuringPress and replayed once the press finishes.
 */
using ClipFit.App.Models.Editing;
using ClipFit.App.Services.Localization;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI;

namespace ClipFit.App.Views;

public sealed partial class EditorView
{
    // ---------- tool handling ----------

    private void SelectTool(AnnotationType? tool)
    {
        _activeTool = tool;
        UpdateToolButtonStates();
        // Choosing a drawing tool clears the annotation selection and redraws, so no handles
        // remain. Returning to select mode with null leaves the selection as it was.
        if (tool is not null)
        {
            _selectedAnnotation = null;
            SyncSelectionUi();
            RenderAnnotationOverlay(_mediaPlayer.PlaybackSession?.Position ?? TimeSpan.Zero);
            RenderAnnotationTimeline();
        }
    }

    /// <summary>
    /// Select is shown as active only when no tool is set. Each drawing button is active only when
    /// the tool equals its type.
    /// </summary>
    private void UpdateToolButtonStates()
    {
        SetToolButtonActive(SelectToolButton, _activeTool is null);
        SetToolButtonActive(ArrowToolButton, _activeTool == AnnotationType.Arrow);
        SetToolButtonActive(LineToolButton, _activeTool == AnnotationType.Line);
        SetToolButtonActive(RectangleToolButton, _activeTool == AnnotationType.Rectangle);
        SetToolButtonActive(CircleToolButton, _activeTool == AnnotationType.Circle);
        SetToolButtonActive(FreehandToolButton, _activeTool == AnnotationType.Freehand);
        SetToolButtonActive(TextToolButton, _activeTool == AnnotationType.Text);
    }

    private void SetToolButtonActive(Button button, bool active)
    {
        // An active button gets a white foreground on the app-level accent brush. An inactive one
        // takes its brushes from the theme dictionary that matches the button's current theme.
        var foreground = active ? (Brush)new SolidColorBrush(Colors.White) : GetThemedBrush(button, "ClipFitTextPrimaryBrush");
        button.Background = active ? (Brush)Microsoft.UI.Xaml.Application.Current.Resources["ClipFitAccentBrush"] : GetThemedBrush(button, "ClipFitSurfaceAltBrush");
        button.Foreground = foreground;

        // The custom path icon sets Stroke in XAML; keep it in sync with the button foreground.
        if (button == LineToolButton)
        {
            // The same brush object used for the button foreground is reused for the path stroke.
            LineToolIconPath.Stroke = foreground;
        }
    }

    private static Brush GetThemedBrush(FrameworkElement context, string key)
    {
        // Any theme other than Light is looked up in the "Dark" dictionary.
        string themeName = context.ActualTheme == Microsoft.UI.Xaml.ElementTheme.Light ? "Light" : "Dark";
        // The lookup goes straight to one theme dictionary, so the brush matches the element's
        // ActualTheme rather than the app's requested theme.
        var dictionary = (ResourceDictionary)Microsoft.UI.Xaml.Application.Current.Resources.ThemeDictionaries[themeName];
        return (Brush)dictionary[key];
    }

    private static Color GetThemedColor(FrameworkElement context, string key)
    {
        string themeName = context.ActualTheme == Microsoft.UI.Xaml.ElementTheme.Light ? "Light" : "Dark";
        var dictionary = (ResourceDictionary)Microsoft.UI.Xaml.Application.Current.Resources.ThemeDictionaries[themeName];
        // The cast requires the resource under this key to be a Color value, not a brush.
        return (Color)dictionary[key];
    }

    // ---------- selection UI ----------

    private static bool IsAnnotationVisibleAt(Annotation a, TimeSpan position) => position >= a.StartTime && position < a.EndTime;

    /// <summary>
    /// Refreshes every control that depends on the annotation or segment selection. Call it after
    /// any change to _selectedAnnotation or _selectedSegment.
    /// </summary>
    private void SyncSelectionUi()
    {
        if (_selectedAnnotation is { } ann)
        {
            // These are the annotation's stored times, which are source times, because drawing
            // sets them through EditedToSourceTime.
            SelectionInfoText.Text = $"Selected: {AnnotationLabel(ann)} ({FormatTime(ann.StartTime)}–{FormatTime(ann.EndTime)})";
            // Only text annotations have content to edit, so the edit button is enabled only for
            // them.
            EditTextButton.IsEnabled = ann.Type == AnnotationType.Text;
        }
        else
        {
            SelectionInfoText.Text = Loc.T("Editor.DrawingTools.NoAnnotationSelected");
            EditTextButton.IsEnabled = false;
        }

        DeleteSegmentButton.IsEnabled = _selectedSegment is not null;
        UpdateSelectedTimeBoxes();
        UpdateTrimDurationText();
        UpdateSplitButtonEnabled();
    }

    private void UpdateSplitButtonEnabled()
    {
        if (_project is null)
        {
            SplitButton.IsEnabled = false;
            return;
        }

        // Split only stays usable where it would actually create a real boundary;
        // disabling it prevents a pointless timeline-state round trip on a no-op.
        TimeSpan position = _mediaPlayer.PlaybackSession?.Position ?? TimeSpan.Zero;
        // The player reports edited time, so the position is mapped to source time before asking
        // whether a split is possible there.
        SplitButton.IsEnabled = _project.CanSplitAt(_project.EditedToSourceTime(position));
    }

    private void UpdateSelectedTimeBoxes()
    {
        // The flag is raised while the boxes are written from code, so OnSelectedTimeBoxChanged
        // ignores these writes and neither opens a manual edit nor rewrites the annotation.
        _suppressTimeBoxEvents = true;
        if (_selectedAnnotation is { } ann)
        {
            SelectedStartTimeBox.IsEnabled = true;
            SelectedEndTimeBox.IsEnabled = true;
            SelectedStartTimeBox.Value = ann.StartTime.TotalSeconds;
            SelectedEndTimeBox.Value = ann.EndTime.TotalSeconds;
        }
        else
        {
            SelectedStartTimeBox.IsEnabled = false;
            SelectedEndTimeBox.IsEnabled = false;
            // NaN leaves the boxes empty, and the change handler rejects NaN, so clearing them
            // never edits anything.
            SelectedStartTimeBox.Value = double.NaN;
            SelectedEndTimeBox.Value = double.NaN;
        }
        _suppressTimeBoxEvents = false;
    }

    private void OnSelectedTimeBoxChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_suppressTimeBoxEvents || _project is null || _selectedAnnotation is null || double.IsNaN(args.NewValue))
        {
            return;
        }
        var ann = _selectedAnnotation;

        // A manual edit is begun before the annotation's times change, as in the canvas drag path.
        _project.BeginManualEdit();
        // Both boxes are read, not only the sender, so editing one keeps the other's current
        // value. Each value is clamped to 0 through the source duration: with a 30 s source,
        // typing 35 gives 30 s.
        TimeSpan start = TimeSpan.FromSeconds(Math.Clamp(SelectedStartTimeBox.Value, 0, _project.SourceDuration.TotalSeconds));
        TimeSpan end = TimeSpan.FromSeconds(Math.Clamp(SelectedEndTimeBox.Value, 0, _project.SourceDuration.TotalSeconds));
        // An end at or before the start is pushed to start plus MinAnnotationLength. With start 5
        // s and end 3 s, end becomes 5 s plus that length.
        if (end <= start)
        {
            end = start + MinAnnotationLength;
        }
        ann.StartTime = start;
        ann.EndTime = end;
        RenderAnnotationTimeline();
        RenderAnnotationOverlay(_mediaPlayer.PlaybackSession?.Position ?? TimeSpan.Zero);
    }

    private void DeleteSelectedAnnotation()
    {
        if (_project is null || _selectedAnnotation is null)
        {
            return;
        }
        _project.RemoveAnnotation(_selectedAnnotation);
        // The selection is cleared before the refresh, so the UI shows the empty state and no
        // handles are drawn for the removed annotation.
        _selectedAnnotation = null;
        SyncSelectionUi();
        RenderAnnotationOverlay(_mediaPlayer.PlaybackSession?.Position ?? TimeSpan.Zero);
        RenderAnnotationTimeline();
    }

    // ---------- canvas interaction ----------

    private async void OnCanvasPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_project is null)
        {
            return;
        }
        // With no media source loaded, a press rebuilds the preview composition and starts no
        // interaction.
        if (_mediaPlayer.Source == null)
        {
            RebuildPreviewComposition();
            return;
        }
        // The flag is set before the first await, so a release during the awaits below is stored
        // and replayed by EndCanvasPress instead of being handled before the press finishes.
        _canvasPressInProgress = true;
        _canvasReleasedDuringPress = false;
        // Playback is paused and given 40 ms before the position that stamps the new annotation's
        // start is read.
        if (_mediaPlayer.PlaybackSession?.CanPause == true)
        {
            _mediaPlayer.Pause();
            await Task.Delay(TimeSpan.FromMilliseconds(40));
        }

        // Capture keeps move and release events on the canvas even when the pointer leaves it
        // mid-drag.
        AnnotationCanvas.CapturePointer(e.Pointer);
        Point point = e.GetCurrentPoint(AnnotationCanvas).Position;

        // In select mode the press only hit-tests and may start a drag, and it finishes
        // synchronously.
        if (_activeTool is not { } tool)
        {
            HandleSelectPointerPressed(point);
            EndCanvasPress(sender, e);
            return;
        }

        // Positions are stored as fractions of the canvas, so (320, 90) on a 640×360 canvas
        // becomes (0.5, 0.25).
        var (nx, ny) = ToNormalized(point);
        // The annotation starts at the current source-time position and lasts 2 seconds. Thickness
        // is the slider value over 400, so a slider at 8 gives 0.02, which HitTestBody scales by
        // canvas height. The two equal points are the drag's start and end, and moves update the
        // second one.
        _drawingAnnotation = new Annotation
        {
            Type = tool,
            StartTime = _project.EditedToSourceTime(_mediaPlayer.PlaybackSession?.Position ?? TimeSpan.Zero),
            EndTime = _project.EditedToSourceTime(_mediaPlayer.PlaybackSession?.Position ?? TimeSpan.Zero) + TimeSpan.FromSeconds(2),
            ColorHex = _selectedColor,
            ThicknessFraction = ThicknessSlider.Value / 400.0,
            Points = new List<(double X, double Y)>
            {
                (nx, ny),
                (nx, ny),
            },
        };
        // Freehand starts with three copies of the press point, and every move appends another.
        if (tool == AnnotationType.Freehand)
        {
            _drawingAnnotation.Points.Add((nx, ny));
        }

        // A text annotation without content opens the editor and awaits it before being added. A
        // release during that wait is replayed afterwards.
        bool requiresImmediateText = tool == AnnotationType.Text && string.IsNullOrWhiteSpace(_drawingAnnotation.Text);
        if (requiresImmediateText)
        {
            await ShowAnnotationEditorAsync(_drawingAnnotation);
        }

        // Non-text shapes are added here on press, and OnCanvasPointerReleased adds only what is
        // not in the project yet. Text with preset content is not added here.
        if (tool != AnnotationType.Text)
        {
            // Text is committed once, after the user has edited its content.
            _project.AddAnnotation(_drawingAnnotation);
        }
        else if (requiresImmediateText)
        {
            _project.AddAnnotation(_drawingAnnotation);
        }
        // The new annotation becomes the selection, and the segment selection is cleared.
        _selectedAnnotation = _drawingAnnotation;
        _selectedSegment = null;
        SyncSelectionUi();
        RenderAnnotationOverlay(_mediaPlayer.PlaybackSession.Position);
        RenderAnnotationTimeline();
        EndCanvasPress(sender, e);
    }

    /// <summary>Ends a press, replaying a release that arrived while it was still awaiting.</summary>
    private void EndCanvasPress(object sender, PointerRoutedEventArgs e)
    {
        // The flag is cleared before the replay; otherwise OnCanvasPointerReleased would record
        // the release again instead of handling it. The replay reuses this press's event args, so
        // it releases the pointer that was captured.
        _canvasPressInProgress = false;
        if (_canvasReleasedDuringPress)
        {
            OnCanvasPointerReleased(sender, e);
        }
    }

    private void OnCanvasPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // In select mode moves drive a drag. In drawing mode they matter only between press and
        // release, while _drawingAnnotation is set.
        if (_activeTool is null)
        {
            HandleSelectPointerMoved(e);
            return;
        }
        if (_drawingAnnotation is null)
        {
            return;
        }
        Point point = e.GetCurrentPoint(AnnotationCanvas).Position;
        var (nx, ny) = ToNormalized(point);
        // Freehand keeps every move as a new point. Other shapes keep point 0 at the press
        // position and move only point 1, the drag end.
        if (_drawingAnnotation.Type == AnnotationType.Freehand)
        {
            _drawingAnnotation.Points.Add((nx, ny));
        }
        else
        {
            if (_drawingAnnotation.Points.Count < 2)
            {
                _drawingAnnotation.Points.Add((nx, ny));
            }
            else
            {
                _drawingAnnotation.Points[1] = (nx, ny);
            }
        }
        RenderAnnotationOverlay(_mediaPlayer.PlaybackSession.Position);
    }

    private void OnCanvasPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        // The press is still awaiting (pause delay or text editor), so the release is deferred and
        // replayed by EndCanvasPress.
        if (_canvasPressInProgress)
        {
            _canvasReleasedDuringPress = true;
            return;
        }
        if (_activeTool is null)
        {
            // Resetting the transaction flag makes the next drag open its own manual edit.
            _canvasDragMode = CanvasDragMode.None;
            _canvasTransactionOpen = false;
            _canvasDragOriginalPoints = null;
            AnnotationCanvas.ReleasePointerCapture(e.Pointer);
            FocusDefaultControl();
            return;
        }
        // A shape is committed only with at least two points, and only once: one the press already
        // added is not added again.
        if (_drawingAnnotation is not null && _project is not null && _drawingAnnotation.Points.Count >= 2
            && !_project.Annotations.Contains(_drawingAnnotation))
        {
            _project.AddAnnotation(_drawingAnnotation);
            _selectedAnnotation = _drawingAnnotation;
            _selectedSegment = null;
            SyncSelectionUi();
        }
        // The in-progress annotation is dropped whether or not it was added, so later moves stop
        // changing it.
        _drawingAnnotation = null;
        AnnotationCanvas.ReleasePointerCapture(e.Pointer);
        RenderAnnotationOverlay(_mediaPlayer.PlaybackSession.Position);
        RenderAnnotationTimeline();
        FocusDefaultControl();
    }

    private void OnDeleteAnnotationClick(object sender, RoutedEventArgs e)
    {
        DeleteSelectedAnnotation();
    }

    private (double X, double Y) ToNormalized(Point p)
    {
        // The size floor of 1 px avoids dividing by zero before layout, and the clamp keeps points
        // on the canvas even when a captured pointer is dragged outside it.
        return (Math.Clamp(p.X / Math.Max(1, AnnotationCanvas.ActualWidth), 0, 1),
                Math.Clamp(p.Y / Math.Max(1, AnnotationCanvas.ActualHeight), 0, 1));
    }

    private void HandleSelectPointerPressed(Point point)
    {
        if (_project is null)
        {
            return;
        }
        double w = AnnotationCanvas.ActualWidth, h = AnnotationCanvas.ActualHeight;
        if (w <= 0 || h <= 0)
        {
            return;
        }

        var position = _project.EditedToSourceTime(_mediaPlayer.PlaybackSession?.Position ?? TimeSpan.Zero);
        // The current selection is tested first, handles before body, so it stays grabbable even
        // when another annotation lies on top of it.
        if (_selectedAnnotation is { } sel && IsAnnotationVisibleAt(sel, position))
        {
            var handleMode = HitTestHandle(sel, point, w, h);
            if (handleMode != CanvasDragMode.None)
            {
                BeginCanvasDrag(handleMode, point, sel);
                return;
            }
            if (HitTestBody(sel, point, w, h))
            {
                BeginCanvasDrag(CanvasDragMode.MoveBody, point, sel);
                return;
            }
        }

        // The scan runs from last to first because the overlay draws annotations in collection
        // order, so the last hit is the one on top.
        var candidates = _project.Annotations.Where(a => IsAnnotationVisibleAt(a, position)).ToList();
        Annotation? best = null;
        for (int i = candidates.Count - 1; i >= 0; i--)
        {
            if (HitTestBody(candidates[i], point, w, h))
            {
                best = candidates[i];
                break;
            }
        }
        // A press on empty space clears the annotation selection but leaves any segment selection
        // as it is.
        _selectedAnnotation = best;
        if (best is not null)
        {
            _selectedSegment = null;
        }
        SyncSelectionUi();
        if (best is not null)
        {
            BeginCanvasDrag(CanvasDragMode.MoveBody, point, best);
        }
        else
        {
            _canvasDragMode = CanvasDragMode.None;
        }
        // The overlay takes the edited position; position above is already mapped to source time.
        RenderAnnotationOverlay(_mediaPlayer.PlaybackSession?.Position ?? TimeSpan.Zero);
        RenderAnnotationTimeline();
    }

    /// <summary>
    /// The points are snapshotted so each move applies its offset from the press point to the
    /// original positions rather than adding to previous moves. The transaction flag is reset here
    /// and opened on the first real move, so a plain click never begins an edit.
    /// </summary>
    private void BeginCanvasDrag(CanvasDragMode mode, Point point, Annotation annotation)
    {
        _canvasDragMode = mode;
        _canvasDragStart = point;
        _canvasDragOriginalPoints = new List<(double X, double Y)>(annotation.Points);
        _canvasTransactionOpen = false;
    }

    private void HandleSelectPointerMoved(PointerRoutedEventArgs e)
    {
        if (_project is null || _selectedAnnotation is null || _canvasDragMode == CanvasDragMode.None || _canvasDragOriginalPoints is null)
        {
            return;
        }
        double w = AnnotationCanvas.ActualWidth, h = AnnotationCanvas.ActualHeight;
        if (w <= 0 || h <= 0)
        {
            return;
        }
        // Only one manual edit is begun per drag, on its first move.
        if (!_canvasTransactionOpen)
        {
            _project.BeginManualEdit();
            _canvasTransactionOpen = true;
        }

        Point currentPoint = e.GetCurrentPoint(AnnotationCanvas).Position;
        var ann = _selectedAnnotation;

        switch (_canvasDragMode)
        {
            // Each point is clamped on its own, so dragging against an edge can squash the shape.
            // Points at x 0.9 and 0.95 moved by +0.1 both end at 1.0.
            case CanvasDragMode.MoveBody:
                double dx = (currentPoint.X - _canvasDragStart.X) / w;
                double dy = (currentPoint.Y - _canvasDragStart.Y) / h;
                for (int index = 0; index < ann.Points.Count && index < _canvasDragOriginalPoints.Count; index++)
                {
                    var (ox, oy) = _canvasDragOriginalPoints[index];
                    ann.Points[index] = (Math.Clamp(ox + dx, 0, 1), Math.Clamp(oy + dy, 0, 1));
                }
                break;
            // A resize puts the grabbed point directly under the pointer instead of applying an
            // offset.
            case CanvasDragMode.ResizePointA:
                ann.Points[0] = ToNormalized(currentPoint);
                break;
            case CanvasDragMode.ResizePointB:
                if (ann.Points.Count > 1)
                {
                    ann.Points[1] = ToNormalized(currentPoint);
                }
                break;
        }

        RenderAnnotationOverlay(_mediaPlayer.PlaybackSession?.Position ?? TimeSpan.Zero);
        RenderAnnotationTimeline();
    }

    /// <summary>
    /// Freehand has no handles, since it gets a bounding box, and text has only its anchor handle.
    /// Point A is tested first, so it wins when both handles are within the radius.
    /// </summary>
    private static CanvasDragMode HitTestHandle(Annotation a, Point p, double w, double h)
    {
        // HandleHitRadius is in canvas pixels, which is roughly the 10-pixel handle size drawn by
        // DrawSelectionHandles.
        if (a.Type == AnnotationType.Freehand || a.Points.Count == 0)
        {
            return CanvasDragMode.None;
        }
        var p0 = new Point(a.Points[0].X * w, a.Points[0].Y * h);
        if (Distance(p, p0) <= HandleHitRadius)
        {
            return CanvasDragMode.ResizePointA;
        }
        if (a.Points.Count > 1 && a.Type != AnnotationType.Text)
        {
            var p1 = new Point(a.Points[1].X * w, a.Points[1].Y * h);
            if (Distance(p, p1) <= HandleHitRadius)
            {
                return CanvasDragMode.ResizePointB;
            }
        }
        return CanvasDragMode.None;
    }

    /// <summary>
    /// Points are converted to pixels. The tolerance is the stroke thickness in pixels with an 8 px
    /// floor: 0.02 × 360 gives 7.2 px, so the tolerance is 8.
    /// </summary>
    private static bool HitTestBody(Annotation a, Point p, double w, double h)
    {
        var points = a.Points.Select(pt => new Point(pt.X * w, pt.Y * h)).ToList();
        if (points.Count == 0)
        {
            return false;
        }
        double thickness = Math.Max(1.0, a.ThicknessFraction * h);
        double tolerance = Math.Max(8.0, thickness);
        switch (a.Type)
        {
            case AnnotationType.Freehand:
            case AnnotationType.Arrow:
            case AnnotationType.Line:
                // A line-like shape is hit when the pointer is within tolerance of any segment
                // between consecutive points. A lone point is tested by plain distance.
                for (int i = 0; i < points.Count - 1; i++)
                {
                    if (DistanceToSegment(p, points[i], points[i + 1]) <= tolerance)
                    {
                        return true;
                    }
                }
                return points.Count == 1 && Distance(p, points[0]) <= tolerance;
            // The whole rectangle area, widened by the tolerance, counts as a hit, not just its
            // outline.
            case AnnotationType.Rectangle:
                if (points.Count >= 2)
                {
                    double left = Math.Min(points[0].X, points[1].X) - tolerance;
                    double right = Math.Max(points[0].X, points[1].X) + tolerance;
                    double top = Math.Min(points[0].Y, points[1].Y) - tolerance;
                    double bottom = Math.Max(points[0].Y, points[1].Y) + tolerance;
                    return p.X >= left && p.X <= right && p.Y >= top && p.Y <= bottom;
                }
                break;
            // Point 0 is the center, and the distance to point 1 is the radius. Any press inside
            // the disc plus the tolerance counts.
            case AnnotationType.Circle:
                if (points.Count >= 2)
                {
                    double radius = Distance(points[0], points[1]);
                    return Distance(p, points[0]) <= radius + tolerance;
                }
                break;
            // The text box size is estimated, not measured. "Hello" at 7.2 px thickness gives
            // width max(60, 5 × 21.6) = 108 and height max(20, 43.2) = 43.2. Null text counts as 4
            // characters. Point 0 is the top-left corner, with 4 px of slack.
            case AnnotationType.Text:
                {
                    double boxW = Math.Max(60, (a.Text?.Length ?? 4) * Math.Max(8, thickness * 3));
                    double boxH = Math.Max(20, thickness * 6);
                    return p.X >= points[0].X - 4 && p.X <= points[0].X + boxW && p.Y >= points[0].Y - 4 && p.Y <= points[0].Y + boxH;
                }
        }
        return false;
    }

    private static double Distance(Point a, Point b) => Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));

    /// <summary>
    /// The point is projected onto the segment, with t clamped to 0–1 so the ends act as caps. For
    /// a(0,0), b(10,0), p(15,3): t = 1.5, clamped to 1, gives a projection of (10,0) and a distance
    /// of about 5.83.
    /// </summary>
    private static double DistanceToSegment(Point p, Point a, Point b)
    {
        double abx = b.X - a.X, aby = b.Y - a.Y;
        double ab2 = abx * abx + aby * aby;
        // A segment shorter than about 0.01 px, such as two equal freehand points, is treated as a
        // single point to avoid dividing by near zero.
        if (ab2 < 0.0001)
        {
            return Distance(p, a);
        }
        double t = Math.Clamp(((p.X - a.X) * abx + (p.Y - a.Y) * aby) / ab2, 0, 1);
        var proj = new Point(a.X + t * abx, a.Y + t * aby);
        return Distance(p, proj);
    }

    // ---------- overlay rendering ----------

    /// <summary>
    /// Redraws the annotation overlay to reflect the annotations visible at the given
    /// position (typically the player's current position).
    /// </summary>
    private void RenderAnnotationOverlay(TimeSpan editedPosition)
    {
        // Every overlay element is recreated on each call, so nothing drawn earlier survives a
        // redraw.
        AnnotationCanvas.Children.Clear();
        if (_project is null)
        {
            return;
        }
        double w = AnnotationCanvas.ActualWidth, h = AnnotationCanvas.ActualHeight;
        // Annotations are stored in source time, so the edited position is mapped before the
        // visibility test.
        var sourcePosition = _project.EditedToSourceTime(editedPosition);
        var visible = _project.Annotations.Where(a => IsAnnotationVisibleAt(a, sourcePosition)).ToList();
        // The shape being drawn is shown regardless of its time range.
        if (_drawingAnnotation is not null)
        {
            visible.Add(_drawingAnnotation);
        }

        foreach (var ann in visible)
        {
            DrawAnnotationOnCanvas(ann, w, h);
        }

        // Handles appear only in select mode and only when the selected annotation is visible now.
        if (_activeTool is null && _selectedAnnotation is { } sel && visible.Contains(sel))
        {
            DrawSelectionHandles(sel, w, h);
        }
    }

    private void DrawSelectionHandles(Annotation a, double w, double h)
    {
        const double handleSize = 10.0;

        void DrawHandle(double x, double y)
        {
            // Handles are not hit-testable, so presses fall through to the canvas handlers that do
            // the hit-testing.
            var r = new Rectangle
            {
                Width = handleSize,
                Height = handleSize,
                Stroke = new SolidColorBrush(Colors.White),
                StrokeThickness = 1.5,
                Fill = new SolidColorBrush(Colors.Black) { Opacity = 0.25 },
                StrokeDashArray = new DoubleCollection { 4, 3 },
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(r, x - handleSize / 2);
            Canvas.SetTop(r, y - handleSize / 2);
            AnnotationCanvas.Children.Add(r);
        }

        if (a.Type == AnnotationType.Freehand)
        {
            // For freehand, show only the bounding box.
            var pts = a.Points.Select(p => new Point(p.X * w, p.Y * h)).ToList();
            if (pts.Count == 0)
            {
                return;
            }
            double minX = pts.Min(p => p.X), maxX = pts.Max(p => p.X);
            double minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y);
            var box = new Rectangle
            {
                Width = Math.Max(1, maxX - minX),
                Height = Math.Max(1, maxY - minY),
                Stroke = new SolidColorBrush(Colors.White),
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(box, minX);
            Canvas.SetTop(box, minY);
            AnnotationCanvas.Children.Add(box);
            return;
        }

        if (a.Points.Count > 0)
        {
            DrawHandle(a.Points[0].X * w, a.Points[0].Y * h);
        }
        // Text gets only its anchor handle, which matches HitTestHandle.
        if (a.Points.Count > 1 && a.Type != AnnotationType.Text)
        {
            DrawHandle(a.Points[1].X * w, a.Points[1].Y * h);
        }
    }

    // ---------- WinUI timeline bar for overlays ----------

    private static string AnnotationLabel(Annotation a)
        => a.Type switch
        {
            AnnotationType.Arrow => "Arrow",
            AnnotationType.Line => "Line",
            AnnotationType.Rectangle => "Rectangle",
            AnnotationType.Circle => "Circle",
            AnnotationType.Freehand => "Freehand",
            AnnotationType.Text => string.IsNullOrWhiteSpace(a.Text) ? "Text" : $"Text: {a.Text}",
            _ => a.Type.ToString(),
        };

    /// <summary>
    /// Maps edited time to a proportional x: 15 s of a 60 s edit on an 800 px canvas is 200 px.
    /// With no positive duration it returns 0.
    /// </summary>
    private double EditedTimeToAnnotationX(TimeSpan editedTime)
    {
        if (_project is null || _project.EditedDuration <= TimeSpan.Zero)
        {
            return 0;
        }
        return editedTime.TotalSeconds / _project.EditedDuration.TotalSeconds * AnnotationTimelineCanvas.ActualWidth;
    }

    /// <summary>
    /// This is the inverse of EditedTimeToAnnotationX, clamped to the canvas, so 200 px there gives
    /// 15 s.
    /// </summary>
    private TimeSpan AnnXToEditedTime(double x)
    {
        if (_project is null || AnnotationTimelineCanvas.ActualWidth <= 0)
        {
            return TimeSpan.Zero;
        }
        double ratio = Math.Clamp(x / AnnotationTimelineCanvas.ActualWidth, 0, 1);
        return TimeSpan.FromSeconds(ratio * _project.EditedDuration.TotalSeconds);
    }

    /// <summary>
    /// Assigns each annotation (split along segment boundaries) to a lane so
    /// overlapping annotations stack on separate rows instead of overlapping each other.
    /// </summary>
    private List<(AnnotationPiece piece, int lane)> ComputeAnnotationPieces()
    {
        var result = new List<(AnnotationPiece, int)>();
        if (_project is null)
        {
            return result;
        }

        // Greedy interval-graph coloring: process annotations in order of start time and
        // place each one on the first lane whose previous occupant has already ended.
        var laneEndTimes = new List<TimeSpan>();

        // Annotations are ordered by source start, but lanes are compared in edited time. With A
        // 0–5, B 3–8 and C 6–9 and nothing cut, A takes lane 0, B lane 1, and C reuses lane 0
        // because 5 ≤ 6.
        foreach (var ann in _project.Annotations.OrderBy(a => a.StartTime))
        {
            // An annotation becomes one piece per edited range its source range survives in. The
            // flags mark whether a piece holds the annotation's real start or end.
            var pieces = _project.SourceRangeToEditedRanges(ann.StartTime, ann.EndTime)
                .Select(r => new AnnotationPiece(ann, r.EditedStart, r.EditedEnd, r.SourceStart == ann.StartTime, r.SourceEnd == ann.EndTime))
                .ToList();
            if (pieces.Count == 0)
            {
                // An annotation whose whole range was cut out gets no piece and takes no lane.
                continue;
            }
            // One annotation never overlaps itself, so all of its pieces share one lane.
            TimeSpan earliestStart = pieces.Min(p => p.EditedStart);
            TimeSpan latestEnd = pieces.Max(p => p.EditedEnd);

            // FindIndex returns the lowest lane that is already free, so lanes are reused before a
            // new one is added.
            int lane = laneEndTimes.FindIndex(end => end <= earliestStart);
            if (lane < 0)
            {
                laneEndTimes.Add(latestEnd);
                lane = laneEndTimes.Count - 1;
            }
            else
            {
                laneEndTimes[lane] = latestEnd;
            }

            foreach (var piece in pieces)
            {
                result.Add((piece, lane));
            }
        }

        return result;
    }
}
