/*
 * Builds the settings page as a grid that is cleared and rebuilt from current shared state
 * whenever something changes. Rebuild reads the shared app model, font manager, training progress
 * and stored settings, then assembles the general, keyboard, font and advanced sections and
 * restores the previous scroll position. Handlers on the three shared objects' Changed events are
 * attached on Loaded and detached on Unloaded, and each event queues a Rebuild on the dispatcher.
 * Layout switching and uninstalling run asynchronously, and isSwitching and switchError persist
 * across rebuilds so each new tree can show a spinner or the last error.
 */
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Training;
using OsmanlicaKlavye.Ui;
using AppModel = OsmanlicaKlavye.Core.AppModel;

namespace OsmanlicaKlavye.Views;

public sealed class SettingsView : Grid, IRebuildable
{
    readonly HomeView home;
    readonly AppModel model = AppModel.Shared;
    readonly FontManager fonts = FontManager.Shared;
    readonly TrainingProgress training = TrainingProgress.Shared;
    /// <summary>
    /// These two fields outlive each Rebuild, so the switch spinner and any error message stay
    /// visible while the page is recreated around them.
    /// </summary>
    bool isSwitching;
    string? switchError;
    /// <summary>
    /// Holds the vertical offset of the discarded ScrollViewer so the new one can be scrolled back
    /// to the same place.
    /// </summary>
    double scrollOffset;
    ScrollViewer? scroll;

    public SettingsView(HomeView home)
    {
        this.home = home;
        // Builds the content right away, while change handlers are only attached once the view is
        // in the visual tree.
        Rebuild();
        Loaded += (_, _) =>
        {
            fonts.Changed += OnChange; training.Changed += OnChange; model.Changed += OnModel;
            // Runs a font check every time the page is loaded, and the font section reflects its
            // progress through fonts.Changed.
            fonts.CheckForUpdates();
        };
        Unloaded += (_, _) => { fonts.Changed -= OnChange; training.Changed -= OnChange; model.Changed -= OnModel; };
    }

