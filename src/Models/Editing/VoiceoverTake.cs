/*
 * One voiceover take as an immutable record whose EndOffset is StartOffset plus AssetDuration; a
 * take at 5 s lasting 3 s ends at 8 s.
 */
namespace ClipFit.App.Models.Editing;

public sealed record VoiceoverTake(
    string Id,
    string AssetFileName,
    TimeSpan StartOffset,
    TimeSpan AssetStart,
    TimeSpan AssetDuration,
    double Volume,
    bool Muted)
{
    public TimeSpan EndOffset => StartOffset + AssetDuration;

    /// <summary>
    /// Gives a fresh 32-hex-digit id, reads from the asset's start, full volume, unmuted.
    /// </summary>
    public static VoiceoverTake Create(string assetFileName, TimeSpan startOffset, TimeSpan duration)
    {
        return new VoiceoverTake(
            Guid.NewGuid().ToString("N"),
            assetFileName,
            startOffset,
            TimeSpan.Zero,
            duration,
            1.0,
            false);
    }
}
