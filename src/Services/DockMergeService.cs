using System.Linq;
using System.Windows.Media;
using SydaFen.Models;

namespace SydaFen.Services
{
    /// <summary>
    /// Pure merge logic for combining persisted dock items with currently running
    /// processes.
    /// </summary>
    public static class DockMergeService
    {
        public static HashSet<string> ComputePinnedExes(IEnumerable<DockItem> items)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var i in items)
            {
                if (i.IsSpecial || i.IsEphemeral) continue;
                if (string.IsNullOrEmpty(i.TargetPath)) continue;
                var fileName = System.IO.Path.GetFileName(i.TargetPath);
                if (!string.IsNullOrEmpty(fileName))
                    set.Add(fileName);
            }
            return set;
        }

        public static HashSet<string> ComputeRunningExes(IEnumerable<RunningAppInfo> running)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in running)
            {
                if (string.IsNullOrEmpty(r.ExePath)) continue;
                var fileName = System.IO.Path.GetFileName(r.ExePath);
                if (!string.IsNullOrEmpty(fileName))
                    set.Add(fileName);
            }
            return set;
        }

        /// <summary>
        /// Builds a map from running executable name to its representative windows and preferred title.
        /// Keeps the <b>full</b> windows list (not just a first-window snapshot) so taskbar/cycle
        /// state reflects every window of that app. Dedupes by HWND.
        /// </summary>
        public static Dictionary<string, (List<nint> Windows, string Title)> ComputeWindowsByExe(IReadOnlyList<RunningAppInfo> running)
        {
            var result = new Dictionary<string, (List<nint> Windows, string Title)>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in running)
            {
                if (string.IsNullOrEmpty(r.ExePath)) continue;
                var fileName = System.IO.Path.GetFileName(r.ExePath);
                if (string.IsNullOrEmpty(fileName)) continue;

                if (!result.TryGetValue(fileName, out var entry))
                {
                    entry = (new List<nint>(), r.MainTitle ?? string.Empty);
                    result[fileName] = entry;
                }

                foreach (var w in r.Windows)
                {
                    if (w != nint.Zero && !entry.Windows.Contains(w))
                        entry.Windows.Add(w);
                }

                // Prefer a non-empty title from any instance in this exe group.
                if (string.IsNullOrEmpty(entry.Title) && !string.IsNullOrEmpty(r.MainTitle))
                    result[fileName] = (entry.Windows, r.MainTitle);
            }
            return result;
        }

        /// <summary>
        /// Merges running windows into the persisted item list in-place so the dock
        /// reflects the current process state without requiring a restart.
        ///
        /// Pipeline:
        /// 1. Drop ephemerals whose process is gone or whose exe is pinned elsewhere.
        /// 2. Mark pinned app items running/non-running and sync window state.
        ///    Pinned apps that are not running keep their original icon.
        /// 3. Add ephemerals for running apps that are not pinned (no default icon).
        /// 4. Manage separator between pinned apps and ephemerals.
        ///
        /// <para>
        /// Optional icon resolvers are supplied by the caller.
        /// </para>
        /// </summary>
        public static void Merge(
            IList<DockItem> items,
            IReadOnlyList<RunningAppInfo> running,
            Func<string, ImageSource?>? iconResolver = null,
            Func<IReadOnlyList<nint>, ImageSource?>? windowIconResolver = null,
            Func<ImageSource, bool>? isFallbackIcon = null,
            Func<RunningAppInfo, ImageSource?>? runningIconResolver = null)
        {
            var pinned = ComputePinnedExes(items);
            var runningExes = ComputeRunningExes(running);
            // Ephemeral items are matched by AppKey, which Phase 1 expects to be the exe path or
            // "pid:<n>" when the path is unknown; the set ignores case like the exe-name sets.
            var runningKeys = running.Select(r => r.AppKey).ToHashSet(StringComparer.OrdinalIgnoreCase);

            var windowsByExe = ComputeWindowsByExe(running);

            // Phase 1: remove stale ephemerals.
            for (var idx = items.Count - 1; idx >= 0; idx--)
            {
                var item = items[idx];
                if (!item.IsEphemeral) continue;

                // Uses the same key shape as runningKeys: the target path when known, otherwise
                // "pid:<n>", so a pathless ephemeral survives only while that pid is still listed.
                var key = !string.IsNullOrEmpty(item.TargetPath) ? item.TargetPath! : $"pid:{item.Pid}";
                bool processGone = !runningKeys.Contains(key);
                // An ephemeral whose exe file name is now pinned is dropped, because the pinned
                // tile takes over its windows in the sync pass below.
                bool pinnedDuplicate = !string.IsNullOrEmpty(item.TargetPath)
                    && pinned.Contains(System.IO.Path.GetFileName(item.TargetPath)!);
                if (processGone || pinnedDuplicate)
                    items.RemoveAt(idx);
            }

            // Phase 3: add running-but-not-pinned apps (ephemeral items).
            // Insert before the trailing special items (trash / add / control-center)
            // so ephemeral window tiles appear to the left of the system group.
            // The group starts at add (EnsureAnchoredUtilities puts it just before trash), so the
            // insert point is add, then trash, then controlcenter, then the end of the list.
            var trashIdx = FindSpecialIndex(items, "add");
            if (trashIdx < 0) trashIdx = FindSpecialIndex(items, "trash");
            if (trashIdx < 0) trashIdx = FindSpecialIndex(items, "controlcenter");
            if (trashIdx < 0) trashIdx = items.Count;
            var ephemeralInsertIdx = trashIdx;
            foreach (var r in running)
            {
                // A running app with no exe path is never counted as pinned, so it is always kept
                // as an ephemeral and matched by pid.
                if (string.IsNullOrEmpty(r.ExePath) || !pinned.Contains(System.IO.Path.GetFileName(r.ExePath)))
                {
                    var existing = items.FirstOrDefault(x =>
                        x.IsEphemeral
                        && ((!string.IsNullOrEmpty(x.TargetPath) && string.Equals(x.TargetPath, r.ExePath, StringComparison.OrdinalIgnoreCase))
                            || (string.IsNullOrEmpty(x.TargetPath) && x.Pid == r.Pid)));

                    if (existing != null)
                    {
                        // An existing ephemeral gets r.Windows assigned directly, not copied,
                        // unlike new items and pinned items, which get their own list.
                        existing.Windows = r.Windows;
                        existing.WindowTitle = r.MainTitle;
                        continue;
                    }

                    var newItem = new DockItem
                    {
                        IsEphemeral = true,
                        Pid = r.Pid,
                        // User-facing name for the UAC secure-desktop consent host.
                        Name = r.ProcessName.Equals("consent", StringComparison.OrdinalIgnoreCase)
                            ? "用户账户控制"
                            : r.ProcessName,
                        TargetPath = r.ExePath,
                        WindowTitle = r.MainTitle,
                        Windows = new List<nint>(r.Windows)
                    };

                    if (runningIconResolver is not null)
                    {
                        var icon = runningIconResolver(r);
                        // A resolved icon that is null or reported as a fallback is replaced by
                        // the window icon when one resolves; otherwise the fallback is kept.
                        if (icon is null || (isFallbackIcon?.Invoke(icon) ?? false))
                        {
                            if (windowIconResolver is not null && r.Windows.Count > 0)
                                icon = windowIconResolver(r.Windows) ?? icon;
                        }
                        newItem.Icon = icon;
                    }
                    else if (iconResolver is not null && !string.IsNullOrEmpty(r.ExePath))
                    {
                        var icon = iconResolver(r.ExePath);
                        if (icon is null || (isFallbackIcon?.Invoke(icon) ?? false))
                        {
                            if (windowIconResolver is not null && r.Windows.Count > 0)
                                icon = windowIconResolver(r.Windows) ?? icon;
                        }
                        newItem.Icon = icon;
                    }
                    else if (windowIconResolver is not null && r.Windows.Count > 0)
                    {
                        newItem.Icon = windowIconResolver(r.Windows);
                    }

                    items.Insert(ephemeralInsertIdx, newItem);
                    // Advancing the index keeps ephemerals added in this pass in the same order as
                    // the running list.
                    ephemeralInsertIdx++;
                }
            }

            // Phase 4: manage separator — present only when ephemerals exist.
            var hasEphemeral = items.Any(i => i.IsEphemeral);
            var sepIdx = FindSpecialIndex(items, "separator");
            // The separator exists only while at least one ephemeral exists, so it is added or
            // removed here on each merge.
            if (hasEphemeral && sepIdx < 0)
            {
                // Insert separator just before the first ephemeral item.
                var firstEph = 0;
                for (var idx = 0; idx < items.Count; idx++)
                {
                    if (items[idx].IsEphemeral)
                    {
                        firstEph = idx;
                        break;
                    }
                }
                items.Insert(firstEph, DockItem.Special("separator", "分隔线"));
            }
            else if (!hasEphemeral && sepIdx >= 0)
            {
                items.RemoveAt(sepIdx);
            }

            // Build exe-name -> running full path map for icon resolution of pinned items.
            var exePathByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in running)
            {
                if (string.IsNullOrEmpty(r.ExePath)) continue;
                var fileName = System.IO.Path.GetFileName(r.ExePath);
                // When several processes share a file name, the first one in the running list wins
                // the path.
                if (!string.IsNullOrEmpty(fileName) && !exePathByName.ContainsKey(fileName))
                    exePathByName[fileName] = r.ExePath;
            }

            // Phase 2: sync pinned app items running state and windows.
            // If a running pinned item's icon is missing or a fallback,
            // try to resolve it from the running process's actual path.
            foreach (var item in items)
            {
                if (item.IsSpecial || item.IsEphemeral) continue;
                if (string.IsNullOrEmpty(item.TargetPath)) continue;

                var fileName = System.IO.Path.GetFileName(item.TargetPath);
                bool processExists = !string.IsNullOrEmpty(fileName) && runningExes.Contains(fileName);

                item.IsRunning = processExists;

                // A pinned item matches by file name only, so a pinned path in one folder takes
                // the windows of a same-named exe started from another.
                if (processExists && windowsByExe.TryGetValue(fileName!, out var winInfo))
                {
                    // The windows list is copied so later edits to the item do not change the map
                    // shared by the merge.
                    item.Windows = new List<nint>(winInfo.Windows);
                    item.WindowTitle = winInfo.Title;

                    // If the icon is missing or falls back to the generic placeholder,
                    // attempt to resolve a custom icon from the actual running process.
                    if (item.Icon == null || (isFallbackIcon?.Invoke(item.Icon) ?? false))
                    {
                        ImageSource? freshIcon = null;

                        // 1. Try the path resolver if we know the exact running path.
                        if (iconResolver is not null && exePathByName.TryGetValue(fileName!, out var runningPath))
                        {
                            var exeIcon = iconResolver(runningPath);
                            if (exeIcon != null && !(isFallbackIcon?.Invoke(exeIcon) ?? false))
                                freshIcon = exeIcon;
                        }

                        // 2. If that failed, fall back to window-based icon resolution.
                        if (freshIcon == null && windowIconResolver is not null && winInfo.Windows.Count > 0)
                            freshIcon = windowIconResolver(winInfo.Windows);

                        if (freshIcon != null)
                            item.Icon = freshIcon;
                    }
                }
                else if (item.Windows.Count > 0)
                {
                    item.Windows = new List<nint>();
                    item.WindowTitle = string.Empty;
                }
            }
        }

        /// <summary>
        /// Determines what a user-requested window toggle should do, based on the
        /// persisted MRU Windows list (most-recent-first) and the current foreground HWND.
        ///
        /// Rules:
        /// - If the foreground window belongs to this app's window list, the request is a
        ///   cycle (with multiple windows) or a minimize (single window).
        /// - Otherwise, activate the first window the iconic check reports as minimized.
        /// - If there is none, activate the most-recently-used one.
        /// </summary>
        public static WindowToggleResult DetermineWindowToggleAction(
            IReadOnlyList<nint> windows,
            nint foregroundWindow,
            Func<nint, bool>? isIconicFunc = null)
        {
            // A zero handle is dropped first, so an empty or all-zero list gives None rather than
            // activating nothing.
            var valid = windows.Where(w => w != nint.Zero).ToList();
            if (valid.Count == 0)
                return new WindowToggleResult(WindowToggleActionKind.None, nint.Zero);

            // The list is most-recent-first, so the foreground window's successor is the next one
            // back. With three windows and the foreground at index 2, (2+1)%3 wraps to 0.
            var index = valid.IndexOf(foregroundWindow);
            if (index >= 0)
            {
                if (valid.Count > 1)
                {
                    var next = valid[(index + 1) % valid.Count];
                    return new WindowToggleResult(WindowToggleActionKind.ActivateWindow, next);
                }
                return new WindowToggleResult(WindowToggleActionKind.MinimizeForeground, foregroundWindow);
            }

            // Foreground isn't one of our app's windows: bring back a minimized window first.
            if (isIconicFunc is not null)
            {
                // FirstOrDefault returns zero when none is iconic; zero handles were removed
                // above, so zero cannot be a real match.
                var firstMinimized = valid.FirstOrDefault(isIconicFunc);
                if (firstMinimized != nint.Zero)
                    return new WindowToggleResult(WindowToggleActionKind.ActivateWindow, firstMinimized);
            }

            return new WindowToggleResult(WindowToggleActionKind.ActivateWindow, valid[0]);
        }

        private static int FindSpecialIndex(IList<DockItem> items, string specialKey)
        {
            for (var i = 0; i < items.Count; i++)
            {
                if (items[i].IsSpecial && items[i].SpecialKey == specialKey)
                    return i;
            }
            return -1;
        }

        internal static void EnsureAnchoredUtilities(IList<DockItem> items)
        {
            // The two left anchors are placed first so that indices 0 and 1 are fixed before the
            // right group is arranged.
            EnsureAtIndex(items, "workbench", "工作台", 0);
            EnsureAtIndex(items, "launchpad", "启动台", 1);

            var ccIdx = FindSpecialIndex(items, "controlcenter");
            var trashIdx = FindSpecialIndex(items, "trash");

            if (trashIdx < 0)
            {
                // Default location: if control center already exists, insert
                // before it; otherwise append at the end.
                var insertPos = ccIdx >= 0 ? ccIdx : items.Count;
                // trashIdx is set to the insert position because the inserted item now sits there.
                items.Insert(insertPos, DockItem.Special("trash", "废纸篓"));
                trashIdx = insertPos;
            }

            var addIdx = FindSpecialIndex(items, "add");
            if (addIdx < 0)
            {
                // Insert at trash's position, just before trash, so the right group stays together.
                items.Insert(trashIdx, DockItem.Special("add", "添加应用"));
            }

            // Recompute after possible inserts above.
            ccIdx = FindSpecialIndex(items, "controlcenter");
            if (ccIdx < 0)
            {
                items.Add(DockItem.Special("controlcenter", "控制中心"));
            }
            else if (ccIdx != items.Count - 1)
            {
                var cc = items[ccIdx];
                items.RemoveAt(ccIdx);
                items.Add(cc);
            }
        }

        private static void EnsureAtIndex(IList<DockItem> items, string specialKey, string displayName, int targetIndex)
        {
            var existing = FindSpecialIndex(items, specialKey);
            // Clamping keeps the insert valid when the list is shorter than the target, for
            // example index 1 in an empty list gives 0.
            var clamped = Math.Clamp(targetIndex, 0, items.Count);

            if (existing < 0)
            {
                items.Insert(clamped, DockItem.Special(specialKey, displayName));
                return;
            }

            if (existing != targetIndex)
            {
                var itm = items[existing];
                items.RemoveAt(existing);
                // The clamp is recomputed after RemoveAt because the list is now one shorter.
                items.Insert(Math.Clamp(targetIndex, 0, items.Count), itm);
            }
        }
    }
}
