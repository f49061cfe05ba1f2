using System;
using System.IO;
using System.Threading;
using Vortice.Direct3D11;
using ClipFit.App.Models;
using ClipFit.App.Services.Audio;
using ClipFit.App.Services.Capture;
using ClipFit.App.Services.Editing;
using ClipFit.App.Services.Encoding;

namespace ClipFit.App.Services.Recording;

/// <summary>
/// One screen-recording session: takes captured frames, scales them to the encode resolution on the GPU,
/// encodes them to MP4 and optionally records microphone and/or app/system audio. It stops at a target
/// duration, at a safe point before the configured size limit, or when the destination drive runs low on space.
/// </summary>
public sealed partial class RecordingSession : IDisposable
{
    // Minimum free space on the destination drive required to start a new recording.
    internal const long MinFreeDiskBytesToStart = 100L * 1024 * 1024;
    // Below this much free space a running recording is stopped and what was recorded so far is kept.
    private const long MinFreeDiskSafetyFloorBytes = 50L * 1024 * 1024;
    // How often (in recorded seconds) free disk space is checked while recording.
    private const double LowDiskCheckIntervalSeconds = 5d;
    // Quality profile in effect for the current plan.
    private AppQualityProfile _appProfile;

    private readonly RecordingSettings _settings;
    private readonly string _outputPath;
    // true when an audio source (microphone and/or app/system audio) is being captured.
    private readonly bool _includeAudio;
    // true when both microphone and app/system audio are captured as two separate audio tracks.
    private readonly bool _dualAudioTracks;
    private readonly double? _learnedOverheadBytes;
    private readonly double? _learnedMaxTickJumpBytes;
    private readonly double? _learnedMaxFinalizeGrowthBytes;
    private long _previousTickProcessedBytes;
    private long _peakTickJumpBytesThisSession;
    private long _peakFinalizeGrowthBytesThisSession;
    // MP4 video bitrate currently in effect.
    public int? CurrentVideoBitrateBps => _plan?.VideoBitrateBps;
    private readonly object _gpuLock = new object();
    private readonly object _encoderSwapLock = new object();
    private readonly System.Diagnostics.Stopwatch _recordedTime = new();

    public RecordingState State { get; private set; } = RecordingState.Idle;

    public event EventHandler<RecordingProgressEventArgs>? ProgressChanged;
    public event EventHandler<RecordingStoppedEventArgs>? Stopped;
    public event EventHandler? SourceLost;
    public event EventHandler<string>? AudioWarning;
    public event EventHandler<PartSavedEventArgs>? PartSaved;
    // Set when the session had to compromise on quality; null otherwise.
    public string? QualityWarning { get; private set; }
    // Estimated duration for the session's current plan.
    public TimeSpan? EstimatedDuration => _plan?.EstimatedDuration;
    public AppQualityProfile? CurrentAppProfile => _plan is not null ? _appProfile : null;

    // Capture/encode resources; null while not recording.
    private Direct3DDeviceProvider? _deviceProvider;
    private ScreenCaptureSession? _captureSession;
    private Mp4Encoder? _encoder;
    private FrameScaler? _scaler;
    // Audio capture; its samples are written to the encoder under _encoderSwapLock.
    private AudioPipeline? _audioPipeline;
    private volatile bool _audioFailed;
    private ID3D11Texture2D? _latestEncodeFrame;
    private int _captureWidth;
    private int _captureHeight;
    private int _encodeWidth;
    private int _encodeHeight;
    private bool _hasFrame;
    private System.Threading.Timer? _paceTimer;
    private BitratePlan? _plan;
    private bool _disposed;
    // Set once the session is stopping; frame, audio and pace callbacks then do nothing.
    private volatile bool _stopping;
    private int _tickInProgress;
    private long _lastPaceTickStartMs = -1;
    private double _nextDiskCheckElapsedSeconds = LowDiskCheckIntervalSeconds;
    private int _paceIntervalMs;
    // True when live auto-split is in use for this session.
    private bool _autoSplitActive;
    // Number of parts already completed in this session.
    private int _completedPartsCount;

