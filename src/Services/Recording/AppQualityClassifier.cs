namespace ClipFit.App.Services.Recording;

/// <summary>
/// Guesses how much motion a captured application produces from its process name, so Smart
/// quality can pick a bitrate: 3D games need the most, 3D/creative tools a little less,
/// desktop/productivity apps the least. Unknown names get the general-use profile.
/// </summary>
public static class AppQualityClassifier
{
    private static readonly HashSet<string> Creative3D = new(StringComparer.OrdinalIgnoreCase)
    {
        "blender", "maya", "3dsmax", "cinema4d", "houdini", "unity", "unrealeditor", "substancepainter", "zbrush",
    };

    private static readonly HashSet<string> Productivity = new(StringComparer.OrdinalIgnoreCase)
    {
        "code", "devenv", "rider64", "notepad", "notepad++", "winword", "excel", "powerpnt", "outlook", "onenote",
        "explorer", "teams", "ms-teams", "slack", "discord", "chrome", "msedge", "firefox", "acrobat", "windowsterminal",
    };

    // Launchers and engines whose processes are games.
    private static readonly HashSet<string> Game3D = new(StringComparer.OrdinalIgnoreCase)
    {
        "javaw", "minecraft", "fortniteclient-win64-shipping", "valorant-win64-shipping", "cs2", "dota2",
        "r5apex", "gta5", "eldenring", "overwatch", "rocketleague", "robloxplayerbeta",
    };

    public static AppQualityProfile Classify(string? processName)
    {
        if (string.IsNullOrWhiteSpace(processName)) return AppQualityProfile.Unknown;
        var name = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? processName[..^4] : processName;
        if (Game3D.Contains(name)) return AppQualityProfile.Game3D;
        if (Creative3D.Contains(name)) return AppQualityProfile.Creative3D;
        if (Productivity.Contains(name)) return AppQualityProfile.Productivity;
        return AppQualityProfile.Unknown;
    }
}
