using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using OsmanlicaKlavye.Ui;

namespace OsmanlicaKlavye.Views;

/// <summary>
/// Yazı ekranlarının üst çubuğundaki simge + etiket düğmeleri. Dar ekranda etiket gizlenir,
/// simge ve ipucu kalır.
/// </summary>
public static class ToolButtons
{
    /// <summary>A plain button; the shortcut is named in its tooltip.</summary>
    public static ContentControl Make(string title, string icon, Action action, string shortcut)
    {
        var button = Style(new Button(), title, icon, $"{title} ({shortcut})");
        button.Click += (_, _) => action();
        return button;
    }

    public static ContentControl Toggle(string title, string icon, bool isOn, Action<bool> changed)
    {
        var button = Style(new ToggleButton { IsChecked = isOn }, title, icon, title);
        button.Click += (_, _) => changed(button.IsChecked == true);
        return button;
    }

    public static ContentControl Menu(string title, string icon, MenuFlyout flyout) =>
        Style(new DropDownButton { Flyout = flyout }, title, icon, title);

    /// <summary>Compact: icon only, the title stays in the tooltip.</summary>
    public static void SetCompact(ContentControl button, bool compact)
    {
        if (button.Content is StackPanel row && row.Children.OfType<TextBlock>().FirstOrDefault() is { } label)
            label.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
    }

    static T Style<T>(T button, string title, string icon, string tip) where T : ContentControl
    {
        button.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Children = { B.Icon(icon, 13, Theme.Secondary), B.Text(title, 13) },
        };
        button.Padding = new Thickness(10, 5, 10, 6);
        ToolTipService.SetToolTip(button, tip);
        return button;
    }
}
