/*
 * Shows a narrow topmost strip at the left or right screen edge. The strip lists task groups as
 * tilted 3D thumbnail cards on an endlessly wrapping vertical carousel. Settings arrive through
 * ApplyConfiguration and group snapshots through UpdateState; both end in RenderCards, which
 * rebuilds the cards, and LayoutCarouselCards places them from the spring-driven scroll offset. In
 * auto-hide mode the strip slides off-screen; an 80 ms cursor poll and a thin hot-zone window
 * reveal it on the monitor whose edge the pointer touches, and retract it once the pointer stays
 * away. Card clicks, drags and menu items go to StageManagerService, with a ghost window following
 * the cursor during a drag.
 */
using SydaFen.Services.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Input;
using SydaFen.Models;
using SydaFen.Services.StageManager;
using WinMediaBrush = System.Windows.Media.Brush;

namespace SydaFen.Views.StageManager;

/// <summary>舞台条 v14.0 — 边缘「悬浮滚筒」</summary>
public partial class StageManagerStripWindow : Window
{
    /// <summary>
    /// Sizes are in DIPs. A slot is the card plus 24 of width and 16 of height, giving 172 x 114.
    /// </summary>
    private const double CardWidth = 148;
    private const double CardHeight = 98;
    private const double SlotWidth = CardWidth + 24;
    private const double SlotHeight = CardHeight + 16;
    /// <summary>
    /// Vertical distance between neighbouring carousel positions: 98 + 24 = 122, which is 8 more
    /// than the 114 slot height.
    /// </summary>
    private const double SlotPitch = CardHeight + 24;

    private readonly StageManagerService _service;
    /// <summary>
    /// One entry per rendered card, in the same order as the group list, so an entry's index is the
    /// MRU rank that LayoutCarouselCards turns into a slot. Trans is the card's RenderTransform,
    /// moved on each layout pass.
    /// </summary>
    private readonly List<(Grid Item, TranslateTransform Trans)> _carouselItems = new();
    /// <summary>
    /// Runs at Background priority on this window's dispatcher. It drives both edge-reveal
    /// detection and the recovery of drags whose mouse-up was missed.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _edgePollTimer;
    /// <summary>
    /// Its Value is the carousel scroll offset in DIPs, and every Updated tick re-lays out the
    /// cards.
    /// </summary>
    private readonly SpringAnimator _scrollSpring;
    private AppSettings _settings = new();
    private StageManagerState _state = new();

    private string? _lastActiveGroupId;
    /// <summary>
    /// Accumulated wheel target that the spring chases. Reset to 0 whenever the active group or the
    /// monitor changes, so the most recent card sits at the centre.
    /// </summary>
    private double _scrollTarget;
    /// <summary>
    /// _autoHidden is the mode set by SetAutoHidden. _pointerRevealed is true only while that mode
    /// is on and the pointer has pulled the strip out.
    /// </summary>
    private bool _autoHidden;
    private bool _pointerRevealed;
    /// <summary>
    /// Environment.TickCount64 stamps used as debounce timers by OnEdgePollTick; 0 means "not
    /// started".
    /// </summary>
    private long _edgeEnterTick;
    private long _edgeLeaveTick;

    // 拖拽状态
    private string? _dragGroupId;
    /// <summary>
    /// Card that captured the mouse on press. It is released in FinishDrag.
    /// </summary>
    private FrameworkElement? _dragSourceElement;
    /// <summary>
    /// Press position in screen pixels, compared with later moves against the 22-pixel drag
    /// threshold.
    /// </summary>
    private Point _dragStartScreen;
    private bool _isDraggingToMerge;
    /// <summary>
    /// Set when RenderCards is called mid-drag; FinishDrag performs the deferred rebuild.
    /// </summary>
    private bool _pendingRenderAfterDrag;
    private Window? _dragGhost;

    public bool IsClosed { get; private set; }
    /// <summary>
    /// True while the window exists and is shown, and either auto-hide is off or the pointer has
    /// currently revealed it.
    /// </summary>
    public bool IsStripCurrentlyVisible => !IsClosed && IsVisible && (!_autoHidden || _pointerRevealed);
    /// <summary>
    /// The strip's last computed placement in DIPs, set by both placement paths.
    /// </summary>
    public Rect TargetBoundsDip { get; private set; }

    /// <summary>屏幕边缘控件窗口壳（整屏边缘左侧或右侧）</summary>
    private Window? _hotZone;
    /// <summary>
    /// Frozen so a single instance can be shared as the Clip of every card.
    /// </summary>
    private static readonly Geometry CardClipGeometry = CreateCardClipGeometry();

    private static Geometry CreateCardClipGeometry()
    {
        var g = new RectangleGeometry(new Rect(0, 0, CardWidth, CardHeight), 14, 14);
        g.Freeze();
        return g;
    }
    /// <summary>
    /// "PRIMARY" is a placeholder. UpdateState and PlaceStripOnMonitor replace it with a real
    /// monitor key from StageWindowInterop or a screen DeviceName.
    /// </summary>
    public string ActiveMonitorKey { get; private set; } = "PRIMARY";

