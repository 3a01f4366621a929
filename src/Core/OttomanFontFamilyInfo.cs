/*
 * Maps each Ottoman font family to its display title, Turkish accusative title, PostScript name
 * prefix, font file name and a sample phrase. All lists both families, Duz first.
 */
namespace OsmanlicaKlavye.Core;

public static class OttomanFontFamilyInfo
{
    public static readonly OttomanFontFamily[] All = { OttomanFontFamily.Duz, OttomanFontFamily.Arabi };

    /// <summary>
    /// Every method here falls through to the Düz values, so any value other than Arabi, including
    /// an undefined one, gets Düz data.
    /// </summary>
    public static string Title(this OttomanFontFamily f) => f switch
    {
        OttomanFontFamily.Arabi => "e-Kalem Arabi",
        _ => "e-Kalem Düz",
    };

    public static string Accusative(this OttomanFontFamily f) => f switch
    {
        OttomanFontFamily.Arabi => "e-Kalem Arabi'yi",
        _ => "e-Kalem Düz'ü",
    };

    public static string PostScriptPrefix(this OttomanFontFamily f) => f switch
    {
        OttomanFontFamily.Arabi => "eKalemArabi",
        _ => "eKalemDuz",
    };

    public static string FileName(this OttomanFontFamily f) => f switch
    {
        OttomanFontFamily.Arabi => "eKalemArabi.ttf",
        _ => "eKalemDuz.ttf",
    };

    public static string Sample(this OttomanFontFamily f) => f switch
    {
        OttomanFontFamily.Arabi => "اَلسَّلَامُ عَلَيْكُمْ",
        _ => "عثمانلیجه قلاویه",
    };
}
