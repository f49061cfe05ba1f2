using System.Collections.Generic;

namespace ClipFit.App.Models;

/// <summary>
/// A registrable hotkey stored in Win32 terms so it can be handed straight to RegisterHotKey.
/// Modifiers use the standard Win32 MOD_* flags; VirtualKey is a VK_* code.
/// </summary>
public sealed class HotkeyBinding
{
    public bool Enabled { get; set; } = true;

    public uint Modifiers { get; set; }

    public uint VirtualKey { get; set; }

    /// <summary>Value copy; callers use this so a cancelled settings edit doesn't leak into the saved setting.</summary>
    public HotkeyBinding Clone() => new()
    {
        Enabled = Enabled,
        Modifiers = Modifiers,
        VirtualKey = VirtualKey,
    };

    /// <summary>Whether two bindings would register/match the exact same key combination.</summary>
    public bool SameCombination(HotkeyBinding other)
        => Modifiers == other.Modifiers && VirtualKey == other.VirtualKey;

    /// <summary>
    /// Modifiers 0 means the bare key registers with no Ctrl, Shift or Alt.
    /// </summary>
    public static HotkeyBinding StartStopDefault() => new()
    {
        Enabled = true,
        Modifiers = 0,
        VirtualKey = 0x77, // F8
    };

    public static HotkeyBinding PauseResumeDefault() => new()
    {
        Enabled = true,
        Modifiers = 0,
        VirtualKey = 0x76, // F7
    };

    /// <summary>Settings chip display, e.g. "Ctrl+Shift+F8"; returns "Disabled" when turned off.</summary>
    public string DisplayText()
    {
        // A VirtualKey of 0 counts as unbound even while Enabled is true.
        if (!Enabled || VirtualKey == 0)
            return "Disabled";

        // Modifier order is fixed as Ctrl, Shift, Alt, whatever order the flags were set in.
        var parts = new List<string>();
        if ((Modifiers & Native.NativeMethods.MOD_CONTROL) != 0)
            parts.Add("Ctrl");
        if ((Modifiers & Native.NativeMethods.MOD_SHIFT) != 0)
            parts.Add("Shift");
        if ((Modifiers & Native.NativeMethods.MOD_ALT) != 0)
            parts.Add("Alt");
        parts.Add(KeyName(VirtualKey));

        return string.Join("+", parts);
    }

    public static string KeyName(uint vk) => vk switch
    {
        >= 0x70 and <= 0x87 => "F" + (vk - 0x6F),
        >= 0x30 and <= 0x39 => ((char)vk).ToString(),
        >= 0x41 and <= 0x5A => ((char)vk).ToString(),
        0x20 => "Space",
        0x09 => "Tab",
        0x0D => "Enter",
        0x1B => "Esc",
        _ => $"Key{vk:X2}"
    };
}
