/*
 * Lets the user pick a local disk, follow a background analysis held in a shared
 * DiskAnalysisSession, browse its category chart, directory tree and large-file list, and preview
 * and delete a list of temp-file candidates. The session can outlive this control. A 250 ms
 * background-priority timer polls it through RefreshScanHeartbeat and repaints the view from each
 * snapshot, so hiding or reopening the panel only pauses and resumes polling. Local work (reading
 * volumes, building a preview, deleting) is bracketed by BeginOperation and FinishOperation, which
 * hand out a cancellation source and a generation number. A continuation whose generation is stale
 * drops its result. ClearScan wipes all scan-derived view state whenever the observed scan or the
 * chosen volume changes.
 */
using SydaFen.Services.Appearance;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SydaFen.Services.Maintenance;

namespace SydaFen.Views.Hub;

public partial class StorageCleanerPanel : UserControl
{
    /// <summary>
    /// Polls the shared session four times a second at Background priority, so polling yields to
    /// input and layout. It is started while busy and stopped by PauseObservation, FinishOperation,
    /// or once a snapshot reports the scan has ended.
    /// </summary>
    private readonly DispatcherTimer _heartbeat = new(System.Windows.Threading.DispatcherPriority.Background)
    {
        Interval = TimeSpan.FromMilliseconds(250)
    };
    /// <summary>
    /// Times only local operations (volume read, preview, cleanup); while a session scan runs, the
    /// elapsed text uses the snapshot's own Elapsed instead.
    /// </summary>
    private readonly Stopwatch _operationClock = new();
    private readonly DiskAnalysisSession _session;
    /// <summary>
    /// Cancellation source of the local operation this panel currently owns. FinishOperation clears
    /// busy state only while this still refers to the same source, so a late-finishing older
    /// operation cannot end a newer one.
    /// </summary>
    private CancellationTokenSource? _active;
    private List<CandidateRow> _candidates = [];
    /// <summary>
    /// Id of the last session scan whose state was applied. When a snapshot carries a different id,
    /// the scan view is reset. Resetting this to the current id after cleanup makes the heartbeat
    /// ignore the invalidated result.
    /// </summary>
    private long _observedScanId;
    /// <summary>
    /// Set while code assigns ItemsSource or SelectedItem, so OnVolumeChanged does not treat the
    /// change as a user pick and wipe the scan.
    /// </summary>
    private bool _restoringVolume;
    /// <summary>
    /// True only while the session reports a running scan. _busy is broader: it is also true while
    /// a local operation holds _active.
    /// </summary>
    private bool _analyzing;
    private bool _busy;
    private bool _initialized;
    private bool _subscribed;
    /// <summary>
    /// Bumped by BeginOperation and PauseObservation. Awaited work compares its captured value with
    /// this one and discards its result on mismatch.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Zero-based page of the subdirectory list; RenderDirectories clamps it into range, so the
    /// page buttons may step past the ends.
    /// </summary>
    private int _directoryPage;
    private DiskAnalysisResult? _result;
    private DiskScanProgress? _liveProgress;
    /// <summary>
    /// Progress object last drawn into the chart, kept with _lastLiveChart so the same snapshot is
    /// never redrawn and redraws are spaced at least one second apart.
    /// </summary>
    private DiskScanProgress? _lastPaintedProgress;
    private TimeSpan _lastLiveChart;
    private DiskDirectoryNode? _directory;
    private DiskCleanupPlan? _plan;
    private readonly bool _startOnLoad;

    /// <summary>
    /// XAML entry point: reads the volume list on first load.
    /// </summary>
    public StorageCleanerPanel() : this(true) { }

