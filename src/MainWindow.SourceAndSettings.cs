/*
 * Connects the recorder window's settings UI to persisted settings and to capture-source
 * selection. Change handlers return early while `_initializing` is set. Otherwise they write the
 * chosen value into `_recordingSettings`, call PersistSettings to copy every field into
 * `_appSettings` and save it through `_settingsStore`, and then refresh the dependent texts.
 * TryResolvePreferredSource reads the stored capture kind and looks for a matching window (by
 * title and process) or display. It turns the match into a GraphicsCaptureItem passed to
 * ApplySelectedSource, or returns a message that ShowMissingSourceWarning can display. The warning
 * panel's buttons reopen the picker, switch to the primary display (and persist that), or just
 * hide the panel.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics.Capture;
using WinRT.Interop;
using Windows.Graphics;
using Vortice.Mathematics;
using WinRT;
using SharpGen.Runtime;
using ClipFit.App.Models;
using ClipFit.App.Services;
using ClipFit.App.Services.Audio;
using ClipFit.App.Services.Capture;
using ClipFit.App.Views;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using Windows.Storage;
using Windows.Storage.Pickers;
using System.Collections.Generic;
using Localization = ClipFit.App.Services.Localization;

namespace ClipFit.App;

public sealed partial class MainWindow
{

    // ------------ Localization ------------

    /// <summary>
    /// Sets the static text on every UI element from the string table, then refreshes the
    /// dashboard via <see cref="RefreshDashboard"/>.
    /// </summary>
    private void ApplyLanguage()
    {
        // Navigation.
        VersionBadgeText.Text = Localization.Loc.TF("Nav.BetaBadge", GetType().Assembly.GetName().Version?.ToString(3) ?? "0.9.2");
        // Each label is looked up by key each time this runs, so calling the method again after
        // the language changes re-labels every control assigned here.
        RecorderNavLabel.Text = Localization.Loc.T("Nav.Recorder");
        EditorNavLabel.Text = Localization.Loc.T("Nav.Editor");
        SettingsNavLabel.Text = Localization.Loc.T("Nav.Settings");
        RecordingsNavLabel.Text = Localization.Loc.T("Nav.Recordings");
        SupportUsLabel.Text = Localization.Loc.T("Nav.SupportUs");
        ToolTipService.SetToolTip(SupportUsButton, Localization.Loc.T("Nav.SupportUsTooltip"));
        RecorderRecordingPage.Content = Localization.Loc.T("Nav.RecordingPage");

        // Recorder.
        ((TabViewItem)ModeTabs.TabItems[0]).Header = Localization.Loc.T("Recorder.Mode.Source");
        ((TabViewItem)ModeTabs.TabItems[1]).Header = Localization.Loc.T("Recorder.Mode.Process");
        // The two tab headers just above are set by position in TabItems, so the Source tab must
        // stay at index 0 and the Process tab at index 1.
        CaptureSourceHeaderText.Text = Localization.Loc.T("Recorder.CaptureSource.Header");
        ChooseSourceButton.Content = Localization.Loc.T("Recorder.CaptureSource.ChooseButton");
        SourceWarningTitleText.Text = Localization.Loc.T("Recorder.CaptureSource.UnavailableTitle");
        ChooseAnotherApplicationButton.Content = Localization.Loc.T("Recorder.CaptureSource.ChooseAnotherApplication");
        UsePrimaryDisplayButton.Content = Localization.Loc.T("Recorder.CaptureSource.UsePrimaryDisplay");
        DismissSourceWarningButton.Content = Localization.Loc.T("Recorder.CaptureSource.Dismiss");

        RecordingLimitsHeaderText.Text = Localization.Loc.T("Recorder.Limits.Header");
        MaxFileSizeLabelText.Text = Localization.Loc.T("Recorder.Limits.MaxFileSize");
        TargetDurationLabelText.Text = Localization.Loc.T("Recorder.Limits.TargetDuration");
        AutoSplitToggle.Header = Localization.Loc.T("Recorder.Limits.AutoSplitHeader");
        AutoSplitUnavailableText.Text = Localization.Loc.T("Recorder.Limits.AutoSplitUnavailable");
        KeepOriginalToggle.Header = Localization.Loc.T("Recorder.Limits.KeepOriginal");

        DashboardHeaderText.Text = Localization.Loc.T("Recorder.Dashboard.Header");
        DashboardQualityModeText.Text = Localization.Loc.T("Recorder.Dashboard.SmartQuality");
        DashboardStorageHeaderText.Text = Localization.Loc.T("Recorder.Dashboard.Storage");
        DashboardAudioSourcesHeaderText.Text = Localization.Loc.T("Recorder.Dashboard.AudioSources");
        DashboardRecentHeaderText.Text = Localization.Loc.T("Recorder.Dashboard.RecentRecording");
        DashboardRecentEmptyText.Text = Localization.Loc.T("Recorder.Dashboard.RecentEmpty");
        DashboardRecentViewButton.Content = Localization.Loc.T("Recorder.Dashboard.ViewRecording");

        PartSelectorHeaderText.Text = Localization.Loc.T("Recorder.Completed.FileActionsSelectedPart");
        PartSelectorHintText.Text = Localization.Loc.T("Recorder.Completed.PartSelectorHint");
        OpenInEditorButton.Content = Localization.Loc.T("Recorder.Completed.OpenInEditor");
        CompletedSaveButton.Content = Localization.Loc.T("Recorder.Completed.Save");
        CompletedSaveAsButton.Content = Localization.Loc.T("Recorder.Completed.SaveAs");
        CompletedCopyButton.Content = Localization.Loc.T("Recorder.Completed.Copy");
        CompletedShareButton.Content = Localization.Loc.T("Recorder.Completed.Share");
        CompletedDeleteButton.Content = Localization.Loc.T("Recorder.Completed.Delete");

        SplitProgressHeaderText.Text = Localization.Loc.T("Recorder.SplitProgress.Header");
        SplitProgressText.Text = Localization.Loc.T("Recorder.SplitProgress.Processing");
        SplitCancelButton.Content = Localization.Loc.T("Recorder.SplitProgress.Cancel");

        VideoHeaderText.Text = Localization.Loc.T("Recorder.Video.Header");
        ResolutionLabelText.Text = Localization.Loc.T("Recorder.Video.Resolution");
        FrameRateLabelText.Text = Localization.Loc.T("Recorder.Video.FrameRate");
        QualityLabelText.Text = Localization.Loc.T("Recorder.Video.Quality");
        AdvancedToggle.Header = Localization.Loc.T("Recorder.Video.AdvancedSettings");
        ManualBitrateHeaderText.Text = Localization.Loc.T("Recorder.Video.ManualBitrateHeader");
        ManualBitrateBox.PlaceholderText = Localization.Loc.T("Recorder.Video.ManualBitratePlaceholder");

        AudioHeaderText.Text = Localization.Loc.T("Recorder.Audio.Header");
        PlaybackDeviceCombo.PlaceholderText = Localization.Loc.T("Recorder.Audio.PlaybackDevicePlaceholder");
        MicrophoneDeviceCombo.PlaceholderText = Localization.Loc.T("Recorder.Audio.MicrophonePlaceholder");
        // Both mute toggles use the same string key, so they always show identical header text.
        SystemMuteToggle.Header = Localization.Loc.T("Recorder.Audio.Mute");
        MicMuteToggle.Header = Localization.Loc.T("Recorder.Audio.Mute");

        SaveToLabelText.Text = Localization.Loc.T("Recorder.SaveBar.SaveTo");
        ChangeFolderButton.Content = Localization.Loc.T("Recorder.SaveBar.ChangeFolder");

        // Runs only after all static labels are assigned, so the dashboard is rebuilt in the same
        // language pass.
        RefreshDashboard();
    }

    // ------------ Audio-mode helpers ------------

    /// <summary>
    /// Decides the fresh-install default Audio Mode from whatever capture devices are actually
    /// present: both roles -> Audio + microphone, only playback -> Audio only, only capture
    /// -> Microphone only, neither -> No audio. Sets <see cref="_pendingAudioDefaultNotice"/>
    /// whenever a role is missing so the user understands why.
    /// </summary>
    private void ApplyFreshInstallAudioDefault()
    {
        // Both flags are assigned only inside the try block, and the catch returns, so the switch
        // below never reads an unassigned flag.
        bool hasPlaybackDevice;
        bool hasCaptureDevice;
        try
        {
            // A role counts as present when its list has at least one entry. For example, two
            // playback devices and zero capture devices gives (true, false).
            hasPlaybackDevice = AudioDeviceCatalog.GetPlaybackDevices().Count > 0;
            hasCaptureDevice = AudioDeviceCatalog.GetCaptureDevices().Count > 0;
        }
        catch (COMException ex)
        {
            // After a failed enumeration, AudioMode keeps whatever value it already had and no
            // notice is set.
            ClipFit.App.Services.Diagnostics.Log("ApplyFreshInstallAudioDefault: device enumeration failed: " + ex.Message);
            return;
        }

        // The mode is stored as the enum name, the same format PersistSettings writes. For
        // example, (true, false) stores "SystemAudio".
        _appSettings.AudioMode = (hasPlaybackDevice, hasCaptureDevice) switch
        {
            (true, true) => AudioMode.Both.ToString(),
            (true, false) => AudioMode.SystemAudio.ToString(),
            (false, true) => AudioMode.Microphone.ToString(),
            (false, false) => AudioMode.NoAudio.ToString(),
        };

        // No notice is set when both roles exist. The three branches cover exactly the cases where
        // the switch did not pick Both, and the notice is only assigned here, never cleared.
        if (hasPlaybackDevice && !hasCaptureDevice)
            _pendingAudioDefaultNotice = Localization.Loc.T("Recorder.Audio.NoMicDefaultNotice");
        else if (hasCaptureDevice && !hasPlaybackDevice)
            _pendingAudioDefaultNotice = Localization.Loc.T("Recorder.Audio.NoPlaybackDefaultNotice");
        else if (!hasPlaybackDevice && !hasCaptureDevice)
            _pendingAudioDefaultNotice = Localization.Loc.T("Recorder.Audio.NoDevicesDefaultNotice");
    }

    /// <summary>
    /// Selects the combo entry whose <see cref="AudioDeviceInfo.Id"/> equals
    /// <paramref name="deviceId"/>, or the "(Default)" entry (empty id) when no device id is
    /// stored. If a device was selected previously but is gone now, deselects it and shows a
    /// warning banner instead of silently clearing/substituting.
    /// </summary>
    private void SelectAudioDeviceOrWarn(ComboBox combo, string deviceId, string roleLabel)
    {
        // Copies the bound items into a list. A null ItemsSource, or one that is not a sequence of
        // AudioDeviceInfo, yields an empty list, so every lookup below simply finds nothing.
        List<AudioDeviceInfo> devices = (combo.ItemsSource as IEnumerable<AudioDeviceInfo>)?.ToList() ?? new List<AudioDeviceInfo>();

        // A null or empty id means no specific device was saved. The entry whose Id equals
        // FollowDefaultDeviceId is selected, or nothing if the list has no such entry, and no
        // warning is shown in that case.
        if (string.IsNullOrEmpty(deviceId))
        {
            combo.SelectedItem = devices.FirstOrDefault(d => d.Id == FollowDefaultDeviceId);
            return;
        }

        // Matching is exact string equality on Id, not on the display name.
        AudioDeviceInfo? match = devices.FirstOrDefault(d => d.Id == deviceId);
        if (match != null)
        {
            combo.SelectedItem = match;
            return;
        }

        // The selection is cleared instead of substituting another device, and the role label
        // fills the format string. This method only ever makes the banner visible; it never hides
        // it.
        combo.SelectedItem = null;
        AudioDeviceWarningText.Text = Localization.Loc.TF("Recorder.Audio.PreviouslySelectedRoleGoneFormat", roleLabel);
        AudioDeviceWarningText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Shows/hides the System-audio and Microphone panels based on the current
    /// <see cref="AudioMode"/>.
    /// </summary>
    private void UpdateAudioPanelVisibility()
    {
        // Reads the mode from `_recordingSettings`, so Audio.Mode must already hold the new value
        // when this is called.
        AudioMode mode = _recordingSettings.Audio.Mode;
        SystemAudioPanel.Visibility = mode.CapturesSystemAudio() ? Visibility.Visible : Visibility.Collapsed;
        MicrophonePanel.Visibility = mode.CapturesMicrophone() ? Visibility.Visible : Visibility.Collapsed;
        // The dashboard's audio-source summary is refreshed in the same step so it matches the
        // panels just shown or hidden.
        RefreshDashboardAudioSources();
    }

    // ------------ Settings persistence ------------

    private void PersistSettings()
    {
        // Copies every persisted field, not just the one that changed, so each change handler can
        // call this after any single edit.
        _appSettings.SizeLimitLabel = _recordingSettings.SizeLimit.Label;
        _appSettings.SizeLimitBytes = _recordingSettings.SizeLimit.MaxBytes;
        _appSettings.DurationLabel = _recordingSettings.TargetDuration.Label;
        // When no target duration is set, Duration is null and null seconds are stored.
        _appSettings.DurationSeconds = _recordingSettings.TargetDuration.Duration?.TotalSeconds;
        _appSettings.AutoSplitEnabled = _recordingSettings.AutoSplit;
        _appSettings.KeepOriginalRecording = _recordingSettings.KeepOriginalRecording;
        // Resolution, frame rate and quality are stored by their ToString names.
        _appSettings.Resolution = _recordingSettings.Resolution.ToString();
        _appSettings.FrameRate = _recordingSettings.FrameRate.ToString();
        _appSettings.Quality = _recordingSettings.Quality.ToString();
        // Bits per second become whole kilobits per second by integer division, so 2,500,999 bps
        // is stored as 2500 kbps; a null bitrate stays null.
        _appSettings.ManualVideoBitrateKbps = _recordingSettings.ManualVideoBitrateBps is int bps ? bps / 1000 : null;
        _appSettings.AudioMode = _recordingSettings.Audio.Mode.ToString();
        _appSettings.AudioPlaybackDeviceId = _recordingSettings.Audio.PlaybackDeviceId;
        _appSettings.AudioMicrophoneDeviceId = _recordingSettings.Audio.MicrophoneDeviceId;
        _appSettings.AudioMicrophoneMuted = _recordingSettings.Audio.MicrophoneMuted;
        _appSettings.AudioSystemMuted = _recordingSettings.Audio.SystemAudioMuted;
        _appSettings.AudioSystemVolume = _recordingSettings.Audio.SystemAudioVolume;
        _appSettings.AudioMicrophoneVolume = _recordingSettings.Audio.MicrophoneVolume;
        // Saving happens last, after all fields are copied, so the store receives the fully
        // updated object.
        _settingsStore.Save(_appSettings);
    }

    /// <summary>
    /// The persisted learned overhead for the <em>current</em> audio mode -- the no-audio value
    /// when no audio track will be muxed, the separate Mic+System value when both tracks are
    /// muxed, or the single-track value otherwise.
    /// </summary>
    private double? CurrentLearnedOverheadBytes() => _recordingSettings.Audio.Mode switch
    {
        AudioMode.NoAudio => _appSettings.LearnedOverheadBytesPerSample,
        AudioMode.Both => _appSettings.LearnedOverheadBytesPerSampleWithDualAudio,
        _ => _appSettings.LearnedOverheadBytesPerSampleWithAudio,
    };

    /// <summary>
    /// The persisted single-sample jump ceiling for the current audio mode -- same keying as
    /// <see cref="CurrentLearnedOverheadBytes"/>.
    /// </summary>
    private double? CurrentLearnedMaxTickJumpBytes() => _recordingSettings.Audio.Mode switch
    {
        AudioMode.NoAudio => _appSettings.LearnedMaxTickJumpBytes,
        AudioMode.Both => _appSettings.LearnedMaxTickJumpBytesWithDualAudio,
        _ => _appSettings.LearnedMaxTickJumpBytesWithAudio,
    };

    /// <summary>
    /// The persisted finalize-growth ceiling for the current audio mode -- same keying as
    /// <see cref="CurrentLearnedOverheadBytes"/>.
    /// </summary>
    private double? CurrentLearnedMaxFinalizeGrowthBytes() => _recordingSettings.Audio.Mode switch
    {
        AudioMode.NoAudio => _appSettings.LearnedMaxFinalizeGrowthBytes,
        AudioMode.Both => _appSettings.LearnedMaxFinalizeGrowthBytesWithDualAudio,
        _ => _appSettings.LearnedMaxFinalizeGrowthBytesWithAudio,
    };

    // ------------ Save folder ------------

    private async void OnChangeFolderClick(object sender, RoutedEventArgs e)
    {
        // This is an async void handler, so an escaping exception would surface on the UI context
        // instead of reaching a caller. Any failure is therefore caught here, logged and shown in
        // the status line.
        try
        {
            await ShowSaveFolderPickerAsync(forcePrompt: true, isFirstRun: false);
        }
        catch (Exception ex)
        {
            AppendToCrashLog("Couldn't change the recordings folder", ex);
            StatusText.Text = "Couldn't open the folder picker: " + ex.Message;
        }
    }

    /// <summary>
    /// Stores the capture item and the window handle, process name and window object. Display
    /// choices built in this file set no Window, so those three become null for displays.
    /// </summary>
    private void ApplySelectedSource(GraphicsCaptureItem item, CaptureSourceChoice choice)
    {
        _selectedItem = item;
        _selectedWindowHandle = choice.Window?.Hwnd;
        _selectedProcessName = choice.Window?.ProcessName;
        _selectedWindow = choice.Window;
        // A display shows only its label. A window also shows its sub-label, which for windows
        // built here is the process name, e.g. "Source: Report (editor)".
        SourceNameText.Text = choice.Display != null
            ? "Source: " + choice.Label
            : $"Source: {choice.Label} ({choice.SubLabel})";
        // Recomputed after the selection fields change so the recommendation reads the newly
        // chosen source.
        UpdateBitrateRecommendationText();
    }

    private void PersistCapturePreference(CaptureSourceChoice choice)
    {
        // Display wins if a choice somehow has both Display and Window. The primary flag and the
        // device name are both stored; resolution later uses the flag first and the name only for
        // non-primary displays.
        if (choice.Display is { } display)
        {
            _appSettings.PreferredCaptureKind = "Display";
            _appSettings.PreferredDisplayDeviceName = display.DeviceName;
            _appSettings.PreferredDisplayIsPrimary = display.IsPrimary;
            _appSettings.PreferredWindowTitle = null;
            _appSettings.PreferredWindowProcessName = null;
        }
        else if (choice.Window is { } window)
        {
            // The window handle is not stored. Later resolution matches on title plus process name
            // instead.
            _appSettings.PreferredCaptureKind = "Application";
            _appSettings.PreferredWindowTitle = window.Title;
            _appSettings.PreferredWindowProcessName = window.ProcessName;
            _appSettings.PreferredDisplayDeviceName = null;
        }
        // Saved after either branch. A choice with neither Display nor Window changes no fields
        // but still writes the store.
        _settingsStore.Save(_appSettings);
    }

    /// <summary>
    /// Tries to silently resolve the persisted capture source so it can be chosen without opening
    /// the picker. Returns false (with a <paramref name="missingSourceMessage"/> describing what is
    /// missing) if the preferred source can no longer be found.
    /// </summary>
    private bool TryResolvePreferredSource(out string? missingSourceMessage)
    {
        // Cleared at the start so every successful return leaves it null.
        missingSourceMessage = null;

        // The window path runs only for kind "Application" with a non-empty title. Any other kind,
        // including none, falls through to the display path below.
        if (_appSettings.PreferredCaptureKind == "Application" && !string.IsNullOrEmpty(_appSettings.PreferredWindowTitle))
        {
            int currentProcessId = Process.GetCurrentProcess().Id;
            IReadOnlyList<CapturableWindowInfo> windows = NativeWindowEnumerator.GetCapturableWindows(currentProcessId);
            // Title and process name must both match exactly. If several windows match, the first
            // one in enumeration order is used.
            CapturableWindowInfo? match = windows.FirstOrDefault(w =>
                w.Title == _appSettings.PreferredWindowTitle && w.ProcessName == _appSettings.PreferredWindowProcessName);

            if (match is null)
            {
                missingSourceMessage = Localization.Loc.TF("Recorder.Stage.PreviouslySelectedWindowGoneFormat", _appSettings.PreferredWindowTitle);
                return false;
            }

            try
            {
                // A listed window can still fail to produce a capture item, so that failure
                // becomes a message rather than an exception.
                GraphicsCaptureItem item = CaptureInterop.CreateItemForWindow(match.Hwnd);
                ApplySelectedSource(item, new CaptureSourceChoice { Label = match.Title, SubLabel = match.ProcessName, Window = match });
                return true;
            }
            catch (Exception ex)
            {
                missingSourceMessage = $"\"{_appSettings.PreferredWindowTitle}\" can no longer be captured: {ex.Message}";
                return false;
            }
        }

        // Only COMException and InvalidOperationException from enumeration become a message; other
        // exception types propagate to the caller.
        List<DisplayInfo> displays;
        try
        {
            displays = DisplayEnumerator.GetActiveDisplays();
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            missingSourceMessage = $"Couldn't list connected displays: {ex.Message}";
            return false;
        }

        DisplayInfo? displayMatch = null;
        // A saved primary display is matched by the primary flag, so it still resolves if another
        // monitor becomes primary. A saved non-primary display must reappear under the same device
        // name.
        if (_appSettings.PreferredCaptureKind == "Display")
        {
            displayMatch = _appSettings.PreferredDisplayIsPrimary
                ? displays.FirstOrDefault(d => d.IsPrimary)
                : displays.FirstOrDefault(d => d.DeviceName == _appSettings.PreferredDisplayDeviceName);

            if (displayMatch is null)
            {
                missingSourceMessage = Localization.Loc.T("Recorder.Stage.PreviouslySelectedDisplayGone");
                return false;
            }
        }
        else
        {
            // With no Display preference (including an Application kind whose title is empty), the
            // primary display is used, else the first active one; only an empty list fails. For
            // example, two displays where the second is primary resolves to the second.
            displayMatch = displays.FirstOrDefault(d => d.IsPrimary) ?? displays.FirstOrDefault();
            if (displayMatch is null)
            {
                missingSourceMessage = Localization.Loc.T("Recorder.Stage.NoDisplayFound");
                return false;
            }
        }

        try
        {
            // Neither success path in this method calls PersistCapturePreference, so silent
            // resolution leaves the stored preference unchanged.
            GraphicsCaptureItem item = CaptureInterop.CreateItemForMonitor(displayMatch.Handle);
            ApplySelectedSource(item, new CaptureSourceChoice
            {
                Label = displayMatch.DisplayLabel,
                SubLabel = $"{displayMatch.Width} x {displayMatch.Height}",
                Display = displayMatch,
            });
            return true;
        }
        catch (Exception ex)
        {
            missingSourceMessage = Localization.Loc.TF("Recorder.Stage.DisplayCannotBeCapturedFormat", $"{ex.Message}");
            return false;
        }
    }

    private void ShowMissingSourceWarning(string message, bool broughtByHotkey)
    {
        // The panel stays visible until one of its buttons hides it.
        SourceWarningText.Text = message;
        SourceWarningPanel.Visibility = Visibility.Visible;

        if (broughtByHotkey)
        {
            // Raise this window above the window the user is looking at.
            BringToForeground();
        }
    }

    private void BringToForeground()
    {
        try
        {
            // A failed restore is only logged; the warning text is already visible either way.
            ClipFit.App.Services.Capture.NativeWindowEnumerator.RestoreAndActivate(_hwnd);
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            // Best-effort "raise the window" - log the failure and carry on.
            ClipFit.App.Services.Diagnostics.Log($"BringToForeground EXCEPTION: {ex}");
        }
    }

    private void OnChooseAnotherApplicationClick(object sender, RoutedEventArgs e)
    {
        // Hides the warning first, then reuses the normal change-source handler with the same
        // sender and arguments.
        SourceWarningPanel.Visibility = Visibility.Collapsed;
        ChangeCaptureSourceButton_OnClick(sender, e);
    }

    private void OnUsePrimaryDisplayClick(object sender, RoutedEventArgs e)
    {
        // As in TryResolvePreferredSource, a failed display enumeration is reported, not thrown.
        List<DisplayInfo> displays;
        try
        {
            displays = DisplayEnumerator.GetActiveDisplays();
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            StatusText.Text = "Couldn't use the primary display: " + ex.Message;
            return;
        }
        // Same fallback as silent resolution: the primary display, otherwise the first active one.
        DisplayInfo? display = displays.FirstOrDefault(d => d.IsPrimary) ?? displays.FirstOrDefault();
        if (display is null)
        {
            StatusText.Text = Localization.Loc.T("Recorder.Stage.NoDisplayFound");
            return;
        }

        try
        {
            GraphicsCaptureItem item = CaptureInterop.CreateItemForMonitor(display.Handle);
            CaptureSourceChoice choice = new()
            {
                Label = display.DisplayLabel,
                SubLabel = $"{display.Width} x {display.Height}",
                Display = display,
            };
            // Unlike silent resolution, this explicit choice is persisted, so the next resolve
            // finds a Display preference marked primary.
            ApplySelectedSource(item, choice);
            PersistCapturePreference(choice);
        }
        catch (Exception ex)
        {
            // On failure the warning panel stays open, so the user can still pick another option.
            StatusText.Text = "Couldn't use the primary display: " + ex.Message;
            return;
        }

        // Reached only on success: the warning is hidden and any earlier status message is
        // cleared.
        SourceWarningPanel.Visibility = Visibility.Collapsed;
        StatusText.Text = string.Empty;
    }

    private void OnDismissSourceWarningClick(object sender, RoutedEventArgs e)
    {
        SourceWarningPanel.Visibility = Visibility.Collapsed;
    }

    // ------------ Settings dialog ------------

    /// <summary>
    /// Opens the Settings dialog from outside the window, as if the Settings button had been clicked.
    /// </summary>
    public void OpenSettings()
    {
        // The window itself is passed as sender, with new empty event args, so the handler does
        // not receive the Settings button as sender.
        Settings_Click(this, new RoutedEventArgs());
    }

    // ------------ Size limit / duration / modes ------------

    private void OnSizeLimitChanged(object sender, SelectionChangedEventArgs e)
    {
        // While `_initializing` is set, the handler returns so that selections made while filling
        // controls from saved settings are not written back and saved. A selection that is not a
        // SizeLimitOption, such as null, is also ignored.
        if (_initializing || SizeLimitCombo.SelectedItem is not SizeLimitOption option)
        {
            return;
        }

        // Settings are updated and saved before the dependent UI refreshes. Auto-split
        // availability is refreshed only on a size-limit change in this file.
        _recordingSettings.SizeLimit = option;
        PersistSettings();
        UpdateAutoSplitAvailability();
        UpdateSizeDisplayIdle();
        UpdateEstimatedTimeText();
    }

    private void OnAutoSplitToggled(object sender, RoutedEventArgs e)
    {
        if (_initializing)
        {
            return;
        }

        // The keep-original toggle is visible only while auto-split is on, and it is hidden again
        // as soon as auto-split is switched off.
        _recordingSettings.AutoSplit = AutoSplitToggle.IsOn;
        KeepOriginalToggle.Visibility = AutoSplitToggle.IsOn ? Visibility.Visible : Visibility.Collapsed;
        PersistSettings();
        UpdateEstimatedTimeText();
    }

    private void OnKeepOriginalToggled(object sender, RoutedEventArgs e)
    {
        if (_initializing)
        {
            return;
        }

        // Only the flag changes and is saved; no estimate or display depends on it here.
        _recordingSettings.KeepOriginalRecording = KeepOriginalToggle.IsOn;
        PersistSettings();
    }

    private void OnDurationChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing || DurationCombo.SelectedItem is not DurationOption option)
        {
            return;
        }

        // A duration change refreshes only the estimated-time text; the size displays and
        // auto-split availability are left as they are.
        _recordingSettings.TargetDuration = option;
        PersistSettings();
        UpdateEstimatedTimeText();
    }
}
