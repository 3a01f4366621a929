/*
 * Shows its content through a fading mask. The content sits in a grid inside a wrapper, and a
 * composition surface captures that grid's visual. The captured image is drawn on a sprite in a
 * top overlay, masked by a gradient or a generated alpha image. The wrapper is made invisible, so
 * only the faded copy is seen. Setup runs once on Loaded, and Resize keeps the sprite and surface
 * the size of the host.
 */
using System.Numerics;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Windows.Storage.Streams;
namespace OsmanlicaKlavye.Ui;
public sealed class FadeHost : Grid
{
    /// <summary>
    /// Setup sets this wrapper's visual to opacity 0, hiding the unmasked original while the source
    /// grid it holds is still captured.
    /// </summary>
    private readonly Border wrapper = new();
    private readonly Grid source = new();
    /// <summary>
    /// Not hit-testable, so pointer input passes through the faded copy to the real content below
    /// it.
    /// </summary>
    private readonly Grid overlay = new() { IsHitTestVisible = false };
    /// <summary>
    /// Stops as (position, alpha) pairs along one axis. An empty array means no fade along that
    /// axis.
    /// </summary>
    private readonly (float Position, float Alpha)[] horizontal, vertical;
    private SpriteVisual? sprite; private CompositionVisualSurface? surface;
    public FadeHost(UIElement content, (double, double)[] horizontal, (double, double)[]? vertical = null)
    { this.horizontal = horizontal.Select(s => ((float)s.Item1, (float)s.Item2)).ToArray();
      this.vertical = (vertical ?? []).Select(s => ((float)s.Item1, (float)s.Item2)).ToArray(); source.Children.Add(content); wrapper.Child = source; Children.Add(wrapper); Children.Add(overlay); Loaded += (_, _) => Setup(); SizeChanged += (_, _) => Resize(); }
    /// <summary>
    /// Builds four stops that ramp alpha from 0 up to 1 over the first and last edge fraction. For
    /// edge 0.1 this gives [(0,0),(0.1,1),(0.9,1),(1,0)]. A disabled side keeps alpha 1 at its end.
    /// </summary>
    public static (double, double)[] Edges(double edge, bool start = true, bool end = true) =>
        [(0, start ? 0 : 1), (start ? edge : 0, 1), (end ? 1 - edge : 1, 1), (1, end ? 0 : 1)];
    private void Setup()
    { if (sprite is not null) return; var sourceVisual = ElementCompositionPreview.GetElementVisual(source); var c = sourceVisual.Compositor;
      surface = c.CreateVisualSurface(); surface.SourceVisual = sourceVisual;
      // Stretch None anchored at the top-left draws the captured content at its own size, lined up
      // with the original.
      var surfaceBrush = c.CreateSurfaceBrush(surface); surfaceBrush.Stretch = CompositionStretch.None; surfaceBrush.HorizontalAlignmentRatio = 0; surfaceBrush.VerticalAlignmentRatio = 0;
      // A single axis is served by a linear gradient. When both axes have stops, one gradient
      // cannot multiply them, so a bitmap mask is generated and stretched to fit.
      CompositionBrush mask; if (vertical.Length == 0) mask = Gradient(c, horizontal, new Vector2(1, 0)); else if (horizontal.Length == 0) mask = Gradient(c, vertical, new Vector2(0, 1));
      else { var bitmap = LoadedImageSurface.StartLoadFromStream(MaskImage(horizontal, vertical)); var image = c.CreateSurfaceBrush(bitmap); image.Stretch = CompositionStretch.Fill; mask = image; }
      var m = c.CreateMaskBrush(); m.Source = surfaceBrush; m.Mask = mask; sprite = c.CreateSpriteVisual(); sprite.Brush = m; ElementCompositionPreview.SetElementChildVisual(overlay, sprite);
      ElementCompositionPreview.GetElementVisual(wrapper).Opacity = 0; Resize(); }
    private static CompositionLinearGradientBrush Gradient(Compositor compositor, (float Position, float Alpha)[] stops, Vector2 end)
    { var b = compositor.CreateLinearGradientBrush(); b.StartPoint = System.Numerics.Vector2.Zero; b.EndPoint = end;
      // Only alpha matters to the mask, so each stop is black with its alpha scaled to a byte, and
      // its position is clamped into 0..1.
      foreach (var stop in stops) b.ColorStops.Add(compositor.CreateColorGradientStop(Math.Clamp(stop.Position, 0, 1), Windows.UI.Color.FromArgb((byte)Math.Round(stop.Alpha * 255), 0, 0, 0)));
      return b; }
    /// <summary>
    /// Interpolates alpha linearly between the stops around t, holding the end values outside them.
    /// With stops (0,0) and (0.1,1), t=0.05 gives 0.5. Two stops at the same position take the
    /// later alpha. At least one stop is required.
    /// </summary>
    private static float Sample((float Position, float Alpha)[] stops, float t)
    { if (t <= stops[0].Position) return stops[0].Alpha; for (int i = 1; i < stops.Length; i++)
      { var a = stops[i - 1]; var b = stops[i]; if (t <= b.Position) return b.Position - a.Position < 0.000001f ? b.Alpha : a.Alpha + (b.Alpha - a.Alpha) * (t - a.Position) / (b.Position - a.Position); }
      return stops[^1].Alpha; }
    private static IRandomAccessStream MaskImage((float Position, float Alpha)[] h, (float Position, float Alpha)[] v)
    { const int width = 512, height = 256; using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb); var data = bitmap.LockBits(new(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat); var row = new byte[width * 4];
      // Each pixel's alpha is the vertical sample times the horizontal sample, taken at pixel
      // centres. RGB stays zero. A pixel at vertical 0.5 and horizontal 1 gets alpha 128.
      for (int y = 0; y < height; y++) { float vertical = Sample(v, (y + 0.5f) / height); for (int x = 0; x < width; x++) row[x * 4 + 3] = (byte)Math.Round(255 * vertical * Sample(h, (x + 0.5f) / width)); Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length); }
      bitmap.UnlockBits(data); var stream = new MemoryStream(); bitmap.Save(stream, ImageFormat.Png); stream.Position = 0; return stream.AsRandomAccessStream(); }
    /// <summary>
    /// The surface source size and the sprite size both track the host's actual size, so the
    /// capture and its mask cover the whole control.
    /// </summary>
    private void Resize() { if (sprite is null || surface is null) return; var size = new System.Numerics.Vector2((float)ActualWidth, (float)ActualHeight); sprite.Size = size; surface.SourceSize = size; }
}
