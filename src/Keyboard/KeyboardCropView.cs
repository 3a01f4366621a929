using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace OsmanlicaKlavye.Keyboard;

/// <summary>
/// Ekrandaki klavyenin verilen yere sığacak kadar ölçeklenmiş hâli: bütünü ya da verilen tuşların
/// çevresinden kesilmiş widthU × heightU tuş birimlik bir pencere.
/// </summary>
public sealed class KeyboardCropView : Grid
{
    private KeyboardCropView(FrameworkElement content)
    {
        Children.Add(new Viewbox { Child = content, Stretch = Stretch.Uniform });
    }

    /// <summary>Bütün klavye, kasasıyla.</summary>
    public static KeyboardCropView Whole(KeyboardModel model) => new(new KeyboardView(model));

    public KeyboardCropView(KeyboardModel model, IEnumerable<ushort> keys, double widthU, double heightU)
        : this(Crop(new KeyboardView(model, showsDeck: false), keys, widthU, heightU)) { }

    /// <summary>
    /// Pencere tuşların kapladığı alanın ortasına yerleşir ve klavyenin dışına taşmaz.
    /// </summary>
    private static Canvas Crop(KeyboardView view, IEnumerable<ushort> keys, double widthU, double heightU)
    {
        var wanted = keys.ToHashSet();
        double u = KeyboardView.U;
        // The caps as KeyboardView laid them out on its canvas, in key units.
        var rects = ((Canvas)view.Children[0]).Children.OfType<KeyCapView>().Where(c => wanted.Contains(c.Spec.Code))
            .Select(c => new Rect(Canvas.GetLeft(c) / u, Canvas.GetTop(c) / u, c.Width / u, c.Height / u)).ToList();
        double left = 0, top = 0;
        if (rects.Count > 0)
        {
            double cx = (rects.Min(r => r.Left) + rects.Max(r => r.Right)) / 2;
            double cy = (rects.Min(r => r.Top) + rects.Max(r => r.Bottom)) / 2;
            left = Math.Clamp(cx - widthU / 2, 0, Math.Max(0, PcKeyboard.WidthU - widthU));
            top = Math.Clamp(cy - heightU / 2, 0, Math.Max(0, PcKeyboard.HeightU - heightU));
        }
        Canvas.SetLeft(view, -left * u);
        Canvas.SetTop(view, -top * u);
        return new Canvas
        {
            Width = widthU * u, Height = heightU * u,
            Clip = new RectangleGeometry { Rect = new Rect(0, 0, widthU * u, heightU * u) },
            Children = { view },
        };
    }
}
