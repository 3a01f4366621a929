using OsmanlicaKlavye.Core;

namespace OsmanlicaKlavye;

/// <summary>
/// Appends timed lines to log.txt in the support folder. Called from any thread and from every
/// mode (window, --cli, --machine, --background); a failed write is dropped, never thrown.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
                File.AppendAllText(Path.Combine(Settings.SupportDir, "log.txt"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{Environment.ProcessId}] {message}{Environment.NewLine}");
        }
        catch { /* logging must never break the caller */ }
    }
}
