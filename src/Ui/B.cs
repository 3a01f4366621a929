using System.Reflection;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using OsmanlicaKlavye.Core;
using Windows.UI;
using Windows.UI.Text;
namespace OsmanlicaKlavye.Ui;

/// <summary>
/// Element factory every view is built with: themed text, icons, stacks, boxes, buttons and the
/// small layout setters, each returning what it made (or was given) so calls can be nested.
/// </summary>
public static class B
{
    // --- Yazı ---

    public static FontWeight Semibold => FontWeights.SemiBold;
    public static FontWeight Medium => FontWeights.Medium;
    public static FontWeight Bold => FontWeights.Bold;

    public static FontFamily KalemDuz => OttomanFont.Of(OttomanFontFamily.Duz);
    public static FontFamily KalemArabi => OttomanFont.Of(OttomanFontFamily.Arabi);
    public static FontFamily SystemArabic => new("Segoe UI");
    public static FontFamily IconFont => new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// The brush is set as a local value even when none is given (Theme.Text), so callers that want
    /// the inherited colour clear it with ClearValue(ForegroundProperty).
    /// </summary>
    public static TextBlock Text(string text, double size = 14, FontWeight? weight = null, Brush? color = null)
    {
        var t = new TextBlock { Text = text, FontSize = size, Foreground = color ?? Theme.Text };
        if (weight is { } w) t.FontWeight = w;
        return t;
    }

    /// <summary>
    /// 0 lines means no limit; with a limit the last line ends in an ellipsis.
    /// </summary>
    public static TextBlock Wrap(TextBlock t, int maxLines = 0)
    {
        t.TextWrapping = TextWrapping.Wrap;
        t.MaxLines = maxLines;
        if (maxLines > 0) t.TextTrimming = TextTrimming.CharacterEllipsis;
        return t;
    }

    public static TextBlock Center(TextBlock t) { t.TextAlignment = TextAlignment.Center; return t; }

    public static TextBlock Ellipsis(TextBlock t)
    {
        t.TextWrapping = TextWrapping.NoWrap;
        t.TextTrimming = TextTrimming.CharacterEllipsis;
        return t;
    }

    // Text mixing Arabic letters into a Turkish sentence keeps the sentence's left-to-right order.
    public static TextBlock Ltr(TextBlock t) { t.FlowDirection = FlowDirection.LeftToRight; return t; }

    /// <summary>
    /// Adds the full text as a left-to-right tooltip, for text that may be cut off.
    /// </summary>
    public static TextBlock LtrTip(TextBlock t, string tip)
    {
        ToolTipService.SetToolTip(t, new ToolTip { Content = tip, FlowDirection = FlowDirection.LeftToRight });
        return t;
    }

    public static TextBlock Ottoman(string text, double size)
    {
        var t = Text(text, size);
        t.FontFamily = KalemDuz;
        t.FlowDirection = FlowDirection.RightToLeft;
        return t;
    }

    public static TextBlock Font(TextBlock t, FontFamily family) { t.FontFamily = family; return t; }

    // --- Simgeler ---

    /// <summary>
    /// Symbolic names of the icons the views use, mapped to glyphs shared by Segoe Fluent Icons and
    /// Segoe MDL2 Assets. An unknown name shows no glyph.
    /// </summary>
    static readonly Dictionary<string, string> Glyphs = new()
    {
        ["overview"] = "\uE80F", ["book"] = "\uE736", ["words"] = "\uE8FD", ["keyboard"] = "\uE765",
        ["pencil"] = "\uE70F", ["gear"] = "\uE713", ["check"] = "\uE73E", ["check.fill"] = "\uEC61",
        ["star"] = "\uE734", ["star.fill"] = "\uE735", ["chevron.left"] = "\uE76B", ["chevron.right"] = "\uE76C",
        ["chevron.up"] = "\uE70E", ["play"] = "\uE768", ["scope"] = "\uEB44", ["shield"] = "\uEA18",
        ["lightbulb"] = "\uEA80", ["doc.text"] = "\uE8A5", ["rosette"] = "\uEC1B", ["seal"] = "\uEB95",
        ["flag"] = "\uE7C1", ["trophy"] = "\uEC1B", ["eye"] = "\uE890", ["space"] = "\uE75D",
        ["font"] = "\uE8D2", ["reading"] = "\uE8C1", ["refresh"] = "\uE72C", ["error"] = "\uE783",
        ["warning"] = "\uE7BA", ["info"] = "\uE946", ["sync"] = "\uE895", ["download"] = "\uE896",
        ["pointer"] = "\uE7C9", ["wifi"] = "\uE701", ["volume"] = "\uE767", ["battery"] = "\uE83F",
    };

    /// <summary>
    /// Without a colour the icon inherits the foreground of its parent.
    /// </summary>
    public static FontIcon Icon(string name, double size = 16, Brush? color = null)
    {
        var icon = new FontIcon { Glyph = Glyphs.GetValueOrDefault(name, ""), FontFamily = IconFont, FontSize = size };
        if (color is not null) icon.Foreground = color;
        return icon;
    }

