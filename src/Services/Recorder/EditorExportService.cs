using ClipFit.App.Models.Editing;
using ClipFit.App.Models.Recording;
using ClipFit.App.Services.Editing;

namespace ClipFit.App.Services.Recorder;

/// <summary>What the in-window editor has open: one whole take, or a split session merged into one timeline.</summary>
public enum EditorSourceKind
{
    WholeTake,
    MergedSession
}

public sealed record EditorSource(EditorSourceKind Kind, string? SessionKey);

public sealed class EditorExportException(string message) : Exception(message);

public sealed record MergedExportResult(string OutputPath, int? ImportantIndex, int? ImportantIndex2);

/// <summary>
/// Writes the in-window editor's result as a new video beside the recordings: the cut range at the
/// chosen volume, through the project exporter. Failures are EditorExportException.
/// </summary>
public static class EditorExportService
{
    public static Task<string> ExportSingleRecordingAsync(string sourcePath, string saveFolder, EditorCutRange cut, double volumePercent) =>
        Task.Run(() => Export([sourcePath], [VideoProbe.Probe(sourcePath).Duration], saveFolder, cut, volumePercent));

    /// <summary>
    /// The parts are joined into one video. Marker indexes stay as they are when the cut keeps the
    /// whole timeline; any cut drops them, since their positions no longer hold.
    /// </summary>
    public static Task<MergedExportResult> ExportMergedSessionAsync(RecordingSessionInfo session, string saveFolder, EditorCutRange cut,
        double volumePercent, int? important, int? important2, MetadataSectionV2? transcript) => Task.Run(() =>
    {
        var parts = session.ExistingPartsInOrder;
        var output = Export(parts.Select(p => p.FullPath).ToList(), parts.Select(p => p.Duration).ToList(), saveFolder, cut, volumePercent);
        return cut.IsEdited ? new MergedExportResult(output, null, null) : new MergedExportResult(output, important, important2);
    });

    private static string Export(IReadOnlyList<string> paths, IReadOnlyList<TimeSpan> durations, string saveFolder, EditorCutRange cut, double volumePercent)
    {
        if (paths.Count == 0) throw new EditorExportException("The recording has no files left to export.");
        var probe = VideoProbe.Probe(paths[0]);
        var parts = new List<SourcePart>();
        var at = TimeSpan.Zero;
        for (var i = 0; i < paths.Count; i++)
        {
            parts.Add(new SourcePart(paths[i], at, durations[i]));
            at += durations[i];
        }
        var project = new EditProject
        {
            SourcePath = paths[0],
            SourceDuration = at,
            SourceWidth = probe.Width,
            SourceHeight = probe.Height,
            SourceFrameRate = probe.FrameRate,
            SourceHasAudio = probe.HasAudio,
            EmbeddedAudioTrackCount = probe.HasAudio ? probe.AudioStreamCount : 0,
            SourceParts = paths.Count > 1 ? parts : null,
        };
        project.ResetToPartsFullDuration();
        project.LoadSegments([new EditSegment(cut.Start, cut.End)]);
        for (var track = 0; track < project.AudioTracks.Count; track++) project.SetTrackVolume(track, volumePercent / 100);

        var output = Path.Combine(saveFolder, $"{Path.GetFileNameWithoutExtension(paths[0])}_edited_{DateTime.Now:HHmmss}.mp4");
        var result = new VideoExporter().Export(project, new ExportOptions
        {
            OutputPath = output,
            Width = probe.Width,
            Height = probe.Height,
            IncludeAudio = probe.HasAudio,
            // The exporter mixes at these volumes, not the project's.
            AudioTrackVolumes = Enumerable.Range(0, project.AudioTracks.Count).Select(project.EffectiveVolume).ToList(),
        }, CancellationToken.None);
        if (!result.Success) throw new EditorExportException(result.ErrorMessage ?? "The export did not finish.");
        return output;
    }
}
