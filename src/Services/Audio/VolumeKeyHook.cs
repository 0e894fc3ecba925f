/*
 * Installs a Windows low-level keyboard hook that catches key-down events for the mute, volume-up
 * and volume-down keys. For each one it queues the matching callback on the given dispatcher and
 * swallows the key. Any other message goes on to the next hook. Install and Uninstall return early
 * when already in that state, and Dispose uninstalls.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace SydaFen.Services.Audio;

/// <summary>
/// 低级键盘 Hook，拦截音量键事件。
/// </summary>
internal sealed class VolumeKeyHook : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const uint VK_VOLUME_MUTE = 0xAD; // 静音
    private const uint VK_VOLUME_DOWN = 0xAE; // 减小音量
    private const uint VK_VOLUME_UP = 0xAF; // 增大音量

    private readonly Dispatcher _dispatcher;
    private readonly Action<int> _onVolumeDelta;
    private readonly Action _onToggleMute;
    /// <summary>
    /// Keeps the delegate referenced while native code holds its pointer, so the garbage collector
    /// cannot collect it while the hook is in place.
    /// </summary>
    private LowLevelKeyboardProc? _proc;
    private IntPtr _hookId = IntPtr.Zero;

    /// <param name="onVolumeDelta">参数为 +1（增大）或 -1（减小）</param>
    /// <param name="onToggleMute">静音切换回调</param>
    public VolumeKeyHook(Dispatcher dispatcher, Action<int> onVolumeDelta, Action onToggleMute)
    {
        _dispatcher = dispatcher;
        _onVolumeDelta = onVolumeDelta;
        _onToggleMute = onToggleMute;
    }

    public bool IsInstalled => _hookId != IntPtr.Zero;

    public void Install()
    {
        if (_hookId != IntPtr.Zero)
        {
            return;
        }

        // Callbacks arrive on the thread that calls Install, so that thread must run a message
        // loop.
        _proc = HookCallback;
        using var curProcess = Process.GetCurrentProcess();
        using var curModule = curProcess.MainModule;
        IntPtr hMod = GetModuleHandle(curModule?.ModuleName);
        // A failed SetWindowsHookEx returns zero, which leaves IsInstalled false so Install can be
        // tried again.
        _hookId = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, hMod, 0);
    }

    public void Uninstall()
    {
        if (_hookId == IntPtr.Zero)
        {
            return;
        }

        UnhookWindowsHookEx(_hookId);
        _hookId = IntPtr.Zero;
        // The delegate is released only after the hook has been removed.
        _proc = null;
    }

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // Negative codes must be passed on without processing. Key-up messages, including those
        // for the volume keys, also pass through.
        if (nCode >= 0 && (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN))
        {
            var kbd = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            if (kbd.vkCode == VK_VOLUME_MUTE)
            {
                // The callback is queued rather than run here so the hook returns quickly, since
                // Windows removes low-level hooks that take too long.
                _dispatcher.BeginInvoke(_onToggleMute);
                return 1; // 拦截按键，不传递
            }

            if (kbd.vkCode == VK_VOLUME_UP)
            {
                _dispatcher.BeginInvoke(() => _onVolumeDelta(1));
                return 1; // 拦截按键，不传递
            }

            if (kbd.vkCode == VK_VOLUME_DOWN)
            {
                _dispatcher.BeginInvoke(() => _onVolumeDelta(-1));
                return 1; // 拦截按键，不传递
            }
        }

        return CallNextHookEx(_hookId, nCode, wParam, lParam);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public UIntPtr dwExtraInfo;
    }

    public void Dispose() => Uninstall();
}
