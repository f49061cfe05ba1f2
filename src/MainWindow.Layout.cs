/*
 * Builds the main window's entire interface in code rather than markup. Each control is a readonly
 * field created when the window object is constructed, so the controls already exist when
 * InitializeComponent runs. InitializeComponent nests them into panels, subscribes each
 * interactive control to a handler method of this class, and finally sets the window's Content.
 * Apart from a few buttons that get localized or symbol captions, no control receives text here,
 * so headers, labels and tab items start empty. The two small helpers match stored settings
 * labels, and the nested record describes what the editor should open.
 */
using Windows.Foundation;
using ClipFit.App.Models;
using ClipFit.App.Services;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.VisualBasic;
using ClipFit.App.Services.Localization;

namespace ClipFit.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Becomes the window's Content. It has two columns: an Auto-width column for the navigation
    /// panel and a star column for the page host.
    /// </summary>
    private readonly Grid RootGrid = new();
    /// <summary>
    /// Scrolls RecorderContentGrid. Its SizeChanged event goes to OnRecorderPageSizeChanged.
    /// </summary>
    private readonly ScrollViewer RecorderPage = new();
    /// <summary>
    /// Starts collapsed and shares the page host's single cell with RecorderPage, so both occupy
    /// column 1 and Visibility decides which one shows.
    /// </summary>
    private readonly Grid EditorHost = new();
    private readonly Grid RecorderContentGrid = new();
    private readonly Border SplitProgressPanel = new();
    private readonly TextBlock SaveToLabelText = new();
    private readonly TextBlock SaveFolderText = new();
    private readonly Button ChangeFolderButton = new();
    private readonly TextBlock AudioHeaderText = new();
    private readonly ComboBox AudioModeCombo = new();
    private readonly StackPanel SystemAudioPanel = new();
    private readonly StackPanel MicrophonePanel = new();
    private readonly TextBlock AudioDeviceWarningText = new();
    /// <summary>
    /// Shares OnAudioDeviceDropDownOpened with PlaybackDeviceCombo, so opening either list runs the
    /// same handler.
    /// </summary>
    private readonly ComboBox MicrophoneDeviceCombo = new();
    private readonly TextBlock MicActiveText = new();
    private readonly ToggleSwitch MicMuteToggle = new();
    private readonly Slider MicVolumeSlider = new();
    private readonly ComboBox PlaybackDeviceCombo = new();
    private readonly ToggleSwitch SystemMuteToggle = new();
    private readonly Slider SystemVolumeSlider = new();
    private readonly TextBlock VideoHeaderText = new();
    private readonly TextBlock QualityLabelText = new();
    private readonly ComboBox QualityCombo = new();
    private readonly ToggleSwitch AdvancedToggle = new();
    /// <summary>
    /// Holds the manual bitrate, frame rate and resolution controls, so AdvancedPanel's Visibility
    /// hides or shows them together.
    /// </summary>
    private readonly StackPanel AdvancedPanel = new();
    private readonly TextBlock ManualBitrateHeaderText = new();
    private readonly NumberBox ManualBitrateBox = new();
    private readonly TextBlock BitrateRecommendationText = new();
    private readonly TextBlock FrameRateLabelText = new();
    private readonly ComboBox FrameRateCombo = new();
    private readonly TextBlock ResolutionLabelText = new();
    private readonly ComboBox ResolutionCombo = new();
    private readonly TextBlock SplitProgressText = new();
    private readonly ProgressBar SplitProgressBar = new();
    private readonly Button SplitCancelButton = new();
    private readonly TextBlock SplitProgressHeaderText = new();
    private readonly TextBlock WarningText = new();
    private readonly TextBlock StatusText = new();
    /// <summary>
    /// Column 0 is a star column holding the ring. Column 1 is an Auto column holding the metrics
    /// stack.
    /// </summary>
    private readonly Grid LiveRingRow = new();
    private readonly Grid LastRecordingPanel = new();
    private readonly TextBlock IdleHintText = new();
    private readonly Button StartStopButton = new();
    private readonly Button PauseButton = new();
    /// <summary>
    /// Holds PartSelectorHeaderText, PartSelectorCombo and PartSelectorHintText. A change of
    /// selection goes to OnPartSelectorChanged.
    /// </summary>
    private readonly StackPanel PartSelectorPanel = new();
    private readonly TextBlock LastRecordingActionStatusText = new();
    private readonly Button OpenInEditorButton = new();
    private readonly Button CompletedSaveButton = new();
    private readonly Button CompletedSaveAsButton = new();
    private readonly Button CompletedCopyButton = new();
    private readonly Button CompletedShareButton = new();
    private readonly Button CompletedDeleteButton = new();
    private readonly TextBlock PartSelectorHeaderText = new();
    private readonly ComboBox PartSelectorCombo = new();
    private readonly TextBlock PartSelectorHintText = new();
    private readonly TextBlock LastRecordingNameText = new();
    private readonly TextBlock LastRecordingMetaText = new();
    private readonly Button LastRecordingPlayPauseButton = new();
    private readonly Slider LastRecordingSeekSlider = new();
    private readonly TextBlock LastRecordingPositionText = new();
    private readonly MediaPlayerElement LastRecordingPlayerElement = new();
    /// <summary>
    /// Holds PartNumberText and ClipsSavedText, so hiding this panel hides both values at once.
    /// </summary>
    private readonly StackPanel SegmentsMetricPanel = new();
    private readonly TextBlock PartNumberText = new();
    private readonly TextBlock ClipsSavedText = new();
    private readonly TextBlock RemainingTimeText = new();
    private readonly TextBlock ElapsedTimeText = new();
    private readonly TextBlock FileSizeText = new();
    /// <summary>
    /// The glow, the arc and the timer stack share one grid cell. Children draw in the order they
    /// were added, so the glow sits behind the arc and the text sits on top.
    /// </summary>
    private readonly Ellipse RecorderRingGlow = new();
    private readonly Microsoft.UI.Xaml.Shapes.Path RecorderRingArc = new();
    private readonly TextBlock TimerText = new();
    private readonly ProgressBar SizeProgressBar = new();
    private readonly Ellipse RecordingIndicatorDot = new();
    private readonly TextBlock StateText = new();
    private readonly TextBlock DashboardHeaderText = new();
    private readonly TextBlock DashboardRecentEmptyText = new();
    private readonly StackPanel DashboardRecentContentPanel = new();
    private readonly TextBlock DashboardRecentNameText = new();
    private readonly TextBlock DashboardRecentDetailText = new();
    private readonly Button DashboardRecentViewButton = new();
    private readonly TextBlock DashboardRecentHeaderText = new();
    private readonly TextBlock DashboardAudioSystemText = new();
    private readonly TextBlock DashboardAudioMicText = new();
    private readonly TextBlock DashboardAudioSourcesHeaderText = new();
    private readonly TextBlock DashboardStorageAvailableText = new();
    private readonly TextBlock DashboardStorageFolderText = new();
    private readonly TextBlock DashboardStorageWarningText = new();
    private readonly TextBlock DashboardStorageHeaderText = new();
    private readonly TextBlock DashboardQualityProfileText = new();
    private readonly TextBlock DashboardQualityDetailText = new();
    private readonly TextBlock DashboardQualityBitrateText = new();
    private readonly TextBlock DashboardQualityModeText = new();
    private readonly TextBlock RecordingLimitsHeaderText = new();
    private readonly ToggleSwitch AutoSplitToggle = new();
    private readonly TextBlock AutoSplitUnavailableText = new();
    private readonly ToggleSwitch KeepOriginalToggle = new();
    private readonly TextBlock EstimatedTimeText = new();
    private readonly TextBlock TargetDurationLabelText = new();
    private readonly ComboBox DurationCombo = new();
    private readonly TextBlock MaxFileSizeLabelText = new();
    private readonly ComboBox SizeLimitCombo = new();
    private readonly TextBlock CaptureSourceHeaderText = new();
    private readonly Button ChooseSourceButton = new();
    private readonly TextBlock SourceNameText = new();
    /// <summary>
    /// Its child holds the title, the message and three buttons: dismiss, choose another
    /// application, and use the primary display.
    /// </summary>
    private readonly Border SourceWarningPanel = new();
    private readonly TextBlock SourceWarningTitleText = new();
    private readonly TextBlock SourceWarningText = new();
    private readonly Button DismissSourceWarningButton = new();
    private readonly Button ChooseAnotherApplicationButton = new();
    private readonly Button UsePrimaryDisplayButton = new();
    private readonly Button SupportUsButton = new();
    private readonly TextBlock SupportUsLabel = new();
    private readonly Button RecorderNavButton = new();
    private readonly Button EditorNavButton = new();
    private readonly TextBlock RecordingsNavLabel = new();
    private readonly TextBlock SettingsNavLabel = new();
    private readonly TextBlock EditorNavLabel = new();
    private readonly TextBlock RecorderNavLabel = new();
    private readonly Image BrandLogoImage = new();
    private readonly TextBlock VersionBadgeText = new();
    private readonly RadioButton RecorderRecordingPage = new();
    /// <summary>
    /// Gets two fixed, non-closable tabs with no add-tab button, and index 0 is selected first.
    /// OnStartClick treats index 1 as choosing a process.
    /// </summary>
    private readonly TabView ModeTabs = new();
    private readonly ClipFit.App.Controls.RecordingCountdown RecordingCountdown = new();
    private readonly Grid OverlayPanel = new();
    private readonly TextBlock DurationText = new();
    private readonly TextBlock DetailText = new();
    private readonly Image LastRecordingThumbnailImage = new();
    /// <summary>
    /// Starts collapsed. It holds the in-window trim editor, which is laid out inside recorderPanel
    /// between LastRecordingPanel and IdleHintText.
    /// </summary>
    private readonly ContentControl Editor = new();
    /// <summary>
    /// Plays the media player owned by _editorPreview. That player's PositionChanged event marshals
    /// RenderEditorControls onto the UI thread through _dispatcherQueue.
    /// </summary>
    private readonly MediaPlayerElement EditorPreview = new();
    private readonly Slider EditorSeekSlider = new();
    private readonly TextBlock EditorCurrentTimeText = new();
    private readonly TextBlock EditorDurationText = new();
    private readonly TextBlock EditorSourceStatusText = new();
    private readonly NumberBox EditorStartNumberBox = new();
    private readonly NumberBox EditorEndNumberBox = new();
    private readonly TextBlock EditorClipLengthText = new();
    private readonly NumberBox EditorVolumeNumberBox = new();
    private readonly CheckBox EditorMuteCheckBox = new();
    private readonly TextBlock EditorMetadataStatusText = new();
    /// <summary>
    /// Its Click event goes to EditorCancel_Click, so returning to the recorder takes the same path
    /// as cancelling the edit.
    /// </summary>
    private readonly Button EditorBackToRecorderButton = new();

    /// <summary>
    /// Assembles the navigation column, the recorder page with its side panel, and the editor. It
    /// then wires every handler and assigns Content. It adds the field controls to newly created
    /// parents and subscribes handlers without removing earlier ones. A second call would therefore
    /// try to reparent elements that already have a parent, which WinUI rejects, and would also
    /// duplicate every subscription. The buttons for trim, delete original, retake and the editor's
    /// apply, set start, set end, reset and play are locals, so only their handlers can reach them
    /// afterward.
    /// </summary>
    private void InitializeComponent()
    {
        RecorderNavButton.Content = RecorderNavLabel;
        RecorderNavButton.Click += OnNavRecorderClick;
        EditorNavButton.Content = EditorNavLabel;
        EditorNavButton.Click += OnEditVideoClick;
        var recordingsNavButton = new Button { Content = RecordingsNavLabel };
        recordingsNavButton.Click += OnOpenFolderClick;
        var settingsNavButton = new Button { Content = SettingsNavLabel };
        settingsNavButton.Click += Settings_Click;
        SupportUsButton.Content = SupportUsLabel;
        SupportUsButton.Click += SupportUs_Click;

        var navPanel = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                BrandLogoImage,
                VersionBadgeText,
                RecorderRecordingPage,
                RecorderNavButton,
                EditorNavButton,
                recordingsNavButton,
                settingsNavButton,
                SupportUsButton
            }
        };

        // Live recording ring with timer and metrics
        SegmentsMetricPanel.Children.Add(PartNumberText);
        SegmentsMetricPanel.Children.Add(ClipsSavedText);
        var ringGrid = new Grid
        {
            Children =
            {
                RecorderRingGlow,
                RecorderRingArc,
                new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 4,
                    Children =
                    {
                        TimerText,
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 6,
                            Children = { RecordingIndicatorDot, StateText }
                        },
                        SizeProgressBar
                    }
                }
            }
        };
        var metricsPanel = new StackPanel
        {
            Spacing = 4,
            Children = { SegmentsMetricPanel, RemainingTimeText, ElapsedTimeText, FileSizeText }
        };
        Grid.SetColumn(metricsPanel, 1);
        LiveRingRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        LiveRingRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        LiveRingRow.Children.Add(ringGrid);
        LiveRingRow.Children.Add(metricsPanel);

        // Last recording preview and actions
        PartSelectorCombo.SelectionChanged += OnPartSelectorChanged;
        PartSelectorPanel.Children.Add(PartSelectorHeaderText);
        PartSelectorPanel.Children.Add(PartSelectorCombo);
        PartSelectorPanel.Children.Add(PartSelectorHintText);

        LastRecordingPlayPauseButton.Click += OnLastRecordingPlayPauseClick;
        LastRecordingSeekSlider.ValueChanged += OnLastRecordingSeekChanged;
        OpenInEditorButton.Click += OnOpenInEditorClick;
        CompletedSaveButton.Click += OnSaveClick;
        CompletedSaveAsButton.Click += OnSaveAsClick;
        CompletedCopyButton.Click += OnCopyRecordingClick;
        CompletedShareButton.Click += OnShareRecordingClick;
        CompletedDeleteButton.Click += OnDeleteRecordingClick;
        // Deleting only the original and retaking have no overlapping handler, so they get their own buttons.
        var deleteOriginalButton = new Button { Content = Loc.T("Dialogs.DeleteOriginal.Title") };
        deleteOriginalButton.Click += DeleteOriginal_Click;
        var retakeButton = new Button { Content = Loc.T("Dialogs.Retake.Title") };
        retakeButton.Click += RedoLastRecording_Click;
        var trimButton = new Button { Content = Loc.T("Nav.Editor") };
        trimButton.Click += async (_, _) => await OpenTrimEditorAsync();

        LastRecordingPanel.Children.Add(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                LastRecordingNameText,
                LastRecordingMetaText,
                LastRecordingThumbnailImage,
                LastRecordingPlayerElement,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { LastRecordingPlayPauseButton, LastRecordingSeekSlider, LastRecordingPositionText }
                },
                PartSelectorPanel,
                LastRecordingActionStatusText,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        OpenInEditorButton,
                        CompletedSaveButton,
                        CompletedSaveAsButton,
                        CompletedCopyButton,
                        CompletedShareButton,
                        CompletedDeleteButton,
                        deleteOriginalButton,
                        retakeButton,
                        trimButton
                    }
                }
            }
        });

        // In-window trim editor
        EditorPreview.SetMediaPlayer(_editorPreview.Player);
        // The time text, slider and Set start/end follow the preview as it plays; the position is
        // reported off the UI thread.
        _editorPreview.Player.PlaybackSession.PositionChanged += (_, _) => _dispatcherQueue.TryEnqueue(RenderEditorControls);
        EditorSeekSlider.ValueChanged += EditorSeek_ValueChanged;
        EditorStartNumberBox.ValueChanged += EditorStart_ValueChanged;
        EditorEndNumberBox.ValueChanged += EditorEnd_ValueChanged;
        EditorVolumeNumberBox.ValueChanged += EditorVolume_ValueChanged;
        EditorMuteCheckBox.Checked += EditorMute_CheckedChanged;
        EditorMuteCheckBox.Unchecked += EditorMute_CheckedChanged;
        EditorBackToRecorderButton.Click += EditorCancel_Click;
        var editorPlayPauseButton = new Button { Content = Loc.T("Recorder.Completed.Play") };
        editorPlayPauseButton.Click += EditorPlayPause_Click;
        var editorSetStartButton = new Button { Content = "[" };
        editorSetStartButton.Click += EditorSetStart_Click;
        var editorSetEndButton = new Button { Content = "]" };
        editorSetEndButton.Click += EditorSetEnd_Click;
        var editorResetRangeButton = new Button { Content = "↺" };
        editorResetRangeButton.Click += EditorResetRange_Click;
        var editorApplyButton = new Button { Content = Loc.T("Recorder.Completed.Save") };
        editorApplyButton.Click += EditorApply_Click;
        Editor.Visibility = Visibility.Collapsed;
        Editor.Content = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                EditorSourceStatusText,
                EditorPreview,
                EditorSeekSlider,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { editorPlayPauseButton, EditorCurrentTimeText, EditorDurationText } },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { EditorStartNumberBox, editorSetStartButton, EditorEndNumberBox, editorSetEndButton, editorResetRangeButton } },
                EditorClipLengthText,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { EditorVolumeNumberBox, EditorMuteCheckBox } },
                EditorMetadataStatusText,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { editorApplyButton, EditorBackToRecorderButton } }
            }
        };

        // The recorder's two modes: OnStartClick reads the second as choosing a process.
        ModeTabs.IsAddTabButtonVisible = false;
        ModeTabs.TabItems.Add(new TabViewItem { IsClosable = false });
        ModeTabs.TabItems.Add(new TabViewItem { IsClosable = false });
        ModeTabs.SelectedIndex = 0;

        // Split progress
        SplitCancelButton.Click += OnCancelSplitClick;
        SplitProgressPanel.Child = new StackPanel
        {
            Spacing = 6,
            Children = { SplitProgressHeaderText, SplitProgressText, SplitProgressBar, SplitCancelButton }
        };

        // Capture source warning
        DismissSourceWarningButton.Click += OnDismissSourceWarningClick;
        ChooseAnotherApplicationButton.Click += OnChooseAnotherApplicationClick;
        UsePrimaryDisplayButton.Click += OnUsePrimaryDisplayClick;
        SourceWarningPanel.Child = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                SourceWarningTitleText,
                SourceWarningText,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { DismissSourceWarningButton, ChooseAnotherApplicationButton, UsePrimaryDisplayButton }
                }
            }
        };

        StartStopButton.Click += OnStartStopClick;
        PauseButton.Click += OnPauseClick;

        var recorderPanel = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                ModeTabs,
                RecordingCountdown,
                OverlayPanel,
                LiveRingRow,
                LastRecordingPanel,
                Editor,
                IdleHintText,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { StartStopButton, PauseButton }
                },
                WarningText,
                StatusText,
                DurationText,
                DetailText,
                SplitProgressPanel,
                SourceWarningPanel
            }
        };

        // Capture source
        ChooseSourceButton.Click += ChangeCaptureSourceButton_OnClick;

        // Recording limits
        AutoSplitToggle.Toggled += OnAutoSplitToggled;
        KeepOriginalToggle.Toggled += OnKeepOriginalToggled;
        DurationCombo.SelectionChanged += OnDurationChanged;
        SizeLimitCombo.SelectionChanged += OnSizeLimitChanged;

        // Dashboard
        DashboardRecentViewButton.Click += OnDashboardViewRecentClick;
        DashboardRecentContentPanel.Children.Add(DashboardRecentNameText);
        DashboardRecentContentPanel.Children.Add(DashboardRecentDetailText);
        DashboardRecentContentPanel.Children.Add(DashboardRecentViewButton);

        // Save folder
        ChangeFolderButton.Click += OnChangeFolderClick;

        // Audio
        AudioModeCombo.SelectionChanged += OnAudioModeChanged;
        MicrophoneDeviceCombo.SelectionChanged += OnMicrophoneDeviceChanged;
        MicrophoneDeviceCombo.DropDownOpened += OnAudioDeviceDropDownOpened;
        MicMuteToggle.Toggled += OnMicMuteToggled;
        MicVolumeSlider.ValueChanged += OnMicVolumeChanged;
        PlaybackDeviceCombo.SelectionChanged += OnPlaybackDeviceChanged;
        PlaybackDeviceCombo.DropDownOpened += OnAudioDeviceDropDownOpened;
        SystemMuteToggle.Toggled += OnSystemMuteToggled;
        SystemVolumeSlider.ValueChanged += OnSystemVolumeChanged;
        SystemAudioPanel.Children.Add(PlaybackDeviceCombo);
        SystemAudioPanel.Children.Add(SystemMuteToggle);
        SystemAudioPanel.Children.Add(SystemVolumeSlider);
        MicrophonePanel.Children.Add(MicrophoneDeviceCombo);
        MicrophonePanel.Children.Add(MicActiveText);
        MicrophonePanel.Children.Add(MicMuteToggle);
        MicrophonePanel.Children.Add(MicVolumeSlider);

        // Video
        QualityCombo.SelectionChanged += OnQualityChanged;
        AdvancedToggle.Toggled += OnAdvancedToggled;
        ManualBitrateBox.ValueChanged += OnManualBitrateChanged;
        FrameRateCombo.SelectionChanged += OnFrameRateChanged;
        ResolutionCombo.SelectionChanged += OnResolutionChanged;
        AdvancedPanel.Children.Add(ManualBitrateHeaderText);
        AdvancedPanel.Children.Add(ManualBitrateBox);
        AdvancedPanel.Children.Add(BitrateRecommendationText);
        AdvancedPanel.Children.Add(FrameRateLabelText);
        AdvancedPanel.Children.Add(FrameRateCombo);
        AdvancedPanel.Children.Add(ResolutionLabelText);
        AdvancedPanel.Children.Add(ResolutionCombo);

        var sidePanel = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                CaptureSourceHeaderText,
                SourceNameText,
                ChooseSourceButton,
                RecordingLimitsHeaderText,
                TargetDurationLabelText,
                DurationCombo,
                MaxFileSizeLabelText,
                SizeLimitCombo,
                EstimatedTimeText,
                AutoSplitToggle,
                AutoSplitUnavailableText,
                KeepOriginalToggle,
                DashboardHeaderText,
                DashboardRecentHeaderText,
                DashboardRecentEmptyText,
                DashboardRecentContentPanel,
                DashboardAudioSourcesHeaderText,
                DashboardAudioSystemText,
                DashboardAudioMicText,
                DashboardStorageHeaderText,
                DashboardStorageAvailableText,
                DashboardStorageFolderText,
                DashboardStorageWarningText,
                DashboardQualityProfileText,
                DashboardQualityDetailText,
                DashboardQualityBitrateText,
                DashboardQualityModeText,
                SaveToLabelText,
                SaveFolderText,
                ChangeFolderButton,
                AudioHeaderText,
                AudioModeCombo,
                SystemAudioPanel,
                MicrophonePanel,
                AudioDeviceWarningText,
                VideoHeaderText,
                QualityLabelText,
                QualityCombo,
                AdvancedToggle,
                AdvancedPanel
            }
        };
        Grid.SetColumn(sidePanel, 1);

        RecorderContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        RecorderContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        RecorderContentGrid.Children.Add(recorderPanel);
        RecorderContentGrid.Children.Add(sidePanel);

        RecorderPage.Content = RecorderContentGrid;
        RecorderPage.SizeChanged += OnRecorderPageSizeChanged;
        EditorHost.Visibility = Visibility.Collapsed;

        var pageHost = new Grid { Children = { RecorderPage, EditorHost } };
        Grid.SetColumn(pageHost, 1);

        RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        RootGrid.Children.Add(navPanel);
        RootGrid.Children.Add(pageHost);
        RootGrid.Loaded += OnRootGridLoaded;

        Content = RootGrid;
    }

    /// <summary>
    /// Uses the == operator on strings, which is an ordinal, case-sensitive comparison. For
    /// example, a stored label that differs only in letter case selects nothing. A null option
    /// label matches only when SizeLimitLabel is also null.
    /// </summary>
    private bool IsSelectedSizeLimit(SizeLimitOption option) => option.Label == _appSettings.SizeLimitLabel;

    /// <summary>
    /// Applies the same ordinal, case-sensitive Label test against _appSettings.DurationLabel.
    /// </summary>
    private bool IsSelectedDuration(DurationOption option) => option.Label == _appSettings.DurationLabel;

    /// <summary>
    /// Ignores the sender and the event arguments and simply reruns ApplyLanguage whenever the app
    /// language changes.
    /// </summary>
    private void OnAppLanguageChanged(object? sender, EventArgs e) => ApplyLanguage();

    /// <summary>
    /// AllParts tells whether every split part or only the file at SinglePath goes to the editor;
    /// with AllParts true SinglePath is unused.
    /// </summary>
    private sealed record EditorSourceChoice(bool AllParts, string? SinglePath);
}
