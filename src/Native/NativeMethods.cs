namespace ClipFit.App.Native;

/// <summary>Win32 constants and entry points the app calls directly.</summary>
internal static class NativeMethods
{
    // RegisterHotKey modifier flags.
    public const uint MOD_ALT = 0x0001;
    public const uint MOD_CONTROL = 0x0002;
    public const uint MOD_SHIFT = 0x0004;
}
