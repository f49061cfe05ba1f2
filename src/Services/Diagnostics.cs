using System.Diagnostics;
using System.Threading;

namespace ClipFit.App.Services;

/// <summary>
/// The app's diagnostic log: one line per event, appended to a daily file under the user's
/// local app data, so a user can attach it to a bug report. Logging never throws.
/// </summary>
public static class Diagnostics
{
    private static readonly object Gate = new();
    private static int _stepCounter;

    public static string LogFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClipFit", "Logs");

    public static void Log(string message, Exception? e = null)
    {
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.CurrentManagedThreadId}] {message}";
        if (e is not null && !message.Contains(e.GetType().Name))
            line += $" ({e.GetType().Name})";
        Debug.WriteLine(line);
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(LogFolder);
                File.AppendAllText(Path.Combine(LogFolder, $"clipfit-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A log that can't be written must not take the app down with it.
        }
    }

    /// <summary>A numbered label, so the start and end lines of one step pair up in the log.</summary>
    public static string Step(string name) => $"{name}#{Interlocked.Increment(ref _stepCounter)}";
}
