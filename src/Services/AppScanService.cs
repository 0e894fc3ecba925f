/*
 * Builds the launcher's app list from shortcut folders: the Start Menu folders are walked
 * recursively, and the taskbar-pinned and desktop folders are read flat. Each shortcut is
 * resolved, classified, filtered and turned into a Candidate, and then collapsed so one entry per
 * program survives. ScanAsync runs the synchronous Scan on a pool thread, and Scan drives
 * ShortcutRoots and EnumerateShortcuts, hands all candidates to Reduce, can append packaged apps
 * from shell:AppsFolder, and sorts by name. Ties in every dedup pass go through Better, which
 * prefers lower source priority and then the shorter name. Shortcut targets come from
 * ShellLinkHelper, with a per-thread cached WScript.Shell as fallback, and the AppsFolder walk
 * runs on its own STA thread that is waited on for at most 15 seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SydaFen.Models;

namespace SydaFen.Services;

internal static class AppScanService
{
    /// <summary>
    /// Each pattern is a separate GetFiles call per directory; .appref-ms files are never resolved,
    /// and the file itself becomes the launch target.
    /// </summary>
    private static readonly string[] ShortcutPatterns = { "*.lnk", "*.appref-ms" };

    // 去重优先级：开始菜单 > 任务栏固定 > 桌面快捷方式（同一程序以最权威的入口名为准）
    private const int PrioStartMenu = 0;
    /// <summary>
    /// Only the ordering of these values matters: Better keeps the candidate with the smaller
    /// number.
    /// </summary>
    private const int PrioTaskbar = 1;
    private const int PrioDesktop = 2;

    /// <summary>扫描选项。</summary>
    internal sealed class ScanOptions
    {
        /// <summary>包含系统工具与开发者工具。</summary>
        public bool ShowSystemTools { get; init; }

        /// <summary>附加残余项：桌面快捷方式。</summary>
        public bool IncludeDesktopShortcuts { get; init; } = true;

        /// <summary>附加残余项：任务栏固定目录。</summary>
        public bool IncludeTaskbarPinned { get; init; } = true;

        /// <summary>剔除目标路径不存在的死链接。</summary>
        public bool HideBrokenShortcuts { get; init; } = true;

        /// <summary>附加“商店应用”（shell:AppsFolder 中带包标识的项）。</summary>
        public bool IncludeStoreApps { get; init; }

        /// <summary>
        /// Unlike the defaults, where ShowSystemTools and IncludeStoreApps are false, this turns on
        /// every source and category so an index sees everything the scanner can find.
        /// </summary>
        public static ScanOptions ForIndex() => new()
        {
            ShowSystemTools = true,
            HideBrokenShortcuts = true,
            IncludeDesktopShortcuts = true,
            IncludeTaskbarPinned = true,
            IncludeStoreApps = true   // 索引/搜索需要能搜到商店应用
        };
    }

    /// <summary>兼容旧调用。</summary>
    public static Task<List<AppItem>> ScanAsync(
        bool showSystemTools = false,
        IProgress<string> progress = null)
        => ScanAsync(new ScanOptions
        {
            ShowSystemTools = showSystemTools,
            IncludeStoreApps = showSystemTools  // 旧调用只传一个开关的语义保持
        }, progress);

    /// <summary>
    /// Progress is reported once, before any work, not per file; Task.Run puts the scan and its COM
    /// calls on a pool thread, so the [ThreadStatic] WScript.Shell cache belongs to that thread.
    /// </summary>
    public static async Task<List<AppItem>> ScanAsync(ScanOptions options, IProgress<string> progress = null)
    {
        progress?.Report("正在扫描应用…");
        return await Task.Run(() => Scan(options));
    }

    /// <summary>候选：来自某个扫描根目录下的一个快捷方式。</summary>
    internal sealed class Candidate
    {
        /// <summary>来源优先级（数值越小越优先）。</summary>
        public int Priority;
        public string Name = string.Empty;
        public string Target = string.Empty;
        public string Args = string.Empty;
        public string IconFallback = string.Empty;
        /// <summary>
        /// Source label shown to the user; it is copied unchanged to AppItem.Source.
        /// </summary>
        public string Source = string.Empty;
        /// <summary>.lnk 相对于扫描根目录的路径，保留目录分组结构。</summary>
        public string RelativePath = string.Empty;
        /// <summary>
        /// Lower-cased full path of an .exe target, or empty; Reduce uses it as its first dedup
        /// key, and empty keys skip that pass.
        /// </summary>
        public string CanonicalTarget = string.Empty;
    }

    private static List<AppItem> Scan(ScanOptions o)
    {
        var candidates = new List<Candidate>(512);
        // These counters feed only the summary log line at the end of Scan.
        int total = 0, broken = 0, filteredOut = 0;

        // 遍历各来源；目录枚举用显式栈，避免递归深度问题
        foreach (var (root, priority, sourceLabel, recurse) in ShortcutRoots(o))
        {
            // Any exception inside the body is caught per file, so one bad shortcut drops only
            // itself.
            foreach (var file in EnumerateShortcuts(root, recurse))
            {
                total++;
                try
                {
                    var fi = new FileInfo(file);
                    if (fi.Attributes.HasFlag(FileAttributes.Hidden)) continue;

                    var name = LaunchpadFilter.CleanDisplayName(Path.GetFileNameWithoutExtension(file));
                    // Shortcuts whose name cleans down to nothing are dropped without being
                    // counted as filtered.
                    if (name.Length == 0) continue;

                    string target, args;
                    if (file.EndsWith(".appref-ms", StringComparison.OrdinalIgnoreCase))
                    {
                        target = file;
                        args = string.Empty;
                    }
                    else
                    {
                        (target, args) = ResolveShortcut(file);
                        // When HideBrokenShortcuts is off, an unreachable shortcut is kept with
                        // the .lnk itself as target, so launching it opens the shortcut file.
                        if (!LaunchpadFilter.IsTargetReachable(target))
                        {
                            if (o.HideBrokenShortcuts) { broken++; continue; }
                            target = file;
                            args = string.Empty;
                        }
                        // This also covers a resolve that yields no target at all.
                        if (string.IsNullOrWhiteSpace(target)) { target = file; args = string.Empty; }
                    }

                    var kind = LaunchpadFilter.Classify(name, target, args);
                    // 位于系统工具目录、且目标不是常见用户应用的未分类项，归为系统工具。
                    if (kind == LaunchpadItemKind.NormalApp &&
                        LaunchpadFilter.IsInSystemToolsFolder(file) &&
                        !LaunchpadFilter.IsCommonUserApp(target))
                        kind = LaunchpadItemKind.SystemUtility;
                    // Classification happens before visibility, so the system-tools-folder
                    // override above can hide an item that would otherwise show by default.
                    var visible = o.ShowSystemTools
                        ? LaunchpadFilter.ShowWithSystemTools(kind)
                        : LaunchpadFilter.ShowByDefault(kind);
                    if (!visible) { filteredOut++; continue; }

                    // 保留开始菜单文件夹的目录分层
                    var rel = string.Empty;
                    // Only Start Menu entries get a relative path; the common and per-user Start
                    // Menus share layout, so "Programs\Foo\Foo.lnk" in both yields the same key
                    // and collapses in Reduce.
                    if (sourceLabel == "开始菜单")
                    {
                        try { rel = Path.GetRelativePath(root, file); } catch { }
                    }

                    // 目标指纹：只对 exe 目标生成
                    var keyTarget = string.Empty;
                    if (!string.IsNullOrWhiteSpace(target) && target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        // Quotes and spaces are stripped and the path normalised and lower-cased,
                        // so "C:\App\.\Foo.EXE" becomes "c:\app\foo.exe"; a GetFullPath failure
                        // leaves the key empty, sending the candidate to the later passes.
                        try { keyTarget = Path.GetFullPath(target.Trim().Trim('"')).ToLowerInvariant(); }
                        catch { keyTarget = string.Empty; }
                    }

                    candidates.Add(new Candidate
                    {
                        Name = name,
                        Target = target,
                        Args = args,
                        IconFallback = file,
                        Priority = priority,
                        Source = sourceLabel,
                        RelativePath = rel,
                        CanonicalTarget = keyTarget
                    });
                }
                catch { /* 单个快捷方式失败不影响整体 */ }
            }
        }

        var result = Reduce(candidates);
        // Store apps are added after Reduce, so they are not merged by its passes, only by the id
        // and name checks in AppendStoreApps.
        if (o.IncludeStoreApps) AppendStoreApps(result);

        // 按名称排序
        var list = result.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        App.Log($"启动台扫描: 快捷方式 {total} 个 → 有效 {candidates.Count} → 去重后 {list.Count} 项" +
                $"（死链 {broken}，按类别过滤 {filteredOut}{(o.IncludeStoreApps ? "，含商店应用" : string.Empty)}）");
        return list;
    }

    /// <summary>扫描根列表：开始菜单（递归）、任务栏固定与桌面（不递归）。</summary>
    private static IEnumerable<(string root, int priority, string label, bool recurse)> ShortcutRoots(ScanOptions o)
    {
        // GetFolderPath can return an empty string, which Dir rejects; seen stops two special
        // folders that resolve to the same path from being scanned twice.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // 1) 开始菜单：权威来源，递归
        foreach (var sm in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu)
        })
        {
            // Yield order sets candidate order, which decides full ties in Reduce, since Better
            // keeps the incumbent when priority and name length are equal.
            if (Dir(sm) && seen.Add(sm)) yield return (sm, PrioStartMenu, "开始菜单", true);
        }
        // 2) 任务栏固定：用户钉上去的，仍属强信号
        if (o.IncludeTaskbarPinned)
        {
            var pinned = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                      "Microsoft\\Internet Explorer\\Quick Launch\\User Pinned\\TaskBar");
            if (Dir(pinned) && seen.Add(pinned))
                yield return (pinned, PrioTaskbar, "任务栏固定", false);
        }
        // 3) 桌面快捷方式：不递归，调用方可关闭
        if (o.IncludeDesktopShortcuts)
        {
            foreach (var dt in new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
            })
            {
                if (Dir(dt) && seen.Add(dt))
                    yield return (dt, PrioDesktop, "桌面快捷方式", false);
            }
        }
    }

    /// <summary>
    /// 枚举目录下所有快捷方式（可选含子目录）。
    /// 目录中可能存在无权限的子树，Directory 异常会终止整个枚举，
    /// 这里用显式栈 + 每步 try，单个被拒绝的子树被跳过而不丢失其余内容。
    /// </summary>
    private static IEnumerable<string> EnumerateShortcuts(string root, bool recurse)
    {
        var stack = new Stack<string>();
        stack.Push(root);
        int guard = 0;
        // The guard caps the walk at 5000 popped directories; anything still on the stack after
        // that is skipped without notice.
        while (stack.Count > 0 && guard++ < 5000)
        {
            var dir = stack.Pop();
            var subDirs = Array.Empty<string>();
            if (recurse)
            {
                // A failed GetDirectories drops only the subtree; the files in dir itself are
                // still tried below.
                try { subDirs = Directory.GetDirectories(dir); } catch { /* 无权限/已删除：跳过该子树 */ }
            }
            foreach (var d in subDirs) stack.Push(d);

            foreach (var pattern in ShortcutPatterns)
            {
                string[] files;
                // Files are collected into an array first because a yield cannot sit inside a try
                // that has a catch.
                try { files = Directory.GetFiles(dir, pattern); } catch { continue; }
                foreach (var f in files) yield return f;
            }
        }
    }

    /// <summary>去重：同一可执行目标只保留一份（先按 Target，再按名字），优先级高的保留。</summary>
    internal static List<AppItem> Reduce(List<Candidate> candidates)
    {
        // 按目标指纹折叠：优先级高者优先，同优先级取名字较短者
        var byTarget = new Dictionary<string, Candidate>(StringComparer.OrdinalIgnoreCase);
        // Candidates without an .exe key are kept in full here and are only merged by the later
        // passes.
        var withoutTarget = new List<Candidate>();
        foreach (var c in candidates)
        {
            if (!string.IsNullOrWhiteSpace(c.CanonicalTarget))
            {
                if (!byTarget.TryGetValue(c.CanonicalTarget, out var ex) || Better(c, ex))
                    byTarget[c.CanonicalTarget] = c;
            }
            else withoutTarget.Add(c);
        }

        // 再按开始菜单中的相对路径折叠
        var semanticDir = new Dictionary<string, Candidate>(StringComparer.OrdinalIgnoreCase);
        var semanticLoose = new List<Candidate>();
        // The second pass merges Start Menu entries that share a relative path; entries without
        // one go straight through.
        foreach (var c in byTarget.Values.Concat(withoutTarget))
        {
            if (!string.IsNullOrWhiteSpace(c.RelativePath))
            {
                if (!semanticDir.TryGetValue(c.RelativePath, out var ex) || Better(c, ex))
                    semanticDir[c.RelativePath] = c;
            }
            else semanticLoose.Add(c);
        }
        var cleaned = semanticDir.Values.Concat(semanticLoose).ToList();

        // 兜底去重：没有指纹的项回退到 ID / 显示名折叠。
        var byId = new Dictionary<string, Candidate>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in cleaned)
        {
            // The third pass keys every survivor by LaunchpadFilter.StableId of target, arguments
            // and name.
            var id = LaunchpadFilter.StableId(c.Target, c.Args, c.Name);
            if (!byId.TryGetValue(id, out var ex) || Better(c, ex)) byId[id] = c;
        }

        var byName = new Dictionary<string, Candidate>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in byId.Values)
        {
            var key = LaunchpadFilter.NameKey(c.Name);
            // An empty NameKey falls back to the StableId, so nameless entries do not all land in
            // one bucket.
            key = string.IsNullOrEmpty(key) ? LaunchpadFilter.StableId(c.Target, c.Args, c.Name) : key;
            if (!byName.TryGetValue(key, out var ex) || Better(c, ex)) byName[key] = c;
        }

        // Dictionary order is not a sort; Scan orders the result by name afterwards.
        return byName.Values.Select(c => new AppItem
        {
            Name = c.Name,
            TargetPath = c.Target,
            Arguments = c.Args,
            IconFallbackPath = c.IconFallback,
            Source = c.Source,
            Keywords = BuildKeywords(c)
        }).ToList();
    }

    /// <summary>
    /// For example, priority 0 beats 2 regardless of name; at equal priority "Foo" (3 chars) beats
    /// "Foo Setup" (9); equal lengths return false, so the existing entry stays.
    /// </summary>
    private static bool Better(Candidate a, Candidate b)
    {
        if (a.Priority != b.Priority) return a.Priority < b.Priority;
        // 优先级相同时名字较短者优先
        return a.Name.Length < b.Name.Length;
    }

    /// <summary>从路径骨架取关键词，让搜索能按术语命中。</summary>
    private static string BuildKeywords(Candidate c)
    {
        // For a target "C:\Program Files\Foo\bar.exe" this yields "bar Foo"; for "C:\Foo\foo.exe"
        // the case-insensitive Distinct leaves just "foo"; a Path exception keeps whatever was
        // gathered.
        var parts = new List<string>(3);
        try
        {
            var fileBase = Path.GetFileNameWithoutExtension(c.Target);
            if (!string.IsNullOrWhiteSpace(fileBase)) parts.Add(fileBase);
            var dir = Path.GetDirectoryName(c.Target);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                var parent = Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar));
                if (!string.IsNullOrWhiteSpace(parent)) parts.Add(parent);
            }
        }
        catch { }
        return string.Join(' ', parts.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>把 shell:AppsFolder 里带包标识的项追加进结果。</summary>
    private static void AppendStoreApps(List<AppItem> apps)
    {
        try
        {
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Ids compare case-insensitively but name keys compare ordinally, so two name keys
            // differing only in case both pass.
            var seenNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (var a in apps)
            {
                seenIds.Add(LaunchpadFilter.StableId(a.TargetPath, a.Arguments, a.Name));
                seenNames.Add(LaunchpadFilter.NameKey(a.Name));
            }

            // The order of checks matters: an entry rejected by the name check has still added its
            // id to seenIds, so a later entry with the same id is skipped too.
            foreach (var (name, aumid) in EnumerateAppsFolder())
            {
                var id = LaunchpadFilter.StableId(aumid, string.Empty, name);
                var key = LaunchpadFilter.NameKey(name);
                if (!LaunchpadFilter.IsAppsFolderEntryAllowed(aumid, name)) continue;
                if (!seenIds.Add(id)) continue;
                if (!seenNames.Add(key)) continue;

                apps.Add(new AppItem
                {
                    Name = name,
                    TargetPath = $"shell:AppsFolder\\{aumid}",
                    Source = "商店应用"
                });
            }
        }
        catch { /* AppsFolder 不可用时跳过，普通应用不受影响 */ }
    }

    /// <summary>遍历 AppsFolder，返回 (显示名, AUMID) 列表。不持有任何 Shell 对象的长引用。</summary>
    private static List<(string name, string aumid)> EnumerateAppsFolder()
    {
        // result and error are written by the worker thread and read here after Join.
        var result = new List<(string, string)>();
        Exception error = null;
        var t = new System.Threading.Thread(() =>
        {
            try
            {
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
                dynamic folder = shell.Namespace("shell:AppsFolder");
                if (folder == null)
                {
                    error = new InvalidOperationException("Namespace(AppsFolder) 返回 null");
                    return;
                }
                foreach (var item in folder.Items())
                {
                    try
                    {
                        var path = (string)(item.Path ?? string.Empty);
                        // Packaged app ids have the form PackageFamilyName!AppId; paths without
                        // '!' are plain folders or shortcuts.
                        if (!path.Contains('!')) continue; // 非打包应用（文件夹/快捷方式）
                        string name = item.Name as string ?? string.Empty;
                        // Empty names and names starting with '@' are skipped.
                        if (name.Length == 0 || name.StartsWith('@')) continue;
                        result.Add((name, path));
                    }
                    catch { }
                }
            }
            catch (Exception ex) { error = ex; }
        });
        // The Shell.Application COM object is used from a thread set to a single-threaded
        // apartment.
        t.SetApartmentState(System.Threading.ApartmentState.STA);
        t.Start();
        // Join waits at most 15 seconds; on timeout the method logs it and returns what has been
        // gathered so far.
        if (!t.Join(TimeSpan.FromSeconds(15)))
            App.Log("AppsFolder 枚举超时（15s），仅收集到部分打包应用");
        App.Log(error == null
            ? $"AppsFolder 枚举: {result.Count} 个打包应用"
            : "AppsFolder 枚举失败: " + error.Message);
        return result;
    }

    internal static bool Dir(string p)
    {
        if (string.IsNullOrWhiteSpace(p)) return false;
        // Any exception from the existence check counts as "not a directory".
        try { return Directory.Exists(p); } catch { return false; }
    }

    // 用 WScript.Shell（COM）解析 .lnk；线程静态共享一个实例，避免每个快捷方式都新建对象
    [ThreadStatic] private static object _wshShell;
    /// <summary>
    /// Each thread gets its own instance and flag; once creation fails on a thread, later calls
    /// there return null without retrying the ProgID lookup.
    /// </summary>
    [ThreadStatic] private static bool _wshShellFailed;

    private static object GetWshShell()
    {
        if (_wshShellFailed) return null;
        if (_wshShell != null) return _wshShell;
        try
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) { _wshShellFailed = true; return null; }
            _wshShell = Activator.CreateInstance(t);
            return _wshShell;
        }
        catch { _wshShellFailed = true; return null; }
    }

    public static (string target, string args) ResolveShortcut(string lnkPath)
    {
        // 1) 主路径：ShellLinkHelper 直接解析 .lnk
        var fast = Win32.ShellLinkHelper.Resolve(lnkPath);
        // Arguments come from the fast path too; WScript.Shell is tried only when ShellLinkHelper
        // finds no target.
        if (!string.IsNullOrEmpty(fast.target)) return fast;

        // 2) 兜底：WScript.Shell
        try
        {
            // A failure in this block clears the cached shell without setting the failed flag, so
            // the next call on this thread creates a fresh instance.
            dynamic shell = GetWshShell();
            if (shell == null) return (string.Empty, string.Empty);
            dynamic sc = shell.CreateShortcut(lnkPath);
            string t = sc.TargetPath as string ?? string.Empty;
            string a = sc.Arguments as string ?? string.Empty;
            return (t, a);
        }
        catch { _wshShell = null; return (string.Empty, string.Empty); }
    }

    /// <summary>默认 Dock：工作台、启动台、废纸篓、控制中心。</summary>
    public static List<DockItem> BuildDefaultDock() => new()
    {
        DockItem.Special("workbench", "工作台"),
        DockItem.Special("launchpad", "启动台"),
        DockItem.Special("trash", "废纸篓"),
        DockItem.Special("controlcenter", "控制中心"),
    };
}
