using System.Text;

namespace OsmanlicaKlavye.Training;

/// <summary>
/// Ders ve sınav oturumunun akışı ve ölçümü. Planın her adımı kelimelere (öğelere) açılır; her
/// öğe sonundaki boşlukla biter. Derste yanlış tuş yazılmaz, doğrusu beklenir; sınavda yazılır,
/// kelime boşlukla geçilir ve geçilen kelimeye dönülmez.
/// </summary>
public sealed class TypingSession
{
    public enum Mode { Lesson, Exam }
    public enum Phase { Intro, Running, Finished }
    /// <summary>The current word: typed so far along it, or strayed from it.</summary>
    public enum State { Typing, Mistyped }

    /// <summary>One word to type. Step and Segment index the plan.</summary>
    public sealed record Item(int Step, int Segment, string Text, string? Reading);
    /// <summary>A finished item: the wrong keys pressed on it.</summary>
    public readonly record struct Result(int Errors);
    /// <summary>Filled is the UTF-16 length of the item text typed so far.</summary>
    public readonly record struct WordProgress(State State, int Filled);
    /// <summary>A wrong key in a lesson; a new Id for each one.</summary>
    public sealed record Mistake(Guid Id, string Typed, Rune? Expected);

    private static readonly Rune Shadda = new(0x0651);
    /// <summary>A longer gap between keys is a pause, not typing time.</summary>
    private const double TimedGapMs = 2000;

    public Mode SessionMode { get; }
    public Phase CurrentPhase { get; private set; } = Phase.Intro;
    public SessionPlan Plan { get; }
    public List<Item> Items { get; } = new();
    public List<Result> Results { get; } = new();
    public List<(string Expected, string Typed)> WrongWords { get; } = new();
    public Dictionary<string, TrainingProgress.CharStat> CharStats { get; } = new();
    public Mistake? LastMistake { get; private set; }
    /// <summary>The first keystroke.</summary>
    public DateTime? StartedAt { get; private set; }

    /// <summary>Puts the input box back to the given text.</summary>
    public event Action<string>? InputReset;
    public event Action? Changed;
    public Action? OnMistake;
    public Action? OnFinish;
    /// <summary>Whether the physical key just pressed is the one (and layer) for the scalar.</summary>
    public Func<Rune, bool>? PressedExpectedKey;

    private string typed = "";
    private List<(Rune[] Key, int End)> expected = new();
    private int hits, misses, errors;
    private DateTime? finishedAt, lastStroke;

