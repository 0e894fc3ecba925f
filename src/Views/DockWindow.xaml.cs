/*
 * Builds the dock's items from saved settings or defaults, merges in running-app snapshots, and
 * drives magnification, previews, attention pops and auto-hide. Snapshots and shell-hook messages
 * both feed MergeRunning and UpdateFlashing, which keep each item's windows and flashing state
 * current. Pointer events find the item under the cursor and pass it to SetHover, whose timers
 * open or hide the preview. A 250 ms timer polls the cursor and foreground window to decide on
 * sliding away. Pins are changed through AddFromApp or the context menu and saved back, leaving
 * out ephemeral items and separators.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Win32;

namespace SydaFen.Views;

/// <summary>
/// The dock at the bottom of the primary screen: pinned apps, running apps and the utility tiles,
/// magnified under the pointer, hidden per DockAutoHideMode and revealed by its hot zone.
/// </summary>
public partial class DockWindow : Window
{
    /// <summary>
    /// Shell-hook codes that arrive in the SHELLHOOK message's wParam: activation clears a window's
    /// flashing state, and HshellFlash records it.
    /// </summary>
    private const uint HshellWindowActivated = 4;
    private const uint HshellRudeAppActivated = 0x8004;
    private const uint HshellFlash = 0x8006;
    /// <summary>
    /// ShowWindow command used to minimize the foreground window when its dock icon is clicked.
    /// </summary>
    private const int SwMinimize = 6;

    private readonly ObservableCollection<DockItem> _items = new();
    private readonly RunningAppsService? _running;
    /// <summary>
    /// Windows that have flashed and not been activated since; UpdateFlashing prunes handles that
    /// no longer exist.
    /// </summary>
    private readonly HashSet<nint> _flashingWindows = new();
    /// <summary>
    /// A window that flashed before any item listed it. OnRunningSnapshot retries the pop with it
    /// until a snapshot contains it or it stops flashing.
    /// </summary>
    private nint? _pendingFlash;
    private readonly DispatcherTimer _autoHideTimer;
    private readonly DispatcherTimer _previewTimer;
    private readonly DispatcherTimer _previewHideTimer;
    private MagnificationPanel? _panel;
    private WindowPreviewWindow? _preview;
    private ContextMenu? _menu;
    private DockItem? _hoverItem;
    private FrameworkElement? _hoverContainer;
    private double _iconSize = 36;
    private double _waveExpansion;
    private bool _isAutoHidden;
    /// <summary>
    /// Tick count at which the hide condition first held, or 0 while it does not; auto-hide waits
    /// DockAutoHideDelayMs from this time.
    /// </summary>
    private long _hideConditionSinceMs;
    /// <summary>
    /// Until this tick count, a shown dock stays up after a hot-zone reveal even if the pointer
    /// leaves at once.
    /// </summary>
    private long _revealedUntilMs;
    /// <summary>
    /// Registered SHELLHOOK message id. It is 0 until the window source exists, and WndProc ignores
    /// all messages while it is 0.
    /// </summary>
    private uint _shellHookMessage;

    /// <param name="running">The app's running-apps scanner; the dock follows its snapshots.</param>
    public DockWindow(RunningAppsService? running)
    {
        _running = running;
        InitializeComponent();

        var settings = App.CurrentApp.Settings;
        // Saved separators are dropped and the items cloned, so the live collection does not share
        // objects with settings; an empty saved list falls back to the default dock.
        var initial = settings.DockItems.Count > 0
            ? settings.DockItems.Where(i => !(i.IsSpecial && i.SpecialKey == "separator")).Select(i => i.ClonePersist()).ToList()
            : AppScanService.BuildDefaultDock();
        DockMergeService.EnsureAnchoredUtilities(initial);
        foreach (var item in initial)
        {
            // Only non-special items load an icon from their target path here.
            if (!item.IsSpecial) item.Icon = IconService.GetIconSource(item.TargetPath);
            _items.Add(item);
        }
        DockItems.ItemsSource = _items;

        ApplyLayout();
        SetBackgroundOpacity(settings.DockOpacity);

        DockItems.MouseMove += OnItemsMouseMove;
        DockItems.MouseLeave += (_, _) =>
        {
            if (_panel != null) _panel.MouseX = double.NaN;
            SetHover(null, null);
        };
        DockItems.MouseLeftButtonUp += OnItemsMouseLeftButtonUp;
        DockItems.MouseRightButtonUp += OnItemsMouseRightButtonUp;
        DockRow.SizeChanged += (_, _) => UpdateGlassWidth();
        TrayButton.Click += (_, _) => ToggleTrayPopup(TrayButton);

        // A 450 ms hover delay comes before a first preview opens. The 300 ms hide timer gives the
        // pointer time to move from the icon into the preview.
        _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        _previewTimer.Tick += (_, _) => { _previewTimer.Stop(); UpdatePreview(); };
        _previewHideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _previewHideTimer.Tick += (_, _) =>
        {
            _previewHideTimer.Stop();
            // Hides only when the pointer is neither on a dock item nor over the preview itself.
            if (_hoverItem == null && _preview is { IsMouseOver: false }) _preview.HidePreview();
        };

        // Background priority keeps the 250 ms poll behind input and rendering work.
        _autoHideTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
        _autoHideTimer.Tick += (_, _) => UpdateAutoHide();

        Loaded += (_, _) =>
        {
            // The panel exists only once the items' template is applied, so it is searched for in
            // Loaded rather than in the constructor.
            _panel = FindChild<MagnificationPanel>(DockItems);
            if (_panel != null)
            {
                // Safe mode fixes the scale at 1.0, so icons do not magnify.
                _panel.MaxScale = SafeMode.Active ? 1.0 : App.CurrentApp.Settings.DockMaxScale;
                _panel.WaveExpansionChanged += expansion =>
                {
                    _waveExpansion = expansion;
                    UpdateGlassWidth();
                };
            }
            _autoHideTimer.Start();
        };

        if (_running != null)
        {
            _running.SnapshotChanged += OnRunningSnapshot;
            // Applies the last snapshot at once, so running apps appear before the rescan's result
            // arrives.
            OnRunningSnapshot(_running.LatestSnapshot);
            _running.RequestRescan();
        }

        Closed += (_, _) =>
        {
            _autoHideTimer.Stop();
            _previewTimer.Stop();
            if (_running != null) _running.SnapshotChanged -= OnRunningSnapshot;
            _preview?.Close();
            var hwnd = new WindowInteropHelper(this).Handle;
            // The handle is zero if the window never got a source; only a real handle was
            // registered in OnSourceInitialized.
            if (hwnd != IntPtr.Zero) DeregisterShellHookWindow(hwnd);
        };
    }

    /// <summary>True while the dock is slid below the screen edge.</summary>
    public bool IsAutoHidden => _isAutoHidden;

    /// <summary>True while the magnification wave is moving or the pointer is over the icons.</summary>
    public bool IsHoverAnimating => _panel?.IsInteractingOrAnimating ?? false;

    /// <summary>The current auto-hide slide in DIPs (0 when shown, the window height when hidden).</summary>
    public double AutoHideSlideOffsetY => AutoHideShift.Y;

    /// <summary>Implemented by DockWindow.Tray.cs: opens or closes the tray popup above the anchor.</summary>
    partial void ToggleTrayPopup(FrameworkElement anchor);

    // ---------------- public actions ----------------

    /// <summary>Pins an app (from the launchpad or the add tile) and saves the dock.</summary>
    public void AddFromApp(AppItem app)
    {
        if (string.IsNullOrWhiteSpace(app.TargetPath)) return;
        // An existing pin with the same path, compared case-insensitively, blocks a duplicate.
        // Special and ephemeral running-only items are not counted.
        if (_items.Any(i => !i.IsSpecial && !i.IsEphemeral &&
                            string.Equals(i.TargetPath, app.TargetPath, StringComparison.OrdinalIgnoreCase)))
            return;
        var item = DockItem.FromApp(app);
        item.Icon ??= IconService.GetIconSource(app.TargetPath, app.IconFallbackPath);
        // Pinned apps sit before the separator, the running apps and the right-hand group.
        var index = 0;
        // Scans from the front to the first ephemeral item or right-hand special tile. With items
        // [A, B, add], the new item lands at index 2, just before add.
        while (index < _items.Count && !_items[index].IsEphemeral &&
               !(_items[index].IsSpecial && _items[index].SpecialKey is "separator" or "add" or "trash" or "controlcenter"))
            index++;
        _items.Insert(index, item);
        // Re-merges with the latest snapshot so the running-apps merge sees the new pin right
        // away.
        MergeRunning(_running?.LatestSnapshot ?? Array.Empty<RunningAppInfo>());
        SaveItems();
    }

    /// <summary>Called by the bottom hot zone when the pointer reaches the screen's bottom edge.</summary>
    public void RevealFromHotZone()
    {
        if (App.CurrentApp.IsDesktopShellLocked) return;
        // Holds the dock up for 1.2 s; clearing the start time makes the auto-hide delay count
        // again from zero afterwards.
        _revealedUntilMs = Environment.TickCount64 + 1200;
        _hideConditionSinceMs = 0;
        if (_isAutoHidden) Reveal();
    }

    public void SetIconScale(double scale) => ApplyLayout();

    public void SetMaxScale(double scale)
    {
        if (_panel != null) _panel.MaxScale = SafeMode.Active ? 1.0 : scale;
        ApplyLayout();
    }

    public void SetBackgroundOpacity(double opacity)
    {
        // CloneCurrentValue gives an unfrozen copy, so a frozen resource brush can still have its
        // opacity set. A missing background starts from a dark default.
        var brush = DockGlassLayer.Background?.CloneCurrentValue() ?? new SolidColorBrush(Color.FromRgb(0x1E, 0x25, 0x30));
        // Non-finite opacity falls back to 0.8; any other value is clamped to 0..1.
        brush.Opacity = double.IsFinite(opacity) ? Math.Clamp(opacity, 0, 1) : 0.8;
        DockGlassLayer.Background = brush;
    }

    // ---------------- layout ----------------

    private void ApplyLayout()
    {
        var settings = App.CurrentApp.Settings;
        // Icon scale is clamped to 0.75..1.5 and max scale to 1.0..3.0, with 1.0 and 1.8 used when
        // a setting is NaN or infinite.
        var scale = double.IsFinite(settings.DockIconScale) ? Math.Clamp(settings.DockIconScale, 0.75, 1.5) : 1.0;
        var maxScale = double.IsFinite(settings.DockMaxScale) ? Math.Clamp(settings.DockMaxScale, 1.0, 3.0) : 1.8;
        // Same geometry as DockAttentionPopWindow.DockIconGeometry: a 36 px icon 20 px above the
        // screen bottom at scale 1.
        var (iconSize, _) = DockAttentionPopWindow.DockIconGeometry(0, scale);
        _iconSize = iconSize;
        Resources["Dock.IconSize"] = iconSize;
        Resources["Dock.GlyphSize"] = Math.Round(iconSize * 0.5);
        var bottomGap = 16.0 * scale;
        DockRow.Margin = new Thickness(0, 0, 0, 4 + bottomGap);
        DockGlassLayer.Height = iconSize + bottomGap + 10 * scale;

        Width = SystemParameters.PrimaryScreenWidth;
        Left = 0;
        // Room above the row for the magnified icons and the attention bounce.
        Height = Math.Ceiling(iconSize * maxScale + 4 + bottomGap + 40);
        // Full width and bottom-aligned on the primary screen.
        Top = SystemParameters.PrimaryScreenHeight - Height;
        UpdateGlassWidth();
    }

    private void UpdateGlassWidth()
    {
        // Before layout the row has no width; the SizeChanged handler calls this again once it
        // does.
        if (DockRow.ActualWidth <= 0) return;
        // Adds 28 DIPs of padding beyond the row plus the panel's current wave expansion, so the
        // glass widens while icons are magnified.
        DockGlassLayer.Width = DockRow.ActualWidth + 28 + _waveExpansion;
    }

    // ---------------- running apps and attention ----------------

    private void OnRunningSnapshot(IReadOnlyList<RunningAppInfo> snapshot)
    {
        // Merging first lets UpdateFlashing see the window lists from this snapshot, including the
        // one for a pending flash.
        MergeRunning(snapshot);
        UpdateFlashing(_pendingFlash);
        // Carried until a snapshot lists its window (one already in flight may not) or it stops flashing.
        if (_pendingFlash is { } pending && (!_flashingWindows.Contains(pending) || _items.Any(i => i.Windows.Contains(pending)))) _pendingFlash = null;
    }

    /// <summary>
    /// Merge failures are logged rather than thrown into the snapshot, click or menu handler that
    /// called this.
    /// </summary>
    private void MergeRunning(IReadOnlyList<RunningAppInfo> snapshot)
    {
        try
        {
            DockMergeService.Merge(_items, snapshot,
                path => IconService.GetIconSource(path),
                windows => IconService.GetIconForWindows(windows),
                icon => IconService.IsFallbackIcon(icon));
        }
        catch (Exception ex)
        {
            App.Log("dock merge failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Marks the items owning a flashing window. <paramref name="newlyFlashing"/> is the window
    /// that just started flashing; its item pops above the dock when DockAttentionPopEnabled.
    /// </summary>
    private void UpdateFlashing(nint? newlyFlashing)
    {
        // Drops destroyed windows first, so an item whose only flashing window closed stops
        // flashing.
        _flashingWindows.RemoveWhere(h => !NativeMethods.IsWindow(h));
        foreach (var item in _items)
        {
            // An item is flashing while any of its windows is in the set.
            var flashing = item.Windows.Any(_flashingWindows.Contains);
            // Pops only on the change to flashing, and only for the item that owns the newly
            // flashing window, so later updates of an item that is already flashing do not pop
            // again.
            if (flashing && !item.IsFlashing && newlyFlashing is { } hwnd && item.Windows.Contains(hwnd)
                && App.CurrentApp.Settings.DockAttentionPopEnabled)
            {
                // The icon's horizontal centre in screen DIPs, or NaN when its container is not
                // laid out.
                var center = ContainerScreenRectDip(item) is { IsEmpty: false } r ? r.Left + r.Width / 2 : double.NaN;
                DockAttentionPopWindow.Pop(item.Icon, item.Name, center, _iconSize,
                    App.CurrentApp.Settings.DockIconScale, () => RunningAppsService.ActivateWindow(hwnd));
            }
            item.IsFlashing = flashing;
        }
    }

    private void OnShellHook(uint code, nint hwnd)
    {
        if (code == HshellFlash)
        {
            // Repeated flash messages for a window that is already tracked are ignored.
            if (!_flashingWindows.Add(hwnd)) return;
            // The UAC prompt's window is filtered out of scans unless tracked.
            NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            if (string.Equals(ProcessNameCache.GetProcessName(pid, true), "consent", StringComparison.OrdinalIgnoreCase))
                RunningAppsService.RegisterFlashingUacWindow(hwnd, pid);
            // A window of an app the dock has not listed yet shows up with a later scan, which
            // carries it on for the pop.
            if (!_items.Any(i => i.Windows.Contains(hwnd))) { _pendingFlash = hwnd; _running?.RequestRescan(); }
            UpdateFlashing(hwnd);
        }
        else if (code is HshellWindowActivated or HshellRudeAppActivated)
        {
            // Activation ends flashing for that window; items are refreshed only when it was
            // tracked.
            if (_flashingWindows.Remove(hwnd)) UpdateFlashing(null);
        }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The tool-window and no-activate styles need a window handle, so they are applied here,
        // once the source exists.
        WindowChromeService.ApplyToolWindow(this);
        WindowChromeService.ApplyNoActivate(this);
        var hwnd = new WindowInteropHelper(this).Handle;
        // The id is set before registering, because WndProc ignores every message while the id is
        // 0.
        _shellHookMessage = NativeMethods.RegisterWindowMessage("SHELLHOOK");
        RegisterShellHookWindow(hwnd);
        HwndSource.FromHwnd(hwnd)?.AddHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // For the codes handled in OnShellHook, lParam carries the window handle.
        if (_shellHookMessage != 0 && (uint)msg == _shellHookMessage)
            OnShellHook((uint)wParam.ToInt64(), lParam);
        // Messages are never marked handled, so WPF still processes everything normally.
        return IntPtr.Zero;
    }

    // ---------------- pointer and clicks ----------------

    private void OnItemsMouseMove(object sender, MouseEventArgs e)
    {
        // The pointer's X in panel coordinates drives the magnification.
        if (_panel != null) _panel.MouseX = e.GetPosition(_panel).X;
        // Maps the element under the pointer to its item container and data item. Pointing at no
        // container gives null, which counts as leaving.
        var container = ItemsControl.ContainerFromElement(DockItems, (DependencyObject)e.OriginalSource) as FrameworkElement;
        var item = container == null ? null : DockItems.ItemContainerGenerator.ItemFromContainer(container) as DockItem;
        SetHover(item, container);
    }

    private void SetHover(DockItem? item, FrameworkElement? container)
    {
        // Movement within the same icon returns here, so the timers are not restarted on every
        // mouse move.
        if (ReferenceEquals(item, _hoverItem)) return;
        _hoverItem = item;
        _hoverContainer = container;
        _previewTimer.Stop();
        // Moving onto another icon re-targets the open preview at once; leaving lets the pointer
        // travel up into the preview first.
        if (item != null && item.Windows.Count > 0)
        {
            if (_preview is { IsVisible: true }) UpdatePreview();
            else _previewTimer.Start();
        }
        else
        {
            _previewHideTimer.Stop();
            // Stopping and then starting restarts the 300 ms countdown from now.
            _previewHideTimer.Start();
        }
    }

    private DockItem? ItemFromEvent(RoutedEventArgs e, out FrameworkElement? container)
    {
        container = ItemsControl.ContainerFromElement(DockItems, (DependencyObject)e.OriginalSource) as FrameworkElement;
        return container == null ? null : DockItems.ItemContainerGenerator.ItemFromContainer(container) as DockItem;
    }

    private void OnItemsMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var item = ItemFromEvent(e, out var container);
        if (item == null) return;
        // Marked handled once the click lands on an item, so it goes no further.
        e.Handled = true;
        _preview?.HidePreview();
        if (item.IsSpecial)
        {
            if (item.SpecialKey == "add") AddFromFilePicker();
            // The tile is the control center's anchor: it opens above it, and a second click on
            // it closes the panel instead of counting as an outside click.
            else if (item.SpecialKey == "controlcenter") App.CurrentApp.ToggleControlCenterFromDock(container);
            else if (item.SpecialKey != "separator") LauncherService.Launch(item);
            return;
        }
        if (item.Windows.Count > 0)
        {
            // Decides from the item's windows, the foreground window and which windows are
            // minimized. Any kind other than the two handled below falls through to launching.
            var toggle = DockMergeService.DetermineWindowToggleAction(
                item.Windows, NativeMethods.GetForegroundWindow(), h => NativeMethods.IsIconic(h));
            switch (toggle.Kind)
            {
                case WindowToggleActionKind.ActivateWindow:
                    RunningAppsService.ActivateWindow(toggle.Hwnd);
                    return;
                case WindowToggleActionKind.MinimizeForeground:
                    NativeMethods.ShowWindow(toggle.Hwnd, SwMinimize);
                    return;
            }
        }
        LauncherService.Launch(item);
    }

    private void OnItemsMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        var item = ItemFromEvent(e, out var container);
        // Special tiles get no context menu.
        if (item == null || item.IsSpecial || container == null) return;
        e.Handled = true;
        var menu = new ContextMenu { PlacementTarget = container };
        if (item.IsEphemeral)
        {
            var pin = new MenuItem { Header = "保留在 Dock 中" };
            // Pinning a running-only item copies its name, path and icon; arguments are not
            // carried over.
            pin.Click += (_, _) => AddFromApp(new AppItem { Name = item.Name, TargetPath = item.TargetPath, Icon = item.Icon });
            menu.Items.Add(pin);
        }
        else
        {
            var remove = new MenuItem { Header = "从 Dock 中移除" };
            remove.Click += (_, _) =>
            {
                _items.Remove(item);
                // Re-merges so the running-apps view reflects the removal before the items are
                // saved.
                MergeRunning(_running?.LatestSnapshot ?? Array.Empty<RunningAppInfo>());
                SaveItems();
            };
            menu.Items.Add(remove);
        }
        if (!string.IsNullOrEmpty(item.TargetPath))
        {
            var reveal = new MenuItem { Header = "在资源管理器中显示" };
            reveal.Click += (_, _) => LauncherService.RevealInExplorer(item.TargetPath);
            menu.Items.Add(reveal);
        }
        // Kept so ShouldHide can see that the menu is open and hold the dock up.
        _menu = menu;
        menu.IsOpen = true;
    }

    private void AddFromFilePicker()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "添加应用到 Dock",
            Filter = "应用程序|*.exe;*.lnk|所有文件|*.*"
        };
        if (dialog.ShowDialog() != true) return;
        var path = dialog.FileName;
        // A shortcut is pinned by its target and arguments, so the tile meets the running app;
        // one that doesn't resolve stays pinned as the .lnk.
        var (target, args) = path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? AppScanService.ResolveShortcut(path) : (path, string.Empty);
        // An empty result, such as a shortcut that could not be read, falls back to pinning the
        // chosen file itself.
        if (string.IsNullOrWhiteSpace(target)) (target, args) = (path, string.Empty);
        AddFromApp(new AppItem { Name = System.IO.Path.GetFileNameWithoutExtension(path), TargetPath = target, Arguments = args });
    }

    private void SaveItems()
    {
        var settings = App.CurrentApp.Settings;
        // Ephemeral running items and separators are not persisted; DockItemsForPersist then
        // produces the form that is saved.
        settings.DockItems = _items.Where(i => !i.IsEphemeral && !(i.IsSpecial && i.SpecialKey == "separator")).ToList();
        settings.DockItems = settings.DockItemsForPersist();
        // Marks the dock as changed by the user.
        settings.DockCustomized = true;
        App.CurrentApp.SaveSettings();
    }

    // ---------------- window previews ----------------

    private void UpdatePreview()
    {
        var item = _hoverItem;
        // The hover may have changed since the timer started; no preview is shown while the dock
        // is hidden or for items without windows.
        if (item == null || item.Windows.Count == 0 || _isAutoHidden) return;
        var anchor = ContainerScreenRectDip(item);
        if (anchor.IsEmpty) return;
        // Destroyed handles are skipped, and if none remain no preview is shown.
        var previews = item.Windows.Where(h => NativeMethods.IsWindow(h)).Select(h => new WindowPreviewItem
        {
            Hwnd = h,
            Icon = item.Icon,
            Title = WindowTitle(h),
            IsMinimized = NativeMethods.IsIconic(h),
            Thumbnail = WindowThumbnailService.Capture(h)
        }).ToList();
        if (previews.Count == 0) return;
        // A closed WPF window cannot be shown again, so a new preview is built and its events
        // wired once.
        if (_preview == null || _preview.IsClosed)
        {
            _preview = new WindowPreviewWindow();
            _preview.ItemActivated += p =>
            {
                _preview?.HidePreview();
                RunningAppsService.ActivateWindow(p.Hwnd);
            };
            _preview.ItemClosed += p =>
            {
                // Closing is requested by posting WM_CLOSE, so the app decides. The thumbnail is
                // forgotten, and the preview hides when RemoveItem reports no entries left.
                NativeMethods.PostMessage(p.Hwnd, NativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                WindowThumbnailService.Forget(p.Hwnd);
                if (_preview?.RemoveItem(p) == 0) _preview.HidePreview();
            };
            _preview.RequestClose += () => _preview?.HidePreview();
            _preview.MouseLeave += (_, _) =>
            {
                if (_hoverItem == null) _preview?.HidePreview();
            };
        }
        // The preview sits above the magnified icon.
        var lift = _iconSize * Math.Max(0, (_panel?.MaxScale ?? 1.8) - 1) + 8;
        anchor = new Rect(anchor.Left, anchor.Top - lift, anchor.Width, anchor.Height + lift);
        _preview.ShowPreview(previews, anchor, SystemParameters.WorkArea);
    }

    private static string WindowTitle(nint hwnd)
    {
        var sb = new StringBuilder(256);
        // Returns empty when the window has no title or the call fails; with a 256-character
        // buffer, titles are cut at 255 characters.
        return NativeMethods.GetWindowText(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : string.Empty;
    }

    /// <summary>The item's icon on screen in DIPs, or Rect.Empty when it is not laid out.</summary>
    private Rect ContainerScreenRectDip(DockItem item)
    {
        if (DockItems.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement container ||
            PresentationSource.FromVisual(container) is not { CompositionTarget: { } target })
            return Rect.Empty;
        // PointToScreen gives device pixels; TransformFromDevice turns them into DIPs for WPF
        // placement.
        var fromDevice = target.TransformFromDevice;
        var topLeft = fromDevice.Transform(container.PointToScreen(new Point(0, 0)));
        var bottomRight = fromDevice.Transform(container.PointToScreen(new Point(container.ActualWidth, container.ActualHeight)));
        return new Rect(topLeft, bottomRight);
    }

    // ---------------- auto-hide ----------------

    private void UpdateAutoHide()
    {
        var now = Environment.TickCount64;
        // On any tick where hiding is not wanted, the delay is reset and a hidden dock is
        // revealed.
        if (!ShouldHide(now))
        {
            _hideConditionSinceMs = 0;
            if (_isAutoHidden) Reveal();
            return;
        }
        if (_isAutoHidden) return;
        if (_hideConditionSinceMs == 0) _hideConditionSinceMs = now;
        // Hides once the condition has held for the configured delay. A delay of 0 or less hides
        // on the same tick the condition is first seen.
        if (now - _hideConditionSinceMs >= Math.Max(0, App.CurrentApp.Settings.DockAutoHideDelayMs))
            Conceal();
    }

    private bool ShouldHide(long now)
    {
        var settings = App.CurrentApp.Settings;
        // A missing mode counts as "app"; any value other than "app" or "all" keeps the dock
        // shown.
        var mode = (settings.DockAutoHideMode ?? "app").Trim().ToLowerInvariant();
        if (mode is not ("app" or "all")) return false;
        // During the hot-zone grace period, a shown dock stays up.
        if (now < _revealedUntilMs && !_isAutoHidden) return false;
        // An open preview, context menu or tray popup holds the dock up.
        if (_preview is { IsVisible: true } || _menu?.IsOpen == true || _trayPopup is { IsVisible: true }) return false;
        // If the cursor position cannot be read, the dock is not hidden.
        if (!NativeMethods.GetCursorPos(out var cursor)) return false;
        var band = PhysicalDockBand(settings.DockRevealBandDip);
        if (_isAutoHidden)
        {
            // While hidden, only the reveal band at the bottom edge brings the dock back.
            if (cursor.Y >= band.RevealTop && cursor.X >= band.Left && cursor.X <= band.Right) return false;
        }
        else if (cursor.Y >= band.Top && cursor.X >= band.Left && cursor.X <= band.Right)
        {
            // While shown, the pointer anywhere from the glass top down, within the glass width,
            // keeps the dock up.
            return false;
        }
        // In "all" mode any other pointer position hides the dock; in "app" mode only a foreground
        // window overlapping it does.
        if (mode == "all") return true;
        return ForegroundAppCoversDock(band);
    }

    /// <summary>The dock's glass area and the reveal band, in physical pixels.</summary>
    private (double Left, double Right, double Top, double RevealTop) PhysicalDockBand(double revealBandDip)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        // Window DIPs are multiplied by the DPI scale so the band can be compared with the cursor
        // and window rectangles in pixels.
        var screenBottom = (Top + Height) * dpi.DpiScaleY;
        // Before layout the glass has no width, so the full window width is used.
        var glassWidth = DockGlassLayer.ActualWidth > 0 ? DockGlassLayer.ActualWidth : Width;
        var left = (Left + (Width - glassWidth) / 2) * dpi.DpiScaleX;
        var right = left + glassWidth * dpi.DpiScaleX;
        var top = screenBottom - (DockGlassLayer.ActualHeight + 4) * dpi.DpiScaleY;
        // The reveal band defaults to 3 DIPs when the setting is not positive or not finite. At
        // 150% scaling that is 4.5 pixels above the screen bottom.
        var band = (double.IsFinite(revealBandDip) && revealBandDip > 0 ? revealBandDip : 3) * dpi.DpiScaleY;
        return (left, right, top, screenBottom - band);
    }

    private bool ForegroundAppCoversDock((double Left, double Right, double Top, double RevealTop) band)
    {
        var fg = NativeMethods.GetForegroundWindow();
        if (fg == IntPtr.Zero || !NativeMethods.IsWindowVisible(fg) || NativeMethods.IsIconic(fg)) return false;
        NativeMethods.GetWindowThreadProcessId(fg, out var pid);
        // This process's own windows never count as covering the dock.
        if (pid == (uint)Environment.ProcessId) return false;
        var cls = new StringBuilder(64);
        NativeMethods.GetClassName(fg, cls, cls.Capacity);
        if (RunningAppsService.ExcludedClasses.Contains(cls.ToString())) return false;
        if (!NativeMethods.GetWindowRect(fg, out var r)) return false;
        // The window covers the dock when it reaches below the glass top and overlaps the glass
        // horizontally.
        return r.Bottom > band.Top && r.Left < band.Right && r.Right > band.Left;
    }

    private void Conceal()
    {
        // The preview is anchored to icons that are sliding away, so it is hidden.
        _isAutoHidden = true;
        _preview?.HidePreview();
        // Sliding by the full window height moves the dock entirely below the screen edge.
        Slide(Height);
    }

    private void Reveal()
    {
        _isAutoHidden = false;
        Slide(0);
    }

    private void Slide(double to)
    {
        var animation = new DoubleAnimation(to, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        // A new animation replaces any running one from its current value, so reversing mid-slide
        // does not jump.
        AutoHideShift.BeginAnimation(TranslateTransform.YProperty, animation);
    }

    // ---------------- helpers ----------------

    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // Depth-first search that returns the first match in child order.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;
            if (FindChild<T>(child) is { } nested) return nested;
        }
        return null;
    }

    [DllImport("user32.dll")]
    private static extern bool RegisterShellHookWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool DeregisterShellHookWindow(IntPtr hWnd);
}
