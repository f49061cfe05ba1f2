/*
 * Draws the clip timeline on TimelineCanvas and turns pointer and command input on it into edits
 * of _project. Each render clears the canvas and rebuilds it: ruler bands and ticks, one rounded
 * body per segment laid end to end in edited time, trim handles for the selected segment, and the
 * playhead. A press either starts a trim-edge drag, selects a clip, or starts a playhead scrub.
 * Moves update the pending trim or seek, and release commits the trim through the project. State
 * shared across these handlers lives in _selectedSegment, _trimmingSegment, _trimmingStartEdge,
 * _pendingTrimValue, _draggingPlayhead and _lastDragSeek. Split, delete, undo and redo change the
 * project first, then rebuild the preview composition and redraw.
 */
using System;
using System.Linq;
using ClipFit.App.Services.Localization;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Imaging;
using MediaColor = Windows.UI.Color;
using ClipFit.App.Models.Editing;
using ClipFit.App.Models.Recording;
using MediaPlayerElement = Microsoft.UI.Xaml.Controls.MediaPlayerElement;
using WinApp = Microsoft.UI.Xaml.Application;
using ClipFit.App.Services.Recording;

namespace ClipFit.App.Views;

public sealed partial class EditorView : UserControl
{
    private void RenderRuler()
    {
        // Background bands are added first so every later child draws above them; Math.Max keeps
        // widths and heights from going negative on an unmeasured or very short canvas.
        var rulerBand = new Rectangle
        {
            Width = Math.Max(0, TimelineCanvas.ActualWidth),
            Height = RulerHeight,
            Fill = GetThemedBrush(this, "ClipFitRulerBandBrush"),
            IsHitTestVisible = false
        };
        Canvas.SetLeft(rulerBand, 0);
        Canvas.SetTop(rulerBand, 0);
        TimelineCanvas.Children.Add(rulerBand);

        var clipBand = new Rectangle
        {
            Width = Math.Max(0, TimelineCanvas.ActualWidth),
            Height = Math.Max(0, TimelineCanvas.Height - RulerHeight),
            Fill = GetThemedBrush(this, "ClipFitClipTrackBandBrush"),
            IsHitTestVisible = false
        };
        Canvas.SetLeft(clipBand, 0);
        Canvas.SetTop(clipBand, RulerHeight);
        TimelineCanvas.Children.Add(clipBand);

        // The bands are still drawn when there is nothing to measure, so an empty or unloaded
        // timeline shows its tracks without ticks.
        if (_project == null || _project.EditedDuration <= TimeSpan.Zero || TimelineCanvas.ActualWidth <= 0)
        {
            return;
        }

        var totalSeconds = _project.EditedDuration.TotalSeconds;
        var intervalSeconds = PickRulerIntervalSeconds(totalSeconds);
        var tickBrush = new SolidColorBrush(GetThemedColor(this, "ClipFitStageTextSecondary"));
        var tickLineBrush = GetThemedBrush(this, "ClipFitTickBrush");

        // The 0.01 s tolerance keeps a tick at the very end when repeated addition lands just past
        // the total; for example, a 10 s edit with a 2 s interval gives ticks at 0, 2, 4, 6, 8 and
        // 10.
        for (double s = 0; s <= totalSeconds + 0.01; s += intervalSeconds)
        {
            var x = EditedTimeToX(TimeSpan.FromSeconds(s));
            var tick = new Rectangle
            {
                Width = 1,
                Height = Math.Max(0, TimelineCanvas.Height - 12),
                Fill = tickLineBrush,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(tick, x);
            // Ticks start 12 px down, leaving the top strip for the labels drawn at y 1.
            Canvas.SetTop(tick, 12);
            TimelineCanvas.Children.Add(tick);

            var label = new TextBlock
            {
                Text = FormatTime(TimeSpan.FromSeconds(s)),
                FontSize = 10,
                FontFamily = new FontFamily("Consolas"),
                Foreground = tickBrush,
                IsHitTestVisible = false
            };
            // Each label sits 3 px right of its tick but never starts more than 34 px short of the
            // right edge, so the text stays inside; for example, on a 500 px canvas a tick at 490
            // puts its label at 466 rather than 493.
            Canvas.SetLeft(label, Math.Min(x + 3, Math.Max(0, TimelineCanvas.ActualWidth - 34)));
            Canvas.SetTop(label, 1);
            TimelineCanvas.Children.Add(label);
        }
    }

    private void RenderTimeline()
    {
        // Clearing removes the handles and playhead too, so they are recreated below and later
        // found again by Name.
        TimelineCanvas.Children.Clear();
        if (_project == null)
        {
            RenderRuler();
            return;
        }

        RenderRuler();

        // editedStart adds up durations in list order, so clips sit back to back in edited time;
        // for example, durations 3 s and 5 s place the second clip from 3 s to 8 s.
        var editedStart = TimeSpan.Zero;
        foreach (var seg in _project.Segments)
        {
            // Selection is matched by object identity, so a segment object replaced by the project
            // is no longer drawn as selected until it is reselected.
            var isSelected = ReferenceEquals(seg, _selectedSegment);
            var startX = EditedTimeToX(editedStart);
            var endX = EditedTimeToX(editedStart + seg.Duration);

            // Rounded clip body
            var body = new Rectangle
            {
                Width = Math.Max(1, endX - startX),
                Height = ClipHeight,
                Fill = GetThemedBrush(this, isSelected ? "ClipFitTimelineClipSelectedBrush" : "ClipFitTimelineClipBrush"),
                Stroke = new SolidColorBrush(isSelected
                    ? (MediaColor)Microsoft.UI.Xaml.Application.Current.Resources["ClipFitAccent"]
                    : GetThemedColor(this, "ClipFitStageBorder")),
                StrokeThickness = isSelected ? 2 : 1,
                RadiusX = 6,
                RadiusY = 6,
                Tag = seg
            };
            Canvas.SetLeft(body, startX);
            Canvas.SetTop(body, ClipTrackTop);
            TimelineCanvas.Children.Add(body);

            // Subtle highlight band (bevel cue)
            var bevel = new Rectangle
            {
                Width = Math.Max(0, endX - startX - 4),
                Height = 1,
                Fill = new SolidColorBrush(Colors.White) { Opacity = isSelected ? 0.30 : 0.12 },
                IsHitTestVisible = false
            };
            // The bevel is inset 2 px on each side, which is why its width is the body width minus
            // 4.
            Canvas.SetLeft(bevel, startX + 2);
            Canvas.SetTop(bevel, 26);
            TimelineCanvas.Children.Add(bevel);

            // Boundary line between adjacent clips
            if (endX - startX > 2)
            {
                // Only clips wider than 2 px get a divider on their left edge, so a sliver clip is
                // not hidden under the dark line.
                var divider = new Rectangle
                {
                    Width = 1,
                    Height = ClipHeight,
                    Fill = new SolidColorBrush(Colors.Black) { Opacity = 0.35 },
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(divider, startX);
                Canvas.SetTop(divider, ClipTrackTop);
                TimelineCanvas.Children.Add(divider);
            }

            editedStart += seg.Duration;
        }

        // Drag handles for the selected clip.
        if (_selectedSegment != null && GetEditedRangeForSegment(_selectedSegment) is var trimRange && trimRange.HasValue)
        {
            // Item1 and Item2 are the edited start and end of the selected segment, and the
            // handles go at those edges.
            var editedTrimRange = trimRange.Value;
            AddTrimHandle("TrimStartHandle", EditedTimeToX(editedTrimRange.Item1));
            AddTrimHandle("TrimEndHandle", EditedTimeToX(editedTrimRange.Item2));
        }

        // The player position is treated as edited time, the same space SeekTo writes into.
        AddPlayhead("PlayheadLine", "PlayheadFlag", top: MarkerTop, height: MarkerHeight, x: EditedTimeToX(_mediaPlayer.PlaybackSession?.Position ?? TimeSpan.Zero));

        UpdateTrimDurationText();
    }

    private void AddTrimHandle(string name, double centerX)
    {
        var accent = (MediaColor)Microsoft.UI.Xaml.Application.Current.Resources["ClipFitAccent"];
        var handle = new Rectangle
        {
            Name = name,
            Width = HandleWidth,
            Height = MarkerHeight,
            Fill = new SolidColorBrush(accent),
            Stroke = new SolidColorBrush(Colors.Black) { Opacity = 0.4 },
            StrokeThickness = 1,
            RadiusX = 3,
            RadiusY = 3
        };
        // The handle is shifted 5 px left of the edge. The drag code in OnTimelinePointerMoved
        // uses the same offset, so a moved handle stays aligned.
        Canvas.SetLeft(handle, centerX - 5);
        Canvas.SetTop(handle, MarkerTop);
        TimelineCanvas.Children.Add(handle);

        // Small grip line to suggest a drag affordance.
        var grip = new Rectangle
        {
            Width = 4,
            Height = 2,
            Fill = new SolidColorBrush(Colors.White) { Opacity = 0.85 },
            IsHitTestVisible = false
        };
        Canvas.SetLeft(grip, centerX - 2);
        Canvas.SetTop(grip, 31);
        TimelineCanvas.Children.Add(grip);
    }

    private void AddPlayhead(string lineName, string flagName, double top, double height, double x)
    {
        // Only the name "PlayheadLine" targets the clip timeline; any other name draws on
        // AnnotationTimelineCanvas.
        var canvas = lineName == "PlayheadLine" ? TimelineCanvas : AnnotationTimelineCanvas!;
        var isAnnotation = canvas == AnnotationTimelineCanvas;
        var dark = ActualTheme == ElementTheme.Dark;
        var fillBrush = new SolidColorBrush(dark ? GetThemedColor(this, "ClipFitTextPrimary") : Colors.White);
        // The dark theme gets a white outline. The light theme gets a black outline only on the
        // annotation canvas and none on the clip timeline, where thickness is 0.
        var outlineBrush = dark
            ? new SolidColorBrush(Colors.White) { Opacity = 0.85 }
            : isAnnotation ? new SolidColorBrush(Colors.Black) { Opacity = 0.65 } : null;
        var outlineThickness = (dark || isAnnotation) ? 1 : 0;

        // Playhead line with a small triangular flag
        var line = new Rectangle
        {
            Name = lineName,
            Width = isAnnotation ? 3 : 2,
            Height = height,
            Fill = fillBrush,
            Stroke = outlineBrush,
            StrokeThickness = outlineThickness,
            IsHitTestVisible = false
        };
        // The line is centred on x: the 3 px annotation line shifts 1.5 px and the 2 px clip line
        // shifts 1 px.
        Canvas.SetLeft(line, x - (isAnnotation ? 1.5 : 1));
        Canvas.SetTop(line, top);
        canvas.Children.Add(line);

        var flag = new Polygon
        {
            Name = flagName,
            Fill = fillBrush,
            Stroke = outlineBrush,
            StrokeThickness = outlineThickness,
            IsHitTestVisible = false
        };
        // A 10 px wide, 6 px tall downward triangle; shifting it 5 px left puts its tip on x.
        flag.Points.Add(new Windows.Foundation.Point(0, 0));
        flag.Points.Add(new Windows.Foundation.Point(10, 0));
        flag.Points.Add(new Windows.Foundation.Point(5, 6));
        Canvas.SetLeft(flag, x - 5);
        Canvas.SetTop(flag, top);
        canvas.Children.Add(flag);
    }

    private void UpdateTrimDurationText()
    {
        if (_project == null)
        {
            TrimDurationText.Text = string.Empty;
            return;
        }

        // With a selected segment, shows its edited and source ranges; otherwise shows the total
        // and the clip count, singular for exactly one clip.
        TrimDurationText.Text = (_selectedSegment != null && GetEditedRangeForSegment(_selectedSegment) is var rangeVal && rangeVal.HasValue)
            ? $"Selected clip: {FormatTime(rangeVal.Value.Item1)}–{FormatTime(rangeVal.Value.Item2)} edited " +
              $"(source {FormatTime(_selectedSegment.Start)}–{FormatTime(_selectedSegment.End)}) — edited duration {FormatTime(_project.EditedDuration)}"
            : $"Edited duration: {FormatTime(_project.EditedDuration)} (from {_project.Segments.Count} clip{(_project.Segments.Count == 1 ? "" : "s")})";
    }

    private FrameworkElement? FindHandle(string name)
    {
        // Returns the first child with that name, or null when none exists, for example after a
        // clear and before the next render.
        return TimelineCanvas.Children
            .OfType<FrameworkElement>()
            .FirstOrDefault(c => c.Name == name);
    }

    private void RenderPlayhead(TimeSpan position)
    {
        // Moves the existing playhead without a full redraw, using the same offsets AddPlayhead
        // uses for the 2 px clip-timeline line.
        var x = EditedTimeToX(position);
        foreach (var child in TimelineCanvas.Children)
        {
            if (child is Rectangle line && line.Name == "PlayheadLine")
            {
                Canvas.SetLeft(child, x - 1);
            }
            else if (child is Polygon flag && flag.Name == "PlayheadFlag")
            {
                Canvas.SetLeft(child, x - 5);
            }
        }
    }

    private void OnTimelinePointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_project == null)
        {
            return;
        }
        FocusDefaultControl();

        var point = e.GetCurrentPoint(TimelineCanvas).Position;

        // Trim edges are tested before clips, so a press within HandleHitSlop of an edge trims
        // instead of reselecting; the end edge is tested first, so it wins when both edges are
        // within reach on a very short clip.
        if (_selectedSegment != null && GetEditedRangeForSegment(_selectedSegment) is var trimValueRange && trimValueRange.HasValue)
        {
            var range = trimValueRange.Value;
            var startX = EditedTimeToX(range.Item1);
            var endX = EditedTimeToX(range.Item2);
            if (Math.Abs(point.X - endX) <= HandleHitSlop)
            {
                _trimmingSegment = _selectedSegment;
                _trimmingStartEdge = false;
                // The pending value starts at the edge's current source time, so releasing without
                // moving commits the unchanged edge.
                _pendingTrimValue = _selectedSegment.End;
                // Capture keeps move and release events arriving after the pointer leaves the
                // canvas.
                TimelineCanvas.CapturePointer(e.Pointer);
                return;
            }
            if (Math.Abs(point.X - startX) <= HandleHitSlop)
            {
                _trimmingSegment = _selectedSegment;
                _trimmingStartEdge = true;
                _pendingTrimValue = _selectedSegment.Start;
                TimelineCanvas.CapturePointer(e.Pointer);
                return;
            }
        }

        // A clip press selects the clip and clears any annotation selection. It leaves
        // _draggingPlayhead false, so later moves do not scrub.
        var hit = HitTestSegmentAtX(point.X);
        if (hit != null)
        {
            _selectedSegment = hit;
            _selectedAnnotation = null;
            SyncSelectionUi();
            SeekTo(XToEditedTime(point.X));
            RenderTimeline();
            TimelineCanvas.CapturePointer(e.Pointer);
            return;
        }

        // A press on empty track deselects and starts a playhead scrub.
        _selectedSegment = null;
        SyncSelectionUi();
        _draggingPlayhead = true;
        SeekTo(XToEditedTime(point.X));
        RenderTimeline();
        TimelineCanvas.CapturePointer(e.Pointer);
    }

