using System;
using System.Collections.Generic;
using System.Linq;

namespace ClipFit.App.Models.Editing
{
    /// <summary>
    /// Mutable model of an in-progress edit. The user starts with the full video kept as
    /// one segment, then trims the in/out points and/or splits and removes middle sections.
    /// Edits are recorded as a flat undo/redo stack of whole-project snapshots — simpler
    /// and more robust than per-mutation commands, and fine at the sizes Clip Fit deals with.
    /// </summary>
    public sealed class EditProject
    {
        /// <summary>
        /// Number of audio tracks the source file actually has (0 if the video has no
        /// audio).
        /// </summary>
        public int EmbeddedAudioTrackCount { get; init; } = 1;

        public required string SourcePath { get; init; }
        public required TimeSpan SourceDuration { get; init; }
        public required int SourceWidth { get; init; }
        public required int SourceHeight { get; init; }
        /// <summary>Frame rate of the source video. 0 when not yet known (e.g. media not probed).</summary>
        public required double SourceFrameRate { get; init; }
        public required bool SourceHasAudio { get; init; }

        /// <summary>
        /// The ordered list of source segments that make up this edit timeline.
        /// Single file: one synthetic part covering the whole video.
        /// Merged session: one part per individual recording, in order.
        /// </summary>
        public IReadOnlyList<SourcePart>? SourceParts { get; init; }

        public List<EditSegment> Segments { get; private set; }

        /// <summary>
        /// Arbitrary screen markup (drawings/text) shown at set times during playback.
        /// Separate from the cut timeline.
        /// </summary>
        public List<Annotation> Annotations { get; private set; } = new();

        /// <summary>
        /// Per-track mix controls, one entry per embedded audio track. Reset to one
        /// default per track the file has; replaced by <see cref="LoadAudioTracks"/>.
        /// </summary>
        public List<AudioTrackEdit> AudioTracks { get; private set; } = new();

        /// <summary>
        /// Voice-over takes to mix into the output. Starts as an empty list; a newly
        /// recorded take is appended by <see cref="AddVoiceoverTake"/>.
        /// </summary>
        public List<VoiceoverTake> VoiceoverTakes { get; private set; } = new();

        private readonly Stack<Snapshot> _undoStack = new();
        private readonly Stack<Snapshot> _redoStack = new();

        public EditProject()
        {
            Segments = new List<EditSegment>();
        }

        /// <summary>Resets to a single segment covering the whole of the original video.</summary>
        public void ResetToFullDuration()
        {
            Segments = new List<EditSegment> { new(TimeSpan.Zero, SourceDuration) };
            AudioTracks = BuildDefaultAudioTracks();
        }

        /// <summary>
        /// Builds the fresh-edit default set of per-track controls — one entry per
        /// embedded audio track.
        /// </summary>
        private List<AudioTrackEdit> BuildDefaultAudioTracks()
            => Enumerable.Range(0, Math.Max(0, EmbeddedAudioTrackCount))
                         .Select(_ => AudioTrackEdit.Default)
                         .ToList();

        /// <summary>
        /// Replaces the per-track controls with a loaded edit's own copy, rather than
        /// keeping the defaults
        /// <see cref="ResetToFullDuration"/>/<see cref="ResetToPartsFullDuration"/>
        /// always start with. Falls back to one-per-embedded-track defaults when the
        /// saved copy is missing or its count no longer lines up (e.g. the source file
        /// changed since the edit was last saved).
        /// </summary>
        public void LoadAudioTracks(List<AudioTrackEdit>? tracks)
            => AudioTracks = (tracks is { Count: var n } && n == EmbeddedAudioTrackCount)
                ? tracks
                : BuildDefaultAudioTracks();

