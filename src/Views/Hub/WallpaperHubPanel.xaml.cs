/*
 * Hosts two wallpaper sub-views, static and dynamic, behind one tab bar and swaps them in a single
 * content host. Each sub-panel is built by an injected factory on first use and then cached, and
 * the hub subscribes to its event at that point. Selecting a mode updates the tab tags, shows the
 * matching panel, refreshes it, and then redraws the status pill. The pill and its click target
 * depend on the wallpaper service's playback state, so the hub shows the same state whichever tab
 * is open. Dispose unhooks and disposes whichever panels were created, and it turns later calls
 * into no-ops.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SydaFen.Services.Wallpaper;
using SydaFen.WallpaperRuntime;

namespace SydaFen.Views.Hub
{
    /// <summary>
    /// 壁纸中心（顶层 Tab）。合并"静态壁纸"+"动态壁纸"，
    /// 在面板内部用一组 segmented control 切换两个子视图。
    /// </summary>
    public partial class WallpaperHubPanel : UserControl, IDisposable
    {
        /// <summary>
        /// Each factory is called at most once, from its Ensure method, and the result is cached in
        /// the matching field below.
        /// </summary>
        private readonly Func<StaticWallpaperPanel> _staticFactory;
        private readonly Func<LivelyWallpaperPanel> _dynamicFactory;
        private readonly WallpaperService? _wallpaperService;
        private StaticWallpaperPanel? _staticPanel;
        private LivelyWallpaperPanel? _dynamicPanel;
        private bool _disposed;
        /// <summary>
        /// Holds only "static" or "dynamic", because SelectMode normalises every input to one of
        /// these.
        /// </summary>
        private string _activeMode = "static";

        public WallpaperHubPanel()
            : this(() => new StaticWallpaperPanel(), () => new LivelyWallpaperPanel(), App.CurrentApp?.Wallpaper)
        {
        }

        // 测试可注入：让单测不加载真面板，只验证 Tab 切换逻辑。
        internal WallpaperHubPanel(
            Func<StaticWallpaperPanel> staticFactory,
            Func<LivelyWallpaperPanel> dynamicFactory,
            WallpaperService? wallpaperService = null)
        {
            _staticFactory = staticFactory;
            _dynamicFactory = dynamicFactory;
            _wallpaperService = wallpaperService;
            InitializeComponent();
            // Because of this call, the static panel is created during construction, while the
            // dynamic panel is deferred until it is first selected.
            SelectMode("static");
        }

        internal string ActiveMode => _activeMode;

        /// <summary>
        /// Reading either property creates and subscribes its panel if it does not exist yet.
        /// </summary>
        internal StaticWallpaperPanel StaticPanel => EnsureStaticPanel();
        internal LivelyWallpaperPanel DynamicPanel => EnsureDynamicPanel();

        internal void SelectMode(string mode)
        {
            if (_disposed) return;
            // Any other string, including null, selects static. For example, "Dynamic" selects
            // dynamic, and "live" selects static.
            bool isDynamic = string.Equals(mode, "dynamic", StringComparison.OrdinalIgnoreCase);
            _activeMode = isDynamic ? "dynamic" : "static";

            StaticTabBtn.Tag = isDynamic ? null : "active";
            DynamicTabBtn.Tag = isDynamic ? "active" : null;

            if (isDynamic)
            {
                var panel = EnsureDynamicPanel();
                // The content is reassigned only when it differs, so reselecting the current tab
                // does not swap the panel out and back in.
                if (!ReferenceEquals(SubContentHost.Content, panel))
                    SubContentHost.Content = panel;
                // The panel is refreshed on every selection, even when it was already showing.
                panel.RefreshState();
            }
            else
            {
                var panel = EnsureStaticPanel();
                if (!ReferenceEquals(SubContentHost.Content, panel))
                    SubContentHost.Content = panel;
                panel.RefreshState();
            }

            UpdateModeStatusPill();
        }

        public void RefreshState()
        {
            if (_disposed) return;
            // Only the visible panel is refreshed here; the hidden one catches up when SelectMode
            // shows it again.
            if (_activeMode == "dynamic") _dynamicPanel?.RefreshState();
            else _staticPanel?.RefreshState();
            UpdateModeStatusPill();
        }

        internal void ApplyTheme()
        {
            if (_disposed) return;
            // Panels that have not been created yet are skipped; a panel built later is not themed
            // by this method.
            _staticPanel?.ApplyTheme();
            _dynamicPanel?.ApplyTheme();
            UpdateModeStatusPill();
        }

        private StaticWallpaperPanel EnsureStaticPanel()
        {
            if (_staticPanel != null) return _staticPanel;
            _staticPanel = _staticFactory();
            // This subscription is removed in Dispose before the panel itself is disposed.
            _staticPanel.WallpaperApplied += OnStaticWallpaperApplied;
            return _staticPanel;
        }

        private LivelyWallpaperPanel EnsureDynamicPanel()
        {
            if (_dynamicPanel != null) return _dynamicPanel;
            _dynamicPanel = _dynamicFactory();
            _dynamicPanel.PlaybackStateChanged += OnDynamicPlaybackChanged;
            return _dynamicPanel;
        }

        /// <summary>
        /// The dynamic panel is refreshed even when it is hidden, because applying a static image
        /// can change the playback state it shows.
        /// </summary>
        private void OnStaticWallpaperApplied()
        {
            // 静态壁纸被手动换图：刷新动态子面板和顶部状态栏的 UI。
            _dynamicPanel?.RefreshState();
            UpdateModeStatusPill();
        }

        private void OnDynamicPlaybackChanged(WallpaperReply _)
        {
            UpdateModeStatusPill();
        }

        private void UpdateModeStatusPill()
        {
            // 顶部状态栏跟随 _wallpaperService.Status 实时刷新：
            //   Playing → 绿点「动态壁纸播放中 · 点击查看」
            //   Paused  → 橙点「动态壁纸已暂停 · 点击查看」
            //   其余    → 蓝点「当前桌面：静态壁纸」
            var state = _wallpaperService?.Status.State ?? WallpaperState.Idle;
            // With no service, the state defaults to Idle and the pill falls to the static branch
            // below.
            if (state == WallpaperState.Playing)
            {
                // A new brush is allocated on every update, not cached.
                ModeStatusDot.Fill = new SolidColorBrush(Color.FromRgb(52, 211, 153));
                ModeStatusText.Text = "动态壁纸播放中 · 点击查看";
            }
            else if (state == WallpaperState.Paused)
            {
                ModeStatusDot.Fill = new SolidColorBrush(Color.FromRgb(251, 191, 36));
                ModeStatusText.Text = "动态壁纸已暂停 · 点击查看";
            }
            else
            {
                ModeStatusDot.Fill = new SolidColorBrush(Color.FromRgb(56, 189, 248));
                ModeStatusText.Text = "当前桌面：静态壁纸";
            }
        }

        // 静态 Tab 单击
        private void OnStaticTabClick(object sender, RoutedEventArgs e)
        {
            SelectMode("static");
        }

        private void OnDynamicTabClick(object sender, RoutedEventArgs e)
        {
            SelectMode("dynamic");
        }

        // 顶部状态栏被点击 → 按 Playing/Paused 状态跳转
        //   Playing → SelectMode("dynamic")
        //   Paused  → SelectMode("dynamic")
        //   其他    → SelectMode("static")
        private void OnModePillClick(object sender, RoutedEventArgs e)
        {
            var state = _wallpaperService?.Status.State ?? WallpaperState.Idle;
            // Both Playing and Paused lead to the dynamic tab; Idle and any other state lead to
            // static.
            bool isDynamic = state == WallpaperState.Playing || state == WallpaperState.Paused;
            SelectMode(isDynamic ? "dynamic" : "static");
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls harmless, and it makes SelectMode,
            // RefreshState and ApplyTheme return early afterwards.
            if (_disposed) return;
            _disposed = true;
            if (_staticPanel != null)
            {
                _staticPanel.WallpaperApplied -= OnStaticWallpaperApplied;
                // The handler is detached first so that the disposed panel cannot call back into
                // the hub.
                _staticPanel.Dispose();
                _staticPanel = null;
            }
            if (_dynamicPanel != null)
            {
                _dynamicPanel.PlaybackStateChanged -= OnDynamicPlaybackChanged;
                _dynamicPanel.Dispose();
                _dynamicPanel = null;
            }
        }
    }
}
