/*
 * Shows the live state of a typing session as three pieces: a progress bar with notches where the
 * plan step changes, a hint line, and a horizontal strip of word units centred on the current one.
 * Each view keeps a TypingSession and reads it only when its Update or Render method is called, so
 * the caller must call these after the session changes. FilledWord draws a unit twice and clips
 * the coloured copy to the typed part. WordStrip keeps a window of FilledWords around
 * session.Index, creating, fading out and moving them as the index advances.
 */
using System.Text;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Training;
using OsmanlicaKlavye.Ui;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using WThickness = Microsoft.UI.Xaml.Thickness;

namespace OsmanlicaKlavye.Views;

// Views of the ongoing session: the progress strip, the hint line,
// the flowing unit strip.

internal sealed class ProgressStrip : Grid
{
    private readonly TypingSession session;
    /// <summary>
    /// Border whose Width is animated to show how far the session has got; it sits over a faint
    /// full-width track.
    /// </summary>
    private readonly Border fill;

    public ProgressStrip(TypingSession session)
    {
        this.session = session;
        Height = 5;
        Children.Add(new Border { CornerRadius = new CornerRadius(2.5), Background = Theme.Primary(0.07) });
        fill = new Border { CornerRadius = new CornerRadius(2.5), Background = Theme.GoldA(0.85), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
        Children.Add(fill);
        var notches = new Canvas();
        Children.Add(notches);
        // Notch positions are proportional to the current width, so they are rebuilt on every
        // resize. With 10 items, a width of 300 and a step change at item 4, the 2 px notch starts
        // at 300*4/10-1 = 119, centred on the boundary.
        SizeChanged += (_, e) =>
        {
            notches.Children.Clear();
            // With no items there are no notches, and the fill is not updated either.
            if (session.Items.Count == 0) return;
            for (var i = 1; i < session.Items.Count; i++)
            {
                if (session.Items[i].Step != session.Items[i - 1].Step)
                {
                    var rect = new Rectangle { Width = 2, Height = 5, Fill = new SolidColorBrush(Theme.WindowBackground) };
                    Canvas.SetLeft(rect, e.NewSize.Width * i / session.Items.Count - 1);
                    notches.Children.Add(rect);
                }
            }
            // The fill width depends on ActualWidth, so it must be recomputed after a resize.
            Update();
        };
    }

    public void Update()
    {
        // Any nonzero progress gets at least 6 px so it stays visible. At width 400 and fraction
        // 0.01 the fill would be 4 px, so 6 is used. Zero progress shrinks the fill to 0.
        var width = session.Fraction <= 0 ? 0.0 : Math.Max(6, ActualWidth * session.Fraction);
        Anim.To(fill, "Width", width, 250, Ease.Out, 0, null, true);
    }
}

internal sealed class HintLine : Grid
{
    private readonly TypingSession session;
    private readonly OsmanlicaKlavye.Keyboard.KeyboardModel keyboard;
    private readonly InputShortcut.Option shortcut;
    /// <summary>
    /// Id of the mistake already on screen, so the fade-in plays once per new mistake and not on
    /// every re-render.
    /// </summary>
    private Guid? shownMistake;

    public HintLine(TypingSession session, OsmanlicaKlavye.Keyboard.KeyboardModel keyboard, InputShortcut.Option shortcut)
    {
        this.session = session;
        this.keyboard = keyboard;
        this.shortcut = shortcut;
    }

    public void Render()
    {
        Children.Clear();
        UIElement content;
        // Exam mode shows only a paragraph counter. Otherwise the last mistake takes precedence
        // over the next-character hint, and a blank text holds the line's height when there is
        // neither.
        if (session.SessionMode == TypingSession.Mode.Exam)
        {
            // Segment is zero-based, and the count is clamped to the total, so a segment index of
            // 3 out of 3 segments shows 3/3, not 4/3. The total comes from the first step only,
            // and is 0 when the plan has no steps.
            var paragraph = (session.Current?.Segment ?? 0) + 1;
            var total = session.Plan.Steps.FirstOrDefault()?.Segments.Count ?? 0;
            content = B.Text($"Paragraf {Math.Min(paragraph, total)}/{total}", 13, B.Medium, Theme.Secondary);
        }
        else if (session.LastMistake is { } mistake)
        {
            content = MistakeLine(mistake);
            if (shownMistake != mistake.Id)
            {
                content.Opacity = 0;
                Anim.Fade(content, 1, 200, Ease.InOut);
            }
            shownMistake = mistake.Id;
        }
        else if (session.NextScalar is { } next)
        {
            content = NextLine(next);
        }
        else
        {
            content = B.Text(" ", 14);
        }
        Children.Add(content);
    }