        /// <summary>Effective volume multiplier for the given embedded track: 0 when muted, 1 when the index is out of range.</summary>
        public double EffectiveVolume(int trackIndex)
        {
            // An out-of-range index plays at full volume rather than throwing, so a track missing
            // from AudioTracks still sounds.
            if (trackIndex < 0 || trackIndex >= AudioTracks.Count) return 1;
            return !AudioTracks[trackIndex].Muted
                ? AudioTracks[trackIndex].Volume
                : 0;
        }

        /// <returns>False when <paramref name="trackIndex"/> is out of range or the value is unchanged — nothing to undo or redraw.</returns>
        public bool SetTrackVolume(int trackIndex, double volume)
        {
            if (trackIndex < 0 || trackIndex >= AudioTracks.Count) return false;
            volume = Math.Clamp(volume, 0.0, 1.0);
            var track = AudioTracks[trackIndex];
            // Exact equality after clamping: dragging past 1.0 while already at 1.0 records no
            // undo step.
            if (track.Volume.Equals(volume)) return false;

            PushUndo();
            AudioTracks[trackIndex] = track with { Volume = volume };
            return true;
        }

        public bool SetTrackMuted(int trackIndex, bool muted)
        {
            if (trackIndex < 0 || trackIndex >= AudioTracks.Count) return false;
            var track = AudioTracks[trackIndex];
            if (track.Muted == muted) return false;

            PushUndo();
            AudioTracks[trackIndex] = track with { Muted = muted };
            return true;
        }

        public void LoadVoiceoverTakes(List<VoiceoverTake>? takes)
            => VoiceoverTakes = takes ?? new List<VoiceoverTake>();

        /// <summary>
        /// Appends a newly-recorded (or freshly-imported) take. Goes through
        /// <see cref="PushUndo"/> so the whole take list (order, volume, mute, trim)
        /// participates in undo/redo alongside segments and annotations.
        /// </summary>
        public void AddVoiceoverTake(VoiceoverTake take)
        {
            PushUndo();
            VoiceoverTakes.Add(take);
        }

        /// <summary>A take just recorded in the editor; undoable like <see cref="AddVoiceoverTake"/>.</summary>
        public void AppendVoiceoverTake(VoiceoverTake take) => AddVoiceoverTake(take);

        /// <returns>False when <paramref name="take"/> isn't present — nothing to undo.</returns>
        public bool RemoveVoiceoverTake(VoiceoverTake take)
        {
            if (!VoiceoverTakes.Contains(take)) return false;
            PushUndo();
            VoiceoverTakes.Remove(take);
            return true;
        }

        private bool ReplaceVoiceoverTake(VoiceoverTake current, VoiceoverTake updated)
        {
            // Lookup is by record value equality, so the first take equal to current is the one
            // replaced.
            int index = VoiceoverTakes.IndexOf(current);
            if (index < 0) return false;

            PushUndo();
            VoiceoverTakes[index] = updated;
            return true;
        }

        /// <returns>False when <paramref name="take"/> isn't present or the value is unchanged — nothing to undo or redraw.</returns>
        public bool SetVoiceoverTakeVolume(VoiceoverTake take, double volume)
        {
            volume = Math.Clamp(volume, 0.0, 1.0);
            // The equality check runs first so an unchanged value returns before
            // ReplaceVoiceoverTake can push undo.
            return !take.Volume.Equals(volume) && ReplaceVoiceoverTake(take, take with { Volume = volume });
        }

        public bool SetVoiceoverTakeMuted(VoiceoverTake take, bool muted)
            => take.Muted != muted && ReplaceVoiceoverTake(take, take with { Muted = muted });

        /// <returns>
        /// False when <paramref name="take"/> isn't present, or the value (after
        /// clamping — there's no upper bound, a take can slide past the end of the
        /// timeline) is unchanged.
        /// </returns>
        public bool MoveVoiceoverTake(VoiceoverTake take, TimeSpan newStartOffset)
        {
            // Negative offsets are clamped to zero; there is no upper bound, so a take may start
            // past the end of the timeline.
            if (newStartOffset < TimeSpan.Zero) newStartOffset = TimeSpan.Zero;
            return newStartOffset != take.StartOffset
                && ReplaceVoiceoverTake(take, take with { StartOffset = newStartOffset });
        }

