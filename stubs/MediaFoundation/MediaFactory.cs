// Stand-in for the Vortice.MediaFoundation package (not served here; Media Foundation is Windows-only).
// The MF* entry points the project calls. Own code, written from the project's calls.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    public static Result MFStartup(bool useLightVersion = false) => Result.Ok;

    public static Result MFShutdown() => Result.Ok;

    public static IMFAttributes MFCreateAttributes(int initialSize) => new();

    public static IMFMediaType MFCreateMediaType() => new();

    public static IMFSample MFCreateSample() => new();

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => new(new byte[maxLength]);

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => new();

    /// <summary>Direct3D textures cannot be read here, so a surface never becomes a sample.</summary>
    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ComObject surface, int subresourceIndex, bool bottomUpWhenLinear) =>
        throw new PlatformNotSupportedException("Direct3D surface buffers need Windows.");

    public static IMFSinkWriter MFCreateSinkWriterFromURL(string outputUrl, ComObject? byteStream, IMFAttributes? attributes) =>
        new(outputUrl);

    public static IMFSourceReader MFCreateSourceReaderFromURL(string url, IMFAttributes? attributes) => new(url);
}
