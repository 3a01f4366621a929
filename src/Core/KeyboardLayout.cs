using System.Text;
using System.Text.Json;

namespace OsmanlicaKlavye.Core;

/// <summary>
/// Both layouts are listed in All; a new member must also get a branch in every two-way switch
/// below, which otherwise fall through to F.
/// </summary>
public enum KeyboardLayout { Q, F }

/// <summary>Names, driver files and definition keys of the two layouts.</summary>
public static class KeyboardLayoutInfo
{
    public static readonly KeyboardLayout[] All = { KeyboardLayout.Q, KeyboardLayout.F };

    /// <summary>Value stored in the per-user settings.</summary>
    public static string RawValue(this KeyboardLayout l) => l == KeyboardLayout.Q ? "OsmanlicaQ" : "OsmanlicaF";

    public static KeyboardLayout? FromRaw(string raw) => raw switch { "OsmanlicaQ" => KeyboardLayout.Q, "OsmanlicaF" => KeyboardLayout.F, _ => null };

    public static string Name(this KeyboardLayout l) => l == KeyboardLayout.Q ? "Osmanlıca Q" : "Osmanlıca F";
    public static string ShortName(this KeyboardLayout l) => l == KeyboardLayout.Q ? "Q" : "F";

    /// <summary>File name of this layout's keyboard driver.</summary>
    public static string DllName(this KeyboardLayout l) => l == KeyboardLayout.Q ? "kbdotq.dll" : "kbdotf.dll";

    /// <summary>Whether <paramref name="file"/> is this layout's driver: either the driver's own name,
    /// or that name followed by a hyphen and eight hex digits, with a .dll extension.</summary>
    public static bool Owns(this KeyboardLayout l, string file)
    {
        // owned is the driver name without extension, e.g. "kbdotq"; name drops any directory so
        // only the file name is tested.
        string owned = Path.GetFileNameWithoutExtension(l.DllName()), name = Path.GetFileName(file);
        if (!name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) return false;
        // Strips the four characters of ".dll", already checked case-insensitively above.
        string stem = name[..^4];
        if (stem.Equals(owned, StringComparison.OrdinalIgnoreCase)) return true;
        // Owned name plus a hyphen plus eight hex digits: "kbdotq-0A1B2C3D" is 6 + 9 = 15
        // characters.
        return stem.Length == owned.Length + 9
            && stem.StartsWith(owned + "-", StringComparison.OrdinalIgnoreCase)
            && stem[(owned.Length + 1)..].All(char.IsAsciiHexDigit);
    }

    /// <summary>Key of this layout in the layout definition file.</summary>
    public static string Id(this KeyboardLayout l) => l == KeyboardLayout.Q ? "q" : "f";

    /// <summary>Layout F when the current Windows layout is Turkish F, otherwise Q.</summary>
    public static KeyboardLayout Suggested =>
        InputSources.CurrentLayoutId?.Equals("0001041F", StringComparison.OrdinalIgnoreCase) == true
            ? KeyboardLayout.F : KeyboardLayout.Q;

    /// <summary>Turkish name for the "... 'nin" construction.</summary>
    public static string Genitive(this KeyboardLayout l) => l == KeyboardLayout.Q ? "Osmanlıca Q'nun" : "Osmanlıca F'nin";
}

/// <summary>One key of a layout, as read from the layout definition file.</summary>
public sealed class LayoutKey
{
    /// <summary>
    /// Used as the dictionary key in Load, so a later key with the same scan code replaces an
    /// earlier one.
    /// </summary>
    public ushort Scan { get; init; }
    public byte Vk { get; init; }
    public string? LatinBase { get; init; }
    public string? LatinShift { get; init; }
    /// <summary>
    /// Holds as many entries as the definition lists; the default of four applies only when it is
    /// not set.
    /// </summary>
    public string?[] Out { get; init; } = new string[4];   // null where the definition holds no string
    public string? Caps { get; init; }
}

public static class LayoutTables
{
    /// <summary>
    /// Loads the file on first use; an unknown layout gets a fresh empty table that is not stored.
    /// </summary>
    public static Dictionary<ushort, LayoutKey> Keys(KeyboardLayout layout)
    {
        // A failed load still caches its result, so the file is not read again until the process
        // restarts.
        tables ??= Load();
        return tables.TryGetValue(layout, out var table) ? table : new();
    }
    private static Dictionary<KeyboardLayout, Dictionary<ushort, LayoutKey>>? tables;

    private static Dictionary<KeyboardLayout, Dictionary<ushort, LayoutKey>> Load()
    {
        var all = new Dictionary<KeyboardLayout, Dictionary<ushort, LayoutKey>>();
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Keyboard", "layouts.json")));
            // Any non-string element, such as JSON null, becomes null rather than throwing.
            static string? Str(JsonElement e) => e.ValueKind == JsonValueKind.String ? e.GetString() : null;
            foreach (var layout in KeyboardLayoutInfo.All)
            {
                var dict = new Dictionary<ushort, LayoutKey>();
                foreach (var k in doc.RootElement.GetProperty(layout.Id()).GetProperty("keys").EnumerateArray())
                {
                    // The latin array must hold at least two entries, or the indexing below throws
                    // and the remaining layouts are not loaded.
                    var latin = k.GetProperty("latin").EnumerateArray().Select(Str).ToArray();
                    var key = new LayoutKey
                    {
                        Scan = (ushort)k.GetProperty("sc").GetInt32(),
                        Vk = (byte)k.GetProperty("vk").GetInt32(),
                        LatinBase = latin[0], LatinShift = latin[1],
                        Out = k.GetProperty("out").EnumerateArray().Select(Str).ToArray(),
                        Caps = Str(k.GetProperty("caps")),
                    };
                    // Layouts already added to all stay when a later one fails, which is why the
                    // tables can be incomplete.
                    dict[key.Scan] = key;
                }
                all[layout] = dict;
            }
        }
        catch { /* a missing or unreadable definition file leaves the tables empty or incomplete */ }
        return all;
    }

    /// <summary>Turkish casing rules (dotted and dotless i).</summary>
    private static readonly System.Globalization.CultureInfo Turkish = new("tr-TR");
    /// <summary>
    /// Under Turkish rules "i" uppercases to "İ" and "ı" to "I", unlike the invariant culture.
    /// </summary>
    public static string UpperTr(string s) => s.ToUpper(Turkish);
}

/// <summary>
/// Unicode character names, read from a data file next to the executable.
/// </summary>
public static class UnicodeNames
{
    /// <summary>
    /// Like LayoutTables, the file is read once and an empty result is cached too.
    /// </summary>
    public static string? Name(System.Text.Rune rune) => (names ??= Load()).TryGetValue(rune.Value, out var name) ? name : null;

    private static Dictionary<int, string> Load()
    {
        var names = new Dictionary<int, string>();
        try
        {
            foreach (var line in File.ReadLines(Path.Combine(AppContext.BaseDirectory, "Data", "unicode-names.txt")))
            {
                var split = line.IndexOf(';');
                // Each line is hex code point, semicolon, name, e.g. "0627;ARABIC LETTER ALEF"
                // maps 0x0627. A line with no semicolon, or one at the start, is skipped; a bad
                // hex value throws and ends loading with the names read so far.
                if (split > 0) names[Convert.ToInt32(line[..split], 16)] = line[(split + 1)..];
            }
        }
        catch { /* missing data file just means no names to offer */ }
        return names;
    }
    private static Dictionary<int, string>? names;
}
