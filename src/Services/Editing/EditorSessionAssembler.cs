using ClipFit.App.Models;
using ClipFit.App.Models.Editing;
using ClipFit.App.Models.Recording;

namespace ClipFit.App.Services.Editing;

/// <summary>
/// Joins the openable parts of a recording session into one file the editor plays and edits as a
/// single source, through the same exporter the editor's Export uses.
/// </summary>
public static class EditorSessionAssembler
{
    public static async Task<SessionAssemblyResult> AssembleOpenableAsync(IReadOnlyList<RecordingSessionPartInfo> parts, string outputPath)
    {
        if (parts.Count == 0) return new SessionAssemblyResult(false, null);
        VideoProbeResult probe = await Task.Run(() => VideoProbe.Probe(parts[0].FullPath));

        // Parts follow each other without gaps on the joined timeline.
        var sourceParts = new List<SourcePart>();
        TimeSpan total = TimeSpan.Zero;
        foreach (RecordingSessionPartInfo part in parts)
        {
            sourceParts.Add(new SourcePart(part.FullPath, total, part.Duration));
            total += part.Duration;
        }
        var project = new EditProject
        {
            SourcePath = parts[0].FullPath,
            SourceDuration = total,
            SourceWidth = probe.Width,
            SourceHeight = probe.Height,
            SourceFrameRate = probe.FrameRate,
            SourceHasAudio = probe.HasAudio,
            SourceParts = sourceParts,
            EmbeddedAudioTrackCount = probe.AudioStreamCount,
        };
        project.ResetToPartsFullDuration();

        var options = new ExportOptions
        {
            OutputPath = outputPath,
            Width = probe.Width,
            Height = probe.Height,
            Quality = QualityMode.Smart,
            IncludeAudio = probe.HasAudio,
            PreserveAllAudioTracks = true,
            // The joined file is the editor's own working copy, rebuilt on each open.
            OverwriteApproved = true,
        };
        ExportResult result = await Task.Run(() => new VideoExporter().Export(project, options, CancellationToken.None));
        if (!result.Success) Diagnostics.Log($"Session parts couldn't be joined into {outputPath}: {result.ErrorMessage}");
        return new SessionAssemblyResult(result.Success, result.Success ? outputPath : null);
    }
}
