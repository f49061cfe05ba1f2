using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClipFit.App.Models.Recording;
using ClipFit.App.Services.Editing;

namespace ClipFit.App.Services.Recording;

/// <summary>
/// On-disk manifest content for a recording session (its original file, if known, and the per-part rows).
/// </summary>
public sealed class RecordingSessionManifestData
{
    public string SessionId { get; set; } = string.Empty;
    public List<ManifestPartData> Parts { get; set; } = new();
    public string? OriginalFileName { get; set; }
    // The per-part size limit the session was split with
    // (<see cref="RecordingSessionInfo.ConfiguredMaxBytesPerPart"/>).
    public long? ConfiguredMaxBytesPerPart { get; set; }
    /// <summary>
    /// Defaults to true, so manifests that lack the field load as complete.
    /// </summary>
    public bool SplitComplete { get; set; } = true;
    // The file the parts were joined into, once one exists (<see cref="RecordingSessionInfo.AssembledVideoPath"/>).
    public string? AssembledFileName { get; set; }
}

/// <summary>
/// One on-disk part row of a session manifest.
/// </summary>
public sealed class ManifestPartData
{
    public string FileName { get; set; } = string.Empty;
    public int PartNumber { get; set; }
    public long Bytes { get; set; }
    public double DurationSeconds { get; set; }
}

/// <summary>
/// Durable on-disk record of a split recording session, so the session and its parts can be found again later.
/// </summary>
public static class RecordingSessionManifestStore
{
    private const string ManifestSuffix = ".clipfitsession.json";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    // Matches the `_PartNNN` suffix of a split part's file name.
    private static readonly Regex PartSuffixPattern = new(@"_Part(\d{3,})$", RegexOptions.Compiled);

