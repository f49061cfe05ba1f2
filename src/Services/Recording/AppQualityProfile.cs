/*
 * Quality profiles for a captured app, with Unknown as the default value.
 */
namespace ClipFit.App.Services.Recording;

public enum AppQualityProfile
{
    Unknown,
    Productivity,
    Creative3D,
    Game3D
}
