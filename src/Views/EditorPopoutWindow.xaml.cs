/*
 * Shows an EditorView for an existing EditorSession in its own top-level window and holds back
 * closing while a voiceover recording is active. The title-bar close, through AppWindow.Closing,
 * and the return button both go into one async confirmation path. Two flags stop that path from
 * running twice and let the final Close() go through. On close, the view is detached and Returned
 * is raised.
 */
using ClipFit.App.Models;
using ClipFit.App.Models.Editing;
using ClipFit.App.Services;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ClipFit.App.Views;

public sealed partial class EditorPopoutWindow : Window
{
    /// <summary>
    /// The editor signals an active recording by a non-null StopActiveVoiceoverRecordingAsync on
    /// this session.
    /// </summary>
    private readonly EditorSession _session;
    private readonly AppWindow? _appWindow;
    /// <summary>
    /// Set just before the programmatic Close(), so OnAppWindowClosing lets that close proceed
    /// instead of cancelling it.
    /// </summary>
    private bool _closeApproved;
    /// <summary>
    /// True while the dialog or the stop is pending, so repeated close requests do not open a
    /// second dialog.
    /// </summary>
    private bool _closeConfirmationInProgress;

    public EditorView View { get; }

    public event EventHandler? Returned;

    public EditorPopoutWindow(EditorSession session)
    {
        InitializeComponent();
        Title = "ClipFit Editor";
        TitleBarTheming.ApplyDark(this);
        WindowInterop.SetWindowIcon(this, WindowInterop.AppIconPath);
        // Floored so the editor's toolbar and the preview column stay usable.
        WindowInterop.SetMinimumSize(this, 760, 560);
        _session = session;

        View = new EditorView(session)
        {
            HostWindow = this,
            PopOutButtonVisibility = Visibility.Collapsed, // already popped out
        };
        EditorHost.Children.Add(View);

        _appWindow = WindowInterop.GetAppWindow(this);
        // With no AppWindow, the title-bar close is not intercepted and only the return button
        // runs the check.
        if (_appWindow is not null)
        {
            _appWindow.Closing += OnAppWindowClosing;
        }
        Closed += OnClosed;
    }

    public void ApplyTheme(AppTheme theme)
    {
        if (Content is FrameworkElement root)
        {
            root.RequestedTheme = theme == AppTheme.Light ? ElementTheme.Light : ElementTheme.Dark;
        }
        TitleBarTheming.Apply(this, theme);
    }

    private void OnReturnClick(object sender, RoutedEventArgs e)
    {
        // Close() raises no AppWindow.Closing, so returning runs the same check itself and also
        // asks about an active recording.
        if (!_closeConfirmationInProgress)
        {
            _ = HandleCloseRequestAsync();
        }
    }

    private void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_closeApproved)
        {
            return;
        }
        // Cancelled synchronously because the handler returns before the async check finishes; an
        // approved close comes later through Close().
        args.Cancel = true;
        if (_closeConfirmationInProgress)
        {
            return;
        }
        _ = HandleCloseRequestAsync();
    }

    private async Task HandleCloseRequestAsync()
    {
        _closeConfirmationInProgress = true;
        try
        {
            if (await CanCloseNowAsync())
            {
                _closeApproved = true;
                Close();
            }
        }
        finally
        {
            // Reset in finally, so a declined dialog or a thrown stop still allows a later close
            // request to ask again.
            _closeConfirmationInProgress = false;
        }
    }

    private async Task<bool> CanCloseNowAsync()
    {
        // Closing the Editor window mid-recording — the X button, Alt+F4,
        // etc. — would otherwise silently abandon the take.
        if (_session.StopActiveVoiceoverRecordingAsync is { } stopRecordingAsync)
        {
            var dialog = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                RequestedTheme = (Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default,
                Title = "Voiceover recording is still active",
                Content = "The Editor is currently recording a voiceover take. Closing this window now would abandon it — stop and keep the recording first.",
                PrimaryButtonText = "Stop Recording & Close",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
            };
            var choice = await dialog.ShowAsync();
            if (choice != ContentDialogResult.Primary)
            {
                return false;
            }
            // Awaited before returning true, so the take is stopped before the window closes.
            await stopRecordingAsync();
        }
        return true;
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        // Detach runs before Returned is raised.
        View.Detach();
        Returned?.Invoke(this, EventArgs.Empty);
    }
}
