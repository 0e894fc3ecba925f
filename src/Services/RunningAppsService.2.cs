/*
 * Keeps a list of running applications for the top bar, one entry per executable, and refreshes it
 * in the background. RunningAppsService listens to WinEvent hooks and a 20-second poll. Both feed
 * one debounce timer, so bursts of events become a single RescanIfChanged call on the dispatcher
 * thread. That call runs the static Scanner on the thread pool and publishes the result only when
 * its signature differs from the last one. Win32RunningAppsScanner enumerates and filters
 * top-level windows, resolves each pid to name, path and AUMID through a pid cache checked against
 * process start time, and groups windows by executable path. Each scan also updates the UAC flag
 * on TaskbarService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using SydaFen.Services.Win32;

namespace SydaFen.Services
{
    /// <summary>
    /// 顶栏「运行中应用」列表的数据源。
    ///
    /// 扫描策略（对齐 Windows 资源管理器 / Alt-Tab 的做法）：
    ///   • 枚举顶层窗口（visible + 无 WS_EX_TOOLWINDOW / WS_EX_NOACTIVATE + 未 cloaked）；
    ///   • 丢弃无标题窗口（绝大多数系统 UI），UAC 的 consent 例外；
    ///   • 排除 Shell 内部窗口类名与明显非 app 的窗口（TrayWnd / Desktop / WorkerW / Progman）；
    ///   • 丢弃极小（&lt;120×80）的窗口（潜在的工具条 / hidden popup）；
    ///   • UWP 宿主（ApplicationFrameWindow）常常不与真实进程同 pid，
    ///     枚举子窗口 CoreWindow 以拿到真正的 app 所属 pid；
    ///   • 按进程路径分组，一个 app 一个条目，多窗口聚合。
    ///
    /// 性能注意：
    ///   • 扫描完全在后台线程完成，只把最终 snapshot 派发回 UI 线程；
    ///   • 可执行路径用 PROCESS_QUERY_LIMITED_INFORMATION 句柄
    ///     做 QueryFullProcessImageName，避免对庞大进程枚举全部 module；
    ///   • 进程名/路径/AUMID 放在一个长期存活的静态缓存里，键为 pid，
    ///     值记录上次看到的创建时间戳，时间戳未变就直接复用（同时识别 PID 复用）。
    ///   • 相邻两次扫描之间用签名判等，没有变化就不派发刷新（避免无谓重绘）。
    /// </summary>
    public sealed class RunningAppsService : IDisposable, IRunningAppsScanner
    {
        /// <summary>默认实现：直接调用 Win32 枚举。</summary>
        public static IRunningAppsScanner Scanner { get; set; } = new Win32RunningAppsScanner();
        /// <summary>
        /// Only started when not already running and stopped at the start of its own Tick, so any
        /// number of requests inside 200 ms collapse into one rescan.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _debounce;
        private readonly System.Windows.Threading.DispatcherTimer _poll;
        /// <summary>
        /// Holds only the non-zero handles returned by SetWinEventHook, so Dispose unhooks exactly
        /// what was installed.
        /// </summary>
        private readonly List<nint> _hooks = new();
        /// <summary>
        /// Kept in a field so the delegate handed to native code stays reachable for as long as the
        /// hooks exist; a delegate held only in a local could be collected while Windows still
        /// calls it.
        /// </summary>
        private NativeMethods.WinEventDelegate? _hookProc;

        /// <summary>UI 线程收到的最近一份快照。</summary>
        public event Action<IReadOnlyList<RunningAppInfo>>? SnapshotChanged;

        /// <summary>
        /// Replaced only when a scan's signature changes, and always before SnapshotChanged fires,
        /// so handlers reading this property see the same list they were passed.
        /// </summary>
        public IReadOnlyList<RunningAppInfo> LatestSnapshot { get; private set; } = Array.Empty<RunningAppInfo>();

        /// <summary>
        /// Read and written only on the dispatcher thread: before the await and in the finally that
        /// resumes after it. At most one scan is in flight at a time.
        /// </summary>
        private bool _scanning;
        /// <summary>
        /// Starts empty, so the first non-empty scan always publishes; an empty first scan also
        /// joins to an empty string and publishes nothing.
        /// </summary>
        private string _lastSignature = string.Empty;
        /// <summary>
        /// MinValue lets the very first request pass the 700 ms throttle.
        /// </summary>
        private DateTime _lastScanFinish = DateTime.MinValue;

        // 复用的过滤类名（受 shell 保护，绝不在结果里展示）
        internal static readonly HashSet<string> ExcludedClasses = new(StringComparer.OrdinalIgnoreCase)
        {
            "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd",
            "SysListView32", "Button",
            // Modern UWP/Composition 辅助层（不是可交互窗口）
            "Windows.UI.Composition.DesktopWindowContentBridge",
            "Windows.UI.Core.CoreWindow",
            "Xaml_WindowedPopupClass", "TaskListWindow", "ForegroundStaging",
            "tooltips_class32", "SysShadow", "DropShadow",
        };

        public RunningAppsService()
        {
            // Background priority delays ticks until more urgent dispatcher work is done.
            _debounce = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(200),
            };
            // Stopping first turns the timer into a one-shot; the next hook event or deferred
            // request starts it again.
            _debounce.Tick += (_, _) => { _debounce.Stop(); RescanIfChanged(); };

            // 20 s 兜底轮询：WinEventHook 理论上能覆盖所有建立/销毁，但
            // 某些进程（UWP / Win32 伪模拟）仍会漏发时序，周期性扫描避免永久陈旧。
            _poll = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(20),
            };
            // Poll ticks go through the same busy and throttle checks, which push them onto the
            // debounce timer instead of dropping them.
            _poll.Tick += (_, _) => RescanIfChanged();

            // With WINEVENT_OUTOFCONTEXT the callbacks come back on the thread that installed the
            // hooks, so the constructor has to run on a thread that pumps messages, such as the
            // dispatcher thread.
            InstallHooks();
            _poll.Start();
        }

        private async void RescanIfChanged()
        {
            // A request that arrives mid-scan is queued as one debounce tick, so changes made
            // during the scan are still picked up afterwards.
            if (_scanning)
            {
                // 扫描期间来的事件只排队一次（合并风暴）
                if (!_debounce.IsEnabled) _debounce.Start();
                return;
            }
            // 限制最小扫描间隔（700ms）：hook 风暴时削峰
            if ((DateTime.Now - _lastScanFinish).TotalMilliseconds < 700)
            {
                if (!_debounce.IsEnabled) _debounce.Start();
                return;
            }

            _scanning = true;
            try
            {
                // Enumeration runs on a pool thread; the continuation resumes on the dispatcher
                // thread, where the signature, snapshot and event are handled.
                var snapshot = await Task.Run(Scan);
                // Each entry contributes key, window count and main title, for example
                // "C:\\App\\a.exe#2#Doc". A change in any of these, or in entry order, triggers a
                // publish; other field changes do not.
                var sig = string.Join(";", snapshot.Select(r => (string)$"{r.AppKey}#{r.Windows.Count}#{r.MainTitle}"));
                if (sig != _lastSignature)
                {
                    _lastSignature = sig;
                    LatestSnapshot = snapshot;
                    RaiseChanged(snapshot);
                }
            }
            catch (Exception ex)
            {
                // A failed scan leaves LatestSnapshot and the signature as they were.
                App.Log("运行列表扫描失败: " + ex.Message);
            }
            finally
            {
                _scanning = false;
                // Set even after a failure, so failing scans are throttled like successful ones.
                _lastScanFinish = DateTime.Now;
            }
        }

        /// <summary>
        /// 枚举所有「应该显示在运行列表里的」顶层窗口，按进程路径聚合。
        /// 完全由 Win32 调用构成，可在任意线程执行。
        /// </summary>
        public static List<RunningAppInfo> Scan()
        {
            // Runs whatever implementation Scanner currently holds; by default the Win32
            // enumeration below.
            return Scanner.Scan();
        }

        /// <summary>新扫描（主动触发 UI 刷新）。</summary>
        public void RequestRescan() => RescanIfChanged();

        /// <summary>桥接 IRunningAppsScanner。</summary>
        List<RunningAppInfo> IRunningAppsScanner.Scan() => Scan();

        private void InstallHooks()
        {
            // SKIPOWNPROCESS keeps this application's own window activity from triggering rescans.
            const uint flags = NativeMethods.WINEVENT_OUTOFCONTEXT | NativeMethods.WINEVENT_SKIPOWNPROCESS;
            const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
            _hookProc = OnWinEvent;
            // 窗口创建/销毁、显示/隐藏 统一折叠为一次刷新（任何一个事件都可能影响
            // 可见窗口集合）。
            var h1 = NativeMethods.SetWinEventHook(
                NativeMethods.EVENT_OBJECT_CREATE, NativeMethods.EVENT_OBJECT_DESTROY,
                nint.Zero, _hookProc, 0, 0, flags);
            // Each hook covers an inclusive range of event ids: create through destroy, then show
            // through hide.
            var h2 = NativeMethods.SetWinEventHook(
                NativeMethods.EVENT_OBJECT_SHOW, NativeMethods.EVENT_OBJECT_HIDE,
                nint.Zero, _hookProc, 0, 0, flags);
            // 前台窗口切换
            var h3 = NativeMethods.SetWinEventHook(
                EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND,
                nint.Zero, _hookProc, 0, 0, flags);

            // A hook that failed to install returns zero and is skipped; the 20-second poll still
            // refreshes the list without it.
            foreach (var h in new[] { h1, h2, h3 })
                if (h != nint.Zero) _hooks.Add(h);
        }

        /// <summary>
        /// The payload is ignored apart from idObject; any window-level event only arms the
        /// debounce timer.
        /// </summary>
        private void OnWinEvent(nint hook, uint type, nint hwnd, int idObject, int idChild, uint thread, uint time)
        {
            // 只关心窗口本身（不是滚动条/菜单之类子对象）
            if (idObject != NativeMethods.OBJID_WINDOW) return;
            if (!_debounce.IsEnabled) _debounce.Start();
        }

        private void RaiseChanged(IReadOnlyList<RunningAppInfo> snapshot)
        {
            // Catching here keeps a throwing handler from failing the scan; handlers registered
            // after the one that threw are not invoked for that snapshot.
            try { SnapshotChanged?.Invoke(snapshot); }
            catch (Exception ex) { App.Log("运行列表通知失败: " + ex.Message); }
        }

        /// <summary>
        /// Stops both timers and removes every installed hook. SnapshotChanged subscribers are left
        /// attached.
        /// </summary>
        public void Dispose()
        {
            _poll.Stop();
            _debounce.Stop();
            foreach (var h in _hooks) NativeMethods.UnhookWinEvent(h);
            _hooks.Clear();
        }

        /// <summary>
        /// 获取进程的可执行文件路径。
        /// 失败返回空串；调用方自己决定 pid 兜底策略。
        /// </summary>
        public static string GetProcessExePath(uint pid) => Win32RunningAppsScanner.GetProcessExePath(pid);

        // ------------------------------------------------------------------
        // 进程创建时间（Process.StartTime 读取失败时的兜底）。
        // ------------------------------------------------------------------
        public static DateTime GetProcessCreationTime(uint pid)
        {
            try
            {
                // Limited-information access is enough for GetProcessTimes and succeeds for more
                // processes than full query rights.
                var h = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                if (h != nint.Zero)
                {
                    try
                    {
                        // The creation FILETIME is turned into a local DateTime, so it is
                        // comparable with Process.StartTime.
                        if (NativeMethods.GetProcessTimes(h, out var creation, out _, out _, out _))
                            return DateTime.FromFileTime(creation);
                    }
                    finally
                    {
                        NativeMethods.CloseHandle(h);
                    }
                }
            }
            catch { }
            // MinValue means unknown; Scan treats that as "do not cache this pid".
            return DateTime.MinValue;
        }

        // ------------------------------------------------------------------
        // 激活窗口：Windows 会屏蔽直接 SetForegroundWindow（它要求当前前台
        // 进程授权才算合法前置），这里用与 Alt-Tab 同样的
        // 标准手法把输入线程挂到一起。
        // ------------------------------------------------------------------
        public static void ActivateWindow(nint hwnd)
        {
            // A zero or destroyed handle makes the whole call a no-op.
            if (hwnd == nint.Zero || !NativeMethods.IsWindow(hwnd)) return;
            _ = NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            var proc = string.Empty;
            try { proc = System.Diagnostics.Process.GetProcessById((int)pid).ProcessName; } catch { }
            // Activating the UAC prompt's window raises the taskbar's UAC flag before focus is
            // moved.
            if (string.Equals(proc, "consent", StringComparison.OrdinalIgnoreCase))
                SydaFen.Services.Win32.TaskbarService.SetUacActive(true);
            if (pid != 0) NativeMethods.AllowSetForegroundWindow((int)pid);
            // -1 is ASFW_ANY, letting any process set the foreground, in addition to the target's
            // own pid.
            NativeMethods.AllowSetForegroundWindow(-1);

            // 最小化先复原；其余只显示，保持最大化状态
            if (NativeMethods.IsIconic(hwnd)) NativeMethods.ShowWindow(hwnd, NativeMethods.SW_RESTORE);
            else NativeMethods.ShowWindow(hwnd, NativeMethods.SW_SHOW);

            var fg = NativeMethods.GetForegroundWindow();
            var cur = NativeMethods.GetCurrentThreadId();
            // GetWindowThreadProcessId returns the owning thread id, so fgPid and curPid hold
            // thread ids and are compared with this thread's id.
            uint fgPid = NativeMethods.GetWindowThreadProcessId(fg, out var _);
            uint curPid = NativeMethods.GetWindowThreadProcessId(hwnd, out var _);
            // Attaching input queues to the foreground thread and the target thread lets the
            // foreground calls below act as if they came from those threads.
            if (fgPid != 0 && fgPid != cur) NativeMethods.AttachThreadInput(cur, fgPid, true);
            if (curPid != 0 && curPid != cur) NativeMethods.AttachThreadInput(cur, curPid, true);

            // Pressing Alt makes this process the source of the latest input event, one of the
            // conditions under which Windows accepts SetForegroundWindow; the key is released
            // right after the focus calls.
            NativeMethods.keybd_event(NativeMethods.VK_MENU, 0, 0, nuint.Zero);

            // Three activation calls are made in a row; no return value is checked.
            NativeMethods.SwitchToThisWindow(hwnd, true);
            NativeMethods.SetForegroundWindow(hwnd);
            NativeMethods.BringWindowToTop(hwnd);

            NativeMethods.keybd_event(NativeMethods.VK_MENU, 0, NativeMethods.KEYEVENTF_KEYUP, nuint.Zero);

            // Detaches in the reverse order of attaching, under the same conditions, so every
            // attach is undone.
            if (curPid != 0 && curPid != cur) NativeMethods.AttachThreadInput(cur, curPid, false);
            if (fgPid != 0 && fgPid != cur) NativeMethods.AttachThreadInput(cur, fgPid, false);
        }
    }

    // ==================================================================
    // 默认扫描器：Win32 枚举实现
    // ==================================================================
    public sealed class Win32RunningAppsScanner : IRunningAppsScanner
    {
        // ------------------------------------------------------------------
        // 进程状态缓存（pid → 已知属性快照）：用于识别 PID 复用，避免每次遍历
        // 全部窗口都重新 OpenProcess 查询名字、路径和 AUMID。
        //
        // 上一次扫描里这个 pid 的 StartTime 如果还等于本次 StartTime，就直接复用
        // 缓存里的名字和路径；否则重新读取并覆盖该 pid 的缓存。
        // ------------------------------------------------------------------
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetApplicationUserModelId(nint hProcess, ref uint applicationUserModelIdLength, System.Text.StringBuilder applicationUserModelId);

        /// <summary>
        /// Shared by all scanner instances and threads. An entry is reused only when its Stamp
        /// matches the process's current start time, so a recycled pid gets fresh data.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<uint, (DateTime Stamp, string Name, string Path, string Aumid)> _procCache
            = new();

        public static string GetProcessAumid(uint pid)
        {
            try
            {
                var h = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                if (h != 0)
                {
                    try
                    {
                        // The length is in characters; a non-zero result, including for processes
                        // with no application model id, yields an empty string.
                        uint len = 260;
                        var sb = new System.Text.StringBuilder((int)len);
                        if (GetApplicationUserModelId(h, ref len, sb) == 0)
                        {
                            return sb.ToString();
                        }
                    }
                    finally
                    {
                        NativeMethods.CloseHandle(h);
                    }
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// 统一的可执行路径读取：单一句柄 → QueryFullProcessImageName，不枚举 module。
        /// 权限不足时按进程名在系统目录里兜底，consent.exe（UAC 弹窗）总能拿到路径。
        /// </summary>
        public static string GetProcessExePath(uint pid)
        {
            try
            {
                var h = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                if (h != nint.Zero)
                {
                    try
                    {
                        var sb = new StringBuilder(1024);
                        // The capacity in characters goes in; on success the API writes back the
                        // length actually used.
                        uint size = (uint)sb.Capacity;
                        if (NativeMethods.QueryFullProcessImageName(h, 0, sb, ref size))
                            return sb.ToString();
                    }
                    finally { NativeMethods.CloseHandle(h); }
                }
            }
            catch { }

            // 兜底：System32 拼接 / WINDIR 根拼接（driver / shell 老进程可能没有上面的权限）
            try
            {
                // Used when the handle or query fails: the process name is guessed into a path
                // under System32, then under the Windows directory. Only the consent result skips
                // the existence check.
                using var p = System.Diagnostics.Process.GetProcessById((int)pid);
                var name = p.ProcessName;
                if (string.Equals(name, "consent", StringComparison.OrdinalIgnoreCase))
                    return System.IO.Path.Combine(Environment.SystemDirectory, "consent.exe");
                var sys = System.IO.Path.Combine(Environment.SystemDirectory, name + ".exe");
                if (System.IO.File.Exists(sys)) return sys;
                var winRoot = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), name + ".exe");
                if (System.IO.File.Exists(winRoot)) return winRoot;
            }
            catch { }
            return string.Empty;
        }

        public List<RunningAppInfo> Scan()
        {
            // Windows owned by this process are skipped, so the app never lists itself.
            var selfPid = (uint)Environment.ProcessId;

            // 按 pid 累积 hwnd；之后再按 exe 路径聚合成条目。
            var windowsByPid = new Dictionary<uint, List<nint>>();
            var titleByPid = new Dictionary<uint, string>();

            // The callback returns true for every window, rejected or not, so enumeration never
            // stops early. A window whose checks throw is skipped.
            NativeMethods.EnumWindows((h, _) =>
            {
                try
                {
                    if (!NativeMethods.IsWindowVisible(h)) return true;
                    // Shell / Composition 内部窗口类名全部视为系统窗口不展示。
                    var cls = new StringBuilder(128);
                    NativeMethods.GetClassName(h, cls, 128);
                    var className = cls.ToString();
                    if (RunningAppsService.ExcludedClasses.Contains(className)) return true;

                    var ex = NativeMethods.GetWindowLong(h, NativeMethods.GWL_EXSTYLE);
                    // Tool windows and windows that cannot be activated are not treated as app
                    // windows.
                    if ((ex & NativeMethods.WS_EX_TOOLWINDOW) != 0) return true;
                    if ((ex & NativeMethods.WS_EX_NOACTIVATE) != 0) return true;   // 少数不可激活窗口不算
                    // DWM cloaked 的窗口（例如在其他虚拟桌面上）不展示。
                    if (NativeMethods.DwmGetWindowAttribute(h, NativeMethods.DWMWA_CLOAKED, out var cloaked, 4) == 0 && cloaked != 0)
                        return true;

                    NativeMethods.GetWindowThreadProcessId(h, out var pid);
                    // A pid of 0 means the owner could not be found.
                    if (pid == 0 || pid == selfPid) return true;

                    // 窗口标题；绝大多数真正的应用窗口至少有个非空标题
                    var tbuf = new StringBuilder(512);
                    NativeMethods.GetWindowText(h, tbuf, 512);
                    var title = tbuf.ToString();

                    bool isUwpHost = (className == "ApplicationFrameWindow");

                    // UWP：真正的 top-level frame 是 ApplicationFrameWindow，
                    // 真正的进程是它的子窗口（通常是 CoreWindow）。
                    if (isUwpHost)
                    {
                        // The frame is filed under the content process's pid, so the host and its
                        // app are not split into two entries.
                        var childPid = FindUwpChildPid(h);
                        if (childPid != 0 && childPid != pid) pid = childPid;
                        // 无标题的 frame 跳过
                        if (title.Length == 0) return true;
                    }
                    else if (title.Length == 0)
                    {
                        // 顶层裸窗口且没有标题：除了 consent（UAC 弹窗进程几乎不带标题）以外，一律忽略——
                        // 包括各类应用常驻的隐形 topmost 容器窗口。
                        //
                        // consent 识别按进程名而不是路径：GetProcessExePath 在权限被拒时会返回空串，
                        // 按路径判断会把 UAC 弹窗本身也一起丢掉。
                        string pname = string.Empty;
                        // Identified by process name rather than path, because the path lookup can
                        // return empty for this elevated process.
                        try { pname = System.Diagnostics.Process.GetProcessById((int)pid).ProcessName; } catch { }
                        if (string.Equals(pname, "consent", StringComparison.OrdinalIgnoreCase))
                        {
                            // A fixed label stands in for the missing title, so the prompt passes
                            // the remaining filters and shows a readable name.
                            title = "用户账户控制";
                        }
                        else
                        {
                            return true;
                        }
                    }

                    // 过滤极小窗口（绝大多数是 0x0 的隐藏 popup 或 sizing gripper / tooltip 残留）
                    if (!NativeMethods.IsIconic(h) && NativeMethods.GetWindowRect(h, out var rect))
                    {
                        // Example: a restored 100×600 strip is dropped because width is under 120.
                        // Minimized windows skip this check, and UWP frames are never dropped for
                        // size.
                        if (rect.Width < 120 || rect.Height < 80)
                        {
                            // UWP 宿主窗口不按尺寸过滤
                            if (!isUwpHost) return true;
                        }
                    }

                    if (!windowsByPid.TryGetValue(pid, out var list))
                    {
                        list = new List<nint>();
                        windowsByPid[pid] = list;
                    }
                    list.Add(h);
                    // TryAdd keeps the first non-empty title seen for each pid.
                    if (title.Length > 0) titleByPid.TryAdd(pid, title);
                }
                catch { }
                return true;
            }, nint.Zero);

            // 扫描前瘦身：超过 512 项就整体清，下一次扫描照常重建当前活的 app。
            if (_procCache.Count > 512) _procCache.Clear();

            // 翻译 pid → (process name, exe path)；同一进程只读一次
            var infoByPid = new Dictionary<uint, (string Name, string Path, string Aumid)>();
            // Only pids that kept at least one window are resolved. The cache, once over 512
            // entries, has just been emptied and is rebuilt from these lookups.
            foreach (var pid in windowsByPid.Keys)
            {
                try
                {
                    using var proc = System.Diagnostics.Process.GetProcessById((int)pid);
                    var nm = proc.ProcessName;
                    DateTime stamp = DateTime.MinValue;
                    // When StartTime throws, for example for processes this one cannot open, the
                    // creation time is read directly instead.
                    try { stamp = proc.StartTime; } catch { stamp = RunningAppsService.GetProcessCreationTime(pid); }
                    // 缓存命中：同 pid 且 StartTime 一致 = 同一进程实例，复用名字+路径
                    if (stamp != DateTime.MinValue && _procCache.TryGetValue(pid, out var cached)
                        && cached.Stamp == stamp)
                    {
                        // Same pid with the same start time is the same process instance, so no
                        // handles are opened.
                        infoByPid[pid] = (cached.Name, cached.Path, cached.Aumid);
                        continue;
                    }
                    var path = GetProcessExePath(pid);
                    var aumid = GetProcessAumid(pid);
                    var entry = (Stamp: stamp, Name: nm, Path: path, Aumid: aumid);
                    // Processes with an unknown start time are never cached, so they are looked up
                    // again on every scan.
                    if (stamp != DateTime.MinValue) _procCache[pid] = entry;
                    infoByPid[pid] = (nm, path, aumid);
                }
                catch { /* 进程可能刚退出，跳过 */ }
            }

            // 按 app 分组
            var groups = new Dictionary<string, RunningAppInfo>(StringComparer.OrdinalIgnoreCase);
            // Records each key in the order it first appears while iterating windowsByPid, and the
            // result follows that order.
            var orderKeys = new List<string>();

            foreach (var (pid, windows) in windowsByPid)
            {
                if (!infoByPid.TryGetValue(pid, out var info)) continue;

                // 无标题的 ApplicationFrameHost 宿主不显示（否则 UWP 应用退出后残留的空 frame
                // 会长期留在列表里）。
                if (info.Name.Equals("ApplicationFrameHost", StringComparison.OrdinalIgnoreCase)
                    && !titleByPid.ContainsKey(pid))
                    continue;
                // The UAC process always ends up with the System32 path and a title, even when
                // both lookups failed earlier.
                if (info.Name.Equals("consent", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrEmpty(info.Path))
                        info = (info.Name, System.IO.Path.Combine(Environment.SystemDirectory, "consent.exe"), info.Aumid);
                    if (string.IsNullOrEmpty(titleByPid.GetValueOrDefault(pid)))
                        titleByPid[pid] = "用户账户控制";
                }
                // With no readable path the key falls back to the pid, for example "pid:1234", so
                // such processes are never merged with each other.
                var appKey = info.Path.Length > 0 ? info.Path : $"pid:{pid}";

                if (groups.TryGetValue(appKey, out var existing))
                {
                    // A second process with the same executable joins the existing entry; its
                    // windows and pid are appended, and it supplies a title only if the entry
                    // still has none.
                    existing.Windows.AddRange(windows);
                    existing.Pids.Add(pid);
                    if (string.IsNullOrEmpty(existing.MainTitle) && titleByPid.TryGetValue(pid, out var t)) existing.MainTitle = t;
                }
                else
                {
                    var rec = new RunningAppInfo
                    {
                        Pid = pid,
                        AppKey = appKey,
                        ProcessName = info.Name,
                        ExePath = info.Path,
                        Aumid = info.Aumid,
                        MainTitle = titleByPid.GetValueOrDefault(pid, info.Name),
                        Windows = new List<nint>(windows),
                        Pids = new List<uint> { pid },
                    };
                    groups[appKey] = rec;
                    orderKeys.Add(appKey);
                }
            }

            // Recomputed on every scan: true exactly when some entry belongs to the consent
            // process.
            SydaFen.Services.Win32.TaskbarService.SetUacActive(
                groups.Values.Any(g => g.ProcessName.Equals("consent", StringComparison.OrdinalIgnoreCase)));

            return orderKeys.Select(k => groups[k]).ToList();
        }

        // ------------------------------------------------------------------
        // UWP 宿主：ApplicationFrameWindow 自身的 pid 往往是
        // ApplicationFrameHost 这个外壳进程，真实应用（设置/计算器/…）跑在它的
        // 子 CoreWindow 窗口里，pid 不同。做一次子窗口枚举把 pid 校正过来，
        // 不然同一个 UWP 应用会被切成两条（一条是宿主容器、一条是真正的内容）。
        // ------------------------------------------------------------------
        private static uint FindUwpChildPid(nint frame)
        {
            uint found = 0;
            // 只要子窗口 pid 非零、不是宿主也不是本进程，就说明抓到了。
            _ = NativeMethods.GetWindowThreadProcessId(frame, out var framePid);
            // Child windows are searched until a matching one owned by another process is found;
            // returning false ends the search early.
            NativeMethods.EnumChildWindows(frame, (child, _) =>
            {
                var sb = new StringBuilder(128);
                if (NativeMethods.GetClassName(child, sb, 128) > 0)
                {
                    var cls = sb.ToString();
                    if (cls == "Windows.UI.Core.CoreWindow" || cls == "ApplicationFrameInputSinkWindow")
                    {
                        _ = NativeMethods.GetWindowThreadProcessId(child, out var cpid);
                        // The match must belong to neither the frame's process nor this one; if
                        // none does, 0 is returned and the caller keeps the frame's pid.
                        if (cpid != 0 && cpid != framePid && (int)cpid != Environment.ProcessId)
                        {
                            found = cpid;
                            return false;
                        }
                    }
                }
                return true;
            }, nint.Zero);
            return found;
        }
    }
}
