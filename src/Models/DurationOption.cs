/*
 * Recording-length choices as label and duration pairs: fixed presets, a Custom factory for other
 * lengths, and Unlimited, whose null duration means no length cap. RecordingSettings starts from
 * the 20-second preset, and Presets lists them from shortest to Unlimited.
 */
namespace ClipFit.App.Models;

public sealed record DurationOption(string Label, TimeSpan? Duration)
{
    public static readonly DurationOption Sec10 = new("10 seconds", TimeSpan.FromSeconds(10));
    public static readonly DurationOption Sec20 = new("20 seconds", TimeSpan.FromSeconds(20));
    public static readonly DurationOption Sec30 = new("30 seconds", TimeSpan.FromSeconds(30));
    public static readonly DurationOption Min1 = new("1 minute", TimeSpan.FromMinutes(1));
    public static readonly DurationOption Min5 = new("5 minutes", TimeSpan.FromMinutes(5));
    public static readonly DurationOption Unlimited = new("Unlimited", null);

    public static readonly DurationOption[] Presets =
        [Sec10, Sec20, Sec30, Min1, Min5, Unlimited];

    /// <summary>
    /// The label rounds to whole seconds while Duration keeps the exact value, e.g. 90.4 s gives
    /// "Custom (90s)".
    /// </summary>
    public static DurationOption Custom(TimeSpan duration)
        => new($"Custom ({duration.TotalSeconds:0}s)", duration);

    public override string ToString() => Label;
}
