/*
 * Sends previous, next, play and pause commands to a media player as input-level fallbacks.
 * Dispatch normalizes the action text, maps it to a media virtual key, and injects a key press and
 * release through SendInput. Only when SendInput inserts fewer events than built, and the active
 * source is the music client or blank, does it post WM_HOTKEY to that client's top-level window.
 * That client is matched by process name cloudmusic or orpheusbrowserhost, and its hotkey ids are
 * looked up by name in the global atom table. Window scoring and input construction are pure
 * methods separated from the Win32 calls that feed and use them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using SydaFen.Services.Win32;

namespace SydaFen.Services.Lyrics;

/// <summary>
/// One enumerated window's facts as gathered by FindBestNetEaseWindow; SelectBestNetEaseWindow
/// scores these without calling Win32.
/// </summary>
internal sealed record NetEaseWindowCandidate(
    IntPtr Hwnd,
    string ProcessName,
    string ClassName,
    string Title,
    bool IsVisible,
    IntPtr ParentHwnd);

internal static class FallbackMediaController
{
    internal const byte VkMediaNextTrack = 0xB0;
    internal const byte VkMediaPrevTrack = 0xB1;
    internal const byte VkMediaPlayPause = 0xB3;

    /// <summary>
    /// 网易云音乐的全局热键 atom 名，按尝试顺序排列。
    /// </summary>
    private static readonly string[] NetEasePrevAtoms = { "prev_1_global", "prev_global" };
    private static readonly string[] NetEasePlayPauseAtoms = { "play_pause_3_global", "play_pause_global" };
    private static readonly string[] NetEaseNextAtoms = { "next_1_global", "next_global" };
    /// <summary>
    /// Posted by TrySendNetEaseHotKeyMessage with the atom id as wParam and key plus modifiers as
    /// lParam.
    /// </summary>
    internal const uint WmHotKey = 0x0312;

    /// <summary>
    /// 归一化操作名：trim + lower 合并大小写/前后空格变体。无法识别返回空串。
    /// 接受的形式：previous/prev/next/play/pause/playpause/toggle。
    /// </summary>
    internal static string NormalizeAction(string action)
    {
        // Null becomes empty, so null, whitespace and unknown words all return the empty string
        // that callers treat as rejection. Example: " Toggle " trims and lowers to "toggle", which
        // maps to "playpause".
        return (action ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "previous" or "prev" => "previous",
            "next" => "next",
            "play" => "play",
            "pause" => "pause",
            "playpause" or "toggle" => "playpause",
            _ => string.Empty
        };
    }

    /// <summary>
    /// 把操作名映射为 VK_MEDIA_* 虚拟键码。
    /// 无法识别的操作，或未播放状态下的 pause，返回 false。
    /// </summary>
    internal static bool TryMapMediaVirtualKey(string action, bool isCurrentlyPlaying, out byte vk)
    {
        vk = 0;
        // Both "play" and "playpause" map to the toggle key regardless of isCurrentlyPlaying; only
        // "pause" consults that flag.
        switch (NormalizeAction(action))
        {
            case "previous":
                vk = VkMediaPrevTrack;
                return true;
            case "next":
                vk = VkMediaNextTrack;
                return true;
            case "play":
            case "playpause":
                vk = VkMediaPlayPause;
                return true;
            case "pause":
                // 未播放时 pause 为无操作：盲目发 VkMediaPlayPause 会反而恢复播放。
                if (!isCurrentlyPlaying) return false;
                vk = VkMediaPlayPause;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// 把操作名映射为网易云音乐的全局热键 atom 名列表，同时给出对应的媒体虚拟键。
    /// </summary>
    internal static bool TryMapNetEaseHotKeyAtoms(string action, bool isCurrentlyPlaying, out string[] atomNames, out byte vk)
    {
        atomNames = Array.Empty<string>();
        // Running the full key mapping first means the pause-while-stopped rule also blocks the
        // hotkey path. Normalizing again below is harmless because normalized names map to
        // themselves.
        if (!TryMapMediaVirtualKey(action, isCurrentlyPlaying, out vk)) return false;

        atomNames = NormalizeAction(action) switch
        {
            "previous" => NetEasePrevAtoms,
            "next" => NetEaseNextAtoms,
            "play" or "playpause" or "pause" => NetEasePlayPauseAtoms,
            _ => Array.Empty<string>()
        };

        // Every action that passes the key mapping hits a non-empty table here, so this is true
        // whenever the mapping above succeeded.
        return atomNames.Length > 0;
    }

    /// <summary>
    /// 在候选窗口中挑选最佳的网易云音乐窗口：
    /// 只考虑顶层窗口（parent == 0）、进程为 cloudmusic/orpheusbrowserhost 且类名为 OrpheusBrowserHost 的窗口，基础分 2000。
    /// 标题含「 - 」分隔 +600；否则含「网易云音乐」+400；其他非空标题 +100。
    /// 可见窗口再 +200。
    /// </summary>
    internal static IntPtr SelectBestNetEaseWindow(IEnumerable<NetEaseWindowCandidate> candidates)
    {
        var bestHwnd = IntPtr.Zero;
        // Any accepted candidate beats the int.MinValue start, and the strict comparison below
        // keeps the earliest of equally scored windows.
        var bestScore = int.MinValue;
        foreach (var c in candidates)
        {
            if (c.Hwnd == IntPtr.Zero) continue;
            if (c.ParentHwnd != IntPtr.Zero) continue;
            if (!c.ProcessName.Equals("cloudmusic", StringComparison.OrdinalIgnoreCase) &&
                !c.ProcessName.Equals("orpheusbrowserhost", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!c.ClassName.Equals("OrpheusBrowserHost", StringComparison.OrdinalIgnoreCase))
                continue;

            // Example: a visible window titled "Song - Artist" scores 2000+600+200 = 2800, while a
            // hidden one with an empty title scores 2000.
            var score = 2000;
            if (!string.IsNullOrWhiteSpace(c.Title))
            {
                // The else-if chain applies at most one title bonus; the separator check is
                // ordinal on space-hyphen-space.
                if (c.Title.Contains(" - ", StringComparison.Ordinal)) score += 600;
                else if (c.Title.Contains("网易云音乐", StringComparison.OrdinalIgnoreCase)) score += 400;
                else score += 100;
            }

            if (c.IsVisible) score += 200;

            if (score > bestScore)
            {
                bestScore = score;
                bestHwnd = c.Hwnd;
            }
        }

        // IntPtr.Zero when no candidate passes the filters, including when the sequence is empty.
        return bestHwnd;
    }

    /// <summary>
    /// 构建媒体键按下/抬起的 INPUT 数组（拆分以便单测不真正 SendInput）。
    /// <paramref name="mapVirtualKey"/> 单测可注入桩。生产路径默认调
    /// <see cref="NativeMethods.MapVirtualKey"/>。
    /// </summary>
    internal static NativeMethods.INPUT[] BuildExtendedKeyInputs(
        byte vk,
        Func<uint, uint, uint>? mapVirtualKey = null)
    {
        // 默认 lambda 显式表达「生产走 P/Invoke 真值」语义。
        Func<uint, uint, uint> map = mapVirtualKey
            ?? ((uint code, uint mapType) => NativeMethods.MapVirtualKey(code, mapType));
        // Tests supply the mapper. The ushort cast below keeps only the low 16 bits of the
        // returned scan code.
        var scan = map(vk, NativeMethods.MAPVK_VK_TO_VSC);
        return new[]
        {
                new NativeMethods.INPUT
                {
                    // Two events, key down then key up with KEYEVENTF_KEYUP, both flagged
                    // extended. Dispatch compares SendInput's return against this count of 2.
                    type = NativeMethods.INPUT_KEYBOARD,
                    U = new NativeMethods.INPUTUNION
                    {
                        ki = new NativeMethods.KEYBDINPUT
                        {
                            wVk = vk,
                            wScan = (ushort)scan,
                            dwFlags = NativeMethods.KEYEVENTF_EXTENDEDKEY,
                            time = 0,
                            dwExtraInfo = UIntPtr.Zero,
                        },
                    },
                },
                new NativeMethods.INPUT
                {
                    type = NativeMethods.INPUT_KEYBOARD,
                    U = new NativeMethods.INPUTUNION
                    {
                        ki = new NativeMethods.KEYBDINPUT
                        {
                            wVk = vk,
                            wScan = (ushort)scan,
                            dwFlags = NativeMethods.KEYEVENTF_KEYUP | NativeMethods.KEYEVENTF_EXTENDEDKEY,
                            time = 0,
                            dwExtraInfo = UIntPtr.Zero,
                        },
                    },
                },
            };
    }

    /// <summary>
    /// 发送媒体控制操作：优先用 SendInput 模拟媒体键按下/抬起；
    /// SendInput 未全部成功且来源为网易云音乐或未知时，改向网易云音乐窗口直发全局热键消息。
    /// </summary>
    internal static bool Dispatch(
        string action,
        string? activeSource = null,
        bool isCurrentlyPlaying = false)
    {
        var normalized = NormalizeAction(action);
        // An empty result covers null, blank and unrecognized actions.
        if (normalized.Length == 0) return false;

        // Returns false for "pause" while not playing, before anything is sent.
        if (!TryMapMediaVirtualKey(normalized, isCurrentlyPlaying, out var vkFn))
            return false;

        // 第一通道：SendInput 媒体键 down/up
        var inputs = BuildExtendedKeyInputs(vkFn);
        // SendInput returns how many events it inserted. A partial count such as 1 of 2 still goes
        // to the fallback, even though the key-down may already have been delivered.
        var sent = NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeMethods.INPUT>());
        if (sent == inputs.Length) return true;

        // 降级通道：SendInput 失败时，网易云音乐或未知来源改发全局热键消息
        var isNetEaseClient = DesktopLyricsService.IsNetEaseSource(activeSource)
            || string.IsNullOrWhiteSpace(activeSource);
        // A named source that is not the music client gets false after a SendInput shortfall.
        if (isNetEaseClient && TrySendNetEaseHotKeyMessage(normalized, isCurrentlyPlaying, vkFn))
            return true;

        return false;
    }

    /// <summary>
    /// 降级通道：向网易云音乐窗口直发 WM_HOTKEY 消息（仅在 SendInput 失败时使用）。
    /// 依次尝试各 atom，首个投递成功即返回 true。
    /// </summary>
    private static bool TrySendNetEaseHotKeyMessage(string normalizedAction, bool isCurrentlyPlaying, byte vk)
    {
        if (!TryMapNetEaseHotKeyAtoms(normalizedAction, isCurrentlyPlaying, out var atomNames, out _))
            return false;

        // The lookup runs only after atoms are known, so each fallback performs a full window
        // enumeration.
        var hwnd = FindBestNetEaseWindow();
        if (hwnd == IntPtr.Zero)
            return false;

        foreach (var atomName in atomNames)
        {
            var atom = NativeMethods.GlobalFindAtomW(atomName);
            // A zero atom means the name is absent from the global atom table, so the next name in
            // the ordered list is tried.
            if (atom == 0) continue;

            // lParam = (vk << 16) | mods
            // 纯 *_global atom：mods = MOD_ALT | MOD_CONTROL，vk 为 ←(0x25) / →(0x27) / P(0x50)；
            // 带 _1_ / _3_ 的 atom：mods = 0，vk 为媒体虚拟键。
            const uint MOD_ALT = 0x01;
            const uint MOD_CONTROL = 0x02;
            // Example: "prev_global" is plain and gets Ctrl+Alt+Left, whereas "prev_1_global" is
            // not and carries the media key itself.
            var isPlainGlobal = atomName.EndsWith("_global", StringComparison.Ordinal)
                && !atomName.Contains("_1_", StringComparison.Ordinal)
                && !atomName.Contains("_3_", StringComparison.Ordinal);
            var mods = isPlainGlobal ? MOD_ALT | MOD_CONTROL : 0u;

            var keyVk = isPlainGlobal
                ? normalizedAction switch
                {
                    "previous" => (byte)0x25,
                    "next" => (byte)0x27,
                    _ => (byte)0x50,
                }
                : vk;

            // Example: plain "next_global" gives (0x27 << 16) | 0x03 = 0x00270003.
            var lParam = new IntPtr((keyVk << 16) | (int)mods);
            // Success only means the message was queued, not that the player acted on it; a false
            // return moves on to the next atom.
            if (NativeMethods.PostMessage(hwnd, WmHotKey, new IntPtr(atom), lParam))
                return true;
        }

        return false;
    }

    /// <summary>
    /// 扫描所有顶层窗口，按 <see cref="SelectBestNetEaseWindow"/> 优先级挑选最佳候选。
    /// 过滤：进程 cloudmusic/orpheusbrowserhost + 类名 OrpheusBrowserHost。
    /// </summary>
    internal static IntPtr FindBestNetEaseWindow()
    {
        var candidates = new List<NetEaseWindowCandidate>();
        // Process names are cached per pid for this scan only, because several windows can share
        // one process.
        var pidCache = new Dictionary<uint, string>();

        try
        {
            NativeMethods.EnumWindows((hwnd, _) =>
            {
                try
                {
                    NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
                    // Returning true continues enumeration, and every path in this callback
                    // returns true, so one window never stops the scan.
                    if (pid == 0) return true;
                    if (!pidCache.TryGetValue(pid, out var pn))
                    {
                        pn = TryGetProcessName(pid);
                        pidCache[pid] = pn;
                    }
                    if (!pn.Equals("cloudmusic", StringComparison.OrdinalIgnoreCase) &&
                        !pn.Equals("orpheusbrowserhost", StringComparison.OrdinalIgnoreCase))
                        return true;

                    var cls = new StringBuilder(128);
                    // The class buffer holds 128 characters and the title buffer 256; longer text
                    // is cut off, which affects only the title scoring.
                    NativeMethods.GetClassName(hwnd, cls, cls.Capacity);
                    var cn = cls.ToString();
                    if (!cn.Equals("OrpheusBrowserHost", StringComparison.OrdinalIgnoreCase))
                        return true;

                    var title = new StringBuilder(256);
                    NativeMethods.GetWindowText(hwnd, title, title.Capacity);

                    candidates.Add(new NetEaseWindowCandidate(
                        Hwnd: hwnd,
                        ProcessName: pn,
                        ClassName: cn,
                        Title: title.ToString().Trim(),
                        IsVisible: NativeMethods.IsWindowVisible(hwnd),
                        ParentHwnd: NativeMethods.GetParent(hwnd)));
                }
                catch
                {
                    // 单窗口枚举失败跳过
                }
                return true;
            }, IntPtr.Zero);
        }
        catch
        {
            // EnumWindows 异常时按已收集的候选继续
        }

        // Candidates collected before an exception are still scored.
        return SelectBestNetEaseWindow(candidates);
    }

    private static string TryGetProcessName(uint pid)
    {
        try
        {
            using var p = Process.GetProcessById((int)pid);
            return p.ProcessName;
        }
        catch
        {
            // An empty name fails both process-name checks, so windows of an exited or
            // inaccessible process are skipped.
            return string.Empty;
        }
    }
}