    private void OnTimelinePointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_project == null)
        {
            return;
        }
        var point = e.GetCurrentPoint(TimelineCanvas).Position;
        // Seeks happen at most once per 80 ms since the last drag seek; handle movement and the
        // status text still update on every move.
        var dragThreshold = (DateTime.UtcNow - _lastDragSeek).TotalMilliseconds > 80;

        if (_trimmingSegment != null)
        {
            // Clamping to the canvas width keeps the candidate inside the timeline even while the
            // pointer is captured outside it.
            var x = Math.Clamp(point.X, 0, TimelineCanvas.ActualWidth);
            // The pending value is kept in source time because TrimSegmentStart and TrimSegmentEnd
            // take source times.
            var candidate = _project.EditedToSourceTime(XToEditedTime(x));
            _pendingTrimValue = candidate;

            var handle = FindHandle(_trimmingStartEdge ? "TrimStartHandle" : "TrimEndHandle");
            if (handle != null)
            {
                Canvas.SetLeft(handle, x - 5);
            }
            if (dragThreshold)
            {
                SeekTo(XToEditedTime(x));
                _lastDragSeek = DateTime.UtcNow;
            }
            TrimDurationText.Text = $"Trimming {(_trimmingStartEdge ? "start" : "end")} to {FormatTime(_pendingTrimValue)} (source time)...";
            return;
        }

        if (_draggingPlayhead && dragThreshold)
        {
            SeekTo(XToEditedTime(point.X));
            _lastDragSeek = DateTime.UtcNow;
        }
    }

    private void OnTimelinePointerReleased(object sender, PointerRoutedEventArgs e)
    {
        var trimmedSegment = _trimmingSegment;
        if (trimmedSegment != null)
        {
            // ok is false when there is no project or when the project rejects the new edge.
            var ok = _trimmingStartEdge
                ? _project?.TrimSegmentStart(trimmedSegment, _pendingTrimValue) ?? false
                : _project?.TrimSegmentEnd(trimmedSegment, _pendingTrimValue) ?? false;
            // Trim state is cleared whether or not the trim succeeded.
            _trimmingSegment = null;
            if (ok && _project != null)
            {
                // The trim can leave a different segment object, so the selection is recovered by
                // source overlap.
                _selectedSegment = FindSegmentNear(trimmedSegment);
                // For the end edge the seek is 1 ms before the new end, so it lands inside the
                // trimmed clip rather than on the boundary with the next one; for example, an end
                // at source 10.000 s seeks to the edited time of 9.999 s.
                var seekTime = _trimmingStartEdge
                    ? _project.SourceToEditedTime(_pendingTrimValue)
                    : _project.SourceToEditedTime(_pendingTrimValue - TimeSpan.FromMilliseconds(1));
                RebuildPreviewComposition(seekTime);
                RenderTimeline();
            }
        }

        // Scrubbing and capture are always ended here, including after a plain click.
        _draggingPlayhead = false;
        TimelineCanvas.ReleasePointerCapture(e.Pointer);
        FocusDefaultControl();
    }

    private ClipFit.App.Models.Editing.EditSegment? FindSegmentNear(ClipFit.App.Models.Editing.EditSegment previous)
    {
        if (_project == null)
        {
            return null;
        }
        // Find the segment that still overlaps the previously selected segment.
        return _project.Segments.FirstOrDefault(s => s.Start < previous.End && s.End > previous.Start)
            ?? _project.Segments.FirstOrDefault();
    }

    private static TimeSpan Clamp(TimeSpan value, TimeSpan min, TimeSpan max)
    {
        // Returns min when below it and max when above it; a value below min returns min even if
        // min exceeds max.
        if (value < min)
        {
            return min;
        }
        return value > max ? max : value;
    }

    private void SeekTo(TimeSpan editedTime)
    {
        // There is nothing to seek without a loaded source and a project; the target is clamped by
        // ClampEditedTime before it is applied.
        if (_mediaPlayer.Source == null || _project == null)
        {
            return;
        }

        _mediaPlayer.PlaybackSession.Position = ClampEditedTime(editedTime);
    }

    private void OnSplitClick(object sender, RoutedEventArgs e)
    {
        if (_project == null)
        {
            return;
        }

        // The playhead is in edited time and SplitAt takes source time, so the position is
        // converted first.
        var editedPosition = _mediaPlayer.PlaybackSession.Position;
        var sourcePosition = _project.EditedToSourceTime(editedPosition);
        if (_project.SplitAt(sourcePosition))
        {
            // The selection is cleared because the split replaces the clip layout, and the preview
            // is rebuilt at the same edited position.
            _selectedSegment = null;
            SyncSelectionUi();
            RebuildPreviewComposition(editedPosition);
            RenderTimeline();
            RenderAnnotationTimeline();
            EditorStatusText.Text = Loc.T("Editor.Status.SplitAtPlayhead");
        }
        else
        {
            EditorStatusText.Text = Loc.T("Editor.Status.MovePlayheadToSplit");
        }
    }

    private void DeleteSelectedSegment()
    {
        if (_project == null || _selectedSegment == null)
        {
            return;
        }

        // The position is read before removal so the rebuilt preview resumes at the same edited
        // time.
        var editedPosition = _mediaPlayer.PlaybackSession?.Position ?? TimeSpan.Zero;
        if (_project.RemoveSegment(_selectedSegment))
        {
            _selectedSegment = null;
            SyncSelectionUi();
            RebuildPreviewComposition(editedPosition);
            RenderTimeline();
            RenderAnnotationTimeline();
            EditorStatusText.Text = Loc.T("Editor.Status.ClipDeleted");
        }
        else
        {
            // A false result from RemoveSegment is reported with the only-clip message.
            EditorStatusText.Text = Loc.T("Editor.Status.CannotDeleteOnlyClip");
        }
    }

    private void OnDeleteSegmentButtonClick(object sender, RoutedEventArgs e)
    {
        DeleteSelectedSegment();
    }

    private void OnTimelineRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (_project == null)
        {
            return;
        }
        // Right-tap selects the clip under the pointer before the context menu opens, without
        // capturing the pointer or starting a scrub.
        var point = e.GetPosition(TimelineCanvas);
        var hit = HitTestSegmentAtX(point.X);
        if (hit != null)
        {
            _selectedSegment = hit;
            _selectedAnnotation = null;
            SyncSelectionUi();
            SeekTo(XToEditedTime(point.X));
            RenderTimeline();
        }
    }

    private void OnClipContextMenuOpening(object sender, object e)
    {
        // Both items need a selected clip, although the split item still splits at the playhead
        // rather than at the tapped point.
        var hasSelection = _selectedSegment is not null;
        ContextSplitHereItem.IsEnabled = hasSelection;
        ContextDeleteClipItem.IsEnabled = hasSelection;
    }

    private void OnContextSplitHereClick(object sender, RoutedEventArgs e) => OnSplitClick(sender, e);

    private void OnContextDeleteClipClick(object sender, RoutedEventArgs e) => DeleteSelectedSegment();

    private void OnUndoClick(object sender, RoutedEventArgs e)
    {
        // Undo can change segments, annotations and audio tracks, so every selection is cleared
        // and every view and the preview are rebuilt.
        _project?.Undo();
        _selectedAnnotation = null;
        _selectedSegment = null;
        SyncSelectionUi();
        RebuildPreviewComposition();
        RefreshAudioTracksPanel();
        RenderTimeline();
        RenderAnnotationTimeline();
        RenderAnnotationOverlay(_mediaPlayer.PlaybackSession?.Position ?? TimeSpan.Zero);
    }

    private void OnRedoClick(object sender, RoutedEventArgs e)
    {
        // Redo uses the same full reset and rebuild as undo.
        _project?.Redo();
        _selectedAnnotation = null;
        _selectedSegment = null;
        SyncSelectionUi();
        RebuildPreviewComposition();
        RefreshAudioTracksPanel();
        RenderTimeline();
        RenderAnnotationTimeline();
        RenderAnnotationOverlay(_mediaPlayer.PlaybackSession?.Position ?? TimeSpan.Zero);
    }

    private void OnToolButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;

        // The tag "Select" maps to no annotation tool; any other tag must be an AnnotationType
        // member name, or Enum.Parse throws ArgumentException.
        AnnotationType? tool = tag == "Select" ? null : Enum.Parse<AnnotationType>(tag);
        SelectTool(tool);
    }
}
