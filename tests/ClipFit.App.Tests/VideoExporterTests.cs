/*
 * End-to-end export tests on synthetic media. A cut and trimmed project exports at its edited
 * length. An existing destination is kept and an oversize result is not left on disk. A silent
 * source gives its audio share to video. The AAC encoder's output size follows its bit rate. With
 * every track kept, a voiceover is mixed into the first track, and zero volume in the trim editor
 * yields silent PCM. DecodedAudio reads the first audio stream back through Media Foundation's
 * source reader to check sound.
 */
using ClipFit.App.Models.Editing;
using System.Runtime.InteropServices;
using ClipFit.App.Services.Editing;
using ClipFit.App.Services.Encoding;
using ClipFit.App.Services.Recorder;
using Vortice.MediaFoundation;

namespace ClipFit.App.Tests;

public class VideoExporterTests
{
    /// <summary>
    /// hasAudio false marks the project silent even though the synthetic file still holds an audio
    /// stream, which is how the budget test gets a silent source.
    /// </summary>
    private static EditProject CutAndTrimmed(string source, bool hasAudio = true)
    {
        var project = new EditProject
        {
            SourcePath = source,
            SourceDuration = TimeSpan.FromSeconds(6),
            SourceWidth = SyntheticMedia.Width,
            SourceHeight = SyntheticMedia.Height,
            SourceFrameRate = SyntheticMedia.Fps,
            SourceHasAudio = hasAudio,
        };
        // Starts from one segment covering the full 6 s, which the two splits then divide.
        project.ResetToFullDuration();
        // Cut out 2 s..3 s, trim the end to 5.5 s: 4.5 s remain.
        project.SplitAt(TimeSpan.FromSeconds(2));
        project.SplitAt(TimeSpan.FromSeconds(3));
        // After the splits the segments are 0-2, 2-3 and 3-6 s, so index 1 is the 2-3 s piece
        // being removed.
        project.RemoveSegment(project.Segments[1]);
        // The trim shortens the last segment from 3-6 s to 3-5.5 s, giving 2 + 2.5 s.
        project.SetTrimEnd(TimeSpan.FromSeconds(5.5));
        return project;
    }

    /// <summary>
    /// A null maxBytes leaves the export without a size limit. Output size always matches the
    /// synthetic source, so no scaling is involved.
    /// </summary>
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
        // Durations must agree to two decimal places, so the cut and trim show up in the file
        // itself and not only in the project's figures.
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

        // Exporting over an existing file without approval must report DestinationExists and leave
        // its "keep me" content alone.
        var unapproved = new VideoExporter().Export(project, Options(existing), CancellationToken.None);
        // Even the minimum bit rates overshoot a 100 kB limit for 4.5 s.
        var oversize = new VideoExporter().Export(project, Options(Path.Combine(media.Folder, "small.mp4"), 100_000), CancellationToken.None);