    public RecordingSession(
        RecordingSettings settings,
        string outputPath,
        double? learnedOverheadBytes,
        double? learnedMaxTickJumpBytes = null,
        double? learnedMaxFinalizeGrowthBytes = null)
    {
        // Only Off disables audio; Both means microphone and app/system audio go to two separate
        // tracks.
        _settings = settings;
        _outputPath = outputPath;
        _includeAudio = settings.Audio.Mode != AudioMode.NoAudio;
        _dualAudioTracks = settings.Audio.Mode == AudioMode.Both;
        // Learned values come from earlier sessions; null means there is no history yet, and the
        // size checks then count them as zero.
        _learnedOverheadBytes = learnedOverheadBytes;
        _learnedMaxTickJumpBytes = learnedMaxTickJumpBytes;
        _learnedMaxFinalizeGrowthBytes = learnedMaxFinalizeGrowthBytes;
    }

    private void EnsureEnoughDiskSpaceToStart()
    {
        // When free space can't be determined, the check is skipped rather than blocking the
        // start.
        long? freeBytes = TryGetAvailableFreeBytes(_outputPath);
        if (freeBytes is { } free && free < MinFreeDiskBytesToStart)
        {
            throw new IOException(
                $"Only {free / 1e6:0} MB is free on the destination drive — at least {MinFreeDiskBytesToStart / 1_000_000}" +
                " MB is needed to safely start a recording. Free up space or choose a different save folder.");
        }
    }

    // Free space on the drive that holds the given path, or null when it can't be determined.
    internal static long? TryGetAvailableFreeBytes(string path)
    {
        try
        {
            // GetFullPath first so a relative output path still resolves to a drive root.
            string? root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root)) return null;
            var drive = new DriveInfo(root);
            // A drive that is not ready (for example an empty removable drive) reports "unknown"
            // instead of throwing.
            return drive.IsReady ? drive.AvailableFreeSpace : null;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    private void OnAudioSamplesReady(object? sender, AudioSampleBlockEventArgs e)
    {
        // Checked before taking the lock so late audio callbacks during shutdown don't contend
        // with teardown.
        if (_stopping) return;
        lock (_encoderSwapLock)
        {
            // The encoder can be released while audio is still arriving; under the lock a null
            // encoder means the block is dropped.
            if (_encoder is null) return;
            _encoder.WriteAudioSamples(
                e.Pcm16,
                Math.Max(0, e.SampleTime100ns),
                e.Duration100ns,
                e.StreamIndex);
        }
    }

    private void OnAudioFailed(object? sender, string message)
    {
        // Volatile because this is set from the audio thread and read elsewhere.
        _audioFailed = true;
        Diagnostics.Log("Audio capture failed: " + message);
        AudioWarning?.Invoke(this, message);
    }

    // Largest even-sized (width, height) with the source's aspect ratio that fits the bounding box,
    // never scaling up.
    private static (int Width, int Height) FitWithinBoundingBox(
        int srcWidth,
        int srcHeight,
        (int Width, int Height) box)
    {
        // Unknown source size: the box itself is used as the result.
        if (srcWidth <= 0 || srcHeight <= 0)
            return box;

        // Capping the scale at 1.0 keeps small sources at native size. Example: 1280x720 into a
        // 1920x1080 box stays 1280x720.
        double scale = Math.Min(1.0, Math.Min(
            (double)box.Width / srcWidth,
            (double)box.Height / srcHeight));

        int width = (int)Math.Round(srcWidth * scale);
        int height = (int)Math.Round(srcHeight * scale);
        // Odd sizes are rounded down to even, and the result is at least 2. Example: 1921x1081
        // gives 1920x1080.
        width = Math.Max(2, width - (width % 2));
        height = Math.Max(2, height - (height % 2));
        return (width, height);
    }

    public void Pause()
    {
        if (State != RecordingState.Recording) return;
        // The timer is stopped before the clock so no tick writes a frame with a frozen timestamp
        // that repeats the last one.
        _paceTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        _audioPipeline?.Pause();
        _recordedTime.Stop();
        SetState(RecordingState.Paused);
    }

