using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Ui;

namespace OsmanlicaKlavye.Views
{
    // ---- Yazı türü tercihi --------------------------------------------------

    public static class WritingFontInfo
    {
        /// <summary>
        /// Duz and Arabi share their titles with the matching OttomanFontFamily. Every other value
        /// reads as the system font.
        /// </summary>
        public static string Title(this WritingFont f) => f switch
        {
            WritingFont.Duz => OttomanFontFamilyInfo.Title(OttomanFontFamily.Duz),
            WritingFont.Arabi => OttomanFontFamilyInfo.Title(OttomanFontFamily.Arabi),
            _ => "Sistem",
        };

        public static FontFamily Family(this WritingFont f) => f switch
        {
            WritingFont.Duz => B.KalemDuz,
            WritingFont.Arabi => B.KalemArabi,
            _ => B.SystemArabic,
        };

        /// <summary>
        /// These strings are what Current stores and parses. Renaming one makes the saved setting
        /// read back as Duz.
        /// </summary>
        public static string Raw(this WritingFont f) => f switch
        {
            WritingFont.Duz => "duz",
            WritingFont.Arabi => "arabi",
            _ => "system",
        };

        public static WritingFont Current
        {
            // Anything other than "arabi" or "system", including a missing key, reads back as Duz,
            // so a stored value with no match falls back to the default font.
            get => Settings.GetString(Keys.WritingFont) switch
            {
                "arabi" => WritingFont.Arabi,
                "system" => WritingFont.System,
                _ => WritingFont.Duz,
            };
            set => Settings.Set(Keys.WritingFont, value.Raw());
        }

        // Açılır listede gösterilecek sıra.
        public static readonly WritingFont[] All = { WritingFont.Duz, WritingFont.Arabi, WritingFont.System };
    }

    // ---- Font kurulum adımı -------------------------------------------------
    // Tüm fontları tek yerden yükle/güncelle.
    public sealed class FontsStep : Grid
    {
        private readonly FontManager fonts = FontManager.Shared;

        public FontsStep()
        {
            // The first render runs before any status is known, and OnChanged redraws the whole
            // step once the check reports back.
            Render();
            // The handler is attached on Loaded and removed on Unloaded, so the shared manager
            // does not keep a detached step alive or rebuild it after it leaves the tree. Each
            // load also starts an update check.
            Loaded += (_, _) =>
            {
                fonts.Changed += OnChanged;
                fonts.CheckForUpdates();
            };
            Unloaded += (_, _) => fonts.Changed -= OnChanged;
        }

        /// <summary>
        /// Changed may be raised off the UI thread, so the rebuild is queued onto this element's
        /// dispatcher before the visual tree is touched.
        /// </summary>
        private void OnChanged() => DispatcherQueue.TryEnqueue(Render);

        private void Render()
        {
            // Render rebuilds the whole tree every time, so old cards are cleared first. Without
            // this each change would stack another copy of the page.
            Children.Clear();
            var cards = B.VStack(12,
                (from f in OttomanFontFamilyInfo.All select (UIElement)FontCard(f)).ToArray());
            Children.Add(B.VStack(
                0,
                B.Margin(B.Text("Osmanlıca Fontlar", 21, B.Semibold), 0, 0, 0, 6),
                B.Margin(B.Wrap(B.Text("Yazdıklarınız her uygulamada e-Kalem hattıyla görünsün. Yeni sürümler kendiliğinden gelir.", 14, null, Theme.Secondary)), 0, 0, 0, 20),
                cards,
                fonts.ErrorMessage is { } err ? B.Margin(B.Label(err, "warning", Theme.Brush(Theme.Red), 14, null, 6), 0, 12, 0, 0) : null));
        }

        private Border FontCard(OttomanFontFamily family)
        {
            var preview = new TextBlock
            {
                Text = OttomanFontFamilyInfo.Sample(family),
                FontFamily = OttomanFont.Of(family),
                FontSize = 30,
                Foreground = Theme.Gold,
                FlowDirection = FlowDirection.RightToLeft,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextLineBounds = TextLineBounds.Tight,
            };
            var previewBox = B.Size(B.Box(
                new Viewbox
                {
                    Child = preview,
                    StretchDirection = StretchDirection.DownOnly,
                    Margin = new Thickness(10, 4, 10, 4),
                },
                Theme.WritingSurface,
                10,
                null,
                1),
                width: 260,
                height: 64);
            return B.Box(
                B.HStack(
                    18,
                    previewBox,
                    B.VStack(
                        4,
                        B.Text(OttomanFontFamilyInfo.Title(family), 17, B.Semibold),
                        FontStatusChip.Make(family)),
                    B.Spacer()),
                Theme.Primary(0.05),
                14,
                Theme.Primary(0.1),
                1,
                new Thickness(12));
        }
    }

