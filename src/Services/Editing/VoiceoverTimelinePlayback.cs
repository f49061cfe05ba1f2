using System.Runtime.InteropServices;
using ClipFit.App.Models.Editing;
using Windows.Media.Editing;
using Windows.Storage;

namespace ClipFit.App.Services.Editing;

/// <summary>
/// The voiceover takes of one project, loaded as media clips so the preview can mix them over the
/// edited video. Built again whenever the project or its file location changes.
/// </summary>
public sealed class VoiceoverTimelinePlayback : IDisposable
{
    private readonly Dictionary<string, MediaClip> _clipsByTakeId = new();

    public IReadOnlyDictionary<string, MediaClip> ClipsByTakeId => _clipsByTakeId;

    private VoiceoverTimelinePlayback()
    {
    }

    /// <summary>
    /// Loads every take's asset from the project's sibling assets folder. One unreadable asset
    /// fails the whole mix, so the caller can open the video without it rather than with a gap.
    /// </summary>
    public static async Task<VoiceoverTimelinePlayback> BuildAsync(EditProject project, string projectFilePath)
    {
        string assetsDirectory = VoiceoverAssetStore.AssetsDirectoryFor(projectFilePath);
        var playback = new VoiceoverTimelinePlayback();
        foreach (VoiceoverTake take in project.VoiceoverTakes)
        {
            try
            {
                StorageFile file = await StorageFile.GetFileFromPathAsync(Path.Combine(assetsDirectory, take.AssetFileName));
                playback._clipsByTakeId[take.Id] = await MediaClip.CreateFromFileAsync(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException or ArgumentException)
            {
                playback.Dispose();
                throw new PlayerCreateException($"Voiceover take '{take.AssetFileName}' couldn't be loaded: {ex.Message}", ex);
            }
        }
        return playback;
    }

    public void Dispose() => _clipsByTakeId.Clear();
}

/// <summary>A player or mix for the editor's preview could not be built.</summary>
public sealed class PlayerCreateException(string message, Exception inner) : Exception(message, inner);