    public void Resume()
    {
        if (State != RecordingState.Paused) return;
        // Interval in whole ms, at least 1. Example: 60 fps gives 16 ms and 30 fps gives 33 ms.
        int intervalMs = Math.Max(1, 1000 / _settings.FrameRateValue);
        // The recorded-time clock restarts before ticks resume, so the first resumed frame's
        // timestamp continues from the pause point.
        _recordedTime.Start();
        _paceTimer?.Change(intervalMs, intervalMs);
        _audioPipeline?.Resume();
        SetState(RecordingState.Recording);
    }

    public void SetMicrophoneVolume(bool muted, double volume)
    {
        _audioPipeline?.SetMicrophoneVolume(muted, volume);
    }

    public void SetSystemAudioVolume(bool muted, double volume)
    {
        _audioPipeline?.SetSystemAudioVolume(muted, volume);
    }

    public void Stop(StopReason reason)
    {
        StopInternal(reason, null);
    }

    // (Re)allocate the GPU-side latest-frame buffer. Call whenever the encode resolution changes; the
    // buffer is a GPU-only texture the per-frame scaler renders into, and the per-tick encoder uploads
    // from.
    private void EnsureLatestFrameTexture()
    {
        // The old texture is released before replacing it; OnFrameArrived and OnPaceTick skip work
        // while it is null.
        _latestEncodeFrame?.Dispose();
        var texDesc = new Texture2DDescription
        {
            Width = (uint)_encodeWidth,
            Height = (uint)_encodeHeight,
            MipLevels = 1,
            ArraySize = 1,
            Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
            SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.None,
        };
        _latestEncodeFrame = _deviceProvider!.D3DDevice.CreateTexture2D(texDesc);
        // The new texture holds no image yet, so ticks skip encoding until a frame has been
        // rendered into it.
        _hasFrame = false;
    }

    // Copies (or scales) each arriving capture frame into the latest-frame texture under the GPU lock.
    private void OnFrameArrived(object? sender, CapturedFrameEventArgs e)
    {
        if (_stopping || _deviceProvider is null || _latestEncodeFrame is null) return;
        try
        {
            lock (_gpuLock)
            {
                // The scaler is used when the encode size differs from the capture size. Without
                // it, CopySubresourceRegion needs matching sizes.
                if (_scaler is not null)
                    _scaler.Scale(e.Texture, e.Width, e.Height, _latestEncodeFrame);
                else
                    _deviceProvider.D3DContext.CopySubresourceRegion(_latestEncodeFrame, 0, 0, 0, 0, e.Texture, 0);
                _hasFrame = true;
            }
        }
        catch (Exception ex)
        {
            // Exceptions are swallowed here; a lost frame only means the previous frame is encoded
            // again.
            Diagnostics.Log($"OnFrameArrived EXCEPTION: {ex}");
        }
    }

