/*
 * Shows a grid of tray icons taken from a NativeTrayModel in a popup above an anchor element, and
 * forwards hover, left, right, double and middle clicks to the model together with screen
 * rectangles. OpenAt loads items, tints and positions the window, captures the backdrop before the
 * first Show, then activates it. While the popup is visible, the model's IconsChanged event and a
 * two-second refresh timer drive ReloadItems, which rebuilds cells only when the structural
 * signature changes. A right click starts a menu session, polled every 120 ms, so that losing
 * focus to the owner's context menu does not hide the popup. Ink colors follow the live backdrop
 * luminance with hysteresis, or the theme when no luminance has been reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using SydaFen.Services.Appearance;
using SydaFen.Services.Tray;
using SydaFen.Services.Win32;
using Rectangle = System.Drawing.Rectangle;

namespace SydaFen.Views;

public partial class TrayPopupWindow : Window {
    /// <summary>
    /// Matches the Win32 POINT layout so GetCursorPos can fill it with screen coordinates in
    /// physical pixels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT {
        public int X, Y;
    }

    /// <summary>
    /// Matches the Win32 RECT layout; GetWindowRect fills it with the window's screen bounds in
    /// physical pixels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    /// <summary>
    /// Freezing makes the brush immutable, so the ink brushes rebuilt on each tint pass can be
    /// shared across elements.
    /// </summary>
    private static SolidColorBrush CreateFrozenBrush(Color color) {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Starts empty so that Count is valid before the first reload and the footer can show zero.
    /// </summary>
    private IReadOnlyList<NativeTrayItem> _items = Array.Empty<NativeTrayItem>();
    private readonly NativeTrayModel? _model;
    private readonly DispatcherTimer _refreshTimer;
    private readonly DispatcherTimer _menuSessionTimer;
    private FrameworkElement? _anchor;
    private NativeTrayItem? _hoveredItem;
    /// <summary>
    /// Together with _lastClickMs and _lastClickPt, this detects double clicks; it is cleared after
    /// a right click or a double click.
    /// </summary>
    private NativeTrayItem? _lastClickedItem;
    /// <summary>
    /// The item whose context menu started the current menu session; CheckMenuSession watches its
    /// owner window.
    /// </summary>
    private NativeTrayItem? _menuClickedItem;
    private long _lastClickMs;
    private System.Drawing.Point _lastClickPt;
    private bool _inMenuSession;
    private long _menuSessionStartMs;
    private long _menuLastRefreshMs;
    /// <summary>
    /// Set on Closed so that callbacks already queued on the dispatcher stop touching the window.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Until the shell reports a luminance, ink follows the theme; after that, it follows
    /// _lastMeanLuma.
    /// </summary>
    private bool _hasLiveLuma;
    private bool _darkInk;

    public TrayPopupWindow() : this(null) { }

    /// <summary>
    /// Subscribes to the model and to static service events; the Closed handler removes every
    /// subscription, because static events would otherwise keep the closed window reachable.
    /// </summary>
    internal TrayPopupWindow(NativeTrayModel? model) {
        _model = model;
        InitializeComponent();
        // These chrome and backdrop calls need the window handle, which exists only once
        // SourceInitialized fires.
        SourceInitialized += (_, _) => {
            WindowChromeService.ApplyToolWindow(this);
            BackdropService.DisableDwmBackdrop(this);
        };
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2000) };
        // Refresh results come back through IconsChanged; ticks while hidden do nothing.
        _refreshTimer.Tick += (_, _) => { if (IsVisible) _model?.RefreshAsync(); };
        _menuSessionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        _menuSessionTimer.Tick += (_, _) => CheckMenuSession();
        PreviewKeyDown += (_, e) => {
            if (e.Key == Key.Escape) { HidePopup(); e.Handled = true; }
        };
        // Losing focus hides the popup, except during a menu session or within 180 ms of a click,
        // when the clicked application may briefly take the foreground.
        Deactivated += (_, _) => {
            if (_inMenuSession) return;
            if (Environment.TickCount64 - _lastClickMs <= 180) return;
            HidePopup();
        };
        // Every way of hiding resets the timers and the menu session state, not only HidePopup.
        IsVisibleChanged += (_, _) => {
            PopupVisibilityChanged?.Invoke(IsVisible);
            if (IsVisible) { _refreshTimer.Start(); return; }
            _refreshTimer.Stop(); _menuSessionTimer.Stop();
            _inMenuSession = false; _menuClickedItem = null;
        };
        Closed += (_, _) => {
            _closed = true;
            _refreshTimer.Stop(); _menuSessionTimer.Stop();
            if (_model != null) _model.IconsChanged -= OnModelIconsChanged;
            ClearGlassService.SurfacePolicyChanged -= OnGlassChanged;
            ClearGlassService.PanelLuminanceChanged -= OnPanelLuminanceChanged;
            ThemeService.ThemeChanged -= OnGlassChanged;
        };
        if (_model != null) _model.IconsChanged += OnModelIconsChanged;
        ClearGlassService.SurfacePolicyChanged += OnGlassChanged;
        ClearGlassService.PanelLuminanceChanged += OnPanelLuminanceChanged;
        ThemeService.ThemeChanged += OnGlassChanged;
    }

    /// <summary>
    /// The event may arrive off the UI thread, so the reload is queued on the dispatcher and the
    /// closed and visible checks are repeated when it runs.
    /// </summary>
    private void OnModelIconsChanged() {
        if (_closed || Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(() => { if (!_closed && IsVisible) ReloadItems(); });
    }

    /// <summary>
    /// Only reports for TrayGlassShell count. The value is stored even while hidden, so the next
    /// open starts from the latest luminance.
    /// </summary>
    private void OnPanelLuminanceChanged(FrameworkElement element, float meanLuma) {
        if (_closed || !ReferenceEquals(element, TrayGlassShell)) return;
        _hasLiveLuma = true;
        _lastMeanLuma = meanLuma;
        Dispatcher.BeginInvoke(ApplyGlassTintAndInk);
    }

    private void OnGlassChanged() {
        if (_closed || !IsVisible) return;
        Dispatcher.BeginInvoke(ApplyGlassTintAndInk);
    }

    /// <summary>
    /// Rows use ceiling division and each cell is 40 DIP, with fixed chrome added. For example, if
    /// ComputeGridColumns gives 5 for 10 icons, rows = 2, width = max(252, 254) = 254 and height =
    /// max(138, 176) = 176. A count of zero gives one row.
    /// </summary>
    internal static Size ComputePopupSize(int iconCount) {
        var columns = TrayProtocol.ComputeGridColumns(iconCount);
        var rows = iconCount <= 0 ? 1 : Math.Max(1, (iconCount + columns - 1) / columns);
        var width = Math.Max(252, columns * 40 + 54);
        var height = Math.Max(138, rows * 40 + 96);
        return new Size(width, height);
    }

    private string _lastStructuralSig = "";
    private float _lastMeanLuma = 0.5f;

    /// <summary>
    /// Tick count taken at the start of HidePopup, exposed to callers of this window.
    /// </summary>
    internal long LastHiddenMs { get; private set; }
    public event Action<bool>? PopupVisibilityChanged;

    /// <summary>
    /// Order matters. The reload sets Width and Height, positioning uses those sizes, and the
    /// pre-show capture reads the Left and Top that positioning just set.
    /// </summary>
    internal void OpenAt(FrameworkElement anchor) {
        _anchor = anchor;
        _inMenuSession = false; _hoveredItem = null;
        ReloadItems();
        ApplyGlassTintAndInk();
        PositionAboveAnchor();
        if (!IsVisible) {
            ClearGlassService.SyncLiveExcludedWindows();
            var preShot = ComputePreShowShellPhysicalRect(anchor);
            // Runs only on the hidden-to-shown transition. The capture is synchronous, bounded to
            // 80 ms, and skipped when the rectangle is under 4 pixels in either direction.
            if (preShot.Width >= 4 && preShot.Height >= 4)
                LiveBackdropCaptureService.CaptureNowSync("TrayGlassShell", preShot, highPriority: true, timeoutMs: 80);
            Show();
        }
        Activate();
        ClearGlassService.NotifyLiveSurfaceOpened(this, TrayGlassShell);
        // If the service already holds a luminance for the shell, it is applied now instead of
        // waiting for the next PanelLuminanceChanged event.
        if (ClearGlassService.TryGetMeanLuma(TrayGlassShell, out var luma)) {
            _hasLiveLuma = true; _lastMeanLuma = luma; ApplyGlassTintAndInk();
        }
        _model?.RefreshAsync();
    }

    /// <summary>
    /// Converts the shell area, inset 12 DIP on every side, to physical pixels, using 284 x 184
    /// when the size is unset. For example, at 150% with Left 100, Top 200, Width 284 and Height
    /// 184, the result is (168, 318, 390, 240).
    /// </summary>
    private Rect ComputePreShowShellPhysicalRect(FrameworkElement anchor) {
        var scaleX = 1.0; var scaleY = 1.0;
        var src = PresentationSource.FromVisual(anchor) ?? PresentationSource.FromVisual(this);
        if (src?.CompositionTarget is { } dpi) { scaleX = dpi.TransformToDevice.M11; scaleY = dpi.TransformToDevice.M22; }
        else { var dp = VisualTreeHelper.GetDpi(this); scaleX = dp.DpiScaleX; scaleY = dp.DpiScaleY; }
        var width = Math.Max(4, (Width > 0 ? Width : 284) - 24);
        var height = Math.Max(4, (Height > 0 ? Height : 184) - 24);
        return new Rect((Left + 12) * scaleX, (Top + 12) * scaleY, width * scaleX, height * scaleY);
    }

    internal bool IsInMenuSession => _inMenuSession;

    /// <summary>
    /// Compares the cursor in physical pixels against the window rectangle grown by 8 pixels on
    /// each side, so a cursor just outside the edge still counts. It falls back to IsMouseOver when
    /// either Win32 call fails or there is no handle.
    /// </summary>
    internal bool IsCursorOverWindow() {
        if (!IsVisible) return false;
        if (!GetCursorPos(out var pt)) return IsMouseOver;
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd != IntPtr.Zero && GetWindowRect(hwnd, out var r))
            return pt.X >= r.Left - 8 && pt.X <= r.Right + 8 && pt.Y >= r.Top - 8 && pt.Y <= r.Bottom + 8;
        return IsMouseOver;
    }

    /// <summary>
    /// Clears the model's hover state with an empty rectangle before hiding.
    /// </summary>
    internal void HidePopup() {
        LastHiddenMs = Environment.TickCount64;
        _inMenuSession = false; _menuClickedItem = null;
        _menuSessionTimer.Stop();
        _model?.Hover(null, Rectangle.Empty);
        if (IsVisible) Hide();
    }

    /// <summary>
    /// Size is updated first on both paths, with a 0.5 DIP tolerance to avoid needless layout
    /// passes. With an unchanged signature, existing cells get the new item objects in Tag, so
    /// their handlers act on fresh data; otherwise the grid is rebuilt.
    /// </summary>
    private void ReloadItems() {
        var snapshot = _model?.GetSnapshot() ?? Array.Empty<NativeTrayItem>();
        var structuralSig = BuildStructuralSignature(snapshot);
        var desiredSize = ComputePopupSize(snapshot.Count);
        if (Math.Abs(Width - desiredSize.Width) > 0.5) Width = desiredSize.Width;
        if (Math.Abs(Height - desiredSize.Height) > 0.5) Height = desiredSize.Height;
        if (string.Equals(structuralSig, _lastStructuralSig, StringComparison.Ordinal)) {
            _items = snapshot;
            int si = 0;
            // Cells are paired with items by position, which holds because an equal signature
            // means the same keys in the same order.
            foreach (var child in IconGrid.Children.OfType<Border>()) {
                if (si >= snapshot.Count) break;
                var item = snapshot[si++];
                child.Tag = item;
                var tip = string.IsNullOrWhiteSpace(item.Tooltip) ? item.Title : item.Tooltip;
                if (!Equals(child.ToolTip, tip)) child.ToolTip = tip;
                // Keeps _hoveredItem pointing at the fresh object with the same key, so the footer
                // and clicks use current data.
                if (ReferenceEquals(_hoveredItem, item) || (_hoveredItem != null && _hoveredItem.Key == item.Key))
                    _hoveredItem = item;
            }
            UpdateFooterText();
            return;
        }
        // The rebuild is deferred while the pointer is over the popup and the count is unchanged,
        // so cells don't change under the cursor. _lastStructuralSig stays old, so a later reload
        // retries.
        if (IsMouseOver && IsVisible && snapshot.Count == _items.Count && _items.Count > 0) return;
        _lastStructuralSig = structuralSig;
        _items = snapshot;
        IconGrid.Children.Clear();
        if (_items.Count == 0) {
            EmptyStateText.Visibility = Visibility.Visible;
            IconGrid.Visibility = Visibility.Collapsed;
        } else {
            EmptyStateText.Visibility = Visibility.Collapsed;
            IconGrid.Visibility = Visibility.Visible;
            IconGrid.Columns = TrayProtocol.ComputeGridColumns(_items.Count);
            foreach (var item in _items) IconGrid.Children.Add(BuildCell(item));
        }
        UpdateFooterText();
        // The size may have changed, so the popup is placed again relative to the anchor.
        if (IsVisible) PositionAboveAnchor();
    }

    /// <summary>
    /// The signature covers key order, flashing state and icon object identity
    /// (RuntimeHelpers.GetHashCode, not pixel content). Tooltip and title changes are left out and
    /// patched in place. An empty list yields "empty", which differs from the initial "", so the
    /// first empty reload still shows the empty state.
    /// </summary>
    private static string BuildStructuralSignature(IReadOnlyList<NativeTrayItem> items) {
        if (items.Count == 0) return "empty";
        var sb = new System.Text.StringBuilder(items.Count * 24);
        foreach (var it in items)
            sb.Append(it.Key).Append(':').Append(it.IsFlashing ? '1' : '0').Append(':')
              .Append(it.Icon != null ? System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(it.Icon) : 0)
              .Append('|');
        return sb.ToString();
    }

    /// <summary>
    /// Handlers read cell.Tag first and only fall back to the captured item, because reloads with
    /// an equal signature replace Tag.
    /// </summary>
    private FrameworkElement BuildCell(NativeTrayItem item) {
        var cell = new Border {
            Width = 40, Height = 40,
            CornerRadius = new CornerRadius(10),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Tag = item,
            ToolTip = string.IsNullOrWhiteSpace(item.Tooltip) ? item.Title : item.Tooltip
        };

        var stack = new Grid();
        Grid iconSlot = new Grid {
            Width = 22,
            Height = 22,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1, 1)
        };

        if (item.Icon != null) {
            var image = new Image {
                Source = item.Icon, Width = 20, Height = 20, Stretch = Stretch.Uniform
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            iconSlot.Children.Add(image);
        } else {
            // The fallback glyph copies FooterLabel's brush at build time, so a later tint change
            // does not recolor it until the cell is rebuilt.
            var letter = string.IsNullOrWhiteSpace(item.Title) ? "?" : item.Title.Substring(0, 1).ToUpperInvariant();
            var letterBorder = new Border {
                Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromArgb(44, 128, 128, 128))
            };
            letterBorder.Child = new TextBlock {
                Text = letter, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = FooterLabel.Foreground,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            iconSlot.Children.Add(letterBorder);
        }
        stack.Children.Add(iconSlot);

        // IsFlashing is part of the signature, so toggling it forces a rebuild that adds or
        // removes this dot.
        if (item.IsFlashing) {
            var dot = new System.Windows.Shapes.Ellipse {
                Width = 6, Height = 6,
                Fill = new SolidColorBrush(Color.FromRgb(0xF4, 0x3F, 0x5E)),
                Stroke = Brushes.White, StrokeThickness = 0.8,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 6, 6, 0)
            };
            stack.Children.Add(dot);
        }

        cell.Child = stack;

        // Hover uses whichever _cellHoverBrush the last tint pass set and sends the cell's screen
        // rectangle to the model.
        cell.MouseEnter += (_, _) => {
            var it = cell.Tag as NativeTrayItem ?? item;
            _hoveredItem = it;
            cell.Background = _cellHoverBrush;
            if (iconSlot.RenderTransform is ScaleTransform sc) { sc.ScaleX = 1.1; sc.ScaleY = 1.1; }
            UpdateFooterText();
            _model?.Hover(it, CellScreenRect(cell));
        };
        cell.MouseLeave += (_, _) => {
            var it = cell.Tag as NativeTrayItem ?? item;
            // Cleared only if it still names this cell's key, so entering a neighbouring cell
            // before this leave fires is not undone.
            if (_hoveredItem != null && _hoveredItem.Key == it.Key) _hoveredItem = null;
            cell.Background = Brushes.Transparent;
            if (iconSlot.RenderTransform is ScaleTransform sc) { sc.ScaleX = 1; sc.ScaleY = 1; }
            UpdateFooterText();
        };
        // Pressing shrinks the icon to 0.92; releasing returns it to the 1.1 hover scale.
        cell.MouseLeftButtonDown += (_, _) => {
            if (iconSlot.RenderTransform is ScaleTransform sc) { sc.ScaleX = 0.92; sc.ScaleY = 0.92; }
        };
        cell.MouseLeftButtonUp += (_, e) => {
            if (iconSlot.RenderTransform is ScaleTransform sc) { sc.ScaleX = 1.1; sc.ScaleY = 1.1; }
            var current = cell.Tag as NativeTrayItem ?? item;
            HandleCellClick(cell, current, false);
            e.Handled = true;
        };
        cell.MouseRightButtonUp += (_, e) => {
            var current = cell.Tag as NativeTrayItem ?? item;
            HandleCellClick(cell, current, true);
            e.Handled = true;
        };
        cell.MouseUp += (_, e) => {
            if (e.ChangedButton == MouseButton.Middle) {
                var current = cell.Tag as NativeTrayItem ?? item;
                var rect = CellScreenRect(cell);
                // Middle clicks report the cell center, not the cursor position.
                var pt = new System.Drawing.Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);
                _model?.MiddleClick(current, pt, rect);
                e.Handled = true;
            }
        };
        return cell;
    }

    /// <summary>
    /// A right click starts the session and its timer before calling the model, so the Deactivated
    /// event caused by the menu is ignored. It also clears _lastClickedItem, so a following left
    /// click cannot count as a double click.
    /// </summary>
    private void HandleCellClick(FrameworkElement cell, NativeTrayItem item, bool right) {
        var rect = CellScreenRect(cell);
        var clientPt = CursorScreenPoint(rect);
        var nowMs = Environment.TickCount64;
        if (right) {
            _lastClickedItem = null;
            _menuClickedItem = item;
            _inMenuSession = true; _menuSessionStartMs = nowMs; _menuLastRefreshMs = nowMs;
            _menuSessionTimer.Start();
            _model?.Click(item, true, clientPt, rect);
            return;
        }
        // A double click needs the same key, the system double-click time and at most 6 pixels of
        // movement. With 500 ms, clicks at 0 and 320 ms that are 3 pixels apart fire DoubleClick
        // and hide the popup; a second click at 600 ms is a single click.
        var dbl = GetDoubleClickTime();
        var isDouble = _lastClickedItem != null
            && string.Equals(_lastClickedItem.Key, item.Key, StringComparison.Ordinal)
            && nowMs - _lastClickMs <= dbl
            && Math.Abs(clientPt.X - _lastClickPt.X) <= 6
            && Math.Abs(clientPt.Y - _lastClickPt.Y) <= 6;
        // Updated on every left click; Deactivated also reads _lastClickMs for its 180 ms grace
        // period.
        _lastClickMs = nowMs; _lastClickPt = clientPt;
        if (isDouble) {
            _lastClickedItem = null; _model?.DoubleClick(item, clientPt, rect); HidePopup(); return;
        }
        _lastClickedItem = item; _model?.Click(item, false, clientPt, rect);
    }

    /// <summary>
    /// Skips the first 300 ms of a session. The session ends when the owner window no longer exists
    /// or the popup is foreground again, both with a refresh. The model is refreshed every 400 ms
    /// while the menu is open. After 6 s with any foreground window, the session ends and the popup
    /// hides unless the cursor is over it.
    /// </summary>
    private void CheckMenuSession() {
        if (!_inMenuSession) { _menuSessionTimer.Stop(); return; }
        var now = Environment.TickCount64;
        var elapsed = now - _menuSessionStartMs;
        if (elapsed < 300) return;
        if (_menuClickedItem is { OwnerHwnd: var owner } && owner != IntPtr.Zero && !IsWindow(owner)) {
            _inMenuSession = false; _menuClickedItem = null; _menuSessionTimer.Stop();
            _model?.RefreshAsync(); return;
        }
        var fg = GetForegroundWindow();
        var popupHwnd = new WindowInteropHelper(this).Handle;
        if (fg == popupHwnd) {
            _inMenuSession = false; _menuClickedItem = null; _menuSessionTimer.Stop();
            _model?.RefreshAsync(); return;
        }
        if (now - _menuLastRefreshMs >= 400) { _menuLastRefreshMs = now; _model?.RefreshAsync(); }
        if (elapsed > 6000 && fg != IntPtr.Zero) {
            _inMenuSession = false; _menuClickedItem = null; _menuSessionTimer.Stop();
            if (!IsCursorOverWindow()) HidePopup();
        }
    }

    /// <summary>
    /// Hides the popup before the model opens the native tray.
    /// </summary>
    private void OnSystemTrayPillClick(object sender, RoutedEventArgs e) {
        HidePopup();
        NativeTrayModel.OpenNativeSystemTray();
    }

    /// <summary>
    /// Shows the hovered item's title; with no hover, or a blank title, it shows the item count.
    /// </summary>
    private void UpdateFooterText() {
        if (_hoveredItem != null && !string.IsNullOrWhiteSpace(_hoveredItem.Title)) {
            FooterLabel.Text = _hoveredItem.Title; return;
        }
        FooterLabel.Text = $"{_items.Count} 个图标";
    }

    /// <summary>
    /// Hysteresis: above 0.54 the ink is dark, below 0.46 it is light, and in between the previous
    /// choice stays, so a value near 0.5 doesn't flicker. For example, 0.50 after 0.60 keeps dark
    /// ink. Without luminance, a light theme gives dark ink.
    /// </summary>
    private void ApplyGlassTintAndInk() {
        if (_hasLiveLuma) {
            if (_lastMeanLuma > 0.54f) _darkInk = true;
            else if (_lastMeanLuma < 0.46f) _darkInk = false;
        } else {
            _darkInk = !ThemeService.IsDark;
        }
        var dark = _darkInk;
        var inkPrimary = CreateFrozenBrush(dark ? Color.FromRgb(15, 23, 42) : Color.FromRgb(255, 255, 255));
        var inkMuted = CreateFrozenBrush(dark ? Color.FromRgb(51, 65, 85) : Color.FromRgb(226, 232, 240));
        var inkSubtle = CreateFrozenBrush(dark ? Color.FromArgb(40, 15, 23, 42) : Color.FromArgb(50, 255, 255, 255));
        var btnBg = CreateFrozenBrush(dark ? Color.FromArgb(34, 15, 23, 42) : Color.FromArgb(48, 255, 255, 255));
        _cellHoverBrush = CreateFrozenBrush(dark ? Color.FromArgb(26, 15, 23, 42) : Color.FromArgb(42, 255, 255, 255));
        FooterLabel.Foreground = inkMuted;
        EmptyStateText.Foreground = inkMuted;
        FooterDivider.Background = inkSubtle;
        SystemTrayPillBtn.Background = btnBg;
        SystemTrayPillBtn.Foreground = inkPrimary;
    }

    /// <summary>
    /// Starts as the light-ink hover brush until the first tint pass replaces it.
    /// </summary>
    private SolidColorBrush _cellHoverBrush = CreateFrozenBrush(Color.FromArgb(42, 255, 255, 255));

    /// <summary>
    /// Skipped when the anchor is not in a presentation source or the dock is auto-hidden. The
    /// model gets the anchor in physical pixels, but the window is placed in DIPs. If anything
    /// throws, the position stays unchanged.
    /// </summary>
    private void PositionAboveAnchor() {
        if (_anchor == null || PresentationSource.FromVisual(_anchor) == null) return;
        if (App.CurrentApp?.IsDockAutoHidden == true) return;
        try {
            var anchorTopLeft = _anchor.PointToScreen(new Point(0, 0));
            var anchorBottomRight = _anchor.PointToScreen(new Point(_anchor.ActualWidth, _anchor.ActualHeight));
            var inverse = PresentationSource.FromVisual(_anchor)?.CompositionTarget?.TransformFromDevice;
            var anchorTopLeftDip = inverse.HasValue ? inverse.Value.Transform(anchorTopLeft) : anchorTopLeft;
            var anchorBottomRightDip = inverse.HasValue ? inverse.Value.Transform(anchorBottomRight) : anchorBottomRight;
            _model?.SetAnchorRect(new Rectangle((int)Math.Round(anchorTopLeft.X), (int)Math.Round(anchorTopLeft.Y),
                Math.Max(1, (int)Math.Round(anchorBottomRight.X - anchorTopLeft.X)),
                Math.Max(1, (int)Math.Round(anchorBottomRight.Y - anchorTopLeft.Y))));
            var popupWidth = Width > 0 ? Width : 284;
            var popupHeight = Height > 0 ? Height : 184;
            var work = SystemParameters.WorkArea;
            // The popup's right edge extends 24 DIP past the anchor's right edge and stays 8 DIP
            // inside the work area. It sits above the anchor, or 10 DIP below it when the top
            // would cross the work area. For example, with anchor right 1000 and width 254, left
            // is 770.
            var left = anchorBottomRightDip.X - popupWidth + 24;
            left = Math.Clamp(left, work.Left + 8, Math.Max(work.Left + 8, work.Right - popupWidth - 8));
            var top = anchorTopLeftDip.Y - popupHeight;
            if (top < work.Top + 8) top = Math.Min(anchorBottomRightDip.Y + 10, Math.Max(work.Top + 8, work.Bottom - popupHeight - 8));
            Left = Math.Round(left); Top = Math.Round(top);
        } catch { }
    }

    /// <summary>
    /// Physical-pixel rectangle of at least 1 x 1; returns Rectangle.Empty when PointToScreen
    /// throws, such as for a cell that is not connected to a presentation source.
    /// </summary>
    private static Rectangle CellScreenRect(FrameworkElement cell) {
        try {
            var tl = cell.PointToScreen(new Point(0, 0));
            var br = cell.PointToScreen(new Point(cell.ActualWidth, cell.ActualHeight));
            return new Rectangle((int)Math.Round(tl.X), (int)Math.Round(tl.Y),
                Math.Max(1, (int)Math.Round(br.X - tl.X)), Math.Max(1, (int)Math.Round(br.Y - tl.Y)));
        } catch { return Rectangle.Empty; }
    }

    /// <summary>
    /// Uses the fallback rectangle's center when GetCursorPos fails.
    /// </summary>
    private static System.Drawing.Point CursorScreenPoint(Rectangle fallback) {
        if (GetCursorPos(out var pt)) return new System.Drawing.Point(pt.X, pt.Y);
        return new System.Drawing.Point(fallback.Left + fallback.Width / 2, fallback.Top + fallback.Height / 2);
    }
}
