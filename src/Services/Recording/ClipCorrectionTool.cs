using ClipFit.App.Services.Editing;

namespace ClipFit.App.Services.Recording;

/// <summary>The sizes before and after a correction, and where the untouched original was kept.</summary>
public sealed record ClipCorrectionOutcome(long InputBytes, long OutputBytes, string BackupPath);

/// <summary>
/// Re-encodes a saved part that came out over its size limit, keeping a copy of the original
/// beside it ("name.original.mp4") so nothing is lost if the smaller version disappoints.
/// </summary>
public static class ClipCorrectionTool
{
    public static ClipCorrectionOutcome Reencode(string path, long maxBytes)
    {
        var backupPath = Path.Combine(Path.GetDirectoryName(path) ?? ".",
            Path.GetFileNameWithoutExtension(path) + ".original" + Path.GetExtension(path));
        File.Copy(path, backupPath, overwrite: true);
        var result = SizeLimitCorrector.TryCorrect(path, maxBytes, CancellationToken.None);
        if (!result.Success)
        {
            // The original was left in place, so the copy is not needed.
            File.Delete(backupPath);
            throw new InvalidOperationException(result.ErrorMessage ?? "The part could not be re-encoded under its limit.");
        }
        return new ClipCorrectionOutcome(result.OriginalBytes, result.FinalBytes ?? new FileInfo(path).Length, backupPath);
    }
}
