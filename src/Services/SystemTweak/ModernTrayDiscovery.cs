/*
 * Finds notification-area icons on Windows 11 by combining three sources. Per-user
 * NotifyIconSettings registry records supply each app's executable path, tooltip, promoted flag
 * and icon snapshot. Running processes in the caller's session decide which records are active. UI
 * Automation reads of the taskbar and overflow popups supply button names that confirm presence
 * and visible-versus-overflow placement. Collect drives this flow: it loads registrations, matches
 * processes first by name and then by normalized path, reads shell icons through one shared
 * background task with a timeout, merges a cached overflow list, and appends at most one
 * TrayIconInfo per executable. SyncOverflowIconsAsync refreshes that cache under the same lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Media;
using Microsoft.Win32;
using SydaFen.Services.Win32;

namespace SydaFen.Services.SystemTweak;

/// <summary>
/// Windows 11 托盘发现：注册记录决定身份；实时进程决定是否激活；辅助功能只做图标补充。
/// </summary>
internal static class ModernTrayDiscovery
{
    /// <summary>
    /// Keyed case-insensitively by process name. The first alias is the name
    /// PickFriendlyDisplayName returns, and every alias becomes an extra candidate label in
    /// MatchShellIcon.
    /// </summary>
    private static readonly Dictionary<string, string[]> FriendlyAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Weixin"] = ["微信", "Weixin", "WeChat"],
        ["WeChat"] = ["微信", "WeChat"],
        ["MSPCManager"] = ["微软电脑管家", "Microsoft PC Manager", "MSPCManager"],
        ["ms-teams"] = ["Microsoft Teams", "Teams", "ms-teams"],
        ["O+Connect"] = ["OPPO 互联", "O+Connect", "O+互联"],
        ["SecurityHealthSystray"] = ["Windows 安全中心", "Windows Security", "SecurityHealthSystray"],
        ["LenovoTray"] = ["联想电脑管家", "Lenovo PC Manager", "LenovoTray"],
        ["DesktopAssistant"] = ["联想桌面助手", "如意", "DesktopAssistant"],
        ["wpscloudsvr"] = ["WPS Office", "WPS 云文档", "WPS"],
        ["DingTalk"] = ["钉钉", "DingTalk"],
        ["Spotify"] = ["Spotify"],
        ["Notion"] = ["Notion"],
        ["Snipaste"] = ["Snipaste"],
        ["OneDrive"] = ["OneDrive", "Microsoft OneDrive"],
        ["Doubao"] = ["豆包", "Doubao"],
        ["clash-verge"] = ["Clash Verge"],
        ["v2rayN"] = ["v2rayN"],
    };

    /// <summary>
    /// Compared against the file name without extension; Collect drops any registration whose
    /// executable is in this set before it looks at processes.
    /// </summary>
    private static readonly HashSet<string> ExcludedShellExecutables = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer", "ShellExperienceHost", "StartMenuExperienceHost", "SearchHost", "TextInputHost", "MomiDesk", "SydaFen", "WeChatAppEx"
    };

    /// <summary>Taskbar 自带按钮（开始、搜索、小组件等）— UIA 时需排除</summary>
    private static readonly HashSet<string> TaskbarBuiltInIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "StartButton", "SearchButton", "TaskViewButton", "WidgetsButton",
        "ShowDesktopButton", "NotificationCenterButton", "ControlCenterButton",
        "SystemTrayClock", "ClockButton"
    };
    /// <summary>
    /// Id is the NotifyIconSettings subkey name, Path is already normalized, and Promoted is true
    /// only when IsPromoted was read as the integer 1.
    /// </summary>
    internal sealed record Registration(
        string Id, string Path, string Tooltip, bool Promoted, byte[]? IconSnapshot = null);

    /// <summary>
    /// Visible is true for buttons read from the taskbar roots and false for buttons read from the
    /// overflow popups.
    /// </summary>
    internal sealed record ShellIcon(string Name, bool Visible);

    /// <summary>
    /// OverflowTray API 读到的隐藏图标缓存（窗口关闭后 UIA 树会重建，只能缓存上次结果）。
    /// 仅在 UIA 读到溢出区本体（非任务栏状态托盘内的）隐藏图标时更新。
    /// </summary>
    private static readonly object OverflowCacheGate = new();
    private static List<ShellIcon> _cachedOverflowIcons = [];
    /// <summary>
    /// Holds milliseconds from Environment.TickCount64; Collect reuses the cached list only while
    /// less than 5 minutes have passed.
    /// </summary>
    private static long _cachedOverflowTicks;

    /// <summary>
    /// Started is the process start time in UTC ticks, so the earliest process of an executable
    /// sorts first.
    /// </summary>
    internal sealed record LiveApp(int Pid, string Path, string Name, long Started);

    /// <summary>
    /// Returns a full path only for a fully qualified .exe path. Empty, relative or non-.exe input,
    /// and any exception, yield "", which every caller treats as "skip this entry".
    /// </summary>
    internal static string NormalizePath(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path)) return "";
            path = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
            // Strips the NT object prefix, so "\??\C:\x\a.exe" becomes "C:\x\a.exe".
            if (path.StartsWith("\\??\\", StringComparison.Ordinal)) path = path[4..];
            // A leading braced GUID is treated as a known-folder id, and the text after the
            // closing brace is appended to the folder that id resolves to.
            if (path.StartsWith('{') && path.IndexOf('}') is var end && end > 0 &&
                Guid.TryParse(path[..(end + 1)], out var folder))
            {
                // A nonzero HRESULT means the folder could not be resolved, so the whole path is
                // rejected rather than left relative.
                if (NativeMethodsTray.SHGetKnownFolderPath(ref folder, 0, IntPtr.Zero, out var raw) != 0)
                    return "";
                // The folder string is COM-allocated memory owned by the caller, so it is freed in
                // finally even if Combine throws.
                try { path = Path.Combine(Marshal.PtrToStringUni(raw) ?? "", path[(end + 1)..].TrimStart('\\', '/')); }
                finally { Marshal.FreeCoTaskMem(raw); }
            }
            return Path.IsPathFullyQualified(path) &&
                string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase)
                    ? Path.GetFullPath(path) : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Collapses whitespace runs into single spaces, so "  Foo \t Bar " becomes "Foo Bar". All
    /// tooltip and button-name comparisons go through this function, which makes them ignore
    /// spacing differences.
    /// </summary>
    private static string Label(string value)
        => string.Join(" ", value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Emits one entry per running process of each registration. An entry is confirmed only when
    /// exactly one shell icon has the tooltip's label, no other record with that label points at a
    /// different exe, and only one process runs from the path.
    /// </summary>
    internal static List<TrayIconInfo> Match(
        IEnumerable<Registration> registrations,
        IEnumerable<LiveApp> processes,
        IReadOnlyList<ShellIcon> shellIcons)
    {
        // Processes with a non-positive pid or an unusable path are dropped, and the rest are
        // grouped by normalized path.
        var appsByPath = processes.Where(p => p.Pid > 0 && NormalizePath(p.Path).Length > 0)
            .ToLookup(p => NormalizePath(p.Path), StringComparer.OrdinalIgnoreCase);
        // Records with the same path and the same whitespace-normalized tooltip collapse to the
        // first one.
        var records = registrations.Where(r => NormalizePath(r.Path).Length > 0)
            .GroupBy(r => NormalizePath(r.Path) + "|" + Label(r.Tooltip), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()).ToList();
        var results = new List<TrayIconInfo>();
        foreach (var record in records)
        {
            // Registrations with no running process produce nothing.
            var apps = appsByPath[NormalizePath(record.Path)].ToList();
            if (apps.Count == 0)
                continue;
            var matchingIcons = shellIcons
                .Where(i => Label(i.Name).Length > 0 &&
                    Label(i.Name).Equals(Label(record.Tooltip), StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The set includes the record itself, so sameIdentity turns false only when another
            // record with the same label belongs to a different executable.
            var same = records.Where(r => Label(r.Tooltip).Equals(Label(record.Tooltip), StringComparison.OrdinalIgnoreCase));
            var sameIdentity = same.Select(r => NormalizePath(r.Path)).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1;
            // Example: two processes of one exe give apps.Count 2, so both entries stay
            // unconfirmed and take placement from record.Promoted. An empty tooltip never matches
            // an icon, so it is never confirmed.
            var confirmed = matchingIcons.Count == 1 && sameIdentity && apps.Count == 1;
            foreach (var app in apps)
            {
                // The identity joins subkey id and pid, which keeps several processes of one
                // record distinct.
                results.Add(new TrayIconInfo
                {
                    Identity = "registry:" + record.Id + ":" + app.Pid,
                    Pid = app.Pid, ProcessName = app.Name, ExePath = app.Path,
                    ProcessStartedUtcTicks = app.Started,
                    Tooltip = record.Tooltip, Running = true, PresenceConfirmed = confirmed,
                    IsVisibleArea = confirmed ? matchingIcons[0].Visible : record.Promoted,
                    Source = confirmed ? "Windows 11 实时托盘" : "托盘注册记录 · 进程运行中，图标待确认"
                });
            }
        }
        return results;
    }

    /// <summary>
    /// Appends to sink without clearing it. Any failure outside the per-record and per-process
    /// catches stops the scan, adds one diagnostic line and keeps the entries already appended.
    /// </summary>
    internal static void Collect(List<TrayIconInfo> sink, List<string> diagnostics)
    {
        try
        {
            using var trayRoot = Registry.CurrentUser.OpenSubKey(@"Control Panel\NotifyIconSettings", false);
            // If the settings key is missing, nothing is added and no diagnostic is written.
            if (trayRoot == null) return;
            // Caps how many subkeys are read, so a bloated key cannot make the scan unbounded.
            const int MaxRegistrations = 4096;
            var registrations = new List<Registration>();
            foreach (var subKey in trayRoot.GetSubKeyNames().Take(MaxRegistrations))
            {
                try
                {
                    using var record = trayRoot.OpenSubKey(subKey, false);
                    if (record == null) continue;
                    var path = NormalizePath(record.GetValue("ExecutablePath") as string);
                    if (path.Length == 0) continue;
                    var name = Path.GetFileNameWithoutExtension(path);
                    if (ExcludedShellExecutables.Contains(name)) continue;
                    // 保存注册记录中的图标快照，供 exe 图标加载失败时回退。
                    var snapshot = record.GetValue("IconSnapshot") as byte[];
                    registrations.Add(new Registration(subKey, path,
                        record.GetValue("InitialTooltip") as string ?? "",
                        Equals(record.GetValue("IsPromoted"), 1), snapshot));
                }
                catch { /* one damaged registration must not hide the rest */ }
            }
            // Keeps one registration per path. Records with a non-blank tooltip come first, then
            // promoted ones, because OrderByDescending puts true before false.
            var registrationsByPath = registrations.GroupBy(r => r.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(r => !string.IsNullOrWhiteSpace(r.Tooltip))
                    .ThenByDescending(r => r.Promoted).First(), StringComparer.OrdinalIgnoreCase);
            // File names give a cheap prefilter, so MainModule, which can throw for protected
            // processes, is read only for candidate names.
            var knownNames = registrationsByPath.Keys.Select(Path.GetFileNameWithoutExtension)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var liveApps = new List<LiveApp>();
            using var currentProcess = Process.GetCurrentProcess();
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        // Processes in other sessions and with unregistered names are skipped
                        // before their module path is touched.
                        if (process.SessionId != currentProcess.SessionId || !knownNames.Contains(process.ProcessName)) continue;
                        var path = NormalizePath(process.MainModule?.FileName);
                        // The process must run from exactly a registered path; a same-named exe in
                        // another folder is ignored.
                        if (path.Length > 0 && registrationsByPath.ContainsKey(path))
                            liveApps.Add(new LiveApp(process.Id, path, process.ProcessName,
                                process.StartTime.ToUniversalTime().Ticks));
                    }
                    catch { /* admin/core processes require elevation; never add them to results */ }
                }
            }
            // This set of pids with visible user windows feeds HasVisibleWindow and the
            // unconfirmed source text.
            var visibleWindowOwners = TrayProcessSafety.VisibleUserWindowOwners();
            // 溢出窗口关闭后 UIA 读不到隐藏图标：
            //  - 本轮读到了隐藏项 → 缓存最新结果；
            //  - 本轮没有隐藏项 → 5 分钟内沿用缓存，避免计数回落。
            var visible = ReadShellIcons(diagnostics);
            List<ShellIcon> shellIcons;
            lock (OverflowCacheGate)
            {
                // The lock is shared with SyncOverflowIconsAsync. Example: hidden items cached 2
                // minutes ago are appended when this read has none; after 300,000 ms they are no
                // longer used.
                if (visible.Any(i => !i.Visible))
                {
                    // Only hidden items are cached; taskbar-visible items are always taken from
                    // the current read.
                    _cachedOverflowIcons = [.. visible.Where(i => !i.Visible)];
                    _cachedOverflowTicks = Environment.TickCount64;
                    shellIcons = visible;
                }
                else if (_cachedOverflowIcons.Count > 0 && Environment.TickCount64 - _cachedOverflowTicks < 5 * 60_000)
                    shellIcons = visible.Concat(_cachedOverflowIcons).ToList();
                else
                    shellIcons = visible;
            }
            // Each executable yields one entry. The earliest-started process (lowest pid on ties)
            // is the representative, and all pids go into AllPids.
            foreach (var group in liveApps.GroupBy(p => p.Path, StringComparer.OrdinalIgnoreCase))
            {
                var path = group.Key;
                if (!registrationsByPath.TryGetValue(path, out var record)) continue;
                var candidates = group.OrderBy(p => p.Started).ThenBy(p => p.Pid).ToList();
                var app = candidates[0];
                // Skips the executable if sink already holds a confirmed entry for the same
                // normalized path.
                var already = sink.Any(i => i.PresenceConfirmed && i.ExePath != null &&
                    string.Equals(NormalizePath(i.ExePath), path, StringComparison.OrdinalIgnoreCase));
                if (already) continue;
                // True when any process of the group owns a visible user window, not only the
                // representative.
                var running = candidates.Any(p => visibleWindowOwners.Contains(p.Pid));
                var (fileDesc, prodName, publisher) = TrayIconService.ReadExeMetadata(path);
                var friendlyName = PickFriendlyDisplayName(app.Name, record.Tooltip, fileDesc, prodName);
                var icon = MatchShellIcon(record, app.Name, friendlyName, fileDesc, prodName, shellIcons);
                var confirmed = icon != null;
                // Without a matched button, placement falls back to the registry promoted flag.
                var inTaskbar = confirmed ? icon!.Visible : record.Promoted;
                // 优先从 exe 取图标，失败时回退到注册记录中的图标快照
                ImageSource? icon24 = null;
                // Icon extraction errors are swallowed so the registry snapshot can be tried next;
                // Icon may still end up null.
                try { icon24 = IconService.GetIconSource(path, null); } catch { }
                if (icon24 == null)
                    icon24 = TrayIconService.DecodeSnapshotIcon(record.IconSnapshot);
                // The tooltip field prefers the live button name, then the registry tooltip, then
                // the friendly name, while DisplayName always gets the friendly name.
                var displayName = icon != null && !string.IsNullOrWhiteSpace(icon.Name) ? icon.Name
                    : (!string.IsNullOrWhiteSpace(record.Tooltip) ? record.Tooltip : friendlyName);
                // Confirmed entries report visible or overflow placement; unconfirmed ones say
                // whether any process has a visible window.
                var source = confirmed
                    ? (inTaskbar ? "实时托盘 · 可见区" : "实时托盘 · 溢出区")
                    : (!running
                        ? "后台托盘驻留中"
                        : "应用运行中 · 曾注册托盘");
                sink.Add(new TrayIconInfo
                {
                    Identity = "registry:" + record.Id + ":" + app.Pid,
                    Pid = app.Pid,
                    AllPids = candidates.Select(m => m.Pid).ToArray(),
                    ProcessName = app.Name,
                    DisplayName = friendlyName,
                    ExePath = path, ProcessStartedUtcTicks = app.Started,
                    Tooltip = displayName,
                    Publisher = publisher,
                    Icon = icon24,
                    Running = true, PresenceConfirmed = confirmed, IsVisibleArea = inTaskbar,
                    HasVisibleWindow = running, Source = source
                });
            }
        }
        catch (Exception ex) { diagnostics.Add("Windows 11 托盘扫描失败: " + ex.Message); }
    }

    /// <summary>
    /// Tries a known alias first, then a single-line tooltip of at most 26 characters, then a file
    /// description or product name of at most 32, then the process name. Example: a tooltip
    /// "App\nSyncing" contains a newline, so the file description is used if it is short enough.
    /// </summary>
    private static string PickFriendlyDisplayName(string procName, string? tooltip, string? fileDesc, string? prodName)
    {
        if (FriendlyAliases.TryGetValue(procName, out var aliases) && aliases.Length > 0)
            return aliases[0];
        if (!string.IsNullOrWhiteSpace(tooltip) && tooltip.Length <= 26 && !tooltip.Contains('\n')) return tooltip.Trim();
        if (!string.IsNullOrWhiteSpace(fileDesc) && fileDesc.Length <= 32) return fileDesc;
        if (!string.IsNullOrWhiteSpace(prodName) && prodName.Length <= 32) return prodName;
        return procName;
    }

    /// <summary>
    /// Builds ordered, de-duplicated labels from the tooltip, the names and the aliases. It first
    /// looks for an exact label match in candidate order, then for a case-insensitive substring
    /// match; for example, "OneDrive" matches "OneDrive - Personal".
    /// </summary>
    internal static ShellIcon? MatchShellIcon(
        Registration reg, string procName, string? displayName, string? fileDesc, string? prodName,
        IReadOnlyList<ShellIcon> shellIcons)
    {
        // With no shell icons the caller falls back to registry state.
        if (shellIcons.Count == 0) return null;
        var candidates = new List<string>();
        void add(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return;
            var label = Label(s);
            if (label.Length > 0 && !candidates.Contains(label, StringComparer.OrdinalIgnoreCase))
                candidates.Add(label);
        }
        add(reg.Tooltip);
        add(displayName);
        add(fileDesc);
        add(prodName);
        add(procName);
        if (FriendlyAliases.TryGetValue(procName, out var aliases))
            foreach (var a in aliases) add(a);

        // Candidate order decides the result: an exact tooltip match wins over an alias match,
        // even when the alias's button appears earlier in the list.
        foreach (var cand in candidates)
        {
            var exact = shellIcons.FirstOrDefault(i => Label(i.Name).Equals(cand, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
        }
        foreach (var cand in candidates)
        {
            // Single-character candidates are left out of substring matching, since they would
            // match almost any name.
            if (cand.Length < 2) continue;
            var fuzzy = shellIcons.FirstOrDefault(i =>
            {
                var name = Label(i.Name);
                return name.StartsWith(cand, StringComparison.OrdinalIgnoreCase)
                    || name.Contains(cand, StringComparison.OrdinalIgnoreCase);
            });
            if (fuzzy != null) return fuzzy;
        }
        return null;
    }

    private static readonly object AutomationGate = new();
    /// <summary>
    /// Shared by all callers, so at most one automation scan runs at a time.
    /// </summary>
    private static Task<(List<ShellIcon> icons, List<string> diagnostics)>? _automation;

    /// <summary>
    /// Reuses the scan task while it is unfinished and waits up to 1.5 seconds for it. A timed-out
    /// scan keeps running; a later call that finds it still running waits on it again, but once it
    /// completes the next call starts a fresh scan instead of reading the old result.
    /// </summary>
    private static List<ShellIcon> ReadShellIcons(List<string> diagnostics)
    {
        Task<(List<ShellIcon>, List<string>)> work;
        lock (AutomationGate)
        {
            if (_automation == null || _automation.IsCompleted)
                _automation = Task.Run(() => { var local = new List<string>(); return (ReadShellIconsCore(local), local); });
            work = _automation;
        }
        if (!work.Wait(1500))
        {
            diagnostics.Add("托盘辅助功能响应超时，已保留注册状态");
            return [];
        }
        // Diagnostics from the background run are copied into the caller's list only when the wait
        // succeeds.
        var result = work.GetAwaiter().GetResult();
        diagnostics.AddRange(result.Item2);
        return result.Item1;
    }

    /// <summary>
    /// 展开 Windows 11 溢出托盘并把按钮名写入缓存。
    /// 用户从溢出列表恢复后，注册表已更新但辅助功能树的展开子树在窗口关闭后可能过期；
    /// 适合在 UI 刷新时作为补充同步。
    /// </summary>
    internal static async Task<bool> SyncOverflowIconsAsync()
        => await Task.Run(() =>
        {
            try
            {
                // Without the taskbar window there is no chevron to invoke, so the sync reports
                // false.
                var taskbar = NativeMethodsTray.FindWindowEx(IntPtr.Zero, IntPtr.Zero, "Shell_TrayWnd", null);
                if (taskbar == IntPtr.Zero) return false;
                // Looks through at most 256 taskbar buttons for the chevron, matching an Overflow
                // or Chevron automation id or its Chinese or English name.
                var trayButtons = AutomationElement.FromHandle(taskbar).FindAll(TreeScope.Subtree,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button))
                    .Cast<AutomationElement>()
                    .Take(256);
                AutomationElement? chevron = null;
                foreach (var t in trayButtons)
                {
                    try
                    {
                        var id = t.Current.AutomationId ?? "";
                        var name = t.Current.Name ?? "";
                        if (id.Contains("Overflow", StringComparison.OrdinalIgnoreCase) ||
                            id.Contains("Chevron", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("显示隐藏的图标", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("Show hidden icons", StringComparison.OrdinalIgnoreCase))
                        { chevron = t; break; }
                    }
                    catch { }
                }
                if (chevron == null) return false;
                // The chevron must support InvokePattern, because opening and closing the popup
                // both go through Invoke.
                if (!chevron.TryGetCurrentPattern(InvokePattern.Pattern, out var pattern) || pattern is not InvokePattern ip)
                    return false;
                var xamlHwnd = NativeMethodsTray.FindWindowEx(IntPtr.Zero, IntPtr.Zero,
                    "TopLevelWindowForOverflowXamlIsland", null);
                // A popup that is already open is left open. Otherwise it is opened, given 220 ms
                // to build its tree, and closed again with a second Invoke after reading.
                var wasVisible = xamlHwnd != IntPtr.Zero && NativeMethodsTray.IsWindowVisible(xamlHwnd);
                if (!wasVisible)
                {
                    ip.Invoke();
                    Thread.Sleep(220);
                }
                var icons = ReadOverflowIcons();
                // Only a non-empty read replaces the cache, so an empty read keeps the previous
                // list and timestamp.
                if (icons.Count > 0)
                {
                    lock (OverflowCacheGate)
                    {
                        _cachedOverflowIcons = icons;
                        _cachedOverflowTicks = Environment.TickCount64;
                    }
                }
                if (!wasVisible)
                {
                    try { ip.Invoke(); }
                    catch { }
                }
                return icons.Count > 0;
            }
            catch { return false; }
        }).ConfigureAwait(false);

    /// <summary>
    /// Reads the XAML overflow island, preferring its content-bridge child, and the classic Win32
    /// overflow popup when it is visible. Every button read here is marked hidden and skips the
    /// taskbar filters.
    /// </summary>
    private static List<ShellIcon> ReadOverflowIcons()
    {
        var icons = new List<ShellIcon>();
        var xaml = NativeMethodsTray.FindWindowEx(IntPtr.Zero, IntPtr.Zero,
            "TopLevelWindowForOverflowXamlIsland", null);
        if (xaml != IntPtr.Zero)
        {
            var content = NativeMethodsTray.FindWindowEx(xaml, IntPtr.Zero,
                "Windows.UI.Composition.DesktopWindowContentBridge", null);
            CollectAutomationButtons(content != IntPtr.Zero ? content : xaml, false, true, icons);
        }
        var win32Popup = NativeMethodsTray.FindWindowEx(IntPtr.Zero, IntPtr.Zero,
            "NotifyIconOverflowWindow", null);
        if (win32Popup != IntPtr.Zero && NativeMethodsTray.IsWindowVisible(win32Popup))
            CollectAutomationButtons(win32Popup, false, true, icons);
        return icons;
    }

    /// <summary>
    /// Reads the taskbar and, when visible, its notify area as visible icons, then appends overflow
    /// icons. Errors are reported only through the background task's own diagnostics list.
    /// </summary>
    private static List<ShellIcon> ReadShellIconsCore(List<string> diagnostics)
    {
        var icons = new List<ShellIcon>();
        try
        {
            var taskbar = NativeMethodsTray.FindWindowEx(IntPtr.Zero, IntPtr.Zero, "Shell_TrayWnd", null);
            if (taskbar != IntPtr.Zero)
            {
                CollectAutomationButtons(taskbar, true, false, icons);
                var trayNotify = NativeMethodsTray.FindWindowEx(taskbar, IntPtr.Zero, "TrayNotifyWnd", null);
                if (trayNotify != IntPtr.Zero && NativeMethodsTray.IsWindowVisible(trayNotify))
                    CollectAutomationButtons(trayNotify, true, false, icons);
            }

            icons.AddRange(ReadOverflowIcons());
        }
        catch (Exception ex) { diagnostics.Add("托盘辅助功能读取失败: " + ex.Message); }
        return icons;
    }

    /// <summary>
    /// On non-overflow roots it keeps only named, on-screen buttons whose class or automation id
    /// mentions SystemTray or Notify. App task buttons, built-in taskbar buttons and the chevron
    /// are skipped. Overflow roots only need a non-blank name.
    /// </summary>
    private static void CollectAutomationButtons(nint hwnd, bool visible, bool isOverflowRoot, List<ShellIcon> sink)
    {
        if (hwnd == nint.Zero) return;
        try
        {
            var root = AutomationElement.FromHandle(hwnd);
            var controls = root.FindAll(TreeScope.Subtree,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button));
            const int MaxControls = 512;
            // At most 512 buttons are read per root.
            foreach (var child in controls.Cast<AutomationElement>().Take(MaxControls))
            {
                try
                {
                    // On-screen checks apply only to taskbar roots, since overflow buttons can be
                    // reported off-screen while the popup is closed.
                    if (!isOverflowRoot && child.Current.IsOffscreen) continue;
                    var name = child.Current.Name ?? "";
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    if (!isOverflowRoot)
                    {
                        var id = child.Current.AutomationId ?? "";
                        var className = child.Current.ClassName ?? "";
                        if (id.StartsWith("Appid:", StringComparison.OrdinalIgnoreCase) ||
                            className.Contains("TaskListButton", StringComparison.OrdinalIgnoreCase) ||
                            TaskbarBuiltInIds.Contains(id)) continue;
                        if (name.Contains("显示隐藏的图标", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("Show hidden icons", StringComparison.OrdinalIgnoreCase)) continue;
                        // 仅在状态托盘内的按钮视为托盘图标（Shell_TrayWnd/TrayNotifyWnd 子树内才到这里）
                        if (!(className.Contains("SystemTray", StringComparison.OrdinalIgnoreCase)
                            || className.Contains("Notify", StringComparison.OrdinalIgnoreCase)
                            || id.Contains("Notify", StringComparison.OrdinalIgnoreCase)
                            || id.Contains("SystemTray", StringComparison.OrdinalIgnoreCase)))
                            continue;
                    }
                    // ElementNotAvailableException skips only this button. Any other exception
                    // ends this root's enumeration in the outer catch, and the buttons already
                    // added are kept.
                    sink.Add(new ShellIcon(name, visible));
                }
                catch (ElementNotAvailableException) { }
            }
        }
        catch
        {
            // 枚举失败时忽略，继续注册表发现
        }
    }
}
