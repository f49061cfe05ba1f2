using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using ClipFit.App.Native;

namespace ClipFit.App.Services.Capture;

/// <summary>The application windows a user would recognise as capturable, and small window helpers.</summary>
public static class NativeWindowEnumerator
{
    /// <summary>Window title recorded when a whole display is captured.</summary>
    public const string DesktopTitle = "Desktop";

    /// <summary>
    /// Visible, uncloaked, titled top-level windows that are not tool windows or the shell, in
    /// z-order; windows of <paramref name="excludeProcessId"/> (this app) are left out.
    /// </summary>
    public static List<CapturableWindowInfo> GetCapturableWindows(int excludeProcessId)
    {
        var windows = new List<CapturableWindowInfo>();
        nint shell = NativeMethods.GetShellWindow();
        NativeMethods.EnumWindows((hwnd, _) =>
        {
            if (hwnd == shell || !IsStillValidWindow(hwnd) || NativeMethods.GetWindow(hwnd, NativeMethods.GW_OWNER) != 0)
                return true;
            if ((NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE) & NativeMethods.WS_EX_TOOLWINDOW) != 0)
                return true;
            // Cloaked windows (other virtual desktops, suspended store apps) are not on screen.
            if (NativeMethods.DwmGetWindowAttribute(hwnd, NativeMethods.DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0)
                return true;
            string title = GetTitle(hwnd);
            NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
            if (title.Length == 0 || pid == excludeProcessId) return true;
            windows.Add(new CapturableWindowInfo(hwnd, title, ProcessNameOf(pid) ?? string.Empty));
            return true;
        }, 0);
        return windows;
    }

    public static bool IsStillValidWindow(nint hwnd) => NativeMethods.IsWindow(hwnd) && NativeMethods.IsWindowVisible(hwnd);

    /// <summary>Un-minimises the window if needed and brings it to the front.</summary>
    public static void RestoreAndActivate(nint hwnd)
    {
        if (NativeMethods.IsIconic(hwnd)) NativeMethods.ShowWindow(hwnd, NativeMethods.SW_RESTORE);
        NativeMethods.SetForegroundWindow(hwnd);
    }

    /// <summary>Process name of the window the user is in now; null when there is none.</summary>
    public static string? GetForegroundWindowProcessName()
    {
        nint hwnd = NativeMethods.GetForegroundWindow();
        if (hwnd == 0) return null;
        NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
        return ProcessNameOf(pid);
    }

    /// <summary>A title on one line: control characters and runs of spaces become one space.</summary>
    public static string CleanTitle(string title) => Regex.Replace(title, @"[\s\p{Cc}]+", " ").Trim();

    private static string GetTitle(nint hwnd)
    {
        int length = NativeMethods.GetWindowTextLength(hwnd);
        if (length == 0) return string.Empty;
        var text = new StringBuilder(length + 1);
        NativeMethods.GetWindowText(hwnd, text, text.Capacity);
        return text.ToString();
    }

    private static string? ProcessNameOf(uint pid)
    {
        try
        {
            using var process = Process.GetProcessById((int)pid);
            return process.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // The process exited between listing and lookup.
            return null;
        }
    }
}
