/*
 * Decides when the top bar may hide on pointer movement, and sets up, sizes and places the control
 * center popup. A proximity owner calls PrepareProximityOwner once, then calls
 * PointerIsInsideActiveSurface with a physical cursor point and CloseFromPointer once the pointer
 * has left. Both the owner path and the hit check stop the local _hideTimer. InitQuickSettings
 * wires the quick panel a single time: sizing, a 6-second background timer, radio change events
 * and cleanup on Closed. _controlCenterFromDock chooses whether the popup is sized and placed for
 * the bar or for a dock anchor, so it must be set before the sizing helpers run.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using SydaFen.Services;
using SydaFen.Services.Win32;
using WpfPoint = System.Windows.Point;

namespace SydaFen.Views;

public partial class TopBarWindow
{
    /// <summary>
    /// Guarded by _proximityOwned, so it takes effect once. It stops _hideTimer and stretches its
    /// interval to 30 seconds. Outside the Active and Expanded states, hit testing follows
    /// IsRevealed, so a bar that is not revealed does not take clicks.
    /// </summary>
    internal void PrepareProximityOwner()
    {
        if (_proximityOwned) return;
        _proximityOwned = true;
        _hideTimer.Stop();
        _hideTimer.Interval = TimeSpan.FromSeconds(30);
        if (_lastAppliedState is not DynamicIslandState.Active and not DynamicIslandState.Expanded)
            IsHitTestVisible = IsRevealed;
    }

    /// <summary>
    /// Stops _hideTimer on every call, whatever the answer. It returns true if the cursor is within
    /// the bar plus 8 px, or while the compact context menu is open. It also returns true inside an
    /// open popup plus 12 px, but the control center counts only when it is not anchored to the
    /// dock.
    /// </summary>
    internal bool PointerIsInsideActiveSurface(NativeMethods.POINT cursor)
    {
        _hideTimer.Stop();
        if (ContainsPhysical(Bar, cursor, 8.0) ||
            _compactContextMenu?.IsOpen == true ||
            (ControlCenterPopup.IsOpen && !_controlCenterFromDock && ContainsPopup(ControlCenterPopup, cursor)) ||
            (ThemingCenterPopup.IsOpen && ContainsPopup(ThemingCenterPopup, cursor)))
            return true;
        return false;
    }

    private static bool ContainsPopup(Popup popup, NativeMethods.POINT cursor)
        => popup.Child is FrameworkElement element && ContainsPhysical(element, cursor, 12.0);

    /// <summary>
    /// PointToScreen gives device pixels, the same space as the cursor point. Min and max order the
    /// corners before padding is added. At 100% scaling, with topLeft (100,0), bottomRight (300,40)
    /// and padding 8, the hit box is x 92..308 and y -8..48.
    /// </summary>
    private static bool ContainsPhysical(FrameworkElement element, NativeMethods.POINT cursor, double padding)
    {
        // Hidden or zero-sized elements never report a hit.
        if (!element.IsVisible || element.ActualWidth <= 0 || element.ActualHeight <= 0)
            return false;
        try
        {
            var topLeft = element.PointToScreen(new WpfPoint(0, 0));
            var bottomRight = element.PointToScreen(new WpfPoint(element.ActualWidth, element.ActualHeight));
            double minX = Math.Min(topLeft.X, bottomRight.X) - padding;
            double maxX = Math.Max(topLeft.X, bottomRight.X) + padding;
            double minY = Math.Min(topLeft.Y, bottomRight.Y) - padding;
            double maxY = Math.Max(topLeft.Y, bottomRight.Y) + padding;
            return cursor.X >= minX && cursor.X <= maxX && cursor.Y >= minY && cursor.Y <= maxY;
        }
        catch (InvalidOperationException)
        {
            // PointToScreen throws InvalidOperationException when the element has no
            // PresentationSource, for example a popup child that is not shown yet. That case
            // counts as outside.
            return false;
        }
    }

    internal void CloseFromPointer()
    {
        // 截图 GDI 叠加会短暂占用屏幕合成，鼠标轨迹与命中测试会误判为顶栏离开；
        // 截图会话内禁止指针驱动的收起，由光标切换 / 后台计时 / 截图完成收口
        if (SydaFen.Services.Snip.SnipDismissalGuard.IsSuppressed || App.CurrentApp?.Snip.IsSnipping == true)
            return;

        // 用户已展开 / 还在编辑的工具不应因鼠标偶尔飘出 Bar 立刻收起，否则输入框会丢光标、待办刚敲的字直接消失。
        var todoEditing = IslandTodoInput.IsKeyboardFocusWithin;
        // These checks run after the snip guard. Any one of them keeps the bar open.
        var historySearching = IslandClipSearch.IsKeyboardFocusWithin;
        var contextMenuOpen = _compactContextMenu?.IsOpen ?? false;
        if (_islandPinnedOpen || todoEditing || historySearching || contextMenuOpen)
            return;

        // When the control center is anchored to the dock, only the theming popup is closed and
        // the control center stays open while the bar retracts. Otherwise every popup closes
        // before retracting.
        if (_controlCenterFromDock)
        {
            ThemingCenterPopup.IsOpen = false;
            RetractFromPointer();
            return;
        }
        ClosePopups();
        RetractFromPointer();
    }

    /// <summary>与 Dock&quot;更多&quot;锚定关系探针（剪贴板历史等跨模块协调用）。不改变任何状态。</summary>
    public bool IsControlCenterAnchoredToDock => ControlCenterPopup.IsOpen && _controlCenterFromDock;

    /// <summary>
    /// Freezing makes the brush immutable, so WPF skips change tracking for it and the brush can be
    /// shared across threads.
    /// </summary>
    private static SolidColorBrush Frozen(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    // ═══ 控制中心快捷设置 ══════════════════════════════════════════════════
    internal void InitQuickSettings()
    {
        // The flag is set before the try block. A failure partway through is therefore logged once
        // and never retried.
        if (_quickInited) return;
        _quickInited = true;
        try
        {
            WidenPopup();
            FitControlCenterHeight();
            InjectQuickPanel();
            // Each time the popup opens, the height is fitted again and only the status part of
            // the quick panel is refreshed. The full sync is left to the timer tick.
            ControlCenterPopup.Opened += (_, _) =>
            {
                FitControlCenterHeight();
                SyncQuickPanel(statusOnly: true);
            };
            // Background priority lets input and rendering run ahead of the 6-second tick.
            _quickTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(6)
            };
            _quickTimer.Tick += (_, _) => OnQuickTick();
            _quickTimer.Start();
            // On Closed the handler stops both timers and detaches OnRadioChanged. This pairs with
            // the subscription made just below.
            Closed += (_, _) =>
            {
                _quickTimer?.Stop();
                _brightnessThrottle?.Stop();
                RadioService.Changed -= OnRadioChanged;
            };
            RadioService.Changed += OnRadioChanged;

            RadioService.QuickProbe();
            ProbeBrightnessAsync();
            App.Log("控制中心快捷设置已就绪（WiFi/蓝牙/亮度/音量/省电模式/投屏）");
        }
        catch (Exception ex)
        {
            App.Log("顶部快捷设置初始化失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Skipped in dock mode. Since w is at least 380, w - 24 is at least 356, so the border width
    /// always falls in 356..368. For example, Width 500 gives 368 and a HorizontalOffset of -308,
    /// and Width 300 gives 356 and -296.
    /// </summary>
    private void WidenPopup()
    {
        if (_controlCenterFromDock) return;
        if (ControlCenterPopup.Child is Border b)
        {
            double w = Math.Max(Width, 380);
            b.Width = Math.Min(368, Math.Max(260, w - 24));
            ControlCenterPopup.HorizontalOffset = -b.Width + 60.0;
        }
    }

    /// <summary>
    /// WidenPopup returns early while _controlCenterFromDock is true, so callers must clear that
    /// flag first, as OpenQuickCenter does.
    /// </summary>
    private void RestoreTopBarPopupPlacement()
    {
        ControlCenterPopup.PlacementTarget = Bar;
        ControlCenterPopup.Placement = PlacementMode.Bottom;
        ControlCenterPopup.VerticalOffset = 8;
        WidenPopup();
    }

    /// <summary>
    /// The dock path starts from the primary work area height. It then narrows to the screen that
    /// holds the anchor and to the space above the anchor. The bar path uses the current work area.
    /// </summary>
    private void FitControlCenterHeight()
    {
        if (_controlCenterFromDock)
        {
            var wa = SystemParameters.WorkArea;
            double popMax = wa.Height;
            double heightMax = TopBarLayoutPolicy.PopupHeight(popMax);
            if (_dockControlCenterAnchor is { } anchor && PresentationSource.FromVisual(anchor) is not null)
            {
                try
                {
                    var topLeft = anchor.PointToScreen(new System.Windows.Point(0, 0));
                    // WinForms Screen works in physical pixels, so its values are divided by the
                    // DPI scale to get DIPs. At 150%, a 1560 px working area gives popMax 1040.
                    var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)topLeft.X, (int)topLeft.Y));
                    var dpi = VisualTreeHelper.GetDpi(anchor);
                    // The scale is floored at 1.0, so a scale below 100% never enlarges the limit.
                    double scaleY = Math.Max(1.0, dpi.DpiScaleY);
                    popMax = screen.WorkingArea.Height / scaleY;
                    double anchorTop = topLeft.Y / scaleY;
                    double screenTop = screen.WorkingArea.Top / scaleY;
                    // Dock 在屏幕底部时 Top - ScreenTop 就是上方可用区，玻璃面板高度随之收缩
                    heightMax = Math.Min(TopBarLayoutPolicy.PopupHeight(popMax),
                        TopBarLayoutPolicy.DockPopupScrollerMaxHeight(anchorTop, screenTop));
                }
                catch { /* 首帧未定位时保守沿用预设值 */ }
            }
            else
            {
                heightMax = TopBarLayoutPolicy.PopupHeight(popMax);
            }
            // In dock mode the popup has a fixed width of 368, unlike the bar mode width computed
            // in WidenPopup.
            if (ControlCenterPopup.Child is Border b) b.Width = 368;
            CcScroller.MaxHeight = heightMax;
            return;
        }

        WidenPopup();
        var area = CurrentWorkArea();
        CcScroller.MaxHeight = TopBarLayoutPolicy.PopupHeight(area.Height);
    }

    /// <summary>内嵌折叠面板展开/折叠后：刷新玻璃层 + 滚动视口，并将展开的系统面板滚入视野。</summary>
    private void OnCcExpanderChanged(object sender, RoutedEventArgs e)
    {
        // The height is fitted at once. Glass and scrolling wait for Render priority, after layout
        // has run. IsOpen is checked again inside because the popup may close in between.
        if (!ControlCenterPopup.IsOpen) return;
        FitControlCenterHeight();
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
        {
            if (!ControlCenterPopup.IsOpen) return;
            if (ControlCenterPopup.Child is Border b) b.UpdateLayout();
            UpdatePopupGlass();
            if (CcSystemExpander.IsExpanded)
                CcSystemExpander.BringIntoView();
        }));
    }

    private void SyncStatusCluster()
    {
    }

    /// <summary>
    /// The timer keeps ticking while the popup is closed, but each tick does no work then.
    /// </summary>
    private void OnQuickTick()
    {
        if (!ControlCenterPopup.IsOpen) return;
        RadioService.RefreshAsync();
        SyncQuickPanel(statusOnly: false);
    }

    private void OnRadioChanged()
    {
        // Changed may be raised off the UI thread, so the handler re-posts itself to the
        // dispatcher before touching tiles.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(OnRadioChanged); return; }
        SyncRadioTiles();
    }

    private void OpenQuickCenter()
    {
        // The mode is read before ClosePopups runs. A second call while the popup is open under
        // the bar acts as a toggle and just closes it. A popup that was opened from the dock is
        // instead reopened under the bar.
        var openedFromDock = _controlCenterFromDock;
        var shouldToggleClosed = ControlCenterPopup.IsOpen && openedFromDock == false;
        ClosePopups();
        CloseUtilityHub();
        if (App.CurrentApp.Launchpad?.IsVisible == true)
            App.CurrentApp.Launchpad.HideLaunchpad();
        if (shouldToggleClosed) return;

        // The dock state is cleared before RestoreTopBarPopupPlacement so that its WidenPopup call
        // is not skipped.
        _controlCenterFromDock = false;
        _dockControlCenterAnchor = null;
        Reveal();
        RestoreTopBarPopupPlacement();
        SyncSwitches();
        SyncSystemInfo();
        SyncIconSizeSliders();
        // 强制刷新，避免 UI 线程卡顿（如大文件处理、异步刷新）导致控制中心永久显示"正在读取"
        RadioService.RefreshAsync(force: true);
        ControlCenterPopup.IsOpen = true;
    }
}