        /// <summary>
        /// Trims a take from its start edge: <paramref name="newStartOffset"/> becomes
        /// the take's new left edge, and the clip's own <see cref="VoiceoverTake.AssetStart"/>
        /// advances by the same amount, so everything after it still plays in sync
        /// rather than just being cut off. Clamped so the take keeps at least
        /// <see cref="MinSegmentLength"/> of duration and never moves its start earlier than
        /// where it currently is.
        /// </summary>
        /// <returns>False when <paramref name="take"/> isn't present or <paramref name="newStartOffset"/> (after clamping) doesn't change the take's start.</returns>
        public bool TrimVoiceoverTakeStart(VoiceoverTake take, TimeSpan newStartOffset)
        {
            // With StartOffset 2 s and AssetDuration 1 s, maxStart is 2.95 s, leaving at least
            // MinSegmentLength (50 ms) of audio.
            TimeSpan maxStart = take.StartOffset + take.AssetDuration - MinSegmentLength;
            if (newStartOffset < take.StartOffset) newStartOffset = take.StartOffset;
            if (newStartOffset > maxStart) newStartOffset = maxStart;

            if (newStartOffset == take.StartOffset) return false;

            // AssetStart advances by the same delta the left edge moves, so audio that stays
            // audible plays at the same timeline time as before: moving the start from 2 s to 2.4
            // s also skips 0.4 s into the asset.
            TimeSpan delta = newStartOffset - take.StartOffset;
            return ReplaceVoiceoverTake(take, take with
            {
                StartOffset = newStartOffset,
                AssetStart = take.AssetStart + delta,
                AssetDuration = take.AssetDuration - delta,
            });
        }

        /// <summary>
        /// Trims a take from its end edge — purely a matter of shrinking how much of
        /// the underlying audio asset this clip still reads (<see
        /// cref="VoiceoverTake.AssetStart"/> doesn't move, and the timeline position is
        /// unchanged). Clamped so the take keeps at least <see cref="MinSegmentLength"/>
        /// of duration and never extends past its current end.
        /// </summary>
        /// <returns>False when <paramref name="take"/> isn't present or <paramref name="newEndOffset"/> (after clamping) doesn't change the take's end.</returns>
        public bool TrimVoiceoverTakeEnd(VoiceoverTake take, TimeSpan newEndOffset)
        {
            // Only AssetDuration shrinks here; StartOffset and AssetStart stay put, so the
            // remaining audio keeps its timeline position.
            TimeSpan minEnd = take.StartOffset + MinSegmentLength;
            if (newEndOffset < minEnd) newEndOffset = minEnd;
            if (newEndOffset > take.EndOffset) newEndOffset = take.EndOffset;

            if (newEndOffset == take.EndOffset) return false;

            return ReplaceVoiceoverTake(take, take with
            {
                AssetDuration = newEndOffset - take.StartOffset,
            });
        }

        /// <summary>
        /// Replaces the entire cut timeline with the given segments; an empty list resets to the full duration.
        /// </summary>
        public void LoadSegments(List<EditSegment> segments)
        {
            // An empty list is never adopted, so Segments stays non-empty after a load.
            if (segments.Count == 0)
            {
                ResetToPartsFullDuration();
                return;
            }
            Segments = segments;
        }

        /// <summary>
        /// Resets to one segment per entry of SourceParts, in order.
        /// Falls back to a single-file full-duration reset when SourceParts is null/empty.
        /// </summary>
        public void ResetToPartsFullDuration()
        {
            // A merged session keeps one segment per recording so each recording's boundary starts
            // as a segment edge.
            if (SourceParts == null || SourceParts.Count == 0)
            {
                ResetToFullDuration();
                return;
            }

            // One segment per part, each spanning that part's range of the virtual timeline
            Segments = SourceParts
                .Select(p => new EditSegment(p.VirtualStart, p.VirtualEnd))
                .ToList();
            AudioTracks = BuildDefaultAudioTracks();
        }

