using ClipFit.App.Services.Encoding;
using NAudio.CoreAudioApi;

namespace ClipFit.App.Services.Audio;

/// <summary>Returned from <see cref="VoiceoverRecorder.Stop"/> once the MP4 has been finalized.</summary>
public sealed class VoiceoverRecordingResult
{
    public required TimeSpan Duration { get; init; }
}

/// <summary>
/// Records a short microphone voice-over take into its own audio-only MP4 (see
/// <see cref="AudioOnlyEncoder"/>). Just the microphone, with no frame source and no size limit.
/// </summary>
/// <remarks>
/// <para>
/// Uses <see cref="AudioCaptureSource"/> directly (rather than <see cref="AudioPipeline"/>) with the
/// same 20 ms / (48000 * 0.02) = 960-frame pump cadence. Sample times start at 0 and advance by one
/// quantum per pump pass.
/// </para>
/// <para>
/// <see cref="Stop"/> stops the pump timer, stops the capture source, then calls
/// <see cref="AudioOnlyEncoder.Finish"/> — all on the caller's thread.
/// </para>
/// </remarks>
public sealed class VoiceoverRecorder : IDisposable
{
    private const int SampleRate = 48_000;
    private const int Channels = 2;
    private const int QuantumFrames = 960; // 20 ms
    private const long QuantumDuration100ns = 200_000; // 20 ms

    private AudioCaptureSource? _source;
    private AudioOnlyEncoder? _encoder;
    private System.Threading.Timer? _pumpTimer;
    // Held by each pump pass and by Stop while it halts the pump, so Stop waits out a running pass.
    private readonly object _pumpLock = new();
    private TaskCompletionSource<bool>? _firstSampleTcs;
    private long _writtenDuration100ns;
    private bool _disposed;

    public event EventHandler<string>? Failed;

    /// <summary>
    /// True from a successful <see cref="StartAsync"/> until <see cref="Stop"/>.
    /// </summary>
    public bool IsRecording { get; private set; }

    /// <summary>
    /// Starts the capture source, opens the encoder, starts the pump, and waits (briefly, bounded)
    /// for the first real microphone sample to arrive before returning. Throws if the capture source
    /// itself fails to open.
    /// </summary>
    public async Task StartAsync(MMDevice device, string tempOutputPath)
    {
        if (IsRecording)
            throw new InvalidOperationException("A voiceover take is already recording.");

        // Timestamps restart at 0 for every take and are independent of wall-clock time.
        _writtenDuration100ns = 0;

        // A recorder used for another take releases the previous take's capture, encoder and timer.
        _pumpTimer?.Dispose();
        _source?.Dispose();
        _encoder?.Dispose();

        _source = new AudioCaptureSource(device, isLoopback: false);
        _source.Failed += (_, msg) => Failed?.Invoke(this, msg);

        // Register the first-sample signal *before* starting capture, so a callback that fires
        // immediately after Start() is never missed.
        _firstSampleTcs = new TaskCompletionSource<bool>();
        // The handler is attached before Start so an early first-sample event still completes the
        // task.
        _source.FirstSampleCaptured += OnFirstSampleCaptured;

        // 128_000 is passed as the encoder's bitrate argument.
        _encoder = new AudioOnlyEncoder(tempOutputPath, 128_000);
        // The encoder is started before the source and pump so the first WriteSamples call has an
        // open file.
        _encoder.Start();
        _source.Start();
        IsRecording = true;

        _pumpTimer = new System.Threading.Timer(OnPumpTick, null, dueTime: 20, period: 20);

        // Wait up to 5 s for the first real data. A timeout is not an error — the pump is
        // already running, so the take simply starts with whatever it reads.
        var firstSampleDelay = Task.Delay(TimeSpan.FromSeconds(5));
        var firstSampleTask = _firstSampleTcs.Task;
        // After 5 s without data the method returns normally; only a failure to open throws.
        if (await Task.WhenAny(firstSampleTask, firstSampleDelay) != firstSampleTask)
            Diagnostics.Log("VoiceoverRecorder: no microphone data arrived within 5s of starting — proceeding anyway, take may be silent at its start.");
    }

    private void OnFirstSampleCaptured(object? sender, EventArgs e)
        => _firstSampleTcs?.TrySetResult(true);

    private readonly float[] _readBuffer = new float[QuantumFrames * Channels];
    private readonly byte[] _pcmBuffer = new byte[QuantumFrames * Channels * sizeof(short)];

    private void OnPumpTick(object? state)
    {
        lock (_pumpLock)
        {
            // A pass queued before Stop halted the pump finds the take stopped and writes nothing.
            if (_source is null || _encoder is null || !IsRecording)
                return;

            try
            {
                int read = _source.Output.Read(_readBuffer, 0, _readBuffer.Length);
                for (int i = read; i < _readBuffer.Length; i++)
                    _readBuffer[i] = 0f;

                for (int i = 0; i < _readBuffer.Length; i++)
                {
                    var s = (short)(Math.Clamp(_readBuffer[i], -1f, 1f) * 32767f);
                    _pcmBuffer[i * 2] = (byte)(s & 0xFF);
                    _pcmBuffer[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
                }

                // Each pass writes exactly 20 ms, so duration counts pump passes, not captured audio;
                // a stalled device still yields silent time.
                _encoder.WriteSamples(_pcmBuffer, _writtenDuration100ns, QuantumDuration100ns);
                _writtenDuration100ns += QuantumDuration100ns;
            }
            catch (Exception ex)
            {
                // Not rethrown, since an escape from a timer callback would end the process; a failed
                // pass does not advance _writtenDuration100ns, so no gap is stamped. Failed tells the
                // caller, which stops the take and keeps what was written.
                Diagnostics.Log($"VoiceoverRecorder.OnPumpTick EXCEPTION: {ex}");
                Failed?.Invoke(this, ex.Message);
            }
        }
    }

    /// <summary>
    /// Stops capture, finalizes the MP4, and returns the total take duration
    /// (<c>_writtenDuration100ns</c>). Synchronous — see the class remarks.
    /// </summary>
    public VoiceoverRecordingResult Stop()
    {
        // Order matters: the pump stops first, and a running pass finishes, so no WriteSamples
        // call races Finish.
        lock (_pumpLock)
        {
            _pumpTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            IsRecording = false;
        }
        _source?.Stop();
        _encoder?.Finish();
        // 100 ns units equal TimeSpan ticks, so no conversion is needed; e.g. 250 passes give
        // 50_000_000 ticks = 5 s.
        return new VoiceoverRecordingResult { Duration = TimeSpan.FromTicks(_writtenDuration100ns) };
    }

    /// <summary>
    /// <see cref="Stop"/> off the caller's thread, so finalizing the MP4 doesn't block the UI;
    /// null when the take holds no audio at all.
    /// </summary>
    public async Task<VoiceoverRecordingResult?> StopAsync()
    {
        var result = await Task.Run(Stop);
        return result.Duration > TimeSpan.Zero ? result : null;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        _pumpTimer?.Dispose();
        _pumpTimer = null;
        if (_source is not null)
            _source.FirstSampleCaptured -= OnFirstSampleCaptured;
        _source?.Dispose();
        _encoder?.Dispose();
    }
}
