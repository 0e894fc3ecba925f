/*
 * Keeps a stage-manager group model (StageManagerEngine) in step with the real top-level windows,
 * and applies the engine's stash and restore decisions to those windows through
 * StageWindowStashGuard and StageWindowInterop. WinEvent hooks turn window activity into a
 * debounced call to RefreshAndApply. RefreshAndApply enumerates candidate windows, syncs the
 * engine, applies transitions, minimizes overflow windows, then publishes a snapshot to the strip
 * window and to StateChanged. User commands and the global hotkey follow the same pattern: the
 * engine returns stash and restore lists, ApplyTransitions carries them out, and state is
 * published. The shared flags _isTransitioning and _transitionGraceUntilTick, together with the
 * _restoredMonitorPin map, stop the service's own window moves from feeding back into further
 * syncs. Enable must run before any command has an effect, and Disable or Dispose puts stashed
 * windows back.
 */
using System.Drawing;

using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using SydaFen.Models;
using SydaFen.Services.Win32;
using SydaFen.Views.StageManager;

namespace SydaFen.Services.StageManager
{
    /// <summary>
    /// Owns the WinEvent hooks, two dispatcher timers, a hidden hotkey window and the strip window;
    /// all of these are released or stopped through Disable and Dispose.
    /// </summary>
    internal sealed class StageManagerService : IDisposable
    {
        /// <summary>
        /// Id passed to RegisterHotKey, UnregisterHotKey and matched against wParam in WndProc, so
        /// all three must use the same value.
        /// </summary>
        private const int HotkeyId = 0x5354;

        private readonly StageManagerEngine _engine = new();
        private readonly StageWindowStashGuard _stashGuard = new();
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// One-shot debounce for window events: QueueSync only starts it when idle, so the first
        /// event of a burst fixes the deadline; events at 0, 50 and 100 ms give a single refresh at
        /// 160 ms.
        /// </summary>
        private readonly DispatcherTimer _syncDebounce;
        /// <summary>
        /// Periodic thumbnail capture, started by Enable and stopped by Disable or
        /// RestoreAllSynchronously.
        /// </summary>
        private readonly DispatcherTimer _thumbTimer;
        /// <summary>
        /// Handles of the hooks that were installed successfully; a non-empty list means hooks are
        /// active.
        /// </summary>
        private readonly List<nint> _hooks = new();
        /// <summary>
        /// Passed to IsValidStageWindow so this process's own windows are never grouped or stashed.
        /// </summary>
        private readonly uint _ownPid = (uint)Environment.ProcessId;

        /// <summary>
        /// Held in a field so the delegate handed to native SetWinEventHook stays reachable for as
        /// long as the hooks can call it.
        /// </summary>
        private NativeMethods.WinEventDelegate? _winEventProc;
        private StageManagerStripWindow? _stripWindow;
        private HwndSource? _hotkeySource;
        private bool _enabled;
        private bool _disposed;
        /// <summary>
        /// True while this service is moving, stashing or restoring windows; RefreshAndApply and
        /// OnWinEvent return at once so those moves do not trigger another sync.
        /// </summary>
        private bool _isTransitioning;
        /// <summary>
        /// Set between move/size start and end events; syncs and thumbnail captures wait while it
        /// is true.
        /// </summary>
        private bool _isUserDraggingWindow;
        private bool _thumbRefreshing;
        /// <summary>
        /// TickCount64 deadline after a transition; window events before it are treated as echoes
        /// of our own moves and ignored.
        /// </summary>
        private long _transitionGraceUntilTick;
        /// <summary>
        /// Per-window monitor key with an expiry tick; until expiry, enumeration reports this key
        /// instead of the window's current monitor, so a window that was just moved or restored
        /// keeps its intended monitor.
        /// </summary>
        private readonly Dictionary<nint, (string MonitorKey, long UntilTick)> _restoredMonitorPin = new();

        public event Action<StageManagerState>? StateChanged;

        /// <summary>
        /// Builds a fresh engine snapshot on each read.
        /// </summary>
        public StageManagerState CurrentState => _engine.Snapshot();

        public bool IsEnabled => _enabled;

        /// <summary>
        /// Both timers are bound to the given dispatcher at Background priority, so their ticks run
        /// on that dispatcher's thread; neither starts here.
        /// </summary>
        public StageManagerService(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            _syncDebounce = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(160)
            };
            _syncDebounce.Tick += (_, _) =>
            {
                // Stopping first turns the repeating timer into a one-shot that QueueSync can arm
                // again.
                _syncDebounce.Stop();
                RefreshAndApply();
            };

            _thumbTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
            {
                Interval = TimeSpan.FromSeconds(4.5)
            };
            // The task is discarded because RefreshThumbnailsAsync catches its own exceptions.
            _thumbTimer.Tick += (_, _) => _ = RefreshThumbnailsAsync();
        }

        public static void RecoverOrphanedOnStartup()
        {
            // Uses a separate guard instance, so it needs no service or Enable call and does not
            // touch _stashGuard.
            new StageWindowStashGuard().RecoverOrphanedSnapshotsOnStartup();
        }

