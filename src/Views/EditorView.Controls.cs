/*
 * Creates the editor's controls and connects their events to the view's handlers, then drives the
 * first render and later refreshes of the preview and timelines. Every control exists from
 * construction, and BuildLayout attaches handlers to those instances. OnRootLoaded restores
 * session data and then renders both timelines, once the canvases have been laid out. Preview
 * rebuilds read the player's current position and play state and pass them to
 * RebuildPreviewComposition. Audio-slider changes go through a one-shot dispatcher timer, so a
 * burst of changes causes a single rebuild.
 */
using ClipFit.App.Models.Editing;
using ClipFit.App.Models.Recording;
using ClipFit.App.Services.Editing;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Graphics.Capture;
using Windows.Graphics.Imaging;
using Windows.Media.Core;
using Windows.Media.Editing;
using Windows.Media.Playback;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;
using WinRT.Interop;

namespace ClipFit.App.Views;

public sealed partial class EditorView : UserControl
{
    /// <summary>
    /// Six colour strings in #RRGGBB hex form; the last one, #FFFFFF, is white.
    /// </summary>
    private static readonly string[] PresetColors =
    [
        "#E8762C", "#F2B33D", "#4CAF50", "#3B9BE8", "#E84C4C", "#FFFFFF"
    ];

    private static readonly TimeSpan MinAnnotationLength = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Every control is built in its field initializer, which runs before any constructor body. So
    /// BuildLayout can subscribe to events without null checks, and the references never change for
    /// the life of the view.
    /// </summary>
    private Grid RootGrid = new();
    private Button ExportButton = new();
    private TextBlock EditorStatusText = new();
    private Border AudioTracksCard = new();
    private Border VoiceoverCard = new();
    private TextBlock ActionsHeaderText = new();
    private Button EditTextButton = new();
    private Button DeleteAnnotationButton = new();
    private Button UndoButton = new();
    private Button RedoButton = new();
    private TextBlock TimingHeaderText = new();
    private TextBlock VisibleForSecondsText = new();
    private NumberBox AnnotationDurationBox = new();
    private TextBlock SelectedAnnotationTimingText = new();
    private NumberBox SelectedStartTimeBox = new();
    private NumberBox SelectedEndTimeBox = new();
    private TextBlock VoiceoverHeaderText = new();
    private InfoBar HeadphoneNoticeBar = new();
    private Button RecordVoiceoverButton = new();
    private TextBlock VoiceoverStatusText = new();
    private StackPanel VoiceoverTakesPanel = new();
    private TextBlock AudioTracksHeaderText = new();
    private StackPanel AudioTracksPanel = new();
    private TextBlock AppearanceHeaderText = new();
    private TextBlock ColourLabelText = new();
    private StackPanel ColorSwatches = new();
    private Button MoreColorsButton = new();
    private TextBlock ThicknessLabelText = new();
    private Slider ThicknessSlider = new();
    private Flyout ColorPickerFlyout = new();
    private ColorPicker CustomColorPicker = new();
    private TextBlock DrawingToolsHeaderText = new();
    private Button TextToolButton = new();
    private TextBlock SelectionInfoText = new();
    private TextBlock TextToolLabel = new();
    private Button SelectToolButton = new();
    private Button ArrowToolButton = new();
    private Button LineToolButton = new();
    private Button RectangleToolButton = new();
    private Button CircleToolButton = new();
    private Button FreehandToolButton = new();
    private Microsoft.UI.Xaml.Shapes.Path LineToolIconPath = new();
    private TextBlock TimelineHeaderText = new();
    private TextBlock TrimDurationText = new();
    private TextBlock AnnotationsHeaderText = new();
    private Slider SeekSlider = new();
    private Canvas AnnotationTimelineCanvas = new();
    private Canvas TimelineCanvas = new();
    private MenuFlyout ClipContextMenu = new();
    private MenuFlyoutItem ContextSplitHereItem = new();
    private MenuFlyoutItem ContextDeleteClipItem = new();
    private Button PlayPauseButton = new();
    private TextBlock PositionText = new();
    private Button SplitButton = new();
    private Button DeleteSegmentButton = new();
    private Grid PreviewHost = new();
    private StackPanel EmptyPreviewState = new();
    private MediaPlayerElement Player = new();
    private Canvas AnnotationCanvas = new();
    private TextBlock NoVideoLoadedText = new();
    private TextBlock NoVideoLoadedHintText = new();
    private Button PopOutButton = new();
    private TextBlock PopOutLabel = new();
    private Button OpenFileButton = new();
    private Button OpenLastRecordingButton = new();
    private Button SaveProjectButton = new();
    private Button OpenProjectButton = new();
    private TextBlock SourceNameText = new();
    private TextBlock OpenFileLabel = new();

