using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using OsmanlicaKlavye.Training;
using OsmanlicaKlavye.Ui;
using OsmanlicaKlavye.Views;
using Windows.Foundation;
using Windows.UI;

namespace OsmanlicaKlavye.Keyboard;

/// <summary>
/// Tek bir tuş: yüzü, Latin ve Osmanlıca etiketleri, basılı/renkli/seçili hâli, Caps Lock ışığı
/// ve F ile J'deki kabartılar.
/// </summary>
public sealed class KeyCapView : Grid
{
    public KeySpec Spec { get; }

    private readonly Border? face;
    private readonly Polygon? isoFace;
    private readonly TextBlock latin = Label(), latinTop = Label(), ottoman = Label();
    private readonly Ellipse? capsLight;

    /// <summary>Harf olmayan tuşların yazıları.</summary>
    private static readonly Dictionary<ushort, string> Names = new()
    {
        [0x01] = "Esc", [0xE053] = "Del", [0x0E] = "⌫", [0x0F] = "Tab", [0x1C] = "↵", [0x3A] = "Caps Lock",
        [0x2A] = "⇧ Shift", [0x36] = "⇧ Shift", [0x1D] = "Ctrl", [0xE01D] = "Ctrl", [0xFF01] = "Fn",
        [0xE05B] = "⊞", [0x38] = "Alt", [0xE038] = "AltGr", [0x39] = "",
        [0xE04B] = "←", [0xE048] = "↑", [0xE050] = "↓", [0xE04D] = "→",
        [0x3B] = "F1", [0x3C] = "F2", [0x3D] = "F3", [0x3E] = "F4", [0x3F] = "F5", [0x40] = "F6",
        [0x41] = "F7", [0x42] = "F8", [0x43] = "F9", [0x44] = "F10", [0x57] = "F11", [0x58] = "F12",
    };

    /// <summary>Tuşlar iki temada da koyu, yazılar açık renktir.</summary>
    private static readonly Color Face = Theme.White(0.16), LatinColor = Theme.White(0.88),
        OttomanColor = Color.FromArgb(255, 217, 180, 90), DarkText = Theme.White(0.08);

    public KeyCapView(KeySpec spec, bool iso, double width, double height)
    {
        Spec = spec;
        Width = width;
        Height = height;
        double radius = Math.Min(7, height * 0.2);

        if (iso)
        {
            // ISO Enter fills its 1.5 × 2 U box; the L shape keeps the usual gap inside it.
            double g = 0.07 * KeyboardView.U, u = KeyboardView.U;
            isoFace = new Polygon
            {
                Points = { new Point(g, g), new Point(width - g, g), new Point(width - g, height - g),
                    new Point(0.25 * u + g, height - g), new Point(0.25 * u + g, u - g), new Point(g, u - g) },
                StrokeLineJoin = PenLineJoin.Round,
            };
            Children.Add(isoFace);
        }
        else
        {
            face = new Border { CornerRadius = new CornerRadius(radius) };
            Children.Add(face);
        }

        // ISO Enter'in yazısı L'nin üst kısmında durur.
        var text = iso
            ? new Grid { Height = 0.86 * KeyboardView.U, VerticalAlignment = VerticalAlignment.Top, Padding = new Thickness(0.07 * KeyboardView.U + 6, 6, 0, 0) }
            : new Grid { Padding = new Thickness(6, 3, 6, 3) };

        bool character = spec.Kind == KeyKind.Character;
        double small = Math.Clamp(height * 0.24, 9, 13);
        latin.FontSize = latinTop.FontSize = small;
        latinTop.VerticalAlignment = VerticalAlignment.Top;
        latin.VerticalAlignment = VerticalAlignment.Bottom;
        ottoman.FontSize = Math.Clamp(height * 0.42, 10, 24);
        ottoman.HorizontalAlignment = HorizontalAlignment.Right;
        ottoman.VerticalAlignment = VerticalAlignment.Center;
        ottoman.FlowDirection = FlowDirection.RightToLeft;
        text.Children.Add(latinTop);
        text.Children.Add(latin);
        text.Children.Add(ottoman);

        if (!character)
        {
            // Harf olmayan tuşların adı ortada (geniş tuşlarda sol altta) durur ve değişmez.
            latin.Text = Names.GetValueOrDefault(spec.Code, "");
            bool wide = spec.Width > 1.4 && spec.Kind != KeyKind.ReturnISO;
            latin.HorizontalAlignment = wide ? HorizontalAlignment.Left : HorizontalAlignment.Center;
            latin.VerticalAlignment = wide ? VerticalAlignment.Bottom : VerticalAlignment.Center;
            latin.FontSize = spec.Kind is KeyKind.Function or KeyKind.Arrow ? Math.Clamp(height * 0.4, 9, 11) : 11;
        }
        Children.Add(text);

        if (spec.Code == 0x3A)
        {
            capsLight = new Ellipse
            {
                Width = 5, Height = 5, Margin = new Thickness(0, 6, 7, 0),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            };
            Children.Add(capsLight);
        }

        // Kabartılar yalnızca temel sıradaki işaret parmağı tuşlarında (F ve J konumu) olur.
        if (Fingers.HomeRow.Contains(spec.Code) && Fingers.Of(spec.Code) is Finger.LeftIndex or Finger.RightIndex)
            Children.Add(new Rectangle
            {
                Width = 10, Height = 2, RadiusX = 1, RadiusY = 1, Margin = new Thickness(0, 0, 0, 5),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
                Fill = new SolidColorBrush(Theme.White(0.55)),
            });
    }

    private static TextBlock Label() => new() { IsHitTestVisible = false, TextLineBounds = TextLineBounds.Tight };

    public void Update(KeyLegend? legend, bool down, KeyTint? tint, bool selected, bool capsLockOn, Color? fingerTint)
    {
        var color = Face;
        if (fingerTint is { } f) color = Mix(color, f, 0.42);
        if (down) color = Mix(color, Colors.White, 0.22);
        if (tint is { } t) color = KeyboardView.TintColor(t);
        var text = tint is null ? LatinColor : DarkText;

        var fill = new SolidColorBrush(color);
        var stroke = new SolidColorBrush(selected ? OttomanColor : Theme.White(1, 0.07));
        double thickness = selected ? 2 : 1;
        if (face is not null)
        {
            face.Background = fill;
            face.BorderBrush = stroke;
            face.BorderThickness = new Thickness(thickness);
        }
        if (isoFace is not null)
        {
            isoFace.Fill = fill;
            isoFace.Stroke = stroke;
            isoFace.StrokeThickness = thickness;
        }

        latin.Foreground = latinTop.Foreground = new SolidColorBrush(text);
        ottoman.Foreground = new SolidColorBrush(tint is null ? OttomanColor : DarkText);
        if (capsLight is not null)
            capsLight.Fill = new SolidColorBrush(capsLockOn ? Theme.Rgb(0.19, 0.82, 0.35) : Theme.White(0.3));

        if (Spec.Kind != KeyKind.Character) return;
        // Shift etiketi varsa üstte, asıl etiket altta; yoksa tek etiket üstte durur.
        latinTop.Text = legend?.LatinTop ?? "";
        latin.Text = legend?.Latin ?? "";
        latin.VerticalAlignment = legend?.LatinTop is null ? VerticalAlignment.Top : VerticalAlignment.Bottom;
        var output = legend?.Ottoman ?? "";
        ottoman.Text = TrainingNames.Displayable(output);
        if (output.Length > 0) ottoman.FontFamily = TrainingNames.Font(output);
    }

    private static Color Mix(Color a, Color b, double t) => Color.FromArgb(255,
        (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
}
