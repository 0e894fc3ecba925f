using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace SydaFen.Services.Win32;

/// <summary>
/// Taskbar visibility controller for MomiDesk.
///
/// State model (three independent axes):
/// <list type="bullet">
///   <item><description><see cref="PreferredMode"/> — what the user wants once the desktop is
///         reachable. This is the only state we own.</description></item>
///   <item><description><see cref="CurrentMode"/> — the mode most recently applied.</description></item>
///   <item><description><see cref="HiddenByUs"/> — the dynamic user-hidden state that
///         <see cref="RestoreOnExit"/> rolls back. Independent of <see cref="CurrentMode"/> on
///         purpose.</description></item>
/// </list>
///
/// Layers:
/// <list type="number">
///   <item><description>Visual — hide the taskbar windows. Covers the primary bar and
///         every secondary monitor bar.</description></item>
///   <item><description>Functional — switch the AppBar to auto-hide via
///         <c>SHAppBarMessage(ABM_SETSTATE)</c>. Hiding the window alone is not enough: without
///         this, maximized apps keep stopping at an invisible reserved strip along the bottom.</description></item>
/// </list>
///
/// There are no background polls. Applying a mode, moving the pointer to the screen corner,
/// opening a system flyout or a UAC prompt all arrive as direct calls.
/// </summary>
internal static class TaskbarService
{
    /// <summary>The mode the user wants to apply while on the desktop. MomiDesk's own setting.</summary>
    public static TaskbarHideMode PreferredMode { get; set; } = TaskbarHideMode.AutoHide;

    /// <summary>
    /// The mode actually in effect. Drops back to <see cref="TaskbarHideMode.None"/> when
    /// <see cref="RestoreOnExit"/> runs, so the worst case for any failure is "the taskbar shows"
    /// rather than "the taskbar is gone and nothing puts it back".
    /// </summary>
    public static TaskbarHideMode CurrentMode { get; private set; } = TaskbarHideMode.None;

    /// <summary>
    /// Dynamic user-hidden state (what <see cref="TaskbarService.RestoreOnExit"/> rolls back).
    /// Separate from <see cref="CurrentMode"/> — the auto-hide reveal/conceal dance must NOT
    /// flip the user's persisted choice, which would stop the hide from ever re-applying on
    /// the next desktop entry.
    /// </summary>
    public static bool HiddenByUs { get; private set; }

    /// <summary>Lock protecting <see cref="_dockPhysicalBounds"/> against race with UpdatePointer.</summary>
    private static readonly object DockBoundsLock = new();

    /// <summary>
    /// Physical-pixel bounds of the dock window, kept current by MainWindow layout events.
    /// Used by the auto-hide pointer hotspot to suppress the corner reveal whenever the pointer
    /// is on or adjacent to the dock — the dock should never simultaneously hover-grow AND have
    /// the taskbar slide up on top of it.
    /// </summary>
    private static Rect _dockPhysicalBounds = Rect.Empty;

    /// <summary>
    /// Called from MainWindow layout callbacks. Empty, zero-sized or non-finite rects are
    /// ignored and the last valid bounds are kept.
    /// </summary>
    public static void UpdateDockBounds(Rect physicalBounds)
    {
        // Rejecting bad input here keeps the last good bounds, so a transient layout pass with an
        // empty or NaN rect never disables the dock-adjacent suppression in the wake zone.
        if (physicalBounds.IsEmpty
            || !double.IsFinite(physicalBounds.Left)
            || !double.IsFinite(physicalBounds.Right)
            || !double.IsFinite(physicalBounds.Top)
            || !double.IsFinite(physicalBounds.Bottom)
            || physicalBounds.Width <= 0
            || physicalBounds.Height <= 0)
        {
            return;
        }

        // UpdatePointer reads these bounds from the mouse hook path, so the write and the read
        // must both hold the same lock; Rect is a multi-field struct and could otherwise be seen
        // half-written.
        lock (DockBoundsLock)
        {
            _dockPhysicalBounds = physicalBounds;
        }
    }

