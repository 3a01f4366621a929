using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace OsmanlicaKlavye.Core;

/// <summary>Keyboard layouts in the machine registry + activation through the app elevated once.</summary>
public static class KeyboardInstaller
{
    /// <summary>Registry value on a replaced layout's machine entry, naming the KLID that replaced it.</summary>
    private const string ReplacedByValue = "Osmanlica Replaced By";

    /// <summary>Key where the last chosen numbers and the replacement map are written.</summary>
    private const string StateKey = @"SOFTWARE\Ornek Yazilim\Osmanlıca Klavye";

    private static string System32 => Environment.SystemDirectory;

    /// <summary>On 64-bit Windows 32-bit processes look at SysWOW64.</summary>
    private static string? SysWow64
    {
        get
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SysWOW64");
            return Directory.Exists(path) ? path : null;
        }
    }

    private static string BundledDll(KeyboardLayout layout, bool wow64 = false)
    {
        var arch = wow64
            ? "wow64"
            : System.Runtime.InteropServices.RuntimeInformation.OSArchitecture ==
              System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64";
        return Path.Combine(AppContext.BaseDirectory, "Keyboard", arch, KeyboardLayoutInfo.DllName(layout));
    }

    /// <summary>Layouts registered in the machine registry (KLID → DLL).</summary>
    public record Entry(string Klid, string File, string Text, string? LayoutId, string? ReplacedBy = null);

    public static List<Entry> RegisteredLayouts()
    {
        var result = new List<Entry>();
        using var machine = Registry.LocalMachine.OpenSubKey(InputSources.LayoutsKey);
        if (machine is null) return result;
        foreach (var name in machine.GetSubKeyNames())
        {
            using var k = machine.OpenSubKey(name);
            if (k is null) continue;
            result.Add(new Entry(name.ToUpperInvariant(),
                k.GetValue("Layout File") as string ?? "",
                k.GetValue("Layout Text") as string ?? "",
                k.GetValue("Layout Id") as string,
                (k.GetValue(ReplacedByValue) as string)?.ToUpperInvariant()));
        }
        return result;
    }

    private static Entry? EntryFor(KeyboardLayout layout) =>
        RegisteredLayouts().FirstOrDefault(e => e.ReplacedBy is null && KeyboardLayoutInfo.Owns(layout, e.File));

    public static string? Klid(KeyboardLayout layout) => EntryFor(layout)?.Klid;

    public static bool IsInstalled(KeyboardLayout layout)
    {
        var e = EntryFor(layout);
        return e is not null && File.Exists(Path.Combine(System32, e.File));
    }

    /// <summary>File name the layout's DLL is installed under (including the build digest).</summary>
    public static string InstalledName(KeyboardLayout layout)
    {
        var data = File.ReadAllBytes(BundledDll(layout));
        // The digest is computed with the PE checksum and the security directory entry zeroed and the
        // signature cut off, so signing the driver does not change the name.
        try
        {
            var optHeader = BitConverter.ToInt32(data, 60) + 24;      // e_lfanew → optional header
            var pe32Plus = BitConverter.ToUInt16(data, optHeader) == 0x20B;
            // In the PE optional header the data directories start at offset 96 for PE32 (magic
            // 0x10B) and 112 for PE32+ (0x20B); the security directory is the fifth entry, 8 bytes
            // each, so it sits 32 bytes further in.
            var certEntry = optHeader + (pe32Plus ? 112 : 96) + 32;  // security directory entry
            var certOffset = BitConverter.ToInt32(data, certEntry);
            // The checksum field sits 64 bytes into the optional header in both PE32 and PE32+;
            // signing rewrites it, so it is blanked before hashing.
            Array.Clear(data, optHeader + 64, 4);                     // PE checksum
            Array.Clear(data, certEntry, 8);
            // The security directory holds a file offset, not an RVA, and the attached certificate
            // runs to the end of the file, so truncating there drops the signature; an offset past
            // the end leaves the data whole.
            if (certOffset > 0 && certOffset <= data.Length) Array.Resize(ref data, certOffset);
        }
        catch { /* an unparseable binary simply hashes verbatim */ }
        // Only the first 8 hex digits (32 bits) of the SHA-256 go into the name, e.g.
        // "kbdotq-1a2b3c4d.dll"; a different build gives a different file name and so a new
        // registry entry.
        var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data))[..8].ToLowerInvariant();
        return Path.GetFileNameWithoutExtension(KeyboardLayoutInfo.DllName(layout)) + "-" + digest + ".dll";
    }

    /// <summary>Whether the layout has been added to the user's language list.</summary>
    public static bool IsAdded(KeyboardLayout layout)
    {
        var klid = Klid(layout);
        return klid is not null && InputSources.IsInUserList(klid);
    }

    /// <summary>A layout is ready when its copy is registered and added to the list.</summary>
    public static bool IsReady(KeyboardLayout layout) => IsInstalled(layout) && IsAdded(layout);

    /// <summary>Names of older Ottoman layouts from previous versions that must be removed.</summary>
    private static readonly Regex LegacyText =
        new("(^|[^a-z])ota[\\s_-]*[qf]?([^a-z]|$)|osmanl[ıi]", RegexOptions.IgnoreCase);

    /// <summary>Legacy "regular Ottoman Q/F" entry — a layout that is not one of the known ones and whose name suggests Ottoman.</summary>
    public static bool IsLegacy(Entry e) =>
        !KeyboardLayoutInfo.All.Any(l => KeyboardLayoutInfo.Owns(l, e.File))
        && !e.File.Equals("KBDOSM.DLL", StringComparison.OrdinalIgnoreCase)
        && (LegacyText.IsMatch(e.Text) || LegacyText.IsMatch(Path.GetFileNameWithoutExtension(e.File)));

    public static List<Entry> LegacyInstalls() => RegisteredLayouts().Where(IsLegacy).ToList();

    public static bool HasLegacyInstall => LegacyInstalls().Count > 0;

    /// <summary>Ottoman layouts the user's list refers to though their registration is missing.</summary>
    private static List<string> OrphanUserKlids()
    {
        var registered = RegisteredLayouts().ToDictionary(e => e.Klid);
        // Tips read from the user profile have the form "LLLL:KLID"; skipping the first five
        // characters leaves the KLID, and only KLIDs starting with 'A' (the range FreeKlid hands
        // out) count as ours.
        return InputSources.UserProfileTips().Select(t => t[5..])
            .Where(klid => klid.StartsWith('A') && !registered.ContainsKey(klid))
            .Distinct().ToList();
    }

    /// <summary>
    /// Places the layout in the machine registry, removes legacy installations and the requested layout,
    /// then adds the wanted one to the user's list.
    /// </summary>
    public static async Task Install(KeyboardLayout layout, KeyboardLayout? remove = null)
    {
        var legacy = LegacyInstalls();
        var legacyKlids = legacy.Select(e => e.Klid).ToList();
        var removeKlid = remove is not null ? Klid(remove.Value) : null;

        // The elevated step runs when the file is missing or stale, or when anything must leave
        // the machine registry; otherwise no UAC prompt is shown.
        var needMachine = !IsInstalled(layout) || !IsUpToDate(layout) || legacy.Count > 0 || removeKlid is not null;
        // Recorded before any change, so the Arabic language is only flagged as added by the app
        // when the user did not already have it.
        var hadArabic = InputSources.UserProfileTips().Any(t => t.StartsWith("0401:"))
            || UserLanguages().Any(l => l.Equals(InputSources.LanguageTag, StringComparison.OrdinalIgnoreCase));

        // Legacy and replaced layouts are removed from the user's list first.
        foreach (var klid in legacyKlids) InputSources.RemoveFromUserList(klid);
        if (removeKlid is not null) InputSources.RemoveFromUserList(removeKlid);

        if (needMachine)
        {
            var args = new List<string> { "--machine", "install", KeyboardLayoutInfo.Id(layout) };
            if (remove is not null)
                args.AddRange(["--remove", KeyboardLayoutInfo.Id(remove.Value)]);
            if (legacy.Count > 0) args.Add("--remove-legacy");
            try { await RunElevated(args); }
            catch
            {
                // The machine step failed; put back the layouts that are still registered
                RestoreUserList(legacyKlids.Concat(removeKlid is not null ? [removeKlid] : []));
                throw;
            }
        }

        var klidNew = Klid(layout) ?? throw new InstallException("Klavye kaydı bulunamadı.");
        // Set only after the machine step succeeded; RemoveArabicIfAdded later relies on this flag
        // to avoid removing a language the user added.
        if (!hadArabic) Settings.Set("addedArabicLanguage", true);

        // Wait until the removed KLIDs have left the list before adding the new one.
        foreach (var gone in legacyKlids.Append(removeKlid).OfType<string>().Where(k => k != klidNew))
        {
            // Waits at most 10 × 300 ms per KLID; a KLID still listed after that is not treated as
            // an error.
            for (var i = 0; i < 10 && InputSources.IsInUserList(gone); i++)
                await Task.Delay(300);
        }

        var ok = false;
        // Up to six attempts; an addition only counts when the layout is still listed at two
        // checks 700 ms apart, because the list can drop a freshly added entry again.
        for (var attempt = 1; attempt <= 6 && !ok; attempt++)
        {
            var added = await AddToUserListFresh(klidNew);
            await Task.Delay(500);
            var first = InputSources.IsInUserList(klidNew);
            await Task.Delay(700);
            ok = first && InputSources.IsInUserList(klidNew);
            Log.Write($"{klidNew} dil listesine ekleme {attempt}: {added}, listede: {first}/{ok}");
        }
        if (!ok) throw new InstallException("Klavye dil listesine eklenemedi.");
        // Load the keyboard for the running session so it stays usable until the next sign-in
        if (!IsLoaded(klidNew)) Reload(klidNew);

        // An Ottoman layout that no longer has a registration is dropped from the list
        foreach (var orphan in OrphanUserKlids())
            InputSources.RemoveFromUserList(orphan);
    }

    /// <summary>
    /// Keeps the user's list pointing at the current Ottoman layouts: replaced KLIDs are followed to their
    /// current layout, which is added if missing, replaced and unregistered layouts are removed, and
    /// listed layouts that are not loaded are reloaded. Runs without elevation.
    /// </summary>
    public static void SyncUserList()
    {
        try
        {
            var registered = RegisteredLayouts();
            var substitutes = ReplacedKlids();
            // Replaced By values in the driver entries take precedence over the persisted map for
            // the same KLID.
            foreach (var e in registered.Where(e => e.ReplacedBy is not null))
                substitutes[e.Klid] = e.ReplacedBy!;

            // Current (not replaced) layouts
            var current = registered.Where(e => e.ReplacedBy is null).Select(e => e.Klid).ToHashSet();
            var obsolete = registered.Where(e => e.ReplacedBy is not null && InputSources.IsInUserList(e.Klid))
                .Select(e => e.Klid).ToList();

            // Orphaned and replaced KLIDs are followed along the replacement chain to a current layout
            foreach (var klid in OrphanUserKlids().Concat(obsolete))
            {
                var cur = klid;
                // The chain is followed at most 16 steps so a replacement loop in the map cannot
                // hang; a chain ending outside the current layouts is skipped.
                for (var i = 0; i < 16 && cur is not null && !current.Contains(cur); i++)
                    cur = substitutes.GetValueOrDefault(cur);
                if (cur is null || !current.Contains(cur) || InputSources.IsInUserList(cur)) continue;
                Log.Write(klid + " yerine güncel düzen " + cur + " ekleniyor");
                Reload(cur);
                // Not awaited, so this runs in the background and its result is not checked; the
                // method itself stays synchronous.
                if (!InputSources.IsInUserList(cur)) AddToUserListFresh(cur);
            }

            // Replaced layouts are removed from the list
            foreach (var klid in obsolete)
            {
                InputSources.RemoveFromUserList(klid);
                Log.Write($"{klid} listeden çıkarıldı: {!InputSources.IsInUserList(klid)}");
            }
            // An Ottoman layout that no longer has a registration leaves no working keyboard behind —
            // remove it instead of leaving a dead entry in the user's list.
            foreach (var orphan in OrphanUserKlids())
                InputSources.RemoveFromUserList(orphan);

            // A layout listed in the user's profile but not loaded in the session is of no use; reload it
            foreach (var layout in KeyboardLayoutInfo.All)
            {
                var klid = Klid(layout);
                if (klid is not null && InputSources.IsInUserList(klid) && !IsLoaded(klid))
                {
                    Log.Write(klid + " listede ama yüklü değil; yeniden yükleniyor");
                    Reload(klid);
                }
            }
        }
        catch (Exception e) { Log.Write("SyncUserList: " + e.Message); }
    }

    private static Dictionary<string, string> ReplacedKlids()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(StateKey + @"\Replaced");
            if (key is not null)
                foreach (var name in key.GetValueNames())
                    if (key.GetValue(name) is string to) map[name.ToUpperInvariant()] = to.ToUpperInvariant();
        }
        catch { }
        return map;
    }

    /// <summary>Adds the input source to the user's list and loads it once.</summary>
    private static void Reload(string klid)
    {
        // The layout is added under the Arabic language (0401) and then loaded into the session
        // with no flags.
        InputSources.AddToUserList(klid, InputSources.LanguageId);
        Native.LoadKeyboardLayoutW(klid, 0);
    }

    private static bool IsLoaded(string klid)
    {
        var hklValue = InputSources.HklFor(klid);
        if (hklValue is not nint hkl) return false;
        // Only the low 32 bits of an HKL are compared, since on 64-bit Windows the upper half may
        // differ between handles for the same layout.
        var low = hkl.ToInt64() & 0xFFFFFFFF;
        return InputSources.LoadedLayouts.Any(h => (h.ToInt64() & 0xFFFFFFFF) == low);
    }

    /// <summary>Adds the layout to the user's list (used after the layout has been installed).</summary>
    public static bool AddToUserList(KeyboardLayout layout)
    {
        var klid = Klid(layout);
        return klid is not null && (InputSources.AddToUserList(klid, InputSources.LanguageId) || InputSources.IsInUserList(klid));
    }

    /// <summary>Removes layouts (from both the user's list and the machine registry) and the Arabic language if it was added by the app.</summary>
    public static async Task Uninstall()
    {
        var listed = KeyboardLayoutInfo.All.Select(Klid).OfType<string>()
            .Concat(LegacyInstalls().Select(e => e.Klid))
            .Concat(RegisteredLayouts().Where(e => e.ReplacedBy is not null).Select(e => e.Klid))
            .Where(InputSources.IsInUserList).ToList();
        foreach (var klid in listed) InputSources.RemoveFromUserList(klid);

        // The elevated uninstall only runs when something is registered, so a clean system gets no
        // UAC prompt.
        if (KeyboardLayoutInfo.All.Any(l => Klid(l) is not null) || HasLegacyInstall)
        {
            try { await RunElevated(["--machine", "uninstall"]); }
            catch
            {
                // The machine step failed or was refused, so the entries removed above are put
                // back while their registration still exists.
                RestoreUserList(listed);
                throw;
            }
        }

        RemoveArabicIfAdded();
    }

    /// <summary>
    /// Adds the input source to the user's list through a separate run of the app;
    /// falls back to adding it in this process when that cannot be started.
    /// </summary>
    private static async Task<bool> AddToUserListFresh(string klid)
    {
        try
        {
            var exe = Environment.ProcessPath ?? throw new InvalidOperationException();
            var output = Path.Combine(Path.GetTempPath(), $"osmanlica-klavye-{Guid.NewGuid():N}.txt");
            var psi = new System.Diagnostics.ProcessStartInfo(exe,
                $"--cli add-user {klid} {klid[^4..]} --out \"{output}\"")
            { UseShellExecute = false, CreateNoWindow = true };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p is not null) await p.WaitForExitAsync();
            try { File.Delete(output); } catch { }
            // A process that could not be started yields null, so this returns false rather than
            // throwing.
            return p?.ExitCode == 0;
        }
        catch (Exception e)
        {
            Log.Write("AddToUserListFresh: " + e.Message);
            return InputSources.AddToUserList(klid, InputSources.LanguageId);
        }
    }

    /// <summary>Puts layouts that are still registered in the machine back in the user's list.</summary>
    private static void RestoreUserList(IEnumerable<string> klids)
    {
        foreach (var klid in klids.Distinct())
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Keyboard Layouts\" + klid);
                if (k is null) continue;
                InputSources.AddToUserList(klid, klid[^4..]);
                Native.LoadKeyboardLayoutW(klid, 0);
                Log.Write(klid + " dil listesine geri eklendi (işlem tamamlanmadı)");
            }
            catch (Exception e) { Log.Write("RestoreUserList " + klid + ": " + e.Message); }
        }
    }

    /// <summary>Removes the Arabic language through PowerShell if the app added it and it has no input methods left.</summary>
    private static void RemoveArabicIfAdded()
    {
        if (!Settings.GetBool("addedArabicLanguage", false)) return;
        // Any remaining 0401 input method means Arabic is still in use, so the flag is kept for a
        // later attempt.
        if (InputSources.UserProfileTips().Any(t => t.StartsWith("0401:"))) return;
        // The PowerShell script itself also checks that ar-SA has no input methods before removing
        // it.
        RunPowerShell("$l = Get-WinUserLanguageList; $a = $l | Where-Object LanguageTag -eq 'ar-SA'; if ($a -and $a.InputMethodTips.Count -eq 0) { [void]$l.Remove($a); Set-WinUserLanguageList $l -Force }");
        Settings.Remove("addedArabicLanguage");
    }

    /// <summary>User language tags (registry format, e.g. "ar-SA").</summary>
    private static List<string> UserLanguages()
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\International\User Profile");
        return (key?.GetValue("Languages") as string[])?.ToList() ?? [];
    }

    private static void RunPowerShell(string script)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe",
                $"-NoProfile -NonInteractive -WindowStyle Hidden -Command \"{script.Replace("\"", "\\\"")}\"");
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            using var p = System.Diagnostics.Process.Start(psi);
            // Waits at most 30 seconds; a slower PowerShell run is left running and its result
            // ignored.
            p?.WaitForExit(30000);
        }
        catch { /* the Arabic language stays */ }
    }

    public static Task RunElevatedPublic(List<string> args) => RunElevated(args);

    /// <summary>Restarts the app elevated with machine arguments and waits for it to finish (UAC prompt).</summary>
    private static Task RunElevated(List<string> args) => Task.Run(() =>
    {
        var exe = Environment.ProcessPath ?? throw new InstallException("Uygulama yolu bulunamadı.");
        // The child reports errors through a file — the shell is not guaranteed to forward exit codes
        var result = Path.Combine(Path.GetTempPath(), $"osmanlica-klavye-{Guid.NewGuid():N}.json");
        // This mutates the caller's list; the child reads the path after --result in RunMachine.
        args.AddRange(["--result", result]);

        var psi = new System.Diagnostics.ProcessStartInfo(exe, string.Join(" ", args.Select(Quote)))
        {
            // ShellExecute is needed for the runas verb, which is what triggers the UAC prompt.
            UseShellExecute = true,
            Verb = "runas"
        };
        try
        {
            using var p = System.Diagnostics.Process.Start(psi) ?? throw new InstallException("Kurulum başlatılamadı.");
            p.WaitForExit();
            string? error = null;
            if (File.Exists(result))
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(result));
                if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == System.Text.Json.JsonValueKind.String)
                    error = e.GetString();
                File.Delete(result);
            }
            // A reported error wins over the exit code, since it carries the child's own message.
            if (error is not null) throw new InstallException(error);
            if (p.ExitCode != 0) throw new InstallException($"Kurulum tamamlanamadı (kod {p.ExitCode}).");
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            throw new InstallException("Yönetici onayı verilmediği için kurulum yapılamadı.");
        }
    });

    /// <summary>
    /// Only arguments with spaces are quoted; embedded quotes are not escaped.
    /// </summary>
    private static string Quote(string s) => s.Contains(' ') ? "\"" + s + "\"" : s;

    /// <summary>True when the installed layout's file exactly matches the one shipped with this version.</summary>
    public static bool IsUpToDate(KeyboardLayout layout)
    {
        try
        {
            var e = EntryFor(layout);
            // A name that does not match the current build's digest means an older build, so the
            // byte compare is skipped.
            if (e is null || !e.File.Equals(InstalledName(layout), StringComparison.OrdinalIgnoreCase)) return false;
            var installed = Path.Combine(System32, e.File);
            if (!File.Exists(installed)) return false;
            return File.ReadAllBytes(installed).AsSpan().SequenceEqual(File.ReadAllBytes(BundledDll(layout)));
        }
        catch { return false; }
    }

    // ---- Running elevated (machine registry) ----

    /// <summary>Entry point for the silent install process: machine install [--remove id]; machine uninstall.</summary>
    public static int RunMachine(string[] args)
    {
        string? resultPath = null;
        // The loop stops one short of the end so that args[i + 1] always exists.
        for (var i = 0; i < args.Length - 1; i++)
            if (args[i] == "--result") resultPath = args[i + 1];
        try
        {
            var sub = args.Length > 1 ? args[1] : "";
            if (sub == "install")
            {
                // args[0] is the "--machine" switch, args[1] the subcommand and args[2] the layout
                // id.
                var layout = Parse(args[2]);
                if (args.Contains("--remove-legacy")) RemoveLegacyMachine();
                var rm = Array.IndexOf(args, "--remove");
                var avoid = new List<Entry>();
                // rm > 0 rejects a missing switch (IndexOf returns -1) and an id is required after
                // it.
                if (rm > 0 && rm + 1 < args.Length)
                {
                    var other = Parse(args[rm + 1]);
                    // New KLIDs must not collide with the previously installed layout's entries
                    avoid = RegisteredLayouts().Where(e => KeyboardLayoutInfo.Owns(other, e.File)).ToList();
                    RemoveMachine(other);
                }
                InstallMachine(layout, avoid);
            }
            else if (sub == "uninstall")
            {
                foreach (var layout in KeyboardLayoutInfo.All) RemoveMachine(layout);
                RemoveLegacyMachine();
            }
            else if (sub == "remove-fonts")
            {
                // Family names run from args[2] up to the --result switch appended by RunElevated.
                var families = args.Skip(2).TakeWhile(a => a != "--result").ToList();
                FontManager.RemoveSystemFontsMachine(families);
            }
            else if (sub == "sync")
            {
                // Re-copy every installed Ottoman layout (files may have changed), then its fonts
                foreach (var layout in KeyboardLayoutInfo.All.Where(l => Klid(l) is not null))
                    InstallMachine(layout, avoid: null);
                try { FontManager.SyncSystemFontsMachine(); }
                catch (Exception e) { Log.Write("Sistem fontları: " + e.Message); }
            }
            else throw new InstallException("Bilinmeyen komut: " + sub);
            WriteResult(resultPath, null);
            return 0;
        }
        catch (Exception e)
        {
            WriteResult(resultPath, e.Message);
            return 1;
        }
    }

    private static KeyboardLayout Parse(string id) => id == "q" ? KeyboardLayout.Q : id == "f" ? KeyboardLayout.F : throw new InstallException("Bilinmeyen düzen: " + id);

    private static void WriteResult(string? path, string? error)
    {
        if (path is null) return;
        try { File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(new { error })); } catch { }
    }

    /// <summary>
    /// Places a layout's DLL and its machine registry entry. An entry that already points at the same file
    /// keeps its KLID and layout id; an entry of an older build gets a new KLID, the old entry is marked as
    /// replaced by it, and DLLs no longer referenced are removed.
    /// </summary>
    private static void InstallMachine(KeyboardLayout layout, List<Entry>? avoid = null)
    {
        var name = InstalledName(layout);
        // The file is copied before the registry points at it, so an entry never names a DLL that
        // is absent.
        CopyDll(BundledDll(layout), Path.Combine(System32, name));
        var wow = SysWow64;
        if (wow is not null) CopyDll(BundledDll(layout, wow64: true), Path.Combine(wow, name));

        // Entries of this layout that were already replaced are removed
        foreach (var e in RegisteredLayouts().Where(e => e.ReplacedBy is not null && KeyboardLayoutInfo.Owns(layout, e.File)))
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Control\Keyboard Layouts\" + e.Klid, false);

        var all = RegisteredLayouts();
        var current = all.FirstOrDefault(e => e.ReplacedBy is null && KeyboardLayoutInfo.Owns(layout, e.File));
        // Same file name means the same build: the existing KLID and Layout Id are kept and only
        // rewritten.
        var retarget = current is not null && current.File.Equals(name, StringComparison.OrdinalIgnoreCase) && current.LayoutId is not null;
        // KLID collisions matter for free numbers only — a predecessor being retargeted in place never collides
        var taken = avoid is null ? all : all.Concat(avoid).ToList();
        var klid = retarget ? current!.Klid : FreeKlid(taken);
        var layoutId = retarget ? current!.LayoutId! : FreeLayoutId(taken);

        // Opened for write and created if missing; the null-forgiving operator assumes creation
        // succeeds with elevation.
        using (var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Keyboard Layouts\" + klid.ToLowerInvariant(), true)!)
        {
            key.SetValue("Layout File", name);
            key.SetValue("Layout Text", KeyboardLayoutInfo.Name(layout));
            key.SetValue("Layout Display Name", "@%SystemRoot%\\system32\\" + name + ",-1000", RegistryValueKind.ExpandString);
            key.SetValue("Layout Id", layoutId);
        }
        // Nothing to mark replaced when the entry was only refreshed or when the layout had no
        // previous entry.
        if (retarget || current is null) return;

        Log.Write($"{KeyboardLayoutInfo.Name(layout)} güncellendi: {current.Klid} ({current.File}) → {klid} ({name})");
        // Record the replacement so the user's list can follow it
        try
        {
            using var map = Registry.LocalMachine.CreateSubKey(StateKey + @"\Replaced", true)!;
            map.SetValue(current.Klid, klid);
        }
        catch (Exception e) { Log.Write("Eşleme yazılamadı: " + e.Message); }
        using (var old = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Keyboard Layouts\" + current.Klid, true))
        {
            old?.SetValue(ReplacedByValue, klid);
            // The old entry is kept, not deleted, so a user list still pointing at its KLID keeps
            // working until SyncUserList moves it over.
            old?.SetValue("Layout Text", KeyboardLayoutInfo.Name(layout) + " (eski)");
            old?.DeleteValue("Layout Display Name", false);
        }
        // The old entry still names its DLL, so DeleteOldDlls keeps that file while it stays
        // referenced.
        DeleteOldDlls(layout, keep: name);
    }

    /// <summary>System copies of this layout that are neither the kept DLL nor referenced by any driver entry.</summary>
    private static void DeleteOldDlls(KeyboardLayout layout, string? keep)
    {
        var referenced = RegisteredLayouts().Select(e => e.File).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in new[] { System32, SysWow64 }.OfType<string>())
        foreach (var f in Directory.EnumerateFiles(dir, Path.GetFileNameWithoutExtension(KeyboardLayoutInfo.DllName(layout)) + "*.dll"))
        {
            var n = Path.GetFileName(f);
            if (KeyboardLayoutInfo.Owns(layout, n) && !n.Equals(keep, StringComparison.OrdinalIgnoreCase) && !referenced.Contains(n))
                DeleteDll(f);
        }
    }

    /// <summary>Free KLID for a new layout, chosen after the last persisted number.</summary>
    private static string FreeKlid(List<Entry> entries)
    {
        var last = 0;
        // A missing or unreadable stored value leaves last at 0, which starts the search at 1.
        try { using var k = Registry.LocalMachine.OpenSubKey(StateKey); if (k?.GetValue("LastKlid") is string s) last = Convert.ToInt32(s, 16); } catch { }
        for (var step = 1; step < 256; step++)
        {
            // Walks 1..255 starting just after the last number and wrapping: with last = 0xFF,
            // step 1 gives 1; with last = 0 (nothing stored) step 1 also gives 1. Zero is never
            // produced.
            var num = 1 + ((last - 1 + step + 255) % 255);
            // KLIDs take the form A0nn0401, so the low four digits are always the Arabic (0401)
            // language id that Reload and the add-user call pass along.
            var klid = $"A0{num:X2}0401";
            // Compared exactly; RegisteredLayouts upper-cases every KLID and the format string
            // produces upper-case hex.
            if (entries.Any(e => e.Klid == klid)) continue;
            try { using var k = Registry.LocalMachine.CreateSubKey(StateKey, true)!; k.SetValue("LastKlid", num.ToString("x2")); } catch { }
            return klid;
        }
        // Reached only when all 255 numbers are taken.
        throw new InstallException("Boş klavye kimliği bulunamadı.");
    }

    /// <summary>Free layout id, skipping ids used by registry entries and by loaded layouts.</summary>
    private static string FreeLayoutId(List<Entry> entries)
    {
        var used = entries.Where(e => e.LayoutId is not null).Select(e => Convert.ToInt32(e.LayoutId, 16)).ToHashSet();
        try
        {
            foreach (var h in InputSources.LoadedLayouts)
            {
                // Bits 16..31 of an HKL hold the device part; a value of the form Fxxx marks a
                // layout selected by its Layout Id, whose low 12 bits are that id.
                var id = (h.ToInt64() >> 16) & 0xFFFF;
                if ((id & 0xF000) == 0xF000) used.Add((int)(id & 0xFFF));
            }
        }
        catch { }
        var last = 0xDF;
        try { using var k = Registry.LocalMachine.OpenSubKey(StateKey); if (k?.GetValue("LastLayoutId") is string s) last = Convert.ToInt32(s, 16); } catch { }
        for (var step = 1; step < 0xF20; step++)
        {
            // Ids cycle through 0xE0..0xFFF (0xF20 values) starting after the last one; with the
            // default last of 0xDF the first candidate is 0xE0, and after 0xFFF it wraps back to
            // 0xE0.
            var id = 0xE0 + ((last - 0xE0 + step + 0xF20) % 0xF20);
            if (used.Contains(id)) continue;
            try { using var k = Registry.LocalMachine.CreateSubKey(StateKey, true)!; k.SetValue("LastLayoutId", id.ToString("x4")); } catch { }
            return id.ToString("x4");
        }
        throw new InstallException("Boş düzen numarası bulunamadı.");
    }

    private static void RemoveMachine(KeyboardLayout layout)
    {
        foreach (var e in RegisteredLayouts().Where(e => KeyboardLayoutInfo.Owns(layout, e.File)))
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Control\Keyboard Layouts\" + e.Klid, false);
        DeleteOldDlls(layout, keep: null);
    }

    /// <summary>Removes legacy driver entries and the DLLs no other entry uses.</summary>
    private static void RemoveLegacyMachine()
    {
        foreach (var e in LegacyInstalls())
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Control\Keyboard Layouts\" + e.Klid, false);
            // Delete the shared DLL only when no other (possibly still installed) driver entry uses it
            if (e.File.Length > 0 && !RegisteredLayouts().Any(o => o.File.Equals(e.File, StringComparison.OrdinalIgnoreCase)))
            {
                DeleteDll(Path.Combine(System32, e.File));
                if (SysWow64 is { } wow) DeleteDll(Path.Combine(wow, e.File));
            }
        }
    }

    private static void CopyDll(string source, string target)
    {
        if (!File.Exists(source)) throw new InstallException(Path.GetFileName(source) + " uygulamada yok.");
        if (File.Exists(target))
        {
            // An identical file is left in place, which avoids touching a DLL that may be loaded.
            if (File.ReadAllBytes(target).AsSpan().SequenceEqual(File.ReadAllBytes(source))) return;
            try { File.Delete(target); }
            catch (IOException) { MoveAside(target); }
            catch (UnauthorizedAccessException) { MoveAside(target); }
        }
        File.Copy(source, target, overwrite: true);
    }

    private static void DeleteDll(string path)
    {
        if (!File.Exists(path)) return;
        // A DLL still loaded cannot be deleted yet, so it is moved aside and removed on restart instead.
        try { File.Delete(path); }
        catch (Exception) { MoveAside(path); }
    }

    /// <summary>Moves a loaded DLL aside (rename works while loaded) and schedules its removal on reboot.</summary>
    private static void MoveAside(string path)
    {
        // A random suffix keeps repeated moves of the same file from colliding.
        var aside = path + "." + Guid.NewGuid().ToString("N") + ".old";
        File.Move(path, aside);
        // A null target means delete at the next restart, which needs administrator rights.
        Native.MoveFileExW(aside, null, Native.MOVEFILE_DELAY_UNTIL_REBOOT);
    }

    public static void OpenLanguageSettings() =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:regionlanguage") { UseShellExecute = true });
}
