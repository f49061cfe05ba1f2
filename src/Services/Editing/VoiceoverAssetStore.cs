using ClipFit.App.Models.Editing;

namespace ClipFit.App.Services.Editing;

/// <summary>
/// Manages the on-disk lifecycle of voiceover audio assets. Each project file has a
/// sibling directory named "{projectfilename}.voiceovers". Recorded takes are stored as
/// GUID-named .m4a files inside that directory. The store handles recording sessions
/// (temp paths / finalize) and garbage collection so abandoned takes and orphaned assets don't
/// accumulate across autosave cycles.
/// </summary>
public static class VoiceoverAssetStore
{
    /// <summary>
    /// Stale temp files older than this are removed on project open. Keeps a crashed
    /// recording from lingering across sessions indefinitely without threatening a take
    /// that is genuinely still in progress.
    /// </summary>
    public static readonly TimeSpan StaleTempRecordingAge = TimeSpan.FromHours(1);
    /// <summary>
    /// Appended to the full project file name, so "a.clipfitproject.json" pairs with
    /// "a.clipfitproject.json.voiceovers".
    /// </summary>
    public const string AssetsDirectorySuffix = ".voiceovers";

    /// <summary>
    /// Returns the sibling assets directory path for a project file path, without
    /// creating it. Pure function – no side effects.
    /// </summary>
    public static string AssetsDirectoryFor(string currentProjectFilePath)
        => currentProjectFilePath + AssetsDirectorySuffix;

    /// <summary>
    /// Moves <paramref name="tempFilePath"/> into <paramref name="assetsDirectory"/> under a
    /// fresh GUID name ending in ".m4a". Creates the directory if it doesn't exist. Returns
    /// just the file name (not the full path) so callers can store it in a project model
    /// and resolve the absolute path later against the project's current location.
    /// </summary>
    public static string FinalizeRecordedTake(string assetsDirectory, string tempFilePath)
    {
        Directory.CreateDirectory(assetsDirectory);
        // The "N" format gives 32 hex digits with no dashes. Because the name is always new,
        // overwrite: false only fails on a practically impossible collision.
        var assetFileName = Guid.NewGuid().ToString("N") + ".m4a";
        var destinationPath = Path.Combine(assetsDirectory, assetFileName);
        // Throws if the temp file is missing or the destination exists; the directory made above
        // is not removed on failure.
        File.Move(tempFilePath, destinationPath, overwrite: false);
        return assetFileName;
    }

    /// <summary>
    /// Keeps a finished recording: moves the temp file into the assets folder and returns a new
    /// take placed at <paramref name="startOffset"/> on the edited timeline.
    /// </summary>
    public static VoiceoverTake MoveTempToTake(string tempFilePath, string assetsDirectory, TimeSpan startOffset, TimeSpan duration)
        => VoiceoverTake.Create(FinalizeRecordedTake(assetsDirectory, tempFilePath), startOffset, duration);

    /// <summary>Where chunks get written while a recording is live.</summary>
    public static string NewTempRecordingPath(string assetsDirectory)
    {
        Directory.CreateDirectory(assetsDirectory);
        // The leading ".recording_" prefix and ".tmp.m4a" ending must match the pattern in
        // CleanUpStaleTempRecordings, or abandoned temps are never collected.
        return Path.Combine(assetsDirectory, ".recording_" + Guid.NewGuid().ToString("N") + ".tmp.m4a");
    }

    /// <summary>
    /// Removes a single asset file by name, used when undo strips a voiceover off the
    /// timeline or when a project replaces its asset set. No-op if the file is still
    /// referenced or doesn't exist (e.g. already collected) so callers can always call
    /// this after removing the model.
    /// </summary>
    public static void DeleteIfUnreferenced(string assetsDirectory, string assetFileName, IReadOnlyCollection<string> stillReferenced)
    {
        // Matching uses the collection's own comparer, so with a case-sensitive set a name
        // differing only in case counts as unreferenced.
        if (stillReferenced.Contains(assetFileName)) return;
        var path = Path.Combine(assetsDirectory, assetFileName);
        try
        {
            // Only IOException is swallowed. UnauthorizedAccessException and other errors still
            // reach the caller.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException)
        {
            // Best-effort cleanup; locked files (player mid-read) stay around until next
            // cleanup pass rather than failing the caller's flow.
        }
    }

    /// <summary>
    /// Removes leftover ".recording_*.tmp.m4a" files older than
    /// <see cref="StaleTempRecordingAge"/>, used when a project opens.
    /// </summary>
    public static void CleanUpStaleTempRecordings(string assetsDirectory)
    {
        if (!Directory.Exists(assetsDirectory)) return;
        var cutoff = DateTime.UtcNow - StaleTempRecordingAge;
        foreach (var file in Directory.GetFiles(assetsDirectory, ".recording_*.tmp.m4a"))
        {
            try
            {
                // Age is judged by last write time, so a recording still writing chunks keeps
                // refreshing its time and survives the one-hour cutoff.
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                {
                    File.Delete(file);
                }
            }
            catch (IOException)
            {
                // Leave the file for the next pass; never let cleanup crash a project open.
            }
        }
    }

    /// <summary>
    /// Moves the assets from the old project's sibling directory into the new project's
    /// sibling directory, if the two are different. Used when Save As creates a new project
    /// file location.
    /// </summary>
    public static void RelocateAssetsIfNeeded(string? previousProjectFilePath, string newProjectFilePath)
    {
        if (previousProjectFilePath is null) return;
        var oldDir = AssetsDirectoryFor(previousProjectFilePath);
        var newDir = AssetsDirectoryFor(newProjectFilePath);
        // The comparison is case-insensitive, matching Windows paths, so a Save As that only
        // changes case does not move anything.
        if (string.Equals(oldDir, newDir, StringComparison.OrdinalIgnoreCase)) return;
        if (!Directory.Exists(oldDir)) return;

        if (Directory.Exists(newDir))
        {
            // New project inherits any assets already living in its sibling. Move ones that
            // don't collide; leave collisions in the old directory.
            foreach (var file in Directory.GetFiles(oldDir))
            {
                var target = Path.Combine(newDir, Path.GetFileName(file));
                if (!File.Exists(target))
                {
                    // A failure here throws and stops the loop partway, leaving assets split
                    // across both directories.
                    File.Move(file, target);
                }
            }
            // If the old directory is now empty, remove it; otherwise leave it for
            // inspection of any skipped collisions.
            try
            {
                // The non-recursive Delete throws IOException while anything is left, so
                // collisions keep the old directory intact.
                Directory.Delete(oldDir);
            }
            catch (IOException)
            {
                // Directory still has unmoved files (collisions); next save-as pass can
                // clean up once the user resolves the conflict.
            }
        }
        else
        {
            var newParent = Path.GetDirectoryName(newDir);
            if (!string.IsNullOrEmpty(newParent)) Directory.CreateDirectory(newParent);
            // The parent is created first because Directory.Move needs it to exist; newDir itself
            // must not exist, which the branch above ensures.
            Directory.Move(oldDir, newDir);
        }
    }
}
