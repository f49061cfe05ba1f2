// Stand-in for the Vortice.MediaFoundation package (not served here; Media Foundation is Windows-only).
// The source reader: opens a file the stand-in's sink writer finalized (see Container.cs) and decodes
// its samples to the current media type the caller set: width x height x 4 bytes for RGB32 (bottom-up,
// as Media Foundation delivers RGB), PCM for audio. Any other file is refused with an exception, as
// Media Foundation refuses an unsupported file. Own code, written from the project's calls.
using SharpGen.Runtime;
using SharpGen.Runtime.Win32;

namespace Vortice.MediaFoundation;

public class IMFSourceReader : ComObject
{
    private sealed record Stored(long Time, long Duration, int DecodedLength, int Offset, int Length);

    private readonly byte[] _file;
    private readonly List<IMFMediaType> _nativeTypes = new();
    private readonly List<IMFMediaType> _currentTypes = new();
    private readonly List<List<Stored>> _samples = new();
    private readonly List<int> _cursors = new();
    private readonly List<bool> _selected = new();

    internal IMFSourceReader(string path)
    {
        try
        {
            _file = File.ReadAllBytes(path);
            using var r = new BinaryReader(new MemoryStream(_file));
            if (r.ReadString() != Container.Magic) throw new InvalidDataException();
            int streams = r.ReadInt32();
            for (int i = 0; i < streams; i++)
            {
                _nativeTypes.Add(Container.ReadType(r));
                _currentTypes.Add(_nativeTypes[i].Clone());
                _samples.Add(new List<Stored>());
                _cursors.Add(0);
                _selected.Add(true);
            }
            int stream;
            while ((stream = r.ReadInt32()) != Container.EndMarker)
            {
                long time = r.ReadInt64(), duration = r.ReadInt64();
                int decoded = r.ReadInt32(), length = r.ReadInt32();
                _samples[stream].Add(new Stored(time, duration, decoded, (int)r.BaseStream.Position, length));
                r.BaseStream.Seek(length, SeekOrigin.Current);
            }
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            throw MFErrors.Fail(MFErrors.FileNotFound, ex.Message);
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or IOException or ArgumentException)
        {
            // Not a finalized file of this container (a foreign or unfinished file).
            throw MFErrors.Fail(MFErrors.UnsupportedByteStream, "The byte stream type of the given URL is unsupported.");
        }
    }

    public IMFMediaType GetCurrentMediaType(int streamIndex) => _currentTypes[Resolve(streamIndex)].Clone();

    /// <summary>Keeps the stream's native attributes (frame size, rate) under the caller's format.</summary>
    public void SetCurrentMediaType(int streamIndex, IMFMediaType mediaType)
    {
        // Any requested format is accepted without a check once the stream index resolves, whereas
        // Media Foundation fails the call when it finds no decoder or converter from the native
        // type to the requested one.
        int index = Resolve(streamIndex);
        var type = _nativeTypes[index].Clone();
        type.CopyFrom(mediaType);
        _currentTypes[index] = type;
    }

    public void SetStreamSelection(int streamIndex, bool selected)
    {
        if (streamIndex == (int)SourceReaderIndex.AllStreams)
            for (int i = 0; i < _selected.Count; i++) _selected[i] = selected;
        else
            _selected[Resolve(streamIndex)] = selected;
    }

    public Variant GetPresentationAttribute(SourceReaderIndex streamIndex, Guid guidAttribute)
    {
        if (streamIndex != SourceReaderIndex.MediaSource || guidAttribute != PresentationDescriptionAttributeKeys.Duration)
            throw MFErrors.Fail(MFErrors.AttributeNotFound, "The requested attribute was not found.");
        // Only the duration is answered here, and it is the latest end time over all stored
        // samples: samples ending at 9,000,000 and 10,000,000 ticks give 10,000,000, and a file
        // with none gives 0, whereas Media Foundation takes it from the presentation descriptor
        // and answers other attributes too.
        long end = _samples.SelectMany(s => s).Select(s => s.Time + s.Duration).DefaultIfEmpty(0).Max();
        return new Variant { Value = (ulong)end };
    }

    /// <summary>Each stream resumes at the first sample still playing at the position.</summary>
    public void SetCurrentPosition(long position)
    {
        for (int i = 0; i < _samples.Count; i++)
        {
            int cursor = _samples[i].FindIndex(s => s.Time + s.Duration > position);
            _cursors[i] = cursor < 0 ? _samples[i].Count : cursor;
        }
    }

    public IMFSample? ReadSample(int streamIndex, SourceReaderControlFlag controlFlags, out int actualStreamIndex,
        out SourceReaderFlag streamFlags, out long timestamp)
    {
        int index = Resolve(streamIndex);
        actualStreamIndex = index;
        timestamp = 0;
        if (!_selected[index]) throw MFErrors.Fail(MFErrors.InvalidRequest, "The stream is not selected.");
        if (_cursors[index] >= _samples[index].Count)
        {
            streamFlags = SourceReaderFlag.EndOfStream;
            return null;
        }

        var stored = _samples[index][_cursors[index]++];
        streamFlags = SourceReaderFlag.None;
        timestamp = stored.Time;
        var bytes = Decode(_currentTypes[index], stored);
        var sample = new IMFSample { SampleTime = stored.Time, SampleDuration = stored.Duration };
        sample.AddBuffer(new IMFMediaBuffer(bytes) { CurrentLength = bytes.Length });
        return sample;
    }

    private byte[] Decode(IMFMediaType type, Stored stored)
    {
        var payload = _file.AsSpan(stored.Offset, stored.Length);
        if (type.Is(AudioFormatGuids.Pcm)) return Container.Resample(payload, stored.DecodedLength);
        if (!type.Is(VideoFormatGuids.Rgb32)) return payload.ToArray();

        ulong size = type.GetUInt64(MediaTypeAttributeKeys.FrameSize);
        int width = (int)(size >> 32), height = (int)(size & 0xFFFFFFFF);
        var frame = Container.Resample(payload, width * height * 4);
        var bottomUp = new byte[frame.Length];
        for (int y = 0; y < height; y++)
            Array.Copy(frame, y * width * 4, bottomUp, (height - 1 - y) * width * 4, width * 4);
        return bottomUp;
    }

    private int Resolve(int streamIndex)
    {
        if (streamIndex >= 0 && streamIndex < _nativeTypes.Count) return streamIndex;
        Guid? major = streamIndex switch
        {
            (int)SourceReaderIndex.FirstVideoStream => MediaTypeGuids.Video,
            (int)SourceReaderIndex.FirstAudioStream => MediaTypeGuids.Audio,
            _ => null,
        };
        int found = major is null ? -1 : _nativeTypes.FindIndex(t => t.GetGUID(MediaTypeAttributeKeys.MajorType) == major);
        return found >= 0 ? found : throw MFErrors.Fail(MFErrors.InvalidStreamNumber, "The stream number provided was invalid.");
    }
}
