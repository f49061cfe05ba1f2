using Microsoft.UI.Xaml.Controls;

namespace ClipFit.App.Controls;

/// <summary>
/// The countdown shown on the recorder page before a recording starts. Pressing Start while it
/// counts cancels it; the recorder starts no countdown yet, so it is never counting.
/// </summary>
public sealed class RecordingCountdown : ContentControl
{
    public bool IsCountingDown { get; private set; }

    public void Cancel()
    {
        IsCountingDown = false;
        Content = null;
    }
}
