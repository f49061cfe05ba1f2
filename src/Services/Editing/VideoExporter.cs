using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Vortice.MediaFoundation;
using ClipFit.App.Models;
using ClipFit.App.Models.Editing;

namespace ClipFit.App.Services.Editing;

public sealed class VideoExporter
{
    /// <summary>
    /// Bounded most-recently-used source-reader cache keeping up to a fixed number of readers
    /// open at once. Without it, an edit with many cuts would re-open the same source file for
    /// every segment. Reuse is keyed by path; when the cache is full, the least recently used
    /// reader is disposed to make room.
    /// </summary>
    private sealed class BoundedReaderCache : IDisposable
    {
        /// <summary>
        /// Must be at least 1. At 0, the eviction step reads an empty list.
        /// </summary>
        private readonly int _capacity;
        private readonly bool _forAudio;
        private readonly List<(string Path, IMFSourceReader Reader)> _entries = new();

        public BoundedReaderCache(int capacity, bool forAudio)
        {
            _capacity = capacity;
            _forAudio = forAudio;
        }

        /// <summary>
        /// The stream index only matters when a path's reader is first opened. A cached reader for
        /// the same path is returned whatever index is passed, which is why each embedded track has
        /// its own cache.
        /// </summary>
        public IMFSourceReader Get(string path, int audioNativeStreamIndex = unchecked((int)SourceReaderIndex.FirstAudioStream))
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                if (_entries[i].Path == path)
                {
                    // Move to the MRU position so frequently-reused readers survive eviction.
                    var entry = _entries[i];
                    _entries.RemoveAt(i);
                    _entries.Insert(0, entry);
                    return entry.Reader;
                }
            }

            // Evicts from the tail: the head is always the most recently returned reader.
            if (_entries.Count >= _capacity)
            {
                var lru = _entries[^1];
                _entries.RemoveAt(_entries.Count - 1);
                lru.Reader.Dispose();
            }

