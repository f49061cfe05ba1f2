/*
 * Sets up and tears down the main window, and drives the recorder's idle, recording, paused and
 * completed visuals. The constructor loads settings, registers global hotkeys, watches audio
 * devices and wires up the last-recording player. Hotkey, device-change and media-end callbacks
 * are queued onto the captured UI dispatcher before they touch controls. A close request is
 * cancelled in AppWindow.Closing and then confirmed asynchronously: recording, splitting,
 * voiceover and unsaved edits are checked in turn. Once approved, the window closes again with
 * _closeApproved set, and the Closed handler disposes the player, hotkey service, device notifier
 * and pop-out window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ClipFit.App.Models;
using ClipFit.App.Models.Editing;
using ClipFit.App.Services;
using ClipFit.App.Services.Audio;
using ClipFit.App.Services.Capture;
using ClipFit.App.Services.Editing;
using ClipFit.App.Services.Hotkeys;
using ClipFit.App.Services.Localization;
using ClipFit.App.Services.Recording;
using ClipFit.App.Services.Settings;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Vortice.Direct3D11;
using Microsoft.UI.Xaml.Media.Imaging;
using QualityMode = ClipFit.App.Models.QualityMode;
using WindowsMediaPlaybackState = Windows.Media.Playback.MediaPlaybackState;

namespace ClipFit.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Saved to synchronously whenever the theme or language setting changes, so each change is on
    /// disk before it is applied.
    /// </summary>
    private readonly SettingsStore _settingsStore = new();
    /// <summary>
    /// Read by hotkey registration and the hotkey button labels, so in the constructor those calls
    /// come after LoadSettings.
    /// </summary>
    private AppSettings _appSettings = new();
    /// <summary>
    /// OnAudioDevicesChanged uses its Audio playback and microphone ids to reselect devices after
    /// the lists are rebuilt.
    /// </summary>
    private readonly RecordingSettings _recordingSettings = new();
    /// <summary>
    /// Starts true. OnAudioDevicesChanged raises it while it refills the device combos and then
    /// restores the value it found, so the flag marks selection changes made by code.
    /// </summary>
    private bool _initializing = true;

    /// <summary>
    /// CanCloseNowAsync reads the active voiceover stop delegate and the project's dirty flag from
    /// this session.
    /// </summary>
    private readonly ClipFit.App.Models.Editing.EditorSession _editorSession = new();
    /// <summary>
    /// Its MediaEnded handler is attached in the constructor, and the player is disposed in
    /// OnMainWindowClosed.
    /// </summary>
    private readonly Windows.Media.Playback.MediaPlayer _lastRecordingPlayer = new();

    private List<TimeSpan> _lastRecordingPartVirtualStarts = [];

    private Task _pendingCorrection = Task.CompletedTask;

    /// <summary>
    /// Order matters here: the combos are filled before settings are loaded, and settings are
    /// loaded before hotkeys are registered and labelled.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // Captured on the UI thread so hotkey, device and media callbacks can be marshalled back
        // with TryEnqueue before they touch controls.
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        // The window handle is passed to GlobalHotkeyService below.
        _hwnd = WindowInterop.GetHwnd(this);

        Title = "ClipFit";
        TitleBarTheming.ApplyDark(this);
        WindowInterop.SetMinimumSize(this, 760, 560);
        WindowInterop.SetWindowIcon(this, WindowInterop.AppIconPath);
        // The combos get their item lists before LoadSettings runs.
        PopulateCombos();
        LoadSettings();
        // Every label is set again when the language changes (see OnLanguageSettingChanged).
        Loc.LanguageChanged += OnAppLanguageChanged;

        // Created after LoadSettings because RegisterConfiguredHotkeys and
        // UpdateHotkeyButtonLabels read _appSettings.
        _hotkeyService = new GlobalHotkeyService(_hwnd);
        _hotkeyService.HotkeyPressed += OnGlobalHotkeyPressed;
        RegisterConfiguredHotkeys();
        UpdateHotkeyButtonLabels();
        _audioDeviceChangeNotifier = new AudioDeviceChangeNotifier();
        _audioDeviceChangeNotifier.DevicesChanged += OnAudioDevicesChanged;

        LastRecordingPlayerElement.SetMediaPlayer(_lastRecordingPlayer);
        // While it runs, this timer ticks every 200 ms. The MediaEnded handler below stops it.
        _lastRecordingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _lastRecordingTimer.Tick += OnLastRecordingTimerTick;
        // MediaEnded is queued onto the dispatcher because the handler updates the button, slider
        // and position text.
        _lastRecordingPlayer.MediaEnded += (_, _) => _dispatcherQueue.TryEnqueue(() =>
        {
            _lastRecordingEnded = true;
            LastRecordingPlayPauseButton.Content = ClipFit.App.Services.Localization.Loc.T("Recorder.Completed.Play");
            _lastRecordingTimer.Stop();
            var session = _lastRecordingPlayer.PlaybackSession;
            // The session's total duration is used when it is positive; otherwise the player's
            // NaturalDuration is used. For example, a 90 s total gives 90 s, while a null or zero
            // total falls back to the player's value.
            var dur = _lastRecordingSession?.TotalDuration is { } d && d > TimeSpan.Zero ? d : session.NaturalDuration;
            if (dur > TimeSpan.Zero)
            {
                // The flag is raised only while code sets the slider, so this end-of-media update
                // can be told apart from a user seek.
                _suppressLastRecordingSeekEvent = true;
                LastRecordingSeekSlider.Value = 1000;
                _suppressLastRecordingSeekEvent = false;
            }
            // Position and duration are both set to the end, so the text shows the full length as
            // played.
            LastRecordingPositionText.Text = SessionPlaybackStatusText(dur, dur, WindowsMediaPlaybackState.None);
        });

        _appWindow = WindowInterop.GetAppWindow(this);
        // Closing is hooked only when an AppWindow is found. Without it, no close confirmation
        // runs.
        if (_appWindow is not null) _appWindow.Closing += OnAppWindowClosing;
        Closed += OnMainWindowClosed;
    }

    /// <summary>
    /// Every close that is not yet approved is cancelled. A second request that arrives while a
    /// confirmation is open is dropped rather than starting another prompt.
    /// </summary>
    private void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_closeApproved) return;

        args.Cancel = true;
        if (_closeConfirmationInProgress) return;

        // The task is not awaited, because Closing must return before the prompts can show.
        _ = HandleCloseRequestAsync();
    }

    private async Task HandleCloseRequestAsync()
    {
        // The flag is cleared in finally, so a prompt that throws still lets later close attempts
        // through.
        _closeConfirmationInProgress = true;
        try
        {
            if (await CanCloseNowAsync())
            {
                // Approval is set before Close() so the Closing event that Close() raises passes
                // straight through the check in OnAppWindowClosing.
                _closeApproved = true;
                await CloseApprovedWindowAsync();
            }
        }
        finally
        {
            _closeConfirmationInProgress = false;
        }
    }

    private async Task CloseApprovedWindowAsync()
    {
        // Close() is tried up to 5 times, 30 ms apart; a COMException on any attempt is caught,
        // so the approval below is withdrawn even when the fifth fails too.
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                Close();
                return;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                await Task.Delay(30);
            }
        }

        // Approval is withdrawn after five failures, so the next close request goes through the
        // confirmations again.
        _closeApproved = false;
    }

    /// <summary>
    /// Checks run in order: active or paused recording, an unfinished split task, a running
    /// voiceover, then a dirty project. Declining any prompt returns false at once, so a user who
    /// keeps recording is never asked about unsaved edits.
    /// </summary>
    private async Task<bool> CanCloseNowAsync()
    {
        if (_activeSession?.State is RecordingState.Recording or RecordingState.Paused)
        {
            if (!await ConfirmCloseWhileRecordingAsync()) return false;
        }

        if (_splitTask is { IsCompleted: false })
        {
            if (!await ConfirmCloseWhileSplitRunningAsync()) return false;
        }

        // A non-null delegate means a voiceover recording is running. It is handed to the prompt
        // so the recording can be stopped there.
        var stopVoiceover = _editorSession.StopActiveVoiceoverRecordingAsync;
        if (stopVoiceover is not null)
        {
            if (!await ConfirmCloseWhileVoiceoverAsync(stopVoiceover)) return false;
        }

        if (_editorSession.Project is { IsDirty: true })
        {
            var decision = await UnsavedChangesPrompt.HandleAsync(_editorSession, this, Content.XamlRoot,
                Loc.T("Dialogs.UnsavedChanges.ClosingClipFit"));
            // Only Cancelled blocks the close; any other decision lets it proceed.
            if (decision == UnsavedChangesDecision.Cancelled) return false;
        }

        return true;
    }

    /// <summary>
    /// Runs once the close has gone through. It stops the timer, disposes the player, hotkey
    /// service and device notifier, and nulls the service fields.
    /// </summary>
    private void OnMainWindowClosed(object sender, WindowEventArgs args)
    {
        _lastRecordingTimer?.Stop();
        _lastRecordingPlayer.Dispose();

        _hotkeyService?.Dispose();
        _hotkeyService = null;
        _audioDeviceChangeNotifier?.Dispose();
        _audioDeviceChangeNotifier = null;

        if (_popoutWindow is not null)
        {
            // The handler is detached before the pop-out closes, so its Returned event no longer
            // reaches this window during shutdown.
            _popoutWindow.Returned -= OnEditorReturned;
            _popoutWindow.Close();
        }
    }

    /// <summary>
    /// Each hotkey is registered when enabled and unregistered when disabled. A failed registration
    /// is only logged and the other hotkey is still processed.
    /// </summary>
    private void RegisterConfiguredHotkeys()
    {
        if (_hotkeyService is null) return;

        // Hotkey id 1: Start/Stop.
        if (_appSettings.StartStopHotkeyEnabled)
        {
            if (!_hotkeyService.TryRegister(StartStopHotkeyId,
                    _appSettings.StartStopHotkeyModifiers, _appSettings.StartStopHotkeyVirtualKey))
            {
                Diagnostics.Log(
                    $"Could not register Start/Stop hotkey ({_appSettings.StartStopHotkeyModifiers}/{_appSettings.StartStopHotkeyVirtualKey}) — likely already in use by another program.");
            }
        }
        else
        {
            _hotkeyService.Unregister(StartStopHotkeyId);
        }

        // Hotkey id 2: Pause/Resume.
        if (_appSettings.PauseResumeHotkeyEnabled)
        {
            if (!_hotkeyService.TryRegister(PauseResumeHotkeyId,
                    _appSettings.PauseResumeHotkeyModifiers, _appSettings.PauseResumeHotkeyVirtualKey))
            {
                Diagnostics.Log(
                    $"Could not register Pause/Resume hotkey ({_appSettings.PauseResumeHotkeyModifiers}/{_appSettings.PauseResumeHotkeyVirtualKey}) — likely already in use by another program.");
            }
        }
        else
        {
            _hotkeyService.Unregister(PauseResumeHotkeyId);
        }
    }

    /// <summary>
    /// Hops to the dispatcher before touching any UI.
    /// </summary>
    private void OnGlobalHotkeyPressed(object? sender, HotkeyEventArgs e)
    {
        // The hotkey id chooses the handler: ids other than Start/Stop and Pause/Resume are
        // ignored.
        _dispatcherQueue.TryEnqueue(() =>
        {
            if (e.Id == StartStopHotkeyId) HandleStartStopHotkey();
            else if (e.Id == PauseResumeHotkeyId) HandlePauseResumeHotkey();
        });
    }

    private void HandleStartStopHotkey()
    {
        var state = _activeSession?.State;
        if (state is RecordingState.Finalizing or RecordingState.Failed) return; // in-flight/terminal — ignore
        // With no session the state is null, so the else branch starts a new recording.
        if (state is RecordingState.Recording or RecordingState.Paused)
        {
            // The click handlers are reused with fresh event args, so the hotkey behaves like
            // pressing the button.
            OnStopClick(this, new RoutedEventArgs());
        }
        else
        {
            OnStartClick(this, new RoutedEventArgs());
        }
    }

    private void HandlePauseResumeHotkey()
    {
        // The Pause button's enabled state serves as the check that pausing or resuming is
        // currently allowed.
        if (_activeSession is null || !PauseButton.IsEnabled) return; // nothing recording
        OnPauseClick(this, new RoutedEventArgs());
    }

    private void SetRecorderVisualState(RecorderVisualState state)
    {
        _currentRecorderVisualState = state;
        // The dashboard elements are null-checked before use; the recorder elements below are used
        // directly.
        if (DashboardAudioSystemText is not null)
        {
            RefreshDashboardAudioSources();
        }

        if (DashboardRecentViewButton is not null)
        {
            // The recent-recording view is blocked while a recording is running or paused.
            DashboardRecentViewButton.IsEnabled = state != RecorderVisualState.Recording &&
                                                  state != RecorderVisualState.Paused;
        }

        // Completed shows the last-recording panel in place of the live ring row; every other
        // state shows the ring.
        LiveRingRow.Visibility = state == RecorderVisualState.Completed ? Visibility.Collapsed : Visibility.Visible;
        LastRecordingPanel.Visibility = state == RecorderVisualState.Completed
            ? Visibility.Visible
            : Visibility.Collapsed;

        switch (state)
        {
            case RecorderVisualState.Idle:
                StateText.Text = Loc.T("Recorder.Stage.ReadyToRecord");
                StateText.Foreground = AppBrush("ClipFitTextPrimaryBrush");
                RecordingIndicatorDot.Visibility = Visibility.Collapsed;
                IdleHintText.Visibility = Visibility.Visible;
                TimerText.Foreground = AppBrush("ClipFitAccentBrush");
                StartStopButton.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
                break;
            case RecorderVisualState.Recording:
                StateText.Text = Loc.T("Recorder.Stage.StateRecording");
                StateText.Foreground = AppBrush("ClipFitRecordingBrush");
                RecordingIndicatorDot.Visibility = Visibility.Visible;
                IdleHintText.Visibility = Visibility.Collapsed;
                TimerText.Foreground = AppBrush("ClipFitTextPrimaryBrush");
                StartStopButton.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["DangerButtonStyle"];
                break;
            case RecorderVisualState.Paused:
                StateText.Text = Loc.T("Recorder.Stage.StatePaused");
                StateText.Foreground = AppBrush("ClipFitAccentBrush");
                RecordingIndicatorDot.Visibility = Visibility.Collapsed;
                IdleHintText.Visibility = Visibility.Collapsed;
                TimerText.Foreground = AppBrush("ClipFitAccentBrush");
                StartStopButton.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["DangerButtonStyle"];
                break;
            case RecorderVisualState.Completed:
                StateText.Text = Loc.T("Recorder.Stage.StateCompleted");
                StateText.Foreground = AppBrush("ClipFitSuccessBrush");
                RecordingIndicatorDot.Visibility = Visibility.Collapsed;
                IdleHintText.Visibility = Visibility.Collapsed;
                TimerText.Foreground = AppBrush("ClipFitSuccessBrush");
                StartStopButton.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
                break;
        }
    }

    /// <summary>
    /// Same clockwise convention as WinUI/XAML (angles increase clockwise).
    /// The recording ring starts at the top (-90°, i.e. 12 o'clock).
    /// </summary>
    private static Windows.Foundation.Point PointOnRing(double angleDegrees)
    {
        // Degrees are converted to radians for Cos and Sin. For example, -90 gives cos 0 and sin
        // -1, which is the point (RingCenter, RingCenter - RingRadius), the top of the ring; 0
        // gives the rightmost point.
        var radians = angleDegrees * Math.PI / 180.0;
        return new Windows.Foundation.Point(
            RingCenter + (RingRadius * Math.Cos(radians)),
            RingCenter + (RingRadius * Math.Sin(radians)));
    }

    /// <summary>
    /// <paramref name="fraction"/> is 0..1, measured clockwise from 12 o'clock.
    /// </summary>
    private void UpdateRecorderRingArc(double fraction)
    {
        // Out-of-range fractions are clamped, and anything at or below 0.001 removes the arc
        // entirely.
        fraction = Math.Clamp(fraction, 0.0, 1.0);
        if (fraction <= 0.001)
        {
            RecorderRingArc.Data = null;
            return;
        }

        // The sweep is capped at 0.9985 × 360 = 359.46°, because at a full 360° the start and end
        // points coincide and an arc segment between equal points draws nothing. For example, 0.5
        // gives 180° ending at the bottom with IsLargeArc false, and 0.75 gives 270° with
        // IsLargeArc true.
        var sweepAngle = Math.Min(fraction, 0.9985) * 360.0;
        var start = PointOnRing(-90);
        var end = PointOnRing(-90 + sweepAngle);

        var figure = new PathFigure
        {
            StartPoint = start,
            IsClosed = false
        };
        figure.Segments.Add(new ArcSegment
        {
            Point = end,
            Size = new Windows.Foundation.Size(RingRadius, RingRadius),
            SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = sweepAngle > 180
        });

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        RecorderRingArc.Data = geometry;
    }

    private void ClearRecorderRingArc() => UpdateRecorderRingArc(0);

    private void StartRingGlowPulse()
    {
        // This guard stops a second pulse from starting while one already runs.
        if (_ringPulseStoryboard is not null) return;
        // Opacity swings from 0.25 to 0.65 over 1.2 s and back, giving a 2.4 s cycle that repeats
        // until StopRingGlowPulse.
        var pulse = new DoubleAnimation
        {
            From = 0.25,
            To = 0.65,
            Duration = new Duration(TimeSpan.FromSeconds(1.2)),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = new SineEase()
        };
        Storyboard.SetTarget(pulse, RecorderRingGlow);
        Storyboard.SetTargetProperty(pulse, "Opacity");

        var storyboard = new Storyboard();
        storyboard.Children.Add(pulse);
        storyboard.Begin();
        _ringPulseStoryboard = storyboard;
    }

    private void StopRingGlowPulse()
    {
        _ringPulseStoryboard?.Stop();
        _ringPulseStoryboard = null;
        // After the storyboard stops, the glow is set to a fixed 0.5 opacity.
        RecorderRingGlow.Opacity = 0.5;
    }

    /// <summary>
    /// If no pulse has been started, pause and resume do nothing.
    /// </summary>
    private void PauseRingGlowPulse() => _ringPulseStoryboard?.Pause();
    private void ResumeRingGlowPulse() => _ringPulseStoryboard?.Resume();

    private void UpdateHotkeyButtonLabels()
    {
        var startStop = new HotkeyBinding
        {
            Enabled = _appSettings.StartStopHotkeyEnabled,
            Modifiers = _appSettings.StartStopHotkeyModifiers,
            VirtualKey = _appSettings.StartStopHotkeyVirtualKey
        };
        var pauseResume = new HotkeyBinding
        {
            Enabled = _appSettings.PauseResumeHotkeyEnabled,
            Modifiers = _appSettings.PauseResumeHotkeyModifiers,
            VirtualKey = _appSettings.PauseResumeHotkeyVirtualKey
        };

        // Paused counts as recording, so the button reads Stop while paused and Pause reads
        // Resume.
        var isRecording = _activeSession?.State is RecordingState.Recording or RecordingState.Paused;
        var isPaused = _activeSession?.State == RecordingState.Paused;

        // The key combination is appended in parentheses only when that hotkey is enabled.
        var startStopSuffix = startStop.Enabled ? $" ({startStop.DisplayText()})" : string.Empty;
        var pauseSuffix = pauseResume.Enabled ? $" ({pauseResume.DisplayText()})" : string.Empty;

        // A TextBlock with character ellipsis trims a long label plus hotkey suffix instead of
        // overflowing the button.
        StartStopButton.Content = new TextBlock
        {
            Text = (isRecording ? "Stop Recording" : "Start Recording") + startStopSuffix,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center
        };
        PauseButton.Content = (isPaused ? "Resume" : "Pause") + pauseSuffix;
    }

    private void OnRecorderPageSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Always fill the recorder's viewport height at minimum, then let the
        // grid grow naturally (plus ScrollViewer scrolling) if that's not enough.
        RecorderContentGrid.MinHeight = RecorderPage.ViewportHeight;
    }

    private async void OnRootGridLoaded(object sender, RoutedEventArgs e)
    {
        // The flag is set before the first await, so if Loaded fires again during the awaits, the
        // first-run work is not repeated.
        if (_didFirstRunCheck) return;
        _didFirstRunCheck = true;

        try
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon", "ClipFit_App_Icon_256.png");
            BrandLogoImage.Source = new BitmapImage(new Uri(iconPath));
        }
        catch (Exception ex)
        {
            // A failure to load the logo is logged and startup continues.
            AppendToCrashLog("Couldn't load the ClipFit brand icon", ex);
        }

        try
        {
            // The first-run flag is the inverse of FirstRunCompleted. forcePrompt false leaves it
            // to the picker whether to show at all.
            await ShowSaveFolderPickerAsync(forcePrompt: false, isFirstRun: !_appSettings.FirstRunCompleted);
        }
        catch (Exception ex)
        {
            AppendToCrashLog("Couldn't show the first-run folder picker", ex);
        }

        // The audio notice is shown once and then cleared, so it does not appear again.
        if (_pendingAudioDefaultNotice is { } audioNotice)
        {
            _pendingAudioDefaultNotice = null;
            WarningText.Text = audioNotice;
            WarningText.Visibility = Visibility.Visible;
        }

        if (TryResolvePreferredSource(out var missing))
        {
            StatusText.Text = string.Empty;
        }
        else
        {
            // The missing-source warning appears only when a source name is known and the
            // preferred kind is Application or Display.
            if (missing is not null && _appSettings.PreferredCaptureKind is "Application" or "Display")
            {
                ShowMissingSourceWarning(missing, false);
            }
        }
    }

    /// <summary>
    /// Only appends to crash.log under LocalApplicationData; nothing is shown. Only IOException is
    /// swallowed.
    /// </summary>
    private static void AppendToCrashLog(string context, Exception ex)
    {
        // Each entry is a local timestamp in round-trip "O" format, the context, the exception
        // text and a blank line.
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClipFit");
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "crash.log"), $"{DateTime.Now:O} {context}\n{ex}\n\n");
        }
        catch (IOException)
        {
            // Never let the error logger itself crash the app.
        }
    }

    private void PopulateCombos()
    {
        SizeLimitCombo.ItemsSource = SizeLimitOption.Presets;
        DurationCombo.ItemsSource = DurationOption.Presets;
        ResolutionCombo.ItemsSource = new[]
            { VideoResolution.P720, VideoResolution.P1080, VideoResolution.P1440, VideoResolution.P2160 };
        FrameRateCombo.ItemsSource = new[] { FrameRateOption.Fps15, FrameRateOption.Fps30, FrameRateOption.Fps60 };
        QualityCombo.ItemsSource = new[]
            { QualityMode.Low, QualityMode.Balanced, QualityMode.High, QualityMode.Smart };
        AudioModeCombo.ItemsSource = new[]
            { AudioMode.NoAudio, AudioMode.SystemAudio, AudioMode.Microphone, AudioMode.Both };

        // The device lists are filled here so they exist before LoadSettings selects the saved
        // devices.
        RefreshAudioDeviceLists();
    }

    private void RefreshAudioDeviceLists()
    {
        try
        {
            // The playback list gets a follow-default entry at index 0. Its label names the
            // current default device, or says none was detected.
            var playbackDevices = AudioDeviceCatalog.GetPlaybackDevices();
            var defaultName = AudioDeviceCatalog.TryGetDefaultDeviceName(NAudio.CoreAudioApi.DataFlow.Render);
            var followDefaultLabel = defaultName is not null
                ? $"Follow Windows default (currently: {defaultName})"
                : "Follow Windows default (no playback device detected)";
            // FollowDefaultDeviceId is the id stored when the user follows the Windows default
            // instead of a fixed device.
            playbackDevices.Insert(0, new AudioDeviceInfo(FollowDefaultDeviceId, followDefaultLabel));
            PlaybackDeviceCombo.ItemsSource = playbackDevices;

            MicrophoneDeviceCombo.ItemsSource = AudioDeviceCatalog.GetCaptureDevices();
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            // Only COM and InvalidOperation errors are caught and logged; the combos then keep
            // whatever items they had.
            AppendToCrashLog("Couldn't enumerate audio devices", ex);
        }
    }

    /// <summary>
    /// Re-enumerates the device lists when a device is plugged in or removed and
    /// re-selects the configured playback and microphone devices.
    /// </summary>
    private void OnAudioDevicesChanged(object? sender, EventArgs e)
    {
        // Queued onto the dispatcher because the notifier may raise this off the UI thread.
        _dispatcherQueue.TryEnqueue(() =>
        {
            // The caller's value is saved and restored, so a refresh during startup leaves
            // _initializing true.
            var wasInitializing = _initializing;
            _initializing = true;
            try
            {
                RefreshAudioDeviceLists();
                SelectAudioDeviceOrWarn(PlaybackDeviceCombo, _recordingSettings.Audio.PlaybackDeviceId,
                    ClipFit.App.Services.Localization.Loc.T("Recorder.Audio.RoleLabelPlaybackDevice"));
                SelectAudioDeviceOrWarn(MicrophoneDeviceCombo, _recordingSettings.Audio.MicrophoneDeviceId,
                    ClipFit.App.Services.Localization.Loc.T("Recorder.Audio.RoleLabelMicrophone"));
            }
            finally
            {
                _initializing = wasInitializing;
            }

            // Runs after the flag is restored, so the dashboard reflects the reselected devices.
            RefreshDashboardAudioSources();
        });
    }

    /// <summary>
    /// Every time a device dropdown opens, the lists are rebuilt, so they are current even if a
    /// change notice was missed.
    /// </summary>
    private void OnAudioDeviceDropDownOpened(object sender, object e)
    {
        OnAudioDevicesChanged(sender, EventArgs.Empty);
    }

    /// <summary>
    /// Persists the chosen theme immediately, then applies it live.
    /// </summary>
    private void OnThemeSettingChanged(AppTheme theme)
    {
        // The theme is stored by its enum name.
        _appSettings.Theme = theme.ToString();
        _settingsStore.Save(_appSettings);

        ApplyTheme(theme);
    }

    private void ApplyTheme(AppTheme theme)
    {
        if (Content is FrameworkElement root)
        {
            // Light maps to Light; every other theme value maps to Dark.
            root.RequestedTheme = theme == AppTheme.Light ? ElementTheme.Light : ElementTheme.Dark;
        }

        TitleBarTheming.Apply(this, theme);
        _popoutWindow?.ApplyTheme(theme);
        // The active nav button is set again after the theme changes, choosing Editor when the
        // editor host is visible and Recorder otherwise.
        SetActiveNav(EditorHost.Visibility == Visibility.Visible ? EditorNavButton : RecorderNavButton);
    }

    /// <summary>
    /// Persists the chosen language immediately, then applies it through
    /// <see cref="Loc.SetLanguage"/>.
    /// </summary>
    private void OnLanguageSettingChanged(string languageTag)
    {
        // The tag is saved before SetLanguage, so the choice persists even if applying it fails.
        _appSettings.Language = languageTag;
        _settingsStore.Save(_appSettings);
        Loc.SetLanguage(languageTag);
    }
}
