/*
 * Checks saving and reloading project files, the status given for each kind of bad file, and the
 * voiceover assets folder's lifecycle around a project.
 */
using ClipFit.App.Services.Editing;

namespace ClipFit.App.Tests;

public sealed class ProjectFilesTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own temp folder. Dispose
    /// deletes that folder with everything in it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("clipfit-project-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void A_saved_project_reopens_with_its_segments()
    {
        string path = EditProjectFileStore.DefaultPathFor(Path.Combine(_dir, "clip.mp4"));
        var data = new EditProjectFileData
        {
            SourcePath = Path.Combine(_dir, "clip.mp4"),
            Segments = { new ProjectSegmentData { StartSeconds = 1, EndSeconds = 4 } },
        };

        EditProjectFileStore.Save(path, data);
        var result = EditProjectFileStore.Load(path);

        Assert.Equal(ProjectLoadStatus.Success, result.Status);
        Assert.Equal(EditProjectFileStore.CurrentFormatVersion, result.Data!.FormatVersion);
        Assert.Equal(4, Assert.Single(result.Data.Segments).EndSeconds);
        // No path + .tmp file may be left beside the saved project.
        Assert.False(File.Exists(path + ".tmp"));
    }

    /// <summary>
    /// Unparsable JSON and a literal null are Corrupt. Version 99 and a missing version are
    /// UnsupportedVersion. Version 3 with no segments is Invalid.
    /// </summary>
    [Theory]
    [InlineData("{ not json", ProjectLoadStatus.Corrupt)]
    [InlineData("null", ProjectLoadStatus.Corrupt)]
    [InlineData("{\"FormatVersion\": 99, \"SourcePath\": \"a.mp4\", \"Segments\": [{\"EndSeconds\": 1}]}", ProjectLoadStatus.UnsupportedVersion)]
    [InlineData("{\"SourcePath\": \"a.mp4\", \"Segments\": [{\"EndSeconds\": 1}]}", ProjectLoadStatus.UnsupportedVersion)]
    [InlineData("{\"FormatVersion\": 3, \"SourcePath\": \"a.mp4\", \"Segments\": []}", ProjectLoadStatus.Invalid)]
    public void A_bad_project_file_is_refused_with_its_reason(string json, ProjectLoadStatus expected)
    {
        string path = Path.Combine(_dir, "bad" + EditProjectFileStore.FileSuffix);
        File.WriteAllText(path, json);

        Assert.Equal(expected, EditProjectFileStore.Load(path).Status);
        // A path that does not exist reports FileNotFound rather than Corrupt.
        Assert.Equal(ProjectLoadStatus.FileNotFound, EditProjectFileStore.Load(path + ".gone").Status);
    }

    [Fact]
    public void Voiceover_takes_are_finalized_collected_and_moved_on_save_as()
    {
        string project = Path.Combine(_dir, "a.clipfit");
        string assets = VoiceoverAssetStore.AssetsDirectoryFor(project);
        string temp = VoiceoverAssetStore.NewTempRecordingPath(assets);
        File.WriteAllText(temp, "take");
        string stale = VoiceoverAssetStore.NewTempRecordingPath(assets);
        File.WriteAllText(stale, "crashed");
        // Backdating the second temp file by two hours makes it stale for the cleanup, while the
        // first is finalized.
        File.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddHours(-2));

        string take = VoiceoverAssetStore.FinalizeRecordedTake(assets, temp);
        VoiceoverAssetStore.CleanUpStaleTempRecordings(assets);
        // Only the finalized take remains: the stale temp file is removed and the first temp file
        // no longer sits under its temp name.
        Assert.Equal(new[] { take }, Directory.GetFiles(assets).Select(Path.GetFileName));

        // The take is in the referenced list, so it must not be deleted.
        VoiceoverAssetStore.DeleteIfUnreferenced(assets, take, new[] { take });
        Assert.True(File.Exists(Path.Combine(assets, take)));

        string moved = Path.Combine(_dir, "b.clipfit");
        // Save-as to b.clipfit moves the assets folder to b's location and removes the old one.
        VoiceoverAssetStore.RelocateAssetsIfNeeded(project, moved);
        Assert.False(Directory.Exists(assets));
        Assert.True(File.Exists(Path.Combine(VoiceoverAssetStore.AssetsDirectoryFor(moved), take)));
    }
}
