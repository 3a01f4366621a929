using System.Text;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Training;
using Xunit;
using Mode = OsmanlicaKlavye.Training.TypingSession.Mode;

/// <summary>
/// xUnit runs tests of one collection one at a time, which the XDG_DATA_HOME swap below relies on.
/// </summary>
[Collection("DataHome")]
public class LessonTests
{
    /// <summary>Feeds keys into the session the way SessionView's input box does.</summary>
    sealed class Box
    {
        public readonly TypingSession Session;
        public string Text = "";
        public int Mistakes, Finishes;
        public Box(SessionPlan plan, Mode mode)
        {
            Session = new TypingSession(plan, mode);
            // The session rewrites the box through InputReset, which is how rejected keys and
            // finished words vanish from Text.
            Session.InputReset += t => Text = t;
            Session.OnMistake = () => Mistakes++;
            Session.OnFinish = () => Finishes++;
            Session.Start();
        }
        public void Type(params string[] keys)
        {
            // Each key is appended before InputChanged sees the whole box, as a text box would
            // report it.
            foreach (var key in keys) { Text += key; Session.InputChanged(Text); }
        }
    }

    static SessionPlan Plan(SessionPlan.Style style, params string[] texts) =>
        new([new SessionPlan.Step("Adım", style, [.. texts.Select(t => new SessionPlan.Segment(t))])]);

    [Fact]
    public void LessonTypedRightInAnyHarakatOrderGetsThreeStars()
    {
        // بَّا is written fatha then shadda; the shadda is typed first.
        var box = new Box(Plan(SessionPlan.Style.Words, "بَّا", "ور"), Mode.Lesson);
        // Shadda before fatha is still accepted, with no mistake.
        box.Type("ب", "ّ", "َ", "ا");
        Assert.Equal(0, box.Session.Index); // the word ends with its space
        Assert.Equal(' ', box.Session.NextScalar!.Value.Value);
        box.Type(" ", "و", "ر", " ");
        Assert.Equal(TypingSession.Phase.Finished, box.Session.CurrentPhase);
        Assert.Equal((1, 100, 3, 0), (box.Finishes, box.Session.Accuracy, box.Session.Stars, box.Mistakes));
        // One space closes each of the two words.
        Assert.Equal(2, box.Session.CharStats[" "].Hits);
        Assert.All(box.Session.CharStats.Values, s => Assert.Equal(0, s.Misses));
    }

    /// <summary>
    /// The rows fit accuracy = correct keys (letters plus the closing space) over all keys, rounded
    /// down: 11 letters and 2 wrong keys give 12 of 14, so 85.
    /// </summary>
    [Theory]
    [InlineData(32, 1, 97, 3)]
    [InlineData(11, 1, 92, 2)]
    [InlineData(11, 2, 85, 1)]
    [InlineData(4, 1, 83, 0)]
    public void WrongKeysAreNotWrittenAndCostStars(int letters, int wrong, int accuracy, int stars)
    {
        var box = new Box(Plan(SessionPlan.Style.Words, new string('ب', letters)), Mode.Lesson);
        var ids = new HashSet<Guid>();
        box.Type("ب");
        for (int i = 0; i < wrong; i++)
        {
            // In a lesson, a space before the word is complete is rejected like any other wrong
            // key.
            box.Type(i == 0 ? " " : "ر"); // an early space is a wrong key too
            // The rejected key is rolled back, so only the correct letter stays.
            Assert.Equal("ب", box.Text);
            Assert.Equal(i == 0 ? " " : "ر", box.Session.LastMistake!.Typed);
            Assert.Equal("ب", box.Session.LastMistake.Expected.ToString());
            // Every mistake gets its own Id, so the set grows once per wrong key.
            ids.Add(box.Session.LastMistake.Id);
        }
        // One letter was already typed above, so letters - 1 remain before the closing space.
        box.Type([.. Enumerable.Repeat("ب", letters - 1), " "]);
        Assert.Equal((wrong, wrong, 1), (ids.Count, box.Mistakes, box.Finishes));
        Assert.Equal((accuracy, stars), (box.Session.Accuracy, box.Session.Stars));
        Assert.Equal((letters, wrong), (box.Session.CharStats["ب"].Hits, box.Session.CharStats["ب"].Misses));
        Assert.Equal(["ب"], box.Session.TroubleCharacters);
    }

