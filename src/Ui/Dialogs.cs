using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
namespace OsmanlicaKlavye.Ui;

/// <summary>
/// ContentDialog helpers in the app's theme, with rounded ("pill") buttons.
/// </summary>
public static class Dialogs
{
    /// <summary>
    /// A message with a single close button.
    /// </summary>
    public static async Task Show(XamlRoot root, string title, UIElement content, string closeText)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root, Title = title, Content = content,
            CloseButtonText = closeText, DefaultButton = ContentDialogButton.Close,
        };
        await Pill(dialog).ShowAsync();
    }

    /// <summary>
    /// True only when the confirm button is pressed. A destructive confirmation is drawn in red and
    /// leaves the safe "Vazgeç" as the default for Enter.
    /// </summary>
    public static async Task<bool> Confirm(XamlRoot root, string title, string message, string confirmText, bool destructive = false)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root, Title = title,
            Content = B.Wrap(B.Text(message, 14, color: Theme.Secondary)),
            PrimaryButtonText = confirmText, CloseButtonText = "Vazgeç",
            DefaultButton = destructive ? ContentDialogButton.Close : ContentDialogButton.Primary,
        };
        Pill(dialog);
        if (destructive)
        {
            var style = new Style(typeof(Button)) { BasedOn = dialog.PrimaryButtonStyle };
            style.Setters.Add(new Setter(Control.ForegroundProperty, Theme.Brush(Theme.Red)));
            dialog.PrimaryButtonStyle = style;
        }
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Applies the app's theme and rounded buttons to a dialog built elsewhere; the default button
    /// keeps the accent colour.
    /// </summary>
    public static ContentDialog Pill(ContentDialog dialog)
    {
        dialog.RequestedTheme = Theme.Requested;
        dialog.CornerRadius = new CornerRadius(12);
        Style Rounded(ContentDialogButton which)
        {
            var key = dialog.DefaultButton == which ? "AccentButtonStyle" : "DefaultButtonStyle";
            var style = new Style(typeof(Button))
            {
                BasedOn = Application.Current.Resources.TryGetValue(key, out var basis) ? (Style)basis : null,
            };
            style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(16)));
            style.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 96.0));
            return style;
        }
        dialog.PrimaryButtonStyle = Rounded(ContentDialogButton.Primary);
        dialog.SecondaryButtonStyle = Rounded(ContentDialogButton.Secondary);
        dialog.CloseButtonStyle = Rounded(ContentDialogButton.Close);
        return dialog;
    }
}
