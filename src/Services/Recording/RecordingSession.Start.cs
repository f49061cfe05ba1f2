using System.IO;
using System.Threading;
using ClipFit.App.Models;
using ClipFit.App.Services.Audio;
using ClipFit.App.Services.Capture;
using ClipFit.App.Services.Encoding;
using Windows.Graphics.Capture;

namespace ClipFit.App.Services.Recording;

// Start and stop of a session: the other half holds the per-frame, per-tick and audio paths.
public sealed partial class RecordingSession
{
    private readonly object _stopLock = new();
    // The target duration, or the session maximum when that is shorter; null records until stopped.
    private TimeSpan? _stopAfter;

    /// <summary>Raised on every state change, from whichever thread made it.</summary>
    public event EventHandler? StateChanged;

    /// <summary>The quality the session started with, for the recorder's in-recording labels.</summary>
    public QualityMode CurrentQualityMode { get; set; }

    /// <summary>The captured window's process; Smart quality takes its bitrate profile from it.</summary>
    public string? ProcessName { get; init; }
    public string? CurrentQualityProfileLabel { get; set; }

    /// <summary>
    /// Captures <paramref name="item"/> into the output file: sizes the encode frame to the
    /// resolution box, plans the bitrate, then starts the encoder, the capture, the audio and the
    /// pace timer. <paramref name="sessionMaximum"/> caps the recording's length on top of the
    /// target duration. On failure everything started is released and the state is Failed.
    /// </summary>
    public async Task StartAsync(GraphicsCaptureItem item, TimeSpan? sessionMaximum = null)
    {
        if (State != RecordingState.Idle)
            throw new InvalidOperationException("This recording session has already been started.");
        SetState(RecordingState.Starting);
        try
        {
            EnsureEnoughDiskSpaceToStart();
            // Device, encoder and audio set-up take a while; the caller's (UI) thread stays free.
            await Task.Run(() => StartCore(item));
            TimeSpan? target = _settings.TargetDuration.Duration;
            _stopAfter = sessionMaximum is { } cap && !(target < cap) ? cap : target;

            _paceIntervalMs = Math.Max(1, 1000 / _settings.FrameRateValue);
            // Timestamps are recorded time from here, for video and audio alike.
            _recordedTime.Restart();
            _captureSession!.Start();
            _audioPipeline?.Start();
            _paceTimer = new Timer(OnPaceTick, null, _paceIntervalMs, _paceIntervalMs);
            SetState(RecordingState.Recording);
        }
        catch (Exception ex)
        {
            Diagnostics.Log("RecordingSession start failed: " + ex.Message, ex);
            ReleaseCaptureResources();
            SetState(RecordingState.Failed);
            throw;
        }
    }

    private void StartCore(GraphicsCaptureItem item)
    {
        _deviceProvider = new Direct3DDeviceProvider();
        // Media Foundation's encoder works on the device from its own threads, beside the capture
        // and pace threads.
        using (var multithread = _deviceProvider.D3DDevice.QueryInterface<Vortice.Direct3D11.ID3D11Multithread>())
            multithread.SetMultithreadProtected(true);
        _captureWidth = item.Size.Width;
        _captureHeight = item.Size.Height;
        (_encodeWidth, _encodeHeight) = FitWithinBoundingBox(_captureWidth, _captureHeight, _settings.ResolutionBoundingBox);

        // With auto-split the recording may run past the limit (it is split into parts after it
        // stops), so the bitrate follows quality rather than squeezing the whole duration in.
        _autoSplitActive = _settings.AutoSplit && _settings.SizeLimit.MaxBytes is not null;
        _appProfile = AppQualityClassifier.Classify(ProcessName);
        _plan = BitrateCalculator.Plan(_settings, _includeAudio, _encodeWidth, _encodeHeight, _learnedOverheadBytes,
            unconstrainedDurationForBitrate: _autoSplitActive, appProfile: _appProfile);
        QualityWarning = _plan.QualityWarning;

        _encoder = new Mp4Encoder(_deviceProvider.D3DDevice, _outputPath, _encodeWidth, _encodeHeight,
            _settings.FrameRateValue, _plan.VideoBitrateBps, _includeAudio, _plan.AudioBitrateBps, _dualAudioTracks);
        // Without a scaler frames are copied as they are, which needs matching sizes.
        if (_encodeWidth != _captureWidth || _encodeHeight != _captureHeight)
            _scaler = new FrameScaler(_deviceProvider.D3DDevice, _captureWidth, _captureHeight, _encodeWidth, _encodeHeight);
        EnsureLatestFrameTexture();

        if (_includeAudio)
        {
            _audioPipeline = new AudioPipeline(_settings.Audio, GetRecordedTimeTicks);
            _audioPipeline.SamplesReady += OnAudioSamplesReady;
            _audioPipeline.Failed += OnAudioFailed;
        }

        _captureSession = new ScreenCaptureSession(_deviceProvider.WinRtDevice, item);
        _captureSession.FrameArrived += OnFrameArrived;
        _captureSession.SourceLost += OnSourceLost;
        _encoder.Start();
    }