        /// <summary>
        /// Resolves which <see cref="SourcePart"/> contains the given virtual timestamp.
        /// Single-file mode: always returns the single synthetic part.
        /// </summary>
        public SourcePart ResolvePart(TimeSpan virtualTime)
        {
            if (SourceParts == null || SourceParts.Count == 0)
                return new SourcePart(SourcePath, TimeSpan.Zero, SourceDuration);

            foreach (var part in SourceParts)
            {
                // VirtualEnd is exclusive, so a time exactly at a boundary resolves to the
                // following part.
                if (virtualTime >= part.VirtualStart && virtualTime < part.VirtualEnd)
                    return part;
            }
            // Past the end — return last part
            return SourceParts[^1];
        }

        /// <summary>Total length of all kept segments.</summary>
        public TimeSpan TotalKeptDuration()
        {
            TimeSpan total = TimeSpan.Zero;
            foreach (var seg in Segments)
            {
                total += seg.Duration;
            }
            return total;
        }

        private sealed record Snapshot(List<EditSegment> Segments, List<Annotation> Annotations, List<AudioTrackEdit> AudioTracks, List<VoiceoverTake> VoiceoverTakes);

        /// <summary>
        /// The edit state as of the last save (or load of a saved edit). Null until the
        /// first save/load — a brand-new edit that's never been saved is then reported
        /// as not dirty by <see cref="IsDirty"/>.
        /// </summary>
        private Snapshot? _savedSnapshot;

        /// <summary>Marks the current edit state as the new saved baseline. Call after every successful save, and right after loading a saved edit.</summary>
        public void MarkSaved() => _savedSnapshot = CurrentSnapshot();

        /// <summary>
        /// Whether the edit differs from the last-saved baseline.
        /// </summary>
        public bool IsDirty => _savedSnapshot is { } saved && !SnapshotsEqual(saved, CurrentSnapshot());

        /// <summary>
        /// Annotations are compared field by field through AnnotationsValueEqual; the other lists
        /// hold records whose generated equality already compares by value.
        /// </summary>
        private static bool SnapshotsEqual(Snapshot a, Snapshot b)
        {
            if (!a.Segments.SequenceEqual(b.Segments)) return false;
            if (a.Annotations.Count != b.Annotations.Count) return false;
            for (int i = 0; i < a.Annotations.Count; i++)
                if (!AnnotationsValueEqual(a.Annotations[i], b.Annotations[i])) return false;
            if (!a.AudioTracks.SequenceEqual(b.AudioTracks)) return false;
            if (!a.VoiceoverTakes.SequenceEqual(b.VoiceoverTakes)) return false;
            return true;
        }

        /// <summary>
        /// <see cref="Annotation.Points"/> is a plain list property, so a record's
        /// generated <c>Equals</c> would compare it by reference — and since snapshots
        /// hold cloned annotations, that would always differ and report "dirty" even
        /// right after a save with no further edits.
        /// </summary>
        private static bool AnnotationsValueEqual(Annotation a, Annotation b)
            => a.Type == b.Type
            && a.Points.SequenceEqual(b.Points)
            && a.Text == b.Text
            && a.ColorHex == b.ColorHex
            && a.ThicknessFraction.Equals(b.ThicknessFraction)
            && a.StartTime == b.StartTime
            && a.EndTime == b.EndTime;

        public bool CanUndo => _undoStack.Count > 0;
        public bool CanRedo => _redoStack.Count > 0;

