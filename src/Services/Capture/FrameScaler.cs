using Vortice;
using Vortice.Direct3D11;

namespace ClipFit.App.Services.Capture;

/// <summary>
/// Scales a captured BGRA texture to the encode size on the GPU with the Direct3D 11 video
/// processor, which needs no shaders. Call under the caller's GPU lock: it uses the immediate
/// context.
/// </summary>
public sealed class FrameScaler : IDisposable
{
    private readonly ID3D11VideoDevice _videoDevice;
    private readonly ID3D11VideoContext _videoContext;
    private readonly ID3D11VideoProcessorEnumerator _enumerator;
    private readonly ID3D11VideoProcessor _processor;

    public FrameScaler(ID3D11Device device, int sourceWidth, int sourceHeight, int outputWidth, int outputHeight)
    {
        _videoDevice = device.QueryInterface<ID3D11VideoDevice>();
        using (var context = device.ImmediateContext)
            _videoContext = context.QueryInterface<ID3D11VideoContext>();

        var content = new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputWidth = (uint)sourceWidth,
            InputHeight = (uint)sourceHeight,
            OutputWidth = (uint)outputWidth,
            OutputHeight = (uint)outputHeight,
            Usage = VideoUsage.OptimalQuality,
        };
        _videoDevice.CreateVideoProcessorEnumerator(ref content, out _enumerator).CheckError();
        _videoDevice.CreateVideoProcessor(_enumerator, 0, out _processor).CheckError();
        // Frames are drawn whole into the whole output; no automatic enhancement is applied to
        // screen content.
        _videoContext.VideoProcessorSetStreamFrameFormat(_processor, 0, VideoFrameFormat.Progressive);
        _videoContext.VideoProcessorSetStreamAutoProcessingMode(_processor, 0, false);
        _videoContext.VideoProcessorSetOutputTargetRect(_processor, true, new RawRect(0, 0, outputWidth, outputHeight));
        _videoContext.VideoProcessorSetStreamDestRect(_processor, 0, true, new RawRect(0, 0, outputWidth, outputHeight));
    }

    /// <summary>
    /// Draws the top-left <paramref name="width"/> x <paramref name="height"/> of
    /// <paramref name="source"/> (the content within a possibly larger capture texture) into all of
    /// <paramref name="destination"/>.
    /// </summary>
    public void Scale(ID3D11Texture2D source, int width, int height, ID3D11Texture2D destination)
    {
        var inputDesc = new VideoProcessorInputViewDescription
        {
            ViewDimension = VideoProcessorInputViewDimension.Texture2D,
            Texture2D = new Texture2DVideoProcessorInputView { MipSlice = 0, ArraySlice = 0 },
        };
        var outputDesc = new VideoProcessorOutputViewDescription
        {
            ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
            Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 },
        };
        _videoDevice.CreateVideoProcessorInputView(source, _enumerator, inputDesc, out ID3D11VideoProcessorInputView? input).CheckError();
        using (input)
        {
            _videoDevice.CreateVideoProcessorOutputView(destination, _enumerator, outputDesc, out ID3D11VideoProcessorOutputView? output).CheckError();
            using (output)
            {
                _videoContext.VideoProcessorSetStreamSourceRect(_processor, 0, true, new RawRect(0, 0, width, height));
                var stream = new VideoProcessorStream { Enable = true, InputSurface = input! };
                _videoContext.VideoProcessorBlt(_processor, output!, 0, 1, new[] { stream }).CheckError();
            }
        }
    }

    public void Dispose()
    {
        _processor.Dispose();
        _enumerator.Dispose();
        _videoContext.Dispose();
        _videoDevice.Dispose();
    }
}
