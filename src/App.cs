using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;
using OsmanlicaKlavye.Core;

namespace OsmanlicaKlavye;

/// <summary>
/// The WinUI application; there is no App.xaml, so the control styles are added here and the
/// XAML type information of the controls is handed on from their own provider.
/// </summary>
public sealed class App : Application, IXamlMetadataProvider
{
    public static MainWindow? Window { get; private set; }

    private readonly XamlControlsXamlMetaDataProvider provider;

    public App()
    {
        XamlControlsXamlMetaDataProvider.Initialize();
        provider = new XamlControlsXamlMetaDataProvider();
    }

    public IXamlType GetXamlType(Type type) => provider.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => provider.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => provider.GetXmlnsDefinitions();

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        Window = new MainWindow();
        Window.Activate();
        Updater.Shared.Start();
        // schtasks may take seconds, so the task is registered off the UI thread.
        _ = Task.Run(BackgroundAgent.Sync);
        TrayCleanup.Run();
    }
}
