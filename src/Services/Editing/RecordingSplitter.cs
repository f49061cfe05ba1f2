using ClipFit.App.Models;
using ClipFit.App.Models.Editing;
using ClipFit.App.Services.Recording;

namespace ClipFit.App.Services.Editing;

/// <summary>A single produced Recording Splitter output part.</summary>
public sealed record SplitPartResult(
    int PartNumber,
    string Path,
    long FinalBytes,
    TimeSpan Duration,
    bool Success,
    string? ErrorMessage);

/// <summary>The final result of a Recording Splitter run.</summary>
public sealed record SplitResult(
    bool Success,
    bool Cancelled,
    IReadOnlyList<SplitPartResult> Parts,
    string? ErrorMessage,
    bool OriginalDeleted);

/// <summary>Progress reported between Recording Splitter parts.</summary>
public sealed class SplitProgressEventArgs : EventArgs
{
    public required int PartNumber { get; init; }

    public required int EstimatedTotalParts { get; init; }

    // The recorder page reads the same two numbers under these names.
    public int CurrentPart => PartNumber;

    public int TotalParts => EstimatedTotalParts;

    /// <summary>Share of the estimated parts finished so far.</summary>
    public double Fraction => EstimatedTotalParts > 0 ? (double)PartNumber / EstimatedTotalParts : 0;

    public SplitProgressStage Stage { get; init; }

    /// <summary>Set on the last report of a run that produced its parts or was cancelled.</summary>
    public bool Completed { get; init; }

    public bool Cancelled { get; init; }

    /// <summary>Stays null: this splitter re-encodes each part from the whole source and skips no input bytes.</summary>
    public string? InputBytesSkipSummary { get; init; }
}

/// <summary>What a split is busy with; the recorder page shows a text for each.</summary>
public enum SplitProgressStage
{
    Preparing,
    Verifying,
    Remuxing,
    Verified,
    Promoting,
    CleaningUp,
    Salvaging,
}

/// <summary>
/// Recording Splitter: sequentially splits a recording into consecutive, continuous
/// social-upload-ready parts inside the original's folder, each with its own .mp4 extension.
/// </summary>
public sealed class RecordingSplitter
{
    private static readonly TimeSpan MinPartDuration = TimeSpan.FromSeconds(1);
    private const double PlannedDurationSafetyFactor = 0.88;
    private const int MaxShrinkRetriesPerPart = 3;
    private const double PlanningBudgetShrinkFactor = 0.8;
    private const double TailAbsorptionFraction = 0.3;

    /// <summary>
    /// Raised between parts, on the thread that called
    /// <see cref="Split(string, long, bool, CancellationToken)"/>.
    /// </summary>
    public event EventHandler<SplitProgressEventArgs>? Progress;

    /// <summary>
    /// App-Profile headroom fraction: the fraction of the final byte limit
    /// used as the <i>initial</i> planning byte budget of each part, giving normal
    /// overhead-driven oversizes room to correct in place while the final limit
    /// stays enforced. <c>Creative3D</c> uses 0.9; <c>Game3D</c> uses 0.85; every
    /// other profile, including <c>Unknown</c>, keeps 1.0.
    /// </summary>
    internal static double InitialHeadroomFraction(AppQualityProfile profile)
    {
        // Only these two profiles start the planning budget below the final limit.
        return profile switch
        {
            AppQualityProfile.Creative3D => 0.9,
            AppQualityProfile.Game3D => 0.85,
            _ => 1.0,
        };
    }

    /// <summary>
    /// Tiny-leftover-tail absorption rule. Returns <c>true</c> exactly
    /// when the caller should extend the part to the true source end rather than
    /// leaving a separate short tail part: the remainder after
    /// <paramref name="normalSliceEnd"/> is strictly positive and shorter than the
    /// larger of half a second and a fraction of <paramref name="plannedSliceSeconds"/>.
    /// </summary>
    internal static bool ShouldAbsorbTail(TimeSpan normalSliceEnd, TimeSpan sourceDuration, double plannedSliceSeconds)
    {
        var remainder = sourceDuration - normalSliceEnd;
        // The remainder must be positive and below max(0.5 s, 30% of the planned slice). With a 44
        // s slice, any tail shorter than 13.2 s is absorbed. A 1 s slice still uses the 0.5 s
        // floor.
        return remainder > TimeSpan.Zero &&
            remainder.TotalSeconds < Math.Max(0.5, plannedSliceSeconds * TailAbsorptionFraction);
    }

