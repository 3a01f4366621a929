/*
 * Builds the cards for the training screens: an intro card and a result card for a lesson, and the
 * same pair for the exam. All four cards are wrapped in the shared TrainingCard frame. Each public
 * method reads a TypingSession (plan steps, items, accuracy, stars, speeds, wrong words), plus
 * lesson, keyboard or stored progress where needed, and stacks text, glyphs, chips and buttons
 * through the B helpers. The start, exit, retry and next actions come from the caller and are only
 * attached to buttons. Where a section does not apply (unit header, tip, note, trouble row, sample
 * text), null is passed in its place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;
using OsmanlicaKlavye.Keyboard;
using OsmanlicaKlavye.Training;
using OsmanlicaKlavye.Ui;

namespace OsmanlicaKlavye.Views;

// Ders, sınav ve sonuç ekranlarında kullanılan kartlar.
internal static class Cards
{
    /// <summary>
    /// Common frame for every card: a writing-surface background, radius 18, a faint primary border
    /// and 20/24 padding, stretched to the available width but capped at 760.
    /// </summary>
    static Border TrainingCard(UIElement content) =>
        content.Box(Theme.WritingSurface, 18, Theme.Primary(0.1), 1, new Thickness(20, 24, 20, 24))
            .Stretch().MaxW(760);

    // MARK: - Ders öncesi

    public static UIElement LessonIntro(TrainingLesson? lesson, TypingSession session, KeyboardModel keyboard, Action start,
        UIElement? note = null)
    {
        var parts = new List<UIElement>();

        var header = new List<UIElement>();
        // The curriculum is only queried when there is a lesson, so a null lesson or a lesson
        // without a unit leaves unit null and drops the numbered header line.
        var unit = lesson is null ? null : Curriculum.UnitOf(lesson);
        // The lesson! here holds because unit can only be non-null when lesson was non-null.
        header.Add(unit is null ? null : new TextBlock
        {
            Text = $"{lesson!.Number}. Ders · {unit.Title}",
            FontSize = 13, FontWeight = B.Medium, Foreground = Theme.Secondary,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
        });
        header.Add(new TextBlock
        {
            Text = lesson?.Title ?? "",
            FontSize = 26, FontWeight = B.Semibold,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
        });
        parts.Add(B.VStack(4, header.ToArray()));

        // Keeps only the new characters whose first rune has a keystroke on the current keyboard,
        // so a character the layout cannot produce gets no card. A null lesson or a null list
        // gives an empty list and no row.
        var newChars = lesson?.NewCharacters?.Where(c => keyboard.Stroke(c.EnumerateRunes().First()) is not null).ToList()
                       ?? new List<string>();
        if (newChars.Count > 0)
            parts.Add(B.HStack(12, newChars.Select(c => CharacterCard(c, keyboard)).ToArray()).Centered());

        if (lesson?.Tip is { } tip)
        {
            // Text lessons get a book icon and every other lesson kind gets a light bulb.
            var iconName = lesson.Kind.T == LessonKind.Type.Text ? "book" : "lightbulb";
            var tipText = B.LtrTip(B.Wrap(B.Ltr(B.Text(tip, 13, null, Theme.Secondary)), 2), tip);
            // Gives the tip text a fixed minimum height, so short and long tips keep the row the
            // same minimum size.
            tipText.MinHeight = 38;
            var tipLine = B.HStack(8, B.Icon(iconName, 14, Theme.Gold).Top().Margin(0, 2, 0, 0), tipText);
            // The second column is made star-sized so the tip text takes the remaining width and
            // wraps there, instead of pushing the row past its 560 cap.
            tipLine.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
            parts.Add(tipLine.MaxW(560).Centered());
        }

        // The step chips are always shown. The optional note follows them and is null when the
        // caller gives none.
        parts.Add(StepChips(session));
        parts.Add(note);

        var startButton = B.Button("Başla", start, primary: true);
        startButton.MinWidth = 130;
        parts.Add(B.VStack(6, startButton.Centered(),
            B.Text("Enter ile başlayın · yanlış tuş yazılmaz, doğrusu beklenir", 12, null, Theme.Tertiary).Centered()));

        return TrainingCard(B.VStack(14, parts.ToArray()));
    }

    // Yeni bir karakterin kartı: harf, parmak ve basılacak tuşun rozetleri.
    static UIElement CharacterCard(string character, KeyboardModel keyboard)
    {
        // The keystroke is looked up by the first rune rather than the first char, so a multi-rune
        // character is keyed by its leading code point. Stroke can still be null here, and the key
        // and finger badges below are then skipped.
        var first = character.EnumerateRunes().First();
        var stroke = keyboard.Stroke(first);
        var glyph = new TextBlock
        {
            Text = TrainingNames.Displayable(character),
            FontFamily = TrainingNames.Font(character),
            FontSize = TrainingNames.IsMark(character) ? 42 : 38,
            Foreground = Theme.Gold,
            HorizontalAlignment = HorizontalAlignment.Center,
            FlowDirection = FlowDirection.RightToLeft,
            TextLineBounds = TextLineBounds.Tight,
        };

        var stack = new List<UIElement>();
        stack.Add(new Grid { Height = 50, Children = { glyph.VAlign(VerticalAlignment.Center) } });
        // The name comes from the canonical form of the rune, falling back to the rune itself when
        // Canonical returns null.
        stack.Add(B.Ellipsis(B.Text(TrainingNames.Name(TypingText.Canonical(first) ?? first), 13, B.Medium).Centered()));

        if (stroke is { } s)
        {
            var keys = new List<UIElement>();
            // Modifier badges come before the key badge. A stroke needing Shift and AltGr yields
            // three badges: "Shift", "AltGr", then the Latin legend, or "?" when the code has no
            // legend.
            if (s.Shift) keys.Add(KeyLabel("Shift"));
            if (s.AltGr) keys.Add(KeyLabel("AltGr"));
            keys.Add(KeyLabel(keyboard.Legends.GetValueOrDefault(s.Code)?.Latin ?? "?"));
            stack.Add(B.HStack(3, keys.ToArray()).Centered());

            if (s.Finger is { } f)
                stack.Add(B.HStack(4, B.Circle(7, Theme.Brush(Fingers.ColorOf(f))),
                    B.Ellipsis(B.Text(Fingers.Name(f), 11, null, Theme.Secondary))).Centered());
        }

        var card = new Grid { Width = 128, Padding = new Thickness(0, 12, 0, 12), Background = Theme.Primary(0.04), CornerRadius = new CornerRadius(14) };
        card.Children.Add(B.VStack(6, stack.ToArray()));
        // The finger-coloured bar is aligned to the bottom with a -8 bottom margin, which pushes
        // it down into the card's 12-pixel padding beneath the content.
        if (stroke?.Finger is { } cf)
            card.Children.Add(new Border
            {
                Width = 36, Height = 3, CornerRadius = new CornerRadius(1.5),
                Background = Theme.Brush(Fingers.ColorOf(cf)),
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, -8),
            });
        return card;
    }

    static Border KeyLabel(string text) =>
        B.Box(B.Text(text, 12, B.Semibold).Centered().VAlign(VerticalAlignment.Center),
              Theme.Primary(0.08), 5, Theme.Primary(0.15), 1, new Thickness(3, 0, 3, 0))
         .MinW(22).Height(22);

    /// <summary>
    /// Builds one capsule per plan step, showing its title and the number of session items assigned
    /// to it, with a chevron between neighbours; for example, three steps give three capsules and
    /// two chevrons.
    /// </summary>
    static UIElement StepChips(TypingSession session)
    {
        var chips = new List<UIElement>();
        for (var i = 0; i < session.Plan.Steps.Count; i++)
        {
            if (i > 0) chips.Add(B.Icon("chevron.right", 9, Theme.Tertiary));
            // The lambda captures the loop variable i, which is safe here because Count runs at
            // once while i still holds this step's index.
            var count = session.Items.Count(x => x.Step == i);
            chips.Add(B.Capsule(
                B.HStack(5, B.Text(session.Plan.Steps[i].Title, 13), B.Text($"{count}", 12, null, Theme.Secondary)),
                Theme.Primary(0.06), 10, 4));
        }
        return B.HStack(8, chips.ToArray()).Centered();
    }

    // MARK: - Ders sonucu

    public static UIElement LessonResult(TypingSession session, TrainingProgress.LessonRecord? previous,
        Action onExit, Action onRetry, Action? onNext)
    {
        // Maps stars to a heading; any value other than 1 to 3, including 0, gets the
        // encouragement text.
        var title = session.Stars switch
        {
            3 => "Mükemmel",
            2 => "Çok iyi",
            1 => "Geçtiniz",
            _ => "Biraz daha çalışalım",
        };
        // Accuracy stays nullable so that a run without a value shows "–" instead of a percentage.
        int? accuracy = session.Accuracy;
        // These percentages are display text only; this method reads Stars and does not compute
        // it.
        var subtitle = session.Stars switch
        {
            3 => session.Accuracy == 100 ? "Bu dersi hatasız bitirdiniz." : $"%{session.Accuracy} doğrulukla üç yıldız aldınız.",
            2 => "Üç yıldız için %97 doğruluk gerekir.",
            1 => "İki yıldız için %92 doğruluk gerekir.",
            _ => "Geçmek için en az %85 doğruluk gerekir. Acele etmeden, doğru parmakla yazın.",
        };

        // A record needs an earlier best above zero and a strictly higher speed now, so a first
        // run or a tie is never marked as a record.
        var isRecord = previous is { BestSpeed: > 0 } p && session.StrokesPerMinute > p.BestSpeed;
        var showNext = onNext is not null && session.Stars > 0;

        var stats = new List<string>
        {
            $"{session.StrokesPerMinute} vuruş/dk" + (isRecord ? " (rekor)" : ""),
            "süre " + Time(session.Elapsed),
        };
        // The best shown is the larger of the stored best and this run; for example, a stored 180
        // and a current 200 print "en iyi 200 vuruş/dk" next to "200 vuruş/dk (rekor)".
        if (previous is { BestSpeed: > 0 } prev)
            stats.Add($"en iyi {Math.Max(prev.BestSpeed, session.StrokesPerMinute)} vuruş/dk");

        var buttons = new List<UIElement> { B.Button("Dersler", onExit) };
        // A passed run with a next action gets three buttons, with Retry secondary and Next
        // primary. Otherwise Retry becomes the primary button.
        if (showNext)
        {
            buttons.Add(B.Button("Tekrar", onRetry));
            // The onNext! here holds because showNext is only true when onNext is not null.
            var next = B.Button("Sonraki Ders", () => onNext!(), primary: true);
            next.MinWidth = 110;
            buttons.Add(next);
        }
        else
        {
            var retry = B.Button("Tekrar Dene", onRetry, primary: true);
            retry.MinWidth = 110;
            buttons.Add(retry);
        }

        var trouble = session.TroubleCharacters;
        return TrainingCard(B.VStack(16,
            new StarRow(session.Stars).Centered(),
            B.VStack(4,
                B.Text(title, 26, B.Semibold).Centered(),
                B.Text(subtitle, 14, null, Theme.Secondary).Centered()),
            B.VStack(2,
                B.Text(accuracy is { } acc ? $"%{acc}" : "–", 44, B.Semibold, session.Stars > 0 ? Theme.Gold : Theme.Text).Centered(),
                B.Text("doğruluk", 14, null, Theme.Secondary).Centered(),
                B.Text(string.Join(" · ", stats), 12, null, Theme.Secondary).Centered()
                    .Margin(0, 4, 0, 0)).Centered(),
            trouble.Count > 0
                ? B.HStack(8, new UIElement[] { B.Text("Zorlandığınız:", 13, null, Theme.Secondary) }
                        .Concat(trouble.Select(t => Glyph.Make(t, Theme.Orange, 22)))
                        .ToArray()).Centered()
                : null,
            B.HStack(10, buttons.ToArray()).Centered()));
    }

    /// <summary>
    /// Truncates to whole seconds and shows "N sn" under a minute, otherwise minutes and
    /// zero-padded seconds; for example, 125.7 becomes 125 and then "2:05".
    /// </summary>
    public static string Time(double seconds)
    {
        var total = (int)seconds;
        return total < 60 ? $"{total} sn" : $"{total / 60}:{total % 60:00}";
    }

    /// <summary>
    /// A large value over a label; with no tint the value uses the normal text brush.
    /// </summary>
    static UIElement BigMetric(string value, string label, Windows.UI.Color? tint = null) =>
        B.VStack(2,
            B.Text(value, 40, B.Semibold, tint is { } c ? Theme.Brush(c) : Theme.Text).Centered(),
            B.Text(label, 14, null, Theme.Secondary).Centered());

    // MARK: - Sınav

    // Sınava girerken gösterilen kurallar: klavye, ipucu ve okunuş kapalı; her kelimeden sonra boşluk beklenir.
    public static UIElement ExamIntro(TypingSession session, WritingFont family, Action start, UIElement? note = null)
    {
        UIElement Rule(string icon, string text) =>
            B.HStack(8, B.Icon(icon, 14, Theme.Gold).Width(22), B.Wrap(B.Text(text, 13, null, Theme.Secondary)));

        // The shared training data may be null, and the exam title and source then fall back to
        // empty text.
        var exam = TrainingData.Shared?.ExamData;
        var progress = TrainingProgress.Shared;
        // The sample line is the first segment of the first plan step. It is drawn right-to-left
        // in the chosen writing font and trimmed with an ellipsis beyond 700 pixels.
        var segment = session.Plan.Steps.FirstOrDefault()?.Segments.FirstOrDefault();

        var sample = segment?.Text is { } segmentText
            ? new TextBlock
            {
                Text = segmentText, FontFamily = WritingFontInfo.Family(family),
                FontSize = 26, Foreground = Theme.Gold, FlowDirection = FlowDirection.RightToLeft,
                TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center,
                MaxWidth = 700,
            }
            : null;

        var startButton = B.Button("Sınava Başla", start, primary: true);
        startButton.MinWidth = 150;

        // The word count is the number of session items, and the paragraph count is the number of
        // segments in the first step, or 0 when there is no step.
        return TrainingCard(B.VStack(16,
            B.Icon("doc.text", 40, Theme.Gold).Centered(),
            B.VStack(4,
                B.Text("Sınav", 13, B.Medium, Theme.Secondary).Centered(),
                B.Text(exam?.Title ?? "", 28, B.Semibold).Centered(),
                B.Text($"{exam?.Source ?? ""} · {session.Items.Count} kelime · {session.Plan.Steps.FirstOrDefault()?.Segments.Count ?? 0} paragraf",
                       14, null, Theme.Secondary).Centered()),
            sample,
            B.VStack(8,
                Rule("eye", "Klavye, ipucu ve okunuş gösterilmez."),
                Rule("space", "Her kelimeden sonra boşluğa basın; geçilen kelimeye dönülmez."),
                Rule("font", "Hadislerin harekeleri de yazılır; harekelerin sırası önemli değildir."),
                Rule("seal", $"Geçmek için metnin tamamını en az %{TrainingProgress.ExamResult.PassAccuracy} doğrulukla yazın.")).MaxW(520).Centered(),
            progress.BestExam is { } best
                ? B.Label($"En iyi sonucunuz: {best.WordsPerMinute} kelime/dk · %{best.Accuracy}" +
                          (best.Passed ? " · geçti" : ""), "trophy", Theme.Secondary).Centered()
                : null,
            note,
            startButton.Centered()));
    }

    public static UIElement ExamResult(TypingSession session, WritingFont family, Action onExit, Action onRetry)
    {
        // The exam is complete once the session index reaches the item count. Passing needs both
        // completion and accuracy at least PassAccuracy, so a high accuracy on an unfinished run
        // still fails. A null accuracy counts as 0.
        var complete = session.Index >= session.Items.Count;
        var accuracy = session.Accuracy ?? 0;
        var passed = complete && accuracy >= TrainingProgress.ExamResult.PassAccuracy;

        UIElement? trouble = null;
        if (session.WrongWords.Count > 0)
        {
            var flow = new RightToLeftFlow { Spacing = 10, LineSpacing = 8, Padding = new Thickness(4) };
            // Each wrong word pairs the expected text with the typed attempt. Its box shows the
            // expected word in gold with the struck-through red attempt below it, flowing
            // right-to-left.
            foreach (var (arabic, attempt) in session.WrongWords)
                flow.Children.Add(B.Box(B.VStack(0,
                    new TextBlock
                    {
                        Text = arabic, FontFamily = WritingFontInfo.Family(family),
                        FontSize = 24, Foreground = Theme.Gold, HorizontalAlignment = HorizontalAlignment.Center,
                        FlowDirection = FlowDirection.RightToLeft,
                    },
                    new TextBlock
                    {
                        Text = attempt, FontFamily = WritingFontInfo.Family(family),
                        FontSize = 17, Foreground = Theme.Brush(Theme.Red), TextDecorations = TextDecorations.Strikethrough,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        FlowDirection = FlowDirection.RightToLeft,
                    }),
                    new SolidColorBrush(Theme.WithAlpha(Theme.Red, 0.06)), 8, null, 0, new Thickness(8, 4, 8, 4)));
            // The list scrolls once it passes 150 pixels, so a long list of wrong words cannot
            // stretch the card.
            var scroll = flow.Scroll(false);
            scroll.MaxHeight = 150;
            trouble = B.VStack(6, B.Text($"Hatalı kelimeler ({session.WrongWords.Count})", 13, B.Medium, Theme.Secondary), scroll)
                .MaxW(640).Stretch();
        }

        var retry = B.Button("Tekrar Dene", onRetry, primary: true);
        retry.MinWidth = 110;
        // The icon distinguishes three states: a gold rosette when passed, a seal when finished
        // but failed, and a flag when the exam was stopped early.
        return TrainingCard(B.VStack(14,
            B.Icon(passed ? "rosette" : complete ? "seal" : "flag", 42, passed ? Theme.Gold : Theme.Secondary).Centered(),
            B.VStack(4,
                B.Text(passed ? "Sınavı geçtiniz" : complete ? "Sınav tamamlandı" : "Sınav yarıda bitirildi", 26, B.Semibold).Centered(),
                B.Text(passed ? $"Yazı Mektubu'nu %{accuracy} doğrulukla yazdınız."
                               : $"Geçmek için metnin tamamını en az %{TrainingProgress.ExamResult.PassAccuracy} doğrulukla yazmalısınız.", 14, null, Theme.Secondary).Centered()),
            B.VStack(6,
                B.HStack(40,
                    BigMetric($"%{accuracy}", "doğruluk", passed ? Theme.GoldColor : null),
                    BigMetric($"{session.Results.Count}/{session.Items.Count}", "kelime")).Centered(),
                B.Text($"{session.WordsPerMinute} kelime/dk · {session.StrokesPerMinute} vuruş/dk · süre {Time(session.Elapsed)}",
                       12, null, Theme.Secondary).Centered()).Centered(),
            trouble,
            B.HStack(10, B.Button("Dersler", onExit), retry).Centered()));
    }
}
