/*
 * Runs the utility workbench, a resizable window with a sidebar of navigation buttons and one
 * ContentHost that shows a single lazily built panel at a time. Sidebar clicks, key presses and
 * route strings all pass through NavigateWorkbench or a Show method. Each of those calls
 * SelectWorkbenchNavigation to record the route, mark the active button and set the titles, then
 * calls SetContentHost to swap the panel in. A few routes hide the workbench and open a separate
 * child window, and a ChildWindowNavigation brings the workbench back when that child goes away.
 * Panels stay cached in fields until the hidden window's idle timer releases them; theme, glass
 * and backdrop-luminance events repaint the shell and the cached panels. Pressing and holding a
 * sidebar button starts a drag that reorders the buttons and saves their route order to settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Win32;
using SydaFen.Views.Schedule;

namespace SydaFen.Views.Hub;

public partial class UtilityHubWindow : Window
{
    /// <summary>
    /// Route history for the back chrome. SelectWorkbenchNavigation calls Navigate on every
    /// selection, Back returns the parent route or null at the root, and CanGoBack decides what the
    /// back and close buttons show.
    /// </summary>
    private readonly WorkbenchNavigationState _navigation = new();
    /// <summary>
    /// Debounces the appearance save. The blur setters start it only when it is not already
    /// running, so a burst of slider changes produces one save 250 ms after the first change. The
    /// Closed handler flushes a save that is still pending.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _appearanceSave = new()
    {
        Interval = TimeSpan.FromMilliseconds(250)
    };
    /// <summary>
    /// One shared ease for all content transitions; it is frozen so every animation can reuse the
    /// same instance.
    /// </summary>
    private static readonly CubicEase ContentTransitionEase = CreateContentTransitionEase();
    /// <summary>
    /// The reorderable workbench buttons, filled once in InitializeWorkbench. AllNavigation appends
    /// the four tool tabs for selection clearing and density updates.
    /// </summary>
    private readonly List<Button> _workbenchNavigation = new();
    /// <summary>
    /// Lets InitializeWorkbench run only once, even though both the constructor and ShowHub call
    /// it.
    /// </summary>
    private bool _workbenchInitialized;
    /// <summary>
    /// Set when the window closes. Deferred dispatcher callbacks and the child's showParent
    /// callback check it so they never touch a closed window.
    /// </summary>
    private bool _workbenchClosed;
    /// <summary>
    /// The single live link to a child window; CancelChildNavigation disposes it and the showParent
    /// callback clears it.
    /// </summary>
    private ChildWindowNavigation? _childNavigation;
    private SchedulePanel? _schedulePanel;
    /// <summary>
    /// One button serves as both "go back" and "close", so its tooltip and accessible name follow
    /// CanGoBack, and the back button only appears when there is a parent route.
    /// </summary>
    private void UpdateBackChrome()
    {
        BackButton.Visibility = _navigation.CanGoBack ? Visibility.Visible : Visibility.Collapsed;
        CloseBtn.ToolTip = _navigation.CanGoBack ? "退出当前功能，返回上一级 (Esc)" : "关闭工作台 (Esc)";
        System.Windows.Automation.AutomationProperties.SetName(CloseBtn,
            _navigation.CanGoBack ? "退出当前功能，返回上一级" : "关闭工作台");
    }

    /// <summary>
    /// Maps a sidebar button to the route id used by NavigateWorkbench and stored in the saved
    /// sidebar order. Any name not listed, such as TabHome, falls to "home". Every button in
    /// NavTabList needs a distinct route, because ApplySavedNavigationOrder builds a dictionary
    /// keyed on it.
    /// </summary>
    private static string RouteFor(Button button) => button.Name switch
    {
        nameof(TabSchedule) => "shixu",
        nameof(TabFocus) => "focus",
        nameof(TabSearch) => "search",
        nameof(TabCleaner) => "cleaner",
        nameof(TabSystem) => "system",
        nameof(TabClipboard) => "clipboard",
        nameof(TabIsland) => "island",
        nameof(TabWallpaper) => "wallpaper",
        nameof(TabStageManager) => "stagemanager",
        nameof(TabAccount) => "account",
        nameof(TabSettings) => "settings",
        _ => "home"
    };

    /// <summary>
    /// Esc, Alt+Left, the back button and the close button all arrive here. At the root route the
    /// window is only hidden, not closed, so its cached panels live on until idle hibernation.
    /// Otherwise it navigates to the parent route and refreshes the back chrome.
    /// </summary>
    private void GoBackOrHide()
    {
        var parent = _navigation.Back();
        if (parent is null)
        {
            Hide();
            return;
        }
        NavigateWorkbench(parent);
        UpdateBackChrome();
    }

    private void OnBackClick(object? sender, RoutedEventArgs e)
    {
        GoBackOrHide();
    }

    internal void CancelChildNavigation()
    {
        _childNavigation?.Dispose();
        _childNavigation = null;
    }

    /// <summary>
    /// Swaps the workbench for a child window. It first drops any earlier child link and resets the
    /// workbench to home, so that is the page shown when it returns. Then it hides itself and runs
    /// the show action. The newest visible window whose type name equals type becomes the child. If
    /// there is none, the workbench reappears at once. If show throws, the workbench is shown again
    /// before the exception is rethrown.
    /// </summary>
    private void OpenChild(string type, Action show)
    {
        CancelChildNavigation();
        // Auto-hide stays suppressed for the whole handover; the scope's decrement is posted to
        // the dispatcher, so it lands after the work queued by Hide and show.
        using var _ = SuppressAutoHide();
        ShowWorkbenchHome(animate: true);
        Hide();
        try
        {
            show();
            // Matches on the runtime type name passed via nameof, and LastOrDefault prefers the
            // most recently opened matching window.
            var child = Application.Current.Windows.Cast<Window>()
                .LastOrDefault(w => w.IsVisible && w.GetType().Name == type);
            if (child is null)
            {
                Show();
                return;
            }
            _childNavigation = new ChildWindowNavigation(this, child,
                requestChildClose: () =>
                {
                    // How the child is dismissed depends on its kind: the launchpad uses its own
                    // hide method, the glass studio window is closed, and any other child is
                    // hidden.
                    if (child is LaunchpadWindow launchpad) launchpad.HideLaunchpad();
                    else if (type == nameof(GlassStudioWindow)) child.Close();
                    else child.Hide();
                },
                showParent: () =>
                {
                    // The link is cleared first so the workbench no longer holds a finished
                    // navigator, even when the checks below keep it hidden.
                    _childNavigation = null;
                    if (_workbenchClosed || Dispatcher.HasShutdownStarted) return;
                    ShowWorkbenchHome(animate: true);
                    // ShowActivated is turned off only for this Show, so the workbench reappears
                    // behind whatever has focus, then the previous value is restored.
                    var wasActive = ShowActivated;
                    ShowActivated = false;
                    Show();
                    ShowActivated = wasActive;
                    // Reapplies the palette and glass once the window is visible again, since the
                    // backdrop behind it may have changed while the child was open.
                    ApplyTheme();
                });
        }
        catch
        {
            Show();
            throw;
        }
    }

    /// <summary>
    /// Frees memory while the workbench sits hidden. It does nothing if the window is closed or
    /// visible. While a disk analysis reports Running, it reschedules itself for another idle
    /// period instead. Otherwise the four disposable panels are disposed and every panel reference
    /// is dropped, so the next visit builds a new instance.
    /// </summary>
    internal void HibernateIdlePanels()
    {
        if (_workbenchClosed || IsVisible) return;
        if (App.CurrentApp?.DiskAnalysis.Read().Running == true)
        {
            ScheduleIdleHibernation();
            return;
        }
        // The content is detached first, so none of the panels being disposed stays in the visual
        // tree.
        ContentHost.Content = null;
        _clipboardView?.Dispose(); _clipboardView = null;
        _wallpaperPanel?.Dispose(); _wallpaperPanel = null;
        _schedulePanel?.Dispose(); _schedulePanel = null;
        _settingsPanel?.Dispose(); _settingsPanel = null;
        _homeView = null;
        _taskMatrixPanel = null;
        _cleanerPanel = null;
        _systemTweakPanel = null;
        _islandPanel = null;
        _stageManagerPanel = null;
        _accountPanel = null;
        _searchPanel = null;
        // The shell background is cleared too; RefreshShellMaterial, ApplyTheme or the pre-paint
        // in ShowHub sets it again on the next show.
        HubShell.Background = null;
        App.TrimWorkingSet(aggressive: true);
        App.Log("(workbench) hibernated idle panels to reclaim memory");
    }

    private System.Windows.Threading.DispatcherTimer? _hibernateTimer;

    /// <summary>
    /// Creates the five-minute timer once, at ApplicationIdle priority. Calling Stop and then Start
    /// restarts the countdown, so each hide pushes hibernation back. The tick stops the timer, so
    /// it fires once per countdown, and showing the window stops it.
    /// </summary>
    private void ScheduleIdleHibernation()
    {
        if (_workbenchClosed) return;
        if (_hibernateTimer is null)
        {
            _hibernateTimer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.ApplicationIdle, Dispatcher)
            {
                Interval = TimeSpan.FromMinutes(5)
            };
            _hibernateTimer.Tick += (_, _) =>
            {
                _hibernateTimer.Stop();
                HibernateIdlePanels();
            };
        }
        _hibernateTimer.Stop();
        _hibernateTimer.Start();
    }

    /// <summary>
    /// One-time setup that runs from the constructor. The call in ShowHub then returns at once.
    /// Saved button order is applied before the reorder handlers attach, and home is shown without
    /// animation because the window is not on screen yet.
    /// </summary>
    internal void InitializeWorkbench()
    {
        if (_workbenchInitialized) return;
        _workbenchInitialized = true;
        DesktopSurfacePalette.Apply(this);
        VersionText.Text = "v" + typeof(App).Assembly.GetName().Version?.ToString(3);
        // Only these eight buttons go in the list; the focus, search, cleaner and system tabs are
        // appended later by AllNavigation.
        _workbenchNavigation.AddRange([TabHome, TabSchedule, TabClipboard, TabIsland,
            TabWallpaper, TabStageManager, TabAccount, TabSettings]);
        ApplySavedNavigationOrder();
        AttachSidebarReorderHandlers();
        Width = 1220;
        Height = 880;
        // Compact or wide layout is recomputed on every resize, from ActualWidth.
        SizeChanged += (_, _) => UpdateNavigationDensity();
        // The tick stops the timer first, so each burst saves once. The async lambda catches
        // everything and logs only the exception type, so a failed save never reaches the
        // dispatcher.
        _appearanceSave.Tick += async (_, _) =>
        {
            _appearanceSave.Stop();
            try
            {
                await DesktopExperienceSettings.SaveAsync();
                // Glass/tint changes reach the open Launchpad without an app restart.
                App.CurrentApp.Launchpad?.RefreshWallpaperForSettings();
            }
            catch (Exception e)
            {
                App.Log("(workbench) appearance save failed: " + e.GetType().Name);
            }
        };
        // IsEnabled is read before Stop, because Stop clears it and that is the only sign that a
        // debounced save was still waiting. The four disposable panels are released, then the
        // pending settings are written out.
        Closed += async (_, _) =>
        {
            var pendingSave = _appearanceSave.IsEnabled;
            _appearanceSave.Stop();
            _clipboardView?.Dispose();
            _wallpaperPanel?.Dispose();
            _schedulePanel?.Dispose();
            _settingsPanel?.Dispose();
            if (pendingSave)
            {
                try { await DesktopExperienceSettings.SaveAsync(); }
                catch (Exception e) { App.Log("(workbench) appearance flush failed: " + e.GetType().Name); }
            }
        };
        ShowWorkbenchHome(animate: false);
        UpdateNavigationDensity();
    }

    /// <summary>
    /// The eight workbench buttons plus the four tool tabs, used wherever every sidebar button must
    /// be visited.
    /// </summary>
    private IEnumerable<Button> AllNavigation() =>
        _workbenchNavigation.Concat([TabFocus, TabSearch, TabCleaner, TabSystem]);

    /// <summary>
    /// Tag "active" marks the selected button; clearing every Tag first leaves at most one button
    /// marked.
    /// </summary>
    private void ClearWorkbenchSelection()
    {
        foreach (var button in AllNavigation()) button.Tag = null;
    }

    /// <summary>
    /// The route is recorded before the visuals change, so UpdateBackChrome at the end sees the new
    /// CanGoBack.
    /// </summary>
    private void SelectWorkbenchNavigation(Button active, string title, string subtitle)
    {
        _navigation.Navigate(RouteFor(active));
        ClearWorkbenchSelection();
        active.Tag = "active";
        SectionTitle.Text = title;
        SectionSubtitle.Text = subtitle;
        UpdateBackChrome();
    }

    /// <summary>
    /// Before the first layout ActualWidth is 0, so the requested Width decides instead. Compact
    /// mode narrows the column to 72 and hides the brand and version texts. Each button whose
    /// content is a StackPanel is centred, its second child (the label) is collapsed, and the
    /// icon's 12-unit right gap is removed; wide mode restores a 208 column and left alignment.
    /// </summary>
    private void UpdateNavigationDensity()
    {
        var compact = DesktopPanelMetrics.CompactNavigation(ActualWidth > 0 ? ActualWidth : Width);
        NavigationColumn.Width = new GridLength(compact ? 72 : 208);
        BrandTitle.Visibility = VersionText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        foreach (var button in AllNavigation())
        {
            // HorizontalContentAlignment positions the button's content within its template.
            button.HorizontalContentAlignment = compact
                ? System.Windows.HorizontalAlignment.Center
                : System.Windows.HorizontalAlignment.Left;
            // When compact, hide the text label inside the content StackPanel.
            if (button.Content is StackPanel panel && panel.Children.Count >= 2)
            {
                panel.Children[1].Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
                if (panel.Children[0] is FrameworkElement icon)
                {
                    icon.Margin = compact
                        ? new Thickness(0)
                        : new Thickness(0, 0, 12, 0);
                }
            }
        }
    }

    // ─── Panel builders ──────────────────────────────────────────────────────
    private ClipboardHistoryView? _clipboardView;
    /// <summary>
    /// The view is built once and cached while the clipboard history service exists. When the
    /// service is null, an uncached message is shown instead, so each later visit checks the
    /// service again.
    /// </summary>
    private void ShowClipboardPanel()
    {
        SelectWorkbenchNavigation(TabClipboard, "剪贴板历史", "查找文本与图片，重新复制到当前任务。");
        if (App.CurrentApp.ClipboardHistory is { } service)
            SetContentHost(_clipboardView ??= new ClipboardHistoryView(service));
        else
        {
            var unavailable = new TextBlock
            {
                Text = "剪贴板监听未能启动。请检查桌面会话权限后重试。",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(28),
                FontSize = 14
            };
            unavailable.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Muted");
            SetContentHost(unavailable);
        }
    }

    private void ShowLyricsPanel()
    {
        App.CurrentApp.ShowLyricsSettings();
    }

    private WallpaperHubPanel? _wallpaperPanel;

    /// <summary>
    /// Wallpaper selection takes one of three paths. A new panel is simply hosted; a cached panel
    /// brought back gets one deferred refresh; a panel already on screen refreshes at once.
    /// initialMode ("static" or "dynamic") is applied on every path. If anything throws, the panel
    /// is disposed and a retry screen is hosted that calls this method again with the same mode.
    /// </summary>
    private void ShowWallpaperPanel(string? initialMode = null)
    {
        SelectWorkbenchNavigation(TabWallpaper, "壁纸", "上传预览与快速切换静态壁纸，或配置本地动态视频壁纸。");
        try
        {
            bool fresh = _wallpaperPanel is null;
            _wallpaperPanel ??= new WallpaperHubPanel();
            if (!string.IsNullOrWhiteSpace(initialMode))
                _wallpaperPanel.SelectMode(initialMode);
            if (!ReferenceEquals(ContentHost.Content, _wallpaperPanel))
            {
                SetContentHost(_wallpaperPanel);
                if (!fresh)
                {
                    // One deferred refresh after the swap lets the panel redraw
                    // once its lists have been measured.
                    var panel = _wallpaperPanel;
                    // Loaded priority runs after layout. The guard skips the refresh if the window
                    // has closed or the user has already moved to another page.
                    Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Loaded,
                        new Action(() => { if (!_workbenchClosed && ReferenceEquals(ContentHost.Content, panel)) panel.RefreshState(); }));
                }
            }
            else
            {
                _wallpaperPanel.RefreshState();
            }
        }
        catch (Exception ex)
        {
            // Only the exception type names, outer and inner, are written to the log.
            App.Log("(wallpaper) page creation failed: " + ex.GetType().Name + " / " + ex.InnerException?.GetType().Name);
            // The failed panel is dropped so that the retry button builds a fresh one.
            _wallpaperPanel?.Dispose(); _wallpaperPanel = null;
            var error = new StackPanel { Margin = new Thickness(28) };
            var hintText = new TextBlock
            {
                Text = "壁纸页面暂时无法打开，SydaFen 其他功能仍可使用。请重试；若仍失败，可查看 SydaFen 崩溃报告中的异常类型。",
                TextWrapping = TextWrapping.Wrap
            };
            hintText.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Text");
            var retry = new Button
            {
                Content = "重试打开壁纸",
                Margin = new Thickness(0, 16, 0, 0),
                MinHeight = 40
            };
            // The retry closure keeps initialMode, so a deep link such as "wallpaper:dynamic"
            // keeps its mode on retry.
            retry.Click += (_, _) => ShowWallpaperPanel(initialMode);
            error.Children.Add(hintText);
            error.Children.Add(retry);
            SetContentHost(error);
        }
    }

    private WorkbenchHomeView? _homeView;

    /// <summary>
    /// The home view is built once. It receives NavigateWorkbench as its route callback, plus the
    /// current blur values and one setter per slider. Later theme passes update its sliders through
    /// SyncSliders instead of rebuilding it.
    /// </summary>
    private void ShowWorkbenchHome(bool animate = true)
    {
        SelectWorkbenchNavigation(TabHome, "工作台首页", "工具、内容与桌面设置，井然有序。");
        SetContentHost(_homeView ??= new WorkbenchHomeView(
            NavigateWorkbench,
            GlassTuning.Blur,
            value =>
            {
                // The launcher blur value is written to the experience settings and the live
                // tuning, app settings are saved, and the debounced experience save is armed.
                DesktopExperienceSettings.BlurRadius = value;
                GlassTuning.SetBlur(value);
                App.CurrentApp.SaveSettings();
                if (!_appearanceSave.IsEnabled) _appearanceSave.Start();
            },
            GlassTuning.WorkbenchBlur,
            value =>
            {
                // The workbench blur changes the live tuning only; it shares the same app-settings
                // save and debounce timer.
                GlassTuning.SetWorkbenchBlur(value);
                App.CurrentApp.SaveSettings();
                // Refresh the open Launchpad right away so the drag previews live.
                App.CurrentApp.Launchpad?.RefreshWallpaperForSettings();
                if (!_appearanceSave.IsEnabled) _appearanceSave.Start();
            }), animate);
    }

    /// <summary>
    /// Routing table for route ids coming from the home view, GoBackOrHide and OpenSection.
    /// "launcher", "widgets" and "appearance" open child windows through OpenChild, and "lyrics"
    /// hands off to the app without changing the page. The four tool routes map to SelectTab
    /// indexes 0 to 3. An unknown id does nothing.
    /// </summary>
    private void NavigateWorkbench(string id)
    {
        switch (id)
        {
            case "shixu": ShowSchedule(); break;
            case "home": ShowWorkbenchHome(); break;
            case "launcher": OpenChild(nameof(LaunchpadWindow), App.CurrentApp.ToggleLaunchpad); break;
            case "clipboard": ShowClipboardPanel(); break;
            case "island": ShowIslandModulesPanel(); break;
            case "lyrics": ShowLyricsPanel(); break;
            case "wallpaper": ShowWallpaperPanel(); break;
            // A suffix after the colon picks the initial wallpaper mode or settings section.
            case "wallpaper:static": ShowWallpaperPanel("static"); break;
            case "wallpaper:dynamic": ShowWallpaperPanel("dynamic"); break;
            case "stagemanager": ShowStageManagerPanel(); break;
            case "account": ShowAccount(); break;
            case "focus": SelectTab(0); break;
            case "search": SelectTab(1); break;
            case "cleaner": SelectTab(2); break;
            case "system": SelectTab(3); break;
            case "widgets":
                OpenChild(nameof(WidgetGalleryWindow), App.CurrentApp.ShowWidgetGallery);
                break;
            case "appearance":
                // Glass studio opens as an isolated child window, never a workbench tab.
                OpenChild(nameof(GlassStudioWindow), App.CurrentApp.OpenGlassStudio);
                break;
            case "settings":
                ShowSettingsPanel();
                break;
            case "settings:general":
                ShowSettingsPanel("general");
                break;
        }
    }

    private SettingsPanel? _settingsPanel;

    /// <summary>
    /// The panel's two callbacks open the widget gallery through OpenSection and the glass studio
    /// directly. LoadState runs when the panel is created or brought back, but not when settings is
    /// picked again while it is already shown. A requested section is activated every time.
    /// </summary>
    private void ShowSettingsPanel(string? section = null)
    {
        SelectWorkbenchNavigation(TabSettings, "应用设置", "外观材质、通用桌面、Dock 启动台、截图与快捷键设置。");
        bool created = _settingsPanel is null;
        _settingsPanel ??= new SettingsPanel(
            () => OpenSection("widgets"),
            () => App.CurrentApp?.OpenGlassStudio());
        if (created || !ReferenceEquals(ContentHost.Content, _settingsPanel))
            _settingsPanel.LoadState();
        if (!string.IsNullOrWhiteSpace(section)) _settingsPanel.ActivateSection(section);
        SetContentHost(_settingsPanel);
    }

    /// <summary>
    /// When day is given, the date is selected after the panel is hosted, which also works on a
    /// freshly created panel.
    /// </summary>
    public void ShowSchedule(DateTime? day = null)
    {
        SelectWorkbenchNavigation(TabSchedule, "时序日程", "月历规划、每日待办与番茄专注，一处井然有序。");
        SetContentHost(_schedulePanel ??= new SchedulePanel());
        if (day.HasValue) _schedulePanel.SelectDate(day.Value);
    }

    /// <summary>
    /// Opens the schedule page and then selects the task there; ShowSchedule has already created
    /// the panel.
    /// </summary>
    internal void ShowScheduleTask(Guid taskId)
    {
        ShowSchedule();
        _schedulePanel?.SelectTask(taskId);
    }

    /// <summary>
    /// Index 0 builds or hosts the task matrix panel before the task is selected in it.
    /// </summary>
    internal void ShowFocusTask(Guid taskId)
    {
        SelectTab(0);
        _taskMatrixPanel?.SelectTask(taskId);
    }

    private void OnTabScheduleClick(object? sender, RoutedEventArgs e)
    {
        ShowSchedule();
    }

    /// <summary>
    /// Entry point used by the settings tab click and the settings panel's widget callback; it
    /// drops any child link before routing.
    /// </summary>
    internal void OpenSection(string id)
    {
        // OpenSection may be called without a source child; cancelling is idempotent.
        CancelChildNavigation();
        NavigateWorkbench(id);
    }

    private void OnTabHomeClick(object? sender, RoutedEventArgs e)
    {
        ShowWorkbenchHome();
    }

    private void OnTabClipboardClick(object? sender, RoutedEventArgs e)
    {
        ShowClipboardPanel();
    }

    private void OnTabIslandClick(object? sender, RoutedEventArgs e)
    {
        ShowIslandModulesPanel();
    }

    private IslandModulesPanel? _islandPanel;

    /// <summary>
    /// A new panel is not reloaded. A cached panel is reloaded from settings only when it is
    /// brought back, not when the tab is clicked while it is already shown.
    /// </summary>
    private void ShowIslandModulesPanel()
    {
        SelectWorkbenchNavigation(TabIsland, "momi小岛管理", "自由添加、删减与预览顶部momi小岛功能界面。");
        bool fresh = _islandPanel is null;
        _islandPanel ??= new IslandModulesPanel();
        if (!fresh && !ReferenceEquals(ContentHost.Content, _islandPanel))
            _islandPanel.ReloadFromSettings();
        SetContentHost(_islandPanel);
    }

    private void OnTabLyricsClick(object? sender, RoutedEventArgs e)
    {
        ShowLyricsPanel();
    }

    private AccountPanel? _accountPanel;

    /// <summary>
    /// Auth state is synced on every visit. ShowHub also syncs it when the account page is already
    /// the current content.
    /// </summary>
    private void ShowAccount()
    {
        SelectWorkbenchNavigation(TabAccount, "账号与用户中心", "管理当前登录账号、会员权益、授权设备与版本更新。");
        _accountPanel ??= new AccountPanel();
        _accountPanel.SyncWithAuthState();
        SetContentHost(_accountPanel);
    }

    private void OnTabAccountClick(object? sender, RoutedEventArgs e)
    {
        ShowAccount();
    }

    private void OnTabStageManagerClick(object? sender, RoutedEventArgs e) => ShowStageManagerPanel();

    private StageManagerPanel? _stageManagerPanel;
    /// <summary>
    /// Same pattern as the island panel: only a cached panel that is being brought back calls
    /// LoadState.
    /// </summary>
    private void ShowStageManagerPanel()
    {
        SelectWorkbenchNavigation(TabStageManager, "台前调度", "智能舞台窗口分组、左侧缩略图调度与多窗口并排协作。");
        bool fresh = _stageManagerPanel is null;
        _stageManagerPanel ??= new StageManagerPanel();
        if (!fresh && !ReferenceEquals(ContentHost.Content, _stageManagerPanel))
        {
            _stageManagerPanel.LoadState();
        }
        SetContentHost(_stageManagerPanel);
    }

    private void OnTabSettingsClick(object? sender, RoutedEventArgs e)
    {
        OpenSection("settings");
    }

    private void OnTabWallpaperClick(object? sender, RoutedEventArgs e)
    {
        ShowWallpaperPanel();
    }

    /// <summary>
    /// The thumb's Tag string lists the edges it moves, for example "R", "B" or a corner like "TL";
    /// a sender without a string Tag is ignored. The window never shrinks below 600 by 420.
    /// </summary>
    private void OnResizeDrag(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (sender is not System.Windows.Controls.Primitives.Thumb thumb || thumb.Tag is not string edge)
        {
            return;
        }

        const double minWidth = 600;
        const double minHeight = 420;

        if (edge.Contains('R'))
        {
            Width = Math.Max(minWidth, Width + e.HorizontalChange);
        }
        if (edge.Contains('B'))
        {
            Height = Math.Max(minHeight, Height + e.VerticalChange);
        }
        // For left and top the delta is capped at the size left above the minimum, so the opposite
        // edge stays put. Example: Width 650, drag +100 gives delta min(100, 50) = 50, so Left
        // moves 50 and Width becomes 600.
        if (edge.Contains('L'))
        {
            var widthDelta = Math.Min(e.HorizontalChange, Width - minWidth);
            Left += widthDelta;
            Width = Math.Max(minWidth, Width - widthDelta);
        }
        if (edge.Contains('T'))
        {
            var heightDelta = Math.Min(e.VerticalChange, Height - minHeight);
            Top += heightDelta;
            Height = Math.Max(minHeight, Height - heightDelta);
        }

        // The fit to the monitor runs at Loaded priority, after the new size has been laid out.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            () => WorkbenchPlacement.Fit(this));
    }

    /// <summary>
    /// Drags the window from the header with the left button. It walks up from the clicked element,
    /// and a ButtonBase anywhere on that path means the click belongs to a button, so no drag
    /// starts.
    /// </summary>
    private void OnHubHeaderDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton != System.Windows.Input.MouseButton.Left)
        {
            return;
        }

        for (DependencyObject? node = e.OriginalSource as DependencyObject;
             node is not null;
             )
        {
            if (node is System.Windows.Controls.Primitives.ButtonBase)
            {
                return;
            }
            try
            {
                // VisualTreeHelper.GetParent throws for non-visual elements such as text runs; the
                // walk then stops and the drag goes ahead.
                node = VisualTreeHelper.GetParent(node);
            }
            catch
            {
                break;
            }
        }

        try
        {
            // DragMove runs until the button is released and throws InvalidOperationException if
            // the button is already up; that case is ignored.
            DragMove();
            WorkbenchPlacement.Fit(this);
        }
        catch (InvalidOperationException)
        {
        }

        // After the move, let the live glass shell resample its backdrop.
        if (ClearGlassService.Enabled && !SystemParameters.HighContrast)
        {
            ClearGlassService.NotifyLiveSurfaceOpened(this, HubShell);
        }
    }

    // ─── Sidebar reorder ────────────────────────────────────────────────────

    internal void ApplySavedNavigationOrder(IReadOnlyList<string>? overrideOrder = null)
    {
        // NavTabList holds plain Buttons; read every Button child instead of
        // reusing the workbench-tab subset list.
        var all = NavTabList.Children.OfType<Button>().ToList();
        // With fewer than two buttons there is nothing to order.
        if (all.Count <= 1) return;

        // Takes the current routes, plus the override or the saved order, and lets the helper
        // produce the final sequence. The children are then rebuilt in that order; only buttons
        // whose route is in the returned list are added back.
        var current = all.Select(RouteFor).ToList();
        var order = overrideOrder ?? App.CurrentApp?.Settings?.WorkbenchNavOrder;
        var canonical = WorkbenchNavOrderHelper.ApplyOrder(current, order);

        // Routes match case-insensitively, so a saved "Home" still finds the "home" button.
        var byRoute = all.ToDictionary(RouteFor, StringComparer.OrdinalIgnoreCase);
        NavTabList.Children.Clear();
        foreach (var route in canonical)
            if (byRoute.TryGetValue(route, out var btn)) NavTabList.Children.Add(btn);
    }

    /// <summary>
    /// Current sidebar order as route ids, in the same form EndNavReorder saves.
    /// </summary>
    internal IReadOnlyList<string> GetNavigationOrder() =>
        NavTabList.Children.OfType<Button>().Select(RouteFor).ToList();

    internal bool IsReorderingNavigation => _isReorderingNav;

    /// <summary>
    /// Wires the long-press reorder. Preview events on the list see presses before the buttons do.
    /// The hold timer lets a press turn into a drag without vertical movement. Hiding or closing
    /// the window ends any drag and saves what was reached.
    /// </summary>
    private void AttachSidebarReorderHandlers()
    {
        _navHoldTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _navHoldTimer.Tick += OnNavHoldTimerTick;
        NavTabList.PreviewMouseLeftButtonDown += OnNavListPreviewMouseLeftButtonDown;
        NavTabList.PreviewMouseMove += OnNavListPreviewMouseMove;
        NavTabList.PreviewMouseLeftButtonUp += OnNavListPreviewMouseLeftButtonUp;
        NavTabList.LostMouseCapture += (_, e) =>
        {
            // Only the list's own capture loss counts, not the event as it bubbles from a child
            // element.
            if (!ReferenceEquals(e.OriginalSource, NavTabList)) return;
            // Capture losses caused by a child being moved during a swap are ignored, so the drag
            // survives its own reordering.
            if (_isReorderingNav && !_swappingNavChild)
                EndNavReorder(save: true);
        };
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                _navHoldTimer?.Stop();
                _navDragCandidate = null;
                EndNavReorder(save: true);
            }
        };
        Closed += (_, _) =>
        {
            _navHoldTimer?.Stop();
            _navDragCandidate = null;
            EndNavReorder(save: true);
        };
    }

    /// <summary>
    /// Climbs from the hit element to a direct child button of NavTabList. Visual and 3D nodes use
    /// the visual parent and other nodes, such as text runs, the logical parent. The climb stops at
    /// the list.
    /// </summary>
    private Button? FindNavButton(DependencyObject? source)
    {
        for (var node = source; node is not null; node = node is Visual or System.Windows.Media.Media3D.Visual3D
                 ? VisualTreeHelper.GetParent(node)
                 : LogicalTreeHelper.GetParent(node))
        {
            if (node is Button btn && NavTabList.Children.Contains(btn))
                return btn;
            if (ReferenceEquals(node, NavTabList)) break;
        }
        return null;
    }

    /// <summary>
    /// GetOffset gives the button's layout slot inside the list and leaves out its RenderTransform,
    /// so it stays fixed while the drag moves the button visually.
    /// </summary>
    private static double GetNavVisualTop(Button btn) =>
        System.Windows.Media.VisualTreeHelper.GetOffset(btn).Y;

    /// <summary>
    /// A press only records a candidate and starts the hold timer. The event is not marked handled,
    /// so a plain click still reaches the button.
    /// </summary>
    private void OnNavListPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        var btn = FindNavButton(e.OriginalSource as DependencyObject);
        if (btn is null) return;

        _navDragCandidate = btn;
        _navPressStart = e.GetPosition(NavTabList);

        _navHoldTimer?.Stop();
        _navHoldTimer?.Start();
    }

    /// <summary>
    /// After 250 ms still held, the reorder begins as long as the pointer hasn't drifted more than
    /// 48 units sideways.
    /// </summary>
    private void OnNavHoldTimerTick(object? sender, EventArgs e)
    {
        _navHoldTimer?.Stop();
        if (_isReorderingNav || _navDragCandidate is null) return;
        if (Mouse.LeftButton != MouseButtonState.Pressed)
        {
            _navDragCandidate = null;
            return;
        }
        var posInList = Mouse.GetPosition(NavTabList);
        // Example: pressed at X 40 and now at X 100, a drift of 60 is more than 48, so the
        // candidate is dropped.
        if (Math.Abs(posInList.X - _navPressStart.X) > 48)
        {
            _navDragCandidate = null;
            return;
        }

        BeginNavReorder(_navDragCandidate, _navPressStart);
        // Places the button under the pointer right away, without waiting for the next mouse move.
        UpdateNavDragPosition(posInList, Mouse.GetPosition(NavScrollViewer));
    }

    /// <summary>
    /// Starts a drag. Capturing the list keeps moves and the release arriving even outside it. The
    /// order snapshot serves Esc cancel and the change check. The grab offset keeps the button from
    /// jumping: pressed at Y 130 on a button whose top is 120 gives an offset of 10.
    /// </summary>
    internal void BeginNavReorder(Button btn, Point pressStart)
    {
        _navHoldTimer?.Stop();
        if (_isReorderingNav || !NavTabList.Children.Contains(btn)) return;

        Mouse.Capture(NavTabList, CaptureMode.Element);

        _navOrderBeforeDrag = NavTabList.Children.OfType<Button>().ToList();
        _navDragGrabOffsetY = pressStart.Y - GetNavVisualTop(btn);
        _isReorderingNav = true;
        _navDraggingButton = btn;

        btn.Opacity = 0.88;
        btn.SetResourceReference(Button.BorderBrushProperty, "Desktop.Accent");
        btn.SetResourceReference(Button.BackgroundProperty, "Desktop.AccentSoft");
        // A high Z-index keeps the dragged button drawn above the buttons it passes over.
        Panel.SetZIndex(btn, 100);

        _navDragTransform = new TranslateTransform(0, 0);
        btn.RenderTransform = _navDragTransform;

        NavTabList.Cursor = Cursors.SizeNS;
    }

    /// <summary>
    /// Before a drag, vertical movement past the threshold starts one. During a drag, a released
    /// button (for example, an up event that was never received) ends and saves it.
    /// </summary>
    private void OnNavListPreviewMouseMove(object sender, MouseEventArgs e)
    {
        var posInList = e.GetPosition(NavTabList);

        if (!_isReorderingNav)
        {
            if (_navDragCandidate is null) return;
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _navDragCandidate = null;
                return;
            }

            var vertDelta = Math.Abs(posInList.Y - _navPressStart.Y);
            // Example: with a system minimum of 4, the threshold is max(6, 4) = 6 units.
            var threshold = Math.Max(6d, SystemParameters.MinimumVerticalDragDistance);
            if (vertDelta < threshold) return;

            BeginNavReorder(_navDragCandidate, _navPressStart);
            UpdateNavDragPosition(posInList, e.GetPosition(NavScrollViewer));
            return;
        }

        if (e.LeftButton != MouseButtonState.Pressed)
        {
            EndNavReorder(save: true);
            return;
        }

        UpdateNavDragPosition(posInList, e.GetPosition(NavScrollViewer));
    }

    /// <summary>
    /// Moves the dragged button with the pointer. Near the scroll viewport edges it first
    /// auto-scrolls 8 units per move. It then clamps the wanted top and swaps the button past
    /// neighbours whose midpoint its centre has crossed, upward first and downward only when no
    /// upward swap happened. The remaining offset from its slot goes into the transform.
    /// </summary>
    internal void UpdateNavDragPosition(Point posInList, Point posInScroll)
    {
        if (_navDraggingButton is null || _navDragTransform is null) return;

        if (NavScrollViewer.ScrollableHeight > 0)
        {
            const double edge = 24;
            const double speed = 8;
            if (posInScroll.Y < edge && NavScrollViewer.VerticalOffset > 0)
                NavScrollViewer.ScrollToVerticalOffset(Math.Max(0, NavScrollViewer.VerticalOffset - speed));
            else if (posInScroll.Y > NavScrollViewer.ActualHeight - edge
                     && NavScrollViewer.VerticalOffset < NavScrollViewer.ScrollableHeight)
                NavScrollViewer.ScrollToVerticalOffset(Math.Min(NavScrollViewer.ScrollableHeight, NavScrollViewer.VerticalOffset + speed));
        }

        var slotMin = _navDraggingButton.Margin.Top;
        // Math.Max keeps the range valid when the list is shorter than the button plus its
        // margins.
        var slotMax = Math.Max(slotMin, NavTabList.ActualHeight - _navDraggingButton.ActualHeight - _navDraggingButton.Margin.Bottom);
        var unclamped = posInList.Y - _navDragGrabOffsetY;
        // Example: pointer Y 300 with a grab offset of 10 gives 290; with slotMax 260 the top is
        // clamped to 260.
        var clampedY = Math.Clamp(unclamped, slotMin, slotMax);

        var tileCenterY = clampedY + _navDraggingButton.ActualHeight * 0.5;

        // Only visible buttons take part; collapsed ones are skipped when finding neighbours.
        var visible = NavTabList.Children.OfType<Button>().Where(b => b.Visibility == Visibility.Visible).ToList();
        var idx = visible.IndexOf(_navDraggingButton);
        if (idx < 0) return;

        var swapped = false;
        while (idx > 0)
        {
            var prev = visible[idx - 1];
            var prevMidY = GetNavVisualTop(prev) + prev.ActualHeight * 0.5;
            // Example: the previous button's top is 80 and its height 40, so its midpoint is 100;
            // a tile centre at 95 is above it and triggers a swap.
            if (tileCenterY >= prevMidY) break;
            var prevIdx = NavTabList.Children.IndexOf(prev);
            _swappingNavChild = true;
            try
            {
                // The dragged button sits after prev, so removing it leaves prevIdx unchanged and
                // the insert puts it directly before prev.
                NavTabList.Children.Remove(_navDraggingButton);
                NavTabList.Children.Insert(prevIdx, _navDraggingButton);
            }
            finally
            {
                _swappingNavChild = false;
            }
            // UpdateLayout refreshes the slot offsets before the next comparison; the loop lets
            // one fast move pass several buttons.
            NavTabList.UpdateLayout();
            visible = NavTabList.Children.OfType<Button>().Where(b => b.Visibility == Visibility.Visible).ToList();
            idx = visible.IndexOf(_navDraggingButton);
            swapped = true;
        }

        if (!swapped)
        {
            while (idx < visible.Count - 1)
            {
                var next = visible[idx + 1];
                var nextMidY = GetNavVisualTop(next) + next.ActualHeight * 0.5;
                if (tileCenterY <= nextMidY) break;
                // Removing the dragged button shifts next down one index, so inserting at the old
                // index lands it just after next. Example: [A,B,C] dragging A: remove gives [B,C],
                // insert at 1 gives [B,A,C].
                var nextIdx = NavTabList.Children.IndexOf(next);
                _swappingNavChild = true;
                try
                {
                    NavTabList.Children.Remove(_navDraggingButton);
                    NavTabList.Children.Insert(nextIdx, _navDraggingButton);
                }
                finally
                {
                    _swappingNavChild = false;
                }
                NavTabList.UpdateLayout();
                visible = NavTabList.Children.OfType<Button>().Where(b => b.Visibility == Visibility.Visible).ToList();
                idx = visible.IndexOf(_navDraggingButton);
            }
        }

        // Example: a clamped top of 95 over a slot at 80 gives a translate of 15.
        _navDragTransform.Y = clampedY - GetNavVisualTop(_navDraggingButton);
    }

    /// <summary>
    /// Esc path: restores the snapshot without saving. The result tells the key handler whether Esc
    /// was used up.
    /// </summary>
    internal bool CancelActiveNavReorder()
    {
        if (!_isReorderingNav) return false;

        EndNavReorder(save: false, restorePreviousOrder: true);
        return true;
    }

    /// <summary>
    /// Marking the release handled during a drag stops the dragged button's click from firing.
    /// </summary>
    private void OnNavListPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _navHoldTimer?.Stop();
        _navDragCandidate = null;
        if (_isReorderingNav)
        {
            e.Handled = true;
            EndNavReorder(save: true);
        }
    }

    /// <summary>
    /// Ends a drag. Property overrides are cleared with ClearValue, so the styles apply again. The
    /// mouse capture is released only if the list still holds it. Then either the snapshot is
    /// restored, or the order is saved as routes, but only when it changed.
    /// </summary>
    internal void EndNavReorder(bool save, bool restorePreviousOrder = false)
    {
        _navHoldTimer?.Stop();
        // The flag is cleared before the capture is released. The LostMouseCapture handler this
        // raises calls back in and returns here at once; the swap guard blocks ending the drag in
        // the middle of a swap.
        if (!_isReorderingNav || _swappingNavChild) return;
        _isReorderingNav = false;
        _navDragCandidate = null;

        if (_navDraggingButton is not null)
        {
            _navDraggingButton.ClearValue(Button.OpacityProperty);
            _navDraggingButton.ClearValue(Button.BorderBrushProperty);
            _navDraggingButton.ClearValue(Button.BackgroundProperty);
            Panel.SetZIndex(_navDraggingButton, 0);
            _navDraggingButton.RenderTransform = null;
            _navDragTransform = null;
            _navDraggingButton = null;
        }

        NavTabList.Cursor = null;

        if (Mouse.Captured == NavTabList) Mouse.Capture(null);

        if (restorePreviousOrder && _navOrderBeforeDrag is not null)
        {
            // Rebuilding the children counts as a swap, so capture events raised meanwhile are
            // ignored.
            _swappingNavChild = true;
            try
            {
                NavTabList.Children.Clear();
                foreach (var btn in _navOrderBeforeDrag)
                    NavTabList.Children.Add(btn);
            }
            finally
            {
                _swappingNavChild = false;
            }
        }
        else if (save)
        {
            var currentOrder = NavTabList.Children.OfType<Button>().ToList();
            // A missing snapshot counts as a change, so the current order is saved.
            if (_navOrderBeforeDrag is null
                || !_navOrderBeforeDrag.SequenceEqual(currentOrder))
            {
                if (App.CurrentApp?.Settings is { } settings)
                {
                    settings.WorkbenchNavOrder = currentOrder.Select(RouteFor).ToList();
                    App.CurrentApp.SaveSettings();
                }
            }
        }

        _navOrderBeforeDrag = null;
    }

    /// <summary>
    /// Returned by SuppressAutoHide; each scope undoes one increment. A second Dispose does
    /// nothing, because the owner is cleared on the first call.
    /// </summary>
    private sealed class SuppressScope : IDisposable
    {
        private UtilityHubWindow? _owner;
        private readonly int _delayMs;
        public SuppressScope(UtilityHubWindow owner, int delayMs = 0) { _owner = owner; _delayMs = delayMs; }
        public void Dispose()
        {
            var w = _owner;
            _owner = null;
            if (w is null) return;
            // The decrement runs later on the dispatcher, after delayMs when it is positive, and
            // never takes the depth below zero.
            w.Dispatcher.BeginInvoke(async () =>
            {
                if (_delayMs > 0)
                    await Task.Delay(_delayMs);
                w._autoHideSuppressDepth = Math.Max(0, w._autoHideSuppressDepth - 1);
            });
        }
    }

    /// <summary>
    /// Wires the window. The DWM backdrop is turned off once the native handle exists, and the
    /// theme is applied on load. Static service events are subscribed here and unsubscribed in
    /// Closed, since a static event would otherwise keep the closed window reachable.
    /// InitializeWorkbench runs last, after the XAML parts exist.
    /// </summary>
    public UtilityHubWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => BackdropService.DisableDwmBackdrop(this);
        PreviewKeyDown += OnWindowKeyDown;
        // Apply the live theme once the window has loaded.
        Loaded += (_, _) => ApplyTheme();
        ThemeService.ThemeChanged += OnThemeChanged;
        AppearanceService.Changed += OnThemeChanged;
        ClearGlassService.SurfacePolicyChanged += OnThemeChanged;
        ClearGlassService.PanelLuminanceChanged += OnPanelLuminanceChanged;
        IsVisibleChanged += (_, _) =>
        {
            // Listen for wallpaper updates only while visible and only until
            // the glass service has initialized.
            WallpaperGlassService.Updated -= OnWallpaperUpdated;
            if (IsVisible)
            {
                _hibernateTimer?.Stop();
                if (!ClearGlassService.IsInitialized)
                    WallpaperGlassService.Updated += OnWallpaperUpdated;
                // When ShowHub has already pre-painted the glass for this show, the extra refresh
                // is skipped.
                if (!_prePaintedOnShow)
                    Dispatcher.BeginInvoke(new Action(RefreshShellMaterial));
            }
            else
            {
                // On hide, the hotkey suspend is reset and the idle hibernation countdown starts.
                App.CurrentApp?.ResetHotkeySuspend();
                ScheduleIdleHibernation();
            }
        };
        Closed += (_, _) =>
        {
            _hibernateTimer?.Stop();
            // Set before the child link is disposed, so callbacks running during that disposal see
            // the window as closed.
            _workbenchClosed = true;
            _childNavigation?.Dispose();
            ThemeService.ThemeChanged -= OnThemeChanged;
            AppearanceService.Changed -= OnThemeChanged;
            ClearGlassService.SurfacePolicyChanged -= OnThemeChanged;
            ClearGlassService.PanelLuminanceChanged -= OnPanelLuminanceChanged;
            WallpaperGlassService.Updated -= OnWallpaperUpdated;
            App.Log("(workbench) closed");
        };
        InitializeWorkbench();
    }

    /// <summary>
    /// Wallpaper updates matter only until the glass service is initialized; the repaint is posted
    /// to the dispatcher.
    /// </summary>
    private void OnWallpaperUpdated()
    {
        if (Dispatcher.HasShutdownStarted || ClearGlassService.IsInitialized) return;
        Dispatcher.BeginInvoke(new Action(RefreshShellMaterial));
    }

    /// <summary>
    /// Needs a visible, open window with a presentation source. A successful glass repaint drops
    /// the outline; otherwise the shell falls back to the themed opaque surface with a one-unit
    /// border.
    /// </summary>
    private void RefreshShellMaterial()
    {
        if (!IsVisible || _workbenchClosed || PresentationSource.FromVisual(HubShell) is null) return;
        if (ClearGlassService.Enabled && !SystemParameters.HighContrast &&
            ClearGlassService.TryRepaintWindow(this))
        {
            HubShell.BorderThickness = new Thickness(0);
            return;
        }
        HubShell.BorderThickness = new Thickness(1);
        HubShell.SetResourceReference(Border.BackgroundProperty, "Desktop.Surface");
        HubShell.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");
    }

    /// <summary>
    /// Theme events may arrive on another thread; Invoke waits while ApplyTheme runs on the UI
    /// thread.
    /// </summary>
    private void OnThemeChanged()
    {
        if (Dispatcher.CheckAccess())
            ApplyTheme();
        else
            Dispatcher.Invoke(ApplyTheme);
    }

    /// <summary>
    /// Only HubShell's samples count, and the latest value is always stored. -1 means no palette
    /// has been applied yet, so it repaints. Otherwise it skips when both values are at most 0.68
    /// or differ by less than 0.04. Examples: last 0.50, new 0.60 is skipped; last 0.60, new 0.70
    /// repaints; last 0.72, new 0.75 is skipped.
    /// </summary>
    private void OnPanelLuminanceChanged(FrameworkElement element, float meanLuma)
    {
        if (_workbenchClosed || !ReferenceEquals(element, HubShell)) return;
        _liveBackdropLuma = meanLuma;
        // Skip the repaint while both the previous and the new backdrop stay
        // dark, or when the change is small.
        if (_lastAppliedPaletteLuma >= 0)
        {
            if (meanLuma <= 0.68f
                && _lastAppliedPaletteLuma <= 0.68f)
                return;
            if (MathF.Abs(meanLuma - _lastAppliedPaletteLuma) < 0.04f)
                return;
        }
        if (Dispatcher.CheckAccess())
            ApplyBackdropContrast();
        else
            Dispatcher.BeginInvoke(new Action(ApplyBackdropContrast));
    }

    // Tints the scrim and rim above the glass so text stays readable over
    // bright backdrops.
    private void ApplyBrightBackdropScrim()
    {
        // The named scrim element is checked for null before use.
        if (BrightBackdropScrim is null)
            return;

        // Live glass is assumed only when glass is enabled and high contrast is off, the same test
        // used elsewhere.
        var live = ClearGlassService.Enabled && !SystemParameters.HighContrast;
        var (scrim, rim) = DesktopSurfacePalette.ComputeBrightBackdropScrim(_liveBackdropLuma, live,
            DesktopSurfacePalette.IsDarkGlassTintActive());
        // The brushes are frozen since they are never changed after they are assigned.
        var brush = new SolidColorBrush(scrim);
        brush.Freeze();
        var rimBrush = new SolidColorBrush(rim);
        rimBrush.Freeze();
        BrightBackdropScrim.Background = brush;
        BrightBackdropScrim.BorderBrush = rimBrush;
    }

    /// <summary>
    /// Lighter than ApplyTheme. It records the luma (-1 when none has been sampled), repaints the
    /// palette and scrim, then re-themes only the one panel currently shown among the schedule,
    /// task matrix, cleaner and system panels.
    /// </summary>
    private void ApplyBackdropContrast()
    {
        if (_workbenchClosed || Dispatcher.HasShutdownStarted)
            return;

        _lastAppliedPaletteLuma = _liveBackdropLuma ?? -1f;
        DesktopSurfacePalette.Apply(this, liveBackdropLuma: _liveBackdropLuma);
        ApplyBrightBackdropScrim();

        if (ReferenceEquals(ContentHost.Content, _schedulePanel))
        {
            _schedulePanel?.ApplyTheme();
            return;
        }
        if (ReferenceEquals(ContentHost.Content, _taskMatrixPanel))
        {
            _taskMatrixPanel?.ApplyTheme();
            return;
        }
        if (ReferenceEquals(ContentHost.Content, _cleanerPanel))
        {
            _cleanerPanel?.ApplyTheme();
            return;
        }
        if (ReferenceEquals(ContentHost.Content, _systemTweakPanel))
        {
            _systemTweakPanel?.ApplyTheme();
            return;
        }
    }

    public void ApplyTheme()
    {
        ApplyTheme(false);
    }

    /// <summary>
    /// Full theme pass. It samples the live luma when possible and applies the palette and scrim,
    /// then tries the glass repaint (preferSync comes from ShowHub). The sidebar and every cached
    /// panel are re-themed. The search page reads its brushes once through FindResource, so it is
    /// rebuilt when it is on screen.
    /// </summary>
    private void ApplyTheme(bool preferSync)
    {
        // Prefer a live backdrop sample of the shell when one is available.
        if (ClearGlassService.TryGetMeanLuma(HubShell, out var sampled))
            _liveBackdropLuma = sampled;
        _lastAppliedPaletteLuma = _liveBackdropLuma ?? -1f;
        DesktopSurfacePalette.Apply(this, liveBackdropLuma: _liveBackdropLuma);
        ApplyBrightBackdropScrim();

        if (ClearGlassService.Enabled && !SystemParameters.HighContrast &&
            ClearGlassService.TryRepaintWindow(this, preferSync))
        {
            // Drop the shell outline once a desktop-backed repaint is scheduled.
            HubShell.BorderThickness = new Thickness(0);
        }
        else
        {
            HubShell.BorderThickness = new Thickness(1);
            HubShell.SetResourceReference(Border.BackgroundProperty, "Desktop.Surface");
            HubShell.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");
        }
        NavSidebar.SetResourceReference(Border.BackgroundProperty, "Desktop.Sidebar");
        if (ReferenceEquals(ContentHost.Content, _searchPanel))
        {
            _searchPanel = BuildSearchStatusPanel();
            ContentHost.Content = _searchPanel;
        }
        _homeView?.SyncSliders(GlassTuning.Blur, GlassTuning.WorkbenchBlur);
        _schedulePanel?.ApplyTheme();
        _taskMatrixPanel?.ApplyTheme();
        _cleanerPanel?.ApplyTheme();
        _systemTweakPanel?.ApplyTheme();
        _wallpaperPanel?.ApplyTheme();
        _stageManagerPanel?.ApplyTheme();
        _settingsPanel?.ApplyTheme();
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Esc first cancels a drag in progress and does nothing else.
        if (e.Key == Key.Escape && CancelActiveNavReorder())
        {
            e.Handled = true;
            return;
        }

        // Alt+Left arrives as a system key, so it is read from SystemKey together with the Alt
        // modifier.
        if (e.Key == Key.Escape ||
            (e.SystemKey == Key.Left && e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Alt)))
        {
            GoBackOrHide();
            e.Handled = true;
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        GoBackOrHide();
    }

    private TaskMatrixPanel? _taskMatrixPanel;
    private Border? _searchPanel;
    private CleanCenterPanel? _cleanerPanel;
    private SystemTweakPanel? _systemTweakPanel;
    /// <summary>
    /// Tool tabs by index: 0 focus, 1 search, 2 cleaner, 3 system; any other index is ignored. Each
    /// entry pairs a button with its title and subtitle.
    /// </summary>
    private void SelectTab(int index)
    {
        var tabs = new[]
        {
            (TabFocus, "专注与任务", "专注计时与四象限任务管理。"),
            (TabSearch, "本机检索", "应用与本机文件的检索入口。"),
            (TabCleaner, "空间清理", "垃圾扫描、系统瘦身、微信 QQ 专清与空间分析。"),
            (TabSystem, "系统优化", "管理启动项与系统选项。")
        };
        if (index < 0 || index >= tabs.Length)
        {
            return;
        }

        var tab = tabs[index];
        SelectWorkbenchNavigation(tab.Item1, tab.Item2, tab.Item3);

        switch (index)
        {
            case 0:
                // Same three paths as the wallpaper page: a new panel is just hosted, a cached one
                // brought back refreshes at Loaded priority, and one already shown refreshes at
                // once.
                bool matrixFresh = _taskMatrixPanel is null;
                _taskMatrixPanel ??= new TaskMatrixPanel();
                if (!ReferenceEquals(ContentHost.Content, _taskMatrixPanel))
                {
                    SetContentHost(_taskMatrixPanel);
                    if (!matrixFresh)
                    {
                        var targetMatrix = _taskMatrixPanel;
                        Dispatcher.BeginInvoke(
                            System.Windows.Threading.DispatcherPriority.Loaded,
                            new Action(() =>
                            {
                                if (!_workbenchClosed && ReferenceEquals(ContentHost.Content, targetMatrix))
                                    targetMatrix.RefreshAll();
                            }));
                    }
                }
                else if (!matrixFresh)
                    _taskMatrixPanel.RefreshAll();
                break;
            case 1:
                // The search page is rebuilt on every visit so its running-state check runs again.
                _searchPanel = BuildSearchStatusPanel();
                SetContentHost(_searchPanel);
                break;
            case 2:
                // The cleaner and system panels are cached and hosted again without a refresh.
                _cleanerPanel ??= new CleanCenterPanel();
                SetContentHost(_cleanerPanel);
                break;
            case 3:
                _systemTweakPanel ??= new SystemTweakPanel();
                SetContentHost(_systemTweakPanel);
                break;
        }
    }

    private static CubicEase CreateContentTransitionEase()
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        ease.Freeze();
        return ease;
    }

    /// <summary>
    /// Hosting the content that is already shown is a no-op, so clicking the current tab doesn't
    /// replay the transition.
    /// </summary>
    internal void SetContentHost(object? content, bool animate = true)
    {
        if (ContentHost is null || ReferenceEquals(ContentHost.Content, content))
        {
            return;
        }

        ContentHost.Content = content;
        if (animate)
        {
            AnimateContentHostTransition();
        }
    }

    /// <summary>
    /// Fades from 0.88 and slides up 4 units over 115 ms; this is skipped under reduced motion.
    /// FillBehavior.Stop hands both properties back to their base values when the animation ends.
    /// </summary>
    private void AnimateContentHostTransition()
    {
        if (ContentHost is null || ClearGlassService.ReducedMotion)
        {
            return;
        }

        // Subtle directional slide + fade rather than an overshooting squash;
        // ~115ms keeps navigation feeling crisp.
        var fade = new DoubleAnimation(0.88, 1, TimeSpan.FromMilliseconds(115))
        {
            EasingFunction = ContentTransitionEase,
            FillBehavior = FillBehavior.Stop
        };
        ContentHost.BeginAnimation(UIElement.OpacityProperty, fade);

        if (ContentHostSlide is not null)
        {
            var settle = new DoubleAnimation(4, 0, TimeSpan.FromMilliseconds(115))
            {
                EasingFunction = ContentTransitionEase,
                FillBehavior = FillBehavior.Stop
            };
            ContentHostSlide.BeginAnimation(TranslateTransform.YProperty, settle);
        }
    }

    private void OnTabFocusClick(object? sender, RoutedEventArgs e)
    {
        SelectTab(0);
    }

    private void OnTabSearchClick(object? sender, RoutedEventArgs e)
    {
        SelectTab(1);
    }

    private void OnTabCleanerClick(object? sender, RoutedEventArgs e)
    {
        SelectTab(2);
    }

    private void OnTabSystemClick(object? sender, RoutedEventArgs e)
    {
        SelectTab(3);
    }

    /// <summary>
    /// Builds the search status card. The running check uses forceRefresh, and a null app counts as
    /// not running. The refresh button re-runs the check and updates the dot and text it captured,
    /// without rebuilding the page. Brushes come from FindResource, which throws if a key is
    /// missing.
    /// </summary>
    private Border BuildSearchStatusPanel()
    {
        Border panel = new Border
        {
            Margin = new Thickness(24)
        };

        StackPanel layout = new StackPanel();
        TextBlock titleText = new TextBlock
        {
            Text = "Everything 极速检索中枢",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("Desktop.Text"),
            Margin = new Thickness(0, 0, 0, 16)
        };
        layout.Children.Add(titleText);

        var isRunning = App.CurrentApp?.EverythingClient.IsEverythingRunning(forceRefresh: true) == true;

        // Status card
        Border statusCard = new Border
        {
            Background = (Brush)FindResource("Desktop.Card"),
            BorderBrush = (Brush)FindResource("Desktop.Border"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 16)
        };

        StackPanel statusContent = new StackPanel();

        // Everything detection hint
        Grid hintRow = new Grid();
        hintRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        hintRow.ColumnDefinitions.Add(new ColumnDefinition());

        Ellipse dot = new Ellipse
        {
            Width = 10,
            Height = 10,
            Fill = isRunning ? Brushes.LimeGreen : Brushes.OrangeRed,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        hintRow.Children.Add(dot);

        TextBlock statusText = new TextBlock
        {
            Text = isRunning
                ? "Everything 正在运行，可使用全盘文件检索。"
                : "Everything 未运行；可继续搜索工作区、桌面与文档。",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.Medium,
            Foreground = (Brush)FindResource("Desktop.Text"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        Grid.SetColumn(statusText, 1);
        hintRow.Children.Add(statusText);
        statusContent.Children.Add(hintRow);

        // Description
        TextBlock descText = new TextBlock
        {
            Text = "在启动台或桌面文件区中输入关键词搜索。Enter 打开，Ctrl+Enter 在资源管理器中定位；实际检索范围取决于 Everything 状态和当前索引。",
            FontSize = 12,
            Foreground = (Brush)FindResource("Desktop.Muted"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        };
        statusContent.Children.Add(descText);

        statusCard.Child = statusContent;
        layout.Children.Add(statusCard);

        // Refresh button
        Button refreshBtn = new Button
        {
            Content = "重新检测 Everything 状态",
            MinHeight = 44,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Padding = new Thickness(14, 8, 14, 8),
            Background = ClearGlassService.Background(
                (Brush)Application.Current.FindResource("Accent.Brush")),
            Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        refreshBtn.Click += (_, _) =>
        {
            var detected = App.CurrentApp?.EverythingClient.IsEverythingRunning(forceRefresh: true) == true;
            dot.Fill = detected ? Brushes.LimeGreen : Brushes.OrangeRed;
            statusText.Text = detected
                ? "Everything 正在运行，可使用全盘文件检索。"
                : "Everything 未运行；可继续搜索工作区、桌面与文档。";
        };
        layout.Children.Add(refreshBtn);

        panel.Child = new ScrollViewer
        {
            Content = layout,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        return panel;
    }

    /// <summary>
    /// Builds a title and a bordered text card inside a scroll viewer, using the same resource keys
    /// as the search page.
    /// </summary>
    private Border BuildRoadmapPlaceholder(string title, string details)
    {
        Border panel = new Border
        {
            Margin = new Thickness(24)
        };

        StackPanel content = new StackPanel();
        content.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("Desktop.Text"),
            Margin = new Thickness(0, 0, 0, 12)
        });

        Border card = new Border
        {
            Background = (Brush)FindResource("Desktop.Card"),
            BorderBrush = (Brush)FindResource("Desktop.Border"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16)
        };
        card.Child = new TextBlock
        {
            Text = details,
            FontSize = 13,
            Foreground = (Brush)FindResource("Desktop.Muted"),
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 20
        };
        content.Children.Add(card);

        panel.Child = new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        return panel;
    }

    internal bool IsClosed => _workbenchClosed;
    /// <summary>
    /// Set just before and again just after Show and activation in ShowHub.
    /// </summary>
    internal long LastShownAtMs { get; private set; }
    /// <summary>
    /// IsActive covers the usual case; otherwise the native foreground window is compared with this
    /// handle, and a window that has no handle yet gives false.
    /// </summary>
    internal bool IsForegroundWindow()
    {
        if (IsActive) return true;
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        return handle != IntPtr.Zero && NativeMethods.GetForegroundWindow() == handle;
    }

    private int _autoHideSuppressDepth;
    /// <summary>
    /// Raises the depth at once; the returned scope lowers it again later, so nested scopes stack.
    /// </summary>
    public IDisposable SuppressAutoHide(int delayMs = 0)
    {
        _autoHideSuppressDepth++;
        return new SuppressScope(this, delayMs);
    }

    public void SetModalDim(bool dim)
    {
        if (ModalDimmer is not null)
            ModalDimmer.Visibility = dim ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Brings the workbench up. It refuses after close or during shutdown and drops any stale child
    /// link. It makes sure a page is hosted, leaves the maximized state, then places the window on
    /// the first show or fits it on later shows. A hidden window may pre-paint its glass. After
    /// Show, either the pre-paint is finalized or a synchronous theme pass runs.
    /// </summary>
    public void ShowHub()
    {
        if (_workbenchClosed || Dispatcher.HasShutdownStarted)
        {
            App.Log("(workbench) skip ShowHub: window already closed or shutting down");
            return;
        }

        // Drop any stale child navigator before the workbench comes back.
        CancelChildNavigation();

        // Content is created lazily, so make sure the workbench is initialized
        // and has a page before it is shown.
        InitializeWorkbench();
        if (ContentHost.Content is null)
            ShowWorkbenchHome(animate: true);

        // Always come up in the normal (non-maximized) state.
        if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;

        // Place the window on first show; later shows fit it to the current monitor.
        if (!_hasPlacedWorkbench)
        {
            WorkbenchPlacement.Place(this);
            _hasPlacedWorkbench = true;
        }
        else
        {
            WorkbenchPlacement.Fit(this);
        }

        // Reset before Show, because the IsVisibleChanged handler raised by Show reads it to
        // decide whether to queue a repaint.
        _prePaintedOnShow = false;
        if (!IsVisible)
        {
            if (ClearGlassService.Enabled && !SystemParameters.HighContrast)
            {
                // Pre-paint the glass while hidden so the first frame is not
                // an opaque placeholder.
                ClearGlassService.SyncLiveExcludedWindows();
                var dpi = VisualTreeHelper.GetDpi(this);
                // Scales below 1 are raised to 1, so the capture rectangle never shrinks below the
                // window size.
                var dpiX = Math.Max(1, dpi.DpiScaleX);
                var dpiY = Math.Max(1, dpi.DpiScaleY);
                // Falls back from Width to ActualWidth to the 1220 default when a size is NaN or 4
                // or less; height works the same way with 880.
                double pw = double.IsFinite(Width) && Width > 4 ? Width : ActualWidth > 4 ? ActualWidth : 1220;
                double ph = double.IsFinite(Height) && Height > 4 ? Height : ActualHeight > 4 ? ActualHeight : 880;
                // The shell sits 12 units in from each edge. Example: Width 1220 at scale 1.5
                // gives a native width of 1196, a capture width of 1794 pixels and a capture left
                // of (Left + 12) × 1.5.
                var hubNative = new Size(Math.Max(4, pw - 24), Math.Max(4, ph - 24));
                var tintRect = new Rect(
                    (Left + 12) * dpiX, (Top + 12) * dpiY,
                    hubNative.Width * dpiX, hubNative.Height * dpiY);
                LiveBackdropCaptureService.CaptureNowSync("HubShell", tintRect, highPriority: true);
                if (ClearGlassService.PrePaintLiveElement(
                    this, HubShell, tintRect, hubNative,
                    blurRadius: 20, out float hubLuma))
                {
                    // A successful pre-paint makes the shell borderless and applies the palette
                    // from the luma it just sampled, so the first frame already has glass.
                    HubShell.BorderThickness = new Thickness(0);
                    _liveBackdropLuma = hubLuma;
                    _lastAppliedPaletteLuma = hubLuma;
                    DesktopSurfacePalette.Apply(this, liveBackdropLuma: _liveBackdropLuma);
                    ApplyBrightBackdropScrim();
                    _prePaintedOnShow = true;
                }
                else
                {
                    DesktopSurfacePalette.Apply(this, liveBackdropLuma: _liveBackdropLuma);
                    ApplyBrightBackdropScrim();
                }
            }
            else
            {
                DesktopSurfacePalette.Apply(this, liveBackdropLuma: _liveBackdropLuma);
                ApplyBrightBackdropScrim();
            }
        }
        LastShownAtMs = Environment.TickCount64;
        if (ReferenceEquals(ContentHost.Content, _accountPanel))
            _accountPanel?.SyncWithAuthState();
        Show();
        if (_prePaintedOnShow)
        {
            // The flag is single-use for this show; afterwards only the glass excluded-window set
            // is synced.
            _prePaintedOnShow = false;
            ClearGlassService.SyncLiveExcludedWindows();
        }
        else
        {
            // preferSync asks the glass repaint for a synchronous pass now that the window is
            // visible.
            ApplyTheme(true);
        }
        WindowChromeService.ActivateForeground(this);
        LastShownAtMs = Environment.TickCount64;
        App.Log($"(workbench) shown; visible={IsVisible}; active={IsActive}");
    }

    private System.Windows.Threading.DispatcherTimer? _navHoldTimer;
    private Button? _navDragCandidate;
    private Button? _navDraggingButton;
    /// <summary>
    /// Press point in NavTabList coordinates; the hold and move checks measure drift from it.
    /// </summary>
    private Point _navPressStart;
    /// <summary>
    /// Distance from the button's top to the press point, subtracted from the pointer so the button
    /// keeps its grip.
    /// </summary>
    private double _navDragGrabOffsetY;
    private TranslateTransform? _navDragTransform;
    /// <summary>
    /// Button order when the drag began; restored on Esc and compared with the final order before
    /// saving.
    /// </summary>
    private List<Button>? _navOrderBeforeDrag;
    private bool _isReorderingNav;
    /// <summary>
    /// True only while a swap or restore is moving children; capture-loss handling and
    /// EndNavReorder ignore events raised during that time.
    /// </summary>
    private bool _swappingNavChild;
    /// <summary>
    /// Last sampled backdrop luma; null until a sample or a pre-paint provides one.
    /// </summary>
    private float? _liveBackdropLuma;
    /// <summary>
    /// Luma of the last palette pass; -1 means none, which makes the next luminance change repaint.
    /// </summary>
    private float _lastAppliedPaletteLuma = -1f;
    private bool _prePaintedOnShow;
    /// <summary>
    /// False until the first ShowHub places the window; later shows only fit it to the monitor.
    /// </summary>
    private bool _hasPlacedWorkbench;
}