    public void Rebuild()
    {
        // Captures the offset before Children.Clear drops the old ScrollViewer. On the first build
        // scroll is null and the offset stays 0.
        if (scroll != null) scrollOffset = scroll.VerticalOffset;
        Children.Clear();
        var developerMode = Settings.GetBool(Keys.DeveloperMode);

        var appearance = new Segmented<AppAppearance>(
            Enum.GetValues<AppAppearance>().Select(a => (a, Theme.Title(a))), Theme.Appearance);
        appearance.Changed += a => { Theme.Appearance = a; Theme.NotifyChanged(); };
        var generalSection = SettingsUi.Section("Genel", SettingsUi.Row("Tema", appearance));

        UIElement installStatus = model.IsInstalled
            ? B.Label("Kurulu", "check.fill", Theme.Brush(Theme.Green))
            : B.Label("Kurulu değil", "warning", Theme.Brush(Theme.Orange));

        // The picker is disabled during a switch, so a second selection cannot start while an
        // install is in progress.
        var board = new ComboBox { MinWidth = 160, IsEnabled = !isSwitching };
        foreach (var layout in KeyboardLayoutInfo.All)
            board.Items.Add($"Türkçe {KeyboardLayoutInfo.ShortName(layout)}");
        // Sets the index before the handler below is attached, so this initial selection does not
        // call SwitchTo.
        board.SelectedIndex = Array.IndexOf(KeyboardLayoutInfo.All, model.Layout);
        board.SelectionChanged += async (_, _) => await SwitchTo(KeyboardLayoutInfo.All[board.SelectedIndex]);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(board, "Tuş yerleşimi");

        // When a switch has failed, switchError takes the place of the help text under the layout
        // row until the next switch attempt clears it.
        var keyboardSection = SettingsUi.Section("Klavye",
            SettingsUi.Row("Durum", installStatus),
            SettingsUi.Row(B.Text("Tuş yerleşimi", 14),
                isSwitching ? B.HStack(8, B.Spinner(16), board) : board,
                detail: switchError ?? "Fiziksel klavyenizin düzenini seçin; Osmanlıca harfler buna göre yerleşir. Değiştirince yeni düzen kurulur, eskisi kaldırılır; yönetici onayı istenir."),
            SettingsUi.Row("Klavye değiştirme",
                B.Text(InputShortcut.Description, 14, color: Theme.Secondary),
                "Kısayolu Windows Ayarları > Zaman ve dil > Yazma > Gelişmiş klavye ayarları'ndan değiştirebilirsiniz."),
            SettingsUi.Row("Dil ayarları", B.Button("Windows Ayarlarını Aç", KeyboardInstaller.OpenLanguageSettings),
                $"{KeyboardLayoutInfo.Name(model.Layout)}, Win+Boşluk penceresinde “Arapça (Suudi Arabistan)” altında görünür."),
            SettingsUi.Row("Kurulum Yardımcısı", B.Button("Aç…", model.ShowGuideAgain),
                "Kurulum, fontlar ve klavye değiştirme adım adım.")
        );

        // Fonts
        var fontRows = OttomanFontFamilyInfo.All.Select(family =>
                SettingsUi.Row(B.HStack(10, B.Text(OttomanFontFamilyInfo.Title(family), 14), B.Font(B.Ottoman(OttomanFontFamilyInfo.Sample(family), 18), OttomanFont.Of(family))),
                    FontStatusChip.Make(family))).ToList();
        var fontActions = new List<UIElement>();
        // The spinner and the disabled check button both follow IsChecking and IsInstalling. A
        // check therefore cannot start during an install, and an install cannot start twice.
        if (fonts.IsChecking || fonts.IsInstalling) fontActions.Add(B.Spinner(16));
        fontActions.Add(B.Enabled(B.Button("Fontları Denetle", () => fonts.CheckForUpdates()), !fonts.IsChecking && !fonts.IsInstalling));
        if (fonts.NeedsAction)
            fontActions.Add(B.Enabled(B.Button(fonts.ActionTitle, () => fonts.InstallUpdates(null, true), prominent: true), !fonts.IsInstalling));
        // If the font manager reports an error, it replaces the note about automatic updates on
        // the same row.
        fontRows.Add(SettingsUi.Row(
                         fonts.ErrorMessage is { } err ? B.Wrap(B.Text(err, 14, color: Theme.Brush(Theme.Red))) : B.Text("Yeni sürümler kendiliğinden yüklenir.", 14, color: Theme.Secondary),
                         B.HStack(8, fontActions.ToArray())));
        var fontSection = SettingsUi.Section("Fontlar", fontRows.ToArray());

        // Advanced
        var hasProgress = training.Lessons.Count > 0 || training.Exams.Count > 0 || training.Chars.Count > 0;
        var developerToggle = new ToggleSwitch { IsOn = developerMode, OnContent = "", OffContent = "", MinWidth = 0 };
        // Stores the flag and rebuilds at once, because the test-updates row below only exists
        // when developer mode is on.
        developerToggle.Toggled += (_, _) => { Settings.Set(Keys.DeveloperMode, developerToggle.IsOn); Rebuild(); };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(developerToggle, "Gelişmiş yazma araçları");

        var rows = new List<UIElement>
        {
            SettingsUi.Row("Ders ilerlemesi",
                B.HStack(12, B.Text($"{training.CompletedCount}/{Curriculum.Lessons.Count} ders · {training.Exams.Count} sınav", 14, color: Theme.Secondary),
                    B.Enabled(B.Button("Sıfırla…", async () =>
                    {
                        // Progress is reset only after the destructive confirmation returns true.
                        // The button is disabled when there are no lessons, exams or character
                        // stats.
                        if (await Dialogs.Confirm(XamlRoot, "Ders ilerlemesi sıfırlansın mı?",
                                "Ders yıldızları, harf istatistikleri ve sınav sonuçları silinir.", "Sıfırla", destructive: true))
                            training.Reset();
                    }), hasProgress)), null),
            SettingsUi.Row("Gelişmiş yazma araçları", developerToggle, "Yaz sayfasında karakterlerin Unicode kodlarını gösteren paneli açar."),
            SettingsUi.Row($"Sürüm {Updater.Version}",
                B.Enabled(B.Button("Güncellemeleri Denetle…", Updater.Shared.CheckForUpdates), Updater.Shared.IsConfigured),
                Updater.Shared.IsConfigured ? "Uygulama kendiliğinden güncellenir." : "Geliştirme derlemesi; güncelleme yalnız kurulu uygulamada çalışır.")
        };
        if (developerMode)
        {
            var testUpdates = Settings.GetBool(Keys.TestUpdates);
            var testToggle = new ToggleSwitch { IsOn = testUpdates, OnContent = "", OffContent = "", MinWidth = 0 };
            testToggle.Toggled += (_, _) => { Settings.Set(Keys.TestUpdates, testToggle.IsOn); Rebuild(); };
            rows.Add(SettingsUi.Row("Test sürümlerini al", testToggle, testUpdates ? "Henüz herkese açılmamış sürümler de yüklenir." : null));
        }
        var uninstall = B.Button("Osmanlıca Klavyeyi Kaldır…", async () => await Uninstall());
        uninstall.Foreground = Theme.Brush(Theme.Red);
        rows.Add(SettingsUi.Row(B.Text("Osmanlıca Klavyeyi Kaldır", 14, color: Theme.Brush(Theme.Red)), uninstall,
            detail: "Klavye dosyalarını siler ve dil listesinden çıkarır. Ders ilerlemeniz silinmez."));

        var advancedSection = SettingsUi.Section("Gelişmiş", rows.ToArray());

        var stack = B.VStack(24,
            B.Text("Ayarlar", 26, B.Semibold),
            generalSection, keyboardSection, fontSection, advancedSection
        );
        stack.Padding = new Thickness(28, 24, 28, 28);
        stack.MaxWidth = 900;
        scroll = B.ScrollCentered(stack);
        Children.Add(scroll);
        // Restores the saved offset after the new ScrollViewer loads, with no animation, so a
        // rebuild does not visibly jump to the top.
        scroll.Loaded += (_, _) => scroll.ChangeView(null, scrollOffset, null, disableAnimation: true);
    }

