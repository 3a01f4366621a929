using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;

namespace OsmanlicaKlavye.Core;

/// <summary>
/// Sistem genelinde düşük düzeyli klavye kancası: her fiziksel tuşu tarama koduyla (genişletilmiş
/// tuşlar 0xE0xx) ve basıldı/bırakıldı bilgisiyle abonelere, abone oldukları UI iş parçacığında
/// iletir. Kanca ilk abonede kurulur, son abone gidince kaldırılır.
/// </summary>
public static class KeyboardHook
{
    private static readonly List<(Action<ushort, bool> OnKey, DispatcherQueue Queue)> subscribers = new();
    private static IntPtr hook;
    // Native code calls this delegate, so it stays referenced while the hook is installed.
    private static Native.HookProc? proc;

    private const int WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104;
    private const uint LLKHF_EXTENDED = 0x01;
    private const int VK_CAPITAL = 0x14;

    /// <summary>Değiştirici tuşların sanal tuş kodları (IsDown için).</summary>
    private static readonly Dictionary<ushort, int> VirtualKeys = new()
    {
        [0x2A] = 0xA0, [0x36] = 0xA1, [0x1D] = 0xA2, [0xE01D] = 0xA3, [0x38] = 0xA4, [0xE038] = 0xA5,
        [0xE05B] = 0x5B, [0xE05C] = 0x5C, [0x3A] = VK_CAPITAL,
    };

    /// <summary>Kancanın basılı gördüğü tuşlar, sanal kodu bilinmeyen tuşlar için.</summary>
    private static readonly HashSet<ushort> down = new();

    public static void Subscribe(Action<ushort, bool> onKey)
    {
        subscribers.Add((onKey, DispatcherQueue.GetForCurrentThread()));
        if (hook != IntPtr.Zero) return;
        proc = HookCallback;
        hook = Native.SetWindowsHookExW(Native.WH_KEYBOARD_LL, proc, Native.GetModuleHandleW(null), 0);
        if (hook == IntPtr.Zero) Log.Write($"Klavye kancası kurulamadı: {Marshal.GetLastWin32Error()}");
    }

    public static void Unsubscribe(Action<ushort, bool> onKey)
    {
        subscribers.RemoveAll(s => s.OnKey == onKey);
        if (subscribers.Count > 0 || hook == IntPtr.Zero) return;
        Native.UnhookWindowsHookEx(hook);
        hook = IntPtr.Zero;
        proc = null;
        down.Clear();
    }

    /// <summary>Caps Lock açık mı (geçiş durumu).</summary>
    public static bool CapsLockOn => (Native.GetKeyState(VK_CAPITAL) & 1) != 0;

    /// <summary>Tuş şu an fiziksel olarak basılı mı.</summary>
    public static bool IsDown(ushort scanCode) => VirtualKeys.TryGetValue(scanCode, out var vk)
        ? (Native.GetAsyncKeyState(vk) & 0x8000) != 0
        : down.Contains(scanCode);

    private static IntPtr HookCallback(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0)
        {
            var info = Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam);
            // AltGr also sends a synthetic left Ctrl with scan code 0x21D; it is not a key.
            if (info.scanCode is > 0 and <= 0xFF)
            {
                var scan = (ushort)((info.flags & LLKHF_EXTENDED) != 0 ? 0xE000 | info.scanCode : info.scanCode);
                bool isDown = (int)wParam is WM_KEYDOWN or WM_SYSKEYDOWN;
                if (isDown) down.Add(scan); else down.Remove(scan);
                // The hook must return quickly, so subscribers run after it on their own queue.
                foreach (var (onKey, queue) in subscribers.ToArray())
                    queue.TryEnqueue(() => onKey(scan, isDown));
            }
        }
        return Native.CallNextHookEx(hook, code, wParam, lParam);
    }
}
