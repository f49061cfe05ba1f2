/*
 * Output size caps as label and byte-count pairs in decimal megabytes: fixed presets, a Custom
 * factory and Unlimited. A null MaxBytes switches Mode from size-limited to continuous recording.
 * RecordingSettings starts from the 20 MB preset.
 */
namespace ClipFit.App.Models;

public sealed record SizeLimitOption(string Label, long? MaxBytes)
{
    public static readonly SizeLimitOption Mb2 = new("2 MB", 2_000_000L);
    public static readonly SizeLimitOption Mb5 = new("5 MB", 5_000_000L);
    public static readonly SizeLimitOption Mb20 = new("20 MB", 20_000_000L);
    public static readonly SizeLimitOption Mb25 = new("25 MB", 25_000_000L);
    public static readonly SizeLimitOption Mb50 = new("50 MB", 50_000_000L);
    public static readonly SizeLimitOption Mb100 = new("100 MB", 100_000_000L);
    public static readonly SizeLimitOption Mb500 = new("500 MB", 500_000_000L);
    // SI/decimal GB (1 GB = 1e9 bytes), not binary GiB.
    public static readonly SizeLimitOption Gb1 = new("1 GB", 1_000_000_000L);
    public static readonly SizeLimitOption Unlimited = new("Unlimited", null);

    public static readonly SizeLimitOption[] Presets =
        [Mb2, Mb5, Mb20, Mb25, Mb50, Mb100, Mb500, Gb1, Unlimited];

    /// <summary>
    /// The label divides by 1,000,000 and shows at most one decimal place, e.g. 12,345,678 bytes
    /// gives "Custom (12.3 MB)" and 8,000,000 gives "Custom (8 MB)".
    /// </summary>
    public static SizeLimitOption Custom(long maxBytes)
        => new($"Custom ({maxBytes / 1_000_000.0:0.#} MB)", maxBytes);

    /// <summary>Without a byte limit the recording runs on as one continuous file.</summary>
    public SizeLimitMode Mode => MaxBytes is null ? SizeLimitMode.Continuous : SizeLimitMode.SizeLimited;

    public override string ToString() => Label;
}
