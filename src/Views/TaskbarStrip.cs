/*
 * Draws a taskbar mock-up: a gradient bar under a translucent backdrop, with a tray holding a
 * chevron, a language indicator area, network, volume and battery icons, and a clock. The ottoman
 * flag picks the indicator label, and SetOttoman swaps it with a shrink-and-grow animation through
 * Render and Swap. SetHighlighted fades a plate and a ring around the indicator and scales the
 * ring. Light or dark theme and the Windows build number are read once, when the strip is created,
 * and decide colours, spacing and the label text.
 */
using System;
using System.Linq;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Ui;
using System.Numerics;
using Windows.UI;

namespace OsmanlicaKlavye.Views;

/// <summary>
/// Görev çubuğunun önizlemesi: degrade zemin, dil göstergesi (TUR / ARA / ع) ve
/// vurgulanabilir rozet. Vurgulanınca rozet, zemin plakası ve ince bir halkayla öne çıkar.
/// </summary>
public sealed class TaskbarStrip : Grid
{
    private readonly KeyboardLayout layout;
    private readonly Grid languageSlot = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Border highlightRing;
    private readonly Border hoverPlate;
    /// <summary>
    /// Read once at construction, so a later theme change does not recolour an existing strip.
    /// </summary>
    private readonly bool lightBar = !Theme.IsDark;
    /// <summary>
    /// Builds 22000 and above count as Windows 11, which gets the "ع" label and tighter icon
    /// spacing.
    /// </summary>
    private readonly bool win11 = Environment.OSVersion.Version.Build >= 22000;
    private readonly SolidColorBrush ink;
    private bool ottoman;

    public TaskbarStrip(KeyboardLayout layout, bool ottomanSelected, bool highlighted = false)
    {
        this.layout = layout;
        ottoman = ottomanSelected;
        Height = 40;
        CornerRadius = new CornerRadius(8);
        // One brush shared by every label and icon, so text and glyphs always match the bar's
        // contrast.
        ink = new SolidColorBrush(lightBar ? Theme.White(0, 0.9) : Microsoft.UI.Colors.White);

        var top = lightBar ? Theme.Rgb(0.8, 0.86, 0.96) : Theme.Rgb(0.07, 0.13, 0.32);
        var bottom = lightBar ? Theme.Rgb(0.9, 0.88, 0.96) : Theme.Rgb(0.16, 0.2, 0.45);
        // Taskbar arkası
        var backdrop = lightBar ? Theme.Rgb(0.93, 0.94, 0.96, 0.88) : Theme.Rgb(0.11, 0.12, 0.15, 0.9);
        // The layers stack in order: the gradient, then a backdrop with alpha 0.88 or 0.9 so the
        // gradient only tints through, then a 1-pixel highlight line along the top edge.
        var bar = new Grid
        {
            Children =
            {
                new Border { Background = B.Horizontal((top, 0), (bottom, 1)) },
                new Border { Background = new SolidColorBrush(backdrop) },
                new Border { Height = 1, VerticalAlignment = VerticalAlignment.Top, Background = new SolidColorBrush(Theme.White(1, lightBar ? 0.6 : 0.08)) }
            }
        };
        hoverPlate = new Border
        {
            CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(lightBar ? Theme.White(0, 0.06) : Theme.White(1, 0.08)),
            Opacity = 0
        };
        highlightRing = new Border
        {
            CornerRadius = new CornerRadius(6),
            BorderBrush = Theme.Brush(Theme.AccentFillColor),
            BorderThickness = new Thickness(2),
            Opacity = 0
        };
        Anim.Transform(highlightRing);
        // Child order sets the z-order: the plate sits under the label and the ring draws over it.
        var indicatorsArea = new Grid { Height = 36, VerticalAlignment = VerticalAlignment.Center };
        indicatorsArea.Children.Add(hoverPlate);
        indicatorsArea.Children.Add(B.Margin(languageSlot, 9, 0, 9, 0));
        indicatorsArea.Children.Add(highlightRing);

        // The time is captured once, so the clock shows when the strip was built and never ticks;
        // "d.MM.yyyy" leaves the day unpadded but pads the month.
        var now = DateTime.Now;
        var culture = new System.Globalization.CultureInfo("tr-TR");
        var time = B.VAlign(B.VStack(0,
            B.HAlign(B.Text(now.ToString("HH:mm", culture), 12, null, ink), HorizontalAlignment.Right),
            B.HAlign(B.Text(now.ToString("d.MM.yyyy", culture), 12, null, ink), HorizontalAlignment.Right)), VerticalAlignment.Center);
        var icons = B.VAlign(B.HStack(win11 ? 10 : 12,
            B.Icon("wifi", 15, ink), B.Icon("volume", 15, ink), B.Icon("battery", 15, ink)), VerticalAlignment.Center);
        var tray = B.HStack(4,
            B.Margin(B.VAlign(B.Icon("chevron.up", 11, ink), VerticalAlignment.Center), 0, 0, 4, 0),
            indicatorsArea, B.Margin(icons, 8, 0, 14, 0), time);
        tray.HorizontalAlignment = HorizontalAlignment.Right;
        tray.VerticalAlignment = VerticalAlignment.Center;
        tray.Margin = new Thickness(0, 0, 14, 0);
        bar.Children.Add(tray);
        var fade = new FadeHost(bar, new[] { (0.0, 0.0), (0.35, 1.0), (1.0, 1.0) });
        // The clip is built on Loaded, once the visual exists and has a size; SizeChanged keeps
        // the rounded geometry matching later resizes.
        fade.Loaded += (_, _) =>
        {
            // Köşeler yuvarlatılarak kırpılır; boyut değiştikçe kırpma da güncellenir.
            var root = ElementCompositionPreview.GetElementVisual(fade);
            var geometry = root.Compositor.CreateRoundedRectangleGeometry();
            geometry.CornerRadius = new Vector2(8);
            void Fit() => geometry.Size = new Vector2((float)fade.ActualWidth, (float)fade.ActualHeight);
            Fit();
            fade.SizeChanged += (_, _) => Fit();
            root.Clip = root.Compositor.CreateGeometricClip(geometry);
        };
        Children.Add(fade);
        // The first indicator is placed without animation; SetHighlighted then applies the
        // starting highlight state.
        Render(animated: false);
        SetHighlighted(highlighted);
    }

