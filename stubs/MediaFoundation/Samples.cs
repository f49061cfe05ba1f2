// Stand-in for the Vortice.MediaFoundation package (not served here; Media Foundation is Windows-only).
// Samples, memory buffers and the DXGI device manager. Own code, written from the project's calls.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public class IMFMediaBuffer : ComObject
{
    internal byte[] Data;
    private GCHandle _pin;

    internal IMFMediaBuffer(byte[] data) => Data = data;

    public int CurrentLength { get; set; }

    /// <summary>Pins the bytes until Unlock, so callers can copy through the pointer.</summary>
    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength)
    {
        if (!_pin.IsAllocated) _pin = GCHandle.Alloc(Data, GCHandleType.Pinned);
        buffer = _pin.AddrOfPinnedObject();
        maxLength = Data.Length;
        currentLength = CurrentLength;
    }

    public void Unlock()
    {
        if (_pin.IsAllocated) _pin.Free();
    }

    internal ReadOnlySpan<byte> Current => Data.AsSpan(0, Math.Min(CurrentLength, Data.Length));
}

public class IMFSample : ComObject
{
    private readonly List<IMFMediaBuffer> _buffers = new();

    public long SampleTime { get; set; }
    public long SampleDuration { get; set; }

    public void AddBuffer(IMFMediaBuffer buffer) => _buffers.Add(buffer);

    public IMFMediaBuffer ConvertToContiguousBuffer()
    {
        var bytes = Bytes();
        return new IMFMediaBuffer(bytes) { CurrentLength = bytes.Length };
    }

    internal byte[] Bytes()
    {
        var all = new List<byte>();
        foreach (var buffer in _buffers) all.AddRange(buffer.Current);
        return all.ToArray();
    }
}

/// <summary>Direct3D does not run here: the manager only has to exist for the code that holds one.</summary>
public class IMFDXGIDeviceManager : ComObject
{
    public Result ResetDevice(ComObject device) => Result.Ok;
}
