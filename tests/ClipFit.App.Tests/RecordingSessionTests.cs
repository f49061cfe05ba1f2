using System.Reflection;
using ClipFit.App.Services.Recording;

namespace ClipFit.App.Tests;

// The session's rules that need no capture device: the encode-size fit and the free-space check.
public class RecordingSessionTests
{
    private static T Call<T>(string name, params object[] args) =>
        (T)typeof(RecordingSession).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

    [Theory]
    [InlineData(2560, 1440, 1920, 1080)] // scaled down to the box
    [InlineData(1000, 2000, 540, 1080)]  // a tall window keeps its aspect
    [InlineData(1280, 720, 1280, 720)]   // never scaled up
    [InlineData(1281, 721, 1280, 720)]   // odd sizes rounded down to even
    [InlineData(0, 0, 1920, 1080)]       // unknown source size gives the box
    public void EncodeSizeFitsTheResolutionBox(int srcWidth, int srcHeight, int width, int height)
    {
        var fit = Call<(int, int)>("FitWithinBoundingBox", srcWidth, srcHeight, (1920, 1080));
        Assert.Equal((width, height), fit);
    }

    [Fact]
    public void FreeSpaceIsReadForAFolderAndUnknownForAnInvalidPath()
    {
        Assert.True(Call<long?>("TryGetAvailableFreeBytes", Path.GetTempPath()) > 0);
        Assert.Null(Call<long?>("TryGetAvailableFreeBytes", "bad\0path"));
    }
}
