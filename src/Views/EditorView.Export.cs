/*
 * Covers three editor jobs: reloading each voiceover take's audio clip after a project is
 * reopened, creating and editing annotations from presses on the overlay canvas, and exporting the
 * video. Export passes a series of guards in order: a missing-footage confirmation, the export
 * options dialog, and an overwrite confirmation. It then runs VideoExporter on a background thread
 * while a cancellable progress dialog shows progress passed back to the UI thread. The outcome is
 * reported in the status text. The methods share _project, _session, _exportCts and
 * _incompleteExportWarningOpen.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using ClipFit.App.Models.Editing;
using ClipFit.App.Services;
using ClipFit.App.Services.Editing;
using ClipFit.App.Services.Localization;
using Windows.Media.Editing;
using Windows.Storage;
using Point = Windows.Foundation.Point;

namespace ClipFit.App.Views;

public sealed partial class EditorView
{
    /// <summary>
    /// Each loaded clip is stored in _session.VoiceoverClipsByTakeId under the take's id, replacing
    /// any earlier entry. A take whose asset fails with one of the listed exceptions is only logged
    /// and skipped, so the map can lack some takes. Any other exception propagates to the caller.
    /// </summary>
    private async Task RestoreVoiceoverBackgroundAudioAsync()
    {
        if (_project == null || _project.VoiceoverTakes.Count == 0)
            return;
        // The folder comes from EffectiveProjectFilePath, the same source the export flow uses
        // when it passes an assets directory to ExportDialog.
        string assetsFolder = VoiceoverAssetStore.AssetsDirectoryFor(EffectiveProjectFilePath());
        foreach (VoiceoverTake take in _project.VoiceoverTakes)
        {
            try
            {
                StorageFile assetFile = await StorageFile.GetFileFromPathAsync(Path.Combine(assetsFolder, take.AssetFileName));
                _session.VoiceoverClipsByTakeId[take.Id] = await MediaClip.CreateFromFileAsync(assetFile);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException or SharpGen.Runtime.SharpGenException)
            {
                Diagnostics.Log($"Voiceover take '{take.Id}' asset couldn't be loaded on reopen ({take.AssetFileName}): {ex.Message}");
            }
        }
    }

    private async void OnAnnotationCanvasPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_project == null)
            return;
        FocusDefaultControl();
        Point pressPoint = e.GetCurrentPoint(AnnotationCanvas).Position;
        // With no tool active the press becomes a selection. Capturing the pointer keeps later
        // move and release events on the canvas even if the pointer leaves it.
        if (!_activeTool.HasValue)
        {
            HandleSelectPointerPressed(pressPoint);
            AnnotationCanvas.CapturePointer(e.Pointer);
            return;
        }
        (double Item1, double Item2) normalized = ToNormalized(pressPoint);
        // The playback position is converted with EditedToSourceTime, so the annotation's times
        // are stored in source time rather than edited time.
        TimeSpan time = _project.EditedToSourceTime(_mediaPlayer.PlaybackSession.Position);
        // The end time is the start plus the box value in seconds; for example, a start of 12 s
        // with a box value of 3 ends at 15 s.
        TimeSpan duration = TimeSpan.FromSeconds(AnnotationDurationBox.Value);
        if (_activeTool == AnnotationType.Text)
        {
            ContentDialog dialog = new ContentDialog
            {
                Title = Loc.T("Editor.EditTextDialog.AddTitle"),
                XamlRoot = base.XamlRoot,
                RequestedTheme = base.ActualTheme,
                PrimaryButtonText = Loc.T("Editor.EditTextDialog.Add"),
                CloseButtonText = Loc.T("Common.Cancel")
            };
            TextBox textBox = new TextBox
            {
                PlaceholderText = Loc.T("Editor.EditTextDialog.Placeholder")
            };
            dialog.Content = textBox;
            // The time and point were captured before the dialog opened, so the text annotation
            // keeps the press moment even if playback moves meanwhile. A cancelled dialog or blank
            // text leaves the project unchanged.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(textBox.Text))
            {
                // ThicknessFraction is the slider value divided by 400; for example, a slider
                // value of 8 gives 0.02.
                Annotation ann = new Annotation
                {
                    Type = AnnotationType.Text,
                    Points = new List<(double X, double Y)> { normalized },
                    Text = textBox.Text,
                    ColorHex = _selectedColor,
                    ThicknessFraction = ThicknessSlider.Value / 400.0,
                    StartTime = time,
                    EndTime = time + duration
                };
                _project.AddAnnotation(ann);
            }
        }
        else
        {
            // For drawing tools the annotation is only started here, holding its first point in
            // _drawingAnnotation; it is not added to the project by this handler.
            _drawingAnnotation = new Annotation
            {
                Type = _activeTool.Value,
                Points = new List<(double X, double Y)> { normalized },
                ColorHex = _selectedColor,
                ThicknessFraction = ThicknessSlider.Value / 400.0,
                StartTime = time,
                EndTime = time + duration
            };
            AnnotationCanvas.CapturePointer(e.Pointer);
        }
    }

    private async void OnEditAnnotationButtonClick(object sender, RoutedEventArgs e)
    {
        if (_project == null)
            return;
        // Only a selected text annotation can be edited this way; any other selection returns
        // without showing a dialog.
        Annotation sel = _selectedAnnotation;
        if (sel == null || sel.Type != AnnotationType.Text)
            return;
        ContentDialog dialog = new ContentDialog
        {
            Title = Loc.T("Editor.EditTextDialog.Title"),
            XamlRoot = base.XamlRoot,
            PrimaryButtonText = Loc.T("Common.Save"),
            CloseButtonText = Loc.T("Common.Cancel")
        };
        TextBox textBox = new TextBox
        {
            Text = (sel.Text ?? string.Empty),
            PlaceholderText = Loc.T("Editor.EditTextDialog.Placeholder")
        };
        dialog.Content = textBox;
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(textBox.Text))
        {
            // BeginManualEdit is called before the text changes. The selection UI, the overlay (at
            // the current position, or zero without a playback session) and the timeline are then
            // redrawn so they show the new text.
            _project.BeginManualEdit();
            sel.Text = textBox.Text;
            SyncSelectionUi();
            RenderAnnotationOverlay(_mediaPlayer.PlaybackSession?.Position ?? TimeSpan.Zero);
            RenderAnnotationTimeline();
        }
    }

    private async void OnExportButtonClick(object sender, RoutedEventArgs e)
    {
        if (_project == null)
        {
            EditorStatusText.Text = Loc.T("Editor.Status.OpenVideoFirst");
            return;
        }

        // The warning appears only when the excluded list differs, in content or order, from the
        // list last confirmed. Once confirmed, the same exclusions export without asking again,
        // but a change such as [2] to [2, 5] asks again.
        IReadOnlyList<int>? excluded = _session.ExcludedPartNumbers;
        if (excluded != null && excluded.Count > 0)
        {
            IReadOnlyList<int>? confirmedIncomplete = _session.ConfirmedIncompleteExportPartNumbers;
            if (confirmedIncomplete == null || !confirmedIncomplete.SequenceEqual(excluded))
            {
                // The flag stops a repeated click from opening a second warning while one is
                // showing. The finally block clears it even when the user cancels or ShowAsync
                // throws.
                if (_incompleteExportWarningOpen)
                    return;

                _incompleteExportWarningOpen = true;
                try
                {
                    ContentDialog incompleteDialog = new ContentDialog
                    {
                        XamlRoot = base.XamlRoot,
                        RequestedTheme = base.ActualTheme,
                        Title = Loc.T("Editor.Export.IncompleteTitle"),
                        Content = Loc.TF(
                            "Editor.Export.IncompleteContentFormat",
                            string.Join(", ", excluded.Select(n => n.ToString("000"))),
                            excluded.Count == 1 ? Loc.T("Editor.Export.IncompleteIsSingular") : Loc.T("Editor.Export.IncompletePlural")),
                        PrimaryButtonText = Loc.T("Editor.Export.ExportAnyway"),
                        CloseButtonText = Loc.T("Common.Cancel"),
                        DefaultButton = ContentDialogButton.Close
                    };
                    if (await incompleteDialog.ShowAsync() != ContentDialogResult.Primary)
                    {
                        EditorStatusText.Text = Loc.T("Editor.Export.CancelledMissingFootage");
                        return;
                    }
                }
                finally
                {
                    _incompleteExportWarningOpen = false;
                }
                _session.ConfirmedIncompleteExportPartNumbers = excluded;
            }
        }

        // An assets directory is passed only when the project has voiceover takes; otherwise the
        // dialog gets null.
        string assetsDirectory = _project.VoiceoverTakes.Count > 0
            ? VoiceoverAssetStore.AssetsDirectoryFor(EffectiveProjectFilePath())
            : null;
        ExportDialog exportDialog = new ExportDialog(_project, _settingsStore.Load().SaveFolderPath, HostWindow, assetsDirectory)
        {
            XamlRoot = base.XamlRoot,
            RequestedTheme = base.ActualTheme
        };
        // Dismissing the dialog, or having no Options, ends the export without any status message.
        if (await exportDialog.ShowAsync() != ContentDialogResult.Primary || exportDialog.Options == null)
            return;
        if (exportDialog.DestinationExists)
        {
            ContentDialog replaceDialog = new ContentDialog
            {
                Title = Loc.T("Editor.Export.ReplaceExistingTitle"),
                Content = Loc.TF("Editor.Export.ReplaceExistingContentFormat", Path.GetFileName(exportDialog.Options.OutputPath)),
                PrimaryButtonText = Loc.T("Editor.Export.Replace"),
                CloseButtonText = Loc.T("Common.Cancel"),
                XamlRoot = base.XamlRoot,
                RequestedTheme = base.ActualTheme
            };
            if (await replaceDialog.ShowAsync() != ContentDialogResult.Primary)
            {
                EditorStatusText.Text = Loc.T("Editor.Export.CancelledDestinationExists");
                return;
            }
            // OverwriteApproved is set only after the user explicitly confirms the replacement.
            exportDialog.Options.OverwriteApproved = true;
        }
        // The button stays disabled until the export task finishes, which prevents overlapping
        // exports. A fresh token source is created per export, and the progress dialog's Cancel
        // button cancels it.
        ExportButton.IsEnabled = false;
        _exportCts = new CancellationTokenSource();

        ProgressBar progressBar = new ProgressBar
        {
            Minimum = 0.0,
            Maximum = 100.0,
            Value = 0.0,
            Width = 300.0
        };
        ContentDialog progressDialog = new ContentDialog
        {
            Title = Loc.T("Editor.Export.ExportingTitle"),
            XamlRoot = base.XamlRoot,
            Content = progressBar,
            CloseButtonText = Loc.T("Common.Cancel")
        };
        progressDialog.CloseButtonClick += delegate
        {
            _exportCts?.Cancel();
        };
        VideoExporter exporter = new VideoExporter();
        // Export runs on a thread-pool thread, so progress updates are enqueued onto the UI
        // dispatcher. Updates are skipped when Total is zero, and the value is clamped to 0–100;
        // for example, 30 s processed of 120 s gives 25.
        exporter.Progress += delegate(object? _, ExportProgressEventArgs args)
        {
            _dispatcherQueue.TryEnqueue(delegate
            {
                if (args.Total > TimeSpan.Zero)
                {
                    progressBar.Value = Math.Clamp(args.Processed.TotalSeconds / args.Total.TotalSeconds * 100.0, 0.0, 100.0);
                }
            });
        };
        Task<ExportResult> exportTask = Task.Run(() => exporter.Export(_project, exportDialog.Options, _exportCts.Token));
        // ShowAsync completes only when the dialog closes, so it is not awaited; Hide below closes
        // it once the export task returns.
        _ = progressDialog.ShowAsync().AsTask();
        ExportResult result = await exportTask;
        progressDialog.Hide();
        ExportButton.IsEnabled = true;
        if (result.Cancelled)
        {
            EditorStatusText.Text = Loc.T("Editor.Export.Cancelled");
        }
        else if (result.Success)
        {
            // The size is shown in decimal megabytes; for example, 12,345,678 bytes displays as
            // "12.3".
            EditorStatusText.Text = Loc.TF("Editor.Export.ExportedFormat", Path.GetFileName(exportDialog.Options.OutputPath), $"{result.FinalBytes / 1000000.0:0.0}");
        }
        else
        {
            // A size-limit failure shows its message as is, while other failures are wrapped in
            // the localized failure format.
            EditorStatusText.Text = result.ExceededSizeLimit ? result.ErrorMessage : Loc.TF("Editor.Export.FailedFormat", result.ErrorMessage);
        }
    }
}
