namespace ClipFit.App.Services.Localization;

/// <summary>A language the settings list offers: its tag (names the Strings file) and its own name.</summary>
public sealed record AppLanguage(string Tag, string NativeName);

public static class SupportedLanguages
{
    // English is first: it is the fallback for a tag not listed here. Only English ships text.
    public static IReadOnlyList<AppLanguage> All { get; } = new[] { new AppLanguage("en", "English") };
}
