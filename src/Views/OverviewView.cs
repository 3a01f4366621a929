/*
 * Builds the overview page and rebuilds it entirely from shared state: keyboard install and
 * selection status, training progress, and font update state. Rebuild runs once in the constructor
 * and again whenever fonts, progress or input status raise Changed, or the window becomes active.
 * Handlers are attached on Loaded and detached on Unloaded, so the shared objects stop calling a
 * view that is no longer shown. ContinueCard stores the chosen lesson in nextLesson, and the Enter
 * key handler navigates to it through the HomeView passed in.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Keyboard;
using OsmanlicaKlavye.Training;
using OsmanlicaKlavye.Ui;
using System.Linq;
using Windows.System;

namespace OsmanlicaKlavye.Views;

/// <summary>Genel bakış: sıradaki ders + klavye/e-Kalem durumu + hızlı işlemler.</summary>
public sealed class OverviewView : Grid, IRebuildable
{
    private readonly AppModel model = AppModel.Shared;
    private readonly FontManager fonts = FontManager.Shared;
    private readonly TrainingProgress progress = TrainingProgress.Shared;
    private readonly HomeView home;
    /// <summary>
    /// Reset and set again by ContinueCard on each Rebuild; it stays null when the curriculum is
    /// empty, so Enter then does nothing.
    /// </summary>
    private TrainingLesson nextLesson;

    public OverviewView(HomeView home)
    {
        this.home = home;
        // Builds content immediately so the grid is filled before Loaded; later rebuilds come only
        // from the events below.
        Rebuild();
        Loaded += (_, _) =>
        {
            fonts.Changed += Rebuild;
            progress.Changed += Rebuild;
            InputStatus.Shared.Changed += Rebuild;
            fonts.CheckForUpdates();
            // App.Window is checked because the view can load before a window is assigned; the
            // same check guards the matching removal in Unloaded.
            if (App.Window != null) App.Window.Activated += OnActivated;
        };
        Unloaded += (_, _) =>
        {
            fonts.Changed -= Rebuild;
            progress.Changed -= Rebuild;
            InputStatus.Shared.Changed -= Rebuild;
            if (App.Window != null) App.Window.Activated -= OnActivated;
        };
        KeyDown += (_, e) =>
        {
            // Skips the event if a focused child has already handled Enter, so pressing Enter on a
            // focused button does not also open the lesson.
            if (e.Key == VirtualKey.Enter && !e.Handled && nextLesson != null)
            {
                home.Navigate(Page.Training, nextLesson);
                e.Handled = true;
            }
        };
    }

    private void OnActivated(object sender, WindowActivatedEventArgs e)
    {
        // Activated also fires on deactivation; only regaining focus triggers a rebuild, so the
        // cards reread shared state when the user returns.
        if (e.WindowActivationState != WindowActivationState.Deactivated) Rebuild();
    }

    public void Rebuild()
    {
        // Every rebuild discards and recreates all controls, so hover and focus state is not kept
        // across rebuilds.
        Children.Clear();

        Grid page = B.VStack(18,
            B.VStack(4,
                B.Text("Genel Bakış", 21, B.Semibold),
                B.Wrap(B.Text("Osmanlıca klavyeyi derslerle öğrenin; alıştıkça yazın.", 14, color: Theme.Secondary), 0)),
            StatusCard(),
            ContinueCard(),
            Shortcuts(),
            FontsLine(),
            Footer());
        page.Padding = new Thickness(28);
        page.MaxWidth = 860;

        Children.Add(B.ScrollCentered(page));
    }

    /// <summary>
    /// Checks run in order: not installed leads to a warning with a guide button; the Ottoman
    /// keyboard being selected leads to a success bar; any other case leads to a warning with
    /// shortcut keys. Selection is therefore never reported while the keyboard is missing.
    /// </summary>
    private UIElement StatusCard()
    {
        InputStatus status = InputStatus.Shared;
        if (!model.IsInstalled)
        {
            return new InfoBar
            {
                Severity = InfoBarSeverity.Warning, IsOpen = true, IsClosable = false,
                Title = "Osmanlıca klavye kurulu değil",
                Message = "Derslere başlamadan önce klavyeyi kurun.",
                ActionButton = B.Button("Kurulum Yardımcısını Aç", model.ShowGuideAgain, primary: true),
            };
        }
        if (status.OttomanSelected)
        {
            return new InfoBar
            {
                Severity = InfoBarSeverity.Success, IsOpen = true, IsClosable = false,
                Title = "Osmanlıca klavye açık",
                Message = $"{(status.Selected == null ? null : KeyboardLayoutInfo.Name(status.Selected.Layout)) ?? KeyboardLayoutInfo.Name(model.Layout)} seçili; yazmaya hazırsınız.",
            };
        }
        // Shows at most two shortcuts, separated by "veya". Options A and B give [A, veya, B], one
        // option gives [A], and none gives an empty row.
        var options = InputShortcut.Options.Take(2).ToList();
        var combos = new System.Collections.Generic.List<UIElement>();
        for (int i = 0; i < options.Count; i++)
        {
            if (i > 0) combos.Add(B.Text("veya", 12, color: Theme.Secondary));
            combos.Add(KeyCombo.Make(options[i].Keys));
        }
        return new InfoBar
        {
            Severity = InfoBarSeverity.Warning, IsOpen = true, IsClosable = false,
            Title = $"Şu an {status.CurrentName ?? "başka bir klavye"} seçili",
            Message = "Osmanlıca yazmak için bu kısayola basın.",
            Content = B.Margin(B.HStack(8, [.. combos]), 0, 0, 0, 12),
        };
    }

    private UIElement ContinueCard()
    {
        nextLesson = null;
        if (Curriculum.Lessons.Count == 0) return null;
        // Picks the first lesson that has no stars. For example, stars 2, 0, 1 pick the second
        // lesson. If every lesson has stars, it falls back to the first lesson.
        TrainingLesson lesson = Curriculum.Lessons.FirstOrDefault(l => progress.Stars(l.Id) == 0) ?? Curriculum.Lessons[0];
        nextLesson = lesson;
        // The wording depends on whether any lesson has been recorded, not on which lesson was
        // picked.
        bool continuing = progress.Lessons.Count > 0;

        Button action = B.Button(continuing ? "Devam Et" : "İlk Derse Başla", () => home.Navigate(Page.Training, lesson), primary: true, prominent: true);
        action.MinWidth = 130;
        // The tooltip matches the Enter shortcut handled in the constructor.
        ToolTipService.SetToolTip(action, "Enter");

        var text = B.VStack(4,
            B.Text(continuing ? "Kaldığınız yerden devam edin" : "Buradan başlayın", 13, B.Medium, Theme.Secondary),
            B.Wrap(B.Text($"{lesson.Number}. {lesson.Title}", 21, B.Semibold), 2),
            Curriculum.UnitOf(lesson) is { } unit ? B.Text(unit.Title, 14, color: Theme.Secondary) : null);

        Grid header = B.HStack(16, text, LessonPreview.Make(lesson, 40));
        // The text column takes the remaining width, so the preview keeps its own size at the
        // right.
        header.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);

        // Measures completed lessons against the whole curriculum; for example, 12 of 40 fills the
        // bar 30%.
        ProgressBar bar = new() { Maximum = Curriculum.Lessons.Count, Value = progress.CompletedCount, Foreground = Theme.Gold };

        return B.Stretch(B.Box(
            B.VStack(14,
                header,
                B.VStack(5,
                    bar,
                    B.Text($"{progress.CompletedCount} / {Curriculum.Lessons.Count} ders tamamlandı", 12, color: Theme.Secondary)),
                B.Leading(action)),
            Theme.Primary(0.05), 16, Theme.GoldA(0.35), 1, new Thickness(18)));
    }

    private UIElement Shortcuts()
    {
        Grid grid = new() { ColumnSpacing = 12 };
        // Three equal columns. The first card needs no B.Column call because column 0 is the
        // default.
        for (int i = 0; i < 3; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(QuickAction("Pratik", "Sık kelimelerle alıştırma", "words",
            () => home.Navigate(Page.Practice)));
        grid.Children.Add(B.Column(QuickAction("Tuşlar", "Hangi harf nerede?", "keyboard",
            () => home.Navigate(Page.Keys)), 1));
        grid.Children.Add(B.Column(QuickAction("Yaz", "Serbest yaz, kopyala", "pencil",
            () => home.Navigate(Page.Writing)), 2));
        return grid;
    }

    private UIElement FontsLine()
    {
        // Returns null when the fonts need no action, which leaves the line out of the page.
        if (!fonts.NeedsAction) return null;
        return B.Box(B.HStack(12,
            B.Label("e-Kalem fontları güncel değil", "sync", Theme.Brush(Theme.Orange), 13, spacing: 6),
            B.Spacer(),
            B.Enabled(B.Button(fonts.IsInstalling ? "Yükleniyor…" : fonts.ActionTitle,
                () => fonts.InstallUpdates(null, manual: true), primary: false), !fonts.IsInstalling)),
            Theme.Primary(0.04), 10, null, 0, new Thickness(14, 8, 14, 8));
    }

    private UIElement Footer()
    {
        HyperlinkButton settings = new() { Content = "Ayarlar…", FontSize = 12, Padding = new Thickness(2, 0, 2, 0) };
        settings.Click += (_, _) => home.Navigate(Page.Settings);
        return B.HStack(4,
            B.Text("Sürüm " + Updater.Version + " ·", 12, color: Theme.Secondary),
            settings);
    }

    private static Border QuickAction(string title, string subtitle, string icon, System.Action action)
    {
        Border badge = B.Size(B.Box(B.VAlign(B.Centered(B.Icon(icon, 18, new SolidColorBrush(Microsoft.UI.Colors.White))), VerticalAlignment.Center),
                Theme.Brush(Theme.AccentFillColor), 10), 38, 38);
        Grid labels = B.VStack(2,
            B.Ellipsis(B.Text(title, 14, B.Semibold)),
            B.Wrap(B.Text(subtitle, 12, color: Theme.Secondary), 2));
        Grid content = B.HStack(12, badge, labels, B.Icon("chevron.right", 12, Theme.Tertiary));
        // The label column takes the remaining width, which pins the chevron to the right edge.
        content.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);

        Border card = B.Box(content, Theme.Primary(0.05), 14, null, 0, new Thickness(14));
        // Hover switches the background between 0.09 and 0.05, and 0.05 matches the starting
        // background of the box.
        B.Clickable(card, action, hover => card.Background = Theme.Primary(hover ? 0.09 : 0.05));
        B.HandCursor(card);
        // Gives screen readers a name for the clickable Border, which otherwise exposes no single
        // label.
        AutomationProperties.SetName(card, title);
        return card;
    }
}
