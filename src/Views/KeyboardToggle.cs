using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using OsmanlicaKlavye.Ui;

namespace OsmanlicaKlavye.Views;

/// <summary>Yazı alanıyla ekran klavyesi arasındaki küçük "klavyeyi göster/gizle" düğmesi (Ctrl+K).</summary>
public static class KeyboardToggle
{
    public static FrameworkElement Make(bool showsKeyboard, Action toggle)
    {
        var title = showsKeyboard ? "Klavyeyi gizle" : "Klavyeyi göster";
        var label = B.HStack(6, B.Icon("keyboard", 12, Theme.Secondary), B.Text(title, 12, color: Theme.Secondary));
        // The title is fixed when built, so the caller rebuilds the button after each toggle, as
        // WritingView.RenderToggle does.
        return B.Tip(B.Borderless(label, toggle), $"{title} (Ctrl+K)");
    }
}
