/*
 * Encodes raw BGRA video frames and 16-bit PCM audio into an H.264/AAC file through a Media
 * Foundation sink writer. The constructor starts Media Foundation, creates the writer for the
 * output path and registers a video stream plus, optionally, one or two audio streams, each with
 * an encoded output type and a matching uncompressed input type. Callers then call Start, push
 * samples through the write methods with timestamps in 100-nanosecond units, and call Finish to
 * finalize the file; writes before Start or after Finish are silently dropped. Dispose finalizes
 * if still started, releases the writer and balances the MFStartup call.
 */
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace ClipFit.App.Services.Editing;

public sealed class ExportEncoder : IDisposable
{
    /// <summary>
    /// Both this value and the key below are set as an attribute on the video output type rather
    /// than through a separate codec interface.
    /// </summary>
    private const uint RateControlModeCbr = 0u;
    private static readonly Guid CodecApiCommonRateControlMode = new("1C0608E9-370C-4710-8A58-CB6181C42423");

    private IMFSinkWriter? _sinkWriter;
    /// <summary>
    /// True only between a successful Start and Finish; it gates every write.
    /// </summary>
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// Records whether an MFShutdown is owed, so Dispose only balances a startup that actually
    /// succeeded.
    /// </summary>
    private bool _mfStarted;

    public long EncodedBytesProcessed { get; private set; }
    /// <summary>
    /// Shared by both write methods and Finish, so video and audio samples never reach the writer
    /// concurrently.
    /// </summary>
    private readonly object _writeLock = new();

    /// <summary>
    /// -1 means the stream was never added; the audio writer returns early on a negative index.
    /// </summary>
    private int _videoStreamIndex = -1;
    private int _audioStreamIndex = -1;
    /// <summary>
    /// Set only when includeAudio and dualAudioTracks are both true.
    /// </summary>
    private int _audioStreamIndex2 = -1;

    public ExportEncoder(
        string outputPath,
        int width,
        int height,
        int frameRate,
        int videoBitrateBps,
        bool includeAudio,
        int audioBitrateBps,
        bool dualAudioTracks = false)
    {
        // Called before the try, so a failed startup throws straight out without running Dispose
        // or MFShutdown.
        MediaFactory.MFStartup(false).CheckError();
        _mfStarted = true;

        try
        {
            // Disable the sink writer's throttling so back-pressure from the writer itself is the
            // only flow control on the pumping thread.
            using (var attrs = MediaFactory.MFCreateAttributes(1))
            {
                attrs.Set(SinkWriterAttributeKeys.DisableThrottling, true);
                // With no byte stream passed, the writer opens the file at outputPath itself and
                // chooses the container from the path's extension.
                _sinkWriter = MediaFactory.MFCreateSinkWriterFromURL(outputPath, null, attrs);
            }

            // Pin the H.264 encoder to CBR; the codec API rate-control key is set by its GUID.
            using var videoOut = MediaFactory.MFCreateMediaType();
            videoOut.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            videoOut.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
            videoOut.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)videoBitrateBps);
            videoOut.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            // Width goes in the high 32 bits and height in the low, e.g. Pack(1920, 1080).
            videoOut.Set(MediaTypeAttributeKeys.FrameSize, Pack(width, height));
            // Frame rate is a numerator/denominator pair, here frameRate/1, e.g. 30/1.
            videoOut.Set(MediaTypeAttributeKeys.FrameRate, Pack(frameRate, 1));
            videoOut.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
            videoOut.Set(CodecApiCommonRateControlMode, RateControlModeCbr);
            // The returned index is what SetInputMediaType and WriteVideoFrame address this stream
            // by.
            _videoStreamIndex = _sinkWriter.AddStream(videoOut);