    /// <summary>
    /// Only subscribes handlers and fills the flyout and context menu. Each += adds another
    /// subscription, so a second call would make every handler run twice per event. Some handlers
    /// are shared: all seven tool buttons use OnToolButtonClick, both time boxes use
    /// OnSelectedTimeBoxChanged, and both timeline canvases use OnTimelineSizeChanged. A shared
    /// handler has to tell its callers apart by the sender.
    /// </summary>
    private void BuildLayout()
    {
        ExportButton.Click += OnExportButtonClick;
        EditTextButton.Click += OnEditTextClick;
        DeleteAnnotationButton.Click += OnDeleteAnnotationClick;
        UndoButton.Click += OnUndoClick;
        RedoButton.Click += OnRedoClick;
        SelectedStartTimeBox.ValueChanged += OnSelectedTimeBoxChanged;
        SelectedEndTimeBox.ValueChanged += OnSelectedTimeBoxChanged;
        HeadphoneNoticeBar.Closed += OnHeadphoneNoticeClosed;
        RecordVoiceoverButton.Click += OnRecordVoiceoverClick;
        MoreColorsButton.Click += OnMoreColorsClick;
        ThicknessSlider.PointerPressed += OnThicknessSliderPointerPressed;
        ThicknessSlider.PointerReleased += OnThicknessSliderPointerReleased;
        ThicknessSlider.ValueChanged += OnThicknessSliderValueChanged;
        // The picker becomes the flyout's content, so showing ColorPickerFlyout displays
        // CustomColorPicker, and picks arrive through OnCustomColorChanged.
        ColorPickerFlyout.Content = CustomColorPicker;
        CustomColorPicker.ColorChanged += OnCustomColorChanged;
        TextToolButton.Click += OnToolButtonClick;
        SelectToolButton.Click += OnToolButtonClick;
        ArrowToolButton.Click += OnToolButtonClick;
        LineToolButton.Click += OnToolButtonClick;
        RectangleToolButton.Click += OnToolButtonClick;
        CircleToolButton.Click += OnToolButtonClick;
        FreehandToolButton.Click += OnToolButtonClick;
        SeekSlider.ValueChanged += OnSeekSliderChanged;
        // The annotation timeline gets its own press, move and release handlers. Its size changes
        // go to the same redraw handler as the clip timeline.
        AnnotationTimelineCanvas.PointerPressed += OnAnnotationTimelinePointerPressed;
        AnnotationTimelineCanvas.PointerMoved += OnAnnotationTimelinePointerMoved;
        AnnotationTimelineCanvas.PointerReleased += OnAnnotationTimelinePointerReleased;
        AnnotationTimelineCanvas.SizeChanged += OnTimelineSizeChanged;
        TimelineCanvas.PointerPressed += OnTimelinePointerPressed;
        TimelineCanvas.PointerMoved += OnTimelinePointerMoved;
        TimelineCanvas.PointerReleased += OnTimelinePointerReleased;
        TimelineCanvas.SizeChanged += OnTimelineSizeChanged;
        TimelineCanvas.RightTapped += OnTimelineRightTapped;
        // Opening runs before the menu is shown, so OnClipContextMenuOpening can adjust the two
        // items added below for the clip under the pointer.
        ClipContextMenu.Opening += OnClipContextMenuOpening;
        ClipContextMenu.Items.Add(ContextSplitHereItem);
        ClipContextMenu.Items.Add(ContextDeleteClipItem);
        ContextSplitHereItem.Click += OnContextSplitHereClick;
        ContextDeleteClipItem.Click += OnContextDeleteClipClick;
        PlayPauseButton.Click += OnPlayPauseClick;
        SplitButton.Click += OnSplitClick;
        DeleteSegmentButton.Click += OnDeleteSegmentButtonClick;
        AnnotationCanvas.PointerPressed += OnAnnotationCanvasPointerPressed;
        AnnotationCanvas.PointerMoved += OnCanvasPointerMoved;
        AnnotationCanvas.PointerReleased += OnCanvasPointerReleased;
        PopOutButton.Click += OnPopOutClick;
        OpenFileButton.Click += OnOpenFileClick;
        OpenLastRecordingButton.Click += OnOpenLastRecordingClick;
        SaveProjectButton.Click += OnSaveProjectClick;
        OpenProjectButton.Click += OnOpenProjectClick;
    }

