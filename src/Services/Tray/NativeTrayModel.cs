/*
 * Keeps the dock's list of tray icons by merging icons hosted through the trampoline host with
 * icons found by the Shell enumeration fallback, then sorting them by the user's notification-area
 * order from the registry. Host events start a coalesced background rebuild, or remove rows at
 * once and leave short-lived tombstones. While a tombstone is live, the enumeration cannot bring a
 * just-removed icon straight back. Clicks, hovers and double-clicks go to the host first and fall
 * back to UI Automation or foreground activation. Call Start once before relying on events;
 * Dispose detaches from the host.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using SydaFen.Services.SystemTweak;
using SydaFen.Services.Win32;
using Microsoft.Win32;

namespace SydaFen.Services.Tray;

/// <summary>Dock row: trampoline-hosted icon or legacy shell NotifyIcon fallback.</summary>
internal sealed class NativeTrayItem
{
    /// <summary>Trampoline key "HWND:UID" (empty for Shell fallback).</summary>
    public string Key { get; init; } = "";

    /// <summary>Same as Key for app-managed icons; empty for fallback icons.</summary>
    public string HostKey { get; init; } = "";

    public IntPtr OwnerHwnd { get; init; }
    public uint Uid { get; init; }
    public Guid Guid { get; init; }
    public int Pid { get; init; }
    public string ExePath { get; init; } = "";
    public string Title { get; init; } = "";
    public string Tooltip { get; init; } = "";
    public ImageSource? Icon { get; init; }
    /// <summary>
    /// Set during a rebuild only for hosted icons whose flash deadline is still later than that
    /// rebuild's tick count; fallback rows are never flashing.
    /// </summary>
    public bool IsFlashing { get; init; }

    /// <summary>True when hosted app asked MomiDesk not to show Shell_NotifyIcon bubble.</summary>
    public bool AppDrawsTooltip { get; init; }

    /// <summary>
    /// Copied from the hosted icon's version; at 4 or above it combines with the host's show-tip
    /// flag to decide AppDrawsTooltip.
    /// </summary>
    public uint Version { get; init; }

    /// <summary>HKCU NotifyIconSettings ordering (lower = earlier).</summary>
    public int OrderHint { get; init; } = int.MaxValue;
}

/// <summary>
/// Tray icon list: replace the system notify area with trampoline-hosted clones.
/// </summary>
internal sealed class NativeTrayModel : IDisposable
{
    /// <summary>
    /// The host owns the hosted icons; its snapshot feeds every rebuild, and its events drive
    /// refreshes and removals.
    /// </summary>
    private readonly NativeTrayHost _host = new();
    /// <summary>
    /// Guards _items and the two refresh flags; the tombstone dictionary is concurrent and is read
    /// and written outside this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Maps "hwnd:&lt;handle&gt;" or "exe:&lt;normalized path&gt;" to the tick count at which the
    /// tombstone expires.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _deletedTombstones =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced as a whole by each rebuild; readers copy it under the lock rather than holding a
    /// reference.
    /// </summary>
    private List<NativeTrayItem> _items = new();
    private bool _started;
    private bool _refreshRunning;
    private bool _refreshPending;
    /// <summary>
    /// Example: a removal at tick 10000 gives an expiry of 13500, so an enumeration at 12000 skips
    /// the icon, but one at 13500 no longer does, because the check needs a strictly later expiry.
    /// </summary>
    private const long TombstoneTtlMs = 3500;

    /// <summary>
    /// Raised from whichever thread did the change, which for refreshes is a thread-pool thread, so
    /// subscribers must marshal to their UI thread themselves.
    /// </summary>
    public event Action? IconsChanged;

    public bool HasFlashing
    {
        get { lock (_gate) return _items.Any(i => i.IsFlashing); }
    }

    public void Start()
    {
        // The flag is checked and set without the lock, so Start is expected to be called from one
        // thread.
        if (_started) return;
        _started = true;
        _host.IconsChanged += OnHostIconsChanged;
        _host.IconRemoved += OnHostIconRemoved;
        _host.Start();
        RefreshAsync();
    }

    private void OnHostIconsChanged() => RefreshAsync();

    private void OnHostIconRemoved(string hostKey, IntPtr ownerHwnd, int pid, string exePath) =>
        RemoveMatchingAndTombstone(hostKey, null, ownerHwnd, pid, exePath);

    /// <summary>
    /// Removes a row the UI already knows is stale, matching by both its host key and its own key,
    /// and tombstones it so the next enumeration does not re-add it.
    /// </summary>
    internal void PruneItemNow(NativeTrayItem? item)
    {
        if (item == null) return;
        RemoveMatchingAndTombstone(item.HostKey, item.Key, item.OwnerHwnd, item.Pid, item.ExePath);
    }

    internal void SetItemsForTesting(IEnumerable<NativeTrayItem> items)
    {
        // A later refresh overwrites this list with a fresh merge.
        lock (_gate) _items = items.ToList();
    }

    private void RecordTombstones(IntPtr ownerHwnd, string exePath, long now)
    {
        var until = now + TombstoneTtlMs;
        if (ownerHwnd != IntPtr.Zero)
            _deletedTombstones[$"hwnd:{ownerHwnd.ToInt64()}"] = until;
        var normExe = ModernTrayDiscovery.NormalizePath(exePath);
        if (!string.IsNullOrEmpty(normExe))
            _deletedTombstones["exe:" + normExe] = until;
        // Each recording also sweeps expired entries, so the dictionary stays bounded by recent
        // removals.
        foreach (var kv in _deletedTombstones)
            if (kv.Value <= now)
                _deletedTombstones.TryRemove(kv.Key, out _);
    }

    private void ClearTombstones(IntPtr ownerHwnd, string normExe)
    {
        if (ownerHwnd != IntPtr.Zero)
            _deletedTombstones.TryRemove($"hwnd:{ownerHwnd.ToInt64()}", out _);
        if (!string.IsNullOrEmpty(normExe))
            _deletedTombstones.TryRemove("exe:" + normExe, out _);
    }

    /// <summary>
    /// Only strictly later expiries count, and a zero handle or empty path is never looked up.
    /// </summary>
    internal bool HasActiveTombstone(string normExe, IntPtr ownerHwnd, long now)
    {
        if (ownerHwnd != IntPtr.Zero &&
            _deletedTombstones.TryGetValue($"hwnd:{ownerHwnd.ToInt64()}", out var u1) &&
            u1 > now)
            return true;
        if (!string.IsNullOrEmpty(normExe) &&
            _deletedTombstones.TryGetValue("exe:" + normExe, out var u2) &&
            u2 > now)
            return true;
        return false;
    }

    private void RemoveMatchingAndTombstone(string? hostKey, string? itemKey, IntPtr ownerHwnd, int pid, string exePath)
    {
        var now = Environment.TickCount64;
        RecordTombstones(ownerHwnd, exePath, now);
        var normExe = ModernTrayDiscovery.NormalizePath(exePath);
        // A row is matched by pid alone only when that process is already gone, so other icons of
        // a live multi-icon process survive.
        var pidDead = pid > 0 && !IsProcessAliveFast(pid);
        var removed = false;
        lock (_gate)
        {
            // Walks backwards so RemoveAt does not shift the indexes still to be visited.
            for (var i = _items.Count - 1; i >= 0; i--)
            {
                var row = _items[i];
                // A row matches on the same host key, item key or owner window, or on the same
                // process when it is dead. It also matches on the same normalized exe path plus
                // the same pid, so other instances of the same exe are kept.
                var match =
                    (!string.IsNullOrEmpty(hostKey) &&
                     string.Equals(row.HostKey, hostKey, StringComparison.Ordinal)) ||
                    (!string.IsNullOrEmpty(itemKey) &&
                     string.Equals(row.Key, itemKey, StringComparison.Ordinal)) ||
                    (ownerHwnd != IntPtr.Zero && row.OwnerHwnd == ownerHwnd) ||
                    (pidDead && row.Pid == pid) ||
                    (!string.IsNullOrEmpty(normExe) &&
                     string.Equals(ModernTrayDiscovery.NormalizePath(row.ExePath), normExe,
                         StringComparison.OrdinalIgnoreCase) && row.Pid == pid);
                if (!match) continue;
                // When the caller had no exe path, the matched row's own path and window are
                // tombstoned, so enumeration cannot bring it back under that path.
                if (string.IsNullOrEmpty(normExe) && !string.IsNullOrEmpty(row.ExePath))
                    RecordTombstones(row.OwnerHwnd, row.ExePath, now);
                _items.RemoveAt(i);
                removed = true;
            }
        }
        if (removed)
            IconsChanged?.Invoke();
        // A rebuild runs even when nothing was removed, so the list catches up with the host's
        // current state.
        if (_started)
            RefreshAsync();
    }

    public IReadOnlyList<NativeTrayItem> GetSnapshot()
    {
        lock (_gate) return _items.ToList();
    }

    public void SetAnchorRect(Rectangle rect) => _host.SetAnchorRect(rect);

    public void Hover(NativeTrayItem? item, Rectangle cellRect)
    {
        if (item == null || string.IsNullOrEmpty(item.HostKey))
        {
            _host.SetHover(null, Rectangle.Empty);
            return;
        }

        // The hover point is the cell's center; for a cell at (100, 20) of size 24×24 that is
        // (112, 32).
        _host.SetHover(item.HostKey, cellRect);
        _host.SendAction(
            item.HostKey,
            TrayHostAction.HoverIn,
            new Point(cellRect.Left + cellRect.Width / 2, cellRect.Top + cellRect.Height / 2),
            cellRect);
    }

    /// <summary>
    /// Coalesces calls: while a rebuild is running, further calls only set the pending flag, and
    /// the running worker loops once more instead of starting a second task.
    /// </summary>
    public void RefreshAsync()
    {
        lock (_gate)
        {
            if (_refreshRunning)
            {
                _refreshPending = true;
                return;
            }
            _refreshRunning = true;
            _refreshPending = false;
        }

        _ = Task.Run(() =>
        {
            try
            {
                bool again;
                do
                {
                    var merged = BuildMergedList();
                    lock (_gate)
                    {
                        _items = merged;
                        // The pending flag is read and cleared under the same lock that publishes
                        // the list, so a call arriving during a build always causes one more pass.
                        again = _refreshPending;
                        _refreshPending = false;
                        if (!again)
                            _refreshRunning = false;
                    }
                    IconsChanged?.Invoke();
                } while (again);
            }
            catch (Exception ex)
            {
                App.Log("(tray) refresh failed: " + ex.Message);
                // Both flags are reset on failure, or every later call would only set pending and
                // no rebuild would ever run again.
                lock (_gate)
                {
                    _refreshPending = false;
                    _refreshRunning = false;
                }
            }
        });
    }

    private List<NativeTrayItem> BuildMergedList()
    {
        var order = ReadOrderMap();
        var hosted = _host.GetSnapshot();
        var list = new List<NativeTrayItem>(hosted.Count + 8);
        var hostedExes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hostedUids = new HashSet<string>(StringComparer.Ordinal);
        var now = Environment.TickCount64;

        foreach (var h in hosted)
        {
            var normExe = ModernTrayDiscovery.NormalizePath(h.ExePath);
            // An icon that is hosted again cancels its tombstones, because the host now owns it.
            ClearTombstones(h.Hwnd, normExe);
            if (!string.IsNullOrEmpty(normExe)) hostedExes.Add(normExe);
            // Records "handle:uid" pairs so a fallback icon for the same window and id is not
            // shown twice.
            hostedUids.Add($"{h.Hwnd.ToInt64()}:{h.Uid}");
            var title = FirstLine(h.Tip);
            if (string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(h.ExePath))
                title = Path.GetFileNameWithoutExtension(h.ExePath);

            list.Add(new NativeTrayItem
            {
                Key = h.Key,
                HostKey = h.Key,
                OwnerHwnd = h.Hwnd,
                Uid = h.Uid,
                Guid = h.Guid,
                Pid = h.Pid,
                ExePath = h.ExePath,
                Title = title,
                Tooltip = h.Tip,
                Icon = h.Image ?? TryGetExeIcon(h.ExePath),
                IsFlashing = h.FlashUntilMs > now,
                AppDrawsTooltip = h.Version >= 4 && !h.ShowTip,
                Version = h.Version,
                OrderHint = LookupOrder(order, h.Guid, normExe)
            });
        }

        // Each fallback icon is dropped if it is tombstoned, its process is dead, its exe or
        // window-uid pair is already hosted, or it belongs to one of the two excluded process
        // names.
        foreach (var nc in TrayIconService.Enumerate().Icons)
        {
            var normExe = ModernTrayDiscovery.NormalizePath(nc.ExePath);
            if (HasActiveTombstone(normExe, nc.OwnerHwnd, now))
                continue;
            if (nc.Pid > 0 && !IsProcessAliveFast(nc.Pid))
                continue;
            if (!string.IsNullOrEmpty(normExe) && hostedExes.Contains(normExe))
                continue;
            if (nc.OwnerHwnd != IntPtr.Zero &&
                hostedUids.Contains($"{nc.OwnerHwnd.ToInt64()}:{nc.Uid}"))
                continue;

            var procName = Path.GetFileNameWithoutExtension(nc.ExePath ?? nc.ProcessName);
            if (procName.Equals("MomiDesk", StringComparison.OrdinalIgnoreCase) ||
                procName.Equals("SydaFen", StringComparison.OrdinalIgnoreCase))
                continue;

            // Kept when its presence was confirmed, or when the process shows no visible window.
            if (nc.PresenceConfirmed || !nc.HasVisibleWindow)
            {
                var rawTip = !string.IsNullOrWhiteSpace(nc.Tooltip) ? nc.Tooltip : nc.DisplayName;
                var title = FirstLine(rawTip);
                if (string.IsNullOrEmpty(title)) title = !string.IsNullOrEmpty(nc.DisplayName) ? nc.DisplayName : nc.ProcessName;
                list.Add(new NativeTrayItem
                {
                    Key = string.IsNullOrEmpty(nc.Identity) ? $"fb:{nc.Pid}:{procName}" : nc.Identity,
                    HostKey = "",
                    OwnerHwnd = nc.OwnerHwnd,
                    Uid = nc.Uid,
                    Pid = nc.Pid,
                    ExePath = nc.ExePath ?? "",
                    Title = title,
                    Tooltip = rawTip,
                    Icon = nc.Icon,
                    IsFlashing = false,
                    OrderHint = LookupOrder(order, Guid.Empty, normExe)
                });
            }
        }

        // The order is stable and ascending by order hint, with ties broken by case-insensitive
        // title.
        return list.OrderBy(i => i.OrderHint).ThenBy(i => i.Title, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Returns true when the host accepted the action; otherwise, and for fallback rows, it tries
    /// the Shell fallback.
    /// </summary>
    public bool Click(NativeTrayItem item, bool right, Point screenPt, Rectangle cellRect)
    {
        if (!string.IsNullOrEmpty(item.HostKey))
        {
            var action = right ? TrayHostAction.Right : TrayHostAction.Left;
            if (_host.SendAction(item.HostKey, action, screenPt, cellRect))
                return true;
        }
        return FallbackClick(item, right);
    }

    /// <summary>
    /// If the host refuses the double-click continuation, the fallback is a plain left-click
    /// activation.
    /// </summary>
    public bool DoubleClick(NativeTrayItem item, Point screenPt, Rectangle cellRect)
    {
        if (!string.IsNullOrEmpty(item.HostKey) &&
            _host.SendAction(item.HostKey, TrayHostAction.DoubleContinuation, screenPt, cellRect))
            return true;
        return FallbackClick(item, false);
    }

    public bool MiddleClick(NativeTrayItem item, Point screenPt, Rectangle cellRect)
    {
        // Fallback rows have no middle-click path, so only hosted icons can handle it.
        if (string.IsNullOrEmpty(item.HostKey)) return false;
        return _host.SendAction(item.HostKey, TrayHostAction.Middle, screenPt, cellRect);
    }

    private static bool FallbackClick(NativeTrayItem item, bool right)
    {
        try
        {
            // Looks for a taskbar button whose automation name contains the row's title and
            // invokes it; right clicks never invoke and only fall through.
            if (!string.IsNullOrEmpty(item.Title))
            {
                var tb = NativeMethodsTray.FindWindowEx(IntPtr.Zero, IntPtr.Zero, "Shell_TrayWnd", null);
                if (tb != IntPtr.Zero)
                {
                    var root = System.Windows.Automation.AutomationElement.FromHandle(tb);
                    var buttons = root.FindAll(
                        System.Windows.Automation.TreeScope.Descendants,
                        new System.Windows.Automation.PropertyCondition(
                            System.Windows.Automation.AutomationElement.ControlTypeProperty,
                            System.Windows.Automation.ControlType.Button));
                    foreach (System.Windows.Automation.AutomationElement btn in buttons)
                    {
                        var name = btn.Current.Name ?? "";
                        if (string.IsNullOrEmpty(name) ||
                            !name.Contains(item.Title, StringComparison.OrdinalIgnoreCase)) continue;
                        if (!right && btn.TryGetCurrentPattern(
                                System.Windows.Automation.InvokePattern.Pattern, out var inv) &&
                            inv is System.Windows.Automation.InvokePattern ip)
                        {
                            ip.Invoke();
                            return true;
                        }
                    }
                }
            }
            // Left clicks with a known owner window restore it if minimized (show command 9 is the
            // Win32 restore) and bring it forward; right clicks reach here and return false.
            if (!right && item.OwnerHwnd != IntPtr.Zero)
            {
                if (NativeMethodsTray.IsIconic(item.OwnerHwnd))
                    NativeMethodsTray.ShowWindowAsync(item.OwnerHwnd, 9);
                NativeMethodsTray.SetForegroundWindow(item.OwnerHwnd);
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Runs in the background: it invokes the taskbar element with automation id "SystemTrayIcon",
    /// and if that fails, opens the taskbar settings page with shell execute.
    /// </summary>
    public static void OpenNativeSystemTray()
    {
        _ = Task.Run(() =>
        {
            try
            {
                var shell = NativeMethodsTray.FindWindowEx(IntPtr.Zero, IntPtr.Zero, "Shell_TrayWnd", null);
                if (shell != IntPtr.Zero)
                {
                    var root = System.Windows.Automation.AutomationElement.FromHandle(shell);
                    var cond = new System.Windows.Automation.PropertyCondition(
                        System.Windows.Automation.AutomationElement.AutomationIdProperty, "SystemTrayIcon");
                    var el = root.FindFirst(System.Windows.Automation.TreeScope.Descendants, cond);
                    if (el != null && el.TryGetCurrentPattern(
                            System.Windows.Automation.InvokePattern.Pattern, out var p) &&
                        p is System.Windows.Automation.InvokePattern ip)
                    { ip.Invoke(); return; }
                }
            }
            catch { }
            try
            {
                Process.Start(new ProcessStartInfo("ms-settings:taskbar") { UseShellExecute = true });
            }
            catch { }
        });
    }

    /// <summary>
    /// Example: "App\r\nStatus: ok" gives "App"; null or blank text gives an empty string.
    /// </summary>
    private static string FirstLine(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var i = text.IndexOfAny(['\r', '\n']);
        return (i >= 0 ? text[..i] : text).Trim();
    }

    private static ImageSource? TryGetExeIcon(string? exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath)) return null;
        // Any exception from the icon lookup gives null, so the row just has no icon.
        try { return IconService.GetIconSource(exePath, null); }
        catch { return null; }
    }

    /// <summary>
    /// Builds keys "guid:{...}" whose value is the GUID's position in UIOrderList, plus
    /// "exe:&lt;path&gt;" keys taken from per-icon subkeys whose IconGuid appears in that list.
    /// </summary>
    private static Dictionary<string, int> ReadOrderMap()
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(
                @"Control Panel\NotifyIconSettings", writable: false);
            if (root == null) return map;
            if (root.GetValue("UIOrderList") is byte[] order && order.Length >= 16)
            {
                // Reads whole 16-byte records; 48 bytes give ranks 0, 1 and 2, and a trailing
                // partial record is ignored.
                for (var i = 0; i + 16 <= order.Length; i += 16)
                {
                    var g = new Guid(order.AsSpan(i, 16));
                    // TryAdd keeps the first rank when a GUID repeats.
                    map.TryAdd(NormGuidKey(g), i / 16);
                }
            }
            // At most 512 subkeys are scanned; a failing subkey is skipped, and an outer failure
            // returns whatever was collected.
            foreach (var sub in root.GetSubKeyNames().Take(512))
            {
                try
                {
                    using var sk = root.OpenSubKey(sub, writable: false);
                    if (sk == null) continue;
                    var exe = ModernTrayDiscovery.NormalizePath(sk.GetValue("ExecutablePath") as string);
                    if (string.IsNullOrEmpty(exe)) continue;
                    if (sk.GetValue("IconGuid") is byte[] gb && gb.Length == 16)
                    {
                        var g = new Guid(gb);
                        if (map.TryGetValue(NormGuidKey(g), out var oi))
                            map.TryAdd("exe:" + exe, oi);
                    }
                }
                catch { }
            }
        }
        catch { }
        return map;
    }

    /// <summary>
    /// The "B" format with braces, upper-cased, gives one key form for every GUID from either
    /// source.
    /// </summary>
    private static string NormGuidKey(Guid g) => "guid:" + g.ToString("B").ToUpperInvariant();

    /// <summary>
    /// The GUID rank wins over the exe rank; fallback rows pass an empty GUID, so they use only the
    /// exe.
    /// </summary>
    private static int LookupOrder(Dictionary<string, int> map, Guid guid, string normExe)
    {
        if (guid != Guid.Empty && map.TryGetValue(NormGuidKey(guid), out var o1))
            return o1;
        if (!string.IsNullOrEmpty(normExe) && map.TryGetValue("exe:" + normExe, out var o2))
            return o2;
        return int.MaxValue;
    }

    /// <summary>
    /// Detaches from the host before disposing it, so no handler runs against a disposed host;
    /// _started is left set, so Start will not run again.
    /// </summary>
    public void Dispose()
    {
        _host.IconsChanged -= OnHostIconsChanged;
        _host.IconRemoved -= OnHostIconRemoved;
        _host.Dispose();
    }

    /// <summary>
    /// An item with neither a window nor a pid counts as alive; otherwise the window must still
    /// exist and the process must still run.
    /// </summary>
    internal static bool IsItemAlive(NativeTrayItem? item)
    {
        if (item == null) return false;
        if (item.OwnerHwnd != IntPtr.Zero && !NativeMethods.IsWindow(item.OwnerHwnd))
            return false;
        if (item.Pid > 0)
        {
            if (!IsProcessAliveFast(item.Pid)) return false;
        }
        return true;
    }

    // OpenProcess(SYNCHRONIZE) + WaitForSingleObject(0) instead of Process.HasExited.
    internal static bool IsProcessAliveFast(int pid)
    {
        // The handle is always closed; WaitForSingleObject with zero timeout returns WaitObject0
        // only when the process has exited, so any other result counts as alive.
        if (pid <= 0) return false;
        var h = OpenProcess(SynchronizeRight, false, (uint)pid);
        if (h != IntPtr.Zero)
        {
            try { return WaitForSingleObject(h, 0) != WaitObject0; }
            finally { CloseHandle(h); }
        }
        // Any open failure other than access denied, such as a pid that no longer exists, counts
        // as dead.
        if (Marshal.GetLastWin32Error() == ErrorAccessDenied)
        {
            // Access denied even for SYNCHRONIZE: fall back to Process.HasExited.
            try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
            catch { return false; }
        }
        return false;
    }

    /// <summary>
    /// Asks only for the synchronize right, enough to wait on the handle; ErrorAccessDenied is the
    /// Win32 code 5 checked above.
    /// </summary>
    private const uint SynchronizeRight = 0x00100000;
    private const uint WaitObject0 = 0;
    private const int ErrorAccessDenied = 5;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr hObject);
}
