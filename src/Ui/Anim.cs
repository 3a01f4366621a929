using System.Numerics;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
namespace OsmanlicaKlavye.Ui;

/// <summary>
/// Animation helpers on the app's Ease curves. Opacity, size and the element's CompositeTransform
/// are animated with storyboards; a new animation of a property takes over from the running one at
/// its current value, and a finished one leaves its end value as the property's own value, so Set
/// and later animations start from what is on screen.
/// </summary>
public static class Anim
{
    /// <summary>
    /// The storyboard currently driving each (target, property).
    /// </summary>
    static readonly ConditionalWeakTable<DependencyObject, Dictionary<string, Storyboard>> Running = new();

    static EasingFunctionBase? Curve(Ease ease) => ease switch
    {
        Ease.InOut => new CubicEase { EasingMode = EasingMode.EaseInOut },
        Ease.Out => new CubicEase { EasingMode = EasingMode.EaseOut },
        Ease.In => new CubicEase { EasingMode = EasingMode.EaseIn },
        _ => null,
    };

    static DependencyProperty? Property(DependencyObject target, string property) => (target, property) switch
    {
        (UIElement, "Opacity") => UIElement.OpacityProperty,
        (FrameworkElement, "Width") => FrameworkElement.WidthProperty,
        (FrameworkElement, "Height") => FrameworkElement.HeightProperty,
        (CompositeTransform, "TranslateX") => CompositeTransform.TranslateXProperty,
        (CompositeTransform, "TranslateY") => CompositeTransform.TranslateYProperty,
        (CompositeTransform, "ScaleX") => CompositeTransform.ScaleXProperty,
        (CompositeTransform, "ScaleY") => CompositeTransform.ScaleYProperty,
        _ => null,
    };

    /// <summary>
    /// Stops the storyboard running on the property; keepCurrent holds the value it had reached.
    /// </summary>
    static void Stop(DependencyObject target, string property, bool keepCurrent)
    {
        if (!Running.TryGetValue(target, out var runs) || !runs.Remove(property, out var storyboard)) return;
        var dp = Property(target, property);
        var current = dp is null ? null : target.GetValue(dp);
        storyboard.Stop();
        if (keepCurrent && dp is not null) target.SetValue(dp, current);
    }

    /// <summary>
    /// Animates a double property from its current value. Width and Height need
    /// enableDependentAnimation. The completion runs only if the animation reaches its end; a later
    /// animation of the same property cancels it, so a fade-out's clean-up never undoes a fade-in.
    /// </summary>
    public static void To(DependencyObject target, string property, double to, double ms, Ease ease,
        double delayMs = 0, Action? completion = null, bool enableDependentAnimation = false)
    {
        Stop(target, property, keepCurrent: true);
        var animation = new DoubleAnimation
        {
            To = to, Duration = TimeSpan.FromMilliseconds(ms), EasingFunction = Curve(ease),
            EnableDependentAnimation = enableDependentAnimation,
        };
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        var storyboard = new Storyboard { BeginTime = TimeSpan.FromMilliseconds(delayMs) };
        storyboard.Children.Add(animation);
        var runs = Running.GetOrCreateValue(target);
        runs[property] = storyboard;
        storyboard.Completed += (_, _) =>
        {
            // Only the storyboard still in charge hands its end value over to the property.
            if (runs.TryGetValue(property, out var current) && current == storyboard)
            {
                runs.Remove(property);
                storyboard.Stop();
                if (Property(target, property) is { } dp) target.SetValue(dp, to);
            }
            completion?.Invoke();
        };
        storyboard.Begin();
    }

    public static void Fade(UIElement e, double opacity, double ms = 200, Ease ease = Ease.InOut, double delayMs = 0,
        Action? completion = null) => To(e, "Opacity", opacity, ms, ease, delayMs, completion);

    /// <summary>
    /// The element's CompositeTransform, created (pivoting on the centre) when it has none.
    /// </summary>
    public static CompositeTransform Transform(UIElement e)
    {
        if (e.RenderTransform is CompositeTransform transform) return transform;
        transform = new CompositeTransform();
        e.RenderTransform = transform;
        e.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        return transform;
    }

    /// <summary>
    /// Sets offset, scale and opacity at once, ending any animation of them; null leaves a value as
    /// it is.
    /// </summary>
    public static void Set(UIElement e, double? offsetX = null, double? offsetY = null, double? scale = null, double? opacity = null)
    {
        void Put(DependencyObject target, string property, double? value)
        {
            if (value is not { } v) return;
            Stop(target, property, keepCurrent: false);
            target.SetValue(Property(target, property)!, v);
        }
        var transform = Transform(e);
        Put(transform, "TranslateX", offsetX);
        Put(transform, "TranslateY", offsetY);
        Put(transform, "ScaleX", scale);
        Put(transform, "ScaleY", scale);
        Put(e, "Opacity", opacity);
    }

    public static void Move(UIElement e, double offsetX = 0, double offsetY = 0, double ms = 250, Ease ease = Ease.InOut)
    {
        var transform = Transform(e);
        To(transform, "TranslateX", offsetX, ms, ease);
        To(transform, "TranslateY", offsetY, ms, ease);
    }

    public static void Scale(UIElement e, double scale, double ms = 250, Ease ease = Ease.InOut)
    {
        var transform = Transform(e);
        To(transform, "ScaleX", scale, ms, ease);
        To(transform, "ScaleY", scale, ms, ease);
    }

    /// <summary>
    /// Springs the composition visual's scale to the value; period is in seconds and damping below
    /// 1 overshoots. Callers set the visual's CenterPoint (and starting Scale) first.
    /// </summary>
    public static void SpringScale(UIElement e, double scale, double period, double damping, double delayMs = 0)
    {
        var visual = ElementCompositionPreview.GetElementVisual(e);
        var spring = visual.Compositor.CreateSpringVector3Animation();
        spring.FinalValue = new Vector3((float)scale, (float)scale, 1);
        spring.Period = TimeSpan.FromSeconds(period);
        spring.DampingRatio = (float)damping;
        spring.DelayTime = TimeSpan.FromMilliseconds(delayMs);
        visual.StartAnimation("Scale", spring);
    }

    /// <summary>
    /// A short horizontal shake for a rejected input, ending where it started.
    /// </summary>
    public static void Shake(UIElement e)
    {
        var transform = Transform(e);
        Stop(transform, "TranslateX", keepCurrent: false);
        var frames = new DoubleAnimationUsingKeyFrames();
        double[] offsets = [0, -8, 8, -6, 6, -3, 3, 0];
        for (int i = 0; i < offsets.Length; i++)
            frames.KeyFrames.Add(new LinearDoubleKeyFrame { Value = offsets[i], KeyTime = TimeSpan.FromMilliseconds(i * 50) });
        Storyboard.SetTarget(frames, transform);
        Storyboard.SetTargetProperty(frames, "TranslateX");
        var storyboard = new Storyboard();
        storyboard.Children.Add(frames);
        storyboard.Completed += (_, _) => storyboard.Stop();
        storyboard.Begin();
    }
}
