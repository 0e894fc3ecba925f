/*
 * Hosts a WPF panel where the user picks a local disk, runs a background analysis through a shared
 * DiskAnalysisSession, and browses the results as a category chart, a paged directory tree and a
 * large-file list, with an optional temp-file cleanup plan. A 250 ms heartbeat polls the session
 * snapshot and mirrors it into the controls, so a scan that was started earlier or kept running
 * while the panel was closed is picked up again. Volume listing, preview and cleanup are local
 * operations bracketed by BeginOperation and FinishOperation. Each pairs a CancellationTokenSource
 * with a generation counter, and continuations that see a changed generation drop their results.
 * Locating files reuses a single Explorer window per result, found through the Shell.Application
 * COM object and tracked by its window handle.
 */
using SydaFen.Services.Appearance;
using SydaFen.Services.Maintenance;
using SydaFen.Services.Win32;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using UserControl = System.Windows.Controls.UserControl;

namespace SydaFen.Views.Hub;
public partial class StorageCleanerPanel : UserControl {
 /// <summary>
 /// Runs at Background priority and does nothing but call RefreshScanHeartbeat; it is started while
 /// an operation or scan is active and stopped once the panel pauses or a scan ends.
 /// </summary>
 private readonly DispatcherTimer _heartbeat=new(DispatcherPriority.Background){Interval=TimeSpan.FromMilliseconds(250)};
 /// <summary>
 /// Times local operations for the elapsed text; session scans report their own elapsed time in the
 /// snapshot instead.
 /// </summary>
 private readonly Stopwatch _operationClock=new();
 /// <summary>
 /// _generation is bumped by BeginOperation and PauseObservation, so an awaited continuation
 /// compares the value it captured and discards stale output; _active is the token source of the
 /// current local operation, or null.
 /// </summary>
 private CancellationTokenSource? _active;private int _generation;private List<CandidateRow> _candidates=[];private int _directoryPage;private readonly DiskAnalysisSession _session;
 /// <summary>
 /// _observedScanId is the session scan last mirrored here; a different id means a new scan whose
 /// old results must be wiped. _restoringVolume mutes OnVolumeChanged while code sets the
 /// selection, and _lastLiveChart throttles live chart redraws.
 /// </summary>
 private long _observedScanId;private bool _restoringVolume;private DiskAnalysisResult? _result;private DiskScanProgress? _liveProgress,_lastPaintedProgress;private TimeSpan _lastLiveChart;
 /// <summary>
 /// Handle of the Explorer window this panel opened, reused for later locate requests; zero means
 /// no window to reuse.
 /// </summary>
 private DiskDirectoryNode? _directory;private DiskCleanupPlan? _plan;private bool _analyzing;private bool _busy,_initialized;private bool _subscribed;private readonly bool _startOnLoad;private long _sessionExplorerHwnd;
 public StorageCleanerPanel():this(true){}
 internal StorageCleanerPanel(bool startOnLoad,DiskAnalysisSession? session=null):this(startOnLoad,session,false){}
 /// <summary>
 /// The session comes from the argument if given, else the application's shared DiskAnalysis, else
 /// a fresh private instance. Embedded mode hides the preview button, cleanup tab and legacy card.
 /// </summary>
 internal StorageCleanerPanel(bool startOnLoad,DiskAnalysisSession? session,bool embeddedInCleanCenter) {
  _session=session??(System.Windows.Application.Current as App)?.DiskAnalysis??new DiskAnalysisSession();
  _startOnLoad=startOnLoad;InitializeComponent();_initialized=true;
  if(embeddedInCleanCenter){PreviewButton.Visibility=Visibility.Collapsed;CleanupTab.Visibility=Visibility.Collapsed;LegacyCleanupCard.Visibility=Visibility.Collapsed;}
  CacheAutoCheck.IsChecked=(System.Windows.Application.Current as App)?.Settings.CacheAutoCleanEnabled==true;
  // Unloading and hiding both pause polling; resuming on visibility happens only while loaded, so
  // a hidden or detached panel never drives the timer.
  Loaded+=OnLoaded;Unloaded+=(_,_)=>{DetachTheme();PauseObservation();};
  IsVisibleChanged+=(_,_)=>{if(!IsVisible)PauseObservation();else if(IsLoaded)ResumeObservation();};
  _heartbeat.Tick+=(_,_)=>RefreshScanHeartbeat();ApplyTheme();SelectView(0);RenderDirectories();
 }
 /// <summary>
 /// Loaded can fire again after re-parenting, so theme handlers are attached only when the
 /// _subscribed flag is clear; volumes load only on the first load, when the list is still empty.
 /// </summary>
 private async void OnLoaded(object sender,RoutedEventArgs e) {
  if(!_subscribed) {ThemeService.ThemeChanged+=ApplyTheme;AppearanceService.Changed+=ApplyTheme;_subscribed=true;}
  ApplyTheme();ResumeObservation();
  if(_startOnLoad&&VolumeBox.Items.Count==0&&!_busy)await RefreshVolumesAsync(false);
 }
 private void DetachTheme() {if(!_subscribed)return;ThemeService.ThemeChanged-=ApplyTheme;AppearanceService.Changed-=ApplyTheme;_subscribed=false;}
 /// <summary>
 /// Theme events may arrive off the UI thread, so the call re-posts itself to the dispatcher unless
 /// shutdown has begun.
 /// </summary>
 public void ApplyTheme() {if(!Dispatcher.CheckAccess()){if(!Dispatcher.HasShutdownStarted)Dispatcher.BeginInvoke(ApplyTheme);return;}DesktopSurfacePalette.Apply(this,true);OperationProgress?.InvalidateVisual();RenderChart();}
 /// <summary>
 /// Yields null outside a UtilityHubWindow; the callers' using declarations accept a null
 /// disposable.
 /// </summary>
 private IDisposable? SuppressHubAutoHide(int delayMs=0)=>(Window.GetWindow(this) as UtilityHubWindow)?.SuppressAutoHide(delayMs);
 /// <summary>
 /// Only the local operation is cancelled here; a session scan keeps running and is picked up again
 /// by ResumeObservation.
 /// </summary>
 private void PauseObservation() {_generation++;_active?.Cancel();_heartbeat.Stop();OperationProgress.SetRunning(false);}
 /// <summary>
 /// One immediate refresh lets a running session scan set _busy, and only then is the timer
 /// restarted.
 /// </summary>
 private void ResumeObservation() {RefreshScanHeartbeat();if(_busy)_heartbeat.Start();}
 /// <summary>
 /// Callers capture _generation right after this returns and compare it after every await.
 /// </summary>
 private CancellationTokenSource BeginOperation(string status) {
  var stop=new CancellationTokenSource();_active=stop;_generation++;OperationProgress.Reset();_busy=true;_operationClock.Restart();_heartbeat.Start();SetBusy();StatusText.Text=status;return stop;
 }
 /// <summary>
 /// Busy state is cleared only when this token source is still the active one, so a superseded
 /// operation cannot reset the UI of a newer one; the source is disposed either way.
 /// </summary>
 private void FinishOperation(CancellationTokenSource stop) {
  if(ReferenceEquals(_active,stop)){_active=null;_busy=false;_analyzing=false;_operationClock.Stop();_heartbeat.Stop();SetBusy();}
  stop.Dispose();
 }
 private void SetBusy() {
  bool busy=_busy;PreviewButton.IsEnabled=VolumeBox.IsEnabled=AnalyzeButton.IsEnabled=!busy;
  // The button reads as a re-analysis once any result, live progress or running scan exists.
  AnalyzeButton.Content=_result==null&&_liveProgress==null&&!_analyzing?"开始分析":"重新分析";
  ClearSafeButton.IsEnabled=CleanupFiles.IsEnabled=!busy;SelectSafeButton.IsEnabled=!busy;
  CancelButton.Content="取消操作";CancelButton.Visibility=busy?Visibility.Visible:Visibility.Collapsed;
  // The progress bar stays visible after a finished analysis so the final fraction remains shown.
  OperationProgress.Visibility=busy||_result!=null?Visibility.Visible:Visibility.Collapsed;OperationProgress.SetRunning(busy);
  ElapsedText.Visibility=busy?Visibility.Visible:Visibility.Collapsed;if(!busy)CurrentPathText.Visibility=Visibility.Collapsed;UpdateSelection();
 }
 /// <summary>
 /// Mirrors the session only when a scan exists and it is running, is still thought to be running
 /// here, or has an id not yet seen; otherwise it just updates the elapsed time of a local
 /// operation.
 /// </summary>
 private void RefreshScanHeartbeat() {
  var snapshot=_session.Read();
  if(snapshot.Id>0&&(snapshot.Running||_analyzing||snapshot.Id!=_observedScanId)) {
   if(snapshot.Id!=_observedScanId){_observedScanId=snapshot.Id;ClearScan();_lastLiveChart=TimeSpan.Zero;OperationProgress.Reset();}
   _analyzing=snapshot.Running;_busy=snapshot.Running||_active!=null;
   // The combo box is forced to the scanning volume, adding it to the list if it is missing, with
   // _restoringVolume set so OnVolumeChanged does not clear the scan being shown.
   if(snapshot.Volume is DiskVolume scanningVolume) {
    if(VolumeBox.SelectedItem is not DiskVolume selected||!string.Equals(selected.Root,scanningVolume.Root,StringComparison.OrdinalIgnoreCase)) {
     _restoringVolume=true;var volumes=(VolumeBox.ItemsSource as IEnumerable<DiskVolume>)?.ToList()??[];
     if(!volumes.Any(v=>v.Root==scanningVolume.Root))volumes.Add(scanningVolume);VolumeBox.ItemsSource=volumes;VolumeBox.SelectedItem=volumes.First(v=>v.Root==scanningVolume.Root);_restoringVolume=false;
    }
    CapacityText.Text=$"{scanningVolume.Summary} · 已用 {scanningVolume.UsedPercent:0.#}%";VolumeUsage.Value=scanningVolume.UsedPercent;
   }
   SetBusy();
   // When the scan ends, _analyzing becomes false and the id is already observed, so later ticks
   // skip this branch and the result is applied once. A cancelled or limited result keeps its last
   // task fraction rather than showing a full bar.
   if(!snapshot.Running){
    if(snapshot.Result is DiskAnalysisResult result){SetResult(result);OperationProgress.SetProgress(result.Cancelled||result.Limited?snapshot.Progress?.TaskFraction??0:1);}
    else StatusText.Text=snapshot.Error??"分析已结束";
    _heartbeat.Stop();SetBusy();return;
   }
   var progress=snapshot.Progress;ElapsedText.Text=$"已用时 {snapshot.Elapsed.TotalSeconds:0} 秒 · 关闭工作台后仍在后台继续";
   // Returns before touching the chart until the first progress report arrives.
   if(progress==null){StatusText.Text="正在准备隔离扫描…";return;}
   _liveProgress=progress;OperationProgress.SetProgress(progress.TaskFraction);
   StatusText.Text=$"{(snapshot.Cancelling?"正在取消":"正在分析")} · 目录任务进度 {progress.TaskFraction:P0} · {progress.Files:N0} 个文件 · 已遍历 {progress.VisitedDirectories:N0} / 发现 {progress.Directories:N0} 个目录 · 待扫描 {progress.PendingDirectories:N0}";
   CurrentPathText.Visibility=Visibility.Visible;CurrentPathText.Text="当前目录："+progress.CurrentPath;
   // Redraws at most once per second of scan time and only for a new progress object; e.g. last
   // paint at 2.9 s and elapsed 3.4 s gives 0.5 s, so this tick is skipped.
   if(!ReferenceEquals(_lastPaintedProgress,progress)&&snapshot.Elapsed-_lastLiveChart>=TimeSpan.FromSeconds(1)){
    _lastLiveChart=snapshot.Elapsed;_lastPaintedProgress=progress;RenderChart();
   }
   return;
  }
  if(_busy)ElapsedText.Text=$"已用时 {_operationClock.Elapsed.TotalSeconds:0} 秒";
 }
 /// <summary>
 /// Reads the volume list on a worker thread and keeps the previous selection by root
 /// (case-insensitive), falling back to the first volume. Results are cleared only when the
 /// selected root actually changed.
 /// </summary>
 private async Task RefreshVolumesAsync(bool scan) {
  if(_busy)return;var stop=BeginOperation("正在读取本地磁盘…");int generation=_generation;bool ready=false;string? previous=(VolumeBox.SelectedItem as DiskVolume)?.Root;
  try {
   var volumes=await Task.Run(DiskAnalysisService.GetVolumes);if(generation!=_generation)return;
   // The flag keeps the programmatic selection from triggering OnVolumeChanged, and finally resets
   // it even if assignment throws.
   _restoringVolume=true;try{VolumeBox.ItemsSource=volumes;VolumeBox.SelectedItem=volumes.FirstOrDefault(v=>string.Equals(v.Root,previous,StringComparison.OrdinalIgnoreCase))??volumes.FirstOrDefault();}finally{_restoringVolume=false;}
   if(!string.Equals((VolumeBox.SelectedItem as DiskVolume)?.Root,previous,StringComparison.OrdinalIgnoreCase))ClearScan();
   ready=VolumeBox.SelectedItem!=null;CapacityText.Text=VolumeBox.SelectedItem is DiskVolume v?$"{v.Summary} · 已用 {v.UsedPercent:0.#}%":"正在读取磁盘信息…";VolumeUsage.Value=(VolumeBox.SelectedItem as DiskVolume)?.UsedPercent??0;
   StatusText.Text=ready?"磁盘信息已就绪 · 点击「开始分析」扫描所选磁盘":"未找到可访问的本地固定磁盘。";
  } catch(Exception ex){if(generation==_generation)StatusText.Text="读取磁盘失败："+ex.Message;} finally{FinishOperation(stop);}
  // Runs after FinishOperation has cleared _busy, because AnalyzeAsync returns immediately while
  // busy.
  if(scan&&ready&&IsLoaded&&IsVisible)await AnalyzeAsync();
 }
 private async void OnRefreshVolumes(object sender,RoutedEventArgs e){if(!_busy)await RefreshVolumesAsync(false);}
 private void OnVolumeChanged(object sender,SelectionChangedEventArgs e) {
  // Selection changes made during construction or by code are ignored; a user change discards the
  // current scan view.
  if(!_initialized||_restoringVolume)return;ClearScan();
  var volume=VolumeBox.SelectedItem as DiskVolume;CapacityText.Text=volume==null?"请选择可访问的磁盘":$"{volume.Summary} · 已用 {volume.UsedPercent:0.#}%";VolumeUsage.Value=volume?.UsedPercent??0;StatusText.Text=volume==null?"请选择可访问的磁盘":"已选择 "+volume.DisplayName+" · 点击「开始分析」开始扫描";SetBusy();
 }
 private void ClearScan() {
  // Also forgets the reusable Explorer window, since it belonged to the discarded result.
  _result=null;_liveProgress=null;_lastPaintedProgress=null;_directory=null;_plan=null;_candidates.Clear();_directoryPage=0;_sessionExplorerHwnd=0;CleanupFiles.ItemsSource=null;CleanupSummary.Text="尚未生成所选磁盘的清理清单。";RenderChart();RenderDirectories();RenderLargeFiles();UpdateSelection();
 }
 private async void OnAnalyzeClick(object sender,RoutedEventArgs e)=>await AnalyzeAsync();
 /// <summary>
 /// Completes synchronously: the scan itself runs inside the session, and polling starts only if
 /// Start reports that a scan began.
 /// </summary>
 private Task AnalyzeAsync() {
  if(_busy||VolumeBox.SelectedItem is not DiskVolume volume)return Task.CompletedTask;
  if(_session.Start(volume)){RefreshScanHeartbeat();_heartbeat.Start();}
  return Task.CompletedTask;
 }

