using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace OsmanlicaKlavye.Core;

/// Which keystroke the user is told to press to switch input language — read from where
/// Windows itself keeps it, so the instructions can't drift out of sync with the system.
public static class InputShortcut
{
    /// <summary>
    /// Keys holds scan codes in the order they are pressed; Label is the text shown to the user.
    /// </summary>
    public sealed record Option(ushort[] Keys, string Label);

    /// Keys are scan codes.
    public static List<Option> Options
    {
        get
        {
            var r = new List<Option>();

            // If the key or both values are missing, the value falls back to "1", which is
            // Alt+Shift.
            using (var k = Registry.CurrentUser.OpenSubKey(@"Keyboard Layout\Toggle"))
            {
                // "Language Hotkey" is what Windows reads; "Hotkey" is the older mirror.
                var raw = (k?.GetValue("Language Hotkey") ?? k?.GetValue("Hotkey")) as string ?? "1";

                // Any value other than "1", "2" or "4" adds no cycling shortcut, so only Win+Space
                // remains.
                switch (raw)
                {
                    case "1":
                        r.Add(new([0x38, 0x2A], "Alt+Shift"));
                        break;
                    case "2":
                        r.Add(new([0x1D, 0x2A], "Ctrl+Shift"));
                        break;
                    case "4":
                        r.Add(new([0x29], "\""));   // scan code 0x29: the key above Tab
                        break;
                }

                // Win+Space is always offered, whatever the toggle setting. The E0 prefix marks
                // the Windows key's extended scan code.
                r.Add(new([0xE05B, 0x39], "Win+Space"));
            }

            return r;
        }
    }

    /// More than two layouts loaded — a cycling shortcut then steps through three or more.
    public static bool ManyKeyboards => InputSources.SelectableKeyboardCount > 2;

    public static string Description
    {
        get
        {
            // At most two shortcuts are named, joined with "veya".
            var labels = Options.Take(2).Select(o => o.Label).ToList();
            return labels.Count > 0
                ? string.Join(" veya ", labels)
                : "görev çubuğundaki dil göstergesi";
        }
    }

    /// A combination of more than one key, e.g. "Alt+Shift", if there is one.
    public static Option? Demo =>
        Options.FirstOrDefault(o => o.Keys.Length > 1) ?? Options.FirstOrDefault();
}
