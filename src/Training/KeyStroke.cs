namespace OsmanlicaKlavye.Training;

/// <summary>
/// One keystroke: a key and the modifiers that accompany it.
/// </summary>
public readonly record struct KeyStroke(ushort Code, bool Shift, bool AltGr)
{
    public Finger? Finger => Fingers.Of(Code);

    /// <summary>Modifiers to hold while pressing <see cref="Code"/>.</summary>
    public ushort[] ModifierKeys
    {
        get
        {
            // Shift is taken with the hand opposite the key.
            bool left = Finger?.IsLeft() == true;
            var keys = new List<ushort>();
            if (Shift)  keys.Add(left ? (ushort)0x36 : (ushort)0x2A);
            if (AltGr)  keys.Add(0xE038);
            return [.. keys];
        }
    }

    /// <summary>Every key in the chord, in any order.</summary>
    public HashSet<ushort> AllKeys =>
        [.. ModifierKeys.Append(Code)];

    /// <summary>
    /// This must agree with ModifierKeys: a left-hand key names right Shift. It is null when no
    /// modifier is needed.
    /// </summary>
    public string ModifierDescription => (Shift, AltGr, Finger?.IsLeft() == true) switch
    {
        (true, true, var left)  => (left ? "sağ" : "sol") + " Shift ve AltGr ile",
        (true, false, var left) => (left ? "sağ" : "sol") + " Shift ile",
        (false, true, _)        => "AltGr ile",
        _                       => null,
    };
}
