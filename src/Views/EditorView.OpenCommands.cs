/*
 * Handles the editor commands that open a single video, a saved project, or a multi-part recording
 * session. The two click handlers first ask whether to replace the current project. They then show
 * a file picker tied to the host window and pass the chosen path to OpenVideoAsync or
 * LoadProjectFromFileAsync, putting any exception message in the status text. The session opener
 * loads each existing part as a media clip and falls back to the single-video path when only one
 * part opens. Otherwise it builds one EditProject with the parts laid end to end, resets session
 * state and redraws the preview and timelines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.UI;

using ClipFit.App.Services;
using ClipFit.App.Services.Recording;
using ClipFit.App.Models.Recording;
using ClipFit.App.Models.Editing;
using ClipFit.App.Services.Localization;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Media.Capture;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Text;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;

using ClipFit.App.Services.Editing;
using Microsoft.UI.Xaml.Media.Animation;
using System.Text.Json;
using NAudio.CoreAudioApi;
using System.Threading.Tasks;
using Windows.Media.Editing;
using Windows.Media.Core;

namespace ClipFit.App.Views
{
    public sealed partial class EditorView : UserControl
    {
        // ----------------------------------------------------------------
        // Commands
        private async void OpenFileAsync_Click(object? sender, RoutedEventArgs? e)
        {
            // If the user declines to replace the current project, nothing further happens and no
            // picker is shown.
            if (!await ConfirmReplaceProjectAsync()) return;
            try
            {
                var picker = new FileOpenPicker();
                // The picker gets the host window's handle before it is shown.
                WindowInterop.AttachOwner(picker, WindowInterop.GetHwnd(HostWindow));
                picker.FileTypeFilter.Add(".mp4");
                var file = await picker.PickSingleFileAsync();
                // A cancelled picker yields null, so the editor and status text stay as they were.
                if (file != null)
                    await OpenVideoAsync(file.Path);
            }
            catch (Exception ex)
            {
                EditorStatusText.Text = $"Couldn't open file: {ex.Message}";
            }
        }

        private async void OpenProjectAsync_Click(object? sender, RoutedEventArgs? e)
        {
            if (!await ConfirmReplaceProjectAsync()) return;
            try
            {
                var picker = new FileOpenPicker();
                WindowInterop.AttachOwner(picker, WindowInterop.GetHwnd(HostWindow));
                picker.FileTypeFilter.Add(".json");
                var file = await picker.PickSingleFileAsync();
                if (file != null)
                    await LoadProjectFromFileAsync(file.Path);
            }
            catch (Exception ex)
            {
                EditorStatusText.Text = $"Couldn't open project: {ex.Message}";
            }
        }

        private async Task OpenMultiPartSessionDirectAsync(RecordingSessionInfo session)
        {
            // Parts are used in the order this list gives, and that order sets each part's
            // position on the combined timeline.
            var parts = session.ExistingPartsInOrder;
            if (parts.Count == 0)
            {
                EditorStatusText.Text = Loc.T("Editor.Status.NoPartsCouldBeFound");
                return;
            }

            // Clips are keyed by full path, so a repeated path keeps only the last clip loaded for
            // it.
            var clipsByPath = new Dictionary<string, MediaClip>();
            var usableParts = new List<RecordingSessionPartInfo>();
            var failedPartNumbers = new List<int>();
            foreach (var part in parts)
            {
                try
                {
                    var file = await StorageFile.GetFileFromPathAsync(part.FullPath);
                    clipsByPath[part.FullPath] = await MediaClip.CreateFromFileAsync(file);
                    usableParts.Add(part);
                }
                catch (Exception ex) when (ex is COMException || ex is SharpGen.Runtime.SharpGenException || ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
                {
                    // Only these exception types count as a failed part: the part is logged, its
                    // number kept for the status note, and the loop moves on. Any other exception
                    // leaves the method.
                    Diagnostics.Log($"OpenMultiPartSessionAsync: Part{part.PartNumber:000} ('{part.FullPath}') couldn't be opened: {ex.Message}");
                    failedPartNumbers.Add(part.PartNumber);
                }
            }

            if (usableParts.Count == 0)
            {
                EditorStatusText.Text = Loc.T("Editor.Status.NoPartsCouldBeOpened");
                return;
            }

            // A single usable part opens as an ordinary video. The excluded-part note and list are
            // written after OpenVideoAsync returns, and only when some part was missing or failed.
            if (usableParts.Count == 1)
            {
                var excluded = CombineExcludedPartNumbers(session.MissingPartNumbers, failedPartNumbers);
                await OpenVideoAsync(usableParts[0].FullPath);
                if (excluded.Count > 0)
                {
                    EditorStatusText.Text = BuildExcludedPartsNote(session.MissingPartNumbers, failedPartNumbers);
                    _session.ExcludedPartNumbers = excluded;
                    _session.ConfirmedIncompleteExportPartNumbers = null;
                }
                return;
            }

            VideoProbeResult probe;
            try
            {
                // Only the first usable part is probed, off the UI thread, and its size, frame
                // rate and audio describe the whole combined source.
                probe = await Task.Run(() => VideoProbe.Probe(usableParts[0].FullPath));
            }
            catch (Exception ex) when (ex is COMException || ex is SharpGen.Runtime.SharpGenException || ex is IOException)
            {
                EditorStatusText.Text = $"Couldn't read Part {usableParts[0].PartNumber:000}'s format: {ex.Message}";
                return;
            }

            var sourceParts = new List<SourcePart>();
            // Each part starts where the previous one ended. For parts of 10 s, 20 s and 5 s, the
            // starts are 0, 10 and 30 s, and the total is 35 s.
            var total = TimeSpan.Zero;
            foreach (var part in usableParts)
            {
                sourceParts.Add(new SourcePart(part.FullPath, total, part.Duration));
                total += part.Duration;
            }

            // Voiceover clips belong to the project being replaced, so they are cleared only now,
            // when the new session replaces it; an early return above leaves that project whole.
            CleanUpOrphanedVoiceoverAssetsForCurrentProject();
            _session.VoiceoverClipsByTakeId.Clear();

            _project = new EditProject
            {
                SourcePath = usableParts[0].FullPath,
                SourceDuration = total,
                SourceWidth = probe.Width,
                SourceHeight = probe.Height,
                SourceFrameRate = probe.FrameRate,
                SourceHasAudio = probe.HasAudio,
                SourceParts = sourceParts,
                EmbeddedAudioTrackCount = probe.AudioStreamCount,
            };
            // The new project spans all parts and is marked saved. The project file path is
            // cleared because this project did not come from a file.
            _project.ResetToPartsFullDuration();
            _project.MarkSaved();
            _session.CurrentProjectFilePath = null;
            // The single master clip is dropped; the preview is built from the per-path clips
            // instead.
            _masterClip = null;
            _masterClipsByPath = clipsByPath;
            RebuildPreviewComposition(null, null);
            RefreshAudioTracksPanel();

            _session.OpenFileDisplayText = $"{session.SessionId} — {usableParts.Count} parts ({FormatTime(total)})";
            SourceNameText.Text = _session.OpenFileDisplayText;
            // BuildExcludedPartsNote can return null when nothing was excluded, so the status is
            // cleared in that case.
            EditorStatusText.Text = BuildExcludedPartsNote(session.MissingPartNumbers, failedPartNumbers) ?? string.Empty;
            EmptyPreviewState.Visibility = Visibility.Collapsed;
            _session.ExcludedPartNumbers = CombineExcludedPartNumbers(session.MissingPartNumbers, failedPartNumbers);
            _session.ConfirmedIncompleteExportPartNumbers = null;

            // Selections and any in-progress drawing point into the old project, so they are
            // cleared before the selection UI and both timelines are redrawn.
            _selectedAnnotation = null;
            _selectedSegment = null;
            _drawingAnnotation = null;
            SyncSelectionUi();
            RenderTimeline();
            RenderAnnotationTimeline();
        }
    }
} // namespace ClipFit.App.Views
