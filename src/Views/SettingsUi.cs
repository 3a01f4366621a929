using Microsoft.UI.Xaml;
using OsmanlicaKlavye.Ui;

namespace OsmanlicaKlavye.Views;

/// <summary>Ayarlar sayfasının düzeni: başlıklı kart, kartta satırlar.</summary>
public static class SettingsUi
{
    public static UIElement Section(string title, params UIElement[] rows)
    {
        var list = new List<UIElement>();
        foreach (var row in rows)
        {
            if (list.Count > 0) list.Add(B.Divider());
            list.Add(row);
        }
        return B.VStack(8,
            B.Text(title, 15, B.Semibold),
            B.Box(B.VStack(0, list.ToArray()), Theme.Primary(0.04), 12, Theme.Primary(0.08), 1, new Thickness(0)));
    }

    public static UIElement Row(string title, UIElement control, string? detail = null)
        => Row(B.Text(title, 14), control, detail);

    /// <summary>Title and the wrapping detail on the left, the control on the right.</summary>
    public static UIElement Row(UIElement title, UIElement control, string? detail = null)
    {
        if (control is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center;
        var row = B.HStack(16,
            B.VStack(2, title, detail is null ? null : B.Wrap(B.Text(detail, 12, color: Theme.Secondary))),
            control);
        // The text column takes the remaining width so a long detail wraps beside the control.
        row.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        row.Padding = new Thickness(16, 12, 16, 12);
        return row;
    }
}
