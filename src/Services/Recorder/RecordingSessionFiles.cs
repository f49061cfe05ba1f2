namespace ClipFit.App.Services.Recorder;

/// <summary>File operations on a recording session's own files.</summary>
public static class RecordingSessionFiles
{
    /// <summary>
    /// Deletes the original continuous recording of a split session; its parts stay. A file already
    /// gone counts as deleted.
    /// </summary>
    public static void DeleteOriginalSourcePart(string originalPath) => File.Delete(originalPath);
}
