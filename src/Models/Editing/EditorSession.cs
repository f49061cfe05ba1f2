using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Media.Editing;
using Windows.Media.Playback;
using ClipFit.App.Services.Editing;

namespace ClipFit.App.Models.Editing
{
    /// <summary>Root object for an active editing session.</summary>
    public sealed class EditorSession
    {
        /// <summary>
        /// Null until a recording is opened; the session object outlives each open file.
        /// </summary>
        public EditProject? Project { get; set; }
        public MediaClip? MasterClip { get; set; }

        /// <summary>
        /// Every part of the recording session (Part0, Part1, …), keyed by file path.
        /// The preview looks up each segment's source part here by its Path. Set in place of
        /// MasterClip, which is then null, when a multi-part session or its project opens.
        /// </summary>
        public Dictionary<string, MediaClip>? MasterClipsByPath { get; set; }
        /// <summary>
        /// Created once with the session and never replaced, so handlers attached to it stay valid
        /// across files.
        /// </summary>
        public MediaPlayer MediaPlayer { get; } = new();

        /// <summary>
        /// Holds a reference into the project's segments, so it must be cleared or reset when
        /// Project changes.
        /// </summary>
        public EditSegment?  SelectedSegment    { get; set; }
        public Annotation?   SelectedAnnotation { get; set; }

        /// <summary>Voiceover MediaClips keyed by take ID, for mixing into the preview composition.</summary>
        public Dictionary<string, MediaClip> VoiceoverClipsByTakeId { get; } = new();

        private VoiceoverTimelinePlayback? _voiceoverPlayback;

        /// <summary>
        /// The loaded voiceover takes of the open project. The preview mixes takes from
        /// <see cref="VoiceoverClipsByTakeId"/>, so setting this hands its clips on there.
        /// </summary>
        public VoiceoverTimelinePlayback? VoiceoverPlayback
        {
            get => _voiceoverPlayback;
            set
            {
                _voiceoverPlayback = value;
                VoiceoverClipsByTakeId.Clear();
                foreach (var (takeId, clip) in value?.ClipsByTakeId ?? new Dictionary<string, MediaClip>())
                    VoiceoverClipsByTakeId[takeId] = clip;
            }
        }
        /// <summary>
        /// Text shown for the open file; null when nothing is open.
        /// </summary>
        public string?       OpenFileDisplayText { get; set; }

        /// <summary>Multi-part session part numbers left out of the timeline as missing or unopenable.</summary>
        public IReadOnlyList<int>? ExcludedPartNumbers { get; set; }

        /// <summary>
        /// The excluded part numbers the user agreed to export without; export warns again only
        /// when the excluded set differs from this one.
        /// </summary>
        public IReadOnlyList<int>? ConfirmedIncompleteExportPartNumbers { get; set; }

        /// <summary>On-disk project file path for the open recording (null until saved or opened from file).</summary>
        public string?       CurrentProjectFilePath    { get; set; }

        /// <summary>Called before opening a file or project so the voiceover recorder can release the mic and commit active takes.</summary>
        public Func<Task>?   StopActiveVoiceoverRecordingAsync { get; set; }
    }
}
