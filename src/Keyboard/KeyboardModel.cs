/*
 * Keeps the live state of an on-screen keyboard: which keys are held, the active modifier layer,
 * the legend for each key, the tint for each key, shortcut coaching and two animated demos.
 * Assigning a layout rebuilds the legends and a character-to-keystroke map from LayoutTables. Hook
 * events go through OnKey into Pressed, then the layer is recomputed and UpdateCoach runs, and
 * each visible change ends by raising Changed. StartTracking must run before any hook,
 * input-language or window events arrive, and StopTracking removes those subscriptions. Both demos
 * share Guided and the single demo cancellation source, so starting either one cancels whichever
 * demo is running.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Training;
using System.Globalization;
using System.Text;

namespace OsmanlicaKlavye.Keyboard;

using static PcKeyboard;

internal static class TextElementExtensions
{
    /// <summary>
    /// Lazily yields each text element from the enumerator, such as a base letter together with its
    /// combining marks; the sequence advances the given enumerator itself, so it shares that
    /// enumerator's position.
    /// </summary>
    public static IEnumerable<string> AsEnumerable(this TextElementEnumerator e)
    {
        while (e.MoveNext()) yield return e.GetTextElement();
    }
}

/// <summary>Klavyenin anlık durumu: basılı tuşlar, katman, koç/el/demo durumu.</summary>
public sealed class KeyboardModel
{
    /// <summary>
    /// Captured from the thread that constructs the model; OnKey posts Caps Lock refreshes to it.
    /// </summary>
    private readonly DispatcherQueue queue = DispatcherQueue.GetForCurrentThread();
    private KeyboardLayout layout;
    private Mods layer = Mods.None;
    private bool showsFingers;
    /// <summary>
    /// Maps a Unicode scalar value to the first key and layer that types exactly that character;
    /// RebuildStrokes replaces the whole map rather than editing it.
    /// </summary>
    private Dictionary<int, KeyStroke> strokes = new();

    public KeyboardLayout Layout
    {
        get => layout;
        // Rebuilds legends and strokes and raises Changed on every assignment, even when the same
        // layout is assigned again.
        set { layout = value; Rebuild(); }
    }

    public Mods Layer
    {
        get => layer;
        set
        {
            // UpdateLayerFromPressed assigns the layer on every modifier event, so this guard
            // skips rebuilding legends and notifying when the modifier set has not changed.
            if (layer == value) return;
            layer = value;
            RebuildLegends();
            Notify();
        }
    }

    public bool ShowsFingers
    {
        get => showsFingers;
        set { showsFingers = value; Notify(); }
    }

    public bool HoldingShortcut { get; private set; }

    public List<ushort[]> CoachSequences
    {
        get => coachSequences;
        // Re-evaluates coaching against the keys already held, so tints change without waiting for
        // the next key event.
        set { coachSequences = value; UpdateCoach(); }
    }

    private List<ushort[]> coachSequences = new();

    public ushort? LastTyped { get; private set; }

    /// <summary>Klavye demosunun şu an beklediği düzen.</summary>
    public bool DemoOttoman { get; private set; }
    public bool DemoSwitching { get; private set; }
    public bool IsDemoPlaying { get; private set; }

    /// <summary>
    /// Read from the hook once at construction; after that it is refreshed only when OnKey sees
    /// Caps Lock.
    /// </summary>
    public bool CapsLockOn { get; private set; } = KeyboardHook.CapsLockOn;

    public string TypedDemo { get; private set; } = "";

    public event Action? Changed;
    public event Action<ushort>? KeyTyped;
    public event Action? OttomanSelectionChanged;
    public event Action? InputSourceChanged;
    public event Action? HoldingShortcutChanged;
    public event Action? DemoTextChanged;
    public event Action? DemoStateChanged;

    /// <summary>
    /// Pressed holds keys reported by the hook plus the short Caps Lock pulse and any debug keys,
    /// while Guided holds keys lit by the demos or by Guide.
    /// </summary>
    public readonly HashSet<ushort> Pressed = new();
    public readonly HashSet<ushort> Guided = new();
    public Dictionary<ushort, KeyTint> Coach { get; private set; } = new();
    public readonly Dictionary<ushort, KeyTint> Flashes = new();
    public Dictionary<ushort, KeyLegend> Legends { get; private set; } = new();

    public bool OttomanSelected { get; private set; }

    /// <summary>Kullanıcı giriş dilini değiştirdi mi.</summary>
    public bool UserSwitched { get; private set; }

    private CancellationTokenSource? demo;
    private DispatcherTimer? modifierSync;
    private bool tracking;

    /// <summary>Sağdaki değiştirici tuşların soldaki eşleri.</summary>
    private static readonly Dictionary<ushort, ushort> SameModifier = new()
    {
        [54] = 42,      // sağ shift
        [57373] = 29,   // sağ ctrl
        [57436] = 57435 // sağ win
    };

    public KeyboardModel(KeyboardLayout layout)
    {
        this.layout = layout;
        Rebuild();
    }

    private void Notify() => Changed?.Invoke();

    /// <summary>
    /// True when the layout table defines at least one key.
    /// </summary>
    public bool HasOttomanLegends => LayoutTables.Keys(layout).Count > 0;

    private void Rebuild()
    {
        RebuildLegends();
        RebuildStrokes();
        Notify();
    }

    /// <summary>
    /// Out is indexed with Shift as 1 and AltGr as 2, so Shift+AltGr reads Out[3]; Caps with Shift
    /// reads Out[1], so Caps does not invert Shift. Ctrl, Alt and Win play no part here.
    /// </summary>
    private static string Out(LayoutKey key, Mods layer)
    {
        bool shift = layer.HasFlag(Mods.Shift);
        bool altgr = layer.HasFlag(Mods.AltGr);
        // Yalnız Caps Lock açıksa tuşun Caps çıktısı kullanılır.
        if (layer.HasFlag(Mods.Caps) && !shift && !altgr) return key.Caps;
        return key.Out[(shift ? 1 : 0) + (altgr ? 2 : 0)];
    }

    /// <summary>Verilen evrede bu tuşun ürettiği metin; üretmiyorsa null.</summary>
    public string? Output(ushort code, Mods layer)
    {
        // Codes that are absent from the layout return null rather than an empty string.
        if (!LayoutTables.Keys(layout).TryGetValue(code, out var key)) return null;
        return Out(key, layer);
    }

    /// <summary>
    /// Her karakter için onu tek başına üreten ilk tuş ve katman.
    /// </summary>
    private void RebuildStrokes()
    {
        // Space is seeded as code 57 with no modifiers, and because existing entries are never
        // overwritten, no layout key can replace it.
        var map = new Dictionary<int, KeyStroke> { [0x20] = new(57, false, false) };
        var keys = LayoutTables.Keys(layout);
        // The first match wins, so unmodified keys are preferred, then Shift, then AltGr, then
        // Shift+AltGr; within a layer the order of CharacterCodes decides.
        Mods[] layers = [Mods.None, Mods.Shift, Mods.AltGr, Mods.Shift | Mods.AltGr];
        foreach (var layer in layers)
        {
            foreach (var code in PcKeyboard.CharacterCodes)
            {
                if (!keys.TryGetValue(code, out var key)) continue;
                var output = Out(key, layer);
                if (output is null) continue;
                // The output is cleaned, normalized, split into runes and canonicalized, and runes
                // with no canonical form are dropped; only outputs that reduce to exactly one
                // scalar are indexed, so a key that yields two scalars is skipped.
                var produced = TypingText.Normalized(TypingText.CleanInsertion(output))
                    .EnumerateRunes().Select(TypingText.Canonical).Where(r => r is not null).Select(r => r!.Value).ToList();
                if (produced is not ([var single])) continue;
                // Control characters below 32 and DEL are never indexed, and a character already
                // mapped keeps its earlier key.
                if (map.ContainsKey(single.Value) || single.Value < 32 || single.Value == 127) continue;
                map[single.Value] = new KeyStroke(code, layer.HasFlag(Mods.Shift), layer.HasFlag(Mods.AltGr));
            }
        }
        strokes = map;
    }

    /// <summary>
    /// The lookup canonicalizes the scalar in the same way RebuildStrokes did, so the variants of a
    /// character all find one entry; it returns null when there is no canonical form or no key
    /// types the character.
    /// </summary>
    public KeyStroke? Stroke(Rune scalar)
        => TypingText.Canonical(scalar) is { } c && strokes.TryGetValue(c.Value, out var stroke) ? stroke : null;

    /// <summary>
    /// Every character key code gets a legend, and codes absent from the layout get an empty one;
    /// the dictionary is replaced whole, so readers never see a half-built map.
    /// </summary>
    private void RebuildLegends()
    {
        var legends = new Dictionary<ushort, KeyLegend>();
        var keys = LayoutTables.Keys(layout);
        foreach (var code in PcKeyboard.CharacterCodes)
        {
            var legend = new KeyLegend();
            if (keys.TryGetValue(code, out var key))
            {
                // Üst harf alttakinin büyüğüyse yalnızca büyük harf gösterilir.
                if (key.LatinBase is { } b && key.LatinShift is { } shift && LayoutTables.UpperTr(b) == shift) legend.Latin = shift;
                else { legend.Latin = key.LatinBase; legend.LatinTop = key.LatinShift; }

                // Kısayol katmanı(Alt/Win) metin vermez; AltGr metin üretir.
                if (!layer.HasFlag(Mods.Alt) && !layer.HasFlag(Mods.Win)
                    && !(layer.HasFlag(Mods.Ctrl) && !layer.HasFlag(Mods.AltGr)))
                {
                    var output = Out(key, layer);
                    // An output containing any control character is not shown as a legend.
                    if (output is not null && output.All(c => c >= 0x20 && c != 0x7F))
                        legend.Ottoman = output;
                }
            }
            legends[code] = legend;
        }
        Legends = legends;
    }

    /// <summary>Tuşları kısa bir süre verilen renkte yakar.</summary>
    public async void FlashKeys(IEnumerable<ushort> codes, KeyTint tint = KeyTint.Wrong)
    {
        var list = codes.ToList();
        foreach (var c in list) Flashes[c] = tint;
        Notify();
        await Task.Delay(380);
        foreach (var c in list) if (Flashes.TryGetValue(c, out var t) && t == tint) Flashes.Remove(c);
        Notify();
    }

    /// <summary>Bir tuşun şu anki renkli durumu; yoksa null.</summary>
    public KeyTint? Tint(ushort code)
    {
        // Coaching wins over a flash, and a flash wins over demo guidance; pressed state is
        // reported by IsDown instead.
        if (Coach.TryGetValue(code, out var coach)) return coach;
        if (Flashes.TryGetValue(code, out var flash)) return flash;
        if (Guided.Contains(code)) return KeyTint.Guide;
        return null;
    }

    /// <summary>
    /// Guided keys count as down, so the demos appear as real key presses.
    /// </summary>
    public bool IsDown(ushort code) => Pressed.Contains(code) || Guided.Contains(code);

    /// <summary>
    /// Tuş kancasına, giriş dili değişimlerine ve pencere etkinleşmesine abone olur.
    /// </summary>
    public void StartTracking()
    {
        // The guard keeps handlers from being subscribed twice.
        if (tracking) return;
        tracking = true;

        var status = InputStatus.Shared;
        status.Start();
        // The selection is read once before subscribing; later changes arrive through
        // OnInputChanged.
        OttomanSelected = status.IsSelected(layout);
        status.Changed += OnInputChanged;

        KeyboardHook.Subscribe(OnKey);
        if (App.Window is not null) App.Window.Activated += OnWindowActivated;

        // Every 200 ms this drops modifiers the hook no longer reports down, while non-modifier
        // keys are kept.
        modifierSync = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        modifierSync.Tick += (_, _) => ReleaseMissedKeys(false);
        modifierSync.Start();

        if (DebugArgs.Pressed is { } debug) ApplyDebugPressed(debug);
    }

    public void StopTracking()
    {
        if (!tracking) return;
        tracking = false;
        // The shared input status is only unsubscribed from, not stopped; Guided and Flashes are
        // left untouched.
        InputStatus.Shared.Changed -= OnInputChanged;
        KeyboardHook.Unsubscribe(OnKey);
        if (App.Window is not null) App.Window.Activated -= OnWindowActivated;
        modifierSync?.Stop();
        modifierSync = null;
        Pressed.Clear();
        Coach = new();
        Notify();
    }

    private void ApplyDebugPressed(string list)
    {
        // The parts are comma-separated hex with an optional 0x prefix, so "0x2A,1D" adds 42 and
        // 29; parts that fail to parse are ignored. The layer is not recomputed from these keys.
        foreach (var part in list.Split(','))
            if (ushort.TryParse(part.Replace("0x", ""), System.Globalization.NumberStyles.HexNumber, null, out var code))
                Pressed.Add(code);
        UpdateCoach();
        Notify();
    }

    /// <summary>
    /// UserSwitched becomes true on every input-source event, even when the selection stays the
    /// same; a running demo stops, and stale keys are released.
    /// </summary>
    private void OnInputChanged()
    {
        var selected = InputStatus.Shared.IsSelected(layout);
        bool changed = selected != OttomanSelected;
        OttomanSelected = selected;
        UserSwitched = true;
        if (IsDemoPlaying) StopLoop();
        ReleaseMissedKeys(all: true);
        if (changed) OttomanSelectionChanged?.Invoke();
        InputSourceChanged?.Invoke();
    }

    /// <summary>Pencere odağı kaybedince bırakılması kaçırılan tuşları eşitle.</summary>
    private void OnWindowActivated(object sender, WindowActivatedEventArgs e)
    {
        if (e.WindowActivationState == WindowActivationState.Deactivated)
            ReleaseMissedKeys(all: true);
    }

    private void OnKey(ushort code, bool down)
    {
        // Modifier keys never set LastTyped or raise KeyTyped.
        if (ModifierFlags.TryGetValue(code, out _))
        {
            // Caps Lock never enters Pressed directly; Flash lights it for 140 ms. Its lock state
            // is read in a queued callback after this event, and the layer is recomputed again
            // there, because the call further down still uses the previous state.
            if (code == 58) // Caps Lock toggles on key-down.
            {
                if (down) Flash(code);
                queue.TryEnqueue(() =>
                {
                    CapsLockOn = KeyboardHook.CapsLockOn;
                    UpdateLayerFromPressed();
                    Notify();
                });
            }
            else if (down) Pressed.Add(code);
            else Pressed.Remove(code);
            UpdateLayerFromPressed();
        }
        else if (down)
        {
            Pressed.Add(code);
            LastTyped = code;
            KeyTyped?.Invoke(code);
        }
        else Pressed.Remove(code);

        UpdateCoach();
        Notify();
    }

    /// <summary>
    /// The Caps flag comes only from CapsLockOn and never from a held key, so the layer equals the
    /// union of the held modifiers' flags plus Caps when the lock is on.
    /// </summary>
    private void UpdateLayerFromPressed()
    {
        var l = Mods.None;
        foreach (var code in Pressed)
            if (ModifierFlags.TryGetValue(code, out var m) && m != Mods.Caps)
                l |= m;
        if (CapsLockOn) l |= Mods.Caps;
        Layer = l;
    }

    /// <summary>
    /// A modifier is kept only if the hook still reports it down and it is not Caps Lock; a
    /// non-modifier is kept only when all is false. When nothing is dropped, the method returns
    /// without notifying.
    /// </summary>
    private void ReleaseMissedKeys(bool all)
    {
        if (Pressed.Count == 0) return;
        var kept = Pressed.Where(code => ModifierFlags.ContainsKey(code)
            ? code != 58 && KeyboardHook.IsDown(code)
            : !all).ToList();
        if (kept.Count == Pressed.Count) return;
        Pressed.Clear();
        foreach (var code in kept) Pressed.Add(code);
        UpdateLayerFromPressed();
        UpdateCoach();
        Notify();
    }

    /// <summary>
    /// Codes not listed in SameModifier map to themselves.
    /// </summary>
    private static ushort Same(ushort c) => SameModifier.TryGetValue(c, out var same) ? same : c;

    /// <summary>
    /// Basılı tuşları kısayol dizilerine göre renklendirir; en çok örtüşen kısayolun
    /// eksik tuşlarını ipucu olarak gösterir.
    /// </summary>
    private void UpdateCoach()
    {
        // With no sequences, no key is tinted and the shortcut is not held.
        if (coachSequences.Count == 0)
        {
            Coach = new();
            SetHolding(false);
            return;
        }

        // Sağ taraf ile sol taraf ayrı adımlar gibi sayılmasın.
        var held = Pressed.Select(Same).ToHashSet();

        // Held keys are normalized to their left-side codes, but the sequence codes are used as
        // given.
        var wanted = coachSequences.Select(s => s.ToHashSet()).ToList();
        var all = new HashSet<ushort>(wanted.SelectMany(c => c));

        // Basılanlar kısayolların bir parçasıysa kısayol basılıyor demektir.
        bool holding = held.Overlaps(all);
        SetHolding(holding);

        // Kısayolla ilgisiz basılan tuşlar yanlış olarak gösterilir.
        if (!holding)
        {
            // Every pressed key, modifiers included, is marked Wrong.
            Coach = Pressed.ToDictionary(c => c, _ => KeyTint.Wrong);
            return;
        }

        // Basılı tuşlarla en çok örtüşen kısayol seçilir; eşitlikte önce gelen kalır.
        var best = wanted.Aggregate((best, c) =>
            c.Intersect(held).Count() > best.Intersect(held).Count() ? c : best);

        // Example: with sequences [29,46] and [29,47] and code 57373 held, the held set is {29},
        // both sequences overlap it once, and the first one wins the tie; 57373 becomes Good and
        // 46 becomes Hint. A held key outside the chosen sequence is tinted Shortcut.
        var coach = new Dictionary<ushort, KeyTint>();
        foreach (var code in Pressed)
            coach[code] = best.Contains(Same(code)) ? KeyTint.Good : KeyTint.Shortcut;
        foreach (var code in best.Where(c => !held.Contains(c)))
            coach[code] = KeyTint.Hint;
        Coach = coach;
    }

    private void SetHolding(bool holding)
    {
        // HoldingShortcutChanged is raised only on a real transition.
        if (HoldingShortcut == holding) return;
        HoldingShortcut = holding;
        HoldingShortcutChanged?.Invoke();
    }

    private async void Flash(ushort code)
    {
        Pressed.Add(code);
        Notify();
        await Task.Delay(140);
        Pressed.Remove(code);
        Notify();
    }

    // ── Canlı klavye demosu ──────────────────────────────────────────────

    /// <summary>Verilen tuş dizilerini döngüyle gösterir.</summary>
    public void PlayLoop(List<ushort[]> sequences)
    {
        // Cancelling the old token stops a running loop or typing demo at its next awaited delay;
        // an empty list reports the demo as stopped.
        demo?.Cancel();
        if (sequences.Count == 0)
        {
            IsDemoPlaying = false;
            DemoStateChanged?.Invoke();
            return;
        }

        // The expected layout starts from the current selection and flips after each sequence.
        DemoOttoman = OttomanSelected;
        IsDemoPlaying = true;
        DemoStateChanged?.Invoke();

        var cts = demo = new CancellationTokenSource();
        _ = RunLoop(sequences, cts.Token);
    }

    /// <summary>
    /// Each cycle waits 700 ms, lights the keys one at a time for 380 ms each, then flips the
    /// layout, holds for 900 ms, clears, and pauses 1400 ms; a two-key sequence takes 3760 ms. The
    /// index wraps around the list.
    /// </summary>
    private async Task RunLoop(List<ushort[]> sequences, CancellationToken token)
    {
        try
        {
            int index = 0;
            while (!token.IsCancellationRequested)
            {
                var keys = sequences[index % sequences.Count];
                index++;

                await Task.Delay(700, token);
                foreach (var c in keys)
                {
                    Guided.Add(c);
                    Notify();
                    await Task.Delay(380, token);
                }
                DemoOttoman = !DemoOttoman;
                DemoSwitching = true;
                DemoStateChanged?.Invoke();
                await Task.Delay(900, token);
                Guided.Clear();
                Notify();
                DemoSwitching = false;
                DemoStateChanged?.Invoke();
                await Task.Delay(1400, token);
            }
        }
        catch (TaskCanceledException) { }
    }

    /// <summary>
    /// Stops whichever demo is running, since both share the demo token; TypedDemo is left as it
    /// is.
    /// </summary>
    public void StopLoop()
    {
        demo?.Cancel();
        demo = null;
        Guided.Clear();
        IsDemoPlaying = false;
        DemoSwitching = false;
        DemoStateChanged?.Invoke();
        Notify();
    }

    /// <summary>Karakteri aktif düzende hangi tuştan ve evreden yazılır.</summary>
    public KeyStroke? Keystroke(string character)
    {
        // Unlike Stroke, this compares the raw output exactly, with no normalization; space is
        // fixed to code 0x39, which is the same 57 used in the stroke map.
        if (character == " ") return new KeyStroke(0x39, false, false);
        var keys = LayoutTables.Keys(layout);
        Mods[] layers = [Mods.None, Mods.Shift, Mods.AltGr, Mods.Shift | Mods.AltGr];
        foreach (var layer in layers)
        {
            foreach (var code in PcKeyboard.CharacterCodes)
            {
                if (keys.TryGetValue(code, out var key) && Out(key, layer) == character)
                    return new KeyStroke(code, layer.HasFlag(Mods.Shift), layer.HasFlag(Mods.AltGr));
            }
        }
        return null;
    }

    public void Guide(IEnumerable<ushort> keys)
    {
        var set = keys.ToHashSet();
        // Duplicates collapse, and an unchanged set raises no notification.
        if (Guided.SetEquals(set)) return;
        Guided.Clear();
        foreach (var k in set) Guided.Add(k);
        Notify();
    }

    /// <summary>Ekranda seçili düzende yazı yazıp yazı klavyesini canlandırır.</summary>
    public void PlayTyping(string[] phrases)
    {
        demo?.Cancel();
        // A new demo starts from an empty line, even when the last one was stopped mid-phrase.
        TypedDemo = "";
        if (phrases.Length == 0)
        {
            IsDemoPlaying = false;
            DemoStateChanged?.Invoke();
            return;
        }
        IsDemoPlaying = true;
        var cts = demo = new CancellationTokenSource();
        _ = RunTyping(phrases, cts.Token);
    }

    /// <summary>
    /// Text elements with no exact keystroke are skipped and never added to TypedDemo. A shifted
    /// key is lit together with 42 for 260 ms and other keys for 170 ms, and AltGr strokes also
    /// light 0xE038. The gap between keys is 40 to 110 ms, since the upper bound of Random.Next is
    /// exclusive. OperationCanceledException also catches the TaskCanceledException thrown by the
    /// delays.
    /// </summary>
    private async Task RunTyping(string[] phrases, CancellationToken token)
    {
        var random = new Random();
        try
        {
            while (!token.IsCancellationRequested)
            {
                foreach (var phrase in phrases)
                {
                    foreach (var character in StringInfo.GetTextElementEnumerator(phrase).AsEnumerable())
                    {
                        token.ThrowIfCancellationRequested();
                        if (Keystroke(character) is not { } stroke) continue;

                        if (stroke.Shift) Guided.Add(42);
                        if (stroke.AltGr) Guided.Add(0xE038);
                        Guided.Add(stroke.Code);
                        TypedDemo += character;
                        Notify();
                        DemoTextChanged?.Invoke();
                        await Task.Delay(stroke.Shift ? 260 : 170, token);
                        Guided.Clear();
                        Notify();
                        await Task.Delay(random.Next(40, 111), token);
                    }
                    // After each phrase the text stays for 1800 ms, then it is cleared and 500 ms
                    // pass before the next phrase.
                    await Task.Delay(1800, token);
                    TypedDemo = "";
                    DemoTextChanged?.Invoke();
                    await Task.Delay(500, token);
                }
            }
        }
        catch (OperationCanceledException) { }
    }
}
