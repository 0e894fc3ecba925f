/*
 * Keeps a live list of running applications, grouped by executable, and brings a chosen window to
 * the front. Window create/destroy, show/hide and foreground WinEvents each start a 200 ms
 * debounce timer if it is idle, and a 20 s poll timer also fires; both lead to RescanIfChanged.
 * That method runs the static Scanner on the thread pool, builds a signature of the result, and
 * publishes LatestSnapshot and SnapshotChanged only when the signature differs. The default
 * Win32RunningAppsScanner filters visible top-level windows, resolves process details through a
 * cache keyed by pid and checked by creation time, merges processes by path, and adds UAC windows
 * registered in the shared static dictionary.
 */
using SydaFen;
using SydaFen.Services.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace SydaFen.Services;

/// <summary>运行中应用扫描服务：① SetWinEventHook 监听窗口变动（去抖动重扫）② 20 秒轻量定时器兜底。</summary>
public sealed class RunningAppsService : IDisposable, IRunningAppsScanner
{
    // 跟踪正在闪烁的 UAC/凭据 对话框窗口
    private static readonly ConcurrentDictionary<IntPtr, uint> _trackedUacWindows = new();

    /// <summary>不计入运行列表的窗口类名（桌面、任务栏、弹出层、阴影等）。</summary>
    internal static readonly HashSet<string> ExcludedClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Progman",
        "WorkerW",
        "Shell_TrayWnd",
        "Shell_SecondaryTrayWnd",
        "SysListView32",
        "Button",
        "Windows.UI.Composition.DesktopWindowContentBridge",
        "Windows.UI.Core.CoreWindow",
        "Xaml_WindowedPopupClass",
        "TaskListWindow",
        "ForegroundStaging",
        "tooltips_class32",
        "SysShadow",
        "DropShadow",
    };

    /// <summary>
    /// Records a dialog window so later scans include it even when window enumeration filters it
    /// out. A zero handle or pid is ignored, and registering the same handle again replaces its
    /// pid.
    /// </summary>
    public static void RegisterFlashingUacWindow(IntPtr hwnd, uint pid)
    {
        if (hwnd == IntPtr.Zero || pid == 0)
            return;
        _trackedUacWindows[hwnd] = pid;
    }

    /// <summary>
    /// Removing a handle that is not tracked does nothing.
    /// </summary>
    public static void UnregisterFlashingUacWindow(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero)
            return;
        _trackedUacWindows.TryRemove(hwnd, out _);
    }

    /// <summary>
    /// Returns only entries whose handle IsWindow still accepts. Dead handles are removed during
    /// the loop, which a ConcurrentDictionary allows, so a closed dialog drops out even if it is
    /// never unregistered.
    /// </summary>
    public static List<(IntPtr Hwnd, uint Pid)> GetTrackedUacWindows()
    {
        var result = new List<(IntPtr, uint)>();
        foreach (var kvp in _trackedUacWindows)
        {
            if (NativeMethods.IsWindow(kvp.Key))
                result.Add((kvp.Key, kvp.Value));
            else
                _trackedUacWindows.TryRemove(kvp.Key, out _);
        }
        return result;
    }

    /// <summary>可注入的扫描器，默认真实 Win32 扫描；测试替换以避免碰真实进程/窗口。</summary>
    public static IRunningAppsScanner Scanner { get; set; } = new Win32RunningAppsScanner();

    /// <summary>运行列表有变化时触发（参数为最新快照）。在 UI 线程回调。</summary>
    public event Action<IReadOnlyList<RunningAppInfo>>? SnapshotChanged;

    /// <summary>最近一次扫描得到的运行列表快照（可供 Dock 等组件读取）。</summary>
    public IReadOnlyList<RunningAppInfo> LatestSnapshot { get; private set; } = Array.Empty<RunningAppInfo>();

    /// <summary>
    /// Holds only the non-zero handles returned by SetWinEventHook; Dispose unhooks each of them.
    /// </summary>
    private readonly List<IntPtr> _hooks = new();
    private readonly DispatcherTimer _debounce;
    private readonly DispatcherTimer _poll;
    private NativeMethods.WinEventDelegate? _hookProc;
    /// <summary>
    /// Starts empty, so a first scan that finds no windows produces an equal empty signature and
    /// raises nothing; LatestSnapshot then stays the empty array.
    /// </summary>
    private string _lastSignature = string.Empty;
    /// <summary>
    /// Reentry guard: requests that arrive while a scan is awaiting are turned into a debounce tick
    /// instead of a second concurrent scan.
    /// </summary>
    private bool _scanning;
    /// <summary>
    /// MinValue means the first request is never held back by the 700 ms spacing rule.
    /// </summary>
    private DateTime _lastScanFinish = DateTime.MinValue;

    public RunningAppsService()
    {
        // The tick stops the timer before rescanning, so it fires once. Events that arrive while
        // it is already pending do not restart it and are absorbed into that one scan.
        _debounce = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(200) };
        _debounce.Tick += (_, _) => { _debounce.Stop(); RescanIfChanged(); };
        // Fallback that still goes through the same busy and spacing checks, so it cannot overlap
        // a running scan.
        _poll = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(20) };
        _poll.Tick += (_, _) => RescanIfChanged();
        // With WINEVENT_OUTOFCONTEXT the callbacks are delivered to the thread that installs the
        // hooks, which therefore needs a message loop.
        InstallHooks();
        _poll.Start();
    }

    /// <summary>
    /// async void entry point, so every failure has to be caught in here. A request is either
    /// deferred to the debounce timer or performs one scan and publishes the result only if the
    /// signature changed.
    /// </summary>
    private async void RescanIfChanged()
    {
        // The request is deferred rather than dropped: the debounce fires after the scan and
        // rescans, so changes made during the scan are still seen. If it fires while the scan is
        // still running, it simply re-arms.
        if (_scanning)
        {
            if (!_debounce.IsEnabled)
            {
                _debounce.Start();
            }
            return;
        }
        // Example: a scan finishes at t and a request arrives at t+300 ms. The debounce fires at
        // t+500 ms, is still under 700 ms and re-arms, then fires at t+700 ms and scans.
        if ((DateTime.Now - _lastScanFinish).TotalMilliseconds < 700)
        {
            // 距上次扫描完成太近（如收到折叠通知）：触发去抖重扫，不直接跳过，避免最终态被吞。
            if (!_debounce.IsEnabled)
            {
                _debounce.Start();
            }
            return;
        }
        // Set before the await so that any request arriving during the background scan sees it.
        _scanning = true;
        try
        {
            // Scan runs on a thread-pool thread. When the call starts on the dispatcher thread,
            // the code after the await resumes there.
            List<RunningAppInfo> snapshot = await Task.Run(Scan);
            // One entry per group, in order, of the form key#windowCount#title, for example
            // C:\a.exe#2#Doc;pid:42#1#Foo. A change in window handles alone, with the same counts
            // and titles, raises nothing, but a change in group order does.
            string signature = string.Join(";", snapshot.Select(r => $"{r.AppKey}#{r.Windows.Count}#{r.MainTitle}"));
            if (signature != _lastSignature)
            {
                _lastSignature = signature;
                // LatestSnapshot changes only together with the event, so readers always see the
                // last published list.
                LatestSnapshot = snapshot;
                RaiseChanged(snapshot);
            }
        }
        catch (Exception ex)
        {
            // On failure the signature and snapshot keep their previous values, and the next timer
            // tick or hook event tries again.
            App.Log("运行列表扫描失败: " + ex.Message);
        }
        finally
        {
            _scanning = false;
            // Stamped even after a failure, so a retry within 700 ms goes through the debounce.
            _lastScanFinish = DateTime.Now;
        }
    }

    /// <summary>执行一次扫描（不带缓存）：枚举顶层窗口并按进程聚合。静态供测试直接调用。</summary>
    public static List<RunningAppInfo> Scan() => Scanner.Scan();

    /// <summary>请求一次重扫（供 ShellNotifyService 等外部事件触发）。扫描进行中或距上次过近时
    /// 会改为启动去抖定时器。</summary>
    public void RequestRescan() => RescanIfChanged();

    // 实例方法显式实现 IRunningAppsScanner，避免与静态 Scan() 冲突
    List<RunningAppInfo> IRunningAppsScanner.Scan() => Scan();

    // ---------------- 事件钩子 ----------------
    private void InstallHooks()
    {
        _hookProc = OnWinEvent;   // 字段持有委托防 GC
        // Each call covers the inclusive range of event constants between its two arguments; the
        // foreground hook uses a single-event range.
        AddHook(NativeMethods.EVENT_OBJECT_CREATE, NativeMethods.EVENT_OBJECT_DESTROY);
        AddHook(NativeMethods.EVENT_OBJECT_SHOW, NativeMethods.EVENT_OBJECT_HIDE);
        AddHook(NativeMethods.EVENT_SYSTEM_FOREGROUND, NativeMethods.EVENT_SYSTEM_FOREGROUND);
    }

    private void AddHook(uint eventMin, uint eventMax)
    {
        // SKIPOWNPROCESS keeps this application's own window changes from triggering rescans of
        // itself.
        const uint flags = NativeMethods.WINEVENT_OUTOFCONTEXT | NativeMethods.WINEVENT_SKIPOWNPROCESS;
        // A failed hook returns zero and is skipped, leaving the 20 s poll as the only trigger for
        // those events.
        IntPtr h = NativeMethods.SetWinEventHook(eventMin, eventMax, IntPtr.Zero, _hookProc!, 0, 0, flags);
        if (h != IntPtr.Zero)
        {
            _hooks.Add(h);
        }
    }

    /// <summary>
    /// Every hooked event leads to the same action, so the event type and handle are not examined.
    /// </summary>
    private void OnWinEvent(IntPtr hook, uint type, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
    {
        // 只关心对象自身的事件，忽略子对象噪声。
        if (idObject != 0)
        {
            return;
        }
        // Only an idle timer is started, which folds a burst of events into one scan 200 ms after
        // the first.
        if (!_debounce.IsEnabled)
        {
            _debounce.Start();
        }
    }

    private void RaiseChanged(IReadOnlyList<RunningAppInfo> snapshot)
    {
        try
        {
            // The signature is already stored at this point, so a subscriber that throws is not
            // notified again for the same snapshot.
            SnapshotChanged?.Invoke(snapshot);   // 钩子回调在 UI 线程 → 直接触发即 UI 线程
        }
        catch (Exception ex)
        {
            App.Log("运行列表通知失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Stops both timers before unhooking, so no new scans are scheduled once the hooks are gone.
    /// </summary>
    public void Dispose()
    {
        _poll.Stop();
        _debounce.Stop();
        foreach (IntPtr h in _hooks)
        {
            NativeMethods.UnhookWinEvent(h);
        }
        _hooks.Clear();
    }
    public static string GetProcessExePath(uint pid)
        => Win32RunningAppsScanner.GetProcessExePath(pid);

    /// <summary>获取进程创建时间。失败返回 MinValue（此时调用方走降级路径）。</summary>
    public static DateTime GetProcessCreationTime(uint pid)
    {
        // Opens the process with limited query rights, and any exception is swallowed, so access
        // denied or an exited pid ends in MinValue.
        try
        {
            IntPtr h = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h != IntPtr.Zero)
            {
                try
                {
                    // FromFileTime converts the creation FILETIME to local time. The handle is
                    // closed in the finally block whether or not the query succeeds.
                    if (NativeMethods.GetProcessTimes(h, out long creation, out _, out _, out _))
                        return DateTime.FromFileTime(creation);
                }
                finally { NativeMethods.CloseHandle(h); }
            }
        }
        catch { }
        // MinValue is the signal that Scan cannot use the creation time to validate its cache.
        return DateTime.MinValue;
    }

    // ---------------- 窗口激活 ----------------
    public static void ActivateWindow(IntPtr hwnd)
    {
        // A zero handle or a window that no longer exists is ignored.
        if (hwnd == IntPtr.Zero || !NativeMethods.IsWindow(hwnd))
            return;

        uint fgPid, targetPid;
        NativeMethods.GetWindowThreadProcessId(hwnd, out targetPid);
        if (targetPid != 0)
            NativeMethods.AllowSetForegroundWindow((int)targetPid);
        // A value of -1 (ASFW_ANY) allows any process to take the foreground, in addition to the
        // target process allowed just above.
        NativeMethods.AllowSetForegroundWindow(-1);

        // 还原最小化窗口
        if (NativeMethods.IsIconic(hwnd))
        {
            // The window is made visible before the focus calls, so a minimized window is restored
            // rather than focused while still iconic.
            NativeMethods.ShowWindow(hwnd, 9);  // SW_RESTORE
        }
        else
        {
            NativeMethods.ShowWindow(hwnd, 5);  // SW_SHOW
        }

        // 线程附加
        uint fgThread = NativeMethods.GetWindowThreadProcessId(NativeMethods.GetForegroundWindow(), out fgPid);
        uint targetThread = NativeMethods.GetWindowThreadProcessId(hwnd, out targetPid);
        uint selfThread = NativeMethods.GetCurrentThreadId();

        bool fgAttached = false;
        bool targetAttached = false;

        // Own-thread and zero thread ids are skipped. The two flags record which attachments were
        // made so that only those are undone.
        if (fgThread != 0 && fgThread != selfThread)
        {
            NativeMethods.AttachThreadInput(selfThread, fgThread, true);
            fgAttached = true;
        }
        if (targetThread != 0 && targetThread != selfThread)
        {
            NativeMethods.AttachThreadInput(selfThread, targetThread, true);
            targetAttached = true;
        }

        // ALT 键欺骗绕过 SetForegroundWindow 限制
        NativeMethods.keybd_event(NativeMethods.VK_MENU, 0, 0, NativeMethods.SelfInjectedKeyExtraInfo);
        // The focus calls are made while the injected ALT key is held down; the key-up after them
        // releases it.
        NativeMethods.SwitchToThisWindow(hwnd, true);
        NativeMethods.SetForegroundWindow(hwnd);
        NativeMethods.BringWindowToTop(hwnd);
        NativeMethods.keybd_event(NativeMethods.VK_MENU, 0, NativeMethods.KEYEVENTF_KEYUP, NativeMethods.SelfInjectedKeyExtraInfo);

        // 解除线程附加
        if (targetAttached)
            NativeMethods.AttachThreadInput(selfThread, targetThread, false);
        // Detaches in the reverse order of attaching, and only the attachments that were made.
        if (fgAttached)
            NativeMethods.AttachThreadInput(selfThread, fgThread, false);
    }

}

/// <summary>默认真实扫描器：枚举顶层窗口 + 聚合进程，仅查进程可执行路径做图标键。</summary>
public sealed class Win32RunningAppsScanner : IRunningAppsScanner
{
    // 进程信息缓存：按 PID，以创建时间校验是否仍是同一进程
    private static readonly ConcurrentDictionary<uint, (DateTime CreatedAt, string Name, string ExePath, string Aumid)> _procCache = new();

    // kernel32 GetApplicationUserModelId：查询进程的 AUMID。
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetApplicationUserModelId(IntPtr hProcess, ref uint applicationUserModelIdLength, StringBuilder applicationUserModelId);

    /// <summary>
    /// Uses a 260-character buffer with the length passed in and out. Any non-zero result, such as
    /// a process without package identity or a longer id, gives an empty string.
    /// </summary>
    public static string GetProcessAumid(uint pid)
    {
        try
        {
            IntPtr h = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h != IntPtr.Zero)
            {
                try
                {
                    uint len = 260;
                    var sb = new StringBuilder((int)len);
                    // ERROR_SUCCESS == 0
                    if (GetApplicationUserModelId(h, ref len, sb) == 0)
                        return sb.ToString();
                }
                finally { NativeMethods.CloseHandle(h); }
            }
        }
        catch { }
        return string.Empty;
    }

    public static string GetProcessExePath(uint pid)
    {
        // 先尝试标准 API 获取（正常进程）
        try
        {
            IntPtr h = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h != IntPtr.Zero)
            {
                try
                {
                    // The size starts as the buffer capacity, 1024 characters, and the call
                    // updates it to the length written.
                    var sb = new StringBuilder(1024);
                    uint size = (uint)sb.Capacity;
                    if (NativeMethods.QueryFullProcessImageName(h, 0, sb, ref size))
                        return sb.ToString();
                }
                finally { NativeMethods.CloseHandle(h); }
            }
        }
        catch { }

        // 退路：按进程名在系统目录中查找可执行文件
        try
        {
            // Fallback for processes that cannot be opened with limited rights. consent returns
            // the System32 path without checking that the file exists, other names try System32
            // and then the Windows folder, and an exited pid throws and falls through.
            using var proc = Process.GetProcessById((int)pid);
            string name = proc.ProcessName;
            if (string.Equals(name, "consent", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(Environment.SystemDirectory, "consent.exe");
            string sysPath = Path.Combine(Environment.SystemDirectory, name + ".exe");
            if (File.Exists(sysPath)) return sysPath;
            string winPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), name + ".exe");
            if (File.Exists(winPath)) return winPath;
        }
        catch { }

        // An empty path makes Scan key the process by pid rather than by path.
        return string.Empty;
    }

    /// <summary>
    /// Runs in three passes: filter visible top-level windows into per-pid lists, resolve each
    /// pid's process details through the cache, then merge pids that share an executable path into
    /// ordered groups.
    /// </summary>
    public List<RunningAppInfo> Scan()
    {
        // The scanner's own process is excluded so its windows never list themselves.
        uint selfPid = (uint)Environment.ProcessId;
        var windowsByPid = new Dictionary<uint, List<IntPtr>>();
        var titleByPid = new Dictionary<uint, string>();

        // 1) 枚举所有任务栏应用窗口
        NativeMethods.EnumWindows((h, _) =>
        {
            try
            {
                if (!NativeMethods.IsWindowVisible(h))
                    return true;

                var cls = new StringBuilder(128);
                // Class names are read into 128 characters. A longer name is truncated and cannot
                // match the exclusion set.
                NativeMethods.GetClassName(h, cls, 128);
                string className = cls.ToString();

                if (RunningAppsService.ExcludedClasses.Contains(className))
                    return true;

                // Tool windows and no-activate windows are skipped.
                int exStyle = NativeMethods.GetWindowLong(h, NativeMethods.GWL_EXSTYLE);
                if ((exStyle & NativeMethods.WS_EX_TOOLWINDOW) != 0)
                    return true;
                if ((exStyle & NativeMethods.WS_EX_NOACTIVATE) != 0)
                    return true;

                int cloaked;
                // A window is skipped only when the attribute query succeeds (returns 0) and
                // reports the window as cloaked.
                if (NativeMethods.DwmGetWindowAttribute(h, 14 /* DWMWA_CLOAKED */, out cloaked, 4) == 0 && cloaked != 0)
                    return true;

                NativeMethods.GetWindowThreadProcessId(h, out uint pid);
                // Windows with no owning pid, or owned by this process, are skipped.
                if (pid == 0 || pid == selfPid)
                    return true;

                var title = new StringBuilder(512);
                NativeMethods.GetWindowText(h, title, 512);
                string titleStr = title.ToString();
                bool isUwpStub = className == "ApplicationFrameWindow";

                // UWP ApplicationFrameWindow：换成被宿主的真实进程 pid
                if (isUwpStub)
                {
                    // The frame window belongs to the host process, so its windows are counted
                    // under the hosted app's pid when FindUwpChildPid finds one.
                    uint realPid = FindUwpChildPid(h);
                    if (realPid != 0 && realPid != pid) pid = realPid;
                    if (titleStr.Length == 0)   // 尚无标题（如冷启动）
                        return true;
                }
                else if (titleStr.Length == 0)
                {
                    // 账户控制对话框 (consent.exe) 的窗口可能没有标题，手动赋予标准标题
                    if (string.Equals(ProcessNameCache.GetProcessName(pid, true), "consent", StringComparison.OrdinalIgnoreCase))
                        titleStr = "用户账户控制";
                    else
                        return true;
                }

                // 最小化尺寸 / 极小窗口（如飞书最小化）：不算运行窗口。
                // UWP stub 与 consent 窗口不受此限制。
                const int MinLiveWindowWidth = 120;
                // For example, a 100×600 window is dropped as too narrow. Minimized windows skip
                // the size check, and a failed GetWindowRect keeps the window.
                const int MinLiveWindowHeight = 80;
                if (!NativeMethods.IsIconic(h) && NativeMethods.GetWindowRect(h, out var wr))
                {
                    if (wr.Width < MinLiveWindowWidth || wr.Height < MinLiveWindowHeight)
                    {
                        if (!isUwpStub && !string.Equals(ProcessNameCache.GetProcessName(pid, true), "consent", StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }

                // Handles are collected per pid in enumeration order.
                if (!windowsByPid.TryGetValue(pid, out var list))
                {
                    list = new List<IntPtr>();
                    windowsByPid[pid] = list;
                }
                list.Add(h);

                if (titleStr.Length > 0)
                    titleByPid.TryAdd(pid, titleStr);   // 首个可见窗口是任务栏顺序靠前的
            }
            catch { /* 单窗口失败不影响整轮 */ }
            // Returning true continues EnumWindows, so a window that throws is skipped and the
            // rest are still processed.
            return true;
        }, IntPtr.Zero);

        // 补充明确的 UAC 窗口（如果存在）
        foreach (var (hwnd, pid) in RunningAppsService.GetTrackedUacWindows())
        {
            // Tracked handles are merged into the pid lists without duplicating one that
            // enumeration already found. The fixed title is only used when the pid has no title
            // yet.
            if (!windowsByPid.TryGetValue(pid, out var list))
            {
                list = new List<IntPtr>();
                windowsByPid[pid] = list;
            }
            if (!list.Contains(hwnd))
                list.Add(hwnd);
            titleByPid.TryAdd(pid, "用户账户控制");
        }

        // 2) 按 PID 取一次进程信息（名/路径/创建时间合并查询，仅新进程间调用）
        if (_procCache.Count > 512)
        {
            // Clearing the whole cache once it exceeds 512 entries bounds its size; any process
            // still running is simply queried again.
            _procCache.Clear();
        }
        var infoByPid = new Dictionary<uint, (string Name, string ExePath, string Aumid)>();
        foreach (uint pid in windowsByPid.Keys)
        {
            try
            {
                // 用进程创建时间校验缓存是否仍属同一进程
                DateTime cre = RunningAppsService.GetProcessCreationTime(pid);

                // A hit needs a known creation time equal to the cached one, so a reused pid
                // belonging to a new process never receives the old process's details.
                if (cre != DateTime.MinValue && _procCache.TryGetValue(pid, out var hit) && hit.CreatedAt == cre)
                {
                    infoByPid[pid] = (hit.Name, hit.ExePath, hit.Aumid);  // 同进程：直接复用
                    continue;
                }

                // 新进程（或该进程已不可查询）：走合并查询
                if (!ProcessNameCache.TryGetProcessInfo(pid, out string name, out string exePath, out DateTime createdAt))
                {
                    // The pid gets no info entry, so its windows are dropped in the grouping pass.
                    continue; // 已退出/不可查询
                }

                // Falls back to the creation time from the combined query when the direct query
                // failed.
                if (cre == DateTime.MinValue)
                    cre = createdAt;

                // 合并查询未返回路径时，退回到单独查询。
                if (string.IsNullOrEmpty(exePath))
                    exePath = RunningAppsService.GetProcessExePath(pid);

                string aumid = GetProcessAumid(pid);

                // 缓存非占位条目
                var entry = (CreatedAt: cre, Name: name, ExePath: exePath, Aumid: aumid);
                // An entry without a creation time could never be validated later, so it is used
                // only for this scan.
                if (cre != DateTime.MinValue) _procCache[pid] = entry;

                infoByPid[pid] = (name, exePath, aumid);
            }
            catch { /* 进程不可查询则忽略 */ }
        }

        // 3) 按图标键聚合
        var groups = new Dictionary<string, RunningAppInfo>(StringComparer.OrdinalIgnoreCase);
        // Records keys in the order that windowsByPid yields them, which fixes the order of the
        // returned list.
        var orderedKeys = new List<string>();

        foreach (var kv in windowsByPid)
        {
            uint pid = kv.Key;
            List<IntPtr> wins = kv.Value;
            // Pids whose process details could not be read are left out.
            if (!infoByPid.TryGetValue(pid, out var info))
                continue;

            string processName = info.Name;
            string exePath = info.ExePath;
            string aumid = info.Aumid;

            if (processName.Equals("ApplicationFrameHost", StringComparison.OrdinalIgnoreCase) && !titleByPid.ContainsKey(pid))
                continue;  // 容器无真窗口（UWP 冷启动）：不呈现

            // consent is given its System32 path and the fixed title when these are missing, so it
            // always forms a path-keyed group with a title.
            if (processName.Equals("consent", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrEmpty(exePath))
                    exePath = Path.Combine(Environment.SystemDirectory, "consent.exe");
                if (string.IsNullOrEmpty(titleByPid.GetValueOrDefault(pid)))
                    titleByPid[pid] = "用户账户控制";
            }

            // Keys compare case-insensitively, so two processes of C:\x\a.exe and C:\X\A.EXE merge
            // into one group, while two processes with no path stay as pid:10 and pid:11.
            string key = exePath.Length > 0 ? exePath : $"pid:{pid}";   // 取不到路径退化为按 PID 各自一项

            // Merging appends the windows and pid, and fills the title only if the group still has
            // none.
            if (groups.TryGetValue(key, out var existing))
            {
                existing.Windows.AddRange(wins);
                existing.Pids.Add(pid);
                if (string.IsNullOrEmpty(existing.MainTitle) && titleByPid.TryGetValue(pid, out var t))
                    existing.MainTitle = t;
            }
            else
            {
                var group = new RunningAppInfo
                {
                    Pid = pid,             // 首个进程即主位 PID
                    AppKey = key,
                    ProcessName = processName,
                    ExePath = exePath,
                    Aumid = aumid,
                    MainTitle = titleByPid.GetValueOrDefault(pid, processName),
                    Windows = new List<IntPtr>(wins),
                    Pids = new List<uint> { pid },
                };
                groups[key] = group;
                orderedKeys.Add(key);
            }
        }

        // Reports on every scan whether any consent group is present, including false when none
        // is.
        TaskbarService.SetUacActive(groups.Values.Any(g => g.ProcessName.Equals("consent", StringComparison.OrdinalIgnoreCase)));

        // Returns the groups in order of first appearance.
        return orderedKeys.Select(k => groups[k]).ToList();
    }

/// <summary>UWP 框架窗口里被宿主的真实进程窗口的 pid（找不到返回 0）。</summary>
    private static uint FindUwpChildPid(IntPtr frame)
    {
        // Looks for the first core or input-sink child window owned by a process other than the
        // frame's own and this application's, and returning false stops the enumeration there. The
        // result is 0 if none exists.
        uint found = 0;
        NativeMethods.GetWindowThreadProcessId(frame, out uint framePid);
        NativeMethods.EnumChildWindows(frame, (child, _) =>
        {
            var cls = new StringBuilder(128);
            if (NativeMethods.GetClassName(child, cls, 128) > 0
                && (cls.ToString() == "Windows.UI.Core.CoreWindow" || cls.ToString() == "ApplicationFrameInputSinkWindow"))
            {
                NativeMethods.GetWindowThreadProcessId(child, out uint p);
                if (p != 0 && p != framePid && p != (uint)Environment.ProcessId) { found = p; return false; }
            }
            return true;
        }, IntPtr.Zero);
        return found;
    }
}
