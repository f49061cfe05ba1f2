using System.Runtime.InteropServices;
using Windows.Graphics.Imaging;
using Windows.Storage;

namespace ClipFit.App.Services.Editing;

/// <summary>A probed source and the face-prep working folder that goes with it.</summary>
public sealed record FacePrepSourceInfo(VideoProbeResult Probe, string? FacePrepDirectory);

/// <summary>
/// Probes a file just handed to the editor. A recording that was only just finalized can still be
/// held by the writer for a moment, so a failed read is retried a few times before giving up.
/// </summary>
public static class FacePrepProbeRetry
{
    private const int Attempts = 3;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(500);

    public static async Task<FacePrepSourceInfo> ProbeVideoAsync(string path, string? facePrepDirectory)
    {
        // A photo has no media stream to probe: its size comes from the image, its length from the
        // display time chosen for it, with no audio.
        if (ImageFileExtensions.Contains(Path.GetExtension(path)))
        {
            StorageFile file = await StorageFile.GetFileFromPathAsync(path);
            using var stream = await file.OpenReadAsync();
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
            TimeSpan duration = PhotoDisplaySession.DurationFor(path) ?? PhotoDisplaySession.DefaultDisplayDuration;
            return new FacePrepSourceInfo(
                new VideoProbeResult(duration, (int)decoder.PixelWidth, (int)decoder.PixelHeight, 30, false, 0),
                facePrepDirectory);
        }

        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return new FacePrepSourceInfo(await Task.Run(() => VideoProbe.Probe(path)), facePrepDirectory);
            }
            catch (Exception ex) when (attempt < Attempts && ex is IOException or COMException or SharpGen.Runtime.SharpGenException)
            {
                await Task.Delay(RetryDelay);
            }
        }
    }
}