 internal void SetResult(DiskAnalysisResult result) {
  // Reapplying the same result object keeps the Explorer window available for reuse; a different
  // result drops it.
  if(!ReferenceEquals(_result,result))_sessionExplorerHwnd=0;
  _result=result;
  _liveProgress=null;_directory=result.Root;_directoryPage=0;CapacityText.Text=$"{result.Volume.DisplayName} · {result.Volume.Summary} · 已用 {result.Volume.UsedPercent:0.#}%";VolumeUsage.Value=result.Volume.UsedPercent;StatusText.Text=$"{result.Coverage} · {result.Files:N0} 个文件 · {result.Elapsed.TotalSeconds:0} 秒";
  // Lists each recorded warning; when Skipped exceeds the number of warnings, a trailing line says
  // the rest were omitted.
  CoverageDetails.Text="扫描范围："+result.Volume.Root+"\n批量流水只读目录遍历；跳过链接/联接点与无法访问的项目；全盘模式不设固定时间、条目或目录总量上限，可随时取消；单目录 10 秒无数据时隔离跳过，保留部分结果。\n分类按目录规则归类，不表示可以删除。逻辑大小可能重复计算硬链接；不等于实际分配空间。\n"+(result.Warnings.Count==0?"无已记录的跳过项目。":string.Join("\n",result.Warnings)+(result.Skipped>result.Warnings.Count?"\n其余跳过记录已省略。":""));
  RenderChart();RenderDirectories();RenderLargeFiles();
 }
 /// <summary>
 /// Prefers the finished result and falls back to live progress; the labels and colors arrays are
 /// indexed by each DiskFileKind's integer value, so every kind needs a value from 0 to 4.
 /// </summary>
 private void RenderChart() {
  if(DiskChart is null)return;
  string[] labels={"系统目录文件","应用与游戏目录","用户目录文件","用户临时目录","其他文件"};
  var colors=new[]{Color.FromRgb(0x38,0xBD,0xF8),Color.FromRgb(0xA7,0x8B,0xFA),Color.FromRgb(0x34,0xD3,0x99),Color.FromRgb(0xFB,0xBF,0x24),Color.FromRgb(0x5E,0xEA,0xD4)};
  var raw=new List<(int Index,long Value,LegendRow Row)>();var segments=new List<(long Value,Brush Brush)>();long total=_result?.ScannedBytes??_liveProgress?.ScannedBytes??0;
  foreach(var kind in Enum.GetValues<DiskFileKind>()) {
   // Alpha is forced opaque, and the brush is frozen.
   int i=(int)kind;var c=colors[i];c.A=255;var brush=new SolidColorBrush(c);brush.Freeze();
   long value=_result?.Categories.GetValueOrDefault(kind)??_liveProgress?.CategoryBytes?[i]??0;
   // The percentage is the share of the scanned total with one optional decimal; e.g. 1 of 3 bytes
   // shows 33.3%, and a zero total shows 0%.
   raw.Add((i,value,new LegendRow(labels[i],brush,$"{DiskAnalysisService.FormatBytes(value)} · {(total>0?value/(double)total*100:0):0.#}%")));segments.Add((value,brush));
  }
  // With data, the legend is sorted by size descending with enum order breaking ties; with nothing
  // scanned it stays in enum order.
  var rows=total>0?raw.OrderByDescending(x=>x.Value).ThenBy(x=>x.Index).Select(x=>x.Row).ToList():raw.Select(x=>x.Row).ToList();
  DiskChart.SetSegments(segments);LegendList.ItemsSource=rows;ScannedSize.Text=_result==null&&_liveProgress==null?"尚未分析":DiskAnalysisService.FormatBytes(total);ScannedCount.Text=_result!=null?$"{_result.Files:N0} 个文件{(_result.Complete?"":" · 部分结果")}":_liveProgress!=null?$"{_liveProgress.Files:N0} 个文件 · 扫描中":"点击「开始分析」扫描";
 }
 private void RenderDirectories() {
  if(DirectoryRows==null)return;var node=_directory;DirectoryPath.Text=node?.Path??"选择磁盘后开始分析";UpButton.IsEnabled=node?.Parent!=null;
  // Children are sorted by size then name, eight per page; e.g. 17 children give (17+7)/8 = 3
  // pages. The page index is clamped, so Previous/Next or a navigation never leaves it out of
  // range.
  var children=node?.Children.OrderByDescending(n=>n.Bytes).ThenBy(n=>n.Name,StringComparer.OrdinalIgnoreCase).ToArray()??[];int perPage=8,pages=Math.Max(1,(children.Length+perPage-1)/perPage);_directoryPage=Math.Clamp(_directoryPage,0,pages-1);
  // Bars are relative to the largest child, and the floor of 1 avoids dividing by zero when all
  // children are empty.
  double max=Math.Max(1,children.FirstOrDefault()?.Bytes??0);
  DirectoryRows.ItemsSource=children.Skip(_directoryPage*8).Take(8).Select(n=>new DirectoryRow(n.Name,DiskAnalysisService.FormatBytes(n.Bytes),n.Bytes/max*100,n)).ToList();
  DirectoryNote.Text=node==null?"分析后可逐层展开目录。":$"本层 {children.Length:N0} 个子目录 · 第 {_directoryPage+1}/{pages} 页\n本目录直属文件 {DiskAnalysisService.FormatBytes(node.DirectFileBytes)}（不在子目录排行中）";PreviousPage.IsEnabled=_directoryPage>0;NextPage.IsEnabled=_directoryPage<pages-1;
 }
 private void OnDirectoryClick(object sender,RoutedEventArgs e){if(sender is Button button&&button.Tag is DiskDirectoryNode node){_directory=node;_directoryPage=0;RenderDirectories();}}
 private void OnUpClick(object sender,RoutedEventArgs e){if(_directory?.Parent is DiskDirectoryNode parent){_directory=parent;_directoryPage=0;RenderDirectories();}}
 /// <summary>
 /// Only adjusts the index; RenderDirectories clamps it and disables the buttons at either end.
 /// </summary>
 private void OnPreviousPage(object sender,RoutedEventArgs e){_directoryPage--;RenderDirectories();}
 private void OnNextPage(object sender,RoutedEventArgs e){_directoryPage++;RenderDirectories();}
 private void OnCancelClick(object sender,RoutedEventArgs e) {
  // A session scan is cancelled through the session, and anything else through the local token.
  if(_analyzing)_session.Cancel();else _active?.Cancel();StatusText.Text="正在取消；保留已完成的分析，已完成的清理不会撤销…";
 }
 private void SelectView(int index) {
  AnalysisView.Visibility=index==0?Visibility.Visible:Visibility.Collapsed;CleanupView.Visibility=index==1?Visibility.Visible:Visibility.Collapsed;LargeView.Visibility=index==2?Visibility.Visible:Visibility.Collapsed;
  // Backgrounds are set as resource references so the selected tab follows theme changes.
  foreach(var(button,i) in new[]{(AnalysisTab,0),(CleanupTab,1),(LargeTab,2)}){button.SetResourceReference(BackgroundProperty,i==index?"Desktop.AccentSoft":"Desktop.Card");button.FontWeight=i==index?FontWeights.SemiBold:FontWeights.Normal;}
 }
 private void OnAnalysisTab(object sender,RoutedEventArgs e)=>SelectView(0);
 private void OnCleanupTab(object sender,RoutedEventArgs e)=>SelectView(1);
 private void OnLargeTab(object sender,RoutedEventArgs e){SelectView(2);RenderLargeFiles();}
 private async void OnPreviewClick(object sender,RoutedEventArgs e){
  SelectView(1);if(_busy||VolumeBox.SelectedItem is not DiskVolume volume)return;
  // The old plan and candidates are dropped before the preview starts, so nothing from a previous
  // plan can be executed while it runs.
  _plan=null;_candidates.Clear();CleanupFiles.ItemsSource=null;var stop=BeginOperation("正在生成安全临时文件清单…");int generation=_generation;
  try {
   var plan=await DiskCleanupPlanner.PreviewAsync(volume.Root,stop.Token);if(generation!=_generation)return;_plan=plan;
   _candidates=plan.Files.Select(f=>new CandidateRow(f)).ToList();CleanupFiles.ItemsSource=_candidates;
   // Every candidate starts unselected, so the user must opt in to each deletion.
   CleanupSummary.Text=$"发现 {plan.Files.Count:N0} 个候选项 / {DiskAnalysisService.FormatBytes(plan.Bytes)} · 尚未勾选任何文件"+(plan.Limited?" · 达到预览上限，仅显示部分清单":"")+(plan.Skipped>0?$" · {plan.Skipped} 项跳过":"");
   if(plan.Files.Count==0)CleanupSummary.Text+="\n此磁盘未发现匹配的安全临时文件；不会将个人文件冒充垃圾。";
   StatusText.Text="清单已生成 · 请查看路径并选择，确认后才会清理。";
  } catch(OperationCanceledException){if(generation==_generation)StatusText.Text="清理清单扫描已取消。";}
  catch(Exception ex){if(generation==_generation)StatusText.Text="无法生成清单："+ex.Message;}
  finally{FinishOperation(stop);}
 }
 private void UpdateSelection() {
  if(ExecuteButton==null)return;var selected=_candidates.Where(c=>c.Selected).ToArray();ExecuteButton.Content=selected.Length==0?"确认并清理所选":$"确认清理 {selected.Length:N0} 项 · {DiskAnalysisService.FormatBytes(selected.Sum(c=>c.Candidate.Bytes))}";
  // Execution needs an idle panel, a current plan and at least one selected candidate.
  ExecuteButton.IsEnabled=!_busy&&_plan!=null&&selected.Length>0;
 }
 private void OnCandidateSelected(object sender,RoutedEventArgs e)=>UpdateSelection();
 /// <summary>
 /// Items.Refresh is needed because CandidateRow raises no change notifications.
 /// </summary>
 private void OnSelectSafe(object sender,RoutedEventArgs e){if(_busy)return;foreach(var candidate in _candidates)candidate.Selected=true;CleanupFiles.Items.Refresh();UpdateSelection();}
 private void OnClearSafe(object sender,RoutedEventArgs e){if(_busy)return;foreach(var candidate in _candidates)candidate.Selected=false;CleanupFiles.Items.Refresh();UpdateSelection();}
 private async void OnExecuteClick(object sender,RoutedEventArgs e){
  if(_busy||_plan is not DiskCleanupPlan plan)return;var selected=_candidates.Where(c=>c.Selected).Select(c=>c.Candidate).ToArray();if(selected.Length==0)return;using var suppression=SuppressHubAutoHide();
  string message=$"将直接删除所选磁盘 {plan.VolumeRoot} 的 {selected.Length:N0} 个临时文件（预计 {DiskAnalysisService.FormatBytes(selected.Sum(f=>f.Bytes))}）。\n\n这些文件不进入回收站，不能由本软件撤销。变化、占用或不符合规则的文件将跳过。\n不会清空回收站或删除下载、聊天及个人大文件。\n\n是否确认？";
  // The dialog defaults to No, and the plan is checked again after it closes so that only the plan
  // that was confirmed runs.
  if(MessageBox.Show(Window.GetWindow(this),message,"确认清理文件清单",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes||!ReferenceEquals(_plan,plan))return;
  var stop=BeginOperation("正在清理已确认的临时文件…");
  try {
   var result=await DiskCleanupPlanner.ExecuteAsync(plan,selected,null,stop.Token);_plan=null;_candidates.Clear();CleanupFiles.ItemsSource=null;
   // The session's completed result is invalidated and its current id marked observed, so the
   // heartbeat does not re-apply a stale analysis; views are cleared until the user re-analyzes.
   _session.InvalidateCompletedResult();_observedScanId=_session.Read().Id;_result=null;_directory=null;RenderChart();RenderDirectories();RenderLargeFiles();
   CleanupSummary.Text=$"{(result.Cancelled?"已取消":"清理结束")} · 删除 {result.Deleted:N0} 项 / 逻辑大小 {DiskAnalysisService.FormatBytes(result.Bytes)} · 跳过 {result.Skipped:N0} 项 · 未处理 {result.NotProcessed:N0} 项";StatusText.Text="请重新分析以更新磁盘容量和目录占用；如需继续清理，请重新生成清单。";CapacityText.Text="清理后容量待刷新 · 点击重新分析";VolumeUsage.Value=0;
  } catch(Exception ex){_session.InvalidateCompletedResult();_observedScanId=_session.Read().Id;_plan=null;_candidates.Clear();CleanupFiles.ItemsSource=null;CleanupSummary.Text="清理中断，部分已完成的删除可能生效。请重新扫描。";StatusText.Text=ex.Message;}
  finally{FinishOperation(stop);}
 }
 private void RenderLargeFiles() {
  // A missing filter or the all-types entry shows every file; other entries must match Kind
  // exactly.
  if(LargeFiles==null)return;string? filter=(FileFilter?.SelectedItem as ComboBoxItem)?.Content as string;var rows=_result?.LargeFiles??Array.Empty<DiskLargeFile>();
  LargeFiles.ItemsSource=rows.Where(f=>filter==null||filter=="全部类型"||f.Kind==filter).ToArray();
  LargeNote.Text=$"仅显示本次扫描中 ≥100 MB 的前 200 个大文件（按逻辑大小）。当前 {LargeFiles.Items.Count} 项；仅定位、不自动删除。"+(_result!=null&&!_result.Complete?" 扫描结果不完整。":"");
 }
 private void OnFileFilterChanged(object sender,SelectionChangedEventArgs e){if(_initialized)RenderLargeFiles();}
 private void OnLocateFile(object sender,RoutedEventArgs e){if(LargeFiles.SelectedItem is DiskLargeFile f)OpenExplorerAsync(f.Path,true);else StatusText.Text="请先选择一个大文件。";}
 private void OnLargeFileDoubleClick(object sender,MouseButtonEventArgs e){if(LargeFiles.SelectedItem is DiskLargeFile f)OpenExplorerAsync(f.Path,true);}
 private void OnOpenDirectory(object sender,RoutedEventArgs e){if(_directory!=null)OpenExplorerAsync(_directory.Path,false);}
 /// <summary>
 /// Checks existence first: select mode accepts a file or a directory, while folder mode needs a
 /// directory. The shell work runs on a worker thread, and a nonzero returned handle replaces the
 /// stored one for later reuse.
 /// </summary>
 private async Task OpenExplorerAsync(string path,bool select) {
  using var suppression=SuppressHubAutoHide(1200);
  try {
   if(select?(!File.Exists(path)&&!Directory.Exists(path)):!Directory.Exists(path)){StatusText.Text="路径已变化，请重新分析。";return;}
   string fullPath=Path.GetFullPath(path),folderPath=select?Path.GetDirectoryName(fullPath)??fullPath:fullPath,fileName=Path.GetFileName(fullPath);
   var result=await Task.Run(()=>OpenOrReuseExplorer(fullPath,folderPath,fileName,select));
   if(result.Window!=0)_sessionExplorerHwnd=result.Window;if(!string.IsNullOrEmpty(result.Status))StatusText.Text=result.Status;
  } catch(Exception ex){StatusText.Text="无法打开资源管理器："+ex.Message;}
 }
 /// <summary>
 /// First tries the stored window: it navigates, then polls up to 30 times 40 ms until the shown
 /// folder matches the target, then selects the file by name. Any failure resets the handle and
 /// opens a new window instead.
 /// </summary>
 private (long Window,string? Status) OpenOrReuseExplorer(string fullPath,string folderPath,string fileName,bool select) {
  Type? shellType=Type.GetTypeFromProgID("Shell.Application");dynamic? shell=shellType==null?null:Activator.CreateInstance(shellType);
  if(shell!=null&&_sessionExplorerHwnd!=0) {
   try {
    dynamic? window=FindExplorerWindowByHwnd(shell,_sessionExplorerHwnd);
    if(window!=null) {
     window.Navigate2(folderPath);for(int i=0;i<30;i++) {Thread.Sleep(40);
      try {if(!window.Busy&&window.Document?.Folder!=null){string? path=window.Document.Folder.Self?.Path as string;if(!string.IsNullOrEmpty(path)&&string.Equals(path.TrimEnd('\\'),folderPath.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))break;}}catch{}
     }
     // Folder mode counts as selected; a status message is returned only when a file could not be
     // selected.
     bool selected=true;
     if(select){
      selected=false;
      try {
       dynamic? doc=window.Document;dynamic? item=doc?.Folder?.ParseName(fileName);
       if(item!=null){doc.SelectItem(item,1|4|8|16);selected=true;}
      } catch{}
     }
     IntPtr main=(IntPtr)_sessionExplorerHwnd;NativeMethodsShell.ShowWindow(main,9);NativeMethodsShell.SetForegroundWindow(main);
     return (_sessionExplorerHwnd,selected?null:"已打开所在目录（受保护的系统文件可能被系统默认隐藏）。");
    }
   }catch{}
   _sessionExplorerHwnd=0;
  }
  // Handles of existing shell windows are collected first so the newly opened window can be told
  // apart.
  var before=new HashSet<long>();
  if(shell!=null){try{foreach(dynamic existing in shell.Windows()){try{before.Add((long)existing.HWND);}catch{}}}catch{}}
  // If the native open fails, it falls back to explorer.exe; paths containing a double quote skip
  // this step because the path is wrapped in quotes in the argument string.
  if(select?NativeMethodsShell.OpenFolderAndSelectItem(fullPath):NativeMethodsShell.OpenFolderAndSelectItem(folderPath)) { }
  else if(!fullPath.Contains('"'))Process.Start(new ProcessStartInfo("explorer.exe",select?"/select,\""+fullPath+"\"":"\""+folderPath+"\""){UseShellExecute=true});
  long created=0;
  if(shell!=null) {
   string destinationUri=new Uri(folderPath.TrimEnd('\\')+"\\").AbsoluteUri;
   // Polls up to 25 times 40 ms; a window absent from the earlier snapshot wins at once, while a
   // pre-existing window already showing the target is accepted only when no new one appears in
   // that pass.
   for(int i=0;created==0&&i<25;i++) {
    Thread.Sleep(40);
    try {
     foreach(dynamic existing in shell.Windows()) {
      try {
       long hwnd=(long)existing.HWND;
       if(!before.Contains(hwnd)){created=hwnd;break;}
       string? location=existing.LocationURL as string;
       if(!string.IsNullOrEmpty(location)&&string.Equals(location.TrimEnd('/'),destinationUri.TrimEnd('/'),StringComparison.OrdinalIgnoreCase))created=hwnd;
      } catch{}
     }
    } catch{}
   }
  }
  // Zero means no window was identified, and the caller then keeps whatever handle it had.
  return (created,null);
 }
 /// <summary>
 /// Linear search over shell windows; a window whose handle cannot be read is skipped, and null is
 /// returned when none matches.
 /// </summary>
 private static dynamic? FindExplorerWindowByHwnd(dynamic shell,long hwnd) {
  try {
   foreach(dynamic window in shell.Windows()) {
    try {if((long)window.HWND==hwnd)return window;} catch{}
   }
  } catch{}
  return null;
 }
 private void OnCacheAutoChanged(object sender,RoutedEventArgs e){if(!_initialized||System.Windows.Application.Current is not App app)return;bool enabled=CacheAutoCheck.IsChecked==true;using var suppression=SuppressHubAutoHide();
  // Confirmation is asked only when turning the setting on from off; declining unchecks the box
  // and saves nothing.
  if(enabled&&!app.Settings.CacheAutoCleanEnabled&&MessageBox.Show("仅自动移除当前用户 Temp 中超过 7 天、未占用的 .tmp/.temp；不动回收站、聊天、下载、浏览器及系统更新。是否开启？","安全缓存自动清理",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes){CacheAutoCheck.IsChecked=false;return;}
  // Turning it off also cancels the application's cache cleaner before the settings are saved.
  app.Settings.CacheAutoCleanEnabled=enabled;if(!enabled)app.CacheCleaner.Cancel();app.SaveSettings();
 }
 private void OnPanelSizeChanged(object sender,SizeChangedEventArgs e){
  if(DirectoryCard==null)return;
  // Below 650 px the directory card moves under the chart in a single column and the second column
  // collapses to zero width.
  bool stacked=ActualWidth<650;DirectoryColumn.Width=stacked?new GridLength(0):new GridLength(1.05,GridUnitType.Star);
  Grid.SetRow(DirectoryCard,stacked?1:0);Grid.SetColumn(DirectoryCard,stacked?0:1);ChartCard.Margin=new Thickness(0,0,stacked?0:10,10);
 }
 private sealed record LegendRow(string Name,Brush Brush,string Summary);
 private sealed record DirectoryRow(string Name,string Size,double Percent,DiskDirectoryNode Node);
 /// <summary>
 /// Selected is a plain property with no notification, which is why the bulk select handlers
 /// refresh the list.
 /// </summary>
 private sealed class CandidateRow(DiskCleanupCandidate candidate){public DiskCleanupCandidate Candidate{get;}=candidate;public bool Selected{get;set;}}
}
