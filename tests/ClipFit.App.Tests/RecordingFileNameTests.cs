/*
 * Checks that name templates fill their tokens, with a timestamped default for a blank template,
 * and that sanitizing replaces refused characters, trims spaces and dots, and falls back to a
 * fixed name.
 */
using ClipFit.App.Services;

namespace ClipFit.App.Tests;

public class RecordingFileNameTests
{
    private static readonly DateTimeOffset At = new(2024, 5, 1, 13, 45, 1, TimeSpan.Zero);

    [Fact]
    public void Template_tokens_are_filled_and_a_blank_template_gives_the_recorders_own_name()
    {
        // "{Title}" and "{app}" differ in case and are both filled, and "{date}" gives
        // year-month-day of At.
        Assert.Equal("Notes - notepad 2024-05-01", TemplateFileNameFormatter.Format("{Title} - {app} {date}", "Notes", "notepad", At));
        // A whitespace-only template counts as blank, and the fallback carries At's time to the
        // second as 134501.
        Assert.Equal("ClipFit_2024-05-01_134501", TemplateFileNameFormatter.Format("  ", "Notes", "notepad", At));
    }

    [Fact]
    public void Sanitize_replaces_characters_windows_refuses_and_never_returns_empty()
    {
        Assert.Equal("a_b_c_d", FileSafety.Sanitize("a:b/c?d"));
        Assert.Equal("Report", FileSafety.Sanitize(" Report. "));
        Assert.Equal("ClipFit", FileSafety.Sanitize(" .. "));
    }
}
