/*
 * Lists the processes in the current session, ends one, or asks an app's windows to close, and
 * refuses whenever identity or policy can't be confirmed. Capture derives CPU percent from the
 * baseline stored by the previous call, so the first call yields no CPU values. Calls must also be
 * spaced between 0.25 and 15 seconds apart to get CPU values. Protection is the single policy
 * gate: Capture uses it to label rows, and End reruns it on freshly reread native data just before
 * terminating.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using SydaFen.Services.SystemTweak;

namespace SydaFen.Services;

// 按 PID+启动时间维护 CPU 基线。
internal sealed class ProcessInspectorService
{
    private static readonly int Self = Environment.ProcessId;
    private static readonly int Session = CurrentSession();
    /// <summary>
    /// Keyed by start time as well as PID, so a reused PID never inherits the CPU total of an
    /// exited process.
    /// </summary>
    private readonly Dictionary<(int Pid, long StartUtcTicks), (long Cpu, long Time)> _previous = [];

    private static int CurrentSession()
    {
        using Process current = Process.GetCurrentProcess();
        return current.SessionId;
    }

    /// <summary>
    /// Foreground PID and visible-window owners are read once before the loop, so every row is
    /// judged against the same moment.
    /// </summary>
    internal IReadOnlyList<InspectorProcess> Capture(CancellationToken token)
    {
        List<InspectorProcess> rows = [];
        Dictionary<(int, long), (long, long)> next = [];
        int foreground = ForegroundPid();
        HashSet<int> visibleOwners = TrayProcessSafety.VisibleUserWindowOwners();
        Process[] processes = Process.GetProcesses();
        try
        {
            foreach (Process process in processes)
            {
                // Cancellation throws before the baseline swap below, so the previous baseline
                // stays intact.
                token.ThrowIfCancellationRequested();
                // A process that exits or denies access mid-read throws one of the filtered
                // exception types and is left out of the list.
                try
                {
                    // PIDs 0–4 and processes in other sessions are dropped entirely rather than
                    // listed as view-only.
                    if (process.Id <= 4 || process.SessionId != Session) continue;
                    int id = process.Id;
                    string name = process.ProcessName;
                    long start = process.StartTime.ToUniversalTime().Ticks;
                    long cpu = process.TotalProcessorTime.Ticks;
                    long time = Stopwatch.GetTimestamp();
                    var key = (id, start);
                    // With no baseline for this key (first call, or a process new since then), CPU
                    // stays null and shows as still sampling.
                    double? percent = _previous.TryGetValue(key, out var old) ? CpuDelta(old.Cpu, cpu, old.Time, time, Environment.ProcessorCount) : null;
                    next[key] = (cpu, time);
                    using SafeProcessHandle handle = OpenProcess(Win32.NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, id);
                    string protection = "无法核验，仅查看";
                    string? path = null;
                    // Rereads creation time through the native handle. Only if it equals the
                    // Process object's start time is the handle known to be that same process;
                    // otherwise the row keeps the unverified label and no path.
                    if (!handle.IsInvalid && GetProcessTimes(handle, out long startFileTime, out _, out _, out _))
                    {
                        var actual = DateTime.FromFileTimeUtc(startFileTime).Ticks;
                        if (actual == start)
                        {
                            bool knownCritical = IsProcessCritical(handle, out bool critical);
                            path = PathOf(handle);
                            protection = Protection(id, name, start, start, process.SessionId, Session, foreground, knownCritical, critical, path);
                        }
                    }
                    rows.Add(new InspectorProcess(id, name, start, Math.Max(0, process.WorkingSet64), percent, protection) { ImagePath = path, HasVisibleWindow = visibleOwners.Contains(id), IsForeground = id == foreground });
                }
                catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or NotSupportedException or ArgumentException) { }
            }
        }
        finally { foreach (Process process in processes) process.Dispose(); }
        // Replacing rather than merging discards baselines of processes that have exited.
        _previous.Clear();
        foreach (var item in next) _previous[item.Key] = item.Value;
        return rows;
    }

    /// <summary>
    /// CPU time is in 100 ns ticks, hence 10,000,000 per second: 5,000,000 ticks over 1.0 s on 4
    /// cores gives 0.5 / 1 / 4 × 100 = 12.5. A gap under 0.25 s or over 15 s, a falling CPU total,
    /// or no cores give null. The result is clamped to 0–100.
    /// </summary>
    internal static double? CpuDelta(long oldCpu, long cpu, long oldTime, long time, int cores)
    {
        double seconds = (time - oldTime) / (double)Stopwatch.Frequency;
        if (cores <= 0 || seconds is < .25 or > 15 || cpu < oldCpu) return null;
        double value = (cpu - oldCpu) / 10_000_000d / seconds / cores * 100;
        return double.IsFinite(value) ? Math.Clamp(value, 0, 100) : null;
    }
    /// <summary>
    /// Ranking by CPU omits rows still sampling; ties break by ascending PID, and at most 15 rows
    /// are returned.
    /// </summary>
    internal static IReadOnlyList<InspectorProcess> Top(IEnumerable<InspectorProcess> source, bool byCpu)
        => (byCpu ? source.Where(p => p.CpuPercent.HasValue).OrderByDescending(p => p.CpuPercent) : source.OrderByDescending(p => p.RamBytes)).ThenBy(p => p.Pid).Take(15).ToArray();


    /// <summary>
    /// Checks run in order and the first hit returns its label; an empty string means every check
    /// passed. An unknown foreground (0) or an unknown critical flag counts as blocking.
    /// </summary>
    internal static string Protection(int pid, string name, long expectedStart, long actualStart, int session, int ownSession, int foreground, bool criticalKnown, bool critical, string? path)
    {
        if (pid <= 4 || pid == Self) return "系统/本程序，仅查看";
        if (expectedStart <= 0 || expectedStart != actualStart) return "进程已变更，请刷新";
        if (session != ownSession) return "其他会话，仅查看";
        if (foreground == 0 || pid == foreground) return "前台/状态未知，仅查看";
        if (ProtectedProcesses.IsProtected(name) || !criticalKnown || critical) return "受保护，仅查看";
        if (string.IsNullOrWhiteSpace(path)) return "路径未知，仅查看";
        // Trimming and re-appending the separator makes the prefix test match only inside the
        // Windows folder itself, not a sibling folder sharing its name as a prefix. An empty
        // folder path leaves a lone separator, shorter than 3, so every process is then treated as
        // a Windows component.
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (windows.Length < 3 || path.StartsWith(windows, StringComparison.OrdinalIgnoreCase)) return "Windows组件，仅查看";
        return "";
    }

    /// <summary>
    /// From the row it uses only the PID, start ticks and path. It reopens the process and rereads
    /// creation time, session, path and critical flag, then reruns Protection on them, so a PID
    /// reused by a new process fails the start-time check.
    /// </summary>
    internal static string End(InspectorProcess selected)
    {
        if (!selected.CanEnd || selected.Pid == Self || selected.Pid <= 4) return "该进程仅可查看，未执行结束。";
        try
        {
            using SafeProcessHandle handle = OpenProcess(0x1001, false, selected.Pid);
            if (handle.IsInvalid) return "进程已退出或权限不足；未请求管理员提权。";
            if (!GetProcessTimes(handle, out long start, out _, out _, out _) || !ProcessIdToSessionId((uint)selected.Pid, out uint session)) return "无法重新核验进程身份，未执行结束。";
            string? path = PathOf(handle);
            // A row with no recorded path skips this comparison; Protection still rejects a path
            // that can't be read now.
            if (selected.ImagePath is not null && !string.Equals(selected.ImagePath, path, StringComparison.OrdinalIgnoreCase)) return "程序路径已变化，未执行结束。";
            bool criticalKnown = IsProcessCritical(handle, out bool critical);
            string name = path is null ? "" : Path.GetFileNameWithoutExtension(path);
            var verificationPolicy = Protection(selected.Pid, name, selected.StartUtcTicks, DateTime.FromFileTimeUtc(start).Ticks, (int)session, Session, ForegroundPid(), criticalKnown, critical, path);
            if (verificationPolicy.Length > 0) return verificationPolicy + "；未执行结束。";
            // Read again right before terminating because the foreground may have changed since
            // the policy check above.
            int securityForeground = ForegroundPid();
            if (securityForeground == 0 || securityForeground == selected.Pid) return "前台状态发生变化，未执行结束。";
            return TerminateProcess(handle, 1) ? "已向所选进程发送结束请求；列表将在刷新后更新。" : "结束失败：进程已退出或系统拒绝访问。";
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or ArgumentException or NotSupportedException)
        { return "进程状态发生变化，未能结束；请刷新后重试。"; }
    }
    /// <summary>
    /// Only members with a visible window are tried. Each is reverified through TrayProcessSafety
    /// against its recorded path and start ticks, and skipped if it is now in the foreground. Only
    /// a normal close request is sent, so apps may prompt or keep running.
    /// </summary>
    internal static string RequestClose(InspectorApp app)
    {
        if (!app.CanRequestClose) return "该应用不支持此操作；未发送关闭请求。";
        int sent = 0, skipped = 0;
        foreach (var member in app.Members.Where(m => m.HasVisibleWindow))
        {
            try
            {
                using var checked_ = TrayProcessSafety.OpenVerified(member.Pid, member.ImagePath, member.StartUtcTicks);
                if (checked_ is null || !TrayProcessSafety.Matches(checked_, member.ImagePath, member.StartUtcTicks)) { skipped++; continue; }
                int current = ForegroundPid();
                if (current == 0 || current == member.Pid) { skipped++; continue; }
                if (checked_.CloseMainWindow()) sent++; else skipped++;
            }
            catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or ArgumentException or NotSupportedException) { skipped++; }
        }
        if (sent <= 0) return "未找到可正常关闭的主窗口，或身份/权限已变化；没有强制结束任何进程。";
        return $"已向 {sent} 个主窗口发送正常关闭请求；请处理应用的保存提示。关闭到托盘的应用可能继续驻留。跳过 {skipped} 项。";
    }

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool IsProcessCritical(SafeProcessHandle process, out bool critical);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool ProcessIdToSessionId(uint pid, out uint session);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, StringBuilder buffer, ref uint size);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool TerminateProcess(SafeProcessHandle process, uint exitCode);

    /// <summary>
    /// Size goes in as the 4096-character capacity and comes back as the written length. Null is
    /// returned when the query fails.
    /// </summary>
    private static string? PathOf(SafeProcessHandle handle)
    {
        var buffer = new StringBuilder(4096);
        uint size = (uint)buffer.Capacity;
        return QueryFullProcessImageName(handle, 0, buffer, ref size) ? buffer.ToString() : null;
    }
    /// <summary>
    /// Callers treat 0 as an unknown foreground and refuse to act.
    /// </summary>
    private static int ForegroundPid() { GetWindowThreadProcessId(GetForegroundWindow(), out uint pid); return (int)pid; }
}
