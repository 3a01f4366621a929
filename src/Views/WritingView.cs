using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Keyboard;
using OsmanlicaKlavye.Ui;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;

namespace OsmanlicaKlavye.Views;

/// <summary>Serbest yazı: Osmanlıca yazıp kopyalamak için. Taslak açılışlar arasında saklanır.</summary>
public sealed class WritingView : Grid
{
    /// <summary>
    /// Sizes in points with their segment titles. TextSize accepts only these, so a stored 28 reads
    /// as 32.
    /// </summary>
    static readonly (int Size, string Title)[] Sizes = [(24, "Küçük"), (32, "Orta"), (44, "Büyük")];

    readonly KeyboardModel keyboard;
    readonly TextBox field;
    /// <summary>
    /// Preview of the text with letters kept apart. It is capped at four lines, and anything longer
    /// ends in an ellipsis.
    /// </summary>
    readonly TextBlock separatedLine = new()
    {
        FlowDirection = FlowDirection.RightToLeft, TextWrapping = TextWrapping.Wrap, MaxLines = 4,
        TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Theme.Secondary,
    };
    readonly Grid unicodeHost = new();
    readonly Grid toggleHost = new();
    readonly Grid keyboardHost = new() { HorizontalAlignment = HorizontalAlignment.Center, MinHeight = 130 };
    readonly Button copy;
    readonly List<ContentControl> toolButtons = new();

    /// <summary>
    /// Read on every use, so a font picked in the toolbar reaches the field, the preview and the
    /// Unicode rows at once.
    /// </summary>
    static WritingFont Family => WritingFontInfo.Current;
    /// <summary>An unlisted saved size falls back to the middle one.</summary>
    static int TextSize => Settings.Get(Keys.WritingSize, 32) is var size && Sizes.Any(s => s.Size == size) ? size : 32;
    /// <summary>
    /// Defaults to true, so the keyboard shows until the user hides it.
    /// </summary>
    static bool ShowsKeyboard => Settings.Get(Keys.WritingShowsKeyboard, true);
    static bool Separated => Settings.GetBool(Keys.WritingSeparated);
    /// <summary>The Unicode panel exists only in developer mode; there it is open unless closed.</summary>
    static bool ShowsUnicode => Settings.GetBool(Keys.DeveloperMode) && Settings.Get(Keys.WritingUnicode, true);

