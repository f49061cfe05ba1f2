using ClipFit.App.Models.Editing;
using ClipFit.App.Models.Recording;
using ClipFit.App.Services;
using ClipFit.App.Services.Editing;
using Microsoft.UI.Xaml;
using Windows.Media.Editing;
using Windows.Storage;

namespace ClipFit.App.Views;

/// <summary>
/// What the open paths of EditorView.OpenAndSave hand a probed source to: the project, preview and status
/// that follow from it.
/// </summary>
public sealed partial class EditorView
{
    /// <summary>Part list behind the timeline's part-boundary markers; empty for a single file.</summary>
    private SourcePartList? TrimMarkerParts { get; } = new();

    /// <summary>The file the timeline's markers were laid out for.</summary>
    private string? TrimMarkerVideoPath { get; set; }

    /// <summary>Editor-made working copy behind the open project, deleted once another source replaces it.</summary>
    private string? _deleteOnClosePath;

    private Task<bool> ShowAnnotationEditorAsync(Annotation annotation)
        => _project == null || HostWindow == null
            ? Task.FromResult(false)
            : AnnotationTextEditor.EditAsync(XamlRoot, HostWindow, annotation, _project.EditedDuration);

    /// <summary>Probes a source for opening, with the face-prep folder that goes with it.</summary>
    private async Task<VideoProbeResult> ProbeWithFacePrepDirectoryAsync(string path)
        => (await FacePrepProbeRetry.ProbeVideoAsync(path, EditProjectFileStore.ProjectFacePrepDirectory(path))).Probe;

    /// <summary>
    /// Makes <paramref name="sourcePath"/> the open project: a fresh, unsaved edit of the whole file.
    /// <paramref name="originalPath"/> is the file the user chose, which names the project when the
    /// editor plays a working copy of it.
    /// </summary>
    private async Task ApplyLoadedVideoAsync(
        string sourcePath, string? originalPath, VideoProbeResult probe, string? deleteOnClose = null,
        string? openedFromSessionManifest = null, Func<FacePrepImportStage, string?>? statusForStage = null,
        string? multiPartAnnotationNote = null, string? statusText = null)
    {
        CleanUpOrphanedVoiceoverAssetsForCurrentProject();
        _session.VoiceoverClipsByTakeId.Clear();
        if (_deleteOnClosePath != null && !VideoFilePathsEqual(_deleteOnClosePath, sourcePath))
            EditorEditing.Cleanup?.Enqueue(_deleteOnClosePath);
        _deleteOnClosePath = deleteOnClose;

        bool isPhoto = ImageFileExtensions.Contains(Path.GetExtension(sourcePath));
        TimeSpan duration = isPhoto ? PhotoDisplaySession.DurationFor(originalPath ?? sourcePath) ?? probe.Duration : probe.Duration;
        _project = new EditProject
        {
            SourcePath = sourcePath,
            SourceDuration = duration,
            SourceWidth = probe.Width,
            SourceHeight = probe.Height,
            SourceFrameRate = probe.FrameRate,
            SourceHasAudio = probe.HasAudio,
            EmbeddedAudioTrackCount = probe.AudioStreamCount
        };
        _project.ResetToFullDuration();
        _project.MarkSaved();
        _session.CurrentProjectFilePath = null;
        _session.ExcludedPartNumbers = null;
        _session.ConfirmedIncompleteExportPartNumbers = null;
        if (openedFromSessionManifest != null)
            TimelineSessionState.Set(new TimelineSession(openedFromSessionManifest, new[] { new SourcePart(sourcePath, TimeSpan.Zero, duration) }));

        StorageFile file = await StorageFile.GetFileFromPathAsync(sourcePath);
        _masterClip = isPhoto ? await MediaClip.CreateFromImageFileAsync(file, duration) : await MediaClip.CreateFromFileAsync(file);
        _masterClipsByPath = null;
        RebuildPreviewComposition();
        RefreshAudioTracksPanel();

        _session.OpenFileDisplayText = $"{Path.GetFileName(originalPath ?? sourcePath)} ({probe.Width}x{probe.Height}, {FormatTime(duration)})";
        SourceNameText.Text = _session.OpenFileDisplayText;
        // Face preparation does not run in this build, so a stage text is asked for as not applicable.
        string?[] notes = { statusText ?? statusForStage?.Invoke(FacePrepImportStage.NotApplicable), openedFromSessionManifest != null ? multiPartAnnotationNote : null };
        EditorStatusText.Text = string.Join(" — ", notes.Where(n => !string.IsNullOrEmpty(n)));
        EmptyPreviewState.Visibility = Visibility.Collapsed;
        _selectedAnnotation = null;
        _selectedSegment = null;
        _drawingAnnotation = null;
        SyncSelectionUi();
        RenderTimeline();
        RenderAnnotationTimeline();
    }

