/*
 * Encodes Direct3D 11 textures and 16-bit PCM into an MP4 file through a Media Foundation sink
 * writer: H.264 video fed as ARGB32 frames, plus zero, one or two AAC tracks at 48 kHz stereo. The
 * constructor starts Media Foundation, binds a DXGI device manager to the caller's device and
 * declares every stream, and Start must then be called before any write. Writes made before Start
 * or after Finish are dropped silently. The write methods and Finish share one lock, and each
 * stream keeps a cursor that forces its timestamps to rise strictly. RefreshStatistics polls byte
 * and sample counts, and Dispose finalizes the file, releases the writer and shuts Media
 * Foundation down.
 */
using System;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.MediaFoundation;
using SampleDescription = Vortice.DXGI.SampleDescription;
using CpuAccessFlags = Vortice.Direct3D11.CpuAccessFlags;
using BindFlags = Vortice.Direct3D11.BindFlags;
using ResourceOptionFlags = Vortice.Direct3D11.ResourceOptionFlags;
using ResourceUsage = Vortice.Direct3D11.ResourceUsage;

namespace ClipFit.App.Services.Encoding;

public sealed class Mp4Encoder : IDisposable
{
    /// <summary>
    /// The caller's device. It is used for the per-frame copy and handed to the device manager, and
    /// Dispose does not release it.
    /// </summary>
    private readonly ID3D11Device _device;
    private IMFSinkWriter? _sinkWriter;
    private IMFDXGIDeviceManager? _dxgiDeviceManager;
    private readonly object _writeLock = new();
    /// <summary>
    /// Indices returned by AddStream. -1 marks a stream that was never added, and WriteAudioSamples
    /// and RefreshStatistics test for that before using one.
    /// </summary>
    private int _videoStreamIndex = -1;
    private int _audioStreamIndex = -1;
    private int _audioStreamIndex2 = -1;
    /// <summary>
    /// One frame's length in 100-ns units, e.g. 10,000,000 / 30 = 333,333 at 30 fps. It is used
    /// only as the duration of the first video sample.
    /// </summary>
    private long _frameDuration100ns;
    /// <summary>
    /// Earliest time the next video sample may take, always one tick past the last one written.
    /// </summary>
    private long _nextSampleTime100ns;
    /// <summary>
    /// Time of the last video sample written, from which each later sample's duration is taken.
    /// </summary>
    private long _lastWrittenSampleTime100ns;
    /// <summary>
    /// Per-track counterparts of _nextSampleTime100ns, so the two audio tracks clamp independently.
    /// </summary>
    private long _nextAudioSampleTime100ns;
    private long _nextAudioSampleTime100ns2;
    /// <summary>
    /// Set by Start and cleared by Finish. Every write method checks it under the lock.
    /// </summary>
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// Lets Dispose call MFShutdown at most once, and only after a successful MFStartup.
    /// </summary>
    private bool _mfStarted;

    /// <summary>
    /// Set only by RefreshStatistics, as sums over every added stream.
    /// </summary>
    public long EncodedBytesProcessed { get; private set; }
    public ulong SamplesEncoded { get; private set; }
    /// <summary>
    /// Counts every video and audio sample handed to WriteSample, whether or not the encoder has
    /// processed it yet.
    /// </summary>
    public ulong SamplesSubmitted { get; private set; }
    public string OutputPath { get; }

    /// <summary>
    /// Signature of the native IMFSinkWriter::GetStatistics, invoked through the vtable in
    /// TryGetStatistics.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetStatisticsNative(nint self, int streamIndex, ref SinkWriterStatistics stats);

