/*
 * Runs a command-line diagnostic: an optional install, uninstall or add-user action, always
 * followed by a status report on registered layouts, the user's input language list, and the
 * characters each installed layout produces for sample keys. args[1] selects the action and
 * defaults to status; an unknown action does nothing, but the report still prints. Output is
 * collected in a StringBuilder and written as UTF-8 only when --out names a file. The return code
 * is 1 if the action threw and 0 otherwise.
 */
using System;
using System.Linq;
using System.Text;

namespace OsmanlicaKlavye.Core;

/// <summary>
/// --cli komut satırı tanılaması. Script için: install, uninstall, add-user, status.
/// </summary>
public static class Cli
{
    public static int Run(string[] args)
    {
        string? outPath = null;
        // --out may appear anywhere in the arguments; it is honoured only when a value follows it.
        int i = Array.IndexOf(args, "--out");
        if (i >= 0 && i + 1 < args.Length) outPath = args[i + 1];

        var sb = new StringBuilder();
        int code = 0;
        try
        {
            // Commands start at args[1]; with no second argument only the status report runs.
            string cmd = args.Length > 1 ? args[1] : "status";
            switch (cmd)
            {
                case "install":
                {
                    // Only "f" selects F; any other or missing argument installs Q.
                    var layout = args.Length > 2 && args[2] == "f" ? KeyboardLayout.F : KeyboardLayout.Q;
                    // Same choice as the guide's install: the first other layout that already has
                    // a KLID is handed to the installer to be replaced.
                    KeyboardLayout? replaced = KeyboardLayoutInfo.All
                        .Where(l => l != layout && KeyboardInstaller.Klid(l) != null)
                        .Select(l => (KeyboardLayout?)l).FirstOrDefault();
                    // The async calls are blocked on so that the report below reflects the
                    // finished operation.
                    KeyboardInstaller.Install(layout, replaced).GetAwaiter().GetResult();
                    sb.AppendLine($"kuruldu: {KeyboardLayoutInfo.Name(layout)}");
                    break;
                }
                case "uninstall":
                    KeyboardInstaller.Uninstall().GetAwaiter().GetResult();
                    sb.AppendLine("kaldırıldı");
                    break;
                case "add-user":
                {
                    // The KLID is uppercased. The second value is args[3] unless it is absent or
                    // another --option; otherwise it is the last four characters of args[2], so
                    // "0000ABCD" gives "ABCD". A missing args[2] throws and is reported as an
                    // error.
                    sb.AppendLine($"add-user {args[2]}: {InputSources.AddToUserList(args[2].ToUpperInvariant(), args.Length > 3 && !args[3].StartsWith("--") ? args[3] : args[2][^4..])}");
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine("HATA: " + ex.Message);
            code = 1;
        }

        // Status runs even after a failure, so the report shows the state that the failed action
        // left behind.
        Status(sb);
        string text = sb.ToString();
        if (outPath != null) System.IO.File.WriteAllText(outPath, text, Encoding.UTF8);
        return code;
    }

    private static void Status(StringBuilder sb)
    {
        sb.AppendLine("== Kayıtlı düzenler (bizim ve eski)");
        foreach (var e in KeyboardInstaller.RegisteredLayouts()
                     .Where(e => KeyboardInstaller.IsLegacy(e) || KeyboardLayoutInfo.All.Any(l => KeyboardLayoutInfo.Owns(l, e.File))))
            sb.AppendLine($"{e.Klid} {e.File} \"{e.Text}\" id={e.LayoutId} {(KeyboardInstaller.IsLegacy(e) ? "ESKİ" : "")} system32={System.IO.File.Exists(System.IO.Path.Combine(Environment.SystemDirectory, e.File))} syswow64={System.IO.File.Exists(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SysWOW64", e.File))}");

        sb.AppendLine("== Kullanıcı dil listesi");
        foreach (var t in InputSources.UserProfileTips()) sb.AppendLine(t);
        sb.AppendLine("Preload: " + string.Join(", ", InputSources.PreloadIds()));
        sb.AppendLine("Oturumdaki düzenler: " + string.Join(", ", InputSources.LoadedLayouts.Select(h => ((long)h).ToString("X8"))));

        foreach (var layout in KeyboardLayoutInfo.All)
        {
            string? klid = KeyboardInstaller.Klid(layout);
            if (klid == null) continue;
            // A null HKL prints as an empty field.
            sb.AppendLine($"== {KeyboardLayoutInfo.Name(layout)} ({klid}) güncel={KeyboardInstaller.IsUpToDate(layout)} listede={InputSources.IsInUserList(klid)} HKL={InputSources.HklFor(klid)?.ToInt64():X8}");
            // KLF_SUBSTITUTE_OK lets Windows apply the user's substitute for the KLID; a zero
            // handle skips the key probes.
            nint hkl = Native.LoadKeyboardLayoutW(klid, Native.KLF_SUBSTITUTE_OK);
            sb.AppendLine($"LoadKeyboardLayout: {(long)hkl:X8}");
            if (hkl == 0) continue;
            // Each tuple holds a virtual key, a scan code, a Shift flag and an AltGr flag, and
            // each probe reports what this layout produces for that key and modifier combination.
            foreach (var (vk, sc, shift, alt) in new[] { (0x41u, 0x1Eu, false, false), (0x59u, 0x15u, false, false), (0x41u, 0x1Eu, true, false), (0x31u, 0x02u, false, true), (0x4Bu, 0x25u, true, false), (0x51u, 0x10u, false, false) })
            {
                // Each probe gets a fresh 256-entry key state. The high bit 0x80 marks a key as
                // down, and Ctrl plus Alt together stand in for AltGr.
                byte[] ks = new byte[256];
                if (shift) ks[0x10] = 0x80;
                if (alt) { ks[0x11] = 0x80; ks[0x12] = 0x80; }
                var buf = new StringBuilder(16);
                int rc = Native.ToUnicodeEx(vk, sc, ks, buf, buf.Capacity, 0, hkl);
                // ToUnicodeEx returns the number of characters written; zero, or a negative
                // dead-key result, prints as an empty string.
                string r = rc > 0 ? buf.ToString(0, rc) : "";
                sb.AppendLine($"  vk {vk:X2}{(shift ? " +Shift" : "")}{(alt ? " +AltGr" : "")} → \"{r}\" ({string.Join(" ", r.EnumerateRunes().Select(x => $"U+{x.Value:X4}"))})");
            }
        }
    }
}
