using Microsoft.UI.Xaml.Media;
using OsmanlicaKlavye.Core;
namespace OsmanlicaKlavye.Ui;

/// <summary>
/// The e-Kalem families: the installed font when Windows has it (machine-wide or per user, as
/// FontManager last found), otherwise the copy shipped in the Fonts folder next to the program.
/// </summary>
public static class OttomanFont
{
    // XAML loads a font file only through ms-appx (the program's folder, also when unpackaged),
    // never from a plain file path.
    public static FontFamily Of(OttomanFontFamily family) =>
        new(FontManager.Shared.StatusOf(family).Kind != FontManager.StatusKind.Missing
            ? family.Title() : $"ms-appx:///Fonts/{family.FileName()}#{family.Title()}");
}
