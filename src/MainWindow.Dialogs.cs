/*
 * Runs MainWindow's long file operations (size-limit correction, splitting, copying, recycle-bin
 * deletion) on thread-pool tasks, and shows the window's modal dialogs. Background results reach
 * the UI only through _dispatcherQueue, so controls are updated on the UI thread. The three
 * close-confirmation methods return true only when the window may close, after stopping or waiting
 * for the recording, voiceover or split they cover. Each dialog is given the window's XamlRoot and
 * current theme before ShowAsync, and the save-folder picker writes settings only when the user
 * confirms a folder.
 */
using ClipFit.App.Services.Editing;
using ClipFit.App.Services.Localization;
using ClipFit.App.Services.Recording;
using ClipFit.App.Views;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.VisualBasic.FileIO;

namespace ClipFit.App;

public sealed partial class MainWindow : Window
{
    private void ShowSizeLimitCorrectionStarted(string label)
    {
        WarningText.Text = label + ": Adjusting video to fit your selected size limit...";
        WarningText.Visibility = Visibility.Visible;
    }

    private async Task CorrectSizeLimitAsync(string label, string path, long maxBytes)
    {
        // Correction runs off the UI thread with no way to cancel; the awaited result has three
        // outcomes, which decide the message below.
        var result = await Task.Run(() => SizeLimitCorrector.TryCorrect(path, maxBytes, CancellationToken.None));
        // The continuation may not be on the UI thread, so control updates are queued to the
        // dispatcher.
        _dispatcherQueue.TryEnqueue(() =>
        {
            string fileName = Path.GetFileName(path);
            if (result.Success)
            {
                // A null FinalBytes becomes 0. For example, 24,500,000 bytes gives 24.5 MB, and a
                // 25,000,000-byte limit prints as "25".
                double finalMegabytes = result.FinalBytes.GetValueOrDefault() / 1e6;
                WarningText.Text = $"{label}: Corrected and verified — {fileName} is now {finalMegabytes:0.0} MB, within the {maxBytes / 1e6:0.#} MB limit.";
                FileSizeText.Text = Loc.TF("Recorder.Stage.FinalSavedSizeVerifiedFormat", $"{finalMegabytes:0.0}");
            }
            else if (result.Attempted)
            {
                WarningText.Text = $"{label}: Couldn't bring {fileName} under its size limit ({result.ErrorMessage ?? "unknown error"}). The original recording was kept — it may be too large to upload as-is.";
            }
            else
            {
                WarningText.Text = $"{label}: {fileName} is over its size limit and could not be safely corrected ({result.ErrorMessage ?? "unknown error"}). The original recording was kept.";
            }

            WarningText.Visibility = Visibility.Visible;
        });
    }

    private void Splitter_ProgressChanged(object? sender, SplitProgressEventArgs progress)
    {
        _dispatcherQueue.TryEnqueue(() =>
        {
            SplitProgressBar.IsIndeterminate = false;
            // Maximum is never below the current part, so Value stays in range when the estimate
            // is too low. Part 5 with an estimate of 4 sets Maximum to 5.
            SplitProgressBar.Maximum = Math.Max(progress.PartNumber, progress.EstimatedTotalParts);
            SplitProgressBar.Value = progress.PartNumber;
            // Part numbers are padded to three digits, so part 7 shows as "007".
            SplitProgressText.Text = Loc.TF("Recorder.SplitProgress.CreatedPartFormat", $"{progress.PartNumber:000}", progress.EstimatedTotalParts);
        });
    }

    /// <summary>
    /// The split runs on the thread pool and watches the token from cts, so cancelling that source
    /// can stop it.
    /// </summary>
    private static Task<SplitResult> RunSplitAsync(
        RecordingSplitter splitter,
        string sourcePath,
        long maxBytesPerPart,
        bool keepOriginal,
        AppQualityProfile appProfile,
        CancellationTokenSource cts) =>
        Task.Run(() => splitter.Split(sourcePath, maxBytesPerPart, keepOriginal, appProfile, cts.Token));

    private static void UpdatePartComboEnabled(ComboBox partCombo, RadioButtons radios)
    {
        // Enabled only when the selected item is a RadioButton whose Tag is "individual"; no
        // selection or any other tag disables it.
        partCombo.IsEnabled = (radios.SelectedItem as RadioButton)?.Tag as string == "individual";
    }

    /// <summary>
    /// The overwrite flag replaces any file already at tempPath.
    /// </summary>
    private Task CopyLastRecordingAsync(string tempPath) =>
        Task.Run(() => File.Copy(_lastRecordingPath, tempPath, true));

    /// <summary>
    /// The file goes to the recycle bin instead of being deleted permanently, and only error
    /// dialogs are shown.
    /// </summary>
    private static Task SendToRecycleBinAsync(string pathToDelete) =>
        Task.Run(() => FileSystem.DeleteFile(pathToDelete, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin));

