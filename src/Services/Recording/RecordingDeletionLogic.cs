namespace ClipFit.App.Services.Recording;

/// <summary>
/// Deletes a session's files one at a time, so a locked or protected file does not stop the rest
/// from being removed; each failure becomes one line of the returned list.
/// </summary>
public static class RecordingDeletionLogic
{
    public static IReadOnlyList<string> DeleteSessionFilesIndividually(IEnumerable<string> paths, Action<string> delete)
    {
        var failures = new List<string>();
        foreach (var path in paths)
        {
            try
            {
                delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures.Add($"{Path.GetFileName(path)}: {ex.Message}");
            }
        }
        return failures;
    }
}
