using System;
using System.Collections.Generic;
using System.Linq;

namespace ClipFit.App.Models.Recording;

/// <summary>One on-disk part of a recording session (Part0, Part1, …).</summary>
public sealed record RecordingSessionPartInfo(
    int PartNumber,
    string FullPath,
    long Bytes,
    TimeSpan Duration,
    bool Exists)
{
    // The editor's part lists read the same path under this name.
    public string Path => FullPath;
}

/// <summary>
/// Logical recording that may consist of split <c>_partN</c> MP4 files.
/// </summary>
public sealed record RecordingSessionInfo
{
    public required string SessionId { get; init; }
    public required string FolderPath { get; init; }

    /// <summary>Original path passed to the editor (Part0 when using the standard naming scheme).</summary>
    public string? OriginalFullPath { get; init; }

    /// <summary>The session's manifest sidecar; null when the session was not loaded from one.</summary>
    public string? ManifestPath { get; init; }

    /// <summary>The parts joined into one file, once that file exists.</summary>
    public string? AssembledVideoPath { get; init; }

    /// <summary>True for a session whose manifest says its recording or split did not complete.</summary>
    public bool IsRecoverable { get; init; }

    public required IReadOnlyList<RecordingSessionPartInfo> Parts { get; init; }

    /// <summary>
    /// True only when there are two or more parts; a single part or an empty list counts as not
    /// multi-part.
    /// </summary>
    public bool IsMultiPart => Parts.Count > 1;

    public bool HasMissingParts => Parts.Any(p => !p.Exists);

    /// <summary>Part numbers that are expected on disk but are missing (in order).</summary>
    public IReadOnlyList<int> MissingPartNumbers =>
        Parts.Where(p => !p.Exists).Select(p => p.PartNumber).ToList();

    /// <summary>
    /// Missing parts add nothing, so with Part1 absent, parts of 10 and 5 minutes plus a missing
    /// one total 15 minutes, not the full recording length.
    /// </summary>
    public TimeSpan TotalDuration => Parts.Where(p => p.Exists).Aggregate(TimeSpan.Zero, (sum, p) => sum + p.Duration);

    /// <summary>
    /// Byte size of a missing part is ignored, like its duration, so the total covers only files on
    /// disk.
    /// </summary>
    public long TotalBytes => Parts.Where(p => p.Exists).Sum(p => p.Bytes);

    /// <summary>
    /// Null when Parts is empty; callers must check before reading the path.
    /// </summary>
    public RecordingSessionPartInfo? FirstPart => Parts.Count > 0 ? Parts[0] : null;

    /// <summary>
    /// Same as FirstPart for a single-part session; null when Parts is empty.
    /// </summary>
    public RecordingSessionPartInfo? LastPart => Parts.Count > 0 ? Parts[Parts.Count - 1] : null;

    /// <summary>Every part listed, missing ones included.</summary>
    public int TotalExpectedParts => Parts.Count;

    public string? FirstExistingPartFullPath => Parts.FirstOrDefault(p => p.Exists)?.FullPath;

    /// <summary>The file that stands for the whole recording: the original when kept, else the first part on disk.</summary>
    public string PrimaryFullPath => OriginalFullPath ?? FirstExistingPartFullPath ?? string.Empty;

    /// <summary>The session's files on disk (parts, original, assembled file), for deleting the whole session.</summary>
    public IReadOnlyList<string> AllKnownFilePaths =>
        ExistingPartsInOrder.Select(p => p.FullPath)
            .Concat(new[] { OriginalFullPath, AssembledVideoPath }.OfType<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Approximate rollover limit used while recording (when known).</summary>
    public long? ConfiguredMaxBytesPerPart { get; init; }

    /// <summary>False when recording is still active or post-split failed (show Resume split).</summary>
    public bool SplitComplete { get; init; } = true;

    /// <summary>Existing parts in order (for stitching).</summary>
    public IReadOnlyList<RecordingSessionPartInfo> ExistingPartsInOrder =>
        Parts.Where(p => p.Exists).ToList();
}
