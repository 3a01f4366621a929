/*
 * Builds the cells of a typing-test view, each showing one word in a right-to-left writing font
 * with an optional reading line underneath, scaled by a factor derived from the window size. A
 * cell recolors itself from its typing state, and CellHeight lets a row be sized to match cells
 * built with the same scale and reading flag.
 */
namespace OsmanlicaKlavye.Views;

using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using OsmanlicaKlavye.Ui;
using Windows.Foundation;

/// Sayfa ölçeği: pencerenin 780×700'e göre büyütülmesi (1–1.6 arası).
public static class PageScale
{
    public static double Of(Size size)
    {
        // A zero or negative size, as before layout, yields the neutral scale 1 instead of a zero
        // or negative factor.
        if (size.Width <= 0 || size.Height <= 0) return 1;
        // Example: 1170×700 gives min(1.5, 1.0) = 1.0, while 1560×1400 gives 2.0, which is clamped
        // to 1.6.
        return Math.Min(Math.Max(Math.Min(size.Width / 780, size.Height / 700), 1), 1.6);
    }
}

/// Tek kelimenin hücresi.
sealed class WordCell : Grid
{
    public enum CellState
    {
        Correct, Wrong, Current, Mistyped, Upcoming,
    }

    const double WordHeight = 50;
    const double ReadingHeight = 15;
    readonly TextBlock word;
    readonly TextBlock reading;
    /// <summary>
    /// Null until the first SetState, so that first call always applies colors.
    /// </summary>
    CellState? state;

    /// Satır yüksekliği için (kelime + yazım pozu, hücre dolgusu ve çerçevesi dahil).
    public static double CellHeight(bool showsReading, double scale)
        => ((WordHeight + (showsReading ? ReadingHeight : 0)) * scale) + 3 + 3 + 1 + 1;

    public WordCell(Training.TrainingData.Word w, WritingFont family, bool showsReading, double scale)
    {
        this.word = new TextBlock
        {
            Text = w.O,
            FontFamily = WritingFontInfo.Family(family),
            FontSize = 28 * scale,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FlowDirection = FlowDirection.RightToLeft,
            TextLineBounds = TextLineBounds.Tight,
        };
        Grid pose = new()
        {
            Height = WordHeight * scale,
            Children = { this.word },
        };
        this.reading = B.Centered(B.Text(w.M, 11 * scale, null, Theme.Secondary));
        this.reading.Height = ReadingHeight * scale;
        // Collapsed takes no space, matching CellHeight when showsReading is false.
        this.reading.Visibility = showsReading ? Visibility.Visible : Visibility.Collapsed;
        this.Children.Add(B.VStack(0, pose, reading));
        // CellHeight adds this padding (3+3) and the border (1+1) as fixed amounts, so changing
        // either here must be mirrored there.
        this.Padding = new Thickness(9, 3, 9, 3);
        this.CornerRadius = new CornerRadius(9);
        this.BorderThickness = new Thickness(1);
    }

    public void SetState(CellState s)
    {
        if (state == s) return;
        state = s;
        word.Foreground = s switch
        {
            CellState.Correct => Theme.GoldA(0.75),
            CellState.Wrong => new SolidColorBrush(Theme.WithAlpha(Theme.Red, 0.85)),
            CellState.Current or CellState.Mistyped => Theme.Text,
            _ => Theme.Primary(0.5),
        };
        bool emphasized = s is CellState.Current or CellState.Mistyped;
        reading.Foreground = emphasized ? Theme.Text : Theme.Secondary;
        var tint = s switch
        {
            CellState.Current => Theme.GoldColor,
            CellState.Mistyped => Theme.Red,
            _ => Colors.Transparent,
        };
        // Transparent has alpha 0, so Correct, Wrong and Upcoming cells get no fill or border,
        // while Current gets gold at 0.16 fill and 0.8 border.
        Background = new SolidColorBrush(Theme.WithAlpha(tint, tint.A == 0 ? 0 : 0.16));
        BorderBrush = new SolidColorBrush(Theme.WithAlpha(tint, tint.A == 0 ? 0 : 0.8));
    }
}
