using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
namespace OsmanlicaKlavye.Ui;

/// <summary>
/// Chained forms of B's helpers (x.Centered().Margin(…)); each one only calls B. They cannot live
/// in B beside the plain static forms that the using-static views call by bare name.
/// </summary>
public static class ElementExtensions
{
    /// <summary>
    /// Returning T rather than FrameworkElement keeps the concrete type through a chain, so a later
    /// Enabled (which needs a Control) or a type-specific property still applies.
    /// </summary>
    public static T Centered<T>(this T e) where T : FrameworkElement => B.Centered(e);
    public static T Stretch<T>(this T e) where T : FrameworkElement => B.Stretch(e);
    public static T Top<T>(this T e) where T : FrameworkElement => B.Top(e);
    public static T VAlign<T>(this T e, VerticalAlignment alignment) where T : FrameworkElement => B.VAlign(e, alignment);
    public static T Margin<T>(this T e, double left, double top, double right, double bottom) where T : FrameworkElement
        => B.Margin(e, left, top, right, bottom);
    public static T Width<T>(this T e, double value) where T : FrameworkElement => B.Width(e, value);
    public static T Height<T>(this T e, double value) where T : FrameworkElement => B.Height(e, value);
    public static T MinW<T>(this T e, double value) where T : FrameworkElement => B.MinW(e, value);
    public static T MaxW<T>(this T e, double value) where T : FrameworkElement => B.MaxW(e, value);
    public static T Column<T>(this T e, int column) where T : FrameworkElement => B.Column(e, column);
    public static T Enabled<T>(this T control, bool enabled) where T : Control => B.Enabled(control, enabled);
    /// <summary>
    /// Clickable and HandCursor need only a UIElement, so they also chain onto elements that are
    /// not FrameworkElements.
    /// </summary>
    public static T Clickable<T>(this T e, Action action, Action<bool>? hover = null) where T : UIElement => B.Clickable(e, action, hover);
    public static T HandCursor<T>(this T e) where T : UIElement => B.HandCursor(e);
    /// <summary>
    /// Box and Scroll wrap the element and return the wrapper, so any call chained after them
    /// applies to the Border or ScrollViewer, not to the content.
    /// </summary>
    public static Border Box(this UIElement content, Brush? background = null, double radius = 0, Brush? stroke = null,
        double? strokeWidth = null, Thickness padding = default) => B.Box(content, background, radius, stroke, strokeWidth, padding);
    public static ScrollViewer Scroll(this UIElement content, bool indicators = true) => B.Scroll(content, indicators);
}
