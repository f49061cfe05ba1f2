using ClipFit.App.Models;
using ClipFit.App.Services.Capture;
using ClipFit.App.Services.Localization;
using ClipFit.App.Services.Recording;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace ClipFit.App;

/// <summary>
/// The recorder page's glue that the other pieces call: loading the saved settings into the
/// controls, and following a running session's state and progress.
/// </summary>
public sealed partial class MainWindow
{
    internal enum RecorderBadgeState
    {
        Idle,
        Recording,
        Paused
    }

    // The chosen window source; null for a display.
    private CapturableWindowInfo? _selectedWindow;
    private RecordingSession? _addOnFinalizedSession;
    private bool _hasAttemptedRecordingThisLaunch;
    private bool _lastRecordingIsMultiPart;
    private TimeSpan _lastRecordingTotalVirtualDuration;
    private TimeSpan? _lastRecordingLastObservedPosition;

    /// <summary>A ClipFit*Brush from the application resources (App.xaml).</summary>
    private static Brush AppBrush(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Reads the saved settings into the recorder's controls. _initializing stays on meanwhile, so
    /// selecting the saved values does not save them straight back.
    /// </summary>
    private void LoadSettings()
    {
        _appSettings = _settingsStore.Load();
        if (!_appSettings.FirstRunCompleted) ApplyFreshInstallAudioDefault();
        if (_appSettings.Language is { } language) Loc.SetLanguage(language);

        var s = _recordingSettings;
        s.SizeLimit = SizeLimitOption.Presets.FirstOrDefault(IsSelectedSizeLimit)
            ?? (_appSettings.SizeLimitBytes is { } bytes ? SizeLimitOption.Custom(bytes) : SizeLimitOption.Unlimited);
        s.TargetDuration = DurationOption.Presets.FirstOrDefault(IsSelectedDuration)
            ?? (_appSettings.DurationSeconds is { } seconds ? DurationOption.Custom(TimeSpan.FromSeconds(seconds)) : DurationOption.Unlimited);
        s.AutoSplit = _appSettings.AutoSplitEnabled;
        s.KeepOriginalRecording = _appSettings.KeepOriginalRecording;
        if (Enum.TryParse<VideoResolution>(_appSettings.Resolution, out var resolution)) s.Resolution = resolution;
        if (Enum.TryParse<FrameRateOption>(_appSettings.FrameRate, out var frameRate)) s.FrameRate = frameRate;
        if (Enum.TryParse<QualityMode>(_appSettings.Quality, out var quality)) s.Quality = quality;
        s.ManualVideoBitrateBps = _appSettings.ManualVideoBitrateKbps * 1000;
        if (Enum.TryParse<AudioMode>(_appSettings.AudioMode, out var audioMode)) s.Audio.Mode = audioMode;
        s.Audio.PlaybackDeviceId = _appSettings.AudioPlaybackDeviceId;
        s.Audio.MicrophoneDeviceId = _appSettings.AudioMicrophoneDeviceId;
        s.Audio.MicrophoneMuted = _appSettings.AudioMicrophoneMuted;
        s.Audio.SystemAudioMuted = _appSettings.AudioSystemMuted;
        s.Audio.SystemAudioVolume = _appSettings.AudioSystemVolume;
        s.Audio.MicrophoneVolume = _appSettings.AudioMicrophoneVolume;

        SizeLimitCombo.SelectedItem = s.SizeLimit;
        DurationCombo.SelectedItem = s.TargetDuration;
        AutoSplitToggle.IsOn = s.AutoSplit;
        KeepOriginalToggle.IsOn = s.KeepOriginalRecording;
        ResolutionCombo.SelectedItem = s.Resolution;
        FrameRateCombo.SelectedItem = s.FrameRate;
        QualityCombo.SelectedItem = s.Quality;
        ManualBitrateBox.Value = _appSettings.ManualVideoBitrateKbps ?? double.NaN;
        AdvancedToggle.IsOn = s.ManualVideoBitrateBps is not null;
        AdvancedPanel.Visibility = AdvancedToggle.IsOn ? Visibility.Visible : Visibility.Collapsed;
        AudioModeCombo.SelectedItem = s.Audio.Mode;
        SelectAudioDeviceOrWarn(PlaybackDeviceCombo, s.Audio.PlaybackDeviceId ?? string.Empty, Loc.T("Recorder.Audio.RoleLabelPlaybackDevice"));
        SelectAudioDeviceOrWarn(MicrophoneDeviceCombo, s.Audio.MicrophoneDeviceId ?? string.Empty, Loc.T("Recorder.Audio.RoleLabelMicrophone"));
        SystemMuteToggle.IsOn = s.Audio.SystemAudioMuted;
        MicMuteToggle.IsOn = s.Audio.MicrophoneMuted;
        SystemVolumeSlider.Value = s.Audio.SystemAudioVolume * 100;
        MicVolumeSlider.Value = s.Audio.MicrophoneVolume * 100;
        SaveFolderText.Text = _appSettings.SaveFolderPath;

        ApplyTheme(Enum.TryParse<AppTheme>(_appSettings.Theme, out var theme) ? theme : AppTheme.Dark);
        ApplyLanguage();
        UpdateAudioPanelVisibility();
        UpdateAutoSplitAvailability();
        UpdateSizeDisplayIdle();
        UpdateEstimatedTimeText();
        SetRecorderVisualState(RecorderVisualState.Idle);
        UpdateUiForCurrentState();
        _initializing = false;
    }

    /// <summary>Auto-split cuts at the size limit, so it is offered only while a limit is set.</summary>
    private void UpdateAutoSplitAvailability()
    {
        var available = _recordingSettings.SizeLimit.MaxBytes is not null;
        AutoSplitToggle.IsEnabled = available;
        AutoSplitUnavailableText.Visibility = available ? Visibility.Collapsed : Visibility.Visible;
        KeepOriginalToggle.Visibility = available && AutoSplitToggle.IsOn ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The settings a recording starts with are locked while it runs; mute and volume stay live
    /// because the session applies them as it records.
    /// </summary>
    private void SetConfigControlsEnabled(bool isEnabled)
    {
        foreach (var control in new Microsoft.UI.Xaml.Controls.Control[]
                 {
                     ChooseSourceButton, SizeLimitCombo, DurationCombo, KeepOriginalToggle, ResolutionCombo, FrameRateCombo,
                     QualityCombo, AdvancedToggle, ManualBitrateBox, AudioModeCombo, PlaybackDeviceCombo, MicrophoneDeviceCombo,
                     ChangeFolderButton
                 })
            control.IsEnabled = isEnabled;
        AutoSplitToggle.IsEnabled = isEnabled && _recordingSettings.SizeLimit.MaxBytes is not null;
    }

    /// <summary>
    /// Follows the session's state on the UI thread. Only Recording and Paused change the page's
    /// visual state here; the end of a session is shown by OnSessionStopped.
    /// </summary>
    private void UpdateUiForCurrentState()
    {
        var state = _activeSession?.State ?? RecordingState.Idle;
        PauseButton.IsEnabled = state is RecordingState.Recording or RecordingState.Paused;
        SetConfigControlsEnabled(state is RecordingState.Idle or RecordingState.Failed);
        if (state == RecordingState.Recording)
        {
            SetRecorderVisualState(RecorderVisualState.Recording);
            StartRingGlowPulse();
            UpdateRecorderTopBarChip(RecorderBadgeState.Recording);
        }
        else if (state == RecordingState.Paused)
        {
            SetRecorderVisualState(RecorderVisualState.Paused);
            UpdateRecorderTopBarChip(RecorderBadgeState.Paused);
        }
        else
        {
            UpdateRecorderTopBarChip(RecorderBadgeState.Idle);
        }
        UpdateHotkeyButtonLabels();
    }

    /// <summary>The title bar carries the recording state, so it shows on the taskbar too.</summary>
    private void UpdateRecorderTopBarChip(RecorderBadgeState state) => Title = state switch
    {
        RecorderBadgeState.Recording => "ClipFit — Recording",
        RecorderBadgeState.Paused => "ClipFit — Paused",
        _ => "ClipFit",
    };

    /// <summary>One progress tick: timer, size against the limit, time left and the ring.</summary>
    private void UpdateRecordingDashboard(RecordingProgressEventArgs e)
    {
        TimerText.Text = e.Elapsed.ToString(@"hh\:mm\:ss");
        ElapsedTimeText.Text = TimerText.Text;
        var sizeMb = e.PredictedFinalBytes / 1_000_000.0;
        FileSizeText.Text = e.TargetBytes is { } limit ? $"{sizeMb:0.0} MB / {limit / 1_000_000.0:0.#} MB" : $"{sizeMb:0.0} MB / Unlimited";
        SizeProgressBar.Value = e.TargetBytes is { } max ? Math.Clamp(e.PredictedFinalBytes * 100.0 / max, 0, 100) : 0;
        RemainingTimeText.Text = e.EstimatedRemaining is { } left ? FormatTime(left) : "--";
        // The ring fills towards the size limit, or towards the target duration when there is none.
        UpdateRecorderRingArc(e.TargetBytes is { } target ? (double)e.PredictedFinalBytes / target
            : _recordingSettings.TargetDuration.Duration is { } duration ? e.Elapsed / duration : 0);
        if (e.CompletedPartsCount > 0)
        {
            SegmentsMetricPanel.Visibility = Visibility.Visible;
            PartNumberText.Text = $"Part {e.PartNumber:000}";
            ClipsSavedText.Text = e.CompletedPartsCount == 1 ? "1 part saved" : $"{e.CompletedPartsCount} parts saved";
        }
        RefreshDashboardSmartQuality();
    }

    private void ClearQualityHint()
    {
        WarningText.Text = string.Empty;
        WarningText.Visibility = Visibility.Collapsed;
    }

    private void OpenOverlay() => OverlayPanel.Visibility = Visibility.Visible;

    /// <summary>Brings the recorder page forward, e.g. when a hotkey starts recording from the editor.</summary>
    private void RestoreRecorder()
    {
        RecorderPage.Visibility = Visibility.Visible;
        EditorHost.Visibility = Visibility.Collapsed;
        SetActiveNav(RecorderNavButton);
    }

    /// <summary>
    /// Shows the size and time readouts for the plan a recording starts with; a session about to
    /// start keeps its own plan.
    /// </summary>
    private Task InitializeRecordingFormatAsync(RecordingSession? session = null)
    {
        if (session is null) UpdateSizeDisplayIdle();
        UpdateEstimatedTimeText();
        return Task.CompletedTask;
    }

    /// <summary>Stops the running recording and waits, up to 30 s, for its file to be finished.</summary>
    private async Task<bool> StopActiveRecordingAndWaitAsync()
    {
        if (_activeSession is not { } session) return true;
        var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnStopped(object? sender, RecordingStoppedEventArgs e) => stopped.TrySetResult();
        session.Stopped += OnStopped;
        try
        {
            session.Stop(StopReason.UserRequested);
            return await Task.WhenAny(stopped.Task, Task.Delay(TimeSpan.FromSeconds(30))) == stopped.Task;
        }
        finally
        {
            session.Stopped -= OnStopped;
        }
    }
}
