using ClipFit.App.Native;

namespace ClipFit.App.Services.Hotkeys;

public sealed class HotkeyEventArgs(int id) : EventArgs
{
    /// <summary>The id the hotkey was registered under.</summary>
    public int Id { get; } = id;
}

/// <summary>
/// System-wide hotkeys registered on the main window. WM_HOTKEY arrives on that window, so the
/// service subclasses it to see the message; HotkeyPressed is raised on the window's thread.
/// </summary>
public sealed class GlobalHotkeyService : IDisposable
{
    // Ids an application may use run up to 0xBFFF; the top one is kept for availability probes.
    private const int ProbeId = 0xBFFF;

    private readonly nint _hwnd;
    private readonly HashSet<int> _registered = [];
    // Held in a field so the delegate the native subclass calls is never collected.
    private readonly NativeMethods.SubclassProc _subclassProc;
    private bool _disposed;

    public event EventHandler<HotkeyEventArgs>? HotkeyPressed;

    public GlobalHotkeyService(nint hwnd)
    {
        _hwnd = hwnd;
        _subclassProc = WindowProc;
        NativeMethods.SetWindowSubclass(_hwnd, _subclassProc, 1, 0);
    }

    /// <summary>
    /// Replaces whatever was registered under <paramref name="id"/>; false when another program
    /// (or this one under another id) already holds the combination.
    /// </summary>
    public bool TryRegister(int id, uint modifiers, uint virtualKey)
    {
        Unregister(id);
        if (!NativeMethods.RegisterHotKey(_hwnd, id, modifiers | NativeMethods.MOD_NOREPEAT, virtualKey))
            return false;
        _registered.Add(id);
        return true;
    }

    public void Unregister(int id)
    {
        if (_registered.Remove(id))
            NativeMethods.UnregisterHotKey(_hwnd, id);
    }

    /// <summary>Whether the combination could be registered right now (probed and released at once).</summary>
    public bool IsAvailable(uint modifiers, uint virtualKey)
    {
        if (!NativeMethods.RegisterHotKey(_hwnd, ProbeId, modifiers | NativeMethods.MOD_NOREPEAT, virtualKey))
            return false;
        NativeMethods.UnregisterHotKey(_hwnd, ProbeId);
        return true;
    }

    private nint WindowProc(nint hWnd, uint msg, nint wParam, nint lParam, nuint idSubclass, nuint refData)
    {
        if (msg == NativeMethods.WM_HOTKEY)
            HotkeyPressed?.Invoke(this, new HotkeyEventArgs((int)wParam));
        return NativeMethods.DefSubclassProc(hWnd, msg, wParam, lParam);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (int id in _registered.ToList())
            Unregister(id);
        NativeMethods.RemoveWindowSubclass(_hwnd, _subclassProc, 1);
    }
}
