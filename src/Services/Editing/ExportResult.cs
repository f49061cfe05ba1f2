namespace ClipFit.App.Services.Editing;

public sealed class ExportResult
{
    public required bool Success { get; init; }
    public bool Cancelled { get; init; }
    public long FinalBytes { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>True when the output couldn't fit under the active size limit even at minimum quality (see <see cref="Success"/>); false for any other failure.</summary>
    public bool ExceededSizeLimit { get; init; }

    /// <summary>
    /// Reported separately so a caller can ask about overwriting the destination instead of
    /// treating it as a plain failure.
    /// </summary>
    public bool DestinationExists { get; init; }
}