        /// <summary>
        /// Segments, audio tracks and takes are records replaced with `with`, so copying the lists
        /// is enough; annotations are changed in place (see BeginManualEdit), so each one is cloned
        /// or later edits would rewrite every stored snapshot.
        /// </summary>
        private Snapshot CurrentSnapshot() => new(
            new List<EditSegment>(Segments),
            Annotations.Select(a => a.Clone()).ToList(),
            new List<AudioTrackEdit>(AudioTracks),
            new List<VoiceoverTake>(VoiceoverTakes));

        private void PushUndo()
        {
            _undoStack.Push(CurrentSnapshot());
            // Any new edit clears the redo history, so redo only ever replays states reached by
            // undoing.
            _redoStack.Clear();
        }

        /// <summary>
        /// Captures a baseline snapshot before editing an in-place mutable property
        /// directly (Annotation timing via inspector, drag-moving a selected overlay,
        /// etc.) rather than through one of the dedicated mutating methods above that
        /// already call PushUndo themselves. The caller does the actual mutation itself
        /// after this returns.
        /// </summary>
        public void BeginManualEdit() => PushUndo();

        public void Undo()
        {
            if (_undoStack.Count == 0) return;
            // The current state goes onto the redo stack before the pop, so Redo can return to
            // exactly this state; Redo mirrors this with the stacks swapped.
            _redoStack.Push(CurrentSnapshot());
            var snap = _undoStack.Pop();
            // The popped lists are adopted directly rather than copied; this is sound because the
            // snapshot is removed from the stack and nothing else holds it.
            Segments = snap.Segments;
            Annotations = snap.Annotations;
            AudioTracks = snap.AudioTracks;
            VoiceoverTakes = snap.VoiceoverTakes;
        }

        public void Redo()
        {
            if (_redoStack.Count == 0) return;
            _undoStack.Push(CurrentSnapshot());
            var snap = _redoStack.Pop();
            Segments = snap.Segments;
            Annotations = snap.Annotations;
            AudioTracks = snap.AudioTracks;
            VoiceoverTakes = snap.VoiceoverTakes;
        }

        // --- Overall in/out (outermost trim points of the first/last segment) ---

        public TimeSpan OverallStart => Segments.Count > 0 ? Segments[0].Start : TimeSpan.Zero;
        /// <summary>
        /// With no segments the end falls back to SourceDuration while the start falls back to
        /// zero, so the range still spans the whole source.
        /// </summary>
        public TimeSpan OverallEnd => Segments.Count > 0 ? Segments[^1].End : SourceDuration;

        public TimeSpan EditedDuration => TotalKeptDuration();

        public bool SetTrimStart(TimeSpan start)
            => Segments.Count > 0 && TrimSegmentStart(Segments[0], start);

        public bool SetTrimEnd(TimeSpan end)
            => Segments.Count > 0 && TrimSegmentEnd(Segments[^1], end);

        // --- Per-segment trim/split/remove (per-segment timeline editing) ---

        public bool TrimSegmentStart(EditSegment segment, TimeSpan newStart)
        {
            int index = Segments.IndexOf(segment);
            if (index < 0) return false;

            // Clamp keeps the request inside 0..SourceDuration before the neighbour and
            // minimum-length limits apply.
            newStart = Clamp(newStart);
            // Clamping to maxStart first and to the previous segment's end second means neighbour
            // order wins if both apply, so segments never overlap even at the cost of the 50 ms
            // minimum.
            var maxStart = segment.End - MinSegmentLength;
            if (newStart > maxStart) newStart = maxStart;
            var previousEnd = index > 0 ? Segments[index - 1].End : TimeSpan.Zero;
            if (newStart < previousEnd) newStart = previousEnd;
            if (newStart == segment.Start) return false;

            PushUndo();
            Segments[index] = segment with { Start = newStart };
            return true;
        }

