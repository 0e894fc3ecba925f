/*
 * Gathers the Win32 window, input and DWM calls the stage manager uses, with helpers built on
 * them. Monitors are identified by DisplayScreen device names, and TryGetMonitorWorkArea turns
 * such a key back into a work area. The desktop tests resolve a point to its root window and
 * compare it with the shell window and the desktop window classes. IsValidStageWindow runs cheap
 * style and visibility tests before it looks up the process name and checks the blacklist.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using SydaFen.Services.Win32;

namespace SydaFen.Services.StageManager;

/// <summary>
/// The Win32 calls the stage manager makes: window state and placement, monitor keys and work
/// areas (keys are DisplayScreen device names), the desktop background test and the filter that
/// decides which top-level windows take part in stage groups.
/// </summary>
internal static class StageWindowInterop
{
    public const int SW_MAXIMIZE = 3;
    public const int SW_SHOWMINNOACTIVE = 7;
    public const int SW_RESTORE = 9;
    /// <summary>
    /// Passed as the insertAfter handle of SetWindowPos after a cast to nint.
    /// </summary>
    public const int HWND_TOPMOST = -1;
    /// <summary>
    /// The SWP_ values are bit flags and are OR-ed together into the flags argument of
    /// SetWindowPos.
    /// </summary>
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOZORDER = 0x0004;
    public const uint SWP_NOACTIVATE = 0x0010;
    /// <summary>Moves and raises a window without activating it (the z-order is not kept).</summary>
    public const uint SWP_NOZORDER_ALT = SWP_NOACTIVATE;

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_APPWINDOW = 0x00040000;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const uint GW_OWNER = 4;
    private const uint GA_ROOT = 2;
    private const int DWMWA_CLOAKED = 14;

    /// <summary>
    /// Sequential layout keeps the field order Win32 expects. Right and Bottom are exclusive edges,
    /// so Left 100 and Right 900 give a Width of 800.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Returning false from the callback stops EnumWindows early.
    /// </summary>
    public delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);
    /// <summary>
    /// A key is down when the high bit of the result is set, that is, when the short is negative.
    /// </summary>
    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vKey);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool GetWindowRect(nint hwnd, out RECT rect);
    [DllImport("user32.dll")] public static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] public static extern bool IsZoomed(nint hwnd);
    [DllImport("user32.dll")] public static extern bool ShowWindow(nint hwnd, int cmd);
    /// <summary>
    /// Unlike ShowWindow, this posts the request to the window's thread, so a hung window does not
    /// block the caller.
    /// </summary>
    [DllImport("user32.dll")] public static extern bool ShowWindowAsync(nint hwnd, int cmd);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);
    /// <summary>
    /// SetLastError lets callers read the reason for a false return with Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] public static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(nint hwnd, int id);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint hwnd, uint cmd);
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll")] private static extern nint GetShellWindow();
    [DllImport("user32.dll")] private static extern nint WindowFromPoint(POINT point);
    [DllImport("user32.dll")] private static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextLength(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint hwnd, StringBuilder text, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint hwnd, StringBuilder name, int max);
    /// <summary>
    /// Returns an HRESULT; the out value means something only when the result is 0.
    /// </summary>
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attr, out int value, int size);

    public static string GetPrimaryMonitorKey() => DisplayScreen.PrimaryScreen.DeviceName;

    public static string GetMonitorKeyForPoint(int x, int y) => DisplayScreen.FromPoint(x, y).DeviceName;

    public static string GetMonitorKeyForWindow(nint hwnd) => DisplayScreen.FromHandle(hwnd).DeviceName;

    /// <summary>The work area (physical pixels) of the monitor with this key; "PRIMARY" names the primary one.</summary>
    public static bool TryGetMonitorWorkArea(string monitorKey, out RECT workArea)
    {
        // workArea stays default on every path that finds no matching screen.
        workArea = default;
        foreach (var screen in DisplayScreen.AllScreens)
        {
            // The key "PRIMARY" matches whichever screen is primary, in any letter case, alongside
            // a plain device-name match.
            var match = string.Equals(screen.DeviceName, monitorKey, StringComparison.OrdinalIgnoreCase)
                        || (screen.Primary && string.Equals(monitorKey, "PRIMARY", StringComparison.OrdinalIgnoreCase));
            if (!match) continue;
            var wa = screen.WorkingArea;
            workArea = new RECT { Left = wa.Left, Top = wa.Top, Right = wa.Right, Bottom = wa.Bottom };
            // The first matching screen decides the result; an empty work area returns false even
            // though workArea has been filled in.
            return workArea.Width > 0 && workArea.Height > 0;
        }
        return false;
    }

    public static string GetTitleSafe(nint hwnd)
    {
        try
        {
            var length = GetWindowTextLength(hwnd);
            if (length <= 0) return string.Empty;
            // The extra slot holds the terminating null; if the title grows between the two calls,
            // GetWindowText truncates it to fit.
            var text = new StringBuilder(length + 1);
            GetWindowText(hwnd, text, text.Capacity);
            return text.ToString();
        }
        catch
        {
            // Any failure of the interop calls gives an empty title instead of an exception.
            return string.Empty;
        }
    }

    private static string GetClassNameSafe(nint hwnd)
    {
        var name = new StringBuilder(256);
        // A zero return means failure and gives an empty name; a longer class name would be cut to
        // the buffer.
        return GetClassName(hwnd, name, name.Capacity) > 0 ? name.ToString() : string.Empty;
    }

    /// <summary>The desktop (Progman / WorkerW, the shell window) counts as the background.</summary>
    public static bool IsDesktopBackgroundWindow(nint hwnd)
    {
        // A zero handle is rejected before any Win32 call.
        if (hwnd == nint.Zero) return false;
        if (hwnd == GetShellWindow()) return true;
        var cls = GetClassNameSafe(hwnd);
        return cls is "Progman" or "WorkerW";
    }

    public static bool IsPointOnDesktopBackground(POINT point)
    {
        var hit = WindowFromPoint(point);
        if (hit == nint.Zero) return false;
        // WindowFromPoint can return a child window of the desktop, so its root ancestor is
        // tested; when GetAncestor fails, the hit window itself is used.
        var root = GetAncestor(hit, GA_ROOT);
        return IsDesktopBackgroundWindow(root != nint.Zero ? root : hit);
    }

    /// <summary>
    /// A stage window is a visible, uncloaked, titled, unowned app window of another process whose
    /// process is not on the blacklist (names compare ignoring case, with or without ".exe").
    /// </summary>
    public static bool IsValidStageWindow(nint hwnd, uint ownPid, IReadOnlySet<string> blacklist, out uint pid, out string processName)
    {
        pid = 0;
        processName = string.Empty;
        // Owned windows such as dialogs follow their owner, so only unowned windows can form stage
        // groups.
        if (!IsWindowVisible(hwnd) || GetWindow(hwnd, GW_OWNER) != nint.Zero) return false;

        var exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
        // WS_EX_APPWINDOW keeps a window even when it has the tool or no-activate style; otherwise
        // either style rejects it. 0x80 alone fails, 0x40080 passes.
        if ((exStyle & WS_EX_APPWINDOW) == 0 && (exStyle & (WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE)) != 0) return false;
        // Cloaked windows pass IsWindowVisible but are not shown; a failed DWM call does not
        // reject the window here.
        if (DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out var cloaked, sizeof(int)) == 0 && cloaked != 0) return false;
        if (GetWindowTextLength(hwnd) <= 0 || IsDesktopBackgroundWindow(hwnd)) return false;
        if (GetClassNameSafe(hwnd) is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd") return false;

        // The return value is ignored; on failure pid stays 0 and the next test rejects the
        // window.
        GetWindowThreadProcessId(hwnd, out pid);
        if (pid == 0 || pid == ownPid) return false;
        processName = ProcessNameCache.GetProcessName(pid, allowSlowFallback: true);
        if (string.IsNullOrEmpty(processName)) return false;
        // Both forms are looked up: a name "notepad" is rejected by a "notepad" or "notepad.exe"
        // entry. Letter case follows the comparer the set was built with.
        return !blacklist.Contains(processName) && !blacklist.Contains(processName + ".exe");
    }
}
