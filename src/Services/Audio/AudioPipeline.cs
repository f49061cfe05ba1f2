using ClipFit.App.Models;
using NAudio.Wave;

namespace ClipFit.App.Services.Audio;

/// <summary>
/// One PCM block from the per-track audio, tagged with its track index.
/// Track 0 = system audio (or the only track in single-stream modes),
/// track 1 = microphone (only produced in "Both" mode, where it is a separate
/// track). Pcm16 is a reused buffer — consume synchronously.
/// </summary>
public sealed class AudioSampleBlockEventArgs : EventArgs
{
    public required byte[] Pcm16 { get; init; }
    public required long SampleTime100ns { get; init; }
    public required long Duration100ns { get; init; }
    /// <summary>0 = system/single-track audio, 1 = microphone (dual-track mode only).</summary>
    public int StreamIndex { get; init; }
}

/// <summary>
/// Thrown when a user-selected capture endpoint could not be used. Carries the
/// endpoint role and id so callers can offer a system-default fallback.
/// </summary>
public sealed class AudioDeviceUnavailableException : Exception
{
    public string Role { get; }
    public string DeviceId { get; }

    public AudioDeviceUnavailableException(string role, string deviceId)
        : base($"The selected {role} device is no longer available.")
    {
        Role = role;
        DeviceId = deviceId;
    }
}

/// <summary>
/// Owns the audio half of a capture pipeline: one WASAPI loopback source for
/// system audio and/or one microphone source, depending on the audio mode.
///
/// A 20 ms pump timer reads one full 20 ms quantum per pass from each source, so the
/// encoder always gets uniform blocks. In single-track modes the one active source is
/// emitted as track 0; in "Both" mode the sources are emitted as separate tracks
/// (system = track 0, mic = track 1) so the editor can keep them independent. Shortfalls
/// are filled with explicit zeros, and blocks are stamped from the caller's elapsed-time
/// clock (in 100 ns) — never a device clock.
/// </summary>
public sealed class AudioPipeline : IDisposable
{
    private const int SampleRate = 48_000;
    private const int Channels = 2;
    /// <summary>
    /// 48000 Hz * 0.02 s = 960 frames per channel.
    /// </summary>
    private const int QuantumFrames = 960; // 20 ms
    /// <summary>
    /// 20 ms in 100 ns units: 0.02 * 10_000_000 = 200_000.
    /// </summary>
    private const long QuantumDuration100ns = 200_000; // 20 ms

    private readonly Func<long> _getElapsedTicks100ns;
    private AudioCaptureSource? _systemSource;
    private AudioCaptureSource? _micSource;
    private readonly bool _dualTrackMode;
    private System.Threading.Timer? _pumpTimer;
    // Serialises pump passes (a late pass waits for the one still running) and lets Pause, Stop
    // and Dispose wait out a running pass; _pumping turns away a pass that was already queued.
    private readonly object _pumpLock = new();
    private bool _pumping;
    private bool _disposed;

    public event EventHandler<AudioSampleBlockEventArgs>? SamplesReady;
    public event EventHandler<string>? Failed;

    public AudioPipeline(AudioSettings settings, Func<long> getElapsedTicks100ns)
    {
        _getElapsedTicks100ns = getElapsedTicks100ns;

        if (settings.Mode.CapturesSystemAudio())
        {
            var playback = AudioDeviceCatalog.TryResolveDevice(
                NAudio.CoreAudioApi.DataFlow.Render,
                settings.PlaybackDeviceId,
                out var playbackSelectionWasStale);
            if (playback is null)
            {
                // A stale saved id becomes AudioDeviceUnavailableException so the caller can offer
                // the default; having no device at all is a plain InvalidOperationException.
                throw playbackSelectionWasStale
                    ? new AudioDeviceUnavailableException("playback", settings.PlaybackDeviceId!)
                    : new InvalidOperationException("No playback device is available for system audio capture.");
            }

            // Muted maps to volume 0 rather than stopping the source, so the track keeps emitting
            // silent blocks and stays continuous.
            _systemSource = new AudioCaptureSource(playback, isLoopback: true)
            {
                Volume = settings.SystemAudioMuted ? 0f : (float)settings.SystemAudioVolume,
            };
            _systemSource.Failed += (_, msg) => Failed?.Invoke(this, "System audio capture failed: " + msg);
        }

        if (settings.Mode.CapturesMicrophone())
        {
            var mic = AudioDeviceCatalog.TryResolveDevice(
                NAudio.CoreAudioApi.DataFlow.Capture,
                settings.MicrophoneDeviceId,
                out var micSelectionWasStale);
            if (mic is null)
            {
                throw micSelectionWasStale
                    ? new AudioDeviceUnavailableException("microphone", settings.MicrophoneDeviceId!)
                    : new InvalidOperationException("No microphone is available.");
            }

            _micSource = new AudioCaptureSource(mic, isLoopback: false)
            {
                Volume = settings.MicrophoneMuted ? 0f : (float)settings.MicrophoneVolume,
            };
            _micSource.Failed += (_, msg) => Failed?.Invoke(this, "Microphone capture failed: " + msg);
        }

        // Only true when both sources exist; this decides whether the mic goes to track 1 or track
        // 0.
        _dualTrackMode = _systemSource is not null && _micSource is not null;
    }

