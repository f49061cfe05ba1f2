using ClipFit.App.Models;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace ClipFit.App.Services;

/// <summary>Keeps the system title bar and caption buttons in the app's light or dark theme.</summary>
public static class TitleBarTheming
{
    public static void ApplyDark(Window window) => Apply(window, AppTheme.Dark);

    public static void Apply(Window window, AppTheme theme)
    {
        if (WindowInterop.GetAppWindow(window) is { } appWindow)
            appWindow.TitleBar.PreferredTheme = theme == AppTheme.Light ? TitleBarTheme.Light : TitleBarTheme.Dark;
    }
}
