using System.Reflection;
using ClipFit.App.Views;

namespace ClipFit.App.Tests;

public class FolderPickerDialogTests
{
    // The check is private to the dialog; it is reached directly since the dialog itself needs WinUI.
    private static string? ValidateFolder(string path) => (string?)typeof(FolderPickerDialog)
        .GetMethod("ValidateFolder", BindingFlags.NonPublic | BindingFlags.Static)!
        .Invoke(null, [path]);

    [Fact]
    public void ValidateFolder_accepts_a_writable_folder_and_rejects_a_missing_one()
    {
        string dir = Directory.CreateTempSubdirectory("clipfit-folder-").FullName;
        try
        {
            Assert.Null(ValidateFolder(dir));
            // The write probe is removed again.
            Assert.Empty(Directory.GetFileSystemEntries(dir));
            Assert.NotNull(ValidateFolder(Path.Combine(dir, "missing")));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