    /// <summary>
    /// Wake zone in physical pixels, in DPI-explicit terms so it can be unit tested without an
    /// <see cref="System.Windows.Window"/> handle. The zone is a little generous vertically —
    /// Windows taskbars sit at the bottom, but this guards a taskbar right on the lower edge.
    /// </summary>
    internal static (double Left, double Top, double Right, double Bottom) ComputeWakeZonePhysical(
        int boundsLeft,
        int boundsTop,
        int boundsRight,
        int boundsBottom,
        double scale,
        Rect dockPhysicalBounds,
        bool revealed)
    {
        // Scales at or below 0.5, NaN or infinity fall back to 1.0, so a failed DPI lookup still
        // yields a usable zone instead of a zero-height or non-finite one.
        double dpi = (scale > 0.5 && double.IsFinite(scale)) ? scale : 1.0;
        // Once revealed the zone grows taller (64 vs 18 logical px), giving hysteresis so the
        // pointer can move up onto the taskbar without it hiding again. At 150% scale: 27 px
        // hidden, 96 px revealed.
        double hotspotHeight = (revealed ? 64.0 : 18.0) * dpi;
        double bottom = boundsBottom - hotspotHeight;

        // The dock counts as near the bottom if it overlaps the monitor horizontally and its top
        // is no more than 48 logical px below the monitor's bottom edge.
        bool dockNearBottom = !dockPhysicalBounds.IsEmpty
            && dockPhysicalBounds.Right > boundsLeft
            && dockPhysicalBounds.Left < boundsRight
            && dockPhysicalBounds.Bottom > boundsTop
            && dockPhysicalBounds.Top <= boundsBottom + (48.0 * dpi);
        if (!dockNearBottom)
        {
            // Without a dock on this monitor the zone is the bottom-right corner, 200 logical px
            // wide (260 once revealed), clipped so it never starts left of the monitor.
            double margin = (revealed ? 260.0 : 200.0) * dpi;
            return (
                Math.Max(boundsLeft, boundsRight - margin),
                bottom,
                boundsRight,
                boundsBottom);
        }

        // The zone starts just right of the dock so hovering the dock does not reveal the taskbar.
        // Example at scale 1, monitor 0..1920, dock right edge 1500, hidden: left = min(1518,
        // max(1504, 1896)) = 1518.
        double dockRight = Math.Clamp(dockPhysicalBounds.Right, boundsLeft, boundsRight);
        double sideOffset = (revealed ? 8.0 : 18.0) * dpi;
        double dynamicLeft = dockRight + sideOffset;
        // Caps the left edge so at least a 24 logical px strip remains at the right edge even when
        // the dock reaches almost to the corner, but never lets the zone start before dockRight +
        // 4.
        double maxLeftToLeaveWakeZone = Math.Max(dockRight + (4.0 * dpi), boundsRight - (24.0 * dpi));
        return (
            Math.Clamp(Math.Min(dynamicLeft, maxLeftToLeaveWakeZone), boundsLeft, boundsRight),
            bottom,
            boundsRight,
            boundsBottom);
    }

    internal static bool IsInWakeZone(
        int physX,
        int physY,
        int boundsLeft,
        int boundsTop,
        int boundsRight,
        int boundsBottom,
        double scale,
        Rect dockPhysicalBounds,
        bool revealed)
    {
        var (left, top, right, bottom) = ComputeWakeZonePhysical(
            boundsLeft,
            boundsTop,
            boundsRight,
            boundsBottom,
            scale,
            dockPhysicalBounds,
            revealed);
        // Both edges are inclusive, so a pointer pinned on the very last pixel row or column still
        // counts as inside.
        return physX >= left && physX <= right && physY >= top && physY <= bottom;
    }

