using System.Runtime.InteropServices;

namespace ClipFit.App.Services.Encoding;

/// <summary>
/// Asks Media Foundation whether the PC has a hardware video encoder for a codec (GPU encoders
/// are listed best first). False when none is registered or Media Foundation is unavailable.
/// </summary>
public static class MediaFoundationEncoder
{
    private static readonly Guid VideoEncoderCategory = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
    private static readonly Guid VideoMajorType = new("73646976-0000-0010-8000-00aa00389b71");
    private const uint EnumHardware = 0x4, EnumSortAndFilter = 0x40;

    public static bool FindBestHardwareH264Encoder() => HasHardwareEncoder(0x34363248); // 'H264'
    public static bool FindBestHardwareHevcEncoder() => HasHardwareEncoder(0x43564548); // 'HEVC'
    public static bool FindBestHardwareAv1Encoder() => HasHardwareEncoder(0x31305641);  // 'AV01'

    private static bool HasHardwareEncoder(uint fourCc)
    {
        // Video subtypes are the FourCC in the first field of the standard media-type GUID.
        var output = new RegisterTypeInfo { MajorType = VideoMajorType, SubType = new Guid(fourCc, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71) };
        try
        {
            if (MFTEnumEx(VideoEncoderCategory, EnumHardware | EnumSortAndFilter, IntPtr.Zero, ref output, out var activates, out var count) < 0)
                return false;
            for (var i = 0; i < count; i++) Marshal.Release(Marshal.ReadIntPtr(activates, i * IntPtr.Size));
            Marshal.FreeCoTaskMem(activates);
            return count > 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RegisterTypeInfo
    {
        public Guid MajorType;
        public Guid SubType;
    }

    [DllImport("mfplat.dll")]
    private static extern int MFTEnumEx(Guid category, uint flags, IntPtr inputType, ref RegisterTypeInfo outputType, out IntPtr activates, out uint count);
}