    private UIElement MistakeLine(TypingSession.Mistake mistake)
    {
        var pieces = new List<UIElement> { B.Icon("error", 14, Theme.Brush(Theme.Red)) };
        // A typed space means the word was ended early, so a message is shown in place of a glyph.
        if (mistake.Typed == " ") pieces.Add(B.Text("Kelime bitmeden boşluk", 13, B.Medium));
        else { pieces.Add(Glyph.Make(mistake.Typed, Theme.Red, 20)); pieces.Add(B.Text("yazıldı", 13, B.Medium)); }
        if (mistake.Expected is { } expected)
        {
            pieces.Add(B.Text("·", 13, null, Theme.Tertiary));
            pieces.Add(B.Text("beklenen", 13, B.Medium));
            // Code point 32 is the space. It has no visible glyph, so an icon and a label stand in
            // for it.
            if (expected.Value == 32) { pieces.Add(B.Icon("space", 14, Theme.Secondary)); pieces.Add(B.Text("Boşluk", 13, B.Medium)); }
            else { pieces.Add(Glyph.Make(expected.ToString(), Theme.GoldColor, 20)); pieces.Add(B.Text(TrainingNames.Name(expected), 13, B.Medium, Theme.Secondary)); }
            // The finger part appears only when the keyboard model has a stroke with a finger for
            // the expected character.
            if (keyboard.Stroke(expected)?.Finger is { } finger)
            {
                pieces.Add(B.Text("·", 13, null, Theme.Tertiary));
                pieces.Add(B.Circle(8, Theme.Brush(Fingers.ColorOf(finger))));
                pieces.Add(B.Text(Fingers.Name(finger), 13, B.Medium, Theme.Secondary));
            }
        }
        return B.HStack(6, pieces.ToArray());
    }

    private UIElement NextLine(Rune next)
    {
        var stroke = keyboard.Stroke(next);
        var pieces = new List<UIElement>();
        if (next.Value == 32) { pieces.Add(B.Icon("space", 14, Theme.Secondary)); pieces.Add(B.Text("Boşluk", 13, B.Medium, Theme.Secondary)); }
        else { pieces.Add(Glyph.Make(next.ToString(), Theme.GoldColor, 20)); pieces.Add(B.Text(TrainingNames.Name(next), 13, B.Medium, Theme.Secondary)); }
        if (stroke?.Finger is { } finger)
        {
            pieces.Add(B.Text("·", 13, null, Theme.Tertiary));
            pieces.Add(B.Circle(8, Theme.Brush(Fingers.ColorOf(finger))));
            pieces.Add(B.Text(Fingers.Name(finger), 13, B.Medium, Theme.Secondary));
        }
        // Only the next-character hint lists a modifier, and only when the stroke has one.
        if (stroke?.ModifierDescription is { } mod) pieces.Add(B.Text(mod, 13, B.Medium, Theme.Secondary));
        return B.HStack(6, pieces.ToArray());
    }
}

/// <summary>
/// The exact glyph run of a unit, with its filled length clipped.
/// </summary>
public sealed class FilledWord : Grid
{
    /// <summary>
    /// Both blocks sit in the same grid cell. fillText lies over baseText in the fill colour and is
    /// clipped, so the typed part is recoloured without splitting the glyph run.
    /// </summary>
    private readonly TextBlock baseText = new() { FlowDirection = FlowDirection.RightToLeft, TextLineBounds = TextLineBounds.Full };
    private readonly TextBlock fillText = new() { FlowDirection = FlowDirection.RightToLeft, TextLineBounds = TextLineBounds.Full };
    /// <summary>
    /// The fill text is held in a Run so that text positions can be taken from it for measuring.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Documents.Run fillRun = new();
    private int filled;

