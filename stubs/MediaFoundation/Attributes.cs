// Stand-in for the Vortice.MediaFoundation package (not served here; Media Foundation is Windows-only).
// Attribute stores, media types, and the GUIDs, keys and enums the project passes to them.
// Own code, written from the project's calls; only the members it uses.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public class IMFAttributes : ComObject
{
    /// <summary>
    /// Attributes live in this managed dictionary keyed by GUID, not in a native Media Foundation
    /// attribute store, and the container code writes and reads them from here directly.
    /// </summary>
    internal readonly Dictionary<Guid, object> Values = new();

    // Media Foundation keeps BOOL attributes as UINT32.
    public void Set<T>(Guid guidKey, T value) where T : notnull =>
        Values[guidKey] = value is bool b ? (b ? 1u : 0u) : value;

    public ulong GetUInt64(Guid guidKey) => Get<ulong>(guidKey);

    public Guid GetGUID(Guid guidKey) => Get<Guid>(guidKey);

    internal uint GetUInt32(Guid guidKey) => Get<uint>(guidKey);

    internal T Get<T>(Guid guidKey)
    {
        if (!Values.TryGetValue(guidKey, out var value)) throw MFErrors.Fail(MFErrors.AttributeNotFound, "The requested attribute was not found.");
        return value is T typed ? typed : throw MFErrors.Fail(MFErrors.InvalidType, "The attribute has another type.");
    }

    internal void CopyFrom(IMFAttributes other)
    {
        foreach (var (key, value) in other.Values) Values[key] = value;
    }
}

public class IMFMediaType : IMFAttributes
{
    internal IMFMediaType Clone()
    {
        var copy = new IMFMediaType();
        copy.CopyFrom(this);
        return copy;
    }

    internal bool Is(Guid subtype) => Values.TryGetValue(MediaTypeAttributeKeys.Subtype, out var s) && s is Guid g && g == subtype;
}

/// <summary>Media subtypes follow Media Foundation's FOURCC / format-tag GUID scheme.</summary>
internal static class FormatGuid
{
    internal static Guid From(uint code) => new(code, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71);

    // Attribute keys: the stand-in's own values; only their distinctness matters.
    internal static Guid Key(short n) => new(0x434C4650, 0x4D46, n, 0x4B, 0x45, 0x59, 0x53, 0x00, 0x00, 0x00, 0x01);
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = FormatGuid.From(0x73646976); // 'vids'
    public static readonly Guid Audio = FormatGuid.From(0x73647561); // 'auds'
}

public static class VideoFormatGuids
{
    public static readonly Guid H264 = FormatGuid.From(0x34363248); // 'H264'
    public static readonly Guid Argb32 = FormatGuid.From(21);
    public static readonly Guid Rgb32 = FormatGuid.From(22);
}

public static class AudioFormatGuids
{
    public static readonly Guid Pcm = FormatGuid.From(0x0001);
    public static readonly Guid Aac = FormatGuid.From(0x1610);
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = FormatGuid.Key(1);
    public static readonly Guid Subtype = FormatGuid.Key(2);
    public static readonly Guid AvgBitrate = FormatGuid.Key(3);
    public static readonly Guid InterlaceMode = FormatGuid.Key(4);
    public static readonly Guid FrameSize = FormatGuid.Key(5);
    public static readonly Guid FrameRate = FormatGuid.Key(6);
    public static readonly Guid PixelAspectRatio = FormatGuid.Key(7);
    public static readonly Guid AudioBitsPerSample = FormatGuid.Key(8);
    public static readonly Guid AudioSamplesPerSecond = FormatGuid.Key(9);
    public static readonly Guid AudioNumChannels = FormatGuid.Key(10);
    public static readonly Guid AudioAvgBytesPerSecond = FormatGuid.Key(11);
}

public static class SinkWriterAttributeKeys
{
    public static readonly Guid DisableThrottling = FormatGuid.Key(20);
    public static readonly Guid ReadwriteEnableHardwareTransforms = FormatGuid.Key(21);
    public static readonly Guid D3DManager = FormatGuid.Key(22);
}

public static class SourceReaderAttributeKeys
{
    public static readonly Guid EnableVideoProcessing = FormatGuid.Key(30);
}

public static class PresentationDescriptionAttributeKeys
{
    public static readonly Guid Duration = FormatGuid.Key(40);
}

public enum VideoInterlaceMode
{
    Progressive = 2,
}

/// <summary>The reader's pseudo stream indices, as Media Foundation numbers them.</summary>
public enum SourceReaderIndex
{
    FirstVideoStream = -4,
    FirstAudioStream = -3,
    AllStreams = -2,
    MediaSource = -1,
}

[Flags]
public enum SourceReaderFlag
{
    None = 0,
    EndOfStream = 2,
}

[Flags]
public enum SourceReaderControlFlag
{
    None = 0,
}

/// <summary>
/// Media Foundation's MF_SINK_WRITER_STATISTICS has many more timestamp and count fields, with cb
/// first and the byte and sample counts further on; this one has only three, so its size and field
/// offsets differ from the native struct.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct SinkWriterStatistics
{
    public int Cb;
    public ulong ByteCountProcessed;
    public ulong NumSamplesProcessed;
}

/// <summary>Failures are raised as COMException with Media Foundation's HRESULTs, as the callers expect.</summary>
internal static class MFErrors
{
    internal const int FileNotFound = unchecked((int)0x80070002);
    internal const int InvalidStreamNumber = unchecked((int)0xC00D36B3);
    internal const int InvalidRequest = unchecked((int)0xC00D36B2);
    internal const int UnsupportedByteStream = unchecked((int)0xC00D36C4);
    internal const int AttributeNotFound = unchecked((int)0xC00D36E6);
    internal const int InvalidType = unchecked((int)0xC00D36BE);

    internal static COMException Fail(int hresult, string message) => new(message, hresult);
}
