using ClipFit.App.Models;
using ClipFit.App.Services.Recording;

namespace ClipFit.App.Services.Encoding;

/// <summary>
/// Concrete encode budget derived from <see cref="RecordingSettings"/>:
/// video and per-stream audio bitrates plus the size thresholds used while
/// recording under a size limit.
/// </summary>
public sealed record BitratePlan(
    int VideoBitrateBps,
    int AudioBitrateBps,
    long TargetTotalBytes,
    long SafeStopBytes,
    long ReserveBytes,
    TimeSpan? EstimatedDuration,
    string? QualityWarning);

public static class BitrateCalculator
{
    private const int MinVideoBitrateBps = 300_000;
    private const int MaxReasonableBitrateBps = 100_000_000;

    public static BitratePlan Plan(
        RecordingSettings settings,
        bool includeAudio,
        int encodeWidth,
        int encodeHeight,
        double? learnedOverheadBytes,
        bool unconstrainedDurationForBitrate = false,
        AppQualityProfile appProfile = AppQualityProfile.Unknown)
    {
        // One audio stream (or two when both sources are recorded).
        int audioStreams = includeAudio ? (settings.Audio.Mode == AudioMode.Both ? 2 : 1) : 0;
        // Each audio stream is fixed at 128 kbps regardless of quality mode.
        int audioBitrateBps = includeAudio ? 128_000 : 0;
        int totalAudioBitrateBps = audioBitrateBps * audioStreams;

        long? maxBytes = settings.SizeLimit.MaxBytes;
        // When unconstrained, duration is ignored and the quality-driven path is used even if a
        // size limit is set.
        TimeSpan? duration = unconstrainedDurationForBitrate ? null : settings.TargetDuration.Duration;
        long pixelCount = (long)encodeWidth * encodeHeight;

        string? qualityWarning = null;
        long estimatedOverheadBytes = SizePredictor.EstimateFinalizationOverheadBytes(learnedOverheadBytes);

        int videoBitrateBps;

        // A manual bitrate skips all clamping and the quality warning.
        if (settings.ManualVideoBitrateBps is { } manual)
        {
            videoBitrateBps = manual;
        }
        else if (!maxBytes.HasValue || !duration.HasValue)
        {
            // No size limit or no duration — quality-driven, unconstrained.
            videoBitrateBps = QualityDrivenBitrate(settings, pixelCount, appProfile);
        }
        else
        {
            // Size-limited: estimate pipeline lag and reserve from the
            // quality-driven rate, then the remaining bitrate is what's
            // available for video.
            long firstGuessLag = SizePredictor.EstimatePipelineLagBytes(
                QualityDrivenBitrate(settings, pixelCount, appProfile),
                settings.FrameRateValue,
                totalAudioBitrateBps);
            long reserveBytes = SizePredictor.ComputeReserveBytes(maxBytes.Value, estimatedOverheadBytes, firstGuessLag);
            long safeStopBytes = SizePredictor.ComputeSafeStopBytes(maxBytes.Value, reserveBytes);

            // Bits per second that spread the safe-stop budget over the target duration, e.g.
            // 50,000,000 bytes over 100 s gives 4,000,000 bps before audio is subtracted.
            double availableVideoBps = safeStopBytes * 8.0 / duration.Value.TotalSeconds;
            // Never below 300 kbps, even if audio alone exceeds the available rate, so a tight
            // limit can yield a plan that overshoots. Clamped before the cast, since a large limit
            // over a short duration exceeds the int range.
            videoBitrateBps = (int)Math.Clamp(availableVideoBps - totalAudioBitrateBps, MinVideoBitrateBps, MaxReasonableBitrateBps);

            // Don't exceed one and a half times the quality-driven rate just
            // to fill headroom.
            double qualityCap = QualityDrivenBitrate(settings, pixelCount, appProfile) * 1.5;
            if (videoBitrateBps > qualityCap)
            {
                videoBitrateBps = (int)qualityCap;
            }

            // Warn when the chosen size + duration leave too few bits per
            // pixel-frame for the captured resolution/rate.
            int minAcceptableBitrate = MinimumAcceptableBitrate(pixelCount, settings.FrameRateValue);
            // Checked before the final clamp; the warning does not change the bitrate.
            if (videoBitrateBps < minAcceptableBitrate)
            {
                qualityWarning =
                    $"The chosen size limit and duration leave very little room for {encodeWidth}x{encodeHeight} " +
                    $"at {settings.FrameRateValue} FPS. Quality will be noticeably reduced — consider a lower " +
                    "resolution/frame rate or a larger size limit.";
            }

            videoBitrateBps = Math.Clamp(videoBitrateBps, MinVideoBitrateBps, MaxReasonableBitrateBps);
        }

        // Recompute the budget from the final encoder bitrate.
        long targetTotal = maxBytes ?? long.MaxValue;
        long safeStop = long.MaxValue;
        long finalReserveBytes = 0;
        TimeSpan? estimatedDuration = null;

        if (maxBytes.HasValue)
        {
            long pipelineLag = SizePredictor.EstimatePipelineLagBytes(
                videoBitrateBps,
                settings.FrameRateValue,
                totalAudioBitrateBps);

            finalReserveBytes = SizePredictor.ComputeReserveBytes(
                maxBytes.Value,
                estimatedOverheadBytes,
                pipelineLag);

            safeStop = SizePredictor.ComputeSafeStopBytes(maxBytes.Value, finalReserveBytes);
            estimatedDuration = SizePredictor.EstimateDuration(
                maxBytes,
                finalReserveBytes,
                videoBitrateBps + totalAudioBitrateBps);
        }

        return new BitratePlan(
            VideoBitrateBps: videoBitrateBps,
            AudioBitrateBps: audioBitrateBps,
            TargetTotalBytes: targetTotal,
            SafeStopBytes: safeStop,
            ReserveBytes: finalReserveBytes,
            EstimatedDuration: estimatedDuration,
            QualityWarning: qualityWarning);
    }

