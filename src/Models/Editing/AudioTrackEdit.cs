namespace ClipFit.App.Models.Editing;

/// <summary>Volume and mute of one embedded audio track; the preview and the export both apply them.</summary>
public sealed record AudioTrackEdit(double Volume, bool Muted)
{
    /// <summary>
    /// Volume 1.0 and not muted stand for an untouched track; a new instance is created on every
    /// read.
    /// </summary>
    public static AudioTrackEdit Default => new(1.0, false);
}
