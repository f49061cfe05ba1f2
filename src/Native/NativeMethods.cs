/*
 * Win32 constants, callback delegates, structures and P/Invoke entry points that the display and
 * window enumerators, and hotkey and subclass code, call directly. Enumeration APIs call back once
 * per monitor or window, and the enumerators return true from each callback so every item is
 * visited.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ClipFit.App.Native;

/// <summary>Win32 constants and entry points the app calls directly.</summary>
internal static class NativeMethods
{
    // RegisterHotKey modifier flags.
    public const uint MOD_ALT = 0x0001;
    public const uint MOD_CONTROL = 0x0002;
    public const uint MOD_SHIFT = 0x0004;
    // Holding the key down fires once instead of toggling on every auto-repeat.
    public const uint MOD_NOREPEAT = 0x4000;

    /// <summary>
    /// The message Windows posts to the window passed to RegisterHotKey; its wParam carries the id
    /// given at registration.
    /// </summary>
    public const uint WM_HOTKEY = 0x0312;
    /// <summary>
    /// GetWindowLong index for the extended style, which the window enumerator tests for
    /// WS_EX_TOOLWINDOW to skip tool windows.
    /// </summary>
    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    /// <summary>
    /// GetWindow with this returns the owner; a nonzero owner marks an owned popup, which the
    /// window enumerator leaves out.
    /// </summary>
    public const uint GW_OWNER = 4;
    public const int SW_RESTORE = 9;
    public const uint MONITORINFOF_PRIMARY = 0x1;
    /// <summary>
    /// DwmGetWindowAttribute writes a nonzero int for a cloaked window; the value is read only when
    /// the call returns 0.
    /// </summary>
    public const int DWMWA_CLOAKED = 14;

    /// <summary>
    /// Native code keeps a pointer to a delegate passed here, so the delegate must stay referenced
    /// until the subclass is removed.
    /// </summary>
    public delegate nint SubclassProc(nint hWnd, uint uMsg, nint wParam, nint lParam, nuint uIdSubclass, nuint dwRefData);
    public delegate bool MonitorEnumProc(nint hMonitor, nint hdc, nint lprcMonitor, nint dwData);
    public delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// cbSize must be set to this struct's marshalled size before GetMonitorInfo, so Windows fills
    /// the extended form that carries szDevice.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    /// <summary>
    /// With SetLastError, a failed registration's reason can be read through
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("comctl32.dll")]
    public static extern bool SetWindowSubclass(nint hWnd, SubclassProc pfnSubclass, nuint uIdSubclass, nuint dwRefData);

    [DllImport("comctl32.dll")]
    public static extern bool RemoveWindowSubclass(nint hWnd, SubclassProc pfnSubclass, nuint uIdSubclass);

    [DllImport("comctl32.dll")]
    public static extern nint DefSubclassProc(nint hWnd, uint uMsg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool EnumDisplayMonitors(nint hdc, nint lprcClip, MonitorEnumProc lpfnEnum, nint dwData);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFOEX lpmi);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    public static extern nint GetShellWindow();

    [DllImport("user32.dll")]
    public static extern nint GetWindow(nint hWnd, uint uCmd);

    // The 32-bit form exists on every platform and the extended style fits in it.
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    public static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowTextLength(nint hWnd);

    /// <summary>
    /// nMaxCount includes the terminating null, which is why GetTitle passes length + 1.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(nint hWnd, StringBuilder lpString, int nMaxCount);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    public static extern uint GetDpiForWindow(nint hWnd);

    /// <summary>
    /// Returns an HRESULT, where 0 means success.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);
}