        public void ApplySettings(AppSettings settings)
        {
            if (_disposed)
                return;

            // The previous limit is captured before assignment so a change can be detected below.
            var prevPerMonitor = _engine.MaxVisibleWindowsPerMonitor;
            // Clamped to 0..6, for example 10 becomes 6. Group count is clamped to 4..24, so 2
            // becomes 4.
            var newPerMonitor = Math.Clamp(settings.StageManagerMaxVisibleWindowsPerMonitor, 0, 6);
            _engine.MaxSidebarGroups = Math.Clamp(settings.StageManagerMaxGroups, 4, 24);
            _engine.MaxVisibleWindowsPerMonitor = newPerMonitor;

            var wantEnabled = settings.StageManagerEnabled && !SafeMode.Active;
            // Switching on or off returns at once, because Enable applies the strip configuration
            // and hotkey itself, and Disable tears them down.
            if (wantEnabled != _enabled)
            {
                if (wantEnabled)
                    Enable(settings);
                else
                    Disable();
                return;
            }

            if (!_enabled)
                return;

            _stripWindow?.ApplyConfiguration(settings);
            // Re-registered on every call so a changed key or modifier replaces the old
            // registration.
            RegisterGlobalHotkey(settings);

            // A full refresh only when the per-monitor limit changed to a non-zero value, for
            // example 3 to 2, which can minimize overflow windows; 3 to 0 only re-evaluates
            // auto-hide.
            if (newPerMonitor != prevPerMonitor && newPerMonitor > 0)
            {
                RefreshAndApply();
                return;
            }

            EvaluateAutoHide();
        }

        public void Enable(AppSettings settings)
        {
            // Setting _enabled before RefreshAndApply is required, since RefreshAndApply returns
            // early while it is false.
            if (_disposed || _enabled)
                return;

            _enabled = true;
            _engine.MaxSidebarGroups = Math.Clamp(settings.StageManagerMaxGroups, 4, 24);
            _engine.MaxVisibleWindowsPerMonitor = Math.Clamp(settings.StageManagerMaxVisibleWindowsPerMonitor, 0, 6);
            InstallHooks();
            RegisterGlobalHotkey(settings);
            EnsureStripWindow(settings);
            RefreshAndApply();
            _thumbTimer.Start();
        }

        public void Disable()
        {
            // Order matters: timers and hooks stop before windows are restored, so no sync or
            // event runs against a half-restored state.
            if (!_enabled)
                return;

            _enabled = false;
            _syncDebounce.Stop();
            _thumbTimer.Stop();
            UninstallHooks();
            UnregisterGlobalHotkey();

            _stashGuard.RestoreAllSynchronously();

            // Clears the model's stash flags so published state matches the now-visible windows;
            // the strip is hidden, not closed, so Enable can reuse it.
            foreach (var group in _engine.AllGroups)
                foreach (var win in group.Windows)
                    win.IsStashed = false;

            _stripWindow?.HideStrip();
        }

        /// <summary>
        /// Unlike Disable, this leaves hooks and _enabled in place, so a later window event can
        /// start the debounce timer again.
        /// </summary>
        public void RestoreAllSynchronously()
        {
            _syncDebounce.Stop();
            _thumbTimer.Stop();
            _stashGuard.RestoreAllSynchronously();
        }

        /// <summary>
        /// Engine decides which windows change; the restored group is activated here, unlike the
        /// split and hide commands.
        /// </summary>
        public void SwitchToGroup(string groupId)
        {
            if (!_enabled || _disposed)
                return;

            var (toStash, toRestore) = _engine.SwitchToGroup(groupId);
            ApplyTransitions(toStash, toRestore, activateRestored: true);
            PublishState();
            EvaluateAutoHide();
        }

        public void MergeGroupIntoActive(string groupId, string? targetMonitorKey = null)
        {
            if (!_enabled || _disposed)
                return;

            // A null targetMonitorKey is passed through for the engine to resolve.
            var (toStash, toRestore) = _engine.MergeGroupIntoActive(groupId, targetMonitorKey);
            ApplyTransitions(toStash, toRestore, activateRestored: true);
            PublishState();
            EvaluateAutoHide();
        }