    /// <summary>
    /// Set by <see cref="MouseMonitor"/> when a UAC consent/credential prompt is on screen
    /// (its hook already has to short-circuit over that window). While set, a hidden
    /// taskbar is shown so the prompt's confirmation can be reached.
    /// </summary>
    public static bool IsUacActive => _uacActive;
    private static bool _uacActive;

    public static void SetUacActive(bool active)
    {
        // Repeated calls with the same value do nothing, so only transitions show or re-hide the
        // bars.
        if (_uacActive == active) return;
        _uacActive = active;

        if (active)
        {
            // Only a taskbar this service hid is touched; a taskbar the user already shows is left
            // alone.
            if (!HiddenByUs) return;
            foreach (var bar in FindAll())
            {
                NativeMethodsShell.ShowWindow(bar, NativeMethodsShell.SW_SHOWNOACTIVATE);
            }
            App.Log("(taskbar) 检测到 UAC 提权提示，临时展示任务栏以便响应确认");
            return;
        }

        // Re-hiding waits while any system flyout lease is open, so finishing a prompt does not
        // pull the taskbar out from under an open flyout.
        if (HiddenByUs && _flyoutLease <= 0)
        {
            foreach (var bar in FindAll())
            {
                NativeMethodsShell.ShowWindow(bar, NativeMethodsShell.SW_HIDE);
            }
            App.Log("(taskbar) UAC 提权已完成，恢复隐藏任务栏");
        }
    }

    public static TaskbarHideMode ParseMode(string? value)
    {
        // Null, blank and unknown values all map to AutoHide, the same default as PreferredMode.
        var normalized = (value ?? "").Trim().ToLowerInvariant();
        return normalized switch
        {
            "full" or "hide" or "fully" or "fullyhide" => TaskbarHideMode.FullyHide,
            "none" or "show" or "off" => TaskbarHideMode.None,
            _ => TaskbarHideMode.AutoHide
        };
    }

    public static string ToSettingValue(TaskbarHideMode mode) => mode switch
    {
        TaskbarHideMode.None => "none",
        TaskbarHideMode.FullyHide => "full",
        _ => "auto"
    };

    public static string Describe(TaskbarHideMode mode) => mode switch
    {
        TaskbarHideMode.None => "显示",
        TaskbarHideMode.FullyHide => "完全隐藏",
        _ => "自动隐藏"
    };

    /// <summary>
    /// Hide never applies None: a preferred mode of None still hides, using AutoHide.
    /// </summary>
    public static void Hide() => Apply(PreferredMode == TaskbarHideMode.None
        ? TaskbarHideMode.AutoHide
        : PreferredMode);

    public static void Show() => Apply(TaskbarHideMode.None);

    public static void Toggle()
    {
        if (HiddenByUs) Show(); else Hide();
    }

    public static void Apply(TaskbarHideMode mode)
    {
        // Must run before the first SetAppBarState so the user's own AppBar state is recorded
        // before this service changes it.
        CaptureOriginalState();

        var bars = FindAll();
        if (mode == TaskbarHideMode.None)
        {
            // The other bits of the captured state are kept and only the auto-hide bit changes;
            // AlwaysOnTop is the base if nothing was captured.
            SetAppBarState((_originalAppBarState ?? AppBarAlwaysOnTop)
                & ~AppBarAutoHide);
            foreach (var bar in bars)
            {
                NativeMethodsShell.ShowWindow(bar, NativeMethodsShell.SW_SHOW);
            }
            HiddenByUs = false;
        }
        else
        {
            SetAppBarState((_originalAppBarState ?? AppBarAlwaysOnTop)
                | AppBarAutoHide);
            foreach (var bar in bars)
            {
                NativeMethodsShell.ShowWindow(bar, NativeMethodsShell.SW_HIDE);
            }
            HiddenByUs = true;
        }

        // Applying a mode ends any corner reveal and drops all flyout leases, so later pointer
        // moves and flyout restores start from a known state.
        _cornerRevealed = false;
        _flyoutLease = 0;
        CurrentMode = mode;
        App.Log($"(taskbar) {Describe(mode)}; AppBar work area updated; bars={bars.Count}");
    }

