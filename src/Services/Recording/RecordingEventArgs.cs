using ClipFit.App.Models;

namespace ClipFit.App.Services.Recording;

/// <summary>Raised on every pace tick while recording, from the timer thread.</summary>
public sealed class RecordingProgressEventArgs : EventArgs
{
    public TimeSpan Elapsed { get; init; }
    public long EncodedBytesProcessed { get; init; }
    public long PredictedFinalBytes { get; init; }
    /// <summary>The size limit; null when there is none.</summary>
    public long? TargetBytes { get; init; }
    /// <summary>Recording time left before the safe stop; null without a limit or under a second in.</summary>
    public TimeSpan? EstimatedRemaining { get; init; }
    public int PartNumber { get; init; }
    public int CompletedPartsCount { get; init; }
    /// <summary>When the tick raised it, so the UI can measure how long the dispatcher took.</summary>
    public DateTime RaisedAtUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>A finished recording file of the session, checked against the size limit.</summary>
public sealed class PartSavedEventArgs : EventArgs
{
    public int PartNumber { get; init; }
    public required string OutputPath { get; init; }
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public bool ExceededSizeLimit { get; init; }
    public long? ConfiguredMaxBytes { get; init; }
}

/// <summary>
/// The end of a session: what was saved, and what it measured for the size predictions of later
/// sessions (kept per audio mode by the caller).
/// </summary>
public sealed class RecordingStoppedEventArgs : EventArgs
{
    public StopReason Reason { get; init; }
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public required string OutputPath { get; init; }
    public int OutputWidth { get; init; }
    public int OutputHeight { get; init; }
    public long FinalFileSizeBytes { get; init; }
    /// <summary>The recording ran past the limit under auto-split and is to be split into parts now.</summary>
    public bool AutoSplitPending { get; init; }
    public AppQualityProfile AppProfile { get; init; }
    public bool AudioFailedDuringRecording { get; init; }
    public bool IncludedAudio { get; init; }
    public bool IncludedDualAudio { get; init; }
    /// <summary>Bytes the file grew by beyond the encoded payload at finalization; null when not measured.</summary>
    public long? MeasuredFinalizationOverheadBytes { get; init; }
    public ulong MeasuredFinalizationSamplesEncoded { get; init; }
    public long MeasuredPeakTickJumpBytes { get; init; }
    public long MeasuredPeakFinalizeGrowthBytes { get; init; }
}
