namespace OsmanlicaKlavye.Keyboard;

/// <summary>Klavyedeki bir tuş yuvası: tarama kodu, U cinsinden genişlik ve tür.</summary>
public sealed record KeySpec(ushort Code, double Width, KeyKind Kind);
