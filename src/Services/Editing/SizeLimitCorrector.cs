using ClipFit.App.Models;
using ClipFit.App.Models.Editing;

namespace ClipFit.App.Services.Editing;

/// <summary>
/// Re-encodes an already finished recording until it fits its size limit.
/// Every early return leaves the file at path untouched; only the final File.Replace writes to it.
/// Attempted is false when no export was started, and FinalBytes stays null until an export has
/// returned.
/// </summary>
public static class SizeLimitCorrector
{
    /// <summary>
    /// Re-encodes <paramref name="path"/> under <paramref name="maxBytes"/> into a temporary file and
    /// replaces the original file only once the corrected file fully exports AND passes a
    /// playability probe. A cancellation, an unprobeable source, a corrected file that won't open
    /// back up, or a replace-time filesystem error all leave the original recording as it was.
    /// </summary>
    public static SizeLimitCorrectionResult TryCorrect(string path, long maxBytes, CancellationToken cancellationToken)
    {
        System.IO.FileInfo fileInfo;
        try
        {
            fileInfo = new System.IO.FileInfo(path);
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // Constructing FileInfo does not open the file, so this only covers path errors raised
            // by the constructor; Exists and Length below run outside this catch.
            return new SizeLimitCorrectionResult(false, false, 0, null, $"Couldn't read the recording to correct it: {ex.Message}");
        }

        if (!fileInfo.Exists)
        {
            return new SizeLimitCorrectionResult(false, false, 0, null, "The recording to correct no longer exists.");
        }

        long originalBytes = fileInfo.Length;
        VideoProbeResult probe;
        try
        {
            probe = VideoProbe.Probe(path);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or SharpGen.Runtime.SharpGenException)
        {
            return new SizeLimitCorrectionResult(false, false, originalBytes, null, $"Couldn't read the recording's own format to correct it: {ex.Message}");
        }

        // A zero duration or size would leave the bitrate plan with nothing to divide across, so
        // such sources are rejected before any encoding work.
        if (probe.Duration <= TimeSpan.Zero || probe.Width <= 0 || probe.Height <= 0)
        {
            return new SizeLimitCorrectionResult(false, false, originalBytes, null, "The recording has no usable video to re-encode.");
        }

        bool includeAudio = probe.HasAudio;
        // Rounded and clamped to at least 1 so the planner never sees zero; for example, 29.97
        // becomes 30 and 0.2 becomes 1.
        int frameRate = Math.Max(1, (int)Math.Round(probe.FrameRate));

        // A recording too long to fit under its limit even at minimum quality is skipped outright
        // rather than overwritten with a copy that still exceeds the limit.
        if (ExportBitrateCalculator.Plan(probe.Duration, probe.Width, probe.Height, frameRate,
                ClipFit.App.Models.QualityMode.Smart, includeAudio, maxBytes, 1)
            .EstimatedBytes > maxBytes)
        {
            return new SizeLimitCorrectionResult(false, false, originalBytes, null,
                "This recording is too long for its selected size limit even at minimum quality — a correction was not attempted.");
        }

        var project = new EditProject
        {
            SourcePath = path,
            SourceDuration = probe.Duration,
            SourceWidth = probe.Width,
            SourceHeight = probe.Height,
            SourceFrameRate = probe.FrameRate,
            SourceHasAudio = probe.HasAudio
        };
        // The new project starts at the full source length, so the correction keeps the whole
        // recording and trims nothing.
        project.ResetToFullDuration();

        // The temp file sits in the same folder as the original so File.Replace stays on one
        // volume. The leading dot and GUID keep it from colliding with user files.
        string tempPath = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(path) ?? ".",
            $".clipfit_corrected_{Guid.NewGuid():N}.mp4");

        var options = new ExportOptions
        {
            OutputPath = tempPath,
            Width = probe.Width,
            Height = probe.Height,
            FrameRate = null,
            Quality = ClipFit.App.Models.QualityMode.Smart,
            IncludeAudio = includeAudio,
            MaxBytes = maxBytes,
            OverwriteApproved = false
        };

        var exporter = new VideoExporter();
        ExportResult exportResult;
        try
        {
            exportResult = exporter.Export(project, options, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return new SizeLimitCorrectionResult(true, false, originalBytes, null, "Correction was cancelled.");
        }

        if (!exportResult.Success)
        {
            // FinalBytes is passed on even on failure so the caller can show how far over the
            // limit the export landed.
            return new SizeLimitCorrectionResult(true, false, originalBytes, exportResult.FinalBytes,
                exportResult.ErrorMessage ?? "Correction did not produce a compliant file.");
        }

        // Never replace the original unless the corrected copy itself is readable back.
        try
        {
            VideoProbe.Probe(tempPath);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or SharpGen.Runtime.SharpGenException)
        {
            TryDeleteFile(tempPath);
            return new SizeLimitCorrectionResult(true, false, originalBytes, exportResult.FinalBytes,
                $"The corrected file failed a playability check; the original recording was kept unchanged: {ex.Message}");
        }

        // File.Replace backs the original up under a generated name, which is removed afterwards;
        // a failure here leaves the original recording as it was and cleans up the temp file.
        try
        {
            // The suffix is the first 8 hex characters of a new GUID, e.g. "clip.mp4.bak3f9a1c2e",
            // so a leftover backup from an earlier run is never reused.
            string backupPath = path + ".bak" + Guid.NewGuid().ToString("N")[..8];
            System.IO.File.Replace(tempPath, path, backupPath);
            // The backup is dropped only after Replace succeeds; if deleting it fails, it stays on
            // disk next to the original.
            TryDeleteFile(backupPath);
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            TryDeleteFile(tempPath);
            return new SizeLimitCorrectionResult(true, false, originalBytes, exportResult.FinalBytes,
                $"Couldn't replace the original with the corrected version; the original recording was kept unchanged: {ex.Message}");
        }

        return new SizeLimitCorrectionResult(true, true, originalBytes, exportResult.FinalBytes, null);
    }

    /// <summary>
    /// Deletion is best-effort: only IOException is swallowed, so cleanup never hides the result
    /// being returned.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
        }
        catch (System.IO.IOException)
        {
        }
    }
}