    public WritingView(KeyboardLayout layout)
    {
        keyboard = new KeyboardModel(layout);
        Padding = new Thickness(28, 20, 28, 20);
        MaxWidth = 1156;
        RowSpacing = 16;
        // Rows hold the title, the toolbar, and the editor with the keyboard, which takes the
        // remaining height.
        foreach (var h in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star) })
            RowDefinitions.Add(new RowDefinition { Height = h });

        field = PlainText.Make(WritingFontInfo.Family(Family), TextSize, Theme.GoldColor);
        field.AcceptsReturn = true;
        field.TextWrapping = TextWrapping.Wrap;
        field.VerticalAlignment = VerticalAlignment.Stretch;
        field.VerticalContentAlignment = VerticalAlignment.Top;
        // With no saved draft, the field starts empty.
        field.Text = Settings.GetString(Keys.WritingDraft) ?? "";
        var inputBox = B.Box(field, Theme.WritingSurface, 14, Theme.Primary(0.12), 1, new Thickness(22, 12, 22, 12));
        inputBox.Height = 200;

        copy = B.Button("Kopyala", async () =>
        {
            var package = new DataPackage();
            package.SetText(field.Text);
            Clipboard.SetContent(package);
            // The lambda runs only on a click, after copy has been assigned, so the null-forgiving
            // access holds.
            copy!.Content = "Kopyalandı";
            // After 1.2 seconds the label goes back to "Kopyala", as on the Keys page.
            await Task.Delay(1200);
            // Each click starts its own delay, so after quick repeated clicks the first delay to
            // end restores the label.
            copy.Content = "Kopyala";
        });

        // Every edit is the new draft, so the text is there again on the next start.
        field.TextChanged += (_, _) => { Settings.Set(Keys.WritingDraft, field.Text); Render(); };

        Children.Add(B.VStack(4,
            B.Text("Yaz", 21, B.Semibold),
            B.Wrap(B.Text("Osmanlıca yazın, kopyalayıp istediğiniz yere yapıştırın. Yazdıklarınız saklanır.", 14, color: Theme.Secondary), 0)));
        Children.Add(B.Row(Toolbar(), 1));

        var editor = B.VStack(10, inputBox, separatedLine, B.HStack(12, new KeyboardStatusLine(), B.Spacer(), copy), unicodeHost);
        editor.MaxWidth = 760;
        keyboardHost.Children.Add(KeyboardCropView.Whole(keyboard));
        keyboardHost.Visibility = ShowsKeyboard ? Visibility.Visible : Visibility.Collapsed;
        Children.Add(B.Row(new CenteredGroup { Spacing = 14, Children = { editor, toggleHost, keyboardHost } }, 2));
        // Both renders read copy and the hosts, so they run only after everything above is built.
        RenderToggle();
        Render();

        // Hidden keeps Ctrl+K out of automatic tooltips. The toggle's own tooltip already names
        // it.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        var toggle = new KeyboardAccelerator { Key = VirtualKey.K, Modifiers = VirtualKeyModifiers.Control };
        // Marking it handled keeps the key from going on to the text field.
        toggle.Invoked += (_, e) => { ToggleKeyboard(); e.Handled = true; };
        KeyboardAccelerators.Add(toggle);

        // Narrow windows keep only the icons of the toggle buttons, as on the practice page.
        SizeChanged += (_, e) => { foreach (var b in toolButtons) ToolButtons.SetCompact(b, e.NewSize.Width < 900); };
        Loaded += (_, _) =>
        {
            keyboard.StartTracking();
            // Focus goes to the field on each load, so typing can start at once.
            field.Focus(FocusState.Programmatic);
        };
        Unloaded += (_, _) => keyboard.StopTracking();
    }

    Grid Toolbar()
    {
        var font = new Segmented<WritingFont>(WritingFontInfo.All.Select(f => (f, f.Title())), Family, 13);
        font.Changed += f => { WritingFontInfo.Current = f; field.FontFamily = WritingFontInfo.Family(f); Render(); };
        AutomationProperties.SetName(font, "Yazı tipi");

        var size = new Segmented<int>(Sizes.Select(s => (s.Size, s.Title)), TextSize, 13);
        size.Changed += s => { Settings.Set(Keys.WritingSize, s); field.FontSize = s; Render(); };
        AutomationProperties.SetName(size, "Boyut");

        var separated = ToolButtons.Toggle("Ayrık harfler", "space", Separated, on =>
        {
            Settings.Set(Keys.WritingSeparated, on);
            Render();
        });
        ToolTipService.SetToolTip(separated, "Harfleri birleşmeden, tek tek gösterir");

        // The Unicode toggle exists only in developer mode. Otherwise toolButtons holds just the
        // separated toggle.
        var unicode = Settings.GetBool(Keys.DeveloperMode)
            ? ToolButtons.Toggle("Unicode", "info", ShowsUnicode, on => { Settings.Set(Keys.WritingUnicode, on); Render(); })
            : null;

        // Only these buttons go compact on narrow windows; the font and size selectors keep their
        // titles.
        toolButtons.Add(separated);
        if (unicode is not null) toolButtons.Add(unicode);
        return B.HStack(14, B.HStack(14, font, size), B.Spacer(), B.HStack(8, separated, unicode));
    }

    void RenderToggle()
    {
        toggleHost.Children.Clear();
        toggleHost.Children.Add(B.Centered(KeyboardToggle.Make(ShowsKeyboard, ToggleKeyboard)));
    }

    void ToggleKeyboard()
    {
        // The setting is flipped first, then both the visibility and the button label are read
        // back from it.
        Settings.Set(Keys.WritingShowsKeyboard, !ShowsKeyboard);
        keyboardHost.Visibility = ShowsKeyboard ? Visibility.Visible : Visibility.Collapsed;
        RenderToggle();
    }

    /// <summary>Redraws what follows the text: the copy state, the separated letters and the Unicode panel.</summary>
    void Render()
    {
        var text = field.Text;
        // There is nothing to copy from an empty field.
        copy.IsEnabled = text.Length > 0;

        // A zero-width non-joiner between text elements keeps every letter in its own form; marks
        // stay on their letter because a text element holds both.
        separatedLine.Visibility = Separated && text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Built even while hidden, so turning the option on shows it at once. Three text elements
        // give two joiners.
        separatedLine.Text = string.Join("\u200C", StringInfo.GetTextElementEnumerator(text).AsEnumerable());
        separatedLine.FontFamily = WritingFontInfo.Family(Family);
        separatedLine.FontSize = field.FontSize;

        unicodeHost.Children.Clear();
        unicodeHost.Visibility = ShowsUnicode ? Visibility.Visible : Visibility.Collapsed;
        // With the panel off, the host is emptied and hidden, and no rows are built.
        if (!ShowsUnicode) return;
        var rows = new List<UIElement>();
        // Each character once, in the order first written; line breaks and other controls are left out.
        foreach (var r in text.EnumerateRunes().Where(r => r.Value >= 0x20).Distinct())
        {
            // Uses the writing font, unlike lesson chips, so each row shows the glyph as the field
            // draws it.
            var glyph = new TextBlock
            {
                Text = TrainingNames.Displayable(r.ToString()), FontFamily = WritingFontInfo.Family(Family), FontSize = 18,
                Foreground = Theme.Gold, FlowDirection = FlowDirection.RightToLeft,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
            // A scalar with no Unicode name gets an empty one. For "ا" the row reads "Elif · "
            // plus the Unicode name. A letter with no Turkish entry falls back to the Unicode
            // name, so only that is shown.
            string unicodeName = UnicodeNames.Name(r) ?? "", name = TrainingNames.Name(r);
            // The Turkish name is shown beside the Unicode one only when it says something more.
            string names = name == unicodeName || name == r.ToString() ? unicodeName : $"{name} · {unicodeName}";
            rows.Add(B.HStack(12,
                B.Width(new Grid { Children = { glyph } }, 36),
                B.Width(B.VAlign(B.Text($"U+{r.Value:X4}", 12, B.Medium), VerticalAlignment.Center), 64),
                B.VAlign(B.Text(names, 12, color: Theme.Secondary), VerticalAlignment.Center)));
        }
        UIElement content = rows.Count > 0
            ? B.VStack(4, rows.ToArray())
            : B.Text("Yazdığınız karakterlerin Unicode kodları ve adları burada görünür.", 12, color: Theme.Secondary);
        // More rows than fit in 160 px scroll inside the box.
        unicodeHost.Children.Add(B.Box(new ScrollViewer { Content = content, MaxHeight = 160 },
            Theme.Primary(0.04), 10, Theme.Primary(0.08), 1, new Thickness(12, 8, 12, 8)));
    }
}
