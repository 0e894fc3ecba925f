/*
 * Sizes and positions WPF windows in device pixels on a monitor chosen from the cursor or from the
 * window itself. Place centers a window in its monitor's available area, or uses the compact
 * launcher bounds, and reports the resulting DIP size and scale. Fit only shrinks or moves an
 * existing window back inside that area. Both switch the calling thread's DPI awareness context
 * and restore it in finally, so the rectangles they read and pass to SetWindowPos are handled
 * under one context.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using SydaFen.Services.Appearance;
using W = System.Windows.Window;

namespace SydaFen.Services.Win32
{
    internal static class WorkbenchPlacement
    {
        /// <summary>
        /// Four ints filled by GetWindowRect and GetMonitorInfo and read here as left, top, right,
        /// bottom.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct R
        {
            public int L, T, Rt, B;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct P
        {
            public int X, Y;
        }

        /// <summary>
        /// Size must be set to the struct's byte size before GetMonitorInfo, as both callers do.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct M
        {
            public int Size;
            public R Monitor, Work;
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
        private static extern bool SetWindowPos(
            nint h,
            nint after,
            int x,
            int y,
            int w,
            int height,
            uint flags);

        /// <summary>
        /// Centers a size in the work area with a margin of 24 * scale, at most an eighth of the
        /// shorter side, and shrinks the size to fit inside the margins. Example: work 1920 by 1040
        /// at (0,0), scale 1.5, wanted 1200 by 800 gives margin 36, unchanged size, x = 360, y = 36
        /// + (1040 - 800 - 72) / 2 = 120. Horizontally the margin only limits width.
        /// </summary>
        internal static Rect Compute(Rect work, System.Windows.Size wanted, double scale)
        {
            double margin = Math.Min(24 * scale, Math.Min(work.Width, work.Height) / 8.0);
            // Math.Max(1, ...) keeps the upper bound at least the lower one, since Math.Clamp
            // throws when min exceeds max, as with a work area narrower than both margins.
            double width = Math.Clamp(wanted.Width, 1, Math.Max(1, work.Width - margin * 2));
            double height = Math.Clamp(wanted.Height, 1, Math.Max(1, work.Height - margin * 2));
            return new Rect(
                work.Left + (work.Width - width) / 2,
                work.Top + margin + Math.Max(0, work.Height - height - margin * 2) * .5,
                width,
                height);
        }

        /// <summary>
        /// Returns the monitor work area with its bottom raised for the dock when the lowest flag
        /// bit is set and a dock exists. At scale 1.5 and icon scale 1, reserved = 96 * 1.5 + 8 *
        /// 1.5 = 156, so a monitor bottom of 1080 caps the area at 924. Width and height stay at
        /// least 1.
        /// </summary>
        private static Rect Available(M m, double scale)
        {
            double bottom = m.Work.B;
            if ((m.Flags & 1) != 0 && App.CurrentApp?.Dock != null)
            {
                // Reserve a region at the monitor's bottom edge for the dock.
                double reserved = 96 * Math.Clamp(App.CurrentApp.Settings.DockIconScale, .75, 1.5) * scale + 8 * scale;
                bottom = Math.Min(bottom, m.Monitor.B - reserved);
            }
            // The dock and the taskbar may leave no usable room above them.
            // Preserve a present-but-degenerate surface at the top edge rather
            // than falling back to the whole monitor.
            bottom = Math.Max(m.Work.T + 1, bottom);
            return new Rect(m.Work.L, m.Work.T, Math.Max(1, m.Work.Rt - m.Work.L), bottom - m.Work.T);
        }

        /// <summary>
        /// Capping width and height at the work size first keeps work.Right - width at or above
        /// work.Left, so the Math.Clamp calls get ordered bounds. Example: a 400-wide rect at x
        /// 1900 in a 1920-wide area moves to x 1520.
        /// </summary>
        internal static Rect ClampToWorkArea(Rect rect, Rect work)
        {
            // Keep the surface present and actionable. A surface larger than
            // the available region is reduced to fit; otherwise it is
            // translated fully inside the work area.
            double width = Math.Min(Math.Max(1, rect.Width), work.Width);
            double height = Math.Min(Math.Max(1, rect.Height), work.Height);
            return new Rect(
                Math.Clamp(rect.X, work.Left, work.Right - width),
                Math.Clamp(rect.Y, work.Top, work.Bottom - height),
                width,
                height);
        }

        /// <summary>
        /// Moves an existing window back inside the available area of its current monitor,
        /// shrinking it if needed. It returns unchanged if the context switch, monitor info or
        /// window rectangle fails.
        /// </summary>
        internal static void Fit(W window)
        {
            // Keep this primitive synchronous. Its HWND/DPI argument is only
            // valid on the thread that created the window.
            window.Dispatcher.VerifyAccess();
            nint previousContext = nint.Zero;
            try
            {
                nint handle = new WindowInteropHelper(window).EnsureHandle();
                previousContext = SetThreadDpiAwarenessContext(new nint(-4));
                // Zero means the switch failed and nothing changed, so finally has nothing to
                // restore.
                if (previousContext == nint.Zero) return;
                nint monitor = MonitorFromWindow(handle, 2);
                var info = new M { Size = Marshal.SizeOf<M>() };
                if (!GetMonitorInfo(monitor, ref info) || !GetWindowRect(handle, out var current)) return;
                // Horizontal monitor DPI over 96, so 144 gives 1.5; falls back to 1 if the call
                // fails or reports zero.
                double scale = GetDpiForMonitor(monitor, 0, out uint x, out _) == 0 && x > 0 ? x / 96.0 : 1;
                var rect = ClampToWorkArea(new Rect(current.L, current.T, Math.Max(1, current.Rt - current.L), Math.Max(1, current.B - current.T)), Available(info, scale));
                SetWindowPos(handle, nint.Zero, (int)Math.Round(rect.X), (int)Math.Round(rect.Y), (int)Math.Round(rect.Width), (int)Math.Round(rect.Height), 0x0014);
            }
            finally
            {
                // Restores the thread's previous context on every path, including the early
                // returns.
                if (previousContext != nint.Zero) SetThreadDpiAwarenessContext(previousContext);
            }
        }

        internal static void Place(W window, bool compactLauncher = false)
        {
            Place(window, compactLauncher, out _, out _);
        }

        /// <summary>
        /// Places the window on the monitor under the cursor. dipSize and scale start as the
        /// window's WPF size and 1, and keep those values if a step fails before the rectangle is
        /// computed; otherwise dipSize is the placed pixel size divided by scale.
        /// </summary>
        internal static void Place(
            W window,
            bool compactLauncher,
            out System.Windows.Size dipSize,
            out double scale)
        {
            dipSize = new System.Windows.Size(window.Width, window.Height);
            scale = 1;
            window.Dispatcher.VerifyAccess();
            nint previousContext = nint.Zero;
            try
            {
                nint handle = new WindowInteropHelper(window).EnsureHandle();
                previousContext = SetThreadDpiAwarenessContext(new nint(-4));
                if (previousContext == nint.Zero) return;
                if (!GetCursorPos(out var point)) return;
                nint monitor = MonitorFromPoint(point, 2);
                var info = new M { Size = Marshal.SizeOf<M>() };
                if (!GetMonitorInfo(monitor, ref info)) return;
                scale = GetDpiForMonitor(monitor, 0, out uint x, out _) == 0 && x > 0 ? x / 96.0 : 1;
                // Built from the raw work area rather than Available, so the dock reserve does not
                // apply to the compact launcher.
                var launcherBounds = DesktopPanelMetrics.LauncherBounds(
                    info.Work.L,
                    info.Work.T,
                    info.Work.Rt - info.Work.L,
                    info.Work.B - info.Work.T,
                    scale);
                // Window.Width and Height are multiplied by scale to get the wanted size in
                // pixels, so 800 at scale 1.5 asks for 1200.
                var rect = compactLauncher
                    ? new Rect(
                        launcherBounds.Item1,
                        launcherBounds.Item2,
                        launcherBounds.Item3,
                        launcherBounds.Item4)
                    : Compute(
                        Available(info, scale),
                        new System.Windows.Size(window.Width * scale, window.Height * scale),
                        scale);
                dipSize = new System.Windows.Size(rect.Width / scale, rect.Height / scale);
                int left = (int)Math.Round(rect.X);
                int top = (int)Math.Round(rect.Y);
                int width = (int)Math.Round(rect.Width);
                int height = (int)Math.Round(rect.Height);
                // SetWindowPos runs only when the window rectangle can't be read or differs from
                // the rounded target.
                if (!GetWindowRect(handle, out var current) || current.L != left ||
                    current.T != top || current.Rt - current.L != width || current.B - current.T != height)
                {
                    SetWindowPos(handle, nint.Zero, left, top, width, height, 0x0014);
                }
            }
            finally
            {
                if (previousContext != nint.Zero) SetThreadDpiAwarenessContext(previousContext);
            }
        }
    }
}
