using System.Globalization;
using System.Text.Json;

namespace ClipFit.App.Services.Localization;

/// <summary>
/// The app's display text by key, read from Strings/&lt;tag&gt;.json beside the app. A key with no
/// text shows the caller's fallback, else the key itself, so a gap is visible rather than blank.
/// </summary>
public static class Loc
{
    /// <summary>Stands for a file path in a text; the caller swaps in the path with Replace.</summary>
    public const string FilePathToken = "{file}";

    private static Dictionary<string, string>? _texts;

    public static string CurrentTag { get; private set; } = SupportedLanguages.All[0].Tag;

    /// <summary>Raised after a language is applied, so open views can set their text again.</summary>
    public static event EventHandler? LanguageChanged;

    // Loaded on first use, so text works before the settings have named a language.
    private static Dictionary<string, string> Texts => _texts ??= Load(CurrentTag);

    public static string T(string key, string? fallback = null) =>
        Texts.TryGetValue(key, out string? text) ? text : fallback ?? key;

    /// <summary>The text of <paramref name="key"/> with {0}, {1}, ... filled from args in order.</summary>
    public static string TF(string key, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(key), args);

    /// <summary>
    /// Switches the text to <paramref name="languageTag"/>; a tag no supported language has
    /// falls back to the first (English).
    /// </summary>
    public static void SetLanguage(string? languageTag)
    {
        AppLanguage language = SupportedLanguages.All.FirstOrDefault(l => l.Tag == languageTag) ?? SupportedLanguages.All[0];
        CurrentTag = language.Tag;
        _texts = Load(language.Tag);
        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>The same as <see cref="SetLanguage"/>, under the name some callers use.</summary>
    public static void ApplyLanguage(string? languageTag) => SetLanguage(languageTag);

    private static Dictionary<string, string> Load(string tag)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "Strings", tag + ".json");
        return File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
            : new();
    }
}