    internal StageManagerStripWindow(StageManagerService service)
    {
        _service = service;
        InitializeComponent();
        SourceInitialized += (_, _) =>
        {
            // Applied on SourceInitialized because the HWND exists only from then on.
            WindowChromeService.ApplyNoActivate(this);
        };
        _scrollSpring = new SpringAnimator(0, 280, 28);
        // Each spring step moves the cards, which is how wheel scrolling animates.
        _scrollSpring.Updated += _ => LayoutCarouselCards();
        Loaded += (_, _) =>
        {
            // Placement waits for Loaded so the first LayoutCarouselCards sees real canvas sizes.
            PlaceStripOnMonitor(ActiveMonitorKey);
            LayoutCarouselCards();
            AnimateSlide();
        };
        CarouselCanvas.SizeChanged += (_, _) => LayoutCarouselCards();
        // Closing stops the timer and spring and tears down the two helper windows, so no further
        // ticks or layouts touch the closed window.
        Closed += (_, _) =>
        {
            IsClosed = true;
            _edgePollTimer.Stop();
            _scrollSpring.Stop();
            CloseDragGhost();
            CloseHotZone();
        };

        // An 80 ms interval means the 30 ms enter and 240 ms leave debounces in OnEdgePollTick
        // resolve on whole ticks, roughly 80 ms and 240–320 ms.
        _edgePollTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(80)
        };
        _edgePollTimer.Tick += OnEdgePollTick;
        _edgePollTimer.Start();
    }

    /// <summary>
    /// Re-places the strip, because the configured side may have changed, then ensures the hot zone
    /// and rebuilds the cards with the new display flags.
    /// </summary>
    internal void ApplyConfiguration(AppSettings settings)
    {
        _settings = settings;
        PlaceStripOnMonitor(ActiveMonitorKey);
        EnsureHotZone();
        RenderCards();
    }

    internal void UpdateState(StageManagerState state)
    {
        _state = state;
        // Replaces the "PRIMARY" placeholder with the real key, so the per-monitor dictionary
        // lookup below can match.
        if (string.IsNullOrWhiteSpace(ActiveMonitorKey) || string.Equals(ActiveMonitorKey, "PRIMARY", StringComparison.Ordinal))
            ActiveMonitorKey = StageWindowInterop.GetPrimaryMonitorKey();

        // Uses the active group recorded for this strip's monitor, or the global active group when
        // that monitor has no entry. The result may be null.
        var g = state.ActiveGroupsByMonitor.TryGetValue(
            ActiveMonitorKey,
            out var mg)
            ? mg.GroupId
            : state.ActiveGroup?.GroupId;

        // Only a change of active group resets the scroll. Plain state refreshes keep the user's
        // current carousel position.
        if (!string.Equals(_lastActiveGroupId, g, StringComparison.Ordinal))
        {
            _lastActiveGroupId = g;
            _scrollTarget = 0;
            // SnapTo jumps without animation, so the new active group's card does not visibly spin
            // into place.
            _scrollSpring.SnapTo(0);
        }

        RenderCards();
    }

    internal void HideStrip()
    {
        // The hot zone is hidden first, even when the strip itself is already hidden or closed, so
        // the edge stops triggering reveals.
        try { _hotZone?.Hide(); } catch { }
        if (IsClosed || !IsVisible) return;
        Hide();
    }

    internal void SetAutoHidden(bool hidden)
    {
        // Repeated calls with the same value do nothing, so callers need not track the mode
        // themselves.
        if (_autoHidden == hidden) return;
        _autoHidden = hidden;
        // Leaving auto-hide clears the reveal flag; otherwise a later return to auto-hide would
        // start in the revealed state.
        if (!hidden) _pointerRevealed = false;
        // The hot zone is shown only while auto-hiding a visible strip; in every other case it is
        // hidden.
        if (_autoHidden && IsVisible)
            EnsureHotZone();
        else
        {
            try { _hotZone?.Hide(); } catch { }
        }
        AnimateSlide();
    }

    /// <summary>
    /// 中心弹出索引序列：0, -1, 1, -2, 2 ...
    /// index=0 → 最近使用（正中，slotIndex=0）
    /// index=1 → 次新（slotIndex=-1）
    /// index=2 → 更早（slotIndex=1）
    /// 以此类推
    /// </summary>
    public static int CenterOutSlot(int mruRank)
    {
        // Negative ranks are treated like rank 0. Examples: rank 3 is odd, giving -((3+1)/2) = -2;
        // rank 4 is even, giving 4/2 = 2.
        if (mruRank <= 0) return 0;
        bool isOdd = (mruRank & 1) == 1;
        if (!isOdd)
            return mruRank / 2;      // 偶数: 正序
        else
            return -((mruRank + 1) / 2);  // 奇数: 负序
    }

    /// <summary>
    /// 无限循环的滚轮偏移量计算。
    /// 滚筒模式：所有卡片用无限轮转偏移量排列，鼠标滚轮控制 scrollOffset。
    /// slot 值表示卡片在滚筒上的"位置"，通过 offset % totalHeight 实现无限循环。
    /// </summary>
    public static double ComputeCircularOffset(int slot, int count, double scrollOffset, double pitch)
    {
        // With zero cards, a non-positive pitch or a single card, the only card sits on the centre
        // line.
        if (count <= 0 || pitch <= 0) return 0;
        if (count == 1) return 0;

        // 将 scrollOffset 限制到整个滚筒周期内，实现无限循环
        double totalHeight = count * pitch;
        // C#'s % keeps the dividend's sign, which is why the negative case is corrected next.
        // Example with 3 cards and pitch 122 (total 366): slot -1 at offset 0 gives -122, which
        // becomes 244, then at least the 183 half becomes -122, so the card sits one pitch above
        // centre.
        double wrappedOffset = (slot * pitch + scrollOffset) % totalHeight;

        // wrappedOffset 归一化到 [0, totalHeight)
        if (wrappedOffset < 0) wrappedOffset += totalHeight;

        // 判断是上方还是下方排列：靠近中线的归前，远离的归后
        // 当 slot 的绝对偏移 > totalHeight/2 时，该卡片在"另一半"显示（上方或下方）
        if (wrappedOffset >= totalHeight * 0.5)
        {
            // Folds the result into [-total/2, total/2). With 4 cards (total 488), slot -2 lands
            // exactly on 244 and goes to -244, so the exact-half card is drawn above the centre,
            // not below.
            wrappedOffset -= totalHeight;
        }

        return wrappedOffset;
    }

    public static (int X, int Y, int Width, int Height) ComputePhysicalStripRect(
        int waLeft, int waTop, int waRight, int waBottom,
        double scaleX, double scaleY, bool rightSide)
    {
        // Scales at or below 0.5, NaN or infinity fall back to 1.0. Every input and output is in
        // physical pixels of the work area.
        var sx = scaleX > 0.5 && double.IsFinite(scaleX) ? scaleX : 1.0;
        var sy = scaleY > 0.5 && double.IsFinite(scaleY) ? scaleY : 1.0;
        var waW = Math.Max(1, waRight - waLeft);
        var waH = Math.Max(1, waBottom - waTop);
        double logicalW = 196;
        // Logical height is the work-area height in DIPs minus 40, clamped to 360–760. Example: at
        // 1.5 scale with a 1400 px tall area, 1400/1.5 - 40 ≈ 893, which clamps to 760.
        double logicalH = Math.Min(760, Math.Max(360, waH / sy - 40));
        // Continuing that example: width = round(196 * 1.5) = 294 and height = round(760 * 1.5) =
        // 1140, both capped to the work area.
        int winW = Math.Min(waW, (int)Math.Round(logicalW * sx));
        int winH = Math.Min(waH, (int)Math.Round(logicalH * sy));
        int gap = (int)Math.Round(10 * sx);
        // The 10-DIP edge gap is scaled too: 15 px at 1.5. On a right side at 2560 this gives left
        // = 2560 - 294 - 15 = 2251, and top centres the strip: (1400 - 1140) / 2 = 130.
        int left = rightSide ? waRight - winW - gap : waLeft + gap;
        int top = waTop + (waH - winH) / 2;
        return (left, top, winW, winH);
    }

    private void PlaceStripOnMonitor(string? monitorKey = null)
    {
        var monitors = DisplayScreen.AllScreens;
        // Monitor keys are matched case-insensitively against DeviceName. An unknown or empty key
        // falls back to the primary screen, then to any screen.
        var targetScreen = !string.IsNullOrWhiteSpace(monitorKey)
            ? monitors.FirstOrDefault(s => string.Equals(s.DeviceName, monitorKey, StringComparison.OrdinalIgnoreCase))
            : null;
        targetScreen ??= DisplayScreen.PrimaryScreen ?? monitors.FirstOrDefault();

        if (targetScreen == null)
        {
            // With no screens at all, it uses the placeholder-free primary key and places the
            // strip in WPF's own primary work area in DIPs.
            ActiveMonitorKey = StageWindowInterop.GetPrimaryMonitorKey();
            PlaceStripInDipWorkArea(SystemParameters.WorkArea);
            return;
        }

        ActiveMonitorKey = string.IsNullOrWhiteSpace(targetScreen.DeviceName)
            ? StageWindowInterop.GetPrimaryMonitorKey()
            : targetScreen.DeviceName;

        // STITCH-v14.04: comparing physical monitor bounds with WPF work-area units plants the strip on the wrong screen in mixed-DPI setups. Convert once, stay in physical pixels until SetWindowPos accepts WPF values.
        var monitorFullBounds = targetScreen.Bounds;
        double dpiScaleX = 1, dpiScaleY = 1;
        try
        {
            // The DPI is read from the monitor nearest the screen's centre (flag 2 is
            // MONITOR_DEFAULTTONEAREST). A failing call keeps 1.0, and 96 DPI equals a scale of 1.
            var mon = SydaFen.Services.Win32.NativeMethods.MonitorFromPoint(
                new SydaFen.Services.Win32.NativeMethods.POINT { X = monitorFullBounds.Left + monitorFullBounds.Width / 2, Y = monitorFullBounds.Top + monitorFullBounds.Height / 2 }, 2);
            if (mon != nint.Zero && SydaFen.Services.Win32.NativeMethods.GetDpiForMonitor(mon, 0, out uint dx, out uint dy) == 0)
            {
                if (dx > 0) dpiScaleX = dx / 96.0;
                if (dy > 0) dpiScaleY = dy / 96.0;
            }
        }
        catch
        {
            /* keep 1.0 */
        }

        var wa = targetScreen.WorkingArea;
        // Any value other than "right", ignoring case, puts the strip on the left. The same test
        // is repeated wherever the side matters.
        bool rightSide = string.Equals(_settings.StageManagerSide, "right", StringComparison.OrdinalIgnoreCase);
        var rect = ComputePhysicalStripRect(wa.Left, wa.Top, wa.Right, wa.Bottom, dpiScaleX, dpiScaleY, rightSide);
        int left = rect.X, top = rect.Y, winW = rect.Width, winH = rect.Height;
        // The physical rectangle is divided by the monitor's own scale, so TargetBoundsDip is
        // expressed in that monitor's DIPs.
        TargetBoundsDip = new Rect(left / dpiScaleX, top / dpiScaleY, winW / dpiScaleX, winH / dpiScaleY);

        // STITCH-v15.4: WPF Width/Height properties were being multiplied by DPI when the HWND was not yet shown, making the strip migrate one extra screen. Position the physical HWND first, then only resize if Windows clamps it.
        IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd != nint.Zero)
        {
            StageWindowInterop.SetWindowPos(hwnd, nint.Zero, left, top, winW, winH,
                StageWindowInterop.SWP_NOZORDER | StageWindowInterop.SWP_NOACTIVATE);
            // If the window did not end up exactly where requested, the identical SetWindowPos is
            // issued once more; no further retries follow.
            if (StageWindowInterop.GetWindowRect(hwnd, out var wr) &&
                (wr.Left != left || wr.Top != top || wr.Width != winW || wr.Height != winH))
            {
                StageWindowInterop.SetWindowPos(hwnd, nint.Zero, left, top, winW, winH,
                    StageWindowInterop.SWP_NOZORDER | StageWindowInterop.SWP_NOACTIVATE);
            }
        }
        else
        {
            // Before the HWND exists, it falls back to WPF properties, using the DIP version of
            // the computed rectangle as the area to place in.
            PlaceStripInDipWorkArea(new Rect(left / dpiScaleX, top / dpiScaleY, winW / dpiScaleX, winH / dpiScaleY));
        }
    }

    private void PlaceStripInDipWorkArea(Rect wa)
    {
        // Size is recomputed from the given rectangle with the same 196-wide, 360–760-tall rules
        // as the physical path, plus a 10-DIP gap on the chosen side.
        double stripW = 196, stripH = Math.Min(760, Math.Max(360, wa.Height - 40));
        Width = stripW; Height = stripH;
        bool rightSide = string.Equals(_settings.StageManagerSide, "right", StringComparison.OrdinalIgnoreCase);
        Left = rightSide ? wa.Right - stripW - 10 : wa.Left + 10;
        Top = wa.Top + (wa.Height - stripH) / 2;
        TargetBoundsDip = new Rect(Left, Top, Width, Height);
    }

    private void AnimateSlide()
    {
        // The strip is hidden only in auto-hide mode while the pointer has not revealed it.
        bool hiddenMode = _autoHidden && !_pointerRevealed;
        bool rightSide = string.Equals(_settings.StageManagerSide, "right", StringComparison.OrdinalIgnoreCase);

        // When hidden, it slides Width + 28 DIPs outward, positive X for the right side and
        // negative for the left; when shown, it slides back to 0.
        var anim = new DoubleAnimation(
            hiddenMode ? (rightSide ? Width + 28 : -(Width + 28)) : 0,
            TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        StripSlide.BeginAnimation(TranslateTransform.XProperty, anim);
        // A slid-out strip stops taking mouse input, so its old area does not block clicks.
        IsHitTestVisible = !hiddenMode;

        // When showing a loaded strip, it is re-raised to the topmost band without moving, sizing
        // or activating it.
        if (!hiddenMode && IsLoaded)
        {
            IntPtr h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (h != nint.Zero)
                StageWindowInterop.SetWindowPos(h, new nint(StageWindowInterop.HWND_TOPMOST), 0, 0, 0, 0,
                    StageWindowInterop.SWP_NOMOVE | StageWindowInterop.SWP_NOSIZE | StageWindowInterop.SWP_NOACTIVATE);
        }
    }

    public static bool IsPointInHotEdge(int px, int py, int waLeft, int waTop, int waRight, int waBottom,
        bool rightSide, int sensitivityPx)
    {
        // The vertical range is inclusive, and only the horizontal band is tested. Example: right
        // side, waRight = 1920, s = 12 gives a hit for px ≥ 1908.
        if (py < waTop || py > waBottom) return false;
        // The band is never narrower than 4 pixels, whatever the setting.
        int s = Math.Max(4, sensitivityPx);
        return rightSide ? px >= waRight - s : px <= waLeft + s;
    }

    private void RevealFromEdge(string? monitorKey = null)
    {
        if (IsClosed || !_autoHidden) return;
        // The target monitor is the argument, else the current monitor, else the primary key.
        string key = string.IsNullOrWhiteSpace(monitorKey) ? (string.IsNullOrWhiteSpace(ActiveMonitorKey) ? StageWindowInterop.GetPrimaryMonitorKey() : ActiveMonitorKey) : monitorKey;
        bool monitorChanged = !string.Equals(ActiveMonitorKey, key, StringComparison.OrdinalIgnoreCase);
        // Repeated triggers on the same monitor while already revealed are ignored. This matters
        // because the hot zone's MouseMove calls here on every move.
        if (_pointerRevealed && !monitorChanged) return;

        PlaceStripOnMonitor(key);
        // A monitor switch resets the scroll and rebuilds the cards so the carousel restarts
        // centred on the new screen.
        if (monitorChanged)
        {
            _scrollTarget = 0;
            _scrollSpring.SnapTo(0);
            RenderCards();
        }
        _pointerRevealed = true;
        // Clears any running leave countdown so the strip does not retract right after being
        // revealed.
        _edgeLeaveTick = 0;
        AnimateSlide();
        // 悬浮滚筒：唤起舞台条后刷新当前屏缩略图
        _service.RequestThumbnailRefresh();
    }

    /// <summary>
    /// [STITCH-v14.4] 真正的屏幕边缘感应窗口。
    /// 一个独立的无边框窗口，附着于屏幕边缘（最左/最右侧），
    /// 鼠标触到这道 5px 的边缘（显示在最上层 + 鼠标进入时）就触发唤醒。
    /// </summary>
    private void EnsureHotZone()
    {
        if (IsClosed) return;
        // SystemParameters.WorkArea is the primary monitor's work area in DIPs, so the hot zone
        // always sits on the primary screen's edge. Edges on other monitors are detected only by
        // the polling in OnEdgePollTick.
        var wa = SystemParameters.WorkArea;
        bool rightSide = string.Equals(_settings.StageManagerSide, "right", StringComparison.OrdinalIgnoreCase);
        double hawX = 5;

        // The window and its handlers are created once; later calls only move and resize it.
        if (_hotZone == null)
        {
            _hotZone = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                // 近乎透明的边缘条
                Background = new SolidColorBrush(Color.FromArgb(1, 255, 255, 255)),
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
                ResizeMode = ResizeMode.NoResize,
                Title = "MomiDesk StageHotZone"
            };
            _hotZone.SourceInitialized += (_, _) => WindowChromeService.ApplyNoActivate(_hotZone);
            // Both events pass no monitor key, so RevealFromEdge reveals on the current monitor.
            _hotZone.MouseEnter += (_, _) => RevealFromEdge();
            _hotZone.MouseMove += (_, _) => RevealFromEdge();
        }

        _hotZone.Left = rightSide ? wa.Right - hawX : wa.Left;
        _hotZone.Top = wa.Top;
        _hotZone.Width = hawX;
        // The hot zone is at least 200 DIPs tall.
        _hotZone.Height = Math.Max(200, wa.Height);
        // The hot zone is only shown here; it is hidden by HideStrip, SetAutoHidden or closing.
        if (_autoHidden && !_hotZone.IsVisible) { _hotZone.Show(); }
    }

    private void CloseHotZone()
    {
        try { _hotZone?.Close(); } catch { }
        // Exceptions from Close are swallowed, and the field is cleared, so the next EnsureHotZone
        // builds a fresh window.
        _hotZone = null;
    }

    private void OnEdgePollTick(object? sender, EventArgs e)
    {
        // 拖拽进行中但左键已松开时，补走结束拖拽的路径。
        if (_dragGroupId != null && (StageWindowInterop.GetAsyncKeyState(1) & 0x8000) == 0)
            FinishDrag(true);

        if (IsClosed || !IsVisible || !_autoHidden)
            return;

        if (!StageWindowInterop.GetCursorPos(out var pt))
            return;

        // Falls back to a 1:1 scale before the window has a presentation source.
        var dip = PresentationSource.FromVisual(this) != null
            ? VisualTreeHelper.GetDpi(this)
            : new DpiScale(1, 1);

        bool rightSide = string.Equals(_settings.StageManagerSide, "right", StringComparison.OrdinalIgnoreCase);
        string? triggeredMonitor = null;
        foreach (var scr in DisplayScreen.AllScreens)
        {
            var b = scr.Bounds;
            // Screen bounds are tested inclusively on all four sides, so a point on a shared
            // border matches the first screen enumerated.
            if (pt.X < b.Left || pt.X > b.Right || pt.Y < b.Top || pt.Y > b.Bottom) continue;
            // Starts from this window's DPI and switches to the touched monitor's own DPI when the
            // native query succeeds.
            double scale = dip.DpiScaleX;
            try
            {
                var mon = SydaFen.Services.Win32.NativeMethods.MonitorFromPoint(
                    new SydaFen.Services.Win32.NativeMethods.POINT { X = b.Left + b.Width / 2, Y = b.Top + b.Height / 2 }, 2);
                if (mon != nint.Zero && SydaFen.Services.Win32.NativeMethods.GetDpiForMonitor(mon, 0, out uint dx, out _) == 0 && dx > 0)
                    scale = dx / 96.0;
            }
            catch { }

            // The sensitivity is clamped to 8–40 DIPs, then scaled to pixels. Example: 12 at 150%
            // gives 18 pixels from the edge.
            int sensPx = (int)Math.Round(Math.Clamp(_settings.StageManagerAutoHideSensitivity, 8, 40) * scale);
            if (IsPointInHotEdge(pt.X, pt.Y, b.Left, b.Top, b.Right, b.Bottom, rightSide, sensPx))
            {
                // The first matching screen wins. Screens without a DeviceName count as the
                // primary key.
                triggeredMonitor = string.IsNullOrWhiteSpace(scr.DeviceName)
                    ? StageWindowInterop.GetPrimaryMonitorKey()
                    : scr.DeviceName;
                break;
            }
        }

        bool inHotEdge = triggeredMonitor != null;

        // 舞台条自身区域（左右各留 24px 余量）。
        bool inStrip = false;
        // The strip's physical rectangle widened by 24 DIPs on each side counts as "inside", so
        // brushing past the edge does not start the retract countdown.
        IntPtr wh = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (wh != nint.Zero && StageWindowInterop.GetWindowRect(wh, out var wr))
        {
            int extra = (int)Math.Round(24 * dip.DpiScaleX);
            inStrip = pt.X >= wr.Left - extra && pt.X <= wr.Right + extra && pt.Y >= wr.Top && pt.Y <= wr.Bottom;
        }

        long now = Environment.TickCount64;

        if (!_pointerRevealed)
        {
            if (inHotEdge)
            {
                // Reveal needs the pointer in the band on two polls at least 30 ms apart, so one
                // 80 ms tick of dwell is enough and a single pass-through sample is not.
                if (_edgeEnterTick == 0) _edgeEnterTick = now;
                else if (now - _edgeEnterTick >= 30)
                {
                    RevealFromEdge(triggeredMonitor);
                }
            }
            else _edgeEnterTick = 0;
        }
        else
        {
            // While revealed, touching a different monitor's edge moves the strip there
            // immediately, without debounce.
            if (inHotEdge && !string.Equals(triggeredMonitor, ActiveMonitorKey, StringComparison.OrdinalIgnoreCase))
            {
                RevealFromEdge(triggeredMonitor);
            }
            else if (!inStrip && !inHotEdge && !_isDraggingToMerge)
            {
                // v15.2：离开后不要靠 MouseLeave（Topmost+透明+鼠标 hit-test 下可能漏报），
                // 改为"已揭露 + 鼠标离开舞台条 240ms"判定主动收回。
                if (_edgeLeaveTick == 0) _edgeLeaveTick = now;
                else if (now - _edgeLeaveTick >= 240)
                {
                    _pointerRevealed = false;
                    // Clears the enter stamp so the next reveal again needs a fresh dwell in the
                    // band.
                    _edgeEnterTick = 0;
                    AnimateSlide();
                }
            }
            else _edgeLeaveTick = 0;
        }
    }

    private void OnStripMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // With one card or none there is nothing to rotate. The event is then left unhandled.
        if (_carouselItems.Count <= 1) return;
        // A standard 120-unit wheel notch moves the target 162 DIPs, a little more than one
        // 122-DIP pitch. Wheel-up makes the offset grow.
        _scrollTarget += e.Delta * 1.35;
        _scrollSpring.SpringTo(_scrollTarget);
        e.Handled = true;
    }

    // ===== 卡片渲染 =====

    /// <summary>
    /// 舞台条展示的任务组列表：优先使用同步后的侧栏分组，否则回退到侧栏分组。
    /// </summary>
    private IReadOnlyList<StageGroup> GetGroupsForActiveMonitor()
    {
        // No filtering by monitor happens here: the synced sidebar list wins whenever it has any
        // entries, otherwise the plain sidebar list is used.
        return _state.SyncedSidebarGroups.Count > 0
            ? _state.SyncedSidebarGroups
            : _state.SidebarGroups;
    }

    private void RenderCards()
    {
        if (IsClosed) return;
        // Clearing the canvas mid-drag would remove the card holding mouse capture and break the
        // MouseUp path, so the rebuild is only flagged here and FinishDrag performs it.
        if (_dragGroupId != null)
        {
            // 禁止 Clear 正在 Capture 的源卡片，避免 MouseUp 后打断拖拽流程。
            _pendingRenderAfterDrag = true;
            return;
        }
        _pendingRenderAfterDrag = false;
        CarouselCanvas.Children.Clear();
        _carouselItems.Clear();
        var groups = GetGroupsForActiveMonitor();
        // Resets the window's opacity to 1 on every rebuild.
        Opacity = 1;
        if (groups.Count == 0)
        {
            var empty = new Border
            {
                Width = CardWidth, Height = 76, CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush(Color.FromArgb(210, 245, 247, 250)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
                BorderThickness = new Thickness(1.2),
                Child = new TextBlock
                {
                    Text = "当前屏暂无其他任务组", FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
            // The empty notice is centred vertically but never placed above 20 DIPs. Before
            // layout, the canvas height is estimated as window height minus 24, at least 320.
            Canvas.SetLeft(empty, 14); Canvas.SetTop(empty, Math.Max(20, ((CarouselCanvas.ActualHeight > 0 ? CarouselCanvas.ActualHeight : Math.Max(320, Height - 24)) - 76) * 0.5));
            CarouselCanvas.Children.Add(empty);
            return;
        }

        // Cards lean toward the screen centre: -20 degrees about the Y axis on the right side, +20
        // on the left.
        double tilt = string.Equals(_settings.StageManagerSide, "right", StringComparison.OrdinalIgnoreCase) ? -20 : 20;
        foreach (var g in groups)
        {
            var card = BuildStageCard(g, tilt);
            var trans = new TranslateTransform(0, 0);
            card.RenderTransform = trans;
            Canvas.SetLeft(card, 6);
            CarouselCanvas.Children.Add(card);
            _carouselItems.Add((card, trans));
        }
        // Positions are computed immediately, so new cards do not flash at Y = 0.
        LayoutCarouselCards();
    }

    private void LayoutCarouselCards()
    {
        int cnt = _carouselItems.Count;
        if (cnt == 0) return;

        // The same height estimate as the empty notice is used before the canvas has been
        // measured.
        double canvasH = CarouselCanvas.ActualHeight > 0 ? CarouselCanvas.ActualHeight : Math.Max(320, Height - 24);
        // Centre slot top, for example (700 - 114) / 2 = 293 on a 700-DIP canvas. The card with
        // slot -1 then sits at 293 - 122 = 171.
        double center = (canvasH - SlotHeight) * 0.5;
        double offset = _scrollSpring.Value;

        for (int i = 0; i < cnt; i++)
        {
            // List index i is the MRU rank, so the newest group gets slot 0 and older groups
            // alternate above and below it.
            double slotOffset = ComputeCircularOffset(CenterOutSlot(i), cnt, offset, SlotPitch);
            double y = center + slotOffset;

            _carouselItems[i].Trans.Y = y;

            // 可见性：卡片顶部以上或底部以下 20px 外时隐藏
            bool inView = y > -(SlotHeight + 20) && y < canvasH + 20;
            _carouselItems[i].Item.Visibility = inView ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private Grid BuildStageCard(StageGroup group, double tiltAngle)
    {
        // 悬浮滚筒：单层原图卡片（无 glow 幽灵）
        var primary = group.PrimaryWindow;
        var outer = new Grid
        {
            Width = SlotWidth,
            Height = SlotHeight,
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            Tag = group.GroupId
        };

        var thumbHost = new Grid { Width = CardWidth, Height = CardHeight };

        var miniCorner = new Grid { Width = CardWidth, Height = CardHeight };
        miniCorner.Clip = CardClipGeometry;

        // The stacked layout is used only when the group has several windows and at least one has
        // a thumbnail. Otherwise it falls back to the single primary thumbnail, or a gradient with
        // the app icon.
        if (group.Windows.Count > 1 && group.Windows.Any(w => w.Thumbnail != null))
        {
            // 次要窗口在左上方作为底层，主窗口叠放在右下方
            var win2 = group.Windows.Skip(1).FirstOrDefault(w => w.Thumbnail != null) ?? group.Windows[1];

            double cw = 128, ch = 82;
            var miniClip = new RectangleGeometry(new Rect(0, 0, cw, ch), 10, 10);
            miniClip.Freeze();
            var mini = new Border
            {
                Width = cw,
                Height = ch,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(4, 4, 0, 0),
                CornerRadius = new CornerRadius(10),
                Clip = miniClip,
                BorderBrush = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Background = win2.Thumbnail != null
                    ? new ImageBrush(win2.Thumbnail) { Stretch = Stretch.UniformToFill }
                    : new SolidColorBrush(Color.FromRgb(232, 237, 244))
            };
            miniCorner.Children.Add(mini);

            // The front card is 2 DIPs larger than the back one and anchored bottom-right, so it
            // overlaps the back card's lower-right area.
            var mainCw = cw + 2; var mainCh = ch + 2;
            var mainClip = new RectangleGeometry(new Rect(0, 0, mainCw, mainCh), 11, 11);
            mainClip.Freeze();
            var mainWin = new Border
            {
                Width = mainCw,
                Height = mainCh,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 3, 3),
                Clip = mainClip,
                CornerRadius = new CornerRadius(11),
                BorderBrush = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)),
                BorderThickness = new Thickness(1.2),
                Background = primary?.Thumbnail != null
                    ? new ImageBrush(primary.Thumbnail) { Stretch = Stretch.UniformToFill }
                    : new SolidColorBrush(Color.FromRgb(242, 244, 248))
            };
            miniCorner.Children.Add(mainWin);

        }
        else
        {
            // 单层：直接使用主窗口缩略图
            if (primary?.Thumbnail != null)
            {
                miniCorner.Children.Add(new System.Windows.Controls.Image
                {
                    Source = primary.Thumbnail,
                    Stretch = Stretch.UniformToFill,
                    SnapsToDevicePixels = true
                });
            }
            else
            {
                var fallback = new Grid
                {
                    Background = new LinearGradientBrush(
                        Color.FromRgb(242, 244, 248), Color.FromRgb(228, 233, 240), 45)
                };
                if (group.AppIcon != null)
                    fallback.Children.Add(new System.Windows.Controls.Image
                    {
                        Source = group.AppIcon, Width = 34, Height = 34,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                miniCorner.Children.Add(fallback);
            }
        }

        // Hidden until hover, and shown then only if the setting allows it. The button lives
        // inside the 2D visual hosted on the 3D quad, so it stays clickable through the
        // Viewport2DVisual3D.
        var closeBtn = new Button
        {
            Width = 20,
            Height = 20,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 6, 0),
            Visibility = Visibility.Collapsed,
            Cursor = Cursors.Hand,
            Background = new SolidColorBrush(Color.FromArgb(190, 30, 41, 59)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Content = new TextBlock { Text = "✕", FontSize = 10, FontWeight = FontWeights.Bold }
        };
        closeBtn.Click += (_, e) =>
        {
            // Marking the click handled keeps it from also counting as a card press.
            e.Handled = true;
            _service.CloseGroupWindows(group.GroupId);
        };
        miniCorner.Children.Add(closeBtn);
        thumbHost.Children.Add(miniCorner);
        // The rounded outline is drawn above the thumbnail and ignores hits, so clicks reach the
        // content beneath it.
        thumbHost.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderBrush = new SolidColorBrush(Color.FromArgb(205, 255, 255, 255)),
            BorderThickness = new Thickness(1.2),
            IsHitTestVisible = false
        });

        // 轻量倾斜（缓动 2.5D）
        var axisRotation = new AxisAngleRotation3D(new Vector3D(0, 1, 0), tiltAngle);
        var scale3d = new ScaleTransform3D(1, 1, 1);
        var modelT = new Transform3DGroup();
        modelT.Children.Add(new RotateTransform3D(axisRotation));
        modelT.Children.Add(scale3d);

        var geom = new MeshGeometry3D();
        // The quad spans 2.2 x 1.46 units, which is close to the card's 148:98 aspect ratio, so
        // the thumbnail is not visibly stretched. Both triangles wind counter-clockwise as seen
        // from the camera on +Z.
        geom.Positions = new Point3DCollection { new Point3D(-1.1, 0.73, 0), new Point3D(1.1, 0.73, 0), new Point3D(1.1, -0.73, 0), new Point3D(-1.1, -0.73, 0) };
        geom.TextureCoordinates = new PointCollection { new Point(0, 0), new Point(1, 0), new Point(1, 1), new Point(0, 1) };
        geom.TriangleIndices = new Int32Collection { 0, 3, 2, 0, 2, 1 };

        var mat = new DiffuseMaterial(Brushes.White);
        // Marking the material as the visual host puts thumbHost on the quad as a live,
        // interactive texture, not a static brush.
        Viewport2DVisual3D.SetIsVisualHostMaterial(mat, true);
        var qv = new Viewport2DVisual3D { Geometry = geom, Material = mat, Visual = thumbHost, Transform = modelT };

        var vp = new Viewport3D { Width = SlotWidth, Height = SlotHeight, ClipToBounds = false };
        // The camera sits at z = 3.2 looking down -Z with a 42-degree field of view. ClipToBounds
        // false lets the tilted or enlarged card spill past the slot.
        vp.Camera = new PerspectiveCamera(new Point3D(0, 0, 3.2), new Vector3D(0, 0, -1), new Vector3D(0, 1, 0), 42);
        vp.Children.Add(new ModelVisual3D { Content = new AmbientLight(Colors.White) });
        vp.Children.Add(qv);

        outer.Children.Add(vp);

        // 显示应用图标（最多 3 个）
        if (_settings.StageManagerShowAppIcons)
        {
            // Chips are distinct icon references, at most three. When no window has an icon, the
            // group's app icon is used instead.
            var icons = group.Windows.Select(w => w.Icon)
                .Where(ic => ic != null).Distinct().Take(3).ToList();
            if (icons.Count == 0 && group.AppIcon != null) icons.Add(group.AppIcon);
            for (int ix = 0; ix < icons.Count; ix++)
            {
                var chip = new Border
                {
                    Width = 28,
                    Height = 28,
                    CornerRadius = new CornerRadius(8),
                    Background = new SolidColorBrush(Color.FromArgb(245, 255, 255, 255)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(60, 0, 0, 0)),
                    BorderThickness = new Thickness(0.8),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(4 + ix * 18, 0, 0, 2),
                    Padding = new Thickness(3),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                        { BlurRadius = 8, ShadowDepth = 2, Opacity = 0.25, Color = Colors.Black },
                    Child = new System.Windows.Controls.Image
                        { Source = icons[ix], Stretch = Stretch.Uniform }
                };
                chip.IsHitTestVisible = false;
                outer.Children.Add(chip);
            }
        }

        // 应用显性标识：任务组名称（叠放在卡片底部）
        var titlePill = new Border
        {
            CornerRadius = new CornerRadius(7),
            Background = new SolidColorBrush(Color.FromArgb(210, 17, 24, 39)),
            Padding = new Thickness(8, 3, 8, 3),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 2),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = group.Windows.Count > 1
                    ? $"{group.DisplayName} ({group.Windows.Count})"
                    : group.DisplayName,
                Foreground = Brushes.White,
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                MaxWidth = 136,
                TextTrimming = TextTrimming.CharacterEllipsis
            }
        };
        outer.Children.Add(titlePill);

        // Hover flattens the tilt to 0 and enlarges the card to 1.06 over 180 ms. MouseLeave
        // animates back to the tilt and 1.0 over 200 ms.
        outer.MouseEnter += (_, _) =>
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            axisRotation.BeginAnimation(AxisAngleRotation3D.AngleProperty,
                new DoubleAnimation(0, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
            scale3d.BeginAnimation(ScaleTransform3D.ScaleXProperty,
                new DoubleAnimation(1.06, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
            scale3d.BeginAnimation(ScaleTransform3D.ScaleYProperty,
                new DoubleAnimation(1.06, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
            titlePill.Visibility = Visibility.Visible;
            if (_settings.StageManagerShowCloseButton)
            {
                closeBtn.Visibility = Visibility.Visible;
            }
        };

        outer.MouseLeave += (_, _) =>
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            axisRotation.BeginAnimation(AxisAngleRotation3D.AngleProperty,
                new DoubleAnimation(tiltAngle, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
            scale3d.BeginAnimation(ScaleTransform3D.ScaleXProperty,
                new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
            scale3d.BeginAnimation(ScaleTransform3D.ScaleYProperty,
                new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
            titlePill.Visibility = Visibility.Collapsed;
            closeBtn.Visibility = Visibility.Collapsed;
        };

        outer.MouseLeftButtonDown += (_, e) =>
        {
            // Presses already handled, such as those consumed by the close button, do not start a
            // drag.
            if (e.Handled) return;
            _dragGroupId = group.GroupId;
            _dragSourceElement = outer;
            // The press point is stored in screen pixels, so the threshold check stays valid even
            // as the strip moves.
            _dragStartScreen = PointToScreen(e.GetPosition(this));
            _isDraggingToMerge = false;
            // Capture keeps MouseMove and MouseLeftButtonUp coming to this card after the pointer
            // leaves it.
            outer.CaptureMouse();
        };

        outer.MouseMove += (_, e) =>
        {
            if (_dragGroupId != group.GroupId || e.LeftButton != MouseButtonState.Pressed)
                return;
            // With drag-merge disabled, moves are ignored, but the release still goes through
            // FinishDrag as a click: switch, or merge with Shift.
            if (!_settings.StageManagerDragMergeEnabled)
                return;

            var cur = PointToScreen(e.GetPosition(this));
            if (!_isDraggingToMerge)
            {
                double dx = Math.Abs(cur.X - _dragStartScreen.X);
                double dy = Math.Abs(cur.Y - _dragStartScreen.Y);
                // A move of more than 22 pixels on either axis turns the press into a drag and
                // shows the ghost.
                if (dx > 22 || dy > 22)
                {
                    _isDraggingToMerge = true;
                    ShowDragGhost(group);
                }
            }
            if (_isDraggingToMerge)
                MoveDragGhost();
        };

        outer.MouseLeftButtonUp += (_, e) =>
        {
            if (_dragGroupId != group.GroupId)
                return;
            FinishDrag(true);
        };

        outer.LostMouseCapture += (_, _) =>
        {
            // A capture loss counts as a drop only when the button is already up. If the button is
            // still down, the poll timer finishes the drag on release.
            if (_dragGroupId == group.GroupId && (StageWindowInterop.GetAsyncKeyState(1) & 0x8000) == 0)
                FinishDrag(true);
        };

        outer.MouseRightButtonUp += (_, e) =>
        {
            // Marking the event handled stops it from reaching other handlers; the menu is built
            // fresh on every right-click.
            e.Handled = true;
            var menu = new ContextMenu();
            var raiseItem = new MenuItem { Header = "切换到此任务组", FontWeight = FontWeights.SemiBold };
            raiseItem.Click += (_, _) => _service.SwitchToGroup(group.GroupId);
            var mergeItem = new MenuItem { Header = "加入当前舞台 (并排)" };
            mergeItem.Click += (_, _) => _service.MergeGroupIntoActive(group.GroupId, ActiveMonitorKey);
            menu.Items.Add(raiseItem);
            menu.Items.Add(mergeItem);

            // Splitting is offered only for groups with more than one window.
            if (group.Windows.Count > 1)
            {
                var splitItem = new MenuItem { Header = "拆分此任务组" };
                splitItem.Click += (_, _) => _service.SplitAllFromGroup(group.GroupId);
                menu.Items.Add(splitItem);
            }

            var closeItem = new MenuItem { Header = "关闭此组窗口" };
            closeItem.Click += (_, _) => _service.CloseGroupWindows(group.GroupId);
            var blacklistItem = new MenuItem { Header = $"将 {group.DisplayName} 加入黑名单" };
            // The primary window's process name is blacklisted, or the group's display name when
            // there is no primary window.
            blacklistItem.Click += (_, _) => _service.BlacklistProcess(primary?.ProcessName ?? group.DisplayName);

            menu.Items.Add(new Separator());
            menu.Items.Add(closeItem);
            menu.Items.Add(blacklistItem);
            menu.IsOpen = true;
        };
        return outer;
    }

    private void ShowDragGhost(StageGroup group)
    {
        // Any earlier ghost is closed first, so at most one exists.
        CloseDragGhost();
        var ghostContent = new Border
        {
            Width = 136, Height = 88, CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(10, 132, 255)),
            BorderThickness = new Thickness(2),
            Child = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        Text = "松开显示到此屏幕", FontSize = 11, FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromRgb(10, 132, 255)),
                        HorizontalAlignment = HorizontalAlignment.Center
                    },
                    new TextBlock
                    {
                        Text = group.DisplayName, FontSize = 11.5, Foreground = Brushes.Black,
                        Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Center
                    }
                }
            }
        };
        _dragGhost = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = Brushes.Transparent, Topmost = true,
            ShowInTaskbar = false, ShowActivated = false, IsHitTestVisible = false,
            Width = 144, Height = 96, Content = ghostContent
        };
        _dragGhost.Show();
        MoveDragGhost();
    }

    private void MoveDragGhost()
    {
        if (_dragGhost == null || !StageWindowInterop.GetCursorPos(out var pt))
            return;
        IntPtr h = new System.Windows.Interop.WindowInteropHelper(_dragGhost).Handle;
        if (h != nint.Zero)
        {
            // Once the ghost has an HWND, it is moved in physical pixels, offset by 72 x 48 so its
            // 144 x 96 body is centred on the cursor.
            StageWindowInterop.SetWindowPos(h, new nint(StageWindowInterop.HWND_TOPMOST),
                pt.X - 72, pt.Y - 48, 0, 0,
                StageWindowInterop.SWP_NOSIZE | StageWindowInterop.SWP_NOACTIVATE);
            return;
        }
        // Without a handle, the cursor position is converted with this strip's DPI and the WPF
        // position properties are used instead.
        var dip = VisualTreeHelper.GetDpi(this);
        _dragGhost.Left = pt.X / dip.DpiScaleX - 72;
        _dragGhost.Top = pt.Y / dip.DpiScaleY - 48;
    }

    /// <summary>
    /// 结束当前卡片拖拽：跨屏拖放、按住 Shift 合并，或按点击切换到该任务组。
    /// </summary>
    private void FinishDrag(bool allowDrop)
    {
        string? gid = _dragGroupId;
        bool wasDragging = _isDraggingToMerge;
        var src = _dragSourceElement;
        // Drag state is cleared before releasing capture. ReleaseMouseCapture raises
        // LostMouseCapture, whose handler checks _dragGroupId, so clearing it first prevents a
        // second FinishDrag.
        _dragGroupId = null;
        _dragSourceElement = null;
        _isDraggingToMerge = false;
        CloseDragGhost();
        if (src != null && src.IsMouseCaptured)
            src.ReleaseMouseCapture();

        // After a drag past the threshold, a drop is sent only when released outside the strip;
        // releasing inside does nothing. Without a drag, Shift+release merges into the active
        // stage and a plain release switches to the group.
        if (!string.IsNullOrEmpty(gid) && allowDrop)
        {
            if (wasDragging)
            {
                // 真正的跨屏拖拽：鼠标在本条窗之外则拖到了目标屏，触发整组平移。
                if (StageWindowInterop.GetCursorPos(out var udPt))
                {
                    var wh = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                    bool insideSelf = false;
                    if (wh != nint.Zero && StageWindowInterop.GetWindowRect(wh, out var ownRect))
                    {
                        insideSelf = udPt.X >= ownRect.Left && udPt.X <= ownRect.Right
                            && udPt.Y >= ownRect.Top && udPt.Y <= ownRect.Bottom;
                    }
                    if (!insideSelf)
                    {
                        // The screen point is passed in physical pixels, as returned by
                        // GetCursorPos.
                        _service.DropGroupAtScreenPoint(gid, udPt.X, udPt.Y);
                    }
                }
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                _service.MergeGroupIntoActive(gid, ActiveMonitorKey);
            }
            else
            {
                _service.SwitchToGroup(gid);
            }
        }

        // Performs a rebuild that was requested while the drag was running, now that the captured
        // card can be removed safely.
        if (_pendingRenderAfterDrag)
        {
            _pendingRenderAfterDrag = false;
            RenderCards();
        }
    }

    private void CloseDragGhost()
    {
        // Exceptions from Close are swallowed and the field is cleared, so later calls and
        // MoveDragGhost see no ghost.
        try { _dragGhost?.Close(); } catch { }
        _dragGhost = null;
    }

}
