using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using OsmanlicaKlavye.Keyboard;
using OsmanlicaKlavye.Ui;

namespace OsmanlicaKlavye.Views;

/// <summary>
/// The auto-typed sample with a blinking caret — the first taste of typing.
/// </summary>
internal sealed class TypedLine : Grid
{
    private readonly TextBlock text = new()
    {
        FontFamily = B.KalemDuz, FontSize = 46,
        Foreground = Theme.Gold, VerticalAlignment = VerticalAlignment.Center,
        TextLineBounds = TextLineBounds.Tight,
    };

    private readonly Border caret = new()
    {
        Width = 2.5, Height = 40, CornerRadius = new CornerRadius(1),
        Background = Theme.Brush(Theme.AccentFillColor),
        VerticalAlignment = VerticalAlignment.Center,
    };

    private readonly DispatcherTimer blink = new() { Interval = TimeSpan.FromMilliseconds(530) };

    public TypedLine(KeyboardModel keyboard)
    {
        // The row runs right to left, so the caret sits after the text's end, the left side, as it
        // does in Arabic script.
        Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 3,
            FlowDirection = FlowDirection.RightToLeft, HorizontalAlignment = HorizontalAlignment.Center,
            Children = { text, caret },
        });
        // Toggles between fully visible and hidden every 530 ms; any non-zero opacity counts as
        // visible.
        blink.Tick += (_, _) => caret.Opacity = caret.Opacity > 0 ? 0 : 1;

        // Subscribing only while loaded keeps the keyboard model from holding this view alive
        // after it leaves the tree.
        Loaded += (_, _) =>
        {
            keyboard.DemoTextChanged += OnDemoTextChanged;
            blink.Start();
        };
        Unloaded += (_, _) =>
        {
            keyboard.DemoTextChanged -= OnDemoTextChanged;
            blink.Stop();
        };

        void OnDemoTextChanged()
        {
            // DemoTextChanged may be raised off the UI thread, so every change to the TextBlock is
            // marshalled to this view's dispatcher.
            DispatcherQueue.TryEnqueue(() =>
            {
                // Erase (empty text) fades out.
                if (keyboard.TypedDemo.Length == 0 && text.Text.Length > 0)
                    Anim.Fade(text, 0, 300, Ease.InOut, 0, () =>
                    {
                        // The text is cleared only once the fade has finished; opacity goes back
                        // to 1 so the next text shows at once.
                        text.Text = "";
                        text.Opacity = 1;
                    });
                else
                {
                    // Any non-empty update, or an empty one while nothing is shown, swaps
                    // instantly and restores opacity, ending a fade that was under way so its
                    // clean-up does not clear the new text.
                    text.Text = keyboard.TypedDemo;
                    Anim.Set(text, opacity: 1);
                }
            });
        }
    }
}
