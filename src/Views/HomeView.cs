/*
 * Hosts the app's main window content as a NavigationView with five main pages in the rail and
 * Settings in the footer, rebuilding the whole rail and the current page whenever Rebuild runs.
 * Pages can be switched by menu selection, by Ctrl+1…Ctrl+5 and Ctrl+comma, or by Navigate, and
 * each switch goes through ShowPage, which builds a new view for that page. The static lastPage
 * keeps the last shown page across HomeView instances. While the view is loaded it listens to
 * model, font and input-status events, marshals them to the UI thread where needed, and can prompt
 * the user to add the keyboard layout.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Keyboard;
using OsmanlicaKlavye.Training;
using OsmanlicaKlavye.Ui;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;

namespace OsmanlicaKlavye.Views;

/// <summary>The window's content: a navigation rail and the five pages.</summary>
public sealed class HomeView : Grid, IRebuildable
{
    /// <summary>
    /// Array order sets both the rail order and the Ctrl+number shortcut, because index i is paired
    /// with keys[i] in AddAccelerators and with the "Ctrl+{i+1}" tooltip in Rebuild. Settings is
    /// not listed here and is added to the footer separately.
    /// </summary>
    static readonly (Page Page, string Title, string Icon)[] Pages =
    {
        (Page.Overview, "Genel Bakış", "overview"),
        (Page.Training, "Öğren", "book"),
        (Page.Practice, "Pratik", "words"),
        (Page.Keys, "Tuşlar", "keyboard"),
        (Page.Writing, "Yaz", "pencil"),
    };

    /// <summary>
    /// Static, so a new HomeView reopens on the page the previous one last showed. It takes
    /// precedence over the debug argument.
    /// </summary>
    static Page? lastPage;

    /// <summary>Call before showing the window to open on a particular page.</summary>
    public static void OpenOnShow(Page p) => lastPage = p;

    readonly AppModel model = AppModel.Shared;
    readonly NavigationView nav = new();
    readonly Dictionary<Page, NavigationViewItem> items = new();
    readonly Grid footerStatus = new();
    Page page;
    /// <summary>
    /// Lesson handed to the next ShowPage, which consumes and clears it.
    /// </summary>
    TrainingLesson? pendingLesson;
    bool dialogOpen;
    bool paneCompact;
    /// <summary>
    /// Kept so Rebuild can detach the previous handler before attaching a new one.
    /// </summary>
    Windows.Foundation.TypedEventHandler<NavigationView, NavigationViewSelectionChangedEventArgs>? selectionChanged;

    /// <summary>
    /// Widths below this collapse the pane to its compact form.
    /// </summary>
    const double PaneCompactWidth = 960;
    /// <summary>
    /// VirtualKey has no named comma member, so the key is cast from its code. It backs the Ctrl+,
    /// shortcut for Settings.
    /// </summary>
    const VirtualKey CommaKey = (VirtualKey)188;

    public HomeView()
    {
        // An unrecognised or absent debug page falls back to Overview.
        page = lastPage
            ?? (DebugArgs.Page switch
            {
                "keys" => Page.Keys,
                "writing" => Page.Writing,
                "test" or "practice" => Page.Practice,
                "training" => Page.Training,
                "settings" => Page.Settings,
                _ => Page.Overview,
            });
        AddAccelerators();
        Rebuild();
        // Fires on every resize. SetPaneCompact returns early unless the threshold is actually
        // crossed.
        SizeChanged += (_, e) => SetPaneCompact(e.NewSize.Width < PaneCompactWidth);
        Loaded += (_, _) =>
        {
            model.Changed += OnModelChanged;
            FontManager.Shared.Changed += OnFontChanged;
            InputStatus.Shared.Start();
            InputStatus.Shared.Changed += OnInputChanged;
            RenderStatus();
            // CheckAdded runs before NeedsAdding is read, so the prompt reflects the current
            // state.
            model.CheckAdded();
            if (model.NeedsAdding) _ = ShowAddDialog();
        };
        Unloaded += (_, _) =>
        {
            model.Changed -= OnModelChanged;
            FontManager.Shared.Changed -= OnFontChanged;
            InputStatus.Shared.Changed -= OnInputChanged;
        };
    }

    void AddAccelerators()
    {
        // Hidden stops the accelerators from adding their own tooltips, because MakeItem sets the
        // shortcut tooltips itself.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        VirtualKey[] keys = { VirtualKey.Number1, VirtualKey.Number2, VirtualKey.Number3, VirtualKey.Number4, VirtualKey.Number5 };
        for (int i = 0; i < Pages.Length; i++)
        {
            // A fresh local is taken for each pass, so each lambda captures its own page rather
            // than the shared loop index.
            var target = Pages[i].Page;
            var a = new KeyboardAccelerator { Key = keys[i], Modifiers = VirtualKeyModifiers.Control };
            a.Invoked += (_, e) => { Navigate(target); e.Handled = true; };
            KeyboardAccelerators.Add(a);
        }
        var s = new KeyboardAccelerator { Key = CommaKey, Modifiers = VirtualKeyModifiers.Control };
        s.Invoked += (_, e) => { Navigate(Page.Settings); e.Handled = true; };
        KeyboardAccelerators.Add(s);
    }

    // MARK: setup

    public void Rebuild()
    {
        // Everything is recreated so the theme, pane header and status reflect their current
        // values. Rebuild can therefore be called repeatedly.
        Children.Clear();
        items.Clear();
        nav.MenuItems.Clear();
        nav.FooterMenuItems.Clear();
        nav.PaneDisplayMode = NavigationViewPaneDisplayMode.Left;
        nav.IsSettingsVisible = false;
        nav.IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed;
        nav.IsPaneToggleButtonVisible = false;
        nav.OpenPaneLength = 240;
        nav.IsTitleBarAutoPaddingEnabled = false;
        nav.RequestedTheme = Theme.Requested;
        // Derived from paneCompact, so a rebuild keeps the current compact or expanded state.
        nav.IsPaneOpen = !paneCompact;
        nav.PaneHeader = paneCompact ? CompactHeader() : SidebarHeader();

        for (int i = 0; i < Pages.Length; i++)
        {
            var (p, t, icon) = Pages[i];
            var item = MakeItem(p, t, icon, $"Ctrl+{i + 1}");
            items[p] = item;
            nav.MenuItems.Add(item);
        }
        var settings = MakeItem(Page.Settings, "Ayarlar", "gear", "Ctrl+,");
        items[Page.Settings] = settings;
        nav.FooterMenuItems.Add(settings);
        nav.PaneFooter = footerStatus;
        RenderStatus();

        // The previous rebuild's handler is removed, so one selection runs one handler.
        if (selectionChanged is not null) nav.SelectionChanged -= selectionChanged;
        selectionChanged = (_, args) =>
        {
            // Ignores items without a Page tag and reselection of the page already shown.
            if (args.SelectedItem is NavigationViewItem { Tag: Page p } && p != page) ShowPage(p);
        };
        nav.SelectionChanged += selectionChanged;
        Children.Add(nav);
        // Setting SelectedItem raises SelectionChanged, but the handler skips it because the page
        // is unchanged. The forced ShowPage below does the build.
        nav.SelectedItem = items[page];
        UpdateBadge();
        // Forced because nav.Content may still hold a view built with an older layout or theme.
        ShowPage(page, force: true);
    }

    static NavigationViewItem MakeItem(Page p, string title, string icon, string shortcut)
    {
        var item = new NavigationViewItem
        {
            Content = B.Text(title, 14),
            Icon = new FontIcon { Glyph = B.Icon(icon).Glyph, FontFamily = B.IconFont },
            Tag = p,
            Padding = new Thickness(0, 5, 0, 5),
        };
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(item, $"{title} ({shortcut})");
        AutomationProperties.SetName(item, title);
        return item;
    }

    // MARK: navigation

    public void Navigate(Page p, TrainingLesson? lesson = null)
    {
        // Example: on Overview, Navigate(Training, lesson) stores the lesson. Setting SelectedItem
        // fires the handler, whose ShowPage(Training) consumes the lesson, and the following
        // ShowPage returns early. Calling Navigate for the current page with no lesson does
        // nothing.
        pendingLesson = lesson;
        if (p == page && lesson is not null)
        {
            ShowPage(p, true);
            return;
        }
        nav.SelectedItem = items[p];
        ShowPage(p);
    }

    void ShowPage(Page p, bool force = false)
    {
        // Returns early unless the page differs, the call is forced, or no view has been shown
        // yet.
        if (p == page && !force && nav.Content is not null) return;
        page = p;
        lastPage = p;
        var layout = model.Layout;
        // Taken and cleared together, so only one page build ever sees a given lesson.
        var lesson = pendingLesson;
        pendingLesson = null;
        // The default arm handles Settings and any other Page value.
        UIElement view = p switch
        {
            Page.Overview => new OverviewView(this),
            Page.Training => new TrainingView(layout, lesson),
            Page.Practice => new TypingTestView(layout),
            Page.Keys => new KeysView(layout),
            Page.Writing => new WritingView(layout),
            _ => new SettingsView(this),
        };
        nav.Content = view;
    }

    void UpdateBadge()
    {
        // Guards against font events arriving before the first Rebuild has filled items.
        if (!items.TryGetValue(Page.Overview, out var item)) return;
        // Shows an 8×8 orange dot while FontManager reports an action is needed, and removes it
        // otherwise.
        item.InfoBadge = FontManager.Shared.NeedsAction
            ? new InfoBadge { Background = Theme.Brush(Theme.Orange), Width = 8, Height = 8, MinWidth = 8, MinHeight = 8 }
            : null;
    }

    void SetPaneCompact(bool value)
    {
        if (paneCompact == value) return;
        paneCompact = value;
        nav.IsPaneOpen = !value;
        nav.PaneHeader = value ? CompactHeader() : SidebarHeader();
        RenderStatus();
        // Passes the compact pane width as the title bar inset when compact, and zero when
        // expanded.
        App.Window?.SetTitleBarInset(value ? nav.CompactPaneLength : 0);
    }

    // MARK: sidebar header & footer

    static UIElement CompactHeader() => new Grid { Height = 40 };

    static UIElement SidebarHeader() =>
        B.Stretch(B.Margin(B.HStack(10, new AppLogo(30), B.VStack(1,
            B.Text("Osmanlıca Klavye", 14, B.Semibold),
            B.Leading(B.Ottoman(OttomanNames.Full, 14)))), 16, 44, 12, 16));

    void RenderStatus()
    {
        var input = InputStatus.Shared;
        bool on = input.OttomanSelected;
        Color color = on ? Theme.Green : Theme.Orange;
        // The footer is rebuilt from scratch on each call, so repeated status changes never stack
        // elements.
        footerStatus.Children.Clear();
        if (paneCompact)
        {
            var dot = B.Margin(B.Centered(B.Circle(10, Theme.Brush(color))), 0, 6, 0, 10);
            Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(dot,
                on ? "Osmanlıca klavye açık" : $"{input.CurrentName ?? "Başka bir klavye"} açık · Osmanlıcaya geçmek için {InputShortcut.Description}");
            footerStatus.Children.Add(dot);
            return;
        }

        var statusCard = StatusCard(on, color, input.CurrentName);
        statusCard.VerticalAlignment = VerticalAlignment.Bottom;
        // In the on state, an invisible copy of the taller off card sits underneath. This keeps
        // the footer height constant when the status toggles, while the visible card is
        // bottom-aligned. The copy is excluded from hit testing and the accessibility tree.
        var placeholder = StatusCard(false, Theme.Orange, input.CurrentName ?? "Türkçe Q");
        placeholder.Opacity = 0;
        placeholder.IsHitTestVisible = false;
        AutomationProperties.SetAccessibilityView(placeholder, AccessibilityView.Raw);
        footerStatus.Children.Add(on ? B.ZStack(placeholder, statusCard) : statusCard);
    }

    static FrameworkElement StatusCard(bool on, Color color, string? name)
    {
        var label = B.Wrap(B.Text(on ? "Osmanlıca klavye açık" : $"{name ?? "Başka bir klavye"} açık", 12, B.Medium));
        var row = B.HStack(8, B.Circle(7, Theme.Brush(color)), label);
        // Star width lets the label wrap within the space left after the dot.
        row.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
        // The shortcut hint is included only in the off state; the on state passes null in its
        // place.
        return B.Margin(B.Box(B.VStack(2,
            row,
            on ? null : B.Margin(B.Wrap(B.Text($"Osmanlıcaya geçmek için {InputShortcut.Description}", 11, color: Theme.Secondary)), 15, 0, 0, 0)),
            Theme.Brush(Theme.WithAlpha(color, 0.12)), 8,
            padding: new Thickness(10, 7, 10, 7)), 12, 4, 12, 6);
    }

    // MARK: installing

    async Task ShowAddDialog()
    {
        // Prevents a second dialog and skips the prompt when the view is no longer in a XAML tree.
        if (dialogOpen || XamlRoot is null) return;
        dialogOpen = true;
        var layout = model.Layout;
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Klavyeyi Ekleyin",
            Content = B.Wrap(B.Text($"{KeyboardLayoutInfo.Name(layout)} kurulu ama dil listenizde değil. Kullanmak için onu Windows'un dil listesine ekleyin; yönetici onayı gerekmez.",
                14, color: Theme.Secondary)),
            PrimaryButtonText = "Ekle",
            CloseButtonText = "Sonra",
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = Theme.Requested,
        };
        var result = await Dialogs.Pill(dlg).ShowAsync();
        dialogOpen = false;
        if (result == ContentDialogResult.Primary) KeyboardInstaller.AddToUserList(layout);
        // Cleared for either button, so choosing "Sonra" also dismisses the prompt.
        model.NeedsAdding = false;
    }

    void OnModelChanged(string name)
    {
        // Model events may arrive off the UI thread, so the work is queued onto this view's
        // dispatcher.
        DispatcherQueue.TryEnqueue(() =>
        {
            // A layout change forces the current page to rebuild with the new model.Layout.
            if (name == "layout") ShowPage(page, force: true);
            if (name == "needsAdding" && model.NeedsAdding) _ = ShowAddDialog();
        });
    }

    void OnFontChanged() => DispatcherQueue.TryEnqueue(UpdateBadge);

    void OnInputChanged() => RenderStatus();
}
