using Microsoft.Win32;

namespace OsmanlicaKlavye.Core;

/// <summary>
/// The e-Kalem fonts shipped next to the exe: finds the installed copies (the user's font folder
/// and the machine's), compares their versions with the shipped ones and installs or updates them
/// for the user. Machine-wide copies are handled by the elevated --machine process.
/// </summary>
public sealed class FontManager
{
    public static FontManager Shared { get; } = new();

    public enum StatusKind { Missing, Outdated, Current }

    public sealed record Status(StatusKind Kind);

    /// <summary>Raised on the UI thread when the manager was first used there, otherwise on the calling thread.</summary>
    public event Action? Changed;

    public bool IsChecking { get; private set; }
    public bool IsInstalling { get; private set; }
    public string? ErrorMessage { get; private set; }
    public IReadOnlySet<OttomanFontFamily> InstallingFamilies { get; private set; } = new HashSet<OttomanFontFamily>();

    private const string FontsKey = @"Software\Microsoft\Windows NT\CurrentVersion\Fonts";

    /// <summary>%LOCALAPPDATA%\Microsoft\Windows\Fonts, where Windows puts fonts installed for one user.</summary>
    private static string UserFontDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");

    /// <summary>%WINDIR%\Fonts; empty where there is none.</summary>
    private static string SystemFontDir => Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

    /// <summary>
    /// The UI thread's context when the manager is first used there (the window sets it); null in
    /// the --background and --machine processes, where the event is raised directly.
    /// </summary>
    private readonly SynchronizationContext? ui = SynchronizationContext.Current;
    private Dictionary<OttomanFontFamily, Status> statuses;

    private FontManager() => statuses = Scan();

    private void Raise()
    {
        if (ui is null || SynchronizationContext.Current == ui) Changed?.Invoke();
        else ui.Post(_ => Changed?.Invoke(), null);
    }

    public Status StatusOf(OttomanFontFamily family) => statuses[family];

    public bool NeedsAction => statuses.Values.Any(s => s.Kind != StatusKind.Current);

    /// <summary>"Güncelle" when every family that needs action is only outdated.</summary>
    public string ActionTitle => statuses.Values.Any(s => s.Kind == StatusKind.Missing) ? "Fontları Yükle" : "Fontları Güncelle";

    public async Task CheckForUpdates()
    {
        if (IsChecking || IsInstalling) return;
        IsChecking = true;
        Raise();
        try { statuses = await Task.Run(Scan); }
        finally
        {
            IsChecking = false;
            Raise();
        }
    }

    /// <summary>
    /// Installs or updates the given families (null: all) that are not current. A machine-wide
    /// copy older than the shipped one is removed through the elevated process, which asks for
    /// consent, so only when the user started the install.
    /// </summary>
    public async Task InstallUpdates(ISet<OttomanFontFamily>? families, bool manual)
    {
        if (IsInstalling) return;
        var wanted = OttomanFontFamilyInfo.All
            .Where(f => (families is null || families.Contains(f)) && StatusOf(f).Kind != StatusKind.Current).ToHashSet();
        if (wanted.Count == 0) return;
        IsInstalling = true;
        InstallingFamilies = wanted;
        ErrorMessage = null;
        Raise();
        try
        {
            await Task.Run(() =>
            {
                foreach (var family in wanted) InstallUser(family);
                BroadcastFontChange();
            });
            var stale = Copies(SystemFontDir, Registry.LocalMachine)
                .Where(c => wanted.Contains(c.Family()!.Value) && c.Version < (Shipped(c.Family()!.Value)?.Version ?? 0))
                .Select(c => c.Family()!.Value.ToString()).Distinct().ToList();
            if (manual && stale.Count > 0)
                await KeyboardInstaller.RunElevatedPublic(["--machine", "remove-fonts", .. stale]);
        }
        catch (Exception e)
        {
            ErrorMessage = "Fontlar yüklenemedi: " + e.Message;
            Log.Write(ErrorMessage);
        }
        try { statuses = await Task.Run(Scan); }
        finally
        {
            IsInstalling = false;
            InstallingFamilies = new HashSet<OttomanFontFamily>();
            Raise();
        }
    }

    /// <summary>
    /// For the background agent: checks, and with installs brings outdated fonts up to date.
    /// Missing fonts stay missing: installing them is the user's choice.
    /// </summary>
    public async Task AutoUpdate(bool installs)
    {
        await CheckForUpdates();
        if (!installs) return;
        var outdated = OttomanFontFamilyInfo.All.Where(f => StatusOf(f).Kind == StatusKind.Outdated).ToHashSet();
        if (outdated.Count > 0) await InstallUpdates(outdated, manual: false);
    }

    /// <summary>Elevated: removes the machine-wide copies of the named families (enum names).</summary>
    public static void RemoveSystemFontsMachine(List<string> families)
    {
        foreach (var copy in Copies(SystemFontDir, Registry.LocalMachine))
            if (families.Contains(copy.Family()!.Value.ToString()))
                Remove(copy, SystemFontDir, Registry.LocalMachine);
        BroadcastFontChange();
    }

