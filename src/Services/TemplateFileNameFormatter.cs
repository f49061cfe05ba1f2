namespace ClipFit.App.Services;

/// <summary>
/// Turns the file-name template from the settings into a recording's base name. Tokens: {date}
/// (yyyy-MM-dd), {time} (HHmmss), {title} (the captured window's title) and {app} (its process).
/// The default gives "ClipFit_2024-05-01_134501", the form the session manifest recognises as the
/// recorder's own file.
/// </summary>
public static class TemplateFileNameFormatter
{
    public const string DefaultTemplate = "ClipFit_{date}_{time}";

    public static string Format(string? template, string title, string processName, DateTimeOffset now)
    {
        // A blank template would give a nameless file, so it falls back to the default.
        var text = string.IsNullOrWhiteSpace(template) ? DefaultTemplate : template;
        return text
            .Replace("{date}", now.ToString("yyyy-MM-dd"), StringComparison.OrdinalIgnoreCase)
            .Replace("{time}", now.ToString("HHmmss"), StringComparison.OrdinalIgnoreCase)
            .Replace("{title}", title, StringComparison.OrdinalIgnoreCase)
            .Replace("{app}", processName, StringComparison.OrdinalIgnoreCase);
    }
}
