using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
namespace OsmanlicaKlavye.Ui;

/// <summary>
/// Holds one view and replaces it with the next through a transition. During the transition the
/// outgoing view stays underneath, ignores input and leaves the tree when its fade ends.
/// </summary>
public sealed class TransitionHost : Grid
{
    public enum Kind { Opacity, MoveLeading, ScaleFade }

    private UIElement? current;

    /// <summary>
    /// Without animated (or switchFace) the view is swapped at once, as on a first show.
    /// switchFace cross-fades to the new face the way animated does, for callers that only swap
    /// what a fixed place shows. Opacity cross-fades; MoveLeading slides the new view in from the
    /// leading side while the old one leaves towards the trailing side; ScaleFade grows the new
    /// view from slightly smaller as it fades in.
    /// </summary>
    public void Show(UIElement view, Kind kind = Kind.Opacity, double ms = 200, Ease ease = Ease.InOut,
        bool animated = false, bool switchFace = false)
    {
        var old = current;
        current = view;
        if (old == view) return;
        // A view shown again while it is still fading out is taken back from its old place.
        Children.Remove(view);
        if (old is null || !(animated || switchFace))
        {
            Children.Clear();
            Children.Add(view);
            return;
        }
        view.IsHitTestVisible = true;
        Children.Add(view);
        old.IsHitTestVisible = false;
        // The offset is a short slide, not the full width, so the pages need no clipping.
        const double slide = 60;
        switch (kind)
        {
            case Kind.MoveLeading:
                Anim.Set(view, offsetX: -slide, opacity: 0);
                Anim.Move(view, 0, 0, ms, ease);
                Anim.Move(old, slide, 0, ms, ease);
                break;
            case Kind.ScaleFade:
                Anim.Set(view, scale: 0.96, opacity: 0);
                Anim.Scale(view, 1, ms, ease);
                break;
            default:
                Anim.Set(view, opacity: 0);
                break;
        }
        Anim.Fade(view, 1, ms, ease);
        Anim.Fade(old, 0, ms, ease, 0, () =>
        {
            Children.Remove(old);
            // The view is left as it was handed in, in case it is shown again later.
            Anim.Set(old, offsetX: 0, opacity: 1);
            old.IsHitTestVisible = true;
        });
    }
}
