/*
 * Encodes raw 48 kHz 16-bit stereo PCM into an AAC audio file through a Media Foundation sink
 * writer. The constructor starts Media Foundation and sets up the writer with an AAC output stream
 * and a matching PCM input type. If setup fails, it disposes and rethrows. WriteSamples has no
 * effect until Start is called, and Finish finalizes the file. Dispose calls Finish itself, then
 * releases the writer and shuts Media Foundation down. One lock serializes WriteSamples with
 * Finish, and within a session each written timestamp is later than the one before.
 */
using Vortice.MediaFoundation;

namespace ClipFit.App.Services.Encoding;

/// <summary>
/// Media Foundation Sink Writer with only an audio stream (AAC in .m4a),
/// fed with raw 48 kHz 16-bit stereo PCM.
/// </summary>
public sealed class AudioOnlyEncoder : IDisposable
{
    /// <summary>
    /// Guards the started flag, the writer and the timestamp cursor, which WriteSamples and Finish
    /// share.
    /// </summary>
    private readonly object _writeLock = new();

    private IMFSinkWriter? _sinkWriter;
    private int _audioStreamIndex = -1;
    /// <summary>
    /// Earliest timestamp the next sample may carry, one tick past the last one written; Start
    /// resets it to zero.
    /// </summary>
    private long _nextAudioSampleTime100ns;
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// Set only after MFStartup succeeds, so Dispose calls MFShutdown once to balance it.
    /// </summary>
    private bool _mfStarted;

    public string OutputPath { get; }

    public AudioOnlyEncoder(string outputPath, int audioBitrateBps = 128000)
    {
        OutputPath = outputPath;

        // Must run before any writer object is created; if CheckError throws, _mfStarted stays
        // false.
        MediaFactory.MFStartup().CheckError();
        _mfStarted = true;

        try
        {
            SetUpSinkWriter(audioBitrateBps);
        }
        catch
        {
            // The caller never gets an instance to dispose, so this releases a partly built writer
            // and shuts Media Foundation down; Finish does nothing here because _started is still
            // false.
            Dispose();
            throw;
        }
    }

    private void SetUpSinkWriter(int audioBitrateBps)
    {
        using var attributes = MediaFactory.MFCreateAttributes(1);
        // With throttling disabled, WriteSample does not block waiting for the encoder to catch
        // up.
        attributes.Set(SinkWriterAttributeKeys.DisableThrottling, true);

        _sinkWriter = MediaFactory.MFCreateSinkWriterFromURL(OutputPath, null, attributes);

        using (var audioOut = MediaFactory.MFCreateMediaType())
        {
            audioOut.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
            audioOut.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Aac);
            audioOut.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
            audioOut.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, 48_000u);
            audioOut.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
            // At the default of 128000 bps, the bytes-per-second value below is 16000.
            audioOut.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)audioBitrateBps);
            // The AAC encoder takes its rate from the bytes-per-second attribute alone.
            audioOut.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)(audioBitrateBps / 8));

            // Every later SetInputMediaType and WriteSample uses this index; it stays -1 if
            // AddStream throws, and WriteSamples checks for that.
            _audioStreamIndex = _sinkWriter.AddStream(audioOut);
        }

        using var audioIn = MediaFactory.MFCreateMediaType();
        audioIn.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
        audioIn.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
        audioIn.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
        audioIn.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, 48_000u);
        audioIn.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);

        // The rate, channels and bit depth match the output stream, so the writer only changes the
        // encoding from PCM to AAC.
        _sinkWriter.SetInputMediaType(_audioStreamIndex, audioIn, null);
    }

    public void Start()
    {
        if (_sinkWriter is null)
        {
            throw new InvalidOperationException("Encoder is not initialized.");
        }

        // Valid only after setup succeeded; the cursor resets so a new session's timestamps can
        // start at zero.
        _sinkWriter.BeginWriting();
        _started = true;
        _nextAudioSampleTime100ns = 0;
    }

    public void WriteSamples(byte[] pcmData, long sampleTime100ns, long sampleDuration100ns)
    {
        lock (_writeLock)
        {
            // Samples arriving before Start or after Finish are dropped silently rather than
            // throwing; checked under the lock so a Finish on another thread can't slip in between.
            if (!_started || _sinkWriter is null || _audioStreamIndex < 0)
            {
                return;
            }

            using var mediaBuffer = MediaFactory.MFCreateMemoryBuffer(pcmData.Length);
            mediaBuffer.Lock(out IntPtr pDest, out _, out _);
            System.Runtime.InteropServices.Marshal.Copy(pcmData, 0, pDest, pcmData.Length);
            mediaBuffer.Unlock();
            // A new buffer reports zero valid bytes until this is set, and the sample would then
            // carry no audio.
            mediaBuffer.CurrentLength = pcmData.Length;

            // This stops timestamps from repeating or going backwards; for example, two calls at
            // 1000 are written at 1000 and then 1001.
            long ts = Math.Max(sampleTime100ns, _nextAudioSampleTime100ns);

            using var sample = MediaFactory.MFCreateSample();
            sample.AddBuffer(mediaBuffer);
            sample.SampleTime = ts;
            sample.SampleDuration = sampleDuration100ns;

            _sinkWriter.WriteSample(_audioStreamIndex, sample);
            _nextAudioSampleTime100ns = ts + 1;
        }
    }

    public void Finish()
    {
        lock (_writeLock)
        {
            if (_started && _sinkWriter is not null)
            {
                // Finalize flushes the encoder and completes the file; after it, the writer
                // accepts no more samples.
                _sinkWriter.Finalize();
                // Cleared under the lock, where WriteSamples checks it, so no sample is written
                // after Finalize.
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

        // Set before cleanup, so a repeated Dispose returns at once even if a later step throws.
        _disposed = true;

        try
        {
            Finish();
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or SharpGen.Runtime.SharpGenException)
        {
            // Encoder output may already be finalized during shutdown.
        }

        // Released after Finish, so the file is finalized before the writer goes away.
        _sinkWriter?.Dispose();

        if (_mfStarted)
        {
            MediaFactory.MFShutdown();
            _mfStarted = false;
        }
    }
}
