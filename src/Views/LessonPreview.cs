using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using OsmanlicaKlavye.Training;
using OsmanlicaKlavye.Ui;

namespace OsmanlicaKlavye.Views;

/// <summary>Bir dersin çalıştırdığı karakterlerin önizlemesi; karakter öğretmeyen dersler için bir simge.</summary>
public static class LessonPreview
{
    public static FrameworkElement Make(TrainingLesson lesson, double size)
    {
        if (lesson.NewCharacters.Length == 0)
            return B.Icon(lesson.Kind.T switch
            {
                LessonKind.Type.Review => "refresh",
                LessonKind.Type.ArabicWords => "font",
                LessonKind.Type.Phrases => "reading",
                LessonKind.Type.Pool => "lightbulb",
                LessonKind.Type.Sentences => "doc.text",
                _ => "book",
            }, size * 0.8, Theme.GoldA(0.8));

        // Right to left like the script; each character on its own, marks on a carrier.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = size * 0.35, FlowDirection = FlowDirection.RightToLeft };
        foreach (var c in lesson.NewCharacters)
            row.Children.Add(new TextBlock
            {
                Text = TrainingNames.Displayable(c),
                FontFamily = TrainingNames.Font(c),
                FontSize = size,
                Foreground = Theme.Gold,
                TextLineBounds = TextLineBounds.Tight,
                VerticalAlignment = VerticalAlignment.Center,
            });
        // Shrinks (never grows) to fit a narrow column, e.g. six punctuation marks in the 110-px lesson row.
        return new Viewbox { Child = row, StretchDirection = StretchDirection.DownOnly, VerticalAlignment = VerticalAlignment.Center };
    }
}
