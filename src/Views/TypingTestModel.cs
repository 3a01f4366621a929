using System.Text;
using Microsoft.UI.Xaml;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Training;

namespace OsmanlicaKlavye.Views;

/// Saf ölçüm + durum modeli (görünüm yok): kelime havuzu, süre, kısmi
/// isabet, WPM, kayıt. Görünümler bunu okuyup çizer.
public sealed class TypingTestModel
{
    public enum Level { Basic, Medium, Advanced }
    public enum Phase { Ready, Running, Finished }

    /// Saniye cinsinden süreler. 0 = süresiz.
    public static readonly int[] Durations = { 0, 60, 120, 300 };
    private static readonly Random Rng = new();

    /// <summary>
    /// An unknown saved level falls back to Basic. An unlisted saved duration falls back to 0.
    /// </summary>
    private Level level = FromRaw(Settings.GetString(Keys.PracticeLevel));
    private int duration = Durations.Contains(Settings.Get(Keys.PracticeDuration, 0))
        ? Settings.Get(Keys.PracticeDuration, 0) : 0;

    public List<TrainingData.Word> Words { get; } = new();
    public List<bool> Results { get; } = new();
    public List<TrainingData.Word> Missed { get; } = new();
    public string Input { get; private set; } = "";
    private List<TrainingData.Word> pool = new();
    public Func<TrainingData.Word, bool> IsTypeable = _ => true;
    public Func<TrainingData.Word, bool> NeedsAltGr = _ => false;

    /// Süresiz partide yazılacak kelime sayısı.
    public const int UntimedWords = 30;
    /// Hatalı geçilen kelime listeye en çok bu kadar girer.
    private const int MissedLimit = 12;

    public static string Title(Level l) => l switch
    {
        Level.Basic => "Temel",
        Level.Medium => "Orta",
        _ => "İleri",
    };

    public Level CurrentLevel
    {
        get => level;
        // Changing the level or duration saves it and discards the run in progress.
        set { level = value; Settings.Set(Keys.PracticeLevel, Raw(value)); Restart(); }
    }

    public int Duration
    {
        get => duration;
        set { duration = value; Settings.Set(Keys.PracticeDuration, value); Restart(); }
    }

    public bool IsTimed => duration > 0;

    public Phase CurrentPhase { get; private set; } = Phase.Ready;
    public bool IsNewBest { get; private set; }
    public bool Paused { get; private set; }
    /// Her yeniden başlatmada bir artar: eşzamanlı işçi eski diziyi
    /// kaydedemesin (iki kez "yeni rekor!" yanıp sönmesi).
    public int Generation { get; private set; }
    public event Action? Changed;
    public event Action? Ticked;
    public event Action? InputCleared;

    // ---------- Ölçüm ----------

    public int Index => Results.Count;
    public TrainingData.Word? Current => Index < Words.Count ? Words[Index] : null;

    public double Elapsed
    {
        get
        {
            double e = elapsedBefore;
            if (segmentStart is { } s) e += (DateTime.Now - s).TotalSeconds;
            // Clamping to the duration means a tick up to 200 ms late does not stretch a timed
            // test's elapsed time.
            return IsTimed ? Math.Min(e, duration) : e;
        }
    }

    public double Remaining => IsTimed ? Math.Max(0, duration - Elapsed) : 0;

    public int WordsPerMinute
    {
        get
        {
            double m = Elapsed / 60.0;
            // Below 0.05 min (3 s) WPM stays 0, which avoids huge early values. For example, 10
            // correct words in 30 s gives 10 / 0.5 = 20.
            return m <= 0.05 ? 0 : (int)Math.Round(CorrectWords / m);
        }
    }

    /// % — her yeni tuş bir kez sayılır; henüz tuş yoksa null.
    public int? Accuracy => keystrokes == 0
        ? null : (int)Math.Round((double)correctKeystrokes / keystrokes * 100.0);

    public int CorrectWords => Results.Count(r => r);
    public int WrongWords => Results.Count - CorrectWords;

    // ---------- Kayıt ----------

