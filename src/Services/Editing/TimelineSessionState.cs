using ClipFit.App.Models.Editing;

namespace ClipFit.App.Services.Editing;

/// <summary>
/// The recording session whose parts make up the editor's current timeline, if it was opened from
/// one. Opening a standalone file clears it.
/// </summary>
public static class TimelineSessionState
{
    public static TimelineSession? Session { get; private set; }

    public static void Set(TimelineSession session) => Session = session;

    public static void Clear() => Session = null;
}

/// <summary>A session's manifest and the parts placed on the timeline, in order.</summary>
public sealed record TimelineSession(string? ManifestPath, IReadOnlyList<SourcePart> Parts);

/// <summary>Editor-wide services that outlive a single open file.</summary>
public static class EditorEditing
{
    /// <summary>Deletes editor-made intake files once nothing has them open any more.</summary>
    public static PendingFileCleanup? Cleanup { get; } = new();
}

/// <summary>
/// Files queued for deletion (temporary intake and assembled copies). A file still open in the
/// player can't be deleted yet, so it stays queued until the next <see cref="KickPending"/>.
/// </summary>
public sealed class PendingFileCleanup
{
    private readonly object _gate = new();
    private readonly HashSet<string> _pending = new(StringComparer.OrdinalIgnoreCase);

    public void Enqueue(string path)
    {
        lock (_gate) _pending.Add(path);
    }

    public void KickPending()
    {
        lock (_gate)
        {
            foreach (string path in _pending.ToList())
            {
                try
                {
                    if (File.Exists(path)) File.Delete(path);
                    _pending.Remove(path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Still in use; tried again on the next kick.
                }
            }
        }
    }
}
