using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace ClipFit.App.Services.Recording;

/// <summary>
/// The Last Recording panel's still image for a session, kept under the app's local data as
/// "&lt;session id&gt;.png". A session without one shows no image.
/// </summary>
public static class RecordingThumbnailService
{
    public static string ThumbnailFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClipFit", "Thumbnails");

    public static Task<ImageSource?> LoadAsync(string sessionId)
    {
        var path = Path.Combine(ThumbnailFolder, sessionId + ".png");
        ImageSource? image = File.Exists(path) ? new BitmapImage(new Uri(path)) : null;
        return Task.FromResult(image);
    }
}
