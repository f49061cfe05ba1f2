using ClipFit.App.Services.Editing;

namespace ClipFit.App.Tests;

public class RecordingSplitterTests
{
    [Fact]
    public void Split_makes_parts_under_the_limit_that_cover_the_whole_recording()
    {
        using var media = new SyntheticMedia();
        // 8 s at about 2.1 Mbit/s is about 2.1 MB, so a 1 MB limit needs several parts.
        var source = media.Recording("ClipFit_2024-01-02_030405.mp4", 8);
        var splitter = new RecordingSplitter();
        var reports = new List<SplitProgressEventArgs>();
        splitter.Progress += (_, e) => reports.Add(e);

        var result = splitter.Split(source, 1_000_000, keepOriginal: true, CancellationToken.None);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.True(result.Parts.Count >= 2);
        Assert.All(result.Parts, p => Assert.InRange(new FileInfo(p.Path).Length, 1, 1_000_000));
        // A part's file may run on by the rest of its last frame (0.1 s).
        Assert.All(result.Parts, p => Assert.InRange(VideoProbe.Probe(p.Path).Duration - p.Duration, TimeSpan.Zero, TimeSpan.FromSeconds(0.1)));
        Assert.Equal(TimeSpan.FromSeconds(8), result.Parts.Aggregate(TimeSpan.Zero, (sum, p) => sum + p.Duration));
        Assert.True(File.Exists(source));
        Assert.Equal(Enumerable.Range(1, result.Parts.Count), reports.Where(r => !r.Completed).Select(r => r.PartNumber));
        Assert.True(reports[^1] is { Completed: true, Cancelled: false } && reports[^1].TotalParts == result.Parts.Count);
    }
}