    /// Seviye+süre başına kendi kaydı.
    private string BestKey => $"typingBest-{Raw(level)}-{duration}";
    public int Best => Settings.Get(BestKey, 0);

    public bool WaitingForCorrectStart => CurrentPhase == Phase.Ready && Input.Length > 0;

    private int keystrokes;
    private int correctKeystrokes;
    private double elapsedBefore;
    private DateTime? segmentStart;
    private DispatcherTimer? timer;

    // ---------- Başlat / bitir ----------

    public void Restart()
    {
        Generation++;
        timer?.Stop();
        timer = null;
        // The filter is applied here, so IsTypeable and NeedsAltGr must be set before Restart to
        // take effect.
        pool = Pool(level, TrainingData.Shared?.Words ?? []).Where(w => IsTypeable(w)
            && (level != Level.Basic || !NeedsAltGr(w))).ToList();
        Words.Clear();
        AppendWords();
        Results.Clear();
        Missed.Clear();
        keystrokes = correctKeystrokes = 0;
        elapsedBefore = 0;
        segmentStart = null;
        Paused = false;
        IsNewBest = false;
        CurrentPhase = Phase.Ready;
        Input = "";
        InputCleared?.Invoke();
        Changed?.Invoke();
    }

    /// Havuzdan rastgele kelime çeker; iki kelime üst üste aynı olmasın (tek kelimelik havuz hariç).
    private void AppendWords()
    {
        if (pool.Count == 0) return;
        var picked = new List<TrainingData.Word>();
        while (picked.Count < 60)
        {
            var w = pool[Rng.Next(pool.Count)];
            var prev = picked.Count > 0 ? picked[^1] : Words.LastOrDefault();
            // The previous word can come from the end of Words, so no duplicate pair forms across
            // refills either. A pool of one word can only repeat it.
            if (w != prev || pool.Count == 1) picked.Add(w);
        }
        Words.AddRange(picked);
    }

    private void Start()
    {
        CurrentPhase = Phase.Running;
        Resume();
    }

    private void Resume()
    {
        Paused = false;
        segmentStart = DateTime.Now;
        if (timer == null)
        {
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            timer.Tick += (_, _) =>
            {
                // Guards against a tick that is already queued after a pause or finish.
                if (CurrentPhase != Phase.Running || Paused) return;
                if (IsTimed && Remaining <= 0) Finish();
                else Ticked?.Invoke();
            };
        }
        timer.Start();
    }

    /// Pencere çıkınca çalışır; geri gelen tuş her zamanki gibi kaldığı yerden.
    /// Hızla sadece çalışan dönemde hesaplanır.
    public void Pause()
    {
        if (CurrentPhase != Phase.Running || Paused) return;
        // Adds the running segment to the total so paused time is never counted.
        if (segmentStart is { } s) elapsedBefore += (DateTime.Now - s).TotalSeconds;
        segmentStart = null;
        Paused = true;
        timer?.Stop();
        Changed?.Invoke();
    }

    private void Finish()
    {
        timer?.Stop();
        if (segmentStart is { } s) elapsedBefore += (DateTime.Now - s).TotalSeconds;
        segmentStart = null;
        Paused = false;
        CurrentPhase = Phase.Finished;
        int wpm = WordsPerMinute;
        if (CorrectWords > 0 && wpm > Best)
        {
            // İlk dizi rekor değil; onu bir öncekinin üstüne çıkaran yeni rekor.
            IsNewBest = Best > 0;
            Settings.Set(BestKey, wpm);
        }
        Changed?.Invoke();
    }

    // ---------- Yazma ----------

