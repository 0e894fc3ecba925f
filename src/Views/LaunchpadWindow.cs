/*
 * Shows a paged launcher of applications and folders, with search, swipe and wheel paging,
 * drag-to-group and a wallpaper backdrop, and manages its show and hide cycle. The catalogue comes
 * from a saved cache or a background scan into _allApps. Pinned apps are added to it, and
 * RootItems turns the result into root entries with folders and ordering. The search box instead
 * produces a ranked list. Either list becomes _filtered, which CreatePages splits into pages.
 * BuildPageStrip mounts at most three page grids side by side in PagesPanel, and swipes, wheel and
 * keys move that strip through _swipeOffset and a spring before a page change is committed. The
 * counters _showVersion, _searchVersion and _layoutGeneration are bumped on show, hide, search and
 * data changes so that deferred callbacks and caches notice they are stale.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Search;
using SydaFen.Services.Snip;
using SydaFen.Services.Win32;

namespace SydaFen.Views
{
    public partial class LaunchpadWindow : Window
    {
        // ---------------- spring-loaded desktop actions ----------------
        private bool _desktopActionsInitialized;
        /// <summary>
        /// Set once the search-box text redirect (OnFixPreviewTextInput) has been attached, so
        /// repeated EnsureSearchReady calls do not add the handler again.
        /// </summary>
        private bool _fixHooked;
        /// <summary>
        /// The one pending focus-retry timer; each new attempt, folder open, dialog or hide stops
        /// it so two timers never fight over focus.
        /// </summary>
        private DispatcherTimer? _fixFocusRetry;

        /// <summary>
        /// Idempotent setup of the wallpaper listeners: the debounce tick handler and the system
        /// preference subscription, both undone on Closed. RefreshWallpaperForSettings calls this
        /// lazily, so the debounce has a handler before it is first started.
        /// </summary>
        internal void InitializeDesktopActions()
        {
            if (_desktopActionsInitialized) return;
            _desktopActionsInitialized = true;
            // Runs once per burst of wallpaper events. While the opening animation plays it only
            // marks the backdrop dirty, and OnOpeningAnimationSettled applies it after the
            // animation.
            _wallpaperDebounce.Tick += (_, _) =>
            {
                _wallpaperDebounce.Stop();
                if (!IsVisible) return;
                if (_openingAnimationActive)
                {
                    _backgroundDirty = true;
                    return;
                }
                ApplyBackground();
            };
            // SystemEvents is static and keeps this window reachable through the handler, which is
            // why the Closed handler below removes it.
            SystemEvents.UserPreferenceChanged += WallpaperPreferenceChanged;
            Closed += (_, _) =>
            {
                _wallpaperDebounce.Stop();
                SystemEvents.UserPreferenceChanged -= WallpaperPreferenceChanged;
            };
        }

        /// <summary>
        /// Marks the backdrop stale. When visible, it restarts the 100 ms debounce, so calls
        /// arriving within that interval collapse into one ApplyBackground.
        /// </summary>
        internal void RefreshWallpaperForSettings()
        {
            // Only mark the backdrop dirty while hidden; the debounce rebuilds it
            // once the window is visible again.
            _backgroundDirty = true;
            if (!IsVisible) return;
            if (!_desktopActionsInitialized) InitializeDesktopActions();
            // Stop before Start resets the timer, so the interval counts from the latest call
            // rather than the first.
            _wallpaperDebounce.Stop();
            _wallpaperDebounce.Start();
        }

        /// <summary>
        /// Reacts only to desktop and general preference changes; wallpaper changes fall in these
        /// categories. SystemEvents may raise on a non-UI thread, so the refresh is marshalled to
        /// the dispatcher.
        /// </summary>
        private void WallpaperPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            if (e.Category is not UserPreferenceCategory.Desktop
                and not UserPreferenceCategory.General) return;
            Dispatcher.BeginInvoke(new Action(RefreshWallpaperForSettings));
        }

        /// <summary>
        /// Attaches the text redirect and makes the search area usable. Focusing is skipped when
        /// deferFocus is set; ShowLaunchpad passes it while the open animation runs and
        /// OnOpeningAnimationSettled focuses afterwards.
        /// </summary>
        internal void EnsureSearchReady(bool deferFocus = false)
        {
            FixHookOnce();
            FixRevealSearch();
            if (!deferFocus) EnsureSearchFocusAfterOpen(_showVersion);
        }

        /// <summary>
        /// Pulls keyboard focus into the search box after a show. targetShow is the show
        /// generation; any later show or hide makes every step below return. It tries once at Input
        /// priority, then retries every 180 ms. The fourth tick, about 720 ms in, ends the retries.
        /// Along the way it sets _everSettledActive, which the Deactivated handler requires before
        /// it will dismiss the window.
        /// </summary>
        internal void EnsureSearchFocusAfterOpen(int targetShow)
        {
            // Nothing is focused while a folder is open, because the folder name box owns focus
            // then.
            if (targetShow != _showVersion || !IsVisible || _hiding || _openFolder != null) return;
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (targetShow != _showVersion || !IsVisible || _hiding || _openFolder != null) return;
                if (!IsActive) FixForceActivate();
                FixRevealSearch();
                if (SearchBox != null && !SearchBox.IsKeyboardFocused) FixFocusSearch();
            });
            // Only one retry timer may exist; an earlier one for a previous show is stopped before
            // the new one replaces it.
            _fixFocusRetry?.Stop();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            int ticks = 0;
            timer.Tick += (_, _) =>
            {
                ticks++;
                if (targetShow != _showVersion || !IsVisible || _hiding || _openFolder != null)
                {
                    timer.Stop();
                    return;
                }
                // Active for at least 150 ms since the show counts as a settled activation, so a
                // later deactivation is treated as the user leaving.
                if (IsActive && Environment.TickCount64 - _shownAtTick >= 150) _everSettledActive = true;
                // ticks counts from 1, so this ends the timer on its fourth tick. An active window
                // still counts as settled at that point.
                if (ticks > 3)
                {
                    if (IsActive) _everSettledActive = true;
                    timer.Stop();
                    return;
                }
                // Once the box already has focus there is nothing to retry; if the window is also
                // active the timer ends and the window counts as settled.
                if (SearchBox != null && SearchBox.IsKeyboardFocused)
                {
                    if (ticks >= 1 && IsActive)
                    {
                        _everSettledActive = true;
                        timer.Stop();
                    }
                    return;
                }
                FixRevealSearch();
                if (!IsActive) FixForceActivate();
                FixFocusSearch();
            };
            _fixFocusRetry = timer;
            timer.Start();
        }

        /// <summary>
        /// Attaches the window-level text input redirect once per window and logs that it is on.
        /// </summary>
        private void FixHookOnce()
        {
            if (_fixHooked) return;
            _fixHooked = true;
            PreviewTextInput += OnFixPreviewTextInput;
            App.Log("启动台: 搜索框焦点修复已启用");
        }

        /// <summary>
        /// Brings the window to the foreground. The tick is recorded first so
        /// LaunchpadDismissalPolicy can treat a deactivation right after a forced activation as
        /// part of the startup grace. The native foreground call needs a handle and the running
        /// App; Activate is called in either case. Failures are logged, not thrown.
        /// </summary>
        private void FixForceActivate()
        {
            if (!IsVisible || _hiding || _openFolder != null) return;
            try
            {
                _lastForceActivateTick = Environment.TickCount64;
                var h = new WindowInteropHelper(this).Handle;
                if (h != IntPtr.Zero && Application.Current is App)
                    NativeMethodsShell.ForceForeground(h);
                Activate();
            }
            catch (Exception ex)
            {
                App.Log("启动台前台化失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Forces the search area visible, opaque and hit-testable and the box focusable and
        /// enabled, whatever state earlier animations or code left them in. Errors are logged.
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
            catch (Exception ex)
            {
                App.Log("启动台搜索区显示失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets both logical and keyboard focus and puts the caret after the existing text, so
        /// typed characters append. It does nothing while hidden, hiding or with a folder open.
        /// </summary>
        private void FixFocusSearch()
        {
            try
            {
                if (SearchBox == null || !IsVisible || _hiding || _openFolder != null) return;
                SearchBox.Focus();
                Keyboard.Focus(SearchBox);
                SearchBox.CaretIndex = SearchBox.Text?.Length ?? 0;
            }
            catch (Exception ex)
            {
                App.Log("启动台搜索框聚焦失败: " + ex.Message);
            }
        }

        /// <summary>
        /// When a character is typed while no text box has focus, for example after clicking a
        /// cell, it is appended to the search box instead. Typing "n" with focus on a cell puts "n"
        /// at the end of the query, moves the caret there, and the TextChanged event starts the
        /// search debounce. Handled stops the original target from also receiving it.
        /// </summary>
        private void OnFixPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (SearchBox == null || !IsVisible || _hiding || _openFolder != null) return;
            if (SearchBox.IsKeyboardFocused || Keyboard.FocusedElement is TextBoxBase) return;
            string t = e.Text;
            if (string.IsNullOrEmpty(t)) return;
            // A single control character such as backspace or escape is not redirected and keeps
            // its normal handling.
            if (t.Length == 1 && char.IsControl(t[0])) return;
            FixRevealSearch();
            FixFocusSearch();
            SearchBox.Text += t;
            SearchBox.CaretIndex = SearchBox.Text.Length;
            e.Handled = true;
        }

        /// <summary>
        /// True while a finger drag is in progress or the page spring is moving;
        /// RefreshLiveBackground skips backdrop updates then.
        /// </summary>
        internal bool IsSlideAnimating => _swiping || (_pageSpring?.IsRunning ?? false);

        /// <summary>
        /// Builds a frozen bitmap cache for slide animations at the given DPI scale. Non-finite
        /// input becomes 1, and finite values are clamped to 1–4, so 1.5 stays 1.5 and 5 becomes 4.
        /// Freezing lets one instance be shared by every mounted page.
        /// </summary>
        internal static BitmapCache CreateSlidePageCacheForDpi(double dpiScale)
        {
            double scale = double.IsFinite(dpiScale) ? Math.Clamp(dpiScale, 1.0, 4.0) : 1.0;
            var cache = new BitmapCache
            {
                EnableClearType = false,
                RenderAtScale = scale,
                SnapsToDevicePixels = true
            };
            cache.Freeze();
            return cache;
        }

        /// <summary>
        /// Reuses the cached bitmap cache unless the window's DPI scale has moved by more than 0.01
        /// since it was built, for example after moving to another monitor.
        /// </summary>
        private BitmapCache GetSlidePageCache()
        {
            double scale = Math.Clamp(VisualTreeHelper.GetDpi(this).DpiScaleX, 1.0, 4.0);
            if (_slidePageCache == null || Math.Abs(_slidePageCacheScale - scale) > 0.01)
            {
                _slidePageCache = LaunchpadWindow.CreateSlidePageCacheForDpi(scale);
                _slidePageCacheScale = scale;
            }
            return _slidePageCache;
        }

        /// <summary>
        /// Switches the page strip between slide mode and normal mode. In slide mode hit-testing is
        /// off and every page is cached as a bitmap; normal mode drops the bitmaps. The early
        /// return makes repeated calls with the same value free.
        /// </summary>
        private void SetSlideOptimization(bool active)
        {
            if (_slideOptimized == active) return;
            _slideOptimized = active;

            // Animated pages do not need per-page hit-testing inside the transform.
            PagesPanel.IsHitTestVisible = !active;

            var cache = active ? GetSlidePageCache() : null;
            foreach (UIElement page in PagesPanel.Children)
                page.CacheMode = cache;

            // Every path that ends a slide flows through here, so the smooth
            // animation state is released in one place.
            if (!active) ClearGlassService.NotifySmoothAnimationIdle();
        }

        // Subscribe to CompositionTarget.Rendering only while a finger drag is
        // actively in flight; the page shift is applied once per rendered frame.
        private void StartSwipeRendering()
        {
            if (_swipeRenderHooked) return;
            _swipeRenderHooked = true;
            // The flag guards against subscribing twice, which would apply the shift more than
            // once per frame.
            System.Windows.Media.CompositionTarget.Rendering += OnSwipeRendering;
        }

        private void StopSwipeRendering()
        {
            if (!_swipeRenderHooked) return;
            _swipeRenderHooked = false;
            _swipeRenderDirty = false;
            System.Windows.Media.CompositionTarget.Rendering -= OnSwipeRendering;
        }

        /// <summary>
        /// Per-frame callback during a drag. Mouse moves only set _swipeRenderDirty, so several
        /// moves between two frames cost one ApplyPageShift. The handler removes itself once the
        /// drag has ended.
        /// </summary>
        private void OnSwipeRendering(object? sender, EventArgs e)
        {
            if (!_swiping)
            {
                StopSwipeRendering();
                return;
            }
            if (!_swipeRenderDirty) return;
            _swipeRenderDirty = false;
            ApplyPageShift();
        }

        /// <summary>
        /// Icon size bounds in pixels; ComputeGrid clamps the icon size to this range and scales
        /// the grid relative to the default.
        /// </summary>
        public const int MinIconPx = 56, MaxIconPx = 168, DefaultIconPx = 112;
        /// <summary>
        /// Private drag data format that carries an item id. ValidDrag also compares the payload
        /// with _dragId, so only drags started by this window are accepted.
        /// </summary>
        private const string DragFormat = "FenriNor.Launchpad.AppId";
        /// <summary>
        /// Horizontal mouse wheel window message, handled in WndProc because WPF has no routed
        /// event for it.
        /// </summary>
        private const int WM_MOUSEHWHEEL = 526;

        private readonly LaunchpadLayout _layout;
        private readonly DispatcherTimer _searchDebounce;
        private readonly SpringAnimator _pageSpring;
        /// <summary>
        /// Index of the current page within _pageItems. It is kept in range whenever pages are
        /// rebuilt or a page change commits.
        /// </summary>
        private int _page;
        /// <summary>
        /// Bumped by each search start, text change, show, hide and close. Async search
        /// continuations compare it with their captured value and stop once it differs.
        /// </summary>
        private int _searchVersion;
        /// <summary>
        /// Show generation, bumped on each show and hide and on close. Deferred callbacks capture
        /// it and do nothing if it has changed.
        /// </summary>
        private int _showVersion;
        private double _pageWidth;
        private Task<List<AppItem>>? _scanTask;
        private bool _contextMenuOpen;
        private readonly OutsideClickScope _outsideClick;
        private CancellationTokenSource? _computerSearch;
        private bool _suppressSearchEvent;
        private bool _hiding;
        private bool _dragDropActive;
        /// <summary>
        /// Environment.TickCount64 when the window was last shown; it is the base for the
        /// activation grace checks.
        /// </summary>
        private long _shownAtTick;
        /// <summary>
        /// Tick of the last forced foreground attempt, reset to 0 on each show.
        /// </summary>
        private long _lastForceActivateTick;
        /// <summary>
        /// Set once the window has been seen active after opening. Until then the Deactivated
        /// handler does not dismiss, so a show that never got focus is not closed by an early
        /// deactivation.
        /// </summary>
        private bool _everSettledActive;
        private bool _rootMouseDown;
        private Point _cellDown;
        private DateTime _cellDownAt;
        private string? _dragId;
        private LaunchpadFolderItem? _openFolder;
        /// <summary>
        /// Horizontal offset of the strip from its resting position in DIPs. Positive values move
        /// the strip right and reveal the previous page.
        /// </summary>
        private double _swipeOffset;
        private bool _swiping;
        /// <summary>
        /// A left press on the viewport was recorded, but no movement with horizontal intent has
        /// turned it into a swipe yet.
        /// </summary>
        private bool _swipeArmed;
        private Point _swipeDownPoint;
        private double _swipeLastX;
        /// <summary>
        /// Smoothed drag velocity in DIPs per second; it is passed to the spring and to the page
        /// decision on release.
        /// </summary>
        private double _swipeVelocity;
        private int _swipeLastStamp;
        private bool _slideOptimized;
        private bool _swipeRenderHooked;
        private bool _swipeRenderDirty;
        private BitmapCache? _slidePageCache;
        private double _slidePageCacheScale;
        /// <summary>
        /// Viewport size the page grids were last built for; a change of more than 1.5 DIP forces a
        /// rebuild.
        /// </summary>
        private double _builtWidth;
        private double _builtHeight;
        /// <summary>
        /// Bumped whenever the catalogue, folder layout or hidden set changes. It invalidates the
        /// RootItems snapshot and, through _builtLayoutGen, the mounted page grids.
        /// </summary>
        private int _layoutGeneration;
        private string? _appliedPaletteSig;
        private bool _suppressLocationBgInvalidation;
        private bool _showingInProgress;
        private bool _openingAnimationActive;
        private bool _acrylicDisabled;
        /// <summary>
        /// Snapshot returned by RootItems while the generation and hidden signature match.
        /// </summary>
        private List<AppItem>? _cachedRootItems;
        private int _cachedHiddenSig;
        private double _mountedWidth;
        private double _mountedHeight;
        private ContextMenu? _fileResultMenu;
        private DispatcherTimer? _neighborBuildTimer;
        private DispatcherTimer? _idleTrimTimer;
        private HwndSource? _hwndSource;
        /// <summary>
        /// Whether UpdateAdaptiveCellInk has a live brightness reading since the palette was last
        /// applied; hysteresis only applies once it has.
        /// </summary>
        private bool _hasLiveLuma;
        private bool _darkInk;

        // Wallpaper-change events can arrive in bursts; coalesce them so at most
        // one backdrop rebuild runs per burst.
        private readonly DispatcherTimer _wallpaperDebounce = new() { Interval = TimeSpan.FromMilliseconds(100) };

        /// <summary>
        /// Loads and saves folders, pinned apps and root order; the constructor loads _layout from
        /// it.
        /// </summary>
        private readonly LaunchpadLayoutStore _store = new(null);
        private List<AppItem> _allApps = new();
        private List<AppItem> _filtered = new();
        private List<List<AppItem>> _pageItems = new();
        /// <summary>
        /// Defaults that ApplyLayoutCore replaces with a grid computed from the window and icon
        /// size.
        /// </summary>
        private int _cols = 7, _rows = 5, _perPage = 35;
        private DateTime _lastScan = DateTime.MinValue;
        private DateTime _lastWheel = DateTime.MinValue;
        /// <summary>
        /// Scan options signature of the catalogue in _allApps; RefreshCatalogue rescans when the
        /// current settings produce a different string.
        /// </summary>
        private string _scanOptions = "";
        private string _searchCoverage = "右键搜索结果可添加到启动台";
        /// <summary>
        /// Coalesces catalogue updates arriving during a search into one merge after 500 ms.
        /// </summary>
        private readonly DispatcherTimer _catalogueRefresh = new() { Interval = TimeSpan.FromMilliseconds(500) };

        private double _viewW = 780;   // 页面视口宽度 (DIP)；初始猜值，构建时被真实值覆盖
        private int _pendingPage = -1; // 滑动/点击触发的目标页；落定后再切换
        /// <summary>
        /// Per-page capacity the strip was built with; a change forces a rebuild in ApplyLayoutCore
        /// and RebuildPages.
        /// </summary>
        private int _builtPerPage = -1;
        /// <summary>
        /// Layout generation of the built pages. RebuildPages sets it, and BuildPageStrip compares
        /// mounted grids with it.
        /// </summary>
        private int _builtLayoutGen = -1;
        /// <summary>
        /// Starts true so the first show always builds a backdrop.
        /// </summary>
        private bool _backgroundDirty = true;
        // Where the wallpaper backdrop was last applied.
        private double _lastBgLeft = double.NaN;
        /// <summary>
        /// The NaN start values mean no backdrop has been applied yet; the LocationChanged quiet
        /// check needs a real previous position.
        /// </summary>
        private double _lastBgTop = double.NaN;
        private double _lastBgWidth = double.NaN;
        private double _lastBgHeight = double.NaN;
        /// <summary>
        /// NaN until the first layout writes the icon and cell size resources.
        /// </summary>
        private double _appliedIconPx = double.NaN;

        // Generation of the root item snapshot; RootItems skips a rebuild while
        // the app list, folder structure and hidden set are unchanged.
        private int _cachedRootGen = -1;

        // Page-strip mount cache. A search / data / hidden change clears the cache.
        private int _mountedPage = -1;
        /// <summary>
        /// Layout generation of the grids currently mounted in PagesPanel; a different generation
        /// means they show stale items.
        /// </summary>
        private int _mountedLayoutGen = -1;
        /// <summary>
        /// Page index to built grid. Grids stay cached after they scroll out of the three slots, so
        /// paging back to them does not rebuild them; data and size changes clear it.
        /// </summary>
        private readonly Dictionary<int, UniformGrid> _pageCache = new();
        private DateTime _lastHWheel = DateTime.MinValue;

        /// <summary>
        /// Wires every window-level subscription, most of them paired with a removal on Closed.
        /// InitializeComponent must run first because the handlers use named elements.
        /// ApplyLayoutCore and RebuildPages return early while _pageSpring is unset, so size events
        /// during construction do no work.
        /// </summary>
        public LaunchpadWindow()
        {
            InitializeComponent();
            // Removing before adding keeps at most one wallpaper frame subscription, however often
            // visibility toggles. Hidden windows stay unsubscribed.
            IsVisibleChanged += (_, _) =>
            {
                WallpaperGlassService.Updated -= OnWallpaperFrameReady;
                if (IsVisible)
                {
                    WallpaperGlassService.Updated += OnWallpaperFrameReady;
                    // ShowLaunchpad applies the background itself; only refresh here
                    // when the backdrop is stale.
                    if (!_showingInProgress &&
                        (_backgroundDirty ||
                         LauncherShell.Background is not (DrawingBrush or ImageBrush)))
                    {
                        // The render-priority refresh captures the show generation, so a hide or
                        // reshow before it runs cancels it.
                        int show = _showVersion;
                        Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
                        {
                            if (show == _showVersion && IsVisible && !_hiding &&
                                (_backgroundDirty ||
                                 LauncherShell.Background is not (DrawingBrush or ImageBrush)))
                                ApplyBackground();
                        });
                    }
                }
            };
            Closed += (_, _) => WallpaperGlassService.Updated -= OnWallpaperFrameReady;
            // The layout is loaded before anything can call RootItems, which reads folders, pinned
            // apps and order from it.
            _layout = _store.Load();

            // After the debounce, catalogue results are merged only while the window is visible
            // and has a non-empty query.
            _catalogueRefresh.Tick += (_, _) =>
            {
                _catalogueRefresh.Stop();
                if (IsVisible && SearchBox.Text.Trim().Length > 0)
                    MergeCatalogueResults();
            };
            // Catalogue update events are received only while visible; hiding also cancels any
            // in-flight computer search.
            IsVisibleChanged += (_, _) =>
            {
                ComputerApplicationSearch.Updated -= OnCatalogueUpdated;
                if (IsVisible) ComputerApplicationSearch.Updated += OnCatalogueUpdated;
                else { _catalogueRefresh.Stop(); _computerSearch?.Cancel(); }
            };
            Closed += (_, _) =>
            {
                ComputerApplicationSearch.Updated -= OnCatalogueUpdated;
                _catalogueRefresh.Stop();
                _computerSearch?.Cancel();
                _computerSearch?.Dispose();
            };
            // Spring for the page strip offset, starting at 0. Updated moves the strip on each
            // step and Completed commits the pending page.
            _pageSpring = new SpringAnimator(0, 195, 22);
            _pageSpring.Updated += OnPageOffsetUpdated;
            _pageSpring.Completed += OnPageOffsetSettled;

            // Typing restarts this 160 ms timer, so a search runs once the user pauses.
            _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(160) };
            _searchDebounce.Tick += (_, _) => { _searchDebounce.Stop(); RunSearch(); };
            ApplyPaletteIfNeeded(force: false);
            // Initial size only; PlaceCleanly replaces it with the work area size before the
            // window is shown.
            Width = 820; Height = 500;
            PagesViewport.SizeChanged += (_, _) => { if (IsVisible) ApplyLayout(); };
            FolderViewport.SizeChanged += (_, _) => { if (IsVisible && _openFolder != null) UpdateFolderGrid(); };
            // A real move invalidates the backdrop. During PlaceCleanly, a move that lands within
            // half a DIP of the last backdrop position is ignored, so reopening in place does not
            // trigger a rebuild.
            LocationChanged += (_, _) =>
            {
                // Quiet during programmatic placement when the position did not change.
                if (_suppressLocationBgInvalidation
                    && !double.IsNaN(_lastBgLeft)
                    && Math.Abs(Left - _lastBgLeft) < 0.5 && Math.Abs(Top - _lastBgTop) < 0.5) return;
                _backgroundDirty = true;
                RefreshWallpaperForSettings();
            };
            // Registered with handledEventsToo, so the flag tracks menus even when a control has
            // already handled the event.
            AddHandler(ContextMenuService.ContextMenuOpeningEvent,
                new ContextMenuEventHandler((_, _) => _contextMenuOpen = true), true);
            // While a menu is open the Deactivated handler does not dismiss. When the menu closes,
            // this checks at ContextIdle whether focus went to another window and hides the
            // launcher then.
            AddHandler(ContextMenuService.ContextMenuClosingEvent,
                new ContextMenuEventHandler((_, _) =>
                {
                    _contextMenuOpen = false;
                    int show = _showVersion;
                    Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
                    {
                        if (show != _showVersion || !IsVisible) return;
                        if (IsActive || _dragDropActive) return;
                        HideLaunchpad("contextmenu-close");
                    });
                }), true);
            // Hides on clicks outside LauncherShell, except during drag and drop, while a context
            // menu is open or while a screen snip is running.
            _outsideClick = new OutsideClickScope(this, () => HideLaunchpad("outside-click"),
                () => !_dragDropActive && !_contextMenuOpen && !(App.CurrentApp?.Snip.IsSnipping ?? false),
                LauncherShell);
            // An activation at least 120 ms after the show counts as settled. Earlier activations
            // are treated as part of the show itself.
            Activated += (_, _) =>
            {
                if (IsVisible && !_hiding
                    && Environment.TickCount64 - _shownAtTick >= 120)
                    _everSettledActive = true;
            };
            // Dismissal on losing focus happens in two stages. Cheap checks here skip snips, the
            // startup grace and unsettled shows. The final decision is re-taken at Input priority
            // with fresh state. The snip guard version is captured first, so a snip that starts in
            // between still blocks the hide through CanDismiss.
            Deactivated += (_, _) =>
            {
                if (SnipDismissalGuard.IsSuppressed) return;
                long t0 = Environment.TickCount64;
                if (LaunchpadDismissalPolicy.IsWithinStartupGrace(
                    _shownAtTick, _lastForceActivateTick, t0)
                    || !_everSettledActive) return;
                // Stops the focus retries, which would otherwise force the window back to the
                // foreground.
                _fixFocusRetry?.Stop();
                int show = _showVersion;
                long version = SnipDismissalGuard.Version;
                Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
                {
                    bool shouldDismiss = LaunchpadDismissalPolicy.ShouldDismissOnDeactivated(
                        show, _showVersion, IsVisible, IsActive, _hiding, _dragDropActive,
                        _contextMenuOpen,
                        SnipDismissalGuard.IsSuppressed || App.CurrentApp?.Snip.IsSnipping == true,
                        _everSettledActive, _shownAtTick, _lastForceActivateTick,
                        Environment.TickCount64);
                    if (shouldDismiss && SnipDismissalGuard.CanDismiss(version))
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
            // The native handle exists only from SourceInitialized, so the DWM backdrop switch and
            // the message hook are set up here.
            SourceInitialized += (_, _) => { ApplyAcrylic(); HookHwnd(); };
            // Bumping both versions makes every pending search continuation, fade completion and
            // deferred callback return without touching the closed window.
            Closed += (_, _) =>
            {
                _searchVersion++;     // 让在途搜索被隔离
                _showVersion++;       // 让在途淡出回调失效
                _searchDebounce.Stop();
                _fixFocusRetry?.Stop();
                _idleTrimTimer?.Stop();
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
        /// Adds WndProc as a message hook on the window's HwndSource. Failures are ignored, which
        /// only loses horizontal wheel paging.
        /// </summary>
        private void HookHwnd()
        {
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd != IntPtr.Zero)
                {
                    _hwndSource = HwndSource.FromHwnd(hwnd);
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
        /// Turns horizontal wheel messages into page steps, at most one per 180 ms and only with no
        /// folder open. The signed delta is in the high word of wParam: +120 goes to the next page,
        /// -120 to the previous one. handled is set only when a page step was requested.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_MOUSEHWHEEL && IsVisible && _openFolder == null)
            {
                if ((DateTime.Now - _lastHWheel).TotalMilliseconds > 180)
                {
                    _lastHWheel = DateTime.Now;
                    short d = unchecked((short)((long)wParam >> 16));
                    if (d != 0)
                    {
                        GoToPage(_page + (d > 0 ? 1 : -1));
                        handled = true;
                    }
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Switches off any DWM backdrop. The flag is set only once a handle exists, so a call made
        /// before SourceInitialized is repeated by a later ApplyBackground.
        /// </summary>
        private void ApplyAcrylic()
        {
            // The launcher paints its own wallpaper backdrop, so any DWM backdrop
            // is switched off once the window has a handle.
            if (_acrylicDisabled) return;
            var hwnd = new WindowInteropHelper(this).Handle;
            BackdropService.DisableDwmBackdrop(this);
            if (hwnd != IntPtr.Zero) _acrylicDisabled = true;
        }

        /// <summary>
        /// After a display change the window is placed on the current work area again, re-laid out
        /// and given a new backdrop, but not during the opening animation; the dirty flag covers
        /// that case.
        /// </summary>
        private void OnDisplayChanged(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _backgroundDirty = true;
                if (IsVisible && !_openingAnimationActive)
                {
                    WorkbenchPlacement.Place(this, true);
                    ApplyLayout();
                    ApplyBackground();
                }
            }));
        }

        /// <summary>
        /// Invalidates the backdrop on each new wallpaper frame and applies it immediately unless
        /// hidden or opening.
        /// </summary>
        private void OnWallpaperFrameReady()
        {
            _backgroundDirty = true;
            if (IsVisible && !_openingAnimationActive) ApplyBackground();
        }

        /// <summary>
        /// Appearance, theme and glass policy events may arrive off the UI thread, so the work is
        /// marshalled before touching the window.
        /// </summary>
        private void OnAppearanceChanged()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _backgroundDirty = true;
                // Never rebuild the backdrop while the opening animation runs.
                if (IsVisible && !_openingAnimationActive) ApplyBackground();
            }));
        }

        /// <summary>
        /// Grid size from window size bands, scaled inversely with icon size. Width picks 5–8 base
        /// columns and height 3–5 base rows; the icon is clamped to 56–168, and the results are
        /// clamped to 4–10 columns and 3–6 rows. For 1600×800 DIP: 112 px icons give 7×4, 56 px
        /// give 14×8 clamped to 10×6, and 168 px give 4.67×2.67, rounded and clamped to 5×3.
        /// </summary>
        public static (int Columns, int Rows) ComputeGrid(double widthDip, double heightDip,
                                                          double iconPx = DefaultIconPx)
        {
            int baseColumns = widthDip >= 2400 ? 8 : widthDip >= 1500 ? 7 :
                widthDip >= 1200 ? 6 : 5;
            int baseRows = heightDip >= 900 ? 5 : heightDip >= 760 ? 4 : 3;
            double ratio = DefaultIconPx / Math.Clamp(iconPx, MinIconPx, MaxIconPx);
            return (Math.Clamp((int)Math.Round(baseColumns * ratio), 4, 10),
                    Math.Clamp((int)Math.Round(baseRows * ratio), 3, 6));
        }

        /// <summary>
        /// Public entry point that always allows a page rebuild; size and display changes come
        /// through here.
        /// </summary>
        public void ApplyLayout() => ApplyLayoutCore(rebuildPages: true);

        /// <summary>
        /// Recomputes icon resources, grid shape and folder panel limits, then rebuilds pages only
        /// when capacity or viewport size changed. Cells are the icon size plus 28 wide and plus 40
        /// tall, so a 96 px icon gives 124×136 cells. The resources are rewritten only when the
        /// icon size changes by more than 0.01.
        /// </summary>
        private void ApplyLayoutCore(bool rebuildPages)
        {
            double iconPx = DesktopPanelMetrics.IconSize(
                App.CurrentApp?.Settings.LaunchpadIconSize ?? 64);
            if (double.IsNaN(_appliedIconPx) || Math.Abs(iconPx - _appliedIconPx) > 0.01)
            {
                Resources["Launchpad.IconPx"] = iconPx;
                Resources["Launchpad.CellW"] = iconPx + 28;
                Resources["Launchpad.CellH"] = iconPx + 40;
                _appliedIconPx = iconPx;
            }

            double w = ActualWidth > 0 ? ActualWidth : Width;
            double h = ActualHeight > 0 ? ActualHeight : Height;
            if (w <= 0 || h <= 0)
                return;  // 页面尚未布局，这一轮留给下一次 SizeChanged。
            if (_pageSpring == null) return;

            (_cols, _rows) = DesktopPanelMetrics.LauncherGrid(w, h, iconPx);
            _perPage = _cols * _rows;
            FolderPanel.MaxWidth = Math.Max(120, w - 64);
            FolderPanel.MaxHeight = Math.Max(100, h - 64);
            // Warm-up and show use rebuildPages false because they rebuild the pages themselves
            // right after refreshing the grid numbers.
            if (!rebuildPages)
                return;
            // Mid-drag the strip must not be rebuilt under the finger; a later SizeChanged or the
            // settle path picks up the new size.
            if (_swiping) return;  // 拖动中，这一轮留给松手后的动画阶段。

            // If capacity and viewport are unchanged, the existing grids are kept and only the
            // strip offset is re-applied.
            double curW = ViewportWidth(), curH = ViewportHeight();
            // Rebuild only when the grid/capacity or visible viewport actually changes.
            if (_perPage == _builtPerPage && _pageItems.Count > 0
                && _pageCache.Count > 0
                && Math.Abs(curW - _builtWidth) < 1.5 && Math.Abs(curH - _builtHeight) < 1.5)
            { ApplyPageShift(); return; }
            // During the opening animation, neighbour pages are built later and icon loading waits
            // for OnOpeningAnimationSettled, keeping the first frames light.
            RebuildPages(deferNeighbors: _openingAnimationActive, queueIcons: !_openingAnimationActive);
        }

        /// <summary>
        /// Viewport width once laid out; before that, an estimate from the window width minus 58,
        /// for example 820 becomes 762. The result is never below 1.
        /// </summary>
        private double ViewportWidth()
        {
            if (PagesViewport.ActualWidth > 1) return PagesViewport.ActualWidth;
            double w = ActualWidth > 1 ? ActualWidth : Width;
            return Math.Max(1, w - 58);
        }

        /// <summary>
        /// Same fallback for height, using the window height minus 122.
        /// </summary>
        private double ViewportHeight()
        {
            if (PagesViewport.ActualHeight > 1) return PagesViewport.ActualHeight;
            double h = ActualHeight > 1 ? ActualHeight : Height;
            return Math.Max(1, h - 122);
        }

        /// <summary>
        /// Identity used for the hidden set, root order, folder membership, drag payloads and icon
        /// carry-over. Folders get a "folder:" prefix so their ids cannot clash with app ids in the
        /// shared root order list.
        /// </summary>
        private static string IdOf(AppItem app) =>
            app is LaunchpadFolderItem folder
                ? "folder:" + folder.Folder.Id
                : LaunchpadFilter.StableId(app.TargetPath, app.Arguments, app.Name);

        /// <summary>
        /// Search keywords default to the target file name without extension, so a target
        /// C:\Tools\foo.exe is also found by "foo".
        /// </summary>
        private static string KeywordsOf(AppItem app)
            => app.Keywords.Length > 0 ? app.Keywords : System.IO.Path.GetFileNameWithoutExtension(app.TargetPath);

        /// <summary>
        /// Ceiling division over _filtered: 36 items at 35 per page give (36+34)/35 = 2 pages, 35
        /// give 1, and 0 items give 0.
        /// </summary>
        public int PageCount => Math.Max(0, (_filtered.Count + _perPage - 1) / _perPage);

        /// <summary>
        /// Comparison follows the comparer of the settings' hidden set.
        /// </summary>
        private bool IsHidden(AppItem app) =>
            App.CurrentApp?.Settings.LaunchpadHiddenIds.Contains(IdOf(app)) == true;

        // Order-independent mix over the hidden set so RootItems() can detect a
        // change without comparing strings on every call. Returns 0 when the set is empty.
        private static int ComputeHiddenSignature()
        {
            // An empty or missing set gives 0, which also matches a fresh snapshot built with no
            // hidden ids.
            var set = App.CurrentApp?.Settings.LaunchpadHiddenIds;
            if (set == null || set.Count == 0) return 0;
            unchecked
            {
                int hash = set.Count * 397;
                // Hashing ignores case, matching the case-insensitive id comparisons used
                // everywhere else.
                foreach (var id in set) hash ^= StringComparer.OrdinalIgnoreCase.GetHashCode(id);
                return hash;
            }
        }

        // Returns either a cached snapshot (cheap) or a freshly built list. The
        // cache only invalidates on a layout/app/hidden change.
        private List<AppItem> RootItems()
        {
            // Rebuild steps: drop hidden apps, remove duplicate ids, remove apps that belong to a
            // folder, add one folder item per layout folder, then sort by the stored root order.
            int hiddenSig = ComputeHiddenSignature();
            if (_cachedRootItems != null && _cachedRootGen == _layoutGeneration && _cachedHiddenSig == hiddenSig)
                return _cachedRootItems;

            // DistinctBy keeps the first item per id, and LaunchpadApps lists scanned apps before
            // pinned ones.
            var entries = LaunchpadApps()
                .Where(a => !IsHidden(a))
                .DistinctBy(IdOf, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Dictionary lookup for folder members instead of a linear search.
            var lookup = entries.ToDictionary(IdOf, StringComparer.OrdinalIgnoreCase);
            // Any app listed in any folder is left out of the root. Folder children resolve only
            // ids that are still present and not hidden, so a folder can end up with no children.
            var grouped = _layout.Folders.SelectMany(f => f.AppIds).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var roots = entries.Where(a => !grouped.Contains(IdOf(a))).ToList();
            foreach (var folder in _layout.Folders)
                roots.Add(new LaunchpadFolderItem
                {
                    Name = folder.Name,
                    Folder = folder,
                    Children = folder.AppIds.Where(lookup.ContainsKey).Select(id => lookup[id]).ToList()
                });
            // Maps each id in RootOrder to its position. RootOrder must not repeat an id ignoring
            // case, because ToDictionary throws on duplicate keys.
            var order = _layout.RootOrder
                .Select((id, n) => (id, n))
                .ToDictionary(x => x.id, x => x.n, StringComparer.OrdinalIgnoreCase);
            // OrderBy is stable. Items missing from RootOrder sort last, in their original order:
            // apps before folders. With order [B, A] and roots [A, B, C, Folder], the result is
            // [B, A, C, Folder].
            var sorted = roots.OrderBy(a => order.GetValueOrDefault(IdOf(a), int.MaxValue)).ToList();

            _cachedRootItems = sorted;
            _cachedRootGen = _layoutGeneration;
            _cachedHiddenSig = hiddenSig;
            return sorted;
        }

        /// <summary>
        /// Scanned apps plus pinned ones. When a pinned app is also found by the scan, the scanned
        /// instance wins because it comes first.
        /// </summary>
        private IEnumerable<AppItem> LaunchpadApps()
            => _allApps.Concat(_layout.PinnedApps.Select(app => app.ToItem()))
                .DistinctBy(IdOf, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Adds the catalogue's cached matches for the current query to the results, ranks them
        /// again (at most 480) and refreshes pages, icons and the coverage text.
        /// </summary>
        private void MergeCatalogueResults()
        {
            var query = SearchBox.Text.Trim();
            if (query.Length == 0 || !IsVisible || _hiding) return;
            var secondary = ComputerApplicationSearch.Cached(query);
            _filtered = AppSearchRanker.Rank(
                _filtered.Concat(secondary.Applications).DistinctBy(IdOf, StringComparer.OrdinalIgnoreCase),
                query, app => app.Name, KeywordsOf, 480).ToList();
            RebuildPages(deferNeighbors: false, queueIcons: true);
            QueueVisibleIcons();
            SearchCoverage.Text = secondary.Coverage + " · 右键添加到启动台";
        }

        /// <summary>
        /// The catalogue may signal from any thread. The merge timer is started only if it is not
        /// already running, so a burst of updates produces one merge.
        /// </summary>
        private void OnCatalogueUpdated()
        {
            if (Dispatcher.HasShutdownStarted) return;
            _ = Dispatcher.BeginInvoke(() =>
            {
                if (IsVisible && SearchBox.Text.Trim().Length > 0 && !_catalogueRefresh.IsEnabled)
                    _catalogueRefresh.Start();
            });
        }

        /// <summary>
        /// Runs the current query. An empty query shows the root view. Otherwise a fast local
        /// ranking (at most 240) is shown immediately, then index and disk search results are
        /// merged in as each finishes. Optional file results follow. Each await is followed by a
        /// version and visibility check, so a newer search or a hide drops the old results. async
        /// void: exceptions are caught here.
        /// </summary>
        private async void RunSearch(bool animate = true)
        {
            if (_hiding || !IsVisible) return;        // 窗口在关
            _computerSearch?.Cancel();
            _computerSearch?.Dispose();
            // Each run owns a fresh cancellation source; the previous one is cancelled and
            // disposed first, which ends its pending awaits.
            var computerSearch = _computerSearch = new CancellationTokenSource();
            CancellationToken computerToken = computerSearch.Token;
            int version = ++_searchVersion;
            string q = SearchBox.Text.Trim();
            // A new search leaves any open folder and starts from the first page.
            CloseFolder();
            _page = 0;
            SearchCoverage.Visibility = q.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (q.Length == 0)
            {
                _filtered = RootItems();   // 空查询直接回根目录视图（含分组）
                RebuildPages(animate);
                UpdateStatus();
                return;
            }
            // Local pass over the catalogue and pinned apps only, so results appear without
            // waiting for the slower sources.
            var local = AppSearchRanker.Rank(LaunchpadApps(), q, app => app.Name, KeywordsOf,
                240).ToList();
            _filtered = local;
            RebuildPages(animate);
            UpdateStatus(indexing: true);
            SearchCoverage.Text = "正在检索本机应用；右键结果可添加到启动台";
            try
            {
                var indexTask = AppIndexService.GetIndexAsync(false).WaitAsync(computerToken);
                var diskTask = ComputerApplicationSearch.SearchAsync(q, computerToken);

                bool indexDone = false, diskDone = false;
                var index = new List<AppItem>();
                var disk = new List<AppItem>();
                // Waits for whichever source finishes next. A source that has finished is replaced
                // in WhenAny by an infinite delay bound to the token, so only the pending source
                // can complete it. That delay ends only on cancellation, which the throw below
                // turns into an exit.
                while (!indexDone || !diskDone)
                {
                    var completed = await Task.WhenAny(
                        indexDone ? Task.Delay(Timeout.Infinite, computerToken) : indexTask,
                        diskDone ? Task.Delay(Timeout.Infinite, computerToken) : diskTask);
                    computerToken.ThrowIfCancellationRequested();
                    if (version != _searchVersion || !IsVisible || _hiding) return;
                    if (completed == indexTask)
                    {
                        indexDone = true;
                        // The task has already completed, so awaiting it only unwraps the result
                        // or rethrows its exception.
                        index = await indexTask;
                    }
                    if (completed == diskTask)
                    {
                        diskDone = true;
                        var diskResult = await diskTask;
                        disk = diskResult.Applications;
                        _searchCoverage = diskResult.Coverage;
                    }
                    // Earlier sources come first, so DistinctBy keeps local items over index or
                    // disk copies of the same app. The merged list is re-ranked with a limit of
                    // 480.
                    var merged = local.Concat(index).Concat(disk)
                        .Concat(ComputerApplicationSearch.Cached(q).Applications)
                        .DistinctBy(IdOf, StringComparer.OrdinalIgnoreCase);
                    _filtered = AppSearchRanker.Rank(merged, q, app => app.Name, KeywordsOf,
                        480).ToList();
                    RebuildPages(deferNeighbors: false, queueIcons: true);
                    QueueVisibleIcons();
                    UpdateStatus(indexing: !indexDone || !diskDone);
                    SearchCoverage.Text = _searchCoverage + " · 右键添加到启动台";
                }

                // File search runs only after both application sources have finished, and only
                // when the setting enables it; it returns up to 30 results.
                if (App.CurrentApp!.Settings.LaunchpadEnableEverythingSearch)
                {
                    var files = await FileSearchEngine.SearchAsync(q, 30, computerToken);
                    if (version != _searchVersion || !IsVisible || _hiding) return;
                    // local apps first, then files (dedup vs app targets)
                    var existing = _filtered.Select(app => app.TargetPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    _filtered.AddRange(files.Where(file => !existing.Contains(file.FullPath)).Select(file => new FileSearchResultItem
                    {
                        Name = file.FileName,
                        TargetPath = file.FullPath,
                        DisplayPath = file.FullPath,
                        IsDirectory = file.IsDirectory,
                        FileSize = file.FileSize,
                        Source = file.Source,
                        Keywords = file.FileName
                    }));
                    RebuildPages(deferNeighbors: false, queueIcons: true);
                    QueueVisibleIcons();
                    UpdateStatus();
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                // Only the current, visible search reports the failure; results already shown are
                // kept, and the error is logged by type name only.
                if (version == _searchVersion && IsVisible)
                {
                    // 本地搜索错误只缩小当前会话的辅助结果，不弹全局错误窗口。
                    SearchCoverage.Text = "部分搜索源暂不可用；已保留现有结果，可稍后重试";
                    UpdateStatus();
                }
                App.Log("(launcher) application search unavailable: " + exception.GetType().Name);
            }
        }

        /// <summary>
        /// Shows the empty-state text only when there are no results; indexing picks the variant
        /// shown while sources are still running.
        /// </summary>
        private void UpdateStatus(bool indexing = false)
        {
            if (_filtered.Count > 0)
            {
                StatusText.Text = "";
                StatusText.Visibility = Visibility.Collapsed;
            }
            else
            {
                StatusText.Text = indexing ? "正在索引应用与文件…" : "暂未找到匹配项；磁盘索引可能仍在构建，可稍后重试";
                StatusText.Visibility = Visibility.Visible;
            }
        }

        // ---------------- 分页 ----------------
        public static List<List<AppItem>> CreatePages(IList<AppItem> items, int perPage)
        {
            // Splits items into consecutive pages of perPage. Null, empty or non-positive capacity
            // gives no pages; 71 items at 35 per page give pages of 35, 35 and 1.
            var pages = new List<List<AppItem>>();
            if (items == null || items.Count == 0 || perPage <= 0) return pages;
            for (int i = 0; i < items.Count; i += perPage)
            {
                var page = items.Skip(i).Take(perPage).ToList();
                if (page.Count > 0) pages.Add(page);
            }
            return pages;
        }

        /// <summary>
        /// True when both page lists hold the same items in the same slots. Apps compare by
        /// reference. Folder items are rebuilt on every RootItems call, so they compare by folder
        /// id, exact name and the ordered ids of their children.
        /// </summary>
        private static bool SamePageItems(List<List<AppItem>> a, List<List<AppItem>> b)
        {
            if (a.Count != b.Count) return false;
            for (int p = 0; p < a.Count; p++)
            {
                var x = a[p]; var y = b[p];
                if (x.Count != y.Count) return false;
                for (int i = 0; i < x.Count; i++) if (!ReferenceEquals(x[i], y[i]))
                {
                    // Folder items are recreated on each RootItems() rebuild; the same
                    // folder with the same members in the same slot counts as unchanged.
                    if (x[i] is LaunchpadFolderItem fx && y[i] is LaunchpadFolderItem fy
                        && string.Equals(fx.Folder.Id, fy.Folder.Id, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(fx.Name, fy.Name, StringComparison.Ordinal)
                        && fx.Children.Count == fy.Children.Count)
                    {
                        bool sameChildren = true;
                        for (int c = 0; c < fx.Children.Count; c++)
                            if (!string.Equals(IdOf(fx.Children[c]), IdOf(fy.Children[c]), StringComparison.OrdinalIgnoreCase))
                            { sameChildren = false; break; }
                        if (sameChildren) continue;
                    }
                    return false;
                }
            }
            return true;
        }

        private void RebuildPages(bool animateFade = false, bool deferNeighbors = false, bool queueIcons = true)
        {
            // Size events can arrive during InitializeComponent, before the spring exists.
            if (_pageSpring == null) return;  // InitializeComponent 期间
            // The page contents may change, so a running slide and its pending page target are
            // abandoned.
            _pageSpring.Stop();
            _pendingPage = -1;

            var fresh = CreatePages(_filtered, _perPage);
            // Avoid tearing down and rebuilding the page strip when the freshly
            // computed pages are indistinguishable from the cached mount.
            double cachedW = ViewportWidth();
            double cachedH = ViewportHeight();
            // The mounted grids are reused only if generation, capacity and size match and every
            // page holds the same items; otherwise the grid cache is cleared.
            bool sameNothingChanged = _pageCache.Count > 0
                && _builtLayoutGen == _layoutGeneration
                && _builtPerPage == _perPage
                && Math.Abs(cachedW - _builtWidth) < 1.5
                && Math.Abs(cachedH - _builtHeight) < 1.5
                && SamePageItems(_pageItems, fresh);
            _pageItems = fresh;
            if (!sameNothingChanged)
            {
                _pageCache.Clear();
                _mountedPage = -1;
                // Recording the generation here lets BuildPageStrip tell that mounted grids from
                // before this rebuild are stale.
                _builtLayoutGen = _layoutGeneration;
            }
            int count = _pageItems.Count;
            // Keeps the page index valid after the list shrinks; with no pages it is 0.
            _page = count > 0 ? Math.Clamp(_page, 0, count - 1) : 0;
            BuildPageStrip(deferNeighbors);
            SetSlideOptimization(false);
            UpdatePageDots(count);
            // A fade from 0.55 to 1 over 140 ms when requested and animations are on; otherwise
            // any running fade is removed and full opacity restored.
            if (animateFade && SystemParameters.ClientAreaAnimation && count > 0)
                PagesPanel.BeginAnimation(OpacityProperty, new DoubleAnimation(0.55, 1,
                    TimeSpan.FromMilliseconds(140)));
            else
            {
                PagesPanel.BeginAnimation(OpacityProperty, null);
                PagesPanel.Opacity = 1;
            }
            if (queueIcons) QueueVisibleIcons();
        }

        // ---------------- 三页滑动窗口 ----------------
        // 只挂载视口宽的相邻页，拖动平移，越界回弹。

        private void BuildPageStrip(bool deferNeighbors = false)
        {
            // Mounts the previous, current and next page into three slots of a canvas three
            // viewports wide: slot 0 at 0, slot 1 at one width, slot 2 at two widths. At rest the
            // shift shows slot 1. With a 762 DIP viewport the canvas is 2286 wide, and on page 0
            // slot 0 stays empty.
            _pageWidth = ViewportWidth();
            var curH = ViewportHeight();
            _viewW = _pageWidth;
            _builtWidth = _pageWidth;
            _builtHeight = curH;
            _builtPerPage = _perPage;
            PagesPanel.Width = _pageWidth * 3;
            PagesPanel.Height = curH;

            int count = _pageItems.Count;
            // With no pages the strip is emptied and the shift reset, leaving only the status
            // text.
            if (count == 0)
            {
                PagesPanel.Children.Clear();
                _mountedPage = -1;
                ApplyPageShift();
                return;
            }
            _page = Math.Clamp(_page, 0, count - 1);
            var appTpl = (DataTemplate)Resources["AppCellTemplate"];
            var folderTpl = (DataTemplate)Resources["FolderCellTemplate"];

            // Fully cached means the same page, generation and size are mounted and the current
            // grid is still in the panel; then only missing neighbours need adding.
            bool fullyCached = _mountedPage == _page
                               && _mountedLayoutGen == _builtLayoutGen
                               && Math.Abs(_pageWidth - _mountedWidth) < 1.5
                               && Math.Abs(curH - _mountedHeight) < 1.5
                               && _pageCache.TryGetValue(_page, out var currentGrid)
                               && PagesPanel.Children.Contains(currentGrid);
            if (fullyCached)
            {
                // Fully cached: only add neighbour grids that are missing.
                var deferredSlots = new List<(int Slot, int Page)>();
                // Steps over slots 0 and 2, the previous and next pages.
                for (int slot = 0; slot < 3; slot += 2)
                {
                    int p = _page + slot - 1;
                    if (p < 0 || p >= count) continue;
                    if (!_pageCache.TryGetValue(p, out var grid))
                    {
                        // Neighbours may be postponed so the first frame of an opening shows only
                        // the current page.
                        if (deferNeighbors) { deferredSlots.Add((slot, p)); continue; }
                        grid = CreatePagePresenter(_pageItems[p], _rows, _cols, _pageWidth, curH, appTpl, folderTpl);
                        _pageCache[p] = grid;
                    }
                    if (!PagesPanel.Children.Contains(grid))
                    {
                        Canvas.SetLeft(grid, slot * _pageWidth);
                        Canvas.SetTop(grid, 0);
                        PagesPanel.Children.Add(grid);
                    }
                }
                ScheduleDeferredNeighborBuild(deferredSlots, curH, appTpl, folderTpl);
                _swipeOffset = 0;
                ApplyPageShift();
                return;
            }

            // Different page / layout: keep grids still needed for the new window,
            // remove the rest by reference instead of Clear().
            var needed = new List<(int Slot, UniformGrid Grid)>(3);
            var neededIds = new HashSet<UIElement>();
            var deferred = new List<(int Slot, int Page)>();
            for (int slot = 0; slot < 3; slot++)
            {
                int p = _page + slot - 1;
                if (p < 0 || p >= count) continue;

                // Missing grids are built and cached. With deferNeighbors only the current page in
                // slot 1 is built now; the neighbours are built later.
                if (!_pageCache.TryGetValue(p, out var grid))
                {
                    if (deferNeighbors && slot != 1) { deferred.Add((slot, p)); continue; }
                    grid = CreatePagePresenter(_pageItems[p], _rows, _cols, _pageWidth, curH, appTpl, folderTpl);
                    _pageCache[p] = grid;
                }
                needed.Add((slot, grid));
                neededIds.Add(grid);
            }
            // Removes mounted grids that are not needed, walking backwards so removals do not
            // shift the remaining indices. Removed grids stay in _pageCache but lose their bitmap
            // cache.
            for (int vi = PagesPanel.Children.Count - 1; vi >= 0; vi--)
            {
                var v = PagesPanel.Children[vi];
                if (!neededIds.Contains(v))
                {
                    v.CacheMode = null;
                    PagesPanel.Children.RemoveAt(vi);
                }
            }
            // Grids mounted in the middle of a slide get the current slide cache, like the pages
            // already mounted.
            var cache = _slideOptimized ? GetSlidePageCache() : null;
            foreach (var (slot, grid) in needed)
            {
                // Kept grids are repositioned because the same page moves to another slot after a
                // page change.
                Canvas.SetLeft(grid, slot * _pageWidth);
                Canvas.SetTop(grid, 0);
                if (!PagesPanel.Children.Contains(grid))
                {
                    grid.CacheMode = cache;
                    PagesPanel.Children.Add(grid);
                }
            }
            ScheduleDeferredNeighborBuild(deferred, curH, appTpl, folderTpl);
            // Records what is mounted, so the next call can take the fully cached path.
            _mountedPage = _page;
            _mountedWidth = _pageWidth; _mountedHeight = curH;
            _mountedLayoutGen = _builtLayoutGen;
            _swipeOffset = 0;
            ApplyPageShift();

            // Pages exist but no slot got mounted: log it instead of silently showing a blank.
            if (PagesPanel.Children.Count == 0)
            {
                App.Log($"启动台页面渲染异常: {count} 页但槽位为空（视口 {_pageWidth:0}×{curH:0}）");
            }
        }

        /// <summary>
        /// Builds postponed neighbour pages later. Any earlier pending build is cancelled first,
        /// even when nothing new is deferred. With animations on, the build waits 175 ms at
        /// background priority; otherwise it runs at the next background dispatcher pass.
        /// </summary>
        private void ScheduleDeferredNeighborBuild(
            List<(int Slot, int Page)> deferredSlots,
            double height,
            DataTemplate appTemplate,
            DataTemplate folderTemplate)
        {
            _neighborBuildTimer?.Stop();
            if (deferredSlots.Count == 0) return;

            int show = _showVersion;
            int targetPage = _page;
            if (SystemParameters.ClientAreaAnimation)
            {
                var timer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(175)
                };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    BuildDeferredNeighborSlots(
                        show, targetPage, deferredSlots, height, appTemplate, folderTemplate);
                };
                _neighborBuildTimer = timer;
                timer.Start();
            }
            else
            {
                // Reduced-motion builds the neighbours right after the current page.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
                    BuildDeferredNeighborSlots(
                        show, targetPage, deferredSlots, height, appTemplate, folderTemplate));
            }
        }

        /// <summary>
        /// Builds and mounts the postponed neighbours, but only if the show, visibility, closed
        /// folder and current page still match the moment of scheduling. A grid built in the
        /// meantime by another path is reused from the cache.
        /// </summary>
        private void BuildDeferredNeighborSlots(
            int show,
            int targetPage,
            List<(int Slot, int Page)> deferredSlots,
            double height,
            DataTemplate appTemplate,
            DataTemplate folderTemplate)
        {
            if (show != _showVersion || !IsVisible || _hiding
                || _openFolder != null || targetPage != _page) return;
            foreach (var (slot, page) in deferredSlots)
            {
                if (page < 0 || page >= _pageItems.Count) continue;
                if (!_pageCache.TryGetValue(page, out var grid))
                {
                    grid = CreatePagePresenter(_pageItems[page], _rows, _cols,
                        _pageWidth, height, appTemplate, folderTemplate);
                    _pageCache[page] = grid;
                }
                if (!PagesPanel.Children.Contains(grid))
                {
                    Canvas.SetLeft(grid, slot * _pageWidth);
                    Canvas.SetTop(grid, 0);
                    PagesPanel.Children.Add(grid);
                }
            }
        }

        // Finger pans → translate the panel directly. No rebuild.
        private void ApplyPageShift()
        {
            // With a 762 DIP viewport and no offset, X is -762, which shows slot 1. An offset of
            // +300 gives -462, bringing part of the previous page into view.
            PagesShift.X = -_viewW + _swipeOffset;
        }

        // ---------------- 页面网格 ----------------

        internal static UniformGrid CreatePagePresenter(
            IReadOnlyList<AppItem> items, int rows, int columns, double width, double height,
            DataTemplate appTemplate, DataTemplate folderTemplate)
        {
            // Builds a grid of at least 1×1 cells and 1×1 DIP with one presenter per item,
            // choosing the folder or app template by item type. UniformGrid fills row by row, so a
            // short last page leaves its trailing cells empty.
            var grid = new UniformGrid
            {
                Rows = Math.Max(1, rows), Columns = Math.Max(1, columns),
                Width = Math.Max(1, width), Height = Math.Max(1, height),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center
            };
            foreach (var app in items)
                grid.Children.Add(new ContentPresenter
                {
                    Content = app,
                    ContentTemplate = app is LaunchpadFolderItem ? folderTemplate : appTemplate
                });
            return grid;
        }

        /// <summary>
        /// Page dots appear only for 2 to 9 pages. With an unchanged count the existing dots are
        /// restyled in place; otherwise they are recreated, and above 9 pages or at 1 page none
        /// remain.
        /// </summary>
        private void UpdatePageDots(int count)
        {
            // When the dot count is unchanged only the active dot needs updating.
            if (count > 1 && count <= 9 &&
                PageDots.Children.Count == count)
            {
                HighlightPageDots(_page);
                return;
            }
            PageDots.Children.Clear();
            UpdatePagingControls(count);
            if (count <= 1 || count > 9) return;   // 太多页时点会撑爆视口
            for (int i = 0; i < count; i++)
            {
                // Each button captures its own copy of the index, so every click goes to its own
                // page.
                int target = i;
                bool active = i == _page;
                var btn = new Button
                {
                    Width = 18, Height = 18, MinWidth = 18, MinHeight = 18,
                    Style = (Style)FindResource("QuietButton"),
                    Background = ClearGlassService.Background<SolidColorBrush>(
                        Brushes.Transparent, "UpdatePageDots:Background:Brushes.Transparent"),
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand, ToolTip = $"第 {i + 1} 页", Focusable = false,
                    Tag = i
                };
                var ellipse = new Ellipse
                {
                    Width = active ? 6 : 5, Height = active ? 6 : 5,
                    Fill = (Brush)FindResource("Launchpad.CellLabel"),
                    Opacity = active ? 1.0 : 0.45,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                btn.Content = ellipse;
                btn.Click += (_, args) => { args.Handled = true; GoToPage(target); };
                PageDots.Children.Add(btn);
            }
        }

        // In-place active-dot toggle: only Width/Height/Opacity change.
        private void HighlightPageDots(int activeIndex)
        {
            // Also refreshes the summary and arrow buttons, since every page change passes through
            // here.
            UpdatePagingControls(PageCount);
            for (int i = 0; i < PageDots.Children.Count; i++)
            {
                if (PageDots.Children[i] is not Button btn) continue;
                if (btn.Content is not Ellipse e) continue;
                bool active = i == activeIndex;
                e.Width = active ? 6 : 5;
                e.Height = active ? 6 : 5;
                e.Opacity = active ? 1.0 : 0.45;
            }
        }

        /// <summary>
        /// Rebuilds the icon loading queue in priority order. An open folder's children come first,
        /// then the current page, then the range from the previous page through the next. Folders
        /// contribute their first nine children. On page 2 with 35 per page this queues items
        /// 70–104, then 35–139, with repeats removed by Distinct.
        /// </summary>
        private void QueueVisibleIcons()
        {
            // The visible page comes first, then its neighbours; an open folder's
            // children are queued ahead of both.
            IEnumerable<AppItem> Expand(IEnumerable<AppItem> items) =>
                items.SelectMany(e => e is LaunchpadFolderItem folder
                    ? folder.Children.Take(9) : new[] { e });
            // Work queued for earlier pages or searches is dropped before the new order is queued.
            StaIconLoader.ClearPending();
            var prioritized = Expand(_filtered.Skip(_page * _perPage).Take(_perPage))
                .Concat(Expand(_filtered.Skip(Math.Max(0, _page - 1) * _perPage).Take(_perPage * 3)));
            if (_openFolder != null)
                prioritized = _openFolder.Children.Concat(prioritized);
            foreach (var app in prioritized.Distinct())
                StaIconLoader.Queue(app);
        }

        // ---------------- 翻页（spring-locked） ----------------

        private void GoToPage(int page)
        {
            // Clamps the request to the existing pages. Asking for the current page springs a
            // partly dragged strip back. Adjacent pages slide with the spring. Far jumps, or any
            // jump with animations off, remount the strip directly.
            int count = _pageItems.Count;
            if (count <= 0) return;
            int target = Math.Clamp(page, 0, count - 1);
            if (target == _page)
            {
                if (Math.Abs(_swipeOffset) > 0.5) SettleSwipe(0, -1);
                return;
            }
            int delta = target - _page;
            bool adjacent = delta == -1 || delta == 1;
            // Far jumps and reduced motion rebuild the strip directly, with a
            // brief fade-in when animations are enabled.
            if (!adjacent || !SystemParameters.ClientAreaAnimation)
            {
                // The direct path cancels any running slide so its completion cannot commit
                // another page afterwards.
                _pageSpring.Stop();
                _pendingPage = -1;
                _page = target;
                _swipeOffset = 0;
                BuildPageStrip();
                SetSlideOptimization(false);
                HighlightPageDots(_page);
                QueueVisibleIcons();
                if (SystemParameters.ClientAreaAnimation)
                    PagesPanel.BeginAnimation(OpacityProperty, new DoubleAnimation(0.6, 1,
                        TimeSpan.FromMilliseconds(120)));
                return;
            }
            // The strip already holds the adjacent page on either side, so a
            // single directional spring settle is enough.
            SettleSwipe(LaunchpadPagingMath.TargetOffset(delta, _viewW), target);
        }

        /// <summary>
        /// Animates the strip from its current offset to targetOffset, then commits nextPage, or
        /// only springs back when nextPage is -1. Incoming velocity is clamped to ±3000 DIP/s.
        /// Slide optimization stays on until the commit.
        /// </summary>
        private void SettleSwipe(double targetOffset, int nextPage, double velocity = 0)
        {
            StopSwipeRendering();
            _pendingPage = nextPage;
            _pageSpring.Stop();
            // The spring starts from wherever the finger or the previous slide left the strip, so
            // the motion has no jump.
            _pageSpring.SyncValue(_swipeOffset);
            SetSlideOptimization(true);
            _pageSpring.SpringTo(targetOffset, Math.Clamp(velocity, -3000, 3000));
            // A settle that does not animate at all still commits exactly once.
            if (!_pageSpring.IsRunning) CommitSettledSwipe();
        }

        private void OnPageOffsetUpdated(double value)
        {
            _swipeOffset = value;
            ApplyPageShift();
        }

        private void OnPageOffsetSettled()
        {
            CommitSettledSwipe();
        }

        /// <summary>
        /// Finishes a slide. The offset returns to 0 and the pending target is consumed exactly
        /// once. With no target, the strip only rests and slide mode ends. With a target, the page
        /// changes and the strip is remounted around it, reusing cached grids where they exist.
        /// </summary>
        private void CommitSettledSwipe()
        {
            int pendingPage = _pendingPage;
            _pendingPage = -1;
            _pageSpring.SnapTo(0);
            _swipeOffset = 0;
            if (pendingPage < 0)
            {
                ApplyPageShift();
                SetSlideOptimization(false);
                return;
            }

            _page = Math.Clamp(pendingPage, 0, Math.Max(0, _pageItems.Count - 1));
            App.Log($"启动台翻页: → 第 {_page + 1}/{_pageItems.Count} 页");
            BuildPageStrip();
            SetSlideOptimization(false);
            HighlightPageDots(_page);
            QueueVisibleIcons();
        }

        /// <summary>
        /// Copies an icon from the in-memory cache so cells can show it on the first frame without
        /// waiting for the loader.
        /// </summary>
        private static void HydrateCachedIcon(AppItem app)
        {
            if (app.Icon != null) return;
            if (LaunchpadIconCache.TryGetMemory(LaunchpadIconCache.KeyOf(app), out var icon) && icon != null)
                app.Icon = icon;
        }

        private static void HydrateCachedIcons(IEnumerable<AppItem> items)
        {
            foreach (var item in items)
            {
                if (item is LaunchpadFolderItem folder)
                {
                    foreach (var child in folder.Children.Take(9))
                        HydrateCachedIcon(child);
                }
                else
                {
                    HydrateCachedIcon(item);
                }
            }
        }

        /// <summary>
        /// Prepares while hidden so the next ShowLaunchpad has little left to do: cached catalogue,
        /// placement, palette, grid, root pages if none are built, queued icons for about two
        /// pages, and a warm wallpaper blur. A catalogue refresh follows at idle if the window is
        /// still hidden. Errors are ignored.
        /// </summary>
        internal void WarmUpForFastOpen()
        {
            try
            {
                if (_allApps.Count == 0) LoadCachedCatalogue();
                double nativeScale = PlaceCleanly();
                ApplyPaletteIfNeeded();
                if (_allApps.Count > 0)
                {
                    ApplyLayoutCore(rebuildPages: false);
                    // Pages are built here only if nothing was built before, so an existing strip
                    // or search state is left alone.
                    if (_filtered.Count == 0 && _pageCache.Count == 0)
                    {
                        _filtered = RootItems();
                        _page = 0;
                        RebuildPages(deferNeighbors: true, queueIcons: false);
                    }

                    foreach (var item in RootItems().Take(Math.Max(1, _perPage * 2)))
                        if (item is LaunchpadFolderItem folder)
                            foreach (var child in folder.Children.Take(9))
                                StaIconLoader.Queue(child);
                        else
                            StaIconLoader.Queue(item);
                }

                WallpaperGlassService.WarmUpForBlur(
                    GlassTuning.WorkbenchBlur,
                    nativeScale > 0 ? nativeScale : null);

                _ = Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
                {
                    if (!IsVisible) RefreshCatalogue(_showVersion);
                });
            }
            catch { }
        }

        // Place the window on the current work area and adopt its logical size.
        private double PlaceCleanly()
        {
            // Places the window on the current work area and adopts the logical size it reports,
            // if larger than 1 and different by more than half a DIP. The suppress flag, reset in
            // finally, keeps this move from invalidating an unchanged backdrop. Returns the native
            // scale; callers treat values of 0 or less as unknown.
            _suppressLocationBgInvalidation = true;
            try
            {
                WorkbenchPlacement.Place(this, true,
                    out Size logicalSize, out double nativeScale);
                if (logicalSize.Width > 1 && Math.Abs(Width - logicalSize.Width) > .5)
                    Width = logicalSize.Width;
                if (logicalSize.Height > 1 && Math.Abs(Height - logicalSize.Height) > .5)
                    Height = logicalSize.Height;
                return nativeScale;
            }
            finally { _suppressLocationBgInvalidation = false; }
        }

        // ---------------- show / hide ----------------

        public void ShowLaunchpad()
        {
            // Order matters. The new show generation voids callbacks from earlier shows and hides.
            // Content is built before Show, so the first frame has pages. The backdrop is applied
            // after Show, once the window has a handle and size. The window is then raised and
            // activated, the open animation starts, focus follows, and an idle catalogue refresh
            // runs last.
            _idleTrimTimer?.Stop();

            int show = ++_showVersion;
            _hiding = false;
            _shownAtTick = Environment.TickCount64;
            _lastForceActivateTick = 0;
            _everSettledActive = false;
            _rootMouseDown = false;
            // Forgets any outside click still pending from the previous session.
            _outsideClick.ResetPending();

            // With the OS client-area animation setting off, the open is instant.
            bool wasActivating = SystemParameters.ClientAreaAnimation;

            _showingInProgress = true;
            // While true, backdrop rebuilds and icon loading wait for the animation to finish.
            _openingAnimationActive = wasActivating;
            try
            {
                if (_allApps.Count == 0) LoadCachedCatalogue();
                // Clears animations left by a previous fade-out, so the local values set below
                // take effect.
                Root.BeginAnimation(OpacityProperty, null);
                RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                SearchClearBtn.Visibility = Visibility.Collapsed;
                _searchDebounce.Stop();
                // Invalidates any search still running from the previous session before the query
                // is cleared.
                _searchVersion++;
                if (SearchBox.Text.Length > 0)
                {
                    // Clearing text normally starts a search; the flag stops OnSearchChanged from
                    // doing so.
                    _suppressSearchEvent = true;
                    SearchBox.Text = "";
                    _suppressSearchEvent = false;
                }
                SearchHint.Visibility = Visibility.Visible;
                _page = 0;
                double opened = PlaceCleanly();
                ApplyLayoutCore(rebuildPages: false);
                ApplyPaletteIfNeeded();
                SearchCoverage.Visibility = Visibility.Collapsed;
                _filtered = RootItems();
                // Only the first page's icons are copied from memory up front; the rest load
                // through the queue.
                HydrateCachedIcons(_filtered.Take(Math.Max(1, _perPage)));
                // When animating, icon queueing is left to OnOpeningAnimationSettled.
                RebuildPages(animateFade: false, deferNeighbors: true, queueIcons: !wasActivating);
                UpdateStatus();
                if (wasActivating)
                {
                    // Start transparent and slightly scaled down for the open animation.
                    Root.Opacity = 0.01;
                    RootScale.ScaleX = 0.965;
                    RootScale.ScaleY = 0.965;
                }
                else
                {
                    Root.Opacity = 1;
                    RootScale.ScaleX = 1;
                    RootScale.ScaleY = 1;
                }
                // Captures the live backdrop behind the window, inset 12 DIP on each side and
                // converted to physical pixels. With Left 100, Top 50, scale 1.5 and a 1200×800
                // window the capture rect is (168, 93, 1764, 1164).
                if (ClearGlassService.Enabled && !SystemParameters.HighContrast)
                {
                    var scale = opened > 0
                        ? opened : Math.Max(1, VisualTreeHelper.GetDpi(this).DpiScaleX);
                    double width = ActualWidth > 4 ? ActualWidth : Width;
                    double height = ActualHeight > 4 ? ActualHeight : Height;
                    var localInk = new Rect(
                        (Left + 12) * scale,
                        (Top + 12) * scale,
                        Math.Max(4, (width - 24) * scale),
                        Math.Max(4, (height - 24) * scale));
                    ClearGlassService.SyncLiveExcludedWindows();
                    LiveBackdropCaptureService.CaptureNowSync(
                        nameof(LauncherShell), localInk, true, 90);
                }
                Show();
                // Forces a layout pass when the shell has no size yet; ApplyBackground needs a
                // laid-out shell before it marks the backdrop clean.
                if (!IsLoaded || LauncherShell.ActualWidth < 4 || LauncherShell.ActualHeight < 4)
                    UpdateLayout();
            }
            finally { _showingInProgress = false; }
            ApplyBackground();
            IntPtr workbenchHandle = new WindowInteropHelper(this).Handle;
            if (workbenchHandle != IntPtr.Zero)
                NativeMethodsShell.SetWindowPos(workbenchHandle, NativeMethodsShell.HWND_TOP,
                    0, 0, 0, 0, 0x0013u);
            Activate();
            if (IsActive) _everSettledActive = true;
            // Any folder still open from the previous session is closed, committing a pending
            // rename.
            CloseFolder();

            if (wasActivating)
            {
                LauncherShell.CacheMode = null;

                var launchpadActivationEasing = new CubicEase { EasingMode = EasingMode.EaseOut };
                var openingScale = new DoubleAnimation(0.965, 1, TimeSpan.FromMilliseconds(145))
                {
                    EasingFunction = launchpadActivationEasing
                };
                // Completion is observed on the horizontal scale animation only. The show check
                // stops a stale animation from settling a newer session.
                openingScale.Completed += (_, _) =>
                {
                    if (show != _showVersion) return;
                    OnOpeningAnimationSettled(show);
                };
                Root.BeginAnimation(OpacityProperty, new DoubleAnimation(0.01, 1,
                    TimeSpan.FromMilliseconds(130))
                {
                    EasingFunction = launchpadActivationEasing
                });
                RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, openingScale);
                RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.965, 1,
                    TimeSpan.FromMilliseconds(145)) { EasingFunction = launchpadActivationEasing });
            }
            else
            {
                OnOpeningAnimationSettled(show);
            }

            // ---------------- search focus + activation ----------------
            EnsureSearchReady(deferFocus: wasActivating);

            App.Log($"启动台打开: {_filtered.Count} 项 / {_pageItems.Count} 页 · 第 {_page + 1} 页 · 每页 {_perPage} · 视口 {_viewW:0}×{_builtHeight:0} · 槽位 {PagesPanel.Children.Count}");
            // Catalogue refresh waits until the dispatcher is idle and is skipped if this session
            // has already ended.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
            {
                if (show != _showVersion || !IsVisible || _hiding) return;
                RefreshCatalogue(show);
            });
        }

        /// <summary>
        /// Clears the opening flag even for a stale show, so later backdrop updates are not
        /// blocked. For the live show it then applies a pending backdrop, queues icons, starts the
        /// focus retries and applies readability unless stable ink is on.
        /// </summary>
        private void OnOpeningAnimationSettled(int show)
        {
            _openingAnimationActive = false;
            if (show != _showVersion || !IsVisible || _hiding) return;
            if (_backgroundDirty) ApplyBackground();
            QueueVisibleIcons();
            EnsureSearchFocusAfterOpen(show);
            if (!StableGlassInk.GetEnabled(LauncherShell))
                GlassReadability.Apply(LauncherShell, false);
        }

        /// <summary>
        /// Loads the saved catalogue if it has content. The generation bump makes RootItems
        /// rebuild, and the saved time and options decide whether RefreshCatalogue rescans.
        /// </summary>
        private void LoadCachedCatalogue()
        {
            var cached = LaunchpadAppCache.Load();
            if (!cached.HasContent) return;
            _allApps = cached.Apps;
            _layoutGeneration++;
            _lastScan = cached.SavedAt;
            _scanOptions = cached.Options ?? string.Empty;
        }

        /// <summary>
        /// Rescans installed apps unless the cache is less than 10 minutes old and was built with
        /// the same options. Four minutes after a scan with the same options, it returns at once.
        /// Concurrent calls share one scan task. Icons from the old list carry over to matching
        /// ids. The cache is saved when apps or options changed, and views refresh only when the
        /// apps changed.
        /// </summary>
        private async void RefreshCatalogue(int show)
        {
            var settings = App.CurrentApp?.Settings;
            if (settings == null) return;
            // Options signature from the four scan settings, compared with _scanOptions.
            string options = $"{settings.LaunchpadShowSystemTools}/{settings.LaunchpadIncludeDesktopShortcuts}/{settings.LaunchpadIncludeStoreApps}/{settings.LaunchpadHideBrokenShortcuts}";
            bool hasCache = _allApps.Count > 0;
            if (hasCache && _scanOptions == options && DateTime.Now - _lastScan < TimeSpan.FromMinutes(10)) return;
            try
            {
                var scan = _scanTask ??= AppScanService.ScanAsync(new AppScanService.ScanOptions
                {
                    ShowSystemTools = settings.LaunchpadShowSystemTools,
                    IncludeDesktopShortcuts = settings.LaunchpadIncludeDesktopShortcuts,
                    IncludeStoreApps = settings.LaunchpadIncludeStoreApps,
                    HideBrokenShortcuts = settings.LaunchpadHideBrokenShortcuts
                }, null);
                if (!hasCache && IsVisible)
                {
                    StatusText.Text = "正在扫描应用…"; StatusText.Visibility = Visibility.Visible;
                }
                var scanned = await scan;
                // Clears the shared task only if no other caller has replaced it since.
                if (ReferenceEquals(_scanTask, scan)) _scanTask = null;
                // Preserve icons already produced for matching entries.
                bool catalogueChanged = !LaunchpadAppCache.SameApps(_allApps, scanned);
                var cacheOptions = _scanOptions;
                _lastScan = DateTime.Now; _scanOptions = options;
                if (catalogueChanged)
                {
                    var oldIcons = new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);
                    foreach (var item in _allApps)
                        if (item.Icon != null) oldIcons.TryAdd(IdOf(item), item.Icon);
                    foreach (var item in scanned)
                        if (item.Icon == null && oldIcons.TryGetValue(IdOf(item), out var icon))
                            item.Icon = icon;
                    _allApps = scanned;
                    _layoutGeneration++;
                }
                if (catalogueChanged || !string.Equals(cacheOptions, options, StringComparison.Ordinal))
                    LaunchpadAppCache.SaveAsync(catalogueChanged ? scanned : _allApps, options);
                if (!catalogueChanged) return;
                // While hidden, the root pages are rebuilt quietly if no query is pending, so the
                // next show needs no rebuild.
                if (!IsVisible && !_hiding)
                {
                    if (SearchBox.Text.Length == 0)
                    {
                        _filtered = RootItems();
                        _page = 0;
                        RebuildPages(deferNeighbors: true, queueIcons: true);
                    }
                    return;
                }
                if (show != _showVersion || !IsVisible || _hiding) return;
                // Refreshes the visible view only when the query is empty; an active search keeps
                // its results.
                if (SearchBox.Text.Trim().Length == 0) { _page = 0; RunSearch(animate: false); }
            }
            catch (Exception ex)
            {
                // Resetting the task lets the next call start a new scan.
                _scanTask = null;
                App.Log("启动台加载失败: " + ex.Message);
                if (IsVisible && show == _showVersion && _allApps.Count == 0)
                {
                    StatusText.Text = "应用加载失败，请重新打开启动台"; StatusText.Visibility = Visibility.Visible;
                }
            }
        }

        public bool IsHiding => _hiding;
        /// <summary>
        /// True while an outside-click dismissal is pending or just happened.
        /// </summary>
        public bool WasRecentlyDismissed => _outsideClick?.PendingOrRecentDismissal == true;

        // Common body of the two hide entry points. Returns the new _showVersion
        // which the caller latches for the optional close-fade callback.
        private int BeginHideTransition()
        {
            // Ends the visible session. The version bumps void pending searches, focus retries,
            // neighbour builds and the open animation. Slides stop, swipe state resets and a
            // captured mouse is released. Scale is reset to 1 so the next show starts from known
            // values.
            _hiding = true;
            _openingAnimationActive = false;
            _computerSearch?.Cancel();
            _catalogueRefresh.Stop();
            _neighborBuildTimer?.Stop();
            int show = ++_showVersion;
            _searchVersion++;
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
            StopSwipeRendering();
            SetSlideOptimization(false);
            LiveBackdropCaptureService.RemoveTarget(nameof(LauncherShell));
            ClearGlassService.SyncLiveExcludedWindows();
            if (PagesViewport.IsMouseCaptured) PagesViewport.ReleaseMouseCapture();
            return show;
        }

        public void HideLaunchpad() => HideLaunchpad("unspecified");

        /// <summary>
        /// Hides unless already hidden or hiding, or a snip is running. With animations off it
        /// hides immediately. Otherwise it fades over 140 ms, and the completion checks the
        /// version: a ShowLaunchpad during the fade bumps it and clears the fade, so the pending
        /// hide does nothing.
        /// </summary>
        internal void HideLaunchpad(string reason)
        {
            if (!IsVisible || _hiding || SnipDismissalGuard.IsSuppressed
                || (App.CurrentApp?.Snip.IsSnipping ?? false)) return;
            App.Log("启动台关闭: " + reason);
            int show = BeginHideTransition();
            if (!SystemParameters.ClientAreaAnimation)
            {
                Hide();
                _hiding = false;
                OnHiddenCleanup();
                return;
            }
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(140));
            fade.Completed += (_, _) =>
            {
                if (show != _showVersion) return;
                Hide();
                _hiding = false;
                OnHiddenCleanup();
            };
            Root.BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>
        /// Hides synchronously without a fade, also when a fade is already running. It restores
        /// full opacity and scale so the next show starts from normal values; the version bump
        /// turns any pending fade completion into a no-op.
        /// </summary>
        internal void DismissImmediately()
        {
            if ((!IsVisible && !_hiding) || SnipDismissalGuard.IsSuppressed
                || (App.CurrentApp?.Snip.IsSnipping ?? false)) return;
            BeginHideTransition();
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

        // Resets a pending search after hiding and trims cached pages and the
        // backdrop once the window has stayed closed for a while.
        private void OnHiddenCleanup()
        {
            try
            {
                // Pages built for a search are dropped now; at idle, if the window stays hidden,
                // the query is cleared and the root pages rebuilt, so the next show starts from
                // the root view.
                if (SearchBox.Text.Length > 0)
                {
                    _pageCache.Clear();
                    _mountedPage = -1;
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
                        RebuildPages(deferNeighbors: true, queueIcons: false);
                    });
                }
                // One timer is created lazily and restarted on each hide, so the 45 seconds count
                // from the latest hide.
                if (_idleTrimTimer == null)
                {
                    _idleTrimTimer = new DispatcherTimer(DispatcherPriority.ApplicationIdle, Dispatcher)
                    {
                        Interval = TimeSpan.FromSeconds(45)
                    };
                    _idleTrimTimer.Tick += (_, _) =>
                    {
                        _idleTrimTimer.Stop();
                        // On the tick, if still hidden, it drops page grids and the backdrop
                        // brush, trims the icon hot cache to 36 entries and trims the working set;
                        // the next show rebuilds them.
                        if (IsVisible || _hiding) return;
                        _pageCache.Clear();
                        PagesPanel.Children.Clear();
                        _mountedPage = -1;
                        LauncherShell.Background = null;
                        _backgroundDirty = true;
                        LaunchpadIconCache.TrimHotCache(36);
                        App.TrimWorkingSet(true);
                    };
                }
                _idleTrimTimer.Stop();
                _idleTrimTimer.Start();
            }
            catch { }
        }

        /// <summary>
        /// Reapplies the surface palette only when the signature of theme, opacity, material,
        /// stable ink, blur and glass parameters changes, unless forced. It also clears
        /// _hasLiveLuma, so the next ink update sets its colour without hysteresis.
        /// </summary>
        private void ApplyPaletteIfNeeded(bool force = false)
        {
            var glass = GlassParameters.Read(App.CurrentApp?.Settings ?? new AppSettings());
            string signature = $"{ThemeService.CurrentTheme.Id}|{ThemeService.IsDark}|{Math.Round(AppearanceService.GlobalOpacity, 3)}|{ClearGlassService.MaterialStyle}|{StableGlassInk.GetEnabled(LauncherShell)}|{GlassTuning.Blur}|{glass.RefractionPx:F1}|{glass.EdgeWidthPx:F1}|{glass.Dispersion:F2}|{glass.Shine:F2}|{glass.Shadow:F2}|{glass.TintHex}";
            if (!force && string.Equals(_appliedPaletteSig, signature, StringComparison.Ordinal)) return;
            _appliedPaletteSig = signature;
            _hasLiveLuma = false;
            DesktopSurfacePalette.Apply(this, null, null, null, null);
        }

        // Switches cell labels between dark and light ink based on the measured
        // backdrop brightness, with a little hysteresis.
        private void UpdateAdaptiveCellInk()
        {
            // Runs only with a brightness reading and without high contrast. The first reading
            // uses a plain 0.5 threshold. Later, light ink switches to dark above 0.54, and dark
            // ink switches to light below 0.46. With light ink, 0.52 keeps light and 0.55
            // switches; with dark ink, 0.48 keeps dark and 0.45 switches.
            if (SystemParameters.HighContrast || !ClearGlassService.TryGetMeanLuma(LauncherShell, out float luma)) return;
            bool darkInk = _hasLiveLuma
                ? luma > 0.54f || (!(luma < 0.46f) && _darkInk)
                : luma >= 0.5f;
            // An unchanged choice allocates no new brushes; the first reading after a palette
            // change always applies.
            if (_hasLiveLuma && darkInk == _darkInk) return;
            _hasLiveLuma = true;
            _darkInk = darkInk;
            var label = new SolidColorBrush(darkInk ? Color.FromRgb(15, 23, 42) : Colors.White);
            label.Freeze();
            var hover = new SolidColorBrush(darkInk
                ? Color.FromArgb(26, 15, 23, 42)
                : Color.FromArgb(34, 255, 255, 255));
            hover.Freeze();
            Resources["Launchpad.CellLabel"] = label;
            Resources["Launchpad.CellHover"] = hover;
            // Page dots took the label brush when they were created, so they are refilled with the
            // new one.
            foreach (var child in PageDots.Children)
                if (child is Button { Content: Ellipse dot }) dot.Fill = label;
        }

        /// <summary>
        /// Refreshes the panel brush and ink only while visible and idle. During hiding, opening or
        /// sliding it does nothing.
        /// </summary>
        internal void RefreshLiveBackground()
        {
            if (!IsVisible || _hiding || _openingAnimationActive || IsSlideAnimating) return;
            var brush = ClearGlassService.PanelBrush(LauncherShell);
            if (!ReferenceEquals(LauncherShell.Background, brush)) LauncherShell.Background = brush;
            UpdateAdaptiveCellInk();
        }

        /// <summary>
        /// Applies the backdrop. Geometry is recorded and the dirty flag cleared only when the
        /// shell is connected to a presentation source and laid out; otherwise the flag stays set
        /// and a later trigger retries. The brush is replaced only when a different instance comes
        /// back. The readability pass is deferred to ContextIdle and skipped during the open
        /// animation, which applies it when it settles.
        /// </summary>
        private void ApplyBackground()
        {
            if (IsVisible && PresentationSource.FromVisual(LauncherShell) != null
                && LauncherShell.ActualWidth >= 4)
            {
                _backgroundDirty = false;
                _lastBgLeft = Left;
                _lastBgTop = Top;
                _lastBgWidth = ActualWidth;
                _lastBgHeight = ActualHeight;
                ClearGlassService.SyncLiveExcludedWindows();
            }
            ApplyAcrylic();
            ApplyPaletteIfNeeded();
            if (_openFolder != null) ApplyFolderFace();
            var brush = ClearGlassService.PanelBrush(LauncherShell);
            if (!ReferenceEquals(LauncherShell.Background, brush)) LauncherShell.Background = brush;
            UpdateAdaptiveCellInk();
            if (!_openingAnimationActive && !StableGlassInk.GetEnabled(LauncherShell))
            {
                int show = _showVersion;
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
                {
                    if (show == _showVersion && IsVisible && !_hiding
                        && !StableGlassInk.GetEnabled(LauncherShell))
                        GlassReadability.Apply(LauncherShell, false);
                });
            }
        }

        private void UpdatePagingControls(int count)
        {
            // Shows the item count and the current and total pages; with zero pages only a zero
            // count. Dots are collapsed above nine pages.
            PageSummary.Text = count == 0 ? "0 项" : $"{_filtered.Count} 项 · {_page + 1}/{count} 页";
            PreviousPageButton.IsEnabled = _page > 0;
            NextPageButton.IsEnabled = count > 0 && _page < count - 1;
            PageDots.Visibility = count > 9 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OnPreviousPage(object sender, RoutedEventArgs e) => GoToPage(_page - 1);

        private void OnNextPage(object sender, RoutedEventArgs e) => GoToPage(_page + 1);

        private void OnLauncherClose(object sender, RoutedEventArgs e) => HideLaunchpad("close-button");

        private void OnShellPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A click in the shell while active confirms the window is settled, which enables
            // dismissal on deactivation.
            if (IsVisible && !_hiding && IsActive) _everSettledActive = true;
        }

        private void OnShellMouseEnter(object sender, MouseEventArgs e) => ShowChrome(true);

        private void OnShellMouseLeave(object sender, MouseEventArgs e) => ShowChrome(false);

        /// <summary>
        /// Fades the close and page arrow buttons to their resting opacities, or sets them
        /// immediately when animations are off.
        /// </summary>
        private void ShowChrome(bool shown)
        {
            bool animation = SystemParameters.ClientAreaAnimation;
            void Fade(UIElement element, double target)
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
            Fade(CloseButton, shown ? 0.62 : 0);
            Fade(PreviousPageButton, shown ? 0.55 : 0);
            Fade(NextPageButton, shown ? 0.55 : 0);
        }

        private void OnLauncherHeaderDrag(object sender, MouseButtonEventArgs e)
        {
            // Presses that start on a button or text box keep their normal behaviour. DragMove
            // throws if the button has already been released; that exception is ignored.
            if (e.ChangedButton != MouseButton.Left || InControl(e.OriginalSource)) return;
            try { DragMove(); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Hint and clear button follow the text even for programmatic changes. User edits bump the
        /// search version at once, so a running search stops applying results before the debounced
        /// RunSearch starts.
        /// </summary>
        private void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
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
            SearchBox.Focus();
        }

        /// <summary>
        /// Escape steps back one level: close the folder, else clear the query, else hide.
        /// IME-processed keys are ignored. Arrow, Home and End page only when the search box is
        /// focused and empty, so caret movement in a query is not taken over. Page Up and Page Down
        /// always page. Enter opens the top result; Ctrl+Enter reveals it in Explorer.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.ImeProcessed || _dragDropActive) return;
            if (e.Key == Key.Escape)
            {
                if (_openFolder != null) CloseFolder();
                else if (SearchBox.Text.Length > 0) SearchBox.Clear();
                else HideLaunchpad("escape");
                e.Handled = true;
                return;
            }
            if (IsVisible && !_hiding && IsActive) _everSettledActive = true;
            if (_openFolder != null) return;
            bool searchFocused = ReferenceEquals(Keyboard.FocusedElement, SearchBox);
            bool searchEmpty = SearchBox.Text.Length == 0;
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
            if (e.Key == Key.Enter && _filtered.Count > 0 && searchFocused)
            {
                bool reveal = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
                var first = _filtered[0];
                if (reveal)
                {
                    NativeMethodsShell.OpenFolderAndSelectItem(first.TargetPath);
                    HideLaunchpad();
                }
                else
                {
                    OpenItem(first);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Throttled to one page step per 200 ms. The event is marked handled even when throttled,
        /// so the wheel never scrolls anything underneath. Wheel down (negative delta) goes to the
        /// next page.
        /// </summary>
        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_openFolder != null) return;
            e.Handled = true;
            if ((DateTime.Now - _lastWheel).TotalMilliseconds < 200) return;
            _lastWheel = DateTime.Now;
            GoToPage(_page + (e.Delta < 0 ? 1 : -1));
        }

        /// <summary>
        /// Walks up the visual tree to check whether the source sits inside a button or text box.
        /// VisualTreeHelper.GetParent throws for non-visual elements such as text runs, which ends
        /// the walk with false.
        /// </summary>
        private static bool InControl(object source)
        {
            var current = source as DependencyObject;
            while (current != null)
            {
                if (current is ButtonBase or TextBox) return true;
                try { current = VisualTreeHelper.GetParent(current); }
                catch { break; }
            }
            return false;
        }

        // ---------------- 手指滑动 ----------------

        private void OnViewportPreviewDown(object sender, MouseButtonEventArgs e)
        {
            // Arms a possible swipe on a left press when more than one page exists and no folder
            // is open. A slide still running is finished and committed at once, so the new drag
            // starts from a settled page.
            _swiping = false;
            _swipeArmed = false;
            if (_openFolder != null || e.ChangedButton != MouseButton.Left) return;
            if (PageCount <= 1) return;
            if (_pageSpring.IsRunning)
            {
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
        /// Horizontal intent needs more than 10 DIPs sideways and 1.5 times the vertical movement:
        /// (12, 5) qualifies, (12, 9) does not.
        /// </summary>
        private static bool IsHorizontalIntent(Vector delta) =>
            Math.Abs(delta.X) > 10 && Math.Abs(delta.X) > Math.Abs(delta.Y) * 1.5;

        /// <summary>
        /// Uses UtcNow, matching the time recorded in OnCellMouseDown.
        /// </summary>
        private static bool IsLongPress(DateTime startedAt) =>
            (DateTime.UtcNow - startedAt).TotalMilliseconds > 220;

        /// <summary>
        /// The first move with horizontal intent turns an armed press into a swipe: it captures the
        /// mouse, enters slide mode and hooks per-frame rendering. Velocity is smoothed as 55% old
        /// and 45% new, in DIPs per second. From dx 40 at 1000 ms to dx 60 at 1016 ms the instant
        /// value is 1250; with 1000 before, that gives 1112.5.
        /// </summary>
        private void OnViewportPreviewMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (!_swiping)
            {
                if (!_swipeArmed) return;
                if (!IsHorizontalIntent(e.GetPosition(PagesViewport) - _swipeDownPoint)) return;
                _pageSpring.Stop();
                _pendingPage = -1;
                _swipeOffset = 0;
                _swipeArmed = false;
                PagesViewport.CaptureMouse();
                _swiping = true;
                SetSlideOptimization(true);
                StartSwipeRendering();
            }
            var position = e.GetPosition(PagesViewport);
            double dx = position.X - _swipeDownPoint.X;
            int stamp = e.Timestamp;
            if (_swipeLastStamp != 0 && stamp > _swipeLastStamp)
            {
                double instant = (dx - _swipeLastX) / (stamp - _swipeLastStamp) * 1000;
                _swipeVelocity = _swipeVelocity * 0.55 + instant * 0.45;
            }
            _swipeLastX = dx;
            _swipeLastStamp = stamp;
            // LaunchpadPagingMath receives the page and count so it can shape the offset near the
            // first and last page. The new offset is drawn on the next rendered frame.
            _swipeOffset = LaunchpadPagingMath.DragOffset(dx, _page, Math.Max(1, PageCount), _viewW);
            _swipeRenderDirty = true;
            e.Handled = true;
        }

        /// <summary>
        /// On release, LaunchpadPagingMath picks a page step from distance and velocity. A step of
        /// 0 springs back without changing the page. Otherwise the strip slides to the target
        /// carrying the release velocity.
        /// </summary>
        private void OnViewportPreviewUp(object sender, MouseButtonEventArgs e)
        {
            if (!_swiping)
            {
                _swipeArmed = false;
                return;
            }
            _swiping = false;
            _swipeArmed = false;
            StopSwipeRendering();
            if (PagesViewport.IsMouseCaptured) PagesViewport.ReleaseMouseCapture();
            int pages = Math.Max(1, PageCount);
            int delta = LaunchpadPagingMath.PageDelta(_swipeOffset, _swipeVelocity, _page, pages, _viewW);
            int target = Math.Clamp(_page + delta, 0, pages - 1);
            SettleSwipe(LaunchpadPagingMath.TargetOffset(delta, _viewW), delta == 0 ? -1 : target, _swipeVelocity);
            e.Handled = true;
        }

        /// <summary>
        /// If the viewport loses capture unexpectedly during a swipe, the strip springs back to the
        /// current page. A normal release clears _swiping before releasing capture, so this returns
        /// early then.
        /// </summary>
        private void OnViewportLostCapture(object sender, MouseEventArgs e)
        {
            if (!_swiping) return;
            if (!ReferenceEquals(e.OriginalSource, PagesViewport)) return;
            _swiping = false;
            _swipeArmed = false;
            StopSwipeRendering();
            SettleSwipe(0, -1);
        }

        /// <summary>
        /// Remembers whether the press hit the bare backdrop itself and not a child.
        /// </summary>
        private void OnRootMouseDown(object sender, MouseButtonEventArgs e)
        {
            _rootMouseDown = ReferenceEquals(e.OriginalSource, Root);
        }

        /// <summary>
        /// Hides only when both press and release hit the backdrop, so a drag that starts on a cell
        /// and ends on the backdrop does not close it.
        /// </summary>
        private void OnRootMouseUp(object sender, MouseButtonEventArgs e)
        {
            bool wasDown = _rootMouseDown;
            _rootMouseDown = false;
            if (wasDown && ReferenceEquals(e.OriginalSource, Root) && !_dragDropActive && _openFolder == null)
                HideLaunchpad("root-backdrop");
        }

        // ---------------- 打开项目 ----------------

        private void OnAppClick(object sender, RoutedEventArgs e)
        {
            // Clicks during drag and drop are ignored.
            e.Handled = true;
            if (_dragDropActive) return;
            if (((FrameworkElement)sender).DataContext is AppItem app) OpenItem(app);
        }

        /// <summary>
        /// Folders open in place without hiding. File results open with the shell, or are revealed
        /// in Explorer with Ctrl held, and apps launch through LauncherService; both of these then
        /// hide the launcher.
        /// </summary>
        private void OpenItem(AppItem app)
        {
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

        /// <summary>
        /// Folders cannot go to the dock; the dock may be absent, in which case nothing happens.
        /// </summary>
        private void OnAddToDock(object sender, RoutedEventArgs e)
        {
            if (((FrameworkElement)sender).DataContext is AppItem app && app is not LaunchpadFolderItem)
                App.CurrentApp!.Dock?.AddFromApp(app);
        }

        /// <summary>
        /// Adds the item's id to the hidden set, saves settings and reruns the current query, which
        /// drops the item from view.
        /// </summary>
        private void OnHideApp(object sender, RoutedEventArgs e)
        {
            if (((FrameworkElement)sender).DataContext is not AppItem app) return;
            _layoutGeneration++;
            App.CurrentApp!.Settings.LaunchpadHiddenIds.Add(IdOf(app));
            App.CurrentApp.SaveSettings();
            RunSearch();
        }

        // ---------------- 文件夹 ----------------

        private void ApplyFolderFace()
        {
            // High contrast uses the system window colour; otherwise a translucent dark or light
            // surface that follows the theme.
            var surface = new SolidColorBrush(SystemParameters.HighContrast
                ? SystemColors.WindowColor
                : ThemeService.IsDark
                    ? Color.FromArgb(176, 27, 34, 45)
                    : Color.FromArgb(150, 225, 232, 242));
            surface.Freeze();
            Resources["Desktop.FolderSurface"] = surface;
        }

        /// <summary>
        /// The main content becomes Hidden rather than Collapsed, so its layout, and with it the
        /// page strip, is kept while the folder overlay shows.
        /// </summary>
        internal static void SetFolderVisibility(FrameworkElement main, FrameworkElement overlay, bool expanded)
        {
            main.Visibility = expanded ? Visibility.Hidden : Visibility.Visible;
            main.IsHitTestVisible = !expanded;
            overlay.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Sizes the folder grid from the child count and available width. Before the scroll viewer
        /// is measured, the window width minus 124 is used.
        /// </summary>
        private void UpdateFolderGrid()
        {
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

        /// <summary>
        /// Stops focus retries so they do not pull focus back to the search box; focus goes to the
        /// folder name box for renaming. All children's icons are queued, not only the first nine.
        /// </summary>
        private void OpenFolder(LaunchpadFolderItem folder)
        {
            _fixFocusRetry?.Stop();
            _openFolder = folder;
            FolderName.Text = folder.Name;
            FolderItems.ItemsSource = folder.Children;
            UpdateFolderGrid();
            SetFolderVisibility(MainContent, FolderOverlay, true);
            ApplyFolderFace();
            FolderPanel.BeginAnimation(OpacityProperty, null);
            FolderPanel.Opacity = 1;
            FolderOverlay.Visibility = Visibility.Visible;
            if (SystemParameters.ClientAreaAnimation)
                FolderPanel.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1,
                    TimeSpan.FromMilliseconds(140)));
            foreach (var child in folder.Children)
                StaIconLoader.Queue(child);
            FolderName.Focus();
            FolderName.CaretIndex = FolderName.Text.Length;
        }

        private void CloseFolder()
        {
            // Already closed and restored, so there is nothing to do.
            if (_openFolder == null && FolderOverlay.Visibility == Visibility.Collapsed
                && MainContent.Visibility == Visibility.Visible) return;
            // A rename typed but not yet committed is saved before the folder reference is
            // dropped.
            if (_openFolder != null) CommitFolderName();
            _openFolder = null;
            FolderOverlay.Visibility = Visibility.Collapsed;
            FolderPanel.BeginAnimation(OpacityProperty, null);
            FolderPanel.Opacity = 1;
            SetFolderVisibility(MainContent, FolderOverlay, false);
        }

        private void OnCloseFolder(object sender, RoutedEventArgs e)
        {
            CloseFolder();
            e.Handled = true;
        }

        private void OnFolderBackdrop(object sender, MouseButtonEventArgs e)
        {
            // Only a click on the overlay backdrop itself closes the folder; clicks on its content
            // pass through here as handled.
            if (ReferenceEquals(e.OriginalSource, FolderOverlay)) CloseFolder();
            e.Handled = true;
        }

        private void OnFolderPanelMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so normally registered root handlers, such as backdrop-click hiding,
            // ignore releases inside the folder panel.
            e.Handled = true;
        }

        private void OnFolderPanelDragOver(object sender, DragEventArgs e)
        {
            // Drops onto the open folder panel are refused; grouping happens only on the root
            // view.
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private void OnFolderPanelDrop(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        private void OnFolderNameLostFocus(object sender, RoutedEventArgs e) => CommitFolderName();

        private void OnFolderNameKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            CommitFolderName();
            FolderItems.Focus();
            e.Handled = true;
        }

        /// <summary>
        /// Saves a new folder name. Blank or unchanged names are ignored. Both the stored folder
        /// and the displayed item are renamed, then the root pages are rebuilt with the new name.
        /// </summary>
        private void CommitFolderName()
        {
            if (_openFolder == null) return;
            string name = FolderName.Text.Trim();
            if (name.Length == 0 || name == _openFolder.Folder.Name) return;
            _openFolder.Folder.Name = name;
            _openFolder.Name = name;
            SaveLayout();
            _filtered = RootItems();
            RebuildPages();
        }

        /// <summary>
        /// Bumps the generation even when saving fails, so the view follows the in-memory layout;
        /// the failure is reported in a dialog.
        /// </summary>
        private void SaveLayout()
        {
            _layoutGeneration++;
            if (!_store.Save(_layout))
                MessageBox.Show(this, "分组布局未能保存。原布局文件已保留，请检查日志和文件权限。", "FenriNor",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// The folder comes from the clicked menu's data context, or from the open folder when
        /// opened from inside it.
        /// </summary>
        private void OnDissolveFolder(object sender, RoutedEventArgs e)
        {
            var folder = ((FrameworkElement)sender).DataContext as LaunchpadFolderItem ?? _openFolder;
            if (folder == null) return;
            CloseFolder();
            _layout.Dissolve(folder.Folder.Id);
            SaveLayout();
            RunSearch();
        }

        private void OnMoveToRoot(object sender, RoutedEventArgs e)
        {
            if (((FrameworkElement)sender).DataContext is not AppItem app) return;
            _layout.MoveToRoot(IdOf(app));
            CloseFolder();
            SaveLayout();
            RunSearch();
        }

        // ---------------- 添加到启动台 ----------------

        private void OnBrowseApplication(object sender, RoutedEventArgs e)
        {
            // Stops the focus retries so they do not pull focus while the modal dialog is open.
            // The chosen file is pinned only if the search policy accepts it as executable.
            _fixFocusRetry?.Stop();
            var dialog = new OpenFileDialog
            {
                Title = "选择要添加到启动台的应用",
                CheckFileExists = true,
                Multiselect = false,
                Filter = "应用与快捷方式|*.exe;*.lnk;*.appref-ms"
            };
            if (dialog.ShowDialog(this) == true && ApplicationSearchPolicy.IsExecutable(dialog.FileName))
                PinToLaunchpad(new AppItem
                {
                    Name = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName),
                    TargetPath = dialog.FileName,
                    IconFallbackPath = dialog.FileName,
                    Source = "手动添加"
                });
        }

        /// <summary>
        /// True when the item is not hidden and its id appears among scanned or pinned apps.
        /// </summary>
        private bool InLaunchpad(AppItem app) =>
            !IsHidden(app) && LaunchpadApps().Any(item =>
                string.Equals(IdOf(item), IdOf(app), StringComparison.OrdinalIgnoreCase));

        private void OnPinToLaunchpad(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && item.DataContext is AppItem app)
                PinToLaunchpad(app);
        }

        private void PinToLaunchpad(AppItem app)
        {
            // Folders, items without a target and items already shown are ignored.
            if (app is LaunchpadFolderItem || string.IsNullOrWhiteSpace(app.TargetPath) || InLaunchpad(app)) return;
            var pinned = LaunchpadPinnedApp.FromItem(app);
            // Copies taken before any change, so a failed save can restore the layout exactly.
            var previousPinned = _layout.PinnedApps.ToList();
            var previousOrder = _layout.RootOrder.ToList();
            if (!_layout.PinnedApps.Any(item =>
                    string.Equals(IdOf(item.ToItem()), IdOf(app), StringComparison.OrdinalIgnoreCase)))
                _layout.PinnedApps.Add(pinned);
            if (!_layout.RootOrder.Contains(IdOf(app), StringComparer.OrdinalIgnoreCase))
                _layout.RootOrder.Add(IdOf(app));
            if (!_store.Save(_layout))
            {
                _layout.PinnedApps = previousPinned;
                _layout.RootOrder = previousOrder;
                MessageBox.Show(this, "添加失败，原启动台布局已保留。请检查文件权限。", "FenriNor",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Pinning also unhides the item, so an app that was hidden before shows up again.
            App.CurrentApp!.Settings.LaunchpadHiddenIds.RemoveWhere(id =>
                string.Equals(id, IdOf(app), StringComparison.OrdinalIgnoreCase));
            App.CurrentApp.SaveSettings();
            _layoutGeneration++;
            SearchCoverage.Text = "已添加到启动台；清空搜索即可查看，重启后保留";
            // During a search the results stay as they are; the root view is rebuilt only when the
            // query is empty.
            if (SearchBox.Text.Trim().Length == 0)
            {
                _filtered = RootItems();
                RebuildPages();
                UpdateStatus();
            }
        }

        // ---------------- 右键菜单 ----------------

        private void OnFolderContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Gives the folder's menu the folder as data context, which OnDissolveFolder reads.
            if (sender is Button button && button.ContextMenu != null
                && button.DataContext is LaunchpadFolderItem folder)
                button.ContextMenu.DataContext = folder;
        }

        private void OnAppContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // File results get one reused menu, rebuilt on each opening: pin and dock entries only
            // for executable files, then open, locate and copy path. Apps use the shared menu from
            // resources, whose tagged items are updated in place for this app.
            if (sender is not Button button || button.DataContext is not AppItem app) return;

            if (app is FileSearchResultItem fileItem)
            {
                var menu = _fileResultMenu ??= new ContextMenu();
                menu.Items.Clear();
                menu.DataContext = app;
                button.ContextMenu = menu;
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
                    dock.Click += (_, _) => App.CurrentApp!.Dock?.AddFromApp(fileItem);
                    menu.Items.Add(dock);
                }
                var open = new MenuItem { Header = "打开" };
                open.Click += (_, _) =>
                {
                    NativeMethodsShell.ShellOpenFile(fileItem.TargetPath);
                    HideLaunchpad();
                };
                menu.Items.Add(open);
                var locate = new MenuItem { Header = "在资源管理器中定位" };
                locate.Click += (_, _) =>
                {
                    NativeMethodsShell.OpenFolderAndSelectItem(fileItem.TargetPath);
                    HideLaunchpad();
                };
                menu.Items.Add(locate);
                menu.Items.Add(new Separator());
                var copyPath = new MenuItem { Header = "复制完整路径" };
                copyPath.Click += (_, _) =>
                {
                    // Clipboard access can fail while another process holds it; the error is
                    // ignored.
                    try { Clipboard.SetText(fileItem.TargetPath); }
                    catch { }
                };
                menu.Items.Add(copyPath);
                return;
            }

            var shared = (ContextMenu)Resources["SharedAppContextMenu"];
            if (!ReferenceEquals(button.ContextMenu, shared)) button.ContextMenu = shared;
            shared.DataContext = app;

            var dockItem = shared.Items.OfType<MenuItem>().FirstOrDefault(m => Equals(m.Tag, "dock"));
            if (dockItem != null)
            {
                dockItem.Header = "固定到 Dock 栏";
                dockItem.DataContext = app;
            }
            var pinItem = shared.Items.OfType<MenuItem>().FirstOrDefault(m => Equals(m.Tag, "pin"));
            if (pinItem != null)
            {
                pinItem.Header = InLaunchpad(app) ? "已在启动台中" : "添加到启动台";
                pinItem.IsEnabled = !InLaunchpad(app);
                pinItem.DataContext = app;
            }
            var foldersItem = shared.Items.OfType<MenuItem>().FirstOrDefault(m => Equals(m.Tag, "folders"));
            if (foldersItem == null) return;

            foldersItem.Items.Clear();
            // Moving into folders is offered only on the root view, with an empty query.
            foldersItem.IsEnabled = SearchBox.Text.Length == 0;
            var newFolder = new MenuItem { Header = "新建文件夹" };
            newFolder.Click += (_, _) =>
            {
                var created = new LaunchpadFolder();
                _layout.Folders.Add(created);
                _layout.MoveToFolder(IdOf(app), created.Id);
                CloseFolder();
                SaveLayout();
                RunSearch();
            };
            foldersItem.Items.Add(newFolder);
            foreach (var folder in _layout.Folders)
            {
                var target = new MenuItem { Header = folder.Name };
                // Each menu entry captures its own folder, so every choice targets the folder it
                // shows.
                target.Click += (_, _) =>
                {
                    _layout.MoveToFolder(IdOf(app), folder.Id);
                    CloseFolder();
                    SaveLayout();
                    RunSearch();
                };
                foldersItem.Items.Add(target);
            }
        }

        // ---------------- 拖放分组 ----------------

        private void OnCellMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Start point and time for telling swipe, drag and click apart in OnCellMouseMove.
            _cellDown = e.GetPosition(this);
            _cellDownAt = DateTime.UtcNow;
        }

        private void OnCellMouseMove(object sender, MouseEventArgs e)
        {
            // A quick, mostly horizontal stroke on a multi-page view is left to swiping; a long
            // press allows dragging in any direction. File results drag out as a file drop to
            // other programs once past the system drag distance and only if the path exists. Apps
            // drag internally for grouping, only with an empty query. DoDragDrop blocks until the
            // drop ends, and the flags are cleared in finally.
            if (_swiping || _dragDropActive || e.LeftButton != MouseButtonState.Pressed) return;
            var delta = e.GetPosition(this) - _cellDown;
            // A quick horizontal stroke belongs to page swiping, not to dragging.
            if (PageCount > 1 && Math.Abs(delta.X) > Math.Abs(delta.Y) && !IsLongPress(_cellDownAt)) return;

            if (((FrameworkElement)sender).DataContext is FileSearchResultItem file)
            {
                var moved = e.GetPosition(this) - _cellDown;
                if ((Math.Abs(moved.X) >= SystemParameters.MinimumHorizontalDragDistance
                     || Math.Abs(moved.Y) >= SystemParameters.MinimumVerticalDragDistance)
                    && (File.Exists(file.TargetPath) || Directory.Exists(file.TargetPath)))
                {
                    _dragDropActive = true;
                    try
                    {
                        var data = new DataObject(DataFormats.FileDrop, new[] { file.TargetPath });
                        using (FileDragMonitor.BeginInternalFileDrag())
                            DragDrop.DoDragDrop((DependencyObject)sender, data,
                                DragDropEffects.Copy | DragDropEffects.Link);
                    }
                    catch { }
                    finally { _dragDropActive = false; }
                    e.Handled = true;
                    return;
                }
            }

            if (SearchBox.Text.Length > 0) return;
            if (((FrameworkElement)sender).DataContext is not AppItem app || app is LaunchpadFolderItem) return;
            var distance = e.GetPosition(this) - _cellDown;
            if (Math.Abs(distance.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(distance.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            _dragId = IdOf(app);
            _dragDropActive = true;
            try
            {
                DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(DragFormat, _dragId), DragDropEffects.Move);
            }
            finally
            {
                _dragId = null;
                _dragDropActive = false;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Accepts only this window's private format whose payload equals the id being dragged now.
        /// </summary>
        private bool ValidDrag(DragEventArgs e) =>
            _dragId != null && e.Data.GetDataPresent(DragFormat)
            && string.Equals(e.Data.GetData(DragFormat) as string, _dragId, StringComparison.Ordinal);

        /// <summary>
        /// Allows a move onto any other cell on the root view, and refuses it onto the dragged item
        /// itself or while a folder is open.
        /// </summary>
        private void OnCellDragOver(object sender, DragEventArgs e)
        {
            e.Effects = ValidDrag(e) && _openFolder == null
                        && ((FrameworkElement)sender).DataContext is AppItem target
                        && IdOf(target) != _dragId
                ? DragDropEffects.Move
                : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Dropping onto a folder moves the item into it. Dropping onto an app creates a new folder
        /// in the target's slot holding both. With order [A, B, C, D], dropping D on B gives [A,
        /// folder, C]. With [A, B, C], dropping A on C finds index 2, leaves [B], and the clamp
        /// places the folder after it: [B, folder].
        /// </summary>
        private void OnCellDrop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            if (!ValidDrag(e) || _openFolder != null
                || ((FrameworkElement)sender).DataContext is not AppItem target
                || IdOf(target) == _dragId) return;

            var order = RootItems().Select(IdOf).ToList();
            if (target is LaunchpadFolderItem folder)
            {
                _layout.MoveToFolder(_dragId, folder.Folder.Id);
            }
            else
            {
                var created = new LaunchpadFolder();
                _layout.Folders.Add(created);
                int index = order.IndexOf(IdOf(target));
                order.Remove(_dragId);
                order.Remove(IdOf(target));
                order.Insert(Math.Clamp(index, 0, order.Count), "folder:" + created.Id);
                _layout.RootOrder = order;
                _layout.MoveToFolder(IdOf(target), created.Id);
                _layout.MoveToFolder(_dragId, created.Id);
            }
            SaveLayout();
            RunSearch();
        }

        private void OnRootDragOver(object sender, DragEventArgs e)
        {
            e.Effects = ValidDrag(e) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Dropping on the backdrop moves the dragged item out of its folder to the root, then
        /// saves and refreshes the view.
        /// </summary>
        private void OnRootDrop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            if (!ValidDrag(e)) return;
            _layout.MoveToRoot(_dragId);
            CloseFolder();
            SaveLayout();
            RunSearch();
        }
    }
}