    /// <summary>
    /// The order matters. Session state is restored first so that the renders below draw the
    /// restored data rather than an empty project. Focus comes last, after the content is in place.
    /// </summary>
    private void OnRootLoaded(object sender, RoutedEventArgs e)
    {
        RestoreFromSessionIfNeeded();
        // Re-render now the canvas has real size and any last-session data.
        RenderTimeline();
        RenderAnnotationTimeline();
        FocusDefaultControl();
    }

    /// <summary>
    /// Redraws the tool-button states, the audio-track rows and both timelines so that their
    /// visuals are rebuilt under the new theme.
    /// </summary>
    private void OnThemeChanged(FrameworkElement sender, object args)
    {
        UpdateToolButtonStates();
        RefreshAudioTracksPanel();
        RenderTimeline();
        RenderAnnotationTimeline();
    }

    /// <summary>
    /// Captures where playback is and whether it is running, so the rebuilt composition can resume
    /// from the same place.
    /// </summary>
    private void RebuildPreviewKeepingPlayback()
    {
        // If there is no playback session, position is null. The comparison on the next line then
        // sees null == Playing, which is false, so the rebuild starts paused with no saved
        // position.
        var position = _mediaPlayer.PlaybackSession?.Position;
        var wasPlaying = _mediaPlayer.PlaybackSession?.PlaybackState == MediaPlaybackState.Playing;
        RebuildPreviewComposition(position, wasPlaying);
    }

    /// <summary>
    /// Audio-track and take sliders change on every drag tick; the rebuild waits until the changes
    /// pause for a moment, then runs RebuildPreviewKeepingPlayback once.
    /// </summary>
    private void ScheduleAudioTrackPreviewRebuild()
    {
        // The timer is created on first use and its Tick handler is attached only here. Later
        // calls reuse the same timer and never add a second handler.
        if (_audioTrackRebuildTimer == null)
        {
            _audioTrackRebuildTimer = _dispatcherQueue.CreateTimer();
            _audioTrackRebuildTimer.Interval = TimeSpan.FromMilliseconds(150);
            // A non-repeating timer fires once per Start. One wait therefore yields one rebuild,
            // not one rebuild every 150 ms.
            _audioTrackRebuildTimer.IsRepeating = false;
            _audioTrackRebuildTimer.Tick += (_, __) => RebuildPreviewKeepingPlayback();
        }
        // Stop followed by Start restarts the 150 ms wait on each change. For example, changes at
        // 0, 50 and 100 ms give a single rebuild at about 250 ms. A lone change gives a rebuild at
        // 150 ms.
        _audioTrackRebuildTimer.Stop();
        _audioTrackRebuildTimer.Start();
    }

    /// <summary>
    /// Does the same capture as RebuildPreviewKeepingPlayback, but rebuilds at once rather than
    /// waiting on the debounce timer.
    /// </summary>
    private void RefreshPreviewComposition()
    {
        var position = _mediaPlayer.PlaybackSession?.Position;
        // Any state other than Playing, such as Paused, Buffering or Opening, counts as not
        // playing. After the rebuild the preview stays stopped in those cases.
        var wasPlaying = _mediaPlayer.PlaybackSession?.PlaybackState == MediaPlaybackState.Playing;
        RebuildPreviewComposition(position, wasPlaying);
    }

    /// A (possibly clipped) piece of an annotation to render in the preview.
    /// `EditedStart` / `EditedEnd` are timestamps on the edited-timeline;
    /// `IsTrueStart` / `IsTrueEnd` flag whether each end is the annotation's
    /// real boundary (an edge to draw as a border) or just the clip range.
    private readonly record struct AnnotationPiece(
        Annotation Annotation,
        TimeSpan EditedStart,
        TimeSpan EditedEnd,
        bool IsTrueStart,
        bool IsTrueEnd);

}
