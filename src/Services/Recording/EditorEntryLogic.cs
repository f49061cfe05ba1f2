using ClipFit.App.Models.Recording;

namespace ClipFit.App.Services.Recording;

/// <summary>
/// What "Open in Editor" offers for a multi-part session besides all parts: the original continuous
/// recording while the session still has one, otherwise the last part.
/// </summary>
public static class EditorEntryLogic
{
    public static (string PickerLabel, string SingleRadioLabel) SingleSelectionLabels(RecordingSessionInfo session) =>
        ("Open in Editor",
         session.OriginalFullPath is not null
             ? "Original recording — the whole take as one file"
             : $"Part {session.ExistingPartsInOrder.LastOrDefault()?.PartNumber ?? 1:000} only");

    public static string OriginalOrLastPart(RecordingSessionInfo session) =>
        session.OriginalFullPath ?? session.ExistingPartsInOrder.LastOrDefault()?.FullPath ?? session.LastPart?.FullPath ?? string.Empty;
}