    async Task SwitchTo(KeyboardLayout layout)
    {
        // Ignores a selection of the current layout and any selection made while a switch is
        // running. The final Rebuild sets the picker back to the model's layout, which then lands
        // here as a no-op.
        if (layout == model.Layout || isSwitching) return;
        var old = model.Layout;
        // Clears the previous error and rebuilds to show the spinner before the install starts.
        isSwitching = true; switchError = null; Rebuild();
        try
        {
            // The old layout is passed for removal only when Klid returns a value for it.
            // Otherwise null is passed.
            await KeyboardInstaller.Install(layout, KeyboardInstaller.Klid(old) != null ? old : null);
            // The model changes only after Install succeeds. On failure, the catch stores the
            // message, the layout stays the same, and the rebuilt picker selects the old layout
            // again.
            model.Layout = layout;
        }
        catch (Exception e) { switchError = e.Message; }
        finally { isSwitching = false; Rebuild(); }
    }

    async Task Uninstall()
    {
        // Nothing happens unless the user confirms. After a successful uninstall, the background
        // agent is unregistered and the guide is shown again.
        if (!await Dialogs.Confirm(XamlRoot, "Osmanlıca klavye kaldırılsın mı?",
                "Klavye dosyaları silinir ve dil listesinden çıkarılır.", "Kaldır", destructive: true)) return;
        try
        {
            await KeyboardInstaller.Uninstall();
            BackgroundAgent.Unregister();
            model.ShowGuideAgain();
        }
        catch (Exception e)
        {
            // Any exception from the uninstall steps is shown in a dialog, and the page stays as
            // it was.
            await Dialogs.Show(XamlRoot, "Kaldırılamadı", B.Wrap(B.Text(e.Message, 14)), "Kapat");
        }
    }

    // Events can fire off the UI thread; rebuild on it.
    void OnModel(string _) => OnChange();
    /// <summary>
    /// TryEnqueue posts Rebuild to this view's UI dispatcher, so handlers raised on other threads
    /// never touch the controls directly.
    /// </summary>
    void OnChange() => DispatcherQueue.TryEnqueue(Rebuild);
}
