/*
 * Keeps a persisted set of executable paths whose processes should not stay resident. After Start,
 * a one-second timer hands a scan to the thread pool, which ends matching processes once the
 * observation object reports them due while they show no visible window. Rules are read from a
 * JSON array file in Start and written in SetDenied, and both paths normalize each path and check
 * it with TrayProcessSafety.CanManagePath. _gate guards the rule set, the observation state and
 * the disposed flag between the dispatcher thread and the scan.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using WpfApp = System.Windows.Application;
using System.Windows.Threading;

namespace SydaFen.Services.SystemTweak;

// ── 托盘驻留管理：显式的「禁止驻留」规则（持久化 + 实时生效 + 可恢复）──
//  • 规则存用户 LocalAppData，先写临时文件再替换；加载与设置时规范化路径，并经
//    TrayProcessSafety 安全门拒绝系统/安全/本程序/未知路径；
//  • 每秒在后台线程检查同一会话内的受管进程，以“路径 + 启动时间”校验身份（防 PID 复用误杀）；
//    仅当进程持续无可见窗口时才结束，普通最小化不触发；计时器忙碌时不重叠执行；
//  • Dispose 停止计时器，之后不再执行任何规则。
public sealed class TrayResidencyService : IDisposable
{
    /// <summary>
    /// The default rule file sits under LocalApplicationData, and the internal constructor accepts
    /// any other path.
    /// </summary>
    public TrayResidencyService() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MomiDesk", "tray-residency.json")) { }
    private System.Windows.Threading.DispatcherTimer? _timer;
    private readonly object _gate = new();
    private HashSet<string> _denied = new(StringComparer.OrdinalIgnoreCase);
    private readonly ResidencyObservation _observation = new(2000L);
    /// <summary>
    /// _busy is read and written only on the dispatcher thread, because OnTick resumes there after
    /// the await.
    /// </summary>
    private bool _busy;          // 防止计时器重叠执行（发现 + 保护 + 退出 串行化）
    /// <summary>
    /// This is set when Start cannot read the rule file. SetDenied then rereads the file instead of
    /// building on the empty in-memory set, so a save cannot overwrite rules that failed to load.
    /// </summary>
    private bool _loadFailed;
    private volatile bool _disposed;
    private readonly string _file;

    public string LastStatus { get; private set; } = "禁止驻留规则在 Momi Desk 运行期间实时生效；关闭应用窗口即自动退出，普通最小化不触发";

    internal TrayResidencyService(string file) => _file = file;

    public IReadOnlyList<string> DeniedPaths { get { lock (_gate) return _denied.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray(); } }
    public bool IsDenied(string? path) { lock (_gate) return path != null && _denied.Contains(ModernTrayDiscovery.NormalizePath(path)); }

    public void Start()
    {
        lock (_gate)
        {
            // Repeated calls, or calls after Dispose, do nothing. If reading fails, the timer
            // still starts, but Poll returns at once because the rule set is empty.
            if (_disposed || _timer != null) return;
            try
            {
                _denied = ReadRules();
            }
            catch (Exception ex)
            {
                LastStatus = "驻留规则读取失败，未自动执行任何规则: " + ex.Message;
                _loadFailed = true;
            }
            _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += OnTick;
            _timer.Start();
        }
    }

    // 加载端过滤空串 + 规范化 + 安全复核（无效一律跳过不默认禁止）
    private HashSet<string> ReadRules() => File.Exists(_file)
        ? (JsonSerializer.Deserialize<string[]>(File.ReadAllText(_file)) ?? Array.Empty<string>())
            .Select(ModernTrayDiscovery.NormalizePath)
            .Where(p => p.Length > 0 && TrayProcessSafety.CanManagePath(p, Path.GetFileNameWithoutExtension(p)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase)
        : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 把发现并保护/后台退出移出 UI 线程（进程枚举、身份校验、Kill 同步执行会冻结界面与计时器）；
    /// 本轮异常只记录日志，下一轮重试
    /// </summary>
    private async void OnTick(object? sender, EventArgs e)
    {
        // A tick that arrives while the previous scan is still running is dropped, not queued.
        if (_busy || _disposed) return;
        _busy = true;
        try { await Task.Run(Poll); }
        catch (Exception ex) { App.Log("托盘驻留观察失败: " + ex.Message); }
        finally { _busy = false; }
    }

    /// <summary>
    /// 在线程池线程上执行：读取规则快照，枚举受管进程，对持续无可见窗口的驻留进程执行结束
    /// </summary>
    private void Poll()
    {
        // DeniedPaths returns a sorted copy taken under the lock, so process enumeration runs
        // without holding _gate. Each path is checked against _denied again before anything is
        // acted on.
        var denied = DeniedPaths;
        if (denied.Count == 0) return;
        // Process names have no extension, so the first filter on file name avoids reading
        // MainModule for unrelated processes.
        var byName = denied.Select(Path.GetFileNameWithoutExtension).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var windows = TrayProcessSafety.VisibleUserWindowOwners();
        var running = new List<(int Pid, string File, long StartTime, bool Visible)>();
        using (var self = Process.GetCurrentProcess())
        {
            foreach (var proc in Process.GetProcesses())
            {
                using (proc)
                try
                {
                    // 只处理与本程序同一 Windows 会话的进程，避免误伤其他用户/会话
                    if (proc.SessionId != self.SessionId || !byName.Contains(proc.ProcessName)) continue;
                    var file = proc.MainModule?.FileName; if (file == null) continue;
                    var norm = ModernTrayDiscovery.NormalizePath(file);
                    if (norm.Length == 0 || !denied.Contains(norm, StringComparer.OrdinalIgnoreCase)) continue;
                    long start;
                    // The UTC start time together with the normalized path forms the identity
                    // later passed to OpenVerified, so a reused PID that now belongs to another
                    // program is never acted on.
                    start = proc.StartTime.ToUniversalTime().Ticks;
                    if (TrayProcessSafety.Matches(proc, norm, start))
                        running.Add((proc.Id, norm, start, windows.Contains(proc.Id)));
                }
                catch { /* 该进程刚退出/无权限读，跳过不影响整体 */ }
            }
        }

        var groups = running.GroupBy(p => p.File, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        lock (_gate)
        {
            if (_disposed) return;
            _observation.PruneApps(groups.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
            var now = Environment.TickCount64;
            foreach (var path in denied)
            {
                if (!_denied.Contains(path)) continue; // 规则已解除则跳过
                // 进程须持续无可见窗口达观察阈值才结束；普通最小化不触发。
                var process = groups.TryGetValue(path, out var found) && found.Count > 0;
                var visible = process && found!.Any(p => p.Visible);
                // The observation object gets whether the app is running, whether any instance
                // owns a visible window, and the current tick count, and it decides whether the
                // app is due to end.
                if (!_observation.ShouldEndApp(path, process, visible, now)) continue;
                // 结束前复核：若已出现可见窗口则视为正常使用，重新开始观察
                var currentWindows = TrayProcessSafety.VisibleUserWindowOwners();
                if (found!.Any(p => currentWindows.Contains(p.Pid))) { _observation.ShouldEndApp(path, true, true, now); continue; }
                int killed = 0;
                foreach (var p in found!)
                {
                    if (!_denied.Contains(path)) break;
                    try
                    {
                        using var h = TrayProcessSafety.OpenVerified(p.Pid, p.File, p.StartTime);
                        if (h == null) continue; // 身份已变/已退出，绝不按这个 Pid 行动
                        // The main window, if there is one, is first asked to close. Kill(false)
                        // then ends only that process and not its child processes.
                        try { if (h.MainWindowHandle != IntPtr.Zero) h.CloseMainWindow(); }
                        catch { /* 关闭主窗口失败时忽略 */ }
                        h.Kill(false); // 后台驻留进程无窗口可关，直接结束
                        killed++;
                    }
                    catch (Exception ex) { LastStatus = "驻留规则未能结束应用（不提权、不重复强杀）: " + ex.Message; App.Log(LastStatus); }
                }
                if (killed > 0)
                {
                    LastStatus = $"已按禁止驻留规则直接退出 {Path.GetFileNameWithoutExtension(path)}（已结束 {killed} 个进程）";
                    App.Log(LastStatus);
                }
            }
        }
    }

    public bool SetDenied(string path, bool denied, out string error)
    {
        // Normalizing first maps different spellings of one path to a single rule. Only adding a
        // rule passes through CanManagePath, so removing a rule is never blocked by it.
        path = ModernTrayDiscovery.NormalizePath(path); error = "";
        if (path.Length == 0 || (denied && !TrayProcessSafety.CanManagePath(path, Path.GetFileNameWithoutExtension(path))))
        { error = "不允许管理系统、安全、本程序或未知路径的驻留"; return false; }
        lock (_gate)
        {
            if (_disposed) { error = "驻留管理已停止"; return false; }
            HashSet<string> current;
            try { current = _loadFailed ? ReadRules() : _denied; }
            catch (Exception ex) { error = "驻留规则读取失败，未变更: " + ex.Message; return false; }
            // The change is made on a copy, and _denied is replaced only after the file is
            // written, so a failed save leaves both memory and disk as they were.
            var next = new HashSet<string>(current, StringComparer.OrdinalIgnoreCase);
            if (denied) next.Add(path); else next.Remove(path);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                var temp = _file + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(next.OrderBy(p => p).ToArray()));
                // Writing to a .tmp file and then moving it over the rule file replaces the file
                // in one step, so an interrupted write leaves the old rules in place.
                File.Move(temp, _file, true);
            }
            catch (Exception ex) { error = "规则保存失败，未变更: " + ex.Message; return false; }
            _denied = next;
            _loadFailed = false;
            // The observation state for this path is reset, whether the rule was added or removed.
            _observation.Reset(path);
            LastStatus = denied ? $"已禁止 {Path.GetFileNameWithoutExtension(path)} 后台驻留：下次关闭窗口将自动直接退出（普通最小化不受影响）" : $"已恢复允许 {Path.GetFileNameWithoutExtension(path)} 后台驻留";
            return true;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Setting _disposed under _gate makes a scan that has not yet taken the lock return
            // before it touches observation state or ends any process. Later SetDenied calls fail
            // with an error.
            _disposed = true;
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Tick -= OnTick;
                _timer = null;
            }
        }
    }
}
