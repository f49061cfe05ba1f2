using ClipFit.App.Models;

namespace ClipFit.App.Services.Editing;

/// <summary>
/// The bitrate + size plan for an export, decided from the clip's duration and its output pixel
/// dimensions (bitrate mode) or a target size (compress mode).
/// </summary>
public sealed record ExportPlan(
    int VideoBitrateBps,
    int AudioBitrateBps,
    long EstimatedBytes,
    string? QualityWarning);

/// <summary>
/// Decides how many bits per second the trimmed export should encode at.
///
/// Without a size limit the video bitrate follows from the output resolution, the frame rate and a
/// bits-per-pixel-per-frame figure for the chosen quality mode. With a size limit (Compress mode)
/// it is derived from the target size and the actual duration.
/// </summary>
public static class ExportBitrateCalculator
{
    /// <summary>Lowest video bitrate ever requested from the encoder.</summary>
    private const int MinVideoBitrateBps = 300_000;
    /// <summary>
    /// Highest video bitrate ever requested; clamping both paths keeps the cast to int and the uint
    /// passed to the encoder in range.
    /// </summary>
    private const int MaxReasonableBitrateBps = 100_000_000;

    /// <summary>
    /// AAC stereo at 128 kbps.
    /// </summary>
    private const int AudioBitrateBps = 128_000;

    /// <summary>
    /// Allowance for the MP4 container's boxes beyond the raw packet bytes, independent of duration.
    /// </summary>
    private const long ContainerOverheadBytes = 60_000L;

    /// <summary>
    /// Share of the byte budget handed to the encoder in Compress mode, leaving headroom for the
    /// encoder's rate control deviating from the requested average bitrate.
    /// </summary>
    private const double RateControlHeadroom = 0.93;

    /// <summary>
    /// Plans an export: size-driven when a maximum byte count is given, otherwise driven by the
    /// quality mode and the output resolution.
    /// </summary>
    public static ExportPlan Plan(
        TimeSpan duration,
        int width,
        int height,
        int frameRate,
        QualityMode quality,
        bool includeAudio,
        long? maxBytes,
        int audioTrackCount = 1)
    {
        var audioRate = includeAudio ? AudioBitrateBps : 0;
        // Each audio track is budgeted at the full rate; a count of zero or less still counts as
        // one track.
        var totalAudioRate = audioRate * Math.Max(1, audioTrackCount);
        var pixelCount = (long)width * height;
        // Floored at 0.1 s so a zero or empty duration never divides by zero in Compress mode.
        var durationSec = Math.Max(0.1, duration.TotalSeconds);

        int videoBps;
        string? warning = null;

        if (maxBytes is { } bytes)
        {
            // Size-driven: spend the byte budget (minus container overhead) on video,
            // derived from the real duration so a 30 s clip and a 5-min clip both land on target.
            var usableBytes = Math.Max(0L, bytes - ContainerOverheadBytes);
            // Bytes to bits per second after headroom. Example: 10 MB target over 60 s gives
            // (10,000,000 - 60,000) * 0.93 * 8 / 60 ≈ 1,232,560 bps in total.
            var totalRateAvail = usableBytes * RateControlHeadroom * 8.0 / durationSec;
            // Audio is paid for first; when audio alone exceeds the budget, video still gets the
            // floor, so the estimate can overshoot the limit. Clamped before the cast, since a large
            // budget on a short clip exceeds the int range.
            videoBps = (int)Math.Clamp(totalRateAvail - totalAudioRate, MinVideoBitrateBps, MaxReasonableBitrateBps);

            // Below 0.02 bits/pixel/frame warn instead of silently producing a poor encode.
            var qualityFloorBps = MinimumAcceptableBitrate(pixelCount, frameRate);
            if (videoBps < qualityFloorBps)
            {
                warning = $"Fitting this clip into {bytes / 1_000_000.0:0.#} MB at {width}x{height}/{frameRate}fps leaves very " +
                          "little bitrate — quality will be noticeably reduced. Consider a lower resolution, a shorter selection, or a larger size limit.";
            }
        }
        else
        {
            videoBps = QualityDrivenBitrate(quality, pixelCount, frameRate);
        }

        // Estimate uses the bitrate actually chosen, so after clamping it may differ from the size
        // limit in either direction.
        var estimatedBytes = (long)((videoBps + totalAudioRate) * durationSec / 8.0) + ContainerOverheadBytes;
        // Reports the per-track audio rate, not the total, since each encoder audio stream is
        // configured with it.
        return new ExportPlan(videoBps, audioRate, estimatedBytes, warning);
    }

    private static int QualityDrivenBitrate(QualityMode quality, long pixelCount, int frameRate)
    {
        var bitsPerPixelFrame = quality switch
        {
            QualityMode.Low => 0.045,
            QualityMode.Balanced => 0.080,
            QualityMode.Smart => 0.100,
            QualityMode.High => 0.140,
            _ => 0.080,
        };
        // Example: Balanced at 1920x1080, 30 fps gives 0.08 * 2,073,600 * 30 ≈ 4,976,640 bps.
        return (int)Math.Clamp(bitsPerPixelFrame * pixelCount * frameRate, MinVideoBitrateBps, MaxReasonableBitrateBps);
    }

    // Bitrate at 0.02 bits/pixel/frame, never below the floor.
    private static int MinimumAcceptableBitrate(long pixelCount, int frameRate)
        => (int)Math.Max(MinVideoBitrateBps, 0.02 * pixelCount * frameRate);
}
