/*
 * Builds one card per installable keyboard layout, showing a whole-keyboard preview, a check mark
 * or an empty circle, the layout's name, and a "Varsayılan" badge on the suggested layout. Whether
 * it is selected or enabled is fixed when the card is built, so a change of choice shows only when
 * the caller builds new cards. Selection raises the preview's opacity, thickens the accent stroke
 * and lifts the card with a shadow. Enabled cards respond to clicks and to hover, while disabled
 * ones are dimmed and take no clicks.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Keyboard;
using OsmanlicaKlavye.Ui;

namespace OsmanlicaKlavye.Views;

/// <summary>
/// One installable layout: its whole keyboard,
/// highlighted (and checked) when chosen.
/// </summary>
internal sealed class LayoutChoice : Grid
{
    public LayoutChoice(KeyboardLayout layout, bool selected, Action action, bool enabled)
    {
        var keyboard = new KeyboardModel(layout);
        var crop = KeyboardCropView.Whole(keyboard);
        crop.Width = 370;
        // Unselected previews rest at 0.75, and the hover handler fades back to this same value,
        // so the two numbers must stay equal.
        crop.Opacity = selected ? 1.0 : 0.75;

        FrameworkElement mark = selected ? B.Icon("check.fill", 20, Theme.Brush(Theme.AccentFillColor))
            : new Microsoft.UI.Xaml.Shapes.Ellipse
            {
                Width = 19, Height = 19,
                Stroke = Theme.Secondary, StrokeThickness = 1.5,
            };

        var card = B.Box(B.HStack(18, crop,
            B.VStack(8, B.HStack(10, mark,
                    B.Text("Türkçe " + KeyboardLayoutInfo.ShortName(layout), 21, B.Semibold)),
                layout == KeyboardLayoutInfo.Suggested
                    ? B.Margin(B.Leading(B.Capsule(B.Text("Varsayılan", 12, B.Medium, Theme.Secondary),
                        new SolidColorBrush(Theme.WithAlpha(Theme.SecondaryColor, 0.18)), 8, 3)), 30, 0, 0, 0)
                    : null),
            B.Spacer()),
            Theme.Primary(selected ? 0.07 : 0.04), 14,
            stroke: selected ? Theme.Brush(Theme.AccentFillColor) : Theme.Primary(0.1),
            strokeWidth: selected ? 2.5 : 1,
            padding: new Thickness(12));

        if (selected)
        {
            // The Z translation of 12 gives the ThemeShadow a depth to cast from, so only the
            // selected card looks raised.
            card.Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow();
            card.Translation = new System.Numerics.Vector3(0, 0, 12);
        }

        Children.Add(card);

        // A disabled card gets no click handler, and its 0.6 opacity multiplies with the preview's
        // own, so an unselected preview shows at 0.75 × 0.6 = 0.45.
        if (enabled)
        {
            B.Clickable(card, action, hover =>
            {
                // The selected card keeps its accent stroke and full opacity, so hover changes
                // only unselected cards.
                if (selected) return;
                card.BorderBrush = Theme.Primary(hover ? 0.2 : 0.1);
                Anim.Fade(crop, hover ? 1.0 : 0.75, 150, Ease.Out);
            });
        }
        else Opacity = 0.6;
    }
}
