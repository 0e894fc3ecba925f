/*
 * Replaces the system Alt+Tab with an in-app window switcher by combining several Win32 input
 * sources. A low-level keyboard hook takes over Alt+Tab and, while the switcher is open, the arrow
 * keys, Escape and Enter. A raw-input sink window tracks Alt presses even when this process is not
 * in the foreground, and a low-level mouse hook exists only while Alt is held or the switcher is
 * open, turning wheel input into events. All results reach the UI as events posted to the WPF
 * dispatcher, and the hook callbacks share the flags `_altPressed`, `_switcherSessionActive` and
 * `IsSwitcherOpen`. A foreground WinEvent hook stamps windows with a rising sequence number, which
 * the static `EnumerateSwitchableWindows` uses to order, size and position the switcher cards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using SydaFen.Models;
using WpfDispatcherPriority = System.Windows.Threading.DispatcherPriority;
using WpfHwndSource = System.Windows.Interop.HwndSource;
using WpfHwndSourceParameters = System.Windows.Interop.HwndSourceParameters;
using WpfImageSource = System.Windows.Media.ImageSource;

namespace SydaFen.Services.Win32
{
    /// <summary>
    /// Alt+Tab 窗口切换器的输入钩子：WH_KEYBOARD_LL 负责拦截/导航，
    /// RawInput 观察 Alt 的按下与抬起，Alt 按住期间由 WH_MOUSE_LL 捕获滚轮，
    /// 前台窗口事件钩子维护 MRU 顺序。
    /// </summary>
    internal sealed class AltTabHookService : IDisposable
    {
        /// <summary>
        /// Native layout of the low-level keyboard hook's lParam, read with PtrToStructure; field
        /// order and widths must match the Win32 definition exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct KBDLLHOOKSTRUCT
        {
            public uint vkCode;
            public uint scanCode;
            public uint flags;
            public uint time;
            public nuint dwExtraInfo;
        }

        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_KEYUP = 0x0101;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_SYSKEYUP = 0x0105;

        private const int VK_TAB = 0x09;
        private const int VK_RETURN = 0x0D;
        private const int VK_SHIFT = 0x10;
        private const int VK_CONTROL = 0x11;
        private const int VK_ESCAPE = 0x1B;
        private const int VK_LEFT = 0x25;
        private const int VK_RIGHT = 0x27;
        private const int VK_LWIN = 0x5B;
        private const int VK_RWIN = 0x5C;
        private const int VK_LMENU = 0xA4;
        private const int VK_RMENU = 0xA5;
        /// <summary>
        /// Bits of KBDLLHOOKSTRUCT.flags: INJECTED marks synthesized input, and ALTDOWN reports
        /// that Alt was held when the event was generated.
        /// </summary>
        private const uint LLKHF_INJECTED = 0x00000010;
        private const uint LLKHF_ALTDOWN = 0x00000020;
        private const int WM_INPUT = 0x00FF;
        /// <summary>
        /// INPUTSINK delivers keyboard raw input to the target window even when it is not in the
        /// foreground; REMOVE with a zero target unregisters the device class.
        /// </summary>
        private const uint RIDEV_INPUTSINK = 0x00000100;
        private const uint RIDEV_REMOVE = 0x00000001;
        private const uint RID_INPUT = 0x10000003;
        private const uint RIM_TYPEKEYBOARD = 1;
        /// <summary>
        /// Set in RAWKEYBOARD.Flags for a key release and clear for a press.
        /// </summary>
        private const ushort RI_KEY_BREAK = 0x0001;

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICE
        {
            public ushort usUsagePage;
            public ushort usUsage;
            public uint dwFlags;
            public nint hwndTarget;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTHEADER
        {
            public uint dwType;
            public uint dwSize;
            public nint hDevice;
            public nint wParam;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWKEYBOARD
        {
            public ushort MakeCode;
            public ushort Flags;
            public ushort Reserved;
            public ushort VKey;
            public uint Message;
            public uint ExtraInformation;
        }

        /// <summary>
        /// Header followed by the keyboard member of the raw-input union; only keyboard packets are
        /// read, so the size check in RawInputWndProc uses this combined size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUT_KB
        {
            public RAWINPUTHEADER Header;
            public RAWKEYBOARD Keyboard;
        }

        /// <summary>
        /// Local overload typed for the keyboard delegate; the mouse hook goes through the
        /// NativeMethods overload instead.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);

        [DllImport("user32.dll")]
        private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterRawInputDevices(
            RAWINPUTDEVICE[] pRawInputDevices,
            uint uiNumDevices,
            uint cbSize);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetRawInputData(
            nint hRawInput,
            uint uiCommand,
            nint pData,
            ref uint pcbSize,
            uint cbSizeHeader);

        private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

        private readonly System.Windows.Threading.Dispatcher _dispatcher;
        /// <summary>
        /// The delegates are kept in fields so they stay reachable while native code holds function
        /// pointers to them; a collected delegate would crash the hook call.
        /// </summary>
        private readonly LowLevelKeyboardProc _kbProc;
        private readonly NativeMethods.LowLevelMouseProc _mouseProc;
        private readonly NativeMethods.WinEventDelegate _fgProc;

        /// <summary>
        /// Zero means "not installed"; every Ensure method checks this, so repeated enable calls do
        /// not stack hooks.
        /// </summary>
        private nint _kbHook;
        private nint _mouseHook;
        private nint _fgWinEventHook;
        private WpfHwndSource? _rawInputSource;
        /// <summary>
        /// One 128-byte unmanaged buffer reused for every WM_INPUT; it is freed only when the
        /// raw-input observer is uninstalled.
        /// </summary>
        private nint _rawInputBuf;
        private bool _enabled;
        private bool _disposed;

        /// <summary>
        /// Tracked Alt state, fed by raw input and the keyboard hook and resynced from the async
        /// key state, because either source can miss an edge.
        /// </summary>
        private bool _altPressed;

        /// <summary>
        /// Set once Alt+Tab or Alt+wheel happens during the current Alt hold; it decides whether
        /// releasing Alt commits the selection.
        /// </summary>
        private bool _switcherSessionActive;

        // ----- 引擎用 -----

        /// <summary>
        /// 切换器界面当前是否打开；钩子回调中同步读取此值。
        /// </summary>
        public bool IsSwitcherOpen { get; set; }

        /// <summary>
        /// The setter is a no-op when the value is unchanged. Hook installation always runs on the
        /// dispatcher thread, directly or queued at Send priority, so that thread's message loop
        /// services the low-level hooks. `_enabled` changes immediately, which is enough for the
        /// callbacks to stop acting even before the hooks are removed.
        /// </summary>
        public bool IsEnabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_dispatcher.CheckAccess())
                {
                    ApplyEnabledState();
                }
                else
                {
                    _ = _dispatcher.BeginInvoke(WpfDispatcherPriority.Send, new Action(ApplyEnabledState));
                }
            }
        }

        /// <summary>
        /// Each event is raised on the dispatcher, never inside a hook callback. TabPressed gets
        /// +1, or -1 with Shift; StepRequested gets -1 or +1 from the Left and Right arrows;
        /// WheelScrolled gets the signed wheel delta and whether it was horizontal.
        /// </summary>
        public event Action<int>? TabPressed;
        public event Action<int>? StepRequested;
        public event Action<int, bool>? WheelScrolled;
        public event Action? CommitRequested;
        public event Action? CancelRequested;

        /// <summary>
        /// Only binds the callbacks; nothing is hooked until IsEnabled becomes true.
        /// </summary>
        public AltTabHookService(System.Windows.Threading.Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            _kbProc = KeyboardHookCallback;
            _mouseProc = MouseHookCallback;
            _fgProc = OnForegroundChanged;
        }

        /// <summary>
        /// On enable it also records the current foreground window, so the MRU order has a fresh
        /// entry before any foreground change is seen.
        /// </summary>
        private void ApplyEnabledState()
        {
            if (_disposed) return;

            if (_enabled)
            {
                EnsureKeyboardHook();
                EnsureRawInputObserver();
                EnsureForegroundHook();
                RecordForeground(NativeMethods.GetForegroundWindow());
            }
            else
            {
                UninstallAllHooks();
            }
        }

        /// <summary>
        /// On failure it logs the Win32 error and leaves the handle zero, so a later enable
        /// attempts the hook again.
        /// </summary>
        private void EnsureKeyboardHook()
        {
            if (_disposed || _kbHook != nint.Zero) return;
            _kbHook = SetWindowsHookEx(WH_KEYBOARD_LL, _kbProc, NativeMethods.GetModuleHandle(null), 0);
            if (_kbHook == nint.Zero)
            {
                App.Log($"(switcher) WH_KEYBOARD_LL 注册失败: err={Marshal.GetLastWin32Error()}");
            }
        }

        /// <summary>
        /// Flag 2 skips events from this process's own windows, so the switcher UI never enters the
        /// MRU order. With thread and process set to 0, it watches all threads.
        /// </summary>
        private void EnsureForegroundHook()
        {
            if (_disposed || _fgWinEventHook != nint.Zero) return;
            _fgWinEventHook = NativeMethods.SetWinEventHook(
                NativeMethods.EVENT_SYSTEM_FOREGROUND,
                NativeMethods.EVENT_SYSTEM_FOREGROUND,
                nint.Zero, _fgProc, 0, 0, 2 /* WINEVENT_SKIPOWNPROCESS */);
        }

        /// <summary>
        /// Also requires `_enabled`, so an Alt press arriving after disable cannot start wheel
        /// capture.
        /// </summary>
        private void EnsureMouseHook()
        {
            if (_disposed || !_enabled || _mouseHook != nint.Zero) return;
            _mouseHook = NativeMethods.SetWindowsHookEx(
                NativeMethods.WH_MOUSE_LL, _mouseProc, NativeMethods.GetModuleHandle(null), 0);
            if (_mouseHook == nint.Zero)
            {
                App.Log($"(switcher) WH_MOUSE_LL 注册失败: err={Marshal.GetLastWin32Error()}");
            }
        }

        /// <summary>
        /// The field is cleared before unhooking, so repeated or overlapping calls unhook a handle
        /// at most once.
        /// </summary>
        private void UnhookMouse()
        {
            var h = _mouseHook;
            _mouseHook = nint.Zero;
            if (h != nint.Zero)
            {
                NativeMethods.UnhookWindowsHookEx(h);
            }
        }

        /// <summary>
        /// 创建隐藏窗口并以 INPUTSINK 方式注册键盘 RawInput，
        /// 即使本进程不在前台也能观察到 Alt 的按下与抬起。
        /// </summary>
        private void EnsureRawInputObserver()
        {
            if (_disposed || _rawInputSource != null) return;

            // A zero-size window used only as the WM_INPUT target for the raw-input registration.
            var wpfParams = new WpfHwndSourceParameters("MomiDesk.RawAltObserver")
            {
                Width = 0, Height = 0, PositionX = 0, PositionY = 0,
                WindowStyle = unchecked((int)0x80000000),
            };

            _rawInputSource = new WpfHwndSource(wpfParams);
            _rawInputSource.AddHook(RawInputWndProc);

            // Allocated once and kept across observer reinstalls until UninstallRawInputObserver
            // frees it.
            if (_rawInputBuf == nint.Zero)
            {
                _rawInputBuf = Marshal.AllocHGlobal(128);
            }

            // Usage page 1, usage 6 is the HID generic-desktop keyboard class.
            if (!RegisterRawInputDevices(new[]
            {
                new RAWINPUTDEVICE { usUsagePage = 1, usUsage = 6,
                    dwFlags = RIDEV_INPUTSINK, hwndTarget = _rawInputSource.Handle },
            }, 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>()))
            {
                App.Log($"(switcher) RawInput 注册失败: err={Marshal.GetLastWin32Error()}");
            }
        }

        /// <summary>
        /// Unregisters the keyboard class before removing the hook and disposing the window; the
        /// buffer is freed even if no window existed.
        /// </summary>
        private void UninstallRawInputObserver()
        {
            var src = _rawInputSource;
            _rawInputSource = null;
            if (src != null)
            {
                RegisterRawInputDevices(new[]
                {
                    new RAWINPUTDEVICE { usUsagePage = 1, usUsage = 6,
                        dwFlags = RIDEV_REMOVE, hwndTarget = nint.Zero },
                }, 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
                src.RemoveHook(RawInputWndProc);
                src.Dispose();
            }
            if (_rawInputBuf != nint.Zero)
            {
                Marshal.FreeHGlobal(_rawInputBuf);
                _rawInputBuf = nint.Zero;
            }
        }

        /// <summary>
        /// Always returns zero with `handled` left false, so WM_INPUT continues to default
        /// processing. `size` is reset to the buffer capacity on each call because GetRawInputData
        /// treats it as in/out. A uint.MaxValue result is an error, and packets shorter than header
        /// plus keyboard data are ignored.
        /// </summary>
        private nint RawInputWndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            if (msg != WM_INPUT || !_enabled || _disposed || _rawInputBuf == nint.Zero)
                return nint.Zero;

            uint size = 128;
            uint hdrSize = (uint)Marshal.SizeOf<RAWINPUTHEADER>();
            uint got = GetRawInputData(lParam, RID_INPUT, _rawInputBuf, ref size, hdrSize);
            if (got == uint.MaxValue || got < Marshal.SizeOf<RAWINPUT_KB>())
                return nint.Zero;

            var packet = Marshal.PtrToStructure<RAWINPUT_KB>(_rawInputBuf);
            if (packet.Header.dwType != RIM_TYPEKEYBOARD)
                return nint.Zero;

            var kb = packet.Keyboard;
            // Packets with a zero make code are skipped. Any Alt variant is mapped to down or up
            // by the break flag.
            if (kb.MakeCode != 0)
            {
                if (kb.VKey == NativeMethods.VK_MENU || kb.VKey == VK_LMENU || kb.VKey == VK_RMENU)
                {
                    if ((kb.Flags & RI_KEY_BREAK) == 0)
                        HandleAltDown();
                    else
                        HandleAltUp();
                }
            }
            return nint.Zero;
        }

        /// <summary>
        /// Auto-repeat presses are ignored while Alt is already held. The first press installs the
        /// mouse hook, so the wheel can be captured during the hold.
        /// </summary>
        private void HandleAltDown()
        {
            if (_altPressed) return;
            _altPressed = true;
            EnsureMouseHook();
        }

        /// <summary>
        /// Returns early only when there is nothing to end. The release commits if Tab or the wheel
        /// started a session, or if the switcher is visible. Example: Alt down, Tab, Alt up
        /// commits; Alt down then up alone only drops the mouse hook.
        /// </summary>
        private void HandleAltUp()
        {
            if (!_altPressed && !_switcherSessionActive && !IsSwitcherOpen) return;
            _altPressed = false;
            bool commitAfterMenu = _switcherSessionActive || IsSwitcherOpen;
            _switcherSessionActive = false;
            if (!IsSwitcherOpen)
                UnhookMouse();
            if (commitAfterMenu)
            {
                UnhookMouse();
                _ = _dispatcher.BeginInvoke(WpfDispatcherPriority.Send, new Action(() => CommitRequested?.Invoke()));
            }
        }

        /// <summary>
        /// State flags are cleared first, so any callback still in flight sees no active session
        /// while the hooks are being removed.
        /// </summary>
        private void UninstallAllHooks()
        {
            _altPressed = false;
            _switcherSessionActive = false;
            UnhookMouse();
            UninstallRawInputObserver();

            var kbh = _kbHook;
            _kbHook = nint.Zero;
            if (kbh != nint.Zero) NativeMethods.UnhookWindowsHookEx(kbh);

            var fgh = _fgWinEventHook;
            _fgWinEventHook = nint.Zero;
            if (fgh != nint.Zero) NativeMethods.UnhookWinEvent(fgh);
        }

        /// <summary>
        /// Foreground changes while the switcher is open are not recorded, so the order shown does
        /// not shift under the user.
        /// </summary>
        private void OnForegroundChanged(nint hook, uint eventType, nint hwnd, int idObject,
            int idChild, uint thread, uint time)
        {
            if (IsSwitcherOpen) return;
            RecordForeground(hwnd);
        }

        // ----- MRU -----

        private static readonly ConcurrentDictionary<nint, long> _mruTicks = new();
        /// <summary>
        /// Rising sequence number: a larger value means more recently in the foreground. It and the
        /// dictionary are static, so all instances and the static enumeration share one order.
        /// </summary>
        private static long _mruSeq;

        /// <summary>
        /// Example: A gets 1, B gets 2, then A again gets 3, so A sorts before B. Pruning starts
        /// above 128 entries and removes only handles that are no longer windows, so the count can
        /// stay above 128 if all are alive. ConcurrentDictionary allows removal while it is being
        /// enumerated.
        /// </summary>
        private static void RecordForeground(nint hwnd)
        {
            if (hwnd == nint.Zero || !NativeMethods.IsWindow(hwnd)) return;
            _mruTicks[hwnd] = Interlocked.Increment(ref _mruSeq);

            if (_mruTicks.Count > 128)
            {
                foreach (var kv in _mruTicks)
                    if (!NativeMethods.IsWindow(kv.Key)) _mruTicks.TryRemove(kv.Key, out _);
            }
        }

        /// <summary>
        /// The high bit of GetAsyncKeyState means the key is physically down right now.
        /// </summary>
        private static bool IsKeyDownAsync(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

        // ----- 钩子回调 -----

        private nint KeyboardHookCallback(int nCode, nint wParam, nint lParam)
        {
            // A negative nCode must go straight to the next hook by the hook contract; disabled or
            // disposed states also pass everything through.
            if (nCode < 0 || lParam == nint.Zero || !_enabled || _disposed)
                return CallNextHookEx(_kbHook, nCode, wParam, lParam);

            var kb = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);

            // 本程序自己注入的按键（带 INJECTED 标志且 dwExtraInfo 为自注入标记）全部放行，
            // 不触碰 Alt-hold 状态机。
            if ((kb.flags & LLKHF_INJECTED) != 0 &&
                kb.dwExtraInfo == NativeMethods.SelfInjectedKeyExtraInfo)
                return CallNextHookEx(_kbHook, nCode, wParam, lParam);

            // While Alt is held, keys arrive as WM_SYSKEY* messages, so both message families are
            // accepted.
            int msg = wParam.ToInt32();
            bool isDown = msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN;
            bool isUp = msg == WM_KEYUP || msg == WM_SYSKEYUP;

            int vk = (int)kb.vkCode;

            // Alt itself is never swallowed: it only updates the state machine, so other
            // applications still see Alt normally.
            if (vk is VK_LMENU or VK_RMENU or NativeMethods.VK_MENU)
            {
                if (isDown) HandleAltDown();
                else if (isUp) HandleAltUp();
                return CallNextHookEx(_kbHook, nCode, wParam, lParam);
            }

            // Alt 可能先于钩子安装按下；LLKHF_ALTDOWN 与 GetAsyncKeyState 都兜底
            bool altNow = (kb.flags & LLKHF_ALTDOWN) != 0 || IsKeyDownAsync(NativeMethods.VK_MENU);
            if (_altPressed && !altNow)
            {
                // Alt 的抬起事件可能被漏掉；Alt 已不再按住时复位状态，避免状态机卡住
                _altPressed = false;
                if (!IsSwitcherOpen)
                    UnhookMouse();
            }
            else if (!_altPressed && altNow)
            {
                // Alt is down but its press was never seen, so the press is adopted and wheel
                // capture starts.
                _altPressed = true;
                EnsureMouseHook();
            }

            // Only plain Alt+Tab or Alt+Shift+Tab is taken; combinations with Ctrl or Win pass to
            // the system. Returning 1 swallows the Tab, which keeps the system switcher from
            // opening.
            if (isDown && vk == VK_TAB && _altPressed && !IsKeyDownAsync(VK_CONTROL) &&
                !IsKeyDownAsync(VK_LWIN) && !IsKeyDownAsync(VK_RWIN))
            {
                _switcherSessionActive = true;
                EnsureMouseHook();

                int dir = IsKeyDownAsync(VK_SHIFT) ? -1 : 1;
                _ = _dispatcher.BeginInvoke(WpfDispatcherPriority.Send, new Action(() => TabPressed?.Invoke(dir)));
                return 1;
            }

            // While the switcher is open, only these four keys are swallowed; every other key
            // falls through to the next hook.
            if (isDown && IsSwitcherOpen)
            {
                switch (vk)
                {
                    case VK_LEFT:
                        _ = _dispatcher.BeginInvoke(WpfDispatcherPriority.Send, new Action(() => StepRequested?.Invoke(-1)));
                        return 1;
                    case VK_RIGHT:
                        _ = _dispatcher.BeginInvoke(WpfDispatcherPriority.Send, new Action(() => StepRequested?.Invoke(1)));
                        return 1;
                    // The session is cleared and the mouse hook dropped before the cancel is
                    // posted, so the later Alt release does not count this session.
                    case VK_ESCAPE:
                    {
                        _switcherSessionActive = false;
                        UnhookMouse();
                        _ = _dispatcher.BeginInvoke(WpfDispatcherPriority.Send, new Action(() => CancelRequested?.Invoke()));
                        return 1;
                    }
                    case VK_RETURN:
                    {
                        _switcherSessionActive = false;
                        UnhookMouse();
                        _ = _dispatcher.BeginInvoke(WpfDispatcherPriority.Send, new Action(() => CommitRequested?.Invoke()));
                        return 1;
                    }
                }
            }
            return CallNextHookEx(_kbHook, nCode, wParam, lParam);
        }

        private nint MouseHookCallback(int nCode, nint wParam, nint lParam)
        {
            if (nCode < 0 || lParam == nint.Zero || !_enabled || _disposed)
                return CallNextHookEx(_mouseHook, nCode, wParam, lParam);

            int msg = wParam.ToInt32();
            switch (msg)
            {
                case NativeMethods.WM_MOUSEWHEEL or NativeMethods.WM_MOUSEHWHEEL:
                {
                    // The wheel passes through untouched unless Alt is held or the switcher is
                    // open. With Alt held, Ctrl or Win combinations are also left to the system.
                    if (!_altPressed && !IsSwitcherOpen)
                        return CallNextHookEx(_mouseHook, nCode, wParam, lParam);

                    if (_altPressed)
                    {
                        bool ctrl = IsKeyDownAsync(VK_CONTROL);
                        bool wk = IsKeyDownAsync(VK_LWIN) || IsKeyDownAsync(VK_RWIN);
                        if (ctrl || wk)
                            return CallNextHookEx(_mouseHook, nCode, wParam, lParam);
                    }

                    var ms = Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(lParam);
                    // The high word of mouseData is the signed delta. Example: 0x00780000 gives
                    // 120, and 0xFF880000 gives -120; a zero delta is passed through.
                    short delta = (short)((ms.mouseData >> 16) & 0xFFFF);
                    if (delta == 0)
                        return CallNextHookEx(_mouseHook, nCode, wParam, lParam);

                    // A wheel turn with Alt held starts a session, so releasing Alt then commits
                    // just as after Alt+Tab.
                    if (_altPressed)
                    {
                        _switcherSessionActive = true;
                    }

                    bool isHorizontal = msg == NativeMethods.WM_MOUSEHWHEEL;
                    _ = _dispatcher.BeginInvoke(WpfDispatcherPriority.Send, new Action(() => WheelScrolled?.Invoke(delta, isHorizontal)));
                    // Returning 1 swallows the wheel message, so the window under the cursor does
                    // not scroll.
                    return 1;
                }
            }
            return CallNextHookEx(_mouseHook, nCode, wParam, lParam);
        }

        /// <summary>
        /// Resets the session when the UI closes. The mouse hook is kept while Alt is still held,
        /// so a further wheel turn can start a new session.
        /// </summary>
        public void EndSession()
        {
            _switcherSessionActive = false;
            IsSwitcherOpen = false;
            if (!_altPressed)
                UnhookMouse();
        }

        /// <summary>
        /// Static, and uses only the shared MRU data. It walks top-level windows with EnumWindows,
        /// whose order supplies the Z tiebreaker, and drops unsuitable ones. It returns an empty
        /// list with start index -1 when nothing qualifies.
        /// </summary>
        public static (List<Models.WindowSwitcherItem> Items, int StartIndex) EnumerateSwitchableWindows(double basePreviewHeight)
        {
            uint selfPid = (uint)System.Environment.ProcessId;
            nint activeFg = NativeMethods.GetForegroundWindow();
            // Recorded first so the current foreground window has an up-to-date tick.
            if (activeFg != nint.Zero) RecordForeground(activeFg);

            var collected = new List<(Models.WindowSwitcherItem Item, long Mru, int Z)>(16);
            int zIndex = 0;

            NativeMethods.EnumWindows((h, _) =>
            {
                try
                {
                    if (!NativeMethods.IsWindowVisible(h)) return true;

                    var cls = new StringBuilder(128);
                    NativeMethods.GetClassName(h, cls, 128);
                    if (RunningAppsService.ExcludedClasses.Contains(cls.ToString())) return true;

                    int ex = NativeMethods.GetWindowLong(h, NativeMethods.GWL_EXSTYLE);
                    if ((ex & NativeMethods.WS_EX_TOOLWINDOW) != 0) return true;
                    if ((ex & NativeMethods.WS_EX_NOACTIVATE) != 0) return true;

                    // Attribute 14 is DWMWA_CLOAKED, as named inline. A window is skipped only if
                    // the query succeeds and reports a nonzero value.
                    if (NativeMethods.DwmGetWindowAttribute(h, 14 /* DWMWA_CLOAKED */, out int cloaked, 4) == 0 && cloaked != 0)
                        return true;

                    NativeMethods.GetWindowThreadProcessId(h, out uint pid);
                    // Windows with no process id and this process's own windows are excluded.
                    if (pid == 0 || pid == selfPid) return true;

                    var titleSb = new StringBuilder(512);
                    NativeMethods.GetWindowText(h, titleSb, 512);
                    string title = titleSb.ToString();

                    // Both branches drop untitled windows. ApplicationFrameWindow differs only in
                    // being exempt from the size check below.
                    if (cls.ToString() == "ApplicationFrameWindow")
                    {
                        if (title.Length == 0) return true;
                    }
                    else if (title.Length == 0) return true;

                    bool isMinimized = NativeMethods.IsIconic(h);
                    // Visible windows smaller than 120×80 are dropped unless they are
                    // ApplicationFrameWindow; minimized windows skip the size check.
                    if (!isMinimized && NativeMethods.GetWindowRect(h, out var rc))
                    {
                        if (rc.Width < 120 || rc.Height < 80)
                        {
                            if (cls.ToString() != "ApplicationFrameWindow") return true;
                        }
                    }

                    double aspect = WindowThumbnailService.GetWindowAspectRatio(h);
                    var (cardWidth, cardHeight, previewHeight) =
                        WindowSwitcherLayoutPolicy.ComputeCardDimensions(basePreviewHeight, aspect, 1);

                    // Without an executable path, the app name falls back to the window title and
                    // the icon to the window's own icon or the fallback icon.
                    string? exePath = RunningAppsService.GetProcessExePath(pid);
                    string appName = !string.IsNullOrEmpty(exePath)
                        ? Path.GetFileNameWithoutExtension(exePath)
                        : title;

                    WpfImageSource? icon = !string.IsNullOrEmpty(exePath)
                        ? IconService.GetIconSource(exePath)
                        : null;
                    icon ??= IconService.GetIconForWindow(h) ?? IconService.GetFallbackAppIcon();

                    // The foreground window gets long.MaxValue so it sorts first. Never-recorded
                    // windows get 0 and sort last, with ties ordered by Z position.
                    long mru = h == activeFg ? long.MaxValue :
                        (_mruTicks.TryGetValue(h, out long t) ? t : 0);

                    var item = new Models.WindowSwitcherItem
                    {
                        Hwnd = h,
                        Pid = pid,
                        Title = title,
                        AppName = appName,
                        Icon = icon,
                        IsMinimized = isMinimized,
                        AspectRatio = WindowSwitcherLayoutPolicy.ClampAspect(aspect),
                        CardWidth = cardWidth,
                        CardHeight = cardHeight,
                        PreviewHeight = previewHeight,
                        Thumbnail = WindowThumbnailService.PeekCached(h),
                    };
                    collected.Add((item, mru, zIndex++));
                }
                catch {}
                return true;
            }, nint.Zero);

            if (collected.Count == 0)
                return (new List<Models.WindowSwitcherItem>(), -1);

            // Cards are sorted by MRU descending then Z ascending before being handed to
            // ArrangeCenterOutward, whose result supplies both the final order and the start
            // index.
            var (items, startIndex) = WindowSwitcherLayoutPolicy.ArrangeCenterOutward(
                collected
                    .OrderByDescending(x => x.Mru)
                    .ThenBy(x => x.Z)
                    .Select(x => x.Item)
                    .ToList());

            var centers = WindowSwitcherLayoutPolicy.ComputeCardCenters(
                items.Select(i => i.CardWidth).ToArray(),
                24);

            // Each item is copied into a new instance that adds its horizontal placement. Example:
            // width 200 and center 500 give TrackLeft 400.
            var laid = new List<Models.WindowSwitcherItem>(items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                var c = items[i];
                double cx = centers[i];
                laid.Add(new Models.WindowSwitcherItem
                {
                    Hwnd = c.Hwnd, Pid = c.Pid, Title = c.Title, AppName = c.AppName,
                    Icon = c.Icon, IsMinimized = c.IsMinimized, AspectRatio = c.AspectRatio,
                    CardWidth = c.CardWidth, CardHeight = c.CardHeight, PreviewHeight = c.PreviewHeight,
                    TrackLeft = cx - c.CardWidth * 0.5, CenterX = cx,
                    Thumbnail = c.Thumbnail,
                });
            }

            return (laid, startIndex);
        }

        /// <summary>
        /// Idempotent. `_disposed` is set first so any callback or queued ApplyEnabledState becomes
        /// a no-op; hooks are removed on the calling thread.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            UninstallAllHooks();
        }
    }
}
