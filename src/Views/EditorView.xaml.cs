/*
 * Code-behind for the editor pane: layout and hit-test constants, transient pointer, trim, drag,
 * voiceover and export state, and a localisation pass that labels every control. Project, master
 * clips, media player and selection are not stored here; the private properties forward each read
 * and write to the shared EditorSession, so anything else holding that session sees the same
 * values. ApplyLanguage only overwrites text, so calling it again after a language change replaces
 * every label. It also redraws the position readout, play/pause label and audio track list from
 * the session's current state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ClipFit.App.Models.Editing;
using ClipFit.App.Services;
using ClipFit.App.Services.Audio;
using ClipFit.App.Services.Localization;
using ClipFit.App.Services.Settings;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Editing;
using Windows.Media.Playback;
using Windows.UI;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace ClipFit.App.Views;

public sealed partial class EditorView : UserControl
{
    /// <summary>
    /// Hit-testing and annotation-row sizing values, in the same coordinate units as the XAML
    /// layout they are compared against.
    /// </summary>
    private const double HandleHitRadius = 9;
    private const double AnnotationRowHeight = 28;
    private const double AnnotationRowGap = 2;
    private const double AnnotationEdgeHitSlop = 6;

    private readonly DispatcherQueue _dispatcherQueue;
    private readonly SettingsStore _settingsStore;
    private readonly DispatcherTimer _uiTimer;
    private readonly EditorSession _session;
    /// <summary>
    /// Starts at the first preset colour, so PresetColors must contain at least one entry or this
    /// initializer throws when the view is constructed.
    /// </summary>
    private string _selectedColor = PresetColors[0];
    /// <summary>
    /// Nullable: null means no annotation tool is chosen.
    /// </summary>
    private AnnotationType? _activeTool;

    // Transient editing state not held by the session.
    private Annotation? _drawingAnnotation;
    private bool _draggingPlayhead;
    private bool _suppressSeekEvent;
    /// <summary>
    /// Starts at DateTime.MinValue, meaning no drag seek has happened yet.
    /// </summary>
    private DateTime _lastDragSeek = DateTime.MinValue;
    /// <summary>
    /// Holds the cancellation source for an export; null when none has been created.
    /// </summary>
    private CancellationTokenSource? _exportCts;
    // Restarted by each mute or volume change, so a slider drag rebuilds the preview once.
    private DispatcherQueueTimer? _audioTrackRebuildTimer;

    // Voiceover recording state.
    private VoiceoverRecorder? _voiceoverRecorder;
    private string? _voiceoverTempPath;
    private TimeSpan _voiceoverAnchorOffset;
    // Session-scoped (static): once dismissed, the notice stays hidden until the app restarts.
    private static bool _headphoneNoticeDismissedForSession;

    // Restore-from-session state.
    private TimeSpan? _pendingRestorePosition;
    private bool _pendingAutoPlay;

    // Segment trimming (drag a trim handle on the selected clip).
    private EditSegment? _trimmingSegment;
    private bool _trimmingStartEdge;
    private TimeSpan _pendingTrimValue;

    // Canvas drag editing (move / resize annotations).
    private CanvasDragMode _canvasDragMode;
    private Point _canvasDragStart;
    private List<(double X, double Y)> _canvasDragOriginalPoints;
    private bool _canvasTransactionOpen;
    /// <summary>
    /// True while OnCanvasPointerPressed is still awaiting (the pause delay or the text editor); a
    /// release in that time is only noted, and the press replays it once its annotation exists.
    /// </summary>
    private bool _canvasPressInProgress;
    private bool _canvasReleasedDuringPress;

    // Annotation timeline bar trim/move.
    private TimelineDragMode _annotationDragMode;
    private double _annotationDragStartX;
    private TimeSpan _annotationDragOriginalStart;
    private TimeSpan _annotationDragOriginalEnd;
    private bool _annotationTimelineTransactionOpen;

    private bool _suppressTimeBoxEvents;
    private bool _thicknessTransactionOpen;

    /// <summary>
    /// Timeline geometry, traced: ClipTrackTop = 16 + 8 = 24, so the clip track sits 8 below the
    /// 16-high ruler and ends at 24 + 36 = 60. MarkerHeight = 24 + 36 - 4 = 56, so a marker drawn
    /// from MarkerTop 4 reaches exactly that bottom edge at 60.
    /// </summary>
    private const double HandleWidth = 10;
    private const double HandleHitSlop = 10;
    private const double RulerHeight = 16;
    private const double ClipTrackTop = RulerHeight + 8;
    private const double ClipHeight = 36;
    private const double MarkerTop = 4;
    private const double MarkerHeight = ClipTrackTop + ClipHeight - MarkerTop;
    private bool _incompleteExportWarningOpen;

    /// <summary>Window that hosts this pane.</summary>
    public Window? HostWindow { get; set; }

    /// <summary>Raised when the user asks to pop the video editor out of the inline pane.</summary>
    public event EventHandler? PopOutRequested;

    /// <summary>Controls the visibility of the pane's own Pop out button.</summary>
    public Visibility PopOutButtonVisibility
    {
        // Reads and writes the XAML button directly, so no separate field can get out of step with
        // it.
        get => PopOutButton.Visibility;
        set => PopOutButton.Visibility = value;
    }

    /// <summary>
    /// Expression-bodied, so each use fetches the player from the session again rather than caching
    /// it.
    /// </summary>
    private MediaPlayer _mediaPlayer => _session.MediaPlayer;

    /// <summary>
    /// Forwards to the session; setting it here changes the project for every other user of the
    /// same EditorSession.
    /// </summary>
    private EditProject? _project
    {
        get => _session.Project;
        set => _session.Project = value;
    }

    private MediaClip? _masterClip
    {
        get => _session.MasterClip;
        set => _session.MasterClip = value;
    }

    /// <summary>
    /// The setter replaces the session's whole dictionary, not just its entries.
    /// </summary>
    private Dictionary<string, MediaClip> _masterClipsByPath
    {
        get => _session.MasterClipsByPath;
        set => _session.MasterClipsByPath = value;
    }

    private Annotation? _selectedAnnotation
    {
        get => _session.SelectedAnnotation;
        set => _session.SelectedAnnotation = value;
    }

    private EditSegment? _selectedSegment
    {
        get => _session.SelectedSegment;
        set => _session.SelectedSegment = value;
    }

    /// <summary>
    /// Sets every fixed label, tooltip and header from the Loc.T lookup keys. It assigns rather
    /// than appends, so repeated calls leave one copy of each string.
    /// </summary>
    private void ApplyLanguage()
    {
        OpenFileLabel.Text = Loc.T("Editor.OpenVideo");
        OpenLastRecordingButton.Content = Loc.T("Editor.OpenLastRecording");
        SaveProjectButton.Content = Loc.T("Editor.SaveProject");
        ToolTipService.SetToolTip(SaveProjectButton, Loc.T("Editor.SaveProjectTooltip"));
        OpenProjectButton.Content = Loc.T("Editor.OpenProject");
        ToolTipService.SetToolTip(OpenProjectButton, Loc.T("Editor.OpenProjectTooltip"));
        PopOutLabel.Text = Loc.T("Editor.PopOut");
        ToolTipService.SetToolTip(PopOutButton, Loc.T("Editor.PopOutTooltip"));
        NoVideoLoadedText.Text = Loc.T("Editor.NoVideoLoaded");
        NoVideoLoadedHintText.Text = Loc.T("Editor.NoVideoLoadedHint");
        DeleteSegmentButton.Content = Loc.T("Editor.DeleteSelectedClip");
        TimelineHeaderText.Text = Loc.T("Editor.Timeline.Header");
        ContextSplitHereItem.Text = Loc.T("Editor.ContextMenu.SplitHere");
        ContextDeleteClipItem.Text = Loc.T("Editor.ContextMenu.DeleteClip");
        AnnotationsHeaderText.Text = Loc.T("Editor.Annotations.Header");
        DrawingToolsHeaderText.Text = Loc.T("Editor.DrawingTools.Header");
        ToolTipService.SetToolTip(SelectToolButton, Loc.T("Editor.DrawingTools.SelectTooltip"));
        ToolTipService.SetToolTip(ArrowToolButton, Loc.T("Editor.DrawingTools.Arrow"));
        ToolTipService.SetToolTip(LineToolButton, Loc.T("Editor.DrawingTools.Line"));
        ToolTipService.SetToolTip(RectangleToolButton, Loc.T("Editor.DrawingTools.Rectangle"));
        ToolTipService.SetToolTip(CircleToolButton, Loc.T("Editor.DrawingTools.Circle"));
        ToolTipService.SetToolTip(FreehandToolButton, Loc.T("Editor.DrawingTools.Freehand"));
        TextToolLabel.Text = Loc.T("Editor.DrawingTools.Text");
        SelectionInfoText.Text = Loc.T("Editor.DrawingTools.NoAnnotationSelected");
        AppearanceHeaderText.Text = Loc.T("Editor.Appearance.Header");
        ColourLabelText.Text = Loc.T("Editor.Appearance.Colour");
        MoreColorsButton.Content = Loc.T("Editor.Appearance.MoreColours");
        ThicknessLabelText.Text = Loc.T("Editor.Appearance.Thickness");
        AudioTracksHeaderText.Text = Loc.T("Editor.AudioTracks.Header");
        VoiceoverHeaderText.Text = Loc.T("Editor.Voiceover.Header");
        HeadphoneNoticeBar.Title = Loc.T("Editor.Voiceover.HeadphoneNoticeTitle");
        HeadphoneNoticeBar.Message = Loc.T("Editor.Voiceover.HeadphoneNoticeMessage");
        RecordVoiceoverButton.Content = Loc.T("Editor.Voiceover.RecordButton");
        TimingHeaderText.Text = Loc.T("Editor.Timing.Header");
        VisibleForSecondsText.Text = Loc.T("Editor.Timing.VisibleForSeconds");
        SelectedAnnotationTimingText.Text = Loc.T("Editor.Timing.SelectedAnnotationTiming");
        SelectedStartTimeBox.Header = Loc.T("Editor.Timing.Start");
        SelectedEndTimeBox.Header = Loc.T("Editor.Timing.End");
        ActionsHeaderText.Text = Loc.T("Editor.Actions.Header");
        EditTextButton.Content = Loc.T("Editor.Actions.EditText");
        DeleteAnnotationButton.Content = Loc.T("Editor.Actions.DeleteSelected");
        UndoButton.Content = Loc.T("Editor.Actions.Undo");
        RedoButton.Content = Loc.T("Editor.Actions.Redo");
        ExportButton.Content = Loc.T("Editor.ExportVideo");

        // The position readout and trim-duration text depend on a loaded project, so with no
        // project they keep whatever text they already had.
        if (_project is not null)
        {
            // A missing playback session is treated as position zero rather than leaving the
            // readout blank.
            var position = _mediaPlayer.PlaybackSession?.Position ?? TimeSpan.Zero;
            // Shows the playback position over the project's edited duration, not the source
            // clip's length, both passed through FormatTime.
            PositionText.Text = $"{FormatTime(position)} / {FormatTime(_project.EditedDuration)}";
            UpdateTrimDurationText();
        }
        // Re-render the play/pause icon with the current state.
        var playbackSession = _mediaPlayer.PlaybackSession;
        // Only the Playing state selects the pause label. Paused, buffering, opening, none or a
        // null playback session all compare false and show play.
        SetPlayPauseLabel(playbackSession?.PlaybackState == MediaPlaybackState.Playing);

        // Rebuilt after the fixed labels because the audio track list is generated rather than
        // declared, so the assignments above do not cover it.
        RefreshAudioTracksPanel();
    }
}
