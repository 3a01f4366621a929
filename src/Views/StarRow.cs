/*
 * Builds a horizontal row of three star icons, filled for the first `stars` positions and dimmed
 * for the rest, then reveals each one on load. Icons are created hidden, and the Loaded handler
 * scales and fades them in one after another, with the middle star drawn larger.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using OsmanlicaKlavye.Ui;

namespace OsmanlicaKlavye.Views;

internal sealed class StarRow : StackPanel
{
    public StarRow(int stars)
    {
        Orientation = Orientation.Horizontal;
        Spacing = 10;
        var icons = new System.Collections.Generic.List<FontIcon>();
        for (int i = 0; i < 3; i++)
        {
            var icon = B.Icon(i < stars ? "star.fill" : "star", i == 1 ? 40 : 32,
                i < stars ? Theme.Gold : new Microsoft.UI.Xaml.Media.SolidColorBrush(Theme.WithAlpha(Theme.SecondaryColor, 0.4)));
            // The middle star (i == 1) gets a 44 box instead of 36 and a -12 top margin, so it
            // sits above its neighbours.
            icon.Width = i == 1 ? 44 : 36; icon.Height = i == 1 ? 44 : 36;
            icon.Margin = new Thickness(0, i == 1 ? -12 : 0, 0, 0);
            // Icons stay invisible until the Loaded fade. A `stars` value of 0 or less fills none;
            // 3 or more fills all.
            icon.Opacity = 0;
            Children.Add(icon); icons.Add(icon);
        }
        Loaded += (_, _) =>
        {
            for (int i = 0; i < 3; i++)
            {
                var icon = icons[i];
                // Staggered start per star: 150, 290 and 430 for i = 0, 1, 2.
                double delay = 150 + i * 140;
                var v = Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.GetElementVisual(icon);
                // Uses the fixed Width/Height so scaling is centred, e.g. (22, 22) for the middle
                // star.
                v.CenterPoint = new System.Numerics.Vector3((float)icon.Width / 2, (float)icon.Height / 2, 0);
                // The visual starts at 0.4 scale before the scale and fade animations begin.
                v.Scale = new System.Numerics.Vector3(0.4f, 0.4f, 1);
                Anim.SpringScale(icon, 1.0, 0.4, 0.55, delay);
                Anim.Fade(icon, 1.0, 200, Ease.Out, delay);
            }
        };
    }
}
