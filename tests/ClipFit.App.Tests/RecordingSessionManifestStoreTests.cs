/*
 * Exercises the manifest sidecar saved beside the parts of a split recording. A session can be
 * resolved from any part's path, and if the manifest is deleted it is rebuilt by scanning the part
 * files on disk. WriteParts gives part n a size of n*100 bytes and 10 s, so totals can be
 * predicted from the parts that remain.
 */
using ClipFit.App.Services.Editing;
using ClipFit.App.Services.Recording;

namespace ClipFit.App.Tests;

public class RecordingSessionManifestStoreTests
{
    private const string SessionId = "ClipFit_2024-01-02_030405";

    private static List<SplitPartResult> WriteParts(string folder, int count) =>
        Enumerable.Range(1, count).Select(n =>
        {
            // Parts are named as the session id plus _PartNNN, and that name pattern is how the
            // disk fallback finds them.
            var path = Path.Combine(folder, $"{SessionId}_Part{n:000}.mp4");
            File.WriteAllBytes(path, new byte[n * 100]);
            return new SplitPartResult(n, path, n * 100, TimeSpan.FromSeconds(10), true, null);
        }).ToList();

    [Fact]
    public void Saved_session_loads_back_and_reports_a_deleted_part_as_missing()
    {
        using var media = new SyntheticMedia();
        var parts = WriteParts(media.Folder, 3);
        RecordingSessionManifestStore.Save(media.Folder, SessionId, null, parts, 1_000_000, splitComplete: true);
        // Part 2 is deleted after the save, so the manifest still lists three parts, but only two
        // exist.
        File.Delete(parts[1].Path);

        var session = RecordingSessionManifestStore.ResolveSession(parts[2].Path)!;

        Assert.Equal(SessionId, session.SessionId);
        Assert.True(session.IsMultiPart);
        // Only the parts still present are counted: 100 + 300 = 400 bytes and 2 x 10 s = 20 s.
        Assert.Equal(new[] { 2 }, session.MissingPartNumbers);
        Assert.Equal(400, session.TotalBytes);
        Assert.Equal(TimeSpan.FromSeconds(20), session.TotalDuration);
        Assert.Equal(1_000_000, session.ConfiguredMaxBytesPerPart);
        Assert.Equal(Path.Combine(media.Folder, RecordingSessionManifestStore.ManifestFileNameFor(SessionId)), session.ManifestPath);
        // Known paths list only the files that exist, in part order.
        Assert.Equal(new[] { parts[0].Path, parts[2].Path }, session.AllKnownFilePaths);
    }

    [Fact]
    public void An_original_outside_the_folder_is_refused_and_a_deleted_manifest_falls_back_to_the_disk()
    {
        using var media = new SyntheticMedia();
        var folder = Directory.CreateDirectory(Path.Combine(media.Folder, "session")).FullName;
        File.WriteAllText(Path.Combine(media.Folder, "original.mp4"), "");
        var parts = WriteParts(folder, 3);
        // "../original.mp4" resolves outside the session folder, so Load drops it, and a split
        // saved as incomplete still counts as recoverable.
        RecordingSessionManifestStore.Save(folder, SessionId, "../original.mp4", parts, null, splitComplete: false);

        // Loaded before the manifest is deleted, so loaded reflects the saved manifest and not the
        // disk scan.
        var loaded = RecordingSessionManifestStore.Load(folder, SessionId)!;
        RecordingSessionManifestStore.DeleteSidecarByFileName(folder, RecordingSessionManifestStore.ManifestFileNameFor(SessionId));
        File.Delete(parts[1].Path);
        // With no manifest and part 2 gone, resolving from part 1 has to rebuild the session from
        // the files on disk.
        var discovered = RecordingSessionManifestStore.ResolveSession(parts[0].Path)!;

        Assert.Null(loaded.OriginalFullPath);
        Assert.True(loaded.IsRecoverable);
        // Discovery from the part files stops at the first gap.
        Assert.Null(discovered.ManifestPath);
        Assert.Equal(new[] { parts[0].Path }, discovered.Parts.Select(p => p.FullPath));
    }
}
