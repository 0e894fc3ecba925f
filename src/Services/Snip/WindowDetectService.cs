/*
 * Collects screen rectangles in physical pixels for hover highlighting during a snip.
 * EnumerateWindows walks the top-level windows, from the top of the Z order down. It drops windows
 * that are invisible, minimized, owned by this process, tool windows, click-through layered
 * windows, cloaked windows, or the shell's taskbar and desktop classes, and prefers DWM extended
 * frame bounds. HitTest returns the first listed rectangle containing a point and otherwise falls
 * back to GetMonitorRectAt. That fallback yields the nearest monitor's rectangle, or Rect.Empty if
 * the lookup fails.
 */
using System.Runtime.InteropServices;
using System.Windows;
using SydaFen.Services.Win32;

namespace SydaFen.Services.Snip;

/// <summary>
/// 截图用窗口矩形检测服务。
/// 枚举桌面可见顶层窗口（过滤工具窗口/透明穿透窗口），读取扩展边框矩形，
/// 供截图进入后的窗口感知层做悬停高亮。坐标统一为物理屏幕像素。
/// </summary>
internal static class WindowDetectService
{
    /// <summary>
    /// The EntryPoint alias declares a RECT-returning overload of DwmGetWindowAttribute, separate
    /// from the int-returning one used for the cloaked check.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    private static extern int DwmGetWindowRectAttr(IntPtr hwnd, int attr, out NativeMethods.RECT rect, int size);
    [DllImport("user32.dll", EntryPoint = "MonitorFromPoint")]
    private static extern IntPtr MonitorFromPoint(NativeMethods.POINT pt, uint dwFlags);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfo")]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

    /// <summary>
    /// Sequential layout matches the native monitor info structure. cbSize must be set before
    /// GetMonitorInfo is called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public int cbSize;
        public NativeMethods.RECT rcMonitor;
        public NativeMethods.RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// The attribute id for extended frame bounds, which exclude the drop shadow.
    /// </summary>
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_LAYERED = 0x00080000;

    /// <summary>
    /// 单个窗口的矩形信息（物理像素坐标）。
    /// </summary>
    /// <param name="PhysRect">物理像素矩形。</param>
    /// <param name="Hwnd">窗口句柄。</param>
    public readonly record struct WindowRectInfo(Rect PhysRect, IntPtr Hwnd);

    /// <summary>
    /// 枚举所有可被用户看见、且不是工具窗口/托盘/桌面壳层的顶层窗口，
    /// 返回扩展边框矩形（去掉 DWM 阴影）。
    /// Z 序由最上层开始。
    /// </summary>
    public static List<WindowRectInfo> EnumerateWindows()
    {
        List<WindowRectInfo> result = new(64);
        // Windows of this process are skipped, which keeps the snip's own overlay out of the
        // hit-test list.
        uint selfPid = (uint)Environment.ProcessId;

        // Returning true continues enumeration. Every filter returns true to skip a window rather
        // than stop the walk.
        NativeMethods.EnumWindows((hwnd, _) =>
        {
            try
            {
                if (!NativeMethods.IsWindowVisible(hwnd)) return true;
                if (NativeMethods.IsIconic(hwnd)) return true; // 最小化跳过

                NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
                if (pid == selfPid) return true; // 跳过自身窗口层

                int exStyle = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE);
                if ((exStyle & NativeMethods.WS_EX_TOOLWINDOW) != 0)
                    return true;
                // Only windows that are both layered and transparent, and so click-through, are
                // skipped. Layered windows alone are kept.
                if ((exStyle & WS_EX_LAYERED) != 0 &&
                    (exStyle & WS_EX_TRANSPARENT) != 0)
                    return true;

                // 被 DWM 隐藏（cloaked）的窗口实际不可见，跳过
                if (NativeMethods.DwmGetWindowAttribute(
                        hwnd, NativeMethods.DWMWA_CLOAKED, out int cloak, 4) == 0 && cloak != 0)
                    return true;

                // 排除任务栏与桌面壳层窗口本身
                System.Text.StringBuilder cls = new(64);
                // The class-name buffer is 64 characters, which is enough for the four shell class
                // names compared below.
                NativeMethods.GetClassName(hwnd, cls, cls.Capacity);
                string clsName = cls.ToString();
                if (clsName == "Shell_TrayWnd" || clsName == "Shell_SecondaryTrayWnd" ||
                    clsName == "Progman" || clsName == "WorkerW")
                    return true;

                Rect rect;
                // Rectangles of 8 pixels or less on either side are treated as invalid. The DWM
                // bounds are tried first, then GetWindowRect, and a window failing both is
                // skipped.
                if (DwmGetWindowRectAttr(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS,
                        out NativeMethods.RECT frame, Marshal.SizeOf<NativeMethods.RECT>()) == 0 &&
                    frame.Width > 8 && frame.Height > 8)
                {
                    rect = new Rect(frame.Left, frame.Top, frame.Width, frame.Height);
                }
                else if (NativeMethods.GetWindowRect(hwnd, out NativeMethods.RECT wr) &&
                         wr.Width > 8 && wr.Height > 8)
                {
                    rect = new Rect(wr.Left, wr.Top, wr.Width, wr.Height);
                }
                else
                {
                    return true;
                }

                result.Add(new WindowRectInfo(rect, hwnd));
            }
            catch { }
            // The empty catch above means a window that throws is skipped and enumeration
            // continues.
            return true;
        }, IntPtr.Zero);

        return result;
    }

    /// <summary>
    /// 按物理像素坐标查找该位置所在显示器的物理矩形。
    /// 供「全屏 / 自由绘制」模式直接落点到光标所指显示器全屏。
    /// </summary>
    public static Rect GetMonitorRectAt(double physX, double physY)
    {
        try
        {
            // dwFlags=2 即 MONITOR_DEFAULTTONEAREST：点在任何屏幕矩形之外（虚拟桌面间隙、
            // 断开的屏、负坐标盲区等）时返回最近显示器而不是 IntPtr.Zero，避免退化成「整块虚拟桌面」。
            IntPtr h = MonitorFromPoint(
                new NativeMethods.POINT { X = (int)Math.Floor(physX), Y = (int)Math.Floor(physY) }, 2);
            // A zero handle or a failed GetMonitorInfo call falls through to Rect.Empty.
            if (h != IntPtr.Zero)
            {
                int sizeOf = Marshal.SizeOf<MONITORINFO>();
                MONITORINFO mi = new() { cbSize = sizeOf };
                if (GetMonitorInfo(h, ref mi))
                {
                    // Width and height are clamped to at least 1 pixel.
                    return new Rect(mi.rcMonitor.Left, mi.rcMonitor.Top,
                        Math.Max(1, mi.rcMonitor.Right - mi.rcMonitor.Left),
                        Math.Max(1, mi.rcMonitor.Bottom - mi.rcMonitor.Top));
                }
            }
        }
        catch { }
        return Rect.Empty;
    }

    /// <summary>
    /// 在窗口列表中查找包含给定物理像素坐标的最上层窗口。
    /// 没有窗口时返回所在显示器矩形；仍无信息则返回空矩形。
    /// </summary>
    public static Rect HitTest(IReadOnlyList<WindowRectInfo> windows, double physX, double physY)
    {
        // List order decides ties, so with an EnumerateWindows result the first match is the
        // topmost window at that point.
        for (int i = 0; i < windows.Count; i++)
        {
            Rect r = windows[i].PhysRect;
            if (r.Contains(physX, physY))
                return r;
        }
        // When no window contains the point, the monitor under it is returned. With an empty list
        // this is always the case.
        return GetMonitorRectAt(physX, physY);
    }
}
