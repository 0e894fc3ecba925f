/*
 * Registers up to four global hotkeys (snip, pin, pomodoro toggle and pomodoro mini window) on a
 * zero-size window that is never shown, and turns its WM_HOTKEY messages into events. Bind stores
 * the settings and re-registers every id from scratch. Suspend and Resume share a counter, so key
 * recording can drop all registrations and restore them from the last bound settings once every
 * Suspend has been matched. Format and KeyName render a modifier mask and virtual key as readable
 * text for settings and failure messages. Dispose releases the registrations before the window is
 * destroyed.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace SydaFen.Services;

/// <summary>
/// 进程内热键（Win32 RegisterHotKey）。
/// 注意：截图用的是设置里独立的 <see cref="SydaFen.Models.AppSettings.SnipHotkey*"/>，
/// 绝不与 <see cref="SydaFen.Models.AppSettings.Modifiers"/>（程序坞显示热键）共用。
/// </summary>
internal sealed class HotkeyService : IDisposable
{
    /// <summary>
    /// These ids are passed to RegisterHotKey and come back in WM_HOTKEY's wParam, where WndProc
    /// matches on them, so each must stay distinct within this window.
    /// </summary>
    public const int IdSnip = 0x51A0;
    public const int IdPin = 0x51A1;
    public const int IdPomodoroToggle = 0x51A2;
    public const int IdPomodoroMini = 0x51A3;

    // Win32 修饰键
    public const uint ModAlt = 0x0001;
    public const uint ModControl = 0x0002;
    public const uint ModShift = 0x0004;
    public const uint ModWin = 0x0008;
    /// <summary>
    /// This flag is OR-ed into every registration so that holding a combination down fires once
    /// instead of repeating.
    /// </summary>
    private const uint ModNoRepeat = 0x4000;

    private const int WM_HOTKEY = 0x0312;

    /// <summary>最近一次注册的结果提示（被占用时为非空）。</summary>
    public string LastStatus { get; private set; } = string.Empty;

    /// <summary>
    /// This window's handle owns every registration, and its hook receives the WM_HOTKEY messages.
    /// </summary>
    private readonly HwndSource _source;
    /// <summary>
    /// Holds the last settings passed to Bind, so that Resume can register them again after a
    /// suspension.
    /// </summary>
    private SydaFen.Models.AppSettings? _bound;
    /// <summary>
    /// Counts nested Suspend calls; hotkeys are registered only while it is zero.
    /// </summary>
    private int _suspendCount;

    /// <summary>
    /// These events are raised from WndProc on the thread that created the window.
    /// </summary>
    public event Action? SnipRequested;
    public event Action? PinRequested;
    public event Action? PomodoroToggleRequested;
    public event Action? PomodoroMiniRequested;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    public HotkeyService()
    {
        // 仅消息窗口：尺寸为 0、不显示。
        var p = new HwndSourceParameters("FenriNor.Hotkeys")
        {
            Width = 0,
            Height = 0,
            PositionX = 0,
            PositionY = 0,
            WindowStyle = unchecked((int)0x80000000u) // WS_POPUP
        };
        _source = new HwndSource(p);
        _source.AddHook(WndProc);
    }

    /// <summary>按当前设置绑定截图与贴图热键；显式清除时注销已有热键。</summary>
    public void Bind(SydaFen.Models.AppSettings s)
    {
        // The settings are stored before the suspend check, so settings changed while suspended
        // are the ones Resume applies.
        _bound = s;
        if (_suspendCount > 0)
        {
            return; // 录制快捷键时暂停全局热键，保存后再恢复。
        }

        // All four ids are released first so that a changed or cleared combination never leaves
        // the old one registered; a key of 0 then simply skips its registration.
        Unregister(IdSnip);
        Unregister(IdPin);
        Unregister(IdPomodoroToggle);
        Unregister(IdPomodoroMini);

        // Each failed registration adds one message. For example, if snip and pin both fail,
        // LastStatus becomes the two messages joined by "；" and that text is also logged.
        var failures = new System.Collections.Generic.List<string>(4);
        if (s.SnipHotkeyKey != 0 && !RegisterHotKey(_source.Handle, IdSnip, s.SnipHotkeyModifiers | ModNoRepeat, s.SnipHotkeyKey))
        {
            failures.Add("截图热键 " + Format(s.SnipHotkeyModifiers, s.SnipHotkeyKey) + " 被其他程序占用");
        }

        if (s.PinHotkeyKey != 0 && !RegisterHotKey(_source.Handle, IdPin, s.PinHotkeyModifiers | ModNoRepeat, s.PinHotkeyKey))
        {
            failures.Add("贴图热键 " + Format(s.PinHotkeyModifiers, s.PinHotkeyKey) + " 被其他程序占用");
        }

        if (s.PomodoroToggleHotkeyKey != 0 && !RegisterHotKey(_source.Handle, IdPomodoroToggle, s.PomodoroToggleHotkeyModifiers | ModNoRepeat, s.PomodoroToggleHotkeyKey))
        {
            failures.Add("番茄热键 " + Format(s.PomodoroToggleHotkeyModifiers, s.PomodoroToggleHotkeyKey) + " 被其他程序占用");
        }

        if (s.PomodoroMiniHotkeyKey != 0 && !RegisterHotKey(_source.Handle, IdPomodoroMini, s.PomodoroMiniHotkeyModifiers | ModNoRepeat, s.PomodoroMiniHotkeyKey))
        {
            failures.Add("番茄迷你窗热键 " + Format(s.PomodoroMiniHotkeyModifiers, s.PomodoroMiniHotkeyKey) + " 被其他程序占用");
        }

        // LastStatus is reset to empty when every registration succeeds, so callers can test it
        // for emptiness.
        LastStatus = failures.Count == 0 ? string.Empty : string.Join("；", failures);
        if (failures.Count > 0)
        {
            App.Log("热键注册失败: " + LastStatus);
        }
    }

    public void Suspend()
    {
        // Because this is a counter, two Suspend calls need two Resume calls before the hotkeys
        // come back.
        _suspendCount++;
        Unregister(IdSnip);
        Unregister(IdPin);
        Unregister(IdPomodoroToggle);
        Unregister(IdPomodoroMini);
    }

    public void Resume()
    {
        // This guard keeps the counter from going below zero when Resume is called more often than
        // Suspend.
        if (_suspendCount > 0)
        {
            _suspendCount--;
        }

        // Nothing is registered again if Bind was never called.
        if (_suspendCount == 0 && _bound is not null)
        {
            Bind(_bound);
        }
    }

    private void Unregister(int id)
    {
        try
        {
            // The return value is ignored, so releasing an id that is not currently registered has
            // no effect here.
            UnregisterHotKey(_source.Handle, id);
        }
        catch
        {
        }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY)
        {
            // Any WM_HOTKEY on this window is marked handled, including ids that none of the
            // branches below match.
            handled = true;
            int id = wParam.ToInt32();
            if (id == IdSnip)
            {
                SnipRequested?.Invoke();
            }
            else if (id == IdPin)
            {
                PinRequested?.Invoke();
            }
            else if (id == IdPomodoroToggle)
            {
                PomodoroToggleRequested?.Invoke();
            }
            else if (id == IdPomodoroMini)
            {
                PomodoroMiniRequested?.Invoke();
            }
        }

        return IntPtr.Zero;
    }

    public static string Format(uint modifiers, uint vk)
    {
        if (vk == 0)
        {
            return "未设置";
        }

        // Modifiers are always emitted in the order Ctrl, Alt, Shift, Win. For example, modifiers
        // 0x0006 (Control|Shift) with vk 0x41 give "Ctrl+Shift+A".
        var parts = new System.Collections.Generic.List<string>(5);
        if ((modifiers & ModControl) != 0)
        {
            parts.Add("Ctrl");
        }

        if ((modifiers & ModAlt) != 0)
        {
            parts.Add("Alt");
        }

        if ((modifiers & ModShift) != 0)
        {
            parts.Add("Shift");
        }

        if ((modifiers & ModWin) != 0)
        {
            parts.Add("Win");
        }

        parts.Add(KeyName(vk));

        return string.Join("+", parts);
    }

    /// <summary>VK 对应的按键名（主键盘数字键去掉 WPF 的 D 前缀，符号键与方向键显示为字符）。</summary>
    public static string KeyName(uint vk)
    {
        // Converts the Win32 virtual key to a WPF Key, so that enum ranges and enum names can be
        // used below.
        var key = KeyInterop.KeyFromVirtualKey((int)vk);

        if (key >= Key.F1 && key <= Key.F24)
        {
            return key.ToString();
        }

        // D0-D9 主键盘数字键：WPF 枚举名是 D0..D9，用户看到的是“数字 0..9”。
        if (key >= Key.D0 && key <= Key.D9)
        {
            // The offset from Key.D0 turns, for example, Key.D7 into '0' + 7, which is "7".
            return ((char)('0' + (key - Key.D0))).ToString();
        }

        if (key >= Key.A && key <= Key.Z)
        {
            return key.ToString();
        }

        // Symbol and arrow keys map to characters. A vk with no WPF key is printed in hex with at
        // least two digits, so a value of 7 gives "0x07".
        return key switch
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

            // Key.None：无法映射的 VK，显示成 VK 便于排查。
            Key.None => $"0x{vk:X2}",

            // 其他按键名：Home / End / Back / Oem* 等，直接用 WPF 名称。
            _ => key.ToString()
        };
    }

    public void Dispose()
    {
        // Registrations are released while the handle is still valid, before the hook is removed
        // and the window is destroyed.
        Unregister(IdSnip);
        Unregister(IdPin);
        Unregister(IdPomodoroToggle);
        Unregister(IdPomodoroMini);
        _source.RemoveHook(WndProc);
        _source.Dispose();
    }
}
