/*
 * Shows an interactive on-screen keyboard with a layer picker and a detail panel for the selected
 * key. Tapping a key on screen or typing it on the physical keyboard selects it. Picking a layer
 * writes `keyboard.Layer`, and each `keyboard.Changed` event syncs the picker back and redraws the
 * detail on the UI queue. `Rebuild` recreates the picker, keyboard view and layout but reuses the
 * `detail` grid, so `RenderDetail` can refill it at any time. Tracking, finger hints and the
 * `Changed` subscription are active only between `Loaded` and `Unloaded`.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Keyboard;
using OsmanlicaKlavye.Training;
using OsmanlicaKlavye.Ui;
using Windows.UI.Text;
using static OsmanlicaKlavye.Ui.B;

namespace OsmanlicaKlavye.Views;

public sealed class KeysView : Grid, IRebuildable
{
    readonly KeyboardModel keyboard;
    /// <summary>
    /// Created once in the constructor and placed again into each rebuilt layout; `RenderDetail`
    /// only ever clears and refills its children.
    /// </summary>
    readonly Grid detail;
    KeyboardView keyboardView;
    Segmented<PcKeyboard.Mods> picker;
    /// <summary>
    /// Scan code of the selected key, or null for none; it survives `Rebuild` because it is handed
    /// to each new `KeyboardView`.
    /// </summary>
    ushort? selected;
    /// <summary>
    /// Swaps the main copy button's label for 1200 ms after a click.
    /// </summary>
    bool copied;
    /// <summary>
    /// Layer whose capsule currently shows the copied state; null when no capsule does.
    /// </summary>
    PcKeyboard.Mods? copiedLayer;
    /// <summary>
    /// Kept so the next `Rebuild` can detach it before attaching a handler for its new keyboard
    /// box.
    /// </summary>
    SizeChangedEventHandler? resize;

    /// <summary>
    /// Options for the layer picker, including Caps Lock.
    /// </summary>
    static readonly (string Title, PcKeyboard.Mods Value)[] Layers =
    [
        ("Normal", PcKeyboard.Mods.None),
        ("⇧ Shift", PcKeyboard.Mods.Shift),
        ("AltGr", PcKeyboard.Mods.AltGr),
        ("⇧ Shift+AltGr", PcKeyboard.Mods.Shift | PcKeyboard.Mods.AltGr),
        ("⇪ Caps Lock", PcKeyboard.Mods.Caps)
    ];

    /// <summary>
    /// Layers listed as capsules for one key; Caps Lock is left out here.
    /// </summary>
    static readonly (string Title, PcKeyboard.Mods Value)[] KeyLayers =
    [
        ("Normal", PcKeyboard.Mods.None),
        ("⇧", PcKeyboard.Mods.Shift),
        ("AltGr", PcKeyboard.Mods.AltGr),
        ("⇧ AltGr", PcKeyboard.Mods.Shift | PcKeyboard.Mods.AltGr)
    ];

    public KeysView(KeyboardLayout layout)
    {
        // Must exist before `Rebuild` runs, since `Rebuild` puts it into the layout and
        // `RenderDetail` fills it.
        detail = new Grid { MinHeight = 96 };
        keyboard = new KeyboardModel(layout);
        Rebuild();
        keyboard.KeyTyped += code =>
        {
            // Keys without a legend are ignored, so modifier presses do not clear the selection.
            if (keyboard.Legends.ContainsKey(code)) Select(code);
        };
        Loaded += (_, _) =>
        {
            keyboard.StartTracking();
            keyboard.ShowsFingers = true;
            keyboard.Changed += Refresh;
        };
        Unloaded += (_, _) =>
        {
            keyboard.StopTracking();
            keyboard.ShowsFingers = false;
            keyboard.Changed -= Refresh;
        };
    }

    /// <summary>
    /// Masks the layer to Shift, AltGr and Caps before giving it to the picker, then redraws the
    /// detail for the new layer.
    /// </summary>
    void Refresh() => DispatcherQueue.TryEnqueue(() =>
    {
        if (picker is not null)
            picker.Value = keyboard.Layer & (PcKeyboard.Mods.Shift | PcKeyboard.Mods.AltGr | PcKeyboard.Mods.Caps);
        RenderDetail();
    });

    public void Rebuild()
    {
        Children.Clear();
        picker = new Segmented<PcKeyboard.Mods>(
            Layers.Select(l => (l.Value, l.Title)),
            keyboard.Layer & (PcKeyboard.Mods.Shift | PcKeyboard.Mods.AltGr | PcKeyboard.Mods.Caps));
        // Setting the layer raises `keyboard.Changed`, which reaches `Refresh` only while the view
        // is loaded.
        picker.Changed += layer => keyboard.Layer = layer;
        keyboardView = new KeyboardView(keyboard) { Selected = selected, OnTap = Tap };
        var hint = Tip(
            Capsule(Text($"Düzen: {KeyboardLayoutInfo.Name(keyboard.Layout)}", 13, Medium, Theme.Secondary),
                Theme.Primary(0.06), 10, 4),
            "Ayarlar > Klavye > Tuş yerleşimi");
        var heading = HStack(16, VStack(4, Text("Tuşlar", 21, Semibold), Wrap(Text(
            "Bir tuşa tıklayın ya da klavyenizde basın. Shift ve AltGr'yi basılı tutunca (ya da ekrandaki tuşlarına tıklayınca) diğer karakterler görünür.",
            14, color: Theme.Secondary), 0)), Top(hint));
        heading.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        var keyboardBox = new Viewbox
        {
            Child = keyboardView, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            StretchDirection = Microsoft.UI.Xaml.Controls.StretchDirection.Both,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top
        };
        var content = VStack(18, heading, picker, keyboardBox, detail, Spacer());
        // The keyboard gets whatever height is left after about 330 of other content, but never
        // less than 180. For example, a height of 760 gives 430, and 400 gives 180.
        // The previous rebuild's handler is removed, so only the shown keyboard box is sized.
        if (resize is not null) SizeChanged -= resize;
        resize = (_, e) => keyboardBox.MaxHeight = Math.Max(180, e.NewSize.Height - 330);
        SizeChanged += resize;
        // Before the first layout pass `ActualHeight` is 0, so a height of 760 is assumed, giving
        // a `MaxHeight` of 430.
        keyboardBox.MaxHeight = Math.Max(180, (ActualHeight > 0 ? ActualHeight : 760) - 330);
        content.Padding = new Microsoft.UI.Xaml.Thickness(28, 20, 28, 20);
        content.MaxWidth = 1056;
        content.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top;
        Children.Add(content);
        RenderDetail();
    }

    void Tap(ushort code)
    {
        // Codes 42 and 54 map to Shift, 57400 to AltGr and 58 to Caps; every other code maps to
        // null and is treated as an ordinary key.
        var mod = code switch
        {
            42 or 54 => PcKeyboard.Mods.Shift,
            57400 => PcKeyboard.Mods.AltGr,
            58 => PcKeyboard.Mods.Caps,
            _ => (PcKeyboard.Mods?)null
        };
        if (mod is { } value)
        {
            var active = keyboard.Layer & (PcKeyboard.Mods.Shift | PcKeyboard.Mods.AltGr | PcKeyboard.Mods.Caps);
            // Toggles the tapped modifier. Caps then excludes the others: tapping Caps while on
            // Shift gives Caps alone, and tapping Shift while on Caps gives Shift alone. Tapping
            // Caps while it is already on gives None.
            active = active.HasFlag(value) ? active & ~value : active | value;
            if (value == PcKeyboard.Mods.Caps && active.HasFlag(PcKeyboard.Mods.Caps))
                active = PcKeyboard.Mods.Caps;
            else if (value != PcKeyboard.Mods.Caps)
                active &= ~PcKeyboard.Mods.Caps;
            keyboard.Layer = active;
        }
        else if (keyboard.Legends.ContainsKey(code)) Select(code);
    }

    void Select(ushort code)
    {
        selected = code;
        // Clears the capsule highlight so a copy on the previous key does not show on the new one.
        copiedLayer = null;
        if (keyboardView is not null) keyboardView.Selected = code;
        RenderDetail();
    }

    /// <summary>
    /// Works on runes, so a surrogate pair counts as one code point. Rejects empty text, control
    /// characters below 0x20, 0x7F and anything in U+E000–U+F8FF.
    /// </summary>
    static bool Printable(string text) =>
        !string.IsNullOrEmpty(text) &&
        text.EnumerateRunes().All(r => r.Value >= 0x20 && r.Value != 0x7F &&
                                       (r.Value < 0xE000 || r.Value > 0xF8FF));

    /// <summary>
    /// Text with any code point in U+FDF0–U+FDFF gets a smaller font size in the preview and in the
    /// capsules.
    /// </summary>
    static bool IsLigature(string text) => text.EnumerateRunes().Any(r => r.Value is >= 0xFDF0 and <= 0xFDFF);

    /// <summary>
    /// Renders one of three states: a notice when the layout has no Ottoman legends, a dashed
    /// placeholder when no key is selected or the selected code has no legend, or the full key
    /// panel.
    /// </summary>
    void RenderDetail()
    {
        detail.Children.Clear();
        if (!keyboard.HasOttomanLegends)
        {
            detail.Children.Add(Label("Klavye düzeni okunamadığı için yalnızca Latin harfler gösteriliyor.",
                "info", Theme.Secondary, 14, spacing: 6));
            return;
        }
        if (selected is not { } code || !keyboard.Legends.TryGetValue(code, out var legend))
        {
            var outline = new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Stroke = Theme.Primary(0.25),
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                RadiusX = 10,
                RadiusY = 10
            };
            var pointer = Label("Bir tuşa tıklayın: harfin adı, hangi parmakla basılacağı ve tuşun diğer katmanlarındaki karakterler burada görünür.",
                "pointer", Theme.Secondary, 13, spacing: 6);
            ((TextBlock)pointer.Children[1]).TextWrapping = TextWrapping.Wrap;
            pointer.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
            detail.Children.Add(outline);
            detail.Children.Add(VAlign(B.Margin(pointer, 18, 14, 18, 14), Microsoft.UI.Xaml.VerticalAlignment.Center));
            return;
        }

        // An unprintable legend becomes empty, which shows a dash, the "no character" title and no
        // copy button.
        var glyph = Printable(legend.Ottoman) ? legend.Ottoman : "";
        var preview = new TextBlock
        {
            Text = glyph.Length == 0 ? "—" : glyph,
            FontFamily = SystemArabic,
            FontSize = glyph.Length > 0 && IsLigature(glyph) ? 30 : 44,
            Foreground = Theme.Gold,
            FlowDirection = FlowDirection.RightToLeft,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            TextLineBounds = TextLineBounds.Tight
        };

        var keyLine = new List<UIElement> { KeyLabel(Combination(legend)) };
        // The finger dot and name are added only when `Fingers.Of` has a finger for this code.
        if (Fingers.Of(code) is { } finger)
        {
            keyLine.Add(Circle(8, Theme.Brush(Fingers.ColorOf(finger))));
            keyLine.Add(Text(Fingers.Name(finger), 13, color: Theme.Secondary));
        }

        // Starts with a caption, so a count above 1 means at least one printable layer was found.
        var layers = new List<UIElement> { Text("Bu tuşta:", 13, color: Theme.Secondary) };
        foreach (var (title, mod) in KeyLayers)
        {
            var output = keyboard.Output(code, mod);
            if (Printable(output))
                layers.Add(LayerCapsule(title, mod, output));
        }

        var details = VStack(6,
            Text(glyph.Length == 0 ? "Bu katmanda karakter yok" : (OttomanNames.Name(glyph) ?? ""), 14, Semibold),
            HStack(8, keyLine.ToArray()),
            layers.Count > 1 ? HStack(6, layers.ToArray()) : null);

        // After a click, `RenderDetail` runs twice: once with the "Kopyalandı" label, then again
        // 1200 ms later to restore "Kopyala".
        Button copyButton = null;
        if (glyph.Length > 0)
            copyButton = B.Button(copied ? "Kopyalandı" : "Kopyala", async () =>
            {
                Copy(glyph);
                copied = true;
                RenderDetail();
                await Task.Delay(1200);
                copied = false;
                RenderDetail();
            });

        var panel = HStack(18, new Grid { MinWidth = 72, Children = { preview } },
            details, Spacer(), copyButton);
        panel.Padding = new Microsoft.UI.Xaml.Thickness(16, 12, 16, 12);
        detail.Children.Add(Box(panel, Theme.Primary(0.06), 10));
    }

    /// Her katman ayrı bir kapsül; tıklayınca yalnız o karakter panoya gidiyor.
    UIElement LayerCapsule(string title, PcKeyboard.Mods layer, string output)
    {
        // The capsule is drawn green with "Kopyalandı" in place of its title while its layer is
        // the copied one.
        var done = copiedLayer == layer;
        var value = new TextBlock
        {
            Text = output,
            FontSize = IsLigature(output) ? 14 : 18,
            FontFamily = SystemArabic,
            Foreground = done ? Theme.Brush(Theme.Green) : Theme.Gold,
            FlowDirection = FlowDirection.RightToLeft,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            TextLineBounds = TextLineBounds.Tight
        };
        var content = HStack(5,
            Text(done ? "Kopyalandı" : title, 12, color: done ? Theme.Brush(Theme.Green) : Theme.Secondary),
            value);
        var capsule = Capsule(content,
            done ? Theme.Brush(Theme.WithAlpha(Theme.Green, 0.14)) : Theme.Primary(0.06), 9, 3);
        Tip(capsule, $"{title}: kopyala");
        Clickable(capsule, async () =>
        {
            Copy(output);
            copiedLayer = layer;
            RenderDetail();
            await Task.Delay(1200);
            // A click on another capsule within the 1200 ms changes `copiedLayer`. This check then
            // stops the earlier timer from clearing the newer highlight.
            if (copiedLayer == layer)
            {
                copiedLayer = null;
                RenderDetail();
            }
        }, hover =>
        {
            // Hover recolours only capsules that are not in the copied state, so the green
            // background stays.
            if (copiedLayer != layer) capsule.Background = Theme.Primary(hover ? 0.10 : 0.06);
        });
        HandCursor(capsule);
        return capsule;
    }

    /// <summary>
    /// Puts the text on the system clipboard as plain text through a `DataPackage`.
    /// </summary>
    static void Copy(string text)
    {
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(text);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
    }

    /// <summary>
    /// Draws a rounded badge at least 24 wide and exactly 24 high, so short key names stay square.
    /// </summary>
    static Microsoft.UI.Xaml.Controls.Border KeyLabel(string text) => B.Height(MinW(Box(
        VAlign(Centered(Text(text, 13, Semibold)), Microsoft.UI.Xaml.VerticalAlignment.Center),
        Theme.Primary(0.08), 5, Theme.Primary(0.15), 1, new Microsoft.UI.Xaml.Thickness(6, 0, 6, 0)), 24), 24);

    /// <summary>
    /// Builds the label from the current layer, always in the order Caps Lock, Shift, AltGr,
    /// followed by the key's Latin legend. For example, Shift with AltGr on a key whose Latin
    /// legend is "Q" gives "Shift + AltGr + Q".
    /// </summary>
    string Combination(KeyLegend legend)
    {
        var parts = new List<string>();
        if (keyboard.Layer.HasFlag(PcKeyboard.Mods.Caps)) parts.Add("Caps Lock");
        if (keyboard.Layer.HasFlag(PcKeyboard.Mods.Shift)) parts.Add("Shift");
        if (keyboard.Layer.HasFlag(PcKeyboard.Mods.AltGr)) parts.Add("AltGr");
        parts.Add(legend.Latin ?? "");
        return string.Join(" + ", parts);
    }
}
