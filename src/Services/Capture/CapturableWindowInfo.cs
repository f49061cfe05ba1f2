namespace ClipFit.App.Services.Capture;

/// <summary>A top-level application window that can be captured, as listed at one moment.</summary>
public sealed record CapturableWindowInfo(nint Hwnd, string Title, string ProcessName);
