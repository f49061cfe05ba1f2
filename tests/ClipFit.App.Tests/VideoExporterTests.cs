using ClipFit.App.Models.Editing;
using System.Runtime.InteropServices;
using ClipFit.App.Services.Editing;
using ClipFit.App.Services.Recorder;
using Vortice.MediaFoundation;

namespace ClipFit.App.Tests;

public class VideoExporterTests
{
    private static EditProject CutAndTrimmed(string source)
    {
        var project = new EditProject
        {
            SourcePath = source,
            SourceDuration = TimeSpan.FromSeconds(6),
            SourceWidth = SyntheticMedia.Width,
            SourceHeight = SyntheticMedia.Height,
            SourceFrameRate = SyntheticMedia.Fps,
            SourceHasAudio = true,
        };
        project.ResetToFullDuration();
        // Cut out 2 s..3 s, trim the end to 5.5 s: 4.5 s remain.
        project.SplitAt(TimeSpan.FromSeconds(2));
        project.SplitAt(TimeSpan.FromSeconds(3));
        project.RemoveSegment(project.Segments[1]);
        project.SetTrimEnd(TimeSpan.FromSeconds(5.5));
        return project;
    }

    private static ExportOptions Options(string output, long? maxBytes = null) => new()
    {
        OutputPath = output,
        Width = SyntheticMedia.Width,
        Height = SyntheticMedia.Height,
        IncludeAudio = true,
        MaxBytes = maxBytes,
    };

    [Fact]
    public void Export_of_a_cut_and_trimmed_project_probes_with_the_edited_duration()
    {
        using var media = new SyntheticMedia();
        var project = CutAndTrimmed(media.Recording("source.mp4", 6));
        var output = Path.Combine(media.Folder, "edited.mp4");

        var result = new VideoExporter().Export(project, Options(output), CancellationToken.None);

        Assert.True(result.Success, result.ErrorMessage);
        var probe = VideoProbe.Probe(output);
        Assert.Equal(project.EditedDuration.TotalSeconds, probe.Duration.TotalSeconds, 2);
        Assert.Equal((SyntheticMedia.Width, SyntheticMedia.Height, true), (probe.Width, probe.Height, probe.HasAudio));
    }

    [Fact]
    public void Export_keeps_an_existing_destination_and_leaves_no_oversize_file()
    {
        using var media = new SyntheticMedia();
        var project = CutAndTrimmed(media.Recording("source.mp4", 6));
        var existing = Path.Combine(media.Folder, "existing.mp4");
        File.WriteAllText(existing, "keep me");

        var unapproved = new VideoExporter().Export(project, Options(existing), CancellationToken.None);
        // Even the minimum bit rates overshoot a 100 kB limit for 4.5 s.
        var oversize = new VideoExporter().Export(project, Options(Path.Combine(media.Folder, "small.mp4"), 100_000), CancellationToken.None);

        Assert.True(unapproved.DestinationExists);
        Assert.Equal("keep me", File.ReadAllText(existing));
        Assert.True(oversize.ExceededSizeLimit);
        Assert.Equal(new[] { "existing.mp4", "source.mp4" }, Directory.GetFiles(media.Folder).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task Trim_editor_save_at_volume_zero_writes_silent_audio()
    {
        using var media = new SyntheticMedia();
        var source = media.Recording("take.mp4", 2);
        var whole = new EditorCutRange(TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));

        var output = await EditorExportService.ExportSingleRecordingAsync(source, media.Folder, whole, volumePercent: 0);

        using var reader = MediaFactory.MFCreateSourceReaderFromURL(output, null);
        using var pcm = MediaFactory.MFCreateMediaType();
        pcm.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
        pcm.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
        reader.SetCurrentMediaType((int)SourceReaderIndex.FirstAudioStream, pcm);
        var decoded = new List<byte>();
        while (reader.ReadSample((int)SourceReaderIndex.FirstAudioStream, SourceReaderControlFlag.None, out _, out _, out _) is { } sample)
        {
            using var buffer = sample.ConvertToContiguousBuffer();
            buffer.Lock(out var data, out _, out var length);
            var bytes = new byte[length];
            Marshal.Copy(data, bytes, 0, length);
            buffer.Unlock();
            decoded.AddRange(bytes);
            sample.Dispose();
        }
        Assert.NotEmpty(decoded);
        Assert.All(decoded, b => Assert.Equal(0, b));
    }
}
