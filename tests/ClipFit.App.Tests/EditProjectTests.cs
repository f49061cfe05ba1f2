/*
 * Exercises EditProject's splitting, segment removal, trimming, undo history, dirty tracking and
 * track muting on a ten-second source built by one shared helper.
 */
using ClipFit.App.Models.Editing;

namespace ClipFit.App.Tests;

public class EditProjectTests
{
    /// <summary>
    /// Builds a 10 s, 64×36, 10 fps source with audio. ResetToFullDuration leaves one segment
    /// covering all of it, which the split test's Single check relies on.
    /// </summary>
    internal static EditProject TenSecondProject()
    {
        var project = new EditProject
        {
            SourcePath = "clip.mp4",
            SourceDuration = TimeSpan.FromSeconds(10),
            SourceWidth = 64,
            SourceHeight = 36,
            SourceFrameRate = 10,
            SourceHasAudio = true,
        };
        project.ResetToFullDuration();
        return project;
    }

    [Fact]
    public void Split_cut_and_trim_then_undo_and_redo_walk_the_history()
    {
        var project = TenSecondProject();
        project.MarkSaved();

        // Splitting at 4 s gives 0–4 s and 4–10 s. Removing the first leaves 4–10 s, and trimming
        // the end to 9 s leaves 4–9 s, hence 5 s.
        Assert.True(project.SplitAt(TimeSpan.FromSeconds(4)));
        Assert.True(project.RemoveSegment(project.Segments[0]));
        Assert.True(project.SetTrimEnd(TimeSpan.FromSeconds(9)));

        Assert.Equal(TimeSpan.FromSeconds(5), project.EditedDuration);
        Assert.True(project.IsDirty);
        // Edited time 1 s lands 1 s into the kept segment, which starts at 4 s of the source.
        Assert.Equal(TimeSpan.FromSeconds(5), project.EditedToSourceTime(TimeSpan.FromSeconds(1)));

        // Undoing the trim and then the removal restores 10 s. Redo reapplies only the removal (6
        // s). Two more undos return to the saved state, so the project is clean and has no history
        // left.
        project.Undo();
        project.Undo();
        Assert.Equal(TimeSpan.FromSeconds(10), project.EditedDuration);
        project.Redo();
        Assert.Equal(TimeSpan.FromSeconds(6), project.EditedDuration);
        project.Undo();
        project.Undo();
        Assert.False(project.IsDirty);
        Assert.False(project.CanUndo);
    }

    [Fact]
    public void Splits_only_inside_a_segment_and_the_last_segment_stays()
    {
        var project = TenSecondProject();

        Assert.False(project.SplitAt(TimeSpan.Zero));
        Assert.False(project.SplitAt(TimeSpan.FromSeconds(10)));
        Assert.False(project.RemoveSegment(project.Segments[0]));
        Assert.Single(project.Segments);
    }

    [Fact]
    public void Trims_are_clamped_to_the_source_and_a_minimum_length()
    {
        var project = TenSecondProject();

        Assert.True(project.SetTrimStart(TimeSpan.FromSeconds(20)));
        // A start past the end is clamped to 50 ms before the 10 s end, which is the shortest
        // allowed segment.
        Assert.Equal(TimeSpan.FromSeconds(10) - project.Segments[0].Start, TimeSpan.FromMilliseconds(50));

        project.Undo();
        // Undo restores the start at zero. A negative start then leaves it at zero, and the call
        // returns false.
        Assert.False(project.SetTrimStart(TimeSpan.FromSeconds(-3)));
        Assert.Equal(TimeSpan.Zero, project.OverallStart);
    }

    [Fact]
    public void Track_volume_and_mute_mark_the_project_dirty()
    {
        var project = TenSecondProject();
        project.MarkSaved();

        Assert.True(project.SetTrackMuted(0, true));
        Assert.Equal(0, project.EffectiveVolume(0));
        Assert.True(project.IsDirty);
    }
}
