using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Ui;
using OsmanlicaKlavye.Views;

namespace OsmanlicaKlavye;

/// <summary>
/// The single window: the setup guide until setup is completed, the home view after it, under a
/// custom title bar that lies over the content.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly Grid root = new();
    private readonly Grid content = new();
    private readonly Grid titleBar = new() { Height = 40, VerticalAlignment = VerticalAlignment.Top };
    private readonly TextBlock title = B.Text("Osmanlıca Klavye", 12);

    public MainWindow()
    {
        Title = "Osmanlıca Klavye";
        ExtendsContentIntoTitleBar = true;
        title.VerticalAlignment = VerticalAlignment.Center;
        title.Margin = new Thickness(16, 0, 0, 0);
        titleBar.Children.Add(title);
        root.Children.Add(content);
        root.Children.Add(titleBar);
        Content = root;
        SetTitleBar(titleBar);

        // Sized in device-independent pixels, scaled by the window's DPI.
        double scale = Native.GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)) / 96.0;
        AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(1100 * scale), (int)(760 * scale)));

        ApplyTheme();
        ShowContent();
        AppModel.Shared.Changed += name =>
        {
            if (name == "setupCompleted") DispatcherQueue.TryEnqueue(ShowContent);
        };
        Theme.Changed += () =>
        {
            ApplyTheme();
            (content.Children.FirstOrDefault() as IRebuildable)?.Rebuild();
        };
    }

    /// <summary>Shifts the title bar's text to clear the navigation's icon rail.</summary>
    public void SetTitleBarInset(double inset) => title.Margin = new Thickness(16 + inset, 0, 0, 0);

    private void ShowContent()
    {
        content.Children.Clear();
        SetTitleBarInset(0);
        content.Children.Add(AppModel.Shared.SetupCompleted ? new HomeView() : new SetupGuideView());
    }

    private void ApplyTheme()
    {
        root.RequestedTheme = Theme.Requested;
        root.Background = Theme.Brush(Theme.WindowBackground);
        title.Foreground = Theme.Secondary;
    }
}