    /// <summary>
    /// The plan shown before recording starts, while the source's size is not known yet: the encode
    /// size is taken as the chosen resolution's bounding box, the largest it can be.
    /// </summary>
    public static BitratePlan EstimatePreflight(RecordingSettings settings, bool includeAudio, double? learnedOverheadBytes)
    {
        var (width, height) = settings.ResolutionBoundingBox;
        return Plan(settings, includeAudio, width, height, learnedOverheadBytes);
    }

    private static int QualityDrivenBitrate(
        RecordingSettings settings,
        long pixelCount,
        AppQualityProfile appProfile = AppQualityProfile.Unknown)
    {
        double bitsPerPixelPerFrame = settings.Quality switch
        {
            QualityMode.Low => 0.045,
            QualityMode.Balanced => 0.08,
            QualityMode.Smart => appProfile switch
            {
                AppQualityProfile.Game3D => 0.125,
                AppQualityProfile.Creative3D => 0.120,
                AppQualityProfile.Productivity => 0.065,
                _ => 0.100
            },
            QualityMode.High => 0.14,
            _ => 0.08
        };

        // E.g. 1920x1080 at 30 FPS and 0.08 bits per pixel-frame gives about 4.98 Mbps.
        double rate = bitsPerPixelPerFrame * pixelCount * settings.FrameRateValue;

        // Result stays within 300 kbps to 100 Mbps.
        return (int)Math.Clamp(rate, MinVideoBitrateBps, MaxReasonableBitrateBps);
    }

    private static int MinimumAcceptableBitrate(long pixelCount, int frameRate)
    {
        // Floor for the quality warning: below this, the picture isn't
        // worth keeping.
        double floor = 0.020 * pixelCount * frameRate;
        return (int)Math.Max(MinVideoBitrateBps, floor);
    }
}