    private void Render(bool animated)
    {
        // Ottoman on Windows 11 gives "ع" at size 14, Ottoman on older builds gives "ARA" at 12,
        // and otherwise "TUR" at 12.
        var indicator = ottoman
            ? win11 ? Indicator("ع", 14) : Indicator("ARA", 12)
            : Indicator("TUR", 12);
        Swap(languageSlot, indicator, animated);
    }

    /// <summary>
    /// Eski gösterge küçülüp silinerek kaybolur, yenisi küçükten büyüyerek belirir;
    /// geçiş sırasında iki gösterge üst üste biner.
    /// </summary>
    private void Swap(Grid slot, UIElement next, bool animated)
    {
        if (!animated)
        {
            slot.Children.Clear();
            slot.Children.Add(next);
            return;
        }
        // Children is copied to a list because each fade callback later removes its element from
        // that collection. Labels still fading from an earlier swap get the exit animation again.
        foreach (var old in slot.Children.ToList())
        {
            Anim.SpringScale(old, 0.6, 0.3, 0.7);
            Anim.Fade(old, 0, 200, Ease.Out, 0, () => slot.Children.Remove(old));
        }
        // The new label starts hidden so it does not flash at full size before the queued
        // animation starts.
        next.Opacity = 0;
        slot.Children.Add(next);
        // Low priority lets layout run first, so ActualWidth and ActualHeight are set; a 28-wide
        // box scales around x = 14.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            var visual = ElementCompositionPreview.GetElementVisual(next);
            if (next is FrameworkElement element)
                visual.CenterPoint = new Vector3((float)element.ActualWidth / 2, (float)element.ActualHeight / 2, 0);
            visual.Scale = new Vector3(0.6f, 0.6f, 1);
            Anim.SpringScale(next, 1, 0.3, 0.7);
            Anim.Fade(next, 1, 200, Ease.Out);
        });
    }

    private FrameworkElement Indicator(string text, double size)
    {
        // The fixed 28-pixel width gives "TUR", "ARA" and "ع" the same footprint, so the tray does
        // not shift when the label changes.
        var box = new Grid { Width = 28 };
        var label = B.Text(text, size, null, ink);
        label.TextAlignment = TextAlignment.Center;
        label.TextLineBounds = TextLineBounds.Tight;
        label.HorizontalAlignment = HorizontalAlignment.Stretch;
        label.VerticalAlignment = VerticalAlignment.Center;
        box.Children.Add(label);
        return box;
    }

    public void SetOttoman(bool value)
    {
        // Returns early when the value is unchanged, so repeated calls do not restart the swap
        // animation.
        if (ottoman == value) return;
        ottoman = value;
        Render(animated: true);
    }

    public void SetHighlighted(bool on)
    {
        Anim.Fade(hoverPlate, on ? 1 : 0, 250, Ease.Out);
        Anim.Fade(highlightRing, on ? 1 : 0, 250, Ease.Out);
        // Only the ring grows, to 1.08 when on, so it sits slightly outside the plate.
        Anim.Scale(highlightRing, on ? 1.08 : 1.0, 250, Ease.Out);
    }
}