    /// <summary>
    /// Core of the auto-hide reveal trigger, driven from <see cref="MouseMonitor"/>'s low-level
    /// mouse hook. Takes the hook's raw physical-pixel coordinates instead of reading the OS
    /// cursor position (<c>Cursor.Position</c>) on every mouse-move event. During a
    /// <c>SendInput</c> drag, Windows' cursor position lags the injected coordinates, leaving the
    /// reveal zone immediately — an "exit" mid-drag would silently break it. The hook's own
    /// <c>MSLLHOOKSTRUCT.pt</c> comes straight from the input stream and is always current.
    ///
    /// Holds any reveal/conceal while a system flyout lease or a UAC prompt is active.
    /// </summary>
    public static void UpdatePointer(int physX, int physY)
    {
        // Pointer moves are ignored unless auto-hide is in effect and the bars are hidden by this
        // service, and while a flyout lease or UAC prompt owns visibility.
        if (CurrentMode != TaskbarHideMode.AutoHide || !HiddenByUs || _flyoutLease > 0 || _uacActive)
        {
            return;
        }

        Rect dockBounds;
        lock (DockBoundsLock)
        {
            dockBounds = _dockPhysicalBounds;
        }

        bool inZone = false;
        foreach (var screen in System.Windows.Forms.Screen.AllScreens)
        {
            var bounds = screen.Bounds;
            // Scale is taken at each monitor's centre so the wake zone uses that monitor's own
            // DPI.
            double scale = GetScreenScale(
                bounds.Left + (bounds.Width / 2),
                bounds.Top + (bounds.Height / 2));
            if (IsInWakeZone(
                physX,
                physY,
                bounds.Left,
                bounds.Top,
                bounds.Right,
                bounds.Bottom,
                scale,
                dockBounds,
                _cornerRevealed))
            {
                inZone = true;
                break;
            }
        }

        var bars = FindAll();
        if (inZone)
        {
            if (!_cornerRevealed)
            {
                _cornerRevealed = true;
                foreach (var bar in bars)
                {
                    NativeMethodsShell.ShowWindow(bar, NativeMethodsShell.SW_SHOWNOACTIVATE);
                }
            }
        }
        else if (_cornerRevealed || bars.Any(bar => NativeMethodsShell.IsWindowVisible(bar)))
        {
            _cornerRevealed = false;
            foreach (var bar in bars)
            {
                NativeMethodsShell.ShowWindow(bar, NativeMethodsShell.SW_HIDE);
            }
        }
    }

    /// <summary>
    /// Re-hides bars that Windows showed on its own (Explorer restores them on some focus and
    /// work-area changes) while this service owns the hidden state. A flyout lease, a corner
    /// reveal or a UAC prompt each own visibility, so nothing is touched while one is active.
    /// </summary>
    public static void SuppressUnexpectedShow()
    {
        if (!HiddenByUs || _flyoutLease > 0 || _cornerRevealed || _uacActive) return;
        foreach (var bar in FindAll())
        {
            if (NativeMethodsShell.IsWindowVisible(bar))
            {
                NativeMethodsShell.ShowWindow(bar, NativeMethodsShell.SW_HIDE);
            }
        }
    }

    public static bool RevealForSystemFlyout()
    {
        if (!HiddenByUs) return false;
        // Leases are counted so nested flyouts keep the taskbar shown until the last one restores.
        _flyoutLease++;
        foreach (var bar in FindAll())
        {
            NativeMethodsShell.ShowWindow(bar, NativeMethodsShell.SW_SHOWNOACTIVATE);
        }
        return true;
    }

