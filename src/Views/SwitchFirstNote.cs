using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Ui;

namespace OsmanlicaKlavye.Views;

/// <summary>
/// Giriş kartındaki not: başlamadan önce Osmanlıca klavyeye geçin. Geçilince "açık" olarak yenilenir.
/// </summary>
public sealed class SwitchFirstNote : Grid
{
    readonly KeyboardLayout layout;
    readonly bool isLesson;

    public SwitchFirstNote(KeyboardLayout layout, bool isLesson)
    {
        this.layout = layout;
        this.isLesson = isLesson;
        HorizontalAlignment = HorizontalAlignment.Center;
        MaxWidth = 560;
        Render();
        // InputStatus raises Changed on the UI thread, so the note can follow it directly.
        Loaded += (_, _) => { InputStatus.Shared.Changed += Render; Render(); };
        Unloaded += (_, _) => InputStatus.Shared.Changed -= Render;
    }

    void Render()
    {
        var on = InputStatus.Shared.IsSelected(layout);
        var color = on ? Theme.Green : Theme.Orange;
        var text = on
            ? $"{layout.Name()} açık"
            : $"{(isLesson ? "Derse" : "Sınava")} başlamadan önce {layout.Name()} klavyesine geçin: {InputShortcut.Description}";
        var row = B.HStack(8, B.Circle(7, Theme.Brush(color)), B.Wrap(B.Text(text, 13, color: Theme.Secondary)));
        row.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
        Children.Clear();
        Children.Add(B.Box(row, Theme.Brush(Theme.WithAlpha(color, 0.1)), 10, null, 0, new Thickness(12, 7, 12, 7)));
    }
}
