using System.Text.Json;

namespace ClipFit.App.Services.Settings;

/// <summary>
/// Keeps <see cref="AppSettings"/> as JSON under the user's local app data. A missing or unreadable
/// file gives the defaults, and a failed save is only logged, so settings never stop the app.
/// </summary>
public sealed class SettingsStore(string? filePath = null)
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _filePath = filePath ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClipFit", "settings.json");

    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(_filePath)) return new AppSettings();
            // A JSON literal null reads back as null, which also means defaults.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_filePath), JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Diagnostics.Log($"Couldn't read settings '{_filePath}', using defaults: {ex.Message}", ex);
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(settings, JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Diagnostics.Log($"Couldn't save settings '{_filePath}': {ex.Message}", ex);
        }
    }
}
