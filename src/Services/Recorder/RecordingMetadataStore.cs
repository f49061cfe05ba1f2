using System.Text.Json;

namespace ClipFit.App.Services.Recorder;

/// <summary>A transcript line, in milliseconds from the start of its video.</summary>
public sealed record TranscriptSegment(double StartMs, double EndMs, string Text);

/// <summary>A recording's transcript section (metadata version 2).</summary>
public sealed record MetadataSectionV2(IReadOnlyList<TranscriptSegment> Segments)
{
    /// <summary>Every time multiplied by the factor, e.g. 0.5 when a take is cut to half its length.</summary>
    public MetadataSectionV2 WithTimesScaled(double factor) =>
        new(Segments.Select(s => s with { StartMs = s.StartMs * factor, EndMs = s.EndMs * factor }).ToList());
}

/// <summary>A loaded transcript and the recording it belongs to.</summary>
public sealed record TranscriptContext(string FullPath, string TranscriptContents);

/// <summary>What ClipFit keeps about a recording beside it: importance markers (-1 for none) and a transcript.</summary>
public sealed class RecordingMetadata
{
    public int Version { get; set; } = 1;
    public int ImportantIndex { get; set; } = -1;
    public int ImportantIndex2 { get; set; } = -1;
    public MetadataSectionV2? Transcript { get; set; }
}

/// <summary>Reads and writes a recording's metadata as "&lt;video&gt;.clipfitmeta.json" beside it.</summary>
public sealed class RecordingMetadataStore
{
    private static string PathFor(string videoPath) => videoPath + ".clipfitmeta.json";

    /// <summary>A missing or unreadable file gives empty metadata.</summary>
    public RecordingMetadata Load(string videoPath)
    {
        try
        {
            return File.Exists(PathFor(videoPath))
                ? JsonSerializer.Deserialize<RecordingMetadata>(File.ReadAllText(PathFor(videoPath))) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    public void Save(string videoPath, RecordingMetadata metadata) =>
        File.WriteAllText(PathFor(videoPath), JsonSerializer.Serialize(metadata));
}
