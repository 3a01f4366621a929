using System.Globalization;
using System.Text;

namespace OsmanlicaKlavye.Training;

/// <summary>
/// The text model shared by the keyboard, the lesson builder and the typing session: the typed
/// repertoire (the characters of the Letters and Marks lessons, plus space) and the forms text is
/// compared in.
/// </summary>
public static class TypingText
{
    private static readonly HashSet<int> Repertoire =
    [
        ' ',
        .. Curriculum.Lessons.Where(l => l.Kind.T is LessonKind.Type.Letters or LessonKind.Type.Marks)
            .SelectMany(l => l.Kind.Chars).SelectMany(c => c.EnumerateRunes()).Select(r => r.Value),
    ];

    /// <summary>Look-alike code points of a taught character: Arabic yeh and alef maksura, Arabic
    /// keheh, heh doachashmee.</summary>
    private static readonly Dictionary<int, int> Variants = new()
    {
        [0x064A] = 0x06CC, [0x0649] = 0x06CC, [0x06A9] = 0x0643, [0x06BE] = 0x0647,
    };

    /// <summary>NFC: composed letters, and the marks on a letter in canonical order, so the order
    /// in which harakat were typed does not matter.</summary>
    public static string Normalized(string s) => s.Normalize(NormalizationForm.FormC);

    /// <summary>Drops control and formatting characters (direction marks, BOM) an inserted text
    /// may carry; the joiners ZWNJ and ZWJ stay.</summary>
    public static string CleanInsertion(string s) => string.Concat(s.EnumerateRunes()
        .Where(r => Rune.GetUnicodeCategory(r) switch
        {
            UnicodeCategory.Control => false,
            UnicodeCategory.Format => r.Value is 0x200C or 0x200D,
            _ => true,
        })
        .Select(r => r.ToString()));

    /// <summary>The character as the app types it: itself in the repertoire, the taught one for a
    /// look-alike, null for anything else (digits, Latin, ZWNJ...), which need not be typed.</summary>
    public static Rune? Canonical(Rune r) =>
        Repertoire.Contains(r.Value) ? r
        : Variants.TryGetValue(r.Value, out int c) ? new Rune(c)
        : null;

    /// <summary>A combining mark (harakat, shadda, sukun, tanwin, madda, small alefs).</summary>
    public static bool IsMark(Rune r) => Rune.GetUnicodeCategory(r) == UnicodeCategory.NonSpacingMark;

    public static bool IsWhitespace(Rune r) => Rune.IsWhiteSpace(r);

    public static int ScalarCount(string s) => s.EnumerateRunes().Count();

    public static Rune[] Scalars(string s) => [.. s.EnumerateRunes()];
}
