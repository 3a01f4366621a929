/*
 * Enums classifying keyboard keys by kind and by highlight tint.
 */
namespace OsmanlicaKlavye.Keyboard
{
    public enum KeyKind { Character, Modifier, Function, Special, Arrow, Fn, ReturnISO }
    public enum KeyTint { Guide, Hint, Good, Wrong, Shortcut }
}