    [Fact]
    public void ExamNeedsTheSpaceAndEndsEarlyIncomplete()
    {
        var box = new Box(Plan(SessionPlan.Style.Passage, "ور با", "ال"), Mode.Exam);
        // The first segment "ور با" spans two items, one per word.
        Assert.Equal((0, 2), box.Session.ItemRange(0, 0));
        box.Type("و", "ر");
        // In an exam a word ends only with its space, so the index has not moved yet.
        Assert.Equal(0, box.Session.Index);
        Assert.Null(box.Session.NextScalar); // nothing is hinted
        box.Type(" ", "ب", "ز");
        Assert.Equal("بز", box.Text); // a wrong key is written in an exam
        Assert.False(box.Session.IsOnTrack);
        box.Type(" ");
        // The space accepts even a misspelled word: the index moves on, the box clears and
        // OnMistake is not raised.
        Assert.Equal((2, 0, ""), (box.Session.Index, box.Mistakes, box.Text));
        Assert.Equal([("با", "بز")], box.Session.WrongWords);
        box.Session.FinishEarly();
        // A second FinishEarly changes nothing; Finishes stays at 1.
        box.Session.FinishEarly();
        Assert.Equal((TypingSession.Phase.Finished, 1), (box.Session.CurrentPhase, box.Finishes));
        // The session stopped before its last item, so Completed is false and even 100% accuracy
        // fails; with completion, 95 passes and 94 does not.
        var result = new TrainingProgress.ExamResult { Accuracy = 100, Completed = box.Session.Index >= box.Session.Items.Count };
        Assert.False(result.Passed);
        Assert.True(new TrainingProgress.ExamResult { Accuracy = 95, Completed = true }.Passed);
        Assert.False(new TrainingProgress.ExamResult { Accuracy = 94, Completed = true }.Passed);
    }

    /// <summary>What KeyboardModel's stroke map holds (KeyboardTests.Strokes), plus space.</summary>
    static Func<Rune, bool> CanType(KeyboardLayout layout)
    {
        var strokes = KeyboardTests.Strokes(layout);
        // Runes with no canonical form cannot be typed.
        return r => TypingText.Canonical(r) is { } c && (c.Value == ' ' || strokes.ContainsKey(c.Value));
    }

    [Theory]
    [InlineData(KeyboardLayout.Q)]
    [InlineData(KeyboardLayout.F)]
    public void EveryLessonTheWeakDrillAndTheExamCanBeTypedThrough(KeyboardLayout layout)
    {
        var builder = new LessonBuilder(TrainingData.Shared!, CanType(layout));
        var weak = new TrainingLesson { Id = "zayif", Title = "Zayıf Harfler", Kind = LessonKind.Weak("ع", "ژ", "ّ", "ُ") };
        var plans = Curriculum.Lessons.Append(weak).Select(l => (l.Id, Plan: builder.Plan(l), Mode.Lesson))
            .Append(("sınav", builder.Exam(), Mode.Exam));
        foreach (var (id, plan, mode) in plans)
        {
            var session = new TypingSession(plan, mode);
            Assert.True(session.Items.Count > 0, $"{layout} {id}: boş plan");
            // Auto-typing every item reaches Finished at 100% only if each character has a stroke
            // on this layout.
            session.DebugAutoType(session.Items.Count);
            Assert.True(session.CurrentPhase == TypingSession.Phase.Finished && session.Accuracy == 100,
                $"{layout} {id}: {session.Current?.Text} yazılamadı");
        }
    }

    [Fact]
    public void ProgressSurvivesASaveAndAFreshRead()
    {
        // Progress is stored under XDG_DATA_HOME; a fresh temp directory keeps real data out, and
        // the old value is restored afterwards.
        string? home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        try
        {
            var progress = Fresh();
            progress.Record("harf-1", 3, 80, 98);
            progress.Record("harf-1", 2, 120, 93);
            progress.Record("harf-2", 1, 50, 86);
            progress.Record("harf-3", 2, 60, 94);
            progress.Merge(new() { ["ب"] = new() { Hits = 150, Misses = 10 }, ["ا"] = new() { Hits = 200, Misses = 2 }, [" "] = new() { Misses = 30 } });
            progress.Merge(new() { ["ب"] = new() { Hits = 50, Misses = 10, TotalMs = 900, TimedHits = 3 } });
            progress.Record(new TrainingProgress.ExamResult { WordsPerMinute = 30, Accuracy = 97, Completed = true });
            progress.Record(new TrainingProgress.ExamResult { WordsPerMinute = 50, Accuracy = 90, Completed = true });
            progress.Record(new TrainingProgress.ExamResult { WordsPerMinute = 60, Accuracy = 99, Completed = false });

            var read = Fresh();
            var lesson = read.Lessons["harf-1"];
            // Stars and accuracy come from the first record and speed from the second; both count
            // as attempts.
            Assert.Equal((3, 120, 98, 2), (lesson.Stars, lesson.BestSpeed, lesson.BestAccuracy, lesson.Attempts));
            // Merges add counts: 150 + 50 hits and 10 + 10 misses; AverageMs uses timed hits only,
            // 900 / 3 = 300.
            Assert.Equal((200, 20, 300.0), (read.Chars["ب"].Hits, read.Chars["ب"].Misses, read.Chars["ب"].AverageMs));
            // Space, with misses but no hits, is not listed, and neither is ا with 2 misses in 202
            // keys.
            Assert.Equal(["ب"], read.Weakest(4, _ => true));
            Assert.Empty(read.Weakest(4, r => r.Value != 'ب'));
            // The 50 wpm exam had 90% accuracy and the 60 wpm one was incomplete, so the best is
            // 30; all three are kept.
            Assert.Equal((30, 3), (read.BestExam!.WordsPerMinute, read.Exams.Count));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", home); }
    }

    /// <summary>
    /// Each call builds a new instance, so the read side holds only what came back from storage.
    /// </summary>
    static TrainingProgress Fresh() => (TrainingProgress)Activator.CreateInstance(typeof(TrainingProgress), nonPublic: true)!;
}