    private void OnPaceTick(object? state)
    {
        long tickNow = Environment.TickCount64;
        if (_lastPaceTickStartMs >= 0)
        {
            long gapMs = tickNow - _lastPaceTickStartMs;
            // A gap counts as a stall at more than three intervals, with a 50 ms floor. Example:
            // at 16 ms the threshold is 50 ms, and at 33 ms it is 99 ms.
            if (gapMs > Math.Max(50, _paceIntervalMs * 3))
            {
                Diagnostics.Log(
                    $"Pace tick stall: gap={gapMs}ms (expected ~{_paceIntervalMs}ms) " +
                    $"elapsed={_recordedTime.Elapsed} " +
                    $"processedBytes={_encoder?.EncodedBytesProcessed}");
            }
        }
        // Stall tracking runs even when stopping, so the gap is measured against every timer
        // firing.
        _lastPaceTickStartMs = tickNow;

        if (_stopping || _encoder is null) return;
        // Skip this tick if the previous one is still running.
        if (Interlocked.CompareExchange(ref _tickInProgress, 1, 0) != 0) return;
        try
        {
            // _encoder can be set to null by a concurrent stop; the snapshot keeps this tick on a
            // single encoder instance.
            Mp4Encoder? encoder = _encoder; // Local snapshot so the whole tick uses the same encoder.
            if (encoder is null) return;

            // Hand the latest GPU-side frame to the encoder under the same lock the frame callback uses.
            lock (_gpuLock)
            {
                if (!_hasFrame || _latestEncodeFrame is null)
                    return;
                // The timestamp is recorded time, not wall time, so paused intervals leave no gap
                // in the video.
                encoder.WriteVideoFrame(_latestEncodeFrame, _encodeWidth, _encodeHeight, _recordedTime.Elapsed.Ticks);
            }

            encoder.RefreshStatistics();

            // Free disk space is only checked every few seconds of recorded time.
            var tickElapsed = _recordedTime.Elapsed;
            long processedBytes = encoder.EncodedBytesProcessed;

            if (tickElapsed.TotalSeconds >= _nextDiskCheckElapsedSeconds)
            {
                // The next check is scheduled from now, not from the previous due time, so a late
                // tick doesn't trigger a burst of checks.
                _nextDiskCheckElapsedSeconds = tickElapsed.TotalSeconds + LowDiskCheckIntervalSeconds;
                long? freeBytes = TryGetAvailableFreeBytes(_outputPath);
                if (freeBytes is { } free && free < MinFreeDiskSafetyFloorBytes)
                {
                    Diagnostics.Log($"Low disk space: {free} bytes free, floor is {MinFreeDiskSafetyFloorBytes} — stopping safely.");
                    // Error is the stop reason, but the message tells the user the partial file
                    // was kept.
                    StopInternal(StopReason.Error, $"Stopped: only {free / 1e6:0} MB remained free on the destination drive. The recording so far was saved.");
                    return;
                }
            }
            // The overhead estimate scales with samples encoded; the learned value refines it when
            // it is available.
            long overheadBytes = SizePredictor.EstimateFinalizationOverheadBytes(_learnedOverheadBytes, encoder.SamplesEncoded);
            long predicted = SizePredictor.PredictFinalBytes(processedBytes, overheadBytes);

            // Track the largest growth of the encoded output between two ticks in this session.
            if (processedBytes > _previousTickProcessedBytes)
            {
                long jump = processedBytes - _previousTickProcessedBytes;
                if (jump > _peakTickJumpBytesThisSession)
                    _peakTickJumpBytesThisSession = jump;
            }
            // Updated every tick, including when bytes did not grow, so the next jump is measured
            // from this tick.
            _previousTickProcessedBytes = processedBytes;

            // Without auto-split, stop early enough that the finished file stays within the size limit:
            // keep back the largest of pipeline lag, not yet encoded samples, learned per-tick growth and
            // finalization growth.
            long? safeStopBytes = null;
            TimeSpan? remaining = null;
            // Auto-split handles the limit by starting new parts, so no safe-stop point is
            // computed here.
            if (!_autoSplitActive && _settings.SizeLimit.MaxBytes is { } maxBytes && _plan is not null)
            {
                long lagBytes = SizePredictor.EstimatePipelineLagBytes(_plan.VideoBitrateBps, _settings.FrameRateValue, _plan.AudioBitrateBps);
                // Unsigned subtraction: this relies on the encoder never reporting more encoded
                // samples than submitted.
                ulong outstandingSamples = encoder.SamplesSubmitted - encoder.SamplesEncoded;
                // Approximate bytes per video frame. Example: 8,000,000 bps at 30 fps gives 33,333
                // bytes.
                long quantum = _plan.VideoBitrateBps / 8L / Math.Max(1, _settings.FrameRateValue);
                long outstanding = SizePredictor.EstimateOutstandingBytes((long)outstandingSamples, processedBytes, encoder.SamplesEncoded, quantum);
                long historicalTopBytes = (long)(_learnedMaxTickJumpBytes ?? 0);
                long historicalFinalizeBytes = Math.Max(_peakFinalizeGrowthBytesThisSession, (long)(_learnedMaxFinalizeGrowthBytes ?? 0));
                // Only the largest single risk is reserved, not their sum.
                long neededMargin = Math.Max(lagBytes, Math.Max(outstanding, Math.Max(historicalTopBytes, historicalFinalizeBytes)));
                long reserveBytes = SizePredictor.ComputeReserveBytes(
                    maxBytes, overheadBytes, neededMargin);
                safeStopBytes = SizePredictor.ComputeSafeStopBytes(maxBytes, reserveBytes);

                double elapsedSeconds = tickElapsed.TotalSeconds;
                // Under one second of data the rate estimate is too noisy, so remaining stays
                // null.
                if (elapsedSeconds >= 1.0)
                {
                    double rateBitsPerSecond = processedBytes * 8.0 / elapsedSeconds;
                    if (rateBitsPerSecond > 0)
                    {
                        // Clamped at 0 so remaining time never goes negative once past the stop
                        // point.
                        long spaceLeftBytes = Math.Max(0, safeStopBytes.Value - processedBytes);
                        remaining = TimeSpan.FromSeconds(spaceLeftBytes * 8.0 / rateBitsPerSecond);
                    }
                }
            }

            ProgressChanged?.Invoke(this, new RecordingProgressEventArgs
            {
                Elapsed = tickElapsed,
                EncodedBytesProcessed = processedBytes,
                PredictedFinalBytes = predicted,
                TargetBytes = _settings.SizeLimit.MaxBytes,
                EstimatedRemaining = remaining,
                PartNumber = _completedPartsCount + 1,
                CompletedPartsCount = _completedPartsCount,
            });

            // The size check comes before the duration check, so when both are hit in the same
            // tick the reason is SizeLimitReached.
            if (safeStopBytes is { } stopAt && processedBytes >= stopAt)
            {
                Diagnostics.Log($"SafeStop reached processedBytes={processedBytes} stopAt={stopAt} " +
                                $"max={_settings.SizeLimit.MaxBytes} reserveNow={(_settings.SizeLimit.MaxBytes is { } maxNow ? maxNow - stopAt : -1)} " +
                                $"samplesSubmitted={encoder.SamplesSubmitted} samplesEncoded={encoder.SamplesEncoded} " +
                                $"outstanding={(long)(encoder.SamplesSubmitted - encoder.SamplesEncoded)}");
                StopInternal(StopReason.SizeLimitReached, null);
                return;
            }

            if (_stopAfter is { } target && tickElapsed >= target)
            {
                StopInternal(StopReason.TargetDurationReached, null);
                return;
            }
        }
        catch (Exception ex)
        {
            // An exception escaping a timer callback would crash the process — stop the session cleanly instead.
            Diagnostics.Log($"OnPaceTick EXCEPTION: {ex}");
            StopInternal(StopReason.Error, ex.Message);
        }
        finally
        {
            // Cleared in finally so an exception or early return never blocks all later ticks.
            _tickInProgress = 0;
        }
    }

