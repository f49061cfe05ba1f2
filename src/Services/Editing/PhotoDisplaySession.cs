namespace ClipFit.App.Services.Editing;

/// <summary>Still-image types the editor opens as a clip of fixed length.</summary>
public static class ImageFileExtensions
{
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".bmp" };

    /// <summary>Takes an extension with its dot, as Path.GetExtension gives it.</summary>
    public static bool Contains(string? extension) => extension is not null && Extensions.Contains(extension);
}

/// <summary>
/// The still image open in the editor and how long it is shown. A photo has no duration of its own,
/// so the length chosen on open is kept here for the preview clip built from it.
/// </summary>
public static class PhotoDisplaySession
{
    /// <summary>Length of a photo opened without a chosen display time.</summary>
    public static readonly TimeSpan DefaultDisplayDuration = TimeSpan.FromSeconds(10);

    public static string? ImagePath { get; private set; }
    public static TimeSpan DisplayDuration { get; private set; }

    public static void Set(string imagePath, TimeSpan displayDuration)
    {
        ImagePath = imagePath;
        DisplayDuration = displayDuration;
    }

    /// <summary>The display length when <paramref name="path"/> is the open photo; null for anything else.</summary>
    public static TimeSpan? DurationFor(string path)
        => ImagePath is not null && string.Equals(ImagePath, path, StringComparison.OrdinalIgnoreCase) ? DisplayDuration : null;
}

/// <summary>How far face preparation got for a freshly imported video.</summary>
public enum FacePrepImportStage
{
    NotApplicable,
    Succeeded,
    Failed
}
