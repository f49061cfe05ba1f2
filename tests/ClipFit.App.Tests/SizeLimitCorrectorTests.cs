/*
 * Tests SizeLimitCorrector.TryCorrect. A 6 s oversize recording is rewritten in place under 1 MB,
 * keeps its duration and leaves no other file. A missing path or a file that is not media is
 * reported without an attempt and left unchanged.
 */
using ClipFit.App.Services.Editing;

namespace ClipFit.App.Tests;

public class SizeLimitCorrectorTests
{
    [Fact]
    public void TryCorrect_brings_an_oversize_recording_under_its_limit()
    {
        using var media = new SyntheticMedia();
        var path = media.Recording("part.mp4", 6);
        // Precondition: 6 s at SyntheticMedia's default 2 Mbit/s must be over the limit, or the
        // correction would prove nothing.
        Assert.True(new FileInfo(path).Length > 1_000_000);

        var result = SizeLimitCorrector.TryCorrect(path, 1_000_000, CancellationToken.None);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.InRange(new FileInfo(path).Length, 1, 1_000_000);
        Assert.Equal(6, VideoProbe.Probe(path).Duration.TotalSeconds, 2);
        // A single file in the folder shows the result replaced the original and no temporary
        // output was left behind.
        Assert.Single(Directory.GetFiles(media.Folder));
    }

    [Fact]
    public void TryCorrect_reports_a_missing_or_unreadable_recording_without_attempting()
    {
        using var media = new SyntheticMedia();
        var foreign = Path.Combine(media.Folder, "foreign.mp4");
        File.WriteAllText(foreign, "not a recording");

        var missing = SizeLimitCorrector.TryCorrect(Path.Combine(media.Folder, "gone.mp4"), 1_000_000, CancellationToken.None);
        // A 1-byte limit would force a correction on any readable file, so Attempted being false
        // shows the probe refused the file first.
        var unreadable = SizeLimitCorrector.TryCorrect(foreign, 1, CancellationToken.None);

        Assert.False(missing.Attempted || missing.Success);
        Assert.Equal("The recording to correct no longer exists.", missing.ErrorMessage);
        Assert.False(unreadable.Attempted);
        Assert.Equal("not a recording", File.ReadAllText(foreign));
    }
}
