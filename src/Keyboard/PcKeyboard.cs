using Windows.Foundation;

namespace OsmanlicaKlavye.Keyboard;

/// <summary>
/// Türkçe ISO dizüstü klavyesinin tuş dizilimi, tuş birimi (U) cinsinden. Tuşlar tarama koduyla
/// anılır: genişletilmiş tuşlar 0xE0xx, Windows'a hiç ulaşmayan Fn tuşu 0xFF01.
/// </summary>
public static class PcKeyboard
{
    [Flags]
    public enum Mods { None = 0, Shift = 1, AltGr = 2, Caps = 4, Alt = 8, Ctrl = 16, Win = 32 }

    /// <summary>Değiştirici tuşlar ve açtıkları katman.</summary>
    public static readonly Dictionary<ushort, Mods> ModifierFlags = new()
    {
        [0x2A] = Mods.Shift, [0x36] = Mods.Shift,
        [0x1D] = Mods.Ctrl, [0xE01D] = Mods.Ctrl,
        [0x38] = Mods.Alt, [0xE038] = Mods.AltGr,
        [0xE05B] = Mods.Win, [0xE05C] = Mods.Win,
        [0x3A] = Mods.Caps,
    };

    private static KeySpec K(ushort code, double width = 1, KeyKind kind = KeyKind.Character) => new(code, width, kind);

    private static IEnumerable<KeySpec> Run(int first, int last) =>
        Enumerable.Range(first, last - first + 1).Select(c => K((ushort)c));

    /// <summary>
    /// Satırlar yukarıdan aşağıya; her satır 15 U genişliğindedir. ISO Enter 2. satırdan 3.
    /// satıra iner, 3. satırda onun alt kısmına yer bırakılır.
    /// </summary>
    public static readonly KeySpec[][] Rows =
    [
        [K(0x01, 1.5, KeyKind.Function), .. new ushort[] { 0x3B, 0x3C, 0x3D, 0x3E, 0x3F, 0x40, 0x41, 0x42, 0x43, 0x44, 0x57, 0x58 }
            .Select(c => K(c, 1, KeyKind.Function)), K(0xE053, 1.5, KeyKind.Function)],
        [K(0x29), .. Run(0x02, 0x0D), K(0x0E, 2, KeyKind.Special)],
        [K(0x0F, 1.5, KeyKind.Special), .. Run(0x10, 0x1B), K(0x1C, 1.5, KeyKind.ReturnISO)],
        [K(0x3A, 1.75, KeyKind.Modifier), .. Run(0x1E, 0x28), K(0x2B)],
        [K(0x2A, 1.25, KeyKind.Modifier), K(0x56), .. Run(0x2C, 0x35), K(0x36, 2.75, KeyKind.Modifier)],
        [K(0x1D, 1, KeyKind.Modifier), K(0xFF01, 1, KeyKind.Fn), K(0xE05B, 1, KeyKind.Modifier), K(0x38, 1.25, KeyKind.Modifier),
            K(0x39, 5.5, KeyKind.Special), K(0xE038, 1.25, KeyKind.Modifier), K(0xE01D, 1, KeyKind.Modifier),
            K(0xE04B, 1, KeyKind.Arrow), K(0xE048, 1, KeyKind.Arrow), K(0xE04D, 1, KeyKind.Arrow)],
    ];

    /// <summary>Karakter üreten tuşlar, satır satır soldan sağa; bir karakteri ilk üreten tuş kazanır.</summary>
    public static readonly ushort[] CharacterCodes =
        Rows.SelectMany(r => r).Where(k => k.Kind == KeyKind.Character).Select(k => k.Code).ToArray();

    private static readonly double[] Heights = [0.6, 1, 1, 1, 1, 1];

    /// <summary>Tuşların kasanın kenarından uzaklığı.</summary>
    private const double Margin = 0.5;

    public const double Origin = Margin;

    public static double RowTop(int row) => Margin + Heights.Take(row).Sum();

    public static double RowHeight(int row) => Heights[row];

    public static readonly double WidthU = 15 + 2 * Margin;
    public static readonly double HeightU = Heights.Sum() + 2 * Margin;

    /// <summary>Tuşların oturduğu çukur, tuşların çevresinde 0.15 U pay ile.</summary>
    public static readonly Rect WellRect = new(Margin - 0.15, Margin - 0.15, 15.3, Heights.Sum() + 0.3);
}
