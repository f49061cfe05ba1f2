using ClipFit.App.Services.Editing;

namespace ClipFit.App.Tests;

/// <summary>A temp folder with small synthetic recordings written through the project's ExportEncoder.</summary>
public sealed class SyntheticMedia : IDisposable
{
    public const int Width = 64, Height = 36, Fps = 10;

    public string Folder { get; } = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), $"clipfit_media_{Guid.NewGuid():N}")).FullName;

    /// <summary>64x36 at 10 fps with 48 kHz stereo PCM in 100 ms blocks, encoded at the given bit rate.</summary>
    public string Recording(string name, int seconds, int videoBitrateBps = 2_000_000)
    {
        var path = Path.Combine(Folder, name);
        using var encoder = new ExportEncoder(path, Width, Height, Fps, videoBitrateBps, true, 128_000);
        encoder.Start();
        for (int i = 0; i < seconds * Fps; i++)
        {
            var frame = new byte[Width * Height * 4];
            Array.Fill(frame, (byte)(i * 7));
            encoder.WriteVideoFrame(frame, i * 1_000_000L, 1_000_000L);
            var pcm = new byte[4_800 * 4];
            Array.Fill(pcm, (byte)i);
            encoder.WriteAudioSamples(pcm, i * 1_000_000L, 1_000_000L);
        }
        encoder.Finish();
        return path;
    }

    public void Dispose() => Directory.Delete(Folder, recursive: true);
}
