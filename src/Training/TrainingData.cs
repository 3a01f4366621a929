/*
 * Reads the training JSON from the Data folder under the app's base directory once, when the type
 * is first initialized, and turns it into one shared object holding words, letters, phrases,
 * leveled sentences, named pools, texts and an exam. Readings is built from Shared, and this works
 * because Shared is declared first and static initializers run in textual order. If any part of
 * the load fails, the error is logged, Shared stays null and Readings is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace OsmanlicaKlavye.Training;

/// <summary>Web'deki training-data.json — aynı kelimeler, aynı ders sıralaması.</summary>
public sealed class TrainingData
{
    public List<Word>           Words     { get; private init; } = [];
    public List<string>         Arabic    { get; private init; } = [];
    public List<Phrase>         Phrases   { get; private init; } = [];
    public List<List<Line>>     Sentences { get; private init; } = [];
    public Dictionary<string, List<string>> Pools { get; private init; } = [];
    public List<Text>           Texts     { get; private init; } = [];
    /// <summary>
    /// Defaults to an exam with empty title, source and paragraphs, so an instance built without
    /// ExamData still has a non-null value.
    /// </summary>
    public Exam                 ExamData  { get; private init; } = new("", "", []);

    public sealed record Word(string O, string M, int N);
    public sealed record Phrase(string O, string? Meal);
    public sealed record Line(string O, string M);
    public sealed record Text(string Id, string Title, string Source, List<Line> Paragraphs);
    public sealed record Exam(string Title, string Source, List<Line> Paragraphs);

    /// <summary>
    /// Computed only once per process, and callers must handle null when the file could not be read
    /// or parsed.
    /// </summary>
    public static readonly TrainingData? Shared = Load();

    /// <summary>Ham Osmanlıca → Türkçe açıklama.
    /// Aynı kelimenin anlamları FARKLI olabilir (ör. 'nam' → Ses vs Şöhret);
    /// sonrakiler üstüne yazsa yanlış anlam seçilebilir → İlk kazanır.</summary>
    public static readonly Dictionary<string, string> Readings =
        Shared?.Words
            .GroupBy(w => w.O)
            .ToDictionary(g => g.Key, g => g.First().M)
        ?? new();

    /// <summary>
    /// Any exception aborts the whole load, including a missing file, a missing property, the wrong
    /// JSON kind or a short word array, so partial data is never returned.
    /// </summary>
    private static TrainingData? Load()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Data", "training-data.json");
            using var doc  = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            // A phrase's Meal is null when "meal" is absent or is not a string, for example JSON
            // null. A pool name that repeats in the JSON object makes ToDictionary throw, which
            // the catch below handles.
            return new TrainingData
            {
                Words = root.GetProperty("words").EnumerateArray()
                    .Select(w => { var a = w.EnumerateArray().ToArray();
                                   // Each word is a positional array of text, meaning and number,
                                   // so ["nam","Ses",1] becomes Word("nam","Ses",1), and fewer
                                   // than three items throws.
                                   return new Word(a[0].GetString()!, a[1].GetString()!, a[2].GetInt32()); })
                    .ToList(),
                Arabic = root.GetProperty("arabic").EnumerateArray().Select(e => e.GetString()!).ToList(),
                Phrases = root.GetProperty("phrases").EnumerateArray()
                    .Select(e => new Phrase(e.GetProperty("o").GetString()!,
                                            e.TryGetProperty("meal", out var m) && m.ValueKind == JsonValueKind.String
                                                ? m.GetString() : null))
                    .ToList(),
                Sentences = root.GetProperty("sentences").EnumerateArray()
                    .Select(level => level.EnumerateArray().Select(ParseLine).ToList())
                    .ToList(),
                Pools = root.GetProperty("pools").EnumerateObject()
                    .ToDictionary(p => p.Name, p => p.Value.EnumerateArray().Select(e => e.GetString()!).ToList()),
                Texts = root.GetProperty("texts").EnumerateArray()
                    .Select(t => new Text(t.GetProperty("id").GetString()!,
                                          t.GetProperty("title").GetString()!,
                                          t.GetProperty("source").GetString()!,
                                          t.GetProperty("paragraphs").EnumerateArray().Select(ParseLine).ToList()))
                    .ToList(),
                ExamData = new Exam(
                    root.GetProperty("exam").GetProperty("title").GetString()!,
                    root.GetProperty("exam").GetProperty("source").GetString()!,
                    root.GetProperty("exam").GetProperty("paragraphs").EnumerateArray().Select(ParseLine).ToList()),
            };
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, not the stack trace.
            Log.Write($"Eğitim verisi: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Shared by sentences, text paragraphs and exam paragraphs, and throws if "o" or "m" is
    /// missing.
    /// </summary>
    internal static Line ParseLine(JsonElement e) => new(e.GetProperty("o").GetString()!, e.GetProperty("m").GetString()!);
}
