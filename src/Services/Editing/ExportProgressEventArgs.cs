/*
 * Progress event data that pairs the processed time with the total time.
 */
namespace ClipFit.App.Services.Editing;

public sealed class ExportProgressEventArgs : EventArgs
{
    public required TimeSpan Processed { get; init; }
    public required TimeSpan Total { get; init; }
}
