/*
 * Three frame rates, shown by the converter as 15, 30 and 60 FPS.
 */
namespace ClipFit.App.Models;

public enum FrameRateOption
{
    Fps15,
    Fps30,
    Fps60
}
