namespace ClipFit.App.Services.Recording;

/// <summary>
/// The size rules behind "fit the recording to the size limit": how many bytes the MP4 still grows
/// by after the last sample is handed over (finalization writes the sample index), how much is still
/// inside the encoder pipeline, and so where recording must stop for the finished file to stay
/// within the limit. Learned values from earlier recordings refine the built-in estimates.
/// </summary>
public static class SizePredictor
{
    // The moov box's fixed part (headers, track and codec descriptions).
    private const long BaseFinalizationOverheadBytes = 32 * 1024;
    // Index entries per sample (size, timestamp, sync and chunk tables) before anything is learned.
    private const double DefaultOverheadBytesPerSample = 16.0;
    // Planning happens before any sample exists: assume ten minutes of 30 fps video plus AAC frames.
    private const ulong PlanningSampleCount = 10UL * 60 * (30 + 47);
    // How long a sample spends between capture and the muxer on a typical hardware encoder.
    private const double PipelineLagSeconds = 0.5;
    private const int PipelineLagMinFrames = 8;
    // A fixed share of the limit kept back for rate-control overshoot.
    private const double SafetyMarginFraction = 0.02;
    private const long MinSafetyMarginBytes = 64 * 1024;
    // The reserve never eats more than half the limit, so a tiny limit still records something.
    private const double MaxReserveFraction = 0.5;

    /// <summary>
    /// Bytes the file grows by at finalization. Without a sample count (planning) a ten-minute
    /// index is assumed; the learned per-sample value replaces the default once there is one.
    /// </summary>
    public static long EstimateFinalizationOverheadBytes(double? learnedOverheadBytesPerSample, ulong? samplesEncoded = null)
    {
        double perSample = learnedOverheadBytesPerSample is > 0 and var learned ? learned : DefaultOverheadBytesPerSample;
        ulong samples = samplesEncoded ?? PlanningSampleCount;
        return BaseFinalizationOverheadBytes + (long)Math.Ceiling(perSample * samples);
    }

    /// <summary>Bytes produced while captured samples are still on their way through the encoder.</summary>
    public static long EstimatePipelineLagBytes(int videoBitrateBps, int frameRate, int audioBitrateBps)
    {
        double lagSeconds = Math.Max(PipelineLagSeconds, PipelineLagMinFrames / (double)Math.Max(1, frameRate));
        return (long)Math.Ceiling((Math.Max(0, videoBitrateBps) + (double)Math.Max(0, audioBitrateBps)) / 8.0 * lagSeconds);
    }

    /// <summary>
    /// Bytes still owed by samples submitted but not yet encoded: the session's average encoded
    /// sample size, never below one frame's share of the bitrate.
    /// </summary>
    public static long EstimateOutstandingBytes(long outstandingSamples, long processedBytes, ulong samplesEncoded, long quantumBytes)
    {
        if (outstandingSamples <= 0)
            return 0;
        long average = samplesEncoded > 0 ? processedBytes / (long)samplesEncoded : 0;
        return outstandingSamples * Math.Max(average, quantumBytes);
    }

    /// <summary>Finalization overhead plus the given margin plus a safety share of the limit.</summary>
    public static long ComputeReserveBytes(long maxBytes, long finalizationOverheadBytes, long marginBytes)
    {
        long safety = Math.Max(MinSafetyMarginBytes, (long)(maxBytes * SafetyMarginFraction));
        long reserve = Math.Max(0, finalizationOverheadBytes) + Math.Max(0, marginBytes) + safety;
        return Math.Min(reserve, (long)(maxBytes * MaxReserveFraction));
    }

    /// <summary>The encoded byte count at which recording stops so the finished file fits.</summary>
    public static long ComputeSafeStopBytes(long maxBytes, long reserveBytes) => Math.Max(0, maxBytes - reserveBytes);

    /// <summary>How long the usable bytes last at the given total bitrate; null without a limit.</summary>
    public static TimeSpan? EstimateDuration(long? maxBytes, long reserveBytes, int totalBitrateBps)
    {
        if (maxBytes is not { } max || totalBitrateBps <= 0)
            return null;
        long usable = Math.Max(0, max - reserveBytes);
        return TimeSpan.FromSeconds(usable * 8.0 / totalBitrateBps);
    }

    public static long PredictFinalBytes(long processedBytes, long finalizationOverheadBytes) => processedBytes + finalizationOverheadBytes;

    /// <summary>
    /// Folds one measured finalization overhead into the running per-sample average;
    /// <paramref name="previousUpdates"/> is how many measurements the average already holds.
    /// </summary>
    public static double? UpdateLearnedAverage(double? current, int previousUpdates, long measuredOverheadBytes, ulong samplesEncoded)
    {
        if (samplesEncoded == 0 || measuredOverheadBytes < 0)
            return current;
        double perSample = measuredOverheadBytes / (double)samplesEncoded;
        if (current is not { } average || previousUpdates <= 0)
            return perSample;
        return (average * previousUpdates + perSample) / (previousUpdates + 1);
    }

    /// <summary>The largest burst seen so far; a session that measured none leaves it unchanged.</summary>
    public static double? UpdateLearnedMaxBurstBytes(double? current, long measuredPeakBytes)
    {
        if (measuredPeakBytes <= 0)
            return current;
        return Math.Max(current ?? 0, measuredPeakBytes);
    }
}
