/*
 * Runs a word-typing practice page: a board of words, an input box, a live status line, an
 * optional on-screen keyboard and, at the end, a result card. TypingTestModel holds the test
 * state; the view forwards every text edit to it and redraws the board, status and key guide when
 * it raises Changed or Ticked. A WrongKeyboardBar gate can cancel added characters and cover the
 * input box while it is shown. Window width switches the toolbar between compact and narrow
 * layouts, and page size sets the scale used for fonts, the input box and word cells. Loaded
 * starts keyboard tracking and restarts the test; Unloaded stops tracking and pauses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Keyboard;
using OsmanlicaKlavye.Ui;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;
using Shapes = Microsoft.UI.Xaml.Shapes;

namespace OsmanlicaKlavye.Views;

/// <summary>Yazı pratiği.</summary>
public sealed class TypingTestView : Grid {
    /// <summary>
    /// Used for two things: deciding which words can be typed at all, and highlighting guide keys.
    /// Tracking runs only between Loaded and Unloaded.
    /// </summary>
    private readonly KeyboardModel keyboard;
    private readonly TypingTestModel test = new TypingTestModel();
    private readonly Core.InputShortcut.Option? shortcut = Core.InputShortcut.Demo;
    /// <summary>
    /// Blocks added characters while CheckBlocking is true. It is suppressed while the result card
    /// is up, and hides the input box whenever it is shown.
    /// </summary>
    private readonly WrongKeyboardBar gate;

    // MARK: - Görünüm
    private readonly TextBox input;
    private readonly Border inputBox;
    /// <summary>
    /// Text depends on test.IsTimed, so UpdateSubtitle must run again whenever the duration
    /// changes.
    /// </summary>
    private readonly TextBlock subtitle = B.Wrap(B.Text("", 14, color: Theme.Secondary), 0);
    /// <summary>Araç çubuğu. Genişliğe göre tek satıra ya da ikiye dizilir.</summary>
    private readonly Grid toolbar = new Grid { ColumnSpacing = 14, RowSpacing = 10 };
    private readonly Grid board = new Grid();
    private readonly Grid body = new Grid();
    private readonly Grid resultHost = new Grid();
    private readonly Grid toggleHost = new Grid();
    private readonly Grid keyboardHost = new Grid();
    private readonly Grid statusHost = new Grid { MinHeight = 22 };
    private readonly ScrollViewer boardScroll = new ScrollViewer {
        VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
        VerticalScrollMode = ScrollMode.Disabled,
        HorizontalScrollMode = ScrollMode.Disabled,
    };
    private readonly RightToLeftFlow flow = new RightToLeftFlow {
        Spacing = 6,
        LineSpacing = 4,
        Padding = new Thickness(16, 10, 16, 10),
    };
    /// <summary>
    /// Holds the reading and regenerate buttons so SetCompact can switch their label mode later
    /// without rebuilding the toolbar.
    /// </summary>
    private readonly List<ContentControl> toolButtons = new List<ContentControl>();
    /// <summary>
    /// Stack of board, input and status that is swapped with resultHost. It is null only until
    /// Build runs.
    /// </summary>
    private UIElement? running;

    private WritingFont Family => WritingFontInfo.Current;
    private bool ShowsKeyboard => Settings.Get(Keys.TestShowsKeyboard, true);
    private bool ShowsReading => Settings.Get(Keys.TestShowsReading, true);

    /// <summary>
    /// True while the view writes input.Text itself, so that its own write is not fed back into the
    /// model as typing.
    /// </summary>
    private bool settingInput;
    private bool narrow;
    private bool compact;
    /// <summary>
    /// Used until the first SizeChanged arrives; Scale and Lines are both derived from it.
    /// </summary>
    private Size pageSize = new Size(780, 640);
    private double Scale => PageScale.Of(pageSize);
    /// <summary>
    /// Last phase the view transitioned to; OnTestChanged animates only when the model's phase
    /// differs from this.
    /// </summary>
    private TypingTestModel.Phase shownPhase = TypingTestModel.Phase.Ready;
    /// <summary>
    /// -1 never matches a word count, so setting it forces RenderBoard to rebuild the cells; the
    /// generation check catches a new word set of the same size.
    /// </summary>
    private int renderedWords = -1;
    private int renderedGeneration = -1;

    public TypingTestView(KeyboardLayout layout) {
        keyboard = new KeyboardModel(layout);
        gate = new WrongKeyboardBar(WrongKeyboardBar.Context.Timed, layout);
        Padding = new Thickness(28, 20, 28, 20);
        MaxWidth = 1156;

        input = PlainText.Make(WritingFontInfo.Family(Family), 26, Theme.GoldColor, editable: true);
        inputBox = B.Box(input, Theme.WritingSurface, 14, Theme.Primary(0.12), 1, new Thickness(22, 0, 22, 0));
        // Only growth of the text is checked, so shrinking edits and unchanged text always pass
        // and a user can always erase even while blocked. Programmatic writes and a finished test
        // are not gated.
        input.BeforeTextChanging += (_, e) => {
            if (settingInput || test.CurrentPhase == TypingTestModel.Phase.Finished) return;
            if (e.NewText.Length < input.Text.Length || e.NewText == input.Text) return;
            if (gate.CheckBlocking()) { e.Cancel = true; gate.Shake(); }
        };
        // The model receives the whole current text each time, not the single key that changed.
        input.TextChanged += (_, _) => { if (!settingInput) test.InputChanged(input.Text); };
        // Enter is swallowed by the box and passed to the model as the current text plus a
        // newline; the box text itself is not changed.
        input.KeyDown += (_, e) => {
            if (e.Key != VirtualKey.Enter) return;
            e.Handled = true;
            if (gate.CheckBlocking()) { gate.Shake(); return; }
            test.InputChanged(input.Text + "\n");
        };
        // Without the flag, clearing the box would raise TextChanged and send an empty input back
        // to the model.
        test.InputCleared += () => { settingInput = true; input.Text = ""; settingInput = false; };
        test.Changed += OnTestChanged;
        test.Ticked += RenderStatus;

        // Klavyede karşılığı olmayan harf içeren kelime seçilmez.
        test.IsTypeable = w => w.O.EnumerateRunes().All(r => keyboard.Keystroke(r.ToString()) != null);
        // A word counts as needing AltGr if any single rune's keystroke has AltGr set.
        test.NeedsAltGr = w => w.O.EnumerateRunes().Any(r => keyboard.Keystroke(r.ToString())?.AltGr == true);

        // Switching the system input source can change both the guide keys and whether the gate
        // blocks.
        keyboard.InputSourceChanged += () => { UpdateGuide(); gate.Refresh(); };

        // Example: width 800 gives compact true and narrow false, so button labels drop but the
        // toolbar stays on one row. A scale change above 0.01 rebuilds the board; otherwise only
        // its height is recomputed, since Lines also depends on height.
        SizeChanged += (_, e) => {
            var before = Scale;
            pageSize = e.NewSize;
            SetCompact(e.NewSize.Width < 900);
            SetNarrow(e.NewSize.Width < 700);
            if (Math.Abs(before - Scale) > 0.01) ApplyScale(); else UpdateBoardHeight();
        };

        Build();
        // Subscribing to window activation here and removing it in Unloaded keeps the handler from
        // outliving the view.
        Loaded += (_, _) => {
            keyboard.StartTracking();
            keyboard.ShowsFingers = true;
            if (App.Window != null) App.Window.Activated += OnWindowActivated;
            test.Restart();
            UpdateGuide();
            input.Focus(FocusState.Programmatic);
        };
        Unloaded += (_, _) => {
            keyboard.StopTracking();
            if (App.Window != null) App.Window.Activated -= OnWindowActivated;
            test.Pause();
        };
    }

    /// <summary>
    /// Only deactivation is handled; the status line then shows the paused text until the model
    /// clears Paused.
    /// </summary>
    private void OnWindowActivated(object sender, WindowActivatedEventArgs e) {
        if (e.WindowActivationState == WindowActivationState.Deactivated) test.Pause();
    }

    // MARK: - Görünüm

    private void Build() {
        // Rows: header, toolbar, and a star row for the body that takes the remaining height.
        foreach (GridLength h in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star) }) {
            RowDefinitions.Add(new RowDefinition { Height = h });
        }
        RowSpacing = 16;

        UpdateSubtitle();
        Children.Add(B.VStack(4,
            B.Text("Pratik", 21, B.Semibold),
            subtitle));
        BuildToolbar();
        Children.Add(B.Row(toolbar, 1));

        // The constructor sized the box unscaled; these lines bring it in line with the current
        // Scale, matching ApplyScale.
        input.FontFamily = WritingFontInfo.Family(Family);
        input.FontSize = 26 * Scale;
        inputBox.Width = 420 * Scale;
        inputBox.Height = 64 * Scale;
        inputBox.Background = Theme.WritingSurface;
        PlainText.SetColor(input, test.InputIsOnTrack ? Theme.GoldColor : Theme.Red);
        var typing = new Grid { MaxWidth = 640, MinHeight = 96, HorizontalAlignment = HorizontalAlignment.Stretch };
        typing.Children.Add(B.VAlign(B.Centered(inputBox), VerticalAlignment.Center));
        typing.Children.Add(B.VAlign(gate, VerticalAlignment.Center));
        // Opacity is used instead of Collapsed so the input box keeps its space in the shared cell
        // while the gate is drawn over it.
        gate.ShownChanged += shown => {
            inputBox.Opacity = shown ? 0 : 1;
        };

        running = B.VStack(14, board, B.VStack(8, typing, B.Centered(statusHost)));
        // Syncing here keeps the first OnTestChanged from treating the starting phase as a
        // transition.
        shownPhase = test.CurrentPhase;
        body.Children.Add(running);
        body.Children.Add(resultHost);
        resultHost.Visibility = Visibility.Collapsed;
        RenderToggle();

        keyboardHost.Children.Add(KeyboardCropView.Whole(keyboard));
        keyboardHost.HorizontalAlignment = HorizontalAlignment.Center;
        keyboardHost.Visibility = ShowsKeyboard ? Visibility.Visible : Visibility.Collapsed;
        keyboardHost.MinHeight = 130;
        Children.Add(B.Row(new CenteredGroup { Spacing = 14, Children = { body, toggleHost, keyboardHost } }, 2));

        // Forces the first RenderBoard to build cells even if the model has no words yet.
        renderedWords = -1;
        RenderBoard();
        RenderStatus();

        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        // Clearing first means the two shortcuts are never added twice; Hidden keeps their key
        // hints out of tooltips.
        KeyboardAccelerators.Clear();
        var restart = new KeyboardAccelerator { Key = VirtualKey.R, Modifiers = VirtualKeyModifiers.Control };
        restart.Invoked += (_, e) => { NewWords(); e.Handled = true; };
        KeyboardAccelerators.Add(restart);
        var toggle = new KeyboardAccelerator { Key = VirtualKey.K, Modifiers = VirtualKeyModifiers.Control };
        toggle.Invoked += (_, e) => { ToggleKeyboard(); e.Handled = true; };
        KeyboardAccelerators.Add(toggle);
    }

    private void UpdateSubtitle() {
        subtitle.Text = test.IsTimed
            ? "Süre ilk doğru harfle başlar, pencereden çıkınca durur. Her kelimeden sonra boşluğa basın."
            : "Acele yok: 30 kelime yazın. Her kelimeden sonra boşluğa basın.";
    }

    /// <summary>Aynı seviyeden yeni kelimeler getirir; süreyi sıfırlar.</summary>
    private void NewWords() {
        test.Restart();
        input.Focus(FocusState.Programmatic);
    }

    private void BuildToolbar() {
        var duration = new Segmented<int>(
            TypingTestModel.Durations.Select(s => (s, TypingTestModel.DurationTitle(s))), test.Duration, 13);
        // Each choice returns focus to the input so typing can continue right away; duration also
        // refreshes the subtitle, because timed and untimed texts differ.
        duration.Changed += d => { test.Duration = d; UpdateSubtitle(); input.Focus(FocusState.Programmatic); };
        AutomationProperties.SetName(duration, "Süre");

        var level = new Segmented<TypingTestModel.Level>(
            Enum.GetValues<TypingTestModel.Level>().Select(l => (l, TypingTestModel.Title(l))), test.CurrentLevel, 13);
        level.Changed += l => { test.CurrentLevel = l; input.Focus(FocusState.Programmatic); };
        AutomationProperties.SetName(level, "Seviye");

        // Cell height and content depend on the reading setting, so the board is forced to
        // rebuild.
        var reading = ToolButtons.Toggle("Okunuş", "reading", ShowsReading, on => {
            Settings.Set(Keys.TestShowsReading, on);
            renderedWords = -1;
            RenderBoard();
        });
        ToolTipService.SetToolTip(reading, "Kelimelerin Latin harfli okunuşu");

        var regenerate = ToolButtons.Make("Yeni Kelimeler", "refresh", NewWords, "Ctrl+R");
        // Cleared before refilling so repeated builds do not leave stale buttons for SetCompact to
        // update.
        toolButtons.Clear();
        toolButtons.Add(reading);
        toolButtons.Add(regenerate);

        // Dar pencerede etiketi bırakıp simge ve ipucuyla kalınır.
        foreach (var button in toolButtons) ToolButtons.SetCompact(button, compact);

        // Order matters: ApplyToolbarLayout treats child 1 as the trailing button group.
        toolbar.Children.Clear();
        toolbar.Children.Add(B.HStack(14, duration, level));
        toolbar.Children.Add(B.HStack(8, reading, regenerate));
        ApplyToolbarLayout();
    }

    /// <summary>Geniş pencerede seçimler solda, düğmeler sağda yan yana durur; dar pencerede
    /// düğmeler seçimlerin altına iner.</summary>
    private void ApplyToolbarLayout() {
        // Wide: an Auto column plus a Star column on one row, with the buttons right-aligned in
        // column 1. Narrow: one Star column over two rows, with the buttons left-aligned on row 1.
        toolbar.ColumnDefinitions.Clear();
        toolbar.RowDefinitions.Clear();

        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = narrow ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        if (!narrow) toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        if (narrow) toolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Guards calls made before BuildToolbar has added both groups.
        if (toolbar.Children.Count < 2) return;
        FrameworkElement trailing = (FrameworkElement)toolbar.Children[1];
        Grid.SetColumn(trailing, narrow ? 0 : 1);
        Grid.SetRow(trailing, narrow ? 1 : 0);
        trailing.HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Right;
    }

    private void SetCompact(bool value) {
        if (compact == value) return;
        compact = value;
        foreach (var button in toolButtons) ToolButtons.SetCompact(button, value);
    }

    private void SetNarrow(bool value) {
        if (narrow == value) return;
        narrow = value;
        ApplyToolbarLayout();
    }

    private void RenderToggle() {
        toggleHost.Children.Clear();
        toggleHost.Children.Add(B.Centered(KeyboardToggle.Make(ShowsKeyboard, ToggleKeyboard)));
    }

    /// <summary>
    /// The setting is flipped first, so ShowsKeyboard below already reads the new value. Showing
    /// starts 60 below and transparent, then slides in; hiding collapses the host only after the
    /// fade ends, so the animation stays visible.
    /// </summary>
    private void ToggleKeyboard() {
        Settings.Set(Keys.TestShowsKeyboard, !ShowsKeyboard);
        RenderToggle();
        if (ShowsKeyboard) {
            keyboardHost.Visibility = Visibility.Visible;
            Anim.Set(keyboardHost, offsetY: 60, opacity: 0);
            Anim.Move(keyboardHost, 0, 0, 250, Ease.InOut);
            Anim.Fade(keyboardHost, 1, 250, Ease.InOut);
        } else {
            Anim.Move(keyboardHost, 0, 60, 250, Ease.InOut);
            Anim.Fade(keyboardHost, 0, 250, Ease.InOut, 0, () => keyboardHost.Visibility = Visibility.Collapsed);
        }
    }

    /// <summary>
    /// WordCell takes the scale when it is constructed, so cells must be rebuilt rather than
    /// resized.
    /// </summary>
    private void ApplyScale() {
        input.FontSize = 26 * Scale;
        inputBox.Width = 420 * Scale;
        inputBox.Height = 64 * Scale;
        renderedWords = -1;
        RenderBoard();
    }

    /// <summary>
    /// Each completion callback checks the phase again, because a restart within the 300 ms fade
    /// would otherwise collapse the view that had just become active again.
    /// </summary>
    private void OnTestChanged() {
        if (test.CurrentPhase != shownPhase) {
            shownPhase = test.CurrentPhase;
            if (shownPhase == TypingTestModel.Phase.Finished) {
                gate.Suppressed = true;
                resultHost.Children.Clear();
                resultHost.Children.Add(ResultCard());
                resultHost.Visibility = Visibility.Visible;
                Anim.Set(resultHost, scale: 0.97, opacity: 0);
                Anim.Scale(resultHost, 1, 300, Ease.InOut);
                Anim.Fade(resultHost, 1, 300, Ease.InOut);
                Anim.Fade(running!, 0, 300, Ease.InOut, 0, () => {
                    if (test.CurrentPhase == TypingTestModel.Phase.Finished) running!.Visibility = Visibility.Collapsed;
                });
            } else if (running != null) {
                gate.Suppressed = false;
                running.Visibility = Visibility.Visible;
                Anim.Fade(running, 1, 300, Ease.InOut);
                Anim.Fade(resultHost, 0, 300, Ease.InOut, 0, () => {
                    if (test.CurrentPhase != TypingTestModel.Phase.Finished) resultHost.Visibility = Visibility.Collapsed;
                });
                input.Focus(FocusState.Programmatic);
            }
        }

        // Color and border are refreshed on every change, so a wrong letter turns the box red and
        // removing it restores gold.
        PlainText.SetColor(input, test.InputIsOnTrack ? Theme.GoldColor : Theme.Red);
        inputBox.BorderBrush = test.InputIsOnTrack ? Theme.Primary(0.12) : new SolidColorBrush(Theme.WithAlpha(Theme.Red, 0.6));
        inputBox.BorderThickness = new Thickness(test.InputIsOnTrack ? 1 : 1.5);
        RenderBoard();
        RenderStatus();
        UpdateGuide();
    }

    /// <summary>
    /// Checked in order: finished shows no keys; a non-Ottoman input source shows the demo
    /// shortcut; no next character shows the single code 14; otherwise the next character's key is
    /// shown with its Shift and AltGr codes added.
    /// </summary>
    private void UpdateGuide() {
        if (test.CurrentPhase == TypingTestModel.Phase.Finished) {
            keyboard.Guide(Array.Empty<ushort>());
        } else if (!keyboard.OttomanSelected) {
            keyboard.Guide(shortcut?.Keys ?? Array.Empty<ushort>());
        } else if (test.NextCharacter is not { } next) {
            keyboard.Guide(new ushort[] { 14 });
        } else if (keyboard.Keystroke(next) is { } keyStroke) {
            var list = new List<ushort> { keyStroke.Code };
            if (keyStroke.Shift) list.Add(42);
            if (keyStroke.AltGr) list.Add(57400);
            keyboard.Guide(list);
        } else {
            keyboard.Guide(Array.Empty<ushort>());
        }
    }

    /// <summary>
    /// Rebuilt on every change and tick. An off-track input shows only the error line, and Ready
    /// shows only the start hint.
    /// </summary>
    private void RenderStatus() {
        statusHost.Children.Clear();
        if (test.CurrentPhase == TypingTestModel.Phase.Finished) return;

        if (!test.InputIsOnTrack) {
            statusHost.Children.Add(B.Label("Yanlış harf: Backspace (⌫) ile silip düzeltin", "error",
                Theme.Brush(Theme.Red), 13, B.Medium, 6));
            return;
        }
        if (test.CurrentPhase == TypingTestModel.Phase.Ready) {
            statusHost.Children.Add(B.Text("İlk doğru harfle başlar", 13, color: Theme.Secondary));
            return;
        }

        var parts = new List<UIElement> { B.Icon("scope", 13, Theme.Gold) };
        parts.Add(B.Text(test.Accuracy is { } accuracy ? "%" + accuracy + " doğruluk" : "– doğruluk", 13, B.Medium));
        void Dot() => parts.Add(B.Text("·", 13, color: Theme.Tertiary));
        Dot();
        if (test.IsTimed) {
            // Rounded up: 59.2 s shows 1:00, and 9.1 s shows 0:10 already in orange, because
            // Remaining is below 10.
            int remaining = (int)Math.Ceiling(test.Remaining);
            string timeText = remaining / 60 + ":" + (remaining % 60).ToString("00");
            parts.Add(test.Paused
                ? B.Text(timeText + " · duraklatıldı, yazınca sürer", 13, B.Medium, Theme.Brush(Theme.Orange))
                : B.Text(timeText + " kalan", 13, B.Medium,
                    !test.Paused && test.Remaining < 10 ? Theme.Brush(Theme.Orange) : Theme.Text));
        } else {
            // The untimed test always shows progress out of 30 words.
            parts.Add(B.Text(test.Index + "/30 kelime", 13, B.Medium));
        }
        Dot();
        parts.Add(B.Text(test.WordsPerMinute + " kelime/dk", 13, color: Theme.Secondary));
        statusHost.Children.Add(B.HStack(6, parts.ToArray()));
    }

    /// <summary>Yüksek pencerede üç, değilse iki satır kelime görünür.</summary>
    private int Lines => pageSize.Height > 900 ? 3 : 2;

    /// <summary>
    /// Example: cell height h with 2 lines gives 2h + 4 line spacing + 20 padding, so exactly whole
    /// lines fit with no partial row.
    /// </summary>
    private void UpdateBoardHeight() {
        boardScroll.Height = WordCell.CellHeight(ShowsReading, Scale) * Lines
            + flow.LineSpacing * (Lines - 1)
            + flow.Padding.Top + flow.Padding.Bottom;
    }

    private void RenderBoard() {
        // The container is set up only on the first call; later calls reuse it.
        if (board.Children.Count == 0) {
            boardScroll.Content = flow;
            board.Children.Add(boardScroll);
            board.Background = Theme.WritingSurface;
            board.CornerRadius = new CornerRadius(16);
            board.BorderBrush = Theme.Primary(0.10);
            board.BorderThickness = new Thickness(1);
        }
        UpdateBoardHeight();

        if (renderedWords != test.Words.Count || renderedGeneration != test.Generation) {
            // Yalnızca kelimeler değiştiğinde baştan kurulur.
            flow.Children.Clear();
            for (int i = 0; i < test.Words.Count; i++) {
                flow.Children.Add(new WordCell(test.Words[i], Family, ShowsReading, Scale));
            }
            renderedWords = test.Words.Count;
            renderedGeneration = test.Generation;
            // A new word set always starts scrolled to the top, without animation.
            boardScroll.ChangeView(null, 0, null, disableAnimation: true);
        }

        // States are reapplied to every cell on each call, even when no rebuild happened.
        for (int i = 0; i < flow.Children.Count; i++) {
            ((WordCell)flow.Children[i]).SetState(State(i));
        }
        // Once every word has a result, Index can pass the last cell, so no scroll is done.
        if (test.Index < flow.Children.Count) {
            // Parça ilk boyanırken henüz ölçülmemiş olabilir; kaydırma yerleşimden sonra hesaplanır.
            if (flow.Children[test.Index] is UIElement cell) {
                // Offset minus top padding brings the current word's line to the top; the 1-pixel
                // tolerance skips needless scroll calls.
                DispatcherQueue.TryEnqueue(() => {
                    var target = flow.OffsetOf(cell) - flow.Padding.Top;
                    if (Math.Abs(boardScroll.VerticalOffset - target) > 1) boardScroll.ChangeView(null, Math.Max(0, target), null, disableAnimation: false);
                });
            }
        }
    }

    /// <summary>
    /// Example: with 3 results and Index 3, cells 0–2 show correct or wrong, cell 3 shows current
    /// or mistyped, and cells 4 and up show upcoming.
    /// </summary>
    private WordCell.CellState State(int index) {
        if (index < test.Results.Count) return test.Results[index] ? WordCell.CellState.Correct : WordCell.CellState.Wrong;
        if (index != test.Index) return WordCell.CellState.Upcoming;
        return test.InputIsOnTrack ? WordCell.CellState.Current : WordCell.CellState.Mistyped;
    }

    private UIElement ResultCard() {
        string duration = TypingTestModel.DurationTitle(test.Duration);

        var retry = B.Button("Tekrar", NewWords, wide: true, prominent: true);
        retry.MinWidth = 110;
        ToolTipService.SetToolTip(retry, "Enter");

        // The current score is included, so the shown best is never below this run: Best 40 and 45
        // wpm show 45. If both are 0, the best part is left out.
        int best = Math.Max(test.Best, test.WordsPerMinute);
        string bestText = test.WordsPerMinute + " kelime/dk";
        if (best > 0) bestText += " · en iyi " + best + " (" + TypingTestModel.Title(test.CurrentLevel) + ", " + duration + ")";

        var bestRow = B.Centered(B.HStack(8,
            B.Text(bestText, 12, color: Theme.Secondary),
            test.IsNewBest ? B.Capsule(B.Label("Yeni rekor", "trophy", Theme.Gold, 12, B.Semibold, 6),
                Theme.GoldA(0.15), 8, 2) : null));

        // The retry section appears only when there are missed words, each shown in Arabic script
        // above its Latin reading.
        UIElement? missed = null;
        if (test.Missed.Count > 0) {
            var list = new RightToLeftFlow { Spacing = 10, LineSpacing = 8, Padding = new Thickness(4) };
            foreach (var word in test.Missed) {
                var arab = new TextBlock {
                    Text = word.O, FontFamily = WritingFontInfo.Family(Family), FontSize = 24,
                    Foreground = Theme.Gold, HorizontalAlignment = HorizontalAlignment.Center, FlowDirection = FlowDirection.RightToLeft,
                };
                var latin = B.Centered(B.Text(word.M, 12, color: Theme.Secondary));
                list.Children.Add(B.Box(B.VStack(0, arab, latin), Theme.Primary(0.05), 8, null, 0, new Thickness(10, 4, 10, 6)));
            }
            missed = B.Stretch(B.MaxW(B.VStack(6,
                B.Text("Bunları bir daha yazın", 13, B.Medium, Theme.Secondary),
                list), 640));
        }

        // A null accuracy shows a dash in the headline, not 0.
        int accuracy = test.Accuracy ?? 0;
        var card = B.VStack(18,
            B.VStack(2,
                B.Centered(B.Text(test.Accuracy == null ? "–" : "%" + accuracy, 64, B.Bold, Theme.Gold)),
                B.Centered(B.Text("doğruluk", 14, color: Theme.Secondary))),
            B.Centered(B.HStack(28,
                Metric(test.CorrectWords.ToString(), "doğru kelime", Theme.Green),
                Metric(test.WrongWords.ToString(), "yanlış kelime", test.WrongWords > 0 ? Theme.Red : null))),
            bestRow,
            missed,
            B.Centered(retry));
        card.Padding = new Thickness(20, 28, 20, 28);

        var panel = B.MaxW(B.Box(card, Theme.WritingSurface, 16, Theme.Primary(0.10), 1), 760);
        // Enter anywhere in the card restarts; focusing retry on load makes Enter work without
        // clicking first.
        panel.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { NewWords(); e.Handled = true; } };
        retry.Loaded += (_, _) => retry.Focus(FocusState.Programmatic);
        return panel;
    }

    /// <summary>
    /// A null tint uses the normal text brush.
    /// </summary>
    internal static UIElement Metric(string value, string label, Windows.UI.Color? tint = null) =>
        B.VStack(2,
            B.Centered(B.Text(value, 22, B.Semibold, tint != null ? Theme.Brush(tint.Value) : Theme.Text)),
            B.Centered(B.Text(label, 12, color: Theme.Secondary)));
}
