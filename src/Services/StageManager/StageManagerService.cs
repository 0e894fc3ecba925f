/*
 * Manages a stage-manager mode that sorts top-level windows into groups per monitor, hides
 * (stashes) background groups, and shows them in a strip window. WinEvent hooks, a debounce timer,
 * a thumbnail timer and a global hotkey feed into RefreshAndApply or the public group commands.
 * Each of these asks StageManagerEngine for lists of windows to stash and restore, carries them
 * out in ApplyTransitions through StageWindowStashGuard, then pushes an engine snapshot to the
 * strip and to StateChanged subscribers. The shared flags _isTransitioning and
 * _isUserDraggingWindow and the tick deadline _transitionGraceUntilTick keep the service's own
 * window moves, and the user's drags, from triggering resyncs. Commands do nothing until Enable
 * has run, and Disable asks the stash guard to restore stashed windows synchronously.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using SydaFen.Models;
using SydaFen.Services.Win32;

namespace SydaFen.Services.StageManager;

internal sealed class StageManagerService : IDisposable
{
    /// <summary>
    /// Raised by PublishState with the same engine snapshot the strip receives, after the strip has
    /// been updated.
    /// </summary>
    public event Action<StageManagerState>? StateChanged;

    private readonly Dispatcher _dispatcher;
    private readonly StageManagerEngine _engine = new();
    private readonly StageWindowStashGuard _stashGuard = new(null);
    /// <summary>
    /// One-shot 160 ms debounce. QueueSync never restarts it while it is running, so events at 0,
    /// 50 and 100 ms produce one RefreshAndApply at about 160 ms, counted from the first event.
    /// </summary>
    private readonly DispatcherTimer _syncDebounce;
    /// <summary>
    /// Fires every 4.5 s while enabled. It is started by Enable and stopped by Disable and
    /// RestoreAllSynchronously.
    /// </summary>
    private readonly DispatcherTimer _thumbTimer;
    /// <summary>
    /// Passed to IsValidStageWindow, together with the blacklist, when filtering candidate windows.
    /// </summary>
    private readonly uint _ownPid = (uint)Environment.ProcessId;
    /// <summary>
    /// Holds only the nonzero WinEvent hook handles. A non-empty list is what InstallHooks treats
    /// as "already installed".
    /// </summary>
    private readonly List<nint> _hooks = new();
    /// <summary>Monitor pins for windows we just restored, expiring after a grace period.</summary>
    private readonly Dictionary<nint, (string MonitorKey, long ExpiryTick)> _restoredMonitorPin = new();
    /// <summary>
    /// Kept in a field so the delegate handed to SetWinEventHook stays reachable for as long as the
    /// native hooks may call it.
    /// </summary>
    private NativeMethods.WinEventDelegate? _winEventProc;
    private SydaFen.Views.StageManager.StageManagerStripWindow? _stripWindow;
    /// <summary>
    /// Hidden window created on first hotkey registration. Its message hook receives WM_HOTKEY.
    /// </summary>
    private HwndSource? _hotkeySource;

    private const int HotkeyId = 0x5354;
    private bool _enabled;
    private bool _disposed;
    /// <summary>
    /// True while the service itself is moving, stashing or restoring windows. RefreshAndApply and
    /// OnWinEvent return early during that time.
    /// </summary>
    private bool _isTransitioning;
    private bool _isUserDraggingWindow;
    private bool _thumbRefreshing;
    /// <summary>
    /// TickCount64 deadline after a transition. Until then, OnWinEvent drops ordinary events so the
    /// echoes of the service's own restores and moves do not queue another sync.
    /// </summary>
    private long _transitionGraceUntilTick;

    /// <summary>
    /// Builds a fresh snapshot from the engine on every read.
    /// </summary>
    public StageManagerState CurrentState => _engine.Snapshot();
    public bool IsEnabled => _enabled;

    public StageManagerService(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _syncDebounce = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(160)
        };
        // Stopping first turns the repeating DispatcherTimer into a one-shot, so a refresh runs
        // once per QueueSync.
        _syncDebounce.Tick += (_, _) =>
        {
            _syncDebounce.Stop();
            RefreshAndApply();
        };

        _thumbTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromSeconds(4.5)
        };
        // The returned task is discarded; RefreshThumbnailsAsync catches its own exceptions.
        _thumbTimer.Tick += (_, _) => _ = RefreshThumbnailsAsync();
    }

    /// <summary>
    /// Uses its own guard instance, so it can run at startup before any service exists or is
    /// enabled.
    /// </summary>
    public static void RecoverOrphanedOnStartup()
    {
        var guard = new StageWindowStashGuard(null);
        guard.RecoverOrphanedSnapshotsOnStartup();
    }

    /// <summary>
    /// Clamps the limits into the engine, for example a max-visible value of 9 becomes 6 and a
    /// group count of 2 becomes 4. When the enabled state flips it only runs Enable or Disable.
    /// Otherwise, while enabled, it reapplies the strip configuration and hotkey, then either does
    /// a full refresh or only re-evaluates auto-hide.
    /// </summary>
    public void ApplySettings(AppSettings settings)
    {
        if (_disposed) return;
        var prevMaxVisible = _engine.MaxVisibleWindowsPerMonitor;
        var maxVisible = Math.Clamp(settings.StageManagerMaxVisibleWindowsPerMonitor, 0, 6);
        _engine.MaxSidebarGroups = Math.Clamp(settings.StageManagerMaxGroups, 4, 24);
        _engine.MaxVisibleWindowsPerMonitor = maxVisible;

        // Safe mode forces the feature off whatever the setting says.
        var wantEnabled = settings.StageManagerEnabled && !SafeMode.Active;
        if (wantEnabled != _enabled)
        {
            if (wantEnabled) Enable(settings);
            else Disable();
            return;
        }

        if (_enabled)
        {
            _stripWindow?.ApplyConfiguration(settings);
            // RegisterGlobalHotkey unregisters first, so calling it again with changed keys
            // replaces the old binding.
            RegisterGlobalHotkey(settings);
            // A full resync happens only when the visible limit changed to a positive value; a
            // change to 0 only re-evaluates auto-hide.
            if (maxVisible != prevMaxVisible && maxVisible > 0)
                RefreshAndApply();
            else
                EvaluateAutoHide();
        }
    }

    /// <summary>
    /// Order matters. _enabled is set first because RefreshAndApply returns early while it is
    /// false, and the strip is created before the first refresh so PublishState and
    /// EvaluateAutoHide have a window to update.
    /// </summary>
    public void Enable(AppSettings settings)
    {
        if (_disposed || _enabled) return;
        _enabled = true;
        _engine.MaxSidebarGroups = Math.Clamp(settings.StageManagerMaxGroups, 4, 24);
        _engine.MaxVisibleWindowsPerMonitor = Math.Clamp(settings.StageManagerMaxVisibleWindowsPerMonitor, 0, 6);

        InstallHooks();
        RegisterGlobalHotkey(settings);
        EnsureStripWindow(settings);
        RefreshAndApply();
        _thumbTimer.Start();
    }

    /// <summary>
    /// Timers and hooks are stopped before restoring, so no queued refresh stashes windows again
    /// midway. Afterwards the engine's models are marked unstashed so later snapshots match the
    /// screen. The strip is only hidden, and EnsureStripWindow reuses it on the next Enable.
    /// </summary>
    public void Disable()
    {
        if (!_enabled) return;
        _enabled = false;
        _syncDebounce.Stop();
        _thumbTimer.Stop();
        UninstallHooks();
        UnregisterGlobalHotkey();
        _stashGuard.RestoreAllSynchronously();

        foreach (var group in _engine.AllGroups)
        {
            foreach (var w in group.Windows)
                w.IsStashed = false;
        }

        _stripWindow?.HideStrip();
    }

    /// <summary>
    /// Unlike Disable, this leaves _enabled, the hooks and the hotkey in place and only halts the
    /// timers before the guard restores windows.
    /// </summary>
    public void RestoreAllSynchronously()
    {
        _syncDebounce.Stop();
        _thumbTimer.Stop();
        _stashGuard.RestoreAllSynchronously();
    }

    /// <summary>
    /// Passes activateRestored true, so ApplyTransitions focuses the new active group's primary
    /// window.
    /// </summary>
    public void SwitchToGroup(string groupId)
    {
        if (!_enabled || _disposed) return;
        var (toStash, toRestore) = _engine.SwitchToGroup(groupId);
        ApplyTransitions(toStash, toRestore, activateRestored: true);
        PublishState();
        EvaluateAutoHide();
    }

    /// <summary>Bring a background group onto the current monitor as split pips alongside the active group.</summary>
    public void MergeGroupIntoActive(string groupId, string? targetMonitorKey = null)
    {
        if (!_enabled || _disposed) return;
        // Captured before the engine merges, from the group as it currently stands; it is zero
        // when the group or its primary window is missing.
        var preferActivateHwnd = _engine.AllGroups.FirstOrDefault(g => g.GroupId == groupId)?.PrimaryWindow?.Hwnd ?? nint.Zero;
        var (toStash, toRestore) = _engine.MergeGroupIntoActive(groupId, targetMonitorKey);
        ApplyTransitions(toStash, toRestore, activateRestored: false);

        // The monitor is taken from the explicit key first, then from the active group's monitor,
        // then from the primary monitor.
        var targetMonitor = !string.IsNullOrWhiteSpace(targetMonitorKey)
            ? targetMonitorKey!
            : _engine.ActiveGroup?.MonitorKey ?? StageWindowInterop.GetPrimaryMonitorKey();
        var activeGroup = _engine.GetActiveGroupForMonitor(targetMonitor) ?? _engine.ActiveGroup;
        if (activeGroup is not null)
            ArrangeActiveGroupSplitLayout(activeGroup, preferActivateHwnd);

        PublishState();
        EvaluateAutoHide();
    }

    /// <summary>
    /// Takes the group's live windows and unstashes and un-minimizes or un-maximizes each one. With
    /// two or more windows it tiles them over the monitor work area, then pins each to the group's
    /// monitor for 1.5 s and activates one of them.
    /// </summary>
    private void ArrangeActiveGroupSplitLayout(StageGroup activeGroup, nint preferActivateHwnd)
    {
        var windows = activeGroup.Windows.Where(w => w.Hwnd != nint.Zero && StageWindowInterop.IsWindow(w.Hwnd)).ToList();
        if (windows.Count == 0) return;

        // Marks a transition and cancels any pending sync so the moves below are not read back as
        // user changes.
        _isTransitioning = true;
        _syncDebounce.Stop();
        try
        {
            var grace = Environment.TickCount64 + 1500;
            foreach (var win in windows)
            {
                if (win.IsStashed)
                {
                    _stashGuard.RestoreWindow(win.Hwnd);
                    win.IsStashed = false;
                }

                // Maximized windows are restored too, because a zoomed window would not take the
                // SetWindowPos sizes below.
                if (StageWindowInterop.IsIconic(win.Hwnd) || StageWindowInterop.IsZoomed(win.Hwnd))
                {
                    StageWindowInterop.ShowWindow(win.Hwnd, StageWindowInterop.SW_RESTORE);
                    win.IsMinimized = false;
                    win.IsMaximized = false;
                }
            }

            if (windows.Count >= 2)
            {
                // Falls back to the whole virtual screen when the monitor's work area cannot be
                // read.
                if (!StageWindowInterop.TryGetMonitorWorkArea(activeGroup.MonitorKey, out var workRect))
                {
                    var vs = DisplayScreen.VirtualScreen;
                    workRect = new StageWindowInterop.RECT
                    {
                        Left = vs.Left,
                        Top = vs.Top,
                        Right = vs.Right,
                        Bottom = vs.Bottom
                    };
                }

                // Math.Max keeps a zero-width or zero-height work area at least 1 unit wide.
                var workRectDip = new Rect(
                    workRect.Left,
                    workRect.Top,
                    Math.Max(1, workRect.Width),
                    Math.Max(1, workRect.Height));
                var layoutSettings = App.CurrentApp?.Settings;
                // The strip's space is reserved only when the strip stays shown. That means mode
                // "always", or a mode other than "hover" with auto-hide off, and the strip must be
                // open, visible and on this group's monitor.
                if (layoutSettings is not null
                    && (string.Equals(layoutSettings.StageManagerDisplayMode, "always", StringComparison.OrdinalIgnoreCase)
                        || (!string.Equals(layoutSettings.StageManagerDisplayMode, "hover", StringComparison.OrdinalIgnoreCase)
                            && !layoutSettings.StageManagerAutoHide))
                    && _stripWindow is { IsClosed: false } visibleStrip
                    && visibleStrip.IsVisible
                    && string.Equals(visibleStrip.ActiveMonitorKey, activeGroup.MonitorKey, StringComparison.OrdinalIgnoreCase))
                {
                    var stripHwnd = new WindowInteropHelper(visibleStrip).Handle;
                    // The strip must be narrower than 40% of the work area; on a 1920-wide area
                    // that means under 768.
                    if (stripHwnd != nint.Zero
                        && StageWindowInterop.GetWindowRect(stripHwnd, out var workStripPhys)
                        && workStripPhys.Width > 0
                        && workStripPhys.Width < workRectDip.Width * 0.4)
                    {
                        var stripSideRight = string.Equals(layoutSettings.StageManagerSide, "right", StringComparison.OrdinalIgnoreCase);
                        // Strip on the right: with the work area starting at 0 and the strip's
                        // left edge at 1700, the grid width becomes max(240, 1700 - 8 - 0) = 1692.
                        if (stripSideRight && workStripPhys.Left > workRectDip.Left + 240)
                        {
                            var gridRight = Math.Max(240, workStripPhys.Left - 8 - workRectDip.Left);
                            workRectDip = new Rect(workRectDip.Left, workRectDip.Top, gridRight, workRectDip.Height);
                        }
                        else if (!stripSideRight && workStripPhys.Right < workRectDip.Right - 240)
                        {
                            // Strip on the left: with the strip's right edge at 220 and the work
                            // area's right edge at 1920, the grid starts at 228 and is max(240,
                            // 1692) = 1692 wide.
                            var gridLeft = workStripPhys.Right + 8;
                            var gridWidth = Math.Max(240, workRectDip.Right - gridLeft);
                            workRectDip = new Rect(gridLeft, workRectDip.Top, gridWidth, workRectDip.Height);
                        }
                    }
                }

                var rects = StageManagerEngine.ComputeSplitLayoutRects(workRectDip, windows.Count);
                // Bounded by both counts in case the engine returns fewer rects than there are
                // windows.
                for (var i = 0; i < windows.Count && i < rects.Count; i++)
                {
                    var win = windows[i];
                    var r = rects[i];
                    StageWindowInterop.SetWindowPos(win.Hwnd, nint.Zero, r.X, r.Y, r.Width, r.Height, StageWindowInterop.SWP_NOZORDER_ALT);
                    win.Bounds = new Rect(r.X, r.Y, r.Width, r.Height);
                    // Pins the window to this monitor so a refresh during the grace period does
                    // not reassign it from its new position.
                    _restoredMonitorPin[win.Hwnd] = (activeGroup.MonitorKey, grace);
                }
            }
            else if (windows.Count == 1)
            {
                var only = windows[0];
                _restoredMonitorPin[only.Hwnd] = (activeGroup.MonitorKey, grace);
            }

            // The merged group's primary window is activated if it is among these windows;
            // otherwise the first window is.
            var activateHwnd = preferActivateHwnd != nint.Zero && windows.Any(w => w.Hwnd == preferActivateHwnd)
                ? preferActivateHwnd
                : windows[0].Hwnd;
            if (activateHwnd != nint.Zero)
                RunningAppsService.ActivateWindow(activateHwnd);

            // Later hook events are ignored for 600 ms so the moves above do not queue a resync.
            _transitionGraceUntilTick = Environment.TickCount64 + 600;
        }
        finally
        {
            _isTransitioning = false;
        }
    }

    /// <summary>Drag a sidebar group onto a monitor to make it that monitor's pinned active group.</summary>
    public void DropGroupAtScreenPoint(string groupId, int screenX, int screenY)
    {
        if (!_enabled || _disposed) return;
        var group = _engine.AllGroups.FirstOrDefault(g => g.GroupId == groupId);
        if (group is null) return;

        // The drop point chooses the monitor; its work area is later used to keep the windows on
        // screen.
        var targetMonitor = StageWindowInterop.GetMonitorKeyForPoint(screenX, screenY);
        if (!StageWindowInterop.TryGetMonitorWorkArea(targetMonitor, out var workRect))
        {
            var vs = DisplayScreen.VirtualScreen;
            workRect = new StageWindowInterop.RECT
            {
                Left = vs.Left,
                Top = vs.Top,
                Right = vs.Right,
                Bottom = vs.Bottom
            };
        }

        _isTransitioning = true;
        _syncDebounce.Stop();
        try
        {
            var grace = Environment.TickCount64 + 1500;
            var siblingIndex = 0;
            // Iterates over a copy so the group's list can change without breaking the loop.
            foreach (var win in group.Windows.ToList())
            {
                if (win.Hwnd == nint.Zero || !StageWindowInterop.IsWindow(win.Hwnd))
                    continue;

                if (win.IsStashed)
                {
                    _stashGuard.RestoreWindow(win.Hwnd);
                    win.IsStashed = false;
                }

                if (StageWindowInterop.IsIconic(win.Hwnd))
                    StageWindowInterop.ShowWindow(win.Hwnd, StageWindowInterop.SW_RESTORE);

                // There are three cases. A non-zoomed window is repositioned. A zoomed window on
                // the same monitor is left as it is. A zoomed window on another monitor is
                // restored, repositioned, then maximized again on the target.
                var wasZoomed = StageWindowInterop.IsZoomed(win.Hwnd);
                var differentMonitor = !string.Equals(win.MonitorKey, targetMonitor, StringComparison.OrdinalIgnoreCase);

                if (wasZoomed && differentMonitor)
                    StageWindowInterop.ShowWindow(win.Hwnd, StageWindowInterop.SW_RESTORE);

                if (!wasZoomed || differentMonitor)
                {
                    // A default of 1000x700 is used unless the current rect is at least 120x80.
                    var width = 1000;
                    var height = 700;
                    if (StageWindowInterop.GetWindowRect(win.Hwnd, out var current)
                        && current.Width >= 120
                        && current.Height >= 80)
                    {
                        width = current.Width;
                        height = current.Height;
                    }

                    // Clamped to the work area with floors of 240x180; a 2000-wide window on a
                    // 1920 area becomes 1920.
                    width = Math.Clamp(width, 240, Math.Max(240, workRect.Width));
                    height = Math.Clamp(height, 180, Math.Max(180, workRect.Height));

                    // Centers on the drop point and cascades siblings by 28 each. A 1000x700
                    // window at index 1 dropped at (960, 540) wants (488, 218), then is clamped so
                    // its right and bottom edges stay inside the work area.
                    var desiredX = screenX - (width / 2) + siblingIndex * 28;
                    var desiredY = screenY - (height / 2) + siblingIndex * 28;
                    var maxX = Math.Max(workRect.Left, workRect.Right - width);
                    var maxY = Math.Max(workRect.Top, workRect.Bottom - height);
                    var x = Math.Clamp(desiredX, workRect.Left, maxX);
                    var y = Math.Clamp(desiredY, workRect.Top, maxY);

                    StageWindowInterop.SetWindowPos(win.Hwnd, nint.Zero, x, y, width, height, StageWindowInterop.SWP_NOZORDER_ALT);

                    if (wasZoomed && differentMonitor)
                        StageWindowInterop.ShowWindow(win.Hwnd, StageWindowInterop.SW_MAXIMIZE);
                }

                win.MonitorKey = targetMonitor;
                _restoredMonitorPin[win.Hwnd] = (targetMonitor, grace);
                siblingIndex++;
            }

            // The engine is updated only after the windows have physically moved, so its monitor
            // key matches their positions.
            _engine.MoveGroupToMonitor(groupId, targetMonitor);

            var primary = group.PrimaryWindow;
            if (primary?.Hwnd is { } hwnd && hwnd != nint.Zero)
                RunningAppsService.ActivateWindow(hwnd);

            _transitionGraceUntilTick = Environment.TickCount64 + 500;
        }
        finally
        {
            _isTransitioning = false;
        }

        PublishState();
        EvaluateAutoHide();
    }

    /// <summary>Open a sidebar group as separate stacked pip previews without switching.</summary>
    public void SplitAllFromGroup(string groupId)
    {
        if (!_enabled || _disposed) return;
        var (toStash, toRestore) = _engine.SplitAllFromGroup(groupId);
        ApplyTransitions(toStash, toRestore, activateRestored: false);
        PublishState();
        EvaluateAutoHide();
    }

    /// <summary>
    /// Pending merge: when a process is running but its windows are not on the stage yet, remember it and
    /// bring it into the active group once its windows exist. When already on stage, merge or preview-only.
    /// </summary>
    public bool TryMergeAppIntoActive(IReadOnlyList<nint> hwnds, string? exePathOrName)
    {
        if (!_enabled || _disposed) return false;

        // Resolved before the group lookup so both the merge path and the pending path use the
        // same monitor.
        var targetMonitor = ResolveTargetMonitorKey();

        var existingGroup = FindGroupForApp(hwnds, exePathOrName);
        if (existingGroup is not null)
        {
            MergeGroupIntoActive(existingGroup.GroupId, targetMonitor);
            return true;
        }

        if (!string.IsNullOrWhiteSpace(exePathOrName))
        {
            var file = exePathOrName.Contains('\\') || exePathOrName.Contains('/')
                ? Path.GetFileName(exePathOrName)
                : exePathOrName;
            _engine.AddPendingMergeApp(file, targetMonitor);
        }

        return false;
    }

    /// <summary>
    /// The foreground window's monitor wins unless it is the desktop background. After that comes
    /// the cursor's monitor, then the strip's monitor, then the primary monitor.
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
    /// Returns false when the app's group is already active on its own monitor or has no stashed
    /// windows, so the caller can handle the app some other way. It returns true only after
    /// switching.
    /// </summary>
    public bool TrySwitchToApp(IReadOnlyList<nint> hwnds, string? exePathOrName)
    {
        if (!_enabled || _disposed) return false;
        var group = FindGroupForApp(hwnds, exePathOrName);
        if (group is null) return false;
        var activeOnMonitor = _engine.GetActiveGroupForMonitor(group.MonitorKey);
        if (activeOnMonitor?.GroupId == group.GroupId) return false;
        if (!group.Windows.Any(w => w.IsStashed)) return false;
        SwitchToGroup(group.GroupId);
        return true;
    }

    /// <summary>
    /// A window-handle match wins. Otherwise it compares the full exe path, or ProcessName against
    /// the file name without extension, so "C:\Apps\tool.exe" matches ProcessName "tool". In each
    /// case the first group in AllGroups order is returned.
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
            var name = Path.GetFileNameWithoutExtension(exePathOrName);
            return _engine.AllGroups.FirstOrDefault(g =>
                g.Windows.Any(w =>
                    string.Equals(w.ExePath, exePathOrName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(w.ProcessName, name, StringComparison.OrdinalIgnoreCase)));
        }

        return null;
    }

    public void SplitWindowFromActive(nint hwnd)
    {
        if (!_enabled || _disposed) return;
        var (toStash, toRestore) = _engine.SplitWindowFromActive(hwnd);
        ApplyTransitions(toStash, toRestore, activateRestored: false);
        PublishState();
        EvaluateAutoHide();
    }

    public void HideActiveToDesktop(string? monitorKey = null)
    {
        if (!_enabled || _disposed) return;
        var (toStash, toRestore) = _engine.HideActiveToDesktop(monitorKey);
        ApplyTransitions(toStash, toRestore, activateRestored: false);
        PublishState();
        EvaluateAutoHide();
    }

    /// <summary>
    /// Each window is restored before WM_CLOSE is posted, so a window that refuses to close is not
    /// left hidden. PostMessage does not wait, so the debounced sync picks up the result later.
    /// </summary>
    public void CloseGroupWindows(string groupId)
    {
        var group = _engine.AllGroups.FirstOrDefault(g => g.GroupId == groupId);
        if (group is null) return;

        foreach (var win in group.Windows.ToList())
        {
            _stashGuard.RestoreWindow(win.Hwnd);
            win.IsStashed = false;
            NativeMethods.PostMessage(win.Hwnd, NativeMethods.WM_CLOSE, nint.Zero, nint.Zero);
        }

        QueueSync();
    }

    /// <summary>
    /// Restores every window in each group that contains the process, including other processes'
    /// windows in those groups. The following refresh then enumerates candidates with the updated
    /// blacklist.
    /// </summary>
    public void BlacklistProcess(string processName)
    {
        if (string.IsNullOrWhiteSpace(processName)) return;
        var settings = App.CurrentApp?.Settings;
        if (settings is null) return;
        settings.StageManagerBlacklist.Add(processName);
        App.CurrentApp?.SaveSettings();

        foreach (var group in _engine.AllGroups.Where(g =>
                     g.Windows.Any(w => w.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase))))
        {
            foreach (var win in group.Windows)
            {
                _stashGuard.RestoreWindow(win.Hwnd);
                win.IsStashed = false;
            }
        }

        RefreshAndApply();
    }

    /// <summary>
    /// The Closed handler clears the field, so after the strip is closed the next call builds a new
    /// one.
    /// </summary>
    private void EnsureStripWindow(AppSettings settings)
    {
        if (_stripWindow is null || _stripWindow.IsClosed)
        {
            _stripWindow = new SydaFen.Views.StageManager.StageManagerStripWindow(this);
            _stripWindow.Closed += (_, _) => _stripWindow = null;
        }

        _stripWindow.ApplyConfiguration(settings);
        _stripWindow.Show();
    }

    /// <summary>
    /// This is the main resync. It defers while dragging, may hide the active group when the
    /// desktop was clicked, and otherwise syncs the engine with the live windows, minimizes
    /// overflow and publishes the result.
    /// </summary>
    private void RefreshAndApply()
    {
        if (!_enabled || _disposed || _isTransitioning) return;

        // The high bit (0x8000) of GetAsyncKeyState means the queried key is down right now.
        // Either condition requeues the sync instead of rearranging windows under the user.
        if (_isUserDraggingWindow || (StageWindowInterop.GetAsyncKeyState(0x01) & 0x8000) != 0)
        {
            QueueSync();
            return;
        }

        // Falls back to default settings so a refresh can still run without an app instance.
        var settings = App.CurrentApp?.Settings ?? new AppSettings();
        var candidates = EnumerateCandidateWindows(settings.StageManagerBlacklist);
        var fg = StageWindowInterop.GetForegroundWindow();

        // When the desktop background has focus and the cursor is over it, the active group on
        // that monitor is hidden and the normal sync is skipped this time.
        if (settings.StageManagerClickDesktopToHide
            && StageWindowInterop.IsDesktopBackgroundWindow(fg)
            && StageWindowInterop.GetCursorPos(out var cursor)
            && StageWindowInterop.IsPointOnDesktopBackground(cursor))
        {
            var monitorKey = StageWindowInterop.GetMonitorKeyForPoint(cursor.X, cursor.Y);
            if (_engine.GetActiveGroupForMonitor(monitorKey) is not null)
            {
                var (stash, restore) = _engine.HideActiveToDesktop(monitorKey);
                ApplyTransitions(stash, restore, activateRestored: false);
                PublishState();
                EvaluateAutoHide();
                return;
            }
        }

        var (toStash, toRestore) = _engine.SyncWindows(candidates, fg);
        ApplyTransitions(toStash, toRestore, activateRestored: false);

        // Overflow windows are minimized without activation, and a 350 ms grace period keeps the
        // resulting events from looping back into a sync.
        var toMinimize = _engine.ComputeOverflowWindowsToMinimize(candidates, fg);
        if (toMinimize.Count > 0)
        {
            _isTransitioning = true;
            try
            {
                foreach (var win in toMinimize)
                {
                    if (win.Hwnd != nint.Zero && StageWindowInterop.IsWindow(win.Hwnd))
                    {
                        // Async so a hung window cannot freeze the UI thread; 7 = SW_SHOWMINNOACTIVE.
                        StageWindowInterop.ShowWindowAsync(win.Hwnd, 7);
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
    /// Stashes the first list and restores the second, holding back the primary window when
    /// activateRestored is set so it is restored and activated last. Every restored window is
    /// pinned to its monitor for 1.2 s. It returns immediately when both lists are empty and no
    /// activation was asked for.
    /// </summary>
    private void ApplyTransitions(
        IReadOnlyList<StageWindowInfo> toStash,
        IReadOnlyList<StageWindowInfo> toRestore,
        bool activateRestored)
    {
        if (toStash.Count == 0 && toRestore.Count == 0 && !activateRestored)
            return;

        _isTransitioning = true;
        _syncDebounce.Stop();
        try
        {
            foreach (var win in toStash)
            {
                // Already stashed windows are skipped.
                if (win.IsStashed) continue;

                // Fills a preview for the strip before stashing. The cached image is preferred,
                // otherwise a 280x180 capture is taken.
                if (win.Thumbnail is null)
                {
                    win.Thumbnail = WindowThumbnailService.PeekCached(win.Hwnd)
                                    ?? WindowThumbnailService.Capture(win.Hwnd, 280, 180);
                }

                _stashGuard.TryStashWindow(win);
            }

            var grace = Environment.TickCount64 + 1200;
            var primaryHwnd = activateRestored
                ? (_engine.ActiveGroup?.PrimaryWindow?.Hwnd ?? nint.Zero)
                : nint.Zero;

            StageWindowInfo? focusCandidate = null;
            var anyActivated = false;
            var lastRestoredHwnd = nint.Zero;

            for (var i = 0; i < toRestore.Count; i++)
            {
                var win = toRestore[i];
                _restoredMonitorPin[win.Hwnd] = (win.MonitorKey, grace);

                // The primary window is deferred so it comes back after the others and receives
                // focus.
                if (activateRestored
                    && primaryHwnd != nint.Zero
                    && win.Hwnd == primaryHwnd)
                {
                    focusCandidate = win;
                    continue;
                }

                if (_stashGuard.RestoreWindow(win.Hwnd, activate: false))
                {
                    win.IsStashed = false;
                    lastRestoredHwnd = win.Hwnd;
                    // Only when more than one window comes back, each gets a flag-only
                    // SetWindowPos call with no move or resize.
                    if (toRestore.Count > 1)
                        StageWindowInterop.SetWindowPos(
                            win.Hwnd,
                            nint.Zero,
                            0,
                            0,
                            0,
                            0,
                            StageWindowInterop.SWP_NOZORDER_ALT | StageWindowInterop.SWP_NOMOVE | StageWindowInterop.SWP_NOSIZE);
                }
            }

            if (focusCandidate is not null
                && _stashGuard.RestoreWindow(focusCandidate.Hwnd, activate: true))
            {
                focusCandidate.IsStashed = false;
                anyActivated = true;
            }

            // Primary not restored: still bring restored windows up and focus one.
            if (activateRestored && !anyActivated)
            {
                if (primaryHwnd != nint.Zero)
                {
                    var active = _engine.ActiveGroup;
                    if (active is not null)
                    {
                        foreach (var w in active.Windows)
                        {
                            if (StageWindowInterop.IsIconic(w.Hwnd))
                            {
                                StageWindowInterop.ShowWindow(w.Hwnd, StageWindowInterop.SW_RESTORE);
                                w.IsMinimized = false;
                            }

                            if (w.Hwnd != primaryHwnd)
                                StageWindowInterop.SetWindowPos(
                                    w.Hwnd,
                                    nint.Zero,
                                    0,
                                    0,
                                    0,
                                    0,
                                    StageWindowInterop.SWP_NOZORDER_ALT | StageWindowInterop.SWP_NOMOVE | StageWindowInterop.SWP_NOSIZE);
                        }
                    }

                    RunningAppsService.ActivateWindow(primaryHwnd);
                }
                else if (lastRestoredHwnd != nint.Zero)
                {
                    RunningAppsService.ActivateWindow(lastRestoredHwnd);
                }
            }

            // Hook events are suppressed for 500 ms after the transition.
            _transitionGraceUntilTick = Environment.TickCount64 + 500;
        }
        finally
        {
            _isTransitioning = false;
        }
    }

    /// <summary>
    /// Builds a fresh StageWindowInfo for each window that passes IsValidStageWindow. The callback
    /// always returns true so enumeration visits every top-level window.
    /// </summary>
    private List<StageWindowInfo> EnumerateCandidateWindows(IReadOnlySet<string> blacklist)
    {
        var result = new List<StageWindowInfo>();
        StageWindowInterop.EnumWindows((hwnd, _) =>
        {
            if (!StageWindowInterop.IsValidStageWindow(hwnd, _ownPid, blacklist, out var pid, out var processName))
                return true;

            var exePath = RunningAppsService.GetProcessExePath(pid);
            // The app key is the lowercased exe path, or the lowercased process name when no path
            // is available.
            var appKey = !string.IsNullOrWhiteSpace(exePath) ? exePath.ToLowerInvariant() : processName.ToLowerInvariant();
            var title = StageWindowInterop.GetTitleSafe(hwnd);
            if (string.IsNullOrEmpty(title))
                title = processName;

            var now = Environment.TickCount64;
            string? pinnedMonitor = null;
            // Expired pins are removed here, lazily, the first time they are looked up after
            // expiry.
            if (_restoredMonitorPin.TryGetValue(hwnd, out var pin))
            {
                if (now < pin.ExpiryTick)
                    pinnedMonitor = pin.MonitorKey;
                else
                    _restoredMonitorPin.Remove(hwnd);
            }

            var isMinimized = StageWindowInterop.IsIconic(hwnd);
            var isStashed = _stashGuard.IsStashed(hwnd);
            // Bounds stay Rect.Empty for minimized or stashed windows and for zero-sized rects.
            var bounds = Rect.Empty;
            if (!isMinimized && !isStashed
                && StageWindowInterop.GetWindowRect(hwnd, out var rc)
                && rc.Width > 0
                && rc.Height > 0)
            {
                bounds = new Rect(rc.Left, rc.Top, rc.Width, rc.Height);
            }

            // A minimized window keeps the monitor of the group it already belongs to.
            var knownGroupMonitor = isMinimized
                ? _engine.AllGroups.FirstOrDefault(g => g.Windows.Any(w => w.Hwnd == hwnd))?.MonitorKey
                : null;
            // The monitor comes from a live pin first, then the stash guard's record, then the
            // monitor of an existing group (for minimized windows), and finally the window's
            // current position.
            var monitorKey = pinnedMonitor
                             ?? _stashGuard.GetStashedMonitorKey(hwnd)
                             ?? knownGroupMonitor
                             ?? StageWindowInterop.GetMonitorKeyForWindow(hwnd);

            var icon = !string.IsNullOrWhiteSpace(exePath)
                ? IconService.GetIconSource(exePath)
                : null;

            var snapshot = WindowThumbnailService.PeekCached(hwnd);
            result.Add(new StageWindowInfo
            {
                Hwnd = hwnd,
                Pid = pid,
                AppKey = appKey,
                MonitorKey = monitorKey,
                ProcessName = processName,
                ExePath = exePath,
                Title = title,
                Icon = icon,
                Thumbnail = snapshot,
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
        if (!_enabled || _disposed) return;
        _ = RefreshThumbnailsAsync();
    }

    /// <summary>
    /// Each call captures at most two visible, unstashed windows, those without thumbnails first
    /// because false sorts before true. Six windows missing previews are therefore filled over
    /// three 4.5 s ticks.
    /// </summary>
    private async Task RefreshThumbnailsAsync()
    {
        if (!_enabled || _disposed || _thumbRefreshing
            || _isUserDraggingWindow)
            return;
        if ((StageWindowInterop.GetAsyncKeyState(0x01) & 0x8000) != 0)
            return;
        if (_stripWindow is null || !_stripWindow.IsStripCurrentlyVisible)
            return;
        // Prevents overlapping runs while captures are awaited.
        _thumbRefreshing = true;
        try
        {
            var windows = _engine.AllGroups
                .SelectMany(g => g.Windows)
                .Where(w => !w.IsStashed && !w.IsMinimized)
                .OrderBy(w => w.Thumbnail is not null)
                .Take(2)
                .ToList();

            var newlyPopulated = false;
            foreach (var win in windows)
            {
                if (_disposed || !_enabled) break;
                var wasNull = win.Thumbnail is null;
                // Capture runs on the thread pool; the result is assigned after the await.
                var thumb = await Task.Run(() => WindowThumbnailService.Capture(win.Hwnd, 280, 180));
                if (thumb is not null)
                {
                    win.Thumbnail = thumb;
                    if (wasNull) newlyPopulated = true;
                }
            }

            // A freshly captured thumbnail belongs in the strip — publish then so the update lands without
            // waiting for the next timer tick or the next hover-driven strip animation.
            if (newlyPopulated && _enabled && !_disposed)
                PublishState();
        }
        catch
        {
            // Ignore thumbnail refresh failures.
        }
        finally
        {
            _thumbRefreshing = false;
        }
    }

    /// <summary>
    /// Mode "hover" always hides, mode "always" never hides. Any other mode with auto-hide off
    /// never hides. Otherwise hiding depends on the active window on the strip's monitor
    /// overlapping the strip.
    /// </summary>
    private void EvaluateAutoHide()
    {
        if (_stripWindow is null) return;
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

        // Legacy autohide: only hide on the strip's own monitor.
        if (!settings.StageManagerAutoHide)
        {
            _stripWindow.SetAutoHidden(false);
            return;
        }
        var strip = _engine.GetActiveGroupForMonitor(_stripWindow.ActiveMonitorKey);
        var active = strip?.PrimaryWindow;
        // With no active window on the strip's monitor, or with the desktop hidden, the strip
        // stays shown.
        if (active is null || _engine.DesktopHidden)
        {
            _stripWindow.SetAutoHidden(false);
            return;
        }

        // A zoomed window keeps an empty rect and is reported through the zoomed flag instead.
        var activeZoomed = StageWindowInterop.IsZoomed(active.Hwnd);
        var activeRect = Rect.Empty;
        if (!activeZoomed && StageWindowInterop.GetWindowRect(active.Hwnd, out var rc))
        {
            var dpiScale = VisualTreeHelper.GetDpi(_stripWindow);
            // Converts physical pixels to DIPs with the strip's DPI; at scale 1.5, a 1500-pixel
            // width becomes 1000.
            activeRect = new Rect(rc.Left / dpiScale.DpiScaleX, rc.Top / dpiScale.DpiScaleY,
                rc.Width / dpiScale.DpiScaleX, rc.Height / dpiScale.DpiScaleY);
        }

        var shouldHide = StageManagerEngine.ShouldAutoHide(activeRect, _stripWindow.TargetBoundsDip, activeZoomed,
            _engine.DesktopHidden);
        _stripWindow.SetAutoHidden(shouldHide);
    }

    /// <summary>
    /// Takes one snapshot so the strip and the event subscribers see the same state.
    /// </summary>
    private void PublishState()
    {
        var state = _engine.Snapshot();
        _stripWindow?.UpdateState(state);
        StateChanged?.Invoke(state);
    }

    /// <summary>
    /// Hooks foreground changes, create through destroy, show through hide, and move/size start and
    /// end. Only the nonzero handles are kept.
    /// </summary>
    private void InstallHooks()
    {
        if (_hooks.Count > 0) return;
        _winEventProc ??= OnWinEvent;

        // Out-of-context hooks deliver callbacks through the installing thread's message loop, and
        // the service's own process is skipped.
        const uint flags = NativeMethods.WINEVENT_OUTOFCONTEXT | NativeMethods.WINEVENT_SKIPOWNPROCESS;
        var links = new[]
        {
            NativeMethods.SetWinEventHook(NativeMethods.EVENT_SYSTEM_FOREGROUND, NativeMethods.EVENT_SYSTEM_FOREGROUND,
                nint.Zero, _winEventProc, 0, 0, flags),
            NativeMethods.SetWinEventHook(NativeMethods.EVENT_OBJECT_CREATE, NativeMethods.EVENT_OBJECT_DESTROY, nint.Zero,
                _winEventProc, 0, 0, flags),
            NativeMethods.SetWinEventHook(NativeMethods.EVENT_OBJECT_SHOW, NativeMethods.EVENT_OBJECT_HIDE, nint.Zero,
                _winEventProc, 0, 0, flags),
            NativeMethods.SetWinEventHook(NativeMethods.EVENT_SYSTEM_MOVESIZESTART,
                NativeMethods.EVENT_SYSTEM_MOVESIZEEND, nint.Zero, _winEventProc, 0, 0, flags)
        };
        foreach (var hook in links)
        {
            if (hook != nint.Zero)
                _hooks.Add(hook);
        }
    }

    private void UninstallHooks()
    {
        foreach (var hook in _hooks)
            NativeMethods.UnhookWinEvent(hook);
        _hooks.Clear();
    }

    /// <summary>
    /// Only whole-window events count. Drag start and end update the drag flag; other events queue
    /// a sync unless a drag or a grace period is under way.
    /// </summary>
    private void OnWinEvent(
        nint hook,
        uint eventType,
        nint hwnd,
        int idObject,
        int idChild,
        uint thread,
        uint time)
    {
        if (!_enabled || _disposed) return;
        if (_isTransitioning) return;
        if (idObject != NativeMethods.OBJID_WINDOW) return;

        if (eventType == NativeMethods.EVENT_SYSTEM_MOVESIZESTART)
        {
            // The pending sync is cancelled so nothing rearranges windows mid-drag.
            _isUserDraggingWindow = true;
            _syncDebounce.Stop();
            return;
        }

        if (eventType == NativeMethods.EVENT_SYSTEM_MOVESIZEEND)
        {
            _isUserDraggingWindow = false;
            // The sync is queued at drag end only if the post-transition grace period has passed.
            if (Environment.TickCount64 >= _transitionGraceUntilTick)
                QueueSync();
            return;
        }

        if (_isUserDraggingWindow) return;
        if (Environment.TickCount64 < _transitionGraceUntilTick) return;

        QueueSync();
    }

    /// <summary>
    /// Starts the debounce only if it is idle, which is what coalesces bursts of events.
    /// </summary>
    private void QueueSync()
    {
        if (_syncDebounce.IsEnabled) return;
        _syncDebounce.Start();
    }

    /// <summary>
    /// A key value of 0 means no hotkey. Registration failures are swallowed.
    /// </summary>
    private void RegisterGlobalHotkey(AppSettings settings)
    {
        UnregisterGlobalHotkey();
        if (settings.StageManagerHotkeyKey == 0) return;

        try
        {
            _hotkeySource ??= CreateHotkeySource();
            StageWindowInterop.RegisterHotKey(_hotkeySource.Handle, HotkeyId,
                settings.StageManagerHotkeyModifiers, settings.StageManagerHotkeyKey);
        }
        catch
        {
            // Hotkey registration is optional.
        }
    }

    private void UnregisterGlobalHotkey()
    {
        if (_hotkeySource is null) return;
        try
        {
            StageWindowInterop.UnregisterHotKey(_hotkeySource.Handle, HotkeyId);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// A zero-size hidden window that owns the hotkey. When WM_HOTKEY arrives with this service's
    /// id, it cycles to the next group and activates it.
    /// </summary>
    private HwndSource CreateHotkeySource()
    {
        var source = new HwndSource(new HwndSourceParameters("FenriNor.StageHotkey")
        {
            Width = 0,
            Height = 0,
            WindowStyle = unchecked((int)0x80000000u)
        });
        source.AddHook((nint hwnd, int msg, nint wParam, nint _, ref bool handled) =>
        {
            if (msg == NativeMethods.WM_HOTKEY && wParam.ToInt32() == HotkeyId)
            {
                handled = true;
                var (toStash, toRestore) = _engine.CycleNextGroup();
                ApplyTransitions(toStash, toRestore, activateRestored: true);
                PublishState();
                EvaluateAutoHide();
            }

            return nint.Zero;
        });
        return source;
    }

    /// <summary>
    /// Disable runs before the hotkey source is disposed, because unregistering the hotkey needs
    /// the source's handle.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Disable();
        _stripWindow?.Close();
        _hotkeySource?.Dispose();
    }
}
