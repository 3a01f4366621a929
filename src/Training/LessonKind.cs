/*
 * Describes what a lesson drills and gives lessons an identity. LessonKind pairs a Type with the
 * one payload that type uses: characters for Letters, Marks and WeakLetters, a name for Pool and
 * Text, and a level for Sentences. Each factory sets only its matching field and leaves the rest
 * at default. TrainingLesson compares and hashes by Id alone.
 */
using System.Collections.Generic;

namespace OsmanlicaKlavye.Training;

public sealed record LessonKind(LessonKind.Type T, string[] Chars = null, string Name = null, int Level = 0) {
    public enum Type { Letters, Review, Marks, ArabicWords, Phrases, Pool, Sentences,
        Text, WeakLetters }
    public static LessonKind Letters(params string[] c) => new(Type.Letters, c);
    public static LessonKind Weak(params string[] c) => new(Type.WeakLetters, c);
    public static LessonKind Marks(params string[] c) => new(Type.Marks, c);
    public static readonly LessonKind Review = new(Type.Review);
    public static readonly LessonKind ArabicWords = new(Type.ArabicWords);
    public static readonly LessonKind PhrasesKind = new(Type.Phrases);
    public static LessonKind Pool(string name) => new(Type.Pool, null, name);
    public static LessonKind SentencesOf(int level) => new(Type.Sentences, null, null, level);
    public static LessonKind TextOf(string id) => new(Type.Text, null, id);
}

public sealed class TrainingLesson {
    public required string Id { get; init; }
    public int Number { get; set; }
    public required string Title { get; init; }
    public required LessonKind Kind { get; init; }
    public string Tip { get; init; }

    /// <summary>
    /// Only the three character-drilling types report new characters, and a null Chars becomes an
    /// empty array, so this never returns null.
    /// </summary>
    public string[] NewCharacters => Kind.T is LessonKind.Type.Letters
        or LessonKind.Type.Marks or LessonKind.Type.WeakLetters ? Kind.Chars ?? [] : [];

    public override bool Equals(object obj) => obj is TrainingLesson l && l.Id == Id;
    public override int GetHashCode() => Id.GetHashCode();
}

/// <summary>Eğitim sayfasındaki bölüm.</summary>
public sealed class TrainingUnit {
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Subtitle { get; init; }
    public required List<TrainingLesson> Lessons { get; init; }
}
