/*
 * Builds a verified plan for ending an application's whole process tree, then ends it in a
 * separate call. Prepare reads parent links from a Toolhelp process snapshot and the start time
 * and image path of each process. It re-finds the selected seeds by PID, start ticks and path,
 * widens the roots to every process running the same executables, and uses Select to add their
 * descendants. Each candidate must open as verified, not be critical and not own the foreground
 * window. Any failure sets Error and releases the handles gathered so far. Execute re-checks every
 * target before killing any, and Dispose releases the held Process objects.
 */
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace SydaFen.Services;

internal sealed class ApplicationEndPlan : IDisposable
{
    /// <summary>
    /// Each target keeps the UTC start ticks and image path captured in Prepare, so that Execute
    /// can check again that the PID still names the same process.
    /// </summary>
    private readonly List<(Process Process, long Started, string Path)> _targets = [];
    public string Error { get; private set; } = "";
    public int Count => _targets.Count;
    public bool CanExecute => Error.Length == 0 && Count > 0;
    /// <summary>
    /// Lists up to ten distinct image names, compared case-insensitively, one per line.
    /// </summary>
    public string Description => string.Join("\n", _targets.Select(p => Path.GetFileNameWithoutExtension(p.Path)).Distinct(StringComparer.OrdinalIgnoreCase).Take(10));

    private ApplicationEndPlan()
    {
    }

    /// <summary>
    /// Roots are the nodes matching a seed by PID, a positive start time and the same non-empty
    /// path; duplicate PIDs keep their first node. Descendants are then added until a pass adds
    /// nothing. A child is accepted only if its start is unknown (0) or not earlier than its
    /// parent's, which rejects a process whose parent PID was reused. For example, seed A starts at
    /// 100 and B (parent A) at 150, so B is added; C (parent B) at 120 is rejected.
    /// </summary>
    internal static IReadOnlyList<ProcessTreeNode> Select(IEnumerable<ProcessTreeNode> source, IReadOnlyList<ProcessTreeNode> seeds)
    {
        ProcessTreeNode[] nodes = source.GroupBy(n => n.Pid).Select(g => g.First()).ToArray();
        var selected = nodes.Where(n => seeds.Any(s => s.Pid == n.Pid && s.Started > 0 && s.Started == n.Started && !string.IsNullOrEmpty(s.Path)
            && string.Equals(s.Path, n.Path, StringComparison.OrdinalIgnoreCase))).ToDictionary(n => n.Pid);
        // Repeating the pass is needed because a child can come before its parent in the array.
        bool changed;
        do
        {
            changed = false;
            foreach (ProcessTreeNode node in nodes)
                if (!selected.ContainsKey(node.Pid) && selected.TryGetValue(node.ParentPid, out ProcessTreeNode? parent) &&
                    (node.Started == 0 || node.Started >= parent.Started)) { selected.Add(node.Pid, node); changed = true; }
        } while (changed);
        return [.. selected.Values];
    }