    /// <summary>
    /// Takes an optional session; when none is given, the App's shared session is used, with a
    /// private one as fallback. With startOnLoad false, OnLoaded skips reading volumes.
    /// </summary>
    internal StorageCleanerPanel(bool startOnLoad, DiskAnalysisSession? session = null)
    {
        // 分析会话随 App 驻留，关闭工作台后扫描仍可继续。
        _session = session ?? (Application.Current as App)?.DiskAnalysis ?? new DiskAnalysisSession();
        _startOnLoad = startOnLoad;
        InitializeComponent();
        // Set right after InitializeComponent, so selection and check handlers raised while XAML
        // loads return early.
        _initialized = true;
        CacheAutoCheck.IsChecked = (Application.Current as App)?.Settings.CacheAutoCleanEnabled == true;
        Loaded += OnLoaded;
        // Unloading drops the theme handlers and pauses polling. PauseObservation cancels only the
        // local operation in _active, so a session scan keeps running.
        Unloaded += (_, _) =>
        {
            DetachTheme();
            PauseObservation();
        };
        // Hiding cancels local work and stops polling; showing again resumes only once the control
        // is loaded, since OnLoaded covers the first appearance.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                PauseObservation();
            }
            else if (IsLoaded)
            {
                ResumeObservation();
            }
        };
        // Initial paint with empty state: theme, the analysis tab, and an empty directory list.
        _heartbeat.Tick += (_, _) => RefreshScanHeartbeat();
        ApplyTheme();
        SelectView(0);
        RenderDirectories();
    }

    /// <summary>
    /// The _subscribed guard is reset by DetachTheme on Unloaded, so repeated load/unload cycles
    /// never stack duplicate theme handlers.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!_subscribed)
        {
            ThemeService.ThemeChanged += ApplyTheme;
            AppearanceService.Changed += ApplyTheme;
            _subscribed = true;
        }
        ApplyTheme();
        // 面板可复用：每次打开都从共享会话恢复分析状态。
        ResumeObservation();
        // An empty item list means volumes were never read; a reloaded panel keeps its existing
        // list and selection.
        if (_startOnLoad && VolumeBox.Items.Count == 0 && !_busy)
        {
            await RefreshVolumesAsync(false);
        }
    }

    private void DetachTheme()
    {
        if (!_subscribed)
        {
            return;
        }
        ThemeService.ThemeChanged -= ApplyTheme;
        AppearanceService.Changed -= ApplyTheme;
        _subscribed = false;
    }

    /// <summary>
    /// Theme services may raise change events off the UI thread; in that case the call is re-queued
    /// on the dispatcher, unless the dispatcher is shutting down.
    /// </summary>
    public void ApplyTheme()
    {
        if (!Dispatcher.CheckAccess())
        {
            if (!Dispatcher.HasShutdownStarted)
            {
                Dispatcher.BeginInvoke(new Action(ApplyTheme));
            }
            return;
        }
        DesktopSurfacePalette.Apply(this, true);
        OperationProgress?.InvalidateVisual();
        RenderChart();
    }

    /// <summary>确认对话框与资源管理器会夺焦，必须抑制工作台自动隐藏。</summary>
    private IDisposable? SuppressHubAutoHide(int delayMs = 0)
        => (Window.GetWindow(this) as UtilityHubWindow)?.SuppressAutoHide(delayMs);

    /// <summary>
    /// Bumping the generation first makes any pending local await discard its result. _busy is not
    /// cleared here; FinishOperation does that when the cancelled operation unwinds.
    /// </summary>
    private void PauseObservation()
    {
        _generation++;
        _active?.Cancel();
        _heartbeat.Stop();
        OperationProgress.SetRunning(false);
    }

    /// <summary>
    /// One immediate refresh applies anything the session did while the panel was hidden. That
    /// refresh may itself set _busy when a scan is running, so the check that follows sees it.
    /// </summary>
    private void ResumeObservation()
    {
        RefreshScanHeartbeat();
        if (_busy)
        {
            _heartbeat.Start();
        }
    }

    /// <summary>
    /// Each call replaces _active and bumps _generation. The caller must pass the returned source
    /// to FinishOperation in a finally block.
    /// </summary>
    private (CancellationTokenSource stop, int generation) BeginOperation(string status)
    {
        var stop = new CancellationTokenSource();
        _active = stop;
        var generation = ++_generation;
        OperationProgress.Reset();
        _busy = true;
        _operationClock.Restart();
        _heartbeat.Start();
        SetBusy();
        StatusText.Text = status;
        return (stop, generation);
    }

    /// <summary>
    /// Always disposes the given source, but resets busy flags, clock and timer only when that
    /// source is still the active one.
    /// </summary>
    private void FinishOperation(CancellationTokenSource stop)
    {
        if (ReferenceEquals(_active, stop))
        {
            _active = null;
            _busy = false;
            _analyzing = false;
            _operationClock.Stop();
            _heartbeat.Stop();
            SetBusy();
        }
        stop.Dispose();
    }

    /// <summary>
    /// Derives the enabled and visible state of the main controls from _busy and the scan state. It
    /// ends with UpdateSelection, so the execute button follows too. The progress bar stays visible
    /// after a finished result.
    /// </summary>
    private void SetBusy()
    {
        AnalyzeButton.IsEnabled = PreviewButton.IsEnabled = VolumeBox.IsEnabled = !_busy;
        // The label switches to the re-analyze text once a result, live progress or a running
        // analysis exists.
        AnalyzeButton.Content = _result is null && _liveProgress is null && !_analyzing ? "开始分析" : "重新分析";
        SelectSafeButton.IsEnabled = ClearSafeButton.IsEnabled = CleanupFiles.IsEnabled = !_busy;
        CancelButton.Content = "取消操作";
        CancelButton.Visibility = _busy ? Visibility.Visible : Visibility.Collapsed;
        OperationProgress.Visibility = _busy || _result is not null ? Visibility.Visible : Visibility.Collapsed;
        OperationProgress.SetRunning(_busy);
        ElapsedText.Visibility = _busy ? Visibility.Visible : Visibility.Collapsed;
        if (!_busy)
        {
            CurrentPathText.Visibility = Visibility.Collapsed;
        }
        UpdateSelection();
    }

    private void RefreshScanHeartbeat()
    {
        // 后台分析与 UI 解耦：切换/隐藏/重进工作台后都从共享会话恢复界面。
        var snap = _session.Read();
        // Nothing to apply when no scan has ever started (Id <= 0), or when the observed scan has
        // finished and was already applied. Example: snapshot Id 3 with Running false,
        // _observedScanId 3 and _analyzing false returns on every tick, updating only the local
        // elapsed text.
        if (snap.Id <= 0 || (!snap.Running && !_analyzing && snap.Id == _observedScanId))
        {
            if (_busy)
            {
                ElapsedText.Text = $"已用时 {_operationClock.Elapsed.TotalSeconds:0} 秒";
            }
            return;
        }
        // An id change can happen while the panel was hidden; the old view is discarded before the
        // new progress is shown.
        if (snap.Id != _observedScanId)
        {
            // 新一轮扫描：丢弃上一轮快照，进度从 0 开始。
            _observedScanId = snap.Id;
            ClearScan();
            _lastLiveChart = TimeSpan.Zero;
            OperationProgress.Reset();
        }
        _analyzing = snap.Running;
        // Busy if the session is scanning or a local operation is still open.
        _busy = snap.Running || _active is not null;
        // Follows the volume the session is scanning. If it is missing from the list (for example
        // before volumes were read), it is appended so it can be selected. _restoringVolume keeps
        // this from clearing the scan.
        if (snap.Volume is { } volume)
        {
            if ((VolumeBox.SelectedItem as DiskVolume) is not { } cur
                || !string.Equals(cur.Root, volume.Root, StringComparison.OrdinalIgnoreCase))
            {
                _restoringVolume = true;
                var vols = (VolumeBox.ItemsSource as IEnumerable<DiskVolume>)?.ToList() ?? [];
                if (!vols.Any(v => v.Root == volume.Root))
                {
                    vols.Add(volume);
                }
                VolumeBox.ItemsSource = vols;
                VolumeBox.SelectedItem = vols.First(v => v.Root == volume.Root);
                _restoringVolume = false;
            }
            CapacityText.Text = $"{volume.Summary} · 已用 {volume.UsedPercent:0.#}%";
            VolumeUsage.Value = volume.UsedPercent;
        }
        SetBusy();

        // A finished scan is applied once; _observedScanId already matches, so later ticks take
        // the early exit above.
        if (!snap.Running)
        {
            // 后台已结束（可能发生在工作台关闭期间）：补上最终界面态。
            if (snap.Result is { } result)
            {
                SetResult(result);
                // A complete result fills the bar. A cancelled or limited one keeps the last task
                // fraction, or 0 when no progress was recorded.
                OperationProgress.SetProgress(result.Cancelled || result.Limited
                    ? snap.Progress?.TaskFraction ?? 0
                    : 1);
            }
            else
            {
                StatusText.Text = snap.Error ?? "分析已结束";
            }
            _heartbeat.Stop();
            SetBusy();
            return;
        }

        var progress = snap.Progress;
        ElapsedText.Text = $"已用时 {snap.Elapsed.TotalSeconds:0} 秒 · 关闭工作台后仍在后台继续";
        // A running scan may not have produced progress yet; the status shows a preparing message
        // until it does.
        if (progress is null)
        {
            StatusText.Text = "正在准备隔离扫描…";
            return;
        }
        _liveProgress = progress;
        OperationProgress.SetProgress(progress.TaskFraction);
        StatusText.Text = $"{(snap.Cancelling ? "正在取消" : "正在分析")} · 目录任务进度 {progress.TaskFraction:P0} · {progress.Files:N0} 个文件 · 已遍历 {progress.VisitedDirectories:N0} / 发现 {progress.Directories:N0} 个目录 · 待扫描 {progress.PendingDirectories:N0}";
        CurrentPathText.Visibility = Visibility.Visible;
        CurrentPathText.Text = "当前目录：" + progress.CurrentPath;
        // 饼图最多每秒重绘一次；文字每次快照都更新。
        if (!ReferenceEquals(_lastPaintedProgress, progress) && snap.Elapsed - _lastLiveChart >= TimeSpan.FromSeconds(1))
        {
            // Records when and what was drawn, so the next redraw waits at least one second of
            // scan time and a new progress object.
            _lastLiveChart = snap.Elapsed;
            _lastPaintedProgress = progress;
            RenderChart();
        }
    }

    /// <summary>
    /// With scan true, an analysis starts after a successful read; the menu and load paths pass
    /// false.
    /// </summary>
    private async Task RefreshVolumesAsync(bool scan)
    {
        if (_busy)
        {
            return;
        }
        var (stop, generation) = BeginOperation("正在读取本地磁盘…");
        var ready = false;
        // 保持用户上次选择的磁盘。
        var previous = (VolumeBox.SelectedItem as DiskVolume)?.Root;
        try
        {
            var volumes = await Task.Run(DiskAnalysisService.GetVolumes);
            // The panel was hidden or another operation began meanwhile; the finally block still
            // releases this operation.
            if (generation != _generation)
            {
                return;
            }
            _restoringVolume = true;
            VolumeBox.ItemsSource = volumes;
            VolumeBox.SelectedItem = volumes.FirstOrDefault(v => string.Equals(v.Root, previous, StringComparison.OrdinalIgnoreCase))
                ?? volumes.FirstOrDefault();
            _restoringVolume = false;
            // Clears the view only when the selected root actually changed, compared
            // case-insensitively. On the first read, previous is null, so a found volume always
            // clears.
            if (!string.Equals((VolumeBox.SelectedItem as DiskVolume)?.Root, previous, StringComparison.OrdinalIgnoreCase))
            {
                ClearScan();
            }
            ready = VolumeBox.SelectedItem is not null;
            // Both fallbacks show the same reading text; a summary appears only when a volume is
            // selected.
            CapacityText.Text = ready ? (VolumeBox.SelectedItem as DiskVolume) is { } v ? $"{v.Summary} · 已用 {v.UsedPercent:0.#}%" : "正在读取磁盘信息…" : "正在读取磁盘信息…";
            VolumeUsage.Value = (VolumeBox.SelectedItem as DiskVolume)?.UsedPercent ?? 0;
            StatusText.Text = ready ? "磁盘信息已就绪 · 点击「开始分析」扫描所选磁盘" : "未找到可访问的本地固定磁盘。";
        }
        catch (Exception exception)
        {
            if (generation == _generation)
            {
                StatusText.Text = "读取磁盘失败：" + exception.Message;
            }
        }
        finally
        {
            FinishOperation(stop);
        }
        // 仅在面板已加载且可见时扫描。
        if (scan && ready && IsLoaded && IsVisible)
        {
            // Runs after the finally block has cleared _busy, so AnalyzeAsync is not blocked by
            // this panel's own volume read.
            await AnalyzeAsync();
        }
    }

    private async void OnRefreshVolumes(object sender, RoutedEventArgs e)
    {
        if (!_busy)
        {
            await RefreshVolumesAsync(false);
        }
    }

    /// <summary>
    /// Only user picks reach the body: code-driven changes set _restoringVolume first, and changes
    /// during XAML load arrive before _initialized is set.
    /// </summary>
    private void OnVolumeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_initialized || _restoringVolume)
        {
            return;
        }
        ClearScan();
        var selected = VolumeBox.SelectedItem as DiskVolume;
        CapacityText.Text = selected is null ? "请选择可访问的磁盘" : $"{selected.Summary} · 已用 {selected.UsedPercent:0.#}%";
        VolumeUsage.Value = selected?.UsedPercent ?? 0;
        StatusText.Text = selected is null ? "请选择可访问的磁盘" : $"已选择 {selected.DisplayName} · 点击「开始分析」开始扫描";
        SetBusy();
    }

    /// <summary>
    /// Resets only this panel's view; the session and any scan it holds are left untouched.
    /// </summary>
    private void ClearScan()
    {
        _result = null;
        _liveProgress = null;
        _lastPaintedProgress = null;
        _directory = null;
        _plan = null;
        _candidates.Clear();
        _directoryPage = 0;
        CleanupFiles.ItemsSource = null;
        CleanupSummary.Text = "尚未生成所选磁盘的清理清单。";
        RenderChart();
        RenderDirectories();
        RenderLargeFiles();
        UpdateSelection();
    }

    private async void OnAnalyzeClick(object sender, RoutedEventArgs e)
    {
        await AnalyzeAsync();
    }

    /// <summary>
    /// Completes synchronously; the scan lives in the session. Only when Start reports true does
    /// the panel poll immediately and keep the timer running.
    /// </summary>
    private Task AnalyzeAsync()
    {
        if (_busy || VolumeBox.SelectedItem is not DiskVolume volume)
        {
            return Task.CompletedTask;
        }
        // 工作台只是这台分析引擎的表面：关闭工作台不中断扫描，重进时从共享会话恢复。
        if (_session.Start(volume))
        {
            RefreshScanHeartbeat();
            _heartbeat.Start();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Replaces live progress with the final result and resets navigation to the root node on page
    /// 0.
    /// </summary>
    internal void SetResult(DiskAnalysisResult result)
    {
        _result = result;
        _liveProgress = null;
        _directory = result.Root;
        _directoryPage = 0;
        CapacityText.Text = $"{result.Volume.DisplayName} · {result.Volume.Summary} · 已用 {result.Volume.UsedPercent:0.#}%";
        VolumeUsage.Value = result.Volume.UsedPercent;
        StatusText.Text = $"{result.Coverage} · {result.Files:N0} 个文件 · {result.Elapsed.TotalSeconds:0} 秒";
        // Lists the recorded warnings. When Skipped exceeds the warning count, a line saying the
        // rest were omitted is appended.
        CoverageDetails.Text = $"扫描范围：{result.Volume.Root}\n批量流水只读目录遍历；跳过链接/联接点与无法访问的项目；全盘模式不设固定时间、条目或目录总量上限，可随时取消；单目录 10 秒无数据时隔离跳过，保留部分结果。\n分类按目录规则归类，不表示可以删除。逻辑大小可能重复计算硬链接；不等于实际分配空间。\n{(result.Warnings.Count > 0 ? string.Join("\n", result.Warnings) + (result.Skipped > result.Warnings.Count ? "\n其余跳过记录已省略。" : "") : "无已记录的跳过项目。")}";
        RenderChart();
        RenderDirectories();
        RenderLargeFiles();
    }

    /// <summary>
    /// Reads category bytes from the final result if there is one, otherwise from the live progress
    /// array indexed by enum value. The name and color arrays are indexed the same way, so
    /// DiskFileKind values must run 0 to 4.
    /// </summary>
    private void RenderChart()
    {
        if (DiskChart is null)
        {
            return;
        }
        string[] names = ["系统目录文件", "应用与游戏目录", "用户目录文件", "用户临时目录", "其他文件"];
        var colors = new[] { Color.FromRgb(56, 189, 248), Color.FromRgb(167, 139, 250), Color.FromRgb(52, 211, 153), Color.FromRgb(251, 191, 36), Color.FromRgb(94, 234, 212) };
        var rows = new List<(int Index, long Bytes, LegendRow Legend)>();
        var segments = new List<(long Value, Brush Brush)>();
        var finalScanned = _result?.ScannedBytes ?? _liveProgress?.ScannedBytes ?? 0L;
        var scanned = (double)finalScanned;
        foreach (var kind in Enum.GetValues<DiskFileKind>())
        {
            var index = (int)kind;
            var color = colors[index];
            color.A = 255;
            var brush = new SolidColorBrush(color);
            // Frozen brushes are immutable and may be shared between the chart segments and the
            // legend rows.
            brush.Freeze();
            var bytes = _result?.Categories.GetValueOrDefault(kind) ?? (_liveProgress?.CategoryBytes?[index] ?? 0);
            // Percent is taken of scanned bytes, not disk capacity. Example: 2 GB in a category
            // out of 8 GB scanned gives 25%.
            rows.Add((index, bytes, new LegendRow(names[index], brush, $"{DiskAnalysisService.FormatBytes(bytes)} · {(scanned > 0 ? bytes / scanned * 100d : 0):0.#}%")));
            segments.Add((bytes, brush));
        }
        // With data, the legend is sorted by size, with ties kept in enum order; with nothing
        // scanned it stays in enum order.
        var ordered = scanned > 0
            ? rows.OrderByDescending(e => e.Bytes).ThenBy(e => e.Index).Select(e => e.Legend).ToList()
            : rows.Select(e => e.Legend).ToList();
        DiskChart.SetSegments(segments);
        LegendList.ItemsSource = ordered;
        ScannedSize.Text = _result is null && _liveProgress is null ? "尚未分析" : DiskAnalysisService.FormatBytes((long)scanned);
        ScannedCount.Text = _result is not null ? $"{_result.Files:N0} 个文件{(_result.Complete ? string.Empty : " · 部分结果")}" : _liveProgress is not null ? $"{_liveProgress.Files:N0} 个文件 · 扫描中" : "点击「开始分析」扫描";
    }

    /// <summary>
    /// Children are sorted largest first, and bar widths are relative to the largest child. max is
    /// at least 1, so an all-empty level never divides by zero.
    /// </summary>
    private void RenderDirectories()
    {
        if (DirectoryRows is null)
        {
            return;
        }
        var current = _directory;
        DirectoryPath.Text = current?.Path ?? "选择磁盘后开始分析";
        UpButton.IsEnabled = current?.Parent is not null;
        var children = (current?.Children.OrderByDescending(n => n.Bytes).ThenBy(n => n.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray()) ?? [];
        const int perPage = 8;
        // Ceiling division: 17 children give (17 + 7) / 8 = 3 pages, and 0 children still give 1
        // page.
        var pages = Math.Max(1, (children.Length + perPage - 1) / perPage);
        _directoryPage = Math.Clamp(_directoryPage, 0, pages - 1);
        double max = Math.Max(1L, children.FirstOrDefault()?.Bytes ?? 0L);
        DirectoryRows.ItemsSource = children.Skip(_directoryPage * perPage).Take(perPage)
            .Select(n => new DirectoryRow(n.Name, DiskAnalysisService.FormatBytes(n.Bytes), n.Bytes / max * 100d, n)).ToList();
        DirectoryNote.Text = current is null
            ? "分析后可逐层展开目录。"
            : $"本层 {children.Length:N0} 个子目录 · 第 {_directoryPage + 1}/{pages} 页\n本目录直属文件 {DiskAnalysisService.FormatBytes(current.DirectFileBytes)}（不在子目录排行中）";
        PreviousPage.IsEnabled = _directoryPage > 0;
        NextPage.IsEnabled = _directoryPage < pages - 1;
    }

    private void OnDirectoryClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: DiskDirectoryNode node })
        {
            _directory = node;
            _directoryPage = 0;
            RenderDirectories();
        }
    }

    private void OnUpClick(object sender, RoutedEventArgs e)
    {
        if (_directory?.Parent is { } parent)
        {
            _directory = parent;
            _directoryPage = 0;
            RenderDirectories();
        }
    }

    /// <summary>
    /// The page buttons step freely; RenderDirectories clamps the index and re-enables the buttons.
    /// </summary>
    private void OnPreviousPage(object sender, RoutedEventArgs e) { _directoryPage--; RenderDirectories(); }
    private void OnNextPage(object sender, RoutedEventArgs e) { _directoryPage++; RenderDirectories(); }

    /// <summary>
    /// A session scan is cancelled through the session; otherwise the local operation's token is
    /// cancelled. Completed deletions are not reverted.
    /// </summary>
    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        if (_analyzing)
        {
            _session.Cancel();
        }
        else
        {
            _active?.Cancel();
        }
        StatusText.Text = "正在取消；保留已完成的分析，已完成的清理不会撤销…";
    }

    /// <summary>
    /// Index 0 is analysis, 1 is cleanup and 2 is large files; the active tab gets the accent
    /// background and semibold text.
    /// </summary>
    private void SelectView(int index)
    {
        AnalysisView.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
        CleanupView.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
        LargeView.Visibility = index == 2 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (button, i) in new[] { (AnalysisTab, 0), (CleanupTab, 1), (LargeTab, 2) })
        {
            button.SetResourceReference(Control.BackgroundProperty, i == index ? "Desktop.AccentSoft" : "Desktop.Card");
            button.FontWeight = i == index ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    private void OnAnalysisTab(object sender, RoutedEventArgs e) => SelectView(0);
    private void OnCleanupTab(object sender, RoutedEventArgs e) => SelectView(1);
    /// <summary>
    /// The large-file list is re-rendered on entry, so the filter applies to the latest result.
    /// </summary>
    private void OnLargeTab(object sender, RoutedEventArgs e) { SelectView(2); RenderLargeFiles(); }

    /// <summary>
    /// Switches to the cleanup tab even when the panel is busy or no volume is selected; the old
    /// plan is dropped only when a new preview actually starts.
    /// </summary>
    private async void OnPreviewClick(object sender, RoutedEventArgs e)
    {
        SelectView(1);
        if (_busy || VolumeBox.SelectedItem is not DiskVolume volume)
        {
            return;
        }
        _plan = null;
        _candidates.Clear();
        CleanupFiles.ItemsSource = null;
        var (stop, generation) = BeginOperation("正在生成安全临时文件清单…");
        try
        {
            var plan = await DiskCleanupPlanner.PreviewAsync(volume.Root, stop.Token);
            // Stale when the panel was hidden or another operation started during the preview; the
            // plan is then discarded.
            if (generation != _generation)
            {
                return;
            }
            _plan = plan;
            _candidates = plan.Files.Select(f => new CandidateRow(f)).ToList();
            CleanupFiles.ItemsSource = _candidates;
            CleanupSummary.Text = $"发现 {plan.Files.Count:N0} 个候选项 / {DiskAnalysisService.FormatBytes(plan.Bytes)} · 尚未勾选任何文件"
                + (plan.Limited ? " · 达到预览上限，仅显示部分清单" : "")
                + (plan.Skipped > 0 ? $" · {plan.Skipped} 项跳过" : "");
            // An empty plan adds a note saying nothing matched, rather than offering other files.
            if (plan.Files.Count == 0)
            {
                CleanupSummary.Text += "\n此磁盘未发现匹配的安全临时文件；不会将个人文件冒充垃圾。";
            }
            StatusText.Text = "清单已生成 · 请查看路径并选择，确认后才会清理。";
        }
        catch (OperationCanceledException)
        {
            if (generation == _generation) StatusText.Text = "清理清单扫描已取消。";
        }
        catch (Exception exception)
        {
            if (generation == _generation) StatusText.Text = "无法生成清单：" + exception.Message;
        }
        finally
        {
            FinishOperation(stop);
        }
    }

    /// <summary>
    /// Returns while named controls are not yet assigned. The execute button is enabled only when
    /// idle, with a plan, and with at least one row selected.
    /// </summary>
    private void UpdateSelection()
    {
        if (ExecuteButton is null)
        {
            return;
        }
        var selected = _candidates.Where(c => c.Selected).ToArray();
        ExecuteButton.Content = selected.Length == 0
            ? "确认并清理所选"
            : $"确认清理 {selected.Length:N0} 项 · {DiskAnalysisService.FormatBytes(selected.Sum(c => c.Candidate.Bytes))}";
        ExecuteButton.IsEnabled = !_busy && _plan is not null && selected.Length > 0;
    }

    private void OnCandidateSelected(object sender, RoutedEventArgs e) => UpdateSelection();

    /// <summary>
    /// CandidateRow raises no change notifications, so the list must be refreshed before the
    /// checkboxes show the new Selected values.
    /// </summary>
    private void OnSelectSafe(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        foreach (var row in _candidates) row.Selected = true;
        CleanupFiles.Items.Refresh();
        UpdateSelection();
    }

    private void OnClearSafe(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        foreach (var row in _candidates) row.Selected = false;
        CleanupFiles.Items.Refresh();
        UpdateSelection();
    }

    /// <summary>
    /// Deletes only the rows selected from the current plan, after a modal confirmation.
    /// </summary>
    private async void OnExecuteClick(object sender, RoutedEventArgs e)
    {
        if (_busy || _plan is not { } plan)
        {
            return;
        }
        var files = _candidates.Where(c => c.Selected).Select(c => c.Candidate).ToArray();
        if (files.Length == 0)
        {
            return;
        }
        using var nativeDialog = SuppressHubAutoHide();
        var message = $"将直接删除所选磁盘 {plan.VolumeRoot} 的 {files.Length:N0} 个临时文件（预计 {DiskAnalysisService.FormatBytes(files.Sum(f => f.Bytes))}）。\n\n这些文件不进入回收站，不能由本软件撤销。变化、占用或不符合规则的文件将跳过。\n不会清空回收站或删除下载、聊天及个人大文件。\n\n是否确认？";
        // The plan is checked again after the modal dialog, because the heartbeat keeps running
        // meanwhile and a newly observed scan runs ClearScan, which drops _plan.
        if (MessageBox.Show(Window.GetWindow(this), message, "确认清理文件清单", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes || !ReferenceEquals(_plan, plan))
        {
            return;
        }
        // The generation is ignored, so the outcome is applied even if the panel was hidden during
        // deletion.
        var (stop, _) = BeginOperation("正在清理已确认的临时文件…");
        try
        {
            var outcome = await DiskCleanupPlanner.ExecuteAsync(plan, files, cancellationToken: stop.Token);
            _plan = null;
            _candidates.Clear();
            CleanupFiles.ItemsSource = null;
            // 清理后原分析结果已过期：丢弃共享会话中缓存的结果。
            _session.InvalidateCompletedResult();
            // Records the current session id so the heartbeat treats the invalidated scan as
            // already observed and does not restore it.
            _observedScanId = _session.Read().Id;
            _result = null;
            _directory = null;
            RenderChart();
            RenderDirectories();
            RenderLargeFiles();
            CleanupSummary.Text = $"{(outcome.Cancelled ? "已取消" : "清理结束")} · 删除 {outcome.Deleted:N0} 项 / 逻辑大小 {DiskAnalysisService.FormatBytes(outcome.Bytes)} · 跳过 {outcome.Skipped:N0} 项 · 未处理 {outcome.NotProcessed:N0} 项";
            StatusText.Text = "请重新分析以更新磁盘容量和目录占用；如需继续清理，请重新生成清单。";
            CapacityText.Text = "清理后容量待刷新 · 点击重新分析";
            // The capacity bar is zeroed, since the cached usage no longer reflects the disk.
            VolumeUsage.Value = 0;
        }
        catch (Exception exception)
        {
            // Deletion may have partly run before the failure, so the cached analysis is
            // invalidated here as well.
            _session.InvalidateCompletedResult();
            _observedScanId = _session.Read().Id;
            _plan = null;
            _candidates.Clear();
            CleanupFiles.ItemsSource = null;
            CleanupSummary.Text = "清理中断，部分已完成的删除可能生效。请重新扫描。";
            StatusText.Text = exception.Message;
        }
        finally
        {
            FinishOperation(stop);
        }
    }

    private void RenderLargeFiles()
    {
        if (LargeFiles is null)
        {
            return;
        }
        // A null filter or the all-types entry shows every file; any other entry must equal the
        // file's Kind string exactly.
        var filter = (FileFilter?.SelectedItem as ComboBoxItem)?.Content as string;
        var files = _result?.LargeFiles ?? [];
        LargeFiles.ItemsSource = files.Where(f => filter is null || filter == "全部类型" || f.Kind == filter).ToArray();
        // The count is read after ItemsSource is set, so it reflects the filtered list.
        LargeNote.Text = $"仅显示本次扫描中 ≥100 MB 的前 200 个大文件（按逻辑大小）。当前 {LargeFiles.Items.Count} 项；仅定位、不自动删除。"
            + (_result is { Complete: false } ? " 扫描结果不完整。" : "");
    }

    private void OnFileFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initialized) RenderLargeFiles();
    }

    private void OnLocateFile(object sender, RoutedEventArgs e)
    {
        if (LargeFiles.SelectedItem is DiskLargeFile file)
        {
            OpenExplorer(file.Path, select: true);
        }
        else
        {
            StatusText.Text = "请先选择一个大文件。";
        }
    }

    private void OnOpenDirectory(object sender, RoutedEventArgs e)
    {
        if (_directory is not null)
        {
            OpenExplorer(_directory.Path, select: false);
        }
    }

    /// <summary>
    /// Suppresses hub auto-hide for 800 ms while Explorer takes focus. The path must still exist as
    /// a file (select) or a directory (open).
    /// </summary>
    private void OpenExplorer(string path, bool select)
    {
        using (SuppressHubAutoHide(800))
        {
            try
            {
                if (select ? !File.Exists(path) : !Directory.Exists(path))
                {
                    StatusText.Text = "路径已变化，请重新分析。";
                    return;
                }
                // A quote in the path would break the quoted Explorer argument, so such paths are
                // not opened.
                if (path.Contains('"'))
                {
                    return;
                }
                Process.Start(new ProcessStartInfo("explorer.exe", select ? $"/select,\"{path}\"" : $"\"{path}\"") { UseShellExecute = true });
            }
            catch (Exception exception)
            {
                StatusText.Text = "无法打开资源管理器：" + exception.Message;
            }
        }
    }

    /// <summary>
    /// A confirmation prompt appears only when switching on while the stored setting is off. A
    /// refusal unchecks the box, and nothing is saved on that path.
    /// </summary>
    private void OnCacheAutoChanged(object sender, RoutedEventArgs e)
    {
        if (!_initialized || Application.Current is not App app)
        {
            return;
        }
        var enabled = CacheAutoCheck.IsChecked == true;
        using var nativeDialog = SuppressHubAutoHide();
        if (enabled && !app.Settings.CacheAutoCleanEnabled
            && MessageBox.Show("仅自动移除当前用户 Temp 中超过 7 天、未占用的 .tmp/.temp；不动回收站、聊天、下载、浏览器及系统更新。是否开启？", "安全缓存自动清理", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            CacheAutoCheck.IsChecked = false;
            return;
        }
        app.Settings.CacheAutoCleanEnabled = enabled;
        if (!enabled)
        {
            // Switching off also cancels the app's cache cleaner.
            app.CacheCleaner.Cancel();
        }
        app.SaveSettings();
    }

    /// <summary>
    /// Below 650 px wide, the directory card moves under the chart into row 1, column 0, and its
    /// own column collapses to zero width.
    /// </summary>
    private void OnPanelSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (DirectoryCard is null) return;
        var narrow = ActualWidth < 650;
        DirectoryColumn.Width = narrow ? new GridLength(0) : new GridLength(1.05, GridUnitType.Star);
        Grid.SetRow(DirectoryCard, narrow ? 1 : 0);
        Grid.SetColumn(DirectoryCard, narrow ? 0 : 1);
        ChartCard.Margin = new Thickness(0, 0, narrow ? 0 : 10, 10);
    }

    private sealed record LegendRow(string Name, Brush Brush, string Summary);
    private sealed record DirectoryRow(string Name, string Size, double Percent, DiskDirectoryNode Node);
    /// <summary>
    /// Wraps a candidate with a plain mutable Selected flag that the list binds to; changes made
    /// from code need Items.Refresh to appear.
    /// </summary>
    private sealed class CandidateRow(DiskCleanupCandidate candidate)
    {
        public DiskCleanupCandidate Candidate { get; } = candidate;
        public bool Selected { get; set; }
    }
}
