// Stand-in for the Vortice.MediaFoundation package (not served here; Media Foundation is Windows-only).
// The stand-in's own simple file container, written by IMFSinkWriter and read by IMFSourceReader:
//   "CFMF1", stream count, each stream's output media type, then sample records
//   (stream, time, duration, decoded length, payload length, payload); stream -1 ends a finalized file.
// An encoded stream's payload is sized by its bit rate and holds the input resampled to that size,
// so file sizes follow the encoder settings and decoding rebuilds the frame or PCM from the stored bytes.
namespace Vortice.MediaFoundation;

internal static class Container
{
    internal const string Magic = "CFMF1";
    internal const int EndMarker = -1;

    internal static void WriteType(BinaryWriter w, IMFMediaType type)
    {
        var stored = type.Values.Where(v => v.Value is uint or ulong or Guid).ToList();
        w.Write(stored.Count);
        foreach (var (key, value) in stored)
        {
            w.Write(key.ToByteArray());
            switch (value)
            {
                case uint u: w.Write((byte)'U'); w.Write(u); break;
                case ulong q: w.Write((byte)'Q'); w.Write(q); break;
                case Guid g: w.Write((byte)'G'); w.Write(g.ToByteArray()); break;
            }
        }
    }

    internal static IMFMediaType ReadType(BinaryReader r)
    {
        var type = new IMFMediaType();
        int count = r.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            var key = new Guid(r.ReadBytes(16));
            type.Values[key] = (char)r.ReadByte() switch
            {
                'U' => r.ReadUInt32(),
                'Q' => r.ReadUInt64(),
                'G' => new Guid(r.ReadBytes(16)),
                _ => throw new InvalidDataException("Unknown attribute type."),
            };
        }
        return type;
    }

    /// <summary>
    /// Maps <paramref name="source"/> onto <paramref name="length"/> bytes in 4-byte units (a BGRA pixel
    /// or a 16-bit stereo PCM frame), nearest unit first; empty input gives zeros.
    /// </summary>
    internal static byte[] Resample(ReadOnlySpan<byte> source, int length)
    {
        var result = new byte[length];
        long sourceUnits = Math.Max(1, (source.Length + 3) / 4);
        long resultUnits = Math.Max(1, (length + 3) / 4);
        for (int i = 0; i < length; i++)
        {
            long from = i / 4 * sourceUnits / resultUnits * 4 + i % 4;
            if (from < source.Length) result[i] = source[(int)from];
        }
        return result;
    }
}
