using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace OsmanlicaKlavye.Core;

public static class InputSources
{
    public const string LanguageId = "0401";
    public const string LanguageTag = "ar-SA";
    public const string LayoutsKey = @"SYSTEM\CurrentControlSet\Control\Keyboard Layouts";

    public static string? CurrentLayoutId
    {
        get
        {
            // Room for the 8-character layout id plus its terminating null.
            var buf = new StringBuilder(9);
            if (!Native.GetKeyboardLayoutNameW(buf)) return null;
            // Uppercased so it compares equal to the ids from PreloadIds and UserProfileTips.
            return buf.ToString().ToUpperInvariant();
        }
    }

    public static nint CurrentHkl => Native.GetKeyboardLayout(0);

    /// "Layout Display Name" is an <c>@</c>-prefixed indirect string that resolves
    /// per-locale at runtime; "Layout Text" is the fallback.
    public static string? DisplayName(string klid)
    {
        using var key = Registry.LocalMachine.OpenSubKey($@"{LayoutsKey}\{klid}");
        if (key is null)
            return null;

        // Environment names are left unexpanded so the @-string reaches SHLoadIndirectString
        // exactly as stored.
        if (key.GetValue("Layout Display Name", null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string indirect &&
            indirect.StartsWith('@'))
        {
            var buf = new StringBuilder(256);
            // Zero means success here. On any other result it falls through to "Layout Text".
            if (Native.SHLoadIndirectString(indirect, buf, buf.Capacity, nint.Zero) == 0)
                return buf.ToString();
        }

        return key.GetValue("Layout Text") as string;
    }

    /// The name Windows itself would print, from the resolved layout — falling back to the
    /// culture name, and then the raw id, when the registry has no name for it.
    public static string? CurrentName
    {
        get
        {
            var klid = CurrentLayoutId;
            if (klid is null) return null;
            var display = DisplayName(klid);
            if (display is not null) return display;
            // The last four hex digits are the language id, so "00000401" gives culture 0x0401. An
            // id with no culture throws, and the raw id is returned instead.
            try { return new CultureInfo(Convert.ToInt32(klid[^4..], 16)).DisplayName; }
            catch { return klid; }
        }
    }

    /// Count only.
    public static int SelectableKeyboardCount => Native.GetKeyboardLayoutList(0, null);

    public static nint[] LoadedLayouts
    {
        get
        {
            // Passing a count of zero only asks for how many layouts there are. The second call
            // fills an array of that size.
            var count = Native.GetKeyboardLayoutList(0, null);
            var list = new nint[count];
            Native.GetKeyboardLayoutList(count, list);
            return list;
        }
    }

    /// Every per-user "language:KLID" input profile, in uppercase.
    public static List<string> UserProfileTips()
    {
        var tips = new List<string>();
        using var root = Registry.CurrentUser.OpenSubKey(@"Control Panel\International\User Profile");
        if (root is null)
            return tips;

        foreach (var langKey in root.GetSubKeyNames())
        {
            using var lang = root.OpenSubKey(langKey);
            if (lang is null)
                continue;

            foreach (var tip in lang.GetValueNames())
            {
                // Keeps only names shaped like "0401:00000401": 13 characters, with the colon at
                // index 4.
                if (tip.Length == 13 && tip[4] == ':')
                    tips.Add(tip.ToUpperInvariant());
            }
        }

        return tips;
    }

    /// <summary>
    /// This also matches when the layout is listed only in Preload and has no profile entry.
    /// </summary>
    public static bool IsInUserList(string klid) =>
        UserProfileTips().Any(t => t.EndsWith(":" + klid.ToUpperInvariant(), StringComparison.Ordinal)) ||
        PreloadIds().Contains(klid.ToUpperInvariant());

    /// The preload order, with each entry resolved through Substitutes and normalised to
    /// uppercase the way <see cref="CurrentLayoutId"/> is.
    public static List<string> PreloadIds()
    {
        var list = new List<string>();
        using var preload = Registry.CurrentUser.OpenSubKey(@"Keyboard Layout\Preload");
        using var substitutes = Registry.CurrentUser.OpenSubKey(@"Keyboard Layout\Substitutes");
        if (preload is null) return list;

        foreach (var name in preload.GetValueNames())
        {
            if (preload.GetValue(name) is not string klid) continue;
            // A Preload value may be a substitute id. It is mapped to the real layout id when
            // Substitutes has an entry for it.
            var resolved = substitutes?.GetValue(klid) as string ?? klid;
            list.Add(resolved.ToUpperInvariant());
        }
        return list;
    }

    /// Registers the layout with Windows' input language list.
    public static bool AddToUserList(string klid, string language = LanguageId) =>
        Native.InstallLayoutOrTip($"{language}:{klid}", 0);

    /// Removes the layout from every per-user profile and from Preload, together with any
    /// Substitutes entry that pointed at it.
    public static bool RemoveFromUserList(string klid)
    {
        var removed = false;

        // Every language that lists this layout has it removed, not just LanguageId.
        foreach (var tip in UserProfileTips().Where(t => t.EndsWith(":" + klid.ToUpperInvariant(), StringComparison.Ordinal)))
            removed |= Native.InstallLayoutOrTip(tip, Native.ILOT_UNINSTALL);

        using var preload = Registry.CurrentUser.OpenSubKey(@"Keyboard Layout\Preload", true);
        using var subs = Registry.CurrentUser.OpenSubKey(@"Keyboard Layout\Substitutes", true);
        if (preload is not null)
            foreach (var name in preload.GetValueNames())
            {
                if (preload.GetValue(name) is not string substKlid)
                    continue;

                var actual = subs?.GetValue(substKlid) as string ?? substKlid;
                if (!actual.Equals(klid, StringComparison.OrdinalIgnoreCase))
                    continue;

                // The tip is built from the layout's own last four digits as its language. This
                // covers layouts that are only in Preload.
                removed |= Native.InstallLayoutOrTip(klid[^4..] + ":" + klid, Native.ILOT_UNINSTALL);
                if (preload.GetValue(name) is not null)
                {
                    // The value is deleted only if it is still present after the uninstall call.
                    preload.DeleteValue(name, false);
                    removed = true;
                }

                // The Substitutes entry is dropped only when Preload reached this layout through
                // one.
                if (!substKlid.Equals(actual, StringComparison.OrdinalIgnoreCase))
                    subs?.DeleteValue(substKlid, false);
            }

        return removed;
    }

    public static nint? HklFor(string klid)
    {
        using var key = Registry.LocalMachine.OpenSubKey($@"{LayoutsKey}\{klid}");
        if (key?.GetValue("Layout Id") is not string layout)
            return null;

        var language = Convert.ToInt64(klid[^4..], 16);
        var layoutId = Convert.ToInt64(layout, 16);
        // Layout Id "0001" with language 0401 gives 0xF0010401. The int cast makes it negative,
        // and it is then sign-extended to nint.
        return (nint)(int)((0xF000L | layoutId) << 16 | language);
    }

    /// Loads the layout and activates it for the whole process.
    public static bool Select(string klid)
    {
        var hkl = Native.LoadKeyboardLayoutW(klid, 0);
        // KLF_SETFORPROCESS applies the layout to the whole process. Fails if either loading
        // or activating returns zero.
        return hkl != nint.Zero && Native.ActivateKeyboardLayout(hkl, Native.KLF_SETFORPROCESS) != nint.Zero;
    }
}

public sealed class InstallException(string message) : Exception(message);
