/*
 * Hosts one typing session, either a lesson or an exam, inside a WinUI grid and redraws itself
 * whenever the session raises Changed. The constructor links the TextBox and the session in both
 * directions: user edits go to InputChanged, and text the session pushes back arrives through
 * InputReset, guarded by settingInput. When the phase changes, the header is rebuilt, the body
 * swaps between the intro card, the running view and the result card, and focus moves; within the
 * Running phase only the word area, stats, hint and input colours are refreshed. UpdateGuide
 * follows every change, and Save writes lesson or exam results into the shared TrainingProgress
 * once the session finishes.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Keyboard;
using OsmanlicaKlavye.Training;
using OsmanlicaKlavye.Ui;
using Windows.Foundation;
using Windows.System;
using Border = Microsoft.UI.Xaml.Controls.Border;

namespace OsmanlicaKlavye.Views;

/// <summary>Çalışma ekranı. Ders ve sınav aynı kabuğu
/// kullanır; akışı yalnız <see cref="TypingSession"/> sürer.</summary>
public sealed class SessionView : Grid
{
    readonly string title;
    readonly TrainingLesson? lesson;
    readonly KeyboardModel keyboard;
    /// <summary>
    /// Caller callbacks for leaving, restarting and moving to the next lesson; the header, the
    /// Ctrl+R shortcut, Enter and the result cards all invoke them.
    /// </summary>
    readonly Action onExit, onRetry, onNext;
    readonly TypingSession session;
    /// <summary>
    /// The shared progress store; Save is the only method here that writes to it.
    /// </summary>
    readonly TrainingProgress progress = TrainingProgress.Shared;
    /// <summary>
    /// Fixed shortcut option: HintLine receives it, and UpdateGuide highlights its keys while the
    /// Ottoman layout is not selected.
    /// </summary>
    readonly InputShortcut.Option shortcut = InputShortcut.Demo;

    /// <summary>Yeni sonuç kaydedilmeden önceki ders kaydı; sonuç kartında karşılaştırılır.</summary>
    TrainingProgress.LessonRecord? previousRecord;

    readonly Grid header = new();
    readonly Grid progressHost = new();
    readonly TransitionHost body = new();          // bütün aşamalar bunu değiştirir
    readonly Grid toggleHost = new();              // klavye aç/kapa düğmesi
    readonly Grid keyboardHost = new();
    /// <summary>
    /// Zero-size focusable control that holds focus outside the Running phase, so key presses still
    /// land inside this grid where KeyDown and the accelerators listen.
    /// </summary>
    readonly ContentControl focusSink = new() { IsTabStop = true, Width = 0, Height = 0, UseSystemFocusVisuals = false };
    /// <summary>
    /// Not readonly because RenderHeader creates a new grid on each Running header; RenderStats
    /// always fills whichever instance is current.
    /// </summary>
    Grid statsHost = new();
    /// <summary>
    /// Replaced on every RenderHeader; UpdateStepLine writes into the current instance.
    /// </summary>
    TextBlock stepLine = B.Text("", 13, color: Theme.Secondary);

    readonly Grid wordsHost = new();               // kelime şeridi + okunuş ya da düzyazı
    /// <summary>
    /// Replaced by RenderWords in strip style; OnSessionChanged updates only its text between
    /// rebuilds.
    /// </summary>
    TextBlock readingLine = B.Center(B.Text(" ", 15, color: Theme.Secondary));

    /// <summary>Arayüz ölçeği için bölmenin son ölçüsü.</summary>
    Size pageSize = new(780, 700);

    /// <summary>
    /// Blocks text insertions when it reports the wrong keyboard; it is suppressed outside the
    /// Running phase.
    /// </summary>
    readonly WrongKeyboardBar gate;
    readonly TextBox input;
    readonly Border inputBox;
    readonly HintLine hint;
    /// <summary>
    /// Built once in the constructor and returned by PhaseView every time the session enters
    /// Running.
    /// </summary>
    readonly Grid runningView;

    /// <summary>
    /// At most one of wordStrip and passage is non-null at a time; whether passage is null tells
    /// which word-area style is currently built.
    /// </summary>
    ProgressStrip? strip;
    WordStrip? wordStrip;
    PassageArea? passage;

    /// <summary>
    /// Last phase actually rendered, so OnSessionChanged can tell a phase transition apart from a
    /// progress update.
    /// </summary>
    TypingSession.Phase shownPhase;
    /// <summary>
    /// True while the session writes into the TextBox, so TextChanged does not echo the text back
    /// and BeforeTextChanging does not block it.
    /// </summary>
    bool settingInput;

    /// <summary>Dar ekranda "Baştan", "Okunuş" ve Yazı tipi düğmeleri daralır.</summary>
    bool compact;
    /// <summary>
    /// Speed label in the current stats row; null when the header has no stats, and SetCompact
    /// hides it.
    /// </summary>
    TextBlock? speedText;
    readonly List<ContentControl> toolButtons = new();

    /// <summary>
    /// plan is a factory called exactly once, when the session is created.
    /// </summary>
    public SessionView(string title, TrainingLesson? lesson, Func<SessionPlan> plan, TypingSession.Mode mode,
        KeyboardModel keyboard, Action onExit, Action onRetry, Action onNext)
    {
        this.title = title;
        this.lesson = lesson;
        this.keyboard = keyboard;
        this.onExit = onExit;
        this.onRetry = onRetry;
        this.onNext = onNext;
        session = new TypingSession(plan(), mode);
        // Recorded immediately so the first Changed event is compared against the starting phase.
        shownPhase = session.CurrentPhase;

        Padding = new Thickness(28, 20, 28, 20);
        MaxWidth = 1056;

        // The warning bar's context follows the mode, and it checks against the keyboard's layout.
        gate = new WrongKeyboardBar(mode == TypingSession.Mode.Exam ? WrongKeyboardBar.Context.Exam : WrongKeyboardBar.Context.Lesson, keyboard.Layout);
        gate.Suppressed = !(session.CurrentPhase == TypingSession.Phase.Running);

        // Base font size 28; ApplyScale later multiplies it by the page scale.
        input = PlainText.Make(WritingFontInfo.Family(Family), 28, Theme.GoldColor, true, false);
        inputBox = B.Box(input, Theme.WritingSurface, 14, Theme.Primary(0.12), 1, new Thickness(22, 0, 22, 0));
        input.BeforeTextChanging += (_, e) =>
        {
            // Programmatic writes and any phase other than Running skip the keyboard check
            // entirely.
            if (settingInput || session.CurrentPhase != TypingSession.Phase.Running) return;
            // Yalnız ekleme engellenir; silme ve aynı metin geçer.
            if (e.NewText.Length < input.Text.Length || e.NewText == input.Text) return;
            // A blocked insertion is cancelled before it reaches the TextBox, so the session never
            // sees it.
            if (gate.CheckBlocking()) { e.Cancel = true; gate.Shake(); }
        };
        // Each user edit sends the full current text to the session, not a delta.
        input.TextChanged += (_, _) => { if (!settingInput) session.InputChanged(input.Text); };
        session.InputReset += text =>
        {
            settingInput = true;
            input.Text = text;
            // Puts the caret after the pushed text so typing continues at the end.
            input.SelectionStart = text.Length;
            settingInput = false;
        };

        hint = new HintLine(session, keyboard, shortcut);

        // Giriş kutusunu ve uyarıyı üst üste koy: en çok 640 piksel genişlikte kalsın,
        // uyarı da kutunun yerine otursun.
        var typingStack = new Grid { MaxWidth = 640, MinHeight = 96, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Input box and warning bar share one grid cell; when the bar is shown the box drops to
        // opacity 0 and the bar takes its place.
        typingStack.Children.Add(B.VAlign(B.Centered(inputBox), VerticalAlignment.Center));
        typingStack.Children.Add(B.VAlign(gate, VerticalAlignment.Center));
        gate.ShownChanged += shown => inputBox.Opacity = shown ? 0 : 1;

        runningView = B.VStack(14, wordsHost, typingStack, B.Centered(B.Height(hint, 22)));

        // A mistake flashes the last physical key in the wrong tint, if there is one, and shakes
        // the input box.
        session.OnMistake = () =>
        {
            if (keyboard.LastTyped is { } t) keyboard.FlashKeys(new[] { t }, KeyTint.Wrong);
            Anim.Shake(inputBox);
        };
        session.OnFinish = Save;
        // True only when the last typed key is the key that produces the expected scalar and the
        // Shift and AltGr layer flags match; for example, the right key pressed without a required
        // Shift returns false.
        session.PressedExpectedKey = scalar =>
        {
            if (keyboard.LastTyped is not { } t) return false;
            return keyboard.Stroke(scalar) is { } s && s.Code == t
                && s.Shift == keyboard.Layer.HasFlag(PcKeyboard.Mods.Shift)
                && s.AltGr == keyboard.Layer.HasFlag(PcKeyboard.Mods.AltGr);
        };
        session.Changed += OnSessionChanged;
        // Widths below 820 switch to compact; ApplyScale runs only when the scale moves by more
        // than 0.01, which avoids rebuilding the word area on tiny resizes.
        SizeChanged += (_, e) =>
        {
            var before = Scale;
            pageSize = e.NewSize;
            SetCompact(e.NewSize.Width < 820);
            if (Math.Abs(before - Scale) > 0.01) ApplyScale();
        };

        Build();
        KeyDown += OnKeyDown;
        Loaded += (_, _) =>
        {
            // Removing before adding keeps a single subscription if Loaded fires more than once.
            keyboard.InputSourceChanged -= OnSourceChanged;
            keyboard.InputSourceChanged += OnSourceChanged;
            // Finger hints are off during exams.
            keyboard.ShowsFingers = !IsExam;
            UpdateGuide();
            FocusForPhase();
            // Debug automatic typing starts only when the debug argument is positive.
            if (DebugArgs.AutoType > 0) session.DebugAutoType(DebugArgs.AutoType);
        };
        // Detaches from the shared keyboard model once the view leaves the tree.
        Unloaded += (_, _) => keyboard.InputSourceChanged -= OnSourceChanged;
    }

    /// <summary>
    /// Lays out three rows: the header, the progress strip, and a star row holding the body, the
    /// keyboard toggle and the keyboard.
    /// </summary>
    void Build()
    {
        // Üç satır: başlık, ölçer, aşama.
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star) })
            RowDefinitions.Add(new RowDefinition { Height = height });
        RowSpacing = 14;
        RenderHeader();
        Children.Add(header);

        strip = new ProgressStrip(session);
        progressHost.Children.Clear();
        progressHost.Children.Add(strip);
        // The progress strip is visible only in the Running phase; OnSessionChanged keeps this in
        // step afterwards.
        progressHost.Visibility = session.CurrentPhase == TypingSession.Phase.Running ? Visibility.Visible : Visibility.Collapsed;
        Children.Add(B.Row(progressHost, 1));

        // The first body appears with a 200 ms opacity transition; later phase changes use
        // ScaleFade in OnSessionChanged.
        body.Show(PhaseView(), TransitionHost.Kind.Opacity, 200, Ease.InOut, false);

        toggleHost.Children.Add(B.Centered(KeyboardToggle.Make(ShowsKeyboardSetting, ToggleKeyboard)));
        // The toggle appears only in lessons and disappears on the result screen.
        toggleHost.Visibility = !IsExam && session.CurrentPhase != TypingSession.Phase.Finished
            ? Visibility.Visible : Visibility.Collapsed;
        keyboardHost.Children.Add(KeyboardCropView.Whole(keyboard));
        keyboardHost.HorizontalAlignment = HorizontalAlignment.Center; // dar ekranda budanmasın
        keyboardHost.MinHeight = 130;
        keyboardHost.Visibility = ShowsKeyboard ? Visibility.Visible : Visibility.Collapsed;
        var group = new CenteredGroup { Spacing = 14 };
        group.Children.Add(body);
        group.Children.Add(toggleHost);
        group.Children.Add(keyboardHost);
        Children.Add(B.Row(group, 2));
        // focusSink must be part of the tree to be able to take focus.
        Children.Add(focusSink);

        // Kısayollar odak nerede olursa olsun çalışır.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        // Cleared first so a second Build would not stack duplicate accelerators.
        KeyboardAccelerators.Clear();
        var restart = new KeyboardAccelerator { Key = VirtualKey.R, Modifiers = VirtualKeyModifiers.Control };
        // Ctrl+R is swallowed on the intro without restarting, because there is nothing to restart
        // yet.
        restart.Invoked += (_, e) => { if (session.CurrentPhase != TypingSession.Phase.Intro) onRetry(); e.Handled = true; };
        KeyboardAccelerators.Add(restart);
        var toggle = new KeyboardAccelerator { Key = VirtualKey.K, Modifiers = VirtualKeyModifiers.Control };
        toggle.Invoked += (_, e) => { ToggleKeyboard(); e.Handled = true; };
        KeyboardAccelerators.Add(toggle);
    }

    void FocusForPhase()
    {
        // The TextBox is present only while Running; every other phase parks focus on the sink.
        if (session.CurrentPhase == TypingSession.Phase.Running) input.Focus(FocusState.Programmatic);
        else focusSink.Focus(FocusState.Programmatic);
    }

    /// <summary>Enter girişte oturumu başlatır, sonuçta sonraki derse ya da baştan başlamaya geçer.</summary>
    void OnKeyDown(object s, KeyRoutedEventArgs e)
    {
        // Only Enter presses that nothing else has handled are considered.
        if (e.Key != VirtualKey.Enter || e.Handled) return;
        if (session.CurrentPhase == TypingSession.Phase.Intro)
        {
            session.Start();
            e.Handled = true;
        }
        else if (session.CurrentPhase == TypingSession.Phase.Finished)
        {
            // Enter moves to the next lesson only for a lesson with at least one star; an exam, or
            // zero stars, restarts instead.
            if (!IsExam && onNext != null && session.Stars > 0) onNext();
            else onRetry();
            e.Handled = true;
        }
    }

    void ToggleKeyboard()
    {
        // Also guards the Ctrl+K accelerator, which stays registered during exams.
        if (IsExam) return; // sınavda bu seçenek hiç yok
        // Flips the saved setting; ShowsKeyboard reads it again on the next line that uses it.
        Settings.Set(Keys.TrainingShowsKeyboard, !ShowsKeyboardSetting);
        toggleHost.Children.Clear();
        // The toggle is rebuilt because it is created from the setting's current value.
        toggleHost.Children.Add(B.Centered(KeyboardToggle.Make(ShowsKeyboardSetting, ToggleKeyboard)));
        if (ShowsKeyboard)
        {
            keyboardHost.Visibility = Visibility.Visible;
            // Starts 60 pixels down and transparent, then slides up and fades in.
            Anim.Set(keyboardHost, offsetY: 60, opacity: 0);
            Anim.Move(keyboardHost, offsetY: 0);
            Anim.Fade(keyboardHost, 1);
        }
        else
        {
            Anim.Move(keyboardHost, offsetY: 60);
            // Collapses only once the fade finishes, so the slide-out stays visible.
            Anim.Fade(keyboardHost, 0, completion: () => keyboardHost.Visibility = Visibility.Collapsed);
        }
        // A passage uses the extra height when the keyboard is hidden.
        passage?.SetTall(!ShowsKeyboard);
    }

    void OnSessionChanged()
    {
        // A phase transition rebuilds the header, body and visibilities; anything else in Running
        // only updates what is already built.
        if (session.CurrentPhase != shownPhase)
        {
            shownPhase = session.CurrentPhase;
            gate.Suppressed = !(shownPhase == TypingSession.Phase.Running);
            RenderHeader();
            progressHost.Visibility = shownPhase == TypingSession.Phase.Running ? Visibility.Visible : Visibility.Collapsed;
            body.Show(PhaseView(), TransitionHost.Kind.ScaleFade, 300, Ease.InOut, true);
            toggleHost.Visibility = !IsExam && shownPhase != TypingSession.Phase.Finished
                ? Visibility.Visible : Visibility.Collapsed;
            // Klavye artık gösterilmeyecekse söndürülüp kaldırılsın.
            if (!ShowsKeyboard && keyboardHost.Visibility == Visibility.Visible)
                Anim.Fade(keyboardHost, 0, completion: () => keyboardHost.Visibility = Visibility.Collapsed);
            // Focus is queued on the dispatcher, so it runs after this handler returns and after
            // the new phase view has been handed to body.
            DispatcherQueue.TryEnqueue(FocusForPhase);
        }
        else if (shownPhase == TypingSession.Phase.Running)
        {
            UpdateStepLine();
            strip?.Update();
            // Adım değişip yazı biçimi (şerit ya da düzyazı) değiştiyse kelime alanı yeniden kurulur.
            if ((session.Step?.Style == SessionPlan.Style.Passage) != (passage != null) && session.Current != null) RenderWords();
            wordStrip?.Update();
            passage?.Update();
            // Shows a single space rather than an empty string, keeping the line's height when no
            // reading is shown.
            readingLine.Text = ShowsReading ? session.Current?.Reading ?? " " : " ";
            // Off-track input turns the text red and gives the box a 1.5 red border at 0.6 alpha;
            // on-track input keeps gold text and a 1-wide faint border.
            var inputOnTrack = session.IsOnTrack;
            PlainText.SetColor(input, inputOnTrack ? Theme.GoldColor : Theme.Red);
            inputBox.BorderBrush = inputOnTrack
                ? Theme.Primary(0.12)
                : new SolidColorBrush(Theme.WithAlpha(Theme.Red, 0.6));
            inputBox.BorderThickness = new Thickness(inputOnTrack ? 1 : 1.5);
            hint.Render();
            RenderStats();
        }
        // The key guide is refreshed after every session change, in every phase.
        UpdateGuide();
    }

    // MARK: - Üst çubuk ve istatistik

    // Dar ekranda Yazı tipi / Okunuş / Baştan düğmeleri simgeye düşer.
    void RenderHeader()
    {
        // Rebuilt from scratch, and the old tool buttons and speed label are dropped, so
        // SetCompact touches only current controls.
        header.Children.Clear();
        toolButtons.Clear();
        speedText = null;
        var exit = B.Tip(B.Borderless(B.HStack(6, B.Icon("chevron.left", 12, Theme.Accent), B.Text("Dersler", 14, color: Theme.Accent)), onExit), "Ders listesine dön");

        // A new step line is created here; it is shown under the title only while Running.
        stepLine = B.Text("", 13, color: Theme.Secondary);
        UpdateStepLine();
        var titles = B.VStack(2,
            B.Ellipsis(B.Text(title, 17, B.Semibold)),
            session.CurrentPhase == TypingSession.Phase.Running ? stepLine : null);
        var items = new List<UIElement> { exit, titles, B.Spacer() };
        if (session.CurrentPhase == TypingSession.Phase.Running)
        {
            // Stats and tool buttons exist only in the Running header.
            statsHost = new Grid();
            items.Add(statsHost);
            RenderStats();

            // Yazı tipini aşağı açılan listede seç.
            var picker = new MenuFlyout();
            foreach (var font in WritingFontInfo.All)
            {
                // The radio group keeps one font checked, starting from the current font.
                var choice = new RadioMenuFlyoutItem { Text = WritingFontInfo.Title(font), IsChecked = font == Family, GroupName = "font" };
                choice.Click += (_, _) =>
                {
                    // Saves the font globally, then rebuilds the words and the header so the check
                    // mark moves.
                    WritingFontInfo.Current = font;
                    input.FontFamily = WritingFontInfo.Family(font);
                    RenderWords();
                    RenderHeader();
                };
                picker.Items.Add(choice);
            }
            var fontButton = ToolButtons.Menu("Yazı tipi", "font", picker);
            ToolTipService.SetToolTip(fontButton, "Yazı tipi (yazdıkça boyama yalnız Sistem fontunda)");
            toolButtons.Add(fontButton);
            // The reading toggle is only for lessons; changing it saves the setting and rebuilds
            // the word area.
            if (!IsExam) toolButtons.Add(ToolButtons.Toggle("Okunuş", "reading", ShowsReading, on =>
            {
                Settings.Set(Keys.TrainingShowsReading, on);
                RenderWords();
            }));
            toolButtons.Add(ToolButtons.Make("Baştan", "refresh", onRetry, "Ctrl+R"));
            // New buttons take the current compact state, since SetCompact only reaches existing
            // buttons.
            foreach (var button in toolButtons) { ToolButtons.SetCompact(button, compact); items.Add(button); }
            // Exams get a button that ends the session early.
            if (IsExam) items.Add(B.Tip(B.Button("Bitir", session.FinishEarly), "Sınavı burada bitir ve sonucu gör"));
        }
        // Items sit tighter in compact mode: spacing 8 instead of 12.
        header.Children.Add(B.HStack(compact ? 8 : 12, items.ToArray()));
    }

    void SetCompact(bool value)
    {
        // Unchanged values return early, so resizes within one width band cost nothing.
        if (compact == value) return;
        compact = value;
        foreach (var button in toolButtons) ToolButtons.SetCompact(button, value);
        // Hız yazısı yalnız metnin sığdığı genişlikte gösterilir.
        if (speedText != null) speedText.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Leaves the old text in place when there is no step. The number is the current item's step
    /// index plus one: index 1 of 3 steps reads "Title · 2/3", and a plan with a single step shows
    /// only the title.
    /// </summary>
    void UpdateStepLine()
    {
        if (session.Step is not { } step) return;
        int number = (session.Current?.Step ?? 0) + 1;
        stepLine.Text = session.Plan.Steps.Count > 1
            ? $"{step.Title} · {number}/{session.Plan.Steps.Count}"
            : step.Title;
    }

    void RenderStats()
    {
        statsHost.Children.Clear();
        // Accuracy reads like "%95", or a dash while it is still null.
        var children = new List<UIElement> { Chip(session.Accuracy is { } a ? $"%{a}" : "–", "doğruluk", "scope") };
        // Exams add a word counter of the current index over the total item count.
        if (IsExam) children.Add(Chip($"{session.Index}/{session.Items.Count}", "kelime", "words"));
        // Exams report words per minute; lessons report strokes per minute.
        speedText = B.Text(IsExam ? $"{session.WordsPerMinute} kelime/dk" : $"{session.StrokesPerMinute} vuruş/dk",
            12, color: Theme.Secondary);
        speedText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        children.Add(speedText);
        statsHost.Children.Add(B.HStack(8, children.ToArray()));
        // Opacity 0 until the session has a start time, so the stats keep their space without
        // showing zeros.
        statsHost.Opacity = session.StartedAt.HasValue ? 1 : 0;
    }

    /// <summary>
    /// The label is always the tooltip; it appears as text beside the value only when it contains
    /// '/'.
    /// </summary>
    static Border Chip(string value, string label, string icon) =>
        B.Tip(B.Capsule(B.HStack(5,
            B.Icon(icon, 12, Theme.Gold),
            B.Text(value, 14, B.Semibold),
            label.Contains('/') ? B.Text(label, 12, color: Theme.Secondary) : null), Theme.Primary(0.05), 10, 6), label);

    // MARK: - Görünüm

    Microsoft.UI.Xaml.UIElement PhaseView()
    {
        // Old word views are released so Running updates can't reach views that are no longer
        // shown.
        wordStrip = null;
        passage = null;
        switch (session.CurrentPhase)
        {
            case TypingSession.Phase.Intro:
                // The intro note is built from the current layout and told whether this is a
                // lesson.
                var note = new SwitchFirstNote(keyboard.Layout, !IsExam);
                return IsExam
                    ? Cards.ExamIntro(session, Family, session.Start, note)
                    : Cards.LessonIntro(lesson!, session, keyboard, session.Start, note);
            case TypingSession.Phase.Finished:
                return IsExam
                    ? Cards.ExamResult(session, Family, onExit, onRetry)
                    : Cards.LessonResult(session, previousRecord, onExit, onRetry, onNext);
            default:
                // Entering Running reapplies the current font and scale; ApplyScale also builds
                // the word area.
                input.FontFamily = WritingFontInfo.Family(Family);
                ApplyScale();
                hint.Render();
                return runningView;
        }
    }

    /// <summary>
    /// Derived from the last measured page size.
    /// </summary>
    double Scale => PageScale.Of(pageSize);

    void ApplyScale()
    {
        // Base sizes are 28, 440 and 64; at a scale of 0.9 these become 25.2, 396 and 57.6.
        input.FontSize = 28 * Scale;
        inputBox.Width = 440 * Scale;
        inputBox.Height = 64 * Scale;
        // The word area is rebuilt at the new scale only while Running, where it is shown.
        if (session.CurrentPhase == TypingSession.Phase.Running) RenderWords();
    }

    void RenderWords()
    {
        wordsHost.Children.Clear();
        wordStrip = null;
        passage = null;
        // Passage steps get a PassageArea, with reading only in lessons and tall when the keyboard
        // is hidden; any other style gets a word strip plus a reading line.
        if (session.Step?.Style == SessionPlan.Style.Passage)
        {
            passage = new PassageArea(session, Family, ShowsReading && !IsExam, !ShowsKeyboard, Scale) { MaxWidth = 760 };
            wordsHost.Children.Add(passage);
            return;
        }
        wordStrip = new WordStrip(session, Family, Scale);
        // Reading text size 15 and line height 20 are both multiplied by the scale.
        readingLine = B.Center(B.Text(ShowsReading ? session.Current?.Reading ?? " " : " ", 15 * Scale, color: Theme.Secondary));
        readingLine.Height = 20 * Scale;
        wordsHost.Children.Add(B.VStack(14, wordStrip, readingLine));
    }

    void UpdateGuide()
    {
        // Sınavda klavye ipucu verilmez.
        if (IsExam) { keyboard.Guide(Array.Empty<ushort>()); return; }
        switch (session.CurrentPhase)
        {
            case TypingSession.Phase.Intro:
                // Highlights the keys for the first rune of each new character in the lesson;
                // characters with no stroke on this keyboard are skipped.
                keyboard.Guide((lesson?.NewCharacters ?? Array.Empty<string>())
                    .Select(c => keyboard.Stroke(c.EnumerateRunes().First())).Where(s => s.HasValue)
                    .SelectMany(s => s!.Value.AllKeys));
                break;
            case TypingSession.Phase.Finished:
                keyboard.Guide(Array.Empty<ushort>());
                break;
            default:
                // Without the Ottoman layout, the guide shows the shortcut's keys, or none.
                if (!keyboard.OttomanSelected)
                {
                    keyboard.Guide(shortcut?.Keys ?? Array.Empty<ushort>());
                    break;
                }
                // Off-track input guides only the fixed key code 14, in place of the next
                // character.
                if (!session.IsOnTrack) { keyboard.Guide(new ushort[] { 14 }); break; }
                // Otherwise it guides every key needed for the next expected scalar, and clears
                // the guide when there is none.
                if (session.NextScalar is { } s && keyboard.Stroke(s) is { } stroke) keyboard.Guide(stroke.AllKeys);
                else keyboard.Guide(Array.Empty<ushort>());
                break;
        }
    }

    /// <summary>Giriş kaynağı değişince kılavuz, ipucu ve uyarı yenilenir.</summary>
    void OnSourceChanged() { UpdateGuide(); hint.Render(); gate.Refresh(); }

    // MARK: - Kaydetme

    void Save()
    {
        // Runs as the session's OnFinish, before the Finished phase view is built, which is why
        // previousRecord is ready for the lesson result card.
        switch (session.SessionMode)
        {
            case TypingSession.Mode.Lesson:
                // Her ders karakter istatistiklerini besler, zayıf harf tekrarı da.
                progress.Merge(session.CharStats);
                // Zayıf harf tekrarı bir ders değildir: derslerden hesaplanır, kendisi kaydedilmez.
                if (lesson == null || lesson.Kind.T == LessonKind.Type.WeakLetters) break;
                // Eski kayıt, yeni kayıt yazılmadan önce kopyalanır: Record kaydı yerinde
                // değiştirir, kopya olmasa önceki sonuç hep yenisiyle aynı görünürdü.
                previousRecord = progress.Lessons.GetValueOrDefault(lesson.Id) is { } old
                    ? new TrainingProgress.LessonRecord { Stars = old.Stars, BestSpeed = old.BestSpeed, BestAccuracy = old.BestAccuracy, Attempts = old.Attempts }
                    : null;
                // A null accuracy is stored as 0.
                progress.Record(lesson.Id, session.Stars, session.StrokesPerMinute, session.Accuracy ?? 0);
                break;
            case TypingSession.Mode.Exam:
                // Seconds are truncated to whole numbers; Completed is true only when the index
                // has reached the item count.
                progress.Record(new TrainingProgress.ExamResult
                {
                    WordsPerMinute = session.WordsPerMinute,
                    StrokesPerMinute = session.StrokesPerMinute,
                    Accuracy = session.Accuracy ?? 0,
                    Seconds = (int)session.Elapsed,
                    WrongWords = session.WrongWords.Count,
                    Completed = session.Index >= session.Items.Count,
                });
                break;
        }
    }

    /// <summary>
    /// Nearly every visibility decision in this class branches on this mode check.
    /// </summary>
    bool IsExam => session.SessionMode == TypingSession.Mode.Exam;
    /// <summary>
    /// Always read fresh, so a font picked in the menu takes effect on the next render.
    /// </summary>
    WritingFont Family => WritingFontInfo.Current;
    /// <summary>Klavye isteğe bağlı.</summary>
    bool ShowsKeyboardSetting => Settings.Get(Keys.TrainingShowsKeyboard, true);
    /// <summary>Sınavda okunuş gösterilmez.</summary>
    bool ShowsReading => !IsExam && Settings.Get(Keys.TrainingShowsReading, true);
    /// <summary>Sınavda ve sonuçta klavye gösterilmez.</summary>
    bool ShowsKeyboard => !IsExam && ShowsKeyboardSetting && session.CurrentPhase != TypingSession.Phase.Finished;
}