    public void InputChanged(string text)
    {
        var old = Input;
        Input = text;
        // Input is still stored after the run ends or when no word is left, but nothing is
        // measured.
        if (CurrentPhase == Phase.Finished || Current is not { } word) return;

        // Boşluk/satır sonu: kelime sonucu (Enter da boşluk sayılır).
        if (CurrentPhase == Phase.Ready)
        {
            // Whitespace-only input before the start is discarded, so a leading space cannot start
            // the clock or record a word.
            if (text.Trim().Length == 0)
            {
                if (text.Length > 0) { Input = ""; InputCleared?.Invoke(); }
                Changed?.Invoke();
                return;
            }
            // Doğru başlanmadan ölçüm hiç başlamasın.
            if (!InputIsOnTrack) { Changed?.Invoke(); return; }
            Start();
            // Measurement starts only now, so every rune already in the box counts as a new
            // keystroke. For example, "ab" counted once here gives 2 keystrokes.
            old = "";
        }
        else if (Paused) Resume();

        if (text.Length > 0 && (text[^1] == ' ' || text[^1] == '\n' || text[^1] == '\r'))
        {
            string typed = text.Trim();
            // A bare separator while running is dropped without recording a result.
            if (typed.Length == 0) { Input = ""; InputCleared?.Invoke(); return; }
            // An exact match on the trimmed text. Any difference in characters counts as a miss.
            bool isRight = typed == word.O;
            Results.Add(isRight);
            // Missed holds each word once, capped at 12.
            if (!isRight && Missed.Count < MissedLimit && !Missed.Contains(word)) Missed.Add(word);
            // Keeps at least 30 words queued ahead. Each refill adds 60.
            if (Words.Count - Index < UntimedWords) AppendWords();
            Input = "";
            InputCleared?.Invoke();
            // Untimed runs end after 30 results. Timed runs end only from the timer tick.
            if (!IsTimed && Results.Count >= UntimedWords) Finish();
            else Changed?.Invoke();
            return;
        }

        // Lengths are counted in runes, so a character outside the BMP counts as one keystroke,
        // not two UTF-16 units.
        int newLen = text.EnumerateRunes().Count();
        int oldLen = old.EnumerateRunes().Count();
        if (newLen > oldLen)
        {
            // Her yeni tuş bir kez sayılır (silinince azalmaz).
            var target = word.O.EnumerateRunes().ToList();
            // Each added rune is checked against the target at the same position. A multi-rune
            // paste counts every rune, and runes past the word's end always count as wrong.
            for (int i = oldLen; i < newLen; i++)
            {
                keystrokes++;
                if (i < target.Count && text.EnumerateRunes().ElementAt(i) == target[i])
                    correctKeystrokes++;
            }
        }
        Changed?.Invoke();
    }

    public bool InputIsOnTrack =>
        Current is not { } w || (w.O.EnumerateRunes().Take(Input.EnumerateRunes().Count())
            .SequenceEqual(Input.EnumerateRunes())
            && Input.EnumerateRunes().Count() <= w.O.EnumerateRunes().Count());

    /// Bir sonraki yazılacak karakter (ilerleme çubuğu ve klavyenin belirteci
    /// için). Boşluk "boşluğa" anlamına gelir; parti bittiyse ya da kelime
    /// rotadan çıktıysa null. Salt hesap — görünüm bunu okur.
    public string? NextCharacter
    {
        get
        {
            if (CurrentPhase == Phase.Finished || Current is not { } w || !InputIsOnTrack)
                return null;
            var expected = w.O.EnumerateRunes().ToList();
            int n = Input.EnumerateRunes().Count();
            return n >= expected.Count ? " " : expected[n].ToString();
        }
    }

    // ---------- Seviye/süre kaydı ----------

    private static string Raw(Level l) => l switch
    {
        Level.Basic => "basic",
        Level.Medium => "medium",
        _ => "advanced",
    };

    private static Level FromRaw(string raw) => raw switch
    {
        "medium" => Level.Medium,
        "advanced" => Level.Advanced,
        _ => Level.Basic,
    };

    /// <summary>
    /// Advanced skips the first 600 words and keeps only those of 4 or more runes. Medium overlaps
    /// both other levels.
    /// </summary>
    private static List<TrainingData.Word> Pool(Level l, List<TrainingData.Word> words) => l switch
    {
        Level.Basic => words.Take(300).ToList(),
        Level.Medium => words.Take(1200).ToList(),
        _ => words.Skip(600).Where(w => w.O.EnumerateRunes().Count() >= 4).ToList(),
    };

    public static string DurationTitle(int seconds)
        => seconds == 0 ? "Süresiz" : $"{seconds / 60} dk";

}