    public FilledWord(string text, Microsoft.UI.Xaml.Media.FontFamily font, double size, Color baseColor, Color fill)
    {
        baseText.Text = text;
        fillRun.Text = text;
        fillText.Inlines.Add(fillRun);
        foreach (var block in new[] { baseText, fillText }) { block.FontFamily = font; block.FontSize = size; }
        baseText.Foreground = new SolidColorBrush(baseColor);
        fillText.Foreground = new SolidColorBrush(fill);
        Padding = new WThickness(size * 0.22, 0, size * 0.22, 0);
        Children.Add(baseText);
        Children.Add(fillText);
        fillText.Visibility = Visibility.Collapsed;
        // Character rectangles are only valid after layout, so the clip is recomputed after every
        // layout pass of the overlay.
        fillText.LayoutUpdated += (_, _) => ApplyClip();
    }

    /// <summary>
    /// Characters typed; a measured interior position, so Arabic
    /// ligatures can never shift.
    /// </summary>
    public void Update(int filledLength, Color baseColor, Color fill)
    {
        filled = filledLength;
        baseText.Foreground = new SolidColorBrush(baseColor);
        fillText.Foreground = new SolidColorBrush(fill);
        ApplyClip();
    }

    private void ApplyClip()
    {
        var total = baseText.Text.Length;
        // Nothing typed hides the overlay, and a fully typed unit shows it without a clip.
        if (filled <= 0) { fillText.Visibility = Visibility.Collapsed; return; }
        fillText.Visibility = Visibility.Visible;
        if (filled >= total) { fillText.Clip = null; return; }
        var width = fillText.ActualWidth;
        var height = fillText.ActualHeight;
        // Before the first layout the width is 0. The old clip is kept, and the next LayoutUpdated
        // tries again.
        if (width <= 0) return;
        try
        {
            // Takes the character rectangle at the boundary after the filled-th character. In
            // right-to-left text the typed prefix lies to the right of that x, so the clip keeps x
            // through the right edge. It is extended one height above and one below, so tall marks
            // are not cut.
            var rect = fillRun.ContentStart.GetPositionAtOffset(filled, Microsoft.UI.Xaml.Documents.LogicalDirection.Forward)
                .GetCharacterRect(Microsoft.UI.Xaml.Documents.LogicalDirection.Backward);
            var x = Math.Clamp(rect.X, 0, width);
            var geometry = new RectangleGeometry { Rect = new Rect(x, -height, width - x + 1, height * 3) };
            // The geometry is only replaced when the edge moves by more than half a pixel, so
            // repeated layout passes don't keep assigning an equal clip. If measuring throws, the
            // clip is removed and the whole overlay shows.
            if (fillText.Clip is not { } current || Math.Abs(current.Rect.X - x) > 0.5)
                fillText.Clip = geometry;
        }
        catch { fillText.Clip = null; }
    }
}

internal sealed class WordStrip : Grid
{
    private readonly TypingSession session;
    private readonly WritingFont family;
    private readonly double scale;
    private readonly Canvas canvas = new();
    /// <summary>
    /// Keyed by item index. Each entry holds the view and its unscaled size, measured once when the
    /// view is created.
    /// </summary>
    private readonly Dictionary<int, (FilledWord view, Size size)> words = new();
    /// <summary>
    /// -1 means nothing has been placed yet, so the first placement is not animated.
    /// </summary>
    private int shownIndex = -1;

    public WordStrip(TypingSession session, WritingFont family, double scale)
    {
        this.session = session;
        this.family = family;
        this.scale = scale;
        // The extra 16 matches the fade host's 8 px top and bottom margins, which Place subtracts
        // again when centring vertically.
        Height = 118 * scale + 16;
        Background = Theme.WritingSurface;
        CornerRadius = new CornerRadius(18);
        BorderBrush = Theme.Primary(0.08);
        BorderThickness = new WThickness(1);
        Children.Add(new FadeHost(canvas, FadeHost.Edges(0.12, true, true), null) { Margin = new WThickness(0, 8, 0, 8) });
        SizeChanged += (_, _) =>
        {
            // Words translated past the edges are clipped to the strip's bounds.
            Clip = new RectangleGeometry { Rect = new Rect(0, 0, ActualWidth, ActualHeight) };
            Update(animated: false);
        };
    }

    public void Update() => Update(animated: true);

