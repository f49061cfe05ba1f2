namespace ClipFit.App.Services.Trial;

/// <summary>
/// Copy is part of the ClipFit Video add-on. The copy runs only for an owner, in a packaged
/// (Store) install whose licence can be checked, and while the copy dialog is available; every
/// other request is refused here and logged.
/// </summary>
public static class TrialCopyGate
{
    public static Task<bool> ConfirmOrApplyAsync(bool isPackagedMsix, bool copyDialogAvailable, Action applyCopy)
    {
        if (!isPackagedMsix || !ClipFitVideoAddOnPackageManager.IsOwned || !copyDialogAvailable)
        {
            Diagnostics.Log($"Copy refused: packaged={isPackagedMsix}, add-on owned={ClipFitVideoAddOnPackageManager.IsOwned}, dialog available={copyDialogAvailable}");
            return Task.FromResult(false);
        }
        applyCopy();
        return Task.FromResult(true);
    }
}