        /// <summary>
        /// Moves every window of the group onto the monitor under the drop point, centred on that
        /// point with a cascade, then reassigns the group to that monitor in the engine.
        /// </summary>
        public void DropGroupAtScreenPoint(string groupId, int screenX, int screenY)
        {
            if (!_enabled || _disposed)
                return;

            var group = _engine.AllGroups.FirstOrDefault(g => g.GroupId == groupId);
            if (group is null)
                return;

            var targetKey = StageWindowInterop.GetMonitorKeyForPoint(screenX, screenY);
            // When no work area is found for that monitor, the whole virtual screen bounds are
            // used for clamping instead.
            if (!StageWindowInterop.TryGetMonitorWorkArea(targetKey, out var work))
            {
                var vs = SydaFen.Services.Win32.DisplayScreen.VirtualScreen;
                work = new StageWindowInterop.RECT { Left = vs.Left, Top = vs.Top, Right = vs.Right, Bottom = vs.Bottom };
            }

            // Blocks hook-driven syncs during the moves and cancels any pending one, which would
            // otherwise run against the old monitor assignment.
            _isTransitioning = true;
            _syncDebounce.Stop();
            try
            {
                var tick = Environment.TickCount64;
                var offsetIndex = 0;
                foreach (var win in group.Windows)
                {
                    // Zero or destroyed handles are skipped and do not advance the cascade offset.
                    if (win.Hwnd == nint.Zero || !StageWindowInterop.IsWindow(win.Hwnd))
                        continue;

                    if (win.IsStashed)
                    {
                        // Restored without showing, so the window can be positioned before it
                        // becomes visible.
                        _stashGuard.RestoreWindow(win.Hwnd, showWindow: false);
                        win.IsStashed = false;
                    }

                    // A minimized window is restored first so its size and position can be set.
                    if (StageWindowInterop.IsIconic(win.Hwnd))
                        StageWindowInterop.ShowWindow(win.Hwnd, StageWindowInterop.SW_RESTORE);

                    var wasMaximized = StageWindowInterop.IsZoomed(win.Hwnd);
                    var crossingMonitor = !string.Equals(win.MonitorKey, targetKey, StringComparison.OrdinalIgnoreCase);

                    // A maximized window leaving its monitor is restored so it can be moved, then
                    // maximized again on the target below; a maximized window staying on the same
                    // monitor is left as it is.
                    if (wasMaximized && crossingMonitor)
                        StageWindowInterop.ShowWindow(win.Hwnd, StageWindowInterop.SW_RESTORE);

                    if (!wasMaximized || crossingMonitor)
                    {
                        // Fallback size when the rect cannot be read or is smaller than 120x80.
                        var ww = 1000;
                        var wh = 700;
                        if (StageWindowInterop.GetWindowRect(win.Hwnd, out var r) && r.Width >= 120 && r.Height >= 80)
                        {
                            ww = r.Width;
                            wh = r.Height;
                        }

                        // At least 240x180 and at most the work area; Math.Max keeps the upper
                        // bound from falling below the lower one on a tiny work area, which
                        // Math.Clamp would reject.
                        ww = Math.Clamp(ww, 240, Math.Max(240, work.Width));
                        wh = Math.Clamp(wh, 180, Math.Max(180, work.Height));

                        // Each further window is offset 28 px right and down. Example: drop at
                        // (1000,500), window 800x600, second window (offset 1) gives baseX 628 and
                        // baseY 228; on a 1920x1040 work area maxX is 1120 and maxY is 440, so the
                        // window lands at (628,228).
                        var baseX = screenX - ww / 2 + offsetIndex * 28;
                        var baseY = screenY - wh / 2 + offsetIndex * 28;
                        // Math.Max keeps the clamp range valid when the window is as wide or tall
                        // as the work area, pinning it to the left or top edge.
                        var maxX = Math.Max(work.Left, work.Right - ww);
                        var maxY = Math.Max(work.Top, work.Bottom - wh);
                        var x = Math.Clamp(baseX, work.Left, maxX);
                        var y = Math.Clamp(baseY, work.Top, maxY);

                        StageWindowInterop.SetWindowPos(win.Hwnd, nint.Zero, x, y, ww, wh,
                            StageWindowInterop.SWP_NOACTIVATE);

                        if (wasMaximized && crossingMonitor)
                            StageWindowInterop.ShowWindow(win.Hwnd, StageWindowInterop.SW_MAXIMIZE);
                    }

                    win.MonitorKey = targetKey;
                    // Pins the new monitor for 1.5 s, so the next enumeration does not report a
                    // stale monitor while the move settles.
                    _restoredMonitorPin[win.Hwnd] = (targetKey, tick + 1500);
                    offsetIndex++;
                }

                // The engine model is updated only after all windows have been moved.
                _engine.MoveGroupToMonitor(groupId, targetKey);

                var primary = group.PrimaryWindow;
                if (primary is not null && primary.Hwnd != nint.Zero)
                    RunningAppsService.ActivateWindow(primary.Hwnd);

                // Events arriving in the next 500 ms are ignored as echoes of these moves.
                _transitionGraceUntilTick = Environment.TickCount64 + 500;
            }
            finally
            {
                _isTransitioning = false;
            }

            PublishState();
            EvaluateAutoHide();
        }

        public void SplitAllFromGroup(string groupId)
        {
            if (!_enabled || _disposed)
                return;

            // Split windows are not activated.
            var (toStash, toRestore) = _engine.SplitAllFromGroup(groupId);
            ApplyTransitions(toStash, toRestore, activateRestored: false);
            PublishState();
            EvaluateAutoHide();
        }

        public bool TryMergeAppIntoActive(IReadOnlyList<nint> hwnds, string? exePathOrName)
        {
            if (!_enabled || _disposed)
                return false;

            // Resolved before searching, so the pending-merge path below uses the same monitor.
            var targetKey = ResolveTargetMonitorKey();
            var group = FindGroupForApp(hwnds, exePathOrName);
            if (group is not null)
            {
                // Returns true only when an existing group was found and merged.
                MergeGroupIntoActive(group.GroupId, targetKey);
                return true;
            }

            if (!string.IsNullOrWhiteSpace(exePathOrName))
            {
                // A path is reduced to its file name with extension, for example a path ending in
                // tool.exe becomes tool.exe; a bare name is kept as given.
                var proc = exePathOrName.Contains('\\') || exePathOrName.Contains('/')
                    ? System.IO.Path.GetFileName(exePathOrName)
                    : exePathOrName;
                // With no matching group, the app is recorded in the engine as a pending merge for
                // that monitor, and false is returned.
                _engine.AddPendingMergeApp(proc, targetKey);
            }

            return false;
        }

