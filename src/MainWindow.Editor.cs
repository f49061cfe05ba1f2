/*
 * Drives the trim editor inside the main window. The user picks a source (the original, the merged
 * parts or one part), which is loaded into the shared preview and adjusted through seek, cut and
 * volume controls, then exported as a new video with its metadata. The control handlers write user
 * input into _editorPreview. RenderEditorControls copies the preview's state back into the
 * controls under the _renderingEditorControls flag, so those writes don't come back as fresh
 * input. Export runs only from EditorApply_Click, which disables the editor while it works,
 * carries the marker indexes and any loaded transcript into the output's metadata, then points the
 * Last Recording panel at the new file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClipFit.App.Models;
using ClipFit.App.Models.Recording;
using ClipFit.App.Services;
using ClipFit.App.Services.Localization;
using ClipFit.App.Services.Recorder;
using ClipFit.App.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Media.Core;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Storage;
using WinRT.Interop;

namespace ClipFit.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Snapshot of the preview's position and duration, taken by the last RenderEditorControls
    /// call. The Set Start and Set End buttons read the position from here, not from the live
    /// preview.
    /// </summary>
    private TimeSpan _editorPosition;
    private TimeSpan _editorDuration;
    /// <summary>
    /// True while RenderEditorControls writes into the controls. The value-changed handlers check
    /// it so that a programmatic update isn't taken as user input and fed back into the preview.
    /// </summary>
    private bool _renderingEditorControls;
    private readonly EditorTrimPreview _editorPreview = new();
    private readonly RecordingMetadataStore _recordingMetadataStore = new();
    /// <summary>
    /// Set by ConfigureEditorSourceAsync. Its kind decides whether Apply exports a single file or a
    /// merged session.
    /// </summary>
    private EditorSource? _activeEditorSource;
    // ClipFit makes no transcripts itself; a transcript reaches the export only when one was loaded.
    private TranscriptContext? _lastTranscriptContext;
    /// <summary>
    /// When set, Apply uses this section instead of parsing the transcript context's contents
    /// again.
    /// </summary>
    private MetadataSectionV2? _pendingTranscript;

    /// <summary>
    /// Opens the last recording in the trim editor: a split session asks first which source to
    /// edit, a single file opens directly.
    /// </summary>
    private async Task OpenTrimEditorAsync()
    {
        // The _editorSourceDialogOpen flag stops a second request from stacking another dialog
        // while one is still open or loading. The finally block clears it on every path.
        if (_lastRecordingPath == null || _editorSourceDialogOpen) return;
        _editorSourceDialogOpen = true;
        try
        {
            // Only a multi-part session gets the source dialog. A null choice (the dialog was
            // cancelled) makes ConfigureEditorSourceAsync return false, and the editor stays
            // hidden.
            var choice = _lastRecordingSession is { IsMultiPart: true } session
                ? await AskEditorSourceAsync(session)
                : new EditorSourceChoice(false, _lastRecordingPath);
            if (!await ConfigureEditorSourceAsync(choice)) return;
            // The Last Recording preview is released before the editor is shown; ExitEditorAsync
            // restores it on the way out.
            ReleaseLastRecordingPreview();
            Editor.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            StatusText.Text = Loc.TF("Editor.Status.ExportFailedMessageFormat", ex.Message);
            AppendToCrashLog("Couldn't open the trim editor", ex);
        }
        finally
        {
            _editorSourceDialogOpen = false;
        }
    }

    /// <summary>Leaves the trim editor for the Last Recording panel; after a save the new video is what it shows.</summary>
    private async Task ExitEditorAsync(bool saved)
    {
        // Playback is paused before the panel is collapsed, so the preview doesn't keep playing
        // out of sight.
        await _editorPreview.PauseAsync();
        Editor.Visibility = Visibility.Collapsed;
        RestoreLastRecordingPreviewIfNeeded();
    }

    /// <summary>
    /// An empty setting falls back to the folder of the loaded source. It falls back to the current
    /// directory when no session is loaded or the path has no folder part.
    /// </summary>
    private string GetSaveFolder() => string.IsNullOrEmpty(_appSettings.SaveFolderPath)
        ? Path.GetDirectoryName(_editorPreview.Session?.PrimaryFullPath) ?? "."
        : _appSettings.SaveFolderPath;

    /// <summary>The editor's status lines also go to the diagnostic log.</summary>
    private static void LogEditorStatus(string message) => Services.Diagnostics.Log("Editor: " + message);

    /// <summary>
    /// A failure to reveal the file is only logged, for Win32 and IO errors. Any other exception
    /// type still reaches the caller.
    /// </summary>
    private static void TryLocateExportedFile(string path)
    {
        try { ShareHelper.RevealInExplorer(path); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException) { LogEditorStatus($"Couldn't show {path}: {ex.Message}"); }
    }

    /// <summary>The marker indexes live in the recording's metadata, not in the transcript, so the section is read as it is.</summary>
    private static MetadataSectionV2 ParseTranscript(string contents, int? important, int? important2) =>
        System.Text.Json.JsonSerializer.Deserialize<MetadataSectionV2>(contents) ?? new MetadataSectionV2([]);

    /// <summary>
    /// Builds the source dialog in code and maps the selected radio's Tag back to a choice. Returns
    /// null when the dialog is closed without Open.
    /// </summary>
    private async Task<EditorSourceChoice?> AskEditorSourceAsync(RecordingSessionInfo session)
    {
        var hasOriginal = session.OriginalFullPath != null;
        var parts = session.ExistingPartsInOrder;
        var panel = new StackPanel { Spacing = 12 };
        var radios = new RadioButtons { SelectedIndex = 0 };
        // The Original option is added only when the session still has its original file, so index
        // 0 is either Original or All Split Parts.
        if (hasOriginal) radios.Items.Add(new RadioButton { Content = "Original — edit the full original recording without split boundaries.", Tag = "original" });
        radios.Items.Add(new RadioButton { Content = $"All Split Parts — open all {parts.Count} parts together as one editable timeline.", Tag = "all" });
        var partCombo = new ComboBox { Width = 420, IsEnabled = false };
        // Every part is listed, with missing ones as disabled items. Sizes use decimal megabytes:
        // 52,400,000 bytes shows as 52.4 MB.
        foreach (var part in session.Parts)
            partCombo.Items.Add(new ComboBoxItem
            {
                Content = part.Exists ? $"Part {part.PartNumber:000} — {FormatRecorderTime(part.Duration)} — {part.Bytes / 1000000.0:0.0} MB" : $"Part {part.PartNumber:000} — missing",
                IsEnabled = part.Exists,
                Tag = part,
            });
        // The combo starts on the first part. The SelectionChanged handler below enables it only
        // while Individual Part is the selected radio.
        partCombo.SelectedIndex = 0;
        radios.Items.Add(new RadioButton { Content = "Individual Part —", Tag = "individual" });
        // The first option is the default: Original when there is one, else All Split Parts.
        radios.SelectedIndex = 0;
        radios.SelectionChanged += (_, _) => partCombo.IsEnabled = (radios.SelectedItem as RadioButton)?.Tag as string == "individual";
        panel.Children.Add(radios);
        panel.Children.Add(partCombo);
        // Missing part numbers are padded to three digits, so parts 2 and 5 read "002, 005".
        if (session.HasMissingParts)
            panel.Children.Add(new TextBlock
            {
                Text = Loc.TF("Dialogs.OpenInEditor.MissingPartsNoteFormat", string.Join(", ", session.MissingPartNumbers.Select(n => n.ToString("000")))),
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.8,
            });

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            RequestedTheme = (Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default,
            Title = Loc.T("Dialogs.OpenInEditor.Title"),
            Content = panel,
            PrimaryButtonText = Loc.T("Dialogs.OpenInEditor.Open"),
            CloseButtonText = Loc.T("Common.Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;

        // An individual pick yields that part's path only when the selected part exists. Any other
        // case, including All Split Parts, yields the merged-session choice.
        return ((radios.SelectedItem as RadioButton)?.Tag as string) switch
        {
            "original" => new EditorSourceChoice(false, session.OriginalFullPath),
            "individual" when (partCombo.SelectedItem as ComboBoxItem)?.Tag is RecordingSessionPartInfo p && p.Exists => new EditorSourceChoice(false, p.FullPath),
            _ => new EditorSourceChoice(true, null),
        };
    }

    /// <summary>
    /// Records the active source and loads it into the preview. For a merged session the source key
    /// is the session id; for a single file it is the file path. AllParts is only produced by
    /// AskEditorSourceAsync, which is reached only with a non-null multi-part session.
    /// </summary>
    private async Task<bool> ConfigureEditorSourceAsync(EditorSourceChoice? choice)
    {
        if (choice == null) return false;
        _activeEditorSource = new EditorSource(choice.AllParts ? EditorSourceKind.MergedSession : EditorSourceKind.WholeTake,
            choice.AllParts ? _lastRecordingSession?.SessionId : choice.SinglePath);
        if (choice.AllParts) await _editorPreview.SetSessionAsync(_lastRecordingSession!);
        else await _editorPreview.SetSingleFileAsync(choice.SinglePath!);
        RenderEditorControls();
        return true;
    }

    /// <summary>
    /// Toggles playback, then re-renders so the controls and slider reflect the new state.
    /// </summary>
    private async void EditorPlayPause_Click(object sender, RoutedEventArgs e) { await _editorPreview.TogglePreviewAsync(); RenderEditorControls(); }
    /// <summary>
    /// Slider values are seconds. While rendering, the slider's own update is ignored so that it
    /// doesn't trigger a seek.
    /// </summary>
    private void EditorSeek_ValueChanged(object sender, RangeBaseValueChangedEventArgs e) { if (!_renderingEditorControls) _editorPreview.Seek(TimeSpan.FromSeconds(e.NewValue)); }
    /// <summary>
    /// Uses the position captured at the last render, then applies the cut directly.
    /// </summary>
    private void EditorSetStart_Click(object sender, RoutedEventArgs e) { EditorStartNumberBox.Value = _editorPosition.TotalSeconds; UpdateEditorCutFromControls(); }
    private void EditorSetEnd_Click(object sender, RoutedEventArgs e) { EditorEndNumberBox.Value = _editorPosition.TotalSeconds; UpdateEditorCutFromControls(); }
    private void EditorStart_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args) { if (!_renderingEditorControls) UpdateEditorCutFromControls(); }
    private void EditorEnd_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args) { if (!_renderingEditorControls) UpdateEditorCutFromControls(); }
    private void EditorVolume_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args) { if (!_renderingEditorControls) UpdateEditorVolumeMetadataFromControls(); }
    private void EditorMute_CheckedChanged(object sender, RoutedEventArgs e) { if (!_renderingEditorControls) UpdateEditorVolumeMetadataFromControls(); }

    /// <summary>
    /// Clamps both box values to the range from zero to the full length before setting the cut.
    /// With a 90 s source, a start of 120 becomes 90. Rendering then writes the preview's CutStart
    /// and CutEnd back into the boxes.
    /// </summary>
    private void UpdateEditorCutFromControls()
    {
        var full = _editorPreview.FullDuration;
        var start = TimeSpan.FromSeconds(Math.Clamp(EditorStartNumberBox.Value, 0, full.TotalSeconds));
        var end = TimeSpan.FromSeconds(Math.Clamp(EditorEndNumberBox.Value, 0, full.TotalSeconds));
        _editorPreview.SetCutRange(start, end);
        RenderEditorControls();
    }

    private void UpdateEditorVolumeMetadataFromControls()
    {
        // An empty NumberBox reports NaN, which is read here as 100 percent.
        _editorPreview.SetVolumeMetadata(double.IsNaN(EditorVolumeNumberBox.Value) ? 100 : EditorVolumeNumberBox.Value, EditorMuteCheckBox.IsChecked == true, false);
    }

    private void EditorResetRange_Click(object sender, RoutedEventArgs e)
    {
        // Returns the cut to the preview's default range and refreshes the boxes and length text.
        _editorPreview.ResetCutRange();
        RenderEditorControls();
    }

    private async void EditorCancel_Click(object sender, RoutedEventArgs e)
    {
        await ExitEditorAsync(false);
    }

    private async void EditorApply_Click(object sender, RoutedEventArgs e)
    {
        // Both a loaded session and an active source are required; if either is missing, the
        // method ends here with a status message.
        if (_editorPreview.Session == null || _activeEditorSource == null)
        {
            LogEditorStatus(Loc.T("Editor.Status.NoSessionLoaded"));
            StatusText.Text = Loc.T("Editor.Status.NoSessionLoaded");
            return;
        }

        var session = _editorPreview.Session;
        var cut = _editorPreview.EffectiveCutRange;
        // The preview keeps mute apart from the volume; a muted edit saves silent.
        var volume = _editorPreview.IsMuted ? 0 : _editorPreview.VolumePercent;
        var activeSource = _activeEditorSource;
        // The key is only checked for being non-blank. The preview's loaded key is tried first,
        // then the source's key, then the original path, then the first existing part.
        var sessionKey = _editorPreview.LoadedSessionKey ?? activeSource.SessionKey ?? session.OriginalFullPath ?? session.FirstExistingPartFullPath;
        if (string.IsNullOrWhiteSpace(sessionKey))
        {
            const string noSessionMessage = "No editable source is loaded.";
            LogEditorStatus(noSessionMessage);
            StatusText.Text = noSessionMessage;
            return;
        }

        try
        {
            // Pausing and disabling the editor first keeps the cut from changing mid-export. A
            // disabled editor also makes RenderEditorControls return at once.
            await _editorPreview.PauseAsync();
            Editor.IsEnabled = false;
            EditorBackToRecorderButton.IsEnabled = false;
            EditorMetadataStatusText.Text = Loc.T("Editor.Status.Exporting");
            StatusText.Text = Loc.T("Editor.Status.Exporting");

            var meta = _recordingMetadataStore.Load(session.PrimaryFullPath);
            // Metadata stores -1 for an unset marker. It travels as null through the export and is
            // turned back into -1 when the output's metadata is written.
            int? important = meta.ImportantIndex < 0 ? null : meta.ImportantIndex;
            int? important2 = meta.ImportantIndex2 < 0 ? null : meta.ImportantIndex2;
            MetadataSectionV2? keptTranscript = null;
            // A transcript is kept only when the loaded one belongs to this session's primary
            // file.
            if (_lastTranscriptContext?.FullPath == session.PrimaryFullPath)
            {
                keptTranscript = _pendingTranscript ?? ParseTranscript(_lastTranscriptContext.TranscriptContents, null, null);
                // Timestamps are scaled by trimmed length over full length: cutting a 120,000 ms
                // source to 30 s gives a factor of 0.25. An unedited cut or a zero full length
                // leaves them unscaled.
                var scaleMs = Math.Max(0, _editorPreview.FullDuration.TotalMilliseconds);
                if (cut.IsEdited && scaleMs > 0) keptTranscript = keptTranscript.WithTimesScaled(cut.EffectiveDuration.TotalMilliseconds / scaleMs);
            }

            string? outputPath;
            int? importantOut;
            int? important2Out;
            // A single-file export keeps the source's marker indexes as they were. A merged export
            // also receives the transcript and returns the indexes to store.
            if (activeSource.Kind == EditorSourceKind.WholeTake)
            {
                outputPath = await EditorExportService.ExportSingleRecordingAsync(session.PrimaryFullPath, GetSaveFolder(), cut, volume);
                importantOut = important;
                important2Out = important2;
            }
            else
            {
                var result = await EditorExportService.ExportMergedSessionAsync(session, GetSaveFolder(), cut, volume, important, important2, keptTranscript);
                outputPath = result.OutputPath;
                importantOut = result.ImportantIndex;
                important2Out = result.ImportantIndex2;
            }

            // Loads whatever metadata the store has for the output path and overwrites both
            // markers. Version 2 and the transcript are set only when a transcript was kept.
            var mergedMeta = _recordingMetadataStore.Load(outputPath);
            mergedMeta.ImportantIndex = importantOut ?? -1;
            mergedMeta.ImportantIndex2 = important2Out ?? -1;
            if (keptTranscript != null)
            {
                mergedMeta.Version = 2;
                mergedMeta.Transcript = keptTranscript;
            }
            _recordingMetadataStore.Save(outputPath, mergedMeta);
            // Reveals the new file in the file manager; failing to do so doesn't stop the save.
            TryLocateExportedFile(outputPath);
            var status = activeSource.Kind == EditorSourceKind.WholeTake ? Loc.TF("Editor.Status.SavedAsNewVideoFormat", Path.GetFileName(outputPath)) : Loc.TF("Editor.Status.SavedAndOpenedMergedTranscriptFormat", Path.GetFileName(outputPath));
            EditorMetadataStatusText.Text = status;
            StatusText.Text = status;
            LogEditorStatus(status);
            // The Last Recording panel reloads from this path on the way out.
            _lastRecordingPath = outputPath;
            await ExitEditorAsync(true);
        }
        catch (EditorExportException ex)
        {
            // Export failures leave the editor open showing the message. Only the unexpected
            // exceptions in the next catch also go to the crash log.
            var message = Loc.TF("Editor.Status.ExportFailedMessageFormat", ex.Message);
            EditorMetadataStatusText.Text = message;
            StatusText.Text = message;
            LogEditorStatus(message);
        }
        catch (Exception ex)
        {
            var message = Loc.TF("Editor.Status.ExportFailedMessageFormat", ex.Message);
            EditorMetadataStatusText.Text = message;
            StatusText.Text = message;
            LogEditorStatus(message);
            AppendToCrashLog("EditorApply_Click failed", ex);
        }
        finally
        {
            // Runs after success too, when ExitEditorAsync has already collapsed the editor, so
            // the editor is enabled again for its next use.
            Editor.IsEnabled = true;
            EditorBackToRecorderButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Copies the preview's state into every editor control while _renderingEditorControls is set,
    /// so the handlers above ignore these changes. It is skipped entirely while the editor is
    /// disabled during export.
    /// </summary>
    private void RenderEditorControls()
    {
        if (!Editor.IsEnabled) return;
        _renderingEditorControls = true;

        _editorPosition = _editorPreview.Position;
        _editorDuration = _editorPreview.Duration;
        var seek = EditorSeekSlider;
        EditorCurrentTimeText.Text = FormatRecorderTime(_editorPosition);
        EditorDurationText.Text = FormatRecorderTime(_editorDuration);
        // The slider is rewritten only when its range or value is off by more than a small
        // tolerance, so tiny timing differences don't reset it. Its maximum is kept above zero,
        // for example 0.001 for an empty source.
        if (Math.Abs(seek.Maximum - _editorDuration.TotalSeconds) > 0.0001 || Math.Abs(seek.Value - _editorPosition.TotalSeconds) > 0.01)
        {
            seek.Maximum = Math.Max(0.001, _editorDuration.TotalSeconds);
            seek.Value = _editorPosition.TotalSeconds;
        }

        var full = _editorPreview.FullDuration;
        // A multi-part session shows the present parts over the expected parts, such as "3 / 4
        // part(s)" with one part missing. A single file shows its name.
        EditorSourceStatusText.Text = _editorPreview.Session is { } session
            ? session.IsMultiPart ? string.Format("Loaded merged timeline: {0} / {1} part(s)", session.Parts.Count(x => x.Exists), session.TotalExpectedParts) : $"{Loc.T("Editor.Source.SingleFileDefault")}: {Path.GetFileName(session.PrimaryFullPath)}"
            : Loc.T("Editor.Source.EmptyTimeline");
        // The number boxes range over FullDuration, while the slider above uses Duration.
        EditorStartNumberBox.Maximum = Math.Max(0, full.TotalSeconds);
        EditorEndNumberBox.Maximum = Math.Max(0, full.TotalSeconds);
        // Box values are written only when they differ by more than 0.01 s, so a small rounding
        // difference doesn't overwrite what the user typed.
        if (Math.Abs(EditorStartNumberBox.Value - _editorPreview.CutStart.TotalSeconds) > 0.01) EditorStartNumberBox.Value = _editorPreview.CutStart.TotalSeconds;
        if (Math.Abs(EditorEndNumberBox.Value - _editorPreview.CutEnd.TotalSeconds) > 0.01) EditorEndNumberBox.Value = _editorPreview.CutEnd.TotalSeconds;
        var selected = _editorPreview.EffectiveCutRange.EffectiveDuration;
        EditorClipLengthText.Text = string.Format("Selected: {0} - {1} | Trimmed length: {2} | Original length: {3}", FormatRecorderTime(_editorPreview.CutStart), FormatRecorderTime(_editorPreview.CutEnd), FormatRecorderTime(selected), FormatRecorderTime(full));
        if (Math.Abs(EditorVolumeNumberBox.Value - _editorPreview.VolumePercent) > 0.1) EditorVolumeNumberBox.Value = _editorPreview.VolumePercent;
        EditorMuteCheckBox.IsChecked = _editorPreview.IsMuted;

        _renderingEditorControls = false;
    }
}
