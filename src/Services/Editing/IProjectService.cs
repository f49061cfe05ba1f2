using ClipFit.App.Models.Editing;

namespace ClipFit.App.Services.Editing;

/// <summary>
/// Success is the default, so an unset status reads as a successful load.
/// </summary>
public enum ProjectLoadStatus
{
    Success,
    FileNotFound,
    Corrupt,
    UnsupportedVersion,
    Invalid
}

public enum UnsavedChangesDecision
{
    Proceed,
    Cancelled
}
