using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using OsmanlicaKlavye.Ui;

namespace OsmanlicaKlavye.Views;

/// <summary>Tek bir karakteri renkli, küçük bir kutuda gösterir (zayıf harfler, ipucu satırı).</summary>
public static class Glyph
{
    public static UIElement Make(string text, Windows.UI.Color color, double size) => new Border
    {
        // A lone mark is put on a carrier, otherwise it would show as nothing.
        Child = new TextBlock
        {
            Text = TrainingNames.Displayable(text),
            FontFamily = TrainingNames.Font(text),
            FontSize = size,
            Foreground = Theme.Brush(color),
            FlowDirection = FlowDirection.RightToLeft,
            TextLineBounds = TextLineBounds.Tight,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        },
        Background = new SolidColorBrush(color.WithAlpha(0.12)),
        // About as tall as the font size, so a 20-pt chip fits the 22-px hint line.
        CornerRadius = new CornerRadius(size * 0.25),
        MinWidth = size * 1.2,
        Height = size * 1.1,
        Padding = new Thickness(size * 0.25, 0, size * 0.25, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };
}