        Assert.True(unapproved.DestinationExists);
        Assert.Equal("keep me", File.ReadAllText(existing));
        Assert.True(oversize.ExceededSizeLimit);
        // Only the source and the protected file remain: the oversize small.mp4 was removed and no
        // temporary output was left.
        Assert.Equal(new[] { "existing.mp4", "source.mp4" }, Directory.GetFiles(media.Folder).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void Export_of_a_silent_source_under_a_size_limit_spends_the_audio_share_on_video()
    {
        using var media = new SyntheticMedia();
        var project = CutAndTrimmed(media.Recording("source.mp4", 6), hasAudio: false);

        // The budget test depends on SourceHasAudio being false, since the synthetic source file
        // itself still has audio.
        var result = new VideoExporter().Export(project, Options(Path.Combine(media.Folder, "fit.mp4"), 1_000_000), CancellationToken.None);

        Assert.True(result.Success, result.ErrorMessage);
        // The whole budget, (1,000,000 - 60,000 overhead) * 0.93 headroom, goes to the video stream.
        Assert.InRange(result.FinalBytes, 874_200, 1_000_000);
    }

    [Fact]
    public void Export_encoder_stores_audio_at_its_bit_rate()
    {
        using var media = new SyntheticMedia();
        var path = Path.Combine(media.Folder, "audio.mp4");
        // The encoder is created with a video rate, but no frames are written, so only audio
        // reaches the file.
        using (var encoder = new ExportEncoder(path, SyntheticMedia.Width, SyntheticMedia.Height, SyntheticMedia.Fps, 2_000_000, true, 128_000))
        {
            encoder.Start();
            for (int i = 0; i < 20; i++)
                encoder.WriteAudioSamples(new byte[19_200], i * 1_000_000L, 1_000_000L);
            encoder.Finish();
        }

        // No frames, so the file is 2 s of the AAC stream at 128 kbps: 32,000 bytes.
        Assert.InRange(new FileInfo(path).Length, 32_000, 34_000);
    }

    [Fact]
    public void Export_keeping_both_tracks_mixes_the_voiceover_into_the_first()
    {
        using var media = new SyntheticMedia();
        const int w = SyntheticMedia.Width, h = SyntheticMedia.Height;
        // A silent source with two audio tracks, and a 1 s take of constant narration.
        var source = Path.Combine(media.Folder, "two-tracks.mp4");
        // dualAudioTracks makes the file carry two audio tracks, and the last argument of
        // WriteAudioSamples picks the track, 0 or 1. Every byte written is zero, so the source is
        // black and silent on both tracks.
        using (var encoder = new ExportEncoder(source, w, h, SyntheticMedia.Fps, 2_000_000, true, 128_000, dualAudioTracks: true))
        {
            encoder.Start();
            for (int i = 0; i < 20; i++)
            {
                encoder.WriteVideoFrame(new byte[w * h * 4], i * 1_000_000L, 1_000_000L);
                encoder.WriteAudioSamples(new byte[19_200], i * 1_000_000L, 1_000_000L, 0);
                encoder.WriteAudioSamples(new byte[19_200], i * 1_000_000L, 1_000_000L, 1);
            }
            encoder.Finish();
        }
        using (var take = new AudioOnlyEncoder(Path.Combine(media.Folder, "take.m4a")))
        {
            take.Start();
            for (int i = 0; i < 10; i++)
                take.WriteSamples(Enumerable.Repeat((byte)0x10, 19_200).ToArray(), i * 1_000_000L, 1_000_000L);
            take.Finish();
        }
        var project = new EditProject
        {
            SourcePath = source,
            SourceDuration = TimeSpan.FromSeconds(2),
            SourceWidth = w,
            SourceHeight = h,
            SourceFrameRate = SyntheticMedia.Fps,
            SourceHasAudio = true,
            EmbeddedAudioTrackCount = 2,
        };
        project.ResetToFullDuration();
        // The take is named by file name only and is found through VoiceoverAssetsDirectory in the
        // export options.
        project.AppendVoiceoverTake(VoiceoverTake.Create("take.m4a", TimeSpan.Zero, TimeSpan.FromSeconds(1)));
        var output = Path.Combine(media.Folder, "both.mp4");

        var result = new VideoExporter().Export(project, new ExportOptions
        {
            OutputPath = output,
            Width = w,
            Height = h,
            IncludeAudio = true,
            PreserveAllAudioTracks = true,
            VoiceoverAssetsDirectory = media.Folder,
        }, CancellationToken.None);

        Assert.True(result.Success, result.ErrorMessage);
        // Both source tracks are all zero, so any nonzero byte decoded from the first track shows
        // the take was mixed into it.
        Assert.Contains(DecodedAudio(output), b => b != 0);
    }

    [Fact]
    public async Task Trim_editor_save_at_volume_zero_writes_silent_audio()
    {
        using var media = new SyntheticMedia();
        var source = media.Recording("take.mp4", 2);
        // The range spans the whole 2 s recording, so only the volume differs from a plain copy.
        var whole = new EditorCutRange(TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));

        var output = await EditorExportService.ExportSingleRecordingAsync(source, media.Folder, whole, volumePercent: 0);

        var decoded = DecodedAudio(output);
        Assert.NotEmpty(decoded);
        // NotEmpty first shows the audio stream survived, so all-zero bytes mean the volume
        // silenced it rather than dropping it.
        Assert.All(decoded, b => Assert.Equal(0, b));
    }

    /// <summary>The first audio track of a file, decoded to PCM.</summary>
    private static List<byte> DecodedAudio(string output)
    {
        // Setting PCM as the current type on the first audio stream makes the reader decode the
        // AAC. The loop ends at the first call that returns no sample, as happens at end of
        // stream.
        using var reader = MediaFactory.MFCreateSourceReaderFromURL(output, null);
        using var pcm = MediaFactory.MFCreateMediaType();
        pcm.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
        pcm.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
        reader.SetCurrentMediaType((int)SourceReaderIndex.FirstAudioStream, pcm);
        var decoded = new List<byte>();
        while (reader.ReadSample((int)SourceReaderIndex.FirstAudioStream, SourceReaderControlFlag.None, out _, out _, out _) is { } sample)
        {
            using var buffer = sample.ConvertToContiguousBuffer();
            // The locked pointer is only valid until Unlock, so the bytes are copied out first,
            // and each sample is disposed to release its native memory.
            buffer.Lock(out var data, out _, out var length);
            var bytes = new byte[length];
            Marshal.Copy(data, bytes, 0, length);
            buffer.Unlock();
            decoded.AddRange(bytes);
            sample.Dispose();
        }
        return decoded;
    }
}