        public bool TrimSegmentEnd(EditSegment segment, TimeSpan newEnd)
        {
            int index = Segments.IndexOf(segment);
            if (index < 0) return false;

            newEnd = Clamp(newEnd);
            var minEnd = segment.Start + MinSegmentLength;
            if (newEnd < minEnd) newEnd = minEnd;
            // The last segment may extend up to SourceDuration; any other segment is capped at the
            // next segment's start, keeping segments sorted and non-overlapping.
            var nextStart = index < Segments.Count - 1 ? Segments[index + 1].Start : SourceDuration;
            if (newEnd > nextStart) newEnd = nextStart;
            if (newEnd == segment.End) return false;

            PushUndo();
            Segments[index] = segment with { End = newEnd };
            return true;
        }

        /// <summary>
        /// Whether a split at <paramref name="at"/> would actually land strictly inside
        /// one of the existing segments.
        /// </summary>
        public bool CanSplitAt(TimeSpan at) => Segments.Exists(s => at > s.Start && at < s.End);

        /// <summary>
        /// Splits whichever existing segment contains <paramref name="at"/> into two, so
        /// either half can then be independently trimmed, removed, etc. Returns false if
        /// <paramref name="at"/> doesn't land strictly inside one (e.g. before/after the
        /// whole timeline, or dead center on an existing boundary).
        /// </summary>
        public bool SplitAt(TimeSpan at)
        {
            // The strict comparisons stop splits on an existing boundary, which would otherwise
            // create a zero-length segment.
            int index = Segments.FindIndex(s => at > s.Start && at < s.End);
            if (index < 0) return false;

            PushUndo();
            var original = Segments[index];
            Segments.RemoveAt(index);
            Segments.Insert(index, new EditSegment(original.Start, at));
            Segments.Insert(index + 1, new EditSegment(at, original.End));
            return true;
        }

        /// <summary>
        /// Removes the given segment entirely, leaving a gap in the timeline. Always
        /// keeps at least one segment so the project never becomes empty — removing the
        /// last remaining segment is a no-op (returns false) rather than an error.
        /// </summary>
        public bool RemoveSegment(EditSegment segment)
        {
            // Both checks run before PushUndo, so a segment not in the list records no undo step.
            if (Segments.Count <= 1 || !Segments.Contains(segment)) return false;
            PushUndo();
            return Segments.Remove(segment);
        }

        /// <summary>
        /// Converts a time on the edited (condensed) timeline into its corresponding
        /// source-media time. Times past the end map into the last segment.
        /// </summary>
        public TimeSpan EditedToSourceTime(TimeSpan editedTime)
        {
            if (Segments.Count == 0) return TimeSpan.Zero;
            if (editedTime < TimeSpan.Zero)
                editedTime = TimeSpan.Zero;

            TimeSpan cumulative = TimeSpan.Zero;
            for (int i = 0; i < Segments.Count; i++)
            {
                var seg = Segments[i];
                var segmentEnd = cumulative + seg.Duration;
                // The last segment also catches times past the total kept duration; the offset
                // clamp below then pins them to that segment's End.
                if (editedTime < segmentEnd || i == Segments.Count - 1)
                {
                    var offset = editedTime - cumulative;
                    // Only reachable if segments had negative duration; for ordered segments the
                    // offset is never below zero here.
                    if (offset < TimeSpan.Zero)
                        offset = TimeSpan.Zero;
                    if (offset > seg.Duration)
                        offset = seg.Duration;
                    return seg.Start + offset;
                }
                cumulative = segmentEnd;
            }
            return Segments[^1].End;
        }

