using Microsoft.UI.Xaml;

namespace ClipFit.App;

/// <summary>Starts ClipFit: loads the application resources and opens the main window.</summary>
public partial class App : Application
{
    private Window? _window;

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _window = new MainWindow();
        _window.Activate();
    }
}
