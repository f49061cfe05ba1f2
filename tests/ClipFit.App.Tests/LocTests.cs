/*
 * Checks the Loc string table: language fallback, argument formatting, unknown keys, and that
 * every key found by scanning the app's source has a text.
 */
using System.Text.RegularExpressions;
using ClipFit.App.Services.Localization;

namespace ClipFit.App.Tests;

public class LocTests
{
    [Fact]
    public void Gives_English_text_and_formats_arguments_in_order()
    {
        bool raised = false;
        EventHandler onChanged = (_, _) => raised = true;
        Loc.LanguageChanged += onChanged;
        // A language with no text falls back to English.
        Loc.SetLanguage("xx");
        // The handler is removed before asserting, so it does not stay attached to the static
        // event for later tests.
        Loc.LanguageChanged -= onChanged;

        Assert.True(raised);
        Assert.Equal("en", Loc.CurrentTag);
        Assert.Equal("Cancel", Loc.T("Common.Cancel"));
        Assert.Equal("Exported clip.mp4 (24.6 MB).", Loc.TF("Editor.Export.ExportedFormat", "clip.mp4", "24.6"));
    }

    [Fact]
    public void Unknown_key_shows_the_fallback_or_else_the_key()
    {
        Assert.Equal("No.Such.Key", Loc.T("No.Such.Key"));
        Assert.Equal("preparing split", Loc.T("No.Such.Key", "preparing split"));
        // For an unknown key, TF returns the key unformatted.
        Assert.Equal("No.Such.Key", Loc.TF("No.Such.Key", 3));
    }

    [Fact]
    public void Every_key_used_in_src_has_a_text()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder until it reaches the folder holding
        // src/ClipFit.App.csproj.
        while (!File.Exists(Path.Combine(root.FullName, "src", "ClipFit.App.csproj")))
            root = root.Parent!;
        // Loc.T("key"), Loc.TF("key", ...) and Loc.T(condition ? "a" : "b"), also over line breaks.
        var call = new Regex(@"Loc\.TF?\(\s*(?:[^""()]*\?\s*)?""([^""]+)""(?:\s*:\s*""([^""]+)"")?");
        // Files under obj folders are skipped. Group 2 is empty unless a ternary supplies a second
        // key, so empty values are dropped.
        var keys = Directory.EnumerateFiles(Path.Combine(root.FullName, "src"), "*.cs", SearchOption.AllDirectories)
            .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .SelectMany(f => call.Matches(File.ReadAllText(f)))
            .SelectMany(m => new[] { m.Groups[1].Value, m.Groups[2].Value })
            .Where(k => k.Length > 0)
            .ToHashSet();

        // A known key must be found, so an empty scan cannot pass. A key whose text is the key
        // itself has no text, and sorting keeps the failure list stable.
        Assert.Contains("Dialogs.DeleteRecording.TitleSession", keys);
        Assert.Equal(Array.Empty<string>(), keys.Where(k => Loc.T(k) == k).Order());
    }
}
