/*
 * Registers user-configured global hotkeys on a hidden zero-size popup window and routes each
 * WM_HOTKEY to a typed event. The snip and pin combos are also watched by a low-level keyboard
 * hook, so they still fire when RegisterHotKey fails. Both paths share the per-action last-trigger
 * timestamps, so a press seen by both within 250 ms raises its event once. Bind records the
 * settings and registers everything. Suspend and Resume keep a nesting count that blocks
 * registration and hook dispatch, and a session unlock re-runs Bind with the last settings.
 */
using System.Windows.Input;
using System.Diagnostics;
using SydaFen.Models;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace SydaFen.Services;

/// <summary>
/// Global hotkeys via RegisterHotKey on a hidden window, PLUS a WH_KEYBOARD_LL
/// low-level hook that catches the snip/pin keys even when RegisterHotKey fails
/// (e.g. a combo already owned by another program).
/// [Pomodoro and audio hotkeys (±volume/mute/device-hop) are RegisterHotKey-only];
/// Suspend()/Resume() so the recorder can release the combos while the user picks a new one.
/// </summary>
internal sealed class HotkeyService : IDisposable
{
    public const int IdSnip = 0x5180;            // 20864
    public const int IdPin = 0x5181;             // 20865
    public const int IdPomodoroToggle = 0x5182;  // 20866
    public const int IdPomodoroMini = 0x5183;    // 20867
    public const int IdVolUp = 0x5190;           // 20880
    public const int IdVolDown = 0x5191;         // 20881
    public const int IdVolMute = 0x5192;         // 20882
    public const int IdAppVolUp = 0x5193;        // 20883
    public const int IdAppVolDown = 0x5194;      // 20884
    public const int IdAppMute = 0x5195;         // 20885
    public const int IdCycleDevice = 0x5196;     // 20886

    /// <summary>
    /// Win32 MOD_* flags; callers pass these combined with OR, and Format and ReadCurrentModifiers
    /// use the same bits.
    /// </summary>
    public const uint ModAlt = 0x0001, ModControl = 0x0002, ModShift = 0x0004, ModWin = 0x0008;
    /// <summary>
    /// MOD_NOREPEAT stops auto-repeat from sending further WM_HOTKEY messages while a combo is
    /// held.
    /// </summary>
    private const uint ModNoRepeat = 0x4000;
    private const int WM_HOTKEY = 0x0312;

    private readonly HwndSource _source;
    private SydaFen.Models.AppSettings? _bound;
    private int _suspendCount;
    /// <summary>
    /// Copies of the snip and pin combos, which the hook procedure compares against; a key of 0
    /// means that combo is unset.
    /// </summary>
    private uint _snipMods, _snipVk, _pinMods, _pinVk;
    /// <summary>
    /// Environment.TickCount64 value of the last accepted snip trigger; 0 means never, which
    /// ShouldDeduplicateTrigger treats as "do not suppress".
    /// </summary>
    private long _lastSnipTriggerMs;
    private long _lastPinTriggerMs;

