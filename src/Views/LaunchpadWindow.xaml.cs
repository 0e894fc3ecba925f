/*
 * Runs a borderless launcher window that shows scanned applications, pinned applications and
 * user-made folders as a paged grid, with search, folder grouping, drag reordering and horizontal
 * swipe paging. Data flows from the cached or freshly scanned catalogue through RootItems, which
 * applies hiding, grouping and ordering, into _filtered. CreatePages slices _filtered into pages,
 * each page is built as a UniformGrid cached in _pageCache, and the grids sit three at a time on a
 * sliding strip moved by a spring. A search replaces _filtered with ranked results, merging
 * several sources as they arrive. Most deferred callbacks capture _showVersion or _searchVersion
 * and do nothing if ShowLaunchpad or BeginHideTransition has bumped it, so showing and hiding must
 * go through those methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Search;
using SydaFen.Services.Snip;
using SydaFen.Services.Win32;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using SystemColors = System.Windows.SystemColors;
using TextBox = System.Windows.Controls.TextBox;
using Vector = System.Windows.Vector;
using Visibility = System.Windows.Visibility;

namespace SydaFen.Views
{
    /// <summary>
    /// 启动台：铺满式应用网格（应用、启动台文件夹、手动添加的应用），支持分页横滑、文件夹分组与搜索。
    /// </summary>
    public partial class LaunchpadWindow : Window
    {
        #region 搜索框焦点修复

        /// <summary>
        /// Guards InitializeDesktopActions, so its event wiring happens once per window.
        /// </summary>
        private bool _desktopActionsInitialized;
        /// <summary>
        /// Runs only on its first call. It wires the 100 ms wallpaper debounce and the system
        /// preference listener, then detaches both when the window closes, so the static
        /// SystemEvents event no longer references this window afterwards.
        /// </summary>
        internal void InitializeDesktopActions()
        {
            if (_desktopActionsInitialized) return;
            _desktopActionsInitialized = true;
            // The debounce fires once per burst. It stops itself and resamples the background only
            // while visible; a hidden window relies on _backgroundDirty being checked at the next
            // show.
            _wallpaperDebounce.Tick += (_, _) =>
            {
                _wallpaperDebounce.Stop();
                if (IsVisible) ApplyBackground();
            };
            SystemEvents.UserPreferenceChanged += WallpaperPreferenceChanged;
            Closed += (_, _) =>
            {
                _wallpaperDebounce.Stop();
                SystemEvents.UserPreferenceChanged -= WallpaperPreferenceChanged;
            };
        }
        /// <summary>
        /// Always marks the background stale, but only schedules a resample while visible.
        /// Restarting the timer means that several calls within 100 ms produce a single
        /// ApplyBackground.
        /// </summary>
        internal void RefreshWallpaperForSettings()
        {
            _backgroundDirty = true;
            if (!IsVisible) return;
            // Wires the debounce tick lazily, because LocationChanged can reach this method before
            // InitializeDesktopActions has ever run.
            if (!_desktopActionsInitialized) InitializeDesktopActions();
            _wallpaperDebounce.Stop();
            _wallpaperDebounce.Start();
        }

        /// <summary>
        /// Only the Desktop and General categories are treated as possible wallpaper changes. The
        /// refresh is posted to the dispatcher rather than run inline from the system event.
        /// </summary>
        private void WallpaperPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
        {
            if (e.Category is UserPreferenceCategory.Desktop or UserPreferenceCategory.General)
                Dispatcher.BeginInvoke(RefreshWallpaperForSettings);
        }

        /// <summary>
        /// Installs the typing fallback once and makes the search area visible and enabled. With
        /// deferFocus set, the focus retries are left to OnOpeningAnimationSettled, so they do not
        /// start while the window is still scaling in.
        /// </summary>
        internal void EnsureSearchReady(bool deferFocus = false)
        {
            FixHookOnce();
            FixRevealSearch();
            if (!deferFocus)
                EnsureSearchFocusAfterOpen(_showVersion);
        }

        /// <summary>
        /// 无边框面板打开时前台常不稳定，
        /// 需要反复 Activate + 聚焦才能在首次打开就把搜索框真正聚焦。
        /// </summary>
        internal void EnsureSearchFocusAfterOpen(int targetShow)
        {
            // Each focus cycle is tied to one show. A newer _showVersion, a hidden window, a hide
            // in progress or an open folder cancels it, so a stale retry never takes focus from
            // the folder rename box.
            if (targetShow != _showVersion || !IsVisible || _hiding || _openFolder != null) return;

            // The first attempt runs at Input priority, after pending layout. It forces the window
            // to the foreground only if the window is not already active.
            void attempt()
            {
                if (targetShow != _showVersion || !IsVisible || _hiding || _openFolder != null) return;
                if (!IsActive)
                    FixForceActivate();
                FixRevealSearch();
                if (SearchBox != null && !SearchBox.IsKeyboardFocused)
                    FixFocusSearch();
            }

            Dispatcher.BeginInvoke(DispatcherPriority.Input, attempt);

            // Only one retry timer exists at a time; starting a new cycle stops the previous one.
            _fixFocusRetry?.Stop();
            // Retry schedule: ticks 1 to 3, at about 180, 360 and 540 ms, try again if focus is
            // still missing, and tick 4 stops the timer. Any tick may also mark the show as
            // settled, which arms dismissal on deactivation.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            int ticks = 0;
            t.Tick += (_, _) =>
            {
                ticks++;
                if (targetShow != _showVersion || !IsVisible || _hiding || _openFolder != null)
                {
                    t.Stop();
                    return;
                }
                // Being active at least 150 ms after the show counts as a settled activation.
                if (IsActive && Environment.TickCount64 - _shownAtTick >= 150)
                    _everSettledActive = true;
                // After three retries the timer gives up. The show is recorded as settled only if
                // the window did end up active.
                if (ticks > 3)
                {
                    if (IsActive)
                        _everSettledActive = true;
                    t.Stop();
                    return;
                }
                // Focus has already landed. The timer stops early once the window is also active;
                // otherwise it keeps waiting for activation without refocusing.
                if (SearchBox != null && SearchBox.IsKeyboardFocused)
                {
                    if (ticks >= 1 && IsActive) { _everSettledActive = true; t.Stop(); }
                    return;
                }
                FixRevealSearch();
                if (!IsActive)
                    FixForceActivate();
                FixFocusSearch();
            };
            _fixFocusRetry = t;
            t.Start();
        }

        /// <summary>
        /// Subscribes the PreviewTextInput fallback only on the first call; later calls return
        /// immediately.
        /// </summary>
        private void FixHookOnce()
        {
            if (_fixHooked) return;
            _fixHooked = true;
            PreviewTextInput += OnFixPreviewTextInput;
            App.Log("启动台: 搜索框焦点修复已启用");
        }

        /// <summary>
        /// 启动台无边框面板在 Deactivated 竞态后前台容易丢失，
        /// 这里强制前台化后再 Activate。
        /// </summary>
        private void FixForceActivate()
        {
            // Skipped while hiding or while a folder is open, so forcing the foreground cannot
            // revive a closing window or pull focus away from the folder.
            if (!IsVisible || _hiding || _openFolder != null) return;
            try
            {
                // The Deactivated handler passes this timestamp to LaunchpadDismissalPolicy, so
                // deactivations close to a forced activation can be judged against it.
                _lastForceActivateTick = Environment.TickCount64;
                var h = new WindowInteropHelper(this).Handle;
                // Foreground forcing needs a native handle and a running App instance; Activate is
                // called in either case.
                if (h != IntPtr.Zero && Application.Current is App)
                    NativeMethodsShell.ForceForeground(h);
                Activate();
            }
            catch (Exception ex) { App.Log("启动台前台化失败: " + ex.Message); }
        }

        /// <summary>
        /// Undoes any collapsed, transparent, non-hit-testable or disabled state on the search area
        /// and box, so that focus can land. Failures are logged and swallowed.
        /// </summary>
        private void FixRevealSearch()
        {
            try
            {
                if (SearchArea != null)
                {
                    if (SearchArea.Visibility != Visibility.Visible)
                        SearchArea.Visibility = Visibility.Visible;
                    SearchArea.Opacity = 1;
                    SearchArea.IsHitTestVisible = true;
                }
                if (SearchBox != null)
                {
                    SearchBox.Focusable = true;
                    SearchBox.IsEnabled = true;
                }
            }
            catch (Exception ex) { App.Log("启动台搜索区显示失败: " + ex.Message); }
        }

        private void FixFocusSearch()
        {
            try
            {
                // Returns quietly while hidden, hiding or showing a folder, which matches the
                // guards in the retry loop.
                if (SearchBox == null || !IsVisible || _hiding || _openFolder != null) return;
                // Sets both logical and keyboard focus, then puts the caret after any existing
                // text so that new typing appends.
                SearchBox.Focus();
                Keyboard.Focus(SearchBox);
                SearchBox.CaretIndex = SearchBox.Text?.Length ?? 0;
            }
            catch (Exception ex) { App.Log("启动台搜索框聚焦失败: " + ex.Message); }
        }

        /// <summary>
        /// 兜底：若此刻窗口内没有文本框获得键盘焦点却收到字符输入，
        /// 将字符写入搜索框，避免启动台在极端时序下表现为"打字无反馈"。
        /// </summary>
        private void OnFixPreviewTextInput(object? sender, TextCompositionEventArgs e)
        {
            // Rescues typed text only when no text box has keyboard focus. If one does, the event
            // passes through untouched.
            if (SearchBox == null || !IsVisible || _hiding || _openFolder != null)
                return;
            if (SearchBox.IsKeyboardFocused || Keyboard.FocusedElement is TextBoxBase)
                return;
            var text = e.Text;
            if (string.IsNullOrEmpty(text))
                return;
            // A lone control character, such as backspace or Enter, is ignored, so only printable
            // text is redirected.
            if (text.Length == 1 && char.IsControl(text[0]))
                return;
            FixRevealSearch();
            FixFocusSearch();
            // The text is appended directly and the event is marked handled, so the character is
            // not also delivered to whichever element currently has focus.
            SearchBox.Text += text;
            SearchBox.CaretIndex = SearchBox.Text.Length;
            e.Handled = true;
        }

        #endregion

        private bool _fixHooked;
        /// <summary>
        /// The current focus retry timer. It is stopped on Deactivated, when a folder opens, when
        /// the file dialog opens and on hide, so it cannot fight another focus owner.
        /// </summary>
        private DispatcherTimer? _fixFocusRetry;

        /// <summary>
        /// Bounds for the icon size used by ComputeGrid; sizes outside 56 to 168 are clamped before
        /// scaling.
        /// </summary>
        public const int MinIconPx = 56;
        public const int MaxIconPx = 168;
        public const int DefaultIconPx = 112;
        /// <summary>
        /// Private data format for in-window reorder drags. ValidDrag accepts only data in this
        /// format that carries the current _dragId.
        /// </summary>
        private const string DragFormat = "FenriNor.Launchpad.AppId";

        /// <summary>
        /// Model of persisted folders, root order and pinned apps. It is loaded once in the
        /// constructor, changed in place, and written back by SaveLayout or PinToLaunchpad.
        /// </summary>
        private readonly LaunchpadLayout _layout;
        private readonly DispatcherTimer _searchDebounce;
        private readonly SpringAnimator _pageSpring;
        /// <summary>
        /// Index of the centre page in _pageItems. RebuildPages, BuildPageStrip and
        /// CommitSettledSwipe keep it inside the page range.
        /// </summary>
        private int _page;
        /// <summary>
        /// Bumped on every search start, text change, show, hide and close. An asynchronous search
        /// that finds a different value discards its results.
        /// </summary>
        private int _searchVersion;
        /// <summary>
        /// Show generation, incremented by ShowLaunchpad, BeginHideTransition and Closed. Deferred
        /// callbacks capture it and bail out on a mismatch, which cancels everything queued for an
        /// earlier show.
        /// </summary>
        private int _showVersion;
        /// <summary>
        /// In-flight catalogue scan shared by overlapping RefreshCatalogue calls. It is cleared
        /// when the scan completes or fails.
        /// </summary>
        private Task<List<AppItem>>? _scanTask;
        private bool _contextMenuOpen;
        private readonly OutsideClickScope _outsideClick;
        /// <summary>
        /// Set while code assigns SearchBox.Text, so OnSearchChanged updates the hint and clear
        /// button without starting a search.
        /// </summary>
        private bool _suppressSearchEvent;
        /// <summary>
        /// True from BeginHideTransition until the window is actually hidden. Most handlers ignore
        /// input while it is set.
        /// </summary>
        private bool _hiding;
        /// <summary>
        /// True during either kind of DoDragDrop. It blocks dismissal, keyboard handling and
        /// launching by click.
        /// </summary>
        private bool _dragDropActive;
        /// <summary>
        /// Show time in TickCount64 milliseconds. It feeds the startup grace and the 120 ms and 150
        /// ms settle thresholds.
        /// </summary>
        private long _shownAtTick;
        private long _lastForceActivateTick;
        /// <summary>
        /// Dismissal on deactivation is armed only after the window has been seen active past the
        /// startup window or has actually been used by mouse or key. Until then, activation races
        /// during opening cannot close it.
        /// </summary>
        private bool _everSettledActive;
        /// <summary>
        /// Records whether the current press began on the Root backdrop itself.
        /// </summary>
        private bool _rootMouseDown;
        /// <summary>
        /// Press position and UTC time of the last cell press. OnCellMouseMove compares against
        /// them to tell a swipe, a long-press drag and a click apart.
        /// </summary>
        private Point _cellDown;
        private DateTime _cellDownAt;
        /// <summary>
        /// Id being dragged for reordering. It is non-null only while DoDragDrop runs, which lets
        /// the drop handlers reject foreign drag data.
        /// </summary>
        private string? _dragId;
        /// <summary>
        /// Folder shown in the overlay. While it is set, paging, swiping, wheel paging, reordering
        /// and focus retries are suspended.
        /// </summary>
        private LaunchpadFolderItem? _openFolder;
        /// <summary>
        /// Horizontal strip offset in DIPs relative to the centred position. Negative values reveal
        /// the next page and positive values the previous one.
        /// </summary>
        private double _swipeOffset;
        /// <summary>
        /// Set once horizontal drag intent is confirmed and the viewport holds mouse capture.
        /// </summary>
        private bool _swiping;
        /// <summary>
        /// Set by a left press on the viewport when there is more than one page; it waits for
        /// horizontal intent before a swipe begins.
        /// </summary>
        private bool _swipeArmed;
        private Point _swipeDownPoint;
        /// <summary>
        /// The last drag dx, the smoothed velocity in px/s and the last event timestamp in ms, all
        /// used to compute the fling velocity.
        /// </summary>
        private double _swipeLastX;
        private double _swipeVelocity;
        private int _swipeLastStamp;
        /// <summary>
        /// Viewport size the current page grids were built for. A change of more than 1.5 DIPs
        /// forces a rebuild.
        /// </summary>
        private double _builtWidth;
        private double _builtHeight;
        /// <summary>
        /// Bumped whenever the catalogue contents, the hidden ids or the layout change. Page grids
        /// built under an older generation are not reused.
        /// </summary>
        private int _layoutGeneration;
        /// <summary>
        /// Signature of the last applied palette; ApplyPaletteIfNeeded compares against it.
        /// </summary>
        private string? _appliedPaletteSig;
        /// <summary>
        /// Set only inside PlaceCleanly, so its own moves do not mark the background stale when
        /// they land where the background was last sampled.
        /// </summary>
        private bool _suppressLocationBgInvalidation;
        /// <summary>
        /// True while ShowLaunchpad runs, so the IsVisibleChanged handler leaves background
        /// sampling to ShowLaunchpad.
        /// </summary>
        private bool _showingInProgress;
        /// <summary>
        /// True from the show until the opening animation settles. While set, icon queuing,
        /// neighbour page building and readability adjustment are held back.
        /// </summary>
        private bool _openingAnimationActive;
        /// <summary>
        /// Pending timer that builds neighbour pages after a deferred build. It is stopped on every
        /// strip rebuild and on hide.
        /// </summary>
        private DispatcherTimer? _neighborBuildTimer;

        /// <summary>100ms 合并壁纸变化事件。</summary>
        private readonly DispatcherTimer _wallpaperDebounce = new()
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };

        private readonly LaunchpadLayoutStore _store = new();
        private List<AppItem> _allApps = [];   // 已扫描的全部应用
        private List<AppItem> _filtered = [];  // 搜索 + 隐藏过滤后
        /// <summary>
        /// _filtered sliced into pages of _perPage items. The grids in _pageCache are keyed by
        /// position in this list.
        /// </summary>
        private List<List<AppItem>> _pageItems = [];
        private int _cols = 7;                  // 跟随窗口宽度自适应
        private int _rows = 5;                  // 跟随窗口高度自适应
        /// <summary>
        /// Equals _cols times _rows and is recomputed by ApplyLayoutCore; the default matches 7 by
        /// 5.
        /// </summary>
        private int _perPage = 35;
        /// <summary>
        /// Time of the last scan or cached snapshot. RefreshCatalogue rescans when this is more
        /// than 10 minutes old.
        /// </summary>
        private DateTime _lastScan = DateTime.MinValue;
        private DateTime _lastWheel = DateTime.MinValue;
        /// <summary>
        /// Settings signature the current catalogue was scanned with; a mismatch forces a rescan.
        /// </summary>
        private string _scanOptions = "";
        private string _searchCoverage = "右键搜索结果可添加到启动台";
        /// <summary>
        /// Coalesces catalogue update notifications. The first notification starts it, later ones
        /// are ignored while it runs, and results are merged once after 500 ms.
        /// </summary>
        private readonly DispatcherTimer _catalogueRefresh = new() { Interval = TimeSpan.FromMilliseconds(500) };
        /// <summary>
        /// Width of one page slot, on which the strip shift is based.
        /// </summary>
        private double _viewW = 780;
        private int _pendingPage = -1; // 拖动/惯性翻页的目标页，弹簧结束后才真正应用
        /// <summary>
        /// Page capacity the cached grids were built with; -1 until something has been built.
        /// </summary>
        private int _builtPerPage = -1;
        private int _builtLayoutGen = -1; // 只有扫描内容/隐藏变化才重建 UniformGrid；拖拽不重建。
        /// <summary>
        /// Set by wallpaper, display, appearance and move events. It is cleared when
        /// ApplyBackground samples a window that has been laid out.
        /// </summary>
        private bool _backgroundDirty = true;
        /// <summary>
        /// Window bounds at the last background sample. They stay NaN until the first sample, which
        /// forces a resample.
        /// </summary>
        private double _lastBgLeft = double.NaN;
        private double _lastBgTop = double.NaN;
        private double _lastBgWidth = double.NaN;
        private double _lastBgHeight = double.NaN;
        /// <summary>
        /// Built UniformGrid for each page index. The grids are reused across page flips while the
        /// contents, size and generation all match.
        /// </summary>
        private readonly Dictionary<int, UniformGrid> _pageCache = [];
        /// <summary>
        /// Last time a horizontal tilt message turned the page; tilts within 180 ms of it are
        /// ignored.
        /// </summary>
        private DateTime _lastHWheel = DateTime.MinValue;

        /// <summary>
        /// Wires every event handler and timer; nothing is shown here, and ShowLaunchpad does the
        /// per-show setup.
        /// </summary>
        public LaunchpadWindow()
        {
            InitializeComponent();
            // 只在可见时订阅壁纸帧更新，关掉就退订
            IsVisibleChanged += (_, _) =>
            {
                // Removing before adding keeps exactly one wallpaper subscription however often
                // visibility toggles, and none while hidden.
                WallpaperGlassService.Updated -= OnWallpaperFrameReady;
                if (IsVisible)
                {
                    WallpaperGlassService.Updated += OnWallpaperFrameReady;

                    // While ShowLaunchpad is driving the show, it resamples the background itself.
                    // Otherwise a stale or missing glass brush is refreshed at Render priority.
                    if (!_showingInProgress)
                    {
                        if (_backgroundDirty || LauncherShell.Background is not DrawingBrush)
                        {
                            int show = _showVersion;
                            Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
                            {
                                // Re-checked after the dispatcher delay, because the window may
                                // have been hidden or shown again in the meantime.
                                if (show == _showVersion && IsVisible && !_hiding)
                                {
                                    if (_backgroundDirty || LauncherShell.Background is not DrawingBrush)
                                        ApplyBackground();
                                }
                            });
                        }
                    }
                }
            };
            Closed += (_, _) => WallpaperGlassService.Updated -= OnWallpaperFrameReady;
            // The layout must be loaded before any call to RootItems.
            _layout = _store.Load();
            // Merges newly published catalogue results only while a query is present; an empty
            // query shows root items and needs no merge.
            _catalogueRefresh.Tick += (_, _) =>
            {
                _catalogueRefresh.Stop();
                if (IsVisible && SearchBox.Text.Trim().Length > 0)
                    MergeCatalogueResults();
            };
            IsVisibleChanged += (_, _) =>
            {
                // Catalogue updates matter only while visible. Hiding also stops the pending merge
                // and cancels the running disk search.
                ComputerApplicationSearch.Updated -= OnCatalogueUpdated;
                if (IsVisible)
                {
                    ComputerApplicationSearch.Updated += OnCatalogueUpdated;
                }
                else
                {
                    _catalogueRefresh.Stop();
                    _computerSearch?.Cancel();
                }
            };
            Closed += (_, _) =>
            {
                ComputerApplicationSearch.Updated -= OnCatalogueUpdated;
                _catalogueRefresh.Stop();
                _computerSearch?.Cancel();
                _computerSearch?.Dispose();
            };
            // One spring drives the strip offset. Updated moves the strip on each frame and
            // Completed commits the page change.
            _pageSpring = new SpringAnimator(0, stiffness: 195, damping: 22);
            _pageSpring.Updated += OnPageOffsetUpdated;
            _pageSpring.Completed += OnPageOffsetSettled;
            // Typing restarts this 160 ms timer, so a search runs once after input pauses.
            _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(160) };
            _searchDebounce.Tick += (_, _) =>
            {
                _searchDebounce.Stop();
                RunSearch();
            };
            // Applies theme resources before the first show; later calls reapply only when the
            // signature changes.
            ApplyPaletteIfNeeded();

            // 初始窗口大小；打开时再按工作区落位
            Width = 820;
            Height = 500;
            // Viewport size changes relayout only while visible; a hidden window is laid out again
            // at the next show.
            PagesViewport.SizeChanged += (_, _) => { if (IsVisible) ApplyLayout(); };
            // A folder grid is resized only while a folder is open.
            FolderViewport.SizeChanged += (_, _) => { if (IsVisible && _openFolder != null) UpdateFolderGrid(); };

            // 窗口移动时标记背景需要重取；若是 PlaceCleanly 触发且位置与上次背景一致则跳过
            LocationChanged += (_, _) =>
            {
                // A move that PlaceCleanly causes, and that lands within half a DIP of the last
                // sampled position, keeps the current background. Any other move marks it stale
                // and schedules a resample.
                if (_suppressLocationBgInvalidation
                    && !double.IsNaN(_lastBgLeft)
                    && Math.Abs(Left - _lastBgLeft) < 0.5
                    && Math.Abs(Top - _lastBgTop) < 0.5)
                    return;
                _backgroundDirty = true;
                RefreshWallpaperForSettings();
            };

            // 上下文菜单打开时禁止自动关闭（防止菜单 HWND 在异步焦点切换后被隐藏）
            AddHandler(ContextMenuService.ContextMenuOpeningEvent, new ContextMenuEventHandler((_, _) => _contextMenuOpen = true), handledEventsToo: true);
            // handledEventsToo keeps the menu flag in step even when a cell handles the event.
            // After the menu closes and input settles, a window that is still visible but inactive
            // is hidden, because the deactivation that happened while the menu was open was
            // ignored.
            AddHandler(ContextMenuService.ContextMenuClosingEvent, new ContextMenuEventHandler((_, _) =>
            {
                _contextMenuOpen = false;
                // 菜单关闭后稍等一拍，再判断窗口是否仍处于失活状态。
                int pendingMenuShow = _showVersion;
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
                {
                    if (pendingMenuShow == _showVersion && IsVisible && !IsActive && !_dragDropActive)
                        HideLaunchpad("contextmenu-close");
                });
            }), handledEventsToo: true);

            // Outside-click dismissal, with LauncherShell as the panel element. Dismissal is
            // blocked while a drag, a context menu or a screen snip is in progress.
            _outsideClick = new OutsideClickScope(this,
                () => HideLaunchpad("outside-click"),
                () => !_dragDropActive && !_contextMenuOpen && !(App.CurrentApp?.Snip.IsSnipping ?? false),
                LauncherShell);

            // Activation at least 120 ms after the show arms dismissal; earlier activations are
            // not counted.
            Activated += (_, _) =>
            {
                if (IsVisible && !_hiding && Environment.TickCount64 - _shownAtTick >= 120)
                    _everSettledActive = true;
            };
            Deactivated += (_, _) =>
            {
                // 截图进行中时，启动台失焦属于预期，绝不能关闭自己。
                if (SnipDismissalGuard.IsSuppressed) return;

                // Deactivations inside the startup grace, or before the show has settled, are
                // ignored outright.
                long deactivatedAt = Environment.TickCount64;
                bool releaseStartupGrace = LaunchpadDismissalPolicy.IsWithinStartupGrace(
                    _shownAtTick,
                    _lastForceActivateTick,
                    deactivatedAt);
                if (releaseStartupGrace || !_everSettledActive)
                {
                    return;
                }

                // Stops the focus retries, so they cannot force the window back to the foreground
                // after the user has moved away.
                _fixFocusRetry?.Stop();

                int show = _showVersion;
                var version = SnipDismissalGuard.Version;
                // The decision is made again at Input priority from a fresh snapshot, because a
                // context menu, a drag or a re-activation may arrive just after Deactivated. The
                // snip guard version captured earlier must also still allow dismissal.
                Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
                {
                    bool windowVisible = IsVisible;
                    bool windowActive = IsActive;
                    bool hiding = _hiding;
                    bool dragDropActive = _dragDropActive;
                    bool contextMenuOpen = _contextMenuOpen;
                    bool snipping = SnipDismissalGuard.IsSuppressed || (App.CurrentApp?.Snip.IsSnipping ?? false);
                    if (LaunchpadDismissalPolicy.ShouldDismissOnDeactivated(
                            show,
                            _showVersion,
                            windowVisible,
                            windowActive,
                            hiding,
                            dragDropActive,
                            contextMenuOpen,
                            snipping,
                            _everSettledActive,
                            _shownAtTick,
                            _lastForceActivateTick,
                            Environment.TickCount64)
                        && SnipDismissalGuard.CanDismiss(version))
                        HideLaunchpad("deactivated");
                });
            };
            PreviewKeyDown += OnPreviewKeyDown;
            PreviewMouseWheel += OnPreviewMouseWheel;
            AppearanceService.Changed += OnAppearanceChanged;
            ThemeService.ThemeChanged += OnAppearanceChanged;
            ClearGlassService.Changed += OnAppearanceChanged;
            ClearGlassService.SurfacePolicyChanged += OnAppearanceChanged;
            SystemEvents.DisplaySettingsChanged += OnDisplayChanged;
            // Both steps need the native window handle, which exists only from SourceInitialized
            // onward.
            SourceInitialized += (_, _) => { ApplyAcrylic(); HookHwnd(); };
            Closed += (_, _) =>
            {
                // Bumping both versions on close makes any in-flight search loop and any deferred
                // show callback stop at its next check.
                _searchVersion++;
                _showVersion++;
                _searchDebounce.Stop();
                _fixFocusRetry?.Stop();
                _pageSpring.Stop();
                AppearanceService.Changed -= OnAppearanceChanged;
                ThemeService.ThemeChanged -= OnAppearanceChanged;
                ClearGlassService.Changed -= OnAppearanceChanged;
                ClearGlassService.SurfacePolicyChanged -= OnAppearanceChanged;
                SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
                UnhookHwnd();
            };
        }

        /// <summary>
        /// Adds WndProc to the window's HwndSource to receive raw horizontal wheel messages.
        /// Failures are swallowed, which leaves tilt paging off.
        /// </summary>
        private void HookHwnd()
        {
            try
            {
                var h = new WindowInteropHelper(this).Handle;
                if (h != IntPtr.Zero)
                {
                    _hwndSource = HwndSource.FromHwnd(h);
                    _hwndSource?.AddHook(WndProc);
                }
            }
            catch { }
        }

        private void UnhookHwnd()
        {
            try
            {
                _hwndSource?.RemoveHook(WndProc);
                _hwndSource = null;
            }
            catch { }
        }

        /// <summary>
        /// Only tilt-wheel messages are acted on. Every message returns zero, and handled stays
        /// false unless a page was turned.
        /// </summary>
        private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            switch (msg)
            {
                // WM_MOUSEHWHEEL
                case 0x020E:
                    if (IsVisible && _openFolder == null)
                    {
                        // Tilt wheels repeat quickly, so only one page turn is allowed per 180 ms.
                        if ((DateTime.Now - _lastHWheel).TotalMilliseconds > 180)
                        {
                            _lastHWheel = DateTime.Now;
                            // The signed high word of wParam is the wheel delta. A positive value,
                            // tilting right, moves to the next page.
                            short tilt = (short)((long)wParam >> 16);
                            if (tilt != 0)
                            {
                                GoToPage(_page + (tilt > 0 ? 1 : -1));
                                handled = true;
                            }
                        }
                    }
                    break;
            }
            return IntPtr.Zero;
        }

        private void ApplyAcrylic()
        {
            // 禁用 DWM 系统背景（让 Acrylic/Mica 不覆盖我们的自绘毛玻璃）
            BackdropService.DisableDwmBackdrop(this);
        }

        /// <summary>
        /// Display changes re-place the window on its work area while keeping its size, then
        /// relayout it and resample the background.
        /// </summary>
        private void OnDisplayChanged(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                _backgroundDirty = true;
                if (IsVisible)
                {
                    WorkbenchPlacement.Place(this, preserveSize: true);
                    ApplyLayout();
                    ApplyBackground();
                }
            });
        }

        /// <summary>
        /// Appearance, theme and glass policy changes only resample the background. A hidden window
        /// picks up the change at the next show through _backgroundDirty.
        /// </summary>
        private void OnAppearanceChanged() => Dispatcher.BeginInvoke(() =>
        {
            _backgroundDirty = true;
            if (IsVisible) ApplyBackground();
        });

        private const int WM_MOUSEHWHEEL = 0x020E;
        private HwndSource? _hwndSource;

        /// <summary>按窗口宽高计算 (cols,rows)：大屏多放，小屏少放。最多每页 = cols*rows（窗口自适应后正好填满）。</summary>
        public static (int Cols, int Rows) ComputeGrid(double widthDip, double heightDip, double iconPx = DefaultIconPx)
        {
            // Width thresholds choose 5 to 8 columns and height thresholds 3 to 5 rows at the
            // default icon size; both are then scaled by 112 divided by the icon size. Example:
            // 1600 by 800 gives 7 by 4. With 168 px icons the scale is 0.667, so 4.67 rounds to 5
            // columns and 2.67 rounds to 2, which is clamped to the 3-row minimum.
            int cols = widthDip >= 2400 ? 8 : widthDip >= 1500 ? 7 : widthDip >= 1200 ? 6 : 5;
            int rows = heightDip >= 900 ? 5 : heightDip >= 760 ? 4 : 3;
            // 大图标时每格变大，所以这里按比例少放
            double scale = DefaultIconPx / Math.Clamp(iconPx, MinIconPx, MaxIconPx);
            return (Math.Clamp((int)Math.Round(cols * scale), 4, 10),
                    Math.Clamp((int)Math.Round(rows * scale), 3, 6));
        }

        /// <summary>
        /// Public entry point that always allows a page rebuild; callers that only need sizes use
        /// ApplyLayoutCore with rebuildPages false.
        /// </summary>
        public void ApplyLayout() => ApplyLayoutCore(rebuildPages: true);

        /// <summary>
        /// Publishes the icon and cell sizes as window resources, recomputes the grid and the
        /// folder panel limits, then either shifts the existing strip or rebuilds the pages. Cells
        /// are the icon size plus 28 wide and plus 40 tall, so a 96 px icon gives 124 by 136 cells.
        /// </summary>
        private void ApplyLayoutCore(bool rebuildPages)
        {
            double iconPx = DesktopPanelMetrics.IconSize(App.CurrentApp?.Settings.LaunchpadIconSize ?? 64);
            Resources["Launchpad.IconPx"] = iconPx;
            // 留出文本区，图标下方都能完整显示较长的名称。
            Resources["Launchpad.CellW"] = iconPx + 28;
            Resources["Launchpad.CellH"] = iconPx + 40;
            // Before the first layout ActualWidth is 0, so the requested size is used instead.
            double width = ActualWidth > 0 ? ActualWidth : Width;
            double height = ActualHeight > 0 ? ActualHeight : Height;
            // Returns when no size is known yet, and also before the spring has been constructed.
            if (width <= 0 || height <= 0 || _pageSpring == null) return;
            (_cols, _rows) = DesktopPanelMetrics.LauncherGrid(width, height, iconPx);
            _perPage = _cols * _rows;
            // The folder panel is kept 64 DIPs smaller than the window, with floors of 120 by 100.
            FolderPanel.MaxWidth = Math.Max(120, width - 64);
            FolderPanel.MaxHeight = Math.Max(100, height - 64);

            if (!rebuildPages) return;

            // 拖动/翻页动画中先尊重当前位移，完成后再同步视口；否则弹簧下一帧必定还原。
            if (_swiping) return;

            // 窗口尺寸仅改变视口位移时不再重建整屏图标网格；搜索和刷新列表仍会重建数据。
            double viewportWidth = ViewportWidth(), viewportHeight = ViewportHeight();
            // When the capacity is unchanged, pages and grids exist, and the viewport moved by
            // less than 1.5 DIPs, only the strip shift is updated.
            if (_perPage == _builtPerPage && _pageItems.Count > 0
                && _pageCache.Count > 0
                && Math.Abs(viewportWidth - _builtWidth) < 1.5
                && Math.Abs(viewportHeight - _builtHeight) < 1.5)
            {
                ApplyPageShift();
                return;
            }

            // During the opening animation, neighbour pages are deferred and icon queuing is left
            // to OnOpeningAnimationSettled.
            RebuildPages(false, _openingAnimationActive, !_openingAnimationActive);
        }

        /// <summary>页面视口宽度：视口尚未布局时由窗口宽度估算</summary>
        private double ViewportWidth()
        {
            // Before the viewport is measured, the width is estimated from the window minus 58
            // DIPs, so an 820 wide window gives 762.
            if (PagesViewport.ActualWidth > 1) return PagesViewport.ActualWidth;
            double w = ActualWidth > 1 ? ActualWidth : Width;
            return Math.Max(1, w - 58);
        }

        private double ViewportHeight()
        {
            if (PagesViewport.ActualHeight > 1) return PagesViewport.ActualHeight;
            // The height estimate subtracts 122 DIPs, so a 500 high window gives 378.
            double h = ActualHeight > 1 ? ActualHeight : Height;
            // 扣除顶部搜索区、底部分页区与窗口边距
            return Math.Max(1, h - 122);
        }

        private static string IdOf(AppItem app)
        {
            // Folders get an id prefixed with folder:, the same form OnCellDrop writes into
            // RootOrder. Apps use LaunchpadFilter.StableId, and every comparison of these ids is
            // case-insensitive.
            if (app is LaunchpadFolderItem folder) return "folder:" + folder.Folder.Id;
            return LaunchpadFilter.StableId(app.TargetPath, app.Arguments, app.Name);
        }

        /// <summary>
        /// Falls back to the target file name without extension when an item has no keywords.
        /// </summary>
        private static string KeywordsOf(AppItem app)
            => string.IsNullOrEmpty(app.Keywords) ? Path.GetFileNameWithoutExtension(app.TargetPath) : app.Keywords;

        /// <summary>总页数</summary>
        public int PageCount => Math.Max(0, (_filtered.Count + _perPage - 1) / _perPage);

        private bool IsHidden(AppItem app)
        {
            // Looks the id up in the hidden set in settings; when no App is running, nothing is
            // hidden.
            return App.CurrentApp?.Settings.LaunchpadHiddenIds.Contains(IdOf(app)) ?? false;
        }

        private List<AppItem> RootItems()
        {
            // Builds the unfiltered view from non-hidden apps, deduplicated by id. Items grouped
            // into folders are removed, one folder item is added per layout folder, and the result
            // is sorted by RootOrder.
            var apps = LaunchpadApps()
                .Where(a => !IsHidden(a))
                .DistinctBy(IdOf, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var lookup = apps.ToDictionary(IdOf, StringComparer.OrdinalIgnoreCase);
            // Every id listed in any folder is removed from the root, even one that is hidden or
            // no longer installed.
            var grouped = _layout.Folders.SelectMany(f => f.AppIds)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var root = apps.Where(a => !grouped.Contains(IdOf(a))).ToList();
            foreach (var folder in _layout.Folders)
            {
                // Folders are added even when empty. Children keep the folder's AppIds order and
                // skip ids that have no visible app.
                root.Add(new LaunchpadFolderItem
                {
                    Name = folder.Name,
                    Folder = folder,
                    Children = folder.AppIds.Where(lookup.ContainsKey).Select(id => lookup[id]).ToList()
                });
            }
            // Items missing from RootOrder sort last with int.MaxValue. OrderBy is stable, so
            // those items keep their apps-then-folders order. Example: RootOrder B then folder:F,
            // with items A, B and F, yields B, F, A.
            var order = _layout.RootOrder
                .Select((id, index) => (id, index))
                .ToDictionary(x => x.id, x => x.index, StringComparer.OrdinalIgnoreCase);
            return root.OrderBy(a => order.GetValueOrDefault(IdOf(a), int.MaxValue)).ToList();
        }

        private IEnumerable<AppItem> LaunchpadApps()
        {
            // Scanned apps come first, then pinned apps. DistinctBy keeps the first occurrence, so
            // a scanned entry wins over a pin with the same id.
            return _allApps.Concat(_layout.PinnedApps.Select(app => app.ToItem()))
                .DistinctBy(IdOf, StringComparer.OrdinalIgnoreCase);
        }

        private void MergeCatalogueResults()
        {
            // Appends the catalogue cache for the current query to the results, deduplicates and
            // re-ranks them to at most 480, then rebuilds the pages and the icon queue.
            var query = SearchBox.Text.Trim();
            if (query.Length == 0 || !IsVisible || _hiding) return;
            var snapshot = ComputerApplicationSearch.Cached(query);
            _filtered = _filtered.Concat(snapshot.Applications)
                .DistinctBy(IdOf, StringComparer.OrdinalIgnoreCase)
                .ToList();
            _filtered = AppSearchRanker.Rank(
                _filtered,
                query,
                app => app.Name,
                KeywordsOf,
                maximumResults: 480);
            RebuildPages();
            QueueVisibleIcons();
            SearchCoverage.Text = snapshot.Coverage + " · 右键添加到启动台";
        }

        private void OnCatalogueUpdated()
        {
            // Work is posted to the dispatcher before touching UI state, and skipped once
            // dispatcher shutdown has begun.
            if (Dispatcher.HasShutdownStarted) return;
            _ = Dispatcher.BeginInvoke(() =>
            {
                // Starting the timer only when it is not already running makes a burst of updates
                // produce one merge, 500 ms after the first.
                if (IsVisible && SearchBox.Text.Trim().Length > 0 && !_catalogueRefresh.IsEnabled)
                    _catalogueRefresh.Start();
            });
        }

        private CancellationTokenSource? _computerSearch;

        /// <summary>
        /// Shows ranked local results at once, then merges the app index and the disk catalogue
        /// search as each one finishes, re-ranking each time. Optional file search results are
        /// appended last. A newer search, a hide or a close abandons this run through the token and
        /// the version.
        /// </summary>
        private async void RunSearch(bool animate = true)
        {
            if (_hiding || !IsVisible) return;

            // Cancels and replaces the previous search's token source, so its pending awaits end.
            _computerSearch?.Cancel();
            _computerSearch?.Dispose();
            var cancellation = _computerSearch = new CancellationTokenSource();
            var token = cancellation.Token;
            int version = ++_searchVersion;
            string q = SearchBox.Text.Trim();
            // Any search change closes an open folder and returns to the first page.
            CloseFolder();
            _page = 0;
            SearchCoverage.Visibility = q.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            // An empty query shows the root view and needs no asynchronous work.
            if (q.Length == 0)
            {
                _filtered = RootItems();
                RebuildPages(animate);
                UpdateStatus();
                return;
            }

            // Immediate results from scanned and pinned apps, capped at 240.
            var localResults = AppSearchRanker.Rank(
                LaunchpadApps(),
                q,
                app => app.Name,
                KeywordsOf,
                maximumResults: 240);
            _filtered = localResults;
            RebuildPages(animate);
            UpdateStatus(indexing: true);
            SearchCoverage.Text = "正在检索本机应用；右键结果可添加到启动台";

            try
            {
                var indexTask = AppIndexService.GetIndexAsync(forceRefresh: false).WaitAsync(token);
                var diskTask = ComputerApplicationSearch.SearchAsync(q, token);
                bool indexDone = false;
                bool diskDone = false;
                List<AppItem> index = [];
                List<AppItem> disk = [];
                while (!indexDone || !diskDone)
                {
                    // A finished source is replaced by an infinite delay tied to the token.
                    // WhenAny then waits only for the remaining source, yet still wakes on
                    // cancellation.
                    var completed = await Task.WhenAny(
                        indexDone ? Task.Delay(Timeout.Infinite, token) : indexTask,
                        diskDone ? Task.Delay(Timeout.Infinite, token) : diskTask);
                    // After each wake, cancellation throws, and a newer search, a hide or
                    // invisibility abandons this run.
                    token.ThrowIfCancellationRequested();
                    if (version != _searchVersion || !IsVisible || _hiding) return;

                    if (completed == indexTask)
                    {
                        indexDone = true;
                        index = await indexTask;
                    }

                    if (completed == diskTask)
                    {
                        diskDone = true;
                        var diskResult = await diskTask;
                        disk = diskResult.Applications;
                        _searchCoverage = diskResult.Coverage;
                    }

                    // Each round also folds in whatever the catalogue cache now holds for this
                    // query.
                    var publicResults = ComputerApplicationSearch.Cached(q).Applications;
                    var merged = localResults
                        .Concat(index)
                        .Concat(disk)
                        .Concat(publicResults)
                        .DistinctBy(IdOf, StringComparer.OrdinalIgnoreCase);
                    // All sources are re-ranked together, so earlier local results may move or
                    // fall out past the 480 limit.
                    _filtered = AppSearchRanker.Rank(
                        merged,
                        q,
                        app => app.Name,
                        KeywordsOf,
                        maximumResults: 480);
                    RebuildPages(animateFade: false);
                    QueueVisibleIcons();
                    UpdateStatus(indexing: !indexDone || !diskDone);
                    SearchCoverage.Text = _searchCoverage + " · 右键添加到启动台";
                }

                // File search runs only after both sources have finished and only when the setting
                // is on; it returns up to 30 hits.
                if (App.CurrentApp!.Settings.LaunchpadEnableEverythingSearch)
                {
                    var fileResults = await FileSearchEngine.SearchAsync(q, 30, token);
                    if (version != _searchVersion || !IsVisible || _hiding) return;

                    // File hits whose full path already matches a result's target are skipped. The
                    // rest are appended after the ranked items without re-ranking.
                    var existingPaths = new HashSet<string>(
                        _filtered.Select(app => app.TargetPath),
                        StringComparer.OrdinalIgnoreCase);
                    _filtered.AddRange(fileResults
                        .Where(file => !existingPaths.Contains(file.FullPath))
                        .Select(file => new FileSearchResultItem
                        {
                            Name = file.FileName,
                            TargetPath = file.FullPath,
                            DisplayPath = file.FullPath,
                            IsDirectory = file.IsDirectory,
                            FileSize = file.FileSize,
                            Source = file.Source,
                            Keywords = file.FileName
                        }));
                    RebuildPages(animateFade: false);
                    QueueVisibleIcons();
                    UpdateStatus();
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                // Other failures keep the results already shown. The status is updated only if
                // this is still the current visible search.
                if (version == _searchVersion && IsVisible)
                {
                    SearchCoverage.Text = "部分搜索源暂不可用；已保留现有结果，可稍后重试";
                    UpdateStatus();
                }
                App.Log("(launcher) application search unavailable: " + ex.GetType().Name);
            }
        }

        private void UpdateStatus(bool indexing = false)
        {
            // The status line is hidden when there are results. Otherwise it shows an indexing
            // message while sources are pending, and a no-match message after that.
            if (_filtered.Count > 0)
            {
                StatusText.Text = "";
                StatusText.Visibility = Visibility.Collapsed;
            }
            else if (indexing)
            {
                StatusText.Text = "正在索引应用与文件…";
                StatusText.Visibility = Visibility.Visible;
            }
            else
            {
                StatusText.Text = "暂未找到匹配项；磁盘索引可能仍在构建，可稍后重试";
                StatusText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// 把扁平化的可见应用列表切成若干页（每页最多 perPage 个）。空输入返回空。
        /// </summary>
        public static List<List<AppItem>> CreatePages(IList<AppItem> items, int perPage)
        {
            var pages = new List<List<AppItem>>();
            // Null, empty input or a page size of zero or less returns an empty list, which
            // callers treat as zero pages.
            if (items == null || items.Count == 0 || perPage <= 0) return pages;
            // Example: 36 items with 35 per page give pages of 35 and 1 items.
            for (int i = 0; i < items.Count; i += perPage)
            {
                var chunk = items.Skip(i).Take(perPage).ToList();
                if (chunk.Count > 0) pages.Add(chunk);
            }
            return pages;
        }

        /// <summary>判断分页结果是否相同（同顺序同成员）。</summary>
        private static bool SamePageItems(List<List<AppItem>> a, List<List<AppItem>> b)
        {
            // Non-folder items must be the very same instances. Folder items, which RootItems
            // creates anew on each call, are matched instead by folder id ignoring case, exact
            // name, and child ids in order.
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                var pa = a[i]; var pb = b[i];
                if (pa.Count != pb.Count) return false;
                for (int j = 0; j < pa.Count; j++)
                {
                    if (!ReferenceEquals(pa[j], pb[j]))
                    {
                        if (pa[j] is not LaunchpadFolderItem fa
                            || pb[j] is not LaunchpadFolderItem fb
                            || !string.Equals(fa.Folder.Id, fb.Folder.Id, StringComparison.OrdinalIgnoreCase)
                            || !string.Equals(fa.Name, fb.Name, StringComparison.Ordinal)
                            || fa.Children.Count != fb.Children.Count)
                            return false;
                        for (int child = 0; child < fa.Children.Count; child++)
                            if (!string.Equals(IdOf(fa.Children[child]), IdOf(fb.Children[child]), StringComparison.OrdinalIgnoreCase))
                                return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Stops any page animation and repaginates _filtered. Cached grids are reused only if the
        /// generation, capacity, viewport size and every page's items all match; otherwise the
        /// cache is dropped and grids are built again.
        /// </summary>
        private void RebuildPages(bool animateFade = false, bool deferNeighbors = false, bool queueIcons = true)
        {
            if (_pageSpring == null) return;
            _pageSpring.Stop();
            _pendingPage = -1;
            var newPages = CreatePages(_filtered, _perPage);

            // 检查是否可以复用 UniformGrid：只有扫描数据或隐藏状态真的变化时重建
            double vw = ViewportWidth(), vh = ViewportHeight();
            bool canReuse = _pageCache.Count > 0
                            && _builtLayoutGen == _layoutGeneration
                            && _builtPerPage == _perPage
                            && Math.Abs(vw - _builtWidth) < 1.5
                            && Math.Abs(vh - _builtHeight) < 1.5
                            && SamePageItems(_pageItems, newPages);
            _pageItems = newPages;
            if (!canReuse)
            {
                _pageCache.Clear();
                _builtLayoutGen = _layoutGeneration;
            }

            int count = _pageItems.Count;
            // Keeps the current page if it still exists and clamps it otherwise; with zero pages
            // it becomes 0.
            _page = count > 0 ? Math.Clamp(_page, 0, count - 1) : 0;
            BuildPageStrip(deferNeighbors);
            UpdatePageDots(count);

            // 动画：整体透明度淡入
            if (animateFade && SystemParameters.ClientAreaAnimation && count > 0)
            {
                // Fades from 0.55 to 1 over 140 ms. The other branch clears any running fade, so
                // the opacity cannot stay partial.
                PagesPanel.BeginAnimation(OpacityProperty, new DoubleAnimation(0.55, 1, TimeSpan.FromMilliseconds(140)));
            }
            else
            {
                PagesPanel.BeginAnimation(OpacityProperty, null);
                PagesPanel.Opacity = 1;
            }
            if (queueIcons)
                QueueVisibleIcons();
        }

        /// <summary>
        /// 搭出 [上一页][当前][下一页] 三页横条：页的索引 = _page + delta - 1，绝对定位在槽里。
        /// 每个页面的 UniformGrid 按当前视口(_viewW)等分出精确格位。
        /// </summary>
        private double _pageWidth; // 布局用的实际视口宽度（传给 CreatePagePresenter）

        /// <summary>
        /// Fills the three-slot strip: the previous page at x 0, the current page at one page width
        /// and the next page at two. ApplyPageShift then moves the strip left by one width so the
        /// current page fills the viewport. Example: a 1000 DIP viewport gives a 3000 wide panel
        /// and a shift of -1000.
        /// </summary>
        private void BuildPageStrip(bool deferNeighbors = false)
        {
            PagesPanel.Children.Clear();
            // 用当前视口实测宽度/高度建网格：翻页横条一视口宽，垂直方向也按视口高均分行
            _pageWidth = ViewportWidth();
            double height = ViewportHeight();
            _viewW = _pageWidth;
            // Records the size and capacity these grids match, for the reuse checks in
            // ApplyLayoutCore and RebuildPages.
            _builtWidth = _pageWidth; _builtHeight = height; _builtPerPage = _perPage;
            PagesPanel.Width = _pageWidth * 3;
            PagesPanel.Height = height;
            int total = _pageItems.Count;
            // With no pages the strip stays empty but is still positioned.
            if (total == 0) { ApplyPageShift(); return; }
            _page = Math.Clamp(_page, 0, total - 1);

            // DataTemplate 本地缓存，避免每格查找资源
            DataTemplate appTemplate = (DataTemplate)Resources["AppCellTemplate"];
            DataTemplate folderTemplate = (DataTemplate)Resources["FolderCellTemplate"];
            var deferredSlots = new List<(int Slot, int PageIndex)>();
            for (int delta = 0; delta <= 2; delta++)
            {
                // Deltas 0, 1 and 2 map to pages _page - 1, _page and _page + 1. Slots outside the
                // range stay empty, so the first page has no previous slot.
                int pageIndex = _page + delta - 1;
                if (pageIndex < 0 || pageIndex >= total) continue;
                if (!_pageCache.TryGetValue(pageIndex, out var grid))
                {
                    // With deferral, uncached neighbours are skipped for now, so the first frame
                    // builds only the current page.
                    if (deferNeighbors && delta != 1)
                    {
                        deferredSlots.Add((delta, pageIndex));
                        continue;
                    }
                    grid = CreatePagePresenter(_pageItems[pageIndex], _rows, _cols, _pageWidth, height, appTemplate, folderTemplate);
                    _pageCache[pageIndex] = grid;
                }
                Canvas.SetLeft(grid, delta * _pageWidth);
                Canvas.SetTop(grid, 0);
                PagesPanel.Children.Add(grid);
            }
            _neighborBuildTimer?.Stop();
            if (deferredSlots.Count > 0)
            {
                int show = _showVersion;
                int targetPage = _page;
                // The deferred build is dropped if the show, the page, the visibility or the
                // folder state has changed since it was scheduled. Cached grids are reused, and
                // only slots not already on the panel are added.
                void buildNeighbours()
                {
                    if (show != _showVersion || !IsVisible || _hiding
                        || _openFolder != null || targetPage != _page)
                        return;
                    foreach (var (delta, pageIndex) in deferredSlots)
                    {
                        if (pageIndex < 0 || pageIndex >= _pageItems.Count) continue;
                        if (!_pageCache.TryGetValue(pageIndex, out var grid))
                        {
                            grid = CreatePagePresenter(_pageItems[pageIndex], _rows, _cols,
                                _pageWidth, height, appTemplate, folderTemplate);
                            _pageCache[pageIndex] = grid;
                        }
                        if (!PagesPanel.Children.Contains(grid))
                        {
                            Canvas.SetLeft(grid, delta * _pageWidth);
                            Canvas.SetTop(grid, 0);
                            PagesPanel.Children.Add(grid);
                        }
                    }
                }
                // With animations on, neighbours wait 175 ms on a Background timer so they are
                // built after the opening motion; with animations off they are built at the next
                // Background slot.
                if (SystemParameters.ClientAreaAnimation)
                {
                    var timer = new DispatcherTimer(DispatcherPriority.Background)
                    {
                        Interval = TimeSpan.FromMilliseconds(175)
                    };
                    timer.Tick += (_, _) =>
                    {
                        timer.Stop();
                        buildNeighbours();
                    };
                    _neighborBuildTimer = timer;
                    timer.Start();
                }
                else Dispatcher.BeginInvoke(DispatcherPriority.Background, buildNeighbours);
            }
            // A freshly built strip always starts centred with no drag offset.
            _swipeOffset = 0;
            ApplyPageShift();
            // Logs the case where pages exist but no slot was placed.
            if (PagesPanel.Children.Count == 0)
                App.Log($"启动台页面渲染异常: {total} 页但槽位为空（视口 {_pageWidth:0}×{height:0}）");
        }

        private void ApplyPageShift()
        {
            // 中间的"当前页"始终占据视口 [0, _viewW]，横向位移 = -_viewW + _swipeOffset
            PagesShift.X = -_viewW + _swipeOffset;
        }

        /// <summary>
        /// Builds one page as a fixed-size UniformGrid, so every cell gets an equal share of the
        /// viewport. A partial last page leaves its trailing cells empty, and folder items use the
        /// folder template. Rows, columns and size are floored at 1.
        /// </summary>
        internal static UniformGrid CreatePagePresenter(IReadOnlyList<AppItem> items, int rows, int columns, double width, double height, DataTemplate appTemplate, DataTemplate folderTemplate)
        {
            var grid = new UniformGrid
            {
                Rows = Math.Max(1, rows),
                Columns = Math.Max(1, columns),
                Width = Math.Max(1, width),
                Height = Math.Max(1, height),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            foreach (var app in items)
            {
                grid.Children.Add(new ContentPresenter
                {
                    Content = app,
                    ContentTemplate = app is LaunchpadFolderItem ? folderTemplate : appTemplate
                });
            }
            return grid;
        }

        /// <summary>
        /// Page dots appear only for 2 to 9 pages. When the number of dots already matches, only
        /// the highlight changes; otherwise the dots are built again.
        /// </summary>
        private void UpdatePageDots(int count)
        {
            // 圆点数量不变时只更新高亮
            if (count > 1 && count <= 9
                && PageDots.Children.Count == count)
            {
                HighlightPageDots(_page);
                return;
            }

            PageDots.Children.Clear();
            UpdatePagingControls(count);
            if (count <= 1 || count > 9) return;
            for (int i = 0; i < count; i++)
            {
                // The page index is copied on each iteration, so each click handler jumps to its
                // own page rather than the final value of i.
                int target = i;
                bool active = i == _page;
                var button = new Button
                {
                    Width = 18,
                    Height = 18,
                    MinWidth = 18,
                    MinHeight = 18,
                    Style = (Style)FindResource("QuietButton"),
                    Background = ClearGlassService.Background(System.Windows.Media.Brushes.Transparent, "UpdatePageDots:Background:Brushes.Transparent"),
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = $"第 {i + 1} 页",
                    Focusable = false,
                    Tag = i // HighlightPageDots 用它定位每个按钮对应的页号
                };
                var dot = new System.Windows.Shapes.Ellipse
                {
                    Width = active ? 6 : 5,
                    Height = active ? 6 : 5,
                    Fill = (Brush)FindResource("Launchpad.CellLabel"),
                    Opacity = active ? 1 : 0.45,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                button.Content = dot;
                button.Click += (_, e) =>
                {
                    e.Handled = true;
                    GoToPage(target);
                };
                PageDots.Children.Add(button);
            }
        }

        /// <summary>
        /// Also refreshes the paging buttons and summary. The active dot is 6 DIPs and fully
        /// opaque; the others are 5 DIPs at 45 percent opacity.
        /// </summary>
        private void HighlightPageDots(int activeIndex)
        {
            UpdatePagingControls(PageCount);
            for (int i = 0; i < PageDots.Children.Count; i++)
            {
                if (PageDots.Children[i] is not Button button) continue;
                if (button.Content is not System.Windows.Shapes.Ellipse dot) continue;
                bool active = i == activeIndex;
                dot.Width = active ? 6 : 5;
                dot.Height = active ? 6 : 5;
                dot.Opacity = active ? 1 : 0.45;
            }
        }

        /// <summary>
        /// 把当前 + 邻居页的图标排入加载队列。
        /// 文件夹只排入前 9 个预览子项；打开中的文件夹的子项排在最前。
        /// </summary>
        private void QueueVisibleIcons()
        {
            // A folder contributes up to nine children, its preview, instead of itself.
            static IEnumerable<AppItem> Expand(IEnumerable<AppItem> items)
                => items.SelectMany(item => item is LaunchpadFolderItem folder
                    ? folder.Children.Take(9) : [item]);
            // Drops requests queued for the previous view, so the current page loads first.
            StaIconLoader.ClearPending();
            var current = Expand(_filtered.Skip(_page * _perPage).Take(_perPage));
            // Nearby covers three pages starting one before the current page, clamped at page 0.
            // For example, page 2 at 35 per page skips 35 items and takes 105. Distinct removes
            // items already queued as current.
            var nearby = Expand(_filtered.Skip(Math.Max(0, _page - 1) * _perPage).Take(_perPage * 3));
            if (_openFolder != null) current = _openFolder.Children.Concat(current);
            foreach (var app in current.Concat(nearby).Distinct()) StaIconLoader.Queue(app);
        }

        // ── 翻页：横向弹簧（拖动跟手 + 惯性投掷），左右滑与滚轮共用同一套过渡 ──

        private void GoToPage(int page)
        {
            // Clamps the target page. Staying on the same page only springs back any leftover
            // drag; a move of one page animates the strip, and any other move jumps directly.
            int total = _pageItems.Count;
            if (total <= 0)
                return;

            int next = Math.Clamp(page, 0, total - 1);

            if (next == _page)
            {
                // 已经在该页：若有未回正的拖动位移，弹簧回正，不改页
                if (Math.Abs(_swipeOffset) > 0.5) SettleSwipe(0, -1);
                return;
            }

            int delta = next - _page;

            // 无动画环境（辅助功能“关闭动画”）或跨多页：直接切换
            if ((delta is not (1 or -1)) || !SystemParameters.ClientAreaAnimation)
            {
                // Direct jump: cancels the spring and rebuilds the strip around the new page,
                // reusing any cached grids.
                _pageSpring.Stop();
                _pendingPage = -1;
                _page = next;
                _swipeOffset = 0;
                BuildPageStrip();
                HighlightPageDots(_page);
                QueueVisibleIcons();
                if (SystemParameters.ClientAreaAnimation)
                {
                    // 轻微淡入，避免瞬切的突兀感
                    PagesPanel.BeginAnimation(OpacityProperty,
                        new DoubleAnimation(0.6, 1, TimeSpan.FromMilliseconds(120)));
                }
                return;
            }

            // 目标：把整个页面横条按 delta 平移，弹簧逼过去，到位后应用内容页切换
            double target = LaunchpadPagingMath.TargetOffset(delta, _viewW);
            // The spring moves the strip to the neighbour slot, and the page index changes only
            // when CommitSettledSwipe runs after the spring settles.
            SettleSwipe(target, next);
        }

        /// <summary>
        /// 把当前横条位移弹回/推到 targetOffset；
        /// nextPage≥0 时弹簧到位后切换到该页内容（仍保持 targetOffset=0 的基准位置）。
        /// velocity 为松手瞬间的水平速度（px/s），用来投掷。
        /// </summary>
        private void SettleSwipe(double targetOffset, int nextPage, double velocity = 0)
        {
            // Shared by swipe release, page buttons, keys and wheel. The velocity is clamped to
            // plus or minus 3000 px/s, so a 5000 px/s fling starts at 3000.
            _pendingPage = nextPage; // -1 表示纯回弹（不换页）
            _pageSpring.Stop();
            // 先把弹簧同步到当前位移，否则拖动后立即换页/回弹会读到上一轮弹簧的旧位置。
            _pageSpring.SyncValue(_swipeOffset);
            _pageSpring.SpringTo(targetOffset, Math.Clamp(velocity, -3000, 3000));
            // When the spring is not running after SpringTo, the commit happens here directly
            // instead of from Completed.
            if (!_pageSpring.IsRunning) CommitSettledSwipe();
        }

        // 弹簧每帧回调：把横条位置同步到位移
        private void OnPageOffsetUpdated(double value)
        {
            _swipeOffset = value;
            ApplyPageShift();
        }

        private void OnPageOffsetSettled() => CommitSettledSwipe();

        /// <summary>弹簧归位后统一收尾：换页则应用新页内容并回到中置，回弹则只归零位移。</summary>
        private void CommitSettledSwipe()
        {
            // Reads and clears the pending target, then snaps the spring and offset back to 0. A
            // pure rebound only recentres the strip. A page change sets _page and rebuilds the
            // strip around it, which puts the new page in the centre slot at the same screen
            // position the spring ended on.
            int next = _pendingPage;
            _pendingPage = -1;
            _pageSpring.SnapTo(0);
            _swipeOffset = 0;

            if (next < 0)
            {
                // 纯回弹：重新把三页槽摆正
                ApplyPageShift();
                return;
            }

            _page = Math.Clamp(next, 0, Math.Max(0, _pageItems.Count - 1));
            App.Log($"启动台翻页: → 第 {_page + 1}/{_pageItems.Count} 页");
            BuildPageStrip();
            HighlightPageDots(_page);
            QueueVisibleIcons();
        }

        private static void HydrateCachedIcon(AppItem app)
        {
            // Fills a missing icon only from LaunchpadIconCache.TryGetMemory; items that already
            // have an icon keep it, and no load is queued here.
            if (app.Icon != null) return;
            if (LaunchpadIconCache.TryGetMemory(LaunchpadIconCache.KeyOf(app), out var icon) && icon != null)
                app.Icon = icon;
        }

        private static void HydrateCachedIcons(IEnumerable<AppItem> items)
        {
            // Folders hydrate their first nine children, the same preview size QueueVisibleIcons
            // uses.
            foreach (var item in items)
            {
                if (item is LaunchpadFolderItem folder)
                {
                    foreach (var child in folder.Children.Take(9)) HydrateCachedIcon(child);
                    continue;
                }
                HydrateCachedIcon(item);
            }
        }

        /// <summary>
        /// Prepares a hidden window so the next show is quick. It loads the cached catalogue,
        /// places and sizes the window, builds root pages without icons if none exist, queues icons
        /// for two pages of root items, warms the wallpaper blur and schedules a rescan. All errors
        /// are swallowed.
        /// </summary>
        internal void WarmUpForFastOpen()
        {
            try
            {
                if (_allApps.Count == 0) LoadCachedCatalogue();
                double taskbarHeight = PlaceCleanly();
                ApplyPaletteIfNeeded();
                if (_allApps.Count > 0)
                {
                    ApplyLayoutCore(rebuildPages: false);
                    // Root pages are built only when nothing has been built yet, so a warm-up
                    // never discards an existing view.
                    if (_filtered.Count == 0 && _pageCache.Count == 0)
                    {
                        _filtered = RootItems();
                        _page = 0;
                        RebuildPages(false, deferNeighbors: true, queueIcons: false);
                    }
                    // Takes up to two pages' worth of root items; folders queue their preview
                    // children instead of themselves.
                    foreach (var app in RootItems().Take(Math.Max(1, _perPage * 2)))
                    {
                        if (app is LaunchpadFolderItem folder)
                            foreach (var child in folder.Children.Take(9)) StaIconLoader.Queue(child);
                        else StaIconLoader.Queue(app);
                    }
                }
                // Passes the taskbar height only when placement reported a positive value.
                WallpaperGlassService.WarmUpForBlur(
                    GlassTuning.WorkbenchBlur,
                    taskbarHeight > 0 ? taskbarHeight : (double?)null);
                Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
                {
                    // The rescan runs at idle and only if the window is still hidden, since
                    // ShowLaunchpad schedules its own refresh.
                    if (!IsVisible) RefreshCatalogue(_showVersion);
                });
            }
            catch { }
        }

        private double PlaceCleanly()
        {
            // Places the window with WorkbenchPlacement and resizes it to the usable area when the
            // size differs by more than half a DIP. The suppress flag is set only for the
            // duration, so LocationChanged can recognise these moves. Returns the taskbar height
            // reported by placement.
            _suppressLocationBgInvalidation = true;
            try
            {
                WorkbenchPlacement.Place(this, preserveSize: true, out var usable, out double taskbarHeight);
                if (usable.Width > 1 && Math.Abs(Width - usable.Width) > 0.5) Width = usable.Width;
                if (usable.Height > 1 && Math.Abs(Height - usable.Height) > 0.5) Height = usable.Height;
                return taskbarHeight;
            }
            finally
            {
                _suppressLocationBgInvalidation = false;
            }
        }

        public void ShowLaunchpad()
        {
            // Starts a new show generation and resets per-show state, then synchronously builds
            // root pages from the cached catalogue before Show, so the first frame has content.
            // After showing, it resamples the background if needed, raises and activates the
            // window, plays or skips the opening animation, and schedules a catalogue refresh at
            // idle.
            int show = ++_showVersion;
            _hiding = false;
            _shownAtTick = Environment.TickCount64;
            // Clearing these restarts the startup grace and requires a fresh settled activation
            // before Deactivated can dismiss the window.
            _lastForceActivateTick = 0;
            _everSettledActive = false;
            _rootMouseDown = false;
            _outsideClick.ResetPending();

            bool animation = SystemParameters.ClientAreaAnimation;
            _showingInProgress = true;
            _openingAnimationActive = animation;
            try
            {
                // 同步加载：缺省先装入快照，随后会进行后台增量刷新
                if (_allApps.Count == 0) LoadCachedCatalogue();
                // Clears animations left by a previous show or by a hide fade, whose held values
                // would otherwise override the local values set below.
                Root.BeginAnimation(OpacityProperty, null);
                RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                SearchClearBtn.Visibility = Visibility.Collapsed;
                _searchDebounce.Stop();
                // Bumping the search version and clearing the text under the suppress flag
                // discards any earlier search without starting a new one.
                _searchVersion++;
                _suppressSearchEvent = true;
                SearchBox.Text = "";
                _suppressSearchEvent = false;
                SearchHint.Visibility = Visibility.Visible;
                _page = 0;

                PlaceCleanly();
                // 这里只更新网格尺寸，页面随后按根项目重建。
                ApplyLayoutCore(rebuildPages: false);
                ApplyPaletteIfNeeded();
                // 首次打开时先装上面板底色，避免第一帧没有背景。
                if (LauncherShell.Background == null)
                    LauncherShell.Background = ClearGlassService.PanelBrush(LauncherShell);
                SearchCoverage.Visibility = Visibility.Collapsed;
                _filtered = RootItems();
                // Only the first page's icons are taken from the memory cache synchronously; the
                // rest load through the icon queue.
                HydrateCachedIcons(_filtered.Take(Math.Max(1, _perPage)));
                // Neighbour pages are always deferred here. With animation, icon queuing waits for
                // OnOpeningAnimationSettled.
                RebuildPages(false, deferNeighbors: true, queueIcons: !animation);
                UpdateStatus();
                // 有动画时从略缩小、半透明开始；搜索框聚焦延后到打开动效结束后。
                if (animation)
                {
                    Root.Opacity = 0.72;
                    RootScale.ScaleX = 0.97;
                    RootScale.ScaleY = 0.97;
                }
                else
                {
                    Root.Opacity = 1;
                    RootScale.ScaleX = 1;
                    RootScale.ScaleY = 1;
                }

                Show();
                // Forces layout right after Show, so the background checks below see real sizes.
                UpdateLayout();
            }
            finally
            {
                _showingInProgress = false;
            }

            // 位置、尺寸与背景都未变化时跳过重新采样。
            if (_backgroundDirty
                || LauncherShell.Background is not DrawingBrush
                || double.IsNaN(_lastBgLeft)
                || Math.Abs(Left - _lastBgLeft) > 0.5
                || Math.Abs(Top - _lastBgTop) > 0.5
                || Math.Abs(ActualWidth - _lastBgWidth) > 0.5
                || Math.Abs(ActualHeight - _lastBgHeight) > 0.5)
                ApplyBackground();

            // Raises the window to the top of the z-order with HWND_TOP before activating it.
            var h = new WindowInteropHelper(this).Handle;
            if (h != IntPtr.Zero)
                NativeMethodsShell.SetWindowPos(h, NativeMethodsShell.HWND_TOP, 0, 0, 0, 0, 0x0010 | 0x0002 | 0x0001);
            Activate();
            // An activation that succeeds immediately already counts as settled.
            if (IsActive) _everSettledActive = true;
            // Closes any folder left open from a previous show.
            CloseFolder();
            if (animation)
            {
                // Caches the shell as a bitmap during the fade and scale; the cache is released
                // when the scale animation completes.
                LauncherShell.CacheMode = new BitmapCache(1);
                var launchEase = new CubicEase { EasingMode = EasingMode.EaseOut };
                var revealScale = new DoubleAnimation(0.97, 1, TimeSpan.FromMilliseconds(135)) { EasingFunction = launchEase };
                // Completion of the ScaleX animation ends the opening. It is ignored if another
                // show or hide has started in the meantime.
                revealScale.Completed += (_, _) =>
                {
                    if (show == _showVersion)
                    {
                        LauncherShell.CacheMode = null;
                        OnOpeningAnimationSettled(show);
                    }
                };
                Root.BeginAnimation(OpacityProperty, new DoubleAnimation(0.72, 1, TimeSpan.FromMilliseconds(125)) { EasingFunction = launchEase });
                RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, revealScale);
                RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.97, 1, TimeSpan.FromMilliseconds(135)) { EasingFunction = launchEase });
            }
            else
            {
                OnOpeningAnimationSettled(show);
            }
            // With animation, focus retries start from OnOpeningAnimationSettled instead of here.
            EnsureSearchReady(deferFocus: animation);

            App.Log($"启动台打开: {_filtered.Count} 项 / {_pageItems.Count} 页 · 第 {_page + 1} 页 · 每页 {_perPage} · 视口 {_viewW:0}×{_builtHeight:0} · 槽位 {PagesPanel.Children.Count}");
            // The rescan check runs at idle after the first frames, and only for this show.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
            {
                if (show != _showVersion || !IsVisible || _hiding) return;
                RefreshCatalogue(show);
            });
        }

        private void OnOpeningAnimationSettled(int show)
        {
            // Always clears the animation flag. For the current show it then queues icons, starts
            // the focus retries and applies readability unless stable ink is enabled.
            _openingAnimationActive = false;
            if (show != _showVersion || !IsVisible || _hiding) return;
            QueueVisibleIcons();
            EnsureSearchFocusAfterOpen(show);
            if (!StableGlassInk.GetEnabled(LauncherShell))
                GlassReadability.Apply(LauncherShell);
        }

        private void LoadCachedCatalogue()
        {
            // Adopts the saved snapshot as the catalogue, its save time as the scan time and its
            // options signature. An empty snapshot leaves everything unchanged.
            var snapshot = LaunchpadAppCache.Load();
            if (!snapshot.HasContent) return;
            _allApps = snapshot.Apps;
            _lastScan = snapshot.SavedAt;
            _scanOptions = snapshot.Options ?? string.Empty;
        }

        /// <summary>
        /// Rescans installed apps when there is no catalogue, when the scan settings have changed,
        /// or when the last scan is at least 10 minutes old. Results replace the catalogue only if
        /// they differ, and the visible view refreshes only for the same show with an empty search.
        /// </summary>
        private async void RefreshCatalogue(int show)
        {
            var settings = App.CurrentApp?.Settings;
            if (settings == null) return;
            // Settings signature made of four booleans joined with slashes; any change forces a
            // rescan.
            string options = $"{settings.LaunchpadShowSystemTools}/{settings.LaunchpadIncludeDesktopShortcuts}/{settings.LaunchpadIncludeStoreApps}/{settings.LaunchpadHideBrokenShortcuts}";
            bool loadedFromCache = _allApps.Count > 0;
            if (loadedFromCache && string.Equals(_scanOptions, options, StringComparison.Ordinal)
                && DateTime.Now - _lastScan < TimeSpan.FromMinutes(10))
            {
                return;
            }

            try
            {
                // The null-coalescing assignment lets overlapping refreshes await the same scan
                // instead of starting another.
                _scanTask ??= AppScanService.ScanAsync(new AppScanService.ScanOptions
                {
                    ShowSystemTools = settings.LaunchpadShowSystemTools,
                    IncludeDesktopShortcuts = settings.LaunchpadIncludeDesktopShortcuts,
                    IncludeStoreApps = settings.LaunchpadIncludeStoreApps,
                    HideBrokenShortcuts = settings.LaunchpadHideBrokenShortcuts
                });
                var scan = _scanTask;
                if (!loadedFromCache && IsVisible) { StatusText.Text = "正在扫描应用…"; StatusText.Visibility = Visibility.Visible; }
                var apps = await scan;
                // Clears the shared task only if no newer scan has replaced it.
                if (ReferenceEquals(_scanTask, scan)) _scanTask = null;
                bool changed = !LaunchpadAppCache.SameApps(_allApps, apps);
                string previousOptions = _scanOptions;
                _lastScan = DateTime.Now;
                _scanOptions = options;
                if (changed)
                {
                    // Icons already loaded for the old catalogue are carried over by id to new
                    // items that lack one, so a rescan does not blank visible icons.
                    var fallbackIcons = new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);
                    foreach (var app in _allApps)
                        if (app.Icon != null) fallbackIcons.TryAdd(IdOf(app), app.Icon);
                    foreach (var app in apps)
                        if (app.Icon == null && fallbackIcons.TryGetValue(IdOf(app), out var icon)) app.Icon = icon;
                    _allApps = apps;
                    // Bumping the generation forces the next RebuildPages to build grids again.
                    _layoutGeneration++;
                }
                // The cache is rewritten when the contents changed, and also when only the options
                // changed, so the stored signature matches.
                if (changed || !string.Equals(previousOptions, options, StringComparison.Ordinal))
                    LaunchpadAppCache.SaveAsync(changed ? apps : _allApps, options);
                if (!changed) return;
                // Hidden and not hiding: when no search text remains, the prebuilt root pages are
                // refreshed for the next show.
                if (!IsVisible && !_hiding)
                {
                    if (SearchBox.Text.Length == 0) { _filtered = RootItems(); _page = 0; RebuildPages(false, deferNeighbors: true); }
                    return;
                }
                if (show != _showVersion || !IsVisible || _hiding) return;
                // A visible window with an active query keeps its results; only the root view is
                // refreshed.
                if (SearchBox.Text.Trim().Length == 0)
                {
                    _page = 0;
                    RunSearch(animate: false);
                }
            }
            catch (Exception ex)
            {
                _scanTask = null;
                App.Log("启动台加载失败: " + ex.Message);
                // The failure message is shown only when there is nothing else to display.
                if (IsVisible && show == _showVersion && _allApps.Count == 0)
                {
                    StatusText.Text = "应用加载失败，请重新打开启动台";
                    StatusText.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// 是否正处于关闭动画：关闭中不接收交互。
        /// </summary>
        public bool IsHiding => _hiding;

        /// <summary>
        /// 最近是否因外部点击而关闭（或即将关闭）。
        /// </summary>
        public bool WasRecentlyDismissed => _outsideClick?.PendingOrRecentDismissal ?? false;

        /// <summary>
        /// 开始关闭前：停止所有可能"复活/覆盖 Hide"的后续动作
        /// （目录合并刷新、搜索、邻页构建、翻页弹簧、拖动捕获）。
        /// 返回当前的版本号供淡出动画的 Completed 回调对比。
        /// </summary>
        private int BeginHideTransition()
        {
            // Bumping _showVersion invalidates every callback captured for the current show,
            // including the fade completion of an earlier hide.
            _hiding = true;
            _openingAnimationActive = false;
            _computerSearch?.Cancel();
            _catalogueRefresh.Stop();
            _neighborBuildTimer?.Stop();
            int show = ++_showVersion;   // 终止一切挂在本次 show 下的 BeginInvoke 链
            _searchVersion++;            // 终止搜到一半的搜索任务
            LauncherShell.CacheMode = null;
            CloseFolder();
            _searchDebounce.Stop();
            _fixFocusRetry?.Stop();
            _pageSpring.Stop();
            StaIconLoader.ClearPending();
            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            RootScale.ScaleX = 1;
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            RootScale.ScaleY = 1;
            _pendingPage = -1;
            _swiping = false;
            _swipeArmed = false;
            // Releases capture, so an interrupted swipe does not keep the mouse after hiding.
            if (PagesViewport.IsMouseCaptured) PagesViewport.ReleaseMouseCapture();
            return show;
        }

        public void HideLaunchpad()
        {
            HideLaunchpad("unspecified");
        }

        internal void HideLaunchpad(string reason)
        {
            // Ignored when already hidden or hiding, and never acts while a screen snip is active;
            // the reason is only logged.
            if (!IsVisible || _hiding || SnipDismissalGuard.IsSuppressed || (App.CurrentApp?.Snip.IsSnipping ?? false))
            {
                return;
            }
            App.Log("启动台关闭: " + reason);
            int show = BeginHideTransition();
            if (!SystemParameters.ClientAreaAnimation)
            {
                Hide();
                _hiding = false;
                OnHiddenCleanup();
                return;
            }
            // Fades Root to 0 over 140 ms and hides only if no other show or hide began during the
            // fade. ShowLaunchpad later clears this held opacity.
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(140));
            fade.Completed += (_, _) =>
            {
                if (show == _showVersion) { Hide(); _hiding = false; OnHiddenCleanup(); }
            };
            Root.BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>
        /// 立即关闭，不播任何退出动画。
        /// </summary>
        internal void DismissImmediately()
        {
            // Also works during a running fade, because the new version turns that fade's
            // completion into a no-op.
            if (!IsVisible && !_hiding) return;
            if (SnipDismissalGuard.IsSuppressed || (App.CurrentApp?.Snip.IsSnipping ?? false)) return;

            BeginHideTransition();

            // 清掉残留的透明度与缩放动画，下次打开从干净状态开始
            Root.BeginAnimation(OpacityProperty, null);
            Root.Opacity = 1;
            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            RootScale.ScaleX = 1;
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            RootScale.ScaleY = 1;

            Hide();
            _hiding = false;
            OnHiddenCleanup();
        }

        /// <summary>
        /// 窗口已藏起后的收尾工作：清空搜索词并重建根页，
        /// 这样下次打开不会先闪出上次的搜索结果。
        /// </summary>
        private void OnHiddenCleanup()
        {
            try
            {
                // Only a window hidden with search text needs a reset. The stale result grids are
                // dropped at once, and root pages are rebuilt at idle unless the window has been
                // shown again first.
                if (SearchBox.Text.Length > 0)
                {
                    _pageCache.Clear();
                    PagesPanel.Children.Clear();
                    int show = _showVersion;
                    Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
                    {
                        if (show != _showVersion || IsVisible || _hiding) return;
                        _suppressSearchEvent = true;
                        SearchBox.Text = "";
                        _suppressSearchEvent = false;
                        SearchHint.Visibility = Visibility.Visible;
                        SearchClearBtn.Visibility = Visibility.Collapsed;
                        SearchCoverage.Visibility = Visibility.Collapsed;
                        _filtered = RootItems();
                        _page = 0;
                        RebuildPages(false, deferNeighbors: true, queueIcons: false);
                    });
                }
                // 关闭后裁剪背景缓存。
                WallpaperGlassService.TrimCache();
            }
            catch { }
        }

        private void ApplyPaletteIfNeeded(bool force = false)
        {
            // Builds a signature from the theme id, dark mode, global opacity rounded to three
            // places, material style, stable ink flag and blur setting.
            // DesktopSurfacePalette.Apply runs only when the signature changes, or when forced.
            var palette = $"{ThemeService.CurrentTheme.Id}|{ThemeService.IsDark}|{Math.Round(AppearanceService.GlobalOpacity, 3)}|{ClearGlassService.MaterialStyle}|{StableGlassInk.GetEnabled(LauncherShell)}|{GlassTuning.WorkbenchBlur}";
            if (!force && string.Equals(_appliedPaletteSig, palette, StringComparison.Ordinal)) return;
            _appliedPaletteSig = palette;
            DesktopSurfacePalette.Apply(this);
        }

        private void OnWallpaperFrameReady()
        {
            // Each new wallpaper frame marks the background stale and resamples it at once while
            // visible.
            _backgroundDirty = true;
            if (IsVisible)
                ApplyBackground();
        }

        private void ApplyBackground()
        {
            int show;
            // Records the window bounds as the sampled position only once the shell is connected
            // to a presentation source and at least 4 DIPs wide. Otherwise _backgroundDirty stays
            // set and a later show resamples.
            if (IsVisible && PresentationSource.FromVisual(LauncherShell) != null && LauncherShell.ActualWidth >= 4)
            {
                _backgroundDirty = false;
                _lastBgLeft = Left; _lastBgTop = Top;
                _lastBgWidth = ActualWidth; _lastBgHeight = ActualHeight;
            }

            ApplyAcrylic();
            ApplyPaletteIfNeeded();
            if (_openFolder != null) ApplyFolderFace();
            var brush = ClearGlassService.PanelBrush(LauncherShell);
            // Assigns the brush only when it is a different instance.
            if (!ReferenceEquals(LauncherShell.Background, brush))
                LauncherShell.Background = brush;

            // 打开动画期间不做可读性调整；动画完成后统一处理。
            if (!_openingAnimationActive && !StableGlassInk.GetEnabled(LauncherShell))
            {
                // Readability runs at ContextIdle after rendering settles, and only for the same
                // show.
                show = _showVersion;
                _ = Dispatcher.BeginInvoke(
                    () =>
                    {
                        if (show == _showVersion && IsVisible && !_hiding
                            && !StableGlassInk.GetEnabled(LauncherShell))
                            GlassReadability.Apply(LauncherShell);
                    },
                    DispatcherPriority.ContextIdle);
            }
        }

        private void UpdatePagingControls(int count)
        {
            // The summary shows the item count and the current and total pages; for example, 40
            // items at 35 per page on the first page shows 40 items and page 1 of 2. Each arrow is
            // enabled only when a page exists in its direction.
            PageSummary.Text = count == 0 ? "0 项" : $"{_filtered.Count} 项 · {_page + 1}/{count} 页";
            PreviousPageButton.IsEnabled = _page > 0;
            NextPageButton.IsEnabled = count > 0 && _page < count - 1;
            // 超过 9 页时圆点太密，改用箭头 + 页码文字；
            // ≤9 页保留圆点跳页。
            if (count > 9)
            {
                PageDots.Visibility = Visibility.Collapsed;
                return;
            }
            PageDots.Visibility = Visibility.Visible;
        }

        private void OnPreviousPage(object sender, RoutedEventArgs e) => GoToPage(_page - 1);
        private void OnNextPage(object sender, RoutedEventArgs e) => GoToPage(_page + 1);

        private void OnLauncherClose(object sender, RoutedEventArgs e)
        {
            HideLaunchpad("close-button");
        }

        // PreviewMouseDown 是隧道事件，点击抵达内部控件前就能确认面板已被使用。
        private void OnShellPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A press inside the shell while it is active shows the show is in use and arms
            // dismissal on deactivation.
            if (IsVisible && !_hiding && IsActive)
                _everSettledActive = true;
        }

        private void OnShellMouseEnter(object sender, MouseEventArgs e) => ShowChrome(true);
        private void OnShellMouseLeave(object sender, MouseEventArgs e) => ShowChrome(false);

        /// <summary>
        /// Hovering fades the close button in to 62 percent and the arrows to 55 percent; leaving
        /// fades them out. With animations off the opacities are set directly.
        /// </summary>
        private void ShowChrome(bool shown)
        {
            bool animation = SystemParameters.ClientAreaAnimation;
            void fade(UIElement element, double target)
            {
                if (!animation)
                {
                    element.BeginAnimation(OpacityProperty, null);
                    element.Opacity = target;
                    return;
                }

                element.BeginAnimation(OpacityProperty, new DoubleAnimation(target, TimeSpan.FromMilliseconds(140))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                });
            }
            fade(CloseButton, shown ? 0.62 : 0);
            fade(PreviousPageButton, shown ? 0.55 : 0);
            fade(NextPageButton, shown ? 0.55 : 0);
        }

        private void OnLauncherHeaderDrag(object sender, MouseButtonEventArgs e)
        {
            // Drags only from empty header space, leaving presses on buttons and text boxes to
            // those controls. DragMove throws InvalidOperationException when the left button is no
            // longer down, and that is ignored.
            if (e.ChangedButton != MouseButton.Left || InControl(e.OriginalSource)) return;
            try { DragMove(); } catch (InvalidOperationException) { }
        }

        private void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            // The hint and the clear button track the text even for changes made by code. Changes
            // by the user bump the search version and restart the 160 ms debounce.
            bool hasText = SearchBox.Text.Length > 0;
            SearchHint.Visibility = hasText ? Visibility.Collapsed : Visibility.Visible;
            SearchClearBtn.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
            if (_suppressSearchEvent) return;
            _searchVersion++;
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }

        private void OnSearchClearClick(object sender, RoutedEventArgs e)
        {
            SearchBox.Clear();
            // 清空后把焦点重新还给搜索框，方便继续往新的搜索词里打字
            SearchBox.Focus();
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys consumed by the IME and keys pressed during a drag are ignored.
            if (e.Key == Key.ImeProcessed || _dragDropActive) return;
            // 按 Esc 关闭启动台
            if (e.Key == Key.Escape)
            {
                // Escape removes one layer at a time: first the open folder, then the search text,
                // then the window.
                if (_openFolder != null) CloseFolder();
                else if (SearchBox.Text.Length > 0) SearchBox.Clear();
                else HideLaunchpad("escape");
                e.Handled = true;
                return;
            }

            // 真实键盘交互证明该显示实例已经被用户使用
            if (IsVisible && !_hiding && IsActive)
                _everSettledActive = true;

            // 文件夹打开时，方向键不翻页
            if (_openFolder != null) return;

            // Arrow, Home and End keys page only when the search box is focused and empty, so they
            // still move the caret within typed text.
            bool searchFocused = Keyboard.FocusedElement == SearchBox;
            bool searchEmpty = SearchBox.Text.Length == 0;

            // PageDown = 下一页，PageUp = 上一页
            if (e.Key == Key.PageDown)
            {
                GoToPage(_page + 1);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.PageUp)
            {
                GoToPage(_page - 1);
                e.Handled = true;
                return;
            }
            // 搜索框无文字时直接用 ←/→ 翻页
            if (e.Key == Key.Left && searchFocused && searchEmpty)
            {
                GoToPage(_page - 1);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Right && searchFocused && searchEmpty)
            {
                GoToPage(_page + 1);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Home && searchFocused && searchEmpty)
            {
                GoToPage(0);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.End && searchFocused && searchEmpty)
            {
                GoToPage(PageCount - 1);
                e.Handled = true;
                return;
            }
            // Enter opens the top result from the search box; with Ctrl it reveals the target in
            // Explorer and closes the launcher.
            if (e.Key == Key.Enter && _filtered.Count > 0 && searchFocused)
            {
                bool openLocation = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
                var first = _filtered[0];
                if (openLocation)
                {
                    NativeMethodsShell.OpenFolderAndSelectItem(first.TargetPath);
                    HideLaunchpad();
                }
                else OpenItem(first);
                e.Handled = true;
                return;
            }
        }

        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Every wheel event outside a folder is consumed. At most one page turn happens per
            // 200 ms, and wheel down, a negative delta, means the next page.
            if (_openFolder != null) return;
            e.Handled = true;
            if ((DateTime.Now - _lastWheel).TotalMilliseconds < 200) return;
            _lastWheel = DateTime.Now;
            GoToPage(_page + (e.Delta < 0 ? 1 : -1));
        }

        private static bool InControl(object source)
        {
            // Walks the visual parents from the event source; returns true if any ancestor is a
            // button or a text box.
            DependencyObject? d = source as DependencyObject;
            while (d != null)
            {
                if (d is ButtonBase or TextBox) return true;
                try { d = VisualTreeHelper.GetParent(d); } catch { break; }
            }
            return false;
        }

        #region  ── 翻页手势：横向弹簧（拖动跟手 + 松手惯性）

        private void OnViewportPreviewDown(object sender, MouseButtonEventArgs e)
        {
            // Resets gesture state on every press. A swipe is armed only by a left press with more
            // than one page and no folder open.
            _swiping = false;
            _swipeArmed = false;
            if (_openFolder != null) return;
            if (e.ChangedButton != MouseButton.Left) return;
            if (PageCount <= 1)
                return;

            // 此处不 Capture：只有确认横向拖动后才锁定，点击仍交给图标自身处理。
            if (_pageSpring.IsRunning)
            {
                // A press during a page animation finishes it at once, so the new drag starts from
                // a settled page.
                _pageSpring.Stop();
                CommitSettledSwipe();
            }
            _swipeArmed = true;
            _swipeDownPoint = e.GetPosition(PagesViewport);
            _swipeLastX = 0;
            _swipeVelocity = 0;
            _swipeLastStamp = 0;
        }

        /// <summary>
        /// Horizontal once x moves more than 10 DIPs and exceeds 1.5 times the vertical movement.
        /// For example, (12, 7) qualifies because 12 &gt; 10.5, while (12, 9) does not.
        /// </summary>
        private static bool IsHorizontalIntent(Vector delta)
            => Math.Abs(delta.X) > 10 && Math.Abs(delta.X) > Math.Abs(delta.Y) * 1.5;

        /// <summary>
        /// Presses held longer than 220 ms count as long presses, which lets a cell start a drag
        /// even with horizontal movement.
        /// </summary>
        private static bool IsLongPress(DateTime startedAt)
            => (DateTime.UtcNow - startedAt).TotalMilliseconds > 220;

        private void OnViewportPreviewMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (!_swiping)
            {
                if (!_swipeArmed) return;
                var intent = e.GetPosition(PagesViewport) - _swipeDownPoint;
                // Nothing is captured until intent is clear, so vertical moves and clicks still
                // reach the cell.
                if (!IsHorizontalIntent(intent)) return;
                _pageSpring.Stop();
                _pendingPage = -1;
                _swipeOffset = 0;
                _swipeArmed = false;
                // 只有证明是横向翻页后才锁定；锁定后连续拖动不再依赖图标命中。
                PagesViewport.CaptureMouse();
                _swiping = true;
            }

            var p = e.GetPosition(PagesViewport);
            double dx = p.X - _swipeDownPoint.X;

            int stamp = e.Timestamp;
            // Velocity is exponentially smoothed. For example, 20 DIPs in 10 ms is 2000 px/s;
            // blended with a previous 1000 px/s it gives 0.55 × 1000 + 0.45 × 2000 = 1450.
            if (_swipeLastStamp != 0 && stamp > _swipeLastStamp)
            {
                double inst = (dx - _swipeLastX) / (stamp - _swipeLastStamp) * 1000d;
                _swipeVelocity = _swipeVelocity * 0.55 + inst * 0.45;
            }
            _swipeLastX = dx;
            _swipeLastStamp = stamp;

            // The raw dx is mapped through LaunchpadPagingMath.DragOffset with the current page
            // and page count before the strip moves.
            _swipeOffset = LaunchpadPagingMath.DragOffset(dx, _page, Math.Max(1, PageCount), _viewW);
            ApplyPageShift();
            e.Handled = true;
        }

        private void OnViewportPreviewUp(object sender, MouseButtonEventArgs e)
        {
            // Without a confirmed swipe the release is left to the cell. Otherwise PageDelta turns
            // the offset and velocity into a page move; zero means a pure rebound, passed on as
            // -1, and any other value commits the clamped target when the spring settles.
            if (!_swiping)
            {
                _swipeArmed = false; // 图标仍可自行点击；这里绝不用坐标猜测并二次启动
                return;
            }
            _swiping = false;
            _swipeArmed = false;
            if (PagesViewport.IsMouseCaptured) PagesViewport.ReleaseMouseCapture();

            int pageCount = Math.Max(1, PageCount);
            int movements = LaunchpadPagingMath.PageDelta(
                _swipeOffset, _swipeVelocity, _page, pageCount, _viewW);
            int target = Math.Clamp(_page + movements, 0, pageCount - 1);
            SettleSwipe(LaunchpadPagingMath.TargetOffset(movements, _viewW),
                movements == 0 ? -1 : target,
                _swipeVelocity);
            e.Handled = true;
        }

        private void OnViewportLostCapture(object sender, MouseEventArgs e)
        {
            // Recovers from losing capture in the middle of a swipe by springing back to the
            // current page.
            if (!_swiping) return;
            // 只有视口自身真正失去 Capture 时才回弹，避免误伤正常点击
            if (e.OriginalSource != PagesViewport) return;
            _swiping = false;
            _swipeArmed = false;
            SettleSwipe(0, -1);
        }

        #endregion

        private void OnRootMouseDown(object sender, MouseButtonEventArgs e)
            => _rootMouseDown = ReferenceEquals(e.OriginalSource, Root);

        /// <summary>
        /// Closes only when both the press and the release hit the backdrop itself, so a drag that
        /// merely ends there does not dismiss.
        /// </summary>
        private void OnRootMouseUp(object sender, MouseButtonEventArgs e)
        {
            bool rootStarted = _rootMouseDown;
            _rootMouseDown = false;
            if (rootStarted && ReferenceEquals(e.OriginalSource, Root) && !_dragDropActive && _openFolder == null)
            {
                HideLaunchpad("root-backdrop");
            }
        }

        private void OnAppClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // 拖动中不触发启动
            if (_dragDropActive) return;
            // A click that ends a drag does not launch anything.
            if (((FrameworkElement)sender).DataContext is AppItem app) OpenItem(app);
        }

        private void OpenItem(AppItem app)
        {
            // Folders open in place. File search results open through the shell, or with Ctrl are
            // revealed in Explorer. Other items go to LauncherService, and both launch paths then
            // hide the window.
            if (app is LaunchpadFolderItem folder)
            {
                OpenFolder(folder);
                return;
            }
            if (app is FileSearchResultItem file)
            {
                if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
                    NativeMethodsShell.OpenFolderAndSelectItem(file.TargetPath);
                else
                    NativeMethodsShell.ShellOpenFile(file.TargetPath);
                HideLaunchpad("launch-file");
                return;
            }
            LauncherService.Launch(app);
            HideLaunchpad("launch-item");
        }

        private void OnAddToDock(object sender, RoutedEventArgs e)
        {
            // Folders cannot be added to the dock.
            if ((sender as FrameworkElement)?.DataContext is AppItem app && app is not LaunchpadFolderItem)
                App.CurrentApp.Dock?.AddFromApp(app);
        }
        private void OnHideApp(object sender, RoutedEventArgs e)
        {
            // Adds the item's id to the persisted hidden set and reruns the current search; the
            // generation bump makes the next rebuild create new grids.
            if ((sender as FrameworkElement)?.DataContext is not AppItem app) return;
            System.Threading.Interlocked.Increment(ref _layoutGeneration);
            App.CurrentApp.Settings.LaunchpadHiddenIds.Add(IdOf(app));
            App.CurrentApp.SaveSettings();
            RunSearch();
        }

        /// <summary>文件夹面板底色：按高对比/深浅色主题选用半透明玻璃色。</summary>
        private void ApplyFolderFace()
        {
            // High contrast uses the system window colour; otherwise a dark or light translucent
            // tint is chosen by theme. The brush is frozen and stored as the Desktop.FolderSurface
            // resource.
            var glass = new SolidColorBrush(SystemParameters.HighContrast
                ? SystemColors.WindowColor
                : ThemeService.IsDark
                    ? Color.FromArgb(176, 27, 34, 45)
                    : Color.FromArgb(150, 225, 232, 242));
            glass.Freeze();
            Resources["Desktop.FolderSurface"] = glass;
        }

        internal static void SetFolderVisibility(FrameworkElement main, FrameworkElement overlay, bool expanded)
        {
            // The main content becomes Hidden rather than Collapsed, which keeps its layout size,
            // and stops taking hits. The overlay is collapsed when not expanded.
            main.Visibility = expanded ? Visibility.Hidden : Visibility.Visible;
            main.IsHitTestVisible = !expanded;
            overlay.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateFolderGrid()
        {
            // Sizes the folder grid from the child count and available width through
            // FolderGridLayout. Columns and sizes are published as resources on FolderItems, so
            // the main grid's cell sizes stay untouched. Before the viewer is measured, the window
            // width minus 124 is used.
            if (_openFolder == null) return;
            double width = FolderViewport.ViewportWidth;
            if (!double.IsFinite(width) || width <= 0)
                width = Math.Max(1, ActualWidth - 124);
            var layout = FolderGridLayout.Create(_openFolder.Children.Count, width);
            FolderItems.Resources["Launchpad.FolderColumns"] = layout.Columns;
            FolderItems.Resources["Launchpad.CellW"] = layout.CellSize;
            FolderItems.Resources["Launchpad.CellH"] = layout.CellSize;
            FolderItems.Resources["Launchpad.IconPx"] = layout.IconSize;
            FolderItems.Width = layout.Width;
        }

        private void OpenFolder(LaunchpadFolderItem folder)
        {
            // Stops focus retries so they do not pull focus back to the search box, then shows the
            // overlay with a 140 ms fade, queues every child's icon and focuses the name box for
            // renaming.
            _fixFocusRetry?.Stop();
            _openFolder = folder;
            FolderName.Text = folder.Name;
            FolderItems.ItemsSource = folder.Children;
            UpdateFolderGrid();
            SetFolderVisibility(MainContent, FolderOverlay, expanded: true);
            ApplyFolderFace();
            FolderPanel.BeginAnimation(OpacityProperty, null);
            FolderPanel.Opacity = 1;
            FolderOverlay.Visibility = Visibility.Visible;
            if (SystemParameters.ClientAreaAnimation)
                FolderPanel.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
            foreach (var child in folder.Children) StaIconLoader.Queue(child);
            FolderName.Focus();
            FolderName.CaretIndex = FolderName.Text.Length;
        }

        private void CloseFolder()
        {
            // Commits a pending rename before forgetting the folder; with no folder open it only
            // resets the overlay state.
            if (_openFolder != null) CommitFolderName();
            _openFolder = null;
            FolderOverlay.Visibility = Visibility.Collapsed;
            FolderPanel.BeginAnimation(OpacityProperty, null);
            FolderPanel.Opacity = 1;
            SetFolderVisibility(MainContent, FolderOverlay, expanded: false);
        }

        private void OnCloseFolder(object sender, RoutedEventArgs e)
        {
            CloseFolder();
            e.Handled = true;
        }
        private void OnFolderBackdrop(object sender, MouseButtonEventArgs e)
        {
            // Only clicks on the overlay itself close the folder; the event is marked handled
            // either way.
            if (ReferenceEquals(e.OriginalSource, FolderOverlay)) CloseFolder();
            e.Handled = true;
        }
        private void OnFolderPanelMouseUp(object sender, MouseButtonEventArgs e) => e.Handled = true;
        private void OnFolderPanelDragOver(object sender, DragEventArgs e)
        {
            // The folder panel refuses drops, so reorder drags cannot target cells inside it.
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }
        private void OnFolderPanelDrop(object sender, DragEventArgs e) => e.Handled = true;
        /// <summary>
        /// A rename commits on focus loss or on Enter, and Enter then moves focus to the item list.
        /// </summary>
        private void OnFolderNameLostFocus(object sender, RoutedEventArgs e) => CommitFolderName();
        private void OnFolderNameKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            CommitFolderName();
            FolderItems.Focus();
            e.Handled = true;
        }
        private void CommitFolderName()
        {
            // Empty or unchanged names are ignored. Otherwise both the persisted folder and the
            // visible item are renamed, the layout is saved and the root pages are rebuilt.
            if (_openFolder == null) return;
            string name = FolderName.Text.Trim();
            if (name.Length == 0 || name == _openFolder.Folder.Name) return;
            _openFolder.Folder.Name = name;
            _openFolder.Name = name;
            SaveLayout();
            _filtered = RootItems();
            RebuildPages(false);
        }
        private void SaveLayout()
        {
            // Always bumps the generation, so grids are rebuilt. A failed save keeps the in-memory
            // change and shows a warning.
            Interlocked.Increment(ref _layoutGeneration);
            if (!_store.Save(_layout))
                MessageBox.Show(this, "分组布局未能保存。原布局文件已保留，请检查日志和文件权限。",
                    "FenriNor", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        private void OnDissolveFolder(object sender, RoutedEventArgs e)
        {
            // Uses the folder from the menu's context or, from inside the overlay, the open
            // folder.
            var folder = (sender as FrameworkElement)?.DataContext as LaunchpadFolderItem ?? _openFolder;
            if (folder == null) return;
            CloseFolder();
            _layout.Dissolve(folder.Folder.Id);
            SaveLayout();
            RunSearch();
        }
        private void OnMoveToRoot(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not AppItem app) return;
            // Moves the item out of its folder and then refreshes through RunSearch.
            _layout.MoveToRoot(IdOf(app));
            CloseFolder();
            SaveLayout();
            RunSearch();
        }
        private void OnBrowseApplication(object sender, RoutedEventArgs e)
        {
            _fixFocusRetry?.Stop();
            // Picks an .exe, .lnk or .appref-ms file and pins it under the file's name. A file
            // that fails IsExecutable is ignored without a message.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择要添加到启动台的应用",
                CheckFileExists = true,
                Multiselect = false,
                Filter = "应用与快捷方式|*.exe;*.lnk;*.appref-ms"
            };
            if (dialog.ShowDialog(this) != true || !ApplicationSearchPolicy.IsExecutable(dialog.FileName)) return;
            PinToLaunchpad(new AppItem
            {
                Name = Path.GetFileNameWithoutExtension(dialog.FileName),
                TargetPath = dialog.FileName,
                IconFallbackPath = dialog.FileName,
                Source = "手动添加"
            });
        }

        /// <summary>
        /// True when the id is visible in the launcher, meaning it is not hidden and is present
        /// among scanned or pinned apps.
        /// </summary>
        private bool InLaunchpad(AppItem app) => !IsHidden(app)
            && LaunchpadApps().Any(item => string.Equals(IdOf(item), IdOf(app), StringComparison.OrdinalIgnoreCase));

        private void OnPinToLaunchpad(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && item.DataContext is AppItem app)
                PinToLaunchpad(app);
        }

        private void PinToLaunchpad(AppItem app)
        {
            // Adds a pin and a RootOrder entry unless they are already present, then saves; if the
            // save fails, both lists are restored from the snapshots. A successful pin also
            // unhides the id, and the root view is rebuilt only when no search is active.
            if (app is LaunchpadFolderItem || string.IsNullOrWhiteSpace(app.TargetPath) || InLaunchpad(app)) return;
            var pinned = LaunchpadPinnedApp.FromItem(app);
            var previousPins = _layout.PinnedApps.ToList();
            var previousOrder = _layout.RootOrder.ToList();
            // Also covers a pinned copy that is hidden, which InLaunchpad alone would let through.
            if (!_layout.PinnedApps.Any(item => string.Equals(IdOf(item.ToItem()), IdOf(app), StringComparison.OrdinalIgnoreCase)))
                _layout.PinnedApps.Add(pinned);
            if (!_layout.RootOrder.Contains(IdOf(app), StringComparer.OrdinalIgnoreCase))
                _layout.RootOrder.Add(IdOf(app));
            if (!_store.Save(_layout))
            {
                _layout.PinnedApps = previousPins;
                _layout.RootOrder = previousOrder;
                MessageBox.Show(this, "添加失败，原启动台布局已保留。请检查文件权限。",
                    "FenriNor", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            App.CurrentApp.Settings.LaunchpadHiddenIds.RemoveWhere(id => string.Equals(id, IdOf(app), StringComparison.OrdinalIgnoreCase));
            App.CurrentApp.SaveSettings();
            SearchCoverage.Text = "已添加到启动台；清空搜索即可查看，重启后保留";
            if (SearchBox.Text.Trim().Length == 0)
            {
                _filtered = RootItems();
                RebuildPages(false);
                UpdateStatus();
            }
        }

        /// <summary>文件夹 Button 的 DataContext 是 LaunchpadFolderItem，菜单沿用它作为数据上下文</summary>
        private void OnFolderContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The shared menu needs the folder as its DataContext so that its commands find it.
            if (sender is Button b && b.ContextMenu is not null)
            {
                if (b.DataContext is LaunchpadFolderItem folder)
                    b.ContextMenu.DataContext = folder;
            }
        }

        /// <summary>
        /// 应用区共用一份右键菜单；文件搜索结果使用单独的菜单
        /// （打开 / 定位 / 复制路径，可执行文件另有添加到启动台和 Dock）。
        /// </summary>
        private ContextMenu? _fileResultMenu;

        private void OnAppContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // File results get a separate menu that is rebuilt at each opening. Other items reuse
            // the shared resource menu, whose entries tagged dock, pin and folders are pointed at
            // the clicked item.
            if (sender is not Button button || button.DataContext is not AppItem app) return;

            if (app is FileSearchResultItem fileItem)
            {
                var menu = _fileResultMenu ??= new ContextMenu();
                menu.Items.Clear();
                menu.DataContext = app;
                button.ContextMenu = menu;

                // The pin and dock entries appear only for executable files, not for directories.
                if (!fileItem.IsDirectory && ApplicationSearchPolicy.IsExecutable(fileItem.TargetPath))
                {
                    var pin = new MenuItem
                    {
                        Header = InLaunchpad(fileItem) ? "已在启动台中" : "添加到启动台",
                        IsEnabled = !InLaunchpad(fileItem)
                    };
                    pin.Click += (_, _) => PinToLaunchpad(fileItem);
                    menu.Items.Add(pin);

                    var dock = new MenuItem { Header = "固定到 Dock 栏" };
                    dock.Click += (_, _) => App.CurrentApp.Dock?.AddFromApp(fileItem);
                    menu.Items.Add(dock);
                }

                var open = new MenuItem { Header = "打开" };
                open.Click += (_, _) => { NativeMethodsShell.ShellOpenFile(fileItem.TargetPath); HideLaunchpad(); };
                menu.Items.Add(open);

                var reveal = new MenuItem { Header = "在资源管理器中定位" };
                reveal.Click += (_, _) => { NativeMethodsShell.OpenFolderAndSelectItem(fileItem.TargetPath); HideLaunchpad(); };
                menu.Items.Add(reveal);
                menu.Items.Add(new Separator());

                var copy = new MenuItem { Header = "复制完整路径" };
                copy.Click += (_, _) =>
                {
                    // Clipboard failures are ignored.
                    try { Clipboard.SetText(fileItem.TargetPath); } catch { }
                };
                menu.Items.Add(copy);
                return;
            }

            var appMenu = (ContextMenu)Resources["SharedAppContextMenu"];
            if (!ReferenceEquals(button.ContextMenu, appMenu)) button.ContextMenu = appMenu;
            appMenu.DataContext = app;

            var dockItem = appMenu.Items.OfType<MenuItem>()
                .FirstOrDefault(m => Equals(m.Tag, "dock"));
            if (dockItem != null)
            {
                dockItem.Header = "固定到 Dock 栏";
                dockItem.DataContext = app;
            }
            var pinItem = appMenu.Items.OfType<MenuItem>()
                .FirstOrDefault(m => Equals(m.Tag, "pin"));
            if (pinItem is not null)
            {
                pinItem.Header = InLaunchpad(app) ? "已在启动台中" : "添加到启动台";
                pinItem.IsEnabled = !InLaunchpad(app);
                pinItem.DataContext = app;
            }

            // The folders submenu is rebuilt each time with a new-folder entry and one entry per
            // existing folder. Each entry moves the item, closes any folder, saves and refreshes.
            var folders = appMenu.Items.OfType<MenuItem>()
                .FirstOrDefault(m => Equals(m.Tag, "folders"));
            if (folders == null) return;
            folders.Items.Clear();
            // 搜索过滤时不允许调整分组，清空搜索后再管理。
            folders.IsEnabled = SearchBox.Text.Length == 0;
            var create = new MenuItem { Header = "新建文件夹" };
            create.Click += (_, _) =>
            {
                // A new folder is created with the clicked item as its first member.
                var folder = new LaunchpadFolder();
                _layout.Folders.Add(folder);
                _layout.MoveToFolder(IdOf(app), folder.Id);
                CloseFolder();
                SaveLayout();
                RunSearch();
            };
            folders.Items.Add(create);
            foreach (var folder in _layout.Folders)
            {
                var item = new MenuItem { Header = folder.Name };
                item.Click += (_, _) =>
                {
                    _layout.MoveToFolder(IdOf(app), folder.Id);
                    CloseFolder();
                    SaveLayout();
                    RunSearch();
                };
                folders.Items.Add(item);
            }
        }

        private void OnCellMouseDown(object sender, MouseButtonEventArgs e) { _cellDown = e.GetPosition(this); _cellDownAt = DateTime.UtcNow; }

        private void OnCellMouseMove(object sender, MouseEventArgs e)
        {
            // There are three outcomes. A quick horizontal move on a multi-page grid is left to
            // the swipe, a file search result becomes an external file drag, and an app in the
            // unfiltered root view becomes a reorder drag. Both kinds of drag block inside
            // DoDragDrop until they end.
            if (_swiping || _dragDropActive || e.LeftButton != MouseButtonState.Pressed) return;
            var horizontal = e.GetPosition(this) - _cellDown;
            if (PageCount > 1 && Math.Abs(horizontal.X) > Math.Abs(horizontal.Y) && !IsLongPress(_cellDownAt))
                return;

            // A file drag needs the system drag threshold and a path that still exists. The data
            // is a FileDrop that offers copy or link.
            if (sender is FrameworkElement fe && fe.DataContext is FileSearchResultItem file
                && (System.Math.Abs(e.GetPosition(this).X - _cellDown.X) >= SystemParameters.MinimumHorizontalDragDistance
                    || System.Math.Abs(e.GetPosition(this).Y - _cellDown.Y) >= SystemParameters.MinimumVerticalDragDistance)
                && (File.Exists(file.TargetPath) || Directory.Exists(file.TargetPath)))
            {
                _dragDropActive = true;
                try
                {
                    var data = new DataObject(DataFormats.FileDrop, new[] { file.TargetPath });
                    // The monitor scope marks the drag as internal for its duration.
                    using (FileDragMonitor.BeginInternalFileDrag())
                        DragDrop.DoDragDrop(fe, data, DragDropEffects.Copy | DragDropEffects.Link);
                }
                catch { }
                finally { _dragDropActive = false; }
                e.Handled = true;
                return;
            }

            if (SearchBox.Text.Length > 0) return;   // 搜索过滤后不做拖动重组，避免误操作
            if (sender is not FrameworkElement cell || cell.DataContext is not AppItem app || app is LaunchpadFolderItem) return;
            var p = e.GetPosition(this);
            if (Math.Abs(p.X - _cellDown.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(p.Y - _cellDown.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // _dragId lives only for the DoDragDrop call and is cleared in finally; the drop
            // handlers run inside that call.
            _dragId = IdOf(app);
            _dragDropActive = true;
            try { DragDrop.DoDragDrop(cell, new DataObject(DragFormat, _dragId), DragDropEffects.Move); }
            finally { _dragId = null; _dragDropActive = false; }
            e.Handled = true;
        }

        /// <summary>
        /// Accepts only this window's reorder format carrying the id of the drag in progress.
        /// </summary>
        private bool ValidDrag(DragEventArgs e)
            => _dragId != null && e.Data.GetDataPresent(DragFormat)
                && string.Equals(e.Data.GetData(DragFormat) as string, _dragId, StringComparison.Ordinal);

        private void OnCellDragOver(object sender, DragEventArgs e)
        {
            // Allows a move only onto another cell while no folder is open; dropping onto the
            // dragged cell itself is refused.
            e.Effects = ValidDrag(e) && _openFolder == null
                && sender is FrameworkElement f && f.DataContext is AppItem app && IdOf(app) != _dragId
                ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnCellDrop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            // Dropping onto a folder adds the dragged item to it. Dropping onto an app creates a
            // folder at the target's position that holds both. Example: with order A, B, C, D and
            // D dragged onto B, the index is 1; removing D and B leaves A, C, and inserting the
            // folder gives A, folder, C.
            if (!ValidDrag(e) || _openFolder != null || sender is not FrameworkElement target
                || target.DataContext is not AppItem app || IdOf(app) == _dragId) return;
            // Order is taken from the current root view, so items without a saved position get
            // explicit ones once the layout is saved.
            var order = RootItems().Select(IdOf).ToList();
            if (app is LaunchpadFolderItem folder)
            {
                _layout.MoveToFolder(_dragId!, folder.Folder.Id);
            }
            else
            {
                var layoutFolder = new LaunchpadFolder();
                _layout.Folders.Add(layoutFolder);
                int targetIndex = order.IndexOf(IdOf(app));
                order.Remove(_dragId!);
                order.Remove(IdOf(app));
                order.Insert(Math.Clamp(targetIndex, 0, order.Count), "folder:" + layoutFolder.Id);
                _layout.RootOrder = order;
                _layout.MoveToFolder(IdOf(app), layoutFolder.Id);
                _layout.MoveToFolder(_dragId!, layoutFolder.Id);
            }
            SaveLayout();
            RunSearch();
        }

        private void OnRootDragOver(object sender, DragEventArgs e)
        {
            // Accepts only this window's own reorder drag.
            e.Effects = ValidDrag(e) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnRootDrop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            if (!ValidDrag(e)) return;
            // Dropping outside any cell moves the item out of its folder to the root.
            _layout.MoveToRoot(_dragId!);
            CloseFolder();
            SaveLayout();
            RunSearch();
        }
    }
}