    // Matches file names produced by this app's own recorder, with or without a part suffix.
    private static readonly Regex OwnRecordingFileNamePattern = new(
        @"^ClipFit_\d{4}-\d{2}-\d{2}_\d{6}(_Part\d{3,})?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool IsOwnRecordingFile(string anyPath) =>
        OwnRecordingFileNamePattern.IsMatch(Path.GetFileNameWithoutExtension(anyPath));

    /// <summary>
    /// Session id for a file: its base name without the `_PartNNN` split suffix.
    /// </summary>
    public static string SessionIdFor(string anyPath)
    {
        string baseName = Path.GetFileNameWithoutExtension(anyPath);
        System.Text.RegularExpressions.Match match = PartSuffixPattern.Match(baseName);
        // Example: "ClipFit_2024-01-02_030405_Part002" gives "ClipFit_2024-01-02_030405". Names
        // without the suffix are returned unchanged.
        return match.Success ? baseName.Substring(0, match.Index) : baseName;
    }

    public static string ManifestFileNameFor(string sessionId) => sessionId + ManifestSuffix;

    // Deletes a manifest sidecar named by its bare file name; a name reaching outside the folder is
    // ignored. IOException is left to the caller.
    public static void DeleteSidecarByFileName(string folderPath, string fileName)
    {
        string? path = ResolveSafe(folderPath, fileName);
        if (path is not null) File.Delete(path);
    }

    // Gives a session found without a manifest one that marks it incomplete, so its parts are kept track of.
    public static void EnsureInProgressManifest(RecordingSessionInfo session)
    {
        if (File.Exists(Path.Combine(session.FolderPath, ManifestFileNameFor(session.SessionId)))) return;
        Save(session.FolderPath, session.SessionId, session.OriginalFullPath is { } original ? Path.GetFileName(original) : null,
            session.Parts.Select(p => new SplitPartResult(p.PartNumber, p.FullPath, p.Bytes, p.Duration, p.Exists, null)).ToList(),
            session.ConfiguredMaxBytesPerPart, splitComplete: false);
    }

    // Rewrites a manifest's part rows with the parts recovered from disk; the rest of the manifest stays.
    public static void UpdateRecoveredParts(string manifestPath, IReadOnlyList<RecordingSessionPartInfo> parts) =>
        Rewrite(manifestPath, data => data.Parts = PartRows(parts));

    private static List<ManifestPartData> PartRows(IReadOnlyList<RecordingSessionPartInfo> parts) =>
        parts.Select(p => new ManifestPartData
        {
            PartNumber = p.PartNumber,
            FileName = Path.GetFileName(p.FullPath),
            Bytes = p.Bytes,
            DurationSeconds = p.Duration.TotalSeconds,
        }).ToList();

    // A request to join a recovered session's parts that are on disk into one file beside its
    // manifest; null without a manifest or without a part on disk.
    public static SessionExportRequest? TryBuildLegacyRecoveredSessionRequest(string? manifestPath, IReadOnlyList<RecordingSessionPartInfo> parts)
    {
        string? outputPath = SessionExportPipeline.GetArtifactPath(manifestPath, ExportArtifactKinds.Normalized);
        List<RecordingSessionPartInfo> onDisk = parts.Where(p => p.Exists).ToList();
        return outputPath is null || onDisk.Count == 0 || !File.Exists(manifestPath)
            ? null
            : new SessionExportRequest(manifestPath!, onDisk, outputPath);
    }

    // Marks a recovered session complete with the request's parts, naming the joined file once it
    // exists; returns the session as it now loads, or null when the manifest couldn't be rewritten.
    public static RecordingSessionInfo? Finalize(SessionExportRequest request)
    {
        RecordingSessionManifestData? data = Rewrite(request.ManifestPath, data =>
        {
            data.Parts = PartRows(request.Parts);
            data.SplitComplete = true;
            if (File.Exists(request.OutputPath)) data.AssembledFileName = Path.GetFileName(request.OutputPath);
        });
        return data is null ? null : Load(Path.GetDirectoryName(request.ManifestPath) ?? ".", data.SessionId);
    }

    // Reads a manifest, applies the change and writes it back through a temp file; null when it
    // couldn't be read or written.
    private static RecordingSessionManifestData? Rewrite(string manifestPath, Action<RecordingSessionManifestData> change)
    {
        try
        {
            var data = JsonSerializer.Deserialize<RecordingSessionManifestData>(File.ReadAllText(manifestPath), JsonOptions);
            if (data is null) return null;
            change(data);
            File.WriteAllText(manifestPath + ".tmp", JsonSerializer.Serialize(data, JsonOptions));
            File.Move(manifestPath + ".tmp", manifestPath, overwrite: true);
            return data;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Diagnostics.Log($"Couldn't update recording session manifest '{manifestPath}': {ex.Message}");
            return null;
        }
    }

    public static void Save(
        string folderPath,
        string sessionId,
        string? originalFileName,
        IReadOnlyList<SplitPartResult> parts,
        long? configuredMaxBytesPerPart,
        bool splitComplete)
    {
        var data = new RecordingSessionManifestData
        {
            SessionId = sessionId,
            OriginalFileName = originalFileName,
            ConfiguredMaxBytesPerPart = configuredMaxBytesPerPart,
            SplitComplete = splitComplete,
            Parts = parts.Select(p => new ManifestPartData
            {
                PartNumber = p.PartNumber,
                FileName = Path.GetFileName(p.Path),
                Bytes = p.FinalBytes,
                DurationSeconds = p.Duration.TotalSeconds,
            }).ToList(),
        };
        try
        {
            string manifestPath = Path.Combine(folderPath, sessionId + ManifestSuffix);
            string json = JsonSerializer.Serialize(data, JsonOptions);
            // Best-effort: written to a temporary file first, then copied over the manifest.
            string tempPath = manifestPath + ".tmp";
            File.WriteAllText(tempPath, json);
            File.Copy(tempPath, manifestPath, overwrite: true);
            // If the copy fails, the catch below logs it and the .tmp file may be left behind.
            File.Delete(tempPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Diagnostics.Log($"Couldn't save recording session manifest for '{sessionId}': {ex.Message}");
        }
    }

    // Accepts a bare file name only (no directory parts) and returns its path inside folderPath,
    // so a manifest entry can't point outside the manifest's folder.
    private static string? ResolveSafe(string folderPath, string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        // Rejects any name with separators, including "..\x" and rooted paths.
        if (Path.GetFileName(fileName) != fileName) return null;
        string candidate = Path.Combine(folderPath, fileName);
        string rootFull = Path.GetFullPath(folderPath);
        // A second guard: the resolved path must stay under the folder. Comparison is
        // case-insensitive to match Windows paths.
        return Path.GetFullPath(candidate).StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) ? candidate : null;
    }

    // Builds a RecordingSessionInfo from the session's manifest alone; returns null when the manifest
    // is missing, unreadable or empty.
    public static RecordingSessionInfo? Load(string folderPath, string sessionId)
    {
        string manifestPath = Path.Combine(folderPath, sessionId + ManifestSuffix);
        if (!File.Exists(manifestPath)) return null;

        RecordingSessionManifestData? data;
        try
        {
            data = JsonSerializer.Deserialize<RecordingSessionManifestData>(File.ReadAllText(manifestPath), JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Diagnostics.Log($"Couldn't read recording session manifest '{manifestPath}': {ex.Message}");
            return null;
        }
        // A manifest with no parts is treated like a missing one, so ResolveSession falls back to
        // disk discovery.
        if (data is null || data.Parts.Count == 0) return null;

        var parts = new List<RecordingSessionPartInfo>();
        // Ordered by part number so rows written out of order still list in sequence.
        foreach (var p in data.Parts.OrderBy(p => p.PartNumber))
        {
            // An entry with an invalid part number or duration is kept as a missing part instead of being used.
            if (p.PartNumber <= 0 || !double.IsFinite(p.DurationSeconds) || p.DurationSeconds <= 0)
            {
                Diagnostics.Log($"Recording session manifest '{manifestPath}': part entry (PartNumber={p.PartNumber}, DurationSeconds={p.DurationSeconds}) is invalid — treating as missing.");
                parts.Add(new RecordingSessionPartInfo(
                    Math.Max(1, p.PartNumber),
                    Path.Combine(folderPath, "(invalid manifest entry)"),
                    0,
                    TimeSpan.Zero,
                    Exists: false));
                continue;
            }
        
            string? partPath = ResolveSafe(folderPath, p.FileName);
            if (partPath is null)
            {
                // An unsafe name is kept only as a display path marked as missing; ".." is
                // neutralised so the shown path can't climb directories.
                parts.Add(new RecordingSessionPartInfo(p.PartNumber, Path.Combine(folderPath, p.FileName.Replace("..", "_")), p.Bytes, TimeSpan.FromSeconds(p.DurationSeconds), Exists: false));
                continue;
            }
            bool exists = File.Exists(partPath);
            // Actual file size is preferred; the recorded size is used only when the file is gone.
            long bytes = exists ? new FileInfo(partPath).Length : p.Bytes;
            parts.Add(new(p.PartNumber, partPath, bytes, TimeSpan.FromSeconds(p.DurationSeconds), exists));
        }

        // The original file is validated like the part rows and only kept when it exists.
        string? originalPath = ResolveSafe(folderPath, data.OriginalFileName!);
        if (originalPath is not null && !File.Exists(originalPath)) originalPath = null;
        string? assembledPath = data.AssembledFileName is { } assembled ? ResolveSafe(folderPath, assembled) : null;
        if (assembledPath is not null && !File.Exists(assembledPath)) assembledPath = null;

        return new()
        {
            SessionId = data.SessionId,
            FolderPath = folderPath,
            OriginalFullPath = originalPath,
            ManifestPath = manifestPath,
            AssembledVideoPath = assembledPath,
            IsRecoverable = !data.SplitComplete,
            Parts = parts,
            ConfiguredMaxBytesPerPart = data.ConfiguredMaxBytesPerPart,
            SplitComplete = data.SplitComplete
        };
    }

    // Rebuilds a RecordingSessionInfo from the part files themselves when no manifest exists:
    // collects the contiguous run of `_PartNNN` files starting at 1.
    public static RecordingSessionInfo? DiscoverFromDisk(string folderPath, string sessionId)
    {
        var parts = new List<RecordingSessionPartInfo>();
        for (int number = 1; ; number++)
        {
            string candidate = Path.Combine(folderPath, $"{sessionId}_Part{number:000}.mp4");
            // Discovery stops at the first gap, so parts after a missing number are not found.
            if (!File.Exists(candidate)) break;

            TimeSpan duration = TimeSpan.Zero;
            try
            {
                duration = VideoProbe.Probe(candidate).Duration;
            }
            catch (Exception ex) when (ex is COMException or SharpGen.Runtime.SharpGenException)
            {
                // An unreadable file still counts as a part, with zero duration.
                duration = TimeSpan.Zero;
            }

            parts.Add(new RecordingSessionPartInfo(number, candidate, new FileInfo(candidate).Length, duration, Exists: true));
            // Capped at 999 to match the three-digit numbering and to bound the loop.
            if (number >= 999) break;
        }
        if (parts.Count == 0) return null;

        return new()
        {
            SessionId = sessionId,
            FolderPath = folderPath,
            OriginalFullPath = null,
            Parts = parts,
            ConfiguredMaxBytesPerPart = null,
            SplitComplete = true,
        };
    }

    // Resolves the session for any video file: from its manifest first, then from numbered part files
    // on disk, and otherwise as a single-part session made of the file itself.
    public static RecordingSessionInfo? ResolveSession(string anyPath)
    {
        // A bare file name has no directory, so the current directory is used.
        string folderPath = Path.GetDirectoryName(anyPath) is { Length: > 0 } dir ? dir : ".";
        string sessionId = SessionIdFor(anyPath);

        RecordingSessionInfo? fromManifest = Load(folderPath, sessionId);
        if (fromManifest is not null) return fromManifest;

        RecordingSessionInfo? discovered = DiscoverFromDisk(folderPath, sessionId);
        if (discovered is not null) return discovered;

        // The fallback always returns a session, even for a file that does not exist; that part is
        // marked Exists=false with 0 bytes.
        bool exists = File.Exists(anyPath);
        TimeSpan duration = TimeSpan.Zero;
        if (exists)
        {
            try
            {
                duration = VideoProbe.Probe(anyPath).Duration;
            }
            catch (Exception ex) when (ex is COMException or SharpGen.Runtime.SharpGenException)
            {
            }
        }
        var recordingPart = new RecordingSessionPartInfo(
            PartNumber: 1,
            FullPath: anyPath,
            Bytes: exists ? new FileInfo(anyPath).Length : 0,
            Duration: duration,
            Exists: exists);

        return new()
        {
            SessionId = sessionId,
            FolderPath = folderPath,
            OriginalFullPath = null,
            Parts = [recordingPart],
            ConfiguredMaxBytesPerPart = null,
            SplitComplete = true,
        };
    }
}