        /// <summary>
        /// Picks the monitor in this order: the foreground window's (unless it is the desktop),
        /// then the cursor's, then the strip's active monitor, then the primary monitor.
        /// </summary>
        private string ResolveTargetMonitorKey()
        {
            var fg = StageWindowInterop.GetForegroundWindow();
            if (fg != nint.Zero && !StageWindowInterop.IsDesktopBackgroundWindow(fg))
                return StageWindowInterop.GetMonitorKeyForWindow(fg);

            if (StageWindowInterop.GetCursorPos(out var pt))
                return StageWindowInterop.GetMonitorKeyForPoint(pt.X, pt.Y);

            return _stripWindow?.ActiveMonitorKey ?? StageWindowInterop.GetPrimaryMonitorKey();
        }

        /// <summary>
        /// Returns false without doing anything when no group matches, when the group is already
        /// active on its monitor, or when none of its windows is stashed.
        /// </summary>
        public bool TrySwitchToApp(IReadOnlyList<nint> hwnds, string? exePathOrName)
        {
            if (!_enabled || _disposed)
                return false;

            var group = FindGroupForApp(hwnds, exePathOrName);
            if (group is null)
                return false;

            var monitorActive = _engine.GetActiveGroupForMonitor(group.MonitorKey);
            if (monitorActive is not null && monitorActive.GroupId == group.GroupId)
                return false;

            var stashed = group.Windows.Any(w => w.IsStashed);
            if (!stashed)
                return false;

            SwitchToGroup(group.GroupId);
            return true;
        }

        /// <summary>
        /// Matching by handle is tried first and wins; the first group in AllGroups order with any
        /// listed handle is returned.
        /// </summary>
        private StageGroup? FindGroupForApp(IReadOnlyList<nint> hwnds, string? exePathOrName)
        {
            if (hwnds.Count > 0)
            {
                var byHwnd = _engine.AllGroups.FirstOrDefault(g =>
                    g.Windows.Any(w => hwnds.Contains(w.Hwnd)));
                if (byHwnd is not null)
                    return byHwnd;
            }

            if (!string.IsNullOrWhiteSpace(exePathOrName))
            {
                // Second pass compares the full path with ExePath, or the name without extension
                // with ProcessName, both ignoring case; a path ending in notepad.exe matches
                // ProcessName "notepad".
                var fileName = System.IO.Path.GetFileNameWithoutExtension(exePathOrName);
                return _engine.AllGroups.FirstOrDefault(g =>
                    g.Windows.Any(w =>
                        string.Equals(w.ExePath, exePathOrName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(w.ProcessName, fileName, StringComparison.OrdinalIgnoreCase)));
            }

            return null;
        }

        public void SplitWindowFromActive(nint hwnd)
        {
            if (!_enabled || _disposed)
                return;

            var (toStash, toRestore) = _engine.SplitWindowFromActive(hwnd);
            ApplyTransitions(toStash, toRestore, activateRestored: false);
            PublishState();
            EvaluateAutoHide();
        }

        public void HideActiveToDesktop(string? monitorKey = null)
        {
            if (!_enabled || _disposed)
                return;

            var (toStash, toRestore) = _engine.HideActiveToDesktop(monitorKey);
            ApplyTransitions(toStash, toRestore, activateRestored: false);
            PublishState();
            EvaluateAutoHide();
        }

        /// <summary>
        /// Runs without the enabled check. Each window is unstashed before WM_CLOSE is posted;
        /// posting returns without waiting, so the model is brought up to date by a debounced sync
        /// rather than at once.
        /// </summary>
        public void CloseGroupWindows(string groupId)
        {
            var group = _engine.AllGroups.FirstOrDefault(g => g.GroupId == groupId);
            if (group is null)
                return;

            // Iterates over a copy of the window list.
            foreach (var win in group.Windows.ToList())
            {
                _stashGuard.RestoreWindow(win.Hwnd, showWindow: false);
                win.IsStashed = false;
                NativeMethods.PostMessage(win.Hwnd, NativeMethods.WM_CLOSE, nint.Zero, nint.Zero);
            }

            QueueSync();
        }

        public void BlacklistProcess(string processName)
        {
            if (string.IsNullOrWhiteSpace(processName))
                return;

            var settings = App.CurrentApp?.Settings;
            if (settings is null)
                return;

            // Persisted first, so the refresh below reads the updated blacklist through
            // App.CurrentApp.Settings.
            settings.StageManagerBlacklist.Add(processName);
            App.CurrentApp?.SaveSettings();

            // Every window of any group containing the process is unstashed, not only that
            // process's windows; the matching ignores case.
            foreach (var group in _engine.AllGroups.Where(g =>
                         g.Windows.Any(w => w.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase))))
            {
                foreach (var win in group.Windows)
                {
                    _stashGuard.RestoreWindow(win.Hwnd, showWindow: false);
                    win.IsStashed = false;
                }
            }

            // The refresh enumerates with the new blacklist, so the blacklisted windows drop out
            // of the groups.
            RefreshAndApply();
        }

