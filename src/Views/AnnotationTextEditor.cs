using ClipFit.App.Models.Editing;
using ClipFit.App.Services.Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ClipFit.App.Views;

/// <summary>Dialog that edits a text annotation's wording and how long it stays on screen.</summary>
public static class AnnotationTextEditor
{
    /// <summary>
    /// True when the user saved. Blank text is refused, so a label is never emptied; the visible
    /// time can't be longer than the whole edit.
    /// </summary>
    public static async Task<bool> EditAsync(XamlRoot xamlRoot, Window ownerWindow, Annotation annotation, TimeSpan editedDuration)
    {
        var textBox = new TextBox
        {
            Text = annotation.Text ?? string.Empty,
            PlaceholderText = Loc.T("Editor.EditTextDialog.Placeholder")
        };
        var secondsBox = new NumberBox
        {
            Header = Loc.T("Editor.Timing.VisibleForSeconds"),
            Minimum = 0.2,
            Maximum = Math.Max(0.2, editedDuration.TotalSeconds),
            Value = (annotation.EndTime - annotation.StartTime).TotalSeconds,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
        };
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = (ownerWindow.Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default,
            Title = Loc.T("Editor.EditTextDialog.Title"),
            Content = new StackPanel { Spacing = 8, Children = { textBox, secondsBox } },
            PrimaryButtonText = Loc.T("Common.Save"),
            CloseButtonText = Loc.T("Common.Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(textBox.Text))
            return false;

        annotation.Text = textBox.Text;
        if (!double.IsNaN(secondsBox.Value))
            annotation.EndTime = annotation.StartTime + TimeSpan.FromSeconds(Math.Clamp(secondsBox.Value, secondsBox.Minimum, secondsBox.Maximum));
        return true;
    }
}
