/*
 * Builds the final setup page: a check mark and headline, two equal-width cards showing up to two
 * keyboard-switch shortcuts and a taskbar language indicator, and a card that suggests choosing
 * the Ottoman font in installed apps. FontAppsCard probes the registry and the system directory
 * for a fixed list of executables and shows icons for at most six that exist. DoneCard is also
 * public and static, so other views can reuse the same card frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Ui;
using Windows.UI;

namespace OsmanlicaKlavye.Views;

/// <summary>Son adım: klavye değiştirme kısayolları, görev çubuğu göstergesi ve yazı tipi önerisi.</summary>
internal sealed class DoneStep : Grid
{
    public DoneStep(AppModel model)
    {
        var combos = new List<UIElement>();
        // Only the first two shortcut options are shown, with a "veya" label between them; two
        // options give combo, "veya", combo.
        var options = InputShortcut.Options.Take(2).ToList();
        for (var i = 0; i < options.Count; i++)
        {
            if (i > 0) combos.Add(B.Text("veya", 12, null, Theme.Secondary));
            combos.Add(KeyCombo.Make(options[i].Keys));
        }
        var indicator = LanguageIndicator.Pair(13);
        var cards = B.HStack(12,
            DoneCard("Klavye değiştirme", B.HStack(8, combos.ToArray())),
            DoneCard("Görev çubuğu", indicator));
        // Both columns get one star each, so the two cards split the row width equally whatever
        // their content.
        cards.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        cards.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
        Children.Add(B.VStack(0,
            B.Margin(B.Centered(B.Icon("check.fill", 40, Theme.Brush(Theme.Green))), 0, 0, 0, 10),
            B.Centered(B.Text("Hazırsınız", 26, B.Bold)),
            B.Margin(B.Centered(B.Text("Osmanlıca klavye kullanıma hazır.", 14, null, Theme.Secondary)), 0, 4, 0, 22),
            B.Margin(cards, 0, 0, 0, 12),
            new FontAppsCard()
        ));
    }

    public static Border DoneCard(string title, UIElement content)
    {
        // The fixed 30-pixel slot keeps the content area the same height in every card, so cards
        // with different content still line up.
        var slot = new Grid { Height = 30 };
        // The cast requires content to be a FrameworkElement; any other UIElement throws
        // InvalidCastException here.
        slot.Children.Add(content.Also(c => ((FrameworkElement)c).HorizontalAlignment = HorizontalAlignment.Center));
        return B.Stretch(B.Box(B.VStack(10,
            B.Centered(B.Text(title, 12, B.Medium, Theme.Secondary)),
            slot
        ), Theme.Primary(0.05), 12, Theme.Primary(0.08), 1, new Thickness(0, 14, 0, 14)));
    }
}

internal sealed class FontAppsCard : Grid
{
    /// <summary>
    /// Pairs of executable name and display title. List order sets display priority, because only
    /// the first six found are shown.
    /// </summary>
    private static readonly (string exe, string title)[] Apps =
    {
        ("WINWORD.EXE", "Word"), ("POWERPNT.EXE", "PowerPoint"), ("notepad.exe", "Not Defteri"),
        ("OUTLOOK.EXE", "Outlook"), ("EXCEL.EXE", "Excel"), ("ONENOTE.EXE", "OneNote"),
        ("InDesign.exe", "InDesign"), ("Illustrator.exe", "Illustrator"), ("Photoshop.exe", "Photoshop"),
        ("Publisher.exe", "Affinity Publisher"), ("Scrivener.exe", "Scrivener"),
        ("soffice.exe", "LibreOffice"), ("DesktopEditors.exe", "ONLYOFFICE"), ("wps.exe", "WPS Office"),
    };

    public FontAppsCard()
    {
        var appIcons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18, HorizontalAlignment = HorizontalAlignment.Center };
        // The query is lazy, so Find stops being called once six apps are found and later entries
        // are never probed.
        var found = Apps.Select(a => (a.title, path: Find(a.exe))).Where(a => a.path != null).Take(6).ToList();
        foreach (var (title, path) in found)
        {
            var icon = new Microsoft.UI.Xaml.Controls.Image { Width = 40, Height = 40, Source = IconLoader.Load(path!, 48) };
            appIcons.Children.Add(B.Width(B.VStack(4, B.Centered(icon), B.Ellipsis(B.Centered(B.Text(title, 11, null, Theme.Secondary)))), 70));
        }
        Children.Add(B.Box(B.VStack(12,
            B.VStack(3,
                B.Center(B.Text("Yazı tipini e-Kalem yapın", 14, B.Semibold)),
                B.Wrap(B.Center(B.Text($"Bu uygulamalarda yazı tipi listesinden {OttomanFontFamilyInfo.Title(OttomanFontFamily.Duz)} ya da {OttomanFontFamilyInfo.Accusative(OttomanFontFamily.Arabi)} seçin.", 13, null, Theme.Secondary)))
            ),
            found.Count > 0 ? appIcons : null,
            B.Wrap(B.Center(B.Text("WhatsApp ve tarayıcılardaki mesaj kutularında yazı tipi seçilemez; metin sistem fontuyla görünür.", 12, null, Theme.Tertiary)))
        ), Theme.Primary(0.05), 12, Theme.Primary(0.08), 1, new Thickness(16)));
    }

    private static string? Find(string exe)
    {
        // Current-user registrations are checked before machine-wide ones, so a per-user path
        // wins.
        foreach (var hive in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
        {
            using var key = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
            // The App Paths default value may be quoted, so quotes are trimmed before the
            // existence check and again for the result; a missing key makes the pattern fail and
            // the loop moves on.
            if (key?.GetValue(null) is string p && File.Exists(p.Trim('"'))) return p.Trim('"');
        }
        // Executables with no App Paths entry are still found if they sit in the system directory.
        var fallback = Path.Combine(Environment.SystemDirectory, exe);
        return File.Exists(fallback) ? fallback : null;
    }
}