        private void EnsureStripWindow(AppSettings settings)
        {
            // A closed strip window is replaced; the Closed handler clears the field so the next
            // call creates a new one.
            if (_stripWindow is null || _stripWindow.IsClosed)
            {
                _stripWindow = new StageManagerStripWindow(this);
                _stripWindow.Closed += (_, _) => _stripWindow = null;
            }
            _stripWindow.ApplyConfiguration(settings);
            _stripWindow.Show();
        }

        /// <summary>
        /// Main sync step: read live windows, let the engine decide, apply the result, then
        /// publish.
        /// </summary>
        private void RefreshAndApply()
        {
            if (!_enabled || _disposed || _isTransitioning)
                return;

            // While a window is being dragged, or while the polled GetAsyncKeyState key is down
            // (high bit set), the sync is requeued and retried every 160 ms until release.
            if (_isUserDraggingWindow || (StageWindowInterop.GetAsyncKeyState(0x01) & 0x8000) != 0)
            {
                QueueSync();
                return;
            }

            // A default AppSettings is used when none is loaded, giving an empty blacklist.
            var settings = App.CurrentApp?.Settings ?? new AppSettings();
            var candidates = EnumerateCandidateWindows(settings.StageManagerBlacklist);

            var fg = StageWindowInterop.GetForegroundWindow();
            // Click-desktop-to-hide applies only when the desktop is foreground, the cursor is
            // over the desktop background, and that monitor has an active group; the normal sync
            // is then skipped for this round.
            if (settings.StageManagerClickDesktopToHide
                && StageWindowInterop.IsDesktopBackgroundWindow(fg)
                && StageWindowInterop.GetCursorPos(out var cursor))
            {
                if (StageWindowInterop.IsPointOnDesktopBackground(cursor))
                {
                    var desktopMonitorKey = StageWindowInterop.GetMonitorKeyForPoint(cursor.X, cursor.Y);
                    if (_engine.GetActiveGroupForMonitor(desktopMonitorKey) is not null)
                    {
                        var (hideStash, hideRestore) = _engine.HideActiveToDesktop(desktopMonitorKey);
                        ApplyTransitions(hideStash, hideRestore, activateRestored: false);
                        PublishState();
                        EvaluateAutoHide();
                        return;
                    }
                }
            }

            var (toStash, toRestore) = _engine.SyncWindows(candidates, fg);

            ApplyTransitions(toStash, toRestore, activateRestored: false);

            // Windows beyond the per-monitor visible limit are minimized without activation; the
            // grace period here is 350 ms.
            var overflow = _engine.ComputeOverflowWindowsToMinimize(candidates, fg);
            if (overflow.Count > 0)
            {
                _isTransitioning = true;
                try
                {
                    foreach (var win in overflow)
                    {
                        if (win.Hwnd != nint.Zero && StageWindowInterop.IsWindow(win.Hwnd))
                        {
                            // The asynchronous call does not wait on the target window; the model
                            // is marked minimized right away.
                            StageWindowInterop.ShowWindowAsync(win.Hwnd, StageWindowInterop.SW_SHOWMINNOACTIVE);
                            win.IsMinimized = true;
                        }
                    }

                    _transitionGraceUntilTick = Environment.TickCount64 + 350;
                }
                finally
                {
                    _isTransitioning = false;
                }
            }

            PublishState();
            EvaluateAutoHide();
        }