    internal static ApplicationEndPlan Prepare(IReadOnlyList<InspectorProcess> seeds)
    {
        var plan = new ApplicationEndPlan();
        try
        {
            // All-or-nothing: one protected or pathless seed refuses the whole operation.
            if (seeds.Count == 0 || seeds.Any(p => !p.CanEnd || string.IsNullOrWhiteSpace(p.ImagePath)))
            {
                plan.Error = "所选应用包含受保护或无法核验的进程，未执行结束。";
                return plan;
            }
            Dictionary<int, int> parents = Parents();
            List<ProcessTreeNode> nodes = [];
            foreach ((int pid, int parent) in parents)
            {
                try
                {
                    using var process = Process.GetProcessById(pid);
                    // Processes that cannot be read are kept with start 0 and no path, so Select
                    // can still take them in as children.
                    nodes.Add(new(process.Id, parent, process.StartTime.ToUniversalTime().Ticks, process.MainModule?.FileName));
                }
                catch { nodes.Add(new(pid, parent, 0, null)); }
            }
            // Seeds are matched against the fresh snapshot, so a seed that exited or whose PID now
            // belongs to another image drops out.
            ProcessTreeNode[] seedNodes = nodes.Where(n => seeds.Any(s => s.Pid == n.Pid && s.StartUtcTicks == n.Started &&
                string.Equals(s.ImagePath, n.Path, StringComparison.OrdinalIgnoreCase))).ToArray();
            if (seedNodes.Length == 0)
            {
                plan.Error = "所选应用已退出或身份已变更，请刷新后重试。";
                return plan;
            }
            var paths = seedNodes.Select(n => n.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Every running instance of the seeds' executables becomes a root, not only the
            // selected ones.
            var samePath = nodes.Where(n => n.Path is not null && paths.Contains(n.Path)).ToArray();
            foreach (ProcessTreeNode node in Select(nodes, samePath))
            {
                Process? process = SystemTweak.TrayProcessSafety.OpenVerified(node.Pid, node.Path, node.Started);
                // A process that has exited or is gone is skipped silently. Any other refusal
                // records a reason and aborts the whole plan.
                if (process is null)
                {
                    try
                    {
                        using var current = Process.GetProcessById(node.Pid);
                        if (current.HasExited)
                        {
                            continue;
                        }
                    }
                    catch (ArgumentException)
                    {
                        continue;
                    }
                    string reason = "无法读取进程";
                    try
                    {
                        using var current = Process.GetProcessById(node.Pid);
                        reason = SystemTweak.TrayProcessSafety.FailureReason(current, node.Path, node.Started);
                    }
                    catch { }
                    plan.Error = $"PID {node.Pid}（{node.Path ?? "路径未知"}）：{reason}；为避免误结束，本次整应用操作已中止。";
                    break;
                }
                try
                {
                    // Reading Handle opens the process handle, so SafeHandle is usable by
                    // IsProcessCritical.
                    _ = process.Handle;
                    if (!IsProcessCritical(process.SafeHandle, out bool critical) || critical || ForegroundPid() == process.Id)
                    {
                        plan.Error = $"PID {process.Id} 是前台、关键进程或状态未知；未执行结束。"; process.Dispose(); break;
                    }
                    plan._targets.Add((process, node.Started, node.Path));
                }
                catch { process.Dispose(); throw; }
            }
            // Every candidate exited before it could be opened.
            if (plan.Count == 0 && plan.Error.Length == 0) plan.Error = "应用已退出，无需结束。";
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException or ArgumentException)
        {
            plan.Error = "准备失败，未结束任何进程：" + ex.Message;
        }
        // A failed plan holds no handles, and CanExecute is false.
        if (plan.Error.Length > 0) plan.Release();
        return plan;
    }

    internal string Execute()
    {
        // First pass: verify every target before ending any, so that one changed target aborts
        // them all.
        if (!CanExecute) return Error.Length > 0 ? Error : "没有已核验的目标。";
        foreach ((Process process, long started, string path) in _targets)
            try
            {
                if (process.HasExited) continue;
                int foreground = ForegroundPid();
                // A foreground PID of 0 means the foreground owner is unknown, and it is treated
                // as unsafe.
                if (foreground == 0 || foreground == process.Id || !SystemTweak.TrayProcessSafety.Matches(process, path, started) ||
                    !IsProcessCritical(process.SafeHandle, out bool critical) || critical) return "应用身份、权限或前台状态已变化，本次未执行任何结束操作；请刷新。";
            }
            catch { return "无法再次核验全部目标，未执行结束。"; }
        // Second pass: Kill(false) ends only that process. Descendants are ended as targets of
        // their own, and state can still change between passes, so each one is counted.
        int requested = 0, exited = 0, failed = 0;
        foreach ((Process process, _, _) in _targets)
            try
            {
                if (process.HasExited) { exited++; continue; }
                int foreground = ForegroundPid();
                if (foreground == 0 || foreground == process.Id) { failed++; continue; }
                process.Kill(false); requested++;
            } catch { failed++; }
        return $"已向 {requested} 个应用/子进程发送结束请求；{exited} 个已退出，{failed} 个未能结束。不会追杀新启动的进程，也不会阻止应用重新启动。";
    }

    /// <summary>
    /// Maps each PID in the snapshot to its parent PID; a repeated PID keeps its last entry.
    /// </summary>
    private static Dictionary<int, int> Parents()
    {
        using Snapshot snapshot = CreateToolhelp32Snapshot(0x00000002, 0);
        if (snapshot.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        var parents = new Dictionary<int, int>();
        var entry = new Entry { Size = (uint)Marshal.SizeOf<Entry>(), Exe = "" };
        if (!Process32First(snapshot, ref entry)) throw new Win32Exception(Marshal.GetLastWin32Error());
        do
        {
            parents[(int)entry.Pid] = (int)entry.Parent;
            // Size is set again before each Process32Next call, which reads that field.
            entry.Size = (uint)Marshal.SizeOf<Entry>();
        } while (Process32Next(snapshot, ref entry));
        return parents;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool IsProcessCritical(SafeProcessHandle handle, out bool critical);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint handle, out uint pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern Snapshot CreateToolhelp32Snapshot(uint flags, uint pid);
    [DllImport("kernel32.dll", EntryPoint = "Process32FirstW", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool Process32First(Snapshot handle, ref Entry entry);
    [DllImport("kernel32.dll", EntryPoint = "Process32NextW", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool Process32Next(Snapshot handle, ref Entry entry);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);

    private void Release() { foreach ((Process process, _, _) in _targets) process.Dispose(); _targets.Clear(); }
    public void Dispose() => Release();
    /// <summary>
    /// Gives the PID that owns the current foreground window.
    /// </summary>
    private static int ForegroundPid() { GetWindowThreadProcessId(GetForegroundWindow(), out uint pid); return (int)pid; }

    /// <summary>
    /// Closes the snapshot handle with CloseHandle when disposed.
    /// </summary>
    private sealed class Snapshot() : SafeHandleZeroOrMinusOneIsInvalid(true)
    {
        protected override bool ReleaseHandle() => CloseHandle(handle);
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Entry
    {
        /// <summary>
        /// The field order and the 260-character name match the native process entry layout that
        /// Process32FirstW and Process32NextW fill in.
        /// </summary>
        public uint Size, Usage, Pid; public nuint Heap; public uint Module, Threads, Parent; public int Priority; public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Exe;
    }
}
