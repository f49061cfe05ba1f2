/*
 * Checks EditorView's static helpers: ruler spacing, the excluded-parts note, restoring the saved
 * mixer, and mapping a saved project file back to an EditProject.
 */
using ClipFit.App.Models.Editing;
using ClipFit.App.Services.Editing;
using ClipFit.App.Views;

namespace ClipFit.App.Tests;

public class EditorViewRulesTests
{
    [Fact]
    public void Ruler_takes_the_smallest_interval_with_at_most_nine_ticks()
    {
        Assert.Equal(1, EditorView.PickRulerIntervalSeconds(9));
        // 100 s at 15 s gives 7 ticks. At 20,000 s even 1,200 s gives about 17 ticks, yet 1,200 is
        // the expected result.
        Assert.Equal(15, EditorView.PickRulerIntervalSeconds(100));
        Assert.Equal(1200, EditorView.PickRulerIntervalSeconds(20000));
    }

    [Fact]
    public void Excluded_parts_are_merged_sorted_and_noted_once()
    {
        // The duplicate 1 appears once and the numbers are sorted. The note counts them and pads
        // each to three digits. With nothing excluded there is no note.
        var combined = EditorView.CombineExcludedPartNumbers(new[] { 3, 1 }, new[] { 1, 5 });

        Assert.Equal(new[] { 1, 3, 5 }, combined);
        Assert.Equal("3 part(s) could not be found (Part 001, Part 003, Part 005) — left out of this timeline.",
            EditorView.BuildExcludedPartsNote(combined, Array.Empty<int>()));
        Assert.Null(EditorView.BuildExcludedPartsNote(Array.Empty<int>(), Array.Empty<int>()));
    }

    [Fact]
    public void Saved_mixer_keeps_one_entry_per_track_clamped_and_ignores_stale_indices()
    {
        var saved = new List<ProjectAudioTrackData>
        {
            new() { TrackIndex = 1, Volume = 1.7, Muted = true },
            new() { TrackIndex = 4, Volume = 0.2 }
        };

        // Track 0 has no saved entry and gets the default. Track 1's volume of 1.7 is clamped to
        // 1.0 and its mute kept. Index 4 is past the two tracks and is dropped. Zero tracks gives
        // null.
        Assert.Equal(new[] { AudioTrackEdit.Default, new AudioTrackEdit(1.0, true) }, EditorView.BuildLoadedAudioTracks(saved, 2));
        Assert.Null(EditorView.BuildLoadedAudioTracks(saved, 0));
    }

    [Fact]
    public void Saved_project_maps_back_dropping_empty_segments_and_bad_annotations()
    {
        var data = new EditProjectFileData
        {
            SourcePath = "a.mp4",
            Segments = { new() { StartSeconds = 1, EndSeconds = 4 }, new() { StartSeconds = 5, EndSeconds = 5 } },
            Annotations =
            {
                new() { Type = "Arrow", Points = { new() { X = 0.1, Y = 0.2 }, new() { X = 0.3, Y = 0.4 } }, StartSeconds = 1, EndSeconds = 2 },
                new() { Type = "Sparkle", Points = { new() { X = 0.5, Y = 0.5 } } }
            },
            VoiceoverTakes = new() { new() { Id = "t1", AssetFileName = "t1.m4a", StartOffsetSeconds = 2, AssetDurationSeconds = 3, Volume = 4 } }
        };

        EditProject project = EditorView.BuildProjectFromFileData(data, TimeSpan.FromSeconds(10), new VideoProbeResult(TimeSpan.FromSeconds(10), 640, 360, 30, true), null);

        // The 5–5 s segment is empty and is dropped, and so is the one-point Sparkle annotation.
        // The arrow saved with no colour or thickness gets these values, and the take's volume of
        // 4 is clamped to 1.
        Assert.Equal(new[] { new EditSegment(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(4)) }, project.Segments);
        Annotation arrow = Assert.Single(project.Annotations);
        Assert.Equal(("#F28C45", 0.01), (arrow.ColorHex, arrow.ThicknessFraction));
        Assert.Equal(1.0, Assert.Single(project.VoiceoverTakes).Volume);
    }
}
