// Stand-in for the Vortice.MediaFoundation package (not served here; Media Foundation is Windows-only).
// The sink writer: writes each stream's output media type and its timestamped samples into the
// stand-in's container (see Container.cs). Own code, written from the project's calls.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public class IMFSinkWriter : ComObject, IDisposable
{
    private readonly List<IMFMediaType> _outputTypes = new();
    private readonly List<(long Ticks, long Bytes)> _written = new();
    private BinaryWriter? _writer;
    private bool _writing;
    private bool _finalized;

    internal IMFSinkWriter(string path)
    {
        // The output file is created with the writer, as Media Foundation does.
        try
        {
            _writer = new BinaryWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw MFErrors.Fail(ex.HResult, ex.Message);
        }
    }

    public int AddStream(IMFMediaType targetMediaType)
    {
        _outputTypes.Add(targetMediaType.Clone());
        _written.Add((0, 0));
        return _outputTypes.Count - 1;
    }

    public void SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IMFAttributes? encodingParameters)
    {
        if (streamIndex < 0 || streamIndex >= _outputTypes.Count) throw MFErrors.Fail(MFErrors.InvalidStreamNumber, "No such stream.");
    }

    public void BeginWriting()
    {
        var w = Writer();
        w.Write(Container.Magic);
        w.Write(_outputTypes.Count);
        foreach (var type in _outputTypes) Container.WriteType(w, type);
        _writing = true;
    }

    public void WriteSample(int streamIndex, IMFSample sample)
    {
        var w = Writer();
        if (!_writing) throw MFErrors.Fail(MFErrors.InvalidRequest, "BeginWriting has not been called.");
        if (streamIndex < 0 || streamIndex >= _outputTypes.Count) throw MFErrors.Fail(MFErrors.InvalidStreamNumber, "No such stream.");
        var input = sample.Bytes();
        var payload = Container.Resample(input, PayloadLength(streamIndex, sample.SampleDuration, input.Length));
        w.Write(streamIndex);
        w.Write(sample.SampleTime);
        w.Write(sample.SampleDuration);
        w.Write(input.Length);
        w.Write(payload.Length);
        w.Write(payload);
    }

    /// <summary>
    /// An encoded stream stores what its bit rate allows over the time written so far: AAC at its
    /// MF_MT_AUDIO_AVG_BYTES_PER_SECOND (the AAC encoder's 12000 when unset), any other at its
    /// MF_MT_AVG_BITRATE. A stream with no rate stores the input as is.
    /// </summary>
    private int PayloadLength(int streamIndex, long duration, int inputLength)
    {
        var type = _outputTypes[streamIndex];
        uint bitsPerSecond;
        if (type.Is(AudioFormatGuids.Aac))
            bitsPerSecond = 8 * (type.Values.TryGetValue(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, out var avg) && avg is uint b ? b : 12_000u);
        else if (type.Values.TryGetValue(MediaTypeAttributeKeys.AvgBitrate, out var rate) && rate is uint r)
            bitsPerSecond = r;
        else
            return inputLength;
        var (ticks, bytes) = _written[streamIndex];
        ticks += Math.Max(0, duration);
        long length = (long)(bitsPerSecond / 8.0 * ticks / 10_000_000) - bytes;
        _written[streamIndex] = (ticks, bytes + length);
        return (int)Math.Max(0, length);
    }

#pragma warning disable CS0465 // Media Foundation's own name for closing the file.
    public void Finalize()
#pragma warning restore CS0465
    {
        var w = Writer();
        w.Write(Container.EndMarker);
        w.Dispose();
        _writer = null;
        _finalized = true;
    }

    private BinaryWriter Writer() =>
        _writer ?? throw MFErrors.Fail(MFErrors.InvalidRequest, _finalized ? "The writer is already finalized." : "The writer is closed.");

    /// <summary>A writer released without Finalize leaves an unfinished file, which readers refuse.</summary>
    public new void Dispose()
    {
        _writer?.Dispose();
        _writer = null;
        base.Dispose();
    }
}
