using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.ApplicationModel.DynamicDependency;
using OsmanlicaKlavye.Core;

namespace OsmanlicaKlavye;

public static class Program
{
    /// <summary>Windows App SDK 2.7, the runtime the window needs (major in the high word).</summary>
    private const uint WindowsAppSdkVersion = 0x00020007;

    /// <summary>
    /// The command-line modes run without any window code: the installer starts this exe elevated
    /// with --machine and with --cli add-user, the scheduled task with --background. Their result
    /// is the exit code.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "--machine": return KeyboardInstaller.RunMachine(args);
            case "--cli": return Cli.Run(args);
            case "--background": return BackgroundRunner.Run();
        }

        DebugArgs.Parse(args);
        Bootstrap.Initialize(WindowsAppSdkVersion);
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            // Continuations after an await in the views come back on the UI thread.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
        Bootstrap.Shutdown();
        return 0;
    }
}
