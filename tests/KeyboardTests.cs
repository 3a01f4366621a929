using System.Text;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Keyboard;
using OsmanlicaKlavye.Training;
using Xunit;
using static OsmanlicaKlavye.Keyboard.PcKeyboard;

/// <summary>
/// Each test runs once per shipped layout and works from the key tables, not from a live keyboard.
/// </summary>
public class KeyboardTests
{
    /// <summary>KeyboardModel's stroke lookup over the shipped tables: the first layer, then the
    /// first key, whose cleaned output is exactly the character.</summary>
    internal static Dictionary<int, KeyStroke> Strokes(KeyboardLayout layout)
    {
        var map = new Dictionary<int, KeyStroke>();
        var keys = LayoutTables.Keys(layout);
        // Layers are walked unmodified first, so a character on several keys or layers maps to the
        // stroke with the fewest modifiers.
        foreach (var layer in new[] { Mods.None, Mods.Shift, Mods.AltGr, Mods.Shift | Mods.AltGr })
            foreach (var code in CharacterCodes)
            {
                if (!keys.TryGetValue(code, out var key)) continue;
                // Shift adds 1 and AltGr adds 2 to the index: Shift+AltGr reads Out[3].
                var output = key.Out[(layer.HasFlag(Mods.Shift) ? 1 : 0) + (layer.HasFlag(Mods.AltGr) ? 2 : 0)];
                if (output is null) continue;
                var runes = TypingText.Normalized(TypingText.CleanInsertion(output)).EnumerateRunes()
                    .Select(TypingText.Canonical).OfType<Rune>().ToList();
                // Only outputs that clean to exactly one canonical rune count, and the first
                // stroke found is kept.
                if (runes is [var r] && !map.ContainsKey(r.Value))
                    map[r.Value] = new KeyStroke(code, layer.HasFlag(Mods.Shift), layer.HasFlag(Mods.AltGr));
            }
        return map;
    }

    static readonly string[] Taught = Curriculum.Lessons
        .Where(l => l.Kind.T is LessonKind.Type.Letters or LessonKind.Type.Marks)
        .SelectMany(l => l.Kind.Chars).Distinct().ToArray();

    [Theory]
    [InlineData(KeyboardLayout.Q)]
    [InlineData(KeyboardLayout.F)]
    public void EveryTaughtCharacterHasItsKeyAndLayer(KeyboardLayout layout)
    {
        var keys = LayoutTables.Keys(layout);
        // Every character code has a key, and every key has one output per layer.
        Assert.Equal(CharacterCodes.Length, keys.Count);
        Assert.All(keys.Values, k => Assert.Equal(4, k.Out.Length));

        var strokes = Strokes(layout);
        // ConvertToUtf32(c, 0) reads the first scalar, so each taught string must be one
        // character.
        Assert.All(Taught, c => Assert.Contains(char.ConvertToUtf32(c, 0), strokes.Keys));
        KeyStroke Of(string c) => strokes[char.ConvertToUtf32(c, 0)];

        // Lesson tips: ڭ and آ and the harakat on Shift, ۀ on AltGr, the comma on the "," key,
        // ە and ه on separate keys.
        foreach (var c in new[] { "ڭ", "آ", "َ", "ِ", "ُ", "ْ", "ّ", "ً", "ٍ", "ٌ", "ٓ", "ٰ", "ٖ" })
            Assert.Equal((true, false), (Of(c).Shift, Of(c).AltGr));
        Assert.Equal((false, true), (Of("ۀ").Shift, Of("ۀ").AltGr));
        Assert.Equal((",", false, false), (keys[Of("،").Code].LatinBase, Of("،").Shift, Of("،").AltGr));
        Assert.NotEqual(Of("ە").Code, Of("ه").Code);
    }

    [Fact]
    public void UnicodeNamesNamesALetterFromTheShippedFile() =>
        Assert.Equal("ARABIC LETTER NG", UnicodeNames.Name(new Rune('ڭ')));
}
