/*
 * Opens an editing session either from a saved project file or straight from a video file, and
 * finishes a voiceover recording. Both load paths probe the source on a worker thread and clear
 * the session's voiceover take clips. They then build `_project` and set exactly one of
 * `_masterClip` or `_masterClipsByPath`, leaving the other null. After that they reset part-export
 * state, rebuild the preview composition and redraw the timelines. Finishing a recording detaches
 * the recorder state first, stops it off the UI thread, and then either deletes the temp file or
 * turns it into a take held by both the session clip map and the project.
 */
using System.IO;
using System.Runtime.InteropServices;
using ClipFit.App.Models.Editing;
using ClipFit.App.Services.Audio;
using ClipFit.App.Services.Editing;
using ClipFit.App.Services.Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Storage;

namespace ClipFit.App.Views;

public sealed partial class EditorView : UserControl
{
    private enum CanvasDragMode
    {
        None,
        MoveBody,
        ResizePointA,
        ResizePointB
    }

    private enum TimelineDragMode
    {
        None,
        MoveWhole,
        ResizeStart,
        ResizeEnd
    }

    // ====== Session, project, preview, export methods ======

    private async Task LoadProjectFromFileAsync(string path)
    {
        // Load reports failure through a status rather than by throwing; a non-success status and
        // a missing Data both end here, and the store's own message is shown in preference to the
        // generic text.
        ProjectLoadResult load = EditProjectFileStore.Load(path);
        if (load.Status != ProjectLoadStatus.Success || load.Data == null)
        {
            EditorStatusText.Text = load.ErrorMessage ?? "Couldn't open this project file.";
            return;
        }

        var data = load.Data;

        IReadOnlyList<ProjectSourcePartData>? parts = data.SourceParts;

        // A null/empty parts list is the pre-multipart single-video shape — fall back to the
        // legacy single-source path below, entirely untouched by the multipart logic.
        if (parts is { Count: > 0 })
        {
            // Every part is checked before any probing, so the message lists all missing files at
            // once; for example, two of three parts missing gives "a.mp4, b.mp4".
            List<string> missingPaths = parts
                .Where(p => !File.Exists(p.Path))
                .Select(p => Path.GetFileName(p.Path))
                .ToList();
            if (missingPaths.Count > 0)
            {
                EditorStatusText.Text =
                    $"Couldn't reopen this project — source file(s) not found: {string.Join(", ", missingPaths)}. They may have been moved, renamed or deleted outside ClipFit.";
                return;
            }

            VideoProbeResult probe;
            try
            {
                // Only the first part is probed, and that one result supplies the dimensions,
                // frame rate and audio details passed to BuildProjectFromFileData for the whole
                // multipart project.
                probe = await Task.Run(() => VideoProbe.Probe(parts[0].Path));
            }
            catch (Exception ex) when (ex is COMException or SharpGen.Runtime.SharpGenException or IOException)
            {
                EditorStatusText.Text = $"Couldn't read the project's source video: {ex.Message}";
                return;
            }

            // Keyed by full path, so parts that point at the same file share one MediaClip; a
            // later duplicate path simply overwrites the entry with an equivalent clip.
            var masterClipsByPath = new Dictionary<string, Windows.Media.Editing.MediaClip>();
            foreach (ProjectSourcePartData part in parts)
            {
                StorageFile file = await StorageFile.GetFileFromPathAsync(part.Path);
                masterClipsByPath[part.Path] = await Windows.Media.Editing.MediaClip.CreateFromFileAsync(file);
            }

            var sourceParts = parts
                .Select(p => new SourcePart(
                    p.Path,
                    TimeSpan.FromSeconds(p.VirtualStartSeconds),
                    TimeSpan.FromSeconds(p.DurationSeconds)))
                .ToList();

            // The timeline length is taken from the last part's VirtualEnd, so this relies on the
            // saved list putting the latest part last; parts at 0–30 s and 30–75 s give 75 s.
            TimeSpan totalVirtual = sourceParts.Count > 0
                ? sourceParts[^1].VirtualEnd
                : TimeSpan.Zero;

            // Orphaned takes of the project still open are swept out before its clip map is
            // cleared, only once the load can no longer fail, so a failed load keeps them.
            CleanUpOrphanedVoiceoverAssetsForCurrentProject();
            _session.VoiceoverClipsByTakeId.Clear();
            _project = BuildProjectFromFileData(data, totalVirtual, probe, sourceParts);
            // The single-clip field and the per-path map are mutually exclusive: this branch fills
            // the map and nulls the single clip, while the legacy branch and
            // LoadVideoFromPathAsync do the opposite.
            _masterClip = null;
            _masterClipsByPath = masterClipsByPath;
            _session.OpenFileDisplayText = $"{Path.GetFileNameWithoutExtension(path)} — {parts.Count} parts ({FormatTime(totalVirtual)})";
        }
        else
        {
            // If the source file is gone, fail with a clear actionable message rather than opening broken.
            if (!File.Exists(data.SourcePath))
            {
                EditorStatusText.Text = $"Couldn't reopen this project — the source video wasn't found: {Path.GetFileName(data.SourcePath)}. It may have been moved, renamed or deleted outside ClipFit.";
                return;
            }

            VideoProbeResult probe;
            try
            {
                probe = await Task.Run(() => VideoProbe.Probe(data.SourcePath));
            }
            catch (Exception ex) when (ex is COMException or SharpGen.Runtime.SharpGenException or IOException)
            {
                EditorStatusText.Text = $"Couldn't read the project's source video: {ex.Message}";
                return;
            }

            // As in the multipart branch, cleanup waits until the source exists and has been
            // probed, so an unreadable source leaves the open project's takes in place.
            CleanUpOrphanedVoiceoverAssetsForCurrentProject();
            _session.VoiceoverClipsByTakeId.Clear();
            // The legacy shape stores no part list, so the probed duration of the single source
            // becomes the project's total length.
            _project = BuildProjectFromFileData(data, probe.Duration, probe, sourceParts: null);

            StorageFile file = await StorageFile.GetFileFromPathAsync(data.SourcePath);
            _masterClip = await Windows.Media.Editing.MediaClip.CreateFromFileAsync(file);
            _masterClipsByPath = null;
            _session.OpenFileDisplayText = $"{Path.GetFileName(data.SourcePath)} ({probe.Width}x{probe.Height}, {FormatTime(probe.Duration)})";
        }

        // Marks the just-loaded state as the saved baseline, so loading alone does not register as
        // an edit.
        _project.MarkSaved();
        _session.CurrentProjectFilePath = path;
        // Part exclusions and confirmed incomplete-export parts belong to the previous project and
        // would otherwise carry over into this one.
        _session.ExcludedPartNumbers = null;
        _session.ConfirmedIncompleteExportPartNumbers = null;
        // The take clip map was cleared above, so it must be refilled before the preview
        // composition is rebuilt, or the reopened voiceovers would be silent.
        await LoadVoiceoverClipsIntoSessionAsync();
        RebuildPreviewComposition();
        RefreshAudioTracksPanel();
        SourceNameText.Text = _session.OpenFileDisplayText;
        EditorStatusText.Text = Loc.T("Editor.Status.ProjectReopened");

        // Reset canvas view to the editing state: hide empty state and clear selection.
        EmptyPreviewState.Visibility = Visibility.Collapsed;
        // Drops references into the previous project's objects before SyncSelectionUi and the
        // timeline renders read them.
        _selectedAnnotation = null;
        _selectedSegment = null;
        _drawingAnnotation = null;
        SyncSelectionUi();
        RenderTimeline();
        RenderAnnotationTimeline();
    }

