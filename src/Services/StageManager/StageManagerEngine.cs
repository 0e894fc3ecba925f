/*
 * Sorts top-level windows into per-monitor groups, keeps at most one active group per monitor, and
 * tells the caller which windows to hide and which to show. SyncWindows is the main path: it
 * reconciles the groups with a live window list, places new windows, picks active groups from the
 * foreground window and from recency, and then calls ComputeTransitions. The switch, merge, split,
 * cycle and desktop-hide commands change the same shared state and return their hide and show
 * lists through that same method. The shared state is the group list, the active-group map, the
 * desktop-hidden set, the current monitor and a recency counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SydaFen.Models;

namespace SydaFen.Services.StageManager;

public sealed class StageManagerEngine
{
    /// <summary>
    /// Recency counter and id source. It is only ever incremented, by ++ or by a positive block, so
    /// a larger LastUsedTicks means more recently used. It is unrelated to the system clock.
    /// </summary>
    private long _tick;
    private readonly List<StageGroup> _groups = new();
    /// <summary>
    /// Normalized monitor key to the GroupId of that monitor's active group. An entry can remain
    /// while its monitor is in the desktop-hidden set, so every lookup checks that set first.
    /// </summary>
    private readonly Dictionary<string, string> _activeGroupByMonitor = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Monitors whose active group is hidden to show the desktop. The active mapping is kept, but
    /// it is treated as absent while the monitor is in this set.
    /// </summary>
    private readonly HashSet<string> _desktopHiddenMonitors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The monitor used by ActiveGroup, DesktopHidden, SidebarGroups and any command called without
    /// a monitor key. It moves to the foreground group's monitor in SyncWindows and to the target
    /// monitor in the switch, merge and move commands.
    /// </summary>
    private string _currentMonitorKey = "PRIMARY";

    public int MaxSidebarGroups { get; set; } = 16;

    public int MaxVisibleWindowsPerMonitor { get; set; } = 3;

    public bool AutoStashInactiveGroups { get; set; }

    public StageGroup? ActiveGroup => GetActiveGroupForMonitor(_currentMonitorKey);

    public bool DesktopHidden => _desktopHiddenMonitors.Contains(_currentMonitorKey);

    public IReadOnlyList<StageGroup> AllGroups => _groups;

    public IReadOnlyList<StageGroup> SidebarGroups => GetSidebarGroupsForMonitor(_currentMonitorKey);

    /// <summary>
    /// Returns null when the monitor is desktop-hidden, has no mapping, or is mapped to an id that
    /// is no longer in the group list. A null or blank key is read as "PRIMARY".
    /// </summary>
    public StageGroup? GetActiveGroupForMonitor(string monitorKey)
    {
        var key = NormalizeMonitor(monitorKey);
        if (_desktopHiddenMonitors.Contains(key))
            return null;

        if (!_activeGroupByMonitor.TryGetValue(key, out var gid))
            return null;

        return _groups.FirstOrDefault(g => g.GroupId == gid);
    }

    public IReadOnlyList<StageGroup> GetSidebarGroupsForMonitor(string monitorKey)
    {
        var key = NormalizeMonitor(monitorKey);
        // The limit is forced into 1..24. For example, 0 becomes 1 and 30 becomes 24.
        int max = Math.Clamp(MaxSidebarGroups, 1, 24);
        // On a desktop-hidden monitor activeId is null, so no group is excluded and the sidebar
        // also lists the group that was active before hiding.
        string? activeId = _desktopHiddenMonitors.Contains(key)
            ? null
            : _activeGroupByMonitor.TryGetValue(key, out var gid)
                ? gid
                : null;

        return _groups
            .Where(g => string.Equals(g.MonitorKey, key, StringComparison.OrdinalIgnoreCase)
                        && g.GroupId != activeId)
            .OrderByDescending(g => g.LastUsedTicks)
            .Take(max)
            .ToList();
    }

    /// <summary>
    /// Builds the state for display. The per-monitor active map skips hidden monitors and stale
    /// ids. Each monitor that still owns a group gets its own sidebar list. The synced sidebar
    /// spans all monitors and leaves out only the current monitor's active group.
    /// </summary>
    public StageManagerState Snapshot()
    {
        var perMonitor = new Dictionary<string, StageGroup?>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in _activeGroupByMonitor)
        {
            if (_desktopHiddenMonitors.Contains(kv.Key))
                continue;
            var g = _groups.FirstOrDefault(x => x.GroupId == kv.Value);
            if (g is not null)
                perMonitor[kv.Key] = g;
        }

        var perMonitorSidebar = new Dictionary<string, IReadOnlyList<StageGroup>>(StringComparer.OrdinalIgnoreCase);
        foreach (var monitor in _groups.Select(g => g.MonitorKey).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            perMonitorSidebar[monitor] = GetSidebarGroupsForMonitor(monitor);
        }

        // Null when the current monitor is desktop-hidden, and then the synced list excludes
        // nothing.
        var globalActiveId = ActiveGroup?.GroupId;
        int max = Math.Clamp(MaxSidebarGroups, 1, 24);
        var synced = _groups
            .Where(g => g.GroupId != globalActiveId)
            .OrderByDescending(g => g.LastUsedTicks)
            .Take(max)
            .ToList();

        return new StageManagerState
        {
            ActiveGroup = ActiveGroup,
            SidebarGroups = GetSidebarGroupsForMonitor(_currentMonitorKey),
            ActiveGroupsByMonitor = perMonitor,
            SidebarGroupsByMonitor = perMonitorSidebar,
            SyncedSidebarGroups = synced,
            AllGroups = _groups.ToList(),
            CurrentMonitorKey = _currentMonitorKey,
            DesktopHidden = DesktopHidden
        };
    }

    public (IReadOnlyList<StageWindowInfo> HideWindows, IReadOnlyList<StageWindowInfo> ShowWindows)
        SyncWindows(IReadOnlyList<StageWindowInfo> liveWindows, IntPtr foregroundHwnd)
    {
        // Position of each handle in the live list, where a lower index means earlier in the list.
        // TryAdd keeps the first occurrence of a handle.
        var liveOrder = new Dictionary<IntPtr, int>(liveWindows.Count);
        for (int i = 0; i < liveWindows.Count; i++)
            liveOrder.TryAdd(liveWindows[i].Hwnd, i);

        // After the loop below, the entries left here are windows that no group knows yet.
        var byHwnd = liveWindows.ToDictionary(w => w.Hwnd);

        foreach (var group in _groups)
        {
            // Walks backwards so that RemoveAt never shifts an element that has not been visited
            // yet.
            for (int i = group.Windows.Count - 1; i >= 0; i--)
            {
                var known = group.Windows[i];
                if (byHwnd.TryGetValue(known.Hwnd, out var info))
                {
                    known.Title = info.Title;
                    known.IsMaximized = info.IsMaximized;
                    known.IsMinimized = info.IsMinimized;
                    known.Bounds = info.Bounds;
                    // A visible, unminimized window now reported on another monitor leaves its
                    // group but stays in byHwnd, so the new-window pass below places it again on
                    // its new monitor. Stashed or minimized windows keep their group.
                    if (!known.IsStashed
                        && !info.IsMinimized
                        && !string.Equals(group.MonitorKey, info.MonitorKey, StringComparison.OrdinalIgnoreCase))
                    {
                        group.Windows.RemoveAt(i);
                        continue;
                    }

                    // Icon and thumbnail are replaced only when the live data has one, so the last
                    // known image survives a scan that returns none.
                    if (info.Icon is not null)
                        known.Icon = info.Icon;
                    if (info.Thumbnail is not null)
                        known.Thumbnail = info.Thumbnail;
                    byHwnd.Remove(known.Hwnd);
                }
                else
                {
                    group.Windows.RemoveAt(i);
                }
            }
        }

        // Groups that lost every window are dropped here, before the active-group repair below.
        _groups.RemoveAll(g => g.IsEmpty);

        // Milliseconds used only for pending-merge expiry. It is separate from the _tick recency
        // counter.
        long nowTick = Environment.TickCount64;
        // Reserves the block baseTick.._tick for this pass. For example, with _tick at 10 and
        // three live windows, baseTick is 11 and _tick becomes 15. Windows at index 0, 1 and 2
        // then get orderTick 14, 13 and 12, so windows earlier in the list rank as more recent.
        // Every orderTick stays below the new _tick.
        long baseTick = _tick + 1;
        // Math.Max keeps the block from being empty when the live list is empty.
        int liveCount = Math.Max(1, liveWindows.Count);
        _tick += liveCount + 2;

        foreach (var newWin in liveWindows.Where(w => byHwnd.ContainsKey(w.Hwnd)))
        {
            // Writes the normalized key back onto the live object, which then becomes the stored
            // window.
            newWin.MonitorKey = NormalizeMonitor(newWin.MonitorKey);
            int creationOrder = liveOrder.GetValueOrDefault(newWin.Hwnd, liveCount);
            long orderTick = baseTick + (liveCount - creationOrder);

            // A window matching a recent AddPendingMergeApp call joins the active group of the
            // requested monitor with a fresh tick. If that monitor has no active group, the entry
            // is still consumed and placement falls through to the normal rules.
            var pendingMonitorKey = ConsumePendingMergeMonitor(newWin, nowTick);
            if (pendingMonitorKey is not null)
            {
                var pendingTarget = GetActiveGroupForMonitor(pendingMonitorKey);
                if (pendingTarget is not null)
                {
                    newWin.MonitorKey = pendingTarget.MonitorKey;
                    AddWindowToGroup(pendingTarget, newWin, ++_tick);
                    continue;
                }
            }

            // Placement order: first, the active group on the same monitor if it already holds
            // this app. Next, the first non-merged group on that monitor whose primary app
            // matches. Otherwise, a new group is created.
            StageGroup? existing = null;
            var activeOnMonitor = GetActiveGroupForMonitor(newWin.MonitorKey);
            if (activeOnMonitor is not null
                && activeOnMonitor.Windows.Any(w => string.Equals(w.AppKey, newWin.AppKey, StringComparison.OrdinalIgnoreCase)))
            {
                existing = activeOnMonitor;
            }

            if (existing is null)
            {
                existing = _groups.FirstOrDefault(g => !g.IsCustomMerged
                    && string.Equals(g.MonitorKey, newWin.MonitorKey, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(g.PrimaryAppKey, newWin.AppKey, StringComparison.OrdinalIgnoreCase));
            }

            if (existing is null)
            {
                existing = new StageGroup
                {
                    GroupId = MakeGroupId(newWin.AppKey),
                    PrimaryAppKey = newWin.AppKey,
                    MonitorKey = newWin.MonitorKey,
                    DisplayName = string.IsNullOrWhiteSpace(newWin.ProcessName) ? "应用" : newWin.ProcessName,
                    AppIcon = newWin.Icon,
                    LastUsedTicks = orderTick
                };
                _groups.Add(existing);
            }

            // Math.Max keeps an existing group's recency from moving backwards to this window's
            // orderTick.
            AddWindowToGroup(existing, newWin, Math.Max(existing.LastUsedTicks, orderTick));
        }

        // The group that owns the foreground window becomes active on its monitor. Its monitor
        // becomes current and loses any desktop-hidden mark. A zero handle skips this step.
        if (foregroundHwnd != IntPtr.Zero)
        {
            var fgGroup = _groups.FirstOrDefault(g => g.Windows.Any(w => w.Hwnd == foregroundHwnd));
            if (fgGroup is not null)
            {
                _currentMonitorKey = fgGroup.MonitorKey;
                _desktopHiddenMonitors.Remove(fgGroup.MonitorKey);
                _activeGroupByMonitor[fgGroup.MonitorKey] = fgGroup.GroupId;
                fgGroup.LastUsedTicks = ++_tick;
            }
        }

        // Mappings and hidden marks for monitors that no longer own any group are discarded.
        var liveMonitors = _groups.Select(g => g.MonitorKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var key in _activeGroupByMonitor.Keys.Where(k => !liveMonitors.Contains(k)).ToList())
            _activeGroupByMonitor.Remove(key);
        _desktopHiddenMonitors.RemoveWhere(k => !liveMonitors.Contains(k));

        // Each monitor that owns groups and is not desktop-hidden is given a valid active group.
        // When its mapping is missing or points at a removed group, the most recently used group
        // there takes over and gets a fresh tick.
        foreach (var byMonitor in _groups.GroupBy(g => g.MonitorKey, StringComparer.OrdinalIgnoreCase))
        {
            var monitorKey = byMonitor.Key;
            if (_desktopHiddenMonitors.Contains(monitorKey))
                continue;

            if (!_activeGroupByMonitor.TryGetValue(monitorKey, out var gid)
                || byMonitor.All(g => g.GroupId != gid))
            {
                var first = byMonitor.OrderByDescending(g => g.LastUsedTicks).First();
                _activeGroupByMonitor[monitorKey] = first.GroupId;
                first.LastUsedTicks = ++_tick;
            }
        }

        return ComputeTransitions();
    }

    /// <summary>
    /// Reassigns the group and all its windows to the target monitor and makes the group active and
    /// current there. An unknown id does nothing. No hide or show lists are returned, so the window
    /// changes only appear from a later call that computes transitions.
    /// </summary>
    public void MoveGroupToMonitor(string groupId, string targetMonitorKey)
    {
        var group = _groups.FirstOrDefault(g => g.GroupId == groupId);
        if (group is null)
            return;

        var monitorKey = NormalizeMonitor(targetMonitorKey);
        group.MonitorKey = monitorKey;
        foreach (var window in group.Windows)
            window.MonitorKey = monitorKey;

        _currentMonitorKey = monitorKey;
        _desktopHiddenMonitors.Remove(monitorKey);
        _activeGroupByMonitor[monitorKey] = group.GroupId;
        group.LastUsedTicks = ++_tick;
    }

    /// <summary>
    /// Unknown ids return two empty lists. Otherwise the target becomes active on its own monitor,
    /// that monitor becomes current and visible, and the target's recency is bumped.
    /// </summary>
    public (IReadOnlyList<StageWindowInfo> HideWindows, IReadOnlyList<StageWindowInfo> ShowWindows)
        SwitchToGroup(string groupId)
    {
        var target = _groups.FirstOrDefault(g => g.GroupId == groupId);
        if (target is null)
            return ([], []);

        _currentMonitorKey = target.MonitorKey;
        _desktopHiddenMonitors.Remove(target.MonitorKey);
        _activeGroupByMonitor[target.MonitorKey] = target.GroupId;
        target.LastUsedTicks = ++_tick;

        return ComputeTransitions();
    }

    /// <summary>
    /// Picks the target in one of two ways. With an explicit monitor, it is that monitor's active
    /// group, or else the source monitor's. Without one, it is the source monitor's active group,
    /// or else the current monitor's. With no target the source is simply switched to. A source
    /// that is already the target changes nothing.
    /// </summary>
    public (IReadOnlyList<StageWindowInfo> HideWindows, IReadOnlyList<StageWindowInfo> ShowWindows)
        MergeGroupIntoActive(string sourceGroupId, string? targetMonitorKey = null)
    {
        var source = _groups.FirstOrDefault(g => g.GroupId == sourceGroupId);
        if (source is null)
            return ([], []);

        var monitorKey = string.IsNullOrWhiteSpace(targetMonitorKey)
            ? null
            : NormalizeMonitor(targetMonitorKey);

        var target = monitorKey is not null
            ? (GetActiveGroupForMonitor(monitorKey) ?? GetActiveGroupForMonitor(source.MonitorKey))
            : (GetActiveGroupForMonitor(source.MonitorKey) ?? GetActiveGroupForMonitor(_currentMonitorKey));

        if (target is null)
            return SwitchToGroup(sourceGroupId);

        if (target.GroupId == source.GroupId)
            return ([], []);

        // Windows move onto the target's monitor, and handles already in the target are not added
        // twice. The source group is then removed from the list.
        foreach (var incoming in source.Windows)
        {
            incoming.MonitorKey = target.MonitorKey;
            if (!target.Windows.Any(w => w.Hwnd == incoming.Hwnd))
                target.Windows.Add(incoming);
        }

        // Marked as merged even when every moved window belongs to the target's own app.
        target.IsCustomMerged = true;
        target.DisplayName = BuildMergedTitle(target);
        target.LastUsedTicks = ++_tick;
        _currentMonitorKey = target.MonitorKey;
        _desktopHiddenMonitors.Remove(target.MonitorKey);
        _groups.Remove(source);

        return ComputeTransitions();
    }

    /// <summary>
    /// Only acts on a group with more than one window and more than one distinct app. Otherwise it
    /// returns two empty lists.
    /// </summary>
    public (IReadOnlyList<StageWindowInfo> HideWindows, IReadOnlyList<StageWindowInfo> ShowWindows)
        SplitAllFromGroup(string groupId)
    {
        var group = _groups.FirstOrDefault(g => g.GroupId == groupId);
        if (group is null || group.Windows.Count <= 1)
            return ([], []);

        var byApp = group.Windows
            .GroupBy(w => w.AppKey, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (byApp.Count <= 1)
            return ([], []);

        // GroupBy keeps first-appearance order, so the app of the group's first window stays in
        // the original group.
        var keep = byApp[0];
        group.Windows.Clear();
        group.Windows.AddRange(keep);

        group.IsCustomMerged = false;
        group.PrimaryAppKey = keep.Key;
        group.DisplayName = string.IsNullOrWhiteSpace(keep.First().ProcessName) ? "应用" : keep.First().ProcessName;

        foreach (var extra in byApp.Skip(1))
        {
            var first = extra.First();
            // In this initializer MakeGroupId increments _tick before LastUsedTicks reads it, so
            // the new group's recency equals the counter value from before that increment. New
            // groups are not made active.
            var newGroup = new StageGroup
            {
                GroupId = MakeGroupId(first.AppKey),
                PrimaryAppKey = first.AppKey,
                MonitorKey = group.MonitorKey,
                DisplayName = string.IsNullOrWhiteSpace(first.ProcessName) ? "应用" : first.ProcessName,
                AppIcon = first.Icon,
                LastUsedTicks = Math.Max(1, _tick - 1),
            };
            newGroup.Windows.AddRange(extra);
            _groups.Add(newGroup);
        }

        return ComputeTransitions();
    }

    /// <summary>
    /// App key or process name mapped to a target monitor and an expiry time, both read against the
    /// Environment.TickCount64 millisecond clock.
    /// </summary>
    private readonly Dictionary<string, (string MonitorKey, long ExpiresAtTick)> _pendingMergeApps =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Blank names are ignored. The key is trimmed and lives for 6000 ms. Registering the same key
    /// again replaces its monitor and expiry.
    /// </summary>
    public void AddPendingMergeApp(string appKeyOrProcessName, string? monitorKey = null)
    {
        if (string.IsNullOrWhiteSpace(appKeyOrProcessName))
            return;

        var monitor = NormalizeMonitor(monitorKey ?? _currentMonitorKey);
        var expiry = Environment.TickCount64 + 6000L;
        _pendingMergeApps[appKeyOrProcessName.Trim()] = (monitor, expiry);
    }

    /// <summary>
    /// Purges expired entries first. A match consumes its entry, so one registration places at most
    /// one window. For example, the key "notepad.exe" matches a ProcessName of "notepad" through
    /// the ".exe" form, and also an ExePath ending in "\notepad.exe".
    /// </summary>
    private string? ConsumePendingMergeMonitor(StageWindowInfo win, long nowTick)
    {
        foreach (var expired in _pendingMergeApps.Keys.Where(k => _pendingMergeApps[k].ExpiresAtTick < nowTick).ToList())
            _pendingMergeApps.Remove(expired);

        if (_pendingMergeApps.Count == 0)
            return null;

        var match = _pendingMergeApps.Keys.FirstOrDefault(k =>
            string.Equals(k, win.AppKey, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(k, win.ProcessName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(k, win.ProcessName + ".exe", StringComparison.OrdinalIgnoreCase) ||
            (!string.IsNullOrEmpty(win.ExePath) && win.ExePath.EndsWith("\\" + k, StringComparison.OrdinalIgnoreCase)));

        if (match is null)
            return null;

        var monitor = _pendingMergeApps[match].MonitorKey;
        _pendingMergeApps.Remove(match);
        return monitor;
    }

    /// <summary>
    /// Only acts when the window's group is the active group on its monitor and holds more than one
    /// window. The window moves to a new single-window group that is not made active.
    /// </summary>
    public (IReadOnlyList<StageWindowInfo> HideWindows, IReadOnlyList<StageWindowInfo> ShowWindows)
        SplitWindowFromActive(IntPtr hwnd)
    {
        var source = _groups.FirstOrDefault(g => g.Windows.Any(w => w.Hwnd == hwnd));
        if (source is null || source.Windows.Count <= 1)
            return ([], []);

        var activeOnMonitor = GetActiveGroupForMonitor(source.MonitorKey);
        if (activeOnMonitor is null || activeOnMonitor.GroupId != source.GroupId)
            return ([], []);

        var window = source.Windows.FirstOrDefault(w => w.Hwnd == hwnd);
        if (window is null)
            return ([], []);

        source.Windows.Remove(window);
        // With one app left, the name becomes the first remaining window's process name, keeping
        // the old name when that is null. With several apps left, it becomes the merged title.
        source.DisplayName = source.Windows.Count <= 1
            || source.Windows.Select(w => w.AppKey).Distinct(StringComparer.OrdinalIgnoreCase).Count() <= 1
            ? source.Windows.FirstOrDefault()?.ProcessName ?? source.DisplayName
            : BuildMergedTitle(source);
        source.IsCustomMerged = source.Windows.Select(w => w.AppKey).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
        // Windows[0] exists because the group had at least two windows before the removal.
        if (!source.IsCustomMerged)
            source.PrimaryAppKey = source.Windows[0].AppKey;

        var newGroup = new StageGroup
        {
            GroupId = MakeGroupId(window.AppKey),
            PrimaryAppKey = window.AppKey,
            MonitorKey = source.MonitorKey,
            DisplayName = string.IsNullOrWhiteSpace(window.ProcessName) ? "应用" : window.ProcessName,
            AppIcon = window.Icon,
            LastUsedTicks = Math.Max(1, _tick - 1),
        };
        newGroup.Windows.Add(window);
        _groups.Add(newGroup);

        return ComputeTransitions();
    }

    /// <summary>
    /// Marks the monitor hidden but keeps its active mapping. ComputeTransitions then hides that
    /// monitor's visible windows, whether or not AutoStashInactiveGroups is set. A monitor that is
    /// already hidden returns two empty lists.
    /// </summary>
    public (IReadOnlyList<StageWindowInfo> HideWindows, IReadOnlyList<StageWindowInfo> ShowWindows)
        HideActiveToDesktop(string? monitorKey = null)
    {
        var key = NormalizeMonitor(monitorKey ?? _currentMonitorKey);
        if (_desktopHiddenMonitors.Contains(key))
            return ([], []);

        _desktopHiddenMonitors.Add(key);
        return ComputeTransitions();
    }

    public (IReadOnlyList<StageWindowInfo> HideWindows, IReadOnlyList<StageWindowInfo> ShowWindows)
        CycleNextGroup(string? monitorKey = null)
    {
        // The sidebar's first entry is its most recently used non-active group. An empty sidebar
        // returns two empty lists.
        var next = GetSidebarGroupsForMonitor(monitorKey ?? _currentMonitorKey).FirstOrDefault();
        return next is null ? ([], []) : SwitchToGroup(next.GroupId);
    }

    /// <summary>
    /// The strip is never auto-hidden while the desktop is hidden. It is always hidden for a
    /// maximized window. Otherwise it is hidden only when the window and strip rectangles
    /// intersect, and empty rectangles count as no intersection.
    /// </summary>
    public static bool ShouldAutoHide(Rect activeWindowBounds, Rect stripBounds, bool isMaximized, bool isDesktopHidden)
    {
        if (isDesktopHidden)
            return false;
        if (isMaximized)
            return true;
        if (activeWindowBounds.IsEmpty || stripBounds.IsEmpty)
            return false;
        return activeWindowBounds.IntersectsWith(stripBounds);
    }

    /// <summary>
    /// Tiles count windows over the work area with 8 px gaps: side by side for two, one left half
    /// and two stacked right halves for three, otherwise a grid whose last row fills the width.
    /// </summary>
    public static IReadOnlyList<(int X, int Y, int Width, int Height)> ComputeSplitLayoutRects(Rect workArea, int count)
    {
        var rects = new List<(int X, int Y, int Width, int Height)>();
        if (count <= 0 || workArea.IsEmpty) return rects;
        const double gap = 8;
        void Add(double x, double y, double w, double h) =>
            rects.Add(((int)Math.Round(x), (int)Math.Round(y), (int)Math.Max(1, Math.Round(w)), (int)Math.Max(1, Math.Round(h))));

        if (count == 3)
        {
            // For example, a 1000x600 work area gives half = 496 and halfH = 296. The left window
            // is then 496x600 and the right column starts at Left + 504.
            var half = (workArea.Width - gap) / 2;
            var halfH = (workArea.Height - gap) / 2;
            Add(workArea.Left, workArea.Top, half, workArea.Height);
            Add(workArea.Left + half + gap, workArea.Top, half, halfH);
            Add(workArea.Left + half + gap, workArea.Top + halfH + gap, half, halfH);
            return rects;
        }

        // For count 5, cols = ceil(sqrt 5) = 3 and rows = 2. Row 0 holds three cells of width (W -
        // 16) / 3, and row 1 holds two cells of width (W - 8) / 2. Count 1 fills the whole area,
        // and count 2 sits side by side.
        int cols = (int)Math.Ceiling(Math.Sqrt(count));
        int rows = (int)Math.Ceiling(count / (double)cols);
        var cellH = (workArea.Height - gap * (rows - 1)) / rows;
        for (int row = 0, index = 0; row < rows; row++)
        {
            int inRow = Math.Min(cols, count - index);
            var cellW = (workArea.Width - gap * (inRow - 1)) / inRow;
            for (int col = 0; col < inRow; col++, index++)
                Add(workArea.Left + col * (cellW + gap), workArea.Top + row * (cellH + gap), cellW, cellH);
        }
        return rects;
    }

    /// <summary>
    /// Returns nothing when the limit is zero or negative, or when inactive groups are
    /// auto-stashed. It reads engine state but does not change it. Windows that are minimized,
    /// stashed, or on desktop-hidden monitors are not considered.
    /// </summary>
    public IReadOnlyList<StageWindowInfo> ComputeOverflowWindowsToMinimize(
        IReadOnlyList<StageWindowInfo> liveWindows,
        IntPtr foregroundHwnd)
    {
        if (MaxVisibleWindowsPerMonitor <= 0 || AutoStashInactiveGroups)
            return [];

        var overflow = new List<StageWindowInfo>();

        var byMonitor = liveWindows
            .Where(w => !w.IsMinimized && !w.IsStashed)
            .GroupBy(w => NormalizeMonitor(w.MonitorKey), StringComparer.OrdinalIgnoreCase);

        foreach (var monitorGroup in byMonitor)
        {
            var monitorKey = monitorGroup.Key;
            if (_desktopHiddenMonitors.Contains(monitorKey))
                continue;

            var monitorWindows = monitorGroup.ToList();
            // The foreground window is moved to the front so it always counts among the windows
            // kept visible.
            if (foregroundHwnd != IntPtr.Zero)
            {
                int fgIndex = monitorWindows.FindIndex(w => w.Hwnd == foregroundHwnd);
                if (fgIndex > 0)
                {
                    var fg = monitorWindows[fgIndex];
                    monitorWindows.RemoveAt(fgIndex);
                    monitorWindows.Insert(0, fg);
                }
            }

            var visibleBounds = new List<Rect>();
            int visible = 0;
            foreach (var w in monitorWindows)
            {
                if (visible < MaxVisibleWindowsPerMonitor)
                {
                    visible++;
                    // Only windows with real sizes are recorded. A kept window with empty bounds
                    // still uses up one slot but never blocks a later window.
                    if (!w.Bounds.IsEmpty && w.Bounds.Width > 0 && w.Bounds.Height > 0)
                        visibleBounds.Add(w.Bounds);
                    continue;
                }

                // Past the limit, a window survives if it overlaps no recorded window by 15% or
                // more of its own area. Survivors are recorded too, so later windows must also fit
                // around them.
                if (IsTiledBounds(w.Bounds, visibleBounds))
                {
                    if (!w.Bounds.IsEmpty && w.Bounds.Width > 0 && w.Bounds.Height > 0)
                        visibleBounds.Add(w.Bounds);
                    continue;
                }

                overflow.Add(w);
            }
        }

        return overflow;
    }

    /// <summary>
    /// Builds hide and show lists against the current IsStashed flags without changing those flags.
    /// Stashed windows of active groups are shown. Visible, unminimized windows are hidden when
    /// their monitor is desktop-hidden, or when auto-stash is on and their group is inactive.
    /// </summary>
    private (IReadOnlyList<StageWindowInfo> HideWindows, IReadOnlyList<StageWindowInfo> ShowWindows) ComputeTransitions()
    {
        var show = new List<StageWindowInfo>();
        var hide = new List<StageWindowInfo>();

        var activeGroupIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var kv in _activeGroupByMonitor)
        {
            if (!_desktopHiddenMonitors.Contains(kv.Key))
                activeGroupIds.Add(kv.Value);
        }

        foreach (var group in _groups)
        {
            bool monitorHidden = _desktopHiddenMonitors.Contains(group.MonitorKey);
            bool isActive = !monitorHidden && activeGroupIds.Contains(group.GroupId);
            bool shouldStash = monitorHidden || (AutoStashInactiveGroups && !isActive);

            foreach (var w in group.Windows)
            {
                if (isActive && w.IsStashed)
                    show.Add(w);
                else if (shouldStash && !w.IsStashed && !w.IsMinimized)
                    hide.Add(w);
            }
        }

        return (hide, show);
    }

    /// <summary>
    /// Returns true when nothing is recorded yet, and false for an empty or area ≤ 1 rectangle. For
    /// example, r = 400x300 (area 120000) overlapping another window by 100x200 = 20000 gives a
    /// ratio of about 0.167, which is at least 0.15, so r is not tiled.
    /// </summary>
    private static bool IsTiledBounds(Rect r, IReadOnlyList<Rect> existingVisibleBounds)
    {
        if (existingVisibleBounds.Count == 0)
            return true;
        if (r.IsEmpty || r.Width <= 0 || r.Height <= 0)
            return false;

        double area = r.Width * r.Height;
        if (area <= 1)
            return false;

        foreach (var other in existingVisibleBounds)
        {
            var inter = Rect.Intersect(r, other);
            if (inter.IsEmpty || inter.Width <= 0 || inter.Height <= 0)
                continue;

            if (inter.Width * inter.Height / area >= 0.15)
                return false;
        }

        return true;
    }

    /// <summary>
    /// A handle already in the group is not added again, but the recency is still set. The merged
    /// flag is recomputed from the distinct app keys. LastUsedTicks is assigned as given, so any
    /// never-go-backwards rule belongs to the caller.
    /// </summary>
    private static void AddWindowToGroup(StageGroup group, StageWindowInfo win, long lastUsedTicks)
    {
        if (!group.Windows.Any(w => w.Hwnd == win.Hwnd))
            group.Windows.Add(win);
        if (group.AppIcon is null && win.Icon is not null)
            group.AppIcon = win.Icon;

        group.IsCustomMerged = group.Windows.Select(w => w.AppKey).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
        if (group.IsCustomMerged)
        {
            group.DisplayName = BuildMergedTitle(group);
        }
        else if (string.IsNullOrWhiteSpace(group.DisplayName))
        {
            group.DisplayName = string.IsNullOrWhiteSpace(win.ProcessName) ? "应用" : win.ProcessName;
        }

        group.LastUsedTicks = lastUsedTicks;
    }

    /// <summary>
    /// Null, empty or whitespace keys become "PRIMARY". Any other key is returned untrimmed.
    /// </summary>
    private static string NormalizeMonitor(string? monitorKey)
        => string.IsNullOrWhiteSpace(monitorKey) ? "PRIMARY" : monitorKey;

    /// <summary>
    /// Produces the app key (or "app" when blank), then '#', then a fresh tick, for example
    /// "notepad#42". The id is unique because _tick only grows, and each call consumes one tick.
    /// </summary>
    private string MakeGroupId(string appKey)
        => $"{(string.IsNullOrWhiteSpace(appKey) ? "app" : appKey)}#{++_tick}";

    /// <summary>
    /// Uses the first two distinct process names in window order, joined as "A + B". A single name
    /// is returned alone, and a group with no windows gets the fixed fallback title.
    /// </summary>
    private static string BuildMergedTitle(StageGroup group)
    {
        var names = group.Windows
            .Select(w => string.IsNullOrWhiteSpace(w.ProcessName) ? "应用" : w.ProcessName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(2)
            .ToList();

        return names.Count switch
        {
            0 => "工作台组",
            1 => names[0],
            _ => $"{names[0]} + {names[1]}"
        };
    }
}
