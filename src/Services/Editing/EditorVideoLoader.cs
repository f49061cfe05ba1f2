using System.Runtime.InteropServices;
using ClipFit.App.Models.Recording;
using ClipFit.App.Services.Recording;

namespace ClipFit.App.Services.Editing;

/// <summary>
/// Finds and probes what the editor opens for a recording: the file itself, its loudness-normalized
/// intake copy beside it when one exists, or the usable parts of a split session.
/// </summary>
public static class EditorVideoLoader
{
    /// <summary>"X.mp4" has its normalized intake at "X.normalized.mp4".</summary>
    public const string NormalizedFileNameEnding = ".normalized.mp4";

    /// <summary>Parts that can be opened, and the numbers of those left out and why.</summary>
    public sealed record PartOpenResult(IReadOnlyList<RecordingSessionPartInfo> Parts, IReadOnlyList<int> CorruptedPartNumbers)
    {
        public IReadOnlyList<int> MissingPartNumbers { get; init; } = Array.Empty<int>();
        public IReadOnlyList<RecordingSessionPartInfo> RecoveredParts { get; init; } = Array.Empty<RecordingSessionPartInfo>();
    }

    /// <summary>The normalized intake beside <paramref name="path"/>, when it exists.</summary>
    public static string? FindNormalizedIntakeFile(string path)
    {
        string candidate = RecordingIntakeConverter.MakeNormalizedPath(path);
        return File.Exists(candidate) ? candidate : null;
    }

    /// <summary>
    /// The normalized intake to open instead of <paramref name="path"/>: only one written after the
    /// recording, since an older one was made from a file that has changed since.
    /// </summary>
    public static string? ResolveNormalizedIntake(string path)
        => FindNormalizedIntakeFile(path) is { } normalized
           && File.GetLastWriteTimeUtc(normalized) >= File.GetLastWriteTimeUtc(path) ? normalized : null;

    /// <summary>Earlier versions named the intake after the full file name: "X.mp4.normalized.mp4".</summary>
    public static string LegacyStaleNormalizedPathOf(string path) => path + NormalizedFileNameEnding;

    /// <summary>Intake files under other names that may stand beside the recording, in the order to try.</summary>
    public static IEnumerable<string> CandidateSiblingIntakeFilesOf(string path)
    {
        yield return LegacyStaleNormalizedPathOf(path);
    }

    /// <summary>Null when the file is missing or can't be read.</summary>
    public static TimeSpan? ProbedRecordingDuration(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            return VideoProbe.Probe(path).Duration;
        }
        catch (Exception ex) when (ex is COMException or SharpGen.Runtime.SharpGenException or IOException)
        {
            return null;
        }
    }

    /// <summary>Probes a project's single source; a photo takes its display length as duration.</summary>
    public static async Task<(TimeSpan Duration, VideoProbeResult Probe)> LoadVideoAsync(string path)
    {
        VideoProbeResult probe = (await FacePrepProbeRetry.ProbeVideoAsync(path, null)).Probe;
        return (probe.Duration, probe);
    }

    /// <summary>
    /// Sorts a session's parts into those that open and those left out: missing on disk, or present
    /// but unreadable or empty (a recording cut off before its first frame was written). The
    /// session's part files found on disk under numbers the list lacks come back as RecoveredParts.
    /// </summary>
    public static Task<PartOpenResult> EnsurePartsOpenableAsync(IReadOnlyList<RecordingSessionPartInfo> parts) => Task.Run(() =>
    {
        var openable = new List<RecordingSessionPartInfo>();
        var missing = new List<int>();
        var corrupted = new List<int>();
        foreach (RecordingSessionPartInfo part in parts)
        {
            if (!part.Exists || !File.Exists(part.FullPath))
                missing.Add(part.PartNumber);
            else if (ProbedRecordingDuration(part.FullPath) is not { } duration || duration <= TimeSpan.Zero)
                corrupted.Add(part.PartNumber);
            else
                openable.Add(part);
        }
        // The session's folder and id are read off a listed part that has a real path on disk.
        RecordingSessionPartInfo? onDisk = parts.FirstOrDefault(p => p.Exists);
        RecordingSessionInfo? found = onDisk == null ? null : RecordingSessionManifestStore.DiscoverFromDisk(
            Path.GetDirectoryName(onDisk.FullPath) ?? ".", RecordingSessionManifestStore.SessionIdFor(onDisk.FullPath));
        var recovered = found?.Parts.Where(f => parts.All(p => p.PartNumber != f.PartNumber)).ToList() ?? new List<RecordingSessionPartInfo>();
        return new PartOpenResult(openable, corrupted) { MissingPartNumbers = missing, RecoveredParts = recovered };
    });

    /// <summary>The listed parts with any found on disk added or replacing theirs, by part number.</summary>
    public static List<RecordingSessionPartInfo> MergeDiscoveredParts(
        IReadOnlyList<RecordingSessionPartInfo> listed, IReadOnlyList<RecordingSessionPartInfo> discovered)
    {
        var byNumber = listed.ToDictionary(p => p.PartNumber);
        foreach (RecordingSessionPartInfo part in discovered) byNumber[part.PartNumber] = part;
        return byNumber.Values.OrderBy(p => p.PartNumber).ToList();
    }

    /// <summary>Where a session's parts are joined for editing; null without a manifest to put it beside.</summary>
    public static string? CreateSessionNormalizedVideoPath(string? manifestPath)
        => SessionExportPipeline.GetArtifactPath(manifestPath, ExportArtifactKinds.Normalized);
}
