using ClipFit.App.Models.Recording;

namespace ClipFit.App.Services.Recording;

/// <summary>
/// Chooses what the Last Recording panel plays for a session. The original continuous file holds
/// every part back to back, so while it exists it is played and each part starts where the earlier
/// parts' durations add up to; otherwise the first part still on disk is played on its own.
/// </summary>
public static class PartTransitionPlaybackLogic
{
    public static (string PreviewPath, (List<TimeSpan> Starts, TimeSpan Total) Durations) ResolveSessionForPreview(
        RecordingSessionInfo session, Func<string, bool> fileExists)
    {
        if (session.OriginalFullPath is { } original && fileExists(original))
        {
            var starts = new List<TimeSpan>();
            var at = TimeSpan.Zero;
            foreach (var part in session.ExistingPartsInOrder)
            {
                starts.Add(at);
                at += part.Duration;
            }
            if (starts.Count == 0) starts.Add(TimeSpan.Zero);
            return (original, (starts, session.TotalDuration));
        }

        // The exists callback is asked again rather than trusting the manifest's Exists flag, since
        // a part can go missing after the manifest was read.
        var playable = session.Parts.FirstOrDefault(p => fileExists(p.FullPath));
        if (playable is not null) return (playable.FullPath, ([TimeSpan.Zero], playable.Duration));

        // Nothing survived: the caller shows the thumbnail only.
        return (session.OriginalFullPath ?? session.FirstPart?.FullPath ?? string.Empty, ([TimeSpan.Zero], TimeSpan.Zero));
    }
}