        /// <summary>
        /// Stashes first, then restores, then activates, all under _isTransitioning so hook events
        /// raised by these changes are ignored.
        /// </summary>
        private void ApplyTransitions(
            IReadOnlyList<StageWindowInfo> toStash,
            IReadOnlyList<StageWindowInfo> toRestore,
            bool activateRestored)
        {
            // An empty call with activation requested still runs, so the active group's primary
            // window is brought forward.
            if (toStash.Count == 0 && toRestore.Count == 0 && !activateRestored)
                return;

            _isTransitioning = true;
            _syncDebounce.Stop();

            try
            {
                foreach (var win in toStash)
                {
                    // Windows already stashed are skipped, which also makes a repeated list
                    // harmless.
                    if (win.IsStashed)
                        continue;

                    // A thumbnail is taken before stashing, using the cache first, then a 280x180
                    // capture, so the strip has an image while the window is hidden.
                    if (win.Thumbnail is null)
                        win.Thumbnail = WindowThumbnailService.PeekCached(win.Hwnd)
                                        ?? WindowThumbnailService.Capture(win.Hwnd, 280, 180);

                    _stashGuard.TryStashWindow(win);
                }

                // Every restored window gets a 1.2 s monitor pin.
                var restoredPinUntil = Environment.TickCount64 + 1200;
                // The active group's primary is looked up only when activation is requested;
                // otherwise activePrimary stays zero and nothing is deferred.
                var activateHwnd = activateRestored ? _engine.ActiveGroup?.PrimaryWindow?.Hwnd : null;
                var activePrimary = activateHwnd ?? nint.Zero;

                StageWindowInfo? chosenPrimary = null;
                var deferredActivation = false;
                var bestEffortActivation = nint.Zero;

                for (var i = 0; i < toRestore.Count; i++)
                {
                    var win = toRestore[i];
                    _restoredMonitorPin[win.Hwnd] = (win.MonitorKey, restoredPinUntil);

                    // The primary window is held back and restored last, shown, so it ends up in
                    // front.
                    if (activateRestored && activePrimary != nint.Zero && win.Hwnd == activePrimary)
                    {
                        chosenPrimary = win;
                    }
                    else if (_stashGuard.RestoreWindow(win.Hwnd, showWindow: false))
                    {
                        win.IsStashed = false;
                        bestEffortActivation = win.Hwnd;

                        // With several windows restored, each is raised to the top of the z-order
                        // without activation, so later entries in toRestore end above earlier
                        // ones.
                        if (toRestore.Count > 1)
                        {
                            StageWindowInterop.SetWindowPos(win.Hwnd, nint.Zero, 0, 0, 0, 0,
                                StageWindowInterop.SWP_NOMOVE | StageWindowInterop.SWP_NOSIZE | StageWindowInterop.SWP_NOACTIVATE);
                        }
                    }
                }

                if (chosenPrimary is not null)
                {
                    // A successful shown restore of the primary counts as its activation, and the
                    // fallback block below is skipped.
                    if (_stashGuard.RestoreWindow(chosenPrimary.Hwnd, showWindow: true))
                    {
                        chosenPrimary.IsStashed = false;
                        deferredActivation = true;
                    }
                }

                // Fallback when the primary was not restored here, for example because it was not
                // in toRestore or its restore failed.
                if (!deferredActivation && activateRestored)
                {
                    if (activePrimary != nint.Zero)
                    {
                        var activeGroup = _engine.ActiveGroup;
                        if (activeGroup is not null)
                        {
                            // The group's other windows are raised first, so the activated primary
                            // sits above them.
                            foreach (var w in activeGroup.Windows)
                            {
                                if (w.Hwnd != activePrimary)
                                {
                                    StageWindowInterop.SetWindowPos(w.Hwnd, nint.Zero, 0, 0, 0, 0,
                                        StageWindowInterop.SWP_NOMOVE | StageWindowInterop.SWP_NOSIZE | StageWindowInterop.SWP_NOACTIVATE);
                                }
                            }
                        }

                        RunningAppsService.ActivateWindow(activePrimary);
                    }
                    else if (bestEffortActivation != nint.Zero)
                    {
                        // With no primary available, the last window restored successfully is
                        // activated.
                        RunningAppsService.ActivateWindow(bestEffortActivation);
                    }
                }

                // Events in the next 500 ms are ignored as echoes of these changes.
                _transitionGraceUntilTick = Environment.TickCount64 + 500;
            }
            finally
            {
                _isTransitioning = false;
            }
        }

        /// <summary>
        /// Collects candidate windows in EnumWindows order; the callback returns true so
        /// enumeration always continues past rejected windows.
        /// </summary>
        private List<StageWindowInfo> EnumerateCandidateWindows(IReadOnlySet<string> blacklist)
        {
            var result = new List<StageWindowInfo>();

            StageWindowInterop.EnumWindows((hwnd, _) =>
            {
                if (!StageWindowInterop.IsValidStageWindow(hwnd, _ownPid, blacklist, out var pid, out var processName))
                    return true;

                var exePath = RunningAppsService.GetProcessExePath(pid);
                // AppKey is the lower-cased exe path, or the lower-cased process name when no path
                // can be read.
                var appKey = string.IsNullOrWhiteSpace(exePath)
                    ? processName.ToLowerInvariant()
                    : exePath.ToLowerInvariant();

                var title = StageWindowInterop.GetTitleSafe(hwnd);
                if (string.IsNullOrEmpty(title))
                    title = processName;

                var now = Environment.TickCount64;
                string? pinnedOverride = null;
                // Live pins override the monitor; expired ones are removed only here, when their
                // window is enumerated.
                if (_restoredMonitorPin.TryGetValue(hwnd, out var pin))
                {
                    if (now < pin.UntilTick)
                        pinnedOverride = pin.MonitorKey;
                    else
                        _restoredMonitorPin.Remove(hwnd);
                }

                var isMinimized = StageWindowInterop.IsIconic(hwnd);
                var isStashed = _stashGuard.IsStashed(hwnd);

                var bounds = System.Windows.Rect.Empty;
                // Bounds stay empty for minimized, stashed or zero-sized windows.
                if (!isMinimized && !isStashed
                    && StageWindowInterop.GetWindowRect(hwnd, out var wr)
                    && wr.Width > 0 && wr.Height > 0)
                {
                    bounds = new Rect(wr.Left, wr.Top, wr.Width, wr.Height);
                }

                // A minimized window keeps the monitor of the group that already holds it.
                string? preferKey = isMinimized
                    ? _engine.AllGroups.FirstOrDefault(g => g.Windows.Any(w => w.Hwnd == hwnd))?.MonitorKey
                    : null;

                result.Add(new StageWindowInfo
                {
                    Hwnd = hwnd,
                    Pid = pid,
                    AppKey = appKey,
                    MonitorKey = pinnedOverride
                                 ?? _stashGuard.GetStashedMonitorKey(hwnd)
                                 ?? preferKey
                                 ?? StageWindowInterop.GetMonitorKeyForWindow(hwnd),
                    ProcessName = processName,
                    ExePath = exePath,
                    Title = title,
                    Icon = string.IsNullOrWhiteSpace(exePath)
                        ? null
                        : IconService.GetIconSource(exePath),
                    Thumbnail = WindowThumbnailService.PeekCached(hwnd),
                    IsElevated = false,
                    IsMaximized = StageWindowInterop.IsZoomed(hwnd),
                    IsMinimized = isMinimized,
                    IsStashed = isStashed,
                    Bounds = bounds
                });

                return true;
            }, nint.Zero);

            return result;
        }

