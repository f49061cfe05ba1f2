using ClipFit.App.Models.Editing;
using ClipFit.App.Services.Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ClipFit.App.Services.Editing;

/// <summary>
/// Unsaved-changes prompt flow shared by the editor's close paths. Each caller needs a different
/// operation to run after a decision, which is why this returns a decision rather than performing one.
/// </summary>
public static partial class UnsavedChangesPrompt
{
    /// <summary>
    /// Called before tearing the editor down or replacing its source. Cancelled means the decision
    /// itself was cancelled — the editor stays exactly as it is.
    /// </summary>
    public static async Task<UnsavedChangesDecision> HandleAsync(
        EditorSession session, Window ownerWindow, XamlRoot xamlRoot,
        string actionDescription)
    {
        // A missing or unchanged project needs no prompt, so the caller goes ahead at once.
        var project = session.Project;
        if (project is null || !project.IsDirty)
        {
            return UnsavedChangesDecision.Proceed;
        }

        // When no file name is shown, a localized default name fills the dialog text instead of an
        // empty string.
        string projectName = string.IsNullOrEmpty(session.OpenFileDisplayText)
            ? Loc.T("Dialogs.UnsavedChanges.DefaultProjectName")
            : session.OpenFileDisplayText;

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = (ownerWindow.Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default,
            Title = Loc.TF("Dialogs.UnsavedChanges.TitleFormat", actionDescription),
            Content = Loc.TF("Dialogs.UnsavedChanges.ContentFormat", projectName),
            PrimaryButtonText = Loc.T("Dialogs.UnsavedChanges.SaveProject"),
            SecondaryButtonText = Loc.T("Dialogs.UnsavedChanges.DiscardChanges"),
            CloseButtonText = Loc.T("Common.Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };

        Microsoft.UI.Xaml.Controls.ContentDialogResult result = await dialog.ShowAsync();
        switch (result)
        {
            case Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary:
                // Choosing Save proceeds only if the save really completes; a cancelled or failed
                // save keeps the editor open with its changes.
                return await SaveProjectAsync(session, ownerWindow, xamlRoot)
                    ? UnsavedChangesDecision.Proceed
                    : UnsavedChangesDecision.Cancelled;
            case Microsoft.UI.Xaml.Controls.ContentDialogResult.Secondary:
                return UnsavedChangesDecision.Proceed;
            // Cancel, Escape and any light dismissal all land here and count as Cancelled.
            default:
                return UnsavedChangesDecision.Cancelled;
        }
    }

    /// <summary>
    /// Saves the open project and marks it clean. A first save writes the project file next to its
    /// source (where voiceover takes recorded so far already live); a failure is shown and gives
    /// false, so the caller keeps the editor and its changes.
    /// </summary>
    public static async Task<bool> SaveProjectAsync(EditorSession session, Window ownerWindow, XamlRoot xamlRoot)
    {
        if (session.Project is not { } project) return false;
        string path = session.CurrentProjectFilePath ?? EditProjectFileStore.DefaultPathFor(project.SourcePath);
        try
        {
            EditProjectFileStore.Save(path, BuildFileData(project));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Diagnostics.Log($"Couldn't save project '{path}': {ex.Message}", ex);
            await new ContentDialog
            {
                XamlRoot = xamlRoot,
                RequestedTheme = (ownerWindow.Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default,
                Title = "Couldn't save the project",
                Content = ex.Message,
                CloseButtonText = Loc.T("Common.Close")
            }.ShowAsync();
            return false;
        }
        session.CurrentProjectFilePath = path;
        project.MarkSaved();
        return true;
    }

    /// <summary>
    /// Time spans are stored as seconds, and annotation types as enum names so the file does not
    /// depend on enum numbering.
    /// </summary>
    private static EditProjectFileData BuildFileData(EditProject project)
    {
        return new EditProjectFileData
        {
            SourcePath = project.SourcePath,
            SourceParts = project.SourceParts?.Select(p => new ProjectSourcePartData
            {
                Path = p.Path,
                VirtualStartSeconds = p.VirtualStart.TotalSeconds,
                DurationSeconds = p.Duration.TotalSeconds
            }).ToList(),
            Segments = project.Segments.Select(s => new ProjectSegmentData
            {
                StartSeconds = s.Start.TotalSeconds,
                EndSeconds = s.End.TotalSeconds
            }).ToList(),
            Annotations = project.Annotations.Select(a => new ProjectAnnotationData
            {
                Type = a.Type.ToString(),
                Points = a.Points.Select(p => new ProjectAnnotationPointData { X = p.Item1, Y = p.Item2 }).ToList(),
                Text = a.Text,
                ColorHex = a.ColorHex,
                ThicknessFraction = a.ThicknessFraction,
                StartSeconds = a.StartTime.TotalSeconds,
                EndSeconds = a.EndTime.TotalSeconds
            }).ToList(),
            AudioTracks = project.AudioTracks.Select((t, i) => new ProjectAudioTrackData
            {
                TrackIndex = i,
                Volume = t.Volume,
                Muted = t.Muted
            }).ToList(),
            VoiceoverTakes = project.VoiceoverTakes.Select(t => new ProjectVoiceoverTakeData
            {
                Id = t.Id,
                AssetFileName = t.AssetFileName,
                StartOffsetSeconds = t.StartOffset.TotalSeconds,
                AssetStartSeconds = t.AssetStart.TotalSeconds,
                AssetDurationSeconds = t.AssetDuration.TotalSeconds,
                Volume = t.Volume,
                Muted = t.Muted
            }).ToList()
        };
    }
}
