/*
 * Draws an on-screen PC keyboard as a Grid holding one Canvas: an optional rounded deck, a
 * recessed well frame, then one KeyCapView per key, laid out row by row from PcKeyboard's specs in
 * key units scaled by U pixels. Each cap is stored by its scan code so Refresh can push legend,
 * pressed state, tint, selection, caps lock and optional finger color from the KeyboardModel into
 * it. Refresh runs once on construction, whenever Selected is set, and on model.Changed while the
 * view is loaded. Taps are reported through OnTap with the key's code.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using OsmanlicaKlavye.Training;
using OsmanlicaKlavye.Ui;
using Windows.Foundation;
using Windows.UI;
using UI = Microsoft.UI.Xaml;

namespace OsmanlicaKlavye.Keyboard;

public sealed class KeyboardView : UI.Controls.Grid
{
    /// <summary>
    /// Pixels per key unit; every PcKeyboard measure is multiplied by it, so a 1.5-unit key slot
    /// spans 90 px.
    /// </summary>
    public const double U = 60.0;

    private readonly KeyboardModel model;
    private readonly bool showsDeck;
    /// <summary>
    /// Cap views keyed by scan code; a later cap with the same code overwrites the entry, so only
    /// that one is refreshed.
    /// </summary>
    private readonly Dictionary<ushort, KeyCapView> caps = new();

    private ushort? selected;
    public ushort? Selected { get => selected; set { selected = value; Refresh(); } }
    public Action<ushort>? OnTap;

    public KeyboardView(KeyboardModel model, bool showsDeck = true)
    {
        this.model = model;
        this.showsDeck = showsDeck;
        Width = PcKeyboard.WidthU * U;
        Height = PcKeyboard.HeightU * U;
        Build();
        Refresh();
        // Subscribing on Loaded and unsubscribing on Unloaded stops the model from holding this
        // view after it leaves the tree; the Refresh here picks up changes made while unloaded.
        Loaded += (_, _) => { model.Changed += Refresh; Refresh(); };
        Unloaded += (_, _) => model.Changed -= Refresh;
    }

    private void Build()
    {
        var canvas = new Canvas { Width = Width, Height = Height };
        var dark = Theme.IsDark;

        if (showsDeck)
        {
            var deck = new Border
            {
                Width = Width,
                Height = Height,
                CornerRadius = new CornerRadius(33),
                Background = B.Vertical(
                    dark ? Theme.White(0.25) : Theme.White(0.89),
                    dark ? Theme.White(0.17) : Theme.White(0.78)),
                BorderBrush = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(0, 0.5),
                    GradientStops =
                    {
                        new GradientStop { Color = Theme.White(1, dark ? 0.18 : 0.7), Offset = 0 },
                        new GradientStop { Color = Colors.Transparent, Offset = 1 },
                    },
                },
                BorderThickness = new Thickness(1),
            };
            canvas.Children.Add(deck);
        }

        var well = PcKeyboard.WellRect;
        var frame = new Border
        {
            Width = well.Width * U,
            Height = well.Height * U,
            CornerRadius = new CornerRadius(19.2),
            Background = new SolidColorBrush(Theme.White(0.035)),
            BorderBrush = new SolidColorBrush(Theme.White(0, 0.6)),
            BorderThickness = new Thickness(1),
        };
        Canvas.SetLeft(frame, well.X * U);
        Canvas.SetTop(frame, well.Y * U);
        canvas.Children.Add(frame);

        for (int row = 0; row < PcKeyboard.Rows.Length; row++)
        {
            // x advances by each spec's width, so keys in a row sit edge to edge in units before
            // the gap is trimmed.
            double x = PcKeyboard.Origin;
            double y = PcKeyboard.RowTop(row);
            double h = PcKeyboard.RowHeight(row);
            foreach (var spec in PcKeyboard.Rows[row])
            {
                switch (spec.Kind)
                {
                    case KeyKind.ReturnISO:
                        AddCap(canvas, spec, x, y, 1.5, 2, iso: true);
                        break;
                    // Code 0xE048 fills one slot but is drawn as two half-height arrow caps, the
                    // second given code 0xE050 and placed 0.5 units lower; x still advances only
                    // by the first spec's width.
                    case var _ when spec.Code == 0xE048:
                        AddCap(canvas, spec with { Kind = KeyKind.Arrow }, x, y, 1, 0.5);
                        AddCap(canvas, new KeySpec(0xE050, 1, KeyKind.Arrow), x, y + 0.5, 1, 0.5);
                        break;
                    case KeyKind.Arrow:
                        // Other arrow keys occupy only the lower half of the row.
                        AddCap(canvas, spec, x, y + 0.5, spec.Width, 0.5);
                        break;
                    default:
                        AddCap(canvas, spec, x, y, spec.Width, h);
                        break;
                }
                x += spec.Width;
            }
        }

        Children.Add(canvas);
    }

    private void AddCap(Canvas canvas, KeySpec spec, double x, double y,
        double w, double h, bool iso = false)
    {
        // The gap is trimmed from each cap and split evenly on both sides, e.g. a 1-unit key at
        // x=2 becomes (1-0.14)*60 = 51.6 px wide with its left edge at (2+0.07)*60 = 124.2 px.
        const double GAP = 0.14, ARROW_GAP = 0.098;
        double gap = spec.Kind == KeyKind.Arrow ? ARROW_GAP : GAP;

        // ISO return caps skip the gap and fill the whole box they are given.
        var cap = new KeyCapView(spec, iso,
            width: iso ? w * U : (w - gap) * U,
            height: iso ? h * U : (h - gap) * U);
        double cx = iso ? x * U : (x + gap / 2) * U;
        double cy = iso ? y * U : (y + gap / 2) * U;
        Canvas.SetLeft(cap, cx);
        Canvas.SetTop(cap, cy);
        cap.Tapped += (_, _) => OnTap?.Invoke(spec.Code);
        canvas.Children.Add(cap);
        caps[spec.Code] = cap;
    }

    private void Refresh()
    {
        foreach (var (code, cap) in caps)
        {
            Color? tint = null;
            // A finger color is used only when the model asks for it, the key is not a function
            // key, and Fingers maps the code.
            if (model.ShowsFingers && cap.Spec.Kind != KeyKind.Function &&
                Fingers.Of(code) is { } f)
                tint = Fingers.ColorOf(f);

            // A code with no entry leaves legend at its default value.
            model.Legends.TryGetValue(code, out var legend);
            cap.Update(
                legend,
                down: model.IsDown(code),
                tint: model.Tint(code),
                selected: selected is { } s && s == code,
                capsLockOn: model.CapsLockOn,
                fingerTint: tint);
        }
    }

    /// <summary>
    /// Maps feedback kinds to colors; any other value falls back to the theme's accent fill.
    /// </summary>
    public static Windows.UI.Color TintColor(KeyTint tint) => tint switch
    {
        KeyTint.Good => Theme.Rgb(0.19, 0.82, 0.35),
        KeyTint.Wrong => Theme.Rgb(1.0, 0.42, 0.2),
        KeyTint.Shortcut => Theme.Rgb(1.0, 0.78, 0.2),
        _ => Theme.AccentFillColor,
    };
}
