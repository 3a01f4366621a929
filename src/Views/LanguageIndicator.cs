using Microsoft.UI.Xaml;
using OsmanlicaKlavye.Ui;

namespace OsmanlicaKlavye.Views;

/// <summary>Görev çubuğundaki dil göstergesinin değişimi: TUR → ع (Windows 10'da ARA).</summary>
public static class LanguageIndicator
{
    public static FrameworkElement Pair(double size)
    {
        // Same glyphs as TaskbarStrip: Windows 11 (build 22000+) shows the Arabic letter, a little
        // larger; older builds show "ARA".
        bool win11 = Environment.OSVersion.Version.Build >= 22000;
        return B.HStack(8,
            Indicator("TUR", size),
            B.VAlign(B.Text("→", size, color: Theme.Secondary), VerticalAlignment.Center),
            win11 ? Indicator("ع", size + 2) : Indicator("ARA", size));
    }

    static UIElement Indicator(string text, double size)
    {
        var label = B.Text(text, size, B.Medium);
        label.TextLineBounds = TextLineBounds.Tight;
        return B.VAlign(B.Box(B.VAlign(B.Centered(label), VerticalAlignment.Center),
            Theme.Primary(0.06), 5, Theme.Primary(0.12), 1, new Thickness(8, 5, 8, 5)), VerticalAlignment.Center);
    }
}
