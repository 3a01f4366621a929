namespace OsmanlicaKlavye;

/// <summary>
/// Developer switches read from the start arguments, e.g. --step 2, --setup, --page keys,
/// --theme dark, --pressed 0x2A,0x1E, --autotype 5. None is saved.
/// </summary>
public static class DebugArgs
{
    /// <summary>Opens the setup guide at this AppModel.Step index.</summary>
    public static int? Step { get; set; }
    /// <summary>Shows the setup guide even when setup is completed.</summary>
    public static bool ForceSetup { get; set; }
    /// <summary>Opens the home view on this page ("keys", "writing", "practice", "training", "settings").</summary>
    public static string? Page { get; set; }
    /// <summary>"light" or "dark" for this session only.</summary>
    public static string? Theme { get; set; }
    /// <summary>Comma-separated scan codes shown as held on the on-screen keyboard.</summary>
    public static string? Pressed { get; set; }
    /// <summary>Number of items a typing session types by itself.</summary>
    public static int AutoType { get; set; }

    public static void Parse(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            // A switch that takes a value reads the next argument; one left without it is ignored.
            string? next = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--setup": ForceSetup = true; break;
                case "--step" when int.TryParse(next, out var step): Step = step; i++; break;
                case "--page" when next != null: Page = next; i++; break;
                case "--theme" when next != null: Theme = next; i++; break;
                case "--pressed" when next != null: Pressed = next; i++; break;
                case "--autotype" when int.TryParse(next, out var n): AutoType = n; i++; break;
            }
        }
    }
}
