using Microsoft.UI.Xaml;
using OsmanlicaKlavye.Ui;

namespace OsmanlicaKlavye.Views;

/// <summary>Bir kısayolu tuş başlıklarıyla çizer: [Alt] + [Shift].</summary>
public static class KeyCombo
{
    /// <summary>
    /// Keys are joined by a grey "+". One code gives a single cap, and an empty array gives an
    /// empty stack.
    /// </summary>
    public static UIElement Make(ushort[] scanCodes)
    {
        var parts = new List<UIElement>();
        foreach (var code in scanCodes)
        {
            if (parts.Count > 0) parts.Add(B.VAlign(B.Text("+", 12, color: Theme.Secondary), VerticalAlignment.Center));
            parts.Add(Cap(Label(code)));
        }
        return B.HStack(4, parts.ToArray());
    }

    /// <summary>The scan codes InputShortcut offers; 0x29 is the key above Tab.</summary>
    static string Label(ushort code) => code switch
    {
        0x38 => "Alt",
        0x2A => "Shift",
        0x1D => "Ctrl",
        0x29 => "\"",
        0xE05B => "Win",
        0x39 => "Space",
        _ => code.ToString("X"),
    };

    /// <summary>
    /// Each cap is 26 px tall and at least 26 px wide, so short labels like Alt come out square.
    /// </summary>
    static UIElement Cap(string text) => B.Height(B.MinW(B.Box(
        B.VAlign(B.Centered(B.Text(text, 12, B.Semibold)), VerticalAlignment.Center),
        Theme.Primary(0.08), 5, Theme.Primary(0.18), 1, new Thickness(7, 0, 7, 0)), 26), 26);
}
