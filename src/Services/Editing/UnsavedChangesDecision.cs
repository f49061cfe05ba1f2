/*
 * Two outcomes for unsaved changes: proceed, or cancelled.
 */
namespace ClipFit.App.Services.Editing;

public enum UnsavedChangesDecision
{
    Proceed,
    Cancelled
}
