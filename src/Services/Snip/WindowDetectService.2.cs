/*
 * Lists the visible top-level windows of other processes with their screen rectangles in physical
 * pixels, and answers which rectangle contains a given point. EnumerateWindows filters out hidden,
 * minimized, tool, click-through, cloaked, taskbar and desktop windows. For each remaining window
 * it takes the DWM extended frame bounds, or the plain window rectangle as a fallback. HitTest
 * walks a list captured earlier and falls back to the monitor rectangle from GetMonitorRectAt when
 * no window contains the point.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using SydaFen.Services.Win32;

namespace SydaFen.Services.Snip;

/// <summary>
/// 截图前枚举顶层可见窗口并建立 HWND→矩形缓存，供「避让 / 吸附」命中测试使用。
/// 必须在进入冻结覆盖层之前执行，此时目标窗口尚未被遮挡。
/// </summary>
internal static class WindowDetectService
{
    /// <summary>
    /// DWM attribute id for the visible frame bounds, used in the DwmGetWindowAttribute call.
    /// </summary>
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    /// <summary>
    /// Extended style bit checked together with WS_EX_LAYERED.
    /// </summary>
    private const int WS_EX_TRANSPARENT = 0x20;

    /// <summary>窗口矩形处于物理像素屏幕坐标系（与 Win32 / DWM 一致）。</summary>
    public readonly record struct WindowRectInfo(Rect PhysRect, nint Hwnd);

    /// <summary>
    /// Separate entry point name so this overload, which returns a RECT, can sit beside the
    /// int-returning NativeMethods.DwmGetWindowAttribute.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    private static extern int DwmGetWindowRectAttr(nint hwnd, int attr, out NativeMethods.RECT rect, int size);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(NativeMethods.POINT pt, uint dwFlags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);

    /// <summary>显示器信息（物理像素屏幕坐标系）。</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        /// <summary>
        /// Must be set to the struct size before GetMonitorInfo is called.
        /// </summary>
        public int cbSize;
        public NativeMethods.RECT rcMonitor;
        public NativeMethods.RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// 枚举所有顶层可见窗口并返回其物理像素屏幕矩形列表。
    /// 排除本应用自身、工具窗口、透明分层窗口、Shell 托盘与桌面背景，以及用 DWMWA_CLOAKED 过滤 UWP 幽灵窗口。
    /// </summary>
    public static List<WindowRectInfo> EnumerateWindows()
    {
        var list = new List<WindowRectInfo>(64);
        var selfPid = (uint)Environment.ProcessId;

        NativeMethods.EnumWindows((hwnd, _) =>
        {
            try
            {
                // Returning true continues EnumWindows; every filter below skips the current
                // window this way.
                if (!NativeMethods.IsWindowVisible(hwnd) || NativeMethods.IsIconic(hwnd))
                    return true;

                NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
                if (pid == selfPid) return true;

                int exStyle = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE);
                if ((exStyle & NativeMethods.WS_EX_TOOLWINDOW) != 0) return true;
                // Skipped only when both bits are set. A layered window without the transparent
                // bit is kept.
                if ((exStyle & NativeMethods.WS_EX_LAYERED) != 0
                    && (exStyle & WS_EX_TRANSPARENT) != 0)
                    return true;

                // Skipped only when the call succeeds and reports a nonzero cloak value. A failed
                // call keeps the window.
                if (NativeMethods.DwmGetWindowAttribute(
                        hwnd, NativeMethods.DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0
                    && cloaked != 0)
                    return true;

                var cls = new StringBuilder(64);
                NativeMethods.GetClassName(hwnd, cls, cls.Capacity);
                string name = cls.ToString();
                if (name == "Shell_TrayWnd" || name == "Shell_SecondaryTrayWnd"
                    || name == "Progman" || name == "WorkerW")
                    return true;

                Rect rect;
                // Prefers the DWM frame bounds. Both sources need width and height above 8 pixels:
                // a width of 8 is rejected, 9 is accepted.
                if (DwmGetWindowRectAttr(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS,
                        out var dwmRect, Marshal.SizeOf<NativeMethods.RECT>()) == 0
                    && dwmRect.Width > 8 && dwmRect.Height > 8)
                {
                    rect = new Rect(dwmRect.Left, dwmRect.Top, dwmRect.Width, dwmRect.Height);
                }
                else if (NativeMethods.GetWindowRect(hwnd, out var wr)
                    && wr.Width > 8 && wr.Height > 8)
                {
                    rect = new Rect(wr.Left, wr.Top, wr.Width, wr.Height);
                }
                else
                {
                    return true;
                }

                // List order follows EnumWindows, and HitTest returns the first rectangle that
                // contains the point, so this order decides which overlapping window wins.
                list.Add(new WindowRectInfo(rect, hwnd));
            }
            catch { /* 枚举失败跳过 */ }
            return true;
        }, IntPtr.Zero);

        return list;
    }

    /// <summary>
    /// 获取指定物理坐标所在显示器的矩形（物理像素屏幕坐标系）。
    /// 使用 MonitorFromPoint + GetMonitorInfo，DPI 感知安全。
    /// 传入点必须是物理像素屏幕坐标（与 System.Windows.Forms.Cursor.Position 一致）。
    /// </summary>
    public static Rect GetMonitorRectAt(double physX, double physY)
    {
        try
        {
            // Floor rounds toward negative infinity, so a point at -0.5 on a monitor left of the
            // primary maps to -1, not 0.
            var pt = new NativeMethods.POINT { X = (int)Math.Floor(physX), Y = (int)Math.Floor(physY) };
            // The nearest monitor is used, so a point outside every monitor still gets a
            // rectangle.
            nint hMon = MonitorFromPoint(pt, NativeMethods.MONITOR_DEFAULTTONEAREST);
            if (hMon != IntPtr.Zero)
            {
                var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                if (GetMonitorInfo(hMon, ref mi))
                {
                    // Width and height are at least 1 pixel.
                    return new Rect(mi.rcMonitor.Left, mi.rcMonitor.Top,
                                    Math.Max(1, mi.rcMonitor.Right - mi.rcMonitor.Left),
                                    Math.Max(1, mi.rcMonitor.Bottom - mi.rcMonitor.Top));
                }
            }
        }
        catch { /* 查询失败返回空矩形 */ }
        // Returned when no monitor handle or monitor info is obtained, or the query throws.
        return Rect.Empty;
    }

    /// <summary>
    /// 对已缓存的窗口列表进行命中测试，返回首个包含该物理坐标的窗口矩形；
    /// 未命中时返回该坐标所在显示器的矩形。坐标为物理像素屏幕坐标。
    /// </summary>
    public static Rect HitTest(
        IReadOnlyList<WindowRectInfo> windows, double physX, double physY)
    {
        for (int i = 0; i < windows.Count; i++)
        {
            var r = windows[i].PhysRect;
            // Contains includes the edges.
            if (r.Contains(physX, physY))
                return r;
        }
        // Can return Rect.Empty when the monitor query fails.
        return GetMonitorRectAt(physX, physY);
    }
}