    /// <summary>Elevated: replaces machine-wide copies older than the shipped files; adds none.</summary>
    public static void SyncSystemFontsMachine()
    {
        string dir = SystemFontDir;
        foreach (var copy in Copies(dir, Registry.LocalMachine))
        {
            var family = copy.Family()!.Value;
            var shipped = Shipped(family);
            if (shipped is null || copy.Version >= shipped.Version) continue;
            string target = Path.Combine(dir, family.FileName());
            if (!SamePath(copy.Path, target)) Remove(copy, dir, Registry.LocalMachine);
            // HKLM names files relative to the Fonts folder.
            Place(shipped, target, Registry.LocalMachine, family.FileName());
        }
        BroadcastFontChange();
    }

    private static FontFile? Shipped(OttomanFontFamily family) =>
        FontFile.Read(Path.Combine(AppContext.BaseDirectory, "Fonts", family.FileName()));

    /// <summary>Missing without any copy; outdated when any copy is older than the shipped file.</summary>
    private static Dictionary<OttomanFontFamily, Status> Scan()
    {
        var copies = Copies(UserFontDir, Registry.CurrentUser).Concat(Copies(SystemFontDir, Registry.LocalMachine)).ToList();
        return OttomanFontFamilyInfo.All.ToDictionary(f => f, f =>
        {
            var versions = copies.Where(c => c.Family() == f).Select(c => c.Version).ToList();
            return new Status(versions.Count == 0 ? StatusKind.Missing
                : versions.Min() < (Shipped(f)?.Version ?? 0) ? StatusKind.Outdated : StatusKind.Current);
        });
    }

    /// <summary>e-Kalem files in a font folder plus those its registry key names (by full path or relative to the folder).</summary>
    private static List<FontFile> Copies(string dir, RegistryKey root)
    {
        var paths = new List<string>();
        if (dir != "" && Directory.Exists(dir)) paths.AddRange(Directory.GetFiles(dir, "eKalem*"));
        // The registry roots are null off Windows (the tests), where only the folder counts.
        using (var key = root?.OpenSubKey(FontsKey))
            foreach (string name in key?.GetValueNames() ?? [])
                if (name.StartsWith("e-Kalem", StringComparison.OrdinalIgnoreCase) && key!.GetValue(name) is string file)
                    paths.Add(Path.Combine(dir, file));
        return paths.Distinct(StringComparer.OrdinalIgnoreCase).Select(FontFile.Read).OfType<FontFile>()
            .Where(c => c.Family() != null).ToList();
    }

    /// <summary>Puts the shipped file in the user's folder, first removing older copies under other names.</summary>
    private static void InstallUser(OttomanFontFamily family)
    {
        var shipped = Shipped(family) ?? throw new InstallException(family.FileName() + " uygulamada yok.");
        string dir = UserFontDir;
        Directory.CreateDirectory(dir);
        string target = Path.Combine(dir, family.FileName());
        var mine = Copies(dir, Registry.CurrentUser).Where(c => c.Family() == family).ToList();
        // Already current here: only a machine-wide copy is behind.
        if (mine.Count > 0 && mine.All(c => c.Version >= shipped.Version)) return;
        foreach (var copy in mine)
            if (!SamePath(copy.Path, target)) Remove(copy, dir, Registry.CurrentUser);
        Place(shipped, target, Registry.CurrentUser, target);
    }

    /// <summary>Copies the file over target in one step, registers it and loads it for the session.</summary>
    private static void Place(FontFile shipped, string target, RegistryKey root, string registered)
    {
        // A loaded font keeps its file open, so it is unloaded before the file is replaced.
        Native.RemoveFontResourceExW(target, 0, IntPtr.Zero);
        string temp = target + ".new";
        File.Copy(shipped.Path, temp, overwrite: true);
        if (!Native.MoveFileExW(temp, target, Native.MOVEFILE_REPLACE_EXISTING))
        {
            var error = new System.ComponentModel.Win32Exception();
            File.Delete(temp);
            throw new InstallException(Path.GetFileName(target) + ": " + error.Message);
        }
        using (var key = root.CreateSubKey(FontsKey, true))
            key.SetValue(shipped.FamilyName + " (TrueType)", registered);
        Native.AddFontResourceExW(target, 0, IntPtr.Zero);
    }

    /// <summary>Unloads a copy and deletes its file and the registry values that name it.</summary>
    private static void Remove(FontFile copy, string dir, RegistryKey root)
    {
        Native.RemoveFontResourceExW(copy.Path, 0, IntPtr.Zero);
        using (var key = root.OpenSubKey(FontsKey, true))
            foreach (string name in key?.GetValueNames() ?? [])
                if (key!.GetValue(name) is string file && SamePath(Path.Combine(dir, file), copy.Path))
                    key.DeleteValue(name);
        try { File.Delete(copy.Path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Still open elsewhere: deleted at the next restart (scheduling that needs
            // administrator rights, so a user copy may stay).
            Native.MoveFileExW(copy.Path, null!, Native.MOVEFILE_DELAY_UNTIL_REBOOT);
        }
    }

    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>Tells running programs that the font list changed; a hung window is given one second.</summary>
    private static void BroadcastFontChange() =>
        Native.SendMessageTimeoutW(Native.HWND_BROADCAST, Native.WM_FONTCHANGE, IntPtr.Zero, null!,
                                   Native.SMTO_ABORTIFHUNG, 1000, out _);
}
