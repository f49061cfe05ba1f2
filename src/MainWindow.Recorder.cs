/*
 * Turns recorder controls into changes on `_recordingSettings` and drives a `RecordingSession`
 * from the window. Each settings handler stores its value, persists it, and then refreshes the
 * bitrate suggestion, the time estimate and the dashboard cards that depend on it. `OnStartClick`
 * checks the settings, builds the output path, creates a session, subscribes to its events and
 * starts it. The session's events reach the controls only through `_dispatcherQueue`. Clips that
 * came out too large are re-encoded one after another on a chain of tasks held in
 * `_pendingCorrection`.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System.Runtime.CompilerServices;
using ClipFit.App.Models;
using ClipFit.App.Services;
using ClipFit.App.Services.Audio;
using ClipFit.App.Services.Capture;
using ClipFit.App.Services.Encoding;
using ClipFit.App.Services.Recording;
using ClipFit.App.Services.Localization;
using ClipFit.App.Services.Trial;

namespace ClipFit.App
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// While `_initializing` is set, this and the other settings handlers do nothing, so
        /// filling the controls in code never writes back or persists. A new resolution changes the
        /// suggested bitrate and the estimate, so both are refreshed after saving.
        /// </summary>
        private void OnResolutionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection that is not a `VideoResolution`, including null when nothing is
            // selected, leaves the settings unchanged.
            if (_initializing || ResolutionCombo.SelectedItem is not VideoResolution resolution) return;
            _recordingSettings.Resolution = resolution;
            PersistSettings();
            UpdateEstimatedTimeText();
        }

        private void OnFrameRateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_initializing || FrameRateCombo.SelectedItem is not FrameRateOption frameRate) return;
            _recordingSettings.FrameRate = frameRate;
            PersistSettings();
            UpdateEstimatedTimeText();
        }

        private void OnQualityChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_initializing || QualityCombo.SelectedItem is not QualityMode quality) return;
            _recordingSettings.Quality = quality;
            PersistSettings();
            UpdateEstimatedTimeText();
        }

        /// <summary>
        /// Switching the audio mode shows or hides the audio panels and changes whether audio
        /// bitrate counts toward the size estimate.
        /// </summary>
        private void OnAudioModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_initializing || AudioModeCombo.SelectedItem is not AudioMode mode) return;

            _recordingSettings.Audio.Mode = mode;
            // Any earlier device warning is hidden because it was about the previous choice.
            AudioDeviceWarningText.Visibility = Visibility.Collapsed;
            UpdateAudioPanelVisibility();
            PersistSettings();
            UpdateEstimatedTimeText();
        }

        private void OnPlaybackDeviceChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_initializing) return;
            // `as` yields null when nothing is selected or the item is not an `AudioDeviceInfo`,
            // and `?.` carries that null through to the stored id.
            var id = (PlaybackDeviceCombo.SelectedItem as AudioDeviceInfo)?.Id;
            // An empty id, the follow-default entry the playback combo always holds first, is stored
            // as null.
            _recordingSettings.Audio.PlaybackDeviceId = string.IsNullOrEmpty(id) ? null : id;
            AudioDeviceWarningText.Visibility = Visibility.Collapsed;
            PersistSettings();
        }

        private void OnMicrophoneDeviceChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_initializing) return;
            // Unlike playback, the id is stored as it comes, with null when nothing is selected.
            _recordingSettings.Audio.MicrophoneDeviceId = (MicrophoneDeviceCombo.SelectedItem as AudioDeviceInfo)?.Id;
            AudioDeviceWarningText.Visibility = Visibility.Collapsed;
            PersistSettings();
        }

        /// <summary>
        /// Saves the mute flag and pushes it, with the current volume, to a running session so the
        /// change is heard immediately; with no session only the settings change.
        /// </summary>
        private void OnSystemMuteToggled(object sender, RoutedEventArgs e)
        {
            if (_initializing) return;
            _recordingSettings.Audio.SystemAudioMuted = SystemMuteToggle.IsOn;
            _activeSession?.SetSystemAudioVolume(_recordingSettings.Audio.SystemAudioMuted, _recordingSettings.Audio.SystemAudioVolume);
            RefreshDashboardAudioSources();
            PersistSettings();
        }

        /// <summary>
        /// Same flow as the system toggle, applied to the microphone level of a running session.
        /// </summary>
        private void OnMicMuteToggled(object sender, RoutedEventArgs e)
        {
            if (_initializing) return;
            _recordingSettings.Audio.MicrophoneMuted = MicMuteToggle.IsOn;
            _activeSession?.SetMicrophoneVolume(_recordingSettings.Audio.MicrophoneMuted, _recordingSettings.Audio.MicrophoneVolume);
            RefreshDashboardAudioSources();
            PersistSettings();
        }

        private void OnSystemVolumeChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_initializing) return;
            // The slider value is divided by 100 before it is stored, so a value of 50 is saved as
            // 0.5. This handler does not refresh the dashboard, unlike the mute toggles.
            _recordingSettings.Audio.SystemAudioVolume = SystemVolumeSlider.Value / 100;
            _activeSession?.SetSystemAudioVolume(_recordingSettings.Audio.SystemAudioMuted, _recordingSettings.Audio.SystemAudioVolume);
            PersistSettings();
        }

        private void OnMicVolumeChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_initializing) return;
            // Divided by 100 like the system slider; a value of 80 becomes 0.8 for the session.
            _recordingSettings.Audio.MicrophoneVolume = MicVolumeSlider.Value / 100;
            _activeSession?.SetMicrophoneVolume(_recordingSettings.Audio.MicrophoneMuted, _recordingSettings.Audio.MicrophoneVolume);
            PersistSettings();
        }

        /// <summary>
        /// Not guarded by `_initializing`, since it only changes visibility and text and saves
        /// nothing.
        /// </summary>
        private void OnAdvancedToggled(object sender, RoutedEventArgs e)
        {
            AdvancedPanel.Visibility = AdvancedToggle.IsOn ? Visibility.Visible : Visibility.Collapsed;
            UpdateBitrateRecommendationText();
        }

        /// <summary>
        /// Shows a bitrate range from the pixel rate times a motion factor for the kind of app,
        /// with ±25%. Example: 1920×1080 at 60 FPS as Game3D gives 0.125×1920×1080×60 = 15,552,000
        /// bps. The low end is 15,552,000×0.75/1000 = 11,664 Kbps, rounded to hundreds as 11,700.
        /// The high end is 19,440 Kbps, shown as 19,400.
        /// </summary>
        private void UpdateBitrateRecommendationText()
        {
            var (width, height) = _recordingSettings.ResolutionBoundingBox;
            int fps = _recordingSettings.FrameRateValue;

            // The chosen process decides the profile; with none chosen, the process of the current
            // foreground window is classified instead.
            var profile = _selectedProcessName is not null
                ? AppQualityClassifier.Classify(_selectedProcessName)
                : AppQualityClassifier.Classify(NativeWindowEnumerator.GetForegroundWindowProcessName());
            // Any profile not listed falls to the 0.100 factor and the general-use label.
            var (motionFactor, profileLabel) = profile switch
            {
                AppQualityProfile.Game3D => (0.125, "gaming"),
                AppQualityProfile.Creative3D => (0.12, "3D/creative content"),
                AppQualityProfile.Productivity => (0.065, "desktop/productivity"),
                _ => (0.100, "general use")
            };

            double peakBitrate = motionFactor * width * height * fps;
            // Dividing by 1000 converts bps to Kbps, and dividing by 100 before rounding and
            // multiplying back rounds to the nearest hundred Kbps.
            int lowEnd = (int)(Math.Round(peakBitrate * 0.75 / 1000 / 100) * 100);
            int highEnd = (int)(Math.Round(peakBitrate * 1.25 / 1000 / 100) * 100);
            // The note is added only when a size limit is set, and its wording depends on whether
            // Auto Split is on.
            var sizeLimitNote = _recordingSettings.SizeLimit.MaxBytes is null ? string.Empty
                : _recordingSettings.AutoSplit
                    ? " With a size limit and Auto Split on, a higher bitrate means more upload-ready parts, not a shorter recording."
                    : " With a size limit and Auto Split off, a higher bitrate shortens how long you can record before hitting it.";
            BitrateRecommendationText.Text =
                $"Suggested for {_recordingSettings.ResolutionHeight}p / {fps} FPS {profileLabel}: " +
                $"{lowEnd:N0}–{highEnd:N0} Kbps. " +
                "Higher bitrates preserve more movement detail but produce larger files." +
                sizeLimitNote;
        }

        /// <summary>
        /// Handles the manual bitrate box, which takes Kbps while the settings hold bps.
        /// </summary>
        private void OnManualBitrateChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
        {
            if (_initializing) return;
            // An empty NumberBox reports NaN, which clears the manual bitrate to null. Otherwise
            // Kbps is multiplied by 1000 and truncated, so 2500.5 is stored as 2,500,500 bps.
            _recordingSettings.ManualVideoBitrateBps = double.IsNaN(args.NewValue)
                ? null
                : (int)(args.NewValue * 1000);
            UpdateEstimatedTimeText();
            PersistSettings();
        }

        // Resets the size/progress/time readouts to their idle state.
        private void UpdateSizeDisplayIdle()
        {
            var maxBytes = _recordingSettings.SizeLimit.MaxBytes;
            // Limits are shown in decimal megabytes with at most one decimal, so 8,000,000 bytes
            // reads "8 MB" and 10,500,000 reads "10.5 MB".
            FileSizeText.Text = maxBytes is null ? "0.0 MB / Unlimited" : $"0.0 MB / {maxBytes.Value / 1_000_000.0:0.#} MB";
            SizeProgressBar.Value = 0;
            RemainingTimeText.Text = "--";
            ElapsedTimeText.Text = "00:00:00";
            ClearRecorderRingArc();
        }

        /// <summary>
        /// Also refreshes the suggestion and the quality card, so any setting change only needs
        /// this one call. The shown text depends on, in order: no size limit, no preflight
        /// estimate, Auto Split, and finally a plain estimate.
        /// </summary>
        private void UpdateEstimatedTimeText()
        {
            UpdateBitrateRecommendationText();
            RefreshDashboardSmartQuality();
            var includeAudioBitrate = _recordingSettings.Audio.Mode != AudioMode.NoAudio;
            // Audio bitrate is counted in the preflight unless the mode records no audio. The
            // learned overhead from earlier recordings is passed as well.
            var preflight = BitrateCalculator.EstimatePreflight(_recordingSettings, includeAudioBitrate, CurrentLearnedOverheadBytes());
            // Without a size limit there is nothing to estimate against, so the target duration,
            // or a freeform message, is shown instead.
            if (_recordingSettings.SizeLimit.MaxBytes is null)
            {
                EstimatedTimeText.Text = _recordingSettings.TargetDuration.Duration is { } freeformNoLimit
                    ? Loc.TF("Recorder.Limits.EstimatedNoSizeLimitFormat", FormatTime(freeformNoLimit))
                    : Loc.T("Recorder.Limits.NoSizeLimitFreeform");
                return;
            }
            if (preflight.EstimatedDuration is not { } estimated)
            {
                EstimatedTimeText.Text = Loc.T("Recorder.Limits.EstimatedDefault");
                return;
            }
            // With Auto Split the estimate applies to each part, not to the whole recording.
            if (_recordingSettings.AutoSplit)
            {
                EstimatedTimeText.Text = Loc.TF("Recorder.Limits.AutoSplitPartEstimateFormat", FormatTime(estimated));
                return;
            }
            // The shorter of the target and the estimate wins. A 02:00 target with a 03:30
            // estimate shows 02:00, and a 10:00 target with a 04:00 estimate shows 04:00.
            var finalDuration = _recordingSettings.TargetDuration.Duration is { } target && target < estimated
                ? target
                : estimated;
            EstimatedTimeText.Text = "Estimated: approximately " + FormatTime(finalDuration);
        }

        /// <summary>
        /// Fills the quality card by precedence: a manual bitrate overrides everything, then a
        /// fixed quality mode, then the live Smart profile of a running session, and last an idle
        /// Smart estimate.
        /// </summary>
        private void RefreshDashboardSmartQuality()
        {
            var settings = _recordingSettings;
            DashboardQualityDetailText.Text = $"{settings.ResolutionHeight}p · {settings.FrameRateValue} FPS";

            if (settings.ManualVideoBitrateBps is { } manualBitrate)
            {
                DashboardQualityModeText.Text = Loc.T("Recorder.Dashboard.ManualBitrateLabel");
                DashboardQualityProfileText.Text = Loc.T("Recorder.Dashboard.OverridingSmartQuality");
                // Integer division converts bps to whole Kbps, so 2,500,500 bps shows as 2,500.
                DashboardQualityBitrateText.Text = Loc.TF("Recorder.Dashboard.ManualBitrateFormat", $"{manualBitrate / 1000:N0}");
                return;
            }

            if (settings.Quality != QualityMode.Smart)
            {
                // Quality values other than Low and High are labelled Balanced.
                DashboardQualityModeText.Text = settings.Quality switch
                {
                    QualityMode.Low => Loc.T("Recorder.Dashboard.LowQuality"),
                    QualityMode.High => Loc.T("Recorder.Dashboard.HighQuality"),
                    _ => Loc.T("Recorder.Dashboard.BalancedQuality")
                };
                DashboardQualityProfileText.Text = Loc.T("Recorder.Dashboard.FixedQualityNotAppAware");
                var fixedIncludeAudio = settings.Audio.Mode != AudioMode.NoAudio;
                var planned = BitrateCalculator.EstimatePreflight(settings, fixedIncludeAudio, CurrentLearnedOverheadBytes());
                DashboardQualityBitrateText.Text = Loc.TF("Recorder.Dashboard.TargetBitrateFormat", $"{planned.VideoBitrateBps / 1000:N0}");
                return;
            }

            DashboardQualityModeText.Text = Loc.T("Recorder.Dashboard.SmartQuality");
            // Live values are shown only when the session reports both a detected profile and a
            // current bitrate; otherwise the card falls through to the idle estimate.
            if (_activeSession?.CurrentAppProfile is { } detected && _activeSession.CurrentVideoBitrateBps is { } runningBitrate)
            {
                DashboardQualityProfileText.Text = FriendlySmartProfileLabel(detected);
                DashboardQualityBitrateText.Text = Loc.TF("Recorder.Dashboard.TargetBitrateFormat", $"{runningBitrate / 1000:N0}");
                return;
            }

            DashboardQualityProfileText.Text = Loc.T("Recorder.Dashboard.NotYetDetected");
            var idleIncludeAudio = settings.Audio.Mode != AudioMode.NoAudio;
            var idlePlan = BitrateCalculator.EstimatePreflight(settings, idleIncludeAudio, CurrentLearnedOverheadBytes());
            DashboardQualityBitrateText.Text = Loc.TF("Recorder.Dashboard.EstimatedTargetBitrateFormat", $"{idlePlan.VideoBitrateBps / 1000:N0}");
        }

        /// <summary>
        /// Maps a profile to its localized dashboard label; any profile not listed gets the
        /// balanced/unknown label.
        /// </summary>
        internal static string FriendlySmartProfileLabel(AppQualityProfile profile) => profile switch
        {
            AppQualityProfile.Game3D => Loc.T("Recorder.Dashboard.SmartProfileGaming3D"),
            AppQualityProfile.Creative3D => Loc.T("Recorder.Dashboard.SmartProfileCreative3D"),
            AppQualityProfile.Productivity => Loc.T("Recorder.Dashboard.SmartProfileDesktopProductivity"),
            _ => Loc.T("Recorder.Dashboard.SmartProfileBalancedUnknown")
        };

        /// <summary>
        /// Shows the save folder's last path segment and its free space, and warns when space is
        /// low.
        /// </summary>
        private void RefreshDashboardStorage()
        {
            var folder = _appSettings.SaveFolderPath;
            // With no folder configured, placeholder texts are shown and the warning stays hidden.
            if (string.IsNullOrEmpty(folder))
            {
                DashboardStorageAvailableText.Text = Loc.T("Recorder.Dashboard.StorageAvailableUnavailable");
                DashboardStorageFolderText.Text = Loc.T("Recorder.Dashboard.StorageFolderDefaultShort");
                DashboardStorageWarningText.Visibility = Visibility.Collapsed;
                return;
            }

            DashboardStorageFolderText.Text = Loc.TF("Recorder.Dashboard.SavingToFormat", new System.IO.DirectoryInfo(folder).Name);
            // A null result means the free space could not be read, which is treated like an
            // unknown folder.
            if (RecordingSession.TryGetAvailableFreeBytes(folder) is not { } freeBytes)
            {
                DashboardStorageAvailableText.Text = Loc.T("Recorder.Dashboard.StorageAvailableUnavailable");
                DashboardStorageWarningText.Visibility = Visibility.Collapsed;
                return;
            }

            // Free space is shown in decimal gigabytes with one decimal, so 52,300,000,000 bytes
            // reads "52.3".
            DashboardStorageAvailableText.Text = Loc.TF("Recorder.Dashboard.AvailableGBFormat", $"{freeBytes / 1_000_000_000.0:0.#}");
            // The warning appears below 104,857,600 bytes, which is 100 × 1024 × 1024.
            DashboardStorageWarningText.Visibility = freeBytes < 104_857_600L ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds the status lines for system audio and the microphone from the audio mode, the
        /// mute flags, whether devices exist, and the recorder state.
        /// </summary>
        private void RefreshDashboardAudioSources()
        {
            var mode = _recordingSettings.Audio.Mode;
            bool playbackDeviceAvailable, captureDeviceAvailable;
            try
            {
                playbackDeviceAvailable = AudioDeviceCatalog.GetPlaybackDevices().Count > 0;
                captureDeviceAvailable = AudioDeviceCatalog.GetCaptureDevices().Count > 0;
            }
            catch (System.Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException)
            {
                // Device enumeration can fail (e.g. audio service down, COM transient).
                // Fall back to combo-item count so the app doesn't crash.
                Services.Diagnostics.Log($"RefreshDashboardAudioSources: device enumeration failed: {ex.Message}");
                // The playback combo always holds the follow-default entry, so only a count above
                // 1 counts as a real device. The microphone combo has no such item, so any
                // entry counts.
                playbackDeviceAvailable = PlaybackDeviceCombo.Items.Count > 1;
                captureDeviceAvailable = MicrophoneDeviceCombo.Items.Count > 0;
            }

            // The current visual state decides between Recording, Paused and Ready once the source
            // is present and not muted.
            DashboardAudioSystemText.Text = Loc.TF("Recorder.Dashboard.SystemAudioLineFormat", AudioSourceStatusLabel(
                mode.CapturesSystemAudio(), _recordingSettings.Audio.SystemAudioMuted, playbackDeviceAvailable, _currentRecorderVisualState));
            DashboardAudioMicText.Text = Loc.TF("Recorder.Dashboard.MicrophoneLineFormat", AudioSourceStatusLabel(
                mode.CapturesMicrophone(), _recordingSettings.Audio.MicrophoneMuted, captureDeviceAvailable, _currentRecorderVisualState));
            // The microphone line beside the recorder is blanked when the mode does not record the
            // microphone.
            MicActiveText.Text = mode.CapturesMicrophone()
                ? Loc.TF("Recorder.Audio.MicActiveLineFormat", AudioSourceStatusLabel(true, _recordingSettings.Audio.MicrophoneMuted, captureDeviceAvailable, _currentRecorderVisualState))
                : string.Empty;
        }

        /// <summary>
        /// Precedence: a missing device reports Unavailable even when muted. A source left out by
        /// the mode reports Muted just as a muted one does. Only then does the visual state matter.
        /// Example: mic present, mode without the mic, while recording, gives Muted.
        /// </summary>
        internal static string AudioSourceStatusLabel(
            bool capturedByCurrentMode,
            bool explicitlyMuted,
            bool deviceAvailable,
            RecorderVisualState visualState)
        {
            if (!deviceAvailable)
                return Loc.T("Recorder.AudioStatus.Unavailable");
            if (!capturedByCurrentMode || explicitlyMuted)
                return Loc.T("Recorder.AudioStatus.Muted");
            return visualState switch
            {
                RecorderVisualState.Recording => Loc.T("Recorder.AudioStatus.Recording"),
                RecorderVisualState.Paused => Loc.T("Recorder.AudioStatus.Paused"),
                _ => Loc.T("Recorder.AudioStatus.Ready")
            };
        }

        /// <summary>
        /// Shows either an empty placeholder or the name, duration, size and missing-part count of
        /// the most recent session.
        /// </summary>
        private void RefreshDashboardRecentRecording()
        {
            var session = _dashboardRecentSession;
            if (session is null)
            {
                DashboardRecentEmptyText.Visibility = Visibility.Visible;
                DashboardRecentContentPanel.Visibility = Visibility.Collapsed;
                return;
            }

            DashboardRecentEmptyText.Visibility = Visibility.Collapsed;
            DashboardRecentContentPanel.Visibility = Visibility.Visible;

            var existingParts = session.ExistingPartsInOrder;
            // Multi-part sessions show the session id and part count, such as "id — 3 parts" or
            // "id — 1 part". Single recordings show the first part's file name, falling back to
            // the session id.
            DashboardRecentNameText.Text = session.IsMultiPart
                ? $"{session.SessionId} — {existingParts.Count} part{(existingParts.Count == 1 ? "" : "s")}"
                : Path.GetFileName(session.FirstPart?.FullPath ?? session.SessionId);
            var missingSuffix = session.HasMissingParts ? $" — {session.MissingPartNumbers.Count} missing" : string.Empty;
            DashboardRecentDetailText.Text = $"{FormatRecorderTime(session.TotalDuration)} — {session.TotalBytes / 1_000_000.0:0.#} MB{missingSuffix}";
            // Viewing is blocked while recording or paused so the recorder view is not replaced
            // during a capture.
            DashboardRecentViewButton.IsEnabled = _currentRecorderVisualState is not (RecorderVisualState.Recording or RecorderVisualState.Paused);
        }

        private void OnDashboardViewRecentClick(object sender, RoutedEventArgs e)
        {
            // Repeats the button's guard, since the button state is only updated when the card is
            // refreshed.
            if (_dashboardRecentSession is null || _currentRecorderVisualState is RecorderVisualState.Recording or RecorderVisualState.Paused)
                return;
            SetRecorderVisualState(RecorderVisualState.Completed);
            ShowLastRecordingPanelAsync(_dashboardRecentSession);
        }

        /// <summary>
        /// Refreshes all four dashboard cards; each reads the current settings and state on its
        /// own.
        /// </summary>
        private void RefreshDashboard()
        {
            RefreshDashboardSmartQuality();
            RefreshDashboardStorage();
            RefreshDashboardAudioSources();
            RefreshDashboardRecentRecording();
        }

        /// <summary>
        /// Hours are shown only from one hour up: 1:05:03 gives "01:05:03" and 4:07 gives "04:07".
        /// </summary>
        private static string FormatTime(TimeSpan time) => time.TotalHours >= 1 ? time.ToString(@"hh\:mm\:ss") : time.ToString(@"mm\:ss");

        /// <summary>
        /// Start runs in two guarded stages. Any setup failure disposes the new session and shows
        /// its message. A failure in `StartAsync` hides the overlay and resets the format without a
        /// session.
        /// </summary>
        private async void OnStartClick(object sender, RoutedEventArgs e)
        {
            // A press during the countdown cancels it and returns the recorder to Idle instead of
            // starting.
            if (RecordingCountdown.IsCountingDown)
            {
                RecordingCountdown.Cancel();
                UpdateRecorderTopBarChip(RecorderBadgeState.Idle);
                SetRecorderVisualState(RecorderVisualState.Idle);
                UpdateUiForCurrentState();
                return;
            }

            ClearQualityHint();
            bool reserveVideoAddOn;

            try
            {
                // A session that failed to start cannot be started again, so it is let go and a
                // new one is made below. Presses made while a session is starting, stopping or
                // finishing its file are ignored so that a transition is never interrupted.
                if (_activeSession is { } existingSession)
                {
                    if (existingSession.State is not RecordingState.Failed)
                        return;

                    _addOnFinalizedSession = null;
                    existingSession.Dispose();
                    _activeSession = null;
                }

                // Cleared on every start attempt, not only when a failed session is replaced.
                _addOnFinalizedSession = null;
                // When the second mode tab is selected, start is refused with a status message and
                // no session is made.
                if (ModeTabs.SelectedIndex == 1)
                {
                    StatusText.Text = Loc.T("Recorder.Stage.ProcessSelectionUnavailable");
                    return;
                }

                // An exception here reaches the catch below, which shows its message with sizing
                // advice when it is an `InvalidOperationException`.
                RecorderStatusSnapshotBuilder.ValidateSettings(_recordingSettings);

                // The template gets the cleaned window title, or "ClipFit", and the process name,
                // or "app", along with the current local time.
                var baseName = TemplateFileNameFormatter.Format(
                    _appSettings.FileNameTemplate,
                    NativeWindowEnumerator.CleanTitle(_selectedWindow?.Title ?? "ClipFit"),
                    _selectedProcessName ?? "app",
                    DateTimeOffset.Now);
                var destination = Path.Combine(_appSettings.SaveFolderPath, $"{FileSafety.Sanitize(baseName)}.mp4");
                var currentVideoCodec = _recordingSettings.VideoCodec == VideoCodecPreference.Av1
                    ? MediaFoundationEncoder.FindBestHardwareAv1Encoder()
                    : _recordingSettings.VideoCodec == VideoCodecPreference.Hevc
                        ? MediaFoundationEncoder.FindBestHardwareHevcEncoder()
                        : MediaFoundationEncoder.FindBestHardwareH264Encoder();
                // The add-on limit is reserved only when a window is selected and a trial can be
                // offered; the same flag later sets the session cap passed to `StartAsync`.
                reserveVideoAddOn = _selectedWindow is not null &&
                    ClipFitVideoAddOnPackageManager.CanOfferTrial();
                var continuousSessionMaximum = ClipFitVideoAddOnLimits.ContinuousMaximum(reserveVideoAddOn);

                // In Continuous mode, a target longer than the session maximum is refused before
                // any session exists. A 02:00:00 target against a 01:00:00 maximum stops here, and
                // the setting is still persisted.
                if (_recordingSettings.SizeLimit.Mode == SizeLimitMode.Continuous &&
                    _recordingSettings.TargetDuration.Duration is { } targetDuration &&
                    targetDuration > continuousSessionMaximum)
                {
                    StatusText.Text = Loc.TF(
                        "Recorder.Start.Error.RequestedDurationExceedsSession",
                        $"{targetDuration:hh\\:mm\\:ss}",
                        $"{continuousSessionMaximum:hh\\:mm\\:ss}");
                    DurationText.Text = $"Requested {targetDuration:hh\\:mm\\:ss}";
                    PersistSettings();
                    return;
                }

                // The learned overhead, tick-jump and finalize-growth sizes from earlier
                // recordings are handed to the new session.
                _activeSession = new RecordingSession(_recordingSettings, destination, CurrentLearnedOverheadBytes(),
                    CurrentLearnedMaxTickJumpBytes(), CurrentLearnedMaxFinalizeGrowthBytes())
                {
                    ProcessName = _selectedProcessName,
                };

                await InitializeRecordingFormatAsync(_activeSession);

                _activeSession.PartSaved += OnSessionPartSaved;
                _activeSession.ProgressChanged += OnSessionProgress;
                _activeSession.Stopped += OnSessionStopped;
                _activeSession.AudioWarning += OnSessionAudioWarning;
                _activeSession.SourceLost += OnSessionSourceLost;
                // State changes only enqueue a UI refresh on the dispatcher queue; controls are
                // never touched from the raising thread.
                _activeSession.StateChanged += (_, _) => _dispatcherQueue.TryEnqueue(UpdateUiForCurrentState);

                RecorderStatusSnapshotBuilder.ApplyCapabilities(_activeSession, _recordingSettings);
                _hasAttemptedRecordingThisLaunch = true;
                // This call refreshes the quality card, so it must run before its profile text is
                // copied into the session below.
                UpdateEstimatedTimeText();
                // Lock the now-chosen Audio + Quality values into the session, so the in-recording
                // "Current Audio Mix" / "Current Quality" labels show the actual start state.
                _activeSession.CurrentQualityMode = _recordingSettings.Quality;
                _activeSession.CurrentQualityProfileLabel = DashboardQualityProfileText.Text;
                RefreshDashboardAudioSources();
                RefreshDashboardSmartQuality();
                _dispatcherQueue.TryEnqueue(UpdateUiForCurrentState);
            }
            catch (Exception ex)
            {
                // A session whose setup failed was never started; it is let go so the next press
                // makes a new one instead of being turned away by it.
                _activeSession?.Dispose();
                _activeSession = null;
                StatusText.Text = ex.Message;
                // `InvalidOperationException` gets advice to adjust sizes or durations; any other
                // error just reports that no video was started.
                DetailText.Text = ex is InvalidOperationException ? "Adjust the sizes/durations and try again." : "No video was started.";
                UpdateSizeDisplayIdle();
                return;
            }

            try
            {
                // With the add-on reserved, the free session maximum is passed as a cap; otherwise
                // null is passed.
                await _activeSession.StartAsync(_selectedItem!, reserveVideoAddOn ? ClipFitVideoAddOnLimits.FreeSessionMaximum : null);
                OpenOverlay();
                // The recorder view is restored only when the app window is not minimized.
                if ((_appWindow?.Presenter as Microsoft.UI.Windowing.OverlappedPresenter)?.State != Microsoft.UI.Windowing.OverlappedPresenterState.Minimized)
                    RestoreRecorder();
                UpdateHotkeyButtonLabels();
            }
            catch (Exception ex)
            {
                // If the start fails, the overlay is hidden, and the recording format is
                // re-initialized with no session.
                OverlayPanel.Visibility = Visibility.Collapsed;
                // The session stays in `_activeSession`; if its state is Failed, the next press
                // disposes it and creates a new one.
                StatusText.Text = ex.Message;
                DetailText.Text = "The recording could not start. No video was saved.";
                await InitializeRecordingFormatAsync();
                UpdateUiForCurrentState();
            }
        }

        /// <summary>
        /// Toggles between Recording and Paused. In any other state only the hotkey labels are
        /// refreshed.
        /// </summary>
        private void OnPauseClick(object sender, RoutedEventArgs e)
        {
            if (_activeSession is null) return;
            if (_activeSession.State == RecordingState.Recording)
            {
                _activeSession.Pause();
                SetRecorderVisualState(RecorderVisualState.Paused);
                PauseRingGlowPulse();
            }
            else if (_activeSession.State == RecordingState.Paused)
            {
                _activeSession.Resume();
                SetRecorderVisualState(RecorderVisualState.Recording);
                ResumeRingGlowPulse();
            }
            UpdateHotkeyButtonLabels();
        }

        private void OnStopClick(object sender, RoutedEventArgs e)
        {
            // Does nothing without a session; the `Stopped` event reports the end.
            _activeSession?.Stop(StopReason.UserRequested);
        }

        /// <summary>
        /// Stops while recording or paused. Any other case goes to `OnStartClick`, which handles
        /// the countdown, failed sessions and presses made mid-transition.
        /// </summary>
        private void OnStartStopClick(object sender, RoutedEventArgs e)
        {
            if (_activeSession?.State is RecordingState.Recording or RecordingState.Paused)
                OnStopClick(sender, e);
            else
                OnStartClick(sender, e);
        }

        // ===== Session event handlers marshaled to the UI thread =====

        private void OnSessionAudioWarning(object? sender, string message)
        {
            // Session warnings can arrive from another thread, so the text is set inside the
            // enqueued action.
            _dispatcherQueue.TryEnqueue(() =>
            {
                WarningText.Text = "Audio: " + message;
                WarningText.Visibility = Visibility.Visible;
            });
        }

        private void OnSessionSourceLost(object? sender, EventArgs e)
        {
            // `_activeSession` is read when the action runs, so a session already cleared by then
            // is skipped.
            _dispatcherQueue.TryEnqueue(() =>
            {
                StatusText.Text = Loc.T("Recorder.Stage.SourceClosedStopping");
                _activeSession?.Stop(StopReason.SourceLost);
            });
        }

        private void OnSessionProgress(object? sender, RecordingProgressEventArgs e)
        {
            // Each progress update is timed, and the delay from `RaisedAtUtc` to now is recorded
            // as dispatcher latency.
            _dispatcherQueue.TryEnqueue(() =>
            {
                var cap = RuntimeOptions.DiagnosticCaptureEnabled;
                var logging = RuntimeOptions.DiagnosticLogging;
                // Lock cost is reported only while diagnostic capture is on and is zero otherwise.
                var lockCost = cap ? RuntimeOptions.DiagnosticLockCostMicroseconds : 0;
                // The `using` ends the measured section after `UpdateRecordingDashboard` returns,
                // so the measurement covers the whole update.
                using var section = AppPerformanceDiagnostics.Measure("UpdateRecordingDashboard", 0.5, lockCost);
                AppPerformanceDiagnostics.Duration(AppPerformanceCategory.Timing, "dispatcher latency", DateTime.UtcNow - e.RaisedAtUtc, 500, cap, logging);
                UpdateRecordingDashboard(e);
            });
        }

        private void OnSessionPartSaved(object? sender, PartSavedEventArgs e)
        {
            _dispatcherQueue.TryEnqueue(() =>
            {
                if (!e.Success)
                {
                    // Part numbers are padded to three digits, so part 7 reads "Part 007".
                    WarningText.Text = $"Part {e.PartNumber:000} did not save correctly: {e.ErrorMessage ?? "unknown error"}. It was left on disk rather than discarded.";
                    WarningText.Visibility = Visibility.Visible;
                }

                // Correction runs only when a part went over the limit and a configured maximum
                // travels with the event.
                if (e.ExceededSizeLimit && e.ConfiguredMaxBytes is { } maxBytes)
                    QueueSizeCorrection(e.OutputPath, maxBytes, $"Part {e.PartNumber:000}");
            });
        }

        /// <summary>
        /// Each request is chained onto `_pendingCorrection`, so re-encodes run one at a time in
        /// request order on the thread pool. `ContinueWith` runs the next step whatever the
        /// previous outcome, and `Unwrap` makes the chain wait for the inner work.
        /// </summary>
        private void QueueSizeCorrection(string path, long maxBytes, string label)
        {
            // The user is told at once that a retry is queued, before the re-encode itself begins.
            _dispatcherQueue.TryEnqueue(() => WarningText.Text =
                $"{label} exceeded its {maxBytes / 1_000_000.0:0.#} MB target. ClipFit is applying a smaller encoding bitrate and retrying automatically. CPU or disk activity may rise briefly before you can post the clip.");
            _pendingCorrection = _pendingCorrection.ContinueWith(_ => Task.Run(() =>
            {
                try
                {
                    // Runs synchronously on the pool thread; its result carries the input, output
                    // and backup sizes and paths for the message.
                    var outcome = ClipCorrectionTool.Reencode(path, maxBytes);
                    _dispatcherQueue.TryEnqueue(() => WarningText.Text =
                        $"{label} corrected automatically: {outcome.InputBytes / 1_000_000.0:0.#} MB -> {outcome.OutputBytes / 1_000_000.0:0.#} MB. Original kept as {Path.GetFileName(outcome.BackupPath)}.");
                }
                catch (Exception ex)
                {
                    // The innermost exception's message is read into a local before it is handed
                    // to the UI thread. Catching here keeps the chain completing normally for
                    // later corrections.
                    var message = ex.GetBaseException().Message;
                    _dispatcherQueue.TryEnqueue(() => WarningText.Text =
                        $"{label} could not be auto-corrected: {message}. Original file is still intact.");
                }
            })).Unwrap();
        }
    }
}
