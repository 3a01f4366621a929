using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using OsmanlicaKlavye.Keyboard;
using OsmanlicaKlavye.Training;
using OsmanlicaKlavye.Ui;

namespace OsmanlicaKlavye.Views;

/// The course as one idea: a short trail from "nothing typed yet" onwards, and a click on the
/// card at the top takes you straight to wherever you left off. The units are kept, but as a
/// quiet picker above a single list of their lessons, each row laid out like a chart title:
/// a status mark, the name, the note, a preview of the characters it drills, and the stars.
internal sealed class CourseMapView : Grid
{
    private readonly KeyboardModel keyboard;
    private readonly Action<TrainingView.Route> open;
    private readonly TrainingProgress progress = TrainingProgress.Shared;
    private string? unitId; // the heading the learner chose; null → the unit holding the next lesson
    private bool narrow;
    private readonly TransitionHost lessonsHost = new();
    private readonly Grid pickerSlot = new();
    private readonly Grid top = new() { ColumnSpacing = 14, RowSpacing = 14 };

    public CourseMapView(KeyboardModel keyboard, Action<TrainingView.Route> open)
    {
        this.keyboard = keyboard;
        this.open = open;
        Render();
        SizeChanged += OnSizeChanged;

        KeyDown += (_, e) =>
        {
            // Enter opens the next lesson only if no focused child has already handled the key.
            if (e.Key == Windows.System.VirtualKey.Enter && !e.Handled)
            {
                open(new TrainingView.Route.Lesson(NextLesson));
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Falls back to the unit holding the next lesson when nothing was chosen, and to the first
    /// unit when no unit matches or UnitOf gives null. Curriculum.Units must therefore not be
    /// empty.
    /// </summary>
    private TrainingUnit SelectedUnit => Curriculum.Units.FirstOrDefault(u => u.Id == (unitId ?? Curriculum.UnitOf(NextLesson)?.Id)) ?? Curriculum.Units[0];

    // The learner's true next step: the first lesson with no stars — of the whole course,
    // so "continue" resumes where it was last left even when that lives in another unit's heading.
    private TrainingLesson NextLesson => Curriculum.Lessons.FirstOrDefault(l => progress.Stars(l.Id) == 0) ?? Curriculum.Lessons[0];

    /// <summary>
    /// Only characters the keyboard has a stroke for are kept, so the drill never asks for one that
    /// cannot be typed.
    /// </summary>
    private List<string> WeakLetters => progress.Weakest(4, r => keyboard.Stroke(r) is not null);

    private void Render()
    {
        Children.Clear();
        // top outlives each render, so its children and definitions are cleared here or the
        // continue card would pile up.
        top.Children.Clear(); top.ColumnDefinitions.Clear(); top.RowDefinitions.Clear();
        top.Children.Add(ContinueCard());

        var weak = WeakLetters;

        // The chosen unit's lessons: the picker above names the heading, and choosing another
        // one just swaps this below.
        lessonsHost.Show(LessonList(SelectedUnit));
        // The weak-letters card is left out entirely while there are no weak letters.
        var content = B.VStack(22, Header(), top, weak.Count > 0 ? WeakLettersCard(weak) : null,
                               B.VStack(12, pickerSlot, lessonsHost), ExamCard());
        pickerSlot.Children.Clear();
        pickerSlot.Children.Add(UnitPicker());
        content.Padding = new Thickness(28);
        content.MaxWidth = 1156;
        Children.Add(B.ScrollCentered(content));
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // All headings across below a usable width would leave each one unreadable,
        // so the picker is rebuilt with fewer columns.
        var now = e.NewSize.Width < 760;
        // The picker is rebuilt only when the width crosses 760, not on every resize. narrow
        // starts false, so the first render uses the wide layout.
        if (now == narrow) return;
        narrow = now;
        pickerSlot.Children.Clear();
        pickerSlot.Children.Add(UnitPicker());
    }

    /// The title, with the course-wide numbers off to the side behind an info tip.
    private Microsoft.UI.Xaml.UIElement Header()
    {
        var chips = new List<UIElement> { B.Tip(SummaryChip("star.fill", $"{progress.TotalStars} yıldız"), "Toplam yıldız: her derste doğruluğa göre en çok 3") };
        var header = B.HStack(8, B.VStack(4, B.Text("Öğren", 21, weight: B.Semibold),
                                             B.Text("Osmanlıca klavyeyi adım adım, Risale-i Nur'dan gerçek kelimelerle öğrenin.", 14, color: Theme.Secondary)),
                              B.Spacer());
        var toolbar = B.HStack(8, chips.ToArray());
        toolbar.VerticalAlignment = VerticalAlignment.Top;
        // The HStack holds the text and the spacer in columns 0 and 1. The added Auto column 2
        // places the chips at the right edge.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(B.Column(toolbar, 2));
        return header;
    }

    private static Border SummaryChip(string glyph, string text) =>
        B.Capsule(B.HStack(5, B.Icon(glyph, 11, Theme.Gold), B.Text(text, 13, weight: B.Medium)),
                  Theme.Primary(0.06), horizontal: 10, vertical: 5);

    /// The way back into the course: where you left off.
    private Microsoft.UI.Xaml.UIElement ContinueCard()
    {
        var lesson = NextLesson;
        var unit = Curriculum.UnitOf(lesson);
        // With nothing completed the card invites a start. Once every lesson has stars, NextLesson
        // falls back to the first lesson.
        var resumed = progress.CompletedCount > 0;

        var label = resumed ? "Sıradaki ders" : "Buradan başlayın";
        var start = resumed ? "Devam Et" : "Başla";
        // For example, 12 of 40 lessons done fills the bar to 30%.
        var overall = new ProgressBar { Maximum = Curriculum.Lessons.Count, Value = progress.CompletedCount, Foreground = Theme.Gold };
        var go = B.Button(B.HStack(8, B.Icon("play", 12, new SolidColorBrush(Colors.White)),
                                      B.Text(start, 14).Also(t => t.ClearValue(Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty))),
                          () => open(new TrainingView.Route.Lesson(lesson)), primary: true);
        go.MinWidth = 120; go.Padding = new Thickness(16, 7, 16, 8);

        var body = B.HStack(16,
            B.VStack(4, B.Text(label, 13, weight: B.Medium, color: Theme.Secondary),
                        B.Ellipsis(B.Text($"{lesson.Number}. {lesson.Title}", 21, weight: B.Semibold)),
                        unit != null ? B.Text(unit.Title, 14, color: Theme.Secondary) : null),
            B.Spacer(), LessonPreview.Make(lesson, size: 40));
        return B.Stretch(B.Box(
            B.VStack(14, body,
                     B.VStack(5, overall, B.Text($"{progress.CompletedCount} / {Curriculum.Lessons.Count} ders tamamlandı", 12, color: Theme.Secondary)),
                     B.Leading(go)),
            background: Theme.Primary(0.05), radius: 16, stroke: Theme.GoldA(0.35), strokeWidth: 1, padding: new Thickness(18)));
    }

    /// Practice for the weak letters, offered as soon as there are any: a short drill full of them.
    private Microsoft.UI.Xaml.UIElement WeakLettersCard(List<string> letters)
    {
        var badge = B.Size(B.Box(
            B.VAlign(B.Centered(B.Icon("scope", 18, Theme.Brush(Theme.Orange))), VerticalAlignment.Center),
            background: new SolidColorBrush(Theme.WithAlpha(Theme.Orange, 0.12)), radius: 18),
            36, 36);
        var row = B.HStack(14, badge,
            B.VStack(2, B.Text("Zayıf harfleriniz", 14, weight: B.Semibold),
                        B.Wrap(B.Text("Derslerde en çok hata yaptığınız harfler; bunlarla dolu kısa bir çalışma.", 13, color: Theme.Secondary))),
            B.Spacer(),
            B.HStack(6, letters.Select(l => Glyph.Make(l, Theme.Orange, 24)).ToArray()),
            B.Button("Çalış", () => open(new TrainingView.Route.Lesson(new TrainingLesson
            {
                Id = "zayif",
                Title = "Zayıf Harfler",
                Kind = LessonKind.Weak(letters.ToArray()),
                Tip = "Derslerde en çok hata yaptığınız karakterler.",
            }))));
        // Columns follow the child order, so column 1 is the text, which takes the spare width and
        // wraps, and column 2 is the spacer, which collapses to Auto.
        row.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
        row.ColumnDefinitions[2].Width = GridLength.Auto;
        return B.Box(row, background: Theme.Primary(0.05), radius: 14, strokeWidth: 0, padding: new Thickness(14));
    }

    /// The exam at the end of the course: a whole text typed with nothing hinted, and the best result so far.
    private Microsoft.UI.Xaml.UIElement ExamCard()
    {
        var badge = B.Size(B.Box(
            B.VAlign(B.Centered(B.Icon("doc.text", 18, Theme.Gold)), VerticalAlignment.Center),
            background: Theme.GoldA(0.14), radius: 18),
            36, 36);
        var detail = progress.BestExam is { } best
            ? $"En iyi sonucunuz: {best.WordsPerMinute} kelime/dk · %{best.Accuracy}" + (best.Passed ? " · geçti" : "")
            : $"Klavye ve ipucu olmadan bütün bir metin; geçmek için en az %{TrainingProgress.ExamResult.PassAccuracy} doğruluk.";
        var row = B.HStack(14, badge,
            B.VStack(2, B.Text($"Sınav · {TrainingData.Shared?.ExamData.Title}", 14, weight: B.Semibold),
                        B.Wrap(B.Text(detail, 13, color: Theme.Secondary))),
            B.Spacer(),
            B.Button("Sınava Gir", () => open(new TrainingView.Route.Exam())));
        // As in the weak-letters card: the text takes the spare width, the spacer collapses.
        row.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
        row.ColumnDefinitions[2].Width = GridLength.Auto;
        return B.Box(row, background: Theme.Primary(0.05), radius: 14, strokeWidth: 0, padding: new Thickness(14));
    }

    // MARK: Units

    /// The units' headings as a row of cards, three across when the window is narrow: each
    /// shows its number, how many of its lessons are done and its title. Tap one to see
    /// that unit's lessons.
    private Microsoft.UI.Xaml.UIElement UnitPicker()
    {
        var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        var current = SelectedUnit;
        // The Max keeps cols at least 1, so the row count and the i % cols placement below never
        // divide by zero when there are no units.
        var cols = narrow ? 3 : Math.Max(1, Curriculum.Units.Count);
        // The Min avoids empty columns when the narrow layout has fewer than three units to show.
        for (var c = 0; c < Math.Min(cols, Curriculum.Units.Count); c++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        // This is ceiling division, so a partly filled last row still gets a row. For example, 7
        // units in 3 columns give (7 + 2) / 3 = 3 rows.
        for (var r = 0; r < (Curriculum.Units.Count + cols - 1) / cols; r++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (var i = 0; i < Curriculum.Units.Count; i++)
        {
            var unit = Curriculum.Units[i];
            // A lesson counts as done once it has at least one star.
            var done = unit.Lessons.Count(l => progress.Stars(l.Id) > 0);
            var isSelected = unit.Id == current.Id;

            var number = B.Size(B.Box(
                B.VAlign(B.Centered(B.Text($"{i + 1}", 11, B.Bold,
                                isSelected ? Theme.OnGold : Theme.Gold)), VerticalAlignment.Center),
                background: isSelected ? Theme.Gold : Theme.GoldA(0.14), radius: 9),
                18, 18);
            // The check appears only when every lesson has stars. A unit with no lessons also
            // meets this, since 0 equals 0.
            var statusMark = done == unit.Lessons.Count ? (UIElement)B.Icon("check", 10, Theme.Gold)
                                                        : B.Text($"{done}/{unit.Lessons.Count}", 11, color: Theme.Secondary);
            var rail = new ProgressBar { Maximum = unit.Lessons.Count, Value = done, Foreground = Theme.Gold, MinHeight = 3 };
            // DownOnly lets a long title shrink to fit a narrow card but never grows a short one.
            var headingScale = new Viewbox
            {
                Child = B.Text(unit.Title, 13, weight: isSelected ? B.Semibold : null),
                StretchDirection = StretchDirection.DownOnly,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            var stack = B.VStack(6, B.HStack(6, number, B.Spacer(), statusMark), headingScale, rail);
            var card = B.Stretch(B.Box(stack,
                background: isSelected ? Theme.GoldA(0.12) : Theme.Primary(0.04), radius: 12,
                stroke: isSelected ? Theme.GoldA(0.5) : null, strokeWidth: 1, padding: new Thickness(10)));
            B.Clickable(card, () =>
            {
                // Clicking the already chosen unit does nothing, so the list is not swapped for an
                // identical one.
                if (unitId == unit.Id) return;
                unitId = unit.Id;
                // isSelected is fixed when each card is built, so the whole picker is rebuilt to
                // move the highlight.
                pickerSlot.Children.Clear();
                pickerSlot.Children.Add(UnitPicker());
                lessonsHost.Show(LessonList(SelectedUnit), switchFace: true);
            }, hover => { if (!isSelected) card.Background = Theme.Primary(hover ? 0.07 : 0.04); });
            // For example, with 3 columns the fifth unit (i = 4) lands in column 1 of row 1.
            grid.Children.Add(B.Row(B.Column(card, i % cols), i / cols));
        }
        return grid;
    }

    /// One unit's lessons in a single list under the unit's subtitle, with the learner's
    /// next lesson marked.
    private Microsoft.UI.Xaml.UIElement LessonList(TrainingUnit unit)
    {
        var next = NextLesson;
        var parts = new List<UIElement> {
            B.Margin(B.Text(unit.Subtitle, 13, color: Theme.Secondary), 14, 12, 14, 6),
        };
        for (var i = 0; i < unit.Lessons.Count; i++)
        {
            if (i > 0)
                parts.Add(B.Margin(B.Divider(vertical: false), 56, 0, 0, 0));
            // Only the row equal to the course-wide next lesson gets the mark, so a unit that does
            // not hold it shows no "Sıradaki" badge.
            parts.Add(LessonRow(unit.Lessons[i], progress.Stars(unit.Lessons[i].Id), unit.Lessons[i].Equals(next)));
        }
        var rows = new StackPanel { Padding = new Thickness(0, 0, 0, 4) };
        foreach (var part in parts)
            rows.Children.Add(part);
        return B.Box(rows, background: Theme.Primary(0.04), radius: 14, strokeWidth: 1);
    }

    private UIElement LessonRow(TrainingLesson lesson, int stars, bool isNext)
    {
        // The status mark
        var statusMark = new Grid { Width = 30, Height = 30 };
        statusMark.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Fill = stars > 0 ? Theme.GoldA(0.18) : Theme.Primary(0.06) });
        statusMark.Children.Add(stars > 0 ? B.VAlign(B.Centered(B.Icon("check", 12, Theme.Gold)), VerticalAlignment.Center)
                                          : B.VAlign(B.Centered(B.Text($"{lesson.Number}", 12, B.Semibold, color: isNext ? Theme.Gold : Theme.Secondary)), VerticalAlignment.Center));

        var titleLine = B.HStack(6, B.Text(lesson.Title, 14, weight: isNext ? B.Semibold : null),
                         isNext ? B.Capsule(B.Text("Sıradaki", 11, B.Semibold, Theme.Gold),
                                            Theme.GoldA(0.15), horizontal: 6, vertical: 1) : null);

        // There are always three stars, filled while i < stars. The fixed width of 42 keeps them
        // aligned from row to row.
        var starRow = B.Width(B.HStack(1, Enumerable.Range(0, 3).Select(i =>
            B.Icon(i < stars ? "star.fill" : "star", 10, i < stars ? Theme.Gold : new SolidColorBrush(Theme.WithAlpha(Theme.SecondaryColor, 0.3)))).ToArray()), 42);

        var chars = new Grid { Width = 110 };
        chars.Children.Add(B.Trailing(LessonPreview.Make(lesson, size: 22)));

        var row = B.HStack(12, statusMark,
                           B.VStack(1, titleLine, Detail(lesson) is { } detail ? B.Ellipsis(B.Ltr(B.Text(detail, 12, color: Theme.Secondary))) : null),
                           chars, starRow, B.Spacer(8), B.Icon("chevron.right", 11, Theme.Tertiary));
        // The large star weight lets the title column take nearly all spare width over any other
        // star column. The 340 cap leaves the same room in every row, so the fixed-width preview
        // and stars line up down the list.
        row.ColumnDefinitions[1].Width = new GridLength(1000, GridUnitType.Star);
        row.ColumnDefinitions[1].MaxWidth = 340;

        var box = B.Box(row, background: Theme.Clear, radius: 10, strokeWidth: 0, padding: new Thickness(14, 9, 14, 9));
        B.Clickable(box, () => open(new TrainingView.Route.Lesson(lesson)),
                    hover => box.Background = Theme.Primary(hover ? 0.05 : 0));
        return box;
    }

    /// The note under a lesson's title: the named characters for a letters or marks lesson,
    /// the sentence length for a sentences lesson, the tip for a whole text, and a short
    /// description of what the other kinds of lesson draw from.
    private static string? Detail(TrainingLesson lesson) => lesson.Kind.T switch
    {
        LessonKind.Type.Letters or LessonKind.Type.Marks => string.Join(", ", lesson.Kind.Chars.Select(c => TrainingNames.Name(TypingText.Canonical(c.EnumerateRunes().First()) ?? c.EnumerateRunes().First()))),
        LessonKind.Type.Review => "Öğrenilen harflerle kelimeler ve cümleler",
        LessonKind.Type.ArabicWords => "Âyet ve hadislerde en sık geçen harekeli kelimeler",
        LessonKind.Type.Phrases => "Risale'de en sık geçen ibareler, meâlleriyle",
        LessonKind.Type.Pool => "Kaide notuyla, Risale'den kelimeler",
        LessonKind.Type.Sentences => new[] { "4-5 kelimelik", "6-8 kelimelik", "9-14 kelimelik" }[Math.Min(lesson.Kind.Level, 2)] + " cümleler",
        LessonKind.Type.Text => lesson.Tip,
        _ => null,
    };
}
