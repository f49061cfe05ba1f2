using ClipFit.App.Services.Capture;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace ClipFit.App.Views;

/// <summary>One row of the capture-source list: a display or an application window.</summary>
public sealed class CaptureSourceChoice
{
    public string Label { get; init; } = string.Empty;
    public string SubLabel { get; init; } = string.Empty;
    public DisplayInfo? Display { get; init; }
    public CapturableWindowInfo? Window { get; init; }
    /// <summary>No icon is loaded for a row; the image slot collapses.</summary>
    public ImageSource? IconSource { get; init; }
    public Visibility IconVisibility => IconSource is null ? Visibility.Collapsed : Visibility.Visible;
}