    /// <summary>
    /// If setup throws after MFStartup, Dispose releases whatever was created and calls MFShutdown
    /// before the exception propagates.
    /// </summary>
    public Mp4Encoder(ID3D11Device device, string outputPath, int width, int height, int frameRate, int videoBitrateBps, bool includeAudio, int audioBitrateBps, bool dualAudioTracks = false)
    {
        _device = device;
        OutputPath = outputPath;

        // Must come before any Media Foundation object is created. It is paired with MFShutdown in
        // Dispose.
        MediaFactory.MFStartup(false).CheckError();
        _mfStarted = true;

        try
        {
            SetUpDeviceManager();
            SetUpSinkWriter(width, height, frameRate, videoBitrateBps, includeAudio, audioBitrateBps, dualAudioTracks);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private void SetUpDeviceManager()
    {
        _dxgiDeviceManager = MediaFactory.MFCreateDXGIDeviceManager();
        // Binds the caller's device so the sink writer can accept GPU surface buffers instead of
        // system-memory copies.
        _dxgiDeviceManager.ResetDevice(_device).CheckError();
    }

    private void SetUpSinkWriter(int width, int height, int frameRate, int videoBitrateBps, bool includeAudio, int audioBitrateBps, bool dualAudioTracks = false)
    {
        using IMFAttributes attributes = MediaFactory.MFCreateAttributes(2);
        // With throttling off, WriteSample does not block to wait for the encoder to catch up with
        // incoming samples.
        attributes.Set(SinkWriterAttributeKeys.DisableThrottling, true);
        attributes.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u);
        attributes.Set(SinkWriterAttributeKeys.D3DManager, _dxgiDeviceManager!);

        _sinkWriter = MediaFactory.MFCreateSinkWriterFromURL(OutputPath, null, attributes);

        // The output type is what gets stored in the file and the input type is what this class
        // delivers. The sink writer bridges the two with an encoder.
        using (IMFMediaType videoOutputType = MediaFactory.MFCreateMediaType())
        {
            videoOutputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            videoOutputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
            videoOutputType.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)videoBitrateBps);
            videoOutputType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            SetFrameSize(videoOutputType, width, height);
            SetFrameRate(videoOutputType, frameRate, 1);
            SetPixelAspectRatio(videoOutputType, 1, 1);
            _videoStreamIndex = _sinkWriter.AddStream(videoOutputType);
        }

