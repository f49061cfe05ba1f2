using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ClipFit.App.Services.Audio;

/// <summary>
/// One WASAPI capture: loopback of a playback endpoint (system audio) or a microphone. Captured
/// data is buffered and read back through <see cref="Output"/> as 48 kHz stereo float, whatever
/// the device's own mix format, with <see cref="Volume"/> applied.
/// </summary>
public sealed class AudioCaptureSource : IDisposable
{
    private const int SampleRate = 48_000;

    private readonly WasapiCapture _capture;
    private readonly BufferedWaveProvider _buffer;
    private readonly VolumeSampleProvider _volume;
    private int _firstSampleRaised;
    private bool _disposed;

    /// <summary>Raised with a message when the capture stops on an error (device removed, in use, ...).</summary>
    public event EventHandler<string>? Failed;
    /// <summary>Raised once, on the capture thread, when the first non-empty block arrives.</summary>
    public event EventHandler? FirstSampleCaptured;

    /// <summary>
    /// 48 kHz stereo float. Reads never block: they return only what has been captured, and the
    /// pumps pad the rest with silence.
    /// </summary>
    public ISampleProvider Output => _volume;

    public float Volume
    {
        get => _volume.Volume;
        set => _volume.Volume = value;
    }

    public AudioCaptureSource(MMDevice device, bool isLoopback)
    {
        _capture = isLoopback ? new WasapiLoopbackCapture(device) : new WasapiCapture(device);
        // The shared-mode mix format, as plain float/PCM (the sample converters refuse the
        // extensible form); the chain below brings it to 48 kHz stereo.
        _buffer = new BufferedWaveProvider(_capture.WaveFormat.AsStandardWaveFormat())
        {
            ReadFully = false,
            // A stalled reader drops the newest audio rather than failing the capture thread.
            DiscardOnBufferOverflow = true,
        };

        ISampleProvider samples = _buffer.ToSampleProvider();
        samples = samples.WaveFormat.Channels switch
        {
            1 => new MonoToStereoSampleProvider(samples),
            2 => samples,
            // Surround endpoints: the front left and right channels are kept.
            _ => new MultiplexingSampleProvider(new[] { samples }, 2),
        };
        if (samples.WaveFormat.SampleRate != SampleRate)
            samples = new WdlResamplingSampleProvider(samples, SampleRate);
        _volume = new VolumeSampleProvider(samples);

        _capture.DataAvailable += OnDataAvailable;
        _capture.RecordingStopped += OnRecordingStopped;
    }

    public void Start()
    {
        // StopRecording returns before the capture thread has ended; a quick pause/resume waits
        // for it, since StartRecording throws while the previous run is still stopping.
        var waitUntil = Environment.TickCount64 + 1000;
        while (_capture.CaptureState == CaptureState.Stopping && Environment.TickCount64 < waitUntil)
            Thread.Sleep(5);
        if (_capture.CaptureState != CaptureState.Stopped)
            return;
        // Audio left over from before a pause would otherwise be stamped after it.
        _buffer.ClearBuffer();
        _capture.StartRecording();
    }

    public void Stop()
    {
        if (_capture.CaptureState is CaptureState.Starting or CaptureState.Capturing)
            _capture.StopRecording();
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded <= 0)
            return;
        _buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
        if (Interlocked.Exchange(ref _firstSampleRaised, 1) == 0)
            FirstSampleCaptured?.Invoke(this, EventArgs.Empty);
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // A plain stop (pause, end of recording) carries no exception and is not a failure.
        if (e.Exception is { } ex && !_disposed)
            Failed?.Invoke(this, ex.Message);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _capture.DataAvailable -= OnDataAvailable;
        Stop();
        _capture.Dispose();
    }
}
