/*
 * Looks up which finger presses a key code, and gives each finger a display name and a colour. A
 * lookup table is built once from per-finger groups of codes. Name and ColorOf are extension
 * methods that other code calls on the Finger returned by Of.
 */
using Windows.UI;
using OsmanlicaKlavye.Ui;

namespace OsmanlicaKlavye.Training;

public static class Fingers
{
    /// <summary>
    /// Filled once when the class is first used. Every later call to Of reads this same table.
    /// </summary>
    private static readonly Dictionary<ushort, Finger> Map = Build();

    // Home row: A S D F and J K L ;.
    public static readonly ushort[] HomeRow = [0x1E, 0x1F, 0x20, 0x21, 0x24, 0x25, 0x26, 0x27];

    private static Dictionary<ushort, Finger> Build()
    {
        // Each key code should appear in only one group. A code with no group has no finger.
        var groups = new (Finger Finger, ushort[] Keys)[]
        {
            (Finger.LeftPinky,   [0x29, 0x02, 0x10, 0x1E, 0x56, 0x2C, 0x0F, 0x3A, 0x2A, 0xFF01, 0x1D]),
            (Finger.LeftRing,    [0x03, 0x11, 0x1F, 0x2D]),
            (Finger.LeftMiddle,  [0x04, 0x12, 0x20, 0x2E]),
            (Finger.LeftIndex,   [0x05, 0x06, 0x13, 0x14, 0x21, 0x22, 0x2F, 0x30]),
            (Finger.RightIndex,  [0x07, 0x08, 0x15, 0x16, 0x23, 0x24, 0x31, 0x32]),
            (Finger.RightMiddle, [0x09, 0x17, 0x25, 0x33]),
            (Finger.RightRing,   [0x0A, 0x18, 0x26, 0x34]),
            (Finger.RightPinky,  [0x0B, 0x0C, 0x0D, 0x19, 0x1A, 0x1B, 0x27, 0x28,
                                  0x2B, 0x35, 0x1C, 0x0E, 0x36, 0xE01D]),
            (Finger.Thumb,       [0x39, 0xE05B, 0x38, 0xE038]),
        };

        var result = new Dictionary<ushort, Finger>();
        // The indexer overwrites, so if a code were listed in two groups, the later group would
        // win.
        foreach (var (finger, keys) in groups)
            foreach (ushort code in keys)
                result[code] = finger;
        return result;
    }

    /// <summary>
    /// Returns null for codes in no group, so callers must handle a missing finger.
    /// </summary>
    public static Finger? Of(ushort code) =>
        Map.TryGetValue(code, out var f) ? f : null;

    /// <summary>
    /// Any finger whose underlying value is 3 or less counts as left-hand. This depends on the
    /// declaration order of Finger.
    /// </summary>
    public static bool IsLeft(this Finger f) => (int)f <= 3;

    /// <summary>
    /// Any value not listed, including Thumb, falls to the thumb label.
    /// </summary>
    public static string Name(this Finger f) => f switch
    {
        Finger.LeftPinky   => "Sol serçe parmak",
        Finger.LeftRing    => "Sol yüzük parmağı",
        Finger.LeftMiddle  => "Sol orta parmak",
        Finger.LeftIndex   => "Sol işaret parmağı",
        Finger.RightIndex  => "Sağ işaret parmağı",
        Finger.RightMiddle => "Sağ orta parmak",
        Finger.RightRing   => "Sağ yüzük parmağı",
        Finger.RightPinky  => "Sağ serçe parmak",
        _                  => "Başparmak",
    };

    /// <summary>
    /// The colour the scheme uses for this finger; the same finger on either
    /// hand shares one colour.
    /// </summary>
    public static Color ColorOf(this Finger f) => f switch
    {
        Finger.LeftPinky or Finger.RightPinky   => Theme.Rgb(0.69, 0.49, 0.98, 1),
        Finger.LeftRing or Finger.RightRing     => Theme.Rgb(0.33, 0.62, 1, 1),
        Finger.LeftMiddle or Finger.RightMiddle => Theme.Rgb(0.27, 0.8, 0.56, 1),
        Finger.LeftIndex or Finger.RightIndex   => Theme.Rgb(1, 0.64, 0.26, 1),
        _                                       => Theme.White(0.6),
    };
}
