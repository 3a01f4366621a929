/*
 * Shows a typing passage as a right-to-left page of word cells, then a note or reading line, then
 * a large copy of the word being typed. PassageArea.Update reads the TypingSession's current item
 * and item range. When the range's lower bound differs from the last one seen, it builds a new
 * page of PassageWord cells and swaps it in through the TransitionHost, with animation on every
 * page except the first. Each call then sets every cell's state, queues a scroll that centres the
 * current cell, picks the note text and calls RenderFocus. PassageWord remembers its last state,
 * so a repeated call with the same state changes nothing.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using OsmanlicaKlavye.Training;
using OsmanlicaKlavye.Ui;
using Windows.UI.Text;

namespace OsmanlicaKlavye.Views;

// The page and every word on it, rebuilt only when the range of words changes, so the page
// does not jump while the words within it are typed. Below the page goes the segment's note
// or its reading, and under that the word being typed.
internal sealed class PassageArea : Grid
{
    private readonly TypingSession session;
    private readonly WritingFont family;
    private readonly bool showsReading;
    private bool tall;
    private readonly double scale;
    private readonly TransitionHost pageHost = new();
    private readonly TextBlock note = B.Wrap(B.Center(B.Text("", 13, color: Theme.Secondary)), 2);
    private readonly Grid focusHost = new();
    private ScrollViewer? scroll;
    private RightToLeftFlow? flow;
    /// <summary>
    /// Item indices from Lower (inclusive) to Upper (exclusive), as the loops use them; the range
    /// is (0, 0) when the session has no current item.
    /// </summary>
    private (int Lower, int Upper) range;
    /// <summary>
    /// Starts at -1 so the first Update always builds a page and treats it as the first, showing it
    /// without animation.
    /// </summary>
    private int rangeLower = -1;
    /// <summary>
    /// Starts at -1 so the first RenderFocus always builds the focused word.
    /// </summary>
    private int focusIndex = -1;
    private FilledWord? focusWord;

    public PassageArea(TypingSession session, WritingFont family, bool showsReading, bool tall, double scale)
    {
        this.session = session;
        this.family = family;
        this.showsReading = showsReading;
        this.tall = tall;
        this.scale = scale;
        focusHost.Height = 84 * scale;
        Children.Add(B.VStack(10, pageHost, note, focusHost));
        Update();
    }

    public void SetTall(bool value)
    {
        tall = value;
        // Only the existing scroll viewer is resized here; a page built later takes its height
        // from PageHeight as well.
        if (scroll is not null) scroll.Height = PageHeight;
    }

    /// <summary>
    /// A page of ten words or fewer gets 112; a longer page gets 300 when tall and 190 otherwise,
    /// times scale. For example, 14 words, not tall, at scale 1.5 gives 285.
    /// </summary>
    private double PageHeight => ((range.Upper - range.Lower <= 10 ? 112 : tall ? 300 : 190) * scale);

    public void Update()
    {
        range = session.Current is { } item ? session.ItemRange(item.Step, item.Segment) : (0, 0);
        // Only the lower bound is compared, so a new range with the same start keeps the existing
        // page.
        if (range.Lower != rangeLower)
        {
            bool first = rangeLower < 0;
            rangeLower = range.Lower;
            flow = new RightToLeftFlow { Spacing = 12, LineSpacing = 8, Padding = new Thickness(20, 14, 20, 14) };
            for (int i = range.Lower; i < range.Upper; i++)
                flow.Children.Add(new PassageWord(session.Items[i].Text, family, 28 * scale));
            scroll = new ScrollViewer { Content = flow, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, Height = PageHeight };
            pageHost.Show(B.Box(scroll, Theme.WritingSurface, 16, Theme.Primary(0.1)),
                TransitionHost.Kind.MoveLeading, 300, Ease.InOut, animated: !first);
        }
        // Cells are added in item order, so item i is child i - Lower.
        for (int i = range.Lower; i < range.Upper && flow is not null; i++)
            ((PassageWord)flow.Children[i - range.Lower]).SetState(State(i));
        if (flow is not null && session.Index >= range.Lower && session.Index < range.Upper)
        {
            UIElement cell = flow.Children[session.Index - range.Lower];
            // The scroll is queued so it runs after layout has sized and placed the cell. It
            // centres the cell: offset 200, viewport 190 and cell 40 give y = 200 - 75 = 125, and
            // y is clamped at 0 for cells near the top.
            DispatcherQueue.TryEnqueue(() =>
            {
                if (scroll is null || flow is null) return;
                double offsetOf = flow.OffsetOf(cell);
                double y = offsetOf - (scroll.ActualHeight - ((FrameworkElement)cell).ActualHeight) / 2;
                scroll.ChangeView(null, Math.Max(0, y), null, false);
            });
        }

        var segment = session.Segment;
        int total = range.Upper - range.Lower;
        // A note takes precedence over the reading. The reading is shown only when enabled and the
        // page holds at most 16 words; otherwise the line is collapsed.
        if (segment?.Note is { } noteText)
        {
            note.Text = noteText;
            note.FontStyle = FontStyle.Italic;
            note.Visibility = Visibility.Visible;
        }
        else if (showsReading && segment?.Reading is { } reading && total <= 16)
        {
            note.Text = reading;
            note.FontStyle = FontStyle.Normal;
            note.Visibility = Visibility.Visible;
        }
        else note.Visibility = Visibility.Collapsed;

        RenderFocus();
    }

    private void RenderFocus()
    {
        bool partialFill = family == WritingFont.System;
        // Partial filling is shown only with the system font and only while the typed text
        // follows the word; otherwise the word is drawn unfilled.
        int filled = partialFill && session.Progress.State == TypingSession.State.Typing ? session.Progress.Filled : 0;
        // Without partial filling, the unfilled text is drawn almost opaque, because it is the
        // whole word.
        Windows.UI.Color pending = Theme.WithAlpha(Theme.TextColor, partialFill ? 0.42 : 0.9);
        // The marker is gold while the typing is on track and red after a slip.
        Windows.UI.Color marker = session.IsOnTrack ? Theme.GoldColor : Theme.Red;

        // The word is rebuilt only when the typed word changes; other keystrokes just update it.
        if (session.Index != focusIndex || focusWord is null)
        {
            focusIndex = session.Index;
            focusHost.Children.Clear();
            focusWord = null;
            if (session.Current is { } item)
            {
                focusWord = new FilledWord(item.Text, WritingFontInfo.Family(family), 44 * scale, pending, marker);
                // Words are counted by splitting the segment text on single spaces. A 20-word
                // segment shows the item's reading under the focused word.
                bool longSegment = (session.Segment?.Text.Split(' ').Length ?? 0) > 16;
                focusHost.Children.Add(B.VStack(2,
                    B.Centered(focusWord),
                    showsReading && item.Reading is { } reading && longSegment
                        ? B.Centered(B.Text(reading, 13, color: Theme.Secondary)) : null));
            }
        }
        // Runs on every call, so each keystroke updates the fill and colours without rebuilding
        // the word.
        focusWord?.Update(filled, pending, marker);
    }

    /// <summary>
    /// Earlier items are judged by their recorded error count, the current item by whether typing
    /// is on track, and later items are upcoming.
    /// </summary>
    private PassageWord.WordState State(int i)
    {
        if (i < session.Index)
            return session.Results[i].Errors == 0 ? PassageWord.WordState.Correct : PassageWord.WordState.Wrong;
        if (i == session.Index)
            return session.IsOnTrack ? PassageWord.WordState.Current : PassageWord.WordState.Mistyped;
        return PassageWord.WordState.Upcoming;
    }
}

// One word of the page: gold once it is typed cleanly, red once it has been missed, framed in
// gold (red after a slip) while it is being typed, dim before that.
internal sealed class PassageWord : Grid
{
    public enum WordState { Correct, Wrong, Current, Mistyped, Upcoming }

    private readonly TextBlock text;
    /// <summary>
    /// Nullable, so the first SetState always applies, because null equals no state.
    /// </summary>
    private WordState? state;

    public PassageWord(string word, WritingFont family, double size)
    {
        text = new TextBlock
        {
            Text = word, FontFamily = WritingFontInfo.Family(family), FontSize = size,
            FlowDirection = FlowDirection.RightToLeft,
        };
        Children.Add(text);
        Padding = new Thickness(7, 2, 7, 2);
        CornerRadius = new CornerRadius(8);
        BorderThickness = new Thickness(1);
        BackgroundTransition = new BrushTransition { Duration = TimeSpan.FromMilliseconds(150) };
    }

    public void SetState(WordState s)
    {
        if (s == state) return;
        state = s;
        text.Foreground = s switch
        {
            WordState.Correct => Theme.GoldA(0.8),
            WordState.Wrong => new SolidColorBrush(Theme.WithAlpha(Theme.Red, 0.85)),
            WordState.Current or WordState.Mistyped => Theme.Text,
            _ => Theme.Primary(0.55),
        };
        Windows.UI.Color marker = s switch
        {
            WordState.Current => Theme.GoldColor,
            WordState.Mistyped => Theme.Red,
            _ => Colors.Transparent,
        };
        // Current and Mistyped get a tint of their marker colour at 0.16 alpha for the background
        // and 0.8 for the border. The other states get a transparent marker with alpha 0, so both
        // brushes stay transparent.
        Background = new SolidColorBrush(marker.A == 0 ? Colors.Transparent : Theme.WithAlpha(marker, 0.16));
        BorderBrush = new SolidColorBrush(marker.A == 0 ? Colors.Transparent : Theme.WithAlpha(marker, 0.8));
    }
}
