using ClipFit.App.Models;
using ClipFit.App.Services.Encoding;

namespace ClipFit.App.Services.Recording;

/// <summary>
/// Checks the recorder's settings before a session is made, and fits them to what the recorder
/// can do. A problem the user can fix is an InvalidOperationException whose message says what to
/// change.
/// </summary>
public static class RecorderStatusSnapshotBuilder
{
    public static void ValidateSettings(RecordingSettings settings)
    {
        if (settings.ManualVideoBitrateBps is <= 0)
            throw new InvalidOperationException("The manual bitrate must be above zero.");
        if (settings.SizeLimit.MaxBytes is not null &&
            BitrateCalculator.EstimatePreflight(settings, settings.Audio.Mode != AudioMode.NoAudio, null).EstimatedDuration is not { TotalSeconds: >= 1 })
            throw new InvalidOperationException(
                $"{settings.SizeLimit.Label} leaves no room to record {settings.ResolutionHeight}p at {settings.FrameRateValue} FPS. " +
                "Choose a larger size limit or a lower resolution or frame rate.");
    }

    /// <summary>
    /// Auto-split cuts the recording at the size limit, so a session without a limit records one
    /// continuous file.
    /// </summary>
    public static void ApplyCapabilities(RecordingSession session, RecordingSettings settings)
    {
        if (settings.SizeLimit.MaxBytes is null) settings.AutoSplit = false;
    }
}
