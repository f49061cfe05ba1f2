namespace ClipFit.App.Models;

/// <summary>
/// Idle is the default, matching a fresh recorder.
/// </summary>
public enum RecordingState
{
    Idle,
    Recording,
    Paused,
    Stopping,
    Finalizing,
    // Appended so the earlier members keep their values.
    Starting,
    Failed
}
