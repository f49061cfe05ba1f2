using System.Runtime.InteropServices;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace ClipFit.App.Services.Recording;

/// <summary>
/// The Last Recording panel's still image for a session, kept under the app's local data as
/// "&lt;session id&gt;.png". It is made once from the recording's own file, so it is still there
/// once the files are gone; a session without one shows no image.
/// </summary>
public static class RecordingThumbnailService
{
    public static string ThumbnailFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClipFit", "Thumbnails");

    public static async Task<ImageSource?> LoadAsync(string sessionId, string sourcePath)
    {
        var path = Path.Combine(ThumbnailFolder, sessionId + ".png");
        if (!File.Exists(path) && File.Exists(sourcePath))
        {
            try
            {
                var source = await StorageFile.GetFileFromPathAsync(sourcePath);
                using var thumbnail = await source.GetThumbnailAsync(ThumbnailMode.VideosView);
                // Without a frame of the video (null, or the file type's icon) nothing is kept.
                if (thumbnail?.Type != ThumbnailType.Image) return null;
                var decoder = await BitmapDecoder.CreateAsync(thumbnail);
                using var bitmap = await decoder.GetSoftwareBitmapAsync();
                Directory.CreateDirectory(ThumbnailFolder);
                var folder = await StorageFolder.GetFolderFromPathAsync(ThumbnailFolder);
                var file = await folder.CreateFileAsync(sessionId + ".png", CreationCollisionOption.ReplaceExisting);
                using (var output = await file.OpenAsync(FileAccessMode.ReadWrite))
                {
                    var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output);
                    encoder.SetSoftwareBitmap(bitmap);
                    await encoder.FlushAsync();
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException)
            {
                // No still is no reason to keep the panel from showing.
                Diagnostics.Log($"Couldn't make the thumbnail of {sourcePath}: {ex.Message}", e: ex);
                File.Delete(path);
            }
        }
        return File.Exists(path) ? new BitmapImage(new Uri(path)) : null;
    }
}
