/*
 * Restricts popups per app in two ways. Windows notification banners are switched by writing an
 * Enabled DWORD under the app's HKCU Notifications\Settings key. Live desktop popups are handled
 * by a timer that polls visible windows and closes those owned by blocked executables. The guard
 * switch and the blocked executable paths are kept in a JSON file, loaded at construction and
 * again on Start, and saved before the in-memory copy is replaced. EnumerateApps merges running
 * processes, tray icon settings and notification registrations into one list. Shared state is
 * guarded by _gate, and Changed fires after settings change or a poll records activity.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Diagnostics;
using System.Windows.Threading;
using Microsoft.Win32;
using SydaFen.Services.Win32;

namespace SydaFen.Services.SystemTweak;

/// <summary>
/// 屏蔽桌面悬浮弹窗：
/// ① 系统 Toast / 通知中心：写 HKCU Notifications\Settings（每应用可独立开关，即时生效）
/// ② 实时弹窗拦截（Steam / WPS 类）：低频扫描可见小窗口，命中 blocklist 则关闭
/// </summary>
public sealed class PopupPermissionService : IDisposable
{
    /// <summary>
    /// Maps notification AppIds to process base names. ResolveExeFromNotificationId looks these
    /// names up in the name-to-exe table built from running processes and tray settings.
    /// </summary>
    private static readonly Dictionary<string, string> KnownAppIdExes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["notion.id"] = "Notion",
        ["ali.dingtalk.release"] = "DingTalk",
        ["QQ"] = "QQ",
        ["ByteDance.TraeCN"] = "Trae CN",
        ["ByteDance.TraeSoloCN"] = "TRAE SOLO CN",
        ["com.oplus.devicespace"] = "O+Connect",
        ["WorkBuddy.WorkBuddy"] = "WorkBuddy",
        ["TryCortex.CortexWorkspace"] = "Cortex Workspace",
        ["Microsoft.SkyDrive.Desktop"] = "OneDrive",
        ["Microsoft.VisualStudioCode"] = "Code",
        ["Google.AntigravityIDE"] = "Antigravity IDE",
        ["electron.app.Antigravity"] = "Antigravity",
    };

    /// <summary>
    /// Display names for the same AppIds, used ahead of any executable metadata when naming a
    /// notification entry.
    /// </summary>
    private static readonly Dictionary<string, string> FriendlyAppIdNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["notion.id"] = "Notion",
        ["ali.dingtalk.release"] = "钉钉",
        ["QQ"] = "QQ",
        ["ByteDance.TraeCN"] = "Trae CN",
        ["ByteDance.TraeSoloCN"] = "TRAE SOLO CN",
        ["com.oplus.devicespace"] = "OPPO 互联",
        ["WorkBuddy.WorkBuddy"] = "WorkBuddy",
        ["TryCortex.CortexWorkspace"] = "Cortex Workspace",
        ["Microsoft.SkyDrive.Desktop"] = "OneDrive",
        ["Microsoft.VisualStudioCode"] = "Visual Studio Code",
        ["Google.AntigravityIDE"] = "Antigravity IDE",
        ["electron.app.Antigravity"] = "Antigravity",
    };

    /// <summary>系统自身组件窗口类名（桌面/任务栏等），不得当弹窗处理。</summary>
    private static readonly HashSet<string> IgnoredPopupWindowClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "#32768",           // 右键菜单
        "tooltips_class32",
        "IME",
        "MSCTFIME UI",
        "SysShadow",
        "TaskListThumbnailWnd",
        "Shell_TrayWnd",
        "NotifyIconOverflowWindow",
        "TopLevelWindowForOverflowXamlIsland",
        "Progman",
        "WorkerW",
    };

    /// <summary>
    /// Path of the JSON rules file; it is fixed at construction and used by both LoadRules and
    /// SaveRulesLocked.
    /// </summary>
    private readonly string _file;
    /// <summary>
    /// Lock for every mutable field below except _busy. Callers in the UI and on the poll thread
    /// both take it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Non-null only while polling is active. Start creates it and Dispose clears it, so a second
    /// Start call does nothing.
    /// </summary>
    private DispatcherTimer? _timer;
    /// <summary>
    /// Only read and written in OnTick on the dispatcher thread, so a slow poll makes later ticks
    /// skip instead of overlapping.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Volatile so OnTick can read it without taking the lock.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Defaults to on when no rules file exists or loading fails.
    /// </summary>
    private bool _guardEnabled = true;
    /// <summary>
    /// Replaced as a whole by SetPopupBlocked instead of being edited in place, so a failed save
    /// leaves the old set untouched.
    /// </summary>
    private HashSet<string> _blockedPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-executable count of popups actually closed, keyed by the same normalized path as
    /// _blockedPaths.
    /// </summary>
    private readonly Dictionary<string, int> _blockedCounts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-executable count of recorded popup sightings, blocked or not. A sighting is counted at
    /// most once per 25 seconds per window and title, plus once every time it is blocked.
    /// </summary>
    private readonly Dictionary<string, int> _observedCounts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Newest first and capped at 60 entries by PollPopupWindows.
    /// </summary>
    private readonly List<PopupActivityEntry> _recentPopups = new();
    /// <summary>
    /// Maps a window handle and title to the TickCount64 of the last time it was recorded. A window
    /// that changes its title counts as a new sighting.
    /// </summary>
    private readonly Dictionary<(IntPtr Hwnd, string Title), long> _dedupeObserved = new();

    public string LastStatus { get; private set; } = "弹窗守护已就绪；可按应用管理通知横幅与桌面悬浮弹窗";
    /// <summary>
    /// Incremented for each window closed by the poll.
    /// </summary>
    public int TodayBlockedCount { get; private set; }

    /// <summary>
    /// Raised outside the lock. Setters raise it on the caller's thread; PollPopupWindows raises it
    /// on a thread-pool thread.
    /// </summary>
    public event Action? Changed;

    public PopupPermissionService()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FenriNor", "popup-permissions.json"))
    {
    }

    internal PopupPermissionService(string file)
    {
        // LoadRules runs here without the lock because the instance is not yet visible to other
        // threads.
        _file = file;
        LoadRules();
    }

    /// <summary>
    /// The getter takes the lock because the poll thread and the setters write this field under
    /// _gate.
    /// </summary>
    public bool GuardEnabled { get { lock (_gate) return _guardEnabled; } }

    public IReadOnlyList<string> BlockedPaths
    {
        // Returns a sorted copy, so callers can enumerate it while rules change.
        get { lock (_gate) return _blockedPaths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray(); }
    }

    public bool IsPopupBlocked(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // The path is normalized the same way as stored entries, so different spellings of one
        // path match; a path that normalizes to empty is never blocked.
        string n = ModernTrayDiscovery.NormalizePath(path);
        lock (_gate) return n.Length > 0 && _blockedPaths.Contains(n);
    }

    public IReadOnlyList<PopupActivityEntry> GetRecentPopups()
    {
        // Returns a copy, newest first, because the poll inserts at index 0.
        lock (_gate) return _recentPopups.ToList();
    }

    public void Start()
    {
        lock (_gate)
        {
            // Start does nothing after Dispose or when the timer already runs.
            if (_disposed || _timer != null) return;
            // Reloads rules so edits to the file made since construction take effect.
            LoadRules();
            // The DispatcherTimer ticks on the dispatcher of the thread that calls Start.
            // Background priority keeps the ticks behind input and rendering work.
            _timer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(1400)
            };
            _timer.Tick += OnTick;
            _timer.Start();
        }
    }

    private void LoadRules()
    {
        try
        {
            // With no file the current defaults stay: guard on and nothing blocked.
            if (!File.Exists(_file)) return;
            var r = JsonSerializer.Deserialize<PersistedRules>(File.ReadAllText(_file));
            if (r == null) return;
            _guardEnabled = r.GuardEnabled;
            // Stored paths are normalized again and filtered through CanManagePath, so an entry
            // that fails that check is dropped on load instead of being enforced.
            _blockedPaths = (r.BlockedPaths ?? new())
                .Select(ModernTrayDiscovery.NormalizePath)
                .Where(p => p.Length > 0 && TrayProcessSafety.CanManagePath(p, Path.GetFileNameWithoutExtension(p)))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // The earlier values of _guardEnabled and _blockedPaths stay in force when reading or
            // parsing fails.
            LastStatus = "弹窗规则读取失败，已回退默认放行: " + ex.Message;
        }
    }

    /// <summary>写盘原子化：先写临时文件再替换，避免崩溃留下半截 JSON。须在 _gate 内调用以保证与内存状态一致。</summary>
    private bool SaveRulesLocked(bool guardEnabled, HashSet<string> paths, out string error)
    {
        // Cleared on entry so a successful save reports an empty error.
        error = "";
        try
        {
            // Creates the folder on first save. GetDirectoryName is non-null here because _file
            // always contains a folder.
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var payload = new PersistedRules
            {
                GuardEnabled = guardEnabled,
                BlockedPaths = paths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList(),
            };
            // Writing to a sibling .tmp file and then moving it over the target means a crash
            // mid-write never leaves a truncated rules file at _file.
            string tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, _file, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            error = "规则保存失败: " + ex.Message;
            return false;
        }
    }

    public bool SetGuardEnabled(bool enabled, out string error)
    {
        lock (_gate)
        {
            // After Dispose no change is accepted, so nothing is written to disk once the service
            // stops.
            if (_disposed)
            {
                error = "弹窗守护已停止";
                return false;
            }
            // Saves first and changes memory only if the save succeeds, so disk and memory never
            // disagree.
            if (!SaveRulesLocked(enabled, _blockedPaths, out error)) return false;
            _guardEnabled = enabled;
            LastStatus = enabled
                ? "实时弹窗拦截守护已开启"
                : "实时弹窗拦截守护已暂停（系统通知开关仍即时生效）";
        }
        // Raised after the lock is released, so handlers can call back into the service without
        // blocking on _gate.
        Changed?.Invoke();
        return true;
    }

    public bool SetPopupBlocked(string path, bool blocked, out string error)
    {
        // Normalized up front so the stored key matches the lookups made in IsPopupBlocked and
        // PollPopupWindows.
        path = ModernTrayDiscovery.NormalizePath(path);
        error = "";
        // CanManagePath is checked only when blocking, so an existing entry can always be
        // unblocked.
        if (path.Length == 0 || (blocked && !TrayProcessSafety.CanManagePath(path, Path.GetFileNameWithoutExtension(path))))
        {
            error = "不允许拦截系统组件、安全软件或本程序自身弹窗";
            return false;
        }
        lock (_gate)
        {
            if (_disposed)
            {
                error = "弹窗守护已停止";
                return false;
            }
            // Works on a copy: if the save fails, _blockedPaths keeps its old contents.
            var next = new HashSet<string>(_blockedPaths, StringComparer.OrdinalIgnoreCase);
            if (blocked) next.Add(path); else next.Remove(path);
            if (!SaveRulesLocked(_guardEnabled, next, out error)) return false;
            _blockedPaths = next;
            LastStatus = blocked
                ? $"已禁止 {Path.GetFileNameWithoutExtension(path)} 桌面悬浮弹窗"
                : $"已允许 {Path.GetFileNameWithoutExtension(path)} 桌面悬浮弹窗";
        }
        Changed?.Invoke();
        return true;
    }

    public bool SetNotificationEnabled(PopupPermissionApp app, bool enabled, out string error)
    {
        error = "";
        // Apps without an AppId come only from the process or blocked-path lists in EnumerateApps,
        // and they have no registry key to toggle.
        if (string.IsNullOrWhiteSpace(app.NotificationAppId))
        {
            error = "该应用暂未在 Windows 通知中心注册";
            return false;
        }

        try
        {
            string path = @"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings\" + app.NotificationAppId;
            // CreateSubKey opens the key if it exists and creates it otherwise, so an app can be
            // muted before Windows has written its own settings.
            using var key = Registry.CurrentUser.CreateSubKey(path, writable: true);
            if (key == null)
            {
                error = "无法写入 Windows 通知配置";
                return false;
            }
            // 1 allows and 0 blocks. EnumerateApps treats a missing or non-integer value as
            // allowed.
            key.SetValue("Enabled", enabled ? 1 : 0, RegistryValueKind.DWord);
            // Updates the caller's object directly so a bound UI shows the new state without a
            // refresh. No rules-file write happens here.
            app.NotificationEnabled = enabled;
            LastStatus = enabled
                ? $"已允许 {app.DisplayName} 发送 Windows 系统通知弹窗"
                : $"已屏蔽 {app.DisplayName} 的 Windows 系统通知弹窗";
            Changed?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            error = "通知权限写入失败: " + ex.Message;
            return false;
        }
    }

    public IReadOnlyList<PopupPermissionApp> EnumerateApps()
    {
        // Keyed by exe path or by "notif:" plus the AppId, so one executable yields a single entry
        // even if it has several sources.
        var map = new Dictionary<string, PopupPermissionApp>(StringComparer.OrdinalIgnoreCase);
        var procMap = new Dictionary<string, (int Pid, string Proc, string Exe)>(StringComparer.OrdinalIgnoreCase);
        using (var self = Process.GetCurrentProcess())
            foreach (var p in Process.GetProcesses())
            {
                using (p)
                {
                    try
                    {
                        // Ids at or below 4 and processes in other sessions are skipped. Reading
                        // MainModule can throw for protected processes, and the empty catch skips
                        // those.
                        if (p.Id <= 4 || p.SessionId != self.SessionId) continue;
                        string exe = ModernTrayDiscovery.NormalizePath(p.MainModule?.FileName);
                        if (exe.Length == 0 || !TrayProcessSafety.CanManagePath(exe, p.ProcessName))
                            continue;
                        // TryAdd keeps the first process seen for each executable, so several
                        // instances of one program give one entry.
                        procMap.TryAdd(exe, (p.Id, p.ProcessName, exe));
                    }
                    catch { }
                }
            }

        // Maps each NotifyIconSettings subkey name to its ExecutablePath, at most 2048 subkeys.
        // ResolveExeFromNotificationId uses it to match NotifyIconGeneratedAumid_ AppIds.
        var notifyMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using (RegistryKey? nk = Registry.CurrentUser.OpenSubKey(@"Control Panel\NotifyIconSettings", false))
                if (nk != null)
                    foreach (string hash in nk.GetSubKeyNames().Take(2048))
                        try
                        {
                            using RegistryKey? sk = nk.OpenSubKey(hash, false);
                            string exe = ModernTrayDiscovery.NormalizePath(sk?.GetValue("ExecutablePath") as string);
                            if (exe.Length > 0) notifyMap[hash] = exe;
                        }
                        catch { }
        }
        catch { }

        // Maps base names to exe paths. Running processes are added first, so with TryAdd they win
        // over tray settings that share the same name.
        var knownNameToExe = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in procMap) knownNameToExe.TryAdd(kv.Value.Proc, kv.Key);
        foreach (var kv in notifyMap)
        {
            string baseName = Path.GetFileNameWithoutExtension(kv.Value);
            knownNameToExe.TryAdd(baseName, kv.Value);
        }

        try
        {
            using RegistryKey? root = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings", writable: false);
            if (root != null)
            {
                // At most 1024 notification registrations are read. An AppId that throws while
                // being read is skipped on its own.
                foreach (string appId in root.GetSubKeyNames().Take(1024))
                {
                    if (IsIgnoredSystemNotificationId(appId)) continue;
                    try
                    {
                        using RegistryKey? sk = root.OpenSubKey(appId, false);
                        if (sk == null) continue;
                        // Only an integer 0 counts as disabled. A missing value or a value of
                        // another type reads as enabled.
                        bool enabled = sk.GetValue("Enabled") is not int v || v != 0;
                        string? exe = ResolveExeFromNotificationId(appId, notifyMap, knownNameToExe);
                        // A resolved exe that CanManagePath rejects is left out entirely. An AppId
                        // with no resolved exe is kept under its "notif:" key.
                        if (exe != null && !TrayProcessSafety.CanManagePath(exe, Path.GetFileNameWithoutExtension(exe)))
                            continue;
                        ImageSource? icon = null;
                        if (exe != null)
                            try { icon = IconService.GetIconSource(exe); } catch { }
                        // AppIds containing '!' look like packaged-app ids, so the icon is then
                        // fetched from the shell AppsFolder entry.
                        if (icon == null && appId.Contains('!'))
                            try { icon = IconService.GetIconForAumid($@"shell:AppsFolder\{appId}"); } catch { }

                        var (fileDesc, prodName, publisher) = TrayIconService.ReadExeMetadata(exe);
                        string name = ResolveNotificationDisplayName(appId, exe, fileDesc, prodName);
                        // Because this runs before the process loop, a running program that is
                        // also a notification source keeps this entry with its AppId.
                        string key = exe ?? "notif:" + appId;
                        bool running = exe != null && procMap.ContainsKey(exe);

                        map[key] = new PopupPermissionApp
                        {
                            Key = key,
                            DisplayName = name,
                            ExePath = exe,
                            NotificationAppId = appId,
                            Publisher = publisher,
                            Icon = icon,
                            IsRunning = running,
                            NotificationEnabled = enabled,
                            PopupBlocked = exe != null && IsPopupBlocked(exe),
                            BlockedCount = GetCount(_blockedCounts, exe),
                            RecentPopupCount = GetCount(_observedCounts, exe),
                        };
                    }
                    catch { }
                }
            }
        }
        catch { }

        // Adds running manageable processes that have no notification registration.
        // NotificationEnabled is null, so no notification toggle applies.
        foreach (var kv in procMap)
        {
            if (map.ContainsKey(kv.Key)) continue;
            var (fileDesc, prodName, publisher) = TrayIconService.ReadExeMetadata(kv.Key);
            // Uses the file description or product name only if it is 32 characters or shorter;
            // otherwise the process name is used.
            string name = !string.IsNullOrWhiteSpace(fileDesc) && fileDesc.Length <= 32 ? fileDesc
                : !string.IsNullOrWhiteSpace(prodName) && prodName.Length <= 32 ? prodName : kv.Value.Proc;
            ImageSource? icon = null;
            try { icon = IconService.GetIconSource(kv.Key); } catch { }
            map[kv.Key] = new PopupPermissionApp
            {
                Key = kv.Key,
                DisplayName = name,
                ExePath = kv.Key,
                Publisher = publisher,
                Icon = icon,
                IsRunning = true,
                NotificationEnabled = null,
                PopupBlocked = IsPopupBlocked(kv.Key),
                BlockedCount = GetCount(_blockedCounts, kv.Key),
                RecentPopupCount = GetCount(_observedCounts, kv.Key),
            };
        }

        // Adds blocked executables that are neither running nor registered for notifications, so a
        // rule stays visible and can be removed.
        foreach (string exe in BlockedPaths)
        {
            if (map.ContainsKey(exe)) continue;
            var (fileDesc, prodName, publisher) = TrayIconService.ReadExeMetadata(exe);
            string name = Path.GetFileNameWithoutExtension(exe);
            name = !string.IsNullOrWhiteSpace(fileDesc) && fileDesc.Length <= 32 ? fileDesc
                : !string.IsNullOrWhiteSpace(prodName) && prodName.Length <= 32 ? prodName : name;
            ImageSource? icon = null;
            try { icon = IconService.GetIconSource(exe); } catch { }
            map[exe] = new PopupPermissionApp
            {
                Key = exe,
                DisplayName = name,
                ExePath = exe,
                Publisher = publisher,
                Icon = icon,
                IsRunning = false,
                NotificationEnabled = null,
                PopupBlocked = true,
                BlockedCount = GetCount(_blockedCounts, exe),
                RecentPopupCount = GetCount(_observedCounts, exe),
            };
        }

        // Sort order: restricted apps first (popup blocked or notifications off), then apps with
        // recorded popups, then running ones, then those with an icon, then by name.
        return map.Values
            .OrderByDescending(a => a.PopupBlocked || a.NotificationEnabled == false)
            .ThenByDescending(a => a.RecentPopupCount > 0)
            .ThenByDescending(a => a.IsRunning)
            .ThenByDescending(a => a.Icon != null)
            .ThenBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns 0 for a null path, which is the case for notification entries with no resolved exe.
    /// </summary>
    private int GetCount(Dictionary<string, int> map, string? exePath)
    {
        if (string.IsNullOrEmpty(exePath)) return 0;
        lock (_gate)
            return map.TryGetValue(exePath, out int c) ? c : 0;
    }

    private static bool IsIgnoredSystemNotificationId(string appId) =>
        appId.StartsWith("Windows.SystemToast.", StringComparison.OrdinalIgnoreCase)
        || appId.StartsWith("Windows.ActionCenter.", StringComparison.OrdinalIgnoreCase)
        || appId.StartsWith("windows.immersivecontrolpanel", StringComparison.OrdinalIgnoreCase)
        || appId.Contains("FenriNor", StringComparison.OrdinalIgnoreCase)
        || appId.Contains("SydaFen", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tries three ways to find an exe, in this order. First, a tray-generated AppId is looked up
    /// by its hash in the tray settings. Second, a known AppId is mapped to a process name. Third,
    /// for packaged ids, the package name is matched against known paths. Returns null when all
    /// three fail.
    /// </summary>
    private static string? ResolveExeFromNotificationId(
        string appId,
        Dictionary<string, string> notifyHashToExe,
        Dictionary<string, string> knownNameToExe)
    {
        if (appId.StartsWith("NotifyIconGeneratedAumid_", StringComparison.OrdinalIgnoreCase))
        {
            // For example, "NotifyIconGeneratedAumid_12345" gives the key "12345" for the
            // NotifyIconSettings lookup.
            string hash = appId["NotifyIconGeneratedAumid_".Length..];
            if (notifyHashToExe.TryGetValue(hash, out string? exe)) return exe;
        }

        if (KnownAppIdExes.TryGetValue(appId, out string? exeName) && knownNameToExe.TryGetValue(exeName, out string? mapped))
            return mapped;

        int bang = appId.IndexOf('!');
        if (bang > 0)
        {
            // For example, "Foo.Bar_1a2b!App" gives pkg "Foo.Bar_1a2b" and shortPkg "Foo.Bar". A
            // path matches if it contains "\Foo.Bar_" or its base name is "Foo.Bar".
            string pkg = appId[..bang];
            string shortPkg = pkg.Split('_')[0];
            string? match = knownNameToExe.Values.FirstOrDefault(p =>
                p.Contains(@"\" + shortPkg + "_", StringComparison.OrdinalIgnoreCase)
                || Path.GetFileNameWithoutExtension(p).Equals(shortPkg, StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;
        }
        return null;
    }

    /// <summary>
    /// Tries, in order: a friendly name, then short metadata, then the exe base name, then a name
    /// taken from the AppId itself.
    /// </summary>
    private static string ResolveNotificationDisplayName(string appId, string? exePath, string? fileDesc, string? prodName)
    {
        if (FriendlyAppIdNames.TryGetValue(appId, out string? friendly)) return friendly;
        if (!string.IsNullOrWhiteSpace(fileDesc) && fileDesc.Length <= 32) return fileDesc!;
        if (!string.IsNullOrWhiteSpace(prodName) && prodName.Length <= 32) return prodName!;
        if (!string.IsNullOrEmpty(exePath)) return Path.GetFileNameWithoutExtension(exePath)!;
        int bang = appId.IndexOf('!');
        // With "Foo.Bar_1a2b!App" and no exe, the '!' cut gives "Foo.Bar_1a2b" and the '_' cut
        // gives "Foo.Bar". A tray-generated id gets a generic label instead.
        string name = bang > 0 ? appId[..bang] : appId;
        int us = name.IndexOf('_');
        if (us > 0) name = name[..us];
        if (name.StartsWith("NotifyIconGeneratedAumid", StringComparison.OrdinalIgnoreCase)) return "托盘通知应用";
        return name;
    }

    /// <summary>
    /// async void because it is an event handler. Exceptions are caught here so they are logged
    /// instead of reaching the dispatcher.
    /// </summary>
    private async void OnTick(object? sender, EventArgs e)
    {
        // Skips a tick while the previous poll is still running or after Dispose.
        if (_busy || _disposed) return;
        _busy = true;
        try
        {
            // The window scan runs on the thread pool. ConfigureAwait(true) resumes on the
            // dispatcher thread, so _busy is reset on the thread that set it.
            await Task.Run(PollPopupWindows).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            App.Log("弹窗监测轮询异常: " + ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Runs off the UI thread. It maps pids to manageable executables, takes one snapshot of the
    /// rules, then visits every top-level window. Each window passes through visibility, owner,
    /// class, size and style filters before it is recorded and, when its owner is blocked, closed.
    /// </summary>
    private void PollPopupWindows()
    {
        // Read once before the scan, so every window is compared against the same foreground
        // handle.
        IntPtr fgHwnd = NativeMethodsTray.GetForegroundWindow();
        var procMap = new Dictionary<int, (string Exe, string Proc, long StartTicks)>();
        using (var self = Process.GetCurrentProcess())
        {
            foreach (var p in Process.GetProcesses())
            {
                using (p)
                {
                    try
                    {
                        if (p.Id <= 4 || p.SessionId != self.SessionId) continue;
                        string exe = ModernTrayDiscovery.NormalizePath(p.MainModule?.FileName);
                        if (exe.Length == 0 || !TrayProcessSafety.CanManagePath(exe, p.ProcessName)) continue;
                        // Start time is kept in UTC ticks and passed to OpenVerified along with
                        // pid and path before any window is closed.
                        procMap[p.Id] = (exe, p.ProcessName, p.StartTime.ToUniversalTime().Ticks);
                    }
                    catch { }
                }
            }
            // With no manageable processes no window can match, so the scan is skipped.
            if (procMap.Count == 0) return;

            bool guardOn;
            HashSet<string> blockedSnapshot;
            // The rules are copied under the lock once per poll, so the callback does not lock for
            // every window and sees one consistent rule set.
            lock (_gate)
            {
                if (_disposed) return;
                guardOn = _guardEnabled;
                blockedSnapshot = new HashSet<string>(_blockedPaths, StringComparer.OrdinalIgnoreCase);
            }

            // The buffers are reused for every window and cleared before each call. Names longer
            // than their capacity are cut off.
            var classBuf = new StringBuilder(128);
            var titleBuf = new StringBuilder(256);
            long now = Environment.TickCount64;
            // WorkArea excludes the taskbar and is read once per poll for the corner test.
            var wa = SystemParameters.WorkArea;
            bool anyChange = false;

            // The callback returns true in every path, so enumeration always continues. The catch
            // drops any per-window failure.
            NativeMethodsTray.EnumWindows((hwnd, _) =>
            {
                try
                {
                    if (!NativeMethodsTray.IsWindowVisible(hwnd) || NativeMethodsTray.IsIconic(hwnd)) return true;
                    NativeMethodsTray.GetWindowThreadProcessId(hwnd, out uint pid);
                    if (!procMap.TryGetValue((int)pid, out var pinfo)) return true;

                    classBuf.Clear();
                    NativeMethodsTray.GetClassName(hwnd, classBuf, classBuf.Capacity);
                    string cls = classBuf.ToString();
                    if (IgnoredPopupWindowClasses.Contains(cls)) return true;

                    if (!NativeMethodsTray.GetWindowRect(hwnd, out var rect)) return true;
                    int w = rect.Width, h = rect.Height;
                    // Only windows from 120×60 up to 920×720 count as popups. For example, a
                    // 360×100 banner passes, while a 1280×800 main window and a 100×40 badge are
                    // skipped.
                    if (w < 120 || h < 60) return true;
                    if (w > 920 || h > 720) return true;

                    int style = NativeMethodsTray.GetWindowLong(hwnd, -16);   // GWL_STYLE
                    int exStyle = NativeMethodsTray.GetWindowLong(hwnd, NativeMethodsTray.GWL_EXSTYLE);
                    bool popup = (style & unchecked((int)0x80000000)) != 0;   // WS_POPUP
                    bool maximizeBox = (style & 0x00010000) != 0;             // WS_MAXIMIZEBOX
                    bool thickFrame = (style & 0x00040000) != 0;              // WS_THICKFRAME
                    bool hasCaption = (style & 0x00C00000) != 0;              // WS_CAPTION
                    bool toolWindow = (exStyle & NativeMethodsTray.WS_EX_TOOLWINDOW) != 0;
                    bool topmost = (exStyle & 0x00000008) != 0;               // WS_EX_TOPMOST
                    bool appWindow = (exStyle & 0x00040000) != 0;             // WS_EX_APPWINDOW

                    // These three tests skip windows that look like ordinary application windows:
                    // resizable and maximizable, or an app window that is not a popup, or a
                    // captioned app window. None of them may be topmost or a tool window.
                    if (maximizeBox && thickFrame && !topmost && !toolWindow) return true;
                    if (!popup && !toolWindow && !topmost && appWindow) return true;
                    if (!toolWindow && !topmost && hasCaption && appWindow) return true;

                    titleBuf.Clear();
                    NativeMethodsTray.GetWindowText(hwnd, titleBuf, titleBuf.Capacity);
                    string title = titleBuf.ToString().Trim();

                    // A blocked app's foreground window survives unless it is a tool window or has
                    // no caption. This keeps the captioned window the user is working in from
                    // being closed.
                    bool shouldBlock = guardOn && blockedSnapshot.Contains(pinfo.Exe)
                                       && (hwnd != fgHwnd || toolWindow || !hasCaption);

                    // For example, on a 1920×1040 work area: either right ≥ 1860 and bottom ≥ 960,
                    // or left ≥ 1460 and top ≥ 580.
                    bool atScreenCorner = (rect.Right >= wa.Width - 60 && rect.Bottom >= wa.Height - 80)
                                          || (rect.Left >= wa.Width - 460 && rect.Top >= wa.Height - 460);
                    string kind = atScreenCorner ? "右下角弹窗" : topmost ? "置顶浮窗" : toolWindow ? "工具悬浮窗" : "弹出窗口";

                    var runKey = (hwnd, title);
                    bool recentlySeen;
                    lock (_gate)
                    {
                        // A window counts as recently seen within 25 seconds of its stored time.
                        // The time is only stored when it is not recent, so a window that stays
                        // open is recorded again about every 25 seconds.
                        recentlySeen = _dedupeObserved.TryGetValue(runKey, out long t) && (now - t) < 25_000;
                        if (!recentlySeen) _dedupeObserved[runKey] = now;
                    }

                    bool blocked = false;
                    if (shouldBlock)
                    {
                        // The window is closed only if OpenVerified returns a handle for this pid,
                        // path and start time.
                        using var verified = TrayProcessSafety.OpenVerified((int)pid, pinfo.Exe, pinfo.StartTicks);
                        if (verified != null)
                        {
                            // PostMessage queues the close and returns without waiting. The window
                            // is usually still visible right after, so it is also hidden at once.
                            NativeMethodsTray.PostMessage(hwnd, 0x0010, IntPtr.Zero, IntPtr.Zero); // WM_CLOSE
                            if (NativeMethodsTray.IsWindowVisible(hwnd))
                                NativeMethodsTray.ShowWindow(hwnd, 0); // SW_HIDE
                            blocked = true;
                        }
                    }

                    // Blocked windows are recorded every time, even within the 25-second window,
                    // so each close adds to the counts.
                    if (!recentlySeen || blocked)
                    {
                        var (fileDesc, prodName, _) = TrayIconService.ReadExeMetadata(pinfo.Exe);
                        // Display names here allow up to 28 characters, shorter than the 32 used
                        // in EnumerateApps.
                        string name = !string.IsNullOrWhiteSpace(fileDesc) && fileDesc.Length <= 28 ? fileDesc! :
                            !string.IsNullOrWhiteSpace(prodName) && prodName.Length <= 28 ? prodName! : pinfo.Proc;
                        ImageSource? icon = null;
                        try { icon = IconService.GetIconSource(pinfo.Exe); } catch { }

                        lock (_gate)
                        {
                            _observedCounts[pinfo.Exe] = _observedCounts.GetValueOrDefault(pinfo.Exe) + 1;
                            if (blocked)
                            {
                                TodayBlockedCount++;
                                _blockedCounts[pinfo.Exe] = _blockedCounts.GetValueOrDefault(pinfo.Exe) + 1;
                                LastStatus = $"已自动拦截 {name} 的{kind}（{(title.Length > 0 ? title : $"{w}×{h}")}）";
                            }
                            _recentPopups.Insert(0, new PopupActivityEntry(
                                pinfo.Exe, name, pinfo.Exe, icon,
                                title.Length > 0 ? title : "(无标题悬浮窗)", $"{w} × {h}", kind,
                                DateTime.Now, blocked));
                            // Keeps only the 60 newest entries; older ones drop off the end.
                            if (_recentPopups.Count > 60) _recentPopups.RemoveRange(60, _recentPopups.Count - 60);
                            // Entries older than 120 seconds are pruned, but only when a sighting
                            // is recorded.
                            foreach (var stale in _dedupeObserved.Where(kv => now - kv.Value > 120_000).Select(kv => kv.Key).ToArray())
                                _dedupeObserved.Remove(stale);
                        }
                        anyChange = true;
                    }
                }
                catch { }
                return true;
            }, IntPtr.Zero);

            // Raised on this pool thread, not the dispatcher, so handlers that touch UI must
            // marshal back themselves.
            if (anyChange)
                Changed?.Invoke();
        }
    }

    /// <summary>
    /// Stops the timer and blocks later Start and setter calls. A poll already running stops at its
    /// own _disposed check under the lock, or finishes its current pass.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Tick -= OnTick;
                _timer = null;
            }
        }
    }

    private sealed class PersistedRules
    {
        /// <summary>
        /// Defaults to true so a file with no GuardEnabled field keeps the guard on. LoadRules
        /// handles a null BlockedPaths with an empty list.
        /// </summary>
        public bool GuardEnabled { get; set; } = true;
        public List<string> BlockedPaths { get; set; } = new();
    }
}