        public void RequestThumbnailRefresh()
        {
            if (_enabled && !_disposed)
                _ = RefreshThumbnailsAsync();
        }

        /// <summary>
        /// Captures fresh thumbnails in small batches while the strip is visible, skipping rounds
        /// during drags, held key, or an unfinished previous round.
        /// </summary>
        private async Task RefreshThumbnailsAsync()
        {
            if (!_enabled || _disposed || _thumbRefreshing || _isUserDraggingWindow)
                return;

            if ((StageWindowInterop.GetAsyncKeyState(0x01) & 0x8000) != 0)
                return;

            if (_stripWindow is null || !_stripWindow.IsStripCurrentlyVisible)
                return;

            _thumbRefreshing = true;
            try
            {
                // At most two visible windows per round; OrderBy on a bool puts windows without a
                // thumbnail first. With five visible windows, three of them lacking images, two of
                // those three are captured now and the rest on later ticks.
                var windows = _engine.AllGroups
                    .SelectMany(g => g.Windows)
                    .Where(w => !w.IsStashed && !w.IsMinimized)
                    .OrderBy(w => w.Thumbnail is not null)
                    .Take(2)
                    .ToList();

                var newlyPopulated = false;
                foreach (var win in windows)
                {
                    if (_disposed || !_enabled)
                        break;

                    var wasNull = win.Thumbnail is null;
                    // Capture runs on the thread pool; when started from the dispatcher thread, as
                    // the timer does, the assignment below resumes on that thread.
                    var thumb = await Task.Run(() => WindowThumbnailService.Capture(win.Hwnd, 280, 180));
                    if (thumb is not null)
                    {
                        win.Thumbnail = thumb;
                        if (wasNull)
                            newlyPopulated = true;
                    }
                }

                // State is published only when a missing thumbnail was filled; replacing an
                // existing image does not publish.
                if (newlyPopulated && _enabled && !_disposed)
                    PublishState();
            }
            catch
            {
            }
            finally
            {
                _thumbRefreshing = false;
            }
        }

        /// <summary>
        /// Decides strip visibility in this order: no settings or "always" shows it, "hover" hides
        /// it, auto-hide off shows it, no primary window or desktop hidden shows it, otherwise the
        /// engine's overlap test decides.
        /// </summary>
        private void EvaluateAutoHide()
        {
            if (_stripWindow is null)
                return;

            var settings = App.CurrentApp?.Settings;
            if (settings is null)
            {
                _stripWindow.SetAutoHidden(false);
                return;
            }

            if (string.Equals(settings.StageManagerDisplayMode, "hover", StringComparison.OrdinalIgnoreCase))
            {
                _stripWindow.SetAutoHidden(true);
                return;
            }

            if (string.Equals(settings.StageManagerDisplayMode, "always", StringComparison.OrdinalIgnoreCase))
            {
                _stripWindow.SetAutoHidden(false);
                return;
            }

            if (!settings.StageManagerAutoHide)
            {
                _stripWindow.SetAutoHidden(false);
                return;
            }

            var activeGroup = _engine.GetActiveGroupForMonitor(_stripWindow.ActiveMonitorKey);
            var primary = activeGroup?.PrimaryWindow;
            if (primary is null || _engine.DesktopHidden)
            {
                _stripWindow.SetAutoHidden(false);
                return;
            }

            // A maximized primary is passed with an empty rect; the engine receives the maximized
            // flag instead.
            var maximized = StageWindowInterop.IsZoomed(primary.Hwnd);
            var windowRect = Rect.Empty;
            if (!maximized && StageWindowInterop.GetWindowRect(primary.Hwnd, out var r))
            {
                // Physical pixels are converted to DIPs with the strip's DPI so they compare with
                // TargetBoundsDip; at 150% scale, left 1920 px becomes 1280 DIP.
                var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(_stripWindow);
                windowRect = new Rect(
                    r.Left / dpi.DpiScaleX,
                    r.Top / dpi.DpiScaleY,
                    r.Width / dpi.DpiScaleX,
                    r.Height / dpi.DpiScaleY);
            }

            var shouldHide = StageManagerEngine.ShouldAutoHide(
                windowRect,
                _stripWindow.TargetBoundsDip,
                maximized,
                _engine.DesktopHidden);

            _stripWindow.SetAutoHidden(shouldHide);
        }

        private void PublishState()
        {
            // One snapshot is shared by the strip and StateChanged subscribers.
            var state = _engine.Snapshot();
            _stripWindow?.UpdateState(state);
            StateChanged?.Invoke(state);
        }

