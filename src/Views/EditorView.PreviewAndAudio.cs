/*
 * Builds and drives the editor's preview player and its audio controls from the edited project.
 * The constructor wires player events, colour swatches, a 100 ms UI timer and a root key handler;
 * Detach undoes the player, timer and language subscriptions. RebuildPreviewComposition turns the
 * project's segments, microphone track and voiceover takes into a fresh MediaComposition, then
 * leaves a pending position and play state that OnMediaOpened applies once the new source opens.
 * Audio and voiceover rows are regenerated from project state. Voiceover recording keeps its
 * recorder and temp path in fields, which StopVoiceoverRecordingAsync clears before it saves the
 * take and rebuilds the preview at the anchor position.
 */
using ClipFit.App.Models.Editing;
using ClipFit.App.Services;
using ClipFit.App.Services.Localization;
using ClipFit.App.Services.Settings;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System.Text.Json;
using Windows.Storage;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Editing;
using Windows.Media.Playback;
using Windows.System;
using Windows.UI.Core;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;

namespace ClipFit.App.Views;

public sealed partial class EditorView : UserControl
{
    public EditorView(EditorSession session)
    {
        InitializeComponent();

        _session = session;
        _settingsStore = new SettingsStore();

        // Captures the UI thread's queue. Player events and recorder failures are marshalled back
        // through it, so the view must be constructed on the UI thread.
        _dispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        ApplyLanguage();
        Loc.LanguageChanged += OnLanguageChanged;

        // Stroke thickness ranges from 1 to 12, starting at 4.
        ThicknessSlider.Minimum = 1;
        ThicknessSlider.Maximum = 12;
        ThicknessSlider.Value = 4;

        Player.SetMediaPlayer(_mediaPlayer);
        _mediaPlayer.MediaOpened += OnMediaOpened;
        _mediaPlayer.MediaEnded += OnMediaEnded;
        // Passes false when there is no PlaybackSession, because a null state never equals
        // Playing.
        SetPlayPauseLabel(_mediaPlayer.PlaybackSession?.PlaybackState == MediaPlaybackState.Playing);
        UpdateToolButtonStates();

        // Adds one rounded 22x22 swatch per preset colour. Only the swatch matching _selectedColor
        // gets a 2 px white outline. Each click handler captures its own hex, since a foreach
        // variable is fresh on every iteration.
        foreach (var hex in PresetColors)
        {
            var swatch = new Rectangle
            {
                Width = 22,
                Height = 22,
                RadiusX = 6,
                RadiusY = 6,
                Fill = new SolidColorBrush(ColorFromHex(hex)),
                Tag = hex,
                Stroke = new SolidColorBrush(Colors.White),
                StrokeThickness = _selectedColor == hex ? 2 : 0
            };
            swatch.PointerPressed += (_, __) => SelectColor(hex);
            ColorSwatches.Children.Add(swatch);
        }

        // Ten ticks per second drive OnUiTimerTick until Detach stops the timer.
        _uiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _uiTimer.Tick += OnUiTimerTick;
        _uiTimer.Start();

        // handledEventsToo makes the shortcuts fire even when a child control such as a slider has
        // already marked the key as handled.
        RootGrid.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnGlobalKeyDown), handledEventsToo: true);

        RootGrid.Loaded += OnRootLoaded;
        RootGrid.ActualThemeChanged += OnThemeChanged;

        SyncSelectionUi();
    }

    public void FocusDefaultControl()
    {
        SelectToolButton.Focus(FocusState.Programmatic);
        // Focus is set now and again at low priority. The queued call runs after higher-priority
        // pending work, so focus is repeated if the first call did not stick.
        _dispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => SelectToolButton.Focus(FocusState.Programmatic));
    }

    /// <summary>
    /// When a project is already loaded, resyncs the source name, seek range, audio tracks and
    /// playhead with the player's current state.
    /// </summary>
    private void RestoreFromSessionIfNeeded()
    {
        if (_project is null)
        {
            return;
        }

        // Only the display text and the controls are resynced here; the player source is not
        // rebuilt.
        SourceNameText.Text = _session.OpenFileDisplayText ?? string.Empty;
        EmptyPreviewState.Visibility = Visibility.Collapsed;
        // The seek slider works in milliseconds of the edited duration, not the source duration.
        SeekSlider.Maximum = _project.EditedDuration.TotalMilliseconds;
        RefreshAudioTracksPanel();

        var position = _mediaPlayer.PlaybackSession?.Position ?? TimeSpan.Zero;
        SetPlayPauseLabel(_mediaPlayer.PlaybackSession?.PlaybackState == MediaPlaybackState.Playing);
        SyncSelectionUi();
        RenderPlayhead(position);
        RenderAnnotationOverlay(position);
        RenderAnnotationTimelinePlayhead(position);
    }

    public void Detach()
    {
        // Detaching the player from Player and stopping the timer ends the callbacks into this
        // view from those two sources.
        _mediaPlayer.MediaOpened -= OnMediaOpened;
        _mediaPlayer.MediaEnded -= OnMediaEnded;
        Player.SetMediaPlayer(null);
        _uiTimer.Stop();
        _uiTimer.Tick -= OnUiTimerTick;
        Loc.LanguageChanged -= OnLanguageChanged;
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // After the texts change, both timelines are re-rendered so they redraw with the current
        // language.
        ApplyLanguage();
        RenderTimeline();
        RenderAnnotationTimeline();
    }

    private void OnPopOutClick(object sender, RoutedEventArgs e) => PopOutRequested?.Invoke(this, EventArgs.Empty);

    private void OnGlobalKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // While a text-entry control has focus, its keys are left alone and no shortcut fires.
        var focused = FocusManager.GetFocusedElement(XamlRoot);
        if (focused is TextBox or NumberBox or PasswordBox or RichEditBox)
        {
            return;
        }

        // The Ctrl state is read from the thread's keyboard source rather than from the event
        // arguments.
        var ctrl = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down);

        if (ctrl && e.Key == VirtualKey.Z)
        {
            OnUndoClick(sender, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        if (ctrl && e.Key == VirtualKey.Y)
        {
            OnRedoClick(sender, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        // An annotation selection takes priority over a segment selection. With neither selected,
        // the key is left unhandled, and the else-if branches are not tried.
        if (e.Key == VirtualKey.Back || e.Key == VirtualKey.Delete)
        {
            if (_selectedAnnotation is not null)
            {
                DeleteSelectedAnnotation();
                e.Handled = true;
                return;
            }
            if (_selectedSegment is not null)
            {
                DeleteSelectedSegment();
                e.Handled = true;
                return;
            }
        }
        else if (e.Key == VirtualKey.Space && focused is not ButtonBase)
        {
            OnPlayPauseClick(sender, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        else if (e.Key == VirtualKey.Escape)
        {
            // Escape clears the selection, trim and both drag modes, then redraws the timeline,
            // the annotation timeline and the overlay at the current position.
            _selectedSegment = null;
            _selectedAnnotation = null;
            _trimmingSegment = null;
            _canvasDragMode = CanvasDragMode.None;
            _annotationDragMode = TimelineDragMode.None;
            SyncSelectionUi();
            RenderTimeline();
            RenderAnnotationTimeline();
            RenderAnnotationOverlay(_mediaPlayer.PlaybackSession?.Position ?? TimeSpan.Zero);
            e.Handled = true;
        }
    }

    private void OnMediaOpened(MediaPlayer sender, object args)
    {
        // The handler's work is queued onto the UI thread because it touches controls and the
        // pending fields that RebuildPreviewComposition sets.
        _dispatcherQueue.TryEnqueue(() =>
        {
            if (sender.PlaybackSession is null)
            {
                return;
            }

            // These pending values are set just before a new source is assigned. They are consumed
            // once here and cleared, so a later open does not reapply them.
            if (_pendingRestorePosition is { } restorePosition)
            {
                // Clamp to the new edited duration: preview rebuilds can be triggered by edits that
                // shrink the composition.
                sender.PlaybackSession.Position = ClampEditedTime(restorePosition);
            }

            _pendingRestorePosition = null;

            if (_pendingAutoPlay)
            {
                sender.Play();
            }

            // The label follows the auto-play decision. The flag is then reset so later opens do
            // not start playing on their own.
            SetPlayPauseLabel(_pendingAutoPlay);
            _pendingAutoPlay = false;
        });
    }

    /// <summary>Clamps an editor-timeline time to [0, EditedDuration]. Returns zero when there's no project.</summary>
    private TimeSpan ClampEditedTime(TimeSpan t)
    {
        // Example with EditedDuration 10 s: -2 s gives 0, 12 s gives 10 s, and 4 s stays 4 s.
        if (_project is null)
        {
            return TimeSpan.Zero;
        }

        var max = _project.EditedDuration;
        if (t < TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        return t > max ? max : t;
    }

    /// <summary>
    /// Requires a project plus either the single master clip or the per-path clip map. A null
    /// restorePosition means no seek after reopening, and a null autoPlay keeps the current play
    /// state.
    /// </summary>
    private void RebuildPreviewComposition(TimeSpan? restorePosition = null, bool? autoPlay = null)
    {
        if (_project is null || (_masterClip is null && _masterClipsByPath is null))
        {
            return;
        }

        // == binds tighter than ??, so this reads autoPlay ?? (state == Playing).
        var willPlay = autoPlay ?? _mediaPlayer.PlaybackSession?.PlaybackState == MediaPlaybackState.Playing;

        var composition = new MediaComposition();
        var compositionTime = TimeSpan.Zero;

        foreach (var segment in _project.Segments)
        {
            MediaClip sourceClip;
            TimeSpan vSourceStart;
            TimeSpan vSourceDuration;

            // In multi-part mode the file is chosen by segment.Start alone. That part's virtual
            // start and duration convert segment times into the file's local times.
            if (_project.SourceParts is not null && _masterClipsByPath is not null)
            {
                var part = _project.ResolvePart(segment.Start);
                sourceClip = _masterClipsByPath[part.Path];
                vSourceStart = part.VirtualStart;
                vSourceDuration = part.Duration;
            }
            else
            {
                sourceClip = _masterClip!;
                vSourceStart = TimeSpan.Zero;
                vSourceDuration = _project.SourceDuration;
            }

            // Example: a part with VirtualStart 30 s and Duration 60 s, and a segment from 40 to
            // 55 s, give a local trim of 10 to 25 s. TrimTimeFromEnd is then 60 − 25 = 35 s, so
            // the clip plays 15 s.
            var localTrimStart = segment.Start - vSourceStart;
            var localTrimEnd = segment.End - vSourceStart;

            // Each composition entry gets its own clone of the source clip with its own trim points.
            var clone = sourceClip.Clone();
            clone.TrimTimeFromStart = localTrimStart;
            clone.TrimTimeFromEnd = vSourceDuration - localTrimEnd;
            // The first embedded track plays through the clip itself, at track 0's effective
            // volume.
            if (_project.EmbeddedAudioTrackCount >= 1 && clone.EmbeddedAudioTracks.Count >= 1)
            {
                clone.SelectedEmbeddedAudioTrackIndex = 0;
                clone.Volume = _project.EffectiveVolume(0);
            }

            composition.Clips.Add(clone);

            // The second embedded track becomes a background track with the same trims. It is
            // delayed to compositionTime so it lines up with where this segment lands in the
            // output.
            if (_project.EmbeddedAudioTrackCount >= 2 && sourceClip.EmbeddedAudioTracks.Count >= 2)
            {
                var microphoneTrack = BackgroundAudioTrack.CreateFromEmbeddedAudioTrack(sourceClip.EmbeddedAudioTracks[1]);
                microphoneTrack.TrimTimeFromStart = localTrimStart;
                microphoneTrack.TrimTimeFromEnd = vSourceDuration - localTrimEnd;
                microphoneTrack.Delay = compositionTime;
                microphoneTrack.Volume = _project.EffectiveVolume(1);
                composition.BackgroundAudioTracks.Add(microphoneTrack);
            }

            // Each voiceover take overlapping this segment is mixed in as its own background audio
            // track, on top of the original/microphone track.
            var editedStart = compositionTime;
            var editedEnd = compositionTime + segment.Duration;
            foreach (var take in _project.VoiceoverTakes)
            {
                // Takes with no loaded clip, or with a clip that has no audio track, are skipped.
                if (!_session.VoiceoverClipsByTakeId.TryGetValue(take.Id, out var takeClip) || takeClip.EmbeddedAudioTracks.Count == 0)
                {
                    continue;
                }

                // Example: a take spanning 8–14 s with AssetStart 0, and a segment at 10–20 s,
                // overlap at 10–14 s. That gives assetStart 2 s, a duration of 4 s, a delay of 10
                // s, and TrimTimeFromEnd = OriginalDuration − 6 s. A take crossing several
                // segments yields one track per segment.
                var overlapStart = take.StartOffset > editedStart ? take.StartOffset : editedStart;
                var overlapEnd = take.EndOffset < editedEnd ? take.EndOffset : editedEnd;
                if (overlapEnd <= overlapStart)
                {
                    continue;
                }

                var assetStart = take.AssetStart + (overlapStart - take.StartOffset);
                var overlapDuration = overlapEnd - overlapStart;
                var voiceoverTrack = BackgroundAudioTrack.CreateFromEmbeddedAudioTrack(takeClip.EmbeddedAudioTracks[0]);
                voiceoverTrack.TrimTimeFromStart = assetStart;
                voiceoverTrack.TrimTimeFromEnd = takeClip.OriginalDuration - (assetStart + overlapDuration);
                voiceoverTrack.Delay = overlapStart;
                // A muted take is still added, just at volume 0.
                voiceoverTrack.Volume = take.Muted ? 0 : take.Volume;
                composition.BackgroundAudioTracks.Add(voiceoverTrack);
            }

            // After the loop, compositionTime equals the sum of all segment durations.
            compositionTime += segment.Duration;
        }

        // These are stored before the source is assigned, so OnMediaOpened can read them when the
        // new media opens.
        _pendingRestorePosition = restorePosition;
        _pendingAutoPlay = willPlay;

        // The preview is generated at the source size.
        _mediaPlayer.Source = MediaSource.CreateFromMediaStreamSource(composition.GeneratePreviewMediaStreamSource(_project.SourceWidth, _project.SourceHeight));
        // The slider maximum is refreshed because edits that triggered the rebuild may have
        // changed the edited duration.
        SeekSlider.Maximum = _project.EditedDuration.TotalMilliseconds;
        UpdateTrimDurationText();
    }

    // ---- Audio tracks ----

    private static string[] AudioTrackLabels => new[]
    {
        Loc.T("Editor.AudioTracks.SystemAudio"),
        Loc.T("Recorder.Audio.MicrophonePlaceholder")
    };

    /// <summary>
    /// Rows are rebuilt from scratch. The voiceover panel is refreshed first, even when the track
    /// card ends up hidden.
    /// </summary>
    private void RefreshAudioTracksPanel()
    {
        AudioTracksPanel.Children.Clear();
        RefreshVoiceoverTakesPanel();
        var trackCount = _project?.EmbeddedAudioTrackCount ?? 0;

        if (_project is null || trackCount <= 0)
        {
            AudioTracksCard.Visibility = Visibility.Collapsed;
            return;
        }

        AudioTracksCard.Visibility = Visibility.Visible;

        for (var i = 0; i < trackCount; i++)
        {
            var trackIndex = i;
            // A track index missing from AudioTracks is shown with the default edit. Volume
            // changes for such an index are ignored by the ValueChanged guard.
            var edit = trackIndex < _project.AudioTracks.Count ? _project.AudioTracks[trackIndex] : AudioTrackEdit.Default;
            // A lone track gets the single-track label; with two or more tracks, the label is
            // picked by index.
            var label = trackCount >= 2
                ? AudioTrackLabels[Math.Min(trackIndex, AudioTrackLabels.Length - 1)]
                : Loc.T("Editor.AudioTracks.SingleTrackLabel");

            var row = new StackPanel { Spacing = 4 };
            row.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12,
                Foreground = GetThemedBrush(this, "ClipFitTextSecondaryBrush")
            });

            var muteToggle = new ToggleSwitch
            {
                Header = Loc.T("Recorder.Audio.Mute"),
                OnContent = string.Empty,
                OffContent = string.Empty,
                IsOn = edit.Muted
            };

            var volumeSlider = new Slider
            {
                Minimum = 0,
                Maximum = 100,
                Value = Math.Round(edit.Volume * 100),
                IsEnabled = !edit.Muted
            };

            muteToggle.Toggled += (_, __) =>
            {
                if (_project is null)
                {
                    return;
                }

                _project.SetTrackMuted(trackIndex, muteToggle.IsOn);
                volumeSlider.IsEnabled = !muteToggle.IsOn;
                ScheduleAudioTrackPreviewRebuild();
            };

            // One undo entry per drag, not one per tick: the manual edit is opened once when the drag starts.
            var volumeTransactionOpen = false;
            // A press opens the edit before the first value change. A change with no press, such
            // as from the keyboard, opens one at that change, and the flag then stays set until a
            // pointer release.
            volumeSlider.PointerPressed += (_, __) =>
            {
                _project?.BeginManualEdit();
                volumeTransactionOpen = true;
            };
            volumeSlider.PointerReleased += (_, __) => volumeTransactionOpen = false;

            volumeSlider.ValueChanged += (_, args) =>
            {
                if (_project is null || trackIndex >= _project.AudioTracks.Count)
                {
                    return;
                }

                if (!volumeTransactionOpen)
                {
                    _project.BeginManualEdit();
                    volumeTransactionOpen = true;
                }

                var current = _project.AudioTracks[trackIndex];
                // The record entry is replaced with a copy whose volume is clamped to the range 0
                // to 1.
                _project.AudioTracks[trackIndex] = current with { Volume = Math.Clamp(args.NewValue / 100.0, 0.0, 1.0) };
                ScheduleAudioTrackPreviewRebuild();
            };

            row.Children.Add(muteToggle);
            row.Children.Add(volumeSlider);
            AudioTracksPanel.Children.Add(row);
        }
    }

    private void RefreshVoiceoverTakesPanel()
    {
        VoiceoverTakesPanel.Children.Clear();
        // Recording is allowed only when a project is loaded and no recording is in progress.
        RecordVoiceoverButton.IsEnabled = _project is not null && _voiceoverRecorder is null;

        if (_project is null)
        {
            return;
        }

        foreach (var take in _project.VoiceoverTakes.ToList())
        {
            var header = new TextBlock
            {
                Text = Loc.TF("Editor.Voiceover.TakeLabelFormat", FormatTime(take.StartOffset), FormatTime(take.AssetDuration)),
                FontSize = 12,
                Foreground = GetThemedBrush(this, "ClipFitTextSecondaryBrush")
            };

            var muteToggle = new ToggleSwitch
            {
                Header = Loc.T("Recorder.Audio.Mute"),
                OnContent = string.Empty,
                OffContent = string.Empty,
                IsOn = take.Muted
            };

            var volumeSlider = new Slider
            {
                Minimum = 0,
                Maximum = 100,
                Value = Math.Round(take.Volume * 100),
                IsEnabled = !take.Muted
            };

            var deleteButton = new Button
            {
                Content = Loc.T("Editor.Voiceover.DeleteTake"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = GetThemedBrush(this, "ClipFitSurfaceAltBrush"),
                Foreground = GetThemedBrush(this, "ClipFitTextPrimaryBrush")
            };

            // Each row's handlers capture that row's own take object and controls.
            muteToggle.Toggled += (_, __) =>
            {
                _project?.SetVoiceoverTakeMuted(take, muteToggle.IsOn);
                volumeSlider.IsEnabled = !muteToggle.IsOn;
                ScheduleAudioTrackPreviewRebuild();
            };

            var volumeTransactionOpen = false;
            volumeSlider.PointerPressed += (_, __) =>
            {
                _project?.BeginManualEdit();
                volumeTransactionOpen = true;
            };
            volumeSlider.PointerReleased += (_, __) => volumeTransactionOpen = false;

            volumeSlider.ValueChanged += (_, args) =>
            {
                if (_project is null)
                {
                    return;
                }

                if (!volumeTransactionOpen)
                {
                    _project.BeginManualEdit();
                    volumeTransactionOpen = true;
                }

                // The slider range of 0–100 maps to a take volume of 0.0–1.0.
                _project.SetVoiceoverTakeVolume(take, args.NewValue / 100.0);
                ScheduleAudioTrackPreviewRebuild();
            };

            deleteButton.Click += (_, __) =>
            {
                _project?.RemoveVoiceoverTake(take);
                // Deleting a take rebuilds the preview right away, at the current position, then
                // redraws the rows so the removed take disappears.
                RefreshPreviewComposition();
                // The takes panel is redrawn after the preview refresh so the deleted take's row
                // disappears.
                RefreshVoiceoverTakesPanel();
            };

            var row = new StackPanel { Spacing = 4 };
            row.Children.Add(header);
            row.Children.Add(muteToggle);
            row.Children.Add(volumeSlider);
            row.Children.Add(deleteButton);
            VoiceoverTakesPanel.Children.Add(row);
        }
    }

    /// <summary>
    /// The same button starts and stops recording. While a recorder exists, a click saves the take.
    /// </summary>
    private async void OnRecordVoiceoverClick(object sender, RoutedEventArgs e)
    {
        if (_voiceoverRecorder is not null)
        {
            await StopVoiceoverRecordingAsync(discard: false);
            return;
        }

        if (_project is null)
        {
            return;
        }

        var settings = _settingsStore.Load();
        // When no device resolves, the fallback flag picks the message: the configured mic is
        // gone, or the PC has no mic at all.
        var microphone = Services.Audio.AudioDeviceCatalog.TryResolveDevice(
            NAudio.CoreAudioApi.DataFlow.Capture,
            settings.AudioMicrophoneDeviceId,
            out var microphoneFellBackToDefault);

        if (microphone is null)
        {
            VoiceoverStatusText.Visibility = Visibility.Visible;
            VoiceoverStatusText.Text = microphoneFellBackToDefault
                ? "The configured microphone is no longer available. Choose another in Settings, then try again."
                : "No microphone is available on this PC.";
            return;
        }

        // Headphone/echo notice, unless it was dismissed for this session.
        if (!_headphoneNoticeDismissedForSession)
        {
            HeadphoneNoticeBar.IsOpen = true;
        }

        string tempPath;
        try
        {
            // The temp file lives under the project's assets directory. IO and permission errors
            // are shown in the status text instead of being thrown.
            var assetsDir = Services.Editing.VoiceoverAssetStore.AssetsDirectoryFor(EffectiveProjectFilePath());
            tempPath = Services.Editing.VoiceoverAssetStore.NewTempRecordingPath(assetsDir);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            VoiceoverStatusText.Visibility = Visibility.Visible;
            VoiceoverStatusText.Text = $"Couldn't start recording: {ex.Message}";
            return;
        }

        var recorder = new Services.Audio.VoiceoverRecorder();
        recorder.Failed += OnVoiceoverRecorderFailed;

        try
        {
            // If start fails, the handler is unsubscribed, the recorder disposed and the temp file
            // deleted, so no half-started recording is left behind.
            await recorder.StartAsync(microphone, tempPath);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            recorder.Failed -= OnVoiceoverRecorderFailed;
            recorder.Dispose();
            TryDeleteFile(tempPath);
            VoiceoverStatusText.Visibility = Visibility.Visible;
            VoiceoverStatusText.Text = "Couldn't start recording — check that a microphone is connected and not in use by another app. (" + ex.Message + ")";
            return;
        }

        // Anchor the new take at the player's current edited-timeline position.
        _voiceoverAnchorOffset = _mediaPlayer.PlaybackSession?.Position ?? TimeSpan.Zero;

        // Recording state is published only after a successful start. The session callback lets
        // code holding the session stop the recording and keep the take.
        _voiceoverRecorder = recorder;
        _voiceoverTempPath = tempPath;
        _session.StopActiveVoiceoverRecordingAsync = () => StopVoiceoverRecordingAsync(discard: false);
        RecordVoiceoverButton.Content = Loc.T("Editor.Voiceover.StopRecording");
        SetVoiceoverControlsEnabled(false);
        VoiceoverStatusText.Visibility = Visibility.Visible;
        VoiceoverStatusText.Text = Loc.T("Editor.Voiceover.Recording");
    }

    /// <summary>
    /// Failed is marshalled to the UI thread and ignored once recording has already stopped. It
    /// stops with discard false, so the captured audio is kept.
    /// </summary>
    private void OnVoiceoverRecorderFailed(object? sender, string message)
    {
        _dispatcherQueue.TryEnqueue(() =>
        {
            if (_voiceoverRecorder is null)
            {
                return;
            }

            VoiceoverStatusText.Visibility = Visibility.Visible;
            VoiceoverStatusText.Text = Loc.TF("Editor.Voiceover.MicErrorFormat", message);
            _ = StopVoiceoverRecordingAsync(discard: false);
        });
    }

    private async Task StopVoiceoverRecordingAsync(bool discard)
    {
        // Both fields are cleared before any await, so a second call from the button, a failure or
        // the session callback returns early, and the recorder is stopped once.
        var recorder = _voiceoverRecorder;
        var tempPath = _voiceoverTempPath;
        if (recorder is null || tempPath is null || _project is null)
        {
            return;
        }

        _voiceoverRecorder = null;
        _voiceoverTempPath = null;
        _session.StopActiveVoiceoverRecordingAsync = null;
        recorder.Failed -= OnVoiceoverRecorderFailed;

        // The button is disabled while saving. The finally block restores its label and calls
        // SetVoiceoverControlsEnabled(true).
        RecordVoiceoverButton.IsEnabled = false;
        RecordVoiceoverButton.Content = Loc.T("Editor.Voiceover.Recording");
        VoiceoverStatusText.Visibility = Visibility.Visible;
        VoiceoverStatusText.Text = Loc.T("Editor.Voiceover.Saving");

        try
        {
            var recording = await recorder.StopAsync();

            // A discard request or a null recording deletes the temp file and adds no take.
            if (discard || recording is null)
            {
                TryDeleteFile(tempPath);
                VoiceoverStatusText.Visibility = Visibility.Collapsed;
                return;
            }

            var assetsDirectory = Services.Editing.VoiceoverAssetStore.AssetsDirectoryFor(EffectiveProjectFilePath());
            // The temp file is moved into the assets directory as a take, anchored at the position
            // captured when recording started and lasting the recorded duration.
            var take = Services.Editing.VoiceoverAssetStore.MoveTempToTake(
                tempPath,
                assetsDirectory,
                _voiceoverAnchorOffset,
                recording.Duration);

            // The clip is cached by take id before AppendVoiceoverTake and the rebuild, so
            // RebuildPreviewComposition can find it.
            _session.VoiceoverClipsByTakeId[take.Id] = await MediaClip.CreateFromFileAsync(
                await StorageFile.GetFileFromPathAsync(System.IO.Path.Combine(assetsDirectory, take.AssetFileName)));
            // The play state is captured before the rebuild so playback resumes only if it was
            // running.
            var previousState = _mediaPlayer.PlaybackSession?.PlaybackState ?? MediaPlaybackState.None;
            _project.AppendVoiceoverTake(take);
            RebuildPreviewComposition(restorePosition: _voiceoverAnchorOffset, autoPlay: previousState == MediaPlaybackState.Playing);
            RefreshVoiceoverTakesPanel();

            VoiceoverStatusText.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or JsonException or System.Runtime.InteropServices.COMException)
        {
            // On a save failure the temp file is deleted and the error is shown in the status
            // text.
            TryDeleteFile(tempPath);
            VoiceoverStatusText.Visibility = Visibility.Visible;
            VoiceoverStatusText.Text = $"Couldn't save the recording: {ex.Message}";
        }
        finally
        {
            // The recorder is disposed on every path past the guard, including the early discard
            // return.
            recorder.Dispose();
            RecordVoiceoverButton.Content = Loc.T("Editor.Voiceover.RecordButton");
            SetVoiceoverControlsEnabled(true);
        }
    }
}
