/*
 * Builds randomized typing-session plans from training data, one builder per lesson kind, with
 * Plan choosing the builder. Each builder filters corpus words, sentences or made-up drills
 * through the layout test canType, so that only typeable text reaches the plan. Adapt strips marks
 * the layout can't type and rejects text missing any other character. Words and WeightedPick draw
 * from the front of filtered pools more often than from the back. All instances share one static
 * Random, so two calls with the same lesson usually give different plans.
 */
using System.Text;

namespace OsmanlicaKlavye.Training;

// Turns a curriculum lesson into a session plan: introduce what's new, then exercise it
// mixed with what is already learned.
public sealed class LessonBuilder
{
    private static readonly Random Rng = new();
    /// <summary>
    /// Letters leaves these out of letter drills, so a lesson whose new characters are all from
    /// this set is handled as a mark lesson.
    /// </summary>
    private static readonly HashSet<string> MarksAndPunctuation = ["ّ", "،", ".", ":", "!", "؟"];
    private static readonly string[] SyllableLetters = ["ب", "ت", "د", "ر", "س", "ك", "ل", "م", "ن", "ع", "ق", "ف", "ه"];
    private static readonly string[] Vowels = ["َ", "ِ", "ُ"];
    private readonly TrainingData data;
    /// <summary>
    /// Every typeability check in the class goes through this predicate, applied one rune at a
    /// time.
    /// </summary>
    private readonly Func<Rune, bool> canType;

    public LessonBuilder(TrainingData data, Func<Rune, bool> canType) { this.data = data; this.canType = canType; }

    /// <summary>
    /// Duplicates collapse, so the subset and overlap tests built on this ignore how often a
    /// character occurs.
    /// </summary>
    private static HashSet<string> Scalars(string text) => [.. text.EnumerateRunes().Select(r => r.ToString())];

    // Spaces and characters outside the canonical repertoire pass; every other character
    // must be typeable on the current layout.
    private bool Typeable(string text) => text.EnumerateRunes().All(r => r.Value == ' ' || TypingText.Canonical(r) is null || canType(r));

