using ClipFit.App.Native;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace ClipFit.App.Services;

/// <summary>The Win32 side of a WinUI window: its handle, AppWindow, icon, minimum size, picker owner.</summary>
public static class WindowInterop
{
    public static string AppIconPath { get; } = Path.Combine(AppContext.BaseDirectory, "Assets", "ClipFit.ico");

    public static nint GetHwnd(Window window) => WindowNative.GetWindowHandle(window);

    public static AppWindow? GetAppWindow(Window window) =>
        AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(GetHwnd(window)));

    /// <summary>Sizes are in view pixels, scaled to the window's DPI.</summary>
    public static void SetMinimumSize(Window window, int width, int height)
    {
        if (GetAppWindow(window)?.Presenter is not OverlappedPresenter presenter) return;
        double scale = NativeMethods.GetDpiForWindow(GetHwnd(window)) / 96.0;
        presenter.PreferredMinimumWidth = (int)(width * scale);
        presenter.PreferredMinimumHeight = (int)(height * scale);
    }

    /// <summary>A missing icon file leaves the default icon rather than failing the window.</summary>
    public static void SetWindowIcon(Window window, string iconPath)
    {
        if (File.Exists(iconPath)) GetAppWindow(window)?.SetIcon(iconPath);
    }

    /// <summary>A picker in an unpackaged app shows only once it has an owner window.</summary>
    public static void AttachOwner(object picker, nint ownerHwnd) => InitializeWithWindow.Initialize(picker, ownerHwnd);
}