    public static class FontsButtons
    {
        // İşlem çubuğunu kur: ya "Atla" + "Yükle/Güncelle" (işlem gerekiyorsa)
        // ya da tek "Devam".
        public static IEnumerable<UIElement> Make(AppModel model, Action rerender, Action<Button> setDefault)
        {
            var fonts = FontManager.Shared;
            // The spinner appears while a check or an install is running, either on its own or
            // ahead of the action buttons.
            if (fonts.IsInstalling || fonts.IsChecking)
            {
                yield return B.Spinner(16);
            }
            if (fonts.NeedsAction)
            {
                // Skip stays shown during an install but is disabled, so the user cannot leave
                // while fonts are being written.
                yield return B.Enabled(
                    B.Button("Atla", () => model.Go(AppModel.Step.TryIt), false, secondary: true),
                    !fonts.IsInstalling);
                var download = B.Enabled(B.Button(fonts.ActionTitle, async () =>
                {
                    // The step advances only when nothing is left to install or update after the
                    // run. Otherwise it stays so the remaining fonts and any error remain visible.
                    await fonts.InstallUpdates(null, true);
                    if (!fonts.NeedsAction)
                    {
                        model.Go(AppModel.Step.TryIt);
                    }
                    // Rerender runs on both paths so the button set matches the new state.
                    rerender();
                }, true, secondary: true), !fonts.IsInstalling);
                // Whichever button does the main work becomes the default, the install button when
                // action is needed and Continue otherwise.
                setDefault(download);
                yield return download;
            }
            else
            {
                var cont = B.Button("Devam", () => model.Go(AppModel.Step.TryIt), true, secondary: true);
                setDefault(cont);
                yield return cont;
            }
        }
    }

    public static class FontStatusLabel
    {
        public static Grid Make(FontManager.Status status) => status.Kind switch
        {
            FontManager.StatusKind.Missing => B.Label("Yüklü değil", "download", Theme.Secondary, 14, null, 6),
            FontManager.StatusKind.Current => B.Label("Güncel", "check.fill", Theme.Brush(Theme.Green), 14, null, 6),
            _ => B.Label("Güncel değil", "sync", Theme.Brush(Theme.Orange), 14, null, 6),
        };
    }

    public static class FontStatusChip
    {
        public static FrameworkElement Make(OttomanFontFamily family)
        {
            var manager = FontManager.Shared;
            var status = manager.StatusOf(family);
            // The in-progress state comes before the status check, so a family being installed
            // shows the spinner and not its stale status.
            if (manager.InstallingFamilies.Contains(family))
            {
                return B.HStack(6, B.Spinner(14), B.Text("Yükleniyor…", 14, null, Theme.Secondary));
            }
            // A current font gets a plain label with no click target, since it has nothing left to
            // install.
            if (status.Kind == FontManager.StatusKind.Current)
            {
                return FontStatusLabel.Make(status);
            }
            var chip = B.Capsule(
                B.HStack(
                    4,
                    FontStatusLabel.Make(status),
                    B.Text((status.Kind == FontManager.StatusKind.Missing ? "· Yükle" : "· Güncelle"), 14, null, Theme.Accent)),
                Theme.Primary(0.06),
                8,
                3);
            chip.HorizontalAlignment = HorizontalAlignment.Left;
            B.Tip(chip, "Yalnızca " + OttomanFontFamilyInfo.Title(family) + " fontunu yükler");
            // The click handler is attached only when no install is running. Because the chip is
            // rebuilt on each Changed, it becomes clickable again once the install finishes.
            if (!manager.IsInstalling)
            {
                // This installs only this one family, which matches what the tooltip says.
                B.Clickable(chip, () => manager.InstallUpdates(new HashSet<OttomanFontFamily> { family }, true), hover =>
                    chip.Background = Theme.Primary(hover ? 0.12 : 0.06));
            }
            return chip;
        }
    }
}