            var reader = OpenReader(path, _forAudio, audioNativeStreamIndex);
            _entries.Insert(0, (path, reader));
            return reader;
        }

        public void Dispose()
        {
            foreach (var (_, reader) in _entries)
                reader.Dispose();
            _entries.Clear();
        }
    }

    /// <summary>
    /// Voiceover takes' PCM-decode readers, keyed by the take's <c>AssetFileName</c> within a
    /// given export. An asset shared by several takes opens only one reader for however many
    /// takes reference it.
    /// </summary>
    private sealed class VoiceoverReaderCache : IDisposable
    {
        private readonly Dictionary<string, IMFSourceReader> _readers = new();

        public IMFSourceReader Get(string assetsDirectory, string assetFileName)
        {
            // Keyed by asset name alone; the assets directory is assumed to be the same for every
            // call within one export.
            if (_readers.TryGetValue(assetFileName, out var existing))
                return existing;

            var reader = OpenReader(Path.Combine(assetsDirectory, assetFileName), forAudio: true);
            _readers[assetFileName] = reader;
            return reader;
        }

        public void Dispose()
        {
            foreach (var reader in _readers.Values)
                reader.Dispose();
            _readers.Clear();
        }
    }

    public event EventHandler<ExportProgressEventArgs>? Progress;

    public ExportResult Export(EditProject project, ExportOptions options, CancellationToken cancellationToken)
    {
        // An existing destination is only replaced once the overwrite has been approved.
        if (File.Exists(options.OutputPath) && !options.OverwriteApproved )
        {
            return new ExportResult
            {
                Success = false,
                DestinationExists = true,
                ErrorMessage = "A file already exists at this location. Approval is required before replacing it."
            };
        }

        // Encode to a temp file in the destination's directory, never directly onto the
        // destination: a failed mid-encode export must not destroy an existing destination file
        // and must leave no `.mp4` masquerading as a successful export. The temp file is only
        // promoted to the destination path after the encoder has fully finalized and
        // `FinalBytes` has been measured.
        string tempPath;
        try
        {
            // The temp file sits in the destination's directory, so the later move or replace
            // stays on the same volume.
            tempPath = Path.Combine(Path.GetDirectoryName(options.OutputPath) ?? ".",
                $".clipfit_export_{Guid.NewGuid():N}.mp4");
        }
        catch (Exception ex) when (ex is ArgumentException or PathTooLongException or NotSupportedException)
        {
            return new ExportResult { Success = false, ErrorMessage = "The output path isn't valid: " + ex.Message };
        }

        TimeSpan totalKept = project.TotalKeptDuration();
        // The source rate is rounded to a whole number, so 29.97 becomes 30. That means a 29.97
        // source exported at 30 fps takes the non-resampled path.
        int frameRate = Math.Max(1, (int)Math.Round(project.SourceFrameRate));
        int outputFrameRate = options.FrameRate ?? frameRate;
        bool requiresResample = outputFrameRate != frameRate;
        bool wantsAudio = options.IncludeAudio && project.SourceHasAudio;

        // Two output audio tracks only when all embedded tracks are to be preserved and the
        // source has at least two of them; otherwise everything is mixed into one track.
        int embeddedAudioTrackCount = Math.Max(0, project.EmbeddedAudioTrackCount);
        // This flag alone picks two output tracks. It must match the bitrate plan and the
        // encoder's track layout below.
        bool writeTwoAudioTracks =
            wantsAudio && options.PreserveAllAudioTracks && embeddedAudioTrackCount >= 2;
        int outputAudioTrackCount = writeTwoAudioTracks ? 2 : 1;

        // Plan final bitrates before opening the readers. The muxer receives these same
        // values, so MaxBytes is a real constraint rather than merely informational.
        var bitratePlan = ExportBitrateCalculator.Plan(
            totalKept,
            options.Width,
            options.Height,
            outputFrameRate,
            options.Quality,
            // Audio is budgeted only when it is written: a silent source leaves its share to video.
            wantsAudio,
            options.PlanningMaxBytes ?? options.MaxBytes,
            outputAudioTrackCount);

        using var videoReaders = new BoundedReaderCache(3, forAudio: false);
        using var audioTrackZeroReaders = new BoundedReaderCache(3, forAudio: true);
        using var audioTrackOneReaders = new BoundedReaderCache(3, forAudio: true);
        using var voiceoverReaders = new VoiceoverReaderCache();
        var secondAudioIndexByPath = new Dictionary<string, int?>();

        try
        {
            using var encoder = new ExportEncoder(
                tempPath,
                options.Width,
                options.Height,
                outputFrameRate,
                bitratePlan.VideoBitrateBps,
                wantsAudio,
                bitratePlan.AudioBitrateBps,
                writeTwoAudioTracks);
            using var compositor = new FrameCompositor(options.Width, options.Height);
            encoder.Start();

            TimeSpan cumulativeKept = TimeSpan.Zero;
            var volumes = options.AudioTrackVolumes;
            // True whenever the source reports two embedded tracks, even if they aren't preserved
            // separately, because the mixing branch also needs track 1's stream index.
            var hasSecondTrack = writeTwoAudioTracks || embeddedAudioTrackCount >= 2;
            foreach (var originalSegment in project.Segments)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Resolve this segment against the editor project's multi-part timeline: which
                // source video file the piece in the virtual timeline came from and where that
                // piece begins and ends relative to the start of that individual file.
                var resolvedPart = project.ResolvePart(originalSegment.Start);
                var segment = new EditSegment(
                    originalSegment.Start - resolvedPart.VirtualStart,
                    originalSegment.End - resolvedPart.VirtualStart);
                string partPath = resolvedPart.Path;

                var videoReader = videoReaders.Get(partPath);
                if (requiresResample)
                    ExportVideoSegmentResampled(videoReader, encoder, compositor, project, segment,
                        cumulativeKept, outputFrameRate, resolvedPart.VirtualStart, cancellationToken);
                else
                    ExportVideoSegment(videoReader, encoder, compositor, project, segment, cumulativeKept,
                        resolvedPart.VirtualStart, cancellationToken);

                if (wantsAudio)
                {
                    // Embedded audio is specific to this file, so its track-1 stream index is
                    // resolved per-path (cached) rather than once for the whole edit.
                    int? secondAudioIndex = null;
                    // The cached value may be null for a part with only one audio track. That part
                    // then falls through to the single-track branches.
                    if (hasSecondTrack && !secondAudioIndexByPath.TryGetValue(partPath, out secondAudioIndex))
                    {
                        secondAudioIndex = FindSecondAudioNativeStreamIndex(partPath);
                        secondAudioIndexByPath[partPath] = secondAudioIndex;
                    }
                    // Voiceover takes are placed on the edited timeline, not on any one source
                    // file, so they're mixed by the edited timeline's timestamp range into the
                    // audio already decoded for this segment.
                    bool hasVoiceover = options.VoiceoverAssetsDirectory != null
                        && project.VoiceoverTakes.Count > 0;

                    if (writeTwoAudioTracks && secondAudioIndex != null)
                    {
                        // Each embedded track lands in its own output audio track. Narration is
                        // mixed into track 0, the one players play by default.
                        if (hasVoiceover)
                        {
                            byte[] firstPcm = DecodeAudioSegmentToPcm(audioTrackZeroReaders.Get(partPath), segment);
                            MixInVoiceoverTakes(
                                firstPcm, project, voiceoverReaders, options.VoiceoverAssetsDirectory!,
                                cumulativeKept, originalSegment.Duration);
                            WritePcmInChunks(encoder, firstPcm, cumulativeKept, trackIndex: 0);
                        }
                        else
                            ExportAudioSegment(audioTrackZeroReaders.Get(partPath), encoder, segment,
                                cumulativeKept, cancellationToken, outputTrackIndex: 0, volume: 1.0);
                        ExportAudioSegment(
                            audioTrackOneReaders.Get(partPath, secondAudioIndex.Value), encoder, segment,
                            cumulativeKept, cancellationToken, outputTrackIndex: 1,
                            volume: 1.0, nativeStreamIndex: secondAudioIndex.Value);
                    }
                    else if (embeddedAudioTrackCount >= 2 && secondAudioIndex != null)
                    {
                        // Mix both embedded tracks (per-track volume from the options) into one
                        // output audio track.
                        double firstVolume = volumes != null && volumes.Count > 0 ? volumes[0] : 1;
                        double secondVolume = volumes != null && volumes.Count > 1 ? volumes[1] : 1;
                        byte[] firstPcm = DecodeAudioSegmentToPcm(audioTrackZeroReaders.Get(partPath), segment);
                        byte[] secondPcm = DecodeAudioSegmentToPcm(
                            audioTrackOneReaders.Get(partPath, secondAudioIndex.Value), segment, secondAudioIndex.Value);
                        byte[] mixedPcm = MixPcm16(firstPcm, firstVolume, secondPcm, secondVolume);
                        if (hasVoiceover)
                            MixInVoiceoverTakes(
                                mixedPcm, project, voiceoverReaders, options.VoiceoverAssetsDirectory!,
                                cumulativeKept, originalSegment.Duration);
                        WritePcmInChunks(encoder, mixedPcm, cumulativeKept, trackIndex: 0);
                    }
                    else if (hasVoiceover)
                    {
                        double trackZeroVolume = volumes != null && volumes.Count > 0 ? volumes[0] : 1;
                        byte[] primaryPcm = DecodeAudioSegmentToPcm(audioTrackZeroReaders.Get(partPath), segment);
                        // ApplyVolume only attenuates. Volumes above 1.0 leave the track
                        // unchanged.
                        ApplyVolume(primaryPcm, trackZeroVolume);
                        MixInVoiceoverTakes(
                            primaryPcm, project, voiceoverReaders, options.VoiceoverAssetsDirectory!,
                            cumulativeKept, originalSegment.Duration);
                        WritePcmInChunks(encoder, primaryPcm, cumulativeKept, trackIndex: 0);
                    }
                    else
                    {
                        // Track 0's volume always honors the per-track volume list.
                        double trackZeroVolume = volumes != null && volumes.Count > 0 ? volumes[0] : 1;
                        var reader = audioTrackZeroReaders.Get(partPath);
                        ExportAudioSegment(reader, encoder, segment, cumulativeKept, cancellationToken,
                            outputTrackIndex: 0, volume: trackZeroVolume);
                    }
                }

                // Advances by the edited segment's length, not by the audio or video actually
                // written. This keeps every segment at a fixed output offset even if a stream ends
                // early.
                cumulativeKept += originalSegment.Duration;
                Progress?.Invoke(this, new ExportProgressEventArgs { Processed = cumulativeKept, Total = totalKept });
            }

            // The size check below is only meaningful once the encoder has finalized the file.
            encoder.Finish();

            // Measure the finalized temp file's actual size before committing to the destination
            var tempInfo = new FileInfo(tempPath);
            long finalBytes = tempInfo.Exists ? tempInfo.Length : 0;
            // MaxBytes is checked against the real file even when PlanningMaxBytes was used for
            // the bitrate plan.
            bool exceededSize = options.MaxBytes != null && finalBytes > options.MaxBytes.Value;

            // An oversized file is deleted rather than promoted, so a successful result always
            // fits the limit.
            if (!tempInfo.Exists || finalBytes <= 0 || exceededSize)
            {
                // No usable export output, or the finalized temp file already overshot —
                // discard it instead of letting it pass for a successful write.
                TryDeleteFile(tempPath);
                return new ExportResult
                {
                    Success = false,
                    FinalBytes = finalBytes,
                    ExceededSizeLimit = exceededSize,
                    ErrorMessage = exceededSize
                        ? $"Exported file ({finalBytes / 1_000_000.0:0.0} MB) exceeded the requested size limit."
                        : "Export produced no usable output."
                };
            }

            try
            {
                PromoteTempFile(tempPath, options.OutputPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                TryDeleteFile(tempPath);
                return new ExportResult { Success = false, ErrorMessage = "Couldn't save to the destination: " + ex.Message };
            }

            return new ExportResult { Success = true, FinalBytes = finalBytes };
        }
        catch (OperationCanceledException)
        {
            TryDeleteFile(tempPath);
            return new ExportResult { Success = false, Cancelled = true };
        }
        catch (Exception ex) when (ex is COMException or SharpGen.Runtime.SharpGenException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            TryDeleteFile(tempPath);
            return new ExportResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Promotes a finalized temp export to its destination without ever leaving the destination
    /// in a corrupted or empty state: when overwriting, backs the destination up via an atomic
    /// <see cref="File.Replace(string,string,string?)"/> swap and only then discards the backup;
    /// otherwise a plain move.
    /// </summary>
    private static void PromoteTempFile(string tempPath, string destinationPath)
    {
        if (!File.Exists(destinationPath))
        {
            File.Move(tempPath, destinationPath);
            return;
        }

        // A random suffix keeps the backup from colliding with an existing file of the same name.
        string backupPath = destinationPath + ".bak" + Guid.NewGuid().ToString("N")[..8];
        // The destination is swapped with the temp file rather than deleted first, so a failure
        // here leaves the destination whole.
        File.Replace(tempPath, destinationPath, backupPath);
        TryDeleteFile(backupPath);
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            // Only IOException is swallowed. An access error still propagates to the caller.
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (IOException)
        {
            // Leave a stale temp file behind rather than failing the whole export over cleanup.
        }
    }

    private void ExportVideoSegment(IMFSourceReader reader, ExportEncoder encoder, FrameCompositor compositor,
        EditProject project,
        EditSegment segment, TimeSpan cumulativeKept, TimeSpan virtualOffset, CancellationToken cancellationToken)
    {
        // Segment times are relative to this part's file, so the seek is into that file. Negative
        // starts are clamped to zero.
        reader.SetCurrentPosition(Math.Max(0, segment.Start.Ticks));

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sample = reader.ReadSample(
                unchecked((int)SourceReaderIndex.FirstVideoStream),
                SourceReaderControlFlag.None,
                out _,
                out var flags,
                out long sourceTimeTicks);

            if ((flags & SourceReaderFlag.EndOfStream) != 0 || sample is null)
                break;

            using (sample)
            {
                var sourceTime = TimeSpan.FromTicks(sourceTimeTicks);

                // samples can contain a non-keyframe
                // that is before the cut start boundary point.
                // we don't want those
                if (sourceTime >= segment.End) break;
                // Frames before the cut are still decoded because seeking lands on an earlier
                // keyframe. Only their output is skipped.
                if (sourceTime < segment.Start) continue;

                using var mediaBuffer = sample.ConvertToContiguousBuffer();
                mediaBuffer.Lock(out IntPtr pBuffer, out _, out int maxLength);
                var frame = new byte[maxLength];
                Marshal.Copy(pBuffer, frame, 0, maxLength);
                mediaBuffer.Unlock();

                // Always flips with the project's source size. If a frame buffer is smaller than
                // width × height, the flip is skipped.
                FlipRowsVertically(frame, project.SourceWidth, project.SourceHeight);

                // Annotations live on a continuous timeline spanning every source
                // part, so this piece's virtual start has to be added back before
                // matching annotations to it (a piece's own sourceTime is relative
                // to just that piece's file, not the whole timeline).
                var virtualSourceTime = sourceTime + virtualOffset;
                // An annotation covers its start time but not its end time, so an annotation
                // ending exactly where another begins never draws on the same frame.
                var visibleAnnotations =
                    project.Annotations.Where(a => virtualSourceTime >= a.StartTime && virtualSourceTime < a.EndTime).ToList();
                var composited = compositor.Composite(frame, project.SourceWidth, project.SourceHeight,
                    visibleAnnotations);

                // Output time is the kept time before this segment plus the offset inside it, so
                // removed ranges leave no gap on the output timeline.
                var outputTime = cumulativeKept + (sourceTime - segment.Start);
                // Falls back to one frame period at the source rate, or 30 fps when that rate is
                // unknown. For example, 30 fps gives 333333 ticks.
                long duration = sample.SampleDuration > 0
                    ? sample.SampleDuration
                    : 10_000_000L / Math.Max(1L, project.SourceFrameRate > 0 ? (long)project.SourceFrameRate : 30);

                encoder.WriteVideoFrame(composited, outputTime.Ticks, duration);
            }
        }
    }

    /// <summary>
    /// Used when the output frame rate differs from the source (e.g. 20 fps):
    /// samples a segment at the target timebase by pulling whichever source frame is
    /// currently displayed, holding it across repeated output ticks and never emitting
    /// more than one frame per tick.
    /// </summary>
    private void ExportVideoSegmentResampled(IMFSourceReader reader, ExportEncoder encoder,
        FrameCompositor compositor, EditProject project, EditSegment segment, TimeSpan cumulativeKept,
        int outputFrameRate, TimeSpan virtualOffset, CancellationToken cancellationToken)
    {
        reader.SetCurrentPosition(Math.Max(0, segment.Start.Ticks));

        // Decodes and composites the next source frame eagerly, so we always know how far
        // ahead the already-held frame should still be displayed (nextSourceTime).
        byte[]? current = null;
        byte[]? nextComposited = null;
        TimeSpan? nextSourceTime = null;

        // Reports false both at end of stream and once a frame reaches the segment end. Either way
        // the last held frame keeps being repeated to the end of the segment.
        bool DecodeNext()
        {
            while (true)
            {
                var sample = reader.ReadSample( unchecked((int)SourceReaderIndex.FirstVideoStream),
                    SourceReaderControlFlag.None, out _,
                    out var flags, out long sourceTimeTicks);

                if ((flags & SourceReaderFlag.EndOfStream) != 0 || sample is null)
                    return false;

                using (sample)
                {
                    var sourceTime = TimeSpan.FromTicks(sourceTimeTicks);
                    if (sourceTime >= segment.End) return false;
                    if (sourceTime < segment.Start) continue;

                    using var buffer = sample.ConvertToContiguousBuffer();
                    buffer.Lock(out IntPtr pBuffer, out _, out int maxLength);
                    var frame = new byte[maxLength];
                    Marshal.Copy(pBuffer, frame, 0, maxLength);
                    buffer.Unlock();
                    FlipRowsVertically(frame, project.SourceWidth, project.SourceHeight);

                    var virtualSourceTime = sourceTime + virtualOffset;
                    var visibleAnnotations = project.Annotations
                        .Where(a => virtualSourceTime >= a.StartTime && virtualSourceTime < a.EndTime).ToList();
                    nextComposited = compositor.Composite(frame, project.SourceWidth, project.SourceHeight, visibleAnnotations);
                    nextSourceTime = sourceTime;
                    return true;
                }
            }
        }

        // Primes the lookahead so the first tick can already compare against the first frame's
        // time.
        bool exhausted = !DecodeNext();

        // Integer division, so rates that don't divide 10,000,000 evenly are truncated. For
        // example, 30 fps gives 333333 ticks per frame.
        long outputDurationTicks = 10_000_000L / outputFrameRate;  // 1e7 ticks == 1 second
        var segmentLength = segment.Duration;
        // Loops over output ticks, not source frames. A 1 s segment at 20 fps always yields 20
        // ticks however many source frames exist.
        for (var outputElapsed = TimeSpan.Zero; outputElapsed < segmentLength;
             outputElapsed += TimeSpan.FromTicks(outputDurationTicks))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sourceTimeWanted = segment.Start + outputElapsed;

            // Advances to the last source frame whose time is at or before the wanted tick. Source
            // frames between ticks are dropped, and a frame is held and written again until a
            // newer one starts.
            while (!exhausted && nextSourceTime is { } nextFrameTime && nextFrameTime <= sourceTimeWanted)
            {
                current = nextComposited;
                exhausted = !DecodeNext();
            }

            // Ticks before the first kept source frame are skipped rather than padded, so the
            // segment can start slightly later on the output timeline.
            if (current is not null)
            {
                var outputTime = cumulativeKept + outputElapsed;
                encoder.WriteVideoFrame(current, outputTime.Ticks, outputDurationTicks);
            }
        }
    }

    private void ExportAudioSegment(IMFSourceReader reader, ExportEncoder encoder, EditSegment segment,
        TimeSpan cumulativeKept, CancellationToken cancellationToken,
        int outputTrackIndex, double volume, int nativeStreamIndex = unchecked((int)SourceReaderIndex.FirstAudioStream))
    {
        reader.SetCurrentPosition(Math.Max(0, segment.Start.Ticks));

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sample = reader.ReadSample(nativeStreamIndex, SourceReaderControlFlag.None, out _, out var flags, out long sourceTimeTicks);
            if ((flags & SourceReaderFlag.EndOfStream) != 0 || sample is null)
                break;

            using (sample)
            {
                var sampleStart = TimeSpan.FromTicks(sourceTimeTicks);
                var sampleDuration = TimeSpan.FromTicks(sample.SampleDuration);
                var sampleEnd = sampleStart + sampleDuration;

                // samples can contain portions
                // before or after the cut start and end boundary points
                // so we want to ignore only those
                if (sampleEnd <= segment.Start) continue;
                if (sampleStart >= segment.End) break;

                using var buffer = sample.ConvertToContiguousBuffer();
                buffer.Lock(out nint pBuffer, out _, out int maxLength);
                var pcm = new byte[maxLength];
                Marshal.Copy(pBuffer, pcm, 0, maxLength);
                buffer.Unlock();

                // 16-bit stereo = 4 bytes per frame, so frame count = maxLength / 4.
                int totalFrames = maxLength / 4;
                int startFrame = 0;
                int endFrame = totalFrames;

                if (sampleStart < segment.Start)
                {
                    // Converts the time cut off the front of the sample into a frame count in
                    // proportion to the sample's frame count. For example, 5 ms into a 20 ms
                    // sample of 960 frames gives startFrame 240. The 0.0001 floor avoids dividing
                    // by zero when a sample reports no duration.
                    startFrame = (int)Math.Round((segment.Start - sampleStart).TotalSeconds * totalFrames / Math.Max(0.0001, sampleDuration.TotalSeconds));
                }
                if (sampleEnd > segment.End)
                {
                    endFrame = (int)Math.Round((segment.End - sampleStart).TotalSeconds * totalFrames / Math.Max(0.0001, sampleDuration.TotalSeconds));
                }

                startFrame = Math.Clamp(startFrame, 0, totalFrames);
                endFrame = Math.Clamp(endFrame, startFrame, totalFrames);
                int selectedFrames = endFrame - startFrame;
                if (selectedFrames <= 0) continue;

                var selected = new byte[selectedFrames * 4];
                Array.Copy(pcm, startFrame * 4, selected, 0, selected.Length);
                ApplyVolume(selected, volume);

                // Shifts the output timestamp forward by the trimmed frames so the kept audio
                // keeps its place relative to the video.
                var adjustedSourceTime = sampleStart + TimeSpan.FromSeconds(startFrame * sampleDuration.TotalSeconds / Math.Max(1, totalFrames));
                var outputTime = cumulativeKept + (adjustedSourceTime - segment.Start);
                // Duration is taken from the kept frame count at 48 kHz: 960 frames gives 200000
                // ticks (20 ms).
                long outputDuration = selectedFrames * 10_000_000L / 48_000;
                encoder.WriteAudioSamples(selected, Math.Max(0, outputTime.Ticks), outputDuration, outputTrackIndex);
            }
        }
    }

    /// <summary>
    /// Scales 16-bit PCM samples in place, clamping to the 16-bit range. At 1.0 or above the
    /// buffer is left untouched (the common, unadjusted case stays bit-identical).
    /// </summary>
    private static void ApplyVolume(byte[] pcm16, double volume)
    {
        // Volumes at or above 1.0 return early, so gain never boosts and never clips.
        if (volume >= 1.0) return;
        for (int i = 0; i + 1 < pcm16.Length; i += 2)
        {
            // Samples are little-endian, low byte first.
            short sample = unchecked((short)(pcm16[i] | (pcm16[i + 1] << 8)));
            double scaled = Math.Clamp(sample * volume, short.MinValue, short.MaxValue);
            short value = unchecked((short)scaled);
            pcm16[i] = unchecked((byte)(value & 0xFF));
            pcm16[i + 1] = unchecked((byte)((value >> 8) & 0xFF));
        }
    }

    /// <summary>
    /// Counterpart to <see cref="ExportAudioSegment"/>: instead of encoding each decoded sample
    /// as it arrives, places the segment's kept range into one contiguous buffer sized for the
    /// segment's duration, in the 48 kHz stereo 16-bit PCM the readers are configured with
    /// (see <see cref="OpenReader"/>), so byte offsets map exactly to time.
    /// </summary>
    private static byte[] DecodeAudioSegmentToPcm(IMFSourceReader reader, EditSegment segment,
        int nativeStreamIndex = unchecked((int)SourceReaderIndex.FirstAudioStream))
    {
        // Stays silent (all zeros) if the reader yields nothing in range. A zero or negative
        // duration gives an empty buffer.
        long totalFrames = Math.Max(0L, (long)Math.Round(segment.Duration.TotalSeconds * 48000));
        var buffer = new byte[totalFrames * 4L];

        reader.SetCurrentPosition(Math.Max(0, segment.Start.Ticks));
        while (true)
        {
            var sample = reader.ReadSample(nativeStreamIndex, SourceReaderControlFlag.None, out _, out var flags, out long sourceTimeTicks);
            if ((flags & SourceReaderFlag.EndOfStream) != 0 || sample is null)
                break;

            using (sample)
            {
                var sampleStart = TimeSpan.FromTicks(sourceTimeTicks);
                var sampleDuration = TimeSpan.FromTicks(sample.SampleDuration);
                var sampleEnd = sampleStart + sampleDuration;
                if (sampleEnd <= segment.Start) continue;
                if (sampleStart >= segment.End) break;

                using var contiguous = sample.ConvertToContiguousBuffer();
                contiguous.Lock(out IntPtr pBuffer, out _, out int maxLength);
                var pcm = new byte[maxLength];
                Marshal.Copy(pBuffer, pcm, 0, maxLength);
                contiguous.Unlock();

                int sampleFrames = maxLength / 4;
                int startFrame = 0;
                int endFrame = sampleFrames;
                if (sampleStart < segment.Start)
                    startFrame = (int)Math.Round((segment.Start - sampleStart).TotalSeconds * sampleFrames / Math.Max(0.0001, sampleDuration.TotalSeconds));
                if (sampleEnd > segment.End)
                    endFrame = (int)Math.Round((segment.End - sampleStart).TotalSeconds * sampleFrames / Math.Max(0.0001, sampleDuration.TotalSeconds));
                startFrame = Math.Clamp(startFrame, 0, sampleFrames);
                endFrame = Math.Clamp(endFrame, startFrame, sampleFrames);
                int copied = endFrame - startFrame;
                if (copied <= 0) continue;

                // Maps the first kept frame's source time to a frame offset in the segment buffer.
                // For example, a sample starting 10 ms after the segment start lands at frame 480,
                // byte 1920.
                long targetFrame =
                    (long)Math.Round((sampleStart + TimeSpan.FromSeconds(startFrame * sampleDuration.TotalSeconds / Math.Max(1, sampleFrames)) - segment.Start).TotalSeconds * 48000);
                long byteOffset = targetFrame * 4;
                // Truncates a sample that would run past the segment buffer. A sample placed
                // before the segment start (negative offset) is dropped.
                long writable = Math.Min(copied * 4L, buffer.Length - byteOffset);
                if (byteOffset < 0 || writable <= 0) continue;
                Array.Copy(pcm, startFrame * 4, buffer, byteOffset, writable);
            }
        }

        return buffer;
    }

    /// <summary>
    /// Mixes any recorded voiceover takes overlapping one segment of the edited timeline into
    /// that segment's already-decoded PCM buffer. A take whose overlap with the segment is empty
    /// is skipped, as is a take whose asset can't be opened.
    /// </summary>
    private static void MixInVoiceoverTakes(byte[] baseBuffer, EditProject project,
        VoiceoverReaderCache voiceoverReaders, string assetsDirectory,
        TimeSpan segmentEditedStart, TimeSpan segmentDuration)
    {
        var segmentEditedEnd = segmentEditedStart + segmentDuration;
        foreach (var take in project.VoiceoverTakes)
        {
            // The overlap of the take with this segment is in edited-timeline time. The next lines
            // turn it into a range inside the asset file.
            var overlapStart = take.StartOffset > segmentEditedStart ? take.StartOffset : segmentEditedStart;
            var overlapEnd = take.EndOffset < segmentEditedEnd ? take.EndOffset : segmentEditedEnd;
            if (overlapEnd <= overlapStart)
                continue;

            IMFSourceReader assetReader;
            try
            {
                assetReader = voiceoverReaders.Get(assetsDirectory, take.AssetFileName);
            }
            catch (Exception ex) when (ex is COMException or SharpGen.Runtime.SharpGenException or IOException or UnauthorizedAccessException)
            {
                // A take's asset may no longer be readable (deleted/moved between app runs,
                // corrupted, unsupported codec...) — a missing narration track shouldn't fail
                // the user's whole export, so this take is skipped and the export continues.
                Diagnostics.Log($"Export: voiceover take '{take.Id}' asset ('{take.AssetFileName}') couldn't be opened — skipped. {ex.Message}");
                continue;
            }

            // For example, a take starting at 10 s with AssetStart 2 s, overlapping from 12 s,
            // reads the asset from 4 s.
            var assetSpan = take.AssetStart + (overlapStart - take.StartOffset);
            var segment = new EditSegment(assetSpan, assetSpan + (overlapEnd - overlapStart));
            byte[] takePcm = DecodeAudioSegmentToPcm(assetReader, segment);

            double volume = take.Muted ? 0 : take.Volume;
            // Rounded to whole frames, then times 4, so the offset always lands on a stereo frame
            // boundary.
            long destByteOffset = (long)Math.Round((overlapStart - segmentEditedStart).TotalSeconds * 48000) * 4L;
            MixInPlace(baseBuffer, destByteOffset, takePcm, volume);
        }
    }

    /// <summary>
    /// Adds a src buffer into destination at a byte offset with an independent gain, clamping
    /// each sum to the 16-bit range. Volume 0 or below is a no-op, so a muted take costs nothing.
    /// </summary>
    private static void MixInPlace(byte[] destination, long destByteOffset, byte[] src, double volume)
    {
        if (volume <= 0) return;
        for (int i = 0; i + 1 < src.Length; i += 2)
        {
            long target = destByteOffset + i;
            // Samples that fall outside the destination are dropped, so a take longer than the
            // remaining segment is cut off.
            if (target < 0 || target + 1 >= destination.Length) continue;
            short existing = unchecked((short)(destination[target] | (destination[target + 1] << 8)));
            short add = unchecked((short)(src[i] | (src[i + 1] << 8)));
            // The take is scaled and the base isn't. The sum is clamped to the 16-bit range
            // instead of wrapping.
            double sum = Math.Clamp(existing + add * volume, short.MinValue, short.MaxValue);
            short value = unchecked((short)sum);
            destination[target] = unchecked((byte)(value & 0xFF));
            destination[target + 1] = unchecked((byte)((value >> 8) & 0xFF));
        }
    }

    /// <summary>
    /// Mixes two 48 kHz stereo 16-bit PCM buffers sample by sample with independent per-track
    /// gains, so two embedded audio tracks can be written as one output track. The shorter
    /// buffer is treated as silence past its end.
    /// </summary>
    private static byte[] MixPcm16(byte[] a, double volumeA, byte[] b, double volumeB)
    {
        // The output is as long as the longer input. Missing samples count as zero.
        int count = Math.Max(a.Length, b.Length);
        var mixed = new byte[count];
        for (int i = 0; i + 1 < count; i += 2)
        {
            short sampleA = i + 1 < a.Length ? unchecked((short)(a[i] | (a[i + 1] << 8))) : (short)0;
            short sampleB = i + 1 < b.Length ? unchecked((short)(b[i] | (b[i + 1] << 8))) : (short)0;
            double mixedSample = sampleA * volumeA + sampleB * volumeB;
            short value = unchecked((short)Math.Clamp(mixedSample, short.MinValue, short.MaxValue));
            mixed[i] = unchecked((byte)(value & 0xFF));
            mixed[i + 1] = unchecked((byte)((value >> 8) & 0xFF));
        }
        return mixed;
    }

    /// <summary>
    /// Encodes one PCM segment onto an explicit output audio track via the encoder's
    /// WriteAudioSamples, chunked to 20 ms windows rather than one call for the whole buffer.
    /// </summary>
    private static void WritePcmInChunks(ExportEncoder encoder, byte[] pcm16, TimeSpan segmentStart, int trackIndex)
    {
        int totalFrames = pcm16.Length / 4;
        const int chunkFrames = 960; // 20 ms at 48 kHz.
        // 960 frames is 20 ms at 48 kHz. The last chunk may be shorter.
        for (int frameOffset = 0; frameOffset < totalFrames; frameOffset += chunkFrames)
        {
            int frames = Math.Min(chunkFrames, totalFrames - frameOffset);
            var chunk = new byte[frames * 4];
            Array.Copy(pcm16, frameOffset * 4, chunk, 0, chunk.Length);
            // Timestamps are computed from the frame offset, not accumulated chunk by chunk, so
            // rounding doesn't build up drift.
            var start = segmentStart + TimeSpan.FromSeconds(frameOffset / 48000.0);
            long duration = frames * 10_000_000L / 48_000;
            encoder.WriteAudioSamples(chunk, Math.Max(0, start.Ticks), duration, trackIndex);
        }
    }

    /// <summary>
    /// Flips a BGRA frame's rows in place so the decoded frame has the orientation the
    /// annotation compositor expects. Frames smaller than width × height are left as they are.
    /// </summary>
    private static void FlipRowsVertically(byte[] bgraFrame, int width, int height)
    {
        int rowBytes = width * 4;
        // A short buffer is left unflipped rather than read out of range.
        if (bgraFrame.Length < rowBytes * height) return;

        var temp = new byte[rowBytes];
        // An odd height leaves the middle row in place.
        for (int y = 0; y < height / 2; y++)
        {
            int topOffset = y * rowBytes;
            int botOffset = (height - 1 - y) * rowBytes;
            Buffer.BlockCopy(bgraFrame, topOffset, temp, 0, rowBytes);
            Buffer.BlockCopy(bgraFrame, botOffset, bgraFrame, topOffset, rowBytes);
            Buffer.BlockCopy(temp, 0, bgraFrame, botOffset, rowBytes);
        }
    }

    /// <summary>
    /// Finds the native stream index of a file's second audio track (the first one after
    /// <see cref="SourceReaderIndex.FirstAudioStream"/>), walking actual stream indices since a
    /// video file's audio tracks aren't guaranteed to be contiguous. Returns null when the file
    /// only has one audio track.
    /// </summary>
    private static int? FindSecondAudioNativeStreamIndex(string path)
    {
        // Opened without any of OpenReader's settings — no video processing, no stream
        // selection and no media-type change — since it only inspects the streams.
        using var scanAttributes = MediaFactory.MFCreateAttributes(1);
        using var probe = MediaFactory.MFCreateSourceReaderFromURL(path, scanAttributes);

        int audioSeen = 0;
        // Only the first 8 stream indices are checked. A second audio track beyond them returns
        // null.
        for (int index = 0; index < 8; index++)
        {
            IMFMediaType? type;
            try
            {
                // Walks indices until the reader throws, which marks the end of the file's
                // streams.
                type = probe.GetCurrentMediaType(index);
            }
            catch (Exception ex) when (ex is COMException or SharpGen.Runtime.SharpGenException)
            {
                break; // ran off the end of this file's streams
            }
            if (type is null) break;

            using (type)
            {
                if (type.GetGUID(MediaTypeAttributeKeys.MajorType) == MediaTypeGuids.Audio)
                {
                    audioSeen++;
                    if (audioSeen == 2)
                        return index;
                }
            }
        }
        return null;
    }

    private static IMFSourceReader OpenReader(string path, bool forAudio,
        int audioNativeStreamIndex = unchecked((int)SourceReaderIndex.FirstAudioStream))
    {
        using var attributes = MediaFactory.MFCreateAttributes(1);
        if (!forAudio)
            attributes.Set(SourceReaderAttributeKeys.EnableVideoProcessing, true);
        var reader = MediaFactory.MFCreateSourceReaderFromURL(path, attributes);
        try
        {
            // Deselects every stream first, so each reader delivers only the one stream it decodes.
            reader.SetStreamSelection(unchecked((int)SourceReaderIndex.AllStreams), false);

            if (forAudio)
            {
                // Selection and output type use the same native index, so ReadSample must be called
                // with that index too.
                reader.SetStreamSelection(audioNativeStreamIndex, true);
                using var audioType = MediaFactory.MFCreateMediaType();
                audioType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                audioType.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
                audioType.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
                // The 48 kHz, stereo, 16-bit format set here is what every frame and byte calculation
                // in this class assumes.
                audioType.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, 48000u);
                audioType.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
                reader.SetCurrentMediaType(audioNativeStreamIndex, audioType);
            }
            else
            {
                reader.SetStreamSelection(unchecked((int)SourceReaderIndex.FirstVideoStream), true);
                using var outputType = MediaFactory.MFCreateMediaType();
                outputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                outputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);

                reader.SetCurrentMediaType(unchecked((int)SourceReaderIndex.FirstVideoStream), outputType);
            }
        }
        catch
        {
            // A reader whose stream or type setup fails never reaches a caller, so it is released
            // here.
            reader.Dispose();
            throw;
        }

        return reader;
    }
}
