using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Ui;

namespace OsmanlicaKlavye.Views;

/// <summary>
/// Yanlış klavye uyarısı: Osmanlıca düzen açık değilken yazılanı durdurur ve giriş kutusunun
/// yerinde nasıl geçileceğini söyler.
/// </summary>
public sealed class WrongKeyboardBar : Grid
{
    public enum Context { Lesson, Exam, Timed }

    readonly Context context;
    readonly KeyboardLayout layout;
    bool suppressed;
    bool shown;

    /// <summary>Raised with true when the bar appears and false when it goes.</summary>
    public event Action<bool>? ShownChanged;

    public WrongKeyboardBar(Context context, KeyboardLayout layout)
    {
        this.context = context;
        this.layout = layout;
        Visibility = Visibility.Collapsed;
        HorizontalAlignment = HorizontalAlignment.Center;
    }

    /// <summary>Outside typing (intro, result) nothing is blocked; suppressing also hides the bar.</summary>
    public bool Suppressed
    {
        get => suppressed;
        set { suppressed = value; if (value) SetShown(false); }
    }

    /// <summary>True (and the bar shows) when an insertion must be dropped: the layout is not the active one.</summary>
    public bool CheckBlocking()
    {
        var blocking = !suppressed && !InputStatus.Shared.IsSelected(layout);
        SetShown(blocking);
        return blocking;
    }

    public void Shake() => Anim.Shake(this);

    /// <summary>After an input-language change: the bar goes once the right keyboard is active.</summary>
    public void Refresh()
    {
        if (shown && (suppressed || InputStatus.Shared.IsSelected(layout))) SetShown(false);
    }

    void SetShown(bool value)
    {
        if (shown == value) return;
        shown = value;
        if (value)
        {
            // Built on each showing, so the shortcut named is the one Windows has now.
            Children.Clear();
            Children.Add(Content());
            Visibility = Visibility.Visible;
            Opacity = 0;
            Anim.Fade(this, 1, 150, Ease.Out);
        }
        else Visibility = Visibility.Collapsed;
        ShownChanged?.Invoke(value);
    }

    UIElement Content()
    {
        var lead = context switch
        {
            Context.Lesson => "Derse devam etmek için",
            Context.Exam => "Sınava devam etmek için",
            _ => "Yazmak için",
        };
        var text = B.VStack(2,
            B.Wrap(B.Text($"{lead} {layout.Genitive()} açık olması gerekir", 14, B.Semibold)),
            B.Wrap(B.Text($"Geçmek için {InputShortcut.Description}", 13, color: Theme.Secondary)));
        var row = B.HStack(10, B.Icon("warning", 18, Theme.Brush(Theme.Orange)), text);
        row.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
        row.VerticalAlignment = VerticalAlignment.Center;
        return B.Box(row, Theme.Brush(Theme.WithAlpha(Theme.Orange, 0.12)), 14,
                     Theme.Brush(Theme.WithAlpha(Theme.Orange, 0.5)), 1, new Thickness(18, 12, 18, 12));
    }
}
