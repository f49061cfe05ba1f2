using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;

namespace ClipFit.App.Services.Localization;

/// <summary>Screen-reader announcements of a finished action, spoken after what is being read now.</summary>
public static class Announce
{
    public static void Polite(UIElement element, string text)
    {
        AutomationPeer? peer = FrameworkElementAutomationPeer.FromElement(element)
                               ?? FrameworkElementAutomationPeer.CreatePeerForElement(element);
        peer?.RaiseNotificationEvent(AutomationNotificationKind.ActionCompleted,
            AutomationNotificationProcessing.ImportantMostRecent, text, "ClipFit.Announce");
    }
}
