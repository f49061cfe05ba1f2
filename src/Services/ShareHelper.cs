using System.Diagnostics;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace ClipFit.App.Services;

/// <summary>Hands a recording to other apps: as a file on the clipboard, or selected in Explorer.</summary>
public static class ShareHelper
{
    // Getting the StorageFile can hang on a busy or disconnected drive.
    private static readonly TimeSpan FileLookupTimeout = TimeSpan.FromSeconds(5);

    public static bool IsCopyFileDialogAvailable() => OperatingSystem.IsWindows();

    /// <summary>
    /// Puts the file on the clipboard, ready to paste into a chat or a folder. Returns the clipboard
    /// content, or null when the file could no longer be found. Throws TimeoutException when the
    /// file lookup does not finish in time.
    /// </summary>
    public static DataPackage? ShowCopyFileDialog(string path)
    {
        var lookup = StorageFile.GetFileFromPathAsync(path).AsTask();
        if (!lookup.Wait(FileLookupTimeout)) throw new TimeoutException("The file could not be reached in time.");
        if (lookup.Result is not { } file) return null;
        var package = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
        package.SetStorageItems(new[] { file });
        Clipboard.SetContent(package);
        Clipboard.Flush();
        return package;
    }

    /// <summary>Opens Explorer with the file selected.</summary>
    public static void RevealInExplorer(string path) =>
        Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = $"/select,\"{path}\"", UseShellExecute = true });
}
