namespace ClipFit.App.Models;

public sealed class RecordingSettings
{
    public CaptureKind CaptureKind { get; set; } = CaptureKind.Window;

    public VideoResolution Resolution { get; set; } = VideoResolution.P1080;
    public FrameRateOption FrameRate { get; set; } = FrameRateOption.Fps30;
    public QualityMode Quality { get; set; } = QualityMode.Smart;

    public SizeLimitOption SizeLimit { get; set; } = SizeLimitOption.Mb20;

    public DurationOption TargetDuration { get; set; } = DurationOption.Sec20;

    public bool AutoSplit { get; set; } = false;

    public bool KeepOriginalRecording { get; set; } = true;

    public AudioSettings Audio { get; set; } = new();

    public VideoCodecPreference VideoCodec { get; set; } = VideoCodecPreference.H264;

    /// <summary>
    /// Manual override for the export video bitrate, in bits/s — e.g. 12_000_000 means
    /// "12 Mbps total". Null (the default) means no override.
    /// </summary>
    public int? ManualVideoBitrateBps { get; set; }

    /// <summary>
    /// Unknown enum values fall back to 1080, the same as the default Resolution.
    /// </summary>
    public int ResolutionHeight => Resolution switch
    {
        VideoResolution.P720 => 720,
        VideoResolution.P1080 => 1080,
        VideoResolution.P1440 => 1440,
        VideoResolution.P2160 => 2160,
        _ => 1080,
    };

    /// <summary>
    /// Maximum pixel bounding box a captured frame is downscaled to fit within, preserving aspect
    /// ratio — see <see cref="ResolutionHeight"/>.
    /// </summary>
    public (int maxWidth, int maxHeight) ResolutionBoundingBox => Resolution switch
    {
        VideoResolution.P720 => (1280, 720),
        VideoResolution.P1080 => (1920, 1080),
        VideoResolution.P1440 => (2560, 1440),
        VideoResolution.P2160 => (3840, 2160),
        _ => (1920, 1080),
    };

    /// <summary>
    /// Unknown values fall back to 30, matching the default FrameRate.
    /// </summary>
    public int FrameRateValue => FrameRate switch
    {
        FrameRateOption.Fps15 => 15,
        FrameRateOption.Fps30 => 30,
        FrameRateOption.Fps60 => 60,
        _ => 30,
    };

    /// <summary>Value copy; callers use this so a cancelled settings edit doesn't leak into the saved setting.</summary>
    public RecordingSettings Clone() => new()
    {
        CaptureKind = CaptureKind,
        Resolution = Resolution,
        FrameRate = FrameRate,
        Quality = Quality,
        SizeLimit = SizeLimit,
        TargetDuration = TargetDuration,
        AutoSplit = AutoSplit,
        KeepOriginalRecording = KeepOriginalRecording,
        ManualVideoBitrateBps = ManualVideoBitrateBps,
        VideoCodec = VideoCodec,
        Audio = Audio.Clone(),
    };
}
