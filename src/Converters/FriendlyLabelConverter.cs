/*
 * Turns the app's resolution, frame rate, quality and audio enum values into display text for XAML
 * bindings; any other value falls back to its ToString, and null yields an empty string.
 * Conversion is one-way only.
 */
using ClipFit.App.Models;
using Microsoft.UI.Xaml.Data;

namespace ClipFit.App.Converters;

public sealed class FriendlyLabelConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, string language)
    {
        // Discards mark the unused parameters, so the label depends only on the value.
        _ = targetType;
        _ = language;

        // Matching is by type and member, so VideoResolution.P2160 shows as 4K.
        return value switch
        {
            VideoResolution.P720 => "720p",
            VideoResolution.P1080 => "1080p",
            VideoResolution.P1440 => "1440p",
            VideoResolution.P2160 => "4K",
            FrameRateOption.Fps15 => "15 FPS",
            FrameRateOption.Fps30 => "30 FPS",
            FrameRateOption.Fps60 => "60 FPS",
            QualityMode.Low => "Low",
            QualityMode.Balanced => "Balanced",
            QualityMode.High => "High",
            QualityMode.Smart => "Smart",
            AudioMode.NoAudio => "No Audio",
            AudioMode.SystemAudio => "System Audio",
            AudioMode.Microphone => "Microphone",
            AudioMode.Both => "System Audio + Microphone",
            _ => value?.ToString() ?? string.Empty
        };
    }

    public object ConvertBack(object? value, Type targetType, object parameter, string language)
    {
        // Two-way bindings through this converter will throw here.
        throw new NotSupportedException();
    }
}
