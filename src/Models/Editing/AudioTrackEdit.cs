namespace ClipFit.App.Models.Editing;

/// <summary>Per-timeline-segment audio adjustments (preview-only; full export stays copy).</summary>
public sealed record AudioTrackEdit(double Volume, bool Muted)
{
    /// <summary>
    /// Volume 1.0 and not muted stand for an untouched segment; a new instance is created on every
    /// read.
    /// </summary>
    public static AudioTrackEdit Default => new(1.0, false);
}
