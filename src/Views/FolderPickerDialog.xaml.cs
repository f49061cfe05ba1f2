using System;
using System.IO;
using ClipFit.App.Services;
using ClipFit.App.Services.Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;

namespace ClipFit.App.Views;

/// <summary>
/// Asks the user where ClipFit should store its library files. Shown on the very
/// first launch (nothing chosen yet) and any time the user wants to change the
/// storage folder later.
/// </summary>
public sealed partial class FolderPickerDialog : ContentDialog
{
    private readonly nint _ownerHwnd;

    /// <summary>The folder the user picked, when the dialog is saved.</summary>
    public string? SelectedFolderPath { get; private set; }

    // `isFirstRun` controls the wording; `currentPath` pre-fills the field when
    // re-opening the dialog after the user had already chosen once.
    public FolderPickerDialog(nint ownerHwnd, bool isFirstRun, string? currentPath)
    {
        InitializeComponent();
        _ownerHwnd = ownerHwnd;

        ChooseFolderButton.Content = Loc.T("Dialogs.FolderPicker.ChooseFolder");
        SelectedPathText.Text = Loc.T("Dialogs.FolderPicker.NoFolderSelected");
        HintText.Text = Loc.T("Dialogs.FolderPicker.Hint");

        if (isFirstRun)
        {
            TitleText.Text = Loc.T("Dialogs.FolderPicker.WelcomeTitle");
            SubtitleText.Text = Loc.T("Dialogs.FolderPicker.Subtitle");
            PrimaryButtonText = Loc.T("Dialogs.FolderPicker.SaveAndContinue");
        }
        else
        {
            TitleText.Text = Loc.T("Dialogs.FolderPicker.ChangeTitle");
            SubtitleText.Text = Loc.T("Dialogs.FolderPicker.ChangeSubtitle");
            PrimaryButtonText = Loc.T("Common.Save");
        }

        // The user is re-picking their existing storage folder — pre-fill it.
        if (!string.IsNullOrEmpty(currentPath))
        {
            SelectedFolderPath = currentPath;
            SelectedPathText.Text = currentPath;
            // A stored path is trusted as-is; it is only validated again if the user picks a new
            // folder.
            IsPrimaryButtonEnabled = true;
        }
    }

    private async void OnChooseFolderClick(object sender, RoutedEventArgs e)
    {
        // Each attempt clears the previous error, so a cancelled pick leaves no stale message.
        ErrorText.Visibility = Visibility.Collapsed;

        var picker = new FolderPicker
        {
            FileTypeFilter   = { "*" },
        };
        // An unpackaged WinUI 3 window must give the picker its owner HWND before
        // PickSingleFolderAsync, or the picker cannot show.
        WindowInterop.AttachOwner(picker, _ownerHwnd);

        Windows.Storage.StorageFolder? folder;
        try
        {
            folder = await picker.PickSingleFolderAsync();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException)
        {
            ShowError(Loc.TF("Dialogs.FolderPicker.CouldNotOpenPickerFormat", ex.Message));
            return;
        }

        // Cancelled / dismissed — nothing to validate.
        if (folder is null) return;

        string? problem = ValidateFolder(folder.Path);
        if (problem != null)
        {
            ShowError(problem);
            // A failed re-pick disables Save even when a pre-filled path was valid, but
            // SelectedFolderPath still holds that earlier path.
            IsPrimaryButtonEnabled = false;
            return;
        }

        SelectedFolderPath = folder.Path;
        SelectedPathText.Text = folder.Path;
        IsPrimaryButtonEnabled = true;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns null when <paramref name="path"/> is acceptable, or a user-facing
    /// reason string when it isn't: the folder must still exist, be writable,
    /// and have a little free space.
    /// </summary>
    private static string? ValidateFolder(string path)
    {
        try
        {
            if (!Directory.Exists(path))
                return Loc.T("Dialogs.FolderPicker.FolderNoLongerExists");

            // A real probe-file round trip catches read-only / protected locations.
            string probe = Path.Combine(path, $".clipfit_write_test_{Guid.NewGuid():N}.tmp");
            // The GUID suffix keeps two probes from colliding and never overwrites an existing
            // user file; a failed write or delete lands in the catch below.
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);

            // Require 50 MB of free space. A network share's root is no drive DriveInfo accepts, so
            // its space goes unchecked.
            string root = Path.GetPathRoot(path) ?? path;
            var drive = root.StartsWith(@"\\", StringComparison.Ordinal) ? null : new DriveInfo(root);
            // IsReady false (e.g. a drive that is not mounted) skips the space check rather than
            // rejecting. 50L * 1024 * 1024 = 52,428,800 bytes; the L keeps the product in long.
            if (drive is { IsReady: true } && drive.AvailableFreeSpace < 50L * 1024 * 1024)
                return Loc.T("Dialogs.FolderPicker.DriveAlmostFull");

            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return Loc.TF("Dialogs.FolderPicker.CantWriteFormat", ex.Message);
        }
    }
}
