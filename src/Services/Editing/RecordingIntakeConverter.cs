namespace ClipFit.App.Services.Editing;

/// <summary>Rules for a recording's normalized intake copy (audio re-encoded, video kept).</summary>
public static class RecordingIntakeConverter
{
    /// <summary>
    /// An audio-only re-encode keeps the video stream, so its length matches the source's within
    /// the audio's own frame padding.
    /// </summary>
    private static readonly TimeSpan AudioOnlyDurationTolerance = TimeSpan.FromSeconds(1);

    public static string MakeNormalizedPath(string path)
        => Path.Combine(Path.GetDirectoryName(path) ?? string.Empty,
            Path.GetFileNameWithoutExtension(path) + EditorVideoLoader.NormalizedFileNameEnding);

    public static TimeSpan LastProbeDuration(string path) => VideoProbe.Probe(path).Duration;

    /// <summary>Only a recording with some length could have been given an audio-only intake.</summary>
    public static bool CpuAudioOnlyApplies(TimeSpan sourceDuration) => sourceDuration > TimeSpan.Zero;

    public static bool AudioOnlyLikelyApplied(TimeSpan sourceDuration, TimeSpan replacementDuration)
        => (replacementDuration - sourceDuration).Duration() <= AudioOnlyDurationTolerance;
}

/// <summary>
/// Sources whose intake replacement failed during this run. They are not converted again, so one
/// broken file doesn't fail the same way on every open.
/// </summary>
public static class LegacyAudioSuppression
{
    private static readonly HashSet<string> Failed = new(StringComparer.OrdinalIgnoreCase);

    public static bool IsSuppressed(string sourcePath)
    {
        lock (Failed) return Failed.Contains(sourcePath);
    }

    public static void RecordFailure(string sourcePath)
    {
        lock (Failed) Failed.Add(sourcePath);
    }
}