        /// <summary>
        /// The segment that contains (or, past the end of the timeline, is the last
        /// available to) the given <paramref name="editedTime"/>, along with its start/
        /// end on the edited (condensed) timeline — null when there are no segments. Used
        /// where the caller needs to know which individual cut segment a time falls in,
        /// rather than just <see cref="EditedToSourceTime"/>'s resulting source position.
        /// </summary>
        public (EditSegment Segment, TimeSpan StartEdited, TimeSpan EndEdited)? GetSegmentAtEditedTime(TimeSpan editedTime)
        {
            TimeSpan cumulative = TimeSpan.Zero;
            for (int i = 0; i < Segments.Count; i++)
            {
                var seg = Segments[i];
                var segmentEnd = cumulative + seg.Duration;
                // Unlike EditedToSourceTime, a negative time is not clamped; it matches the first
                // segment because it is below that segment's end.
                if (editedTime < segmentEnd || i == Segments.Count - 1)
                {
                    return (seg, cumulative, segmentEnd);
                }
                cumulative = segmentEnd;
            }
            return null;
        }

        /// <summary>
        /// Converts a time on the original source video to its position on the
        /// condensed edited timeline, or null when that source time has been cut out
        /// (exists in no segment) — the inverse of <see cref="EditedToSourceTime"/>.
        /// </summary>
        public TimeSpan? SourceToEditedTime(TimeSpan sourceTime)
        {
            TimeSpan cumulative = TimeSpan.Zero;
            foreach (var seg in Segments)
            {
                // Both ends are inclusive, so a source time on a boundary shared by two touching
                // segments maps into the earlier one; with segments 0–5 s and 5–8 s, source 5 s
                // gives edited 5 s.
                if (sourceTime >= seg.Start && sourceTime <= seg.End)
                    return cumulative + (sourceTime - seg.Start);
                cumulative += seg.Duration;
            }
            return null;
        }

        /// <summary>
        /// Which of the current segments overlap the given source-media time range, as
        /// (edited-timeline start, edited-timeline end, overlap source start, overlap
        /// source end) tuples. Unlike <see cref="SourceToEditedTime"/>, a source range
        /// can straddle cut-out content, so one piece is returned per overlapping segment.
        /// </summary>
        public IEnumerable<(TimeSpan EditedStart, TimeSpan EditedEnd, TimeSpan SourceStart, TimeSpan SourceEnd)> SourceRangeToEditedRanges(TimeSpan sourceStart, TimeSpan sourceEnd)
        {
            TimeSpan cumulative = TimeSpan.Zero;
            foreach (var seg in Segments)
            {
                var overlapStart = sourceStart > seg.Start ? sourceStart : seg.Start;
                var overlapEnd = sourceEnd < seg.End ? sourceEnd : seg.End;
                // Only positive-length overlaps are returned, so a range that merely touches a
                // segment edge produces nothing for it.
                if (overlapEnd > overlapStart)
                    yield return (
                        cumulative + (overlapStart - seg.Start),
                        cumulative + (overlapEnd - seg.Start),
                        overlapStart,
                        overlapEnd);
                cumulative += seg.Duration;
            }
        }

        /// <summary>Adds a new annotation (drawing or text). Undo-able like any other edit.</summary>
        public void AddAnnotation(Annotation annotation)
        {
            PushUndo();
            Annotations.Add(annotation);
        }

        /// <summary>Removes the given annotation entirely.</summary>
        public void RemoveAnnotation(Annotation annotation)
        {
            PushUndo();
            // An undo step is recorded even when the annotation is not in the list.
            Annotations.Remove(annotation);
        }

        private TimeSpan Clamp(TimeSpan t)
        {
            if (t < TimeSpan.Zero) return TimeSpan.Zero;
            if (t > SourceDuration) return SourceDuration;
            return t;
        }

        /// <summary>
        /// Minimum duration a trim may leave on a segment or a voice-over take; at 50 ms a segment
        /// starting at 1 s can't end before 1.05 s.
        /// </summary>
        private static readonly TimeSpan MinSegmentLength = TimeSpan.FromMilliseconds(50);
    }

    /// <summary>A region of the source media that's kept in the output.</summary>
    public sealed record EditSegment(TimeSpan Start, TimeSpan End)
    {
        public TimeSpan Duration => End - Start;
    }
}
