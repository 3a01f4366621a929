/*
 * Declares the Win32 functions and constants the program calls for keyboard layouts, low-level
 * keyboard hooks, window focus, setting-change broadcasts, fonts and file moves. Only
 * BroadcastSettingChange has a body, and it sends WM_SETTINGCHANGE to HWND_BROADCAST with
 * SMTO_ABORTIFHUNG. The class keeps no state, so callers own whatever handles these calls return,
 * such as a hook handle that has to be passed back to UnhookWindowsHookEx.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace OsmanlicaKlavye.Core;

/// <summary>Win32 entry points shared across the program.</summary>
internal static class Native
{
    [DllImport("user32", EntryPoint = "GetKeyboardLayout")]
    public static extern IntPtr GetKeyboardLayout(uint threadId);

    /// <summary>
    /// Win32 writes the active layout identifier as eight hex digits plus a terminator, so the
    /// builder needs room for nine characters.
    /// </summary>
    [DllImport("user32", EntryPoint = "GetKeyboardLayoutNameW", CharSet = CharSet.Unicode)]
    public static extern bool GetKeyboardLayoutNameW(StringBuilder name);

    /// <summary>
    /// With count 0, Win32 ignores the array and returns how many layouts are loaded, so a caller
    /// can size the array and then call again.
    /// </summary>
    [DllImport("user32", EntryPoint = "GetKeyboardLayoutList")]
    public static extern int GetKeyboardLayoutList(int count, IntPtr[] list);

    [DllImport("user32", EntryPoint = "ActivateKeyboardLayout")]
    public static extern IntPtr ActivateKeyboardLayout(IntPtr hkl, uint flags);

    [DllImport("user32", EntryPoint = "LoadKeyboardLayoutW", CharSet = CharSet.Unicode)]
    public static extern IntPtr LoadKeyboardLayoutW(string klid, uint flags);

    /// <summary>
    /// The state argument is the 256-byte key-state array; the result is the number of characters
    /// written, zero for none, or negative for a dead key.
    /// </summary>
    [DllImport("user32", EntryPoint = "ToUnicodeEx", CharSet = CharSet.Unicode)]
    public static extern int ToUnicodeEx(uint vk, uint scan, byte[] state, StringBuilder buffer, int size, uint flags, IntPtr hkl);

    /// <summary>
    /// Flags of 0 install the given profile and ILOT_UNINSTALL removes it.
    /// </summary>
    [DllImport("input.dll", EntryPoint = "InstallLayoutOrTip", CharSet = CharSet.Unicode)]
    public static extern bool InstallLayoutOrTip(string profile, uint flags);
    public const uint ILOT_UNINSTALL = 0x1;

    /// <summary>
    /// Returns an HRESULT, which is 0 on success.
    /// </summary>
    [DllImport("shlwapi", EntryPoint = "SHLoadIndirectString", CharSet = CharSet.Unicode)]
    public static extern int SHLoadIndirectString(string source, StringBuilder output, int size, IntPtr reserved);
    /// <summary>
    /// Flags for LoadKeyboardLayoutW and ActivateKeyboardLayout; KLF_SETFORPROCESS makes an
    /// activation apply to the whole process instead of one thread.
    /// </summary>
    public const uint KLF_SUBSTITUTE_OK = 0x2;
    public const uint KLF_SETFORPROCESS = 0x100;

    // low-level keyboard hook

    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public IntPtr extraInfo; }

    /// <summary>
    /// The delegate passed to SetWindowsHookExW has to stay referenced while the hook is installed,
    /// or the garbage collector may free it while Windows still calls it.
    /// </summary>
    public delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// SetLastError lets the failure reason of a zero return be read through
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
    public static extern IntPtr SetWindowsHookExW(int id, HookProc proc, IntPtr module, uint threadId);

    [DllImport("user32", EntryPoint = "UnhookWindowsHookEx")]
    public static extern bool UnhookWindowsHookEx(IntPtr hook);

    /// <summary>
    /// A hook procedure that returns without calling this stops the event from reaching later hooks
    /// and the target window.
    /// </summary>
    [DllImport("user32", EntryPoint = "CallNextHookEx")]
    public static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Passing null returns the handle of the running executable.
    /// </summary>
    [DllImport("kernel32", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    public static extern IntPtr GetModuleHandleW(string? name);

    /// <summary>
    /// Hooks of this type get a pointer to KBDLLHOOKSTRUCT in lParam.
    /// </summary>
    public const int WH_KEYBOARD_LL = 13;

    [DllImport("user32", EntryPoint = "GetForegroundWindow")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32", EntryPoint = "GetWindowThreadProcessId")]
    public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    /// <summary>
    /// Reports key state as seen by the calling thread's message queue; a negative result means the
    /// key is down.
    /// </summary>
    [DllImport("user32", EntryPoint = "GetKeyState")]
    public static extern short GetKeyState(int vk);

    /// <summary>
    /// Reports the physical key state at the moment of the call rather than the queued state.
    /// </summary>
    [DllImport("user32", EntryPoint = "GetAsyncKeyState")]
    public static extern short GetAsyncKeyState(int vk);

    [DllImport("kernel32", EntryPoint = "GetCurrentThreadId")]
    public static extern uint GetCurrentThreadId();

    /// <summary>HWND_BROADCAST for message broadcasts.</summary>
    public static readonly IntPtr HWND_BROADCAST = new(0xFFFF);

    [DllImport("user32", EntryPoint = "SetForegroundWindow")]
    public static extern bool SetForegroundWindow(IntPtr hwnd);

    [DllImport("user32", EntryPoint = "GetDpiForWindow")]
    public static extern uint GetDpiForWindow(IntPtr hwnd);

    [DllImport("user32", EntryPoint = "SendMessageTimeoutW", CharSet = CharSet.Unicode)]
    public static extern IntPtr SendMessageTimeoutW(IntPtr hwnd, uint msg, IntPtr wParam, string lParam, uint flags, uint timeout, out IntPtr result);
    public const uint WM_SETTINGCHANGE = 0x001A;
    public const uint WM_FONTCHANGE = 0x001D;
    public const uint SMTO_ABORTIFHUNG = 0x2;

    /// <summary>
    /// The 1000 ms timeout and SMTO_ABORTIFHUNG stop an unresponsive window from blocking the
    /// caller; the send result is discarded.
    /// </summary>
    public static void BroadcastSettingChange(string area) =>
        SendMessageTimeoutW(HWND_BROADCAST, WM_SETTINGCHANGE, IntPtr.Zero, area, SMTO_ABORTIFHUNG, 1000, out _);

    /// <summary>
    /// With FR_PRIVATE only this process sees the font, and RemoveFontResourceExW must be given the
    /// same file and flags to undo it.
    /// </summary>
    [DllImport("gdi32", EntryPoint = "AddFontResourceExW", CharSet = CharSet.Unicode)]
    public static extern int AddFontResourceExW(string file, uint flags, IntPtr reserved);

    [DllImport("gdi32", EntryPoint = "RemoveFontResourceExW", CharSet = CharSet.Unicode)]
    public static extern bool RemoveFontResourceExW(string file, uint flags, IntPtr reserved);
    public const uint FR_PRIVATE = 0x10;

    [DllImport("kernel32", EntryPoint = "MoveFileExW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool MoveFileExW(string from, string to, uint flags);
    /// <summary>
    /// With MOVEFILE_DELAY_UNTIL_REBOOT the move is only recorded and happens at the next restart.
    /// </summary>
    public const uint MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;
    public const uint MOVEFILE_REPLACE_EXISTING = 0x1;
}
