/*
 * Lists notification-area icons and shuts down the processes that own them. Enumerate finds the
 * classic tray toolbars under the taskbar and the overflow window. It reads each button out of the
 * toolbar owner's memory through a scratch buffer allocated in that process, and maps the owner
 * window to a process. It then merges in ModernTrayDiscovery results and deduplicates the combined
 * list. Both kill paths go through TrayProcessSafety, which rechecks start time, session, path and
 * user before closing or killing anything, so a reused PID is not acted on. Parse problems go into
 * a shared diagnostics list rather than surfacing as exceptions.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SydaFen.Services.Win32;
using static SydaFen.Services.Win32.NativeMethodsTray;

namespace SydaFen.Services.SystemTweak;

/// <summary>
/// 托盘图标枚举 — 定位 Shell_TrayWnd → TrayNotifyWnd → ToolbarWindow32，
/// 通过 TB_GETBUTTON 读取 TBBUTTON 及其附带数据中的宿主窗口与 UID。
/// </summary>
public static class TrayIconService
{
    /// <summary>
    /// Combined with MEM_COMMIT so that VirtualAllocEx reserves and commits the scratch page in a
    /// single call.
    /// </summary>
    private const uint MEM_RESERVE = 0x2000;

    /// <summary>扫描结果与解析过程中静默吞掉的异常摘要。</summary>
    public sealed record TrayScanResult(
        IReadOnlyList<TrayIconInfo> Icons,
        IReadOnlyList<string> Diagnostics)
    {
        /// <summary>
        /// Counts every diagnostic line, so the informational zero-icon note also makes this true.
        /// </summary>
        public bool HasFailures => Diagnostics.Count > 0;
    }

    /// <summary>枚举当前所有可见的托盘图标，并保留不影响返回类型的诊断信息。</summary>
    public static TrayScanResult Enumerate()
    {
        var diagnostics = new List<string>();
        var results = new List<TrayIconInfo>();

        // 1. 定位所有托盘工具栏（先扩展区 TrayNotifyWnd、溢出托盘 NotifyIconOverflowWindow）
        var toolbars = LocateToolbars(diagnostics);

        // Keyed by PID and shared across all toolbars, so each owner process is resolved at most
        // once per scan.
        var procCache = new Dictionary<int, (string Name, string? Path)>();
        foreach (var (hwnd, visible) in toolbars)
        {
            // A failure on one toolbar only adds a diagnostic; the remaining toolbars are still
            // scanned.
            try { CollectToolbar(hwnd, visible, results, diagnostics, procCache); }
            catch (Exception ex) { diagnostics.Add($"托盘按钮枚举失败 ({(visible ? "可见区" : "溢出区")}): {ex.Message}"); }
        }

        // Appends into the same results and diagnostics lists, so classic and modern entries are
        // deduplicated together below.
        ModernTrayDiscovery.Collect(results, diagnostics);

        // The dedup key is the normalized exe path when known, so several icons from one
        // executable collapse into one entry; otherwise it is owner window plus UID, then
        // Identity. Within a group, the confirmed entry from the visible area wins. Final order:
        // confirmed first, then entries without a visible window (false sorts before true), then
        // visible area, then name. Example: two confirmed icons from one exe, one visible and one
        // in overflow, keep only the visible one.
        var deduped = results
            .GroupBy(i => !string.IsNullOrEmpty(i.ExePath)
                ? "exe:" + ModernTrayDiscovery.NormalizePath(i.ExePath)
                : i.OwnerHwnd != IntPtr.Zero
                    ? $"hwnd:{i.OwnerHwnd}:{i.Uid}"
                    : i.Identity, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(x => x.PresenceConfirmed).ThenByDescending(x => x.IsVisibleArea).First())
            .OrderByDescending(i => i.PresenceConfirmed)
            .ThenBy(i => i.HasVisibleWindow)
            .ThenByDescending(i => i.IsVisibleArea)
            .ThenBy(i => string.IsNullOrEmpty(i.DisplayName) ? i.ProcessName : i.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Separates "windows found but nothing parsed" from "taskbar missing" and records the OS
        // version with it.
        if (toolbars.Count > 0 && deduped.Count == 0)
        {
            diagnostics.Add($"窗口链定位成功但解析到 0 个图标（系统版本 {Environment.OSVersion.VersionString}）");
        }

        return new TrayScanResult(deduped, diagnostics);
    }

    // ──────────────────────── 工具栏定位 ────────────────────────

    /// <summary>
    /// 定位可锚定的托盘工具栏。
    /// 用户可见扩展图标区位于 Shell_TrayWnd ▸ TrayNotifyWnd 之下的各级子窗口中，
    /// 因此递归枚举子窗口查找 ToolbarWindow32。溢出托盘在独立窗口，挂在顶层。
    /// </summary>
    private static List<(IntPtr Hwnd, bool Visible)> LocateToolbars(List<string> diagnostics)
    {
        var result = new List<(IntPtr, bool)>();
        // A zero parent makes FindWindowEx search top-level windows only.
        var taskbar = FindWindowEx(IntPtr.Zero, IntPtr.Zero, "Shell_TrayWnd", null);
        var overflow = FindWindowEx(IntPtr.Zero, IntPtr.Zero, "NotifyIconOverflowWindow", null);
        // TrayNotifyWnd is looked up as a child of the taskbar, so it is only searched when the
        // taskbar exists.
        var trayNotify = taskbar != IntPtr.Zero ? FindWindowEx(taskbar, IntPtr.Zero, "TrayNotifyWnd", null) : IntPtr.Zero;

        // Each container tags its toolbars with its origin; the visible area is listed first, so
        // its toolbars are scanned first.
        foreach (var (containerStart, visible) in new[] { (trayNotify, true), (overflow, false) })
        {
            if (containerStart == IntPtr.Zero) continue;
            // EnumChildWindows walks all descendants, not only direct children, so nested toolbars
            // are found; returning true keeps enumeration going.
            EnumChildWindows(containerStart, (h, _) =>
            {
                var cls = new StringBuilder(128);
                GetClassName(h, cls, cls.Capacity);
                if (cls.ToString() == "ToolbarWindow32") result.Add((h, visible));
                return true;
            }, IntPtr.Zero);
        }

        // A missing taskbar is reported, but the overflow window was still searched if it exists.
        if (taskbar == IntPtr.Zero) diagnostics.Add("Explorer 任务栏未运行；请启动资源管理器后刷新");
        return result;
    }

    // ──────────────────────── 读取单个工具栏 ────────────────────────

    internal static void CollectToolbar(IntPtr toolbar, bool visibleArea, List<TrayIconInfo> sink,
        List<string> diagnostics, Dictionary<int, (string Name, string? Path)> procCache)
    {
        // The 500 ms abort-if-hung timeout keeps a hung Explorer from blocking the scan; a zero
        // result means timeout or failure.
        var res = SendMessageTimeout(toolbar, TB_BUTTONCOUNT, IntPtr.Zero, IntPtr.Zero, SMTO_ABORTIFHUNG, 500, out var countPtr);
        if (res == IntPtr.Zero) { diagnostics.Add("经典托盘查询超时/被拒绝"); return; }
        var count = (int)countPtr;
        // A counts above 512 is treated as implausible, and the toolbar is skipped without a
        // diagnostic.
        if (count <= 0 || count > 512) return;

        // The button data lives in the toolbar's own process, so that process's memory is the one
        // opened and read.
        GetWindowThreadProcessId(toolbar, out var owningPid);
        // 同时申请读取与 VM 操作权限，单次打开复用到整个循环
        var hProc = OpenProcess(PROCESS_VM_READ | PROCESS_VM_OPERATION | PROCESS_QUERY_LIMITED_INFORMATION, false, (int)owningPid);
        if (hProc == IntPtr.Zero) { diagnostics.Add($"无法打开托盘宿主进程内存 (PID {owningPid}, 错误 {Marshal.GetLastWin32Error()})"); return; }
        try
        {
            // On a 64-bit OS, a target not running under WOW64 is 64-bit. Example: native Explorer
            // on 64-bit Windows gives currentIsWow64 false, so target64 is true and the 32-byte
            // layout is used.
            if (!IsWow64Process(hProc, out var currentIsWow64)) { diagnostics.Add("无法确认托盘宿主位数，跳过跨进程结构解析"); return; }
            var target64 = Environment.Is64BitOperatingSystem && !currentIsWow64;
            // A 32-bit process cannot hold 64-bit remote pointers in IntPtr, so parsing stops
            // here.
            if (target64 && IntPtr.Size == 4) { diagnostics.Add("32 位 SydaFen 无法安全解析 64 位托盘；请使用 64 位版本"); return; }

            // 整个循环共用一块远端暂存区
            var remoteBuf = VirtualAllocEx(hProc, IntPtr.Zero, 4096, MEM_COMMIT | MEM_RESERVE, PAGE_READWRITE);
            // TB_GETBUTTON makes the toolbar write into memory it can address, so this page must
            // live inside the target process.
            if (remoteBuf == IntPtr.Zero) { diagnostics.Add("explorer 进程内存分配失败（VirtualAllocEx），跨进程解析不可用"); return; }
            try
            {
                var failed = 0;
                // TBBUTTON layout. On 64-bit, two ints, two bytes and six reserved bytes put
                // dwData at 16 and iString at 24 (32 bytes total). On 32-bit, two reserved bytes
                // give 12, 16 and 20.
                var buttonBufferSize = target64 ? 32 : 20;
                var dataOffsetPos = target64 ? 16 : 12;
                var idPos = target64 ? 24 : 16;
                // 16 bytes covers the pointer-sized owner window plus the UID that follows it, in
                // either layout.
                var cmdSize = 16;
                var btn = new byte[buttonBufferSize];
                var cmd = new byte[cmdSize];
                // Room for 260 UTF-16 characters of tooltip text.
                var sBuf = new byte[520];
                // One timer covers the whole button loop, capping total read time rather than time
                // per button.
                var readTimer = Stopwatch.StartNew();

            for (var i = 0; i < count; i++)
            {
                // After 3 seconds the loop stops, and the icons already collected are kept.
                if (readTimer.ElapsedMilliseconds > 3000)
                {
                    diagnostics.Add("经典托盘读取超过 3 秒，已保留部分结果");
                    break;
                }
                try
                {
                    // Passes the button index and the remote buffer. A zero send result or a zero
                    // reply counts that button as failed.
                    if (SendMessageTimeout(toolbar, TB_GETBUTTON, i, remoteBuf, SMTO_ABORTIFHUNG, 500, out var read) == IntPtr.Zero || read == IntPtr.Zero)
                    { failed++; continue; }
                    if (!ReadProcessMemory(hProc, remoteBuf, btn, btn.Length, out _)) { failed++; continue; }
                    // Offset depends on bitness, ABI alignment and TBBUTTON variant.
                    var itemData = ReadPointer(btn, dataOffsetPos, target64);
                    var iString = ReadPointer(btn, idPos, target64);

                    // 32 位与 64 位 explorer 的编译指针大小不同，必须按目标进程位数解析内嵌 TBBUTTON
                    var cmdAddr = itemData;
                    IntPtr hwndOwner = IntPtr.Zero;
                    uint uID = 0;
                    if (cmdAddr != IntPtr.Zero
                        && ReadProcessMemory(hProc, cmdAddr, cmd, cmd.Length, out _)
                        && cmd.Length >= 12)
                    {
                        // The owner window sits at offset 0 and the UID right after the pointer:
                        // offset 8 on 64-bit, 4 on 32-bit.
                        hwndOwner = ReadPointer(cmd, 0, target64);
                        uID = BitConverter.ToUInt32(cmd, target64 ? 8 : 4);
                    }
                    var tip = ReadRemoteString(hProc, iString, sBuf);
                    // No usable embedded identity means no reliable action target exists.
                    if (hwndOwner == IntPtr.Zero)
                    { failed++; continue; }

                    var pid = 0;
                    if (hwndOwner != IntPtr.Zero) { GetWindowThreadProcessId(hwndOwner, out var p); pid = (int)p; }
                    // Buttons whose owner process cannot be found or has exited are skipped and
                    // counted.
                    if (pid <= 0 || !IsProcessAlive(pid))
                    { failed++; continue; }
                    var (name, path) = ResolveProcess(pid, procCache);
                    ImageSource? icon = null;
                    string? publisher = null;
                    if (path is not null)
                    {
                        // Icon and publisher lookups fail per item without dropping the entry.
                        try { icon = IconService.GetIconSource(path); } catch { /* 图标读取失败不影响列表 */ }
                        try { if (File.Exists(path)) { var company = FileVersionInfo.GetVersionInfo(path).CompanyName; publisher = string.IsNullOrEmpty(company) ? null : company; } } catch { /* 发布者读取失败不影响列表 */ }
                    }
                    // The recorded start ticks let the kill methods later confirm that the PID
                    // still refers to the same process.
                    sink.Add(new TrayIconInfo
                    {
                        OwnerHwnd = hwndOwner,
                        Uid = uID,
                        Pid = pid,
                        ProcessStartedUtcTicks = TrayProcessSafety.StartTicks(pid),
                        ProcessName = name,
                        Tooltip = tip,
                        ExePath = path,
                        Publisher = publisher,
                        Icon = icon,
                        Running = pid > 0 && IsProcessAlive(pid),
                        IsVisibleArea = visibleArea
                    });
                }
                catch { failed++; }
            }
                // One summary line per toolbar, giving failed buttons over the total count.
                if (failed > 0) diagnostics.Add($"{(visibleArea ? "可见区" : "溢出区")} {failed}/{count} 个图标跨进程解析失败（结构容错已跳过）");
            }
            finally { try { VirtualFreeEx(hProc, remoteBuf, IntPtr.Zero, MEM_RELEASE); } catch { } }
        }
        finally { try { CloseHandle(hProc); } catch { } }
    }

    // TBBUTTON 位于进程边界，固定写法会把 64 位布局错误当作 32 位。
    internal static IntPtr ReadPointer(byte[] bytes, int offset, bool target64) => target64
        ? new IntPtr(BitConverter.ToInt64(bytes, offset))
        : new IntPtr(IntPtr.Size == 4 ? BitConverter.ToInt32(bytes, offset) : BitConverter.ToUInt32(bytes, offset));

    /// <summary>读取外部进程内的 UTF-16 字符串。失败静默返回空。</summary>
    private static string ReadRemoteString(IntPtr hProc, IntPtr iString, byte[] buffer)
    {
        // iString may hold a string index instead of a pointer, and the lowest 64 KB is never a
        // valid user address, so such values yield an empty tooltip without a read.
        if ((ulong)iString.ToInt64() <= 64 * 1024) return "";
        try
        {
            if (!ReadProcessMemory(hProc, iString, buffer, buffer.Length, out var read) || read.ToInt64() <= 0)
                return "";
            // Only the bytes actually read are decoded, and the text is cut at the first NUL.
            var s = Encoding.Unicode.GetString(buffer, 0, (int)read.ToInt64());
            var nul = s.IndexOf('\0');
            return nul >= 0 ? s[..nul] : s;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Results are cached even when lookup fails, so an exited PID reports "已退出进程" for the rest of
    /// the scan.
    /// </summary>
    private static (string Name, string? Path) ResolveProcess(int pid, Dictionary<int, (string Name, string? Path)> cache)
    {
        if (pid <= 0) return ("未知进程", null);
        if (cache.TryGetValue(pid, out var cached)) return cached;

        var name = "未知进程";
        string? path = null;
        try
        {
            using var p = Process.GetProcessById(pid);
            name = p.ProcessName;
            // MainModule can throw for protected processes; the name is kept and the path stays
            // null.
            try { path = p.MainModule?.FileName; } catch { /* 系统进程无权访问 */ }
        }
        catch { name = "已退出进程"; }

        cache[pid] = (name, path);
        return (name, path);
    }

    /// <summary>
    /// Any lookup failure, including a PID that no longer exists, counts as not alive.
    /// </summary>
    private static bool IsProcessAlive(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch { return false; }
    }

    /// <summary>把托盘图标的宿主进程主窗口提到前台。</summary>
    public static bool ShowMainWindow(int pid)
    {
        // Tries the process's MainWindowHandle first, then its first visible top-level window.
        // Returns true once a window is restored, even if SetForegroundWindow is refused.
        try
        {
            var hwnd = IntPtr.Zero;
            try { using var p = Process.GetProcessById(pid); hwnd = p.MainWindowHandle; }
            catch { /* 进程可能没有可见主窗口 */ }
            if (hwnd == IntPtr.Zero)
            {
                // 回退：按 PID 找第一个可见顶层窗口
                EnumWindows((h, _) => { GetWindowThreadProcessId(h, out var p); if ((int)p == pid && IsWindowVisible(h)) { hwnd = h; return false; } return true; }, IntPtr.Zero);
            }
            if (hwnd == IntPtr.Zero) return false;
            ShowWindow(hwnd, 9); // SW_RESTORE
            SetForegroundWindow(hwnd);
            return true;
        }
        catch { return false; }
    }

    /// <summary>优先温和退出 — CloseMainWindow，超时再 Kill。</summary>
    public static async Task<bool> KillGracefullyAsync(TrayIconInfo info)
    {
        // Opens the process only if PID, exe path and start ticks all still match. It asks for a
        // normal close and waits 3 s; if needed it re-verifies and kills, then waits another 3 s.
        // A failed verification returns false without touching anything.
        try
        {
            using var targetProcess = TrayProcessSafety.OpenVerified(info.Pid, info.ExePath, info.ProcessStartedUtcTicks);
            if (targetProcess is null) return false;
            try { targetProcess.CloseMainWindow(); } catch (Win32Exception) { /* 可能无主窗口 */ }
            if (await WaitForExitAsync(targetProcess, 3000).ConfigureAwait(false)) return true;
            // The process is re-verified after the wait, so the kill only proceeds if the identity
            // checks still pass.
            if (!TrayProcessSafety.Matches(targetProcess, info.ExePath, info.ProcessStartedUtcTicks)) return false;
            targetProcess.Kill(entireProcessTree: false);
            return await WaitForExitAsync(targetProcess, 3000).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            App.Log($"托盘管理: 结束进程 {info.Pid} 失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Subscribes to Exited before checking HasExited, so an exit that happens in between is not
    /// missed. On timeout it rechecks HasExited, and any exception yields false.
    /// </summary>
    private static async Task<bool> WaitForExitAsync(Process p, int timeoutMs)
    {
        try
        {
            // Continuations run asynchronously, so awaiting code never runs inline on the thread
            // that raises Exited.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            p.EnableRaisingEvents = true;
            p.Exited += (_, _) => tcs.TrySetResult(true);
            if (p.HasExited) return true;
            var done = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)).ConfigureAwait(false);
            if (done != tcs.Task) return p.HasExited;
            return true;
        }
        catch { return false; }
    }

    /// <summary>退出整个应用：按镜像路径收集同名同路径进程，温和关闭 → 强杀。</summary>
    public static async Task<bool> KillAppAsync(TrayIconInfo info)
    {
        // Refuses unmanageable paths and names before any process is enumerated.
        if (!TrayProcessSafety.CanManagePath(info.ExePath, info.ProcessName)) return false;
        var targetPath = ModernTrayDiscovery.NormalizePath(info.ExePath);
        if (targetPath.Length == 0) return await KillGracefullyAsync(info).ConfigureAwait(false);
        try
        {
            // Candidates are found by file name, then filtered to the current session, an
            // identical normalized path and a full Matches check.
            var name = Path.GetFileNameWithoutExtension(targetPath);
            var targets = new List<(int Pid, long StartUtcTicks)>();
            using var self = Process.GetCurrentProcess();
            foreach (var p in Process.GetProcessesByName(name))
            {
                using (p)
                {
                    try
                    {
                        if (p.SessionId != self.SessionId) continue;
                        var path = p.MainModule?.FileName;
                        if (path is null || !string.Equals(ModernTrayDiscovery.NormalizePath(path), targetPath, StringComparison.OrdinalIgnoreCase)) continue;
                        var started = p.StartTime.ToUniversalTime().Ticks;
                        if (TrayProcessSafety.Matches(p, targetPath, started)) targets.Add((p.Id, started));
                    }
                    catch { /* 访问受限进程 */ }
                }
            }

            // With no matching processes left, there is nothing to stop, and this counts as
            // success.
            if (targets.Count == 0) return true;

            // 第一步：温和关闭主窗口
            foreach (var (Pid, StartUtcTicks) in targets)
            {
                try
                {
                    using var p = TrayProcessSafety.OpenVerified(Pid, targetPath, StartUtcTicks);
                    if (p != null && p.MainWindowHandle != IntPtr.Zero)
                        p.CloseMainWindow();
                }
                catch { /* 某些进程不允许 */ }
            }

            // 等待优雅退出
            await Task.Delay(500).ConfigureAwait(false);

            // 第二步：强杀残留进程
            var anyAlive = false;
            // Each target is re-verified before the kill; any process still running after 1.5 s
            // makes the overall result false.
            foreach (var (Pid, StartUtcTicks) in targets)
            {
                try
                {
                    using var p = TrayProcessSafety.OpenVerified(Pid, targetPath, StartUtcTicks);
                    if (p is null || p.HasExited) continue;
                    p.Kill(entireProcessTree: false);
                    if (!await WaitForExitAsync(p, 1500).ConfigureAwait(false) && !p.HasExited)
                        anyAlive = true;
                }
                catch { /* 可能已退出 */ }
            }

            return !anyAlive;
        }
        catch (Exception ex)
        {
            App.Log($"托盘管理: 退出应用 {info.ProcessName} 失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>请求 Explorer 将溢出区图标合并到可见托盘，并复用现有托盘扫描刷新列表。</summary>
    public static Task<bool> SyncOverflowAsync() => ModernTrayDiscovery.SyncOverflowIconsAsync();

    /// <summary>从 PE 资源读取产品/文件说明，权限或缺失资源时返回 null。</summary>
    internal static (string? Tooltip, string? AppName, string? Publisher) ReadExeMetadata(string exePath)
    {
        // A missing file returns all nulls; blank version fields become null, others are trimmed.
        if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) return (null, null, null);
        try
        {
            var fileVersion = FileVersionInfo.GetVersionInfo(exePath);
            var tooltip = string.IsNullOrWhiteSpace(fileVersion.FileDescription) ? null : fileVersion.FileDescription.Trim();
            var appName = string.IsNullOrWhiteSpace(fileVersion.ProductName) ? null : fileVersion.ProductName.Trim();
            var publisher = string.IsNullOrWhiteSpace(fileVersion.CompanyName) ? null : fileVersion.CompanyName.Trim();
            return (tooltip, appName, publisher);
        }
        catch { return (null, null, null); }
    }

    /// <summary>解码图标快照。失败时静默返回 null。</summary>
    internal static ImageSource? DecodeSnapshotIcon(byte[]? snapshot)
    {
        // Inputs under 16 bytes are rejected without decoding.
        if (snapshot is null || snapshot.Length < 16) return null;
        try
        {
            using var ms = new MemoryStream(snapshot);
            // OnLoad decodes fully before the stream is disposed; freezing lets the frame be used
            // from other threads.
            var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count > 0)
            {
                var frame = decoder.Frames[0];
                if (frame.CanFreeze) frame.Freeze();
                return frame;
            }
        }
        catch { }
        return null;
    }

    /// <summary>打开系统通知设置页面。</summary>
    public static void OpenNotificationSettings() =>
        Process.Start(new ProcessStartInfo("ms-settings:notifications") { UseShellExecute = true });

}

/// <summary>
/// Identity and permission checks that gate every close or kill from the tray code.
/// </summary>
internal static class TrayProcessSafety
{
    /// <summary>
    /// The DWM cloak flag for windows hidden by their own application.
    /// </summary>
    private const int DWM_CLOAKED_APP = 0x1;

    /// <summary>
    /// Returns 0 on failure; FailureReason treats a value of 0 or less as unknown identity, so such
    /// entries can never be acted on.
    /// </summary>
    internal static long StartTicks(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.StartTime.ToUniversalTime().Ticks;
        }
        catch { return 0; }
    }

    // 操作准入必须比枚举更严格：系统托盘、Shell、本应用和受保护程序每类错误影响范围不同。
    internal static bool CanManagePath(string? path, string name)
    {
        path = ModernTrayDiscovery.NormalizePath(path);
        if (path.Length == 0 || ProtectedProcesses.IsProtected(name)
            || string.Equals(name, "SydaFen", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "FenriNor", StringComparison.OrdinalIgnoreCase))
            return false;
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // If GetFolderPath returns empty, windows is just a separator, and the length check
        // rejects everything.
        return windows.Length > 1
            && !path.StartsWith(windows, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(path, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool Matches(Process candidate, string? path, long started)
        => FailureReason(candidate, path, started).Length == 0;

    /// <summary>
    /// Checks run in order and the first failure's reason is returned; an empty string means every
    /// check passed. The module path comparison uses the path exactly as passed, not normalized.
    /// </summary>
    internal static string FailureReason(Process candidate, string? path, long started)
    {
        try
        {
            if (started <= 0 || candidate.Id == Environment.ProcessId || candidate.HasExited) return "身份未知、本程序或已退出";
            using var current = Process.GetCurrentProcess();
            if (candidate.SessionId != current.SessionId) return "不是当前登录会话";
            if (candidate.StartTime.ToUniversalTime().Ticks != started) return "PID 创建时间已变化";
            if (!CanManagePath(path, candidate.ProcessName)) return "路径未知、系统或受保护程序";
            if (!string.Equals(candidate.MainModule?.FileName, path, StringComparison.OrdinalIgnoreCase)) return "可执行路径不匹配";
            return SameUser(candidate.Id) ? "" : "无法确认属于当前用户";
        }
        catch (Exception ex) { return $"身份读取失败：{ex.GetType().Name} / {ex.Message}"; }
    }

    /// <summary>
    /// The caller owns and must dispose the returned Process; a non-matching process is disposed
    /// here.
    /// </summary>
    internal static Process? OpenVerified(int pid, string? path, long started)
    {
        try
        {
            var process = Process.GetProcessById(pid);
            if (Matches(process, path, started)) return process;
            process.Dispose();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Compares the user SID from the target's token with the current user's. Any open failure
    /// counts as a different user.
    /// </summary>
    private static bool SameUser(int pid)
    {
        var processHandle = NativeMethodsTray.OpenProcess(NativeMethodsTray.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (processHandle == IntPtr.Zero) return false;
        try
        {
            if (!NativeMethodsTray.OpenProcessToken(processHandle, NativeMethodsTray.TOKEN_QUERY, out var token)) return false;
            try
            {
                using var expected = new System.Security.Principal.WindowsIdentity(token);
                using var isolated = System.Security.Principal.WindowsIdentity.GetCurrent();
                return expected.User?.Equals(isolated.User) == true;
            }
            finally { NativeMethodsTray.CloseHandle(token); }
        }
        finally { NativeMethodsTray.CloseHandle(processHandle); }
    }

    /// <summary>
    /// Collects PIDs that own visible, unowned (GW_OWNER), non-tool-window top-level windows.
    /// Non-minimized windows are dropped if app-cloaked or at most 2 px wide or high; minimized
    /// ones are counted without those checks.
    /// </summary>
    internal static HashSet<int> VisibleUserWindowOwners()
    {
        var result = new HashSet<int>();
        NativeMethodsTray.EnumWindows((window, _) =>
        {
            if (NativeMethodsTray.IsWindowVisible(window)
                && NativeMethodsTray.GetWindow(window, 4) == IntPtr.Zero
                && (NativeMethodsTray.GetWindowLong(window, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) == 0)
            {
                if (!NativeMethodsTray.IsIconic(window))
                {
                    if (NativeMethodsTray.DwmGetWindowAttribute(window, NativeMethodsTray.DWMWA_CLOAKED, out var cloaked, 4) == 0
                        && (cloaked & DWM_CLOAKED_APP) != 0) return true;
                    if (NativeMethodsTray.GetWindowRect(window, out var bounds) && (bounds.Width <= 2 || bounds.Height <= 2)) return true;
                }
                NativeMethodsTray.GetWindowThreadProcessId(window, out var owner);
                result.Add((int)owner);
            }
            return true;
        }, IntPtr.Zero);
        return result;
    }
}
