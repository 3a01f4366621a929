using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
namespace OsmanlicaKlavye.Ui;

/// <summary>
/// A row of mutually exclusive pill buttons. Changed is raised only when the user picks another
/// item; setting Value moves the selection silently, so mirroring a model value cannot loop back
/// into it.
/// </summary>
public sealed class Segmented<T> : Grid
{
    private readonly List<(T Value, Button Button)> segments = new();
    private T value;

    public event Action<T>? Changed;

    public Segmented(IEnumerable<(T value, string title)> items, T selected, double fontSize = 14)
    {
        value = selected;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var (item, title) in items)
        {
            var button = new Button
            {
                Content = title, FontSize = fontSize, MinWidth = 56,
                Padding = new Thickness(12, 4, 12, 5), CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(0),
            };
            button.Click += (_, _) =>
            {
                if (EqualityComparer<T>.Default.Equals(value, item)) return;
                Value = item;
                Changed?.Invoke(item);
            };
            segments.Add((item, button));
            row.Children.Add(button);
        }
        Children.Add(new Border
        {
            Child = row, Background = Theme.Primary(0.06), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Left,
        });
        Render();
    }

    public T Value
    {
        get => value;
        set { this.value = value; Render(); }
    }

    // The chosen segment is raised (white in light mode, a lighter tint in dark) in semibold; the
    // others stay flat.
    private void Render()
    {
        foreach (var (item, button) in segments)
        {
            bool on = EqualityComparer<T>.Default.Equals(item, value);
            button.Background = !on ? Theme.Clear : Theme.IsDark ? Theme.Primary(0.12) : Theme.WritingSurface;
            button.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
            button.Foreground = on ? Theme.Text : Theme.Secondary;
        }
    }
}
