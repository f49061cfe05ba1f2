/*
 * Handles the editor's open, save and playback actions. It covers picking videos, images, the
 * newest own recording, multi-part recording sessions and saved project files, and saving the
 * current project. It also prunes voiceover assets, rebuilds the voiceover mix, applies colour and
 * thickness edits to the selected annotation, drives play/pause and the seek slider, and maps
 * timeline pixels to edited time. The public entry points and the last-recording and open-project
 * buttons ask `ConfirmReplaceProjectAsync` first. Video paths go through `OpenVideoAsync`, which
 * may hand off to `OpenMultiPartSessionCoreAsync` and ends in `ApplyLoadedVideoAsync`. Annotation
 * edits call `_project.BeginManualEdit()` before mutating the selected annotation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClipFit.App.Models;
using ClipFit.App.Models.Editing;
using ClipFit.App.Models.Recording;
using ClipFit.App.Services;
using ClipFit.App.Services.Editing;
using ClipFit.App.Services.Localization;
using ClipFit.App.Services.Settings;
using ClipFit.App.Services.Recording;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Windows.Media.Playback;
using Windows.UI;
using WinRT.Interop;
using AnnotationType = ClipFit.App.Models.Editing.AnnotationType;

namespace ClipFit.App.Views;

public sealed partial class EditorView : UserControl
{
    /// <summary>
    /// Turns the open-file, open-last-recording, open-project, save-project and pop-out buttons on
    /// or off together, so no subset is left enabled.
    /// </summary>
    private void SetVoiceoverControlsEnabled(bool enabled)
    {
        OpenFileButton.IsEnabled = enabled;
        OpenLastRecordingButton.IsEnabled = enabled;
        OpenProjectButton.IsEnabled = enabled;
        SaveProjectButton.IsEnabled = enabled;
        PopOutButton.IsEnabled = enabled;
    }

    /// <summary>
    /// The flag is only set here and is never reset in this file, so the dismissal lasts for the
    /// rest of the session.
    /// </summary>
    private void OnHeadphoneNoticeClosed(InfoBar sender, InfoBarClosedEventArgs args)
    {
        _headphoneNoticeDismissedForSession = true;
    }

    #region Open / save project

    /// <summary>
    /// Uses the path the project was last saved to or opened from, and falls back to a default
    /// derived from the source video path. With no saved path, `_project` must be non-null or the
    /// `!` dereference throws.
    /// </summary>
    private string EffectiveProjectFilePath()
    {
        return _session.CurrentProjectFilePath
               ?? EditProjectFileStore.DefaultPathFor(_project!.SourcePath);
    }

    /// <summary>
    /// Deletes asset files that no current voiceover take references, then removes stale temp
    /// recordings. Any IOException aborts the sweep silently, leaving the remaining files for a
    /// later call; other exception types propagate to the caller.
    /// </summary>
    private void CleanUpOrphanedVoiceoverAssetsForCurrentProject()
    {
        if (_project == null) return;
        try
        {
            string assetsDir = VoiceoverAssetStore.AssetsDirectoryFor(EffectiveProjectFilePath());
            if (!Directory.Exists(assetsDir)) return;
            // Built from the takes currently in the project, so a file whose take was deleted in
            // this session counts as unreferenced. Two takes sharing a file name collapse into one
            // entry.
            HashSet<string> referenced = _project.VoiceoverTakes.Select(t => t.AssetFileName).ToHashSet();
            foreach (string file in Directory.GetFiles(assetsDir))
            {
                string fileName = Path.GetFileName(file);
                // Never touch a temp partial recording from a recording
                // still in progress.
                if (fileName.StartsWith(".recording_", StringComparison.Ordinal)) continue;
                VoiceoverAssetStore.DeleteIfUnreferenced(assetsDir, fileName, referenced);
            }
            // Catches temp recordings from an earlier instance that crashed
            // before it could clean up after itself.
            VoiceoverAssetStore.CleanUpStaleTempRecordings(assetsDir);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Best-effort delete. An IOException is swallowed, but UnauthorizedAccessException does not
    /// derive from IOException and so still reaches the caller.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
    }

    /// <summary>
    /// Replaces the session's voiceover mix with one built from the project's current takes. With
    /// no takes, the session is left with no mix at all. A `PlayerCreateException` is logged and
    /// also leaves the mix null, while the video stays open.
    /// </summary>
    private async Task LoadVoiceoverClipsIntoSessionAsync()
    {
        if (_project == null) return;
        // The old mix is detached from the session before it is disposed, so nothing reading
        // `_session.VoiceoverPlayback` can pick up a disposed object in between.
        VoiceoverTimelinePlayback? previous = _session.VoiceoverPlayback;
        _session.VoiceoverPlayback = null;
        previous?.Dispose();
        if (_project.VoiceoverTakes.Count == 0) return;
        try
        {
            VoiceoverTimelinePlayback playback = await VoiceoverTimelinePlayback.BuildAsync(
                _project, EffectiveProjectFilePath());
            // Assigned only after the build completes, so a failed build never leaves a half-built
            // mix on the session.
            _session.VoiceoverPlayback = playback;
        }
        catch (PlayerCreateException ex)
        {
            // The edited video itself is already loaded and usable;
            // a mixing failure shouldn't discard it.
            Diagnostics.Log($"Couldn't build the voiceover mix; opening the video without it: {ex.Message}", e: ex);
        }
    }

    #endregion

    #region Colors / thickness

    /// <summary>
    /// Expects at least six hex digits after any number of leading '#' characters, because
    /// `TrimStart` removes every leading '#'. Example: "#1A2B3C" gives r=26, g=43, b=60 with alpha
    /// fixed at 255. Characters past the sixth are ignored. A shorter string throws
    /// ArgumentOutOfRangeException from the range slice, and a non-hex pair throws FormatException.
    /// </summary>
    private static Windows.UI.Color ColorFromHex(string hex)
    {
        hex = hex.TrimStart('#');
        byte r = Convert.ToByte(hex[..2], 16);
        byte g = Convert.ToByte(hex[2..4], 16);
        byte b = Convert.ToByte(hex[4..6], 16);
        return Windows.UI.Color.FromArgb(255, r, g, b);
    }

    /// <summary>
    /// Records the colour for new annotations and outlines only the swatch whose Tag string equals
    /// `hex` by ordinal comparison. When an annotation is selected, the colour is applied to it as
    /// well.
    /// </summary>
    private void SelectColor(string hex)
    {
        _selectedColor = hex;

        foreach (UIElement child in ColorSwatches.Children)
        {
            if (child is Microsoft.UI.Xaml.Shapes.Rectangle rect)
                rect.StrokeThickness = rect.Tag as string == hex ? 2 : 0;
        }

        if (_project != null && _selectedAnnotation != null)
        {
            // Opens a manual edit on the project before the colour changes, the same order the
            // thickness handlers below follow.
            _project.BeginManualEdit();
            _selectedAnnotation.ColorHex = hex;
            // With no playback session yet, the overlay is drawn at time zero.
            RenderAnnotationOverlay(_mediaPlayer.PlaybackSession?.Position ?? TimeSpan.Zero);
            RenderAnnotationTimeline();
        }
    }

    private void OnMoreColorsClick(object sender, RoutedEventArgs e)
    {
        // Seeds the picker with the selected annotation's colour, or else with the last chosen
        // colour. `_selectedColor` must be set when nothing is selected, since `ColorFromHex`
        // cannot trim a null string.
        CustomColorPicker.Color = ColorFromHex(_selectedAnnotation?.ColorHex ?? _selectedColor!);
    }

    private void OnCustomColorChanged(ColorPicker sender, ColorChangedEventArgs args)
    {
        // Drops alpha and writes uppercase two-digit channels. For example, R=255, G=128, B=0
        // becomes "#FF8000". Every picker change goes through `SelectColor`, so each one opens its
        // own manual edit while an annotation is selected.
        string hex = $"#{args.NewColor.R:X2}{args.NewColor.G:X2}{args.NewColor.B:X2}";
        SelectColor(hex);
    }

    private void OnThicknessSliderPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Opens the one slider gesture on Pressed, not on the first changed
        // value — a keyboard change with no preceding press falls back to
        // opening it in the value-changed handler below.
        if (_project != null && _selectedAnnotation != null)
        {
            // One `BeginManualEdit` covers the whole drag. Every value change during the drag sees
            // the flag already set and does not open another.
            _project.BeginManualEdit();
            _thicknessTransactionOpen = true;
        }
    }

    private void OnThicknessSliderPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        // Cleared even when no edit was opened, so the next value change, such as a keyboard step,
        // starts a fresh edit.
        _thicknessTransactionOpen = false;
    }

    private void OnThicknessSliderValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_project == null || _selectedAnnotation == null) return;

        if (!_thicknessTransactionOpen)
        {
            // Keyboard arrow change with no open gesture — open one.
            _project.BeginManualEdit();
            _thicknessTransactionOpen = true;
        }

        // The slider value is divided by 400 to give a fraction. Example: slider 4 gives 4 / 400 =
        // 0.01, the same thickness the reload path uses as its fallback.
        _selectedAnnotation.ThicknessFraction = e.NewValue / 400.0;
        RenderAnnotationOverlay(_mediaPlayer.PlaybackSession?.Position ?? TimeSpan.Zero);
        RenderAnnotationTimeline();
    }

    #endregion

    #region Edit text dialog

    /// <summary>
    /// Opens the text editor for the selected annotation, bounded by the edited duration. Only a
    /// saved result refreshes the selection UI, overlay and timeline, and announces the update
    /// politely to assistive technology.
    /// </summary>
    private async void OnEditTextClick(object sender, RoutedEventArgs e)
    {
        if (_project == null || _selectedAnnotation == null || HostWindow == null) return;
        bool saved = await AnnotationTextEditor.EditAsync(
            XamlRoot, HostWindow, _selectedAnnotation, _project.EditedDuration);
        if (saved)
        {
            SyncSelectionUi();
            RenderAnnotationOverlay(_mediaPlayer.PlaybackSession.Position);
            RenderAnnotationTimeline();
            ClipFit.App.Services.Localization.Announce.Polite(this, ClipFit.App.Services.Localization.Loc.T("Accessibility.Live.AnnotationTextUpdated"));
        }
    }

    #endregion

    #region Open / save

    private async Task<bool> ConfirmReplaceProjectAsync()
    {
        // Without a host window no dialog can be shown, so replacement is allowed unprompted.
        if (HostWindow == null) return true;
        // Every replacement path funnels through here and gets the one
        // shared project-replacement prompt.
        UnsavedChangesDecision decision = await UnsavedChangesPrompt.HandleAsync(
            _session, HostWindow, XamlRoot, Loc.T("Dialogs.UnsavedChanges.OpeningDifferentVideo"));
        // Any decision other than Proceed, including a cancelled dialog, keeps the current project
        // and stops the caller.
        return decision == UnsavedChangesDecision.Proceed;
    }

    private async void OnOpenFileClick(object sender, RoutedEventArgs e)
    {
        // Images are accepted alongside MP4, and `OpenVideoAsync` later routes image extensions
        // into a photo display session.
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        picker.FileTypeFilter.Add(".mp4");
        picker.FileTypeFilter.Add(".png");
        picker.FileTypeFilter.Add(".jpg");
        picker.FileTypeFilter.Add(".jpeg");
        picker.FileTypeFilter.Add(".bmp");
        var hwnd = WindowNative.GetWindowHandle(HostWindow);
        // Desktop WinUI pickers need an owner window handle before they can be shown.
        InitializeWithWindow.Initialize(picker, hwnd);
        var file = await picker.PickSingleFileAsync();
        if (file == null) return;
        // Picking happens before the unsaved-changes prompt, which `OpenFileAsync` runs.
        // Cancelling the picker therefore never prompts.
        await OpenFileAsync(file.Path);
    }

    private async void OnOpenLastRecordingClick(object sender, RoutedEventArgs e)
    {
        // Prompts once, then calls `OpenVideoAsync` directly rather than `OpenFileAsync`, so the
        // user is not asked twice.
        if (!await ConfirmReplaceProjectAsync()) return;
        try
        {
            AppSettings settings = _settingsStore.Load();
            if (string.IsNullOrEmpty(settings.SaveFolderPath) || !Directory.Exists(settings.SaveFolderPath))
            {
                EditorStatusText.Text = Loc.T("Editor.Status.NoFolderConfigured");
                return;
            }

            var dir = new DirectoryInfo(settings.SaveFolderPath);
            // Picks the newest file by last-write UTC among MP4s the manifest store recognises as
            // the app's own. Example: part files written at 10:00 and 10:05 in one session yield
            // the 10:05 part, which is then resolved to its session below.
            FileInfo? latest = dir.GetFiles("*.mp4")
                .Where(f => RecordingSessionManifestStore.IsOwnRecordingFile(f.FullName))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            if (latest == null)
            {
                EditorStatusText.Text = Loc.T("Editor.Status.NoRecordingsFound");
                return;
            }

            // Open on a multi-part session must edit the whole session, not
            // just whichever part file happens to be newest.
            RecordingSessionInfo latestSession = RecordingSessionManifestStore.ResolveSession(latest.FullName);
            if (latestSession.IsMultiPart)
            {
                // Open the combined file when the session has one; otherwise
                // open its parts as a session.
                string? combinedPath = latestSession.OriginalFullPath;
                if (combinedPath != null)
                {
                    // The combined file still goes through `OpenVideoAsync`, so its own session
                    // and intake checks apply.
                    await OpenVideoAsync(combinedPath);
                }
                else
                {
                    await OpenMultiPartSessionCoreAsync(latestSession);
                }
                return;
            }

            await OpenVideoAsync(latest.FullName);
        }
        catch (Exception ex)
        {
            // Any failure, including in the settings load or directory scan, ends up as status
            // text rather than an exception out of this async void handler.
            EditorStatusText.Text = "Couldn't open the last recording: " + ex.Message;
        }
    }

    private async void OnSaveProjectClick(object sender, RoutedEventArgs e)
    {
        if (_project == null || HostWindow == null)
        {
            EditorStatusText.Text = Loc.T("Editor.Status.OpenVideoFirst");
            return;
        }
        // Captured before saving, because a first save sets `CurrentProjectFilePath`. Only a first
        // save reports the chosen file name; later saves say just "Project saved."
        bool wasNewSave = _session.CurrentProjectFilePath == null;
        bool saved = await UnsavedChangesPrompt.SaveProjectAsync(_session, HostWindow, XamlRoot);
        if (saved)
        {
            EditorStatusText.Text = wasNewSave
                ? "Project saved: " + Path.GetFileName(_session.CurrentProjectFilePath!)
                : "Project saved.";
        }
    }

    private async void OnOpenProjectClick(object sender, RoutedEventArgs e)
    {
        // The prompt comes before the picker. If the user then cancels the picker, the current
        // project stays loaded even after choosing to proceed.
        if (!await ConfirmReplaceProjectAsync()) return;
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        picker.FileTypeFilter.Add(EditProjectFileStore.Extension);
        var hwnd = WindowNative.GetWindowHandle(HostWindow!);
        InitializeWithWindow.Initialize(picker, hwnd);
        var file = await picker.PickSingleFileAsync();
        if (file == null) return;
        await LoadProjectFromFileAsync(file.Path);
    }

    /// <summary>
    /// Loads a saved project file and rebuilds its project. A null `Data` becomes an
    /// InvalidDataException carrying the store's message, which the catch below turns into status
    /// text like any other failure. The project file path is passed to `ApplyLoadedProjectAsync`
    /// for both path arguments.
    /// </summary>
    private async Task OpenProjectFileAsync(string path)
    {
        try
        {
            ProjectLoadResult load = EditProjectFileStore.Load(path);
            EditProjectFileData data = load.Data ?? throw new InvalidDataException(load.ErrorMessage);

            VideoProbeResult probe;
            TimeSpan totalDuration;
            List<SourcePart>? sourceParts = null;
            // `is { Count: > 0 }` treats a null list and an empty list alike, so both take the
            // single-source branch.
            if (data.SourceParts is { Count: > 0 } savedParts)
            {
                // Only the first part is probed, so the dimensions, frame rate and audio details
                // of part one stand for the whole session.
                FacePrepSourceInfo faceInfo = await FacePrepProbeRetry.ProbeVideoAsync(
                    savedParts[0].Path, EditProjectFileStore.ProjectFacePrepDirectory(path));
                probe = faceInfo.Probe;
                // Total duration is the sum of the saved part durations, not a probe of any file.
                // Example: parts of 30 s and 45.5 s give 75.5 s.
                totalDuration = TimeSpan.FromSeconds(savedParts.Sum(p => p.DurationSeconds));
                sourceParts = new List<SourcePart>(savedParts.Select(p => new SourcePart(p.Path, TimeSpan.FromSeconds(p.VirtualStartSeconds), TimeSpan.FromSeconds(p.DurationSeconds))));
                TrimMarkerParts?.LoadParts(sourceParts);
            }
            else
            {
                (totalDuration, probe) = await EditorVideoLoader.LoadVideoAsync(data.SourcePath);
                // Clears part markers left from a previous multi-part video.
                TrimMarkerParts?.Clear();
            }

            var project = BuildProjectFromFileData(data, totalDuration, probe, sourceParts);
            await ApplyLoadedProjectAsync(project, path, path);
        }
        catch (Exception ex)
        {
            EditorStatusText.Text = "Couldn't open project: " + ex.Message;
        }
    }

    /// <summary>
    /// Turns file data into a new `EditProject` without touching the UI, so it can be exercised on
    /// its own. With saved parts, the first part's path becomes `SourcePath`.
    /// </summary>
    internal static EditProject BuildProjectFromFileData(
        EditProjectFileData data, TimeSpan totalDuration, VideoProbeResult probe,
        List<SourcePart>? sourceParts)
    {
        var project = new EditProject
        {
            SourcePath = sourceParts is { Count: > 0 } ? sourceParts[0].Path : data.SourcePath,
            SourceDuration = totalDuration,
            SourceWidth = probe.Width,
            SourceHeight = probe.Height,
            SourceFrameRate = probe.FrameRate,
            SourceHasAudio = probe.HasAudio,
            SourceParts = sourceParts,
            EmbeddedAudioTrackCount = probe.AudioStreamCount

        };
        // Segments whose end is not after their start are dropped. Example: a saved 5 s to 5 s
        // segment disappears, while 5 s to 7.5 s is kept.
        project.LoadSegments(data.Segments
            .Select(s => new EditSegment(TimeSpan.FromSeconds(s.StartSeconds), TimeSpan.FromSeconds(s.EndSeconds)))
            .Where(s => s.End > s.Start)
            .ToList());
        // Validation/fallback lives inside BuildLoadedAudioTracks.
        project.LoadAudioTracks(BuildLoadedAudioTracks(data.AudioTracks, project.EmbeddedAudioTrackCount));
        // The `?.` passes null to `LoadVoiceoverTakes` when the file has no take list. Each take's
        // volume is clamped into 0..1, so 1.3 becomes 1.0.
        project.LoadVoiceoverTakes(data.VoiceoverTakes?
            .Select(t => new VoiceoverTake(
                t.Id, t.AssetFileName,
                TimeSpan.FromSeconds(t.StartOffsetSeconds),
                TimeSpan.FromSeconds(t.AssetStartSeconds),
                TimeSpan.FromSeconds(t.AssetDurationSeconds),
                Math.Clamp(t.Volume, 0, 1),
                t.Muted))
            .ToList());
        foreach (ProjectAnnotationData a in data.Annotations)
        {
            // `Enum.TryParse` without an ignore-case flag is case-sensitive, so a type name in
            // different casing is skipped like an unknown one. Annotations with no points are
            // skipped too.
            if (!Enum.TryParse(a.Type, out AnnotationType type) || a.Points.Count == 0)
            {
                Diagnostics.Log($"Skipped one annotation on reopen — invalid type '{a.Type}' or no points.");
                continue;
            }
            project.Annotations.Add(new Annotation
            {
                Type = type,
                Points = a.Points.Select(p => new ValueTuple<double, double>(p.X, p.Y)).ToList(),
                Text = a.Text,
                ColorHex = string.IsNullOrEmpty(a.ColorHex) ? "#F28C45" : a.ColorHex,
                ThicknessFraction = a.ThicknessFraction > 0 ? a.ThicknessFraction : 0.01,
                StartTime = TimeSpan.FromSeconds(a.StartSeconds),
                EndTime = TimeSpan.FromSeconds(a.EndSeconds)
            });
        }
        return project;
    }

    /// <summary>
    /// Validates the saved per-track mixer array; returns null when the file
    /// has no stored array or the track count is unknown, so LoadAudioTracks
    /// defaults it.
    /// </summary>
    internal static List<AudioTrackEdit>? BuildLoadedAudioTracks(List<ProjectAudioTrackData>? saved, int trackCount)
    {
        if (saved == null || saved.Count == 0 || trackCount <= 0) return null;
        // Starts every track at the default and overwrites only valid indices. Example: trackCount
        // 3 with saved entries (index 1, volume 1.4, muted) and (index 5, ...) gives [Default,
        // (1.0, muted), Default]. When two entries share an index, the later one wins.
        var result = Enumerable.Range(0, trackCount).Select(_ => AudioTrackEdit.Default).ToList();
        foreach (ProjectAudioTrackData track in saved)
        {
            if (track.TrackIndex < 0 || track.TrackIndex >= trackCount) continue; // stale/out-of-range — default
            // Out-of-range volumes are clamped rather than rejecting the file.
            result[track.TrackIndex] = new AudioTrackEdit(Math.Clamp(track.Volume, 0, 1), track.Muted);
        }
        return result;
    }

    #endregion

    #region Open

    /// <summary>
    /// Opens a specific video file, replacing whatever's currently loaded — but
    /// only after the same Save / Keep / Cancel check other open paths use, so
    /// a project-in-progress can't be dropped without prompting.
    /// </summary>
    public async Task OpenFileAsync(string path)
    {
        if (!await ConfirmReplaceProjectAsync()) return;
        await OpenVideoAsync(path);
    }

    public async Task OpenMultiPartSessionAsync(RecordingSessionInfo session)
    {
        // Public entry point for sessions. It prompts like the other open paths, then defers to
        // the core routine, which does not prompt itself.
        if (!await ConfirmReplaceProjectAsync()) return;
        await OpenMultiPartSessionCoreAsync(session);
    }

    /// <summary>
    /// Opens a recording session as one editable video. A recoverable session is first repaired:
    /// its manifest is rewritten with the discovered parts and finalized where possible. The
    /// openable parts are then used directly when there is one, or assembled into a normalized file
    /// when there are several. The assembled or normalized file is marked for deletion on close.
    /// Every failure ends as status text.
    /// </summary>
    private async Task OpenMultiPartSessionCoreAsync(RecordingSessionInfo session)
    {
        try
        {
            List<int> excludedPartNumbers = new();
            EditorVideoLoader.PartOpenResult openResult;
            if (session.IsRecoverable)
            {
                try
                {
                    RecordingSessionManifestStore.EnsureInProgressManifest(session);
                    openResult = await EditorVideoLoader.EnsurePartsOpenableAsync(session.Parts);
                    List<RecordingSessionPartInfo> restoredParts = EditorVideoLoader.MergeDiscoveredParts(session.Parts, openResult.RecoveredParts);
                    RecordingSessionManifestStore.UpdateRecoveredParts(session.ManifestPath, restoredParts);
                    SessionExportRequest? request = RecordingSessionManifestStore.TryBuildLegacyRecoveredSessionRequest(session.ManifestPath, restoredParts);
                    // A session is finalized only when a legacy request could be built and
                    // `Finalize` returned a session. Otherwise the code continues with a copy
                    // holding the restored parts and `IsRecoverable` set to false. The later
                    // recoverable checks see whichever of the two was chosen.
                    session = (request == null
                        ? null
                        : RecordingSessionManifestStore.Finalize(request)) ?? session with { Parts = restoredParts, IsRecoverable = false };
                    excludedPartNumbers.AddRange(openResult.MissingPartNumbers);
                    excludedPartNumbers.AddRange(openResult.CorruptedPartNumbers);
                    Diagnostics.Log(session.IsMultiPart ? $"Recoverable session opened as {session.Parts.Count} parts: {session.ManifestPath}" : $"Recoverable session assembled to {session.OriginalFullPath}");
                }
                catch (Exception ex)
                {
                    Diagnostics.Log($"Recoverable part check threw unexpectedly: {ex.Message}", e: ex);
                    // If the repair throws, the session's listed parts are used as they are.
                    // `session` keeps its recoverable flag, and no part numbers are excluded.
                    openResult = new EditorVideoLoader.PartOpenResult(session.Parts, new List<int>());
                }
            }
            else
            {
                openResult = await EditorVideoLoader.EnsurePartsOpenableAsync(session.Parts);
                excludedPartNumbers.AddRange(openResult.MissingPartNumbers);
                excludedPartNumbers.AddRange(openResult.CorruptedPartNumbers);
                Diagnostics.Log("Opening session after loudness re-encode: " + session.OriginalFullPath);
            }
            // No openable part at all stops here with a status message, before anything in the
            // editor changes.
            if (openResult.Parts.Count == 0)
            {
                EditorStatusText.Text = Loc.T("Editor.Status.CouldntOpenSessionNone");
                return;
            }

            string sourcePath;
            string? deleteOnClose = null;
            // A single part is opened as it is, with no assembly step.
            if (openResult.Parts.Count == 1)
            {
                sourcePath = openResult.Parts[0].FullPath;
                // Only a session still flagged recoverable at this point marks its normalized
                // export artifact for deletion on close.
                if (session.IsRecoverable)
                    deleteOnClose = SessionExportPipeline.GetArtifactPath(session.ManifestPath, ExportArtifactKinds.Normalized)!;
            }
            else
            {
                // Several parts must be assembled into a new file, and without a target path
                // nothing is opened.
                string? normalizedPath = EditorVideoLoader.CreateSessionNormalizedVideoPath(session.ManifestPath);
                if (normalizedPath == null)
                {
                    EditorStatusText.Text = Loc.T("Editor.Status.CouldntPrepareSessionForEditing");
                    return;
                }
                if (!session.IsRecoverable)
                    Diagnostics.Log("Preparing session for editing from normalized intake files");

                SessionAssemblyResult assemblyResult = await EditorSessionAssembler.AssembleOpenableAsync(openResult.Parts, normalizedPath);
                // Only surface an error for the whole session if nothing could
                // be assembled.
                if (!assemblyResult.Success)
                {
                    EditorStatusText.Text = Loc.T("Editor.Status.CouldntOpenSession");
                    return;
                }
                sourcePath = assemblyResult.OutputPath!;
                // The assembled file is temporary working media, so it is removed when the editor
                // closes it.
                deleteOnClose = normalizedPath;
            }
            TrimMarkerParts?.Clear();
            // Part markers are cleared and the trim marker path is pointed at the opened file, so
            // it matches what is actually playing.
            TrimMarkerVideoPath = sourcePath;
            VideoProbeResult probe = await ProbeWithFacePrepDirectoryAsync(sourcePath);
            // Corrupted numbers are already in `excludedPartNumbers` and are passed again, but
            // `CombineExcludedPartNumbers` removes the repeats. Everything goes in the first
            // argument, so the note uses the "could not be found" wording for all of them.
            // Example: missing [3] and corrupted [1, 3] produce "2 part(s) could not be found
            // (Part 001, Part 003) — left out of this timeline."
            string? excludedPartsNote = BuildExcludedPartsNote(
                CombineExcludedPartNumbers(excludedPartNumbers, openResult.CorruptedPartNumbers),
                Array.Empty<int>());
            // The status text depends on the face-prep stage. NotApplicable shows only the
            // excluded-parts note, which may be null. Succeeded shows the ready message, and any
            // other stage shows the failed message, each with the note appended after a dash when
            // there is one.
            await ApplyLoadedVideoAsync(sourcePath, session.OriginalFullPath, probe, deleteOnClose,
                openedFromSessionManifest: session.ManifestPath,
                importStage => importStage switch
                {
                    FacePrepImportStage.NotApplicable => excludedPartsNote,
                    FacePrepImportStage.Succeeded =>
                        string.IsNullOrEmpty(excludedPartsNote)
                            ? Loc.T("Editor.Status.FacePrepReady")
                            : $"{Loc.T("Editor.Status.FacePrepReady")} — {excludedPartsNote}",
                    _ =>
                        string.IsNullOrEmpty(excludedPartsNote)
                            ? Loc.T("Editor.Status.FacePrepFailed")
                            : $"{Loc.T("Editor.Status.FacePrepFailed")} — {excludedPartsNote}",
                },
                multiPartAnnotationNote: Loc.T("Editor.Status.MultipartOffsetNote"));
        }
        catch (Exception ex)
        {
            EditorStatusText.Text = "Couldn't open the session: " + ex.Message;
        }
    }

    /// <summary>
    /// Merges missing and corrupted part numbers into one sorted list without
    /// duplicates.
    /// </summary>
    internal static IReadOnlyList<int> CombineExcludedPartNumbers(
        IReadOnlyList<int> missingPartNumbers, IReadOnlyList<int> corruptedPartNumbers)
    {
        // Example: [4, 2] and [2, 7] give [2, 4, 7].
        return missingPartNumbers.Concat(corruptedPartNumbers).Distinct().OrderBy(n => n).ToList();
    }

    internal static string? BuildExcludedPartsNote(
        IReadOnlyList<int> missingPartNumbers, IReadOnlyList<int> corruptedPartNumbers)
    {
        // Returns null only when both lists are empty, so callers can test for "nothing excluded".
        if (missingPartNumbers.Count == 0 && corruptedPartNumbers.Count == 0) return null;
        var parts = new List<string>();
        if (missingPartNumbers.Count > 0)
            parts.Add($"{missingPartNumbers.Count} part(s) could not be found (Part {string.Join(", Part ", missingPartNumbers.Select(n => n.ToString("000")))})");
        if (corruptedPartNumbers.Count > 0)
            parts.Add($"{corruptedPartNumbers.Count} part(s) could not be opened (Part {string.Join(", Part ", corruptedPartNumbers.Select(n => n.ToString("000")))})");
        return string.Join("; ", parts) + " — left out of this timeline.";
    }

    /// <summary>
    /// Chooses which file to play for a requested path, in order. A recoverable session goes to the
    /// session opener. A path with a manifest may switch to an assembled file or open its parts.
    /// After that come an already-normalized intake, an existing sibling intake, an existing
    /// normalized file, and a legacy intake with a background rebuild. If none of these apply, the
    /// raw file opens unnormalized.
    /// </summary>
    private async Task OpenVideoAsync(string path)
    {
        try
        {
            // If this file belongs to a recoverable recording session, edit
            // the whole session instead of just this one part.
            RecordingSessionInfo foundSession = RecordingSessionManifestStore.ResolveSession(path);
            if (foundSession.IsRecoverable)
            {
                await OpenMultiPartSessionCoreAsync(foundSession);
                return;
            }

            // The first status message is provisional, and the branches below overwrite it.
            if (foundSession is { OriginalFullPath: not null, AssembledVideoPath: null })
                EditorStatusText.Text = Loc.T("Editor.Status.CleaningUpRecording").Replace(Loc.FilePathToken, foundSession.OriginalFullPath);
            else
                EditorStatusText.Text = Loc.T("Editor.Status.OpeningRecording");

            VideoProbeResult probe;

            if (foundSession.ManifestPath != null)
            {
                EditorStatusText.Text = Loc.T("Editor.Status.CleaningUpRecording").Replace(Loc.FilePathToken, path);
                // Only whether a request comes back is checked. When one does, the session is
                // resolved again from the path, so the assembled video path is read fresh.
                SessionExportRequest? recoveryRequest = RecordingSessionManifestStore.TryBuildLegacyRecoveredSessionRequest(foundSession.ManifestPath, foundSession.Parts);
                if (recoveryRequest != null)
                {
                    foundSession = RecordingSessionManifestStore.ResolveSession(path);
                    if (foundSession.AssembledVideoPath != null)
                    {
                        Diagnostics.Log($"Re-encode succeeded; combined session cached to {foundSession.AssembledVideoPath}");
                        EditorStatusText.Text = Loc.T("Editor.Status.Opening");
                    }
                }
                // Runs only when a cleanup service is registered.
                EditorEditing.Cleanup?.KickPending();

                if (foundSession.AssembledVideoPath != null)
                {
                    // Re-enters this method with the assembled file, so that file gets the same
                    // session and intake checks.
                    await OpenVideoAsync(foundSession.AssembledVideoPath);
                    return;
                }

                // The session's parts are present but no combined file exists
                // yet — open the parts directly as a session.
                if (foundSession.IsMultiPart)
                {
                    await OpenMultiPartSessionCoreAsync(foundSession);
                    Diagnostics.Log("Session assembly is still in progress; opened parts directly.");
                    return;
                }
            }

            // Reached for files with no manifest, or for a manifest session that is neither
            // assembled nor multi-part.
            EditorStatusText.Text = string.Format(Loc.T("Editor.Status.FoundStandaloneFile"), Path.GetFileName(path));
            {
                string? normalizedPath = EditorVideoLoader.ResolveNormalizedIntake(path);
                if (normalizedPath != null)
                {
                    probe = await ProbeWithFacePrepDirectoryAsync(normalizedPath);
                    // Marked for deletion on close only when the name carries the normalized
                    // ending, so the user's own file is never scheduled for removal.
                    string? deleteOnClose = normalizedPath.EndsWith(EditorVideoLoader.NormalizedFileNameEnding, StringComparison.OrdinalIgnoreCase) ? normalizedPath : null;
                    await ApplyLoadedVideoAsync(normalizedPath, path, probe, deleteOnClose, statusText: Loc.T("Editor.Status.OpenedFromNormalized"));
                    return;
                }
            }

            // Uses the first existing sibling intake. When it has a separate normalized version,
            // the duration guard may skip the candidate. If the guard itself throws, the candidate
            // is used anyway after logging.
            foreach (string candidate in EditorVideoLoader.CandidateSiblingIntakeFilesOf(path))
            {
                if (!File.Exists(candidate)) continue;
                string normalizedCandidate = EditorVideoLoader.FindNormalizedIntakeFile(candidate) ?? candidate;
                if (normalizedCandidate != candidate)
                {
                    try
                    {
                        TimeSpan rawDuration = Services.Editing.RecordingIntakeConverter.LastProbeDuration(path);
                        TimeSpan normalizedDuration = Services.Editing.RecordingIntakeConverter.LastProbeDuration(normalizedCandidate);
                        // The raw duration comes from the requested `path`, not the sibling, and
                        // is compared with the sibling's normalized file.
                        if (EditorView.IsPlausibleRuntimePaddingOvershoot(path, rawDuration, normalizedDuration)) continue;
                    }
                    catch (Exception durationProbeEx)
                    {
                        Diagnostics.Log($"Recording duration guard skipped for sibling candidate {candidate}: {durationProbeEx.Message}");
                    }
                }
                probe = await ProbeWithFacePrepDirectoryAsync(normalizedCandidate);
                string? deleteOnClose = normalizedCandidate.EndsWith(EditorVideoLoader.NormalizedFileNameEnding, StringComparison.OrdinalIgnoreCase) ? normalizedCandidate : null;
                await ApplyLoadedVideoAsync(normalizedCandidate, candidate, probe, deleteOnClose, statusText: Loc.T("Editor.Status.OpenedFromNormalized"));
                return;
            }

            // Uses an existing normalized intake when one is found, otherwise the path where one
            // would be created.
            string normalized = EditorVideoLoader.FindNormalizedIntakeFile(path)
                ?? Services.Editing.RecordingIntakeConverter.MakeNormalizedPath(path);
            if (!File.Exists(normalized))
            {
                string legacyStaleNormalized = EditorVideoLoader.LegacyStaleNormalizedPathOf(path);
                // Inside this branch the normalized file is absent. So `legacy` holds only when
                // the stale legacy path differs from it, both durations probe, audio-only
                // conversion applies to the source length, and the legacy file's length suggests
                // it was made that way.
                bool legacy = File.Exists(normalized) || (!VideoFilePathsEqual(normalized, legacyStaleNormalized)
                    && EditorVideoLoader.ProbedRecordingDuration(path) is TimeSpan srcDuration
                    && RecordingIntakeConverter.CpuAudioOnlyApplies(srcDuration)
                    && EditorVideoLoader.ProbedRecordingDuration(legacyStaleNormalized) is TimeSpan replacementDuration
                    && RecordingIntakeConverter.AudioOnlyLikelyApplied(srcDuration, replacementDuration));
                if (!legacy)
                {
                    probe = await ProbeWithFacePrepDirectoryAsync(path);
                    string label = Diagnostics.Step("ApplyLoadedVideo");
                    Diagnostics.Log($"{label} start: {path}");
                    // Plays the original file with no loudness normalization and says so in the
                    // status text.
                    await ApplyLoadedVideoAsync(path, path, probe, statusText: Loc.T("Editor.Status.OpenedWithoutLoudnessNormalization"));
                    Diagnostics.Log($"{label} done: {path}");
                    return;
                }

                // Legacy case: open the existing legacy intake as-is so the video
                // plays now, and build its replacement at the normalized path in the background.
                probe = await ProbeWithFacePrepDirectoryAsync(legacyStaleNormalized);
                await ApplyLoadedVideoAsync(legacyStaleNormalized, path, probe, statusText: Loc.T("Editor.Status.OpenedNoHeadroomWhileUpdating"));

                // Copies into locals so the background task does not depend on the method's
                // variables.
                string sourcePath = path;
                string intakePath = normalized;
                // A fire-and-forget rebuild. Previously failed sources are suppressed and only
                // refresh the status. A failed conversion waits half a second, deletes the partial
                // intake and records the failure, so later opens are suppressed. Status refreshes
                // are posted to the UI thread through the dispatcher queue.
                _ = Task.Run(async () =>
                {
                    if (Services.Editing.LegacyAudioSuppression.IsSuppressed(sourcePath))
                    {
                        _dispatcherQueue.TryEnqueue(
                            DispatcherQueuePriority.Normal, () => RefreshPostImportStatus());
                        return;
                    }
                    try
                    {
                        await CompleteAudioOnlyConversionAsync(sourcePath, intakePath).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        await Task.Delay(500).ConfigureAwait(false);
                        try { File.Delete(intakePath); } catch (Exception deleteEx) { Diagnostics.Log($"Failed normalized intake cleanup was not removed: {intakePath}: {deleteEx.Message}", e: deleteEx); }
                        Services.Editing.LegacyAudioSuppression.RecordFailure(sourcePath);
                        Diagnostics.Log($"Legacy intake replacement threw {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex}");
                    }

                    _dispatcherQueue.TryEnqueue(
                        DispatcherQueuePriority.Normal, () => RefreshPostImportStatus());
                });
                return;
            }

            probe = await ProbeWithFacePrepDirectoryAsync(normalized);
            // Read before `TimelineSessionState.Clear()` erases it. A null session or empty parts
            // list falls back to `path`.
            string? effectiveSourceForCleanup = TimelineSessionState.Session?.Parts.Count > 0
                ? TimelineSessionState.Session.Parts[0].Path
                : path;
            TimelineSessionState.Clear();
            TrimMarkerParts?.Clear();
            TrimMarkerVideoPath = path;
            // Image files also start a photo display session with the default display duration.
            if (ImageFileExtensions.Contains(Path.GetExtension(path)))
            {
                PhotoDisplaySession.Set(path, PhotoDisplaySession.DefaultDisplayDuration);
            }
            await ApplyLoadedVideoAsync(normalized, path, probe, statusText: Loc.T("Editor.Status.OpenedFromNormalized"));
            // The legacy intake sweep runs only after the new video is applied, using the source
            // captured before the timeline state was cleared.
            TrySweepLegacyIntakeOnEditorOpen(effectiveSourceForCleanup, normalized);
        }
        catch (Exception ex)
        {
            EditorStatusText.Text = string.Format(Loc.T("Editor.Status.CouldntOpenVideo"), ex.Message);
        }
    }

    #endregion

    #region Playback

    private void OnPlayPauseClick(object sender, RoutedEventArgs e)
    {
        // Does nothing until a source is loaded.
        if (_mediaPlayer.Source == null) return;

        if (_mediaPlayer.PlaybackSession.PlaybackState == MediaPlaybackState.Playing)
        {
            _mediaPlayer.Pause();
            SetPlayPauseLabel(false);
            return;
        }

        // Restart from the beginning when playback already reached the end.
        MediaPlaybackSession playbackSession = _mediaPlayer.PlaybackSession;
        // Treats anything within 50 ms of the edited end as finished. Example: with a 10 s edit, a
        // position of 9.97 s is at least 9.95 s, so playback restarts from zero.
        if (_project != null && playbackSession != null
            && playbackSession.Position >= _project.EditedDuration - TimeSpan.FromMilliseconds(50))
        {
            playbackSession.Position = TimeSpan.Zero;
        }
        _mediaPlayer.Play();
        SetPlayPauseLabel(true);
    }

    private void OnMediaEnded(MediaPlayer sender, object args)
    {
        // MediaPlayer raises this event off the UI thread, so the label change is queued onto the
        // dispatcher.
        _dispatcherQueue.TryEnqueue(() => SetPlayPauseLabel(false));
    }

    /// <summary>
    /// Rebuilds the button content on every call as an icon glyph plus localized text. The
    /// automation name is set separately, because a panel of text blocks has no name of its own.
    /// </summary>
    private void SetPlayPauseLabel(bool isPlaying)
    {
        string label = isPlaying
            ? Loc.T("Recorder.Completed.PauseAction")
            : Loc.T("Recorder.Completed.Play");
        AutomationProperties.SetName(PlayPauseButton, label);

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(new TextBlock
        {
            Text = isPlaying ? "\uE769" : "\uE768",
            FontFamily = new FontFamily("Segoe Fluent Icons"),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        });
        content.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        PlayPauseButton.Content = content;
    }

    private void OnSeekSliderChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_suppressSeekEvent || _mediaPlayer.Source == null) return;
        // The slider's value is in milliseconds. The suppression flag stops the timer's own slider
        // updates from seeking back.
        _mediaPlayer.PlaybackSession.Position = TimeSpan.FromMilliseconds(e.NewValue);
    }

    private void OnUiTimerTick(object sender, object e)
    {
        if (_project == null || _mediaPlayer.PlaybackSession == null) return;

        TimeSpan position = _mediaPlayer.PlaybackSession.Position;
        PositionText.Text = FormatTime(position) + " / " + FormatTime(_project.EditedDuration);

        // The flag brackets the programmatic write. Without it, every tick would run the seek
        // handler and reassign the player position it had just read.
        _suppressSeekEvent = true;
        SeekSlider.Value = position.TotalMilliseconds;
        _suppressSeekEvent = false;

        RenderPlayhead(position);
        RenderAnnotationOverlay(position);
        RenderAnnotationTimelinePlayhead(position);
        // Split availability is recalculated each tick because it depends on where the playhead
        // is.
        UpdateSplitButtonEnabled();
    }

    private static string FormatTime(TimeSpan t)
    {
        // Sub-second clips show tenths so they don't read as 00:00.
        if (t < TimeSpan.FromSeconds(1) && t > TimeSpan.Zero)
            return $"00:{t.TotalSeconds:00.0}";
        // An hour or more shows its hours instead of wrapping.
        return t.TotalHours >= 1 ? t.ToString(@"hh\:mm\:ss") : t.ToString(@"mm\:ss");
    }

    #endregion

    #region Timeline

    private void OnTimelineSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Timeline x positions scale with the canvas width, so any resize needs a full redraw.
        RenderTimeline();
    }

    private double EditedTimeToX(TimeSpan editedTime)
    {
        // A zero or negative duration maps every time to 0, avoiding a division by zero.
        if (_project == null || _project.EditedDuration <= TimeSpan.Zero) return 0;
        // Example: a 20 s edit on a 400 px canvas puts 5 s at x = 100.
        return editedTime.TotalSeconds / _project.EditedDuration.TotalSeconds * TimelineCanvas.ActualWidth;
    }

    private TimeSpan XToEditedTime(double x)
    {
        if (_project == null || TimelineCanvas.ActualWidth <= 0) return TimeSpan.Zero;
        // Clamped, so points left of or beyond the canvas map to the start or end. Example: x =
        // 500 on a 400 px canvas gives the full edited duration.
        double fraction = Math.Clamp(x / TimelineCanvas.ActualWidth, 0, 1);
        return TimeSpan.FromSeconds(fraction * _project.EditedDuration.TotalSeconds);
    }

    /// <summary>
    /// A segment's edited start is the sum of the durations of the segments before it. Example:
    /// with segments of 4 s, 6 s and 3 s, the third covers 10 s to 13 s. A segment not found in the
    /// list returns null.
    /// </summary>
    private (TimeSpan Start, TimeSpan End)? GetEditedRangeForSegment(EditSegment segment)
    {
        if (_project == null) return null;
        int index = _project.Segments.IndexOf(segment);
        if (index < 0) return null;

        TimeSpan start = TimeSpan.Zero;
        for (int i = 0; i < index; i++)
            start += _project.Segments[i].Duration;
        return (start, start + segment.Duration);
    }

    private EditSegment? HitTestSegmentAtX(double x)
    {
        // Reads `_project` once, so the null check and the lookup use the same instance.
        EditProject? project = _project;
        if (project == null) return null;
        var hit = project.GetSegmentAtEditedTime(XToEditedTime(x));
        if (!hit.HasValue) return null;
        return hit.Value.Item1;
    }

    internal static double PickRulerIntervalSeconds(double totalSeconds)
    {
        double[] intervals = { 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 1200 };
        foreach (double interval in intervals)
        {
            // Picks the smallest interval that gives at most nine ticks. Example: 100 s gives 10
            // ticks at a 10 s interval, so 15 s is chosen with about 6.7 ticks.
            if (totalSeconds / interval <= 9) return interval;
        }
        // Anything longer than 1200 × 9 = 10800 s still uses 1200 s, giving more than nine ticks.
        return intervals[^1];
    }

    #endregion

}
