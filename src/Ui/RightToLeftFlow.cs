/*
 * Packs its children into lines that fill from the right, wrapping to a new line when the next
 * child would overflow the padded width. Measure and arrange both rebuild the lines from the
 * children's desired sizes, so both passes see the same wrapping.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
namespace OsmanlicaKlavye.Ui;
// Lays cells out right‑to‑left with top alignment: each row shares the height of its tallest member and every cell
// is anchored at the row's top edge, so keys and labels stay level even when the cells differ in height.
public sealed class RightToLeftFlow : Panel
{
    public double Spacing { get; set; }
    public double LineSpacing { get; set; }
    public Thickness Padding { get; set; }
    private List<List<(UIElement Element, Size Desired)>> Lines(double width)
    {
        var lines = new List<List<(UIElement, Size)>> { new() };
        double used = 0;
        foreach (UIElement child in Children)
        {
            var desired = child.DesiredSize;
            // A child starts a new line only when the current line already has something in it. A
            // child wider than the whole width sits alone. With width 100, spacing 10 and widths
            // 40, 40, 40, the third needs 90+10+40 = 140 and wraps.
            if (lines[^1].Count > 0 && used + Spacing + desired.Width > width) { lines.Add(new()); used = 0; }
            used += (lines[^1].Count == 0 ? 0 : Spacing) + desired.Width;
            lines[^1].Add((child, desired));
        }
        return lines;
    }
    protected override Size MeasureOverride(Size available)
    {
        // Infinite constraints let each child report its natural size, which the wrapping relies
        // on.
        foreach (UIElement child in Children) child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double width = (double.IsInfinity(available.Width) ? 600 : available.Width) - Padding.Left - Padding.Right;
        // With no children there is one empty line of height 0, so only the padding is returned.
        var heights = Lines(width).Select(l => l.Count == 0 ? 0 : l.Max(x => x.Desired.Height)).ToList();
        return new(width + Padding.Left + Padding.Right, heights.Sum() + LineSpacing * Math.Max(0, heights.Count - 1) + Padding.Top + Padding.Bottom);
    }
    protected override Size ArrangeOverride(Size final)
    {
        double y = Padding.Top, width = final.Width - Padding.Left - Padding.Right;
        foreach (var line in Lines(width))
        {
            double height = line.Count == 0 ? 0 : line.Max(x => x.Desired.Height);
            // Placement starts at the right padding edge and steps left by each width plus
            // spacing.
            double x = final.Width - Padding.Right;
            foreach (var (element, desired) in line)
            {
                x -= desired.Width; element.Arrange(new Rect(x, y, desired.Width, desired.Height)); x -= Spacing;
            }
            y += height + LineSpacing;
        }
        return final;
    }
    /// <summary>
    /// Gives the child's top edge in this panel's coordinates. It is meaningful only after layout
    /// has placed the child.
    /// </summary>
    public double OffsetOf(UIElement child) => child.TransformToVisual(this).TransformPoint(new(0, 0)).Y;
}