    private async Task LoadVideoFromPathAsync(string path)
    {
        // Orphaned audio files from earlier sessions are swept out before a fresh project is opened.
        CleanUpOrphanedVoiceoverAssetsForCurrentProject();
        _session.VoiceoverClipsByTakeId.Clear();

        VideoProbeResult probe;
        try
        {
            probe = await Task.Run(() => VideoProbe.Probe(path));
        }
        catch (Exception ex) when (ex is COMException or SharpGen.Runtime.SharpGenException or IOException)
        {
            EditorStatusText.Text = $"Couldn't read this video (it may be damaged or an unsupported format): {ex.Message}";
            return;
        }

        // A probe can succeed yet report zero duration or size; such files are rejected before any
        // project state is replaced.
        if (probe.Duration <= TimeSpan.Zero || probe.Width <= 0 || probe.Height <= 0)
        {
            EditorStatusText.Text = Loc.T("Editor.Status.NotValidVideo");
            return;
        }

        _project = new EditProject
        {
            SourcePath = path,
            SourceDuration = probe.Duration,
            SourceWidth = probe.Width,
            SourceHeight = probe.Height,
            SourceFrameRate = probe.FrameRate,
            SourceHasAudio = probe.HasAudio,
            EmbeddedAudioTrackCount = probe.AudioStreamCount
        };
        _project.ResetToFullDuration();
        _project.MarkSaved();
        // A video opened directly has no project file yet, and the part-export state from any
        // earlier project is cleared as well.
        _session.CurrentProjectFilePath = null;
        _session.ExcludedPartNumbers = null;
        _session.ConfirmedIncompleteExportPartNumbers = null;

        StorageFile file = await StorageFile.GetFileFromPathAsync(path);
        _masterClip = await Windows.Media.Editing.MediaClip.CreateFromFileAsync(file);
        _masterClipsByPath = null;
        RebuildPreviewComposition();
        RefreshAudioTracksPanel();

        _session.OpenFileDisplayText = $"{Path.GetFileName(path)} ({probe.Width}x{probe.Height}, {FormatTime(probe.Duration)})";

        SourceNameText.Text = _session.OpenFileDisplayText;
        // Clears any error left by an earlier failed load.
        EditorStatusText.Text = string.Empty;
        EmptyPreviewState.Visibility = Visibility.Collapsed;
        _selectedAnnotation = null;
        _selectedSegment = null;
        _drawingAnnotation = null;
        SyncSelectionUi();
        RenderTimeline();
        RenderAnnotationTimeline();
    }
    // =================================================================
    // Voiceover
    // =================================================================

