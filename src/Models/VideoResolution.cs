/*
 * Four resolutions; the converter shows 720p, 1080p, 1440p and 4K for P2160.
 */
namespace ClipFit.App.Models;

public enum VideoResolution
{
    P720,
    P1080,
    P1440,
    P2160
}