    // ---- Low-level keyboard hook (fallback for snip/pin only) ----
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x100;
    private const int WM_SYSKEYDOWN = 0x104;
    private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);
    private readonly LowLevelKeyboardProc _llProc;
    private nint _llHook;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hhk);
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string lpModuleName);

    /// <summary>
    /// Every id Bind can register, so UnregisterAll can release them whatever combination is
    /// currently active.
    /// </summary>
    private static readonly int[] AllIds = {
        IdSnip, IdPin, IdPomodoroToggle, IdPomodoroMini,
        IdVolUp, IdVolDown, IdVolMute, IdAppVolUp, IdAppVolDown, IdAppMute, IdCycleDevice
    };

    /// <summary>Joined list of registration conflicts from the last Bind (empty if all ok).</summary>
    public string LastStatus { get; private set; } = string.Empty;

    public event Action? SnipRequested;
    public event Action? PinRequested;
    public event Action? PomodoroToggleRequested;
    public event Action? PomodoroMiniRequested;
    public event Action<int>? AudioHotkey;        // IdVolUp..IdCycleDevice (master up/down/mute, app up/down/mute, cycle device)

    public HotkeyService()
    {
        var p = new HwndSourceParameters("FenriNor.Hotkeys")
        {
            Width = 0, Height = 0, PositionX = 0, PositionY = 0,
            WindowStyle = unchecked((int)0x80000000) /* WS_POPUP */
        };
        _source = new HwndSource(p);
        _source.AddHook(WndProc);
        _llProc = KeyboardHookProc;   // keep a strong ref so the delegate isn't GC'd while hooked

        // Re-bind after a session unlock. Subscriber on a static event, so Dispose MUST unsubscribe.
        Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;
    }

    /// <summary>
    /// SessionSwitch can arrive off the UI thread, so the re-bind is posted to the application
    /// dispatcher and skipped once shutdown has started.
    /// </summary>
    private void OnSessionSwitch(object? sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        // Re-Bind on unlock only, and only when bound and not suspended.
        if (e.Reason != Microsoft.Win32.SessionSwitchReason.SessionUnlock) return;
        if (_bound is null || _suspendCount > 0) return;
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.HasShutdownStarted)
            dispatcher.BeginInvoke(new Action(() => Bind(_bound)));
    }

    /// <summary>
    /// The settings and snip/pin combos are stored even while suspended, so the next Resume or
    /// ResetSuspend registers the latest choice.
    /// </summary>
    public void Bind(SydaFen.Models.AppSettings s)
    {
        _bound = s;
        _snipMods = s.SnipHotkeyModifiers; _snipVk = s.SnipHotkeyKey;
        _pinMods = s.PinHotkeyModifiers; _pinVk = s.PinHotkeyKey;
        if (_suspendCount > 0) return;
        // Clears the previous registrations first, so a changed combo does not stay claimed
        // alongside the new one.
        UnregisterAll();
        var issues = new List<string>(4);
        // A key of 0 means the combo is unset and is not registered; each failure adds a message
        // for LastStatus instead of throwing.
        if (s.SnipHotkeyKey != 0 && !RegisterHotKey(_source.Handle, IdSnip, s.SnipHotkeyModifiers | ModNoRepeat, s.SnipHotkeyKey))
            issues.Add($"截图热键 {Format(s.SnipHotkeyModifiers, s.SnipHotkeyKey)} 被其他程序占用（已启用底层兜底监听）");
        if (s.PinHotkeyKey != 0 && !RegisterHotKey(_source.Handle, IdPin, s.PinHotkeyModifiers | ModNoRepeat, s.PinHotkeyKey))
            issues.Add($"贴图热键 {Format(s.PinHotkeyModifiers, s.PinHotkeyKey)} 被其他程序占用（已启用底层兜底监听）");
        if (s.PomodoroToggleHotkeyKey != 0 && !RegisterHotKey(_source.Handle, IdPomodoroToggle,
            s.PomodoroToggleHotkeyModifiers | ModNoRepeat, s.PomodoroToggleHotkeyKey))
            issues.Add($"番茄热键 {Format(s.PomodoroToggleHotkeyModifiers, s.PomodoroToggleHotkeyKey)} 被其他程序占用");
        if (s.PomodoroMiniHotkeyKey != 0 && !RegisterHotKey(_source.Handle, IdPomodoroMini,
            s.PomodoroMiniHotkeyModifiers | ModNoRepeat, s.PomodoroMiniHotkeyKey))
            issues.Add($"番茄迷你窗热键 {Format(s.PomodoroMiniHotkeyModifiers, s.PomodoroMiniHotkeyKey)} 被其他程序占用");
        if (s.AudioHotkeysEnabled)
        {
            // The audio combos are fixed rather than configurable; volume up/down omit ModNoRepeat
            // so holding the keys keeps stepping, while mute and device cycling fire once per
            // press.
            const uint CA = ModControl | ModAlt, CAS = ModControl | ModAlt | ModShift;
            const uint VK_UP = 0x26, VK_DOWN = 0x28, VK_M = 0x4D, VK_D = 0x44;
            if (!RegisterHotKey(_source.Handle, IdVolUp, CA, VK_UP)) issues.Add("主音量+ (Ctrl+Alt+↑) 被占用");
            if (!RegisterHotKey(_source.Handle, IdVolDown, CA, VK_DOWN)) issues.Add("主音量- (Ctrl+Alt+↓) 被占用");
            if (!RegisterHotKey(_source.Handle, IdVolMute, CA | ModNoRepeat, VK_M)) issues.Add("主音量静音 (Ctrl+Alt+M) 被占用");
            if (!RegisterHotKey(_source.Handle, IdAppVolUp, CAS, VK_UP)) issues.Add("应用音量+ (Ctrl+Alt+Shift+↑) 被占用");
            if (!RegisterHotKey(_source.Handle, IdAppVolDown, CAS, VK_DOWN)) issues.Add("应用音量- (Ctrl+Alt+Shift+↓) 被占用");
            if (!RegisterHotKey(_source.Handle, IdAppMute, CAS | ModNoRepeat, VK_M)) issues.Add("应用静音 (Ctrl+Alt+Shift+M) 被占用");
            if (!RegisterHotKey(_source.Handle, IdCycleDevice, CA | ModNoRepeat, VK_D)) issues.Add("切换设备 (Ctrl+Alt+D) 被占用");
        }
        // Runs after registration so the hook follows the current snip/pin keys, whether or not
        // RegisterHotKey succeeded for them.
        EnsureKeyboardHook();
        LastStatus = issues.Count == 0 ? string.Empty : string.Join("；", issues);
        if (issues.Count > 0) App.Log("热键注册提示: " + LastStatus);
    }

    /// <summary>Install the LL keyboard hook while any snip/pin combo is configured (RegisterHotKey may have
    /// failed). Only the snip/pin keys are caught — everything else passes straight through.</summary>
    private void EnsureKeyboardHook()
    {
        // The hook is needed only while a snip or pin key is set; it is installed once and removed
        // when both are cleared.
        bool want = _snipVk != 0 || _pinVk != 0;
        if (want && _llHook == IntPtr.Zero)
        {
            using var cur = Process.GetCurrentProcess();
            using var mod = cur.MainModule;
            nint hMod = mod != null ? GetModuleHandle(mod.ModuleName) : IntPtr.Zero;
            // A thread id of 0 makes the low-level hook global; the delegate stored in _llProc
            // keeps the callback alive for as long as the hook exists.
            _llHook = SetWindowsHookEx(WH_KEYBOARD_LL, _llProc, hMod, 0);
        }
        else if (!want && _llHook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(_llHook);
            _llHook = IntPtr.Zero;
        }
    }

    /// <summary>Stop claiming the global hotkeys (e.g. while an in-app recorder is open).</summary>
    public void Suspend()
    {
        // A counter rather than a flag, so nested Suspend calls each need a matching Resume; the
        // hook stays installed but KeyboardHookProc ignores keys while the count is above zero.
        _suspendCount++;
        UnregisterAll();
    }

    /// <summary>Re-claim the global hotkeys after Suspend.</summary>
    public void Resume()
    {
        // Resume with no pending Suspend leaves the count at 0 instead of going negative.
        if (_suspendCount > 0) _suspendCount--;
        if (_suspendCount == 0 && _bound is not null)
            Bind(_bound);
    }

    /// <summary>
    /// Drops every outstanding Suspend at once and re-binds, for callers that cannot match their
    /// Suspend/Resume pairs.
    /// </summary>
    public void ResetSuspend()
    {
        if (_suspendCount == 0) return;
        _suspendCount = 0;
        if (_bound is not null)
            Bind(_bound);
    }

    private nint KeyboardHookProc(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0 && _suspendCount == 0)
        {
            int msg = wParam.ToInt32();
            if (msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN)
            {
                // The first field of KBDLLHOOKSTRUCT is vkCode, so reading an Int32 at lParam
                // gives the pressed virtual key.
                uint vk = (uint)Marshal.ReadInt32(lParam);
                uint mods = ReadCurrentModifiers();

                // Snip is tested first, so if snip and pin share a combo, only snip fires on this
                // path.
                if (MatchesKeyAndModifiers(vk, mods, _snipVk, _snipMods))
                {
                    long now = Environment.TickCount64;
                    // The 250 ms window matches the WM_HOTKEY path; when both the registered
                    // hotkey and this hook see one press, the second arrival is dropped.
                    if (!ShouldDeduplicateTrigger(_lastSnipTriggerMs, now, 250))
                    {
                        _lastSnipTriggerMs = now;
                        App.Log($"截图热键触发 (LLHook vk=0x{vk:X2})");
                        var disp = System.Windows.Application.Current?.Dispatcher;
                        // Events are posted asynchronously so the hook returns quickly;
                        // subscribers run on the UI dispatcher.
                        if (disp is not null && !disp.HasShutdownStarted)
                            disp.BeginInvoke(new Action(() => SnipRequested?.Invoke()));
                    }
                }
                else if (MatchesKeyAndModifiers(vk, mods, _pinVk, _pinMods))
                {
                    long now = Environment.TickCount64;
                    if (!ShouldDeduplicateTrigger(_lastPinTriggerMs, now))
                    {
                        _lastPinTriggerMs = now;
                        var disp = System.Windows.Application.Current?.Dispatcher;
                        if (disp is not null && !disp.HasShutdownStarted)
                            disp.BeginInvoke(new Action(() => PinRequested?.Invoke()));
                    }
                }
            }
        }
        // The key is always passed on, so matched combos are never swallowed and other
        // applications still receive them.
        return CallNextHookEx(_llHook, nCode, wParam, lParam);
    }

    private void UnregisterAll()
    {
        foreach (var id in AllIds) Unregister(id);
    }

    private void Unregister(int id)
    {
        // Failures are ignored because most ids are not registered at any given time.
        try { UnregisterHotKey(_source.Handle, id); } catch { }
    }

    internal static bool MatchesKeyAndModifiers(uint pressedVk, uint pressedMods, uint targetVk, uint targetMods)
    {
        // Modifiers must match exactly, so extra modifiers block a match: with Ctrl+Shift+S
        // configured (0x6), Ctrl+Alt+Shift+S reads 0x7 and is ignored.
        return targetVk != 0 && pressedVk == targetVk && pressedMods == targetMods;
    }

    internal static bool ShouldDeduplicateTrigger(long lastMs, long nowMs, long windowMs = 250)
    {
        // For example, last=1000 and now=1100 gives 100 < 250, so the trigger is suppressed;
        // now=1300 gives 300 and it fires. A zero lastMs or a negative difference never
        // suppresses.
        return lastMs > 0 && nowMs - lastMs >= 0 && nowMs - lastMs < windowMs;
    }

    private static uint ReadCurrentModifiers()
    {
        uint mods = 0;
        // The high bit 0x8000 of GetAsyncKeyState means the key is down now; 0x11, 0x12 and 0x10
        // are VK_CONTROL, VK_MENU and VK_SHIFT.
        if ((GetAsyncKeyState(0x11) & 0x8000) != 0) mods |= ModControl;
        if ((GetAsyncKeyState(0x12) & 0x8000) != 0) mods |= ModAlt;
        if ((GetAsyncKeyState(0x10) & 0x8000) != 0) mods |= ModShift;
        // Either VK_LWIN (0x5B) or VK_RWIN (0x5C) counts as the Win modifier.
        if (((GetAsyncKeyState(0x5B) | GetAsyncKeyState(0x5C)) & 0x8000) != 0) mods |= ModWin;
        return mods;
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY)
        {
            handled = true;
            // WM_HOTKEY carries the registered id in wParam.
            int id = wParam.ToInt32();
            // Unlike the hook path, these events are raised synchronously, because WndProc already
            // runs on the window's dispatcher thread.
            if (id == IdSnip)
            {
                long now = Environment.TickCount64;
                if (!ShouldDeduplicateTrigger(_lastSnipTriggerMs, now, 250))
                {
                    _lastSnipTriggerMs = now;
                    App.Log($"截图热键触发 (WM_HOTKEY vk=0x{_snipVk:X2})");
                    SnipRequested?.Invoke();
                }
            }
            else if (id == IdPin)
            {
                long now = Environment.TickCount64;
                if (ShouldDeduplicateTrigger(_lastPinTriggerMs, now)) { }
                else
                {
                    _lastPinTriggerMs = now;
                    PinRequested?.Invoke();
                }
            }
            else if (id == IdPomodoroToggle)
            {
                PomodoroToggleRequested?.Invoke();
            }
            else if (id == IdPomodoroMini)
            {
                PomodoroMiniRequested?.Invoke();
            }
            else if (id >= IdVolUp && id <= IdCycleDevice)
            {
                AudioHotkey?.Invoke(id);
            }
        }
        return nint.Zero;
    }

    /// <summary>
    /// Modifiers always appear in the order Ctrl, Alt, Shift, Win; for example 0x6 with vk 0x41
    /// gives "Ctrl+Shift+A".
    /// </summary>
    public static string Format(uint modifiers, uint vk)
    {
        if (vk == 0) return "未设置";
        var parts = new List<string>(5);
        if ((modifiers & ModControl) != 0) parts.Add("Ctrl");
        if ((modifiers & ModAlt) != 0) parts.Add("Alt");
        if ((modifiers & ModShift) != 0) parts.Add("Shift");
        if ((modifiers & ModWin) != 0) parts.Add("Win");
        parts.Add(KeyName(vk));
        return string.Join("+", parts);
    }

    public static string KeyName(uint vk)
    {
        // Letters, digits and function keys via their contiguous enum ranges, special keys by explicit names.
        var k = KeyInterop.KeyFromVirtualKey((int)vk);
        if (k >= Key.A && k <= Key.Z) return k.ToString();
        // Maps D0..D9 to digit characters, so Key.D7 becomes "7" instead of the enum name "D7".
        if (k >= Key.D0 && k <= Key.D9) return ((char)('0' + (k - Key.D0))).ToString();
        if (k >= Key.F1 && k <= Key.F24) return k.ToString();
        return k switch
        {
            Key.OemComma => ",",
            Key.OemPeriod => ".",
            Key.OemMinus => "-",
            Key.OemPlus => "=",
            Key.Space => "Space",
            Key.Up => "↑",
            Key.Down => "↓",
            Key.Left => "←",
            Key.Right => "→",
            _ => k == Key.None ? $"0x{vk:X2}" : k.ToString()
        };
    }

    public void Dispose()
    {
        // SystemEvents is static and would otherwise keep this instance reachable and keep
        // re-binding after disposal.
        Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch;
        if (_llHook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(_llHook);
            _llHook = IntPtr.Zero;
        }
        UnregisterAll();
        // The hotkeys are unregistered before the window is destroyed, because they are tied to
        // its handle.
        _source.RemoveHook(WndProc);
        _source.Dispose();
    }
}