    /// <summary>
    /// Icon and text in a row: Children[0] is the icon, Children[1] the text in column 1. Both take
    /// the colour; the icon is held level with the first line when the text wraps.
    /// </summary>
    public static Grid Label(string text, string icon, Brush color, double size = 13, FontWeight? weight = null, double spacing = 6)
    {
        var grid = new Grid { ColumnSpacing = spacing };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // A text line is about 1.33 times the font size high, so the icon of the same size sits
        // that difference halved below the top.
        var glyph = Icon(icon, size, color);
        glyph.VerticalAlignment = VerticalAlignment.Top;
        glyph.Margin = new Thickness(0, size * 0.165, 0, 0);
        var label = Text(text, size, weight, color);
        Grid.SetColumn(label, 1);
        grid.Children.Add(glyph);
        grid.Children.Add(label);
        return grid;
    }

    // --- Yığınlar ---

    /// <summary>
    /// Marks a star row or column in a stack; Min is its least length along the stack.
    /// </summary>
    sealed class SpacerElement : Grid { public double Min; }

    public static UIElement Spacer(double min = 0) => new SpacerElement { Min = min };

    /// <summary>
    /// One Auto row per non-null child in order (a Spacer gets a star row), with the spacing between
    /// rows.
    /// </summary>
    public static Grid VStack(double spacing, params UIElement?[] children)
    {
        var grid = new Grid { RowSpacing = spacing };
        foreach (var child in children)
        {
            if (child is null) continue;
            grid.RowDefinitions.Add(child is SpacerElement s
                ? new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = s.Min }
                : new RowDefinition { Height = GridLength.Auto });
            if (child is FrameworkElement e) Grid.SetRow(e, grid.RowDefinitions.Count - 1);
            grid.Children.Add(child);
        }
        return grid;
    }

    /// <summary>
    /// One Auto column per non-null child in order (a Spacer gets a star column). Children without
    /// their own vertical alignment are centred in the row.
    /// </summary>
    public static Grid HStack(double spacing, params UIElement?[] children)
    {
        var grid = new Grid { ColumnSpacing = spacing };
        foreach (var child in children)
        {
            if (child is null) continue;
            grid.ColumnDefinitions.Add(child is SpacerElement s
                ? new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = s.Min }
                : new ColumnDefinition { Width = GridLength.Auto });
            if (child is FrameworkElement e)
            {
                Grid.SetColumn(e, grid.ColumnDefinitions.Count - 1);
                if (e.ReadLocalValue(FrameworkElement.VerticalAlignmentProperty) == DependencyProperty.UnsetValue)
                    e.VerticalAlignment = VerticalAlignment.Center;
            }
            grid.Children.Add(child);
        }
        return grid;
    }

    /// <summary>
    /// Children drawn on top of each other, later ones above.
    /// </summary>
    public static Grid ZStack(params UIElement[] children)
    {
        var grid = new Grid();
        foreach (var child in children) grid.Children.Add(child);
        return grid;
    }

    public static Border Divider(bool vertical = false) => vertical
        ? new Border { Width = 1, Background = Theme.Primary(0.1) }
        : new Border { Height = 1, Background = Theme.Primary(0.1) };

    // --- Kutular ---

    /// <summary>
    /// Rounded box. Without a stroke width the border is drawn only when a stroke brush is given (1
    /// wide); a width with no brush uses a faint default line.
    /// </summary>
    public static Border Box(UIElement content, Brush? background = null, double radius = 0, Brush? stroke = null,
        double? strokeWidth = null, Thickness padding = default) => new()
    {
        Child = content,
        Background = background,
        CornerRadius = new CornerRadius(radius),
        BorderBrush = stroke ?? Theme.Primary(0.1),
        BorderThickness = new Thickness(strokeWidth ?? (stroke is null ? 0 : 1)),
        Padding = padding,
    };

    // The large radius is clamped to half the height, which gives the pill shape.
    public static Border Capsule(UIElement content, Brush background, double horizontal = 10, double vertical = 4) => new()
    {
        Child = content,
        Background = background,
        Padding = new Thickness(horizontal, vertical, horizontal, vertical),
        CornerRadius = new CornerRadius(999),
    };

    public static Ellipse Circle(double size, Brush fill) => new() { Width = size, Height = size, Fill = fill };

    public static ProgressRing Spinner(double size = 20) => new() { IsActive = true, Width = size, Height = size };

    /// <summary>
    /// Vertical scrolling; without indicators the scroll bar stays hidden.
    /// </summary>
    public static ScrollViewer Scroll(UIElement content, bool indicators = true) => new()
    {
        Content = content,
        VerticalScrollBarVisibility = indicators ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };

    /// <summary>
    /// Page scrolling; a stretched content with a MaxWidth narrower than the window is centred by
    /// layout.
    /// </summary>
    public static ScrollViewer ScrollCentered(FrameworkElement content) => Scroll(content);

    // --- Fırçalar ---

    public static LinearGradientBrush Vertical(Color top, Color bottom) => new()
    {
        StartPoint = new(0, 0), EndPoint = new(0, 1),
        GradientStops = { new GradientStop { Color = top, Offset = 0 }, new GradientStop { Color = bottom, Offset = 1 } },
    };

    public static LinearGradientBrush Horizontal(params (Color Color, double Offset)[] stops)
    {
        var brush = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, 0) };
        foreach (var (color, offset) in stops) brush.GradientStops.Add(new GradientStop { Color = color, Offset = offset });
        return brush;
    }

    // --- Düğmeler ---

    /// <summary>
    /// Content is a title string or any element. primary takes the accent style, secondary a smaller
    /// text, prominent a larger semibold one, wide more room at the sides.
    /// </summary>
    public static Button Button(object content, Action action, bool primary = false, bool secondary = false,
        bool prominent = false, bool wide = false)
    {
        var button = new Button { Content = content, MinWidth = 80 };
        if (primary && Application.Current.Resources.TryGetValue("AccentButtonStyle", out var style))
            button.Style = (Style)style;
        double side = 12, top = 5;
        if (secondary) { button.FontSize = 13; side = 10; top = 4; }
        if (prominent) { button.FontSize = 15; button.FontWeight = FontWeights.SemiBold; side = 20; top = 8; }
        if (wide) side += 12;
        button.Padding = new Thickness(side, top, side, top + 1);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// A button with no background or border, drawn as its content alone.
    /// </summary>
    public static Button Borderless(UIElement content, Action action)
    {
        var button = new Button
        {
            Content = content, Background = Theme.Clear, BorderBrush = Theme.Clear,
            BorderThickness = new Thickness(0), Padding = new Thickness(4, 2, 4, 2),
        };
        button.Click += (_, _) => action();
        return button;
    }

    // --- Yerleşim ---

    public static T Margin<T>(T e, double left, double top, double right, double bottom) where T : FrameworkElement
    { e.Margin = new Thickness(left, top, right, bottom); return e; }

    public static T Centered<T>(T e) where T : FrameworkElement { e.HorizontalAlignment = HorizontalAlignment.Center; return e; }
    public static T Leading<T>(T e) where T : FrameworkElement { e.HorizontalAlignment = HorizontalAlignment.Left; return e; }
    public static T Trailing<T>(T e) where T : FrameworkElement { e.HorizontalAlignment = HorizontalAlignment.Right; return e; }
    public static T Stretch<T>(T e) where T : FrameworkElement { e.HorizontalAlignment = HorizontalAlignment.Stretch; return e; }
    public static T Top<T>(T e) where T : FrameworkElement { e.VerticalAlignment = VerticalAlignment.Top; return e; }
    public static T VAlign<T>(T e, VerticalAlignment alignment) where T : FrameworkElement { e.VerticalAlignment = alignment; return e; }
    public static T HAlign<T>(T e, HorizontalAlignment alignment) where T : FrameworkElement { e.HorizontalAlignment = alignment; return e; }

    public static T Width<T>(T e, double value) where T : FrameworkElement { e.Width = value; return e; }
    public static T Height<T>(T e, double value) where T : FrameworkElement { e.Height = value; return e; }
    public static T MinW<T>(T e, double value) where T : FrameworkElement { e.MinWidth = value; return e; }
    public static T MaxW<T>(T e, double value) where T : FrameworkElement { e.MaxWidth = value; return e; }
    public static T Size<T>(T e, double width, double height) where T : FrameworkElement { e.Width = width; e.Height = height; return e; }

    public static T Row<T>(T e, int row) where T : FrameworkElement { Grid.SetRow(e, row); return e; }
    public static T Column<T>(T e, int column) where T : FrameworkElement { Grid.SetColumn(e, column); return e; }

    public static T Tip<T>(T e, string tip) where T : DependencyObject { ToolTipService.SetToolTip(e, tip); return e; }
    public static T Enabled<T>(T control, bool enabled) where T : Control { control.IsEnabled = enabled; return control; }

    /// <summary>
    /// Makes any element act on a click; hover reports true when the pointer enters and false when
    /// it leaves.
    /// </summary>
    public static T Clickable<T>(T e, Action action, Action<bool>? hover = null) where T : UIElement
    {
        e.Tapped += (_, args) => { args.Handled = true; action(); };
        if (hover is not null)
        {
            e.PointerEntered += (_, _) => hover(true);
            e.PointerExited += (_, _) => hover(false);
            e.PointerCanceled += (_, _) => hover(false);
        }
        return e;
    }

    /// <summary>
    /// The cursor of an element is only settable through the protected ProtectedCursor, reached here
    /// by reflection.
    /// </summary>
    public static T HandCursor<T>(T e) where T : UIElement
    {
        typeof(UIElement).GetProperty("ProtectedCursor", BindingFlags.Instance | BindingFlags.NonPublic)
            ?.SetValue(e, InputSystemCursor.Create(InputSystemCursorShape.Hand));
        return e;
    }
}
