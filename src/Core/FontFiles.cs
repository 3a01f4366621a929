/*
 * Reads a font file's bytes, collects the SFNT 'name' table strings into a dictionary keyed by
 * name ID, and builds a FontFile record from the PostScript name (ID 6), the family name (ID 1)
 * and the first decimal number in the version string (ID 5). Family then picks a family by
 * matching the PostScript name against each family's prefix. TrueTypeNames walks the table
 * directory and decodes each name record by platform and encoding.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace OsmanlicaKlavye.Core;

/// <summary>Bir yazı-tipi öğesi.</summary>
public sealed record FontFile(string Path, string PostScriptName, string FamilyName,
                              double Version, string VersionText)
{
    /// <summary>Dosyayı okuyup <see cref="FontFile"/> döndürür; dosya okunamazsa ya da
    /// PostScript adı yoksa <c>null</c>.</summary>
    public static FontFile? Read(string path)
    {
        // Any exception from reading or parsing, such as an offset past the end of a truncated
        // file, ends in the catch and yields null.
        try
        {
            Dictionary<int, string> names = TrueTypeNames.Read(File.ReadAllBytes(path));
            if (!names.TryGetValue(6, out string? postScript)) return null;
            string versionText = names.TryGetValue(5, out string? version) ? version : "";
            // Takes the first digits-dot-digits run, so "Version 2.105; build" gives "2.105",
            // which parses with invariant culture to 2.105; with no match, both the text and the
            // number become "0" and 0.
            Match m = new Regex(@"(\d+\.\d+)").Match(versionText);
            string versionNumber = m.Success ? m.Groups[1].Value : "0";
            // A missing family name falls back to the PostScript name.
            string family = names.TryGetValue(1, out string? f) ? f : postScript;
            return new FontFile(path, postScript, family,
                                double.TryParse(versionNumber,
                                                System.Globalization.CultureInfo.InvariantCulture,
                                                out double v) ? v : 0, versionNumber);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Bu dosyanın hangi gövdeye ait olduğu (ad öneki — tam eşleşme değil).</summary>
    public OttomanFontFamily? Family()
    {
        // Returns the first family, in the order of All, whose prefix begins the name by ordinal
        // comparison, so when one prefix begins another, that order decides.
        foreach (OttomanFontFamily f in OttomanFontFamilyInfo.All)
            if (PostScriptName.StartsWith(OttomanFontFamilyInfo.PostScriptPrefix(f),
                                          StringComparison.Ordinal))
                return f;
        return null;
    }
}

/// <summary>SFNT 'name' okuyucusu.</summary>
internal static class TrueTypeNames
{
    public static Dictionary<int, string> Read(byte[] data)
    {
        var names = new Dictionary<int, string>();
        // The table count sits at offset 4, and the 16-byte directory entries start at 12, with
        // the tag at +0 and the table's file offset at +8.
        int tableCount = U16(data, 4);
        for (int i = 0; i < tableCount; i++)
        {
            int r = 12 + 16 * i;
            if (Encoding.ASCII.GetString(data, r, 4) != "name") continue;
            int table = (int)U32(data, r + 8);
            int count = U16(data, table + 2);
            // The string storage offset at +4 is relative to the table start, and the 12-byte name
            // records begin at +6.
            int stringBase = table + U16(data, table + 4);
            for (int n = 0; n < count; n++)
            {
                int rec = table + 6 + 12 * n;
                int platformID = U16(data, rec);
                int encodingID = U16(data, rec + 2);
                int languageID = U16(data, rec + 4);
                int nameID = U16(data, rec + 6);
                int length = U16(data, rec + 8);
                int offset = stringBase + U16(data, rec + 10);
                string? value = platformID switch
                {
                    3 when encodingID is 1 or 10 => Encoding.BigEndianUnicode
                        .GetString(data, offset, length),
                    1 when encodingID == 0 => Encoding.Latin1.GetString(data, offset, length),
                    0 => Encoding.BigEndianUnicode.GetString(data, offset, length),
                    _ => null,
                };
                if (value is null) continue;
                // The first decoded record for an ID is kept, but a Windows record with language
                // 1033 overwrites whatever is there.
                if (!names.ContainsKey(nameID) || (platformID == 3 && languageID == 1033))
                    names[nameID] = value;
            }
        }
        return names;
    }

    /// <summary>
    /// SFNT integers are big-endian, so the high byte comes first.
    /// </summary>
    internal static ushort U16(byte[] d, int o) => (ushort)((d[o] << 8) | d[o + 1]);
    internal static uint U32(byte[] d, int o) =>
        (uint)((d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3]);
}
