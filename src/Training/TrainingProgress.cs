/*
 * Keeps one shared instance holding lesson records, per-key statistics and exam history, loaded
 * from a JSON file in the support folder when the instance is first created. If the file is
 * missing or cannot be read, the collections stay empty and the failure is logged. Record, Merge
 * and Reset change the in-memory data and then call Save, which rewrites the whole file and raises
 * Changed. The summary properties and Weakest only read memory and never touch the disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using OsmanlicaKlavye.Core;

namespace OsmanlicaKlavye.Training;

/// <summary>
/// Kalıcı eğitim ilerlemesi: ders yıldızları, tuş ölçümleri ve sınav geçmişi.
/// Kullanıcı destek klasöründe tutulur.
/// </summary>
public sealed class TrainingProgress
{
    /// <summary>
    /// The constructor is private, so this is the only instance, and loading happens when it is
    /// initialized.
    /// </summary>
    public static TrainingProgress Shared { get; } = new();

    private static string FilePath => Path.Combine(Settings.SupportDir, "training-progress.json");

    public Dictionary<string, LessonRecord> Lessons { get; private set; } = new();
    public Dictionary<string, CharStat> Chars { get; private set; } = new();
    public List<ExamResult> Exams { get; private set; } = new();

    public event System.Action? Changed;

    private TrainingProgress()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A JSON null literal gives null here and keeps the empty defaults; malformed
                // content throws and is logged below.
                var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath));
                if (stored != null)
                {
                    Lessons = stored.Lessons;
                    Chars = stored.Chars;
                    Exams = stored.Exams;
                }
            }
        }
        catch (System.Exception ex)
        {
            Log.Write("Eğitim ilerlemesi okunamadı: " + ex.Message);
        }
    }

    private void Save()
    {
        try
        {
            // Okuyan yarım dosya görmesin diye önce geçici dosyaya yaz, ardından taşı.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(
                new Stored { Lessons = Lessons, Chars = Chars, Exams = Exams }));
            // The move replaces any existing file, so the target is only ever swapped for a fully
            // written temporary file.
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (System.Exception ex)
        {
            Log.Write("Eğitim ilerlemesi kaydedilemedi: " + ex.Message);
        }
        // This sits outside the try, so listeners are notified even when the write failed.
        Changed?.Invoke();
    }

    public void Record(string lesson, int stars, int speed, int accuracy)
    {
        // Only best values are kept, so a weaker retry never lowers them. For example, a stored 2
        // stars and speed 40 combined with a new 1 star and speed 55 gives 2 stars and speed 55.
        // Attempts grows on every call.
        var record = Lessons.GetValueOrDefault(lesson) ?? new LessonRecord();
        record.Stars = System.Math.Max(record.Stars, stars);
        record.BestSpeed = System.Math.Max(record.BestSpeed, speed);
        record.BestAccuracy = System.Math.Max(record.BestAccuracy, accuracy);
        record.Attempts++;
        record.LastPlayed = System.DateTime.Now;
        // Needed when the record was newly created rather than fetched.
        Lessons[lesson] = record;
        Save();
    }

    /// <summary>Oturumda tutulan tuş ölçümleri kalıcı ilerlemeyle birleştirilip yazılır.</summary>
    public void Merge(Dictionary<string, CharStat> session)
    {
        // An empty session skips both the file write and the Changed event.
        if (session.Count == 0) return;
        foreach (var (key, value) in session)
        {
            var stat = Chars.GetValueOrDefault(key) ?? new CharStat();
            stat.Hits += value.Hits;
            stat.Misses += value.Misses;
            // TotalMs and TimedHits grow together, so AverageMs stays a mean over timed presses
            // only.
            stat.TotalMs += value.TotalMs;
            stat.TimedHits += value.TimedHits;
            Chars[key] = stat;
        }
        Save();
    }

    public void Record(ExamResult exam)
    {
        Exams.Add(exam);
        Save();
    }

    public void Reset()
    {
        // New collections are assigned rather than cleared, so references obtained earlier still
        // hold the old data.
        Lessons = new();
        Chars = new();
        Exams = new();
        Save();
    }

    public int TotalStars => Lessons.Values.Sum(l => l.Stars);
    public int CompletedCount => Lessons.Values.Count(l => l.Stars > 0);
    /// <summary>
    /// DefaultIfEmpty makes the result 0 instead of letting Max throw when there are no lessons.
    /// </summary>
    public int BestSpeed => Lessons.Values.Select(l => l.BestSpeed).DefaultIfEmpty(0).Max();
    /// <summary>
    /// Passed exams sort after failed ones, then by ascending words per minute. LastOrDefault
    /// therefore picks the fastest passed exam, or the fastest completed one if none passed, or
    /// null if none completed.
    /// </summary>
    public ExamResult? BestExam => Exams.Where(e => e.Completed)
        .OrderBy(e => e.Passed ? 1 : 0)
        .ThenBy(e => e.WordsPerMinute)
        .LastOrDefault();

    public int Stars(string id) => Lessons.GetValueOrDefault(id)?.Stars ?? 0;

    /// <summary>Doğruluk oranı düşük, yeterince ölçülmüş tuşlar;
    /// iyileştirme dersine temel olur.</summary>
    public List<string> Weakest(int count, System.Func<System.Text.Rune, bool> typeable)
    {
        // No suggestions until at least three lessons have stars and 300 presses have been
        // measured in total.
        if (CompletedCount < 3 || Chars.Values.Sum(c => c.Hits + c.Misses) < 300)
            return new List<string>();
        // A key qualifies with at least 20 presses and an error rate of at least 0.04; for
        // example, 1 miss in 25 presses qualifies. It must also be a single non-whitespace scalar
        // that the caller's predicate accepts.
        return Chars
            .Where(p => p.Value.Hits + p.Value.Misses >= 20 && p.Value.ErrorRate >= 0.04
                        && TypingText.ScalarCount(p.Key) == 1
                        && !TypingText.IsWhitespace(TypingText.Scalars(p.Key)[0])
                        && typeable(TypingText.Scalars(p.Key)[0]))
            .OrderByDescending(p => p.Value.ErrorRate)
            .Take(count)
            .Select(p => p.Key)
            .ToList();
    }

    public sealed class LessonRecord
    {
        [JsonPropertyName("stars")] public int Stars { get; set; }
        [JsonPropertyName("bestSpeed")] public int BestSpeed { get; set; }
        [JsonPropertyName("bestAccuracy")] public int BestAccuracy { get; set; }
        [JsonPropertyName("attempts")] public int Attempts { get; set; }
        [JsonPropertyName("lastPlayed")] public System.DateTime LastPlayed { get; set; } = System.DateTime.Now;
    }

    public sealed class CharStat
    {
        [JsonPropertyName("hits")] public int Hits { get; set; }
        [JsonPropertyName("misses")] public int Misses { get; set; }
        [JsonPropertyName("totalMs")] public int TotalMs { get; set; }
        [JsonPropertyName("timedHits")] public int TimedHits { get; set; }

        /// <summary>
        /// Max(1, …) avoids division by zero, so a key with no presses has rate 0.
        /// </summary>
        [JsonIgnore] public double ErrorRate => (double)Misses / System.Math.Max(1, Hits + Misses);
        [JsonIgnore] public double AverageMs => TimedHits == 0 ? 0 : (double)TotalMs / TimedHits;
    }

    public sealed class ExamResult
    {
        /// <summary>
        /// Defaults are set at construction; deserialization overwrites them when the JSON has the
        /// field.
        /// </summary>
        [JsonPropertyName("id")] public System.Guid Id { get; set; } = System.Guid.NewGuid();
        [JsonPropertyName("date")] public System.DateTime Date { get; set; } = System.DateTime.Now;
        [JsonPropertyName("wordsPerMinute")] public int WordsPerMinute { get; set; }
        [JsonPropertyName("strokesPerMinute")] public int StrokesPerMinute { get; set; }
        [JsonPropertyName("accuracy")] public int Accuracy { get; set; }
        [JsonPropertyName("seconds")] public int Seconds { get; set; }
        [JsonPropertyName("wrongWords")] public int WrongWords { get; set; }
        [JsonPropertyName("completed")] public bool Completed { get; set; }

        public const int PassAccuracy = 95;
        /// <summary>
        /// Passing requires a completed exam with accuracy of at least 95.
        /// </summary>
        [JsonIgnore] public bool Passed => Completed && Accuracy >= PassAccuracy;
    }

    /// <summary>
    /// Mirrors the file layout so that the three collections are written and read as one JSON
    /// object.
    /// </summary>
    private sealed class Stored
    {
        [JsonPropertyName("lessons")] public Dictionary<string, LessonRecord> Lessons { get; set; } = new();
        [JsonPropertyName("chars")] public Dictionary<string, CharStat> Chars { get; set; } = new();
        [JsonPropertyName("exams")] public List<ExamResult> Exams { get; set; } = new();
    }
}
