/*
 * Positions WPF windows in physical pixels through user32 and shcore calls. Place sizes a window
 * on the monitor under the cursor, either by centring it or by filling launcher bounds in compact
 * mode, and reports the result in device-independent units. Fit keeps a window's current rectangle
 * but pulls it inside the usable area. Both switch the calling thread's DPI awareness for the call
 * and restore it in a finally block. Available trims the work area above the dock on the primary
 * monitor, and Compute and ClampToWorkArea do the pure rectangle math on that result.
 */
using System.Runtime.InteropServices;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;

namespace SydaFen.Services.Win32;

internal static class WorkbenchPlacement
{
    private const uint MONITORINFOF_PRIMARY = 0x1;
    private const uint SWP_NOZORDER = 0x4;
    private const uint SWP_NOACTIVATE = 0x10;

    [StructLayout(LayoutKind.Sequential)]
    private struct P { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct R { public int L, T, Rt, B; }

    [StructLayout(LayoutKind.Sequential)]
    private struct M
    {
        public int Size;
        public R Monitor;
        public R Work;
        public uint Flags;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out P p);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(P p, uint flags);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint h, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint h, out R r);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(nint h, ref M m);

    [DllImport("user32.dll")]
    private static extern nint SetThreadDpiAwarenessContext(nint c);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint h, int type, out uint x, out uint y);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint h, nint after, int x, int y, int w, int height, uint flags);

    /// <summary>
    /// Fits the wanted size inside a margin of gap on every side, centres it horizontally and
    /// places it 28% of the way down the leftover vertical space. For example, a 1920x1040 work
    /// area at the origin, a wanted size of 800x600 and a scale of 1.5 give a gap of min(36,
    /// 130)=36, x=(1920-800)/2=560 and y=36+(1040-600-72)*0.28≈139.
    /// </summary>
    internal static Rect Compute(Rect work, Size wanted, double scale)
    {
        // Capping the gap at an eighth of the smaller side leaves room for the window even in a
        // tiny work area.
        var gap = Math.Min(24 * scale, Math.Min(work.Width, work.Height) / 8);
        var w = Math.Clamp(wanted.Width, 1, Math.Max(1, work.Width - 2 * gap));
        var h = Math.Clamp(wanted.Height, 1, Math.Max(1, work.Height - 2 * gap));
        return new(
            work.Left + ((work.Width - w) / 2),
            work.Top + gap + (Math.Max(0, work.Height - h - 2 * gap) * 0.28),
            w,
            h);
    }

    /// <summary>
    /// On the primary monitor with a dock present, the bottom edge rises so the window stays above
    /// a band of 152 units times the clamped icon scale, plus 4 units of margin, all multiplied by
    /// scale. At icon scale 1 and scale 1.5 that band reaches 234 pixels up from the monitor
    /// bottom.
    /// </summary>
    private static Rect Available(M m, double scale)
    {
        var bottom = (double)m.Work.B;
        if ((m.Flags & MONITORINFOF_PRIMARY) != 0
            && App.CurrentApp?.Dock is { } dock)
        {
            var baseH = 152.0;
            var scaleMul = Math.Clamp(App.CurrentApp.Settings.DockIconScale, 0.75, 1.5);
            var dockTopMargin = 2.0;
            var dockBottomMargin = 2.0;
            var effective = baseH * scaleMul * scale + (dockTopMargin + dockBottomMargin) * scale;
            bottom = Math.Min(bottom, m.Monitor.B - effective);
        }
        // Keeps at least one pixel of height even when the dock band would reach above the top of
        // the work area.
        bottom = Math.Max(m.Work.T + 1, bottom);
        return new(m.Work.L, m.Work.T, Math.Max(1, m.Work.Rt - m.Work.L), bottom - m.Work.T);
    }

    internal static Rect ClampToWorkArea(Rect rect, Rect work)
    {
        // The size is capped to the work area first so that the Clamp bounds below stay ordered,
        // because Math.Clamp throws when its minimum exceeds its maximum.
        var width = Math.Min(Math.Max(1, rect.Width), work.Width);
        var height = Math.Min(Math.Max(1, rect.Height), work.Height);
        return new(
            Math.Clamp(rect.X, work.Left, work.Right - width),
            Math.Clamp(rect.Y, work.Top, work.Bottom - height),
            width,
            height);
    }

    internal static void Fit(System.Windows.Window window)
    {
        window.Dispatcher.VerifyAccess();
        var old = IntPtr.Zero;
        try
        {
            var h = new System.Windows.Interop.WindowInteropHelper(window).EnsureHandle();
            // The per-monitor-aware context makes the window and monitor rectangles come back in
            // physical pixels. A zero result means the switch failed, so the method leaves the
            // window alone and the finally block restores nothing.
            old = SetThreadDpiAwarenessContext(-4);
            if (old == 0)
            {
                return;
            }

            var monitor = MonitorFromWindow(h, 2);
            var info = new M { Size = Marshal.SizeOf<M>() };
            if (!GetMonitorInfo(monitor, ref info) || !GetWindowRect(h, out var current))
            {
                return;
            }

            var scale = GetDpiForMonitor(monitor, 0, out var dpiX, out _) == 0 && dpiX > 0 ? dpiX / 96.0 : 1.0;
            var proposed = new Rect(current.L, current.T, Math.Max(1, current.Rt - current.L), Math.Max(1, current.B - current.T));
            var safe = ClampToWorkArea(proposed, Available(info, scale));
            SetWindowPos(h, 0, (int)Math.Round(safe.X), (int)Math.Round(safe.Y), (int)Math.Round(safe.Width), (int)Math.Round(safe.Height), SWP_NOZORDER | SWP_NOACTIVATE);
        }
        finally
        {
            if (old != 0)
            {
                SetThreadDpiAwarenessContext(old);
            }
        }
    }

    internal static void Place(System.Windows.Window window, bool compactLauncher = false)
    {
        Place(window, compactLauncher, out _, out _);
    }

    internal static void Place(System.Windows.Window window, bool compactLauncher, out Size dipSize, out double scale)
    {
        // Both out values are set before anything can return early, so every early exit still
        // reports the window's own size at scale 1.
        dipSize = new(window.Width, window.Height);
        scale = 1;
        window.Dispatcher.VerifyAccess();

        var old = IntPtr.Zero;
        try
        {
            var h = new System.Windows.Interop.WindowInteropHelper(window).EnsureHandle();
            old = SetThreadDpiAwarenessContext(-4);
            if (old == 0)
            {
                return;
            }

            if (!GetCursorPos(out var cur))
            {
                return;
            }

            var monitor = MonitorFromPoint(cur, 2);
            var info = new M { Size = Marshal.SizeOf<M>() };
            if (!GetMonitorInfo(monitor, ref info))
            {
                return;
            }

            scale = GetDpiForMonitor(monitor, 0, out var dpiX, out _) == 0 && dpiX > 0 ? dpiX / 96.0 : 1.0;
            var fullWork = Services.Appearance.DesktopPanelMetrics.LauncherBounds(
                info.Work.L,
                info.Work.T,
                info.Work.Rt - info.Work.L,
                info.Work.B - info.Work.T,
                scale);
            var rect = compactLauncher
                ? new Rect(fullWork.Item1, fullWork.Item2, fullWork.Item3, fullWork.Item4)
                : Compute(
                    Available(info, scale),
                    new(window.Width * scale, window.Height * scale),
                    scale);
            dipSize = new(rect.Width / scale, rect.Height / scale);
            SetWindowPos(h, 0, (int)Math.Round(rect.X), (int)Math.Round(rect.Y), (int)Math.Round(rect.Width), (int)Math.Round(rect.Height), SWP_NOZORDER | SWP_NOACTIVATE);
        }
        finally
        {
            if (old != 0)
            {
                SetThreadDpiAwarenessContext(old);
            }
        }
    }
}
