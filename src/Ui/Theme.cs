/*
 * Resolves the app's light, dark or system appearance and derives the color tokens and brushes
 * from it. Appearance reads a debug override first, then the stored setting. IsDark turns System
 * into the OS background brightness, so the theme-dependent colors are recomputed on every read.
 * Brushes are created anew per access, so UI built earlier keeps its old colors until it reads
 * them again. Changed is raised only through NotifyChanged.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using OsmanlicaKlavye.Core;
using Windows.UI.ViewManagement;
namespace OsmanlicaKlavye.Ui;

/// <summary>Uygulama görünüm tercihi — sistem, açık ya da koyu. Hata ayıklama
/// argümanıyla geçici olarak başka görünüm verilebilir; ayar dosyasına yazılmaz.</summary>
public static class Theme {
    public static event System.Action Changed;

    /// <summary>
    /// A debug theme, when set, wins over the stored setting; unknown strings and a missing setting
    /// both resolve to System.
    /// </summary>
    public static AppAppearance Appearance {
        get => (DebugArgs.Theme ?? Settings.Get<string>(Keys.Appearance, "system")) switch {
            "light" => AppAppearance.Light,
            "dark" => AppAppearance.Dark,
            _ => AppAppearance.System,
        };
        set => SetAppearance(value);
    }

    /// <summary>
    /// Clearing the debug override first makes the newly stored value the one Appearance returns;
    /// nothing here raises Changed, so callers invoke NotifyChanged themselves.
    /// </summary>
    private static void SetAppearance(AppAppearance value) {
        DebugArgs.Theme = null;
        Settings.Set(Keys.Appearance, value switch { AppAppearance.Light => "light",
            AppAppearance.Dark => "dark", _ => "system" });
    }

    public static string Title(this AppAppearance a) =>
        a switch { AppAppearance.Light => "Açık", AppAppearance.Dark => "Koyu", _ => "Sistem" };

    /// <summary>
    /// System maps to ElementTheme.Default so elements follow the inherited or OS theme instead of
    /// a fixed one.
    /// </summary>
    public static ElementTheme Requested => Appearance switch {
        AppAppearance.Light => ElementTheme.Light,
        AppAppearance.Dark => ElementTheme.Dark,
        _ => ElementTheme.Default };

    /// <summary>
    /// Dark is judged by the red channel of the OS background color alone, below 128 out of 255.
    /// </summary>
    public static bool SystemIsDark => UiSettings.GetColorValue(UIColorType.Background).R < 128;

    public static bool IsDark => Appearance switch {
        AppAppearance.Light => false, AppAppearance.Dark => true, _ => SystemIsDark };

    public static void NotifyChanged() => Changed?.Invoke();

    /// <summary>
    /// Components are fractions from 0 to 1 scaled to bytes, with alpha passed first to FromArgb;
    /// for example, 0.5 becomes Math.Round(127.5), which rounds to even, giving 128.
    /// </summary>
    public static Windows.UI.Color Rgb(double r, double g, double b, double a = 1)
        => Windows.UI.Color.FromArgb((byte)Math.Round(a * 255), (byte)Math.Round(r * 255),
            (byte)Math.Round(g * 255), (byte)Math.Round(b * 255));

    public static Windows.UI.Color White(double w, double a = 1) => Rgb(w, w, w, a);

    /// <summary>
    /// Scales the existing alpha rather than replacing it: SecondaryColor's 158 times 0.5 gives 79.
    /// </summary>
    public static Windows.UI.Color WithAlpha(this Windows.UI.Color c, double a)
        => Windows.UI.Color.FromArgb((byte)Math.Round(a * c.A), c.R, c.G, c.B);

    // --- Renk belirteçleri ---

    public static Windows.UI.Color GoldColor
        => IsDark ? Windows.UI.Color.FromArgb(255, 217, 180, 90) : Windows.UI.Color.FromArgb(255, 140, 99, 20);
    public static Windows.UI.Color OnGoldColor
        => IsDark ? Windows.UI.Color.FromArgb(199, 0, 0, 0) : Colors.White;
    public static Windows.UI.Color WritingSurfaceColor
        => IsDark ? Windows.UI.Color.FromArgb(0x38, 0, 0, 0) : Colors.White;
    public static Windows.UI.Color PrimaryColor => IsDark ? Colors.White : Windows.UI.Color.FromArgb(255, 0, 0, 0);
    public static Windows.UI.Color TextColor => IsDark ? Colors.White : Windows.UI.Color.FromArgb(228, 0, 0, 0);
    public static Windows.UI.Color SecondaryColor => IsDark
        ? Windows.UI.Color.FromArgb(158, 255, 255, 255) : Windows.UI.Color.FromArgb(158, 0, 0, 0);
    public static Windows.UI.Color TertiaryColor => IsDark
        ? Windows.UI.Color.FromArgb(92, 255, 255, 255) : Windows.UI.Color.FromArgb(92, 0, 0, 0);
    /// <summary>
    /// If the OS reports a fully transparent accent, a fixed opaque color is used instead;
    /// AccentFillColor has no such fallback.
    /// </summary>
    public static Windows.UI.Color AccentColor
        => UiSettings.GetColorValue(IsDark ? UIColorType.AccentLight2 : UIColorType.AccentDark1)
           is { A: > 0 } c ? c : Windows.UI.Color.FromArgb(255, 0, 120, 212);
    public static Windows.UI.Color AccentFillColor
        => UiSettings.GetColorValue(IsDark ? UIColorType.AccentLight2 : UIColorType.Accent);
    public static Windows.UI.Color Green => IsDark ? Rgb(0.19, 0.82, 0.35) : Rgb(0.16, 0.65, 0.27);
    public static Windows.UI.Color Orange => IsDark ? Rgb(1.0, 0.62, 0.04) : Rgb(0.96, 0.55, 0.0);
    public static Windows.UI.Color Red => IsDark ? Rgb(1.0, 0.27, 0.23) : Rgb(0.9, 0.2, 0.17);
    public static Windows.UI.Color WindowBackground => IsDark ? Rgb(0.125, 0.125, 0.125) : Rgb(0.953, 0.953, 0.953);

    // --- Fırçalar ---

    public static SolidColorBrush Brush(Windows.UI.Color c) => new(c);
    /// <summary>
    /// Each brush member returns a fresh brush built from the current theme colors.
    /// </summary>
    public static SolidColorBrush Primary(double opacity) => new(PrimaryColor.WithAlpha(opacity));
    public static SolidColorBrush Text => new(TextColor);
    public static SolidColorBrush Secondary => new(SecondaryColor);
    public static SolidColorBrush Tertiary => new(TertiaryColor);
    public static SolidColorBrush Gold => new(GoldColor);
    public static SolidColorBrush GoldA(double a) => new(GoldColor.WithAlpha(a));
    public static SolidColorBrush OnGold => new(OnGoldColor);
    /// <summary>Sistem vurgu rengi.</summary>
    public static SolidColorBrush Accent => new(AccentColor);
    public static SolidColorBrush AccentA(double a) => new(AccentColor.WithAlpha(a));
    public static SolidColorBrush WritingSurface => new(WritingSurfaceColor);
    public static SolidColorBrush Clear => new(Colors.Transparent);

    /// <summary>
    /// Shared instance queried on each read for the OS background and accent colors.
    /// </summary>
    private static readonly Windows.UI.ViewManagement.UISettings UiSettings = new();
}
