/*
 * Immutable record describing one display's handle, names, size and primary flag.
 */
using Windows.Graphics.Capture;

namespace ClipFit.App.Services.Capture;

public sealed record DisplayInfo(
    nint Handle,
    string DeviceName,
    string DisplayLabel,
    int Width,
    int Height,
    bool IsPrimary);
