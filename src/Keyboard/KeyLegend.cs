namespace OsmanlicaKlavye.Keyboard;

/// <summary>Bir tuşun o anki katmandaki yazıları.</summary>
public sealed class KeyLegend
{
    /// <summary>Türkçe Latin etiketi (alt, ya da büyük harfse tek başına).</summary>
    public string? Latin { get; set; }

    /// <summary>Shift etiketi, alttakinden farklı bir karakterse.</summary>
    public string? LatinTop { get; set; }

    /// <summary>Osmanlıca düzenin bu katmanda yazdığı metin.</summary>
    public string? Ottoman { get; set; }
}
