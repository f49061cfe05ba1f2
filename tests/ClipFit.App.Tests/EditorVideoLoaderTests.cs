/*
 * Checks how the editor loader sorts recording parts into openable, missing and recovered ones,
 * and how discovered parts merge with a listed set.
 */
using ClipFit.App.Models.Recording;
using ClipFit.App.Services.Editing;

namespace ClipFit.App.Tests;

public class EditorVideoLoaderTests
{
    [Fact]
    public async Task Parts_missing_on_disk_are_left_out_by_number()
    {
        // Neither file exists on disk, so even the part flagged Exists is reported missing. The
        // flag alone does not make a part openable.
        string gone = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "_Part002.mp4");
        var parts = new[]
        {
            new RecordingSessionPartInfo(1, gone, 0, TimeSpan.FromSeconds(5), Exists: false),
            new RecordingSessionPartInfo(2, gone, 0, TimeSpan.FromSeconds(5), Exists: true)
        };

        EditorVideoLoader.PartOpenResult result = await EditorVideoLoader.EnsurePartsOpenableAsync(parts);

        Assert.Empty(result.Parts);
        Assert.Equal(new[] { 1, 2 }, result.MissingPartNumbers);
    }

    [Fact]
    public async Task Part_files_on_disk_that_the_list_lacks_come_back_as_recovered()
    {
        using var media = new SyntheticMedia();
        // Only Part001 is listed. Part002 sits beside it in the same folder and should come back
        // as recovered.
        string first = media.Recording("ClipFit_2024-01-02_030405_Part001.mp4", 1);
        media.Recording("ClipFit_2024-01-02_030405_Part002.mp4", 1);
        var listed = new[] { new RecordingSessionPartInfo(1, first, new FileInfo(first).Length, TimeSpan.FromSeconds(1), true) };

        EditorVideoLoader.PartOpenResult result = await EditorVideoLoader.EnsurePartsOpenableAsync(listed);

        Assert.Equal(new[] { 2 }, result.RecoveredParts.Select(p => p.PartNumber));
    }

    [Fact]
    public void Discovered_parts_replace_listed_ones_by_number_in_order()
    {
        // The listed parts are out of order, and part 2 is flagged missing. The found part 2
        // replaces it, and the result is sorted by number.
        var listed = new[] { new RecordingSessionPartInfo(2, "b", 0, TimeSpan.Zero, false), new RecordingSessionPartInfo(1, "a", 1, TimeSpan.Zero, true) };
        var found = new[] { new RecordingSessionPartInfo(2, "b", 9, TimeSpan.FromSeconds(3), true) };

        var merged = EditorVideoLoader.MergeDiscoveredParts(listed, found);

        Assert.Equal(new[] { 1, 2 }, merged.Select(p => p.PartNumber));
        Assert.True(merged[1].Exists);
        // A normalized copy keeps the folder and inserts .normalized before the extension.
        Assert.Equal(Path.Combine("d", "x.normalized.mp4"), RecordingIntakeConverter.MakeNormalizedPath(Path.Combine("d", "x.mp4")));
    }
}