    public void Start()
    {
        _systemSource?.Start();
        _micSource?.Start();
        // Sources start before the timer so the first pass has a chance to find buffered data.
        _pumping = true;
        _pumpTimer = new System.Threading.Timer(OnPumpTick, null, dueTime: 20, period: 20);
    }

    public void Pause()
    {
        // The timer is halted, and a running pass finished, before the sources stop, so no pass
        // reads from a stopping source.
        HaltPump();
        _systemSource?.Stop();
        _micSource?.Stop();
    }

    public void Resume()
    {
        _systemSource?.Start();
        _micSource?.Start();
        lock (_pumpLock)
            _pumping = true;
        _pumpTimer?.Change(dueTime: 20, period: 20);
    }

    public void Stop()
    {
        HaltPump();
        _systemSource?.Stop();
        _micSource?.Stop();
    }

    private void HaltPump()
    {
        lock (_pumpLock)
        {
            _pumping = false;
            _pumpTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }

    public void SetMicrophoneVolume(bool muted, double volume)
        => SetVolume(_micSource, muted, volume);

    public void SetSystemAudioVolume(bool muted, double volume)
        => SetVolume(_systemSource, muted, volume);

    private static void SetVolume(AudioCaptureSource? source, bool muted, double volume)
    {
        if (source is not null)
            source.Volume = muted ? 0f : (float)volume;
    }

    private void OnPumpTick(object? state)
    {
        lock (_pumpLock)
        {
            if (!_pumping)
                return;
            try
            {
                var nowTicks = _getElapsedTicks100ns();
                // The block covers the *previous* 20 ms of elapsed time, timed back from now.
                var blockStart = Math.Max(0L, nowTicks - QuantumDuration100ns);

                if (_dualTrackMode)
                {
                    // Keep sources independent: one provider per track, system first.
                    ReadAndDispatch(_systemSource!.Output, streamIndex: 0, sampleTime: blockStart);
                    // Both tracks share the same blockStart so they stay aligned in time.
                    ReadAndDispatch(_micSource!.Output, streamIndex: 1, sampleTime: blockStart);
                }
                else
                {
                    // Outside dual mode at most one source exists; whichever it is goes out as track
                    // 0.
                    ISampleProvider? single = _systemSource?.Output ?? _micSource?.Output;
                    if (single is not null)
                        ReadAndDispatch(single, streamIndex: 0, sampleTime: blockStart);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed because an escape from a timer callback would
                // end the process; that pass's blocks are lost.
                Diagnostics.Log($"AudioPipeline.OnPumpTick EXCEPTION: {ex}");
            }
        }
    }

    private void ReadAndDispatch(ISampleProvider provider, int streamIndex, long sampleTime)
    {
        // Reads at most one quantum: 960 frames * 2 channels = 1920 floats.
        int read = provider.Read(_readBuffer, 0, _readBuffer.Length);

        // Pad any shortfall with silence.
        for (int i = read; i < _readBuffer.Length; i++)
            _readBuffer[i] = 0f;

        // Float to 16-bit little-endian PCM; 1.0 maps to 32767 and -1.0 to -32767, with
        // out-of-range input clamped first.
        for (int i = 0; i < _readBuffer.Length; i++)
        {
            var s = (short)(Math.Clamp(_readBuffer[i], -1f, 1f) * 32767f);
            _pcmBuffer[i * 2] = (byte)(s & 0xFF);
            _pcmBuffer[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
        }

        // The same _pcmBuffer goes out on every event, and in dual mode the mic pass overwrites
        // the system block, so handlers must copy before returning.
        SamplesReady?.Invoke(this, new AudioSampleBlockEventArgs
        {
            Pcm16 = _pcmBuffer,
            SampleTime100ns = sampleTime,
            Duration100ns = QuantumDuration100ns,
            StreamIndex = streamIndex,
        });
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        HaltPump();
        _pumpTimer?.Dispose();
        _pumpTimer = null;
        _systemSource?.Dispose();
        _micSource?.Dispose();
    }

    private readonly float[] _readBuffer = new float[QuantumFrames * Channels];
    /// <summary>
    /// 1920 samples * 2 bytes = 3840 bytes per block.
    /// </summary>
    private readonly byte[] _pcmBuffer = new byte[QuantumFrames * Channels * sizeof(short)];
}