    public static void RestoreAfterSystemFlyout()
    {
        // Clamped at zero so an unmatched restore never drives the count negative and blocks a
        // later re-hide.
        _flyoutLease = Math.Max(0, _flyoutLease - 1);
        if (!HiddenByUs || _flyoutLease > 0) return;
        foreach (var bar in FindAll())
        {
            NativeMethodsShell.ShowWindow(bar, NativeMethodsShell.SW_HIDE);
        }
    }

    /// <summary>Called from OnExit and the crash path. Does nothing if this service never changed the taskbar.</summary>
    public static void RestoreOnExit()
    {
        if (_originalAppBarState is not int original) return;
        try
        {
            // Writes back the captured state exactly, including its auto-hide bit, instead of just
            // clearing auto-hide.
            SetAppBarState(original);
            foreach (var bar in FindAll())
            {
                NativeMethodsShell.ShowWindow(bar, NativeMethodsShell.SW_SHOW);
            }
            HiddenByUs = false;
            CurrentMode = TaskbarHideMode.None;
            _flyoutLease = 0;
            _uacActive = false;
        }
        catch (Exception error)
        {
            // Only the exception type is logged; this method never throws, so it can run on the
            // crash path.
            App.Log("(taskbar) restore unavailable: " + error.GetType().Name);
        }
    }

    private const int AppBarAutoHide = 0x1;
    private const int AppBarAlwaysOnTop = 0x2;

    private static int? _originalAppBarState;
    private static int _flyoutLease;
    private static bool _cornerRevealed;

    private static void CaptureOriginalState()
    {
        // Captured once per process; later calls keep the first value so the state written by this
        // service is never taken as the original.
        if (_originalAppBarState != null) return;
        var data = NewData();
        _originalAppBarState = unchecked((int)NativeMethodsShell.SHAppBarMessage(
            NativeMethodsShell.ABM_GETSTATE,
            ref data));
    }

    private static void SetAppBarState(int value)
    {
        var data = NewData();
        data.lParam = value;
        NativeMethodsShell.SHAppBarMessage(NativeMethodsShell.ABM_SETSTATE, ref data);
    }

    private static NativeMethodsShell.APPBARDATA NewData()
    {
        return new NativeMethodsShell.APPBARDATA
        {
            cbSize = (uint)Marshal.SizeOf<NativeMethodsShell.APPBARDATA>(),
            hWnd = NativeMethodsShell.FindWindow("Shell_TrayWnd", null)
        };
    }

    /// <summary>
    /// Effective scale of the monitor containing the physical-pixel point (x, y), returning
    /// DPI / 96. Falls back to 1.0 (treat as physical pixels as-is) if anything goes unavailable.
    /// </summary>
    private static double GetScreenScale(int x, int y)
    {
        try
        {
            var monitor = NativeMethods.MonitorFromPoint(
                new NativeMethods.POINT { X = x, Y = y },
                NativeMethods.MONITOR_DEFAULTTONEAREST);
            if (monitor != IntPtr.Zero
                && NativeMethods.GetDpiForMonitor(monitor, NativeMethods.MDT_EFFECTIVE_DPI, out var dpiX, out _) == 0
                && dpiX > 0)
            {
                // Effective DPI over 96 gives the scale; 144 DPI gives 1.5.
                return dpiX / 96.0;
            }
        }
        catch (Exception)
        {
        }

        return 1.0;
    }

    private static List<IntPtr> FindAll()
    {
        var bars = new List<IntPtr>();
        var primary = NativeMethodsShell.FindWindow("Shell_TrayWnd", null);
        if (primary != IntPtr.Zero)
        {
            bars.Add(primary);
        }

        // Each extra monitor has its own bar with this class name, found only by enumerating; the
        // callback returns true to keep enumerating.
        NativeMethodsShell.EnumWindows((window, _) =>
        {
            var className = new StringBuilder(64);
            if (NativeMethodsShell.GetClassName(window, className, className.Capacity) > 0
                && className.ToString() == "Shell_SecondaryTrayWnd")
            {
                bars.Add(window);
            }
            return true;
        }, IntPtr.Zero);

        return bars;
    }
}
