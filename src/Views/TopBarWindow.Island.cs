/*
 * Runs the island-style top bar at run time. It subscribes to app services (pomodoro, weather,
 * tasks, health reminders, system info, lyrics, file drag and the island monitor) and hands their
 * events to the window's dispatcher, where page-specific refreshes or a merged ApplyIslandState
 * pass run. Wheel input reaches one routine from two sources: the bar's own wheel event and a
 * global low-level mouse hook, which uses screen rectangles cached on the UI thread. Shared fields
 * such as _lastAppliedState, _currentPage, _clipboardOpen and the subscription flags decide which
 * handlers act. CleanupIsland undoes what AttachLiveDataSources adds, and the file also covers the
 * context menu, toasts, pinning and page selection.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Win32;

namespace SydaFen.Views;

/// <summary>
/// momi 小岛（Apple Dynamic Island 风格）。
/// 常态是一枚居中的药丸；悬停（或被 Toast 临时唤起）即展开成控制面板。
/// </summary>
public partial class TopBarWindow
{
    // ------------------------------------------------------------------
    // 主题 / 状态同步
    // ------------------------------------------------------------------

    /// <summary>同步页面缓存并按当前状态重排。</summary>
    internal void RefreshEnabledPages(IEnumerable<string>? overrideKeys = null)
    {
        // Calls from other threads are re-posted to the dispatcher with the same keys, so the page
        // cache and the UI are only touched on the window's thread.
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(new Action(() => RefreshEnabledPages(overrideKeys)));
            return;
        }
        // Explicit override keys take precedence over the saved setting. When both are null, the
        // policy decides the resolved list.
        _enabledPages = DynamicIslandPolicy.ResolveEnabledPages(overrideKeys ?? App.CurrentApp?.Settings.TopIslandEnabledPages);
        // The current page is pulled back into the enabled set, so disabling the page on screen
        // moves the island to a page that still exists.
        _currentPage = DynamicIslandPolicy.CoerceActivePage(_currentPage, _enabledPages);
        _compactContextMenu = null; // 菜单内容里有页面入口，下次右键按新的写
        var settings = App.CurrentApp?.Settings;
        // Saving the coerced page keeps the stored last page in step with what is actually shown.
        if (settings is not null) settings.TopIslandLastPage = (int)_currentPage;
        UpdatePagerDots();
        ApplyIslandState();
    }

    /// <summary>订阅各页的实时数据源（番茄钟/媒体/天气/待办/健康）。</summary>
    private void AttachLiveDataSources()
    {
        var app = App.CurrentApp;
        // Without a running App there is nothing to subscribe to, and the flags stay false so a
        // later call can still attach.
        if (app is null) return;
        // Each flag guards its own subscription, so repeated calls never add a second handler;
        // CleanupIsland clears the same flags when it detaches.
        if (!_pomodoroSubscribed) { app.Pomodoro.Changed += OnIslandPomodoroChanged; _pomodoroSubscribed = true; }
        if (!_weatherSubscribed) { app.Weather.Updated += OnIslandLiveSourceChanged; _weatherSubscribed = true; }
        if (!_tasksSubscribed) { app.TaskStore.Changed += OnIslandTasksChanged; _tasksSubscribed = true; }
        if (!_healthSubscribed) { app.HealthReminders.Changed += OnIslandHealthChanged; _healthSubscribed = true; }
        if (!_systemInfoSubscribed)
        {
            app.SystemInfo.Updated += OnIslandSystemInfoUpdated;
            _systemInfoSubscribed = true;
            var systemInfo = app.SystemInfo;
            // The battery signature is captured at subscribe time, so the first SystemInfo update
            // refreshes the island only if battery state really differs.
            _lastBatterySignature = (systemInfo.Snapshot is not null, systemInfo.BatteryPercent, systemInfo.OnAcPower, systemInfo.IsCharging);
        }
        // Lyrics are attached only while the bar is not off and media is shown.
        // ApplyIslandModeFromSettings attaches or detaches them later when those settings change.
        if (!_lyricsSubscribed && CurrentTopBarMode != "off" && app.Settings.TopIslandShowMedia)
        {
            app.Lyrics.Changed += OnIslandLiveSourceChanged;
            app.Lyrics.PlaylistChanged += OnIslandPlaylistChanged;
            app.Lyrics.StartMetadataMonitor();
            _lyricsSubscribed = true;
        }
        if (!_fileDragSubscribed)
        {
            FileDragMonitor.DragStateChanged += OnFileDragStateChanged;
            _fileDragSubscribed = true;
        }
        // 系统监控页的数据由常驻采集器驱动。
        if (!_sysMonSubscribed)
        {
            app.IslandMonitor.Updated += OnIslandSystemMonitorUpdated;
            _sysMonSubscribed = true;
        }
    }

    /// <summary>岛销毁前摘掉所有挂件 / 音乐 / 系统信息订阅与轮询。</summary>
    private void CleanupIsland()
    {
        // Timers and the playlist spring are stopped first so none of them fires into a window
        // being torn down.
        _toastTimer?.Stop();
        _eqTimer?.Stop();
        _clipCopyResetTimer?.Stop();
        _sliderHintTimer?.Stop();
        if (_sliderUnsupportedTip is not null) _sliderUnsupportedTip.IsOpen = false;
        StopPlaylistSpring();
        // The global wheel hook is removed here as well; otherwise a process-wide callback would
        // keep pointing at this window.
        UninstallWheelHook();
        DetachIslandClipboard();
        if (_fileDragSubscribed) { FileDragMonitor.DragStateChanged -= OnFileDragStateChanged; _fileDragSubscribed = false; }
        // A fallback monitor, if one exists, is owned by the window and is disposed here, unlike
        // the app-wide IslandMonitor, which is only deactivated below.
        if (_sysMonFallback is not null) { _sysMonFallback.Updated -= OnIslandSystemMonitorUpdated; _sysMonFallback.Dispose(); _sysMonFallback = null; }
        var app = App.CurrentApp;
        if (app is not null)
        {
            if (_pomodoroSubscribed) { app.Pomodoro.Changed -= OnIslandPomodoroChanged; _pomodoroSubscribed = false; }
            if (_weatherSubscribed) { app.Weather.Updated -= OnIslandLiveSourceChanged; _weatherSubscribed = false; }
            if (_tasksSubscribed) { app.TaskStore.Changed -= OnIslandTasksChanged; _tasksSubscribed = false; }
            if (_healthSubscribed) { app.HealthReminders.Changed -= OnIslandHealthChanged; _healthSubscribed = false; }
            if (_systemInfoSubscribed) { app.SystemInfo.Updated -= OnIslandSystemInfoUpdated; _systemInfoSubscribed = false; }
            if (_lyricsSubscribed)
            {
                app.Lyrics.Changed -= OnIslandLiveSourceChanged;
                app.Lyrics.PlaylistChanged -= OnIslandPlaylistChanged;
                app.Lyrics.StopMetadataMonitor();
                _lyricsSubscribed = false;
            }
            // The shared monitor is switched inactive before this window's handler is removed.
            if (_sysMonSubscribed) { app.IslandMonitor.SetActive(false); app.IslandMonitor.Updated -= OnIslandSystemMonitorUpdated; _sysMonSubscribed = false; }
        }
    }

    private void OnIslandSystemInfoUpdated()
    {
        // Events can arrive from service threads after shutdown starts; nothing is posted then.
        if (Dispatcher.HasShutdownStarted) return;
        // Background priority lets input and layout run ahead of these frequent telemetry updates.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            var info = App.CurrentApp?.SystemInfo;
            if (info is null) return;
            // 低电量提醒永远运行（与系统监控页开关无关）。
            EvaluateLowBatteryAlerts(info);
            // Device details are refreshed only while the system monitor page is visible in the
            // expanded panel with the clipboard closed.
            if (_lastAppliedState == DynamicIslandState.Expanded
                && _currentPage == DynamicIslandPage.SystemMonitor
                && !_clipboardOpen)
            {
                RefreshSystemMonitorDevices(info, -1, false, true);
            }
            // 电池签名（有无快照/电量/接电/充电）变化时才刷新小岛。
            var sig = (info.Snapshot is not null, info.BatteryPercent, info.OnAcPower, info.IsCharging);
            // Comparing the tuple skips island refreshes when only non-battery fields changed. For
            // example, (true, 80, false, false) followed by the same tuple does nothing.
            if (sig != _lastBatterySignature)
            {
                _lastBatterySignature = sig;
                OnIslandLiveSourceChanged();
            }
        }));
    }

    /// <summary>低电量提醒（电池 &lt;10%）：内置电池与蓝牙设备各一次，回升 ≥15% 后复位。</summary>
    private void EvaluateLowBatteryAlerts(SystemInfoService info)
    {
        // The policy picks the devices that count as low, with 10 passed as the threshold.
        var targets = DynamicIslandPolicy.FindLowBatteryDevices(
            info.BatteryPercent, info.HasBattery, info.IsCharging, info.OnAcPower, info.BluetoothDevices, 10);

        // 当前各设备电量（含本机内置电池）——用于判断"回升 ≥15%"。
        var current = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (info.HasBattery)
            current["host:pc"] = info.OnAcPower || info.IsCharging ? 100 : info.BatteryPercent;
        foreach (var d in info.BluetoothDevices)
        {
            // Bluetooth devices without an id fall back to a name-based key.
            var key = string.IsNullOrWhiteSpace(d.DeviceId) ? "bt:" + d.Name : d.DeviceId;
            current[key] = d.BatteryPercent;
        }

        // Iterating a copy allows removals from the set inside the loop. A device missing from the
        // current readings is also reset.
        foreach (var id in _lowBatteryAlertedDevices.ToList())
        {
            // For example: an alert raised at 9% stays silenced through a reading of 12%; a
            // reading of 15% clears it so a later drop can alert again.
            if (!current.TryGetValue(id, out var pct) || pct >= 15)
            {
                // 回升到 15% 及以上（充电回升，或蓝牙设备换新电池）后复位。
                _lowBatteryAlertedDevices.Remove(id);
            }
        }

        // Only the first newly low device is toasted per update. Another low device is not added
        // to the set yet, so it gets its toast on a later update.
        foreach (var t in targets)
        {
            // HashSet.Add returns false for devices already alerted, so each device alerts once
            // until it is reset.
            if (_lowBatteryAlertedDevices.Add(t.DeviceId))
            {
                ShowIslandToast("\uEBAA", $"{t.DisplayName} 电量过低 ({t.Percent}%)", "请及时连接电源充电", 5000);
                break; // 一次只弹一条，避免连弹
            }
        }
    }

    private void OnIslandTasksChanged()
    {
        if (Dispatcher.HasShutdownStarted) return;
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_lastAppliedState == DynamicIslandState.Expanded && _currentPage == DynamicIslandPage.Todo)
                RefreshTodoPage();
        }));
    }

    private void OnIslandHealthChanged()
    {
        if (Dispatcher.HasShutdownStarted) return;
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            // The health page is rebuilt only when visible and the clipboard is not covering it.
            if (_lastAppliedState == DynamicIslandState.Expanded && _currentPage == DynamicIslandPage.Health && !_clipboardOpen)
                RefreshHealthPage(CurrentHealthService());
        }));
    }

    private void OnIslandPomodoroChanged()
    {
        var pomo = _todoPomoOverride ?? App.CurrentApp?.Pomodoro;
        if (_lastAppliedState == DynamicIslandState.Expanded && _currentPage == DynamicIslandPage.Todo && !_clipboardOpen)
        {
            _ = Dispatcher.BeginInvoke(new Action(UpdateTodoTimerLive));
        }
        // When the timer is stopped and the collapsed pill shows neither pomodoro element, a full
        // island refresh would change nothing, so it is skipped.
        if (pomo is { Running: false } &&
            _lastAppliedState == DynamicIslandState.CompactPill &&
            IslandCompactPomodoro.Visibility != Visibility.Visible &&
            IslandCompactLyricPomo.Visibility != Visibility.Visible)
            return;
        OnIslandLiveSourceChanged();
    }

    private void OnIslandLiveSourceChanged()
    {
        if (Dispatcher.HasShutdownStarted) return;
        // 事件风暴（媒体会话快速切换）合批：队列里只挂一次刷新
        if (Interlocked.CompareExchange(ref _refreshQueued, 1, 0) != 0) return;
        // Only the call that flips _refreshQueued from 0 to 1 posts a refresh. Events arriving
        // before that refresh runs return early.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // The flag is cleared before ApplyIslandState, so events raised during or after this
            // pass queue a fresh refresh instead of being lost.
            Interlocked.Exchange(ref _refreshQueued, 0);
            // The refresh runs once some state has been applied (the last state is not -1), or
            // whenever the bar is in island mode.
            if (_lastAppliedState != (DynamicIslandState)(-1) || CurrentTopBarMode == "island")
                ApplyIslandState();
        }));
    }

    // ------------------------------------------------------------------
    // 折叠药丸 · 交互
    // ------------------------------------------------------------------

    /// <summary>折叠药丸：点击唤起展开面板（同时结束 Toast）。</summary>
    private void OnBarCompactClick(object? sender, MouseButtonEventArgs e)
    {
        // Clicks act only on the collapsed pill. Clearing the toast first lets Reveal show the
        // panel rather than the toast capsule.
        if (_lastAppliedState is DynamicIslandState.CompactPill)
        {
            _hasToast = false; _toastTimer?.Stop();
            Reveal();
            e.Handled = true;
        }
    }

    /// <summary>折叠药丸右键菜单：携带"切换页面/进入各功能工作台"的完整入口。</summary>
    private void OnBarCompactRightClick(object? sender, MouseButtonEventArgs e)
    {
        // The menu is built lazily and reused until RefreshEnabledPages clears it after the page
        // set changes.
        _compactContextMenu ??= BuildCompactContextMenu();
        _compactContextMenu.PlacementTarget = Bar;
        _compactContextMenu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// 鼠标滚轮翻页：药丸或展开面板上生效；悬停在可滚动列表上时让列表自己滚。
    /// </summary>
    private void OnBarPreviewMouseWheel(object? sender, MouseWheelEventArgs e)
    {
        if (_lastAppliedState == DynamicIslandState.Expanded && _clipboardOpen) return; // 剪贴板没有翻页概念
        if (_lastAppliedState is not (DynamicIslandState.CompactPill or DynamicIslandState.Expanded)) return;
        // When the pointer is over a list that can scroll, the event is left unhandled so the list
        // receives it.
        if (IsOverScrollableIslandList()) return; // 挂件自己的列表滚动不翻页
        HandleIslandWheelDelta(e.Delta, isHorizontal: false);
        // Marking the event handled keeps the wheel from also reaching controls inside the bar.
        e.Handled = true;
    }

    /// <summary>
    /// Depth-first search that returns the first ScrollViewer below root, never root itself, or
    /// null when there is none.
    /// </summary>
    private static ScrollViewer? FindDescendantScrollViewer(DependencyObject root)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is ScrollViewer sv) return sv;
            if (FindDescendantScrollViewer(child) is { } nested) return nested;
        }
        return null;
    }

    /// <summary>
    /// 鼠标悬停在可滚动的内容挂件上（播放列表/待办/拖放架/剪贴板列表）吗？是则滚轮留给列表自己滚。
    /// </summary>
    private bool IsOverScrollableIslandList()
    {
        // Lists only take the wheel in the expanded panel with the clipboard closed.
        if (_lastAppliedState != DynamicIslandState.Expanded || _clipboardOpen) return false;
        // An open, visible music playlist under the pointer always keeps the wheel.
        if (_currentPage == DynamicIslandPage.Music && _musicPlaylistOpen && IslandPlaylistViewport.IsVisible && IslandPlaylistViewport.IsMouseOver)
            return true;
        var scroller = _currentPage switch
        {
            DynamicIslandPage.Todo => IslandTodoScroller,
            DynamicIslandPage.Shelf => IslandShelfScroller,
            DynamicIslandPage.Clipboard => IslandClipList.IsMouseOver ? FindDescendantScrollViewer(IslandClipList) : null,
            _ => null
        };
        // A ScrollableHeight of 0.5 or less counts as nothing to scroll, so a list that fits its
        // content still lets the wheel turn pages.
        return scroller is not null && scroller.ScrollableHeight > 0.5
               && (scroller.IsMouseOver || (_currentPage == DynamicIslandPage.Clipboard && IslandClipList.IsMouseOver));
    }

    /// <summary>岛自有的滚轮翻页路由（Bar 预览滚轮 / 低级鼠标钩子共用）：累计满一步即翻页，折叠态时顺带展开。</summary>
    private void HandleIslandWheelDelta(int rawDelta, bool isHorizontal)
    {
        if (_lastAppliedState == DynamicIslandState.Expanded && _clipboardOpen) return; // 剪贴板没有翻页概念
        if (_lastAppliedState is not (DynamicIslandState.CompactPill or DynamicIslandState.Expanded)) return;

        // ConsumeWheelStep keeps the running delta and timestamps in the three ref fields. It
        // returns a nonzero step only once enough has built up; 0 means keep waiting.
        var step = DynamicIslandPolicy.ConsumeWheelStep(ref _wheelDeltaAccum, ref _lastWheelEventTick, ref _lastWheelStepTick,
            rawDelta, Environment.TickCount64, isHorizontal);
        if (step == 0) return;
        StepIslandPage(step);
        // Scrolling the collapsed pill steps the page first and then expands, so the panel opens
        // on the new page.
        if (_lastAppliedState == DynamicIslandState.CompactPill)
            Reveal();
    }

    /// <summary>按需安装 / 卸载低级鼠标滚轮钩子。</summary>
    internal void SyncWheelHook(bool active)
    {
        // The hook is wanted only when requested and the island is either collapsed or expanded.
        var want = active
                   && _lastAppliedState is DynamicIslandState.CompactPill or DynamicIslandState.Expanded;
        // While a popup anchored to the top bar is open, the hook is removed so the wheel reaches
        // that popup.
        if (want && !HasTopBarAnchoredPopupOpen)
        {
            // Hit rects are refreshed on every sync, even when the hook already exists, because
            // the hook callback reads only these cached values.
            RefreshCachedWheelHitRects();
            if (_wheelHook != IntPtr.Zero) return;
            // The delegate is held in a field so the garbage collector cannot reclaim it while
            // native code still calls it.
            _wheelHookProc ??= OnLowLevelWheelMouse;
            // Thread id 0 installs a global low-level hook; its callback runs on the thread that
            // installed it, which must keep pumping messages.
            _wheelHook = NativeMethods.SetWindowsHookEx(14 /* WH_MOUSE_LL */, _wheelHookProc, NativeMethods.GetModuleHandle(null), 0);
        }
        else UninstallWheelHook();
    }

    private void UninstallWheelHook()
    {
        // With no hook installed this does nothing, so cleanup can call it unconditionally.
        if (_wheelHook == IntPtr.Zero) return;
        NativeMethods.UnhookWindowsHookEx(_wheelHook);
        _wheelHook = IntPtr.Zero;
    }

    private void RefreshCachedWheelHitRects()
    {
        // The bar gets 6 physical pixels of slack, while list rects below get 2.
        _barPhysRect = TryGetPhysicalRect(Bar, 6);
        if (_lastAppliedState == DynamicIslandState.Expanded && !_clipboardOpen
            && _currentPage == DynamicIslandPage.Music && _musicPlaylistOpen && IslandPlaylistViewport.IsVisible)
        {
            // The open playlist takes precedence over the other page lists.
            _scrollableListPhysRect = TryGetPhysicalRect(IslandPlaylistViewport, 2);
        }
        else if (_lastAppliedState == DynamicIslandState.Expanded
                 && !_clipboardOpen)
        {
            // The same 0.5 threshold as in IsOverScrollableIslandList is used, so both wheel paths
            // agree on what counts as scrollable.
            ScrollViewer? scroller = _currentPage switch
            {
                DynamicIslandPage.Todo => IslandTodoScroller.ScrollableHeight > 0.5 ? IslandTodoScroller : null,
                DynamicIslandPage.Shelf => IslandShelfScroller.ScrollableHeight > 0.5 ? IslandShelfScroller : null,
                DynamicIslandPage.Clipboard => FindDescendantScrollViewer(IslandClipList) is { ScrollableHeight: > 0.5 } sv ? sv : null,
                _ => null
            };
            _scrollableListPhysRect = scroller is not null ? TryGetPhysicalRect(scroller, 2) : Rect.Empty;
        }
        else
        {
            // With no scrollable list, the exclusion rect is empty and the whole bar rect steps
            // pages.
            _scrollableListPhysRect = Rect.Empty;
        }
    }

    /// <summary>
    /// 元素屏幕矩形的物理像素化（padding 为物理像素）。元素当前隐藏或未布局（ActualWidth/ActualHeight 非正）时
    /// 返回 <see cref="Rect.Empty"/>。
    /// </summary>
    private static Rect TryGetPhysicalRect(FrameworkElement element, double padding)
    {
        // Hidden or unlaid-out elements yield Rect.Empty, which the hook's Contains checks treat
        // as no match.
        if (!element.IsVisible || element.ActualWidth <= 0.0 || element.ActualHeight <= 0.0) return Rect.Empty;
        try
        {
            var p0 = element.PointToScreen(new Point(0, 0));
            var p1 = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
            // Taking the min and max of both corners keeps the rect valid under flipping
            // transforms. For example, corners (100,10) and (300,40) with padding 6 give x 94, y
            // 4, width 212 and height 42.
            var left = Math.Min(p0.X, p1.X) - padding;
            var top = Math.Min(p0.Y, p1.Y) - padding;
            var right = Math.Max(p0.X, p1.X) + padding;
            var bottom = Math.Max(p0.Y, p1.Y) + padding;
            return new Rect(left, top, Math.Max(0.0, right - left), Math.Max(0.0, bottom - top));
        }
        catch (InvalidOperationException)
        {
            return Rect.Empty; // PointToScreen 在元素未连接到呈现源时会抛
        }
    }

    /// <summary>
    /// 全局低级鼠标滚轮：光标在 Bar 缓存矩形内（且不在可滚动列表内）、无顶栏浮层时接管翻页；返回 1 吞掉滚轮事件，
    /// 避免 OS 仍把滚轮滚给底层窗口。
    /// </summary>
    private nint OnLowLevelWheelMouse(int nCode, nint wParam, nint lParam)
    {
        try
        {
            var msg = (int)wParam;
            // A negative nCode goes straight to the next hook. Otherwise only wheel messages in
            // the collapsed or expanded state count, and not while the clipboard, a top-bar popup
            // or the context menu is open.
            if (nCode >= 0 && (msg == NativeMethods.WM_MOUSEWHEEL || msg == NativeMethods.WM_MOUSEHWHEEL)
                          && _lastAppliedState is DynamicIslandState.CompactPill or DynamicIslandState.Expanded
                          && (_lastAppliedState != DynamicIslandState.Expanded || !_clipboardOpen) && !HasTopBarAnchoredPopupOpen && !(_compactContextMenu?.IsOpen ?? false))
            {
                var m = Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(lParam);
                // Hit-testing uses only the cached rects, so the hook callback reads no WPF
                // layout.
                if (!_barPhysRect.IsEmpty && _barPhysRect.Contains(m.pt.X, m.pt.Y))
                {
                    if (!_scrollableListPhysRect.IsEmpty && _scrollableListPhysRect.Contains(m.pt.X, m.pt.Y))
                        return NativeMethods.CallNextHookEx(_wheelHook, nCode, wParam, lParam); // 列表自己滚
                    // The wheel delta is the signed high word of mouseData. For example,
                    // 0x00780000 yields 120 and 0xFF880000 yields -120.
                    var raw = (short)((m.mouseData >> 16) & 0xFFFF);
                    if (raw != 0)
                    {
                        var horizontal = msg == NativeMethods.WM_MOUSEHWHEEL;
                        // The page step is posted at Input priority so the callback returns at
                        // once.
                        _ = Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => HandleIslandWheelDelta(raw, horizontal)));
                        return 1;
                    }
                }
            }
        }
        catch { /* 回调绝不能抛，否则会卡死鼠标钩子 */ }

        // Everything the island does not take is passed along unchanged.
        return NativeMethods.CallNextHookEx(_wheelHook, nCode, wParam, lParam);
    }

    // ------------------------------------------------------------------
    // 右键 / 展开面板导航 / 固定展开
    // ------------------------------------------------------------------

    /// <summary>折叠药丸的右键菜单：页面入口 + 功能入口。</summary>
    private ContextMenu BuildCompactContextMenu()
    {
        var menu = new ContextMenu();
        // Page entries follow the enabled order as it stands when the menu is built.
        foreach (var page in _enabledPages)
        {
            var target = page;
            // Choosing a page from the menu also expands the island.
            AddMenuItem(menu, DynamicIslandPolicy.PageTitle(target), () => { SelectIslandPage(target); Reveal(); });
        }
        menu.Items.Add(new Separator());
        AddMenuItem(menu, "外观与材质", OpenThemeEditor);
        // This entry only toggles between island and autohide modes.
        AddMenuItem(menu, "切换自动隐藏 / 常驻momi小岛", () => SwitchTopBarMode(CurrentTopBarMode == "island"
            ? "autohide"
            : "island"));
        AddMenuItem(menu, "工作台管理momi小岛功能", () => App.CurrentApp?.OpenWorkbenchTab("island"));
        AddMenuItem(menu, "momi小岛设置", () => App.CurrentApp?.ShowSettings());
        return menu;
    }

    private static void AddMenuItem(ContextMenu menu, string header, Action onClick)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => onClick();
        menu.Items.Add(item);
    }

    private void SwitchTopBarMode(string mode)
    {
        var settings = App.CurrentApp?.Settings;
        if (settings is null) return;
        // The mode string is normalized, saved and then applied at once.
        settings.TopBarMode = DynamicIslandPolicy.NormalizeMode(mode);
        App.CurrentApp?.SaveSettings();
        ApplyIslandModeFromSettings();
    }

    /// <summary>设置里切换顶栏模式后立即生效：按需订阅/退订歌词并强制刷新小岛状态。</summary>
    public void ApplyIslandModeFromSettings()
    {
        // Settings changes may come from other threads, so the call is re-posted to the window's
        // dispatcher.
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(new Action(ApplyIslandModeFromSettings));
            return;
        }
        var app = App.CurrentApp;
        if (app is not null)
        {
            // Lyrics are detached when the bar is off or media is hidden, and attached otherwise,
            // matching the condition in AttachLiveDataSources.
            if (CurrentTopBarMode == "off" || !app.Settings.TopIslandShowMedia)
            {
                if (_lyricsSubscribed)
                {
                    app.Lyrics.Changed -= OnIslandLiveSourceChanged;
                    app.Lyrics.PlaylistChanged -= OnIslandPlaylistChanged;
                    app.Lyrics.StopMetadataMonitor();
                    _lyricsSubscribed = false;
                }
            }
            else if (!_lyricsSubscribed)
            {
                app.Lyrics.Changed += OnIslandLiveSourceChanged;
                app.Lyrics.PlaylistChanged += OnIslandPlaylistChanged;
                app.Lyrics.StartMetadataMonitor();
                _lyricsSubscribed = true;
            }
        }
        // Turning the bar off also drops reveal, pin and any toast, so re-enabling starts from the
        // collapsed pill.
        if (CurrentTopBarMode == "off")
        {
            _revealed = false;
            _islandPinnedOpen = false;
            _hasToast = false; _toastTimer?.Stop();
        }
        // The true argument forces the state to be re-applied even if it looks unchanged.
        ApplyIslandState(true);
    }

    /// <summary>全屏前台时收回展开面板与 Toast。</summary>
    internal void SetFullscreenSuppressed(bool hidden)
    {
        // Repeated calls with the same value return early without touching the island.
        if (_fullscreenSuppressed == hidden) return;
        _fullscreenSuppressed = hidden;
        if (hidden)
        {
            _revealed = false;
            _hasToast = false; _toastTimer?.Stop();
        }
        // Only leaving suppression passes true to ApplyIslandState.
        ApplyIslandState(!hidden);
    }

    /// <summary>在岛上显示一条 Toast 胶囊（与页面配置无关，可从 App 调用）。</summary>
    internal void ShowIslandToast(string glyph, string title, string? subtitle = null, int durationMs = 2600)
    {
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(new Action(() => ShowIslandToast(glyph, title, subtitle, durationMs)));
            return;
        }
        var app = App.CurrentApp;
        if (app is { IsDesktopShellLocked: true }) return; // 清屏期间不弹 Toast
        // Toasts are dropped while the bar is off or a fullscreen window is in front.
        if (CurrentTopBarMode == "off" || _fullscreenSuppressed || WindowChromeService.IsFullscreenForeground()) return;
        // An empty glyph falls back to a default glyph.
        _toastGlyph = string.IsNullOrEmpty(glyph) ? "\uE73E" : glyph;
        _toastTitle = title;
        _toastSubtitle = subtitle;
        _hasToast = true;
        // Restarting the timer gives each new toast its full duration and replaces the previous
        // one.
        _toastTimer?.Stop();
        if (_toastTimer is not null)
        {
            // The duration is clamped to 1–6 seconds: 5000 stays 5000, 500 becomes 1000, and 10000
            // becomes 6000.
            _toastTimer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(durationMs, 1000, 6000));
            _toastTimer.Start();
        }
        ApplyIslandState(true);
    }

    /// <summary>光标是否落在折叠药丸 / Toast 范围内。</summary>
    internal bool IsPointerOverBarOrToast(NativeMethods.POINT cursor)
    {
        // Only the collapsed pill counts; in any other state this returns false even with the
        // cursor over the bar.
        var over = _lastAppliedState is DynamicIslandState.CompactPill;
        return over && IsVisible && ContainsPhysical(Bar, cursor, 1.0);
    }

    /// <summary>展开面板按启用页顺序 ±delta 翻页。</summary>
    internal void StepIslandPage(int delta)
    {
        // The sign of delta is recorded so the next render slides in from the matching side.
        _lastPageSlideDirection = Math.Sign(delta);
        SelectIslandPage(DynamicIslandPolicy.CycleEnabledPage(_currentPage, delta, _enabledPages));
    }

    /// <summary>展开面板切换页面（关闭剪贴板；_currentPage 持久化到设置）。</summary>
    internal void SelectIslandPage(DynamicIslandPage page)
    {
        // Selecting any page closes the clipboard view and detaches its preview.
        if (_clipboardOpen) { _clipboardOpen = false; DetachIslandClipboardPreview(); }
        page = DynamicIslandPolicy.CoerceActivePage(page, _enabledPages);
        // Nothing happens when the page is already shown expanded and the last render was not the
        // clipboard.
        if (_currentPage == page && _lastAppliedState == DynamicIslandState.Expanded && _lastRenderedClipboardOpen != true) return;
        // 未经翻页指定方向时（菜单直达等），按页序推断滑入方向
        if (_lastPageSlideDirection == 0 && _lastRenderedPage is { } last && last != page)
            _lastPageSlideDirection = (int)page > (int)last ? 1 : -1;
        // When no direction was set, the check above uses enum order. For example, going from a
        // page with value 2 to one with value 5 gives direction 1.
        _currentPage = page;
        var settings = App.CurrentApp?.Settings;
        if (settings is not null) settings.TopIslandLastPage = (int)page;
        // When not expanded, only the page is stored, and the next expansion renders it.
        if (_lastAppliedState == DynamicIslandState.Expanded) ApplyIslandState();
    }

    private void ToggleIslandPin()
    {
        _islandPinnedOpen = !_islandPinnedOpen;
        UpdatePinVisual();
    }

    private void UpdatePinVisual()
    {
        // Tag, glyph and tooltip all follow the same pin flag.
        IslandPinBtn.Tag = _islandPinnedOpen ? "expanded" : null;
        IslandPinGlyph.Text = _islandPinnedOpen ? "\uE840" : "\uE718";
        IslandPinBtn.ToolTip = _islandPinnedOpen ? "已固定展开（点击取消）" : "固定展开";
    }

    // ------------------------------------------------------------------
    // 页面页头动作 / 内联歌词 / 鼠标拖动
    // ------------------------------------------------------------------

    private void OnPageHeaderAction()
    {
        // 剪贴板打开中：页头动作 = 关闭剪贴板
        if (_clipboardOpen) { CloseClipboardInIsland(); return; }
        var app = App.CurrentApp;
        if (app is null) return;
        // Any header action clears the pin, so the panel is no longer held open.
        _islandPinnedOpen = false; // 跳页即取消固定
        switch (_currentPage)
        {
            case DynamicIslandPage.Music:
                app.ShowLyricsSettings();
                break;
            case DynamicIslandPage.Pomodoro:     // 跳到效率中心的番茄钟
                app.OpenUtilityHub("focus");
                break;
            case DynamicIslandPage.Todo:
                OpenScheduleFromIsland();
                break;
            case DynamicIslandPage.Shelf:
                // On the shelf page, the header action clears the files instead of opening another
                // window.
                ClearShelfFiles();
                break;
            case DynamicIslandPage.Clipboard:
                app.OpenWorkbenchTab("clipboard"); // 跳剪贴板工作台
                break;
            case DynamicIslandPage.SystemMonitor:
                ProcessInspectorWindow.Open();
                break;
            // The health page has no header action.
            case DynamicIslandPage.Health:
                break;
        }
    }

    private void ToggleInlineLyrics()
    {
        var app = App.CurrentApp;
        if (app is null) return;
        // The setting is flipped and saved, then lyric resolution and the music page are re-synced
        // to the current state.
        app.Settings.TopIslandInlineLyrics = !app.Settings.TopIslandInlineLyrics;
        app.SaveSettings();
        SyncLyricsResolutionMode(_lastAppliedState);
        RefreshMusicPage(app.Lyrics);
    }

    private static bool IsAncestorOfType<T>(DependencyObject? node) where T : DependencyObject
    {
        while (node is not null)
        {
            if (node is T) return true;
            // Visuals are walked with VisualTreeHelper. Other nodes, such as content elements, use
            // their logical parent because VisualTreeHelper.GetParent only accepts visual objects.
            node = node is System.Windows.Media.Visual
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return false;
    }

    /// <summary>
    /// 按光标落点换算进度条的值：优先用模板里的 PART_Track（Track.ValueFromPoint），否则按宽度比例折算。
    /// </summary>
    private void UpdateMediaSliderFromMouseEvent(MouseEventArgs e)
    {
        // The template's PART_Track maps the pointer to a value using the track's own geometry,
        // including its direction and thumb size.
        if (IslandMediaSlider.Template?.FindName("PART_Track", IslandMediaSlider) is Track track)
        {
            var trackValue = track.ValueFromPoint(e.GetPosition(track));
            // Non-finite results are ignored; finite ones are clamped to the slider's range.
            if (double.IsFinite(trackValue)) IslandMediaSlider.Value = Math.Clamp(trackValue, IslandMediaSlider.Minimum, IslandMediaSlider.Maximum);
            return;
        }

        var w = IslandMediaSlider.ActualWidth;
        if (w <= 0) return;
        // Fallback example: width 200, X 50 and a range of 0 to 240 give a fraction of 0.25 and a
        // value of 60.
        var frac = Math.Clamp(e.GetPosition(IslandMediaSlider).X / w, 0d, 1d);
        IslandMediaSlider.Value = IslandMediaSlider.Minimum + frac * (IslandMediaSlider.Maximum - IslandMediaSlider.Minimum);
    }
}