            using var videoIn = MediaFactory.MFCreateMediaType();
            videoIn.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            // Each buffer passed to WriteVideoFrame must hold width*height*4 bytes, e.g.
            // 1920*1080*4 = 8,294,400.
            videoIn.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Argb32);
            videoIn.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            videoIn.Set(MediaTypeAttributeKeys.FrameSize, Pack(width, height));
            videoIn.Set(MediaTypeAttributeKeys.FrameRate, Pack(frameRate, 1));
            videoIn.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
            // The writer connects this input type to the H.264 output type; a pairing it cannot
            // connect fails here and reaches the catch below.
            _sinkWriter.SetInputMediaType(_videoStreamIndex, videoIn, null);

            if (includeAudio)
            {
                using var audioOut = MediaFactory.MFCreateMediaType();
                audioOut.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                audioOut.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Aac);
                audioOut.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
                audioOut.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, 48000u);
                audioOut.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
                audioOut.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)audioBitrateBps);
                // The AAC encoder takes its rate from the bytes-per-second attribute alone.
                audioOut.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)(audioBitrateBps / 8));
                _audioStreamIndex = _sinkWriter.AddStream(audioOut);

                using var audioIn = MediaFactory.MFCreateMediaType();
                audioIn.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                audioIn.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
                audioIn.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
                audioIn.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, 48000u);
                audioIn.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
                // Rate, channels and bit depth match the AAC output, so the writer only encodes;
                // one stereo sample frame is 4 bytes, so 10 ms is 480 frames = 1,920 bytes.
                _sinkWriter.SetInputMediaType(_audioStreamIndex, audioIn, null);

                if (dualAudioTracks)
                {
                    // Second audio track: a separate AAC stream with the same format as the first.
                    using var audioOut2 = MediaFactory.MFCreateMediaType();
                    audioOut2.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                    audioOut2.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Aac);
                    audioOut2.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
                    audioOut2.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, 48000u);
                    audioOut2.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
                    audioOut2.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)audioBitrateBps);
                    audioOut2.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)(audioBitrateBps / 8));
                    // Only reachable through WriteAudioSamples with trackIndex 1.
                    _audioStreamIndex2 = _sinkWriter.AddStream(audioOut2);

                    using var audioIn2 = MediaFactory.MFCreateMediaType();
                    audioIn2.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                    audioIn2.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
                    audioIn2.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
                    audioIn2.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, 48000u);
                    audioIn2.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
                    _sinkWriter.SetInputMediaType(_audioStreamIndex2, audioIn2, null);
                }
            }
        }
        catch
        {
            // Release the MFStartup reference and the partially configured writer.
            Dispose();
            // Rethrows the original exception after cleanup; Finish inside Dispose is a no-op here
            // because _started is still false.
            throw;
        }
    }

    /// <summary>
    /// The cast to uint before widening keeps a value from sign-extending into the other half.
    /// </summary>
    private static ulong Pack(int high, int low) => ((ulong)(uint)high << 32) | (uint)low;

    public void Start()
    {
        // Must be called once after construction and before any write; the null-forgiving operator
        // relies on the constructor having either set the writer or thrown.
        _sinkWriter!.BeginWriting();
        // Set only after BeginWriting returns, so a failing BeginWriting leaves writes disabled.
        _started = true;
    }

    public void WriteVideoFrame(byte[] bgraData, long sampleTime100ns, long sampleDuration100ns)
    {
        // Writes from video and audio threads are serialised, and Finish takes the same lock so it
        // never runs during a write; the started check sits under it too.
        lock (_writeLock)
        {
            if (!_started || _sinkWriter is null)
            {
                return;
            }

            using var buffer = MediaFactory.MFCreateMemoryBuffer(bgraData.Length);
            buffer.Lock(out var ptr, out _, out _);
            // The frame is copied into a fresh native buffer, so the caller may reuse bgraData
            // once this returns.
            Marshal.Copy(bgraData, 0, ptr, bgraData.Length);
            buffer.Unlock();
            // A new memory buffer reports zero valid bytes until CurrentLength is set.
            buffer.CurrentLength = bgraData.Length;

            using var sample = MediaFactory.MFCreateSample();
            sample.AddBuffer(buffer);
            // At 30 fps a frame lasts 10,000,000/30 ≈ 333,333 units and frame n starts near
            // n*333,333.
            sample.SampleTime = sampleTime100ns;
            sample.SampleDuration = sampleDuration100ns;

            _sinkWriter.WriteSample(_videoStreamIndex, sample);
        }
    }

    public void WriteAudioSamples(byte[] pcmData, long sampleTime100ns, long sampleDuration100ns)
    {
        // Always targets the first audio stream.
        WriteAudioSamples(pcmData, sampleTime100ns, sampleDuration100ns, 0);
    }

    public void WriteAudioSamples(byte[] pcmData, long sampleTime100ns, long sampleDuration100ns, int trackIndex)
    {
        // trackIndex 1 selects the second stream and any other value selects the first; the
        // indices change only in the constructor, so this is read outside the lock.
        var streamIndex = trackIndex == 1 ? _audioStreamIndex2 : _audioStreamIndex;
        lock (_writeLock)
        {
            // Drops empty buffers and writes to a stream that was never added, such as track 1
            // without dualAudioTracks.
            if (!_started || _sinkWriter is null || streamIndex < 0 || pcmData.Length == 0)
            {
                return;
            }

            using var buffer = MediaFactory.MFCreateMemoryBuffer(pcmData.Length);
            buffer.Lock(out var ptr, out _, out _);
            Marshal.Copy(pcmData, 0, ptr, pcmData.Length);
            buffer.Unlock();
            buffer.CurrentLength = pcmData.Length;

            using var sample = MediaFactory.MFCreateSample();
            sample.AddBuffer(buffer);
            sample.SampleTime = sampleTime100ns;
            sample.SampleDuration = sampleDuration100ns;

            _sinkWriter.WriteSample(streamIndex, sample);
        }
    }

    public void Finish()
    {
        lock (_writeLock)
        {
            // After the first call _started is false, so repeated calls do nothing and later
            // writes are dropped.
            if (_started && _sinkWriter is not null)
            {
                // Flushes the encoders and completes the file, so it has to follow the last write.
                _sinkWriter.Finalize();
                _started = false;
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so a repeated call returns immediately, including one after the constructor's
        // own cleanup.
        _disposed = true;
        try
        {
            Finish();
        }
        catch (Exception ex) when (ex is COMException or SharpGen.Runtime.SharpGenException)
        {
            // Finalizing a failed writer may throw; disposal continues regardless.
        }

        _sinkWriter?.Dispose();
        if (_mfStarted)
        {
            // Runs after the writer is released and only when startup succeeded, keeping MFStartup
            // and MFShutdown paired.
            MediaFactory.MFShutdown();
            _mfStarted = false;
        }
    }
}