    private async Task<bool> ConfirmCloseWhileSplitRunningAsync()
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
        };
        dialog.RequestedTheme = (Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default;
        dialog.Title = Loc.T("Dialogs.SplitStillRunning.Title");
        dialog.Content = Loc.T("Dialogs.SplitStillRunning.ContentOnClose");
        dialog.PrimaryButtonText = Loc.T("Dialogs.SplitStillRunning.FinishThenClose");
        dialog.SecondaryButtonText = Loc.T("Dialogs.SplitStillRunning.CancelAndClose");
        dialog.CloseButtonText = Loc.T("Common.Cancel");
        // Close is the default button, so pressing Enter cancels the close.
        dialog.DefaultButton = ContentDialogButton.Close;
        var result = await dialog.ShowAsync();
        // None means Cancel or dismissal, so the window stays open and the split keeps running.
        if (result == ContentDialogResult.None)
        {
            return false;
        }

        // Secondary cancels the split. Primary lets it finish. In both cases the method then waits
        // for the task.
        if (result == ContentDialogResult.Secondary)
        {
            _splitCts?.Cancel();
        }

        // Exceptions from the awaited split, including cancellation, are ignored so the close goes
        // ahead either way.
        try
        {
            if (_splitTask is not null)
            {
                await _splitTask;
            }
        }
        catch (Exception)
        {
        }

        return true;
    }

    private async Task<bool> ConfirmCloseWhileRecordingAsync()
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
        };
        dialog.RequestedTheme = (Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default;
        dialog.Title = Loc.T("Errors.RecordingStillActiveTitle");
        dialog.Content = Loc.T("Errors.RecordingStillActiveContent");
        dialog.PrimaryButtonText = Loc.T("Errors.StopRecordingAndClose");
        dialog.CloseButtonText = Loc.T("Common.Cancel");
        dialog.DefaultButton = ContentDialogButton.Close;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return false;
        }

        // Closing is allowed only if the stop completed; on failure an error dialog is shown and
        // false keeps the window open.
        bool stopped = await StopActiveRecordingAndWaitAsync();
        if (!stopped)
        {
            var errorDialog = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
            };
            errorDialog.RequestedTheme = (Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default;
            errorDialog.Title = Loc.T("Errors.CouldNotFinishRecordingTitle");
            errorDialog.Content = Loc.T("Errors.CouldNotFinishRecordingContent");
            errorDialog.CloseButtonText = Loc.T("Common.OK");
            await errorDialog.ShowAsync();
        }

        return stopped;
    }

    private async Task<bool> ConfirmCloseWhileVoiceoverAsync(Func<Task> stopVoiceover)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
        };
        dialog.RequestedTheme = (Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default;
        dialog.Title = Loc.T("Dialogs.VoiceoverActive.Title");
        dialog.Content = Loc.T("Dialogs.VoiceoverActive.Content");
        dialog.PrimaryButtonText = Loc.T("Errors.StopRecordingAndClose");
        dialog.CloseButtonText = Loc.T("Common.Cancel");
        dialog.DefaultButton = ContentDialogButton.Close;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return false;
        }

        // The caller's stop routine is awaited before the close is approved.
        await stopVoiceover();
        return true;
    }

    private async Task ShowSaveFolderPickerAsync(bool forcePrompt, bool isFirstRun)
    {
        // The prompt is skipped only when it is not forced, it is not the first run, and the saved
        // folder is non-empty and still exists. An empty or deleted path falls through to the
        // picker.
        if (!forcePrompt
            && !isFirstRun
            && !string.IsNullOrEmpty(_appSettings.SaveFolderPath)
            && Directory.Exists(_appSettings.SaveFolderPath))
        {
            return;
        }

        var hwnd = Services.WindowInterop.GetHwnd(this);
        var dialog = new FolderPickerDialog(hwnd, isFirstRun, _appSettings.SaveFolderPath)
        {
            XamlRoot = Content.XamlRoot,
        };
        dialog.RequestedTheme = (Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default;
        // Cancelling, or confirming with no folder, leaves the saved path and FirstRunCompleted
        // unchanged.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && dialog.SelectedFolderPath is not null)
        {
            _appSettings.SaveFolderPath = dialog.SelectedFolderPath;
            _appSettings.FirstRunCompleted = true;
            _settingsStore.Save(_appSettings);
            SaveFolderText.Text = dialog.SelectedFolderPath;
        }
    }

    private async void ChangeCaptureSourceButton_OnClick(object sender, RoutedEventArgs e)
    {
        var shellProcess = System.Diagnostics.Process.GetCurrentProcess();
        var dialog = new Views.CaptureSourceDialog(shellProcess.Id)
        {
            XamlRoot = Content.XamlRoot,
        };
        dialog.RequestedTheme = (Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default;
        ContentDialogResult result;
        // If showing the dialog throws, the error is logged, reported in the status text, and the
        // current source is left as it was.
        try
        {
            result = await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            AppendToCrashLog("Couldn't show the capture source selector", ex);
            StatusText.Text = "Couldn't open the source selector: " + ex.Message;
            return;
        }

        // The source changes only when Primary was chosen and both the item and the choice are
        // set.
        if (result != ContentDialogResult.Primary || dialog.SelectedItem is null || dialog.SelectedChoice is null)
        {
            return;
        }

        ApplySelectedSource(dialog.SelectedItem, dialog.SelectedChoice);
        PersistCapturePreference(dialog.SelectedChoice);
        // After a successful apply, old status text and the source warning are cleared.
        StatusText.Text = string.Empty;
        SourceWarningPanel.Visibility = Visibility.Collapsed;
    }
}
