/*
 * A hidden window whose dispatcher timer decides when App.CurrentApp.TopBar reveals or closes.
 * Each Poll returns early in several cases: the desktop shell is locked, the mode is "off", a
 * fullscreen foreground window is detected with no anchored popup open, or the cursor is still and
 * was last seen far from the top. The slow cases switch the timer to the 250 ms idle interval, and
 * the 45 ms interval is used near the top edge. Revealing needs the cursor to stay in a centered
 * band for 60 ms, and closing needs it outside the active surface for 120 ms. In "island" mode an
 * external file drag opens the shelf directly.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using SydaFen.Services;
using SydaFen.Services.Win32;

namespace SydaFen.Views;

/// <summary>
/// Layer-specific pointer proximity owner for the top bar. It owns all cursor
/// hit-testing and reveal/close policy while reading one active geometry model.
/// </summary>
public class TopHotZoneWindow : Window
{
    public TopHotZoneWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        // The window is 1×1 and placed at -10000, so it stays off-screen and only serves as the
        // owner of the polling timer.
        Width = Height = 1;
        Left = Top = -10000;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        Title = "Momi Desk Proximity";

        SourceInitialized += (_, _) =>
        {
            SydaFen.Services.Appearance.BackdropService.DisableDwmBackdrop(this);

            var h = new WindowInteropHelper(this).Handle;
            var ex = SydaFen.Services.Win32.NativeMethods.GetWindowLong(h,
                          SydaFen.Services.Win32.NativeMethods.GWL_EXSTYLE);
            // Tool-window, no-activate and transparent styles keep it out of Alt+Tab, stop it from
            // taking focus and let mouse input pass through.
            SydaFen.Services.Win32.NativeMethods.SetWindowLong(h, SydaFen.Services.Win32.NativeMethods.GWL_EXSTYLE,
                ex | SydaFen.Services.Win32.NativeMethods.WS_EX_TOOLWINDOW
                   | SydaFen.Services.Win32.NativeMethods.WS_EX_NOACTIVATE
                   | SydaFen.Services.Win32.NativeMethods.WS_EX_TRANSPARENT);
        };

        // Background priority runs each poll after input and rendering work on the UI thread.
        _poll = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background) { Interval = IdleInterval };
        _poll.Tick += Poll;
        _poll.Start();
        // Stopping the timer and unhooking Poll on close prevents further ticks against a closed
        // window.
        Closed += (_, _) => { _poll.Stop(); _poll.Tick -= Poll; };
    }

    private readonly System.Windows.Threading.DispatcherTimer _poll;
    /// <summary>
    /// TickCount64 timestamps for when dwell in the reveal band and absence from the active surface
    /// began; 0 means no timing is in progress.
    /// </summary>
    private long _enteredAt, _leftAt;
    private System.Drawing.Rectangle _cachedBounds;
    private double _cachedScale = 1.0;
    private long _cachedAt;
    private long _fullscreenCheckedAt;
    private bool _isFullscreen;
    /// <summary>
    /// The last cursor point, foreground handle and far-from-top result feed the idle early exit.
    /// </summary>
    private SydaFen.Services.Win32.NativeMethods.POINT _lastPt;
    private nint _lastFgHwnd;
    private bool _lastFarFromTop;

    private static readonly TimeSpan FastInterval = TimeSpan.FromMilliseconds(45);
    private static readonly TimeSpan IdleInterval = TimeSpan.FromMilliseconds(250);

    private void Poll(object? sender, EventArgs e)
    {
        // While the desktop shell is still loading, the top band must not
        // react to the pointer.
        var appGates = App.CurrentApp;
        if (appGates is not null && appGates.IsDesktopShellLocked)
        {
            return;
        }

        var top = App.CurrentApp?.TopBar;
        if (top is null) return;

        var tickNow = Environment.TickCount64;
        var mode = top.CurrentTopBarMode;
        if (mode == "off")
        {
            if (_poll.Interval != IdleInterval) _poll.Interval = IdleInterval;
            top.SyncWheelHook(false);
            top.SetFullscreenSuppressed(true);
            return;
        }

        var fg = SydaFen.Services.Win32.NativeMethods.GetForegroundWindow();
        // The fullscreen check is repeated only when the foreground window changes or 1200 ms have
        // passed since the last check.
        if (fg != _lastFgHwnd || tickNow - _fullscreenCheckedAt >= 1200)
        {
            _lastFgHwnd = fg;
            _fullscreenCheckedAt = tickNow;
            _isFullscreen = WindowChromeService.IsFullscreenForeground();
        }

        // An open anchored popup keeps the bar live even over a fullscreen window.
        if (_isFullscreen && !top.HasTopBarAnchoredPopupOpen)
        {
            if (_poll.Interval != IdleInterval) _poll.Interval = IdleInterval;
            top.SyncWheelHook(false);
            top.SetFullscreenSuppressed(true);
            // Clearing both timers means that leaving fullscreen starts reveal and close timing
            // from scratch.
            _enteredAt = 0; _leftAt = 0;
            return;
        }
        top.SetFullscreenSuppressed(false);

        if (!SydaFen.Services.Win32.NativeMethods.GetCursorPos(out var pt)) return;

        bool islandMode = mode == "island";

        // The early exit requires three things: the bar is hidden, the previous poll judged the
        // cursor far from the top, and the cursor has not moved.
        bool idleEarlyExitEligible = !top.IsRevealed && _lastFarFromTop &&
                     pt.X == _lastPt.X && pt.Y == _lastPt.Y;

        // In island mode a still cursor may be dragging a file, so the exit is skipped whenever an
        // external shell drag is reported.
        if (idleEarlyExitEligible && (!islandMode || !FileDragMonitor.PollExternalShellDrag()))
        {
            // A cursor that has not moved and is far from the top needs no work.
            return;
        }
        _lastPt = pt;

        // Cache the per-point monitor lookup. Refresh once the cached area no
        // longer contains the cursor, or after 2 s while the band is revealed
        // or the cursor is near the top, covering DPI changes.
        if (_cachedBounds.IsEmpty
            || !_cachedBounds.Contains(pt.X, pt.Y)
            || (tickNow - _cachedAt > 2000 && (top.IsRevealed || pt.Y <= _cachedBounds.Top + 60)))
        {
            var ds = DisplayScreen.FromPoint(pt.X, pt.Y);
            _cachedBounds = ds.Bounds;
            _cachedScale = ds.DpiScale;
            _cachedAt = tickNow;
        }
        var bounds = _cachedBounds;
        var scale = _cachedScale;

        var inShelfDrag = islandMode && FileDragMonitor.PollExternalShellDrag();

        if (!top.IsRevealed)
        {
            if (inShelfDrag)
            {
                // A dragged file means the user intends to drop it: open the shelf.
                _lastFarFromTop = false;
                if (_poll.Interval != FastInterval) _poll.Interval = FastInterval;
                top.IsHitTestVisible = true;
                top.SyncWheelHook(true);
                top.BeginAutoFileDragShelf(bounds.Left, bounds.Top, bounds.Width, scale);
                _enteredAt = 0;
                return;
            }

            // In island mode the threshold is 64 DIP scaled, so at scale 1.5 it is ceil(96) = 96
            // physical pixels below the top. Other modes use a fixed 60 physical pixels. A point
            // outside the cached bounds is never counted as far.
            bool farFromTop = islandMode
                ? !bounds.IsEmpty && bounds.Contains(pt.X, pt.Y) && pt.Y > bounds.Top + (int)Math.Ceiling(64 * scale)
                : ShouldFastSkipReveal(pt.X, pt.Y, bounds);
            _lastFarFromTop = farFromTop;
            if (farFromTop)
            {
                if (_poll.Interval != IdleInterval) _poll.Interval = IdleInterval;
                _enteredAt = 0;
                // Only non-island modes turn off hit testing on the bar while the cursor is away.
                if (!islandMode) top.IsHitTestVisible = false;
                top.SyncWheelHook(false);
                _leftAt = 0;
                return;
            }
            if (_poll.Interval != FastInterval) _poll.Interval = FastInterval;
        }
        else
        {
            _lastFarFromTop = false;
            if (_poll.Interval != FastInterval) _poll.Interval = FastInterval;
        }

        top.PrepareProximityOwner();

        bool cursorOverBar = islandMode && top.IsPointerOverBarOrToast(pt);
        // For example, an island bar 400 wide gives max(424, 180) = 424, while any other bar 300
        // wide gives the 600 minimum.
        double desiredWidth = Math.Max(top.Width + 24, islandMode ? 180.0 : 600.0);
        bool interested = IsInRevealBand(pt.X, pt.Y, bounds.Left, bounds.Top,
            bounds.Width, scale, desiredWidth, 10.0) || cursorOverBar;

        if (!top.IsRevealed)
        {
            if (!islandMode) top.IsHitTestVisible = false;
            top.SyncWheelHook(cursorOverBar);
            _leftAt = 0;
            if (!interested) { _enteredAt = 0; return; }
            if (_enteredAt == 0) _enteredAt = tickNow;
            // The first poll in the band only records _enteredAt. At 45 ms ticks, the reveal
            // usually happens on the second or third consecutive poll inside the band.
            if (tickNow - _enteredAt >= 60)
            {
                top.IsHitTestVisible = true;
                top.SyncWheelHook(true);
                top.RevealOnScreen(bounds.Left, bounds.Top, bounds.Width, scale);
                _enteredAt = 0;
            }
        }
        else
        {
            top.SyncWheelHook(true);
            _enteredAt = 0;

            // Closing is held off while a shelf drag is active, the pointer is inside the active
            // surface, snip dismissal is suppressed or a snip is running.
            if (inShelfDrag || top.PointerIsInsideActiveSurface(pt)
                || SydaFen.Services.Snip.SnipDismissalGuard.IsSuppressed
                || (App.CurrentApp?.Snip.IsSnipping ?? false))
            {
                _leftAt = 0;
            }
            else
            {
                if (_leftAt == 0) _leftAt = tickNow;
                // A 120 ms grace period stops brief excursions outside the surface from closing
                // the bar.
                if (tickNow - _leftAt >= 120)
                {
                    top.CloseFromPointer();
                    _leftAt = 0;
                }
            }
        }
    }

    /// <summary>
    /// True when the point lies on the given screen more than 60 physical
    /// pixels below its top edge, so no reveal can be involved.
    /// </summary>
    public static bool ShouldFastSkipReveal(int physX, int physY,
        System.Drawing.Rectangle screenBounds)
    {
        // Returning false here is not a skip, so the caller goes on evaluating the point.
        if (screenBounds.IsEmpty || !screenBounds.Contains(physX, physY))
        {
            return false;
        }

        if (physY > screenBounds.Top + 60)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Predicate for "should this point be revealing." Centered
    /// zone, <paramref name="zoneWidthDip"/> wide, top-anchored from
    /// y=<paramref name="boundsTop"/> to
    /// <paramref name="boundsTop"/> + <paramref name="topBandDip"/>
    /// (both scaled by <paramref name="scale"/>), never wider than the screen.
    /// </summary>
    public static bool IsInRevealBand(int physX, int physY,
        double boundsLeft, double boundsTop, double boundsWidth,
        double scale, double zoneWidthDip = 600,
        double topBandDip = 8)
    {
        // Non-finite or non-positive geometry yields false, so bad monitor data never triggers a
        // reveal.
        if (!double.IsFinite(scale) || scale <= 0 || boundsWidth <= 0
            || !double.IsFinite(boundsWidth)
            || !double.IsFinite(boundsLeft) || !double.IsFinite(boundsTop)
            || zoneWidthDip <= 0 || !double.IsFinite(zoneWidthDip)
            || topBandDip <= 0 || !double.IsFinite(topBandDip))
        {
            return false;
        }
        // Example: left 0, top 0, width 1920, scale 1.5, zone 600 and band 10 give halfZone =
        // min(960, 450) = 450 and bottom = 15. The band is then x 510–1410 and y 0–15.
        var halfZone = Math.Min(boundsWidth / 2, zoneWidthDip * scale / 2);
        var bottom = boundsTop + topBandDip * scale;
        return physY >= boundsTop && physY <= bottom
               && Math.Abs(physX - (boundsLeft + boundsWidth / 2)) <= halfZone;
    }

    /// <summary>
    /// Screen's DPI scale at a specific physical-pixel point.
    /// </summary>
    private static double GetScreenScale(int x, int y)
    {
        try
        {
            var pt = new SydaFen.Services.Win32.NativeMethods.POINT { X = x, Y = y };
            var mon = SydaFen.Services.Win32.NativeMethods.MonitorFromPoint(pt, 2); // MONITOR_DEFAULTTONEAREST
            if (mon != nint.Zero
                && SydaFen.Services.Win32.NativeMethods.GetDpiForMonitor(mon, 0, out var dpiX, out _) == 0
                && dpiX > 0)
            {
                // GetDpiForMonitor returns 0 on success; a dpiX of 144 gives 1.5.
                return dpiX / 96.0;
            }
        }
        catch (Exception) { }
        // A null monitor, a failed call, a non-positive DPI or any exception falls back to 1.0.
        return 1.0;
    }
}
