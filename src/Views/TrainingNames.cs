using System.Text;
using Microsoft.UI.Xaml.Media;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Training;
using OsmanlicaKlavye.Ui;

namespace OsmanlicaKlavye.Views;

/// <summary>Derslerde öğretilen karakterlerin Türkçe adları, ders başlıklarındaki gibi.</summary>
public static class TrainingNames
{
    static readonly Dictionary<string, string> Names = new()
    {
        ["ا"] = "Elif", ["ی"] = "Ye", ["و"] = "Vav", ["ر"] = "Re", ["ل"] = "Lâm", ["ن"] = "Nun",
        ["د"] = "Dal", ["ە"] = "Okutucu He", ["م"] = "Mim", ["ت"] = "Te", ["ب"] = "Be", ["ك"] = "Kef",
        ["س"] = "Sin", ["ق"] = "Kaf", ["ش"] = "Şın", ["ز"] = "Ze", ["ڭ"] = "Sağır Kef", ["آ"] = "Medli Elif",
        ["ع"] = "Ayın", ["ح"] = "Ha", ["ج"] = "Cim", ["ه"] = "He", ["ف"] = "Fe", ["چ"] = "Çe",
        ["ص"] = "Sad", ["ط"] = "Tı", ["خ"] = "Hı", ["غ"] = "Ğayın", ["گ"] = "Gef", ["پ"] = "Pe",
        ["ض"] = "Dad", ["ظ"] = "Zı", ["ث"] = "Se", ["ذ"] = "Zel", ["ژ"] = "Je",
        // Hemzeler
        ["ء"] = "Hemze", ["ئ"] = "Hemzeli Ye", ["أ"] = "Hemzeli Elif", ["ؤ"] = "Hemzeli Vav", ["ۀ"] = "İzafet He'si",
        // Noktalama
        ["،"] = "Virgül", ["."] = "Nokta", [":"] = "İki nokta", ["!"] = "Ünlem", ["؟"] = "Soru işareti",
        // Harekeler, tenvinler ve uzatma işaretleri
        ["ّ"] = "Şedde", ["َ"] = "Üstün", ["ِ"] = "Esre", ["ُ"] = "Ötre", ["ْ"] = "Cezm",
        ["ً"] = "İki üstün", ["ٍ"] = "İki esre", ["ٌ"] = "İki ötre",
        ["ٓ"] = "Med", ["ٰ"] = "Üstün elif", ["ٖ"] = "Esre elif",
    };

    /// <summary>The Turkish name; otherwise the Unicode name, otherwise the character itself.</summary>
    public static string Name(Rune scalar) =>
        Names.GetValueOrDefault(scalar.ToString()) ?? UnicodeNames.Name(scalar) ?? scalar.ToString();

    /// <summary>Whether every scalar of the text is a combining mark (hareke, şedde…).</summary>
    public static bool IsMark(string character) =>
        character.Length > 0 && character.EnumerateRunes().All(TypingText.IsMark);

    /// <summary>A lone mark sits on a tatweel so it can be seen; anything else is shown as it is.</summary>
    public static string Displayable(string character) => IsMark(character) ? "\u0640" + character : character;

    /// <summary>The Ottoman font for letters; the system Arabic font for marks, which draws every one of them.</summary>
    public static FontFamily Font(string character) => IsMark(character) ? B.SystemArabic : B.KalemDuz;
}
