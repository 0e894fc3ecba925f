/*
 * Runs the dynamic island's side of the top bar window: it tears the island down, reacts to
 * service events, switches pages with the mouse wheel, and handles the file shelf during drags.
 * Service callbacks move onto the dispatcher. They either refresh only the expanded page that is
 * showing, or go through OnIslandLiveSourceChanged, which merges bursts of requests into one
 * ApplyIslandState call. Wheel input arrives from two places, the WPF preview event and a global
 * low-level mouse hook, and both end in HandleIslandWheelDelta. SyncWheelHook installs or removes
 * the hook and refreshes the cached screen rectangles the hook reads. Most handlers are gated by
 * _lastAppliedState, _currentPage and _clipboardOpen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Xml.Linq;
using SydaFen.Application;
using Bitmap = System.Drawing.Bitmap;
using ManagedFileSystem = System.IO;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using LogicalRectangle = System.Windows.Shapes.Rectangle;
using SydaFen.Controls;
using SydaFen.Diagnostics;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Hardware;
using SydaFen.Services.History;
using SydaFen.Services.Lyrics;
using SydaFen.Services.Network;
using SydaFen.Services.Tasks;
using SydaFen.Services.Win32;
using NativeMethods = SydaFen.Services.Win32.NativeMethods;
using MessageBox = System.Windows.MessageBox;

namespace SydaFen.Views;

// 灵动岛生命周期 / 事件订阅 / 滚轮换页
public partial class TopBarWindow
{
        private void CleanupIsland()
        {
            // Stop the timers first so no tick can fire into a half-torn-down island while the
            // subscriptions below are removed.
            _toastTimer?.Stop();
            _eqTimer?.Stop();
            _clipCopyResetTimer?.Stop();
            UninstallWheelHook();
            DetachIslandClipboard();
            // Every unsubscribe is guarded by its flag and the flag is then cleared, so calling
            // CleanupIsland twice leaves nothing to undo the second time.
            if (_fileDragSubscribed)
            {
                FileDragMonitor.DragStateChanged -= OnFileDragStateChanged;
                _fileDragSubscribed = false;
            }
            // The fallback monitor is owned by this window, so it is detached, disposed and
            // nulled; the shared App services below are only unsubscribed.
            if (_sysMonFallback != null)
            {
                _sysMonFallback.Updated -= OnIslandSystemMonitorUpdated;
                _sysMonFallback.Dispose();
                _sysMonFallback = null;
            }
            if (App.CurrentApp is { } a)
            {
                if (_pomodoroSubscribed) { a.Pomodoro.Changed -= OnIslandPomodoroChanged; _pomodoroSubscribed = false; }
                if (_weatherSubscribed) { a.Weather.Updated -= OnIslandLiveSourceChanged; _weatherSubscribed = false; }
                if (_tasksSubscribed) { a.TaskStore.Changed -= OnIslandTasksChanged; _tasksSubscribed = false; }
                if (_healthSubscribed) { a.HealthReminders.Changed -= OnIslandHealthChanged; _healthSubscribed = false; }
                if (_systemInfoSubscribed) { a.SystemInfo.Updated -= OnIslandSystemInfoUpdated; _systemInfoSubscribed = false; }
                // Lyrics also stops its metadata monitor here, mirroring the StartMetadataMonitor
                // call in ApplyIslandModeFromSettings.
                if (_lyricsSubscribed) { a.Lyrics.Changed -= OnIslandLiveSourceChanged; a.Lyrics.StopMetadataMonitor(); _lyricsSubscribed = false; }
                // The island monitor is switched inactive before its handler is removed, so it
                // stops producing updates nobody listens to.
                if (_sysMonSubscribed) { a.IslandMonitor.SetActive(false); a.IslandMonitor.Updated -= OnIslandSystemMonitorUpdated; _sysMonSubscribed = false; }
            }
        }

        // ================= 设备中枢 · 注册表订阅回调 =================

        private void OnIslandSystemInfoUpdated()
        {
            // The service may raise this from any thread; the work is posted at Background
            // priority so it does not compete with input and rendering.
            if (Dispatcher.HasShutdownStarted) return;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                var info = App.CurrentApp?.SystemInfo;
                if (info == null) return;
                // Alerts are evaluated on every update, even when nothing else on the island
                // redraws.
                EvaluateLowBatteryAlerts(info);
                // 设备页：只在该页展开显示时刷新列表（剪贴板接管时隐藏）
                if (_lastAppliedState == DynamicIslandState.Expanded
                    && _currentPage == DynamicIslandPage.SystemMonitor && !_clipboardOpen)
                    RefreshSystemMonitorDevices(info);
                // 电池环 / 低电标志属于岛体：主机电量或充电状态变化才重排
                var sig = (info.Snapshot != null, info.BatteryPercent, info.OnAcPower, info.IsCharging);
                // The value tuple compares field by field, so (true, 42, false, false) against
                // (true, 41, false, false) differs and triggers a rebuild. Bluetooth-only changes
                // leave the signature equal and skip the rebuild.
                if (sig != _lastBatterySignature)
                {
                    _lastBatterySignature = sig;
                    OnIslandLiveSourceChanged();
                }
            });
        }

        // ================= 低电量多设备提醒（策略：DynamicIslandPolicy）=================

        private void EvaluateLowBatteryAlerts(SydaFen.Services.SystemInfoService info)
        {
            // Gets the devices the policy considers low from the host battery state and the
            // Bluetooth list; the last argument is passed through to that policy.
            var low = DynamicIslandPolicy.FindLowBatteryDevices(
                info.BatteryPercent, info.HasBattery, info.IsCharging, info.OnAcPower,
                info.BluetoothDevices, 10);
            // Builds the current reading for every known device, keyed case-insensitively, so the
            // flag set can be checked against what is present now.
            var currentPercentById = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (info.HasBattery)
                currentPercentById["host:pc"] = info.OnAcPower || info.IsCharging ? 100 : info.BatteryPercent;
            foreach (var d in info.BluetoothDevices)
            {
                // Devices without an id are keyed as "bt:" plus their name, so two unnamed devices
                // without ids share one key.
                string id = !string.IsNullOrWhiteSpace(d.DeviceId) ? d.DeviceId : "bt:" + d.Name;
                currentPercentById[id] = d.BatteryPercent;
            }

            // 低电标志只属于当前仍低于阈值的设备，不使用时间衰减。恢复高电量、
            // 真正断开、已充电或进入 AC 后清除，下一次跌破阈值再提醒。
            foreach (string alerted in _lowBatteryAlertedDevices.ToList())
            {
                // A flag is dropped when the device is gone from the readings or reads 15 or more.
                // For example, a headset alerted at 8% keeps its flag at 12% and loses it at 15%,
                // after which a new drop can alert again.
                if (!currentPercentById.TryGetValue(alerted, out int currentPercent) || currentPercent >= 15)
                    _lowBatteryAlertedDevices.Remove(alerted);
            }

            // 逐设备欠压播报，每台设备在标志清除前只提示一次。
            foreach (var dev in low)
            {
                // HashSet.Add returns false for a device already flagged, so only newly low
                // devices reach the toast.
                if (_lowBatteryAlertedDevices.Add(dev.DeviceId))
                {
                    ShowIslandToast("\uEBAA",
                        $"{dev.DisplayName} 电量过低 ({dev.Percent}%)", "请及时连接电源充电", 5000);
                    // Because the loop stops at the first new device, other newly low devices stay
                    // unflagged and get their toast on later updates.
                    break; // 一个周期只播报一台，避免 toast 刷屏
                }
            }
        }

        private void OnIslandTasksChanged()
        {
            if (Dispatcher.HasShutdownStarted) return;
            Dispatcher.BeginInvoke(() =>
            {
                // 展开态在待办页直接刷新列表；紧凑态计划条随岛体刷新
                if (_lastAppliedState == DynamicIslandState.Expanded && _currentPage == DynamicIslandPage.Todo)
                    RefreshTodoPage();
            });
        }

        /// <summary>
        /// Posted to the dispatcher because the health service may raise Changed off the UI thread.
        /// </summary>
        private void OnIslandHealthChanged()
        {
            if (Dispatcher.HasShutdownStarted) return;
            Dispatcher.BeginInvoke(() =>
            {
                // 只在健康页展开显示时刷新
                if (_lastAppliedState == DynamicIslandState.Expanded
                    && _currentPage == DynamicIslandPage.Health && !_clipboardOpen)
                    RefreshHealthPage(CurrentHealthService());
            });
        }

        /// <summary>
        /// Pomodoro ticks often, so this handler tries to do the least work per tick.
        /// </summary>
        private void OnIslandPomodoroChanged()
        {
            var p = _todoPomoOverride ?? App.CurrentApp?.Pomodoro;
            // 待办页展开且未被剪贴板遮挡时，秒级滴答只直刷倒计时文本。
            if (_lastAppliedState == DynamicIslandState.Expanded && _currentPage == DynamicIslandPage.Todo && !_clipboardOpen)
            {
                // Only the countdown text is updated here; the island may still be rebuilt below.
                Dispatcher.BeginInvoke(() => UpdateTodoTimerLive());
            }
            // 紧凑态下计时已停止且计时条均未显示：整岛无需刷新。
            if (p != null && !p.Running && _lastAppliedState == DynamicIslandState.CompactPill
                && IslandCompactPomodoro.Visibility != Visibility.Visible
                && IslandCompactLyricPomo.Visibility != Visibility.Visible)
            {
                return;
            }
            // Every other case goes through the merged refresh path.
            OnIslandLiveSourceChanged();
        }

        /// <summary>
        /// Funnel for most live data changes: any number of calls before the dispatcher runs
        /// collapse into one ApplyIslandState(false).
        /// </summary>
        private void OnIslandLiveSourceChanged()
        {
            if (Dispatcher.HasShutdownStarted) return;
            // 同一时刻只保留一次刷新请求。
            if (Interlocked.CompareExchange(ref _refreshQueued, 1, 0) != 0) return;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                // The flag is reset before applying, so a change that arrives during
                // ApplyIslandState queues a fresh refresh instead of being lost.
                Interlocked.Exchange(ref _refreshQueued, 0);
                // 关闭模式下不重建岛体（数据订阅保持以便切换时立即就绪）
                if (_lastAppliedState != DynamicIslandState.Off || CurrentTopBarMode == "island")
                    ApplyIslandState(false);
            });
        }

        // ================= 紧凑药丸交互 =================
        // 左键展开，右键菜单切换页面与模式，滚轮切换页面。

        private void OnBarCompactClick(object sender, MouseButtonEventArgs e)
        {
            // Clicking a compact pill or a toast dismisses the toast and reveals the island; other
            // states let the click pass through unhandled.
            if (_lastAppliedState is DynamicIslandState.CompactPill or DynamicIslandState.Toast)
            {
                _hasToast = false;
                _toastTimer?.Stop();
                Reveal();
                e.Handled = true;
            }
        }

        private void OnBarCompactRightClick(object sender, MouseButtonEventArgs e)
        {
            // The menu is built lazily on the first right-click and reused after that, so its page
            // items reflect _enabledPages as it was when built.
            _compactContextMenu ??= BuildCompactContextMenu();
            _compactContextMenu.PlacementTarget = Bar;
            _compactContextMenu.IsOpen = true;
            e.Handled = true;
        }

        // 滚轮：CompactPill 与 Expanded 上滚轮换页（步进规则见
        // DynamicIslandPolicy.ConsumeWheelStep）。剪贴板展开页不接管滚轮。
        private void OnBarPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // 剪贴板展开页正在看内容：滚轮不接管。
            if (_lastAppliedState == DynamicIslandState.Expanded && _clipboardOpen)
                return;
            // Only the compact pill and the expanded island switch pages; other states leave the
            // wheel to WPF.
            if (_lastAppliedState is not (DynamicIslandState.CompactPill or DynamicIslandState.Expanded))
                return;
            // 鼠标在可滚动列表上：放行给控件自身滚动而不是切页。
            if (IsOverScrollableIslandList())
                return;
            // The preview event is vertical-only; horizontal wheel input reaches the island only
            // through the low-level hook.
            HandleIslandWheelDelta(e.Delta, isHorizontal: false);
            e.Handled = true;
        }

        // 鼠标在可滚动列表上时放行滚轮：仅 Expanded 且未打开剪贴板时按当前页看 ScrollViewer。
        private static ScrollViewer FindDescendantScrollViewer(DependencyObject root)
        {
            // Depth-first search in visual-tree order that returns the first ScrollViewer found
            // under root, or null when there is none.
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is ScrollViewer sv) return sv;
                var found = FindDescendantScrollViewer(child);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Decides whether the preview wheel should scroll a list instead of switching pages; it
        /// only returns true in the expanded state with the clipboard closed.
        /// </summary>
        private bool IsOverScrollableIslandList()
        {
            if (_lastAppliedState == DynamicIslandState.Expanded && !_clipboardOpen)
            {
                var sv = _currentPage switch
                {
                    DynamicIslandPage.Todo => IslandTodoScroller,
                    DynamicIslandPage.Shelf => IslandShelfScroller,
                    // ItemsControl 无 ScrollViewer 属性；取剪贴板列表内部的实际滚动容器。
                    DynamicIslandPage.Clipboard => IslandClipList.IsMouseOver
                        ? FindDescendantScrollViewer(IslandClipList) : null,
                    _ => null,
                };
                // A ScrollableHeight of 0.5 or less is treated as not scrollable, so a list that
                // fits gives the wheel back to page switching.
                if (sv == null || sv.ScrollableHeight <= 0.5) return false;
                // For the clipboard page, being over the list itself also counts, since the inner
                // ScrollViewer can be smaller than the list's hit area.
                return sv.IsMouseOver
                    || (_currentPage == DynamicIslandPage.Clipboard && IslandClipList.IsMouseOver);
            }
            return false;
        }

        // 滚轮换页核心（规则：DynamicIslandPolicy.ConsumeWheelStep）。
        // 来源：Preview 事件与全局 LL 钩子（垂直 WM_MOUSEWHEEL 522 / 横向 WM_MOUSEHWHEEL 526）。
        private void HandleIslandWheelDelta(int rawDelta, bool isHorizontal)
        {
            // These guards repeat the caller's checks because the hook path posts this call, and
            // the state may have changed by the time it runs.
            if (_lastAppliedState == DynamicIslandState.Expanded && _clipboardOpen)
                return;
            if (_lastAppliedState is not (DynamicIslandState.CompactPill or DynamicIslandState.Expanded))
                return;
            // The accumulator and both tick stamps are shared by the preview and hook paths, so a
            // gesture seen by both feeds one running total; a zero step means the threshold or
            // cooldown has not been reached.
            int step = DynamicIslandPolicy.ConsumeWheelStep(
                ref _wheelDeltaAccum, ref _lastWheelEventTick, ref _lastWheelStepTick,
                rawDelta, Environment.TickCount64, isHorizontal);
            if (step == 0) return;

            StepIslandPage(step);
            // Stepping from the compact pill also reveals the island, so the newly selected page
            // is shown.
            if (_lastAppliedState == DynamicIslandState.CompactPill)
                Reveal();
        }

        // 全局滚轮钩子：岛体处于可滚状态时钩子激活。
        internal void SyncWheelHook(bool active)
        {
            // The hook exists only while the island can take wheel input; every other state
            // removes it.
            if (active && (_lastAppliedState is DynamicIslandState.CompactPill or DynamicIslandState.Expanded))
            {
                // 顶栏锚定 Popup（日历/控制中心/菜单）打开时不装滚轮钩子，滚轮放行给 Popup。
                if (HasTopBarAnchoredPopupOpen)
                {
                    UninstallWheelHook();
                    return;
                }
                // The hit rectangles are refreshed on every sync, even when the hook is already
                // installed, because layout, page and list size may have changed.
                RefreshCachedWheelHitRects();
                if (_wheelHook != IntPtr.Zero) return;
                // Keeping the delegate in a field keeps it reachable for as long as native code
                // can call it.
                _wheelHookProc ??= OnLowLevelWheelMouse;
                // A thread id of 0 makes the hook global, so wheel events over the island are seen
                // before the window under the cursor gets them.
                _wheelHook = NativeMethods.SetWindowsHookEx(
                    14 /* WH_MOUSE_LL */, _wheelHookProc, NativeMethods.GetModuleHandle(null), 0);
            }
            else
            {
                UninstallWheelHook();
            }
        }

        private void UninstallWheelHook()
        {
            // Safe to call repeatedly: the handle is zeroed after unhooking and a zero handle
            // returns at once.
            if (_wheelHook == IntPtr.Zero) return;
            NativeMethods.UnhookWindowsHookEx(_wheelHook);
            _wheelHook = IntPtr.Zero;
        }

        private void RefreshCachedWheelHitRects()
        {
            // 缓存低级钩子里比较使用的物理坐标命中区，避免在钩子里
            // 每次转换并检查多个 visual 的 IsVisible。
            _barPhysRect = TryGetPhysicalRect(Bar, 6);
            // A list rectangle is cached only when the current expanded page has a list that can
            // actually scroll; otherwise it stays empty and the whole bar area switches pages.
            var list = _lastAppliedState == DynamicIslandState.Expanded && !_clipboardOpen
                ? _currentPage switch
                {
                    DynamicIslandPage.Todo when IslandTodoScroller.ScrollableHeight > 0.5 => IslandTodoScroller,
                    DynamicIslandPage.Shelf when IslandShelfScroller.ScrollableHeight > 0.5 => IslandShelfScroller,
                    DynamicIslandPage.Clipboard when FindDescendantScrollViewer(IslandClipList) is { ScrollableHeight: > 0.5 } sv => sv,
                    _ => null,
                }
                : null;
            // Lists get 2 px of padding and the bar gets 6, so the list's edge still scrolls the
            // list rather than switching pages.
            _scrollableListPhysRect = list != null ? TryGetPhysicalRect(list, 2) : Rect.Empty;
        }

        /// <summary>
        /// Converts an element's bounds to screen pixels with padding on all sides; an empty Rect
        /// means the element cannot be hit-tested.
        /// </summary>
        private static Rect TryGetPhysicalRect(FrameworkElement element, double padding)
        {
            if (!element.IsVisible || element.ActualWidth <= 0 || element.ActualHeight <= 0)
                return Rect.Empty;
            try
            {
                // Two corners are taken and then ordered with Min and Max, so a flipped or
                // mirrored transform still yields a positive rectangle.
                var p0 = element.PointToScreen(new Point(0, 0));
                var p1 = element.PointToScreen(new Point(
                    element.ActualWidth, element.ActualHeight));
                double left = Math.Min(p0.X, p1.X) - padding;
                double top = Math.Min(p0.Y, p1.Y) - padding;
                double right = Math.Max(p0.X, p1.X) + padding;
                double bottom = Math.Max(p0.Y, p1.Y) + padding;
                return new Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
            }
            catch (InvalidOperationException)
            {
                return Rect.Empty;
            }
        }

        /// <summary>
        /// Runs for every mouse event system-wide while installed, so it reads only cached fields
        /// and never touches visuals.
        /// </summary>
        private IntPtr OnLowLevelWheelMouse(int nCode, IntPtr wParam, IntPtr lParam)
        {
            try
            {
                int msg = wParam.ToInt32();
                // 只处理滚轮消息：WM_MOUSEWHEEL（垂直）与 WM_MOUSEHWHEEL（水平）。
                // 岛体不可滚、剪贴板展开页、Popup 或右键菜单打开时滚轮透传系统。
                if (nCode >= 0 && (msg == 0x020A || msg == 0x020E)
                    && (_lastAppliedState is DynamicIslandState.CompactPill or DynamicIslandState.Expanded)
                    && !(_lastAppliedState == DynamicIslandState.Expanded && _clipboardOpen)
                    && !HasTopBarAnchoredPopupOpen
                    && _compactContextMenu?.IsOpen != true)
                {
                    var hook = Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(lParam);

                    // 坐标在岛体物理 rect 内（6px padding 覆盖边框/投影），
                    // 且不在内部可滚列表区域内时才接管。
                    if (!_barPhysRect.IsEmpty && _barPhysRect.Contains(hook.pt.X, hook.pt.Y)
                        && (_scrollableListPhysRect.IsEmpty
                            || !_scrollableListPhysRect.Contains(hook.pt.X, hook.pt.Y)))
                    {
                        // The wheel delta is the signed high word of mouseData, e.g. 0xFF880000
                        // gives 0xFF88, which as a short is -120.
                        int rawDelta = unchecked((short)((hook.mouseData >> 16) & 0xFFFF));
                        if (rawDelta != 0)
                        {
                            bool isHorizontal = msg == 0x020E;
                            // 换页状态与动画在 UI 线程处理。
                            Dispatcher.BeginInvoke(DispatcherPriority.Input, () => HandleIslandWheelDelta(rawDelta, isHorizontal));
                            // 吞掉：岛区域的滚轮不穿透到鼠标下方的窗口
                            return (IntPtr)1;
                        }
                    }
                }
            }
            catch { }
            // Everything not consumed, including any case that threw, is passed to the next hook.
            return NativeMethods.CallNextHookEx(_wheelHook, nCode, wParam, lParam);
        }

        /// <summary>
        /// Menu layout: one item per enabled page, which selects that page and reveals the island,
        /// then a separator and the fixed settings actions.
        /// </summary>
        private ContextMenu BuildCompactContextMenu()
        {
            var menu = new ContextMenu();
            foreach (var page in _enabledPages)
            {
                var target = page;
                AddMenuItem(menu, DynamicIslandPolicy.PageTitle(target), () =>
                {
                    SelectIslandPage(target);
                    Reveal();
                });
            }
            menu.Items.Add(new Separator());
            AddMenuItem(menu, "外观与材质", OpenThemeEditor);
            AddMenuItem(menu, "切换自动隐藏 / 常驻灵动岛", () =>
                SwitchTopBarMode(CurrentTopBarMode == "island" ? "autohide" : "island"));
            AddMenuItem(menu, "工作台管理灵动岛功能", () =>
                App.CurrentApp?.OpenWorkbenchTab("island"));
            AddMenuItem(menu, "灵动岛设置", () => App.CurrentApp?.ShowSettings());
            return menu;
        }

        private static void AddMenuItem(ContextMenu menu, string header, Action onClick)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => onClick();
            menu.Items.Add(item);
        }

        /// <summary>
        /// The mode is normalised by the policy, saved, and then applied through the same path used
        /// when settings change elsewhere.
        /// </summary>
        private void SwitchTopBarMode(string mode)
        {
            var settings = App.CurrentApp?.Settings;
            if (settings == null) return;
            settings.TopBarMode = DynamicIslandPolicy.NormalizeMode(mode);
            App.CurrentApp?.SaveSettings();
            ApplyIslandModeFromSettings();
        }

        // ================= 全屏自动隐藏 + 轻提示 =================

        public void ApplyIslandModeFromSettings()
        {
            // Can be called from any thread; it reposts itself onto the dispatcher and returns.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(ApplyIslandModeFromSettings);
                return;
            }
            // 歌词指标热切换：关闭模式或不显示媒体 → 停止播放器监听；
            // 否则按当前设置重新挂监听。
            if (App.CurrentApp is { } lyricsApp)
            {
                // Lyrics monitoring runs only when the bar is not off and media display is
                // enabled; the flag prevents double subscription or double stop.
                if (CurrentTopBarMode == "off" || !lyricsApp.Settings.TopIslandShowMedia)
                {
                    if (_lyricsSubscribed)
                    {
                        lyricsApp.Lyrics.Changed -= OnIslandLiveSourceChanged;
                        lyricsApp.Lyrics.StopMetadataMonitor();
                        _lyricsSubscribed = false;
                    }
                }
                else if (!_lyricsSubscribed)
                {
                    lyricsApp.Lyrics.Changed += OnIslandLiveSourceChanged;
                    lyricsApp.Lyrics.StartMetadataMonitor();
                    _lyricsSubscribed = true;
                }
            }
            // Turning the bar off drops the reveal, pin and pending toast, so switching back on
            // does not reopen the island by itself.
            if (CurrentTopBarMode == "off")
            {
                _revealed = false;
                _islandPinnedOpen = false;
                _hasToast = false;
                _toastTimer?.Stop();
            }
            ApplyIslandState(animate: true);
        }

        internal void SetFullscreenSuppressed(bool hidden)
        {
            // Repeated calls with the same value do nothing, so the caller may report fullscreen
            // state on every poll.
            if (_fullscreenSuppressed == hidden) return;
            _fullscreenSuppressed = hidden;
            if (hidden)
            {
                _revealed = false;
                _hasToast = false;
                _toastTimer?.Stop();
            }
            // Hiding is applied without animation, while restoring animates.
            ApplyIslandState(animate: !hidden);
        }

        /// <summary>轻提示（灵动岛）：Toast 与岛体同壳上位，不叠加第二个通知条</summary>
        internal void ShowIslandToast(string glyph, string title, string subtitle = null, int durationMs = 2600)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => ShowIslandToast(glyph, title, subtitle, durationMs));
                return;
            }
            // 关闭模式 / 全屏遮蔽下不弹轻提示（契约：全屏自动静默）。
            if (CurrentTopBarMode == "off" || _fullscreenSuppressed || MemoryOptimizerService.IsFullscreenForeground())
                return;
            // An empty glyph falls back to a default icon; the title and subtitle are stored as
            // given.
            _toastGlyph = string.IsNullOrEmpty(glyph) ? "\uE73E" : glyph;
            _toastTitle = title;
            _toastSubtitle = subtitle;
            _hasToast = true;
            // Restarting the timer lets a new toast replace the current one with a full duration.
            _toastTimer?.Stop();
            if (_toastTimer != null)
            {
                // The duration is clamped to 1000–6000 ms: the default 2600 stays, 5000 for low
                // battery stays, 200 becomes 1000 and 10000 becomes 6000.
                _toastTimer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(durationMs, 1000, 6000));
                _toastTimer.Start();
            }
            ApplyIslandState(animate: true);
        }

        /// <summary>
        /// True only when the pill or toast is shown, the window is visible and the cursor is
        /// inside Bar in physical pixels.
        /// </summary>
        internal bool IsPointerOverBarOrToast(NativeMethods.POINT cursor)
            => _lastAppliedState is (DynamicIslandState.CompactPill or DynamicIslandState.Toast)
               && IsVisible && ContainsPhysical(Bar, cursor);

        internal void StepIslandPage(int delta)
        {
            // Only the sign is kept as the slide direction, so a step of 3 still animates as one
            // slide forward.
            _lastPageSlideDirection = Math.Sign(delta);
            SelectIslandPage(DynamicIslandPolicy.CycleEnabledPage(_currentPage, delta, _enabledPages));
        }

        // ================= 展开态交互 =================

        internal void SelectIslandPage(DynamicIslandPage page)
        {
            // Choosing any page closes an open clipboard view first.
            if (_clipboardOpen)
            {
                _clipboardOpen = false;
                DetachIslandClipboardPreview();
            }
            // The requested page is replaced through the policy's choice from the enabled pages,
            // so a disabled page is never made current.
            page = DynamicIslandPolicy.CoerceActivePage(page, _enabledPages);
            // Reselecting the page already shown does nothing, unless the clipboard was last
            // rendered over it and must be replaced.
            if (_currentPage == page && _lastAppliedState == DynamicIslandState.Expanded
                && _lastRenderedClipboardOpen != true)
                return;
            // When no wheel step set a direction, it is derived from the enum order, e.g. moving
            // from a lower to a higher page value slides forward (+1).
            if (_lastPageSlideDirection == 0 && _lastRenderedPage.HasValue
                && _lastRenderedPage.Value != page)
                _lastPageSlideDirection = (int)page > (int)_lastRenderedPage.Value ? 1 : -1;
            _currentPage = page;
            // The page is remembered in settings here but not saved to disk here.
            if (App.CurrentApp?.Settings is { } s)
                s.TopIslandLastPage = (int)page;
            // Only the expanded state is rebuilt at once; in other states the page shows the next
            // time the island expands.
            if (_lastAppliedState == DynamicIslandState.Expanded)
                ApplyIslandState(animate: false);
        }

        private void ToggleIslandPin()
        {
            _islandPinnedOpen = !_islandPinnedOpen;
            UpdatePinVisual();
        }

        private void UpdatePinVisual()
        {
            // The button's Tag, glyph and tooltip are all driven by the one pin flag and must be
            // updated together.
            IslandPinBtn.Tag = _islandPinnedOpen ? "expanded" : null;
            IslandPinGlyph.Text = _islandPinnedOpen ? "\uE840" : "\uE718";
            IslandPinBtn.ToolTip = _islandPinnedOpen ? "已固定展开（点击取消）" : "固定展开";
        }

        // 页头右侧次级动作：按当前页打开对应设置或执行页面动作。
        private void OnPageHeaderAction()
        {
            // With the clipboard open, the header action only closes it and does not run the page
            // action.
            if (_clipboardOpen)
            {
                CloseClipboardInIsland();
                return;
            }
            var app = App.CurrentApp;
            if (app == null) return;
            // The pin is released because each action leads away from the island or changes its
            // contents.
            _islandPinnedOpen = false;
            switch (_currentPage)
            {
                case DynamicIslandPage.Music:
                    app.ShowLyricsSettings();
                    break;
                case DynamicIslandPage.Pomodoro:
                    app.OpenUtilityHub("focus");
                    break;
                case DynamicIslandPage.Todo:
                    OpenScheduleFromIsland();
                    break;
                case DynamicIslandPage.Shelf:
                    // On the shelf page the header action clears every file instead of opening a
                    // window.
                    ClearShelfFiles();
                    break;
                case DynamicIslandPage.Clipboard:
                    app.OpenWorkbenchTab("clipboard");
                    break;
                case DynamicIslandPage.SystemMonitor:
                    ProcessInspectorWindow.Open();
                    break;
            }
        }

        private void ToggleInlineLyrics()
        {
            var app = App.CurrentApp;
            if (app == null) return;
            // The setting is flipped and saved, then the lyrics mode and music page are refreshed
            // so the change shows without a rebuild.
            app.Settings.TopIslandInlineLyrics = !app.Settings.TopIslandInlineLyrics;
            app.SaveSettings();
            SyncLyricsResolutionMode(_lastAppliedState);
            RefreshMusicPage(app.Lyrics);
        }

        private void CommitSliderSeek()
        {
            // The flag makes the seek happen once per drag, even if both mouse-up and lost-capture
            // reach here.
            if (!_seekingSlider) return;
            _seekingSlider = false;
            var svc = App.CurrentApp?.Lyrics;
            // No seek while the duration is zero or unknown; the slider value is used as seconds
            // and the task is not awaited.
            if (svc != null && svc.Duration > TimeSpan.Zero)
                _ = svc.SeekAsync(TimeSpan.FromSeconds(IslandMediaSlider.Value));
        }

        private void ToggleInlineTodoInput()
        {
            // The same button opens and closes the input row.
            if (IslandTodoInputRow.Visibility == Visibility.Visible)
            {
                CloseInlineTodoInput();
                return;
            }
            IslandTodoInputRow.Visibility = Visibility.Visible;
            IslandTodoInput.Text = string.Empty;
            ImeActivationHelper.FocusInput(IslandTodoInput);
        }

        private void CloseInlineTodoInput()
        {
            IslandTodoInputRow.Visibility = Visibility.Collapsed;
            IslandTodoInput.Text = string.Empty;
            // Clearing keyboard focus and restoring no-activate lets the bar go back to not taking
            // focus once typing is finished.
            Keyboard.ClearFocus();
            WindowChromeService.RestoreNoActivate(this);
        }

        private void SubmitInlineTodo()
        {
            string title = (IslandTodoInput.Text ?? string.Empty).Trim();
            // Blank or whitespace-only input just closes the row without creating a task.
            if (title.Length == 0)
            {
                CloseInlineTodoInput();
                return;
            }
            var tasks = App.CurrentApp?.TaskStore;
            // New tasks are normal priority, dated and planned for today as all-day items, with no
            // tags or subtasks.
            tasks?.Add(new TaskItem(
                Guid.NewGuid(), title, null, TaskPriority.Normal,
                DateTime.Today, new List<string>(), new List<SubTaskItem>(),
                null, TimeSpan.Zero, false, DateTime.Now, null)
            { PlannedStart = DateTime.Today, AllDay = true });
            CloseInlineTodoInput();
            RefreshTodoPage();
        }

        private void ClearShelfFiles()
        {
            // An empty shelf returns early, so it is not marked dirty and the page is not redrawn.
            if (_shelfFiles.Count == 0) return;
            _shelfFiles.Clear();
            _shelfDirty = true;
            RefreshShelfPage();
        }

        internal bool RemoveShelfFile(string filePath)
        {
            // 移出策略归 DynamicIslandPolicy.RemoveShelfPath
            bool removed = DynamicIslandPolicy.RemoveShelfPath(_shelfFiles, filePath);
            if (!removed) return false;
            _shelfDirty = true;
            RefreshShelfPage();
            return true;
        }

        internal void AddShelfFilesForTest(params string[] paths)
        {
            foreach (var path in paths)
            {
                // Blank paths and paths already on the shelf, compared case-insensitively, are
                // skipped.
                if (string.IsNullOrWhiteSpace(path)
                    || _shelfFiles.Any(p => p.Equals(path, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // At MaxShelfItems the oldest entry, index 0, is dropped before adding, so the
                // shelf never grows past the limit.
                if (_shelfFiles.Count >= MaxShelfItems)
                    _shelfFiles.RemoveAt(0);
                _shelfFiles.Add(path);
            }
            _shelfDirty = true;
            RefreshShelfPage();
        }

        internal IReadOnlyList<string> ShelfFilesForTest => _shelfFiles;

        internal void CompleteShelfDragOutForTest(string filePath, DragDropEffects effect, bool existsOnDisk)
        {
            // Whether the item leaves the shelf is decided by the policy from the drop effect and
            // whether the file still exists on disk.
            if (DynamicIslandPolicy.ShouldRemoveShelfItemAfterDrag(effect, existsOnDisk))
                RemoveShelfFile(filePath);
        }

        /// <summary>
        /// The global drag monitor may raise this off the UI thread, so the work is posted to the
        /// dispatcher.
        /// </summary>
        private void OnFileDragStateChanged(bool active)
        {
            if (Dispatcher.HasShutdownStarted) return;
            Dispatcher.BeginInvoke(() =>
            {
                if (active)
                    BeginAutoFileDragShelf();
                else
                    EndAutoFileDragShelf();
            });
        }

        internal void BeginAutoFileDragShelf(double? boundsLeft = null, double? boundsTop = null,
            double? boundsWidth = null, double scale = 1)
        {
            // No auto-open when the bar is off, fullscreen is suppressing it, or the shelf page is
            // disabled.
            if (CurrentTopBarMode == "off" || _fullscreenSuppressed) return;
            if (!_enabledPages.Contains(DynamicIslandPage.Shelf)) return;
            _shelfDroppedDuringAutoDrag = false;
            // Only an island that this drag opened is marked as auto-opened, so
            // EndAutoFileDragShelf never closes one the user already had open.
            if (!_revealed)
                _shelfAutoOpenedByDrag = true;
            if (_clipboardOpen)
            {
                _clipboardOpen = false;
                DetachIslandClipboardPreview();
            }
            SelectIslandPage(DynamicIslandPage.Shelf);
            if (!_revealed)
            {
                // When the caller supplies monitor bounds, the island is revealed on that screen;
                // otherwise it uses the default reveal.
                if (boundsLeft.HasValue && boundsTop.HasValue && boundsWidth.HasValue)
                    RevealOnScreen(boundsLeft.Value, boundsTop.Value, boundsWidth.Value, scale);
                else
                    Reveal();
            }
        }

        internal void EndAutoFileDragShelf()
        {
            if (!_shelfAutoOpenedByDrag) return;
            _shelfAutoOpenedByDrag = false;
            // If something was dropped onto the shelf during the drag, the island stays open to
            // show it.
            if (_shelfDroppedDuringAutoDrag)
            {
                _shelfDroppedDuringAutoDrag = false;
                return;
            }
            // Otherwise it closes, unless it is pinned, the cursor is still over the pill, or a
            // bar-anchored popup is open.
            if (!_islandPinnedOpen && !IsCursorOverPill() && !HasTopBarAnchoredPopupOpen)
                CloseFromPointer();
        }

        private void OnBarDragEnter(object sender, DragEventArgs e)
        {
            // While a drag that started from the shelf is running, the bar refuses drops.
            if (_activeShelfOutgoingDragPath != null)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                BeginAutoFileDragShelf();
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void OnBarDragOver(object sender, DragEventArgs e)
        {
            // DragOver applies the same rule as DragEnter on every move, so the cursor shows the
            // right effect for the whole drag.
            e.Effects = _activeShelfOutgoingDragPath == null && e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }
    }