    private async Task FinishVoiceoverRecordingAsync(bool discard)
    {
        // Both fields are copied to locals and cleared before the first await, so a second call
        // arriving during Stop finds null and returns at once. Detaching Failed keeps a late
        // failure event from reaching a recorder that is already finishing.
        VoiceoverRecorder? recorder = _voiceoverRecorder;
        string? tempPath = _voiceoverTempPath;
        if (recorder == null || tempPath == null)
        {
            return;
        }

        _voiceoverRecorder = null;
        _voiceoverTempPath = null;
        _session.StopActiveVoiceoverRecordingAsync = null;
        recorder.Failed -= OnVoiceoverRecorderFailed;

        VoiceoverRecordingResult result;
        try
        {
            // Stop runs on the thread pool, and the finally block disposes the recorder even if
            // Stop throws; in that case the exception propagates and the button reset below does
            // not run.
            result = await Task.Run(recorder.Stop);
        }
        finally
        {
            recorder.Dispose();
        }

        RecordVoiceoverButton.Content = Loc.T("Editor.Voiceover.RecordButton");
        SetVoiceoverControlsEnabled(true);

        // Takes of 200 ms or less are dropped; a 150 ms take gives "Recording was too short to
        // keep." The temp file is also deleted when no project is open.
        if (discard || result.Duration <= TimeSpan.FromMilliseconds(200) || _project == null)
        {
            TryDeleteFile(tempPath);
            VoiceoverStatusText.Text = discard ? "Take discarded." : "Recording was too short to keep.";
            return;
        }

        try
        {
            // The temp file's own folder is preferred as the project directory; the asset store
            // folder for the effective project path is used only when GetDirectoryName returns
            // null.
            string projectDir = Path.GetDirectoryName(tempPath) ?? VoiceoverAssetStore.AssetsDirectoryFor(EffectiveProjectFilePath());

            // The returned path is relative to projectDir; it is stored in the take and combined
            // back with projectDir just below to open the file.
            string relativePath = VoiceoverAssetStore.FinalizeRecordedTake(projectDir, tempPath);
            var take = VoiceoverTake.Create(relativePath, _voiceoverAnchorOffset, result.Duration);

            StorageFile takeFile = await StorageFile.GetFileFromPathAsync(Path.Combine(projectDir, relativePath));
            var takeClip = await Windows.Media.Editing.MediaClip.CreateFromFileAsync(takeFile);

            // The clip is registered under the take's id before the take joins the project, so the
            // rebuilt preview can find audio for every take it lists.
            _session.VoiceoverClipsByTakeId[take.Id] = takeClip;
            _project.AddVoiceoverTake(take);
            RebuildPreviewComposition();
            RefreshVoiceoverTakesPanel();
            VoiceoverStatusText.Text = Loc.TF("Editor.Voiceover.RecordedFormat", FormatTime(result.Duration));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException or SharpGen.Runtime.SharpGenException)
        {
            // On failure the temp recording is removed and no status but the error text is shown;
            // the recorder controls were already re-enabled above.
            TryDeleteFile(tempPath);
            VoiceoverStatusText.Text = $"Couldn't finish saving the voiceover take: {ex.Message}";
        }
    }
}
