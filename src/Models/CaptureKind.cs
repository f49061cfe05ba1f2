/*
 * Capture either covers a full screen or a single window.
 */
namespace ClipFit.App.Models;

public enum CaptureKind
{
    FullScreen,
    Window
}
