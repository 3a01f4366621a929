using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
namespace OsmanlicaKlavye.Ui;
// Arranges its children in a vertical, centered, contiguous group - several heights stacked with a fixed gap.
// Every child but the last gets its natural height; the last is a keyboard kept in a workable band. Because the
// heights ADD UP and the group is then centered, whatever space remains is split evenly above and below rather than
// left hanging at the bottom; on screens left with less space than the chrome needs the keyboard is squeezed instead.
public sealed class CenteredGroup : Panel
{
    public double Spacing { get; set; } = 14;
    public double KeyboardMin { get; set; } = 200;
    public double KeyboardMax { get; set; } = 440;
    public double KeyboardFloor { get; set; } = 130;
    private readonly Dictionary<UIElement, double> heights = new();
    private double groupHeight;
    protected override Size MeasureOverride(Size available)
    {
        // Fixed fallbacks stand in when the available size is unbounded, so the keyboard band can
        // still be worked out.
        double width = double.IsInfinity(available.Width) ? 800 : available.Width;
        double height = double.IsInfinity(available.Height) ? 900 : available.Height;
        heights.Clear();
        int count = Children.Count, shown = 0;
        double sum = 0, maxWidth = 0;
        // Only children before the last are stacked at natural height; the last child is always
        // taken as the keyboard.
        for (int i = 0; i < count - 1; i++)
        {
            var child = Children[i];
            child.Measure(new Size(width, double.PositiveInfinity));
            // Collapsed children still get measured but take no height and no gap.
            if (child.Visibility == Visibility.Collapsed) continue;
            heights[child] = child.DesiredSize.Height;
            sum += child.DesiredSize.Height; maxWidth = Math.Max(maxWidth, child.DesiredSize.Width); shown++;
        }
        if (count > 0)
        {
            var keyboard = Children[count - 1];
            // The band is 45% of the height, held within KeyboardMin..KeyboardMax: with 700
            // available it is 315, with 1200 it is 440.
            double band = Math.Min(KeyboardMax, Math.Max(KeyboardMin, height * 0.45));
            // The room left after the other children and their gaps, but never below
            // KeyboardFloor, so on short screens the keyboard may push past the edge.
            double space = Math.Max(KeyboardFloor, height - sum - Spacing * shown);
            keyboard.Measure(new Size(width, Math.Min(band, space)));
            if (keyboard.Visibility != Visibility.Collapsed)
            { heights[keyboard] = keyboard.DesiredSize.Height; sum += keyboard.DesiredSize.Height; maxWidth = Math.Max(maxWidth, keyboard.DesiredSize.Width); shown++; }
        }
        groupHeight = sum + Spacing * Math.Max(0, shown - 1);
        return new(double.IsInfinity(available.Width) ? maxWidth : width,
            double.IsInfinity(available.Height) ? groupHeight : Math.Min(groupHeight, height));
    }
    protected override Size ArrangeOverride(Size final)
    {
        // Centering the summed group splits leftover space evenly above and below; if the group is
        // too tall it starts at the top.
        double y = Math.Max(0, (final.Height - groupHeight) / 2);
        foreach (var child in Children)
        {
            // Children left out of the measured heights (collapsed ones) are given an empty rect,
            // so they leave no gap behind.
            if (!heights.TryGetValue(child, out double height)) { child.Arrange(new Rect(0, 0, 0, 0)); continue; }
            child.Arrange(new Rect(0, y, final.Width, height));
            y += height + Spacing;
        }
        return final;
    }
}
