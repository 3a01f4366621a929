using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
namespace OsmanlicaKlavye.Ui;

/// <summary>
/// A chrome-less right-to-left TextBox for typing Ottoman text: no background, border, focus line
/// or clear button in any state, and one text colour for every state.
/// </summary>
public static class PlainText
{
    // The TextBox template takes its colours from these resources per visual state; overriding them
    // on the box itself is what keeps hover and focus from restyling it.
    static readonly string[] InkKeys = ["TextControlForeground", "TextControlForegroundPointerOver", "TextControlForegroundFocused"];
    static readonly string[] ClearKeys =
    [
        "TextControlBackground", "TextControlBackgroundPointerOver", "TextControlBackgroundFocused",
        "TextControlBorderBrush", "TextControlBorderBrushPointerOver", "TextControlBorderBrushFocused",
    ];

    /// <summary>
    /// tight drops the inner padding and minimum height so the box hugs the text; center centres the
    /// text; editable: false makes it read-only (still selectable and copyable).
    /// </summary>
    public static TextBox Make(FontFamily font, double size, Color color, bool tight = false, bool center = false,
        bool editable = true)
    {
        var box = new TextBox
        {
            FontFamily = font, FontSize = size, FlowDirection = FlowDirection.RightToLeft,
            BorderThickness = new Thickness(0), Background = Theme.Clear,
            VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            IsSpellCheckEnabled = false, IsTextPredictionEnabled = false, AcceptsReturn = false,
            TextAlignment = center ? TextAlignment.Center : TextAlignment.Left, IsReadOnly = !editable,
        };
        if (tight) { box.Padding = new Thickness(0); box.MinHeight = 0; }
        // One brush serves every state, so SetColor only has to change its colour.
        var ink = new SolidColorBrush(color);
        foreach (var key in InkKeys) box.Resources[key] = ink;
        foreach (var key in ClearKeys) box.Resources[key] = Theme.Clear;
        box.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);
        box.Foreground = ink;
        // The clear ("x") button would erase the typed text with one click; it is squeezed to no
        // width once the template exists.
        box.Loaded += (_, _) =>
        {
            if (Find(box, "DeleteButton") is FrameworkElement clear) { clear.MinWidth = 0; clear.MaxWidth = 0; }
        };
        return box;
    }

    public static void SetColor(TextBox box, Color color)
    {
        if (box.Resources.TryGetValue(InkKeys[0], out var ink) && ink is SolidColorBrush brush) brush.Color = color;
        else box.Foreground = new SolidColorBrush(color);
    }

    static DependencyObject? Find(DependencyObject parent, string name)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is FrameworkElement { Name: var n } && n == name) return child;
            if (Find(child, name) is { } found) return found;
        }
        return null;
    }
}
