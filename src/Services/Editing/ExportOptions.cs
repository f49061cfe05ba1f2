/*
 * Per-export settings passed to VideoExporter.Export; SizeLimitCorrector fills one with the probed
 * size, Smart quality and its byte limit, and leaves FrameRate null.
 */
using ClipFit.App.Models;

namespace ClipFit.App.Services.Editing;

public sealed class ExportOptions
{
    public string OutputPath { get; init; } = string.Empty;
    public int Width { get; init; }
    public int Height { get; init; }
    public int? FrameRate { get; init; }
    public QualityMode Quality { get; init; } = QualityMode.Smart;
    public bool IncludeAudio { get; init; }
    public long? MaxBytes { get; init; }
    public long? PlanningMaxBytes { get; init; }

    public IReadOnlyList<double>? AudioTrackVolumes { get; init; }

    public bool PreserveAllAudioTracks { get; init; }

    public string? VoiceoverAssetsDirectory { get; init; }

    /// <summary>
    /// The only member that can still be set after construction; SizeLimitCorrector sets it false.
    /// </summary>
    public bool OverwriteApproved { get; set; }
}