    /// <summary>
    /// Splits <paramref name="sourcePath"/> into consecutive parts each at or under
    /// <paramref name="maxBytesPerPart"/>, writing them next to the original in its own
    /// folder. Does not require any Video Editor state — operates directly on the file's
    /// own metadata, reusing <see cref="VideoExporter"/> per part as a bounded single-slice
    /// export. <paramref name="keepOriginal"/> controls whether the original is kept or
    /// deleted after a <i>fully</i> successful split; a failed or cancelled split never
    /// deletes the original regardless. Cancellation is reported as
    /// <c>Cancelled = true</c> with the parts finished so far.
    /// </summary>
    public SplitResult Split(string sourcePath, long maxBytesPerPart, bool keepOriginal, CancellationToken cancellationToken)
    {
        return Split(sourcePath, maxBytesPerPart, keepOriginal, AppQualityProfile.Unknown, cancellationToken);
    }

    /// <summary>
    /// App-Profile-aware overload. <paramref name="appProfile"/> drives the
    /// <see cref="InitialHeadroomFraction"/> for each part's initial planning byte
    /// budget; <see cref="AppQualityProfile.Unknown"/> keeps the full final limit
    /// unchanged.
    /// </summary>
    public SplitResult Split(
        string sourcePath,
        long maxBytesPerPart,
        bool keepOriginal,
        AppQualityProfile appProfile,
        CancellationToken cancellationToken)
    {
        FileInfo sourceFile;
        try
        {
            sourceFile = new FileInfo(sourcePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new SplitResult(false, false, Array.Empty<SplitPartResult>(), $"Couldn't read the recording to split: {ex.Message}", false);
        }

        // FileInfo does not throw for a missing file, so existence is checked separately.
        if (!sourceFile.Exists)
        {
            return new SplitResult(false, false, Array.Empty<SplitPartResult>(), "The recording to split no longer exists.", false);
        }

        VideoProbeResult probe;
        try
        {
            probe = VideoProbe.Probe(sourcePath);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or SharpGen.Runtime.SharpGenException)
        {
            return new SplitResult(false, false, Array.Empty<SplitPartResult>(), $"Couldn't read the recording's own format: {ex.Message}", false);
        }

        // A zero duration would also make the slice-length division below meaningless.
        if (probe.Duration <= TimeSpan.Zero || probe.Width <= 0 || probe.Height <= 0)
        {
            return new SplitResult(false, false, Array.Empty<SplitPartResult>(), "The recording has no usable video to split.", false);
        }

        var includeAudio = probe.HasAudio;
        var parentDir = Path.GetDirectoryName(sourcePath);
        // A bare file name has an empty directory, so parts go to the current directory.
        var basePath = Path.Combine(parentDir is { Length: > 0 } ? parentDir : ".", Path.GetFileNameWithoutExtension(sourcePath));

        // A recording already within the limit becomes the single output part as-is:
        // copied when the original is kept, moved when it is to be deleted.
        if (sourceFile.Length <= maxBytesPerPart)
        {
            var singlePartPath = basePath + "_Part001.mp4";
            try
            {
                if (keepOriginal)
                {
                    File.Copy(sourcePath, singlePartPath, overwrite: false);
                }
                else
                {
                    File.Move(sourcePath, singlePartPath, overwrite: false);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new SplitResult(false, false, Array.Empty<SplitPartResult>(), $"Couldn't produce the single upload-ready part: {ex.Message}", false);
            }

            Progress?.Invoke(this, new SplitProgressEventArgs { PartNumber = 1, EstimatedTotalParts = 1, Stage = SplitProgressStage.Promoting });
            ReportCompleted(1, cancelled: false);

            var finalBytes = new FileInfo(singlePartPath).Length;
            var part = new SplitPartResult(1, singlePartPath, finalBytes, probe.Duration, Success: true, ErrorMessage: null);
            return new SplitResult(true, false, new[] { part }, null, OriginalDeleted: !keepOriginal);
        }

        // The 0.1 s floor keeps very short recordings from producing an extreme or infinite
        // bitrate.
        var totalBitsPerSecond = sourceFile.Length * 8d / Math.Max(0.1, probe.Duration.TotalSeconds);
        // Bits that fit in one part at the safety factor, divided by the average source bitrate,
        // clamped to between 1 s and the whole duration. For example, 100,000,000 bytes over 200 s
        // is 4,000,000 bit/s. A 25,000,000 byte limit then gives 176,000,000 / 4,000,000 = 44 s
        // per part, and about 5 parts.
        var plannedSliceSeconds = Math.Clamp(
            maxBytesPerPart * 8d * PlannedDurationSafetyFactor / Math.Max(1d, totalBitsPerSecond),
            MinPartDuration.TotalSeconds,
            probe.Duration.TotalSeconds);
        var estimatedTotalParts = Math.Max(1, (int)Math.Ceiling(probe.Duration.TotalSeconds / plannedSliceSeconds));

        var parts = new List<SplitPartResult>();
        TimeSpan position = TimeSpan.Zero;
        int partNumber = 1;

        try
        {
            while (position < probe.Duration)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var initialSliceSeconds = plannedSliceSeconds;
                var normalSliceEnd = TimeSpan.FromSeconds(Math.Min(probe.Duration.TotalSeconds, position.TotalSeconds + initialSliceSeconds));
                // Guards the loop against stalling. If rounding ever leaves the planned end at or
                // before the current position, the part runs to the source end instead, so
                // position always moves forward.
                if (normalSliceEnd <= position)
                {
                    normalSliceEnd = probe.Duration;
                }

                // The absorbed end is tried first and the normal end is the fallback. A tiny
                // remainder then joins this part when it still fits, and otherwise becomes its own
                // part on the next pass.
                TimeSpan? absorbedSliceEnd = ShouldAbsorbTail(normalSliceEnd, probe.Duration, initialSliceSeconds)
                    ? probe.Duration
                    : null;

                SplitPartResult? part = null;
                TimeSpan[] sliceEndCandidates = absorbedSliceEnd.HasValue
                    ? [absorbedSliceEnd.Value, normalSliceEnd]
                    : [normalSliceEnd];
                for (int candidateIndex = 0; candidateIndex < sliceEndCandidates.Length && part is null; candidateIndex++)
                {
                    var candidateSliceEnd = sliceEndCandidates[candidateIndex];
                    var isLastCandidate = candidateIndex == sliceEndCandidates.Length - 1;

                    // App-Profile headroom: the planning budget starts below
                    // the final limit for Creative3D/Game3D and is shrunk by the
                    // in-part retry below on an oversize, while maxBytesPerPart stays
                    // the actually enforced output limit. Every other profile uses
                    // a headroom of exactly 1.0.
                    long planningBytesPerPart = (long)(maxBytesPerPart * InitialHeadroomFraction(appProfile));
                    // attempt runs 0 to 3, so each candidate gets at most four exports and three
                    // shrinks. With Game3D and a 25,000,000 byte limit, the planning budgets are
                    // 21,250,000, then 17,000,000, 13,600,000 and 10,880,000.
                    for (int attempt = 0; attempt <= MaxShrinkRetriesPerPart; attempt++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // The part number does not change between attempts or candidates, so every
                        // retry writes to the same path.
                        var candidatePath = $"{basePath}_Part{partNumber:000}.mp4";
                        var result = ExportOnePart(sourcePath, probe, position, candidateSliceEnd, candidatePath, maxBytesPerPart, planningBytesPerPart, includeAudio, cancellationToken);
                        Diagnostics.Log(
                            $"Split part={partNumber} attempt={attempt} absorbedTail={!isLastCandidate} planningBudget={planningBytesPerPart} maxBytesPerPart={maxBytesPerPart} " +
                            $"success={result.Success} exceeded={result.ExceededSizeLimit} finalBytes={result.FinalBytes}");

                        if (result.Success)
                        {
                            part = new SplitPartResult(partNumber, candidatePath, result.FinalBytes, candidateSliceEnd - position, Success: true, ErrorMessage: null);
                            // Position advances only after a successful export and only to the
                            // exact end that was exported. This keeps the parts continuous, with
                            // no gap or overlap.
                            position = candidateSliceEnd;
                            break;
                        }
                        if (result.Cancelled)
                        {
                            // Rethrowing sends cancellation to the outer catch, which returns
                            // Cancelled with the parts finished so far and leaves the original
                            // untouched.
                            throw new OperationCanceledException(cancellationToken);
                        }
                        if (result.ExceededSizeLimit && attempt < MaxShrinkRetriesPerPart)
                        {
                            // Final enforced limit (maxBytesPerPart) is unchanged —
                            // only the planning budget shrinks.
                            planningBytesPerPart = (long)(planningBytesPerPart * PlanningBudgetShrinkFactor);
                            continue;
                        }
                        if (isLastCandidate)
                        {
                            // A failed split returns the parts already written and reports
                            // OriginalDeleted as false. The deletion further down is never
                            // reached.
                            return new SplitResult(false, false, parts, result.ErrorMessage ?? "A part could not be produced within the configured size limit.", false);
                        }
                        // Not the last candidate (meaning: an absorbed-tail extension
                        // just failed) and the normal slice end still remains to
                        // fall back on below rather than failing the whole split.
                        break;
                    }
                }

                if (part is null)
                {
                    return new SplitResult(false, false, parts, "A part could not be produced within the configured size limit.", false);
                }

                parts.Add(part);
                // The estimate comes from the average bitrate, so the real part count can exceed
                // it. Max keeps the reported total from ever falling below the current part
                // number.
                Progress?.Invoke(this, new SplitProgressEventArgs { PartNumber = partNumber, EstimatedTotalParts = Math.Max(estimatedTotalParts, partNumber), Stage = SplitProgressStage.Remuxing });
                partNumber++;
            }
        }
        catch (OperationCanceledException)
        {
            ReportCompleted(parts.Count, cancelled: true);
            return new SplitResult(false, true, parts, null, false);
        }

        var originalDeleted = false;
        // This point is reached only after every part succeeded. Failures and cancellation have
        // already returned above.
        if (!keepOriginal)
        {
            try
            {
                File.Delete(sourcePath);
                originalDeleted = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Leaving the original in place is the safe fallback if deletion
                // fails — the outputs themselves are still valid, so the run is
                // not reported as a failure.
            }
        }

        ReportCompleted(parts.Count, cancelled: false);
        return new SplitResult(true, false, parts, null, originalDeleted);
    }

    private void ReportCompleted(int parts, bool cancelled) =>
        Progress?.Invoke(this, new SplitProgressEventArgs { PartNumber = parts, EstimatedTotalParts = parts, Completed = true, Cancelled = cancelled });

    private static ExportResult ExportOnePart(
        string sourcePath,
        VideoProbeResult probe,
        TimeSpan start,
        TimeSpan end,
        string outputPath,
        long maxBytesPerPart,
        long planningBytesPerPart,
        bool includeAudio,
        CancellationToken cancellationToken)
    {
        // Reusing the editor's edit model: a full-range project
        // is split at `start` then `end`, then the leading/trailing pieces outside
        // this part's own window are removed, leaving exactly [start, end).
        var project = new EditProject
        {
            SourcePath = sourcePath,
            SourceDuration = probe.Duration,
            SourceWidth = probe.Width,
            SourceHeight = probe.Height,
            SourceFrameRate = probe.FrameRate,
            SourceHasAudio = probe.HasAudio,
            EmbeddedAudioTrackCount = probe.AudioStreamCount,
        };
        project.ResetToFullDuration();
        // With a zero start, the split is directed at the source end instead of at zero, so there
        // is no leading piece to remove.
        project.SplitAt(start == TimeSpan.Zero ? probe.Duration : start);
        if (start > TimeSpan.Zero)
        {
            // After the split at a non-zero `start`, the first segment is [0, start).
            project.RemoveSegment(project.Segments[0]);
        }

        if (end < probe.Duration)
        {
            project.SplitAt(end);
            if (project.Segments.Count > 1)
            {
                // Drops the trailing [end, duration) piece. The count check avoids removing the
                // only segment.
                project.RemoveSegment(project.Segments[^1]);
            }
        }

        // The frame rate is left unset so the exporter chooses it for each part.
        var exportOptions = new ExportOptions
        {
            OutputPath = outputPath,
            Width = probe.Width,
            Height = probe.Height,
            FrameRate = null,
            Quality = QualityMode.Smart,
            IncludeAudio = includeAudio,
            MaxBytes = maxBytesPerPart,
            PlanningMaxBytes = planningBytesPerPart,
            OverwriteApproved = false,
            PreserveAllAudioTracks = true,
        };

        var exporter = new VideoExporter();
        try
        {
            return exporter.Export(project, exportOptions, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // This project is a throwaway copy, so there is nothing here to restore.
            return new ExportResult { Success = false, Cancelled = true };
        }
    }
}