    /// <summary>
    /// Untypeable marks are dropped silently, but any other untypeable canonical character rejects
    /// the whole text with null. For example, a word with a vowel the layout lacks loses that
    /// vowel, while a missing letter returns null; every caller filters the nulls out.
    /// </summary>
    private string? Adapt(string text)
    {
        StringBuilder sb = new();
        foreach (Rune r in text.EnumerateRunes())
        {
            if (r.Value == ' ' || TypingText.Canonical(r) is null || canType(r)) sb.Append(r.ToString());
            else if (!TypingText.IsMark(r)) return null;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Any kind not listed falls through to Weak.
    /// </summary>
    public SessionPlan Plan(TrainingLesson lesson) => lesson.Kind.T switch
    {
        LessonKind.Type.Letters => Letters(lesson.Kind.Chars, Curriculum.LettersThrough(lesson)),
        LessonKind.Type.Review => Review(Curriculum.LettersThrough(lesson)),
        LessonKind.Type.Marks => Marks(lesson.Kind.Chars, Curriculum.MarksThrough(lesson)),
        LessonKind.Type.ArabicWords => ArabicWords(),
        LessonKind.Type.Phrases => Phrases(),
        LessonKind.Type.Pool => Pool(lesson.Kind.Name),
        LessonKind.Type.Sentences => Sentences(lesson.Kind.Level),
        LessonKind.Type.Text => Text(lesson.Kind.Name),
        _ => Weak(lesson.Kind.Chars),
    };

    /// <summary>
    /// The list must not be empty, since an empty list has no index for Next to return.
    /// </summary>
    private static T Pick<T>(IList<T> list) => list[Rng.Next(list.Count)];
    private static List<T> Shuffled<T>(IEnumerable<T> items) => [.. items.OrderBy(_ => Rng.Next())];

    private SessionPlan Letters(string[] newChars, HashSet<string> known)
    {
        List<string> fresh = [.. newChars.Where(Typeable)];
        List<string> letters = [.. fresh.Where(c => !MarksAndPunctuation.Contains(c))];
        List<string> old = [.. known.Except(fresh).Where(c => !MarksAndPunctuation.Contains(c) && Typeable(c))];
        List<SessionPlan.Step> steps = [];

        List<string> intro = [];
        foreach (string c in letters) // each new letter three times alone, then doubled and tripled
        {
            intro.AddRange(Enumerable.Repeat(c, 3));
            intro.Add(c + c);
            intro.Add(c + c + c);
        }
        // With two or more new letters, six random strings of two or three new letters are added.
        if (letters.Count > 1)
            for (int i = 0; i < 6; i++)
                intro.Add(string.Concat(Enumerable.Range(0, Rng.Next(2, 4)).Select(_ => Pick(letters))));
        if (intro.Count > 0)
            steps.Add(new SessionPlan.Step("Tanışma", SessionPlan.Style.Words, [.. intro.Select(t => new SessionPlan.Segment(t))]));

        if (letters.Count > 0 && old.Count > 0)
        {
            // Each of the twelve items has one new letter plus one to three more, each equally
            // likely new or old, shuffled, so every item is two to four characters long and
            // contains at least one new letter.
            IEnumerable<string> practice = Enumerable.Range(0, 12).Select(_ =>
            {
                List<string> set = [Pick(letters)];
                for (int i = 0, n = Rng.Next(1, 4); i < n; i++) set.Add(Rng.Next(2) == 0 ? Pick(letters) : Pick(old));
                return string.Concat(Shuffled(set));
            });
            steps.Add(new SessionPlan.Step("Alıştırma", SessionPlan.Style.Words, [.. practice.Select(t => new SessionPlan.Segment(t))]));
        }

        HashSet<string> allowed = [.. known.Union(fresh)];
        if (letters.Count == 0) // a mark lesson: shadda words first, then sentences
        {
            List<SessionPlan.Segment> shadda = Words(w => Scalars(w).Contains("ّ") && Scalars(w).IsSubsetOf(allowed), 18);
            if (shadda.Count > 0) steps.Add(new SessionPlan.Step("Şeddeli Kelimeler", SessionPlan.Style.Words, shadda));
            // The first five level-0 sentences that survive Adapt are used; the step is added even
            // when none survive.
            List<SessionPlan.Segment> sentences = [.. Shuffled(data.Sentences[0]).Select(l => Adapt(l.O) is { } a ? new SessionPlan.Segment(a, l.M) : null).Where(s => s != null).Select(s => s!).Take(5)];
            steps.Add(new SessionPlan.Step("Noktalı Cümleler", SessionPlan.Style.Passage, sentences));
            return new SessionPlan(steps);
        }

        // A word qualifies only when every character is allowed and at least one is a new letter.
        List<SessionPlan.Segment> real = Words(w => { HashSet<string> s = Scalars(w); return s.IsSubsetOf(allowed) && s.Overlaps(letters); }, 22);
        if (real.Count < 8) // few corpus words can be spelled yet, so repeat them to fill the round
            real = real.Count == 0 ? [] : Shuffled(Enumerable.Range(0, 12).Select(i => real[i % real.Count]));
        if (real.Count > 0) steps.Add(new SessionPlan.Step("Kelimeler", SessionPlan.Style.Words, real));
        return new SessionPlan(steps);
    }

    private SessionPlan Review(HashSet<string> known)
    {
        List<SessionPlan.Step> steps = [];
        // The higher limit scans further into the corpus, since every character must already be
        // known. This step is added even when it is empty.
        List<SessionPlan.Segment> words = Words(w => Scalars(w).IsSubsetOf(known), 30, limit: 1200);
        steps.Add(new SessionPlan.Step("Kelimeler", SessionPlan.Style.Words, words));
        // Spaces and punctuation are added so a sentence qualifies as soon as all its letters are
        // known.
        HashSet<string> allowed = [.. known.Union([" ", "،", ".", ":", "!", "؟"])];
        List<SessionPlan.Segment> sentences = [.. Shuffled(data.Sentences[0]).Where(l => Scalars(l.O).IsSubsetOf(allowed)).Select(l => Adapt(l.O) is { } a ? new SessionPlan.Segment(a, l.M) : null).Where(s => s != null).Select(s => s!)];
        // At least three sentences are needed for the step, and at most four are shown.
        if (sentences.Count >= 3) steps.Add(new SessionPlan.Step("Cümleler", SessionPlan.Style.Passage, [.. sentences.Take(4)]));
        return new SessionPlan(steps);
    }

    /// <summary>
    /// Corpus order is kept and the scan stops after limit matches, so the pool is the first limit
    /// qualifying words. WeightedPick then favours the earliest of those.
    /// </summary>
    private List<SessionPlan.Segment> Words(Func<string, bool> test, int count, int limit = 600)
    {
        List<TrainingData.Word> pool = [];
        foreach (TrainingData.Word w in data.Words)
            if (test(w.O) && Typeable(w.O)) { pool.Add(w); if (pool.Count == limit) break; }
        return [.. WeightedPick(pool, count).Select(w => new SessionPlan.Segment(w.O, w.M))];
    }

    // Front-weighted choice: entries near the start of the pool are picked more often.
    private static List<T> WeightedPick<T>(IList<T> pool, int count)
    {
        List<T> result = [];
        if (pool.Count == 0) return result;
        List<int> used = [];
        // The guard caps attempts at count times 200, so the loop ends even when repeats keep it
        // from filling. The result can be shorter than count.
        for (int guard = 0; result.Count < count && guard++ < count * 200; )
        {
            double u = Rng.NextDouble();
            // Raising u to 2.2 skews indices toward zero. With u = 0.5 and a pool of 100, the
            // index is 21. Min keeps the index inside the pool.
            int i = Math.Min((int)(pool.Count * Math.Pow(u, 2.2)), pool.Count - 1);
            // On a repeated index, while unused indices remain, half the time the lowest unused
            // index is taken and otherwise the draw is retried. Once all are used, repeats are
            // accepted.
            if (used.Contains(i) && used.Count < pool.Count)
            {
                int free = Enumerable.Range(0, pool.Count).FirstOrDefault(x => !used.Contains(x), -1);
                if (free < 0 || Rng.Next(2) != 0) continue;
                i = free;
            }
            used.Add(i);
            // A value equal to the previous one is skipped unless the pool has one entry, though
            // its index still counts as used. A one-entry pool yields count copies.
            if (result.Count == 0 || !EqualityComparer<T>.Default.Equals(result[^1], pool[i]) || pool.Count <= 1) result.Add(pool[i]);
        }
        return result;
    }

    private SessionPlan Marks(string[] newMarks, HashSet<string> known)
    {
        List<string> fresh = [.. newMarks.Where(Typeable)];
        HashSet<string> allowed = [.. known.Where(Typeable)];
        List<string> letters = [.. SyllableLetters.Where(Typeable)];
        // Without a typeable new mark or syllable letter, no mark drill can be built, so a general
        // vowelled-word plan is returned instead.
        if (fresh.Count == 0 || letters.Count == 0) return ArabicWords();
        List<SessionPlan.Step> steps = [];

        // Shadda is followed by a random typeable vowel from Vowels when there is one. Two other
        // marks get fixed surrounding letters, and every other mark follows a random letter.
        string Syllable(string mark)
        {
            string letter = Pick(letters);
            return mark switch
            {
                "ّ" => letter + mark + (Vowels.Where(Typeable).ToList() is { Count: > 0 } vw ? Pick(vw) : ""),
                "ً" => letter + mark + "ا",
                "ٓ" => "لَ" + mark + "ا",
                _ => letter + mark,
            };
        }
        // Each new mark gets six intro syllables.
        List<string> intro = [.. fresh.SelectMany(m => Enumerable.Range(0, 6).Select(_ => Syllable(m)))];
        steps.Add(new SessionPlan.Step("Tanışma", SessionPlan.Style.Words, [.. intro.Select(t => new SessionPlan.Segment(t))]));

        // These are the known marks from Vowels plus one further mark, used as easy companions in
        // the syllable drill.
        List<string> simple = [.. allowed.Where(c => Vowels.Contains(c) || c == "ْ")];
        IEnumerable<string> syllables = Enumerable.Range(0, 10).Select(_ =>
        {
            List<string> set = [Syllable(Pick(fresh))];
            // Each item holds one new-mark syllable and one or two letter-plus-mark pairs. When
            // none of the simple marks is known, the new marks fill that role.
            for (int i = 0, n = Rng.Next(1, 3); i < n; i++) set.Add(Pick(letters) + (simple.Count > 0 ? Pick(simple) : Pick(fresh)));
            return string.Concat(Shuffled(set));
        });
        steps.Add(new SessionPlan.Step("Heceler", SessionPlan.Style.Words, [.. syllables.Select(t => new SessionPlan.Segment(t))]));

        // A word must carry at least one mark, have all its marks known and at least one new, and
        // be typeable as a whole.
        bool WordHas(string word)
        {
            HashSet<string> marks = [.. word.EnumerateRunes().Where(TypingText.IsMark).Select(r => r.ToString())];
            return marks.Count > 0 && marks.IsSubsetOf(allowed) && marks.Overlaps(fresh) && Typeable(word);
        }
        // Only the first 300 matching entries form the pool.
        List<string> arabic = WeightedPick([.. data.Arabic.Where(WordHas).Take(300)], 18);
        if (arabic.Count > 0) steps.Add(new SessionPlan.Step("Kelimeler", SessionPlan.Style.Words, [.. arabic.Select(t => new SessionPlan.Segment(t))]));
        return new SessionPlan(steps);
    }

    private SessionPlan ArabicWords()
    {
        // The first 800 entries are adapted; those with an untypeable letter are dropped.
        List<string> words = WeightedPick([.. data.Arabic.Take(800).Select(Adapt).Where(s => s != null).Select(s => s!)], 30);
        return new SessionPlan([new SessionPlan.Step("Harekeli Kelimeler", SessionPlan.Style.Words, [.. words.Select(t => new SessionPlan.Segment(t))])]);
    }

    private SessionPlan Phrases()
    {
        // The first 80 phrases are adapted, and each phrase's Meal becomes the segment note.
        List<SessionPlan.Segment> all = [.. data.Phrases.Take(80).Select(p => Adapt(p.O) is { } a ? new SessionPlan.Segment(a, null, p.Meal) : null).Where(s => s != null).Select(s => s!)];
        // Six phrases with a note and two without are mixed together. Fewer come through when
        // either group runs short.
        List<SessionPlan.Segment> exam = Shuffled([.. Shuffled(all.Where(s => s.Note != null)).Take(6), .. Shuffled(all.Where(s => s.Note == null)).Take(2)]);
        return new SessionPlan([new SessionPlan.Step("İbareler", SessionPlan.Style.Passage, exam)]);
    }

    private SessionPlan Pool(string name)
    {
        // An unknown pool name gives an empty word list, and each segment's reading may be null.
        List<string> words = WeightedPick([.. (data.Pools.GetValueOrDefault(name) ?? []).Where(Typeable)], 30);
        return new SessionPlan([new SessionPlan.Step("Kelimeler", SessionPlan.Style.Words, [.. words.Select(t => new SessionPlan.Segment(t, TrainingData.Readings.GetValueOrDefault(t), null))])]);
    }

    private SessionPlan Sentences(int level)
    {
        // The level is clamped to the last sentence group, and only its first 160 entries are
        // shuffled.
        IEnumerable<SessionPlan.Segment> sentences = Shuffled(data.Sentences[Math.Min(level, data.Sentences.Count - 1)].Take(160))
            .Select(l => Adapt(l.O) is { } a ? new SessionPlan.Segment(a, l.M) : null).Where(s => s != null).Select(s => s!);
        // Levels 0 and 1 take eight and seven sentences, and level 2 and above take six.
        int[] take = [8, 7, 6];
        return new SessionPlan([new SessionPlan.Step("Cümleler", SessionPlan.Style.Passage, [.. sentences.Take(take[Math.Min(level, 2)])])]);
    }

    private SessionPlan Text(string id)
    {
        TrainingData.Text? t = data.Texts.FirstOrDefault(x => x.Id == id);
        // An unknown text id yields a plan with no steps.
        if (t is null) return new([]);
        List<SessionPlan.Segment> body = [.. t.Paragraphs.Select(l => Adapt(l.O) is { } a ? new SessionPlan.Segment(a, l.M) : null).Where(s => s != null).Select(s => s!)];
        return new([new SessionPlan.Step(t.Title, SessionPlan.Style.Passage, body)]);
    }

    private SessionPlan Weak(string[] chars)
    {
        HashSet<string> targets = [.. chars.Where(Typeable)];
        bool Has(string word) => Scalars(word).Overlaps(targets);
        // Corpus words need only contain one target, so the scan limit is wider than in other
        // lessons.
        List<SessionPlan.Segment> words = Words(Has, 24, limit: 2000);
        // Eight more items come from the first 1500 vowelled entries that contain a target and are
        // fully typeable.
        List<string> corpus = WeightedPick([.. data.Arabic.Take(1500).Where(w => Has(w) && Typeable(w))], 8);
        List<SessionPlan.Step> steps = [];
        IEnumerable<string> Warmup(string c)
        {
            // A target letter is drilled once, doubled and tripled. A target mark is attached to
            // three random typeable letters, or to a fixed letter when none is typeable.
            if (!TypingText.IsMark(c.EnumerateRunes().First())) return [c, c + c, c + c + c];
            List<string> letters = [.. SyllableLetters.Where(Typeable)];
            return [.. Enumerable.Range(0, 3).Select(_ => (letters.Count > 0 ? Pick(letters) : "ب") + c)];
        }
        List<string> warmup = [.. targets.SelectMany(Warmup)];
        if (warmup.Count > 0) steps.Add(new SessionPlan.Step("Isınma", SessionPlan.Style.Words, [.. Shuffled(warmup).Select(t => new SessionPlan.Segment(t))]));
        // Corpus words and vowelled entries are pooled and shuffled into one step.
        List<SessionPlan.Segment> exam = [.. words, .. corpus.Select(t => new SessionPlan.Segment(t))];
        if (exam.Count > 0) steps.Add(new SessionPlan.Step("Kelimeler", SessionPlan.Style.Words, Shuffled(exam)));
        return new SessionPlan(steps);
    }

    /// <summary>
    /// The exam is built outside Plan; exam paragraphs that Adapt rejects are left out of the
    /// passage.
    /// </summary>
    public SessionPlan Exam()
    {
        List<SessionPlan.Segment> body = [.. data.ExamData.Paragraphs.Select(l => Adapt(l.O) is { } a ? new SessionPlan.Segment(a, l.M) : null).Where(s => s != null).Select(s => s!)];
        return new([new SessionPlan.Step(data.ExamData.Title, SessionPlan.Style.Passage, body)]);
    }
}