    private void ReleaseCaptureResources()
    {
        // The pace timer is disposed first so no new tick starts while the encoder and textures
        // are being released.
        _paceTimer?.Dispose(); _paceTimer = null;
        _captureSession?.Dispose(); _captureSession = null;
        _encoder?.Dispose(); _encoder = null;
        _scaler?.Dispose(); _scaler = null;
        if (_audioPipeline is not null)
        {
            // Handlers are detached before Dispose so no callback reaches a half-released session.
            _audioPipeline.SamplesReady -= OnAudioSamplesReady;
            _audioPipeline.Failed -= OnAudioFailed;
            _audioPipeline.Dispose();
            _audioPipeline = null;
        }
        _latestEncodeFrame?.Dispose(); _latestEncodeFrame = null;
        // The device goes last because the textures, scaler and encoder above were created on it.
        _deviceProvider?.Dispose(); _deviceProvider = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first so a re-entrant Dispose called from a stop handler returns at
        // once.
        _disposed = true;
        // An active session is stopped first so its output is finalized before the resources are
        // released.
        if (State is RecordingState.Recording or RecordingState.Paused)
            StopInternal(StopReason.UserRequested, null);
        ReleaseCaptureResources();
    }

    private void OnSourceLost(object? sender, EventArgs e)
    {
        SourceLost?.Invoke(this, EventArgs.Empty);
    }

    private long GetRecordedTimeTicks()
    {
        return _recordedTime.Elapsed.Ticks;
    }
}
