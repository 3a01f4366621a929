using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
namespace OsmanlicaKlavye.Ui;

/// <summary>
/// The application logo drawn in code at any size: a gold rounded key cap carrying the letter ع,
/// with a darker lip along its bottom edge.
/// </summary>
public sealed class AppLogo : Grid
{
    public AppLogo(double size)
    {
        Width = size;
        Height = size;
        var radius = new CornerRadius(size * 0.24);
        // The lip is the cap's darker base showing below its face.
        Children.Add(new Border { CornerRadius = radius, Background = Theme.Brush(Theme.Rgb(0.45, 0.31, 0.05)) });
        Children.Add(new Border
        {
            CornerRadius = radius, Margin = new Thickness(0, 0, 0, size * 0.07),
            Background = B.Vertical(Theme.Rgb(0.93, 0.78, 0.42), Theme.Rgb(0.75, 0.55, 0.16)),
            BorderBrush = Theme.Brush(Theme.White(1, 0.35)), BorderThickness = new Thickness(Math.Max(1, size / 60)),
        });
        Children.Add(new TextBlock
        {
            Text = "ع", FontFamily = B.SystemArabic, FontSize = size * 0.56, FontWeight = B.Semibold,
            Foreground = Theme.Brush(Theme.White(1)), FlowDirection = FlowDirection.RightToLeft,
            TextLineBounds = TextLineBounds.Tight,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, size * 0.07),
        });
    }
}
