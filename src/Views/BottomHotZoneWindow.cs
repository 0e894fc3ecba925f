/*
 * Shows a topmost, non-activating strip 3 DIPs tall along the bottom of the primary screen, whose
 * mouse enter and move events pass the cursor to TaskbarService and ask the dock to reveal. A
 * DispatcherTimer also polls the cursor, idling at 2000 ms when neither a taskbar hide by this app
 * nor an auto-hidden dock is in effect and running at 220 ms otherwise. Active ticks suppress
 * unexpected taskbar shows, forward the pointer in taskbar auto-hide mode, and reveal the dock
 * when the cursor lies in the bottom band of any screen. Every mouse path returns early while the
 * desktop shell is locked.
 */
using System.Windows;
using System.Windows.Interop;
using SydaFen.Services.Win32;

namespace SydaFen.Views;

/// <summary>
/// 贴附屏幕底部的近乎透明的窄窗口，作为 Dock 自动隐藏时唤出鼠标的触发区。
/// </summary>
public class BottomHotZoneWindow : Window
{
    private const double ZoneHeight = 3;
    /// <summary>
    /// Reveal band height in DIPs; each screen's DpiScale converts it to physical pixels before it
    /// is compared with the raw cursor position.
    /// </summary>
    private const double BottomBandDip = 6;