    private void Update(bool animated)
    {
        if (ActualWidth <= 0) return;
        var index = session.Index;
        // The window runs from index-3 to index+6, clamped to the item list. At index 1 with 20
        // items it is 0..7; at index 18 it is 15..19.
        var visible = Enumerable.Range(Math.Max(0, index - 3), Math.Max(0, Math.Min(session.Items.Count, index + 7) - Math.Max(0, index - 3))).ToHashSet();

        // The keys are copied first because the dictionary is changed inside the loop. A view
        // leaves the dictionary at once but stays on the canvas until its fade-out ends.
        foreach (var key in words.Keys.Where(k => !visible.Contains(k)).ToList())
        {
            var view = words[key].view;
            words.Remove(key);
            Anim.Fade(view, 0, 200, Ease.InOut, 0, () => canvas.Children.Remove(view));
        }

        // Partial filling of the current unit happens only with the system font. With other fonts
        // the current unit stays unfilled until it is passed, and its base colour is drawn
        // stronger (0.9 instead of 0.42).
        var partialFill = family == WritingFont.System;

        foreach (var i in visible.OrderBy(i => i))
        {
            var item = session.Items[i];
            var current = i == index;
            var passed = i < index;
            var errors = passed ? session.Results[i].Errors : 0;
            // Passed units are filled completely. The current unit uses the session's filled count
            // only while typing with partial fill. All others are 0.
            var filled = passed ? item.Text.Length
                : partialFill && current && session.Progress.State == TypingSession.State.Typing ? session.Progress.Filled
                : 0;
            // A passed unit with any errors is filled orange instead of gold.
            var fill = errors > 0 ? Theme.Orange : Theme.GoldColor;
            var baseColor = Theme.WithAlpha(Theme.TextColor, current ? (partialFill ? 0.42 : 0.9) : 0.5);

            if (!words.TryGetValue(i, out var entry))
            {
                var word = new FilledWord(item.Text, WritingFontInfo.Family(family), 60 * scale, baseColor, fill);
                word.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                entry = (word, word.DesiredSize);
                words[i] = entry;
                canvas.Children.Add(word);
                word.Opacity = 0;
                Anim.Fade(word, 1, 200, Ease.InOut);
                Anim.Transform(word);
                word.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
                // A new view is put straight at its target, so it fades in where it belongs rather
                // than sliding in from the left edge.
                Place(word, entry.size, Target(i, index), i == index ? 1.0 : 0.46, animated: false);
            }
            entry.view.Update(filled, baseColor, fill);
            entry.view.Opacity = passed ? 0.75 : 1;
        }

        // All views are moved only when the index has changed or on a resize. The move is animated
        // only if something had already been shown.
        if (shownIndex != index || !animated)
            foreach (var (i, entry) in words)
                Place(entry.view, entry.size, Target(i, index), i == index ? 1.0 : 0.46,
                    animated: animated && shownIndex >= 0);
        shownIndex = index;
    }

    /// <summary>
    /// The current unit is centred. Earlier units go to its right and later ones to its left, as
    /// the text runs right to left. Non-current widths are scaled by 0.46, and units not in the
    /// dictionary count as 0 wide. With scale 1, width 800, a 200 px current unit and a 100 px
    /// previous unit, the previous unit's centre is 400+100+26+23 = 549.
    /// </summary>
    private double Target(int i, int index)
    {
        double WidthOf(int k) => words.TryGetValue(k, out var entry) ? entry.size.Width * (k == index ? 1.0 : 0.46) : 0;
        var gap = 26 * scale;
        var center = ActualWidth / 2;
        if (i == index) return center;
        var half = WidthOf(index) / 2;
        if (i < index)
        {
            var x = center + half + gap;
            for (var k = index - 1; k > i; k--) x += WidthOf(k) + gap;
            return x + WidthOf(i) / 2;
        }
        var x2 = center - half - gap;
        for (var k = index + 1; k < i; k++) x2 -= WidthOf(k) + gap;
        return x2 - WidthOf(i) / 2;
    }

    private void Place(FilledWord view, Size size, double centerX, double s, bool animated)
    {
        // The left edge stays at 0 and the position is applied through TranslateX, so it can be
        // animated. The scale origin set at creation keeps scaling centred on centerX.
        Canvas.SetLeft(view, 0);
        Canvas.SetTop(view, (ActualHeight - 16 - size.Height) / 2);
        var x = centerX - size.Width / 2;
        var transform = Anim.Transform(view);
        if (animated)
        {
            Anim.To(transform, "TranslateX", x, 380, Ease.Out, 0, null, false);
            Anim.To(transform, "ScaleX", s, 380, Ease.Out, 0, null, false);
            Anim.To(transform, "ScaleY", s, 380, Ease.Out, 0, null, false);
        }
        else Anim.Set(view, x, null, s, null);
    }
}