    public TypingSession(SessionPlan plan, Mode mode)
    {
        Plan = plan;
        SessionMode = mode;
        for (int s = 0; s < plan.Steps.Count; s++)
            for (int g = 0; g < plan.Steps[s].Segments.Count; g++)
            {
                var segment = plan.Steps[s].Segments[g];
                if (plan.Steps[s].Style == SessionPlan.Style.Words) Items.Add(new(s, g, segment.Text, segment.Reading));
                else foreach (var word in segment.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    Items.Add(new(s, g, word, TrainingData.Readings.GetValueOrDefault(word)));
            }
        Expect();
    }

    public int Index => Results.Count;
    public Item? Current => Index < Items.Count ? Items[Index] : null;
    public SessionPlan.Step? Step => Current is { } c ? Plan.Steps[c.Step] : null;
    public SessionPlan.Segment? Segment => Current is { } c ? Plan.Steps[c.Step].Segments[c.Segment] : null;

    /// <summary>The items of one segment: a passage's page.</summary>
    public (int Lower, int Upper) ItemRange(int step, int segment) =>
        (Items.FindIndex(i => i.Step == step && i.Segment == segment),
         Items.FindLastIndex(i => i.Step == step && i.Segment == segment) + 1);

    public WordProgress Progress => Follow(Keys(typed)) is { } n
        ? new(State.Typing, n == 0 ? 0 : expected[n - 1].End)
        : new(State.Mistyped, 0);

    public bool IsOnTrack => Progress.State == State.Typing;

    /// <summary>The scalar to type next (U+0020 at the end of a word); never hinted in an exam.</summary>
    public Rune? NextScalar => SessionMode == Mode.Exam ? null : Expected();

    public double Fraction => Items.Count == 0 ? 0 : (double)Index / Items.Count;

    /// <summary>Percent of keystrokes that were right, rounded down; null before any.</summary>
    public int? Accuracy => hits + misses == 0 ? null : hits * 100 / (hits + misses);

    public int Stars => Accuracy switch { >= 97 => 3, >= 92 => 2, >= 85 => 1, _ => 0 };

    public double Elapsed => StartedAt is { } s ? ((finishedAt ?? DateTime.Now) - s).TotalSeconds : 0;

    public int StrokesPerMinute => PerMinute(hits);

    public int WordsPerMinute => PerMinute(Results.Count - WrongWords.Count);

    private int PerMinute(int count) => Elapsed < 1 ? 0 : (int)Math.Round(count * 60 / Elapsed);

    /// <summary>The characters missed most in this session.</summary>
    public List<string> TroubleCharacters => CharStats
        .Where(p => p.Value.Misses > 0 && p.Key != " ")
        .OrderByDescending(p => p.Value.Misses)
        .Take(3).Select(p => p.Key).ToList();

    public void Start()
    {
        if (CurrentPhase != Phase.Intro) return;
        CurrentPhase = Phase.Running;
        Changed?.Invoke();
    }

    public void FinishEarly()
    {
        if (CurrentPhase == Phase.Running) Finish();
    }

    /// <summary>The box's text for the current word.</summary>
    public void InputChanged(string text)
    {
        if (CurrentPhase != Phase.Running || Current is not { } item) return;
        int before = TypingText.ScalarCount(typed);
        // Deletions are not keystrokes.
        if (TypingText.ScalarCount(text) <= before) { typed = text; Changed?.Invoke(); return; }
        bool exam = SessionMode == Mode.Exam;
        // Sınavda boş kutuya boşluk, yazılacak harfi olan kelimeyi geçirmez.
        if (exam && text.Trim().Length == 0 && expected.Count > 1) { Reset(""); return; }

        var want = Expected();
        string Added() => string.Concat(text.EnumerateRunes().Skip(before).Select(r => r.ToString()));
        // The right key that writes another character (the system layout differs) writes the
        // expected one.
        if (want is { } w && TypingText.ScalarCount(Added()) == 1 && Follow(Keys(text)) is null
            && PressedExpectedKey?.Invoke(w) == true)
        {
            text = typed + w;
            InputReset?.Invoke(text);
        }

        var now = DateTime.Now;
        StartedAt ??= now;
        string fresh = TypingText.CleanInsertion(Added());
        var keys = Keys(text);
        bool right = Follow(keys) is not null && fresh.EnumerateRunes().All(r => TypingText.Canonical(r) is not null);
        if (right)
        {
            foreach (Rune r in fresh.EnumerateRunes())
            {
                var stat = Stat(TypingText.Canonical(r)!.Value);
                hits++;
                stat.Hits++;
                if (lastStroke is { } last && (now - last).TotalMilliseconds < TimedGapMs)
                {
                    stat.TotalMs += (int)(now - last).TotalMilliseconds;
                    stat.TimedHits++;
                }
            }
            LastMistake = null;
        }
        else
        {
            misses++;
            errors++;
            if (want is { } m) Stat(m).Misses++;
        }
        lastStroke = now;

        if (!right && !exam)
        {
            // Derste yanlış tuş yazılmaz, doğrusu beklenir.
            LastMistake = new Mistake(Guid.NewGuid(), fresh, want);
            Reset(typed);
            OnMistake?.Invoke();
            Changed?.Invoke();
            return;
        }
        typed = text;
        // A word ends with its space: in a lesson only once it is right, in an exam always.
        if (exam ? text.EndsWith(' ') : IsComplete(keys))
        {
            if (!IsComplete(keys)) WrongWords.Add((item.Text, text.TrimEnd()));
            Results.Add(new Result(errors));
            errors = 0;
            Expect();
            Reset("");
            if (Index >= Items.Count) { Finish(); return; }
        }
        Changed?.Invoke();
    }

    /// <summary>Types the next count items by itself (DebugArgs.AutoType).</summary>
    public void DebugAutoType(int count)
    {
        Start();
        for (int i = 0; i < count && Current is { } item; i++)
            foreach (Rune r in (item.Text + " ").EnumerateRunes())
                if (TypingText.Canonical(r) is { } c) InputChanged(typed + c);
    }

    private void Finish()
    {
        CurrentPhase = Phase.Finished;
        finishedAt = DateTime.Now;
        OnFinish?.Invoke();
        Changed?.Invoke();
    }

    /// <summary>Puts the box back to the text, which becomes the typed text.</summary>
    private void Reset(string text)
    {
        typed = text;
        InputReset?.Invoke(text);
    }

    private TrainingProgress.CharStat Stat(Rune r)
    {
        if (!CharStats.TryGetValue(r.ToString(), out var stat)) CharStats[r.ToString()] = stat = new();
        return stat;
    }

    private void Expect() => expected = Current is { } item ? Letters(item.Text + " ") : new();

    /// <summary>
    /// The text as letters, each with the marks written on it, in canonical scalars (normalised,
    /// so their order does not matter). End is the UTF-16 offset after the letter in the text.
    /// Scalars outside the repertoire drop out: they need not be typed.
    /// </summary>
    private static List<(Rune[] Key, int End)> Letters(string text)
    {
        var raw = new List<(string Text, int End)>();
        int end = 0;
        foreach (Rune r in text.EnumerateRunes())
        {
            end += r.Utf16SequenceLength;
            if (TypingText.IsMark(r) && raw.Count > 0) raw[^1] = (raw[^1].Text + r, end);
            else raw.Add((r.ToString(), end));
        }
        var letters = new List<(Rune[] Key, int End)>();
        foreach (var (s, e) in raw)
        {
            Rune[] key = [.. TypingText.Normalized(s).EnumerateRunes().Select(TypingText.Canonical).OfType<Rune>()];
            if (key.Length > 0) letters.Add((key, e));
        }
        return letters;
    }

    private static List<Rune[]> Keys(string text) => Letters(text).Select(l => l.Key).ToList();

    /// <summary>
    /// The number of letters typed along the current item, or null when the typed text strays
    /// from it. Every letter but the last must be whole; the last may still miss marks.
    /// </summary>
    private int? Follow(List<Rune[]> keys)
    {
        if (keys.Count > expected.Count) return null;
        for (int i = 0; i < keys.Count; i++)
        {
            var want = expected[i].Key;
            if (i < keys.Count - 1 ? !keys[i].SequenceEqual(want) : keys[i][0] != want[0] || Missing(want, keys[i]) is null)
                return null;
        }
        return keys.Count;
    }

    private bool IsComplete(List<Rune[]> keys) =>
        keys.Count == expected.Count && keys.Select((k, i) => k.SequenceEqual(expected[i].Key)).All(x => x);

    /// <summary>The marks of want not yet typed, or null when typed holds one want does not.</summary>
    private static List<Rune>? Missing(Rune[] want, Rune[] typed)
    {
        var left = want.Skip(1).ToList();
        return typed.Skip(1).All(left.Remove) ? left : null;
    }

    private Rune? Expected()
    {
        if (Current is null) return null;
        var keys = Keys(typed);
        if (Follow(keys) is not { } n) return null;
        // Şeddeli harfte önce şedde, sonra hareke yazılır.
        if (n > 0 && Missing(expected[n - 1].Key, keys[n - 1]) is { Count: > 0 } left)
            return left.Contains(Shadda) ? Shadda : left[0];
        return n < expected.Count ? expected[n].Key[0] : null;
    }
}
