/*
 * Encodes two seconds of silent PCM to an .m4a take, then reads it back through a source reader to
 * check the stored duration and file size.
 */
using ClipFit.App.Services.Encoding;
using Vortice.MediaFoundation;

namespace ClipFit.App.Tests;

public class AudioOnlyEncoderTests
{
    [Fact]
    public void Voiceover_take_reads_back_with_the_written_duration()
    {
        var path = Path.Combine(Path.GetTempPath(), $"clipfit_take_{Guid.NewGuid():N}.m4a");
        try
        {
            using (var encoder = new AudioOnlyEncoder(path))
            {
                // Each block is 48,000 × 2 bytes × 2 channels × 0.1 s = 19,200 bytes. Times are in
                // 100 ns units, so 1,000,000 is 100 ms and 20 blocks end at 2 s.
                encoder.Start();
                // 2 s of 48 kHz 16-bit stereo in 100 ms blocks.
                for (int i = 0; i < 20; i++)
                    encoder.WriteSamples(new byte[19_200], i * 1_000_000L, 1_000_000L);
                encoder.Finish();
            }

            using var reader = MediaFactory.MFCreateSourceReaderFromURL(path, null);
            var duration = reader.GetPresentationAttribute(SourceReaderIndex.MediaSource, PresentationDescriptionAttributeKeys.Duration);
            // TimeSpan ticks are also 100 ns, so the duration value converts without scaling.
            Assert.Equal(TimeSpan.FromSeconds(2), TimeSpan.FromTicks(Convert.ToInt64(duration.Value)));
            // The AAC stream's stored size follows its 128 kbps bit rate: 2 s is 32,000 bytes.
            Assert.InRange(new FileInfo(path).Length, 32_000, 34_000);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
