using System.Runtime.InteropServices;
using ClipFit.App.Native;

namespace ClipFit.App.Services.Capture;

/// <summary>The monitors attached to the desktop right now, in the order Windows reports them.</summary>
public static class DisplayEnumerator
{
    public static List<DisplayInfo> GetActiveDisplays()
    {
        var displays = new List<DisplayInfo>();
        bool ok = NativeMethods.EnumDisplayMonitors(0, 0, (hMonitor, _, _, _) =>
        {
            var info = new NativeMethods.MONITORINFOEX { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFOEX>() };
            // A monitor that vanished mid-enumeration is skipped.
            if (!NativeMethods.GetMonitorInfo(hMonitor, ref info)) return true;
            bool primary = (info.dwFlags & NativeMethods.MONITORINFOF_PRIMARY) != 0;
            string label = $"Display {displays.Count + 1}" + (primary ? " (Primary)" : string.Empty);
            displays.Add(new DisplayInfo(hMonitor, info.szDevice, label,
                info.rcMonitor.Right - info.rcMonitor.Left, info.rcMonitor.Bottom - info.rcMonitor.Top, primary));
            return true;
        }, 0);
        if (!ok) throw new InvalidOperationException("Windows could not enumerate the displays.");
        return displays;
    }
}

public static class NativeMonitorEnumerator
{
    /// <summary>The primary monitor, or the first one when none is flagged primary.</summary>
    public static DisplayInfo GetPrimaryMonitor()
    {
        List<DisplayInfo> displays = DisplayEnumerator.GetActiveDisplays();
        return displays.FirstOrDefault(d => d.IsPrimary) ?? displays.FirstOrDefault()
            ?? throw new InvalidOperationException("No display is connected.");
    }
}
