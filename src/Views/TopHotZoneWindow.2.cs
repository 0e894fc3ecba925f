/*
 * Decides when the top bar appears and disappears by polling the cursor from an invisible,
 * click-through one-pixel window. Each tick first handles the "off" mode and full-screen
 * suppression. It then refreshes a cached monitor rectangle and DPI scale, and branches on whether
 * the bar is already revealed. A hidden bar is revealed after the pointer rests 60 ms in a band at
 * the top of the monitor, or at once in island mode when an external file drag starts. A revealed
 * bar is closed after the pointer has been away from its surfaces for 120 ms. The timer runs at 40
 * ms near the bar and 200 ms otherwise, and _enteredAt and _leftAt hold tick timestamps where 0
 * means no timing is in progress.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Snip;
using SydaFen.Services.Win32;
using Drawing = System.Drawing;

namespace SydaFen.Views {
    public class TopHotZoneWindow : Window {
        /// <summary>
        /// Runs at Input priority, and its interval is switched between FastInterval and
        /// IdleInterval on each tick as needed.
        /// </summary>
        private readonly DispatcherTimer _poll;
        /// <summary>
        /// Tick count of the first poll that found the pointer in the reveal band while the bar was
        /// hidden.
        /// </summary>
        private long _enteredAt;
        /// <summary>
        /// Tick count of the first poll that found the pointer outside every active surface while
        /// the bar was revealed.
        /// </summary>
        private long _leftAt;
        // 鼠标所在显示器的矩形缓存，避免 GetDpiForMonitor + Screen 查询被快轮询反复做。
        private Drawing.Rectangle _cachedBounds;
        /// <summary>
        /// DPI divided by 96, so a 144 DPI monitor gives 1.5.
        /// </summary>
        private double _cachedScale = 1.0;
        private long _cachedAt;
        private static readonly TimeSpan FastInterval = TimeSpan.FromMilliseconds(40);
        private static readonly TimeSpan IdleInterval = TimeSpan.FromMilliseconds(200);
        // 全屏检测 350ms 一次足够跟上"进入/退出全屏"的实际节奏。
        private long _fullscreenCheckedAt;
        private bool _isFullscreen;

        public TopHotZoneWindow() {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            // Parks a one-pixel window far off-screen, because it exists only to own the polling
            // timer.
            Width = Height = 1; Left = Top = -10000;
            ShowInTaskbar = false; ShowActivated = false; ResizeMode = ResizeMode.NoResize; Title = "Momi Desk Proximity";
            // The window handle exists only from SourceInitialized, so the extended styles are
            // added here: tool window keeps it out of Alt+Tab, no-activate keeps focus elsewhere,
            // and transparent lets mouse input pass through.
            SourceInitialized += (_, _) => {
                BackdropService.DisableDwmBackdrop(this);
                var handle = new WindowInteropHelper(this).Handle;
                var ex = NativeMethods.GetWindowLong(handle, NativeMethods.GWL_EXSTYLE);
                NativeMethods.SetWindowLong(handle, NativeMethods.GWL_EXSTYLE, ex | NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TRANSPARENT);
            };
            _poll = new DispatcherTimer(DispatcherPriority.Input) { Interval = IdleInterval };
            _poll.Tick += Poll;
            _poll.Start();
            // Stops the timer and detaches the handler so that no tick runs against a closed
            // window.
            Closed += (_, _) => {
                _poll.Stop();
                _poll.Tick -= Poll;
            };
        }

        private void Poll(object? sender, EventArgs e) {
            // Before the app has created its top bar there is nothing to drive, so the tick does
            // nothing.
            var bar = App.CurrentApp?.TopBar;
            if (bar == null) return;
            // Milliseconds since boot, the clock for every timestamp in this class.
            long now = Environment.TickCount64;
            var mode = bar.CurrentTopBarMode;
            // "off"：永远不揭露。
            if (mode == "off") {
                if (_poll.Interval != IdleInterval)
                    _poll.Interval = IdleInterval;
                bar.SyncWheelHook(false);
                bar.SetFullscreenSuppressed(true);
                return;
            }
            // 全屏直接抑制顶栏：间隔节流（350ms）。有锚定在顶栏的弹层时照常工作。
            if (now - _fullscreenCheckedAt >= 350) {
                _fullscreenCheckedAt = now;
                _isFullscreen = MemoryOptimizerService.IsFullscreenForeground();
            }
            // Resetting both timestamps stops a dwell or leave countdown begun before full screen
            // from firing when full screen ends.
            if (_isFullscreen && !bar.HasTopBarAnchoredPopupOpen) {
                if (_poll.Interval != IdleInterval)
                    _poll.Interval = IdleInterval;
                bar.SyncWheelHook(false);
                bar.SetFullscreenSuppressed(true);
                _enteredAt = 0;
                _leftAt = 0;
                return;
            }
            bar.SetFullscreenSuppressed(false);
            // 虚拟屏像素坐标：当前光标所在显示器 + DPI
            if (!NativeMethods.GetCursorPos(out var p)) return;
            // 鼠标离开缓存的显示器矩形，或缓存超过 2s 且已揭露/靠近顶部时才重新查。
            if (_cachedBounds.IsEmpty
                || !_cachedBounds.Contains(p.X, p.Y)
                || now - _cachedAt > 2000
                    && (bar.IsRevealed || p.Y <= _cachedBounds.Top + 60)) {
                var screen = System.Windows.Forms.Screen.FromPoint(new Drawing.Point(p.X, p.Y));
                _cachedBounds = screen.Bounds;
                _cachedScale = GetScreenScale(p.X, p.Y);
                _cachedAt = now;
            }
            var b = _cachedBounds;
            var scale = _cachedScale;
            bool islandMode = mode == "island";
            // Only island mode looks for an external shell file drag.
            bool autoFileDragActive = islandMode && FileDragMonitor.PollExternalShellDrag();
            if (!bar.IsRevealed) {
                // 外部文件拖拽进行中：直接打开文件暂存区
                if (autoFileDragActive) {
                    if (_poll.Interval != FastInterval)
                        _poll.Interval = FastInterval;
                    bar.IsHitTestVisible = true;
                    bar.SyncWheelHook(true);
                    bar.BeginAutoFileDragShelf(b.Left, b.Top, b.Width, scale);
                    _enteredAt = 0;
                    return;
                }
                // 远离顶部：跳过热区计算，退回空闲轮询
                bool farFromTop = islandMode
                    ? !b.IsEmpty && b.Contains(p.X, p.Y) && p.Y > b.Top + (int)Math.Ceiling(64 * scale)
                    : ShouldFastSkipReveal(p.X, p.Y, b);
                if (farFromTop) {
                    if (_poll.Interval != IdleInterval)
                        _poll.Interval = IdleInterval;
                    _enteredAt = 0;
                    if (!islandMode)
                        bar.IsHitTestVisible = false;
                    bar.SyncWheelHook(false);
                    _leftAt = 0;
                    return;
                }
                if (_poll.Interval != FastInterval)
                    _poll.Interval = FastInterval;
            } else if (_poll.Interval != FastInterval) {
                _poll.Interval = FastInterval;
            }
            bar.PrepareProximityOwner();
            // island 模式：岛/toast 区域也算在热区内；另外是顶部 10 dip 的揭露带。
            bool overBar = islandMode && bar.IsPointerOverBarOrToast(p);
            // The band is the wider of bar width plus 24 dip and 180 dip (island) or 600 dip, and
            // 10 dip tall. For example, an island bar 120 dip wide gives 180 dip, which at scale
            // 1.5 is 135 px either side of the monitor centre and 15 px deep.
            bool inside = IsInRevealBand(p.X, p.Y, b.Left, b.Top, b.Width, scale,
                    Math.Max(bar.Width + 24, islandMode ? 180 : 600), 10)
                || overBar;
            if (!bar.IsRevealed) {
                if (!islandMode)
                    bar.IsHitTestVisible = false;
                bar.SyncWheelHook(overBar);
                _leftAt = 0;
                // 鼠标离开热区 = 取消：没揭露就不揭露，且清掉悬停计时
                if (!inside) {
                    _enteredAt = 0;
                    return;
                }
                if (_enteredAt == 0) _enteredAt = now;
                // 悬停 60ms 后揭露
                if (now - _enteredAt >= 60) {
                    bar.IsHitTestVisible = true;
                    bar.SyncWheelHook(true);
                    bar.RevealOnScreen(b.Left, b.Top, b.Width, scale);
                    _enteredAt = 0;
                }
                return;
            }
            bar.SyncWheelHook(true);
            _enteredAt = 0;
            // While a snip is running or being dismissed, the bar is kept open even if the pointer
            // wanders off its surfaces.
            if (autoFileDragActive || bar.PointerIsInsideActiveSurface(p)
                || SnipDismissalGuard.IsSuppressed || (App.CurrentApp?.Snip.IsSnipping ?? false)) {
                // 鼠标仍在活跃表面（岛/弹层/toast），或截图/外部文件拖拽进行中时保持揭露。
                _leftAt = 0;
                return;
            }
            // 鼠标离开：120ms 后收回。
            if (_leftAt == 0) _leftAt = now;
            // About three 40 ms ticks away from the surfaces close the bar. Returning earlier
            // resets _leftAt through the branch above.
            if (now - _leftAt >= 120) {
                bar.CloseFromPointer();
                _leftAt = 0;
            }
        }

        /// <summary>
        /// 是否可以跳过热区计算：光标在该显示器内，且距顶部超过 60 像素。
        /// </summary>
        public static bool ShouldFastSkipReveal(
            int physX, int physY,
            Drawing.Rectangle screenBounds) {
            // An empty or non-matching rectangle returns false, so the caller does the full
            // hot-zone check instead of skipping.
            if (screenBounds.IsEmpty || !screenBounds.Contains(physX, physY))
                return false;
            return physY > screenBounds.Top + 60;
        }

        /// <summary>
        /// Takes physical pixel coordinates together with sizes in dip, which are converted by
        /// scale. The top edge itself counts as inside, and the band reaches topBandDip * scale
        /// pixels below it. Horizontally it is centred on the monitor and clamped to the monitor's
        /// width.
        /// </summary>
        public static bool IsInRevealBand(
            int physX, int physY,
            double boundsLeft, double boundsTop, double boundsWidth, double scale,
            double zoneWidthDip = 600, double topBandDip = 8) {
            // 无效 DPI/宽度兜底：scale<=0 或 boundsWidth<=0 时提前返回 false。
            if (!double.IsFinite(scale) || scale <= 0
                || boundsWidth <= 0 || !double.IsFinite(boundsWidth)
                || !double.IsFinite(boundsLeft) || !double.IsFinite(boundsTop)
                || zoneWidthDip <= 0 || !double.IsFinite(zoneWidthDip)
                || topBandDip <= 0 || !double.IsFinite(topBandDip))
                return false;
            // 热区半宽：zoneWidthDip 的一半，且不超过屏幕半宽。
            double zoneSpanPhys = Math.Min(boundsWidth / 2, zoneWidthDip * scale / 2);
            return physY >= boundsTop && physY <= boundsTop + topBandDip * scale
                && Math.Abs(physX - (boundsLeft + boundsWidth / 2)) <= zoneSpanPhys;
        }

        /// <summary>
        /// Returns the monitor's effective DPI over 96. It falls back to 1.0 when no monitor handle
        /// is found, the DPI query returns a non-zero HRESULT, the DPI is zero, or either call
        /// throws.
        /// </summary>
        private static double GetScreenScale(int x, int y) {
            try {
                var hMon = NativeMethods.MonitorFromPoint(new NativeMethods.POINT { X = x, Y = y }, NativeMethods.MONITOR_DEFAULTTONEAREST);
                if (hMon != IntPtr.Zero && NativeMethods.GetDpiForMonitor(hMon, NativeMethods.MDT_EFFECTIVE_DPI, out var dpiX, out _) == 0 && dpiX > 0)
                    return dpiX / 96.0;
            } catch (Exception) { }
            return 1.0;
        }
    }
}
