using Microsoft.UI.Xaml;

namespace WelleZo;

/// <summary>
/// The start: opens the window on the lock screen, with the vault path given as the first
/// command-line argument preselected, or none.
/// </summary>
public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var commandLine = Environment.GetCommandLineArgs();
        new MainWindow(commandLine.Length > 1 ? commandLine[1] : null).Activate();
    }
}
