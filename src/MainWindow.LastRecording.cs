/*
 * Handles the end of a recording and everything the Recorder page then does with the finished
 * file. When the recorder reports a stop, the window updates its controls on the UI thread and
 * folds the measured size figures into learned values in the app settings. It then either shows
 * the saved file or splits it into size-limited parts on a background task. A split's result is
 * written to a session manifest and shown in the Last Recording panel. The panel's player, seek
 * slider, part selector and timer share the _lastRecording* fields, and the save, copy, share,
 * delete and open-in-editor actions read _lastRecordingPath.
 */
using ClipFit.App.Services;
using ClipFit.App.Services.Hotkeys;
using ClipFit.App.Services.Recording;
using WinRT.Interop;
using System.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using ClipFit.App.Models.Recording;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using ClipFit.App.Services.Capture;
using ClipFit.App.Services.Editing;
using ClipFit.App.Services.Localization;
using ClipFit.App.Services.Trial;

namespace ClipFit.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The stop event is not assumed to arrive on the UI thread, so all of its work is queued on
    /// _dispatcherQueue. The handler first picks one of three outcomes: success with a split
    /// pending, plain success, or failure. It then updates the learned size figures for every
    /// outcome. The active session is disposed only at the very end, after every field of the event
    /// has been read.
    /// </summary>
    private void OnSessionStopped(object? sender, RecordingStoppedEventArgs e)
    {
        _dispatcherQueue.TryEnqueue(() =>
        {
            PauseButton.IsEnabled = false;
            SetConfigControlsEnabled(isEnabled: true);
            RemainingTimeText.Text = string.Empty;
            UpdateHotkeyButtonLabels();
            StopRingGlowPulse();

            // Decimal megabytes are used, so 250,000,000 bytes shows as 250.0.
            var sizeMb = e.FinalFileSizeBytes / 1_000_000.0;
            // When an automatic split follows, the Last Recording panel is not shown here;
            // RunSplitAsync shows it once parts exist on disk.
            if (e.Success && e.AutoSplitPending)
            {
                SetRecorderVisualState(RecorderVisualState.Idle);
                ClearRecorderRingArc();
                TimerText.Text = "00:00:00";
                ElapsedTimeText.Text = "00:00:00";
                StatusText.Text = Loc.TF("Recorder.Stage.RecordingFinishedCreatingPartsFormat", $"{sizeMb:0.0}");
                // With no size limit configured, long.MaxValue is passed, so no part is ever
                // capped by size.
                var maxBytes = _recordingSettings.SizeLimit.MaxBytes ?? long.MaxValue;
                // The split task is stored rather than awaited, so this dispatcher callback
                // returns at once; its synchronous start still runs on the UI thread.
                _splitTask = RunSplitAsync(e.OutputPath, maxBytes, _recordingSettings.KeepOriginalRecording, e.AppProfile);
            }
            else if (e.Success)
            {
                FileSizeText.Text = Loc.TF("Recorder.Stage.FinalSavedSizeVerifiedFormat", $"{sizeMb:0.0}");
                // The bar shows the share of the size limit that was used, clamped to 0–100. For
                // example, 95,000,000 bytes against a 100,000,000-byte limit gives 95. With no
                // limit set, the bar is 0.
                SizeProgressBar.Value = _recordingSettings.SizeLimit.MaxBytes is { } finalLimit ? Math.Clamp(e.FinalFileSizeBytes * 100.0 / finalLimit, 0, 100) : 0;
                SetRecorderVisualState(RecorderVisualState.Completed);
                ClearRecorderRingArc();
                TimerText.Text = "00:00:00";
                ElapsedTimeText.Text = "00:00:00";
                StatusText.Text = e.AudioFailedDuringRecording
                    ? $"Saved: {Path.GetFileName(e.OutputPath)} ({e.OutputWidth}x{e.OutputHeight}) — audio capture failed partway through; audio may be missing or incomplete."
                    : $"Saved: {Path.GetFileName(e.OutputPath)} ({e.OutputWidth}x{e.OutputHeight})";
                // The session is rebuilt from the manifest for this output path, and the panel
                // loads without being awaited.
                _ = ShowLastRecordingPanelAsync(RecordingSessionManifestStore.ResolveSession(e.OutputPath));
            }
            else
            {
                SetRecorderVisualState(RecorderVisualState.Idle);
                // Falls back to a localized "unknown error" text when the recorder gave no
                // message.
                StatusText.Text = Loc.TF("Recorder.Stage.RecordingDidNotCompleteFormat", e.ErrorMessage ?? Loc.T("Recorder.Stage.UnknownError"));
                ClearRecorderRingArc();
            }

            // Runs only when the recorder measured the finalization overhead. The three buckets
            // exclude each other, and dual audio is checked first, so a dual-audio recording
            // updates only the dual-audio average. Each counter is incremented after its average
            // is updated, so UpdateLearnedAverage receives the number of earlier updates, not
            // counting this one.
            if (e.MeasuredFinalizationOverheadBytes is { } measured)
            {
                if (e.IncludedDualAudio)
                {
                    _appSettings.LearnedOverheadBytesPerSampleWithDualAudio =
                        SizePredictor.UpdateLearnedAverage(
                            _appSettings.LearnedOverheadBytesPerSampleWithDualAudio,
                            _appSettings.LearnedOverheadBytesPerSampleWithDualAudioUpdates,
                            measured,
                            e.MeasuredFinalizationSamplesEncoded);
                    _appSettings.LearnedOverheadBytesPerSampleWithDualAudioUpdates++;
                }
                else if (e.IncludedAudio)
                {
                    _appSettings.LearnedOverheadBytesPerSampleWithAudio =
                        SizePredictor.UpdateLearnedAverage(
                            _appSettings.LearnedOverheadBytesPerSampleWithAudio,
                            _appSettings.LearnedOverheadBytesPerSampleWithAudioUpdates,
                            measured,
                            e.MeasuredFinalizationSamplesEncoded);
                    _appSettings.LearnedOverheadBytesPerSampleWithAudioUpdates++;
                }
                else
                {
                    _appSettings.LearnedOverheadBytesPerSample =
                        SizePredictor.UpdateLearnedAverage(
                            _appSettings.LearnedOverheadBytesPerSample,
                            _appSettings.LearnedOverheadBytesPerSampleUpdates,
                            measured,
                            e.MeasuredFinalizationSamplesEncoded);
                    _appSettings.LearnedOverheadBytesPerSampleUpdates++;
                }
                // Persisted here so the averages survive even if the burst update below fails.
                _settingsStore.Save(_appSettings);
            }

            // The peak burst figures are updated on every stop, failed or not, using the same
            // audio bucketing as the averages above.
            if (e.IncludedDualAudio)
            {
                _appSettings.LearnedMaxTickJumpBytesWithDualAudio =
                    SizePredictor.UpdateLearnedMaxBurstBytes(
                        _appSettings.LearnedMaxTickJumpBytesWithDualAudio,
                        e.MeasuredPeakTickJumpBytes);
                _appSettings.LearnedMaxFinalizeGrowthBytesWithDualAudio =
                    SizePredictor.UpdateLearnedMaxBurstBytes(
                        _appSettings.LearnedMaxFinalizeGrowthBytesWithDualAudio,
                        e.MeasuredPeakFinalizeGrowthBytes);
            }
            else if (e.IncludedAudio)
            {
                _appSettings.LearnedMaxTickJumpBytesWithAudio =
                    SizePredictor.UpdateLearnedMaxBurstBytes(
                        _appSettings.LearnedMaxTickJumpBytesWithAudio,
                        e.MeasuredPeakTickJumpBytes);
                _appSettings.LearnedMaxFinalizeGrowthBytesWithAudio =
                    SizePredictor.UpdateLearnedMaxBurstBytes(
                        _appSettings.LearnedMaxFinalizeGrowthBytesWithAudio,
                        e.MeasuredPeakFinalizeGrowthBytes);
            }
            else
            {
                _appSettings.LearnedMaxTickJumpBytes =
                    SizePredictor.UpdateLearnedMaxBurstBytes(
                        _appSettings.LearnedMaxTickJumpBytes,
                        e.MeasuredPeakTickJumpBytes);
                _appSettings.LearnedMaxFinalizeGrowthBytes =
                    SizePredictor.UpdateLearnedMaxBurstBytes(
                        _appSettings.LearnedMaxFinalizeGrowthBytes,
                        e.MeasuredPeakFinalizeGrowthBytes);
            }
            _settingsStore.Save(_appSettings);
            // Refreshes the time estimate so it uses the learned figures just saved.
            UpdateEstimatedTimeText();
            _activeSession?.Dispose();
            _activeSession = null;
        });
    }

    // ---- Multi-file split -------------------------------------------------

    private async Task RunSplitAsync(string sourcePath, long maxBytesPerPart, bool keepOriginal, AppQualityProfile appProfile)
    {
        // Runs on the UI thread up to the first await. It hides the segment metrics and any
        // earlier Last Recording panel so they are not shown while parts are being created.
        SegmentsMetricPanel.Visibility = Visibility.Collapsed;
        LastRecordingPanel.Visibility = Visibility.Collapsed;
        SplitProgressPanel.Visibility = Visibility.Visible;
        SplitProgressBar.IsIndeterminate = true;
        SplitProgressText.Text = Loc.T("Recorder.SplitProgress.Verifying");
        SplitCancelButton.IsEnabled = true;

        // The token source is also published in _splitCts so OnCancelSplitClick can reach it. The
        // local copy lets the finally block dispose this exact instance.
        var cts = new CancellationTokenSource();
        _splitCts = cts;
        var splitter = new RecordingSplitter();
        // The splitter raises progress from its worker thread, so each update is re-queued onto
        // the UI thread before it touches any control.
        void OnProgress(object? sender, SplitProgressEventArgs args)
        {
            _dispatcherQueue.TryEnqueue(() =>
            {
                // A completed event reports either cancellation or the final part count. It ends
                // handling early so the per-stage text below does not overwrite it.
                if (args.Completed)
                {
                    SplitProgressBar.IsIndeterminate = false;
                    SplitProgressBar.Value = 100;
                    SplitProgressText.Text = args.Cancelled
                        ? Loc.T("Recorder.SplitProgress.Cancelled")
                        : string.IsNullOrWhiteSpace(args.InputBytesSkipSummary)
                            ? Loc.TF("Recorder.SplitProgress.PartsReadyFormat", "{0}", $"{args.TotalParts:000}")
                            : Loc.TF("Recorder.SplitProgress.PartsReadySkippedFormat", "{0}", $"{args.TotalParts:000}", args.InputBytesSkipSummary);
                    return;
                }
                var stageText = args.Stage switch
                {
                    SplitProgressStage.Verifying => Loc.T("Recorder.SplitProgress.Verifying", "verifying recording before splitting"),
                    SplitProgressStage.Remuxing => Loc.T("Recorder.SplitProgress.Remuxing", "creating upload-ready MP4 parts"),
                    SplitProgressStage.Verified => Loc.T("Recorder.SplitProgress.Verified", "verifying each part matches the continuous recording in order"),
                    SplitProgressStage.Promoting => Loc.T("Recorder.SplitProgress.Promoting", "finalizing part files"),
                    SplitProgressStage.CleaningUp => Loc.T("Recorder.SplitProgress.CleaningUp", "cleaning up continuous recording"),
                    SplitProgressStage.Salvaging => Loc.T("Recorder.SplitProgress.Salvaging", "salvaging recovered stream parts"),
                    _ => Loc.T("Recorder.SplitProgress.Preparing", "preparing split"),
                };
                // Part numbers are padded to three digits, so part 7 of 12 reads "007 of 012". The
                // byte-skip summary is appended only when the splitter supplies one.
                SplitProgressText.Text = string.IsNullOrWhiteSpace(args.InputBytesSkipSummary)
                    ? Loc.TF("Recorder.SplitProgress.PartProgressFormat", "Creating upload-ready part {0} of {1} — {2}", $"{args.CurrentPart:000}", $"{args.TotalParts:000}", stageText)
                    : Loc.TF("Recorder.SplitProgress.PartProgressSkippedFormat", "Creating upload-ready part {0} of {1} — {2}; {3}", $"{args.CurrentPart:000}", $"{args.TotalParts:000}", stageText, args.InputBytesSkipSummary);
                SplitProgressBar.IsIndeterminate = false;
                // Fraction is expected in 0..1 and is turned into a percentage clamped to 0–100;
                // for example, 0.42 becomes 42.
                SplitProgressBar.Value = Math.Clamp(args.Fraction * 100.0, 0, 100);
            });
        }
        // Subscribed before Split starts so no early stage is missed, and removed in finally so
        // the handler does not outlive this call.
        splitter.Progress += OnProgress;

        SplitResult result;
        try
        {
            // Split is synchronous, so it runs on the thread pool. The token goes both to
            // Task.Run, which throws if cancellation comes before the work starts, and to Split
            // itself.
            result = await Task.Run(
                () => splitter.Split(sourcePath, maxBytesPerPart, keepOriginal, cts.Token),
                cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation by exception becomes a cancelled result with no parts, so the branch
            // below reports that the continuous recording was left unchanged.
            result = new SplitResult(Success: false, Cancelled: true, Parts: Array.Empty<SplitPartResult>(),
                ErrorMessage: null, OriginalDeleted: false);
        }
        finally
        {
            splitter.Progress -= OnProgress;
            // The field is cleared only if it still refers to this split's token source, so a
            // newer split's source is never removed.
            if (ReferenceEquals(_splitCts, cts)) _splitCts = null;
            cts.Dispose();
        }

        // After the await, execution resumes on the captured UI context, so controls can be
        // touched directly from here on.
        SplitProgressPanel.Visibility = Visibility.Collapsed;

        // Parts made before a cancellation are kept. They are recorded in a manifest with
        // splitComplete false and shown in the panel; with no parts, nothing is saved or shown.
        if (result.Cancelled)
        {
            var created = result.Parts.Count;
            StatusText.Text = created <= 0
                ? "Splitting cancelled. The continuous recording was not changed."
                : $"Splitting cancelled — {created} part{(created == 1 ? string.Empty : "s")} already created and kept. The continuous recording was not changed.";
            if (created > 0)
            {
                var session = BuildAndPersistSession(sourcePath, maxBytesPerPart, keepOriginal, result, splitComplete: false);
                SetRecorderVisualState(RecorderVisualState.Completed);
                _ = ShowLastRecordingPanelAsync(session);
            }
            return;
        }

        // On failure, no manifest is written and the panel stays hidden; the status names the
        // continuous file that was kept.
        if (!result.Success)
        {
            StatusText.Text = $"Couldn't finish creating upload-ready parts: {result.ErrorMessage ?? "unknown error"}. " +
                $"The continuous recording was kept at {Path.GetFileName(sourcePath)}.";
            return;
        }

        SegmentsMetricPanel.Visibility = Visibility.Visible;
        // Shows the part count, so 3 parts gives "Part 003".
        PartNumberText.Text = $"Part {result.Parts.Count:000}";
        ClipsSavedText.Text = result.Parts.Count == 1 ? "1 part created" : $"{result.Parts.Count} parts created";
        // Relies on a successful result having at least one part.
        var lastPart = result.Parts[^1];
        // There are three cases for the note. A kept original is named. A deleted original adds
        // nothing. An original that was meant to be removed but is still there gets a note saying
        // so.
        var keptOriginalNote = keepOriginal
            ? " The original continuous recording was kept as " + Path.GetFileName(sourcePath) + "."
            : result.OriginalDeleted
                ? string.Empty
                : " The original continuous recording could not be removed and was kept.";
        StatusText.Text = (result.Parts.Count == 1
            ? $"Created 1 upload-ready part: {Path.GetFileName(lastPart.Path)}."
            : $"Created {result.Parts.Count} upload-ready parts: {Path.GetFileName(result.Parts[0].Path)} through {Path.GetFileName(lastPart.Path)}.") + keptOriginalNote;

        var finalSession = BuildAndPersistSession(sourcePath, maxBytesPerPart, keepOriginal, result, splitComplete: true);
        SetRecorderVisualState(RecorderVisualState.Completed);
        _ = ShowLastRecordingPanelAsync(finalSession);
    }

    /// <summary>
    /// Writes the session manifest beside the source file, then builds the in-memory session used
    /// by the Last Recording panel. Both use the same session id and parts list.
    /// </summary>
    private static RecordingSessionInfo BuildAndPersistSession(
        string sourcePath, long maxBytesPerPart, bool keepOriginal, SplitResult result, bool splitComplete)
    {
        var folder = Path.GetDirectoryName(sourcePath);
        // A bare file name has no directory part, so the current directory "." is used instead.
        if (string.IsNullOrEmpty(folder)) folder = ".";
        var sessionId = RecordingSessionManifestStore.SessionIdFor(sourcePath);
        // The original is named only when it was meant to be kept, the splitter did not delete it,
        // and it is still on disk; otherwise the manifest records no original.
        var originalKept = keepOriginal && !result.OriginalDeleted && File.Exists(sourcePath)
            ? Path.GetFileName(sourcePath)
            : null;
        RecordingSessionManifestStore.Save(folder, sessionId,
            originalFileName: originalKept,
            parts: result.Parts,
            configuredMaxBytesPerPart: maxBytesPerPart,
            splitComplete: splitComplete);

        // Whether each part exists is checked now, so parts that are already missing are marked as
        // such.
        var parts = result.Parts.Select(p => new RecordingSessionPartInfo(
            p.PartNumber, p.Path, p.FinalBytes, p.Duration, File.Exists(p.Path))).ToList();
        return new RecordingSessionInfo
        {
            SessionId = sessionId,
            FolderPath = folder,
            OriginalFullPath = originalKept == null ? null : Path.Combine(folder, originalKept),
            Parts = parts,
            ConfiguredMaxBytesPerPart = maxBytesPerPart,
            SplitComplete = splitComplete,
        };
    }

    /// <summary>
    /// Disabling the button makes a second click impossible. When no split is running, _splitCts is
    /// null and nothing is cancelled.
    /// </summary>
    private void OnCancelSplitClick(object sender, RoutedEventArgs e)
    {
        SplitCancelButton.IsEnabled = false;
        SplitProgressText.Text = Loc.T("Recorder.SplitProgress.Cancelling");
        _splitCts?.Cancel();
    }

    /// <summary>
    /// Reveals the Last Recording panel for a just-finished session and loads whichever file should be
    /// previewed: the original continuous file while it still exists, otherwise the parts still on
    /// disk as one timeline (a lone part plays on its own).
    /// </summary>
    private async Task ShowLastRecordingPanelAsync(RecordingSessionInfo session)
    {
        // Sets the visual state before any await, so the recorder shows the completed state even
        // while the preview is still loading.
        SetRecorderVisualState(RecorderVisualState.Completed);

        // The suppress flag keeps OnLastRecordingSeekChanged from treating this reset of the
        // slider as a user seek.
        _suppressLastRecordingSeekEvent = true;
        _lastRecordingPlayer.AutoPlay = false;
        LastRecordingSeekSlider.Value = 0;
        _suppressLastRecordingSeekEvent = false;
        _lastRecordingLastObservedPosition = null;
        // Detaching the earlier source and thumbnail first means the old session's media cannot
        // show while the new one loads.
        _lastRecordingPlayer.Source = null;
        LastRecordingThumbnailImage.Source = null;
        LastRecordingPositionText.Text = Loc.T("Recorder.Placeholder.LoadingPreview");

        // File.Exists is passed as the existence check, so the choice of preview file reflects the
        // disk at this moment.
        var (previewPath, durations) =
            PartTransitionPlaybackLogic.ResolveSessionForPreview(session, File.Exists);

        // The panel is made visible only after the thumbnail has loaded, so it never appears with
        // the previous session's image. A missing thumbnail is made from the previewed file.
        var thumbnail = await RecordingThumbnailService.LoadAsync(session.SessionId, previewPath);
        // Passing a file path lets the service make a thumbnail from the previewed file when none
        // is stored.
        LastRecordingThumbnailImage.Source = thumbnail;
        LastRecordingPanel.Visibility = Visibility.Visible;

        // Without the original, the parts still on disk play stitched into one timeline, so the
        // seek slider and "Part X of N" follow what plays.
        if (previewPath != session.OriginalFullPath && session.ExistingPartsInOrder.Count > 1)
        {
            await PopulateLastRecordingPanelAsync(session);
            // The slider is enabled only if PopulateLastRecordingPanelAsync managed to load a
            // source.
            LastRecordingSeekSlider.IsEnabled = _lastRecordingPlayer.Source != null;
            return;
        }

        _lastRecordingPath = previewPath;
        _lastRecordingSession = session;

        // The virtual start offsets and total duration feed CurrentPlayingPartNumber and the part
        // label in the status text.
        _lastRecordingIsMultiPart = session.IsMultiPart;
        _lastRecordingPartVirtualStarts = durations.Starts;
        _lastRecordingTotalVirtualDuration = durations.Total;

        // ResolveSessionForPreview returned the original's pseudo-session but the file itself is gone
        // between the check and now — fall back to the first still-playable part, or the raw original if
        // nothing at all survived, rather than trying to load a missing file into the player.
        if (!File.Exists(previewPath))
        {
            var fallback = session.Parts.FirstOrDefault(p => p.Exists);
            _lastRecordingPath = fallback?.FullPath ?? previewPath;
            _lastRecordingIsMultiPart = false;
            // A single fallback file is previewed as a one-part timeline starting at zero, with
            // its own duration as the total.
            _lastRecordingPartVirtualStarts = [TimeSpan.Zero];
            _lastRecordingTotalVirtualDuration = fallback?.Duration ?? TimeSpan.Zero;
        }

        // If even the fallback is missing, the player source stays null and only the thumbnail and
        // a notice are shown.
        if (File.Exists(_lastRecordingPath))
        {
            _lastRecordingPlayer.Source = MediaSource.CreateFromUri(new Uri(_lastRecordingPath));
            LastRecordingActionStatusText.Text = string.Empty;
        }
        else
        {
            LastRecordingActionStatusText.Text = Loc.T("Recorder.LastAction.PreviewUnavailableThumbnailOnly");
        }

        LastRecordingSeekSlider.IsEnabled = _lastRecordingPlayer.Source != null;

        // Rebuilds the part selector and details, and points the selector at the first entry
        // without firing its change handler.
        UpdatePartSelectorCombo(session);
        ShowLastRecordingDetails(session);
    }

    /// <summary>
    /// Single-file sessions get only the times, such as "01:05 / 03:00". Multi-part sessions add a
    /// state prefix and a part label, such as "Now Playing: Part 2 of 3 — 01:05 / 03:00". The total
    /// in the label counts only the parts that still exist.
    /// </summary>
    private string SessionPlaybackStatusText(TimeSpan position, TimeSpan duration, MediaPlaybackState state)
    {
        var timeText = $"{FormatRecorderTime(position)} / {FormatRecorderTime(duration)}";
        var session = _lastRecordingSession;
        if (session == null || !session.IsMultiPart) return timeText;
        var existing = session.ExistingPartsInOrder;
        var partText = $"Part {CurrentPlayingPartNumber(position)} of {existing.Count}";
        var prefix = state switch
        {
            MediaPlaybackState.Playing => "Now Playing: ",
            MediaPlaybackState.Paused => "Paused — ",
            _ => string.Empty,
        };
        return $"{prefix}{partText} — {timeText}";
    }

    private void UpdatePartSelectorCombo(RecordingSessionInfo session)
    {
        // Clearing comes first, so a single-file session leaves the combo empty as well as hidden.
        PartSelectorCombo.Items.Clear();
        if (!session.IsMultiPart)
        {
            PartSelectorPanel.Visibility = Visibility.Collapsed;
            return;
        }

        // Every part in the session is listed. Missing parts stay visible but disabled, so the
        // numbering keeps its gaps. A 90-second part of 95,400,000 bytes reads "Part 002 — 01:30 —
        // 95.4 MB".
        foreach (var part in session.Parts)
        {
            var label = part.Exists
                ? $"Part {part.PartNumber:000} — {FormatRecorderTime(part.Duration)} — {part.Bytes / 1_000_000.0:0.0} MB"
                : $"Part {part.PartNumber:000} — missing";
            var item = new ComboBoxItem
            {
                Content = label,
                IsEnabled = part.Exists,
                Tag = part,
            };
            PartSelectorCombo.Items.Add(item);
        }
        PartSelectorPanel.Visibility = Visibility.Visible;
        // Selecting the first item would raise OnPartSelectorChanged, which would retarget the
        // actions; the flag blocks that.
        _suppressPartSelectorEvent = true;
        PartSelectorCombo.SelectedIndex = 0;
        _suppressPartSelectorEvent = false;
    }

    /// <summary>
    /// Changing the selection retargets Save, Save As, Copy and Share to the chosen part; it does
    /// not change what the player is playing.
    /// </summary>
    private void OnPartSelectorChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressPartSelectorEvent || _lastRecordingSession == null) return;
        // Only items built by UpdatePartSelectorCombo carry a part in Tag; any other selection is
        // ignored.
        if (PartSelectorCombo.SelectedItem is not ComboBoxItem { Tag: RecordingSessionPartInfo part }) return;
        if (!part.Exists) return;

        _selectedLastRecordingPartIndex = PartSelectorCombo.SelectedIndex;
        _lastRecordingPath = part.FullPath;
        LastRecordingActionStatusText.Text =
            $"Save/Save As/Copy/Share will act on Part {part.PartNumber:000} ({part.Bytes / 1_000_000.0:0.0} MB).";
    }

    /// <summary>
    /// Pairs the stored virtual start offsets with the numbers of the parts still on disk, in
    /// order. It returns 1 when no session is loaded.
    /// </summary>
    private int CurrentPlayingPartNumber(TimeSpan position)
    {
        if (_lastRecordingSession == null) return 1;
        var existing = _lastRecordingSession.ExistingPartsInOrder;
        return PartNumberAtPosition(position, _lastRecordingPartVirtualStarts,
            existing.Select(p => p.PartNumber).ToList());
    }

    /// <summary>
    /// Maps a virtual playback position to a split-part number, given the chronological virtual start
    /// offsets of the parts in the preview player and the matching part numbers. Returns the part number
    /// of the last part whose start is at or before <paramref name="position"/> — i.e. the part currently
    /// playing — and falls back to the first part number, or 1 when there are none.
    /// </summary>
    internal static int PartNumberAtPosition(
        TimeSpan position, IReadOnlyList<TimeSpan> virtualStarts, IReadOnlyList<int> partNumbers)
    {
        // Scans from the last start backwards to find the playing part. With starts [0s, 60s,
        // 120s], part numbers [1, 3, 4] and a position of 90 s, the first match is index 1, so
        // part 3 is returned. If there are more starts than numbers, the last number is used.
        for (var i = virtualStarts.Count - 1; i >= 0; i--)
            if (position >= virtualStarts[i]) return i < partNumbers.Count ? partNumbers[i] : partNumbers[^1];

        // Reached when the position is before every start or there are no starts: it returns the
        // first part number, or 1 when the list is empty.
        return partNumbers.Count > 0 ? partNumbers[0] : 1;
    }

    private void OnLastRecordingPlayPauseClick(object sender, RoutedEventArgs e)
    {
        // Does nothing when no preview file is loaded.
        if (_lastRecordingPlayer.Source == null) return;

        if (_lastRecordingPlayer.PlaybackSession.PlaybackState == MediaPlaybackState.Playing)
        {
            _lastRecordingPlayer.Pause();
            LastRecordingPlayPauseButton.Content = Loc.T("Recorder.Completed.Play");
            _lastRecordingTimer.Stop();
            var session = _lastRecordingPlayer.PlaybackSession;
            // Prefers the session's total duration over the player's own, so a stitched multi-part
            // timeline reports its full length. A null session makes the lifted comparison false.
            var duration = _lastRecordingSession?.TotalDuration > TimeSpan.Zero
                ? _lastRecordingSession.TotalDuration
                : session.NaturalDuration;
            LastRecordingPositionText.Text = SessionPlaybackStatusText(
                session.Position, duration, MediaPlaybackState.Paused);
        }
        else
        {
            var session = _lastRecordingPlayer.PlaybackSession;
            var duration = _lastRecordingSession?.TotalDuration > TimeSpan.Zero
                ? _lastRecordingSession.TotalDuration
                : session.NaturalDuration;

            // A position within 50 ms of the end counts as finished, so pressing Play restarts
            // from zero instead of stopping at once.
            if (duration > TimeSpan.Zero && session.Position >= duration - TimeSpan.FromMilliseconds(50))
                session.Position = TimeSpan.Zero;

            // Clearing the ended flag lets the timer tick update the position again.
            _lastRecordingEnded = false;
            _lastRecordingPlayer.Play();
            LastRecordingPlayPauseButton.Content = Loc.T("Recorder.Completed.PauseAction");
            _lastRecordingTimer.Start();
        }
    }

    private void OnLastRecordingTimerTick(object? sender, object e)
    {
        var session = _lastRecordingPlayer.PlaybackSession;
        if (session == null || _lastRecordingPlayer.Source == null) return;
        // Once playback has been flagged as ended, the tick leaves the text and slider where they
        // are.
        if (_lastRecordingEnded) return;

        var duration = _lastRecordingSession?.TotalDuration > TimeSpan.Zero
            ? _lastRecordingSession.TotalDuration
            : session.NaturalDuration;
        LastRecordingPositionText.Text = SessionPlaybackStatusText(
            session.Position, duration, session.PlaybackState);

        if (duration > TimeSpan.Zero)
        {
            _suppressLastRecordingSeekEvent = true;
            // The slider runs from 0 to 1000. At 45 s of a 180 s timeline it is set to 250, with
            // events suppressed so this does not cause a seek.
            LastRecordingSeekSlider.Value = (session.Position.TotalMilliseconds / duration.TotalMilliseconds) * 1000.0;
            _suppressLastRecordingSeekEvent = false;
        }

        // The timer stops itself once playback is no longer playing and resets the button to Play,
        // so a paused or finished player is not polled.
        if (session.PlaybackState != MediaPlaybackState.Playing)
        {
            LastRecordingPlayPauseButton.Content = Loc.T("Recorder.Completed.Play");
            _lastRecordingTimer.Stop();
        }
    }

    /// <summary>
    /// Ignores changes that this code makes itself, and any change made while no source is loaded.
    /// </summary>
    private void OnLastRecordingSeekChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_suppressLastRecordingSeekEvent || _lastRecordingPlayer.Source == null) return;

        _lastRecordingEnded = false;
        var session = _lastRecordingPlayer.PlaybackSession;
        var duration = _lastRecordingSession?.TotalDuration > TimeSpan.Zero
            ? _lastRecordingSession.TotalDuration
            : session.NaturalDuration;
        // Without a known positive duration, a slider value cannot be turned into a position, so
        // the seek is skipped.
        if (duration <= TimeSpan.Zero) return;

        // This reverses the tick's mapping: a value of 250 on a 180 s timeline gives 250/1000 ×
        // 180,000 ms = 45,000 ms.
        session.Position = TimeSpan.FromMilliseconds((e.NewValue / 1000.0) * duration.TotalMilliseconds);
        LastRecordingPositionText.Text = SessionPlaybackStatusText(
            session.Position, duration, session.PlaybackState);
    }

    /// <summary>
    /// Positive times under one second show tenths, so 0.4 s gives "00:00.4". Everything else uses
    /// minutes and seconds, so 95 s gives "01:35" and zero gives "00:00".
    /// </summary>
    private static string FormatRecorderTime(TimeSpan t)
    {
        return t < TimeSpan.FromSeconds(1) && t > TimeSpan.Zero
            ? $"00:{t.TotalSeconds:00.0}"
            : t.ToString(@"mm\:ss");
    }

    /// <summary>
    /// Stops the timer, pauses, and detaches the Last Recording player from its current source before
    /// switching to the Editor. <c>Source = null</c> releases the player's file handle.
    /// </summary>
    private void ReleaseLastRecordingPreview()
    {
        _lastRecordingTimer.Stop();
        _lastRecordingPlayer.Pause();
        _lastRecordingPlayer.Source = null;
    }

    private async void OnOpenInEditorClick(object sender, RoutedEventArgs e)
    {
        // The dialog flag blocks a second click while the source chooser is still open.
        if (_lastRecordingPath == null || _editorSourceDialogOpen) return;

        var session = _lastRecordingSession;
        if (session == null || !session.IsMultiPart)
        {
            // A single-file session needs no chooser: its path is captured, the preview is
            // released, and the Editor opens that file.
            var singlePath = _lastRecordingPath;
            ReleaseLastRecordingPreview();
            OnEditVideoClick(sender, e);
            _editorView?.OpenFileAsync(singlePath);
            return;
        }

        // Ask before leaving the Recorder page, so cancelling the chooser keeps the user where they
        // were. _editorSourceDialogOpen guards against opening the dialog twice.
        _editorSourceDialogOpen = true;
        EditorSourceChoice? choice;
        try
        {
            choice = await ShowEditorSourceSelectionDialogAsync(session);
        }
        finally
        {
            _editorSourceDialogOpen = false;
        }
        if (choice == null) return; // cancelled — stay in the Recorder exactly as the user had it

        ReleaseLastRecordingPreview();
        OnEditVideoClick(sender, e);
        // Opens either the whole session as one timeline or the single file chosen in the dialog.
        // _editorView may be null, in which case nothing opens.
        if (choice.AllParts)
        {
            _editorView?.OpenMultiPartSessionAsync(session);
        }
        else if (choice.SinglePath != null)
        {
            _editorView?.OpenFileAsync(choice.SinglePath);
        }
    }

    /// <summary>
    /// Asks whether to open all parts or a single file of a multi-part session in the Editor,
    /// defaulting to all parts. Returns <c>null</c> when the user cancels.
    /// </summary>
    private async Task<EditorSourceChoice?> ShowEditorSourceSelectionDialogAsync(RecordingSessionInfo session)
    {
        // EditorEntryLogic supplies both the dialog title and the label of the single-file option
        // for this session.
        var (pickerLabel, originalRadioLabel) = EditorEntryLogic.SingleSelectionLabels(session);

        // Both radio buttons share one GroupName, so checking one unchecks the other; "all parts"
        // starts checked.
        var allPartsRadio = new RadioButton
        {
            Content = Loc.TF("Recorder.Completed.OpenAllPartsRadio", $"{session.ExistingPartsInOrder.Count}"),
            GroupName = "EditorSourceChoice",
            IsChecked = true,
            Margin = new Thickness(0, 0, 0, 8),
        };
        var originalRadio = new RadioButton
        {
            Content = originalRadioLabel,
            GroupName = "EditorSourceChoice",
            Margin = new Thickness(0, 0, 0, 14),
        };
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        panel.Children.Add(allPartsRadio);
        panel.Children.Add(originalRadio);

        // A ContentDialog in WinUI 3 needs a XamlRoot to know where to show, so it borrows the
        // window content's.
        var dlg = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = pickerLabel,
            Content = panel,
            PrimaryButtonText = Loc.T("Recorder.Completed.OpenEditorButton"),
            CloseButtonText = Loc.T("Recorder.Completed.CancelButton"),
            DefaultButton = ContentDialogButton.Primary,
        };

        var result = await dlg.ShowAsync();
        // Closing or cancelling returns null, which OnOpenInEditorClick treats as staying on the
        // Recorder.
        if (result != ContentDialogResult.Primary) return null;

        // The single-file path is the original when there is one, otherwise the last part, as
        // chosen by EditorEntryLogic.OriginalOrLastPart.
        var allParts = allPartsRadio.IsChecked == true;
        return new EditorSourceChoice(
            AllParts: allParts,
            SinglePath: allParts ? null : EditorEntryLogic.OriginalOrLastPart(session));
    }

    /// <summary>
    /// Copies nothing. The recording is already on disk, so Save only reports the folder that holds
    /// it, or an already-saved message when the path has no folder.
    /// </summary>
    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (_lastRecordingPath == null) return;
        if (!File.Exists(_lastRecordingPath))
        {
            LastRecordingActionStatusText.Text = Loc.T("Recorder.LastAction.NoLongerAvailableMoved");
            return;
        }
        var folder = Path.GetDirectoryName(_lastRecordingPath);
        LastRecordingActionStatusText.Text = string.IsNullOrEmpty(folder)
            ? Loc.T("Recorder.LastAction.AlreadySaved")
            : Loc.TF("Recorder.LastAction.SavedToFormat", folder);
    }

    private async void OnSaveAsClick(object sender, RoutedEventArgs e)
    {
        if (_lastRecordingPath == null || !File.Exists(_lastRecordingPath))
        {
            LastRecordingActionStatusText.Text = Loc.T("Recorder.LastAction.NoLongerAvailable");
            return;
        }

        // The file's own extension becomes the only type offered; ".mp4" is listed as "MP4".
        var extension = Path.GetExtension(_lastRecordingPath);
        var picker = new FileSavePicker
        {
            SuggestedFileName = Path.GetFileNameWithoutExtension(_lastRecordingPath),
            SuggestedStartLocation = PickerLocationId.Downloads,
        };
        if (!string.IsNullOrWhiteSpace(extension))
            picker.FileTypeChoices.Add(extension.TrimStart('.').ToUpperInvariant(), new List<string> { extension });
        picker.DefaultFileExtension = extension;

        // Pickers in a WinUI 3 desktop app must be tied to the owning window handle before they
        // are shown.
        var windowHandle = WindowNative.GetWindowHandle(this);
        InitializeWithWindow.Initialize(picker, windowHandle);

        var destination = await picker.PickSaveFileAsync();
        // A null result means the user dismissed the picker, so nothing is copied.
        if (destination == null) return;

        try
        {
            // Overwrite is allowed because the destination is the file the user picked, which may
            // already exist.
            File.Copy(_lastRecordingPath, destination.Path, overwrite: true);
            LastRecordingActionStatusText.Text = Loc.TF("Recorder.LastAction.SavedToFormat", Path.GetFileName(destination.Path));
        }
        catch (Exception ex)
        {
            LastRecordingActionStatusText.Text = Loc.TF("Recorder.LastAction.SaveFailedFormat", ex.Message);
        }
    }

    private async void OnCopyRecordingClick(object sender, RoutedEventArgs e)
    {
        if (_lastRecordingPath == null || !File.Exists(_lastRecordingPath))
        {
            LastRecordingActionStatusText.Text = Loc.T("Recorder.LastAction.NoLongerAvailable");
            return;
        }

        try
        {
            // TrialCopyGate decides, based on packaging and on whether the copy dialog is
            // available, whether the callback runs. The callback opens the copy dialog and reports
            // which file is being copied.
            var available = ShareHelper.IsCopyFileDialogAvailable();
            var proceed = await TrialCopyGate.ConfirmOrApplyAsync(RuntimeHelper.IsPackagedMsix, available, () =>
            {
                var controller = ShareHelper.ShowCopyFileDialog(_lastRecordingPath);
                // A null controller from ShowCopyFileDialog leads to the "dialog reopened" message
                // instead of the copying message.
                LastRecordingActionStatusText.Text = controller == null
                    ? Loc.T("Recorder.LastAction.CopyDialogReopened")
                    : Loc.TF("Recorder.LastAction.CopyingPartFormat", Path.GetFileName(_lastRecordingPath));
            });
            if (!proceed) return;
        }
        catch (TimeoutException)
        {
            LastRecordingActionStatusText.Text = Loc.T("Recorder.LastAction.CopyDialogUnavailable");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            LastRecordingActionStatusText.Text = Loc.TF("Recorder.LastAction.CopyFailedFormat", ex.Message);
        }
    }

    private void OnShareRecordingClick(object sender, RoutedEventArgs e)
    {
        if (_lastRecordingPath == null || !File.Exists(_lastRecordingPath))
        {
            LastRecordingActionStatusText.Text = Loc.T("Recorder.LastAction.NoLongerAvailable");
            return;
        }

        try
        {
            // Sharing opens the file's folder in Explorer; the file itself is not sent anywhere.
            ShareHelper.RevealInExplorer(_lastRecordingPath);
            LastRecordingActionStatusText.Text = Loc.T("Recorder.LastAction.OpenedFolderForSharing");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            LastRecordingActionStatusText.Text = Loc.TF("Recorder.LastAction.CouldNotOpenFolderFormat", ex.Message);
        }
    }

    private async void OnDeleteRecordingClick(object sender, RoutedEventArgs e)
    {
        // Does nothing when no recording is loaded in the panel.
        if (_lastRecordingPath == null) return;

        // A multi-part recording is deleted as a whole set, not just the currently previewed file.
        var isMultiPart = _lastRecordingSession?.IsMultiPart == true;
        // A multi-part session gets the wording for deleting the whole set; the previewed file's
        // name is shown either way.
        var dialogTitle = isMultiPart ? Loc.T("Recorder.Completed.DeleteRecordingSetTitle") : Loc.T("Recorder.Completed.DeleteRecordingTitle");
        var dialogContent = isMultiPart
            ? Loc.TF("Recorder.Completed.DeleteRecordingSetContentFormat", Path.GetFileName(_lastRecordingPath))
            : Loc.TF("Recorder.Completed.DeleteRecordingContentFormat", Path.GetFileName(_lastRecordingPath));
        var dialog = new ContentDialog
        {
            Title = dialogTitle,
            Content = dialogContent,
            PrimaryButtonText = Loc.T("Common.Delete"),
            CloseButtonText = Loc.T("Common.Cancel"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot,
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary) return;

        // Stop the Last Recording playback before touching any file, so the previewed file isn't held
        // open against its own deletion.
        _lastRecordingTimer.Stop();
        _lastRecordingPlayer.Pause();
        _lastRecordingPlayer.Source = null;

        // When no session is in memory, it is rebuilt from the manifest for the current path, so
        // the full set of files is still known.
        var session = _lastRecordingSession ?? RecordingSessionManifestStore.ResolveSession(_lastRecordingPath);
        var sessionId = session.SessionId;
        var folder = session.FolderPath;
        // Each known file is deleted on its own and failures are collected, so one locked or
        // missing file does not stop the rest.
        var failures = RecordingDeletionLogic.DeleteSessionFilesIndividually(
            session.AllKnownFilePaths,
            File.Delete);
        try
        {
            // The manifest sidecar is removed after the media files; an IOException here is added
            // to the failure list instead of being thrown.
            RecordingSessionManifestStore.DeleteSidecarByFileName(
                folder,
                RecordingSessionManifestStore.ManifestFileNameFor(sessionId));
        }
        catch (IOException)
        {
            failures = [.. failures, "Unable to delete the recording session detail file."];
        }

        // The failure count and the joined messages are both shown, so a partial delete tells the
        // user which files remain.
        if (failures.Count == 0)
        {
            LastRecordingActionStatusText.Text = Loc.T("Recorder.LastAction.DeletedRecording");
        }
        else
        {
            LastRecordingActionStatusText.Text = Loc.TF(
                "Recorder.LastAction.DeleteFailedFormat",
                $"{failures.Count}",
                string.Join("; ", failures));
        }

        // Resets every piece of Last Recording state to its empty defaults. Clearing
        // _lastRecordingPath means RestoreLastRecordingPreviewIfNeeded does nothing afterwards.
        LastRecordingPanel.Visibility = Visibility.Collapsed;
        LastRecordingPlayerElement.Source = null;
        LastRecordingThumbnailImage.Source = null;
        _lastRecordingPath = null;
        _lastRecordingSession = null;
        _lastRecordingIsMultiPart = false;
        _lastRecordingPartVirtualStarts = [TimeSpan.Zero];
        _lastRecordingTotalVirtualDuration = TimeSpan.Zero;
        _lastRecordingLastObservedPosition = null;
        _selectedLastRecordingPartIndex = -1;
        SegmentsMetricPanel.Visibility = Visibility.Collapsed;
        PartSelectorPanel.Visibility = Visibility.Collapsed;
        PartSelectorCombo.Items.Clear();
        LastRecordingPositionText.Text = "00:00";
        LastRecordingSeekSlider.Value = 0;
        LastRecordingSeekSlider.IsEnabled = false;
        PartNumberText.Text = "Part 001";
        ClipsSavedText.Text = "No past clips";
    }

    // ---- Sidebar navigation ----------------------------------------------

    private void OnNavRecorderClick(object sender, RoutedEventArgs e)
    {
        // Shows the Recorder page in place of the Editor, then reloads the preview if switching to
        // the Editor had released it.
        RecorderPage.Visibility = Visibility.Visible;
        EditorHost.Visibility = Visibility.Collapsed;
        SetActiveNav(RecorderNavButton);

        RestoreLastRecordingPreviewIfNeeded();
        Activate();
    }

    /// <summary>
    /// Reloads the Last Recording preview when returning to the Recorder after it was released for the
    /// Editor. Does nothing when a preview is still loaded or there never was one.
    /// </summary>
    private void RestoreLastRecordingPreviewIfNeeded()
    {
        // A non-null source means the preview is still loaded. A null path means there is nothing
        // to restore, or the recording was deleted.
        if (_lastRecordingPath is null || _lastRecordingPlayer.Source is not null) return;

        // Rebuild the session from its manifest on disk.
        _ = ShowLastRecordingPanelAsync(
            RecordingSessionManifestStore.ResolveSession(_lastRecordingPath));
    }

}
