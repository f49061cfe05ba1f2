/*
 * Shows a picker listing either active displays or capturable windows and turns the chosen entry
 * into a GraphicsCaptureItem when the primary button is pressed. Every list load hides old
 * messages, clears SelectedChoice and disables the primary button. Picking a list entry turns the
 * button back on. The primary-button handler sets SelectedItem and SelectedChoice only when the
 * item is created; on any failure it cancels the close, so the dialog stays open with an error
 * shown.
 */
using System.CodeDom.Compiler;
using ClipFit.App.Services.Capture;
using ClipFit.App.Services.Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics.Capture;

namespace ClipFit.App.Views;

public sealed partial class CaptureSourceDialog : ContentDialog
{
    /// <summary>
    /// Passed to the window enumerator on every applications load.
    /// </summary>
    private readonly int _ownProcessId;
    /// <summary>
    /// Decides what Refresh reloads: Displays reloads the display list, and any other value reloads
    /// applications.
    /// </summary>
    private CaptureSourceTab _activeTab;

    public GraphicsCaptureItem? SelectedItem { get; private set; }
    /// <summary>
    /// Reloading a list clears this, and it is assigned again only after a capture item was
    /// created.
    /// </summary>
    public CaptureSourceChoice? SelectedChoice { get; private set; }

    public CaptureSourceDialog(int ownProcessId)
    {
        InitializeComponent();
        _ownProcessId = ownProcessId;

        Title = Loc.T("Dialogs.CaptureSource.Title");
        PrimaryButtonText = Loc.T("Dialogs.CaptureSource.Select");
        CloseButtonText = Loc.T("Common.Cancel");
        DisplaysTabButton.Content = Loc.T("Dialogs.CaptureSource.Displays");
        ApplicationsTabButton.Content = Loc.T("Dialogs.CaptureSource.Applications");
        RefreshButton.Content = Loc.T("Dialogs.CaptureSource.Refresh");
        EmptyText.Text = Loc.T("Dialogs.CaptureSource.NoWindowsFound");

        // Fills the list at once, so the dialog opens showing displays.
        LoadDisplays();
    }

    private void OnDisplaysTabClick(object sender, RoutedEventArgs e)
    {
        // The other toggle is unchecked by hand so the two tab buttons behave as a pair.
        ApplicationsTabButton.IsChecked = false;
        DisplaysTabButton.IsChecked = true;
        _activeTab = CaptureSourceTab.Displays;
        LoadDisplays();
    }

    private void OnApplicationsTabClick(object sender, RoutedEventArgs e)
    {
        DisplaysTabButton.IsChecked = false;
        ApplicationsTabButton.IsChecked = true;
        _activeTab = CaptureSourceTab.Applications;
        LoadApplications();
    }

    private void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        if (_activeTab == CaptureSourceTab.Displays)
            LoadDisplays();
        else
            LoadApplications();
    }

    private void LoadDisplays()
    {
        ErrorText.Visibility = Visibility.Collapsed;
        EmptyText.Visibility = Visibility.Collapsed;
        // The list is about to be replaced, so nothing stays selected and the button waits for
        // OnSelectionChanged.
        IsPrimaryButtonEnabled = false;
        SelectedChoice = null;

        List<DisplayInfo> displays;
        try
        {
            displays = DisplayEnumerator.GetActiveDisplays();
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            // Only COM and invalid-operation failures are caught here; the list is emptied so
            // stale entries can't be picked.
            ShowError(Loc.TF("Dialogs.CaptureSource.CouldNotListDisplaysFormat", ex.Message));
            SourceListView.ItemsSource = null;
            return;
        }

        // A display reporting 1920 by 1080 gets "1920 x 1080", while a zero or negative dimension
        // shows the localized unavailable text.
        var source = displays.Select(d => new CaptureSourceChoice
        {
            Label = d.DisplayLabel,
            SubLabel = d.Width > 0 && d.Height > 0 ? $"{d.Width} x {d.Height}" : Loc.T("Dialogs.CaptureSource.ResolutionUnavailable"),
            Display = d
        }).ToList();

        SourceListView.ItemsSource = source;
        EmptyText.Visibility = source.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void LoadApplications()
    {
        ErrorText.Visibility = Visibility.Collapsed;
        EmptyText.Visibility = Visibility.Collapsed;
        IsPrimaryButtonEnabled = false;
        SelectedChoice = null;

        List<CapturableWindowInfo> windows;
        try
        {
            windows = NativeWindowEnumerator.GetCapturableWindows(_ownProcessId);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            ShowError(Loc.TF("Dialogs.CaptureSource.CouldNotListWindowsFormat", ex.Message));
            SourceListView.ItemsSource = null;
            return;
        }

        var source = windows.Select(w => new CaptureSourceChoice
        {
            Label = w.Title,
            SubLabel = w.ProcessName,
            Window = w
        }).ToList();

        SourceListView.ItemsSource = source;
        EmptyText.Visibility = source.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        // The type check means a cleared selection turns the button off again.
        IsPrimaryButtonEnabled = SourceListView.SelectedItem is CaptureSourceChoice;
    }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        if (SourceListView.SelectedItem is not CaptureSourceChoice choice)
        {
            // Setting Cancel keeps the dialog open instead of closing it.
            args.Cancel = true;
            return;
        }

        try
        {
            if (choice.Display is { } displayInfo)
            {
                SelectedItem = CaptureInterop.CreateItemForMonitor(displayInfo.Handle);
            }
            else if (choice.Window is { } windowInfo)
            {
                // The window may have closed after the list was loaded, so the handle is checked
                // again first.
                if (!NativeWindowEnumerator.IsStillValidWindow(windowInfo.Hwnd))
                {
                    ShowError(Loc.T("Dialogs.CaptureSource.WindowClosed"));
                    args.Cancel = true;
                    return;
                }
                SelectedItem = CaptureInterop.CreateItemForWindow(windowInfo.Hwnd);
            }
            else
            {
                args.Cancel = true;
                return;
            }
        }
        catch (Exception ex)
        {
            // Any failure while creating the item ends here; SelectedItem is reset so no partial
            // result is left, and the dialog stays open.
            ShowError(Loc.TF("Dialogs.CaptureSource.CannotCaptureFormat", ex.Message));
            SelectedItem = null;
            args.Cancel = true;
            return;
        }

        // Assigned last, so this is set only when SelectedItem was created.
        SelectedChoice = choice;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
