/*
 * Drives a cleanup hub with five panes (overview, basic, system, tencent, analysis), of which
 * SelectSection shows one at a time. Scans fill _basicGroups, _tencentGroups and _systemOps, and
 * UpdateOverviewSummary folds all three into the hero gauge, the overview cards and the nav size
 * labels. Every long operation shares one _busy flag and one _activeCts: it sets both, disables
 * buttons through SetOperationButtonsEnabled, and clears them again in finally before recomputing
 * the summary. Destructive actions first await ConfirmAsync, whose sheet buttons complete a
 * TaskCompletionSource. They then run CleanExecutor or SystemCleanService, show ShowResult,
 * refresh the volume and rescan. Theme handlers are attached on Loaded and detached on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SydaFen.Services.Appearance;
using SydaFen.Services.Maintenance;
using SydaFen.Services.Maintenance.Clean;

namespace SydaFen.Views.Hub;

public partial class CleanCenterPanel : System.Windows.Controls.UserControl
{
    // 检视弹层配色——预创建并冻结的静态画刷，避免每次打开弹层重复 `new SolidColorBrush(...)` 增加 GC 压力。
    private static readonly Brush InspectSafeBg      = FreezeBrush(Color.FromArgb(0x16, 0x34, 0xD3, 0x99));
    private static readonly Brush InspectSafeBorder  = FreezeBrush(Color.FromArgb(0x66, 0x34, 0xD3, 0x99));
    private static readonly Brush InspectSafeBadgeBg = FreezeBrush(Color.FromArgb(0x33, 0x34, 0xD3, 0x99));
    private static readonly Brush InspectSafeFg      = FreezeBrush(Color.FromRgb(0x34, 0xD3, 0x99));
    /// <summary>
    /// The Sug* brushes mirror the Safe* brushes field for field; OpenInspectSheet picks one whole
    /// set by whether the inspected level is Safe.
    /// </summary>
    private static readonly Brush InspectSugBg       = FreezeBrush(Color.FromArgb(0x16, 0xFB, 0xBF, 0x24));
    private static readonly Brush InspectSugBorder   = FreezeBrush(Color.FromArgb(0x66, 0xFB, 0xBF, 0x24));
    private static readonly Brush InspectSugBadgeBg  = FreezeBrush(Color.FromArgb(0x33, 0xFB, 0xBF, 0x24));
    private static readonly Brush InspectSugFg       = FreezeBrush(Color.FromRgb(0xFB, 0xBF, 0x24));

    /// <summary>
    /// The same instance is kept for the panel's lifetime; PopulateGroups clears and refills it, so
    /// the bound list and the overview sums always read the latest basic scan.
    /// </summary>
    private readonly ObservableCollection<CleanGroupVm> _basicGroups = new();
    /// <summary>
    /// Filled once on the first estimate refresh, then updated in place, so the user's ticks and
    /// the bound list survive later refreshes.
    /// </summary>
    private readonly ObservableCollection<SystemOpVm> _systemOps = new();
    /// <summary>
    /// Refilled by each tencent scan through PopulateGroups, like _basicGroups.
    /// </summary>
    private readonly ObservableCollection<CleanGroupVm> _tencentGroups = new();

    private string _activeSection = "overview";
    /// <summary>
    /// Set only after RefreshSystemEstimatesAsync has returned. SelectSection uses it to load
    /// estimates on the first visit, and the overview system card shows "—" until it is true.
    /// </summary>
    private bool _systemLoaded;
    private bool _subscribed;
    /// <summary>
    /// One flag for every section: scan, clean and system run entry points return early while it is
    /// set. The hero action button instead treats it as a request to cancel.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set only when a comprehensive scan finishes without cancellation. Until then the hero button
    /// always scans, and the inspect and suggested-clean controls stay hidden.
    /// </summary>
    private bool _hasScannedOverview;
    /// <summary>
    /// At most one operation owns this at a time. It is created when the operation starts, and
    /// disposed and nulled in its finally. Stop buttons cancel whichever operation currently owns
    /// it; the system run never creates one.
    /// </summary>
    private CancellationTokenSource? _activeCts;
    /// <summary>
    /// Non-null only while ConfirmAsync is waiting for the user.
    /// </summary>
    private TaskCompletionSource<bool>? _confirmTcs;
    /// <summary>
    /// Created on the first visit to the analysis pane and reused afterwards; ApplyTheme forwards
    /// to it when present.
    /// </summary>
    private StorageCleanerPanel? _analysisPanel;
    /// <summary>
    /// Set by LoadSystemVolumeAsync; the hero gauge's reclaim fraction is measured against its
    /// Total.
    /// </summary>
    private DiskVolume? _systemVolume;
    // 当前正在检视的清理等级（安全/建议）。
    private CleanSafety _inspectSafety = CleanSafety.Safe;
    // 当前检视弹层订阅了 SelectionChanged 的行，关闭弹层时解绑以防止监听器泄漏。
    private List<CleanRowVm>? _inspectSubscribedRows;
    // 上次应用主题的时间戳：Loaded 时若 150ms 内已应用过主题，则跳过重复的 ApplyTheme。
    private long _lastThemeTick;

    public CleanCenterPanel()
    {
        InitializeComponent();
        // Runs before the first Loaded, so the constructor's timestamp is what lets OnPanelLoaded
        // skip a second application within 150 ms.
        ApplyTheme();
        // IsLoaded is still false here, so AnimatePaneIn shows the overview pane at once instead
        // of animating it.
        SelectSection("overview");

        // Loaded and Unloaded can fire repeatedly as the control enters and leaves the tree; the
        // handlers pair the static event subscriptions with those transitions.
        Loaded += OnPanelLoaded;
        Unloaded += OnPanelUnloaded;
    }

    private async void OnPanelLoaded(object sender, RoutedEventArgs e)
    {
        // _subscribed keeps each static event holding at most one handler from this panel, however
        // often Loaded fires.
        if (!_subscribed)
        {
            ThemeService.ThemeChanged += ApplyTheme;
            AppearanceService.Changed += ApplyTheme;
            _subscribed = true;
        }

        // Example: the constructor applied the theme at tick T. If Loaded arrives at T+100 the
        // difference is 100, which is not above 150, so the call is skipped; at T+400 the theme is
        // reapplied.
        if (Environment.TickCount64 - _lastThemeTick > 150)
        {
            ApplyTheme();
        }

        // Refreshes the drive shown in the hero every time the panel is loaded; failures are
        // swallowed inside.
        await LoadSystemVolumeAsync();
    }

    private void OnPanelUnloaded(object sender, RoutedEventArgs e)
    {
        // Static events would otherwise keep this panel reachable and keep calling ApplyTheme
        // after it has left the tree.
        if (_subscribed)
        {
            ThemeService.ThemeChanged -= ApplyTheme;
            AppearanceService.Changed -= ApplyTheme;
            _subscribed = false;
        }
    }

    public void ApplyTheme()
    {
        // Theme events can arrive on a non-UI thread; the call is re-posted to the dispatcher, and
        // dropped once the dispatcher has begun shutting down.
        if (!Dispatcher.CheckAccess())
        {
            if (!Dispatcher.HasShutdownStarted)
            {
                _ = Dispatcher.BeginInvoke(new Action(ApplyTheme));
            }
            return;
        }

        // Timestamp read by OnPanelLoaded to suppress a duplicate application.
        _lastThemeTick = Environment.TickCount64;
        DesktopSurfacePalette.Apply(this, isClearGlass: true);
        UpdateHeroButtonGradient();
        // The gauge and the progress control are invalidated so they redraw with the newly applied
        // palette.
        HeroGauge?.InvalidateVisual();
        BasicProgress?.InvalidateVisual();
        _analysisPanel?.ApplyTheme();
    }

    /// <summary>用当前 Desktop.Action 主色为 HeroScanButton 计算动态渐变 Background。
    /// 从主色（左上）渐变到同色系更浅版本（右下，向白色混合 0.25）。
    /// 主题切换（ApplyTheme）时按新主色重算，换肤立即生效无需重启。</summary>
    private void UpdateHeroButtonGradient()
    {
        if (HeroScanButton == null) return;
        // Falls back to a fixed color when the resource is missing or is not a SolidColorBrush.
        var action = TryFindResource("Desktop.Action") as SolidColorBrush;
        var baseColor = action?.Color ?? Color.FromRgb(0x25, 0x63, 0xEB);
        // 向白色混合 0.25 的"更浅"末端色
        var light = Color.FromRgb(
            (byte)Math.Round(baseColor.R + (255 - baseColor.R) * 0.25),
            (byte)Math.Round(baseColor.G + (255 - baseColor.G) * 0.25),
            (byte)Math.Round(baseColor.B + (255 - baseColor.B) * 0.25));
        var gradient = new LinearGradientBrush(
            startPoint: new System.Windows.Point(0, 0),
            endPoint: new System.Windows.Point(1, 1),
            startColor: baseColor,
            endColor: light);
        // A new frozen brush is built on every theme change and replaces the previous one, so the
        // gradient follows the current accent color.
        gradient.Freeze();
        HeroScanButton.Background = gradient;
    }

    private IDisposable? SuppressHubAutoHide(int delayMs = 0)
    {
        // Returns null when the panel is not hosted in a UtilityHubWindow. Callers hold the result
        // in a using declaration, which accepts null, so the value is disposed when the caller's
        // scope ends.
        var window = Window.GetWindow(this) as UtilityHubWindow;
        return window?.SuppressAutoHide(delayMs);
    }

    private async Task LoadSystemVolumeAsync()
    {
        try
        {
            // Volume enumeration runs on the thread pool so the UI thread is not blocked.
            var volumes = await Task.Run(DiskAnalysisService.GetVolumes);
            // Prefers the volume flagged as system, otherwise the first one. With an empty list
            // nothing is set and the hero keeps its previous text.
            var system = volumes.FirstOrDefault(v => v.IsSystem) ?? volumes.FirstOrDefault();
            if (system is null)
            {
                return;
            }

            _systemVolume = system;
            // The trailing backslash is trimmed, so a root such as "C:\" is shown as "C:".
            HeroDriveLabel.Text = system.Root.TrimEnd('\\') + " 系统盘";
            HeroCapacity.Text = $"{system.Summary} · 已用 {system.UsedPercent:0.#}%";
            // Guards against a zero Total. Example: Used 60 and Total 240 give 0.25.
            HeroGauge.UsedFraction = system.Total > 0 ? (double)system.Used / system.Total : 0;
            UpdateOverviewSummary();
        }
        catch
        {
            // 磁盘信息为辅助展示，读取失败不阻断主流程。
        }
    }

    private void OnNavClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        // Maps the clicked button's x:Name to a section key; any other sender name falls back to
        // the overview.
        var key = button.Name switch
        {
            nameof(NavOverview) => "overview",
            nameof(NavBasic) => "basic",
            nameof(NavSystem) => "system",
            nameof(NavTencent) => "tencent",
            nameof(NavAnalysis) => "analysis",
            _ => "overview"
        };
        SelectSection(key);
    }

    internal void SelectSection(string key)
    {
        // Stored for the panel's own state; nothing below reads it back.
        _activeSection = key;

        // Tag "active" marks the selected nav button and null clears the others, so exactly one of
        // the five carries it.
        NavOverview.Tag = key == "overview" ? "active" : null;
        NavBasic.Tag = key == "basic" ? "active" : null;
        NavSystem.Tag = key == "system" ? "active" : null;
        NavTencent.Tag = key == "tencent" ? "active" : null;
        NavAnalysis.Tag = key == "analysis" ? "active" : null;

        PaneOverview.Visibility = key == "overview" ? Visibility.Visible : Visibility.Collapsed;
        PaneBasic.Visibility = key == "basic" ? Visibility.Visible : Visibility.Collapsed;
        PaneSystem.Visibility = key == "system" ? Visibility.Visible : Visibility.Collapsed;
        PaneTencent.Visibility = key == "tencent" ? Visibility.Visible : Visibility.Collapsed;
        PaneAnalysis.Visibility = key == "analysis" ? Visibility.Visible : Visibility.Collapsed;

        // The first arm is cast to FrameworkElement so every arm of the switch shares one type.
        var activePane = key switch
        {
            "basic" => (FrameworkElement)PaneBasic,
            "system" => PaneSystem,
            "tencent" => PaneTencent,
            "analysis" => PaneAnalysis,
            _ => PaneOverview
        };
        AnimatePaneIn(activePane);

        // The system pane loads its estimates lazily and fire-and-forget on the first visit. Once
        // _systemLoaded is set, later visits reuse the existing values.
        if (key == "system" && !_systemLoaded)
        {
            _ = RefreshSystemEstimatesAsync();
        }
        else if (key == "analysis" && _analysisPanel is null)
        {
            // The analysis panel is created on the first visit only and then kept as the host's
            // content.
            _analysisPanel = new StorageCleanerPanel(true, null, true);
            AnalysisHost.Content = _analysisPanel;
        }
    }

    private void AnimatePaneIn(FrameworkElement pane)
    {
        // Under reduced motion, or before the control is loaded, the pane is put straight into its
        // final state.
        if (ClearGlassService.ReducedMotion || !IsLoaded)
        {
            pane.Opacity = 1;
            pane.RenderTransform = Transform.Identity;
            return;
        }

        // A fresh transform is created on each call, so the pane starts 8 px lower and fully
        // transparent, then eases up and in over 180 ms.
        var translate = new TranslateTransform(0, 8);
        pane.RenderTransform = translate;
        pane.Opacity = 0;
        var duration = TimeSpan.FromMilliseconds(180);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        pane.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, duration) { EasingFunction = ease });
        translate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(8, 0, duration) { EasingFunction = ease });
    }

    private void OnPanelSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        if (OverviewCardsGrid is not null)
        {
            // The breakpoint is 760: at an ActualWidth of 700 the cards use 2 columns and the
            // system operations 1; at 900 they use 4 and 2.
            OverviewCardsGrid.Columns = ActualWidth < 760 ? 2 : 4;
        }

        // The system list's UniformGrid is produced by its items panel template, so it has to be
        // found in the visual tree. It is null until the list has generated its panel.
        var grid = FindVisualChild<UniformGrid>(SystemOpsList);
        if (grid is not null)
        {
            grid.Columns = ActualWidth < 760 ? 1 : 2;
        }
    }

    /// <summary>
    /// Depth-first and pre-order: it returns the first match found, checking each child before
    /// descending into it, and returns null when none exists.
    /// </summary>
    private static T? FindVisualChild<T>(System.Windows.DependencyObject parent) where T : System.Windows.DependencyObject
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
            {
                return typed;
            }

            var result = FindVisualChild<T>(child);
            if (result is not null)
            {
                return result;
            }
        }

        return null;
    }

    private void OnCardGoBasic(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        SelectSection("basic");
    }

    private void OnCardGoSystem(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        SelectSection("system");
    }

    private void OnCardGoTencent(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        SelectSection("tencent");
    }

    private async void OnHeroActionClick(object sender, RoutedEventArgs e)
    {
        // While an operation runs, the hero button acts as stop by cancelling the current token
        // source.
        if (_busy)
        {
            _activeCts?.Cancel();
            return;
        }

        var safeItems = GetHeroSafeSelectedItems();
        var safeReclaimable = safeItems.Sum(i => i.Bytes);
        // Scans again when nothing has been scanned yet, or when the ticked safe items total 0 B
        // (for example after a clean). Otherwise it runs the one-click safe clean.
        if (!_hasScannedOverview || safeReclaimable == 0)
        {
            await RunComprehensiveScanAsync();
            return;
        }

        await RunHeroOneClickCleanAsync();
    }

    private async void OnHeroRescanClick(object sender, RoutedEventArgs e)
    {
        // Rescanning is ignored while busy rather than cancelling, unlike the main hero button.
        if (_busy)
        {
            return;
        }
        await RunComprehensiveScanAsync();
    }

    private async Task RunComprehensiveScanAsync()
    {
        // Guard for direct callers such as ExecuteHeroCleanAsync, which must clear _busy before
        // calling.
        if (_busy)
        {
            return;
        }

        // _busy is set before the token source exists, so a hero click during the scan reaches the
        // cancel path.
        _busy = true;
        _activeCts = new CancellationTokenSource();
        var ct = _activeCts.Token;

        HeroGauge.Scanning = true;
        HeroGauge.CenterText = "扫描中";
        HeroGauge.CenterCaption = "正在评估空间";
        HeroScanButtonText.Text = "停止扫描";
        HeroSuggestedCleanButton.Visibility = Visibility.Collapsed;
        HeroRescanButton.Visibility = Visibility.Collapsed;
        HeroInspectBar.Visibility = Visibility.Collapsed;
        OverviewStatus.Text = "正在并行扫描基础垃圾、微信/QQ 缓存与系统组件…";
        SetOperationButtonsEnabled(false);

        try
        {
            // 基础垃圾、腾讯缓存与系统清理预估三者并行执行，全部完成后再刷新总览。
            var basicTask = ScanBasicCoreAsync(ct);
            var tencentTask = ScanTencentCoreAsync(ct);
            // All three start on the UI thread and interleave at their awaits, each writing only
            // its own collection and controls.
            var systemTask = RefreshSystemEstimatesAsync(ct);

            // If any task is cancelled, awaiting WhenAll throws an
            // OperationCanceledException-derived exception. Sections whose task had already
            // finished keep their new data, hence "partial results".
            await Task.WhenAll(basicTask, tencentTask, systemTask);
            // Reached only when all three tasks completed, so a cancelled first scan leaves the
            // hero in its waiting state.
            _hasScannedOverview = true;
            UpdateOverviewSummary();

            OverviewStatus.Text = "全面扫描完成 · 勾选确认后可一键安全释放";
        }
        catch (OperationCanceledException)
        {
            OverviewStatus.Text = "扫描已取消 · 已展示部分结果";
        }
        finally
        {
            // Scanning is cleared before UpdateOverviewSummary, because that method leaves the
            // hero texts untouched while the gauge is scanning.
            HeroGauge.Scanning = false;
            _busy = false;
            _activeCts?.Dispose();
            _activeCts = null;
            SetOperationButtonsEnabled(true);
            UpdateOverviewSummary();
        }
    }

    /// <summary>按清理等级聚合已扫描到的条目（基础垃圾 + 腾讯缓存），含 0 B 的已扫描空项。
    /// 排序：磁盘占用（大→小） → 条目名称，保证同一扫描结果的顺序稳定。
    /// 系统清理（SystemCleanEstimate）是实时预估而非扫描条目，不参与本聚合。</summary>
    private List<(string GroupName, CleanRowVm Row)> GetHeroRowsBySafety(CleanSafety safety)
    {
        // Example: safe rows of 2 GB "B", 2 GB "A" and 0 B "C" come back in the order A, B, C.
        // Rows with equal bytes are ordered by name, so the order stays stable between calls.
        return _basicGroups.Concat(_tencentGroups)
            .SelectMany(g => g.Rows.Where(r => r.Item.Rule.Safety == safety).Select(r => (GroupName: g.Name, Row: r)))
            .OrderByDescending(x => x.Row.Item.Bytes)
            .ThenBy(x => x.Row.Name)
            .ToList();
    }

    /// <summary>返回当前已扫描到的、默认安全等级已勾选的真实磁盘条目列表。</summary>
    private List<CleanScanItem> GetHeroSafeSelectedItems()
    {
        // Includes ticked 0 B rows; callers that clean filter on Bytes > 0 themselves.
        var selected = new List<CleanScanItem>();
        selected.AddRange(_basicGroups.SelectMany(g => g.Rows).Where(r => r.IsSelected && r.Item.Rule.Safety == CleanSafety.Safe).Select(r => r.Item));
        selected.AddRange(_tencentGroups.SelectMany(g => g.Rows).Where(r => r.IsSelected && r.Item.Rule.Safety == CleanSafety.Safe).Select(r => r.Item));
        return selected;
    }

    /// <summary>返回当前建议清理项的真实磁盘条目列表：优先取已勾选项，无勾选时回退为全部非空建议项。</summary>
    private List<CleanScanItem> GetHeroSuggestedTargetItems()
    {
        // Example: suggested rows A (300 MB, ticked) and B (100 MB, unticked) give [A]. With
        // nothing ticked the result is [A, B]; 0 B rows never take part.
        var all = GetHeroRowsBySafety(CleanSafety.Suggested).Where(x => x.Row.Item.Bytes > 0).ToList();
        var selected = all.Where(x => x.Row.IsSelected).Select(x => x.Row.Item).ToList();
        return selected.Count > 0 ? selected : all.Select(x => x.Row.Item).ToList();
    }

    private async void OnHeroSuggestedCleanClick(object sender, RoutedEventArgs e)
    {
        // The suggested clean is offered only after a full overview scan.
        if (_busy || !_hasScannedOverview)
        {
            return;
        }
        await RunHeroSuggestedCleanAsync();
    }

    private async Task RunHeroOneClickCleanAsync()
    {
        // Empty rows are dropped so the confirmation counts only items that hold data.
        var items = GetHeroSafeSelectedItems().Where(i => i.Bytes > 0).ToList();
        if (items.Count == 0)
        {
            OverviewStatus.Text = "当前没有可一键安全释放的已勾选项，请前往各分类查看。";
            return;
        }

        var totalSize = items.Sum(i => i.Bytes);
        var risks = new List<string>();
        if (items.Any(i => i.Rule.IsRecycleBin))
        {
            risks.Add("• 回收站将被永久清空，无法恢复。");
        }
        if (items.Any(i => i.ProcessRunning))
        {
            risks.Add("• 部分程序正在运行，被占用的文件会自动跳过。");
        }

        // This note is always added, so the safe-clean confirmation always shows a risk list.
        risks.Add("• 系统组件需管理员权限，请前往「系统清理」单独执行。");

        await ExecuteHeroCleanAsync(items,
            confirmTitle: "确认一键安全清理",
            confirmBody: $"即将清理 {items.Count} 类安全缓存与垃圾（预计释放 {DiskAnalysisService.FormatBytes(totalSize)}），不会影响账号、聊天数据库或个人文件。",
            risks: risks);
    }

    private async Task RunHeroSuggestedCleanAsync()
    {
        var items = GetHeroSuggestedTargetItems();
        if (items.Count == 0)
        {
            OverviewStatus.Text = "当前没有可清理的建议项。";
            return;
        }

        var totalSize = items.Sum(i => i.Bytes);
        var risks = new List<string>
        {
            "• 建议项通常包含开发包/构建缓存、影音解码缓存或历史聊天原图/视频。",
            "• 清理后开发依赖或缓存可能需要重新下载，已删除的聊天原图/视频本地将无法查看。"
        };
        // At most six items are listed in detail. With 9 items, six lines are shown followed by
        // "remaining 3".
        foreach (var item in items.Take(6))
        {
            risks.Add($"• {item.Rule.Name} ({item.SizeText})：{item.Rule.Description}");
        }
        if (items.Count > 6)
        {
            risks.Add($"• 以及其余 {items.Count - 6} 个建议清理项。");
        }

        await ExecuteHeroCleanAsync(items,
            confirmTitle: "确认一键清理建议项",
            confirmBody: $"即将清理 {items.Count} 类建议释放项（预计释放 {DiskAnalysisService.FormatBytes(totalSize)}）。聊天数据库与账号配置受严格保护。",
            risks: risks);
    }

    private async Task ExecuteHeroCleanAsync(List<CleanScanItem> items, string confirmTitle, string confirmBody, List<string> risks)
    {
        // Declining the confirmation returns before any state changes, so _busy and _activeCts are
        // set only for a confirmed clean.
        if (!await ConfirmAsync(confirmTitle, confirmBody, risks))
        {
            return;
        }

        _busy = true;
        _activeCts = new CancellationTokenSource();

        HeroGauge.Scanning = true;
        HeroScanButtonText.Text = "清理中…";
        HeroSuggestedCleanButton.Visibility = Visibility.Collapsed;
        HeroInspectBar.Visibility = Visibility.Collapsed;
        SetOperationButtonsEnabled(false);

        try
        {
            // No progress reporter is passed here; the hero shows only the gauge's scanning state.
            var outcome = await CleanExecutor.ExecuteAsync(items, null, _activeCts.Token);
            // PerRule is looked up by rule Id. Rules missing from it, or with 0 freed bytes, are
            // left out of the breakdown.
            var perRule = items.Select(i => (i.Rule.Name, outcome.PerRule.GetValueOrDefault(i.Rule.Id))).Where(x => x.Item2 > 0).ToList();
            ShowResult(outcome.FreedBytes, perRule);

            await LoadSystemVolumeAsync();
            // _busy must be cleared first, because RunComprehensiveScanAsync returns immediately
            // while it is set. The rescan then sets its own token source and clears it in its own
            // finally.
            _busy = false;
            await RunComprehensiveScanAsync();
        }
        catch (OperationCanceledException)
        {
            OverviewStatus.Text = "清理已取消。";
        }
        finally
        {
            // Runs after the nested rescan has finished, and restores the idle state whether the
            // clean succeeded, was cancelled or was declined partway.
            HeroGauge.Scanning = false;
            _busy = false;
            _activeCts?.Dispose();
            _activeCts = null;
            SetOperationButtonsEnabled(true);
            UpdateOverviewSummary();
        }
    }

    /// <summary>刷新「总览」各分类大小与清理风险的动态计算结果。</summary>
    private void UpdateOverviewSummary()
    {
        // 基础垃圾与回收站分开统计，分别显示在两张卡片上。
        var generalBasicBytes = _basicGroups.SelectMany(g => g.Rows).Where(r => !r.Item.Rule.IsRecycleBin).Sum(r => r.Item.Bytes);
        // The recycle bin is summed separately so it gets its own card; the basic nav label adds
        // the two back together.
        var recycleBinBytes = _basicGroups.SelectMany(g => g.Rows).Where(r => r.Item.Rule.IsRecycleBin).Sum(r => r.Item.Bytes);
        var tencentBytes = _tencentGroups.SelectMany(g => g.Rows).Sum(r => r.Item.Bytes);
        // Only visible operations with a positive byte estimate count; a null or zero estimate
        // adds nothing.
        var systemEstimatedBytes = _systemOps.Where(o => o.IsVisible && o.Estimate?.Bytes is > 0).Sum(o => o.Estimate!.Bytes!.Value);
        var safeSelectedReclaimable = GetHeroSafeSelectedItems().Sum(i => i.Bytes);
        // Empty safe rows are excluded so the inspect button's count matches what the sheet will
        // list.
        var heroSafeRows = GetHeroRowsBySafety(CleanSafety.Safe).Where(x => x.Row.Item.Bytes > 0).ToList();
        // Kept with 0 B rows so the ticked and total sums below see the full list; the count on
        // the next lines uses only non-empty rows.
        var heroSuggestedRows = GetHeroRowsBySafety(CleanSafety.Suggested);
        var heroSuggestedItems = heroSuggestedRows.Where(x => x.Row.Item.Bytes > 0).ToList();
        var heroSuggestedCount = heroSuggestedItems.Count;
        var heroSuggestedCheckedBytes = heroSuggestedRows.Where(x => x.Row.IsSelected).Sum(x => x.Row.Item.Bytes);
        var heroSuggestedAllBytes = heroSuggestedRows.Sum(x => x.Row.Item.Bytes);
        // 建议项一键按钮的大小默认按已勾选计算；如无勾选，回退为建议项全量。
        var heroSuggestedCleanableBytes = heroSuggestedCheckedBytes > 0 ? heroSuggestedCheckedBytes : heroSuggestedAllBytes;

        var basicCleanBytes = generalBasicBytes + recycleBinBytes;
        // Max(1, …) prevents division by zero. Example: basic 200 MB, tencent 300 MB and system
        // 500 MB give a total of 1000 MB, so the basic bar reads 20; when everything is 0 every
        // bar reads 0.
        var totalCleanable = Math.Max(1, basicCleanBytes + tencentBytes + systemEstimatedBytes);
        // "—" means the section has not been scanned; a scanned but empty section shows a
        // formatted 0.
        OvBasicSize.Text = _basicGroups.Count > 0 ? DiskAnalysisService.FormatBytes(generalBasicBytes) : "—";
        OvRecycleSize.Text = _basicGroups.Count > 0 ? DiskAnalysisService.FormatBytes(recycleBinBytes) : "—";
        // After an overview scan the tencent card shows a byte value even when no groups were
        // found.
        OvTencentSize.Text = _tencentGroups.Count > 0 || _hasScannedOverview ? DiskAnalysisService.FormatBytes(tencentBytes) : "—";
        // The system card shows "—" before estimates load, the placeholder text when they sum to
        // 0, and a "≥"-prefixed size otherwise.
        OvSystemSize.Text = _systemLoaded ? (systemEstimatedBytes > 0 ? "≥ " + DiskAnalysisService.FormatBytes(systemEstimatedBytes) : "待执行") : "—";

        OvBasicBar.Value = generalBasicBytes * 100.0 / totalCleanable;
        OvRecycleBar.Value = recycleBinBytes * 100.0 / totalCleanable;
        OvTencentBar.Value = tencentBytes * 100.0 / totalCleanable;
        OvSystemBar.Value = systemEstimatedBytes * 100.0 / totalCleanable;

        NavBasicSize.Text = _basicGroups.Count > 0 ? DiskAnalysisService.FormatBytes(basicCleanBytes) : "";
        NavTencentSize.Text = tencentBytes > 0 ? DiskAnalysisService.FormatBytes(tencentBytes) : "";
        NavSystemSize.Text = systemEstimatedBytes > 0 ? DiskAnalysisService.FormatBytes(systemEstimatedBytes) : "";

        // While the gauge is scanning, the hero keeps the texts set by the running operation.
        if (!HeroGauge.Scanning)
        {
            if (_hasScannedOverview)
            {
                var safeReclaimable = DiskAnalysisService.FormatBytes(safeSelectedReclaimable);
                HeroReclaimable.Text = safeReclaimable;
                HeroGauge.CenterText = safeReclaimable;
                HeroGauge.CenterCaption = "可安全释放";
                // Measured against the whole system volume. Example: 5 GB of ticked safe items on
                // a 200 GB volume gives 0.025; without a volume the fraction is 0.
                HeroGauge.ReclaimFraction = _systemVolume is { Total: > 0 } vol ? (double)safeSelectedReclaimable / vol.Total : 0;

                // With nothing ticked in the safe level, the main button offers a rescan instead
                // of a clean.
                HeroScanButtonText.Text = safeSelectedReclaimable > 0 ? "一键清理安全项 " + safeReclaimable : "重新全面扫描";

                // Visible whenever any suggested bytes exist, but enabled only when idle and the
                // amount it would clean is above 0.
                HeroSuggestedCleanButton.Visibility = heroSuggestedAllBytes > 0 ? Visibility.Visible : Visibility.Collapsed;
                HeroSuggestedCleanButton.Content = "一键清理建议项 · " + DiskAnalysisService.FormatBytes(heroSuggestedCleanableBytes);
                HeroSuggestedCleanButton.IsEnabled = !_busy && heroSuggestedCleanableBytes > 0;

                HeroRescanButton.Visibility = Visibility.Visible;

                HeroInspectBar.Visibility = Visibility.Visible;
                HeroInspectSafeButton.Content = $"🟢 查看安全清理项 ({heroSafeRows.Count}) · 为什么可安全清理？";
                HeroInspectSuggestedButton.Content = $"🟡 查看建议清理项 ({heroSuggestedCount}) · 为什么建议清理？";
            }
            else
            {
                // Before the first completed overview scan, every hero element is reset to the
                // waiting state.
                HeroReclaimable.Text = "— GB";
                HeroGauge.CenterText = "—";
                HeroGauge.CenterCaption = "等待扫描";
                HeroGauge.ReclaimFraction = 0;

                HeroScanButtonText.Text = "开始全面扫描";
                HeroSuggestedCleanButton.Visibility = Visibility.Collapsed;
                HeroRescanButton.Visibility = Visibility.Collapsed;
                HeroInspectBar.Visibility = Visibility.Collapsed;
            }
        }
    }

    // ----- 清理结果「查看」检视弹层 -----
    // 总览「扫描完成后」的查看按钮：弹出对应等级中非空的已扫描条目清单，
    // 附可清理原因解释，并可清理当前清单中已勾选的项。
    private void OnInspectSafeClick(object sender, RoutedEventArgs e)
    {
        // Inspect sheets cannot open during an operation.
        if (_busy) return;
        OpenInspectSheet(CleanSafety.Safe);
    }

    private void OnInspectSuggestedClick(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        OpenInspectSheet(CleanSafety.Suggested);
    }

    internal void OpenInspectSheet(CleanSafety safety)
    {
        // 若弹层已处于显示状态（用户连续点两个「查看」），先解绑上一等级的行订阅。
        DetachInspectSubscriptions();

        // Remembered so OnInspectCleanClick knows which flow to run after the sheet closes.
        _inspectSafety = safety;
        var isSafe = safety == CleanSafety.Safe;

        InspectTitle.Text = isSafe ? "可安全清理项" : "建议清理项";
        InspectBadgeText.Text = isSafe ? "安全 · 默认勾选" : "建议 · 按需清理";
        InspectBadgeText.Foreground = isSafe ? InspectSafeFg : InspectSugFg;
        InspectBadge.Background = isSafe ? InspectSafeBadgeBg : InspectSugBadgeBg;
        InspectReasonCard.Background = isSafe ? InspectSafeBg : InspectSugBg;
        InspectReasonCard.BorderBrush = isSafe ? InspectSafeBorder : InspectSugBorder;
        InspectReasonHeading.Foreground = isSafe ? InspectSafeFg : InspectSugFg;
        InspectReasonHeading.Text = isSafe ? "为什么可安全清理？" : "为什么建议清理？";
        InspectReasonBody.Text = isSafe
            ? "这些内容主要是浏览器网页缓存、着色器/GPU 缓存、应用运行日志、24 小时前的临时文件以及微信/QQ 缩略图与临时缓存。软件重新打开时会自动重建，绝不触碰聊天记录数据库（*.db）、账号登录态、书签密码或个人文档。"
            : "这些内容通常体积较大，包含开发包与构建缓存（如 npm/pip/Gradle）、剪映/Adobe 等媒体解码缓存，以及超过保留天数的聊天图片/视频等。清理后不会损坏软件或消息数据库，但部分缓存可能需要重新下载，历史聊天原图/视频本地将无法查看，建议核对后再清理。";

        // Only non-empty rows are listed. Each one wraps the same CleanRowVm shown in its section,
        // so ticking a row here also changes the section lists and the hero sums.
        var rows = GetHeroRowsBySafety(safety).Where(x => x.Row.Item.Bytes > 0).Select(x => new InspectRowVm(x.GroupName, x.Row)).ToList();

        // 订阅行的 SelectionChanged，使「清理所选」按钮按当前已勾选集合动态更新。记录订阅关系以便关闭弹层时解绑。
        _inspectSubscribedRows = rows.Select(x => x.Row).ToList();
        // Each row notifies the sheet so its clean button tracks the current ticks.
        foreach (var row in _inspectSubscribedRows)
        {
            row.SelectionChanged += OnInspectRowSelectionChanged;
        }

        InspectItems.ItemsSource = rows;
        // The empty text is shown only when the level has no non-empty rows.
        InspectEmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        InspectEmptyText.Text = isSafe ? "当前未发现可安全清理的残留文件。" : "当前未发现建议清理的较大缓存项。";

        // Called after the rows are subscribed, so the button reflects the ticks that are already
        // set.
        UpdateInspectCleanButton();
        InspectSheet.Visibility = Visibility.Visible;
    }

    private void OnInspectRowSelectionChanged()
    {
        UpdateInspectCleanButton();
    }

    private void UpdateInspectCleanButton()
    {
        if (InspectCleanButton is null)
        {
            return;
        }
        // Reads the subscribed list, which holds exactly the rows currently listed in the sheet.
        var rows = _inspectSubscribedRows;
        if (rows is null || rows.Count == 0)
        {
            InspectCleanButton.Content = "暂无可清理项";
            InspectCleanButton.IsEnabled = false;
            return;
        }

        var selected = rows.Where(r => r.IsSelected).ToList();
        var selectedBytes = selected.Sum(r => r.Item.Bytes);
        // 未勾选时置灰并提示「请先勾选要清理的项」。
        InspectCleanButton.Content = selected.Count > 0
            ? "立即清理所选 · " + DiskAnalysisService.FormatBytes(selectedBytes)
            : "请先勾选要清理的项";
        // Requires the idle state, at least one tick and a positive total. Example: ticking a 1.2
        // GB row and a 300 MB row enables the button with 1.5 GB.
        InspectCleanButton.IsEnabled = !_busy && selected.Count > 0 && selectedBytes > 0;
    }

    private void DetachInspectSubscriptions()
    {
        // Safe to call repeatedly; after the first call the list is null and this returns at once.
        if (_inspectSubscribedRows is null)
        {
            return;
        }

        foreach (var row in _inspectSubscribedRows)
        {
            row.SelectionChanged -= OnInspectRowSelectionChanged;
        }

        _inspectSubscribedRows = null;
    }

    private void CloseInspectSheet()
    {
        // Unsubscribing before the list is dropped keeps rows from calling back into a closed
        // sheet.
        DetachInspectSubscriptions();
        InspectSheet.Visibility = Visibility.Collapsed;
        InspectItems.ItemsSource = null;
        // 关闭后按弹层中可能改动的勾选状态重算总览数字。
        UpdateOverviewSummary();
    }

    private void OnInspectCloseClick(object sender, RoutedEventArgs e)
    {
        CloseInspectSheet();
    }

    private async void OnInspectCleanClick(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        var safety = _inspectSafety;
        // Read before CloseInspectSheet, because closing sets _inspectSubscribedRows to null.
        var selectedItems = (_inspectSubscribedRows ?? new List<CleanRowVm>())
            .Where(r => r.IsSelected && r.Item.Bytes > 0)
            .Select(r => r.Item)
            .ToList();
        CloseInspectSheet();

        // Nothing ticked, or only empty rows ticked, simply closes the sheet.
        if (selectedItems.Count == 0)
        {
            return;
        }

        if (safety == CleanSafety.Safe)
        {
            // The safe level reuses the one-click flow, which re-reads every ticked safe row in
            // all sections. The sheet's ticks count because they are the same row objects.
            await RunHeroOneClickCleanAsync();
            return;
        }

        var totalSize = selectedItems.Sum(i => i.Bytes);
        var risks = new List<string>();
        // As in RunHeroSuggestedCleanAsync, at most six items are detailed and the rest are
        // summarised with a count.
        foreach (var item in selectedItems.Take(6))
        {
            risks.Add($"• {item.Rule.Name} ({item.SizeText})：{item.Rule.Description}");
        }
        if (selectedItems.Count > 6)
        {
            risks.Add($"• 以及其余 {selectedItems.Count - 6} 个已选建议清理项。");
        }

        await ExecuteHeroCleanAsync(selectedItems,
            confirmTitle: "确认清理所选建议项",
            confirmBody: $"即将清理已勾选的 {selectedItems.Count} 类建议释放项（预计释放 {DiskAnalysisService.FormatBytes(totalSize)}）。聊天数据库与账号配置受严格保护。",
            risks: risks);
    }

    // ================= 基础垃圾 =================

    private async void OnBasicScanClick(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // Busy state and the token source are set before the UI changes, so the stop button has
        // something to cancel.
        _busy = true;
        _activeCts = new CancellationTokenSource();
        BasicStopButton.Visibility = Visibility.Visible;
        BasicProgress.Reset();
        BasicProgress.Visibility = Visibility.Visible;
        BasicProgress.SetRunning(true);
        SetOperationButtonsEnabled(false);
        try
        {
            // Cancellation is reported in BasicStatus; the groups keep whatever the last completed
            // scan produced.
            await ScanBasicCoreAsync(_activeCts.Token);
        }
        catch (OperationCanceledException)
        {
            BasicStatus.Text = "基础扫描已取消。";
        }
        finally
        {
            BasicProgress.SetRunning(false);
            BasicStopButton.Visibility = Visibility.Collapsed;
            _busy = false;
            _activeCts?.Dispose();
            _activeCts = null;
            SetOperationButtonsEnabled(true);
            UpdateOverviewSummary();
        }
    }

    private void OnBasicStopClick(object sender, RoutedEventArgs e)
    {
        // Cancels whichever operation owns the current token source, not only the basic scan.
        _activeCts?.Cancel();
    }

    private async Task ScanBasicCoreAsync(CancellationToken ct)
    {
        var rules = CleanRuleCatalog.BuiltIn();
        // Progress<T> is created on the UI thread, so its callbacks run there and may touch
        // controls directly.
        var progress = new Progress<CleanScanProgress>(p =>
        {
            // Example: rule 3 of 12 sets the bar to 0.25; Max(1, …) keeps a RuleCount of 0 from
            // dividing by zero.
            BasicProgress.SetProgress((double)p.RuleIndex / Math.Max(1, p.RuleCount));
            BasicStatus.Text = $"正在扫描 {p.RuleName} ({p.RuleIndex}/{p.RuleCount}) · 已发现 {DiskAnalysisService.FormatBytes(p.BytesSoFar)}";
        });

        var items = await CleanScanner.ScanAsync(rules, progress, ct);
        // The groups are rebuilt, and each group's SelectionChanged re-evaluates the basic clean
        // button.
        PopulateGroups(_basicGroups, items, UpdateBasicCleanButton, includeRatio: false);
        // The ItemsSource is reassigned with the same instance; the collection was refilled in
        // place.
        BasicGroups.ItemsSource = _basicGroups;

        var totalBytes = items.Sum(i => i.Bytes);
        // The bar is forced to full at the end, because the last progress report may stop short of
        // it.
        BasicProgress.SetProgress(1);
        BasicStatus.Text = $"扫描完成 · 共发现 {items.Count} 项 / {DiskAnalysisService.FormatBytes(totalBytes)}";
        UpdateBasicCleanButton();
    }

    private void UpdateBasicCleanButton()
    {
        if (BasicCleanButton is null)
        {
            return;
        }

        var selected = _basicGroups.SelectMany(g => g.Rows).Where(r => r.IsSelected).ToList();
        var totalBytes = selected.Sum(r => r.Item.Bytes);

        BasicCleanButton.Content = selected.Count > 0
            ? "清理所选 · " + DiskAnalysisService.FormatBytes(totalBytes)
            : "清理所选";
        // Unlike the inspect button, a ticked selection totalling 0 B still enables this button.
        BasicCleanButton.IsEnabled = !_busy && selected.Count > 0;
    }

    private async void OnBasicCleanClick(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        var selected = _basicGroups.SelectMany(g => g.Rows).Where(r => r.IsSelected).Select(r => r.Item).ToList();
        if (selected.Count == 0)
        {
            return;
        }

        var risks = new List<string>();
        // Risk lines are built in order: the recycle bin warning, then each non-safe item, then
        // each item whose process is running.
        if (selected.Any(i => i.Rule.IsRecycleBin))
        {
            risks.Add("• 回收站将被永久清空，无法恢复。");
        }
        foreach (var item in selected.Where(i => i.Rule.Safety != CleanSafety.Safe))
        {
            // Caution items get the caution label; every other non-safe level gets the suggested
            // label.
            risks.Add("• " + item.Rule.Name + (item.Rule.Safety == CleanSafety.Caution ? "（谨慎）" : "（建议）"));
        }
        foreach (var item in selected.Where(i => i.ProcessRunning))
        {
            risks.Add("• " + item.Rule.Name + " 正在运行，被占用的文件会跳过。");
        }

        if (!await ConfirmAsync("确认清理基础垃圾", $"将清理 {selected.Count} 项所选内容（预计 {DiskAnalysisService.FormatBytes(selected.Sum(i => i.Bytes))}）。", risks))
        {
            return;
        }

        _busy = true;
        _activeCts = new CancellationTokenSource();
        BasicProgress.Reset();
        BasicProgress.Visibility = Visibility.Visible;
        BasicProgress.SetRunning(true);
        SetOperationButtonsEnabled(false);
        try
        {
            var progress = new Progress<double>(v => BasicProgress.SetProgress(v));
            // CleanExecutor reports fractional progress through the bar, and can be cancelled
            // through the hero button.
            var outcome = await CleanExecutor.ExecuteAsync(selected, progress, _activeCts.Token);

            var perRule = selected
                .Select(i => (i.Rule.Name, outcome.PerRule.GetValueOrDefault(i.Rule.Id)))
                .Where(x => x.Item2 > 0)
                .ToList();
            ShowResult(outcome.FreedBytes, perRule);

            await LoadSystemVolumeAsync();
            // The follow-up scan uses CancellationToken.None, so stopping cannot interrupt it
            // after the clean has finished.
            await ScanBasicCoreAsync(CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            BasicStatus.Text = "基础清理已取消。";
        }
        finally
        {
            BasicProgress.SetRunning(false);
            _busy = false;
            _activeCts?.Dispose();
            _activeCts = null;
            SetOperationButtonsEnabled(true);
            UpdateOverviewSummary();
        }
    }

    /// <summary>
    /// Shared by the basic and tencent sections; the callback is attached to every group so that
    /// section's clean button follows tick changes.
    /// </summary>
    internal static void PopulateGroups(ObservableCollection<CleanGroupVm> target, List<CleanScanItem> items, Action onSelectionChanged, bool includeRatio)
    {
        // Cleared first, so the collection always holds exactly the groups of the given items.
        target.Clear();
        // The "Windows 系统" group always comes first, then the rest by total size. Example: A 1 GB,
        // "Windows 系统" 100 MB and B 2 GB become Windows, B, A; inside a group, items are sorted by
        // bytes, then by rule name.
        var grouped = items.GroupBy(i => i.Rule.Group)
            .Select(g => new { Name = g.Key, Bytes = g.Sum(x => x.Bytes), Items = g.OrderByDescending(x => x.Bytes).ThenBy(x => x.Rule.Name).ToList() })
            .OrderByDescending(g => g.Name == "Windows 系统")
            .ThenByDescending(g => g.Bytes);

        foreach (var group in grouped.ToList())
        {
            // Fixed names map to their own icon, and two name prefixes are matched ordinally; any
            // other group gets the default icon.
            var emoji = group.Name switch
            {
                "浏览器" => "🌐",
                "应用缓存" => "📦",
                "Windows 系统" => "🪟",
                "开发工具" => "🛠",
                _ when group.Name.StartsWith("微信", StringComparison.Ordinal) => "💬",
                _ when group.Name.StartsWith("QQ", StringComparison.Ordinal) => "🐧",
                _ => "🧹"
            };
            var vm = new CleanGroupVm(group.Name, emoji, expanded: true);
            // GroupBy never yields an empty group, so Max is always defined, and Max(1, …)
            // prevents a zero divisor.
            var maxBytes = Math.Max(1, group.Items.Max(x => x.Bytes));
            foreach (var item in group.Items)
            {
                // The ratio is relative to the group's largest item. Example: maxBytes 400 MB and
                // an item of 100 MB give 25. Without includeRatio every row gets -1.
                var ratio = includeRatio ? item.Bytes * 100.0 / maxBytes : -1;
                vm.AddRow(new CleanRowVm(item, ratio));
            }
            vm.RecalculateChecked();
            // Attached after the rows are added and the checked state is recalculated.
            vm.SelectionChanged += onSelectionChanged;
            target.Add(vm);
        }
    }

    // ================= 系统清理 =================

    private async void OnSystemRefreshClick(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        await RefreshSystemEstimatesAsync();
    }

    private async Task RefreshSystemEstimatesAsync(CancellationToken ct = default)
    {
        // Estimates come back keyed by operation Id; an Id missing from them leaves that
        // operation's estimate at its default.
        var estimates = await SystemCleanCatalog.EstimateAllAsync(ct);
        // The first call builds one view model per catalog operation, in catalog order, and binds
        // the list.
        if (_systemOps.Count == 0)
        {
            foreach (var op in SystemCleanCatalog.AllOps)
            {
                estimates.TryGetValue(op.Id, out var est);
                _systemOps.Add(new SystemOpVm(op, est));
            }
            SystemOpsList.ItemsSource = _systemOps;
        }
        else
        {
            // Later calls only update the estimates, so the user's ticks and options on each
            // operation survive.
            foreach (var vm in _systemOps)
            {
                estimates.TryGetValue(vm.Op.Id, out var est);
                vm.UpdateEstimate(est);
            }
        }
        // Set after the view models exist, so lazy loading and the system card rely on a populated
        // list.
        _systemLoaded = true;
        UpdateOverviewSummary();
    }

    private async void OnSystemRunClick(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        var selectedIds = new List<string>();
        var risks = new List<string>();
        var deepWinSxS = false;
        string? hibMode = null;
        foreach (var vm in _systemOps)
        {
            // Hibernation is not chosen through IsSelected. It counts when a hibernation file is
            // present and "keep" is not chosen, and HibOff selects "off" over "reduced".
            if (vm.IsHibernation)
            {
                if (vm.HibPresent && !vm.HibKeep)
                {
                    selectedIds.Add("hibernation");
                    hibMode = vm.HibOff ? "off" : "reduced";
                    risks.Add("• 休眠文件 (" + (hibMode == "off" ? "关闭" : "精简") + "): " + vm.Op.SideEffect);
                }
            }
            else if (vm.IsVisible && vm.IsSelected)
            {
                selectedIds.Add(vm.Op.Id);
                // The deep flag is taken from the WinSxS operation's own option, and the duration
                // warning is added whenever it is ticked.
                if (vm.IsWinSxS)
                {
                    deepWinSxS = vm.DeepWinSxS;
                    risks.Add("• WinSxS 清理可能需要 5–30 分钟，期间请勿关机。");
                }
                if (vm.Op.Safety != CleanSafety.Safe)
                {
                    risks.Add("• " + vm.Op.Title + ": " + vm.Op.SideEffect);
                }
            }
        }

        // With nothing chosen, the reason is written to the log instead of opening the
        // confirmation.
        if (selectedIds.Count == 0)
        {
            AppendSystemLog("请先勾选至少一项系统清理操作。");
            return;
        }

        if (!await ConfirmAsync("确认以管理员身份执行系统清理", $"即将提权执行 {selectedIds.Count} 项系统级清理操作（仅弹出一次 UAC 授权）。", risks))
        {
            return;
        }

        // No token source is created, so stop buttons cannot interrupt a system run.
        _busy = true;
        HeroGauge.Scanning = true;
        SetOperationButtonsEnabled(false);
        SystemLog.Clear();
        AppendSystemLog("正在请求管理员授权并启动系统清理任务…");
        // Auto-hide stays suppressed for the whole run, including the elevation prompt, until this
        // method returns.
        using var _ = SuppressHubAutoHide(0);
        // Log lines reported by the service are appended on the UI thread through AppendSystemLog.
        var progress = new Progress<string>(AppendSystemLog);
        try
        {
            var (ok, error, results) = await SystemCleanService.ExecuteAsync(new SystemCleanSelection(selectedIds, deepWinSxS, hibMode), progress);
            // An error is logged only when the run reports failure with a non-blank message;
            // partial results are still shown below.
            if (!ok && !string.IsNullOrWhiteSpace(error))
            {
                AppendSystemLog("⚠ " + error);
            }
            if (results.Count > 0)
            {
                var totalFreed = results.Sum(r => r.FreedBytes);
                // Result Ids are mapped back to catalog titles; an unknown Id is shown as it is.
                var parts = results.Select(r => (
                    Title: SystemCleanCatalog.AllOps.FirstOrDefault(o => o.Id == r.Id)?.Title ?? r.Id,
                    r.FreedBytes));
                ShowResult(totalFreed, parts);
            }

            await LoadSystemVolumeAsync();
            await RefreshSystemEstimatesAsync();
        }
        finally
        {
            HeroGauge.Scanning = false;
            _busy = false;
            SetOperationButtonsEnabled(true);
            UpdateOverviewSummary();
        }
    }

    private void AppendSystemLog(string line)
    {
        if (!Dispatcher.CheckAccess())
        {
            // Re-posted to the dispatcher when called from another thread.
            Dispatcher.BeginInvoke(new Action(() => AppendSystemLog(line)));
            return;
        }

        // If the box still holds text starting with that heading, it is cleared before the first
        // real line is appended.
        if (SystemLog.Text.StartsWith("系统清理执行日志", StringComparison.Ordinal))
        {
            SystemLog.Clear();
        }
        SystemLog.AppendText(line + Environment.NewLine);
        SystemLog.ScrollToEnd();
    }

    // ================= 微信 / QQ 缓存 =================

    private int GetSelectedTencentMinAgeDays()
    {
        // Checked in a fixed order, so the first ticked option wins; with none ticked the minimum
        // age is 30 days.
        if (AgeAll?.IsChecked == true) return 0;
        if (Age90?.IsChecked == true) return 90;
        if (Age180?.IsChecked == true) return 180;
        return 30;
    }

    private async void OnTencentAgeChanged(object sender, RoutedEventArgs e)
    {
        // Ignores changes raised before the control is loaded (for example while the initial radio
        // state is applied) and while another operation runs.
        if (!IsLoaded || _busy)
        {
            return;
        }
        await ScanTencentWithBusyAsync();
    }

    private async void OnTencentScanClick(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        await ScanTencentWithBusyAsync();
    }

    private async Task ScanTencentWithBusyAsync()
    {
        // Guards the age-change path as well as the scan button.
        if (_busy)
        {
            return;
        }

        _busy = true;
        _activeCts = new CancellationTokenSource();
        SetOperationButtonsEnabled(false);
        try
        {
            await ScanTencentCoreAsync(_activeCts.Token);
        }
        catch (OperationCanceledException)
        {
            // 取消操作不作错误展示。
        }
        finally
        {
            _busy = false;
            _activeCts?.Dispose();
            _activeCts = null;
            SetOperationButtonsEnabled(true);
            UpdateOverviewSummary();
        }
    }

    private async Task ScanTencentCoreAsync(CancellationToken ct)
    {
        // Locate runs on the thread pool; the token only prevents it from starting, since Task.Run
        // does not stop a delegate that is already running.
        var accounts = await Task.Run(TencentDataLocator.Locate, ct);
        TencentAccountChips.ItemsSource = accounts;

        var minAgeDays = GetSelectedTencentMinAgeDays();
        var rules = TencentRuleBuilder.Build(accounts, minAgeDays);

        var items = await CleanScanner.ScanAsync(rules, null, ct);
        // Short-circuits: when any scanned item already reports a running process, the separate
        // process check is skipped.
        var running = items.Any(i => i.ProcessRunning) || await Task.Run(() => CleanScanner.IsAnyProcessRunning(new[] { "WeChat", "Weixin", "QQ" }), ct);

        TencentRunningBanner.Visibility = running ? Visibility.Visible : Visibility.Collapsed;

        // Tencent rows get a size ratio within their group; basic rows do not.
        PopulateGroups(_tencentGroups, items, UpdateTencentCleanButton, includeRatio: true);
        TencentGroups.ItemsSource = _tencentGroups;
        UpdateTencentCleanButton();
    }

    private void UpdateTencentCleanButton()
    {
        if (TencentCleanButton is null)
        {
            return;
        }

        var selected = _tencentGroups.SelectMany(g => g.Rows).Where(r => r.IsSelected).ToList();
        var totalBytes = selected.Sum(r => r.Item.Bytes);

        TencentCleanButton.Content = selected.Count > 0
            ? "清理所选 · " + DiskAnalysisService.FormatBytes(totalBytes)
            : "清理所选";
        TencentCleanButton.IsEnabled = !_busy && selected.Count > 0;
    }

    private async void OnTencentCleanClick(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        var selected = _tencentGroups.SelectMany(g => g.Rows).Where(r => r.IsSelected).Select(r => r.Item).ToList();
        if (selected.Count == 0)
        {
            return;
        }

        var risks = new List<string>();
        foreach (var item in selected.Where(i => i.Rule.Safety != CleanSafety.Safe))
        {
            // Every non-safe item contributes its group, name and description to the confirmation.
            risks.Add($"• {item.Rule.Group} - {item.Rule.Name}: {item.Rule.Description}");
        }

        // The running banner from the last scan decides whether the running warning is added.
        if (TencentRunningBanner.Visibility == Visibility.Visible)
        {
            risks.Add("• 微信/QQ 正在运行，部分占用文件将跳过。");
        }

        if (!await ConfirmAsync("确认清理微信 / QQ 缓存", $"即将清理 {selected.Count} 项（预计 {DiskAnalysisService.FormatBytes(selected.Sum(i => i.Bytes))}），聊天记录数据库不会受影响。", risks))
        {
            return;
        }

        _busy = true;
        _activeCts = new CancellationTokenSource();
        SetOperationButtonsEnabled(false);
        try
        {
            var outcome = await CleanExecutor.ExecuteAsync(selected, null, _activeCts.Token);
            var parts = selected
                .Select(i => (Title: i.Rule.Group + " · " + i.Rule.Name, outcome.PerRule.GetValueOrDefault(i.Rule.Id)))
                .Where(x => x.Item2 > 0)
                .ToList();
            ShowResult(outcome.FreedBytes, parts);

            await LoadSystemVolumeAsync();
            // As in the basic section, the follow-up scan cannot be cancelled.
            await ScanTencentCoreAsync(CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            // 取消操作不作错误展示。
        }
        finally
        {
            _busy = false;
            _activeCts?.Dispose();
            _activeCts = null;
            SetOperationButtonsEnabled(true);
            UpdateOverviewSummary();
        }
    }

    // ================= 通用控件 =================

    private void SetOperationButtonsEnabled(bool enabled)
    {
        BasicScanButton.IsEnabled = enabled;
        TencentScanButton.IsEnabled = enabled;
        SystemRunButton.IsEnabled = enabled;
        SystemRefreshButton.IsEnabled = enabled;
        HeroInspectSafeButton.IsEnabled = enabled;
        HeroInspectSuggestedButton.IsEnabled = enabled;
        // The suggested button also needs a positive byte total, so enabling never turns it on
        // with nothing to clean.
        if (HeroSuggestedCleanButton is not null)
        {
            HeroSuggestedCleanButton.IsEnabled = enabled && GetHeroSuggestedTargetItems().Sum(i => i.Bytes) > 0;
        }
        // These helpers read _busy, so callers set _busy before calling with false and clear it
        // before calling with true.
        UpdateBasicCleanButton();
        UpdateTencentCleanButton();
    }

    /// <summary>通用确认弹层：忽略空白风险项，无风险项时隐藏风险列表。</summary>
    private async Task<bool> ConfirmAsync(string title, string body, IEnumerable<string> risks)
    {
        // Auto-hide is suppressed for as long as the sheet waits for an answer.
        using var _ = SuppressHubAutoHide(0);

        ConfirmTitle.Text = title;
        ConfirmBody.Text = body;
        // Blank entries are dropped; with no risks left, the risk list is hidden.
        var realRisks = risks.Where(r => !string.IsNullOrWhiteSpace(r)).ToList();
        ConfirmRisks.ItemsSource = realRisks;
        ConfirmRisks.Visibility = realRisks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // A new source is created per call and completed only by the sheet's buttons; the await
        // below has no timeout.
        _confirmTcs = new TaskCompletionSource<bool>();
        ConfirmSheet.Visibility = Visibility.Visible;
        var result = await _confirmTcs.Task;
        ConfirmSheet.Visibility = Visibility.Collapsed;
        _confirmTcs = null;
        return result;
    }

    private void OnConfirmCancel(object sender, RoutedEventArgs e)
    {
        // TrySetResult makes a repeated click, or a click with no pending confirmation, do
        // nothing.
        _confirmTcs?.TrySetResult(false);
    }

    private void OnConfirmAccept(object sender, RoutedEventArgs e)
    {
        _confirmTcs?.TrySetResult(true);
    }

    private void ShowResult(long freedBytes, IEnumerable<(string Name, long Bytes)> parts)
    {
        ResultHeadline.Text = "已释放 " + DiskAnalysisService.FormatBytes(freedBytes);
        // The parts are materialised into rows, so the breakdown shows one row per part in the
        // caller's order.
        ResultBreakdown.ItemsSource = parts.Select(p => new ResultBreakdownRow(p.Name, DiskAnalysisService.FormatBytes(p.Bytes))).ToList();
        ResultSheet.Visibility = Visibility.Visible;
    }

    private void OnResultClose(object sender, RoutedEventArgs e)
    {
        ResultSheet.Visibility = Visibility.Collapsed;
    }

    private static Brush FreezeBrush(Color c)
    {
        var b = new SolidColorBrush(c);
        // Frozen so the static brushes can be shared by every panel instance.
        b.Freeze();
        return b;
    }

    // 检视弹层里的一行：清理项行 + 来源分组名（基础垃圾 / 腾讯缓存）。
    // 仅供 XAML 绑定展示，不实现 INPC；勾选状态由 Row 自身维护。
    private sealed class InspectRowVm
    {
        /// <summary>
        /// The group name the row was found in, as returned by GetHeroRowsBySafety.
        /// </summary>
        public string SourceGroup { get; }
        public CleanRowVm Row { get; }

        // XAML 绑定用：大小 + 文件数简表（文件数缺失时退化为仅大小）。
        public string SizeAndCountText => Row.Item.FileCount > 0
            ? $"{Row.SizeText} · {Row.Item.FileCount:N0} 项"
            : Row.SizeText;

        public InspectRowVm(string sourceGroup, CleanRowVm row)
        {
            SourceGroup = sourceGroup;
            Row = row;
        }
    }

    /// <summary>
    /// One line of the result breakdown: the name and its formatted size.
    /// </summary>
    private sealed record ResultBreakdownRow(string Name, string SizeText);
}
