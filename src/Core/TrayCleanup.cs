using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace OsmanlicaKlavye.Core;

/// <summary>Removing the tray program: closing its window and its start-at-login entry.</summary>
public static class TrayCleanup
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr FindWindowW(string cls, string? name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool PostMessageW(IntPtr h, uint msg, IntPtr w, IntPtr l);

    private const uint WM_CLOSE = 0x0010;
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "Osmanlıca Klavye Simgesi";

    /// <summary>Stop the running tray program and remove its start-at-login entry. Best effort.</summary>
    public static void Run()
    {
        try
        {
            // Found by window class; when no tray is running, only the registry entry is removed.
            var tray = FindWindowW("OsmanlicaKlavyeTray", null);
            // Posted, not sent, so this does not wait for the tray to close.
            if (tray != IntPtr.Zero) PostMessageW(tray, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // A missing key or value is not an error; any other failure is swallowed below.
            run?.DeleteValue(RunValue, throwOnMissingValue: false);
        }
        catch { /* best effort */ }
    }
}
