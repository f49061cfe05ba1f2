namespace ClipFit.App.Services;

/// <summary>File work on finished recordings.</summary>
public static class MediaClipService
{
    /// <summary>Copies a recording to a path the user chose, replacing what is there.</summary>
    public static void CopyToSelectedPath(string sourcePath, string destinationPath) =>
        File.Copy(sourcePath, destinationPath, overwrite: true);
}