        /// <summary>
        /// Returns early when any hook exists, so hooks that failed to install are not retried
        /// until UninstallHooks clears the list.
        /// </summary>
        private void InstallHooks()
        {
            if (_hooks.Count > 0)
                return;

            _winEventProc ??= OnWinEvent;
            // Out-of-context hooks call back on the installing thread through its message loop;
            // events from this process are skipped.
            var flags = NativeMethods.WINEVENT_OUTOFCONTEXT | NativeMethods.WINEVENT_SKIPOWNPROCESS;

            // Each pair is an inclusive event range: foreground changes, create through destroy,
            // show through hide, and move/size start through end.
            var events = new[]
            {
                NativeMethods.SetWinEventHook(
                    NativeMethods.EVENT_SYSTEM_FOREGROUND,
                    NativeMethods.EVENT_SYSTEM_FOREGROUND,
                    nint.Zero, _winEventProc, 0, 0, flags),
                NativeMethods.SetWinEventHook(
                    NativeMethods.EVENT_OBJECT_CREATE,
                    NativeMethods.EVENT_OBJECT_DESTROY,
                    nint.Zero, _winEventProc, 0, 0, flags),
                NativeMethods.SetWinEventHook(
                    NativeMethods.EVENT_OBJECT_SHOW,
                    NativeMethods.EVENT_OBJECT_HIDE,
                    nint.Zero, _winEventProc, 0, 0, flags),
                NativeMethods.SetWinEventHook(
                    NativeMethods.EVENT_SYSTEM_MOVESIZESTART,
                    NativeMethods.EVENT_SYSTEM_MOVESIZEEND,
                    nint.Zero, _winEventProc, 0, 0, flags)
            };

            foreach (var h in events)
            {
                // Zero handles from failed installs are dropped.
                if (h != nint.Zero)
                    _hooks.Add(h);
            }
        }

        private void UninstallHooks()
        {
            // Clearing the list lets InstallHooks run again on the next Enable.
            foreach (var hook in _hooks)
                NativeMethods.UnhookWinEvent(hook);
            _hooks.Clear();
        }

        private void OnWinEvent(
            nint hook,
            uint eventType,
            nint hwnd,
            int idObject,
            int idChild,
            uint thread,
            uint time)
        {
            if (!_enabled || _disposed || _isTransitioning)
                return;

            // Only whole-window events are handled; events for child objects are ignored.
            if (idObject != NativeMethods.OBJID_WINDOW)
                return;

            // A drag cancels any pending sync; syncing waits for the end event.
            if (eventType == NativeMethods.EVENT_SYSTEM_MOVESIZESTART)
            {
                _isUserDraggingWindow = true;
                _syncDebounce.Stop();
                return;
            }

            if (eventType == NativeMethods.EVENT_SYSTEM_MOVESIZEEND)
            {
                _isUserDraggingWindow = false;
                // The end of a drag queues a sync unless it falls inside a transition grace
                // period.
                if (Environment.TickCount64 >= _transitionGraceUntilTick)
                    QueueSync();
                return;
            }

            if (_isUserDraggingWindow)
                return;

            // Events inside the grace window are echoes of this service's own moves.
            if (Environment.TickCount64 < _transitionGraceUntilTick)
                return;

            QueueSync();
        }

        /// <summary>
        /// A running timer is not restarted, so a steady stream of events cannot push the sync
        /// beyond 160 ms after the first one.
        /// </summary>
        private void QueueSync()
        {
            if (!_syncDebounce.IsEnabled)
                _syncDebounce.Start();
        }

        private void RegisterGlobalHotkey(AppSettings settings)
        {
            // Unregistering first lets a changed combination replace the old one.
            UnregisterGlobalHotkey();

            // Key 0 means no hotkey, leaving it unregistered.
            if (settings.StageManagerHotkeyKey == 0)
                return;

            try
            {
                // The hidden source is created once and reused for later registrations.
                _hotkeySource ??= CreateHotkeySource();
                // The return value is not checked, so a combination that cannot be registered is
                // silently left inactive.
                StageWindowInterop.RegisterHotKey(
                    _hotkeySource.Handle,
                    HotkeyId,
                    settings.StageManagerHotkeyModifiers,
                    settings.StageManagerHotkeyKey);
            }
            catch
            {
                // ignore registration errors
            }
        }

        private void UnregisterGlobalHotkey()
        {
            if (_hotkeySource is null)
                return;

            try
            {
                StageWindowInterop.UnregisterHotKey(_hotkeySource.Handle, HotkeyId);
            }
            catch
            {
                // ignore unregister errors
            }
        }

        /// <summary>
        /// Creates a zero-size window that is never shown, used only to receive WM_HOTKEY through
        /// WndProc.
        /// </summary>
        private HwndSource CreateHotkeySource()
        {
            var source = new HwndSource(new HwndSourceParameters("FenriNor.StageHotkey")
            {
                Width = 0,
                Height = 0,
                WindowStyle = unchecked((int)0x80000000)
            });
            source.AddHook(WndProc);
            return source;
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // Set before Disable so concurrent commands and ApplySettings return early; Disable
            // runs before Close so stashed windows are restored before the strip goes away.
            _disposed = true;
            Disable();
            _stripWindow?.Close();
            _hotkeySource?.Dispose();
        }

        /// <summary>
        /// The hotkey cycles to the next group and activates it; every other message falls through
        /// with handled left unchanged.
        /// </summary>
        private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            const int WmHotkey = 0x0312;
            if (msg == WmHotkey && wParam.ToInt32() == HotkeyId)
            {
                handled = true;
                var (toStash, toRestore) = _engine.CycleNextGroup();
                ApplyTransitions(toStash, toRestore, activateRestored: true);
                PublishState();
                EvaluateAutoHide();
            }

            return nint.Zero;
        }
    }
}
