/*
 * Handles the Last Recording panel's actions plus the Settings and support buttons. The delete,
 * delete-original, retake and save actions all start from _lastRecordingPath and
 * _lastRecordingSession. Each asks for confirmation or a target where needed and releases the
 * last-recording preview before touching files. Deleting or retaking clears both fields and
 * returns the recorder to idle, whereas deleting the original only drops the original path from
 * the session record. Settings loads the hotkeys from _appSettings into the dialog, re-registers
 * hotkeys once it closes, and saves new values only on the primary button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ClipFit.App.Models;
using ClipFit.App.Models.Recording;
using ClipFit.App.Services;
using ClipFit.App.Services.Localization;
using ClipFit.App.Services.Recorder;
using ClipFit.App.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace ClipFit.App;

public sealed partial class MainWindow : Window
{
    private async void DeleteLastRecording_Click(object sender, RoutedEventArgs e)
    {
        if (_lastRecordingPath == null) return;
        // A multi-part session deletes every existing part plus the original. The empty-string
        // placeholder used for a missing original is dropped by the File.Exists filter. A single
        // recording deletes just its own file.
        var partsToDelete = _lastRecordingSession?.IsMultiPart == true
            ? _lastRecordingSession.ExistingPartsInOrder.Select(p => p.FullPath).Concat(new[] { _lastRecordingSession.OriginalFullPath ?? string.Empty }).Where(File.Exists).ToList()
            : new List<string> { _lastRecordingPath };
        var fileName = Path.GetFileName(_lastRecordingPath);
        // The Cancel button is the default, so pressing Enter doesn't delete anything.
        var confirmDialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            RequestedTheme = (Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default,
            Title = Loc.T(partsToDelete.Count > 1 ? "Dialogs.DeleteRecording.TitleSession" : "Dialogs.DeleteRecording.TitleSingle"),
            Content = partsToDelete.Count > 1 ? Loc.TF("Dialogs.DeleteRecording.ContentSessionFormat", partsToDelete.Count, _lastRecordingSession?.OriginalFullPath == null ? string.Empty : Loc.T("Dialogs.DeleteRecording.AndOriginal")) : Loc.TF("Dialogs.DeleteRecording.ContentSingleFormat", fileName),
            PrimaryButtonText = Loc.T("Dialogs.DeleteRecording.Delete"),
            CloseButtonText = Loc.T("Common.Cancel"),
            DefaultButton = ContentDialogButton.Close
        };
        var result = await confirmDialog.ShowAsync();
        if (result != ContentDialogResult.Primary) return;
        // Files that vanished while the dialog was open are reported as already removed, not as an
        // error.
        if (partsToDelete.Count == 0 || !partsToDelete.Any(File.Exists)) { LastRecordingActionStatusText.Text = Loc.T("Recorder.LastAction.AlreadyRemoved"); SetRecorderVisualState(RecorderVisualState.Idle); return; }
        // The preview is released before any file is deleted.
        ReleaseLastRecordingPreview();
        var deleted = 0; string? firstError = null;
        foreach (var path in partsToDelete)
        {
            if (!File.Exists(path)) continue;
            // Each file is sent to the Recycle Bin on a worker thread. After a failure the loop
            // goes on, and firstError holds the message of the latest failure.
            try { await Task.Run(() => Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin)); deleted++; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException) { firstError = ex.Message; }
        }
        // Both fields are cleared even when some deletions failed.
        _lastRecordingPath = null; _lastRecordingSession = null; SetRecorderVisualState(RecorderVisualState.Idle);
        // With errors, the status reports counts and that message, such as "Deleted 2 of 3
        // file(s)" followed by the error text.
        StatusText.Text = firstError == null ? partsToDelete.Count > 1 ? $"Deleted: {deleted} files (moved to Recycle Bin)" : $"Deleted: {fileName} (moved to Recycle Bin)" : $"Deleted {deleted} of {partsToDelete.Count} file(s); the rest couldn't be removed: {firstError}";
    }

    private async void DeleteOriginal_Click(object sender, RoutedEventArgs e)
    {
        if (_lastRecordingSession?.OriginalFullPath == null) return;

        var confirmDialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            RequestedTheme = (Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default,
            Title = Loc.T("Dialogs.DeleteOriginal.Title"),
            Content = Loc.T("Dialogs.DeleteOriginal.Content"),
            PrimaryButtonText = Loc.T("Dialogs.DeleteOriginal.Delete"),
            CloseButtonText = Loc.T("Common.Cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        var result = await confirmDialog.ShowAsync();
        if (result != ContentDialogResult.Primary) return;
        ReleaseLastRecordingPreview();
        // The delete runs off the UI thread and returns null on success, or the IO or access error
        // message.
        var failure = await Task.Run(() => { try { ClipFit.App.Services.Recorder.RecordingSessionFiles.DeleteOriginalSourcePart(_lastRecordingSession.OriginalFullPath); return null; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ex.Message; } });
        // The session record is replaced by a copy without the original path, so later dialogs no
        // longer offer the original or try to delete it.
        if (failure == null) { _lastRecordingSession = _lastRecordingSession with { OriginalFullPath = null }; StatusText.Text = Loc.T("Dialogs.DeleteOriginal.Deleted"); LastRecordingActionStatusText.Text = Loc.T("Dialogs.DeleteOriginal.Deleted"); }
        else { StatusText.Text = Loc.TF("Dialogs.DeleteOriginal.FailedFormat", failure); LastRecordingActionStatusText.Text = Loc.TF("Dialogs.DeleteOriginal.FailedFormat", failure); }
    }

    /// <summary>
    /// Nothing in this method deletes a file. It drops the last recording from the panel and sends
    /// the user to the recording page to pick a source again.
    /// </summary>
    private async void RedoLastRecording_Click(object? sender, RoutedEventArgs e)
    {
        if (_lastRecordingPath == null || !File.Exists(_lastRecordingPath))
        {
            LastRecordingActionStatusText.Text = Loc.T("Recorder.LastAction.NoLongerAvailable");
            return;
        }

        var retakeDialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            RequestedTheme = (Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default,
            Title = Loc.T("Dialogs.Retake.Title"),
            Content = Loc.T("Dialogs.Retake.Content"),
            PrimaryButtonText = Loc.T("Dialogs.Retake.Continue"),
            CloseButtonText = Loc.T("Common.Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };
        var confirmation = await retakeDialog.ShowAsync();
        if (confirmation != ContentDialogResult.Primary) return;

        ReleaseLastRecordingPreview();
        _lastRecordingPath = null;
        _lastRecordingSession = null;

        SetRecorderVisualState(RecorderVisualState.Idle);
        StatusText.Text = Loc.T("Dialogs.Retake.PleaseSelectSource");
        RecorderRecordingPage.IsChecked = true;
    }

    private async void SaveLastRecording_Click(object? sender, RoutedEventArgs e)
    {
        if (_lastRecordingPath == null || !File.Exists(_lastRecordingPath))
        {
            LastRecordingActionStatusText.Text = Loc.T("Recorder.LastAction.NoLongerAvailable");
            return;
        }

        var savePicker = new FileSavePicker();
        WindowInterop.AttachOwner(savePicker, _hwnd);
        savePicker.FileTypeChoices.Add("MP4 Video", new List<string> { ".mp4" });
        savePicker.SuggestedFileName = Path.GetFileNameWithoutExtension(_lastRecordingPath);

        StorageFile? saveFile;
        try
        {
            saveFile = await savePicker.PickSaveFileAsync();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            LastRecordingActionStatusText.Text = Loc.TF("Recorder.LastAction.CouldNotOpenSaveDialogFormat", ex.Message);
            return;
        }
        if (saveFile == null) return;

        // The copy goes first to a uniquely named temp file next to the target, and only then over
        // the chosen name. A failed copy therefore doesn't leave a partial file under that name,
        // and the temp file is removed on both paths.
        var tempPath = saveFile.Path + $".clipfit_tmp_{Guid.NewGuid():N}";
        try
        {
            await Task.Run(() => MediaClipService.CopyToSelectedPath(_lastRecordingPath, tempPath));
            File.Copy(tempPath, saveFile.Path, overwrite: true);
            File.Delete(tempPath);
            LastRecordingActionStatusText.Text = Loc.TF("Recorder.LastAction.SavedCopyToFormat", saveFile.Path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Cleanup IO errors are swallowed so that the save error is the one reported.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch (IOException) { }
            LastRecordingActionStatusText.Text = Loc.TF("Recorder.LastAction.CouldNotSaveCopyFormat", ex.Message);
        }
    }

    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (_hotkeyService == null) return;

        var startStop = new HotkeyBinding
        {
            Enabled = _appSettings.StartStopHotkeyEnabled,
            Modifiers = _appSettings.StartStopHotkeyModifiers,
            VirtualKey = _appSettings.StartStopHotkeyVirtualKey,
        };
        var pauseResume = new HotkeyBinding
        {
            Enabled = _appSettings.PauseResumeHotkeyEnabled,
            Modifiers = _appSettings.PauseResumeHotkeyModifiers,
            VirtualKey = _appSettings.PauseResumeHotkeyVirtualKey,
        };

        // A missing or unknown theme name falls back to Dark.
        AppTheme currentAppTheme = Enum.TryParse(_appSettings.Theme, out AppTheme parsedTheme) ? parsedTheme : AppTheme.Dark;
        var dialog = new SettingsDialog(startStop, pauseResume, _appSettings.SaveFolderPath, _hotkeyService, currentAppTheme, OnThemeSettingChanged, Loc.CurrentTag, OnLanguageSettingChanged)
        {
            XamlRoot = Content.XamlRoot,
            RequestedTheme = (Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default,
        };

        var result = await dialog.ShowAsync();

        // Hotkeys are re-registered and relabelled after every close, whatever the dialog result.
        RegisterConfiguredHotkeys();
        UpdateHotkeyButtonLabels();

        // A folder-change request takes precedence over the dialog result, so on this path hotkey
        // edits are not saved.
        if (dialog.ChangeFolderRequested)
        {
            try { await ShowSaveFolderPickerAsync(forcePrompt: true, isFirstRun: false); }
            catch (Exception ex) { AppendToCrashLog("Couldn't change the recordings folder from Settings", ex); }
            RefreshDashboardStorage();
            return;
        }

        if (result != ContentDialogResult.Primary) return;

        _appSettings.StartStopHotkeyEnabled = dialog.ResultStartStop.Enabled;
        _appSettings.StartStopHotkeyModifiers = dialog.ResultStartStop.Modifiers;
        _appSettings.StartStopHotkeyVirtualKey = dialog.ResultStartStop.VirtualKey;
        _appSettings.PauseResumeHotkeyEnabled = dialog.ResultPauseResume.Enabled;
        _appSettings.PauseResumeHotkeyModifiers = dialog.ResultPauseResume.Modifiers;
        _appSettings.PauseResumeHotkeyVirtualKey = dialog.ResultPauseResume.VirtualKey;
        // The settings are saved before the new hotkeys are registered and labelled.
        _settingsStore.Save(_appSettings);

        RegisterConfiguredHotkeys();
        UpdateHotkeyButtonLabels();
    }

    private async void SupportUs_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens an external support page in the default browser. A launch that throws one of
            // these exceptions only sets a status message.
            await Launcher.LaunchUriAsync(new Uri("https://www.paypal.com/paypalme/samplemaker"));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or ArgumentException)
        {
            StatusText.Text = Loc.T("Recorder.LastAction.CouldNotOpenBrowserSupportUs");
        }
    }
}