    private readonly System.Windows.Threading.DispatcherTimer _fallbackPoll;
    public BottomHotZoneWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        // Alpha 0x01 rather than 0: fully transparent pixels of a transparent window are not
        // hit-tested, so the minimal alpha keeps mouse events arriving while the strip stays
        // effectively invisible.
        Background = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(0x01, 0xFF, 0xFF, 0xFF));
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        Height = ZoneHeight;
        Title = "Momi Desk BottomHotZone";

        SourceInitialized += (_, _) => Services.Appearance.BackdropService.DisableDwmBackdrop(this);
        Reposition();

        // Queued with BeginInvoke so Reposition runs on the window's dispatcher thread after the
        // display change.
        EventHandler onDisplayChanged = (_, _) =>
        {
            Dispatcher.BeginInvoke(new Action(Reposition));
        };
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += onDisplayChanged;

        // 鼠标一旦进入此窗口即点燃 Dock 的展开判定（在 Dock 贴底时亦有效）
        MouseEnter += (_, _) =>
        {
            if (App.CurrentApp is { IsDesktopShellLocked: true })
            {
                return;
            }

            if (SydaFen.Services.Win32.NativeMethods.GetCursorPos(
                    out SydaFen.Services.Win32.NativeMethods.POINT mouseEvent))
            {
                SydaFen.Services.Win32.TaskbarService.UpdatePointer(
                    mouseEvent.X, mouseEvent.Y);
                App.CurrentApp.Dock?.RevealFromHotZone();
            }
        };

        MouseMove += (_, _) =>
        {
            if (App.CurrentApp is { IsDesktopShellLocked: true })
            {
                return;
            }

            if (SydaFen.Services.Win32.NativeMethods.GetCursorPos(
                    out SydaFen.Services.Win32.NativeMethods.POINT mouseEvent))
            {
                SydaFen.Services.Win32.TaskbarService.UpdatePointer(
                    mouseEvent.X, mouseEvent.Y);
                App.CurrentApp.Dock?.RevealFromHotZone();
            }
        };

        // Locals captured by the Tick closure that persist between ticks: the cached screen list,
        // the last cursor position and the time of the last suppression.
        DisplayScreen[] cachedScreens = Array.Empty<DisplayScreen>();
        long lastScreenRefresh = 0;
        NativeMethods.POINT lastPt = default;
        long lastSuppressTick = 0;
        _fallbackPoll = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(220)
        };
        _fallbackPoll.Tick += (_, _) =>
        {
            if (App.CurrentApp is { IsDesktopShellLocked: true })
            {
                return;
            }

            // 体积极小的一次光标查询（GetCursorPos 无锁且不被 SendInput 干扰）。
            // 原始热区窗口在 UAC 下收不到任何消息；低频轮询消除对它的依赖。
            var dock = App.CurrentApp.Dock;
            // Auto-hide forwarding needs AutoHide mode; any hide mode other than NoChange, while
            // hidden by this app, keeps the timer active.
            bool taskbarAutoHide = TaskbarService.CurrentMode == TaskbarHideMode.AutoHide
                                   && TaskbarService.HiddenByUs;
            bool taskbarAnyHide = TaskbarService.HiddenByUs
                                  && TaskbarService.CurrentMode != TaskbarHideMode.NoChange;
            bool dockAutoHide = dock is { IsAutoHidden: true };
            // The 1500 and 300 ms checks mean the interval is written only when switching between
            // idle (2000 ms) and active (220 ms).
            if (!taskbarAnyHide && !dockAutoHide)
            {
                // 无需追踪鼠标时降低轮询频率。
                if (_fallbackPoll.Interval.TotalMilliseconds < 1500)
                {
                    _fallbackPoll.Interval = TimeSpan.FromMilliseconds(2000);
                }
                return;
            }

            if (_fallbackPoll.Interval.TotalMilliseconds > 300)
            {
                _fallbackPoll.Interval = TimeSpan.FromMilliseconds(220);
            }

            // While UAC is active, suppression runs on every active tick, before the cursor
            // checks.
            if (TaskbarService.HiddenByUs
                && TaskbarService.IsUacActive)
            {
                TaskbarService.SuppressUnexpectedShow();
            }

            if (!NativeMethods.GetCursorPos(
                    out var pos))
            {
                return;
            }

            long tick = Environment.TickCount64;
            // An unmoved cursor is skipped only within 1000 ms of the last suppression and outside
            // UAC; for example, with suppression 600 ms ago the tick returns, but after 1000 ms it
            // proceeds again.
            if (pos.X == lastPt.X && pos.Y == lastPt.Y
                && !TaskbarService.IsUacActive
                && tick - lastSuppressTick < 1000)
            {
                return;
            }

            lastPt = pos;

            // In FullyHide mode each processed tick suppresses; in other modes only while the
            // cursor is above physical Y 400.
            if (TaskbarService.HiddenByUs)
            {
                if (TaskbarService.CurrentMode ==
                        TaskbarHideMode.FullyHide
                    || pos.Y < 400)
                {
                    lastSuppressTick = tick;
                    TaskbarService.SuppressUnexpectedShow();
                }
            }

            // Cursor positions above physical Y 400 end the tick with no pointer update or reveal.
            if (pos.Y < 400)
            {
                return;
            }

            if (taskbarAutoHide)
            {
                TaskbarService.UpdatePointer(pos.X, pos.Y);
            }

            if (!dockAutoHide)
            {
                return;
            }

            // Screens are re-read at most every 3000 ms, or when the cache is empty.
            if (cachedScreens.Length == 0 || tick - lastScreenRefresh > 3000)
            {
                cachedScreens = DisplayScreen.AllScreens;
                lastScreenRefresh = tick;
            }

            // Stops at the first screen whose band contains the cursor, so the dock is revealed at
            // most once per tick.
            foreach (var screen in cachedScreens)
            {
                var b = screen.Bounds;
                if (IsInRevealBand(pos.X, pos.Y,
                        b.Left, b.Top, b.Width, b.Height,
                        screen.DpiScale, BottomBandDip))
                {
                    dock.RevealFromHotZone();
                    break;
                }
            }
        };
        _fallbackPoll.Start();

        Closed += (_, _) =>
        {
            _fallbackPoll.Stop();
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= onDisplayChanged;
        };
    }

    /// <summary>
    /// Physical Y must lie within scale times bottomBandDip of the bottom edge, edges included.
    /// Example: top 0, height 1080, scale 1.5 gives a threshold of 9, so Y 1071 to 1080 matches for
    /// X from boundsLeft to boundsLeft plus boundsWidth.
    /// </summary>
    public static bool IsInRevealBand(
        int physX, int physY,
        double boundsLeft, double boundsTop, double boundsWidth, double boundsHeight,
        double scale, double bottomBandDip = 6)
    {
        double threshold = bottomBandDip * scale;
        double bottom = boundsTop + boundsHeight;
        return physY <= bottom && physY >= bottom - threshold
            && physX >= boundsLeft && physX <= boundsLeft + boundsWidth;
    }

    /// <summary>
    /// Returns the effective DPI of the monitor nearest the point divided by 96, so 144 DPI gives
    /// 1.5; a missing monitor, a failed or zero DPI result, or an exception gives 1.0.
    /// </summary>
    private static double GetScreenScale(int physX, int physY)
    {
        try
        {
            var hMon = NativeMethods.MonitorFromPoint(
                new NativeMethods.POINT { X = physX, Y = physY },
                NativeMethods.MONITOR_DEFAULTTONEAREST);
            if (hMon != IntPtr.Zero
                && NativeMethods.GetDpiForMonitor(hMon,
                       NativeMethods.MDT_EFFECTIVE_DPI,
                       out uint dpiX, out _)
                   == NativeMethods.S_OK
                && dpiX > 0)
            {
                return dpiX / 96.0;
            }
        }
        catch { }
        return 1.0;
    }

    /// <summary>
    /// Sizes the strip to the primary screen only, in the DIP units SystemParameters reports,
    /// leaving ZoneHeight at the bottom.
    /// </summary>
    private void Reposition()
    {
        // 紧贴屏幕最底部
        Left = 0;
        Width = SystemParameters.PrimaryScreenWidth;
        Top = SystemParameters.PrimaryScreenHeight - ZoneHeight;
    }

    /// <summary>
    /// Adds the tool-window and no-activate extended styles to the existing ones, keeping the strip
    /// out of Alt+Tab and stopping clicks from activating it.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var helper = new WindowInteropHelper(this);
        IntPtr hwnd = helper.Handle;
        int ex = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE);
        NativeMethods.SetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE,
            ex | NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE);
    }
}
