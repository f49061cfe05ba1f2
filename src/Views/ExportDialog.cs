using ClipFit.App.Models;
using ClipFit.App.Models.Editing;
using ClipFit.App.Services.Editing;
using ClipFit.App.Services.Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ClipFit.App.Views;

/// <summary>
/// Asks where to export the edit and under which size limit. <see cref="Options"/> is set only when
/// the user confirms; whether the file already exists is left for the caller to ask about.
/// </summary>
public sealed class ExportDialog : ContentDialog
{
    private readonly EditProject _project;
    private readonly string _folder;
    private readonly string? _voiceoverAssetsDirectory;
    private readonly TextBox _fileNameBox = new();
    private readonly ComboBox _sizeLimitCombo = new() { ItemsSource = SizeLimitOption.Presets, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly CheckBox _includeAudioCheck = new() { Content = "Include audio" };

    public ExportOptions? Options { get; private set; }

    public bool DestinationExists => Options is not null && File.Exists(Options.OutputPath);

    public ExportDialog(EditProject project, string? saveFolderPath, Window? hostWindow, string? voiceoverAssetsDirectory)
    {
        _project = project;
        _voiceoverAssetsDirectory = voiceoverAssetsDirectory;
        // Without a save folder the export lands beside its source.
        _folder = !string.IsNullOrEmpty(saveFolderPath) ? saveFolderPath : Path.GetDirectoryName(project.SourcePath) ?? ".";
        RequestedTheme = (hostWindow?.Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default;

        _fileNameBox.Text = Path.GetFileNameWithoutExtension(project.SourcePath) + "_edited";
        _sizeLimitCombo.SelectedItem = SizeLimitOption.Unlimited;
        _includeAudioCheck.IsChecked = project.SourceHasAudio || project.VoiceoverTakes.Count > 0;
        _includeAudioCheck.IsEnabled = _includeAudioCheck.IsChecked == true;

        Title = Loc.T("Editor.ExportVideo");
        Content = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = _folder, TextWrapping = TextWrapping.Wrap, Opacity = 0.7 },
                _fileNameBox,
                _sizeLimitCombo,
                _includeAudioCheck
            }
        };
        PrimaryButtonText = Loc.T("Editor.ExportVideo");
        CloseButtonText = Loc.T("Common.Cancel");
        DefaultButton = ContentDialogButton.Primary;
        PrimaryButtonClick += OnPrimaryButtonClick;
    }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        string name = _fileNameBox.Text.Trim();
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            // Keeps the dialog open until the name can be a file name.
            args.Cancel = true;
            return;
        }
        if (!name.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)) name += ".mp4";

        Options = new ExportOptions
        {
            OutputPath = Path.Combine(_folder, name),
            Width = _project.SourceWidth,
            Height = _project.SourceHeight,
            FrameRate = _project.SourceFrameRate > 0 ? (int)Math.Round(_project.SourceFrameRate) : null,
            IncludeAudio = _includeAudioCheck.IsChecked == true,
            MaxBytes = (_sizeLimitCombo.SelectedItem as SizeLimitOption)?.MaxBytes,
            // The export mixes at the volumes set on the editor's audio tracks.
            AudioTrackVolumes = Enumerable.Range(0, _project.AudioTracks.Count).Select(_project.EffectiveVolume).ToList(),
            VoiceoverAssetsDirectory = _voiceoverAssetsDirectory
        };
    }
}
