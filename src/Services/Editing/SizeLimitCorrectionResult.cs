namespace ClipFit.App.Services.Editing;

/// <summary>
/// The result of a one-shot size-limit correction: whether it was
/// attempted, whether it succeeded, the original's size, the corrected output's
/// size, and (on failure) why.
/// </summary>
public sealed record SizeLimitCorrectionResult(
    bool Attempted,
    bool Success,
    long OriginalBytes,
    long? FinalBytes,
    string? ErrorMessage);
