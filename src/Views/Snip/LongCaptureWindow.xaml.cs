/*
 * Runs an interactive long-screenshot session over a fixed screen region given in physical pixels.
 * It shows a toolbar window and a separate border window, and keeps both out of screen capture.
 * Once the window has loaded, a timed loop captures the region and passes each frame to a
 * LongCaptureStitcher. The loop either polls while the user scrolls by hand, or sends wheel input
 * itself and then captures. UpdateStats turns each stitch result into status text and decides when
 * auto-scroll stops. FinishWith ends the session at most once, guarded by _finished, and
 * OnWindowClosed handles any close that does not go through it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SydaFen.Services.Snip;
using SydaFen.Services.Win32;
using POINT = SydaFen.Services.Win32.NativeMethods.POINT;

namespace SydaFen.Views.Snip
{
    public partial class LongCaptureWindow : Window
    {
        /// <summary>
        /// Display-affinity value that leaves a window out of screen captures; the calls that use
        /// it are wrapped so any exception they throw is ignored.
        /// </summary>
        private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;

        [DllImport("user32.dll")]
        private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);

        /// <summary>Prevent this window from stealing focus from the target application.</summary>
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// Only the border window gets this style, so mouse clicks pass through it to the
        /// application underneath.
        /// </summary>
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        /// <summary>
        /// With this style the toolbar never takes activation, so keyboard focus stays with the
        /// application being scrolled.
        /// </summary>
        private const int WS_EX_NOACTIVATE = 0x08000000;
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// The capture region in physical screen pixels. It is divided by _dpiScale wherever a WPF
        /// position in DIPs is needed.
        /// </summary>
        private readonly Int32Rect _regionPhys;
        private Window? _borderWindow;
        private readonly LongCaptureStitcher _stitcher = new();
        private readonly System.Threading.CancellationTokenSource _cts = new();
        /// <summary>
        /// The capture loop reads this flag on every iteration to choose between sending wheel
        /// input and polling.
        /// </summary>
        private bool _autoScrolling;
        /// <summary>
        /// Counts NoChange results from auto-scroll frames; reaching 3 stops auto-scroll. It resets
        /// only on Appended or StartAutoScroll.
        /// </summary>
        private int _autoNoChangeCount;
        /// <summary>
        /// Counts NoMatch results from auto-scroll frames; any nonzero value cuts each scroll to
        /// one notch. It resets on Appended or StartAutoScroll.
        /// </summary>
        private int _autoConsecutiveNoMatch;
        /// <summary>
        /// Set once the session ends; FinishWith, CaptureStep, the loop and OnWindowClosed all
        /// check it so no work or event happens twice.
        /// </summary>
        private bool _finished;
        /// <summary>
        /// Device pixels per DIP, for example 1.5 at 144 DPI.
        /// </summary>
        private double _dpiScale = 1.0;

        /// <summary>
        /// The arguments are the exit action, the stitched bitmap (null on cancel or failure) and a
        /// rect holding the region origin and the bitmap's pixel size, or default on cancel.
        /// </summary>
        public event Action<SnipExitAction, BitmapSource?, Int32Rect>? Completed;

        public LongCaptureWindow(Int32Rect regionScreenPhys)
        {
            _regionPhys = regionScreenPhys;
            InitializeComponent();

            SourceInitialized += OnSourceInitialized;
            Loaded += OnLoaded;
            Closed += OnWindowClosed;
        }

        /// <summary>Prevent the toolbar from activating and taking keyboard focus.</summary>
        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
            {
                var exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
                // The new bits are OR'ed into the existing extended style, so styles WPF already
                // set are kept.
                SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);

                // Same capture exclusion as RegionBorderWindow so the toolbar itself
                // never shows up inside the stitched screenshot.
                try { SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE); } catch { /* not supported */ }
            }

            // Resolved here because the presentation source exists from this point on. PositionBar
            // runs next, and CreateAndShowBorderWindow runs later on Loaded; both rely on this
            // value.
            _dpiScale = ResolveDpiScale();
            PositionBar();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The border rectangle is drawn on a separate HWND we own so it never gets captured.
            CreateAndShowBorderWindow();

            try
            {
                // Resuming on the UI thread matters because CaptureStep updates controls.
                // Cancelling _cts makes the pending Task.Delay throw, which is caught below.
                await RunCaptureLoopAsync(_cts.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // expected when user finishes or closes window
            }
        }

        private async System.Threading.Tasks.Task RunCaptureLoopAsync(System.Threading.CancellationToken ct)
        {
            // Waits briefly before the first frame; the re-check that follows covers a finish or
            // close during that wait.
            await System.Threading.Tasks.Task.Delay(80, ct).ConfigureAwait(true);
            if (_finished || !IsLoaded || ct.IsCancellationRequested) return;

            CaptureStep(fromAutoScroll: false);

            // With auto-scroll each pass is wheel, 380 ms wait, then capture; otherwise it is a
            // 180 ms poll. Either way the stitcher decides whether the frame added anything.
            while (!_finished && !ct.IsCancellationRequested)
            {
                if (_autoScrolling)
                {
                    SendAutoScrollWheel();
                    await System.Threading.Tasks.Task.Delay(380, ct).ConfigureAwait(true);
                    // FinishWith can run during the delay, so this re-check stops a capture from
                    // happening after the session has ended.
                    if (_finished || ct.IsCancellationRequested) break;
                    CaptureStep(fromAutoScroll: true);
                }
                else
                {
                    await System.Threading.Tasks.Task.Delay(180, ct).ConfigureAwait(true);
                    if (_finished || ct.IsCancellationRequested) break;
                    CaptureStep(fromAutoScroll: false);
                }
            }
        }

        /// <summary>
        /// Send a mouse wheel scroll to the window under the capture region.
        /// Positions the cursor over the capture region if it's not already there,
        /// then dispatches a wheel-down via SendInput.
        /// Small regions scroll a single notch; taller ones scroll 2 notches.
        /// </summary>
        private void SendAutoScrollWheel()
        {
            // Warp the cursor to the center of the capture region so scroll is directed
            // at the right window. If the cursor is already inside the region, leave it.
            if (!GetCursorPos(out var cur)
                || (cur.X < _regionPhys.X || cur.X >= _regionPhys.X + _regionPhys.Width
                    || cur.Y < _regionPhys.Y || cur.Y >= _regionPhys.Y + _regionPhys.Height))
            {
                // Integer division: a region at X=100 with width 801 puts the cursor at X=500.
                SetCursorPos(_regionPhys.X + _regionPhys.Width / 2,
                             _regionPhys.Y + _regionPhys.Height / 2);
            }

            // A region 600 px tall with no NoMatch gets 2 notches; after any NoMatch, or for
            // regions under 420 px, it gets 1.
            int notchCount = _regionPhys.Height < 420 || _autoConsecutiveNoMatch > 0 ? 1 : 2;
            // A negative wheel delta, 120 per notch, scrolls down. The unchecked cast keeps the
            // two's-complement bits, so 2 notches gives -240, stored as 0xFFFFFF10.
            var scroll = new NativeMethods.INPUT
            {
                type = 0, // INPUT_MOUSE
                U = new NativeMethods.INPUTUNION
                {
                    mi = new NativeMethods.MOUSEINPUT
                    {
                        dwFlags = MOUSEEVENTF_WHEEL,
                        mouseData = unchecked((uint)(-120 * notchCount))
                    }
                }
            };
            // SendInput needs the marshalled size of one INPUT as its size argument.
            NativeMethods.SendInput(1, new[] { scroll }, System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.INPUT>());
        }

        private const uint INPUT_MOUSE = 0;
        private const uint MOUSEEVENTF_WHEEL = 0x0800;

        private void CreateAndShowBorderWindow()
        {
            // A scale of 0.1 or below is treated as 1.0.
            double scale = _dpiScale > 0.1 ? _dpiScale : 1.0;
            var border = new System.Windows.Controls.Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(46, 124, 246)),
                BorderThickness = new Thickness(2.5),
                Background = Brushes.Transparent,
                IsHitTestVisible = false
            };
            // Converts the region to DIPs and pads it by 3 DIPs on each side, so the 2.5-DIP
            // border sits outside the captured pixels. For example, X=300 and width 900 at scale
            // 1.5 give Left=197 and Width=606.
            var win = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
                ResizeMode = ResizeMode.NoResize,
                IsHitTestVisible = false,
                Left = _regionPhys.X / scale - 3,
                Top = _regionPhys.Y / scale - 3,
                Width = _regionPhys.Width / scale + 6,
                Height = _regionPhys.Height / scale + 6,
                Content = border
            };
            // The styles and capture exclusion are applied as soon as the border window's HWND
            // exists, before it is shown.
            win.SourceInitialized += (_, _) =>
            {
                var hwnd = new WindowInteropHelper(win).Handle;
                if (hwnd != IntPtr.Zero)
                {
                    var ex = GetWindowLong(hwnd, GWL_EXSTYLE);
                    SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
                    try { SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE); }
                    catch { /* not supported */ }
                }
            };
            // The reference is kept so CloseBorderWindow can close this window on finish or window
            // close.
            _borderWindow = win;
            win.Show();
        }

        private void PositionBar()
        {
            double scale = _dpiScale > 0.1 ? _dpiScale : 1.0;
            double regionLeft = _regionPhys.X / scale;
            double regionTop = _regionPhys.Y / scale;
            double regionBottom = (_regionPhys.Y + _regionPhys.Height) / scale;

            // Measuring with unlimited space gives the toolbar's natural size; 520×48 is used if
            // the measurement comes back as zero.
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double barW = DesiredSize.Width > 0 ? DesiredSize.Width : 520;
            double barH = DesiredSize.Height > 0 ? DesiredSize.Height : 48;

            // The virtual screen spans all monitors, in DIPs; the bar keeps an 8-DIP margin from
            // its edges.
            double vs = SystemParameters.VirtualScreenLeft;
            double vt = SystemParameters.VirtualScreenTop;
            double vr = vs + SystemParameters.VirtualScreenWidth;
            double vb = vt + SystemParameters.VirtualScreenHeight;

            // Default: directly below the region.
            double top = regionBottom + 10;
            // The bar goes below the region if it fits, otherwise above it. If it is still past
            // the top, it is placed 10 DIPs inside the region's top edge.
            if (top + barH > vb - 8)
            {
                // Not enough room below; put it above.
                top = regionTop - barH - 10;
            }
            // Still off-screen above: clamp inside virtual screen as a last resort.
            if (top < vt + 8) top = Math.Clamp(regionTop + 10, vt + 8, vb - barH - 8);

            // Math.Max keeps the clamp range valid when the bar is wider than the virtual screen.
            double left = Math.Clamp(regionLeft, vs + 8, Math.Max(vs + 8, vr - barW - 8));

            Left = left;
            Top = top;
        }

        private double ResolveDpiScale()
        {
            // M11 is the horizontal device scale. Without a source, the system DPI is used, with
            // values under 48 treated as 1.0; for example, 120 gives 1.25.
            var source = PresentationSource.FromVisual(this);
            if (source?.CompositionTarget != null)
                return source.CompositionTarget.TransformToDevice.M11;
            uint dpi = GetDpiForSystem();
            return dpi < 48 ? 1.0 : dpi / 96.0;
        }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        [DllImport("user32.dll")]
        private static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForSystem();

        private void CaptureStep(bool fromAutoScroll)
        {
            if (_finished) return;

            try
            {
                // If a capture or stitch throws, the error is logged and the step is skipped; the
                // loop keeps running.
                var frame = ScreenCaptureService.CaptureRegion(
                    _regionPhys.X,
                    _regionPhys.Y,
                    _regionPhys.Width,
                    _regionPhys.Height);

                var step = _stitcher.AddFrame(frame);
                UpdateStats(step, fromAutoScroll);
            }
            catch (Exception ex)
            {
                App.Log($"长截图采集帧失败: {ex.Message}");
            }
        }

        private void UpdateStats(LongCaptureStitcher.StitchStepResult step, bool fromAutoScroll)
        {
            // Until the stitcher has output, the displayed size falls back to the region's width
            // and height.
            int totalH = _stitcher.Width > 0 ? _stitcher.Width : _regionPhys.Width;
            int totalV = step.TotalHeight > 0 ? step.TotalHeight : _regionPhys.Height;

            StatsText.Text = $"长截图 · {totalH}×{totalV} px · {step.FrameCount} 帧";

            // ReachedLimit stops auto-scroll and Appended resets both counters. NoMatch and
            // NoChange are counted only for auto-scroll frames, and any other status changes no
            // counter.
            if (step.Status == LongCaptureStitcher.StitchStatus.ReachedLimit)
            {
                StopAutoScroll();
                HintText.Text = "已达到最大拼接高度上限，请点击完成";
                StatusDot.Fill = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                return;
            }

            if (step.Status == LongCaptureStitcher.StitchStatus.Appended)
            {
                _autoNoChangeCount = 0;
                _autoConsecutiveNoMatch = 0;
                StatusDot.Fill = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                HintText.Text = _autoScrolling
                    ? "自动滚动拼接中…"
                    : $"已拼接 +{step.AppendedRows}px，继续向下滚动或点击完成";
                return;
            }

            if (step.Status == LongCaptureStitcher.StitchStatus.NoMatch)
            {
                if (fromAutoScroll) _autoConsecutiveNoMatch++;
                StatusDot.Fill = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                HintText.Text = "滚动过快或画面跳变，请放慢速度滚动";
                return;
            }

            if (fromAutoScroll && step.Status == LongCaptureStitcher.StitchStatus.NoChange)
            {
                _autoNoChangeCount++;
                // Three unchanged auto-scroll frames in a row are taken as the bottom of the
                // content. A NoMatch in between does not reset this count.
                if (_autoNoChangeCount >= 3)
                {
                    StopAutoScroll();
                    HintText.Text = "已滚到底部，可点击完成或继续手动滚动";
                    StatusDot.Fill = new SolidColorBrush(Color.FromRgb(46, 124, 246));
                }
            }
        }

        #region Auto-scroll control

        /// <summary>
        /// The counters are reset so counts from an earlier run cannot stop this one at once.
        /// </summary>
        private void StartAutoScroll()
        {
            _autoScrolling = true;
            _autoNoChangeCount = 0;
            _autoConsecutiveNoMatch = 0;
            AutoScrollBtn.Content = "暂停滚动";
            AutoScrollBtn.Background = new SolidColorBrush(Color.FromRgb(46, 124, 246));
            HintText.Text = "自动滚动拼接中…";
        }

        private void StopAutoScroll()
        {
            _autoScrolling = false;
            AutoScrollBtn.Content = "自动滚动";
            AutoScrollBtn.Background = new SolidColorBrush(Color.FromArgb(0x1E, 0xFF, 0xFF, 0xFF));
        }

        private void OnToggleAutoScroll(object sender, RoutedEventArgs e)
        {
            if (_autoScrolling) StopAutoScroll();
            else StartAutoScroll();
        }

        #endregion

        private void FinishWith(SnipExitAction action)
        {
            if (_finished) return;
            _finished = true;
            // _finished is set and the token cancelled first, so the loop stops before the
            // stitcher is used or cleared here.
            _cts.Cancel();
            CloseBorderWindow();

            if (action == SnipExitAction.Cancel)
            {
                _stitcher.Clear();
                // Close raises OnWindowClosed, which skips its own Completed call because
                // _finished is already true.
                Close();
                Completed?.Invoke(SnipExitAction.Cancel, null, default);
                return;
            }

            BitmapSource? bitmap = null;
            try
            {
                // If the session ended before any frame was captured, one is captured now, so the
                // output is at least the region itself.
                if (_stitcher.FrameCount == 0)
                {
                    var frame = ScreenCaptureService.CaptureRegion(
                        _regionPhys.X, _regionPhys.Y, _regionPhys.Width, _regionPhys.Height);
                    _stitcher.AddFrame(frame);
                }

                bitmap = _stitcher.BuildBitmap();
            }
            catch (Exception ex)
            {
                App.Log($"长截图合成失败: {ex.Message}");
            }
            finally
            {
                // The stitcher is cleared whether or not building the bitmap succeeded.
                _stitcher.Clear();
            }

            Close();

            if (bitmap != null)
            {
                // The rect keeps the region origin but takes the stitched size, so its height can
                // be larger than the region's.
                var outputRect = new Int32Rect(
                    _regionPhys.X,
                    _regionPhys.Y,
                    bitmap.PixelWidth,
                    bitmap.PixelHeight);
                Completed?.Invoke(action, bitmap, outputRect);
            }
            else
            {
                // A failed build is reported to listeners as a cancel.
                Completed?.Invoke(SnipExitAction.Cancel, null, default);
            }
        }

        private void CloseBorderWindow()
        {
            try
            {
                // Any exception from closing is ignored, and the field is cleared so later calls
                // do nothing.
                _borderWindow?.Close();
            }
            catch { }
            _borderWindow = null;
        }

        private void OnBarMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            // Clicks whose original source is a Button are left for the button; a drag starts only
            // from other parts of the bar.
            if (e.OriginalSource is System.Windows.Controls.Button) return;
            try { DragMove(); } catch { /* ignore */ }
        }

        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                FinishWith(SnipExitAction.Cancel);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                FinishWith(SnipExitAction.Copy);
                e.Handled = true;
            }
        }

        private void OnOcrClick(object sender, RoutedEventArgs e) => FinishWith(SnipExitAction.Ocr);
        private void OnPinClick(object sender, RoutedEventArgs e) => FinishWith(SnipExitAction.Pin);
        private void OnSaveClick(object sender, RoutedEventArgs e) => FinishWith(SnipExitAction.Save);
        private void OnCopyClick(object sender, RoutedEventArgs e) => FinishWith(SnipExitAction.Copy);
        private void OnCancelClick(object sender, RoutedEventArgs e) => FinishWith(SnipExitAction.Cancel);

        /// <summary>
        /// Covers closes that did not go through FinishWith: it stops the loop, releases the
        /// stitcher's frames and reports a cancel.
        /// </summary>
        private void OnWindowClosed(object? sender, EventArgs e)
        {
            _cts.Cancel();
            _cts.Dispose();
            CloseBorderWindow();
            if (!_finished)
            {
                _finished = true;
                _stitcher.Clear();
                Completed?.Invoke(SnipExitAction.Cancel, null, default);
            }
        }
    }
}