    /// <summary>Opens a project built from a saved file; the file becomes the project's save path.</summary>
    private async Task ApplyLoadedProjectAsync(EditProject project, string projectFilePath, string displayPath)
    {
        CleanUpOrphanedVoiceoverAssetsForCurrentProject();
        _session.VoiceoverClipsByTakeId.Clear();
        _project = project;
        if (project.SourceParts is { Count: > 0 } parts)
        {
            var clipsByPath = new Dictionary<string, MediaClip>();
            foreach (SourcePart part in parts)
                clipsByPath[part.Path] = await MediaClip.CreateFromFileAsync(await StorageFile.GetFileFromPathAsync(part.Path));
            _masterClip = null;
            _masterClipsByPath = clipsByPath;
        }
        else
        {
            _masterClip = await MediaClip.CreateFromFileAsync(await StorageFile.GetFileFromPathAsync(project.SourcePath));
            _masterClipsByPath = null;
        }
        project.MarkSaved();
        _session.CurrentProjectFilePath = projectFilePath;
        _session.ExcludedPartNumbers = null;
        _session.ConfirmedIncompleteExportPartNumbers = null;
        _session.OpenFileDisplayText = $"{Path.GetFileNameWithoutExtension(displayPath)} ({FormatTime(project.SourceDuration)})";
        await LoadVoiceoverClipsIntoSessionAsync();
        RebuildPreviewComposition();
        RefreshAudioTracksPanel();
        SourceNameText.Text = _session.OpenFileDisplayText;
        EditorStatusText.Text = Services.Localization.Loc.T("Editor.Status.ProjectReopened");
        EmptyPreviewState.Visibility = Visibility.Collapsed;
        _selectedAnnotation = null;
        _selectedSegment = null;
        _drawingAnnotation = null;
        SyncSelectionUi();
        RenderTimeline();
        RenderAnnotationTimeline();
    }

    /// <summary>The background intake update has finished either way, so its "updating" note no longer holds.</summary>
    private void RefreshPostImportStatus() => EditorStatusText.Text = string.Empty;

    /// <summary>Rebuilds a legacy intake from its source into a temp file, then puts it in place.</summary>
    private static async Task CompleteAudioOnlyConversionAsync(string sourcePath, string intakePath)
    {
        string tempPath = intakePath + ".tmp.mp4";
        var source = new RecordingSessionPartInfo(1, sourcePath, new FileInfo(sourcePath).Length, RecordingIntakeConverter.LastProbeDuration(sourcePath), true);
        SessionAssemblyResult result = await EditorSessionAssembler.AssembleOpenableAsync(new[] { source }, tempPath).ConfigureAwait(false);
        if (!result.Success)
            throw new InvalidOperationException($"Couldn't rebuild the intake for {Path.GetFileName(sourcePath)}.");
        File.Move(tempPath, intakePath, overwrite: true);
    }

    /// <summary>
    /// Removes the legacy-named intake of the previously open source, unless it is what is open
    /// now. Best effort: a file still in use stays until a later open.
    /// </summary>
    private static void TrySweepLegacyIntakeOnEditorOpen(string? previousSourcePath, string currentIntakePath)
    {
        if (previousSourcePath == null) return;
        string legacy = EditorVideoLoader.LegacyStaleNormalizedPathOf(previousSourcePath);
        if (VideoFilePathsEqual(legacy, currentIntakePath) || !File.Exists(legacy)) return;
        try { File.Delete(legacy); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Diagnostics.Log($"Legacy intake left in place: {legacy}: {ex.Message}");
        }
    }

    /// <summary>
    /// An audio-only intake keeps the video, so it can only run past the raw recording by the audio
    /// encoder's padding; anything longer was made from another recording.
    /// </summary>
    internal static bool IsPlausibleRuntimePaddingOvershoot(string rawPath, TimeSpan rawDuration, TimeSpan normalizedDuration)
        => normalizedDuration - rawDuration > MaxIntakePadding;

    private static readonly TimeSpan MaxIntakePadding = TimeSpan.FromMilliseconds(250);

    private static bool VideoFilePathsEqual(string a, string b)
        => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>Source parts the timeline marks, reloaded as a whole when a project opens.</summary>
    private sealed class SourcePartList : List<SourcePart>
    {
        public void LoadParts(IEnumerable<SourcePart> parts)
        {
            Clear();
            AddRange(parts);
        }
    }
}
