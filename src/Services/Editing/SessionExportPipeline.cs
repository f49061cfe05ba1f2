using ClipFit.App.Models.Recording;

namespace ClipFit.App.Services.Editing;

/// <summary>Kinds of file the editor derives from a recording session and keeps beside its manifest.</summary>
public static class ExportArtifactKinds
{
    /// <summary>The session's parts joined into one file the editor can open.</summary>
    public const string Normalized = "normalized";
}

/// <summary>A session's parts to be written out as one file.</summary>
public sealed record SessionExportRequest(string ManifestPath, IReadOnlyList<RecordingSessionPartInfo> Parts, string OutputPath);

/// <summary>Where the files derived from a recording session live.</summary>
public static class SessionExportPipeline
{
    private const string ManifestSuffix = ".clipfitsession.json";

    /// <summary>
    /// "dir/ClipFit_X.clipfitsession.json" with kind "normalized" gives "dir/ClipFit_X.normalized.mp4".
    /// Null when there is no manifest to place the file beside.
    /// </summary>
    public static string? GetArtifactPath(string? manifestPath, string kind)
    {
        if (string.IsNullOrEmpty(manifestPath)) return null;
        string fileName = Path.GetFileName(manifestPath);
        string sessionId = fileName.EndsWith(ManifestSuffix, StringComparison.OrdinalIgnoreCase)
            ? fileName[..^ManifestSuffix.Length]
            : Path.GetFileNameWithoutExtension(fileName);
        return Path.Combine(Path.GetDirectoryName(manifestPath) ?? string.Empty, $"{sessionId}.{kind}.mp4");
    }
}

/// <summary>Outcome of joining a session's parts; OutputPath is set only on success.</summary>
public sealed record SessionAssemblyResult(bool Success, string? OutputPath);
