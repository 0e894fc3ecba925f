using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;

namespace SydaFen.Services.Win32;

/// <summary>
/// 管理平台窗口的扩展样式。
/// </summary>
internal static class WindowChromeService
{
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_FRAMECHANGED = 0x0020;

    /// <summary>
    /// 给 MainWindow 加上 WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW，
    /// 之后鼠标点击 Dock 不会抢走前台/焦点。
    /// 必须在窗口打开前调用（即 Loaded 之前）。
    /// </summary>
    public static void ApplyNoActivate(Window window)
    {
        // 标记 MainWindow 为 Dock 壳层，IME 检测会跳过前台窗口检测
        ImeActivationHelper.SetNoActivateShell(window, true);

        // Before the window has a handle there is nothing to style, and the call returns without
        // changes.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        var currentExStyle = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE);
        NativeMethods.SetWindowLong(
            hwnd,
            NativeMethods.GWL_EXSTYLE,
            currentExStyle | NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TOOLWINDOW);
    }

    /// <summary>
    /// 撤销 NOACTIVATE，让窗口在引导 / 教程这种需要正常输入法焦点的场景活跃起来。
    /// </summary>
    public static void ClearNoActivate(Window window)
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return;

        var currentExStyle = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE);
        // Returns early when the flag is already clear so no needless frame refresh is sent.
        if ((currentExStyle & NativeMethods.WS_EX_NOACTIVATE) == 0)
        {
            return;
        }
        // WS_EX_TOOLWINDOW is kept while clearing NOACTIVATE, so the window still stays off the
        // taskbar during onboarding.
        var newExStyle = (currentExStyle & ~NativeMethods.WS_EX_NOACTIVATE) | NativeMethods.WS_EX_TOOLWINDOW;
        NativeMethods.SetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE, newExStyle);
        // SetWindowPos 强制刷新 EX 样式（不改变 Z 序、位置和大小）
        NativeMethods.SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0,
            SWP_NOZORDER | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOACTIVATE | SWP_FRAMECHANGED);
    }

    /// <summary>
    /// 给 MainWindow 加上 WS_EX_NOACTIVATE 属性但不删除已有的扩展样式。
    /// 在引导/教程窗口关闭时调用此方法，让 MainWindow 恢复为不抢焦点的 Dock 壳层。
    /// </summary>
    public static void RestoreNoActivate(Window window)
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return;

        var currentExStyle = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE);
        if ((currentExStyle & NativeMethods.WS_EX_NOACTIVATE) != 0)
        {
            return;
        }
        var newExStyle = currentExStyle | NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TOOLWINDOW;
        NativeMethods.SetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE, newExStyle);
        // SWP_FRAMECHANGED makes the changed extended style take effect now rather than at the
        // next frame recalculation.
        NativeMethods.SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0,
            SWP_NOZORDER | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOACTIVATE | SWP_FRAMECHANGED);
    }

    /// <summary>
    /// Bring the window to the foreground and activate it. Forcing the foreground is only
    /// attempted while running inside the app; activation failures are ignored.
    /// </summary>
    public static void ActivateForeground(Window window)
    {
        if (window is null) return;

        var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        // Forced foreground is attempted only when a real handle exists and the running
        // application is App.
        if (hwnd != IntPtr.Zero && Application.Current is App)
        {
            NativeMethodsShell.ForceForeground(hwnd);
        }

        try
        {
            window.Activate();
        }
        catch (InvalidOperationException)
        {
            // window is closing or not yet shown
        }
    }

    /// <summary>
    /// Apply ONLY WS_EX_TOOLWINDOW — prevents a window from ever appearing in
    /// the taskbar. Existing extended styles are kept.
    /// </summary>
    public static void ApplyToolWindow(Window window)
    {
        // Unlike the other methods, a zero handle is not checked here; call only after the window
        // has a handle.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        var currentExStyle = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE);
        NativeMethods.SetWindowLong(
            hwnd,
            NativeMethods.GWL_EXSTYLE,
            currentExStyle | NativeMethods.WS_EX_TOOLWINDOW);
    }

    /// <summary>
    /// Place the window at the bottom of the z-order (HWND_BOTTOM), without moving,
    /// resizing or activating it, so MomiDesk sits below other apps.
    /// </summary>
    public static void PlaceOnDesktop(Window window)
    {
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero) return;
            // (HWND_BOTTOM, NOSIZE|NOMOVE|NOACTIVATE)
            NativeMethods.SetWindowPos(hwnd, 1,
                0, 0, 0, 0,
                NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// Lift MomiDesk to the top of the z-order (HWND_TOP) without moving, resizing
    /// or activating it.
    /// </summary>
    public static void BringToDesktopTop(Window window)
    {
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero) return;
            // IntPtr.Zero as the insert-after handle here is HWND_TOP.
            NativeMethods.SetWindowPos(hwnd, IntPtr.Zero,
                0, 0, 0, 0,
                NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// True when the foreground window is a visible, non-minimised window covering its whole
    /// monitor (a game, a video or a presentation). The desktop and the taskbar never count.
    /// </summary>
    public static bool IsFullscreenForeground()
    {
        var hwnd = NativeMethods.GetForegroundWindow();
        if (hwnd == IntPtr.Zero || !NativeMethods.IsWindowVisible(hwnd) || NativeMethods.IsIconic(hwnd)) return false;
        var cls = new System.Text.StringBuilder(64);
        NativeMethods.GetClassName(hwnd, cls, cls.Capacity);
        if (cls.ToString() is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd") return false;
        if (!NativeMethods.GetWindowRect(hwnd, out var rect)) return false;
        var bounds = DisplayScreen.FromHandle(hwnd).Bounds;
        return rect.Left <= bounds.Left && rect.Top <= bounds.Top
            && rect.Right >= bounds.Right && rect.Bottom >= bounds.Bottom;
    }

    /// <summary>
    /// Return the executable name (without extension) of the current
    /// foreground window's process, e.g. "devenv", "code", "notepad".
    /// Returns empty string if anything fails.
    /// </summary>
    public static string GetForegroundProcessName()
    {
        var fgWindow = NativeMethods.GetForegroundWindow();
        if (fgWindow == IntPtr.Zero) return string.Empty;

        NativeMethods.GetWindowThreadProcessId(fgWindow, out var pid);
        // A pid of 0 means no owning process could be read, treated like no foreground window.
        if (pid == 0) return string.Empty;

        try
        {
            using var proc = Process.GetProcessById((int)pid);
            return proc.ProcessName; // e.g. "devenv", "code"
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Return a FriendlyName for the foreground window: prefers FileDescription
    /// from the exe's version resource (e.g. "Microsoft Visual Studio"),
    /// falls back to process name (e.g. "devenv"), then "访达".
    /// </summary>
    public static string GetForegroundAppName()
    {
        var fgWindow = NativeMethods.GetForegroundWindow();
        if (fgWindow == IntPtr.Zero) return "访达";

        NativeMethods.GetWindowThreadProcessId(fgWindow, out var pid);
        if (pid == 0) return "访达";

        try
        {
            using var proc = System.Diagnostics.Process.GetProcessById((int)pid);
            var procName = proc.ProcessName;

            // Shell/own windows → treat as Finder (desktop mode)
            if (procName.Equals("explorer", StringComparison.OrdinalIgnoreCase)
                || procName.Equals("SydaFen", StringComparison.OrdinalIgnoreCase)
                || procName.Equals("MomiDesk", StringComparison.OrdinalIgnoreCase))
            {
                return "访达";
            }

            var exePath = RunningAppsService.GetProcessExePath(pid);
            if (!string.IsNullOrEmpty(exePath))
            {
                // Any failure reading the version resource is caught below and yields the desktop
                // name, not the process name.
                var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
                if (!string.IsNullOrWhiteSpace(fvi.FileDescription))
                {
                    return fvi.FileDescription;
                }
            }

            return procName;
        }
        catch
        {
            return "访达";
        }
    }
}
