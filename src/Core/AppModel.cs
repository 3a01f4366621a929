/*
 * Holds the setup guide's state as a single shared instance: the current step, the chosen keyboard
 * layout, busy and error flags, and practice text. Each setter the UI depends on raises Changed
 * with a short key such as "step" or "layout", and listeners re-read the property named by that
 * key. Setup completion and the layout are persisted through Settings; everything else lives only
 * in memory. DebugArgs can override the start step and the completion flag.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace OsmanlicaKlavye.Core;

public sealed class AppModel
{
    /// <summary>
    /// The private constructor together with this property makes the model one process-wide
    /// instance.
    /// </summary>
    public static AppModel Shared { get; } = new();

    public event Action<string>? Changed;
    private void Notify(string name) => Changed?.Invoke(name);

    public enum Step { Welcome, Install, Fonts, TryIt, Done }

    private Step step;
    private bool isWorking;
    private string? errorMessage;
    private bool needsAdding;
    private string practiceText = "";

    /// <summary>
    /// A DebugArgs step is used only if it is an int that names a defined Step, so 2 opens on
    /// Fonts; anything else starts at Welcome.
    /// </summary>
    private AppModel() => step = DebugArgs.Step is int i && Enum.IsDefined(typeof(Step), i) ? (Step)i : Step.Welcome;

    public bool SetupCompleted
    {
        // ForceSetup overrides everything else; otherwise a pending debug page or the stored flag
        // counts as completed.
        get => !DebugArgs.ForceSetup && (DebugArgs.Page != null || Settings.GetBool(Keys.SetupCompleted));
        set
        {
            DebugArgs.ForceSetup = false;
            // Clearing Page here stops the getter from still reporting true after setup has been
            // reset.
            if (!value) DebugArgs.Page = null;
            Settings.Set(Keys.SetupCompleted, value);
            Notify("setupCompleted");
        }
    }

    public KeyboardLayout Layout
    {
        // A missing or unrecognised stored value falls back to the suggested layout.
        get => KeyboardLayoutInfo.FromRaw(Settings.GetString(Keys.SelectedLayout)) ?? KeyboardLayoutInfo.Suggested;
        set
        {
            Settings.Set(Keys.SelectedLayout, KeyboardLayoutInfo.RawValue(value));
            Notify("layout");
        }
    }

    public Step CurrentStep => step;

    public bool IsWorking { get => isWorking; private set { isWorking = value; Notify("working"); } }

    public string? ErrorMessage { get => errorMessage; set { errorMessage = value; Notify("error"); } }

    public bool NeedsAdding { get => needsAdding; set { needsAdding = value; Notify("needsAdding"); } }

    public string PracticeText
    {
        get => practiceText;
        set
        {
            practiceText = value;
            // Practiced latches: it turns true at the first text that holds an Arabic-script
            // character, and only Install clears it again.
            if (!Practiced && value.Any(c => IsArabic(c)))
            {
                Practiced = true;
                Notify("practiced");
            }
        }
    }

    public bool Practiced { get; private set; }

    public bool IsInstalled => KeyboardInstaller.IsReady(Layout);
    public bool HasLegacyInstall => KeyboardInstaller.HasLegacyInstall;
    public bool IsRevisit { get; private set; }

    public void Go(Step to) { step = to; Notify("step"); }

    public async Task Install()
    {
        IsWorking = true;
        ErrorMessage = null;
        try
        {
            // Picks the first other known layout that already has a KLID and hands it to the
            // installer to be replaced; the result is null when no such layout exists.
            KeyboardLayout? replaced = KeyboardLayoutInfo.All
                .Where(l => l != Layout && KeyboardInstaller.Klid(l) != null)
                .Select(l => (KeyboardLayout?)l)
                .FirstOrDefault();
            await KeyboardInstaller.Install(Layout, replaced);
            BackgroundAgent.Register();
            PracticeText = "";
            // This reset comes after the text is cleared, because an empty string never sets
            // Practiced; no "practiced" event is raised for it.
            Practiced = false;
            Go(Step.Fonts);
        }
        catch (Exception ex)
        {
            // On failure the step stays unchanged and the message is exposed through ErrorMessage;
            // IsWorking is still reset in finally.
            Log.Write("Kurulum: " + ex);
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsWorking = false;
        }
    }

    public void CheckAdded()
    {
        if (!SetupCompleted || !KeyboardInstaller.IsInstalled(Layout)) return;
        bool added = KeyboardInstaller.IsAdded(Layout);
        // NeedsAdding should equal !added, so equal values mean the flag is stale; writing only in
        // that case avoids repeated events.
        if (NeedsAdding == added) NeedsAdding = !added;
    }

    public void Finish()
    {
        // Cleared before SetupCompleted so that listeners reacting to "setupCompleted" already see
        // the final value.
        IsRevisit = false;
        SetupCompleted = true;
    }

    public void ShowGuideAgain()
    {
        // The step is set through the field, so no "step" event fires; the only event this method
        // raises is "setupCompleted".
        step = Step.Welcome;
        IsRevisit = KeyboardInstaller.IsInstalled(Layout);
        SetupCompleted = false;
    }

    /// <summary>
    /// Covers the Arabic block and both Arabic Presentation Forms blocks, so base letters and
    /// presentation-form glyphs both count.
    /// </summary>
    public static bool IsArabic(char c)
        => c is >= '\u0600' and <= '\u06FF'
               or >= '\uFB50' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF';

    public static string Title(Step step) => step switch
    {
        Step.Welcome => "Giriş",
        Step.Install => "Kurulum",
        Step.Fonts => "Fontlar",
        Step.TryIt => "Deneme",
        _ => "Hazır",
    };
}
