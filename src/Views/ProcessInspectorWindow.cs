/*
 * A WPF window that periodically samples running processes off the UI thread, groups them into
 * apps and shows a searchable top list ranked by CPU or memory, with a details pane and close/end
 * actions. Open reuses one shared instance. The 2-second timer drives Tick, which hands each
 * capture to ApplySnapshot; Render then rebuilds the list while keeping selection and scroll
 * position, and UpdateDetails and UpdateMember refresh the pane and button states. The flags
 * _sampling, _confirming, _paused and _closed gate overlapping work, so no snapshot is applied
 * while a confirmation or action is pending. Theme and glass service events reapply styling until
 * the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SydaFen.Services;
using SydaFen.Services.Appearance;

namespace SydaFen.Views;

public sealed partial class ProcessInspectorWindow
{
    /// <summary>
    /// Holds the window that Open reuses; the Closed handler clears it only when it still points to
    /// this instance, so the next Open builds a fresh window.
    /// </summary>
    private static ProcessInspectorWindow? _current;
    private readonly ProcessInspectorService _service = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Cancelled on close so a pending Capture or queued Task.Run ends with
    /// OperationCanceledException, which Tick swallows.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _stop = new();
    private IReadOnlyList<InspectorApp> _apps = Array.Empty<InspectorApp>();
    /// <summary>
    /// _cpu picks the ranking metric (false means memory); _sampling stops Tick runs from
    /// overlapping; _confirming is true while a dialog or action is running; _paused freezes
    /// refresh only.
    /// </summary>
    private bool _cpu, _sampling, _confirming, _closed, _paused;
    /// <summary>
    /// Set while Render swaps ItemsSource so the selection changes this raises don't each call
    /// UpdateDetails; Render calls it once at the end.
    /// </summary>
    private bool _rendering;
    /// <summary>
    /// A preview window never starts the timer, so its data arrives only through SetSnapshot.
    /// </summary>
    private readonly bool _preview;
    /// <summary>
    /// TickCount64 deadline before which Tick leaves an action result in Status instead of
    /// overwriting it with the refresh time.
    /// </summary>
    private long _noticeUntil;

    internal int RenderedCount => AppList.Items.Count;
    internal InspectorApp? SelectedApp => AppList.SelectedItem as InspectorApp;

    /// <summary>
    /// Repeated calls show, restore and activate the same window rather than creating another.
    /// </summary>
    public static void Open()
    {
        if (_current == null) _current = new ProcessInspectorWindow();
        _current.Show();
        if (_current.WindowState == WindowState.Minimized) _current.WindowState = WindowState.Normal;
        _current.Activate();
    }

    public ProcessInspectorWindow() : this(false) {}
    internal ProcessInspectorWindow(bool preview)
    {
        _preview = preview;
        InitializeComponent();
        StableGlassInk.SetEnabled(InspectorContent, false);
        // The direct Tick call fills the list at once instead of waiting for the first 2-second
        // interval.
        Loaded += (_, _) =>
        {
            ApplyTheme();
            if (!_preview)
            {
                _timer.Start();
                Tick(null, EventArgs.Empty);
            }
        };
        _timer.Tick += Tick;
        // Details column is 290 wide below 1000 px of window width, otherwise 330.
        SizeChanged += (_, _) => DetailsColumn.Width = new GridLength(ActualWidth < 1000 ? 290 : 330);
        ThemeService.ThemeChanged += OnThemeChanged;
        AppearanceService.Changed += OnThemeChanged;
        ClearGlassService.Changed += OnThemeChanged;
        WallpaperGlassService.Updated += OnThemeChanged;
        // Static service events hold delegates to this instance, so they are removed here or the
        // closed window would stay reachable and keep restyling.
        Closed += (_, _) =>
        {
            _closed = true;
            _timer.Stop();
            _timer.Tick -= Tick;
            _stop.Cancel();
            ThemeService.ThemeChanged -= OnThemeChanged;
            AppearanceService.Changed -= OnThemeChanged;
            ClearGlassService.Changed -= OnThemeChanged;
            WallpaperGlassService.Updated -= OnThemeChanged;
            if (ReferenceEquals(_current, this)) _current = null;
        };
        ApplyTheme();
    }

    private void OnThemeChanged()
    {
        if (_closed) return;
        // Handlers run on whichever thread raises the event; ApplyTheme touches UI elements, so
        // off-thread calls are posted to the dispatcher.
        if (Dispatcher.CheckAccess()) ApplyTheme(); else Dispatcher.BeginInvoke(new Action(ApplyTheme));
    }

    internal void ApplyTheme()
    {
        DesktopSurfacePalette.Apply(this, dark: true);
        InspectorShell.Background = ClearGlassService.PanelBrush(InspectorShell);
        ApplyTabs();
    }

    private void ApplyTabs()
    {
        // Exactly one tab gets the accent brush; SetResourceReference keeps both tabs following
        // later palette changes.
        CpuTab.SetResourceReference(BackgroundProperty, _cpu ? "Desktop.AccentSoft" : "Desktop.Card");
        RamTab.SetResourceReference(BackgroundProperty, !_cpu ? "Desktop.AccentSoft" : "Desktop.Card");
        CpuTab.FontWeight = _cpu ? FontWeights.SemiBold : FontWeights.Normal;
        RamTab.FontWeight = !_cpu ? FontWeights.SemiBold : FontWeights.Normal;
    }

    /// <summary>
    /// Also called directly from Loaded and OnPause. Flags are checked again after the await
    /// because the window may have closed, paused or opened a dialog meanwhile; that snapshot is
    /// then dropped. Win32Exception or InvalidOperationException keeps the previous list and shows
    /// a retry message; other exceptions are not caught.
    /// </summary>
    private async void Tick(object? sender, EventArgs e)
    {
        if (_closed || _sampling || _confirming || _paused) return;
        _sampling = true;
        try
        {
            // Capture, grouping and icon loading all run on a pool thread and return as one tuple,
            // so the process and app counts come from the same capture.
            var pair = await Task.Run(() =>
            {
                var raw = _service.Capture(_stop.Token);
                var grouped = InspectorApps.WithIcons(InspectorApps.Group(raw));
                return (raw, grouped);
            }, _stop.Token);
            if (_closed || _paused || _confirming) return;
            ApplySnapshot(pair.raw, pair.grouped);
            if (Environment.TickCount64 >= _noticeUntil)
                Status.Text = $"更新于 {DateTime.Now:HH:mm:ss} · 当前登录会话；CPU 按全部逻辑核心归一。≥ 表示还有进程采样中。";
        }
        catch (OperationCanceledException) {}
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            if (!_closed) Status.Text = "暂时无法读取，保留上次数据。可稍后重试。";
        }
        finally { _sampling = false; }
    }

    /// <summary>
    /// Groups the given rows on the caller's thread and renders them, bypassing the service and
    /// timer.
    /// </summary>
    internal void SetSnapshot(IReadOnlyList<InspectorProcess> rows) => ApplySnapshot(rows, InspectorApps.WithIcons(InspectorApps.Group(rows)));

    private void ApplySnapshot(IReadOnlyList<InspectorProcess> rows, IReadOnlyList<InspectorApp> apps)
    {
        _apps = apps;
        GroupSummary.Text = $"{_apps.Count} 个应用 / {rows.Count} 个进程";
        // Counts apps that have more than one member process.
        MergeSummary.Text = $"{_apps.Count(a => a.Count > 1)} 个多进程应用已合并";
        Render();
    }

    /// <summary>
    /// Depth-first search for the first ScrollViewer inside the list; returns null before its
    /// template exists, in which case Render skips scroll restore.
    /// </summary>
    private static ScrollViewer? Scroll(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is ScrollViewer scroll) return scroll;
            if (Scroll(child) is { } nested) return nested;
        }
        return null;
    }

    private void Render()
    {
        // Named elements are null until InitializeComponent assigns them, so events raised earlier
        // return here.
        if (AppList == null || Search == null) return;
        var selected = SelectedApp?.Key;
        var scroll = Scroll(AppList);
        var offset = scroll?.VerticalOffset ?? 0;
        // Top filters by the trimmed search text and ranks by the current metric.
        var rows = InspectorApps.Top(_apps, _cpu, Search.Text.Trim());
        _rendering = true;
        AppList.ItemsSource = rows;
        // Reselects the previous app by key, ignoring case; if it vanished the first row is
        // chosen, or nothing when the list is empty.
        AppList.SelectedItem = rows.FirstOrDefault(a => a.Key.Equals(selected, StringComparison.OrdinalIgnoreCase)) ?? rows.FirstOrDefault();
        _rendering = false;
        // The earlier offset is reapplied after the list is rebuilt so refreshes don't jump the
        // view.
        scroll?.ScrollToVerticalOffset(offset);
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Separates having no data at all from a search that matched nothing.
        EmptyText.Text = _apps.Count == 0 ? "当前没有可读取的应用。" : "没有匹配的应用，试试名称或路径。";
        ListHeading.Text = $"应用 · {(_cpu ? "CPU" : "内存")}前 {rows.Count} 名";
        UpdateDetails();
        ApplyTabs();
    }

    private void UpdateDetails()
    {
        var app = SelectedApp;
        if (app == null)
        {
            DetailIcon.Source = null;
            DetailIcon.Visibility = Visibility.Collapsed;
            DetailName.Text = "选择一个应用";
            DetailMetrics.Text = "查看用途、资源占用与关闭风险。";
            Advice.Text = "不会自动结束任何应用";
            Reason.Text = "当前没有选中的应用。";
            Impact.Text = "请先保存工作。";
            DetailPath.Text = "";
            MemberList.ItemsSource = null;
            CloseAppButton.IsEnabled = EndAppButton.IsEnabled = EndProcessButton.IsEnabled = false;
            MemberSafety.Text = "";
            return;
        }
        var member = MemberList.SelectedItem as InspectorProcess;
        DetailIcon.Source = app.Icon;
        DetailIcon.Visibility = app.Icon is null ? Visibility.Collapsed : Visibility.Visible;
        DetailName.Text = app.Name;
        DetailMetrics.Text = app.Metrics;
        Advice.Text = app.Assessment;
        Reason.Text = app.Reason;
        Impact.Text = app.Impact;
        DetailPath.Text = app.ImagePath ?? "路径无法核验；不会与同名进程合并。";
        MemberList.ItemsSource = app.Members;
        // The member stays selected only if both PID and start time match, so a reused PID
        // belonging to a new process is not silently picked; with no prior member nothing is
        // selected.
        MemberList.SelectedItem = app.Members.FirstOrDefault(m => member is not null && m.Pid == member.Pid && m.StartUtcTicks == member.StartUtcTicks);
        CloseAppButton.IsEnabled = !_confirming && app.CanRequestClose;
        // Ending the whole app also requires a known image path.
        EndAppButton.IsEnabled = !_confirming && app.CanInspectEnd && app.ImagePath != null;
        UpdateMember();
    }

    private void UpdateMember()
    {
        var member = MemberList.SelectedItem as InspectorProcess;
        // Ending one process needs the app-level CanInspectEnd, the member's own CanEnd and no
        // pending confirmation.
        EndProcessButton.IsEnabled = !_confirming && SelectedApp?.CanInspectEnd == true && member?.CanEnd == true;
        // Message priority: no member chosen, then an app-level block, then the member's
        // Protection text when it cannot be ended.
        MemberSafety.Text = member == null
            ? "选择具体 PID 才能进行高级操作；此处仅操作单个进程；整应用操作请使用上方按钮。"
            : SelectedApp?.CanInspectEnd != true
                ? "该应用包含受保护、前台或无法核验的进程，整组仅供查看。"
                : member.CanEnd ? "可执行操作 ≠ 建议结束。强制结束可能使整个应用异常退出；请先保存工作。" : member.Protection;
    }

    private void OnAppSelected(object sender, SelectionChangedEventArgs e) { if (!_rendering) UpdateDetails(); }
    /// <summary>
    /// EndProcessButton is null during early selection events from InitializeComponent.
    /// </summary>
    private void OnMemberSelected(object sender, SelectionChangedEventArgs e) { if (EndProcessButton != null) UpdateMember(); }
    private void OnCpu(object sender, RoutedEventArgs e) { _cpu = true; Render(); }
    private void OnRam(object sender, RoutedEventArgs e) { _cpu = false; Render(); }
    private void OnSearch(object sender, TextChangedEventArgs e) => Render();
    /// <summary>
    /// Pausing only makes Tick return early; the timer keeps firing. Resuming samples at once
    /// except in preview.
    /// </summary>
    private void OnPause(object sender, RoutedEventArgs e)
    {
        _paused = !_paused;
        PauseButton.Content = _paused ? "恢复刷新" : "暂停刷新";
        Status.Text = _paused ? "刷新已暂停；仅冻结列表，不会暂停任何应用进程。" : "正在恢复采样…";
        if (!_paused && !_preview) Tick(null, EventArgs.Empty);
    }

    private async void OnRequestClose(object sender, RoutedEventArgs e)
    {
        // _confirming is set before the modal dialog so Tick and other actions stay out until
        // finally resets it and UpdateDetails re-enables buttons.
        if (_confirming || SelectedApp is not { CanRequestClose: true } app) return;
        _confirming = true;
        CloseAppButton.IsEnabled = EndAppButton.IsEnabled = EndProcessButton.IsEnabled = false;
        try
        {
            var title = MessageBox.Show(this,
                $"请求正常关闭 {app.Name} 的主窗口？\n\n{app.Impact}\n\n只发送正常关闭请求，不会自动强制结束。应用可能弹出保存提示，或关闭到托盘后继续运行。",
                "请求正常关闭", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            // Any answer other than Yes, including the default No, cancels.
            if (title != MessageBoxResult.Yes) return;
            var result = await Task.Run(() => ProcessInspectorService.RequestClose(app));
            // The result stays in Status for 10 seconds before refresh text may replace it.
            if (!_closed) { Status.Text = result; _noticeUntil = Environment.TickCount64 + 10000; }
        }
        finally { _confirming = false; if (!_closed) UpdateDetails(); }
    }

    private async void OnEndSelected(object sender, RoutedEventArgs e)
    {
        // Every condition is checked again at click time, since the selection or its flags may
        // have changed since the button was enabled.
        if (_confirming || SelectedApp is not { CanInspectEnd: true } app || MemberList.SelectedItem is not InspectorProcess process || !process.CanEnd) return;
        _confirming = true;
        CloseAppButton.IsEnabled = EndAppButton.IsEnabled = EndProcessButton.IsEnabled = false;
        try
        {
            var result = MessageBox.Show(this,
                $"强制结束 {process.Name}（PID {process.Pid}）？\n\n{process.ImagePath}\n\n可能导致整个应用异常退出、任务中断或未保存数据丢失。仅处理这个已核验的进程，不结束进程树。",
                "高风险 · 确认结束进程", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (result != MessageBoxResult.Yes) return;
            // Only this single verified process is ended, on a pool thread.
            var outcome = await Task.Run(() => ProcessInspectorService.End(process));
            if (!_closed) { Status.Text = outcome; _noticeUntil = Environment.TickCount64 + 10000; }
        }
        finally { _confirming = false; if (!_closed) UpdateDetails(); }
    }

    private async void OnEndApp(object sender, RoutedEventArgs e)
    {
        if (_confirming || SelectedApp is not { CanInspectEnd: true, ImagePath: not null } app) return;
        _confirming = true;
        CloseAppButton.IsEnabled = EndAppButton.IsEnabled = EndProcessButton.IsEnabled = false;
        try
        {
            Status.Text = "正在核验应用与子进程…";
            // ConfirmAndEnd shows its own confirmation; its result is kept for 15 seconds.
            var outcome = await ApplicationEndUi.ConfirmAndEnd(this, app.Name, app.Members);
            if (!_closed) { Status.Text = outcome; _noticeUntil = Environment.TickCount64 + 15000; }
        }
        finally { _confirming = false; if (!_closed) UpdateDetails(); }
    }

    private void OnTitleDrag(object sender, MouseButtonEventArgs e)
    {
        // Presses that start on a Button are skipped so title-bar buttons still click; DragMove
        // throws InvalidOperationException when the left button is no longer down, which is
        // ignored.
        if (e.ChangedButton == MouseButton.Left && e.OriginalSource is not Button)
        {
            try { DragMove(); }
            catch (InvalidOperationException) { }
        }
    }
    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnClose(object sender, RoutedEventArgs e) => Close();
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Preview key events tunnel from the window first, so Escape closes it whichever child has
        // focus.
        if (e.Key == Key.Escape) { Close(); e.Handled = true; }
        base.OnPreviewKeyDown(e);
    }
}