        using (IMFMediaType videoInputType = MediaFactory.MFCreateMediaType())
        {
            videoInputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            // ARGB32 matches the B8G8R8A8 textures built in WriteVideoFrame.
            videoInputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Argb32);
            videoInputType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            SetFrameSize(videoInputType, width, height);
            SetFrameRate(videoInputType, frameRate, 1);
            SetPixelAspectRatio(videoInputType, 1, 1);
            _sinkWriter.SetInputMediaType(_videoStreamIndex, videoInputType, null);
        }

        // With includeAudio false, both audio indices stay -1, so every WriteAudioSamples call is
        // ignored.
        if (includeAudio)
        {
            using (IMFMediaType audioOutputType = MediaFactory.MFCreateMediaType())
            {
                audioOutputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                audioOutputType.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Aac);
                audioOutputType.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
                audioOutputType.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, 48000u);
                audioOutputType.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
                audioOutputType.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)audioBitrateBps);
                // The AAC encoder takes its rate from the bytes-per-second attribute alone.
                audioOutputType.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)(audioBitrateBps / 8));
                _audioStreamIndex = _sinkWriter.AddStream(audioOutputType);
            }

            using (IMFMediaType audioInputType = MediaFactory.MFCreateMediaType())
            {
                audioInputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                // Callers must supply interleaved 16-bit stereo at 48 kHz: 4 bytes per sample
                // frame, so one second is 192,000 bytes.
                audioInputType.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
                audioInputType.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
                audioInputType.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, 48000u);
                audioInputType.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
                _sinkWriter.SetInputMediaType(_audioStreamIndex, audioInputType, null);

                // Add second audio stream if dual tracks requested
                if (dualAudioTracks)
                {
                    // This branch is reachable only when includeAudio is true, so dualAudioTracks
                    // alone adds no audio. The second track repeats the first track's settings
                    // exactly.
                    using (IMFMediaType audioOutputType2 = MediaFactory.MFCreateMediaType())
                    {
                        audioOutputType2.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                        audioOutputType2.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Aac);
                        audioOutputType2.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
                        audioOutputType2.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, 48000u);
                        audioOutputType2.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
                        audioOutputType2.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)audioBitrateBps);
                        audioOutputType2.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)(audioBitrateBps / 8));
                        _audioStreamIndex2 = _sinkWriter.AddStream(audioOutputType2);
                    }

                    using (IMFMediaType audioInputType2 = MediaFactory.MFCreateMediaType())
                    {
                        audioInputType2.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                        audioInputType2.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
                        audioInputType2.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
                        audioInputType2.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, 48000u);
                        audioInputType2.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
                        _sinkWriter.SetInputMediaType(_audioStreamIndex2, audioInputType2, null);
                    }
                }
            }
        }

        // Math.Max keeps a zero or negative frameRate from dividing by zero by treating it as 1,
        // which gives 10,000,000.
        _frameDuration100ns = 10_000_000L / Math.Max(1, frameRate);
    }

    private static void SetFrameSize(IMFMediaType type, int width, int height) =>
        type.Set(MediaTypeAttributeKeys.FrameSize, Pack(width, height));

    private static void SetFrameRate(IMFMediaType type, int numerator, int denominator) =>
        type.Set(MediaTypeAttributeKeys.FrameRate, Pack(numerator, denominator));

    private static void SetPixelAspectRatio(IMFMediaType type, int numerator, int denominator) =>
        type.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(numerator, denominator));

    /// <summary>
    /// Puts high in the upper 32 bits and low in the lower 32, e.g. 1920x1080 becomes
    /// 0x00000780_00000438. The uint cast keeps a negative int from sign-extending over the high
    /// half.
    /// </summary>
    private static ulong Pack(int high, int low) =>
        ((ulong)(uint)high << 32) | (uint)low;

    /// <summary>
    /// Throws if setup never produced a writer. It resets every timestamp cursor to zero, so each
    /// stream starts at time 0.
    /// </summary>
    public void Start()
    {
        if (_sinkWriter is null)
            throw new InvalidOperationException("Encoder is not initialized.");
        _sinkWriter.BeginWriting();
        _started = true;
        _nextSampleTime100ns = 0;
        _lastWrittenSampleTime100ns = 0;
        _nextAudioSampleTime100ns = 0;
        _nextAudioSampleTime100ns2 = 0;
    }

    public void WriteVideoFrame(ID3D11Texture2D frameTexture, int width, int height, long sampleTime100ns)
    {
        lock (_writeLock)
        {
            // Checked under the lock Finish takes, so no frame is written after Finalize.
            if (!_started || _sinkWriter is null) return;

            // A new render target for each frame, so the sample refers to its own copy and not to
            // the caller's texture.
            Texture2DDescription desc = new()
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = ResourceOptionFlags.None
            };

            using ID3D11Texture2D frame = _device.CreateTexture2D(desc);
            // Copies all of subresource 0, so frameTexture is expected to match the width, height
            // and format described above.
            _device.ImmediateContext.CopySubresourceRegion(frame, 0, 0, 0, 0, frameTexture, 0, null);

            using IMFMediaBuffer buffer = MediaFactory.MFCreateDXGISurfaceBuffer(typeof(ID3D11Texture2D).GUID, frame, 0, false);

            // Marks how many bytes are valid, at 4 bytes per BGRA pixel, e.g. 1280x720 gives
            // 3,686,400.
            buffer.CurrentLength = width * height * 4;

            // Clamps to the cursor so times never repeat or go back. For example, two frames both
            // stamped 0 get times 0 and 1.
            long sampleTime = Math.Max(sampleTime100ns, _nextSampleTime100ns);
            // The cursor is 0 only before the first write, because each write leaves it at least
            // 1. So only the first sample gets one frame length. Each later sample spans back to
            // the previous one, e.g. 0 then 333,333 gives a duration of 333,333, and at least 1.
            long sampleDuration = _nextSampleTime100ns == 0
                ? _frameDuration100ns
                : Math.Max(1, sampleTime - _lastWrittenSampleTime100ns);

            using IMFSample sample = MediaFactory.MFCreateSample();
            sample.AddBuffer(buffer);
            sample.SampleTime = sampleTime;
            sample.SampleDuration = sampleDuration;

            _sinkWriter.WriteSample(_videoStreamIndex, sample);
            _lastWrittenSampleTime100ns = sampleTime;
            // The +1 forces the next frame to be strictly later, even if the caller passes the
            // same time again.
            _nextSampleTime100ns = sampleTime + 1;
            SamplesSubmitted++;
        }
    }

    public void WriteAudioSamples(byte[] pcmData, long sampleTime100ns, long sampleDuration100ns, int trackIndex = 0)
    {
        // Any nonzero trackIndex selects the second stream. When that stream was never added, its
        // index is -1 and the write is skipped.
        int streamIdx = trackIndex == 0 ? _audioStreamIndex : _audioStreamIndex2;

        lock (_writeLock)
        {
            if (!_started || _sinkWriter is null || streamIdx < 0) return;

            using IMFMediaBuffer buffer = MediaFactory.MFCreateMemoryBuffer(pcmData.Length);
            // The buffer must be unlocked before its length is set and it is added to a sample.
            buffer.Lock(out nint ptr, out _, out _);
            Marshal.Copy(pcmData, 0, ptr, pcmData.Length);
            buffer.Unlock();
            buffer.CurrentLength = pcmData.Length;

            long nextTime = trackIndex == 0 ? _nextAudioSampleTime100ns : _nextAudioSampleTime100ns2;
            // Same clamp as video, but against this track's own cursor. The caller's duration is
            // used unchanged.
            long sampleTime = Math.Max(sampleTime100ns, nextTime);
            using IMFSample sample = MediaFactory.MFCreateSample();
            sample.AddBuffer(buffer);
            sample.SampleTime = sampleTime;
            sample.SampleDuration = sampleDuration100ns;

            _sinkWriter.WriteSample(streamIdx, sample);
            if (trackIndex == 0)
                _nextAudioSampleTime100ns = sampleTime + 1;
            else
                _nextAudioSampleTime100ns2 = sampleTime + 1;
            SamplesSubmitted++;
        }
    }

    /// <summary>
    /// Replaces both totals only when every added stream reports successfully. COM and SharpGen
    /// errors are swallowed, which leaves the previous totals in place.
    /// </summary>
    public void RefreshStatistics()
    {
        if (_sinkWriter is null)
            return;

        try
        {
            long totalBytes = 0;
            ulong totalSamples = 0;

            // Any failed query returns before the totals are set, so partial sums never replace
            // them.
            if (TryGetStatistics(_videoStreamIndex, out SinkWriterStatistics videoStats))
            {
                totalBytes += (long)videoStats.ByteCountProcessed;
                totalSamples += videoStats.NumSamplesProcessed;
            }
            else
                return;

            if (_audioStreamIndex >= 0 && TryGetStatistics(_audioStreamIndex, out SinkWriterStatistics audioStats))
            {
                totalBytes += (long)audioStats.ByteCountProcessed;
                totalSamples += audioStats.NumSamplesProcessed;
            }
            else if (_audioStreamIndex >= 0)
                return;

            if (_audioStreamIndex2 >= 0 && TryGetStatistics(_audioStreamIndex2, out SinkWriterStatistics audioStats2))
            {
                totalBytes += (long)audioStats2.ByteCountProcessed;
                totalSamples += audioStats2.NumSamplesProcessed;
            }
            else if (_audioStreamIndex2 >= 0)
                return;

            EncodedBytesProcessed = totalBytes;
            SamplesEncoded = totalSamples;
        }
        catch (Exception ex) when (ex is COMException or SharpGen.Runtime.SharpGenException) { }
    }

    /// <summary>
    /// Calls IMFSinkWriter::GetStatistics by raw vtable slot 13: the three IUnknown methods come
    /// first, then AddStream through GetServiceForStream. Cb must hold the struct size before the
    /// call. Any non-negative HRESULT counts as success.
    /// </summary>
    private bool TryGetStatistics(int streamIndex, out SinkWriterStatistics stats)
    {
        stats = new SinkWriterStatistics { Cb = Marshal.SizeOf<SinkWriterStatistics>() };

        nint ptr = _sinkWriter!.NativePointer;
        nint vtbl = Marshal.ReadIntPtr(ptr, 0);
        nint vtblEntry = Marshal.ReadIntPtr(vtbl, 13 * IntPtr.Size);

        var getStatsDelegate = Marshal.GetDelegateForFunctionPointer<GetStatisticsNative>(vtblEntry);
        return getStatsDelegate(ptr, streamIndex, ref stats) >= 0;
    }

    /// <summary>
    /// Finalize completes the file. Taking the lock lets a write in progress finish first, and any
    /// later write sees _started false and returns. The method does nothing if Start was never
    /// called or Finish already ran.
    /// </summary>
    public void Finish()
    {
        lock (_writeLock)
        {
            if (!_started || _sinkWriter is null)
                return;

            _sinkWriter.Finalize();
            _started = false;
        }
    }

    /// <summary>
    /// Can be called repeatedly. Errors from Finish are swallowed so that the writer, the device
    /// manager and Media Foundation are still released.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        try
        {
            Finish();
        }
        catch (Exception ex) when (ex is COMException or SharpGen.Runtime.SharpGenException)
        {
        }

        _sinkWriter?.Dispose();
        _dxgiDeviceManager?.Dispose();

        if (_mfStarted)
        {
            MediaFactory.MFShutdown();
            _mfStarted = false;
        }
    }
}
