using Microsoft.UI.Xaml.Media;
using OsmanlicaKlavye.Core;
namespace OsmanlicaKlavye.Ui;

/// <summary>
/// The e-Kalem families: the installed font when Windows has it (machine-wide or per user),
/// otherwise the copy shipped in the Fonts folder next to the program.
/// </summary>
public static class OttomanFont
{
    public static FontFamily Of(OttomanFontFamily family)
    {
        var file = family.FileName();
        var installed = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts"),
        }.Any(dir => File.Exists(Path.Combine(dir, file)));
        // XAML loads a font file only through ms-appx (the program's folder, also when unpackaged),
        // never from a plain file path.
        return new FontFamily(installed ? family.Title() : $"ms-appx:///Fonts/{file}#{family.Title()}");
    }
}
