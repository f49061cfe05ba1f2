/*
 * Round-trips AppSettings through SettingsStore by reflecting over every public property, and
 * checks the defaults Load returns when the file is missing or holds truncated JSON. Each test
 * instance gets its own temp folder, which Dispose deletes.
 */
using ClipFit.App.Services.Settings;

namespace ClipFit.App.Tests;

public class SettingsStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("clipfit-settings-").FullName;
    private string FilePath => Path.Combine(_dir, "settings.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Saved_settings_load_back_with_every_value()
    {
        var saved = new AppSettings();
        // Every member gets a value unlike its default, so a member the store drops shows up.
        foreach (var p in typeof(AppSettings).GetProperties())
        {
            // Nullable types are unwrapped so that a nullable number also gets a number. A
            // property type not covered here, such as an enum, would make Convert.ChangeType
            // throw, so a new kind of setting needs its own case.
            object value = (Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType) switch
            {
                var t when t == typeof(string) => p.Name,
                var t when t == typeof(bool) => !(bool)p.GetValue(saved)!,
                var t => Convert.ChangeType(p.Name.Length, t), // the numbers: uint, int, long, double
            };
            p.SetValue(saved, value);
        }

        // Separate store instances for saving and loading make the loaded values come from the
        // file, not from anything held by the saving instance.
        new SettingsStore(FilePath).Save(saved);
        AppSettings loaded = new SettingsStore(FilePath).Load();

        foreach (var p in typeof(AppSettings).GetProperties())
            Assert.Equal(p.GetValue(saved), p.GetValue(loaded));
    }

    [Fact]
    public void Missing_or_corrupt_file_gives_the_defaults()
    {
        AppSettings missing = new SettingsStore(FilePath).Load();
        // The JSON is cut off mid-value, so Load has to absorb the parse failure and return
        // defaults.
        File.WriteAllText(FilePath, "{ \"Theme\": ");
        AppSettings corrupt = new SettingsStore(FilePath).Load();

        foreach (AppSettings s in new[] { missing, corrupt })
        {
            Assert.Equal((true, 0u, 0x77u), (s.StartStopHotkeyEnabled, s.StartStopHotkeyModifiers, s.StartStopHotkeyVirtualKey));
            Assert.Equal((true, 0u, 0x76u), (s.PauseResumeHotkeyEnabled, s.PauseResumeHotkeyModifiers, s.PauseResumeHotkeyVirtualKey));
            Assert.Equal(("", false, "Dark"), (s.SaveFolderPath, s.FirstRunCompleted, s.Theme));
            Assert.Equal(("20 MB", 20_000_000L, 1.0), (s.SizeLimitLabel, s.SizeLimitBytes, s.AudioSystemVolume));
            // No learned overhead exists until one has been measured, so the default is null.
            Assert.Null(s.LearnedOverheadBytesPerSample);
        }
    }
}
