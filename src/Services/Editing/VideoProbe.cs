using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace ClipFit.App.Services.Editing;

/// <summary>
/// Result of a single probe. AudioStreamCount is zero when HasAudio is false, and at least one when
/// it is true.
/// </summary>
public sealed record VideoProbeResult(
    TimeSpan Duration,
    int Width,
    int Height,
    double FrameRate,
    bool HasAudio,
    int AudioStreamCount = 1
);

public static class VideoProbe
{
    /// <summary>
    /// Throws if the file cannot be opened or has no video stream, since neither the reader
    /// creation nor the first video type lookup is guarded.
    /// </summary>
    public static VideoProbeResult Probe(string path)
    {
        using var attributes = MediaFactory.MFCreateAttributes(1);
        using var reader = MediaFactory.MFCreateSourceReaderFromURL(path, attributes);

        using var videoType = reader.GetCurrentMediaType((int)SourceReaderIndex.FirstVideoStream);
        var frameSize = videoType.GetUInt64(MediaTypeAttributeKeys.FrameSize);
        // MF_MT_FRAME_SIZE packs width in the high 32 bits and height in the low 32 bits, so a
        // 1920x1080 value unpacks to width 1920, height 1080.
        int width = UnpackHigh(frameSize);
        int height = UnpackLow(frameSize);

        var frameRate = videoType.GetUInt64(MediaTypeAttributeKeys.FrameRate);
        int frRate = UnpackHigh(frameRate);
        // The frame rate is a packed numerator/denominator pair, so 30000/1001 gives about 29.97
        // fps. The denominator is clamped to 1 so a zero never divides.
        int frDenom = Math.Max(1, UnpackLow(frameRate));
        double fps = (double)frRate / frDenom;

        var duration = TryGetDuration(reader);
        bool hasAudio = TryHasAudioStream(reader);
        // Streams are only counted when the first audio stream exists, so a video-only file
        // reports zero rather than the counter's floor of one.
        int audioStreamCount = hasAudio ? CountAudioStreams(reader) : 0;

        return new VideoProbeResult(duration, width, height, fps, hasAudio, audioStreamCount);
    }

    /// <summary>
    /// Counts audio streams by enumerating stream indices starting at 0 until
    /// GetCurrentMediaType fails (stream index past the end). A valid audio stream must be
    /// tagged with the Audio major type; streams that are decodable but not audio are still
    /// skipped to avoid miscounting when a container has unusual extra streams.
    /// </summary>
    private static int CountAudioStreams(IMFSourceReader reader)
    {
        int count = 0;
        // Probing stops after eight indices, so streams past index 7 are never counted.
        for (int index = 0; index < 8; index++)
        {
            IMFMediaType? mediaType;
            try
            {
                mediaType = reader.GetCurrentMediaType(index);
            }
            catch (Exception ex) when (ex is COMException or SharpGen.Runtime.SharpGenException)
            {
                break;
            }
            if (mediaType is null) break;

            using (mediaType)
            {
                var majorType = mediaType.GetGUID(MediaTypeAttributeKeys.MajorType);
                if (majorType == MediaTypeGuids.Audio)
                {
                    count++;
                }
                // else: encountered a non-audio stream. Continue probing indices since
                // the container may report interleaved non-audio streams.
            }
        }
        // Floored at one because this only runs after an audio stream was found, even if no index
        // in the probed range matched.
        return Math.Max(1, count);
    }

    private static TimeSpan TryGetDuration(IMFSourceReader reader)
    {
        try
        {
            // MediaSource selects the media source itself (MF_SOURCE_READER_MEDIASOURCE), which is
            // where presentation attributes such as duration live.
            var variant = reader.GetPresentationAttribute(
                SourceReaderIndex.MediaSource,
                PresentationDescriptionAttributeKeys.Duration);
            // The duration is in 100-nanosecond units, the same unit as TimeSpan ticks, so no
            // scaling is needed.
            return TimeSpan.FromTicks(Convert.ToInt64(variant.Value));
        }
        catch (Exception ex) when (ex is COMException or SharpGen.Runtime.SharpGenException)
        {
            // A source that cannot report its duration yields zero instead of failing the whole
            // probe.
            return TimeSpan.Zero;
        }
    }

    private static bool TryHasAudioStream(IMFSourceReader reader)
    {
        try
        {
            using var audio = reader.GetCurrentMediaType((int)SourceReaderIndex.FirstAudioStream);
            return audio is not null;
        }
        catch (Exception ex) when (ex is COMException or SharpGen.Runtime.SharpGenException)
        {
            return false;
        }
    }

    private static int UnpackHigh(ulong packed) => (int)(packed >> 32);
    private static int UnpackLow(ulong packed) => (int)(packed & 0xFFFFFFFF);
}
