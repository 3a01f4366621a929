using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using OsmanlicaKlavye.Core;

namespace OsmanlicaKlavye;

/// <summary>The WinUI application; there is no App.xaml, so the control styles are added here.</summary>
public sealed class App : Application
{
    public static MainWindow? Window { get; private set; }

    public App() => Resources.MergedDictionaries.Add(new XamlControlsResources());

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Window = new MainWindow();
        Window.Activate();
        Updater.Shared.Start();
        // schtasks may take seconds, so the task is registered off the UI thread.
        _ = Task.Run(BackgroundAgent.Sync);
        TrayCleanup.Run();
    }
}
