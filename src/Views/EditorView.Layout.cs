using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Point = Windows.Foundation.Point;

namespace ClipFit.App.Views;

public sealed partial class EditorView
{
    /// <summary>
    /// The editor has no .xaml: its controls are placed here in code, then BuildLayout wires their
    /// handlers. Texts come from ApplyLanguage, which the constructor runs next.
    /// </summary>
    private void InitializeComponent()
    {
        // Canvases only take pointer input where they have a background.
        var hitTestable = new SolidColorBrush(Colors.Transparent);
        TimelineCanvas.Background = hitTestable;
        TimelineCanvas.Height = ClipTrackTop + ClipHeight + 8;
        TimelineCanvas.ContextFlyout = ClipContextMenu;
        AnnotationTimelineCanvas.Background = hitTestable;
        AnnotationCanvas.Background = hitTestable;

        OpenFileButton.Content = OpenFileLabel;
        PopOutButton.Content = PopOutLabel;
        TextToolButton.Content = TextToolLabel;
        LineToolIconPath.Data = new LineGeometry { StartPoint = new Point(2, 14), EndPoint = new Point(14, 2) };
        LineToolIconPath.StrokeThickness = 2;
        LineToolButton.Content = LineToolIconPath;
        SelectToolButton.Content = "\u2196";
        ArrowToolButton.Content = "\u2192";
        RectangleToolButton.Content = "\u25AD";
        CircleToolButton.Content = "\u25EF";
        FreehandToolButton.Content = "\u270E";
        // OnToolButtonClick reads the tool from the tag: "Select" or an AnnotationType name.
        SelectToolButton.Tag = "Select";
        ArrowToolButton.Tag = "Arrow";
        LineToolButton.Tag = "Line";
        RectangleToolButton.Tag = "Rectangle";
        CircleToolButton.Tag = "Circle";
        FreehandToolButton.Tag = "Freehand";
        TextToolButton.Tag = "Text";
        MoreColorsButton.Flyout = ColorPickerFlyout;
        ColorSwatches.Orientation = Orientation.Horizontal;
        ColorSwatches.Spacing = 6;
        AnnotationDurationBox.Minimum = 0.2;
        AnnotationDurationBox.Value = 2;
        HeadphoneNoticeBar.IsClosable = true;
        SplitButton.Content = "Split";
        SeekSlider.HorizontalAlignment = HorizontalAlignment.Stretch;
        Player.Stretch = Stretch.Uniform;

        EmptyPreviewState.HorizontalAlignment = HorizontalAlignment.Center;
        EmptyPreviewState.VerticalAlignment = VerticalAlignment.Center;
        EmptyPreviewState.Children.Add(NoVideoLoadedText);
        EmptyPreviewState.Children.Add(NoVideoLoadedHintText);
        PreviewHost.Children.Add(Player);
        PreviewHost.Children.Add(AnnotationCanvas);
        PreviewHost.Children.Add(EmptyPreviewState);

        AudioTracksCard.Child = new StackPanel { Spacing = 6, Children = { AudioTracksHeaderText, AudioTracksPanel } };
        VoiceoverCard.Child = new StackPanel
        {
            Spacing = 6,
            Children = { VoiceoverHeaderText, HeadphoneNoticeBar, RecordVoiceoverButton, VoiceoverStatusText, VoiceoverTakesPanel }
        };

        StackPanel Row(params UIElement[] items)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            foreach (UIElement item in items) row.Children.Add(item);
            return row;
        }

        var main = new Grid { RowSpacing = 8, Padding = new Thickness(12) };
        foreach (GridLength height in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto })
            main.RowDefinitions.Add(new RowDefinition { Height = height });
        UIElement[] rows =
        {
            Row(OpenFileButton, OpenLastRecordingButton, OpenProjectButton, SaveProjectButton, SourceNameText, PopOutButton, ExportButton),
            PreviewHost,
            new Grid
            {
                ColumnSpacing = 8,
                ColumnDefinitions = { new() { Width = GridLength.Auto }, new() { Width = new GridLength(1, GridUnitType.Star) }, new() { Width = GridLength.Auto } },
                Children = { PlayPauseButton, SeekSlider, Row(PositionText, SplitButton, DeleteSegmentButton) }
            },
            new StackPanel { Spacing = 4, Children = { Row(TimelineHeaderText, TrimDurationText), TimelineCanvas } },
            new StackPanel { Spacing = 4, Children = { AnnotationsHeaderText, AnnotationTimelineCanvas } },
            EditorStatusText
        };
        for (int i = 0; i < rows.Length; i++)
        {
            Grid.SetRow((FrameworkElement)rows[i], i);
            main.Children.Add(rows[i]);
        }
        var transport = (Grid)rows[2];
        Grid.SetColumn(SeekSlider, 1);
        Grid.SetColumn((FrameworkElement)transport.Children[2], 2);

        var side = new StackPanel
        {
            Spacing = 8,
            Padding = new Thickness(12),
            Children =
            {
                DrawingToolsHeaderText,
                Row(SelectToolButton, ArrowToolButton, LineToolButton, RectangleToolButton, CircleToolButton, FreehandToolButton, TextToolButton),
                SelectionInfoText,
                AppearanceHeaderText, ColourLabelText, ColorSwatches, MoreColorsButton, ThicknessLabelText, ThicknessSlider,
                TimingHeaderText, VisibleForSecondsText, AnnotationDurationBox,
                SelectedAnnotationTimingText, SelectedStartTimeBox, SelectedEndTimeBox,
                ActionsHeaderText, Row(EditTextButton, DeleteAnnotationButton), Row(UndoButton, RedoButton),
                AudioTracksCard,
                VoiceoverCard
            }
        };
        var sideScroller = new ScrollViewer { Content = side, Width = 320 };
        Grid.SetColumn(sideScroller, 1);

        RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        RootGrid.Children.Add(main);
        RootGrid.Children.Add(sideScroller);
        Content = RootGrid;

        BuildLayout();
    }
}
