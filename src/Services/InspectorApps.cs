/*
 * Groups per-process inspector snapshots into one record per executable and derives totals, an
 * advisory assessment and warning text for each group. Group runs first and computes everything
 * except icons. WithIcons returns copies with an icon set on the app and on any members that lack
 * one. Top filters by search text, sorts by CPU or memory and keeps at most 15 apps.
 * InspectorApp's computed properties turn the stored numbers into display strings and decide
 * whether ending or closing is offered.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using SydaFen.Services.Win32;

namespace SydaFen.Services;

/// <summary>
/// Process Inspector 的 App 分组结果：同一可执行文件的进程合并为一个 App。
/// </summary>
internal sealed record InspectorApp(
    string Key,
    string Name,
    string? ImagePath,
    IReadOnlyList<InspectorProcess> Members,
    long RamBytes,
    double? CpuPercent,
    bool CpuPartial,
    string Assessment,
    string Reason,
    string Impact)
{
    /// <summary>
    /// Set only through WithIcons; Group leaves it null.
    /// </summary>
    public ImageSource? Icon { get; init; }

    /// <summary>Sidebar initial when the app icon is absent.</summary>
    public string Initial => Name.Length > 0 ? Name[..1].ToUpperInvariant() : "?";

    public int Count => Members.Count;
    public string ProcessesText => Count + " 个进程";
    /// <summary>
    /// The "≥ " prefix marks partial CPU, where some members were unmeasured and the sum covers
    /// only the measured ones. When no member was measured at all, the sampling placeholder is
    /// shown instead.
    /// </summary>
    public string CpuText => CpuPercent is double cpu
        ? (CpuPartial ? "≥ " : "") + cpu.ToString("0.0") + "%"
        : "采样中";
    /// <summary>
    /// Switches to GB at 1073741824 bytes (2^30). For example, 1610612736 bytes shows "1.50 GB" and
    /// 524288000 bytes shows "500.0 MB".
    /// </summary>
    public string RamText => RamBytes >= 1073741824
        ? (RamBytes / 1073741824.0).ToString("0.00") + " GB"
        : (RamBytes / 1048576.0).ToString("0.0") + " MB";
    public string Subtitle => ProcessesText + " · " + Assessment;

    /// <summary>Whether this app may stop processes (none is foreground / protected).</summary>
    public bool CanInspectEnd => Members.All(m => m.CanEnd) && !Members.Any(m => m.IsForeground);
    /// <summary>Whether a graceful close (WM_CLOSE) is possible — needs a visible window + CanEnd.</summary>
    public bool CanRequestClose => ImagePath is not null && CanInspectEnd && Members.Any(m => m.HasVisibleWindow) && !Members.Any(m => m.IsForeground);

    /// <summary>Metrics line shown on the card.</summary>
    public string Metrics => "CPU " + CpuText + "   ·   工作集合计 " + RamText;
}

internal static class InspectorApps
{
    /// <summary>
    /// A case-insensitive table keyed by executable base name without extension, giving a display
    /// name and an impact warning. Having an entry here also makes a group count as known in the
    /// assessment.
    /// </summary>
    private static readonly Dictionary<string, (string Name, string Impact)> Known = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["notion"] = ("Notion", "可能中断编辑与同步；请先确认内容已保存或同步。"),
        ["chrome"] = ("Google Chrome", "可能关闭网页、下载及网页应用；请先确认标签页中的工作。"),
        ["msedge"] = ("Microsoft Edge", "可能关闭网页、下载及网页应用；请先确认标签页中的工作。"),
        ["firefox"] = ("Firefox", "可能关闭网页或中断下载；请先保存工作。"),
        ["weixin"] = ("微信", "可能中断消息接收、文件传输与通话。"),
        ["wechat"] = ("微信", "可能中断消息接收、文件传输与通话。"),
        ["antigravity"] = ("Antigravity IDE", "可能中断代码编辑、智能任务与调试。"),
        ["code"] = ("Visual Studio Code", "可能中断编辑、终端任务与调试。"),
        ["explorer"] = ("Windows 资源管理器", "关系到桌面、任务栏及文件窗口；保持保护，不在这里结束。"),
    };

    /// <summary>按可执行文件路径分组；无路径时用兜底 key。</summary>
    internal static IReadOnlyList<InspectorApp> Group(IEnumerable<InspectorProcess> source)
    {
        // Key puts processes with a usable full path together and gives every other process its
        // own group.
        return source
            .GroupBy(p => Key(p), System.StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // Sorting by lowest pid makes the first member deterministic, and that member
                // supplies the basename.
                var members = group.OrderBy(p => p.Pid).ThenBy(p => p.StartUtcTicks).ToArray();
                var first = members[0];
                // Falls back to the process name when the first member has no path. The extension
                // is stripped so that an executable name matches its table entry.
                var basename = Path.GetFileNameWithoutExtension(first.ImagePath ?? first.Name);
                var known = Known.TryGetValue(basename, out var kv);
                var name = known ? kv.Name : basename;
                // The path comes from the first member that has one, which may not be the member
                // that supplied the basename.
                var image = members.Select(p => p.ImagePath).FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
                // Foreground members are excluded here, so a foreground process that cannot be
                // ended makes the app active rather than protected.
                var protectedApp = members.Any(p => !p.CanEnd && !p.IsForeground);
                var active = members.Any(p => p.IsForeground || p.HasVisibleWindow);
                var looksAuxiliary = basename.Contains("language_server", System.StringComparison.OrdinalIgnoreCase)
                    || basename.Contains("crashpad", System.StringComparison.OrdinalIgnoreCase)
                    || basename.Contains("helper", System.StringComparison.OrdinalIgnoreCase);
                // 机械分类：只说明这是“观察线索”，不保证安全，也不保证传递关系。
                // 优先级：受保护（不可结束）> 正在使用（有可见窗口 / 前台）> 辅助进程 >
                // 已知应用 > 用途不明。进程“用途不明”时保持中性建议。
                var assessment = protectedApp ? "受保护 / 仅查看"
                    : active ? "正在使用 / 建议保留"
                    : looksAuxiliary ? "辅助进程 / 先确认"
                    : known ? "闲置时可考虑关闭"
                    : "用途不明 / 先确认";
                // For protected apps, the reason is each distinct protection text of the
                // non-endable members, joined by "；".
                var reason = protectedApp ? string.Join("；", members.Where(m => !m.CanEnd).Select(m => m.Protection).Distinct())
                    : active ? "仍有可见或最小化窗口，或属于当前前台应用。资源占用高不代表异常。"
                    : looksAuxiliary ? "可能被主应用依赖。仅凭名称无法确认关联关系，不能视作可安全结束。"
                    : known ? "本次未观察到普通可见窗口，不代表没有下载、同步或其他后台任务。确认不需要它后再关闭。"
                    : "无法可靠识别用途；请先核对程序路径和进程详情，不建议仅凭排行结束。";
                var impact = known ? kv.Impact : "可能造成任务中断或未保存数据丢失；这里不提供“安全结束”的保证。";
                // Only members with a CPU sample are counted. For example, samples of 60 and 70
                // with a third member unsampled sum to 130, which is clamped to 100, and
                // CpuPartial is true because only 2 of 3 were measured.
                var measured = members.Where(m => m.CpuPercent != null).ToArray();
                double? cpu = measured.Length == 0 ? null : System.Math.Clamp(measured.Sum(m => System.Math.Max(0, m.CpuPercent!.Value)), 0, 100);
                // Negative RAM values count as zero in the total.
                return new InspectorApp(group.Key, name, image, members, members.Sum(m => System.Math.Max(0L, m.RamBytes)), cpu, measured.Length != members.Length, assessment, reason, impact);
            })
            .ToArray();
    }

    /// <summary>为无图标的分组补充图标（安全注入，不覆盖 Group 已产出的记录）。</summary>
    internal static IReadOnlyList<InspectorApp> WithIcons(IReadOnlyList<InspectorApp> groups)
    {
        // A new array is built, and records are replaced by with-copies rather than changed in
        // place.
        var result = new InspectorApp[groups.Count];
        for (int i = 0; i < groups.Count; i++)
        {
            var app = groups[i];
            // An icon already on the app is reused, so apps that already have one are not resolved
            // again.
            var icon = app.Icon ?? ResolveAppIcon(app);
            if (icon == null) { result[i] = app; continue; }
            // 每个成员补上同一个 App 图标（若该成员无图标）
            var members = app.Members.Select(m => m.Icon == null ? m with { Icon = icon } : m).ToArray();
            result[i] = app with { Icon = icon, Members = members };
        }
        return result;
    }

    /// <summary>尝试多级解析 App 主图标：可执行文件路径 → 可见窗口主窗口 HICON。失败返回 null。</summary>
    private static ImageSource? ResolveAppIcon(InspectorApp app)
    {
        if (!string.IsNullOrWhiteSpace(app.ImagePath))
        {
            // Exceptions from either lookup are swallowed, so an unreadable file or an exited
            // process only skips that source.
            try { if (IconService.GetIconSource(app.ImagePath, null) is ImageSource s) return s; }
            catch { }
        }
        // Falls back to window icons, trying visible-window members in order until one main window
        // yields an icon.
        foreach (var m in app.Members.Where(m => m.HasVisibleWindow))
        {
            try
            {
                using var p = System.Diagnostics.Process.GetProcessById(m.Pid);
                if (p.MainWindowHandle != System.IntPtr.Zero)
                    if (IconService.GetIconForWindow(p.MainWindowHandle) is ImageSource w) return w;
            }
            catch { }
        }
        return null;
    }

    /// <summary>Inspector 的 App 分组 key：Windows 可执行路径稳定化；无路径时用 兜底 key。</summary>
    internal static string Key(InspectorProcess process)
    {
        try
        {
            // Only fully qualified paths are used, and GetFullPath normalizes them; for example,
            // "C:\A\..\B\x.exe" becomes "path:C:\B\x.exe". The grouping comparer then ignores case
            // differences.
            if (!string.IsNullOrWhiteSpace(process.ImagePath) && Path.IsPathFullyQualified(process.ImagePath))
                return "path:" + Path.GetFullPath(process.ImagePath);
        }
        catch (System.ArgumentException) { } catch (System.NotSupportedException) { } catch (System.IO.PathTooLongException) { }
        // Pid plus start ticks keeps pathless processes in separate groups, even when a later
        // process reuses the same pid.
        return $"unknown:{process.Pid}:{process.StartUtcTicks}";
    }

    /// <summary>筛选 + 排序 Inspector 分组，并只取前 15 个 App。</summary>
    internal static IReadOnlyList<InspectorApp> Top(IEnumerable<InspectorApp> groups, bool cpu, string search = "")
    {
        // An empty search keeps every app. Otherwise an app stays if its name, its path or any
        // member's process name contains the text, ignoring case.
        var filtered = groups.Where(a => search.Length == 0
            || a.Name.Contains(search, System.StringComparison.OrdinalIgnoreCase)
            || (a.ImagePath?.Contains(search, System.StringComparison.OrdinalIgnoreCase) ?? false)
            || a.Members.Any(p => p.Name.Contains(search, System.StringComparison.OrdinalIgnoreCase)));
        // In CPU mode, apps with a measurement sort before unmeasured ones and then by CPU. In
        // memory mode the first key is constant, so RAM decides. Ties fall to name and then group
        // key, so equal values still sort deterministically.
        return filtered.OrderByDescending(a => cpu ? a.CpuPercent.HasValue : false)
            .ThenByDescending(a => cpu ? (a.CpuPercent ?? 0) : a.RamBytes)
            .ThenBy(a => a.Name, System.StringComparer.OrdinalIgnoreCase)
            .ThenBy(a => a.Key, System.StringComparer.OrdinalIgnoreCase)
            .Take(15).ToArray();
    }
}