    private void SetState(RecordingState state)
    {
        State = state;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Ends the session once: stops the capture, audio and pace timer, finalizes the MP4, measures
    /// what finalization added (for later sessions' size predictions), releases everything and
    /// raises PartSaved (a size-limited recording without auto-split) and Stopped.
    /// </summary>
    private void StopInternal(StopReason reason, string? errorMessage)
    {
        lock (_stopLock)
        {
            if (_stopping || State is not (RecordingState.Recording or RecordingState.Paused))
                return;
            _stopping = true;
        }
        SetState(RecordingState.Stopping);
        _paceTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        // The pace tick stops a session from a pool thread and must not wait for itself; a stop
        // from the UI lets a tick in flight finish first, since it still uses the encoder.
        if (!Thread.CurrentThread.IsThreadPoolThread)
            SpinWait.SpinUntil(() => Volatile.Read(ref _tickInProgress) == 0, 2000);
        _captureSession?.Dispose();
        _captureSession = null;
        _audioPipeline?.Stop();
        _recordedTime.Stop();

        SetState(RecordingState.Finalizing);
        bool finalized = false;
        long? measuredOverhead = null;
        ulong samplesEncoded = 0;
        Mp4Encoder? encoder = _encoder;
        if (encoder is not null)
        {
            try
            {
                encoder.RefreshStatistics();
                long processedBefore = encoder.EncodedBytesProcessed;
                lock (_encoderSwapLock)
                    encoder.Finish();
                encoder.RefreshStatistics();
                long processedAfter = encoder.EncodedBytesProcessed;
                samplesEncoded = encoder.SamplesEncoded;
                _peakFinalizeGrowthBytesThisSession = Math.Max(_peakFinalizeGrowthBytesThisSession, processedAfter - processedBefore);
                finalized = true;
                // What the file holds beyond the encoded payload is the index finalization wrote;
                // without statistics there is nothing to measure it against.
                long fileBytes = FileLengthOrZero(_outputPath);
                if (processedAfter > 0 && samplesEncoded > 0 && fileBytes > 0)
                    measuredOverhead = fileBytes - processedAfter;
            }
            catch (Exception ex)
            {
                Diagnostics.Log("RecordingSession finalize failed: " + ex.Message, ex);
                errorMessage ??= "The recording could not be finalized: " + ex.Message;
            }
        }
        else
        {
            errorMessage ??= "Nothing was recorded.";
        }

        lock (_gpuLock)
            lock (_encoderSwapLock)
                ReleaseCaptureResources();

        long finalBytes = FileLengthOrZero(_outputPath);
        bool success = finalized && finalBytes > 0 && reason != StopReason.Error;
        long? maxBytes = _settings.SizeLimit.MaxBytes;
        // Under auto-split the file is expected to run past the limit: the parts made from it are
        // checked instead.
        if (!_autoSplitActive && maxBytes is not null && finalBytes > 0)
        {
            PartSaved?.Invoke(this, new PartSavedEventArgs
            {
                PartNumber = _completedPartsCount + 1,
                OutputPath = _outputPath,
                Success = finalized,
                ErrorMessage = finalized ? null : errorMessage,
                ExceededSizeLimit = finalBytes > maxBytes,
                ConfiguredMaxBytes = maxBytes,
            });
            _completedPartsCount++;
        }

        SetState(success ? RecordingState.Idle : RecordingState.Failed);
        Stopped?.Invoke(this, new RecordingStoppedEventArgs
        {
            Reason = reason,
            Success = success,
            ErrorMessage = errorMessage,
            OutputPath = _outputPath,
            OutputWidth = _encodeWidth,
            OutputHeight = _encodeHeight,
            FinalFileSizeBytes = finalBytes,
            AutoSplitPending = _autoSplitActive,
            AppProfile = _appProfile,
            AudioFailedDuringRecording = _audioFailed,
            IncludedAudio = _includeAudio,
            IncludedDualAudio = _dualAudioTracks,
            MeasuredFinalizationOverheadBytes = measuredOverhead,
            MeasuredFinalizationSamplesEncoded = samplesEncoded,
            MeasuredPeakTickJumpBytes = _peakTickJumpBytesThisSession,
            MeasuredPeakFinalizeGrowthBytes = _peakFinalizeGrowthBytesThisSession,
        });
    }

    private static long FileLengthOrZero(string path)
    {
        try
        {
            var file = new FileInfo(path);
            return file.Exists ? file.Length : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return 0;
        }
    }
}
