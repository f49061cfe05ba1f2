/*
 * Checks the logic behind the last-recording panel: which file the preview plays and where parts
 * start, which file the editor opens, deleting session files one by one, and which part a position
 * falls in.
 */
using ClipFit.App.Models.Recording;
using ClipFit.App.Services.Recording;

namespace ClipFit.App.Tests;

public class LastRecordingPanelTests
{
    /// <summary>
    /// Part n lives at /rec/P{n}.mp4 with the given duration and Exists flag. A null original is
    /// passed through with the null-forgiving operator.
    /// </summary>
    private static RecordingSessionInfo Session(string? original, params (int n, double s, bool exists)[] parts) => new()
    {
        SessionId = "ClipFit_2024-05-01_134501",
        FolderPath = "/rec",
        OriginalFullPath = original!,
        Parts = parts.Select(p => new RecordingSessionPartInfo(p.n, $"/rec/P{p.n}.mp4", 1000, TimeSpan.FromSeconds(p.s), p.exists)).ToList(),
    };

    [Fact]
    public void Preview_plays_the_original_with_part_starts_while_it_exists_else_the_first_playable_part()
    {
        var session = Session("/rec/orig.mp4", (1, 60, true), (2, 30, false), (3, 45, true));

        // The original plays, and part 2 is flagged missing. So the starts are 0 and 60 s for
        // parts 1 and 3, and the total is 60 + 45 = 105 s.
        var (path, d) = PartTransitionPlaybackLogic.ResolveSessionForPreview(session, _ => true);
        Assert.Equal("/rec/orig.mp4", path);
        Assert.Equal([TimeSpan.Zero, TimeSpan.FromSeconds(60)], d.Starts);
        Assert.Equal(TimeSpan.FromSeconds(105), d.Total);

        (path, d) = PartTransitionPlaybackLogic.ResolveSessionForPreview(session, p => p == "/rec/P3.mp4");
        // The exists check accepts only P3, so the original and part 1 are passed over, and P3
        // plays alone from zero.
        Assert.Equal("/rec/P3.mp4", path);
        Assert.Equal([TimeSpan.Zero], d.Starts);
        Assert.Equal(TimeSpan.FromSeconds(45), d.Total);
    }

    [Fact]
    public void Editor_single_choice_is_the_original_else_the_last_existing_part()
    {
        Assert.Equal("/rec/orig.mp4", EditorEntryLogic.OriginalOrLastPart(Session("/rec/orig.mp4", (1, 1, true), (2, 1, true))));
        var noOriginal = Session(null, (1, 1, true), (2, 1, true), (3, 1, false));
        // There is no original, and part 3 is flagged missing, so the last existing part is part
        // 2.
        Assert.Equal("/rec/P2.mp4", EditorEntryLogic.OriginalOrLastPart(noOriginal));
        Assert.Equal("Part 002 only", EditorEntryLogic.SingleSelectionLabels(noOriginal).SingleRadioLabel);
    }

    [Fact]
    public void Deleting_a_session_goes_on_past_a_locked_file_and_reports_it()
    {
        var deleted = new List<string>();
        var failures = RecordingDeletionLogic.DeleteSessionFilesIndividually(["a.mp4", "b.mp4", "c.mp4"], p =>
        {
            if (p == "b.mp4") throw new IOException("in use");
            deleted.Add(p);
        });

        // The throw for b.mp4 is caught per file, so c.mp4 is still deleted. The failure reads
        // path: message.
        Assert.Equal(["a.mp4", "c.mp4"], deleted);
        Assert.Equal("b.mp4: in use", Assert.Single(failures));
    }

    [Fact]
    public void The_playing_part_is_the_last_one_started_at_or_before_the_position()
    {
        TimeSpan[] starts = [TimeSpan.Zero, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(120)];
        // 90 s follows the 60 s start, giving the second number, 2. 120 s sits on a start and
        // gives 4. A negative position or no starts gives 1.
        Assert.Equal(2, MainWindow.PartNumberAtPosition(TimeSpan.FromSeconds(90), starts, [1, 2, 4]));
        Assert.Equal(4, MainWindow.PartNumberAtPosition(TimeSpan.FromSeconds(120), starts, [1, 2, 4]));
        Assert.Equal(1, MainWindow.PartNumberAtPosition(TimeSpan.FromSeconds(-1), starts, [1, 2, 4]));
        Assert.Equal(1, MainWindow.PartNumberAtPosition(TimeSpan.Zero, [], []));
    }
}
