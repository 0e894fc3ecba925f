/*
 * Hosts the desktop lyrics overlay: a borderless, transparent window that does not activate, sits
 * at the bottom of the z-order and shows playback from DesktopLyricsService. The constructor reads
 * DesktopLyricsSettings for style, lock, opacity and position, builds the UI and hooks theme,
 * glass and session events, which Closed unhooks again. The service's Changed event is subscribed
 * only while the window is visible. Style, opacity, lock and size changes arrive through the
 * public methods, each persisting its setting, and InstallBackgroundLayer splits the built surface
 * into a background and a Viewbox-scaled content layer so ResizeVisuals can scale the whole
 * widget.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Media.Effects;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Lyrics;
using SydaFen.Services.Win32;

namespace SydaFen.Views;

public sealed partial class LyricsOverlayWindow : Window
{
    private readonly DesktopLyricsService _service;
    /// <summary>
    /// Restarted on every move, so position and size are saved once, 500 ms after the window stops
    /// moving.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _saveDebounce;
    private Border _surface = null!;
    /// <summary>
    /// 0 is the capsule and 1 the turntable; every assignment clamps to that range.
    /// </summary>
    private int _currentStyle;
    private bool _locked;
    /// <summary>
    /// Guards the Changed subscription so showing the window again does not add Refresh twice.
    /// </summary>
    private bool _subscribed;

    // View Elements
    private Grid _visualRoot = null!;
    /// <summary>
    /// These belong to whichever layout BuildUI built last; BuildTurntableModule and ConfigureDisc
    /// overwrite them.
    /// </summary>
    private Grid? _activeDisc;
    private Ellipse? _discLabel;
    private FrameworkElement? _discPlaceholder;
    /// <summary>
    /// A throwaway transform so SetSpin in the first BuildUI has an object to act on before any
    /// disc exists.
    /// </summary>
    private RotateTransform _activeRotation = new RotateTransform();
    private ScaleTransform? _discScale;
    private TranslateTransform? _discTravel;
    /// <summary>
    /// The running exchange and the label it will commit; both are null when no exchange is
    /// pending.
    /// </summary>
    private System.Windows.Media.Animation.Storyboard? _discExchange;
    private Brush? _replacementLabel;

    // Style 1
    private TextBlock _cCurrent = null!, _cNext = null!, _cTimeText = null!;
    private Border _cProgressTrack = null!, _cProgressFill = null!;
    private Ellipse _cProgressThumb = null!;
    private Path _cPlayIcon = null!, _cModeIcon = null!, _cLockIcon = null!;
    private Button _cModeBtn = null!;
    private RotateTransform _cVinylRotate = null!, _cTonearmRotate = null!;

    // Style 2
    private TextBlock _tTrackTitle = null!, _tTrackArtist = null!;
    private TextBlock _tLineMinus2 = null!, _tLineMinus1 = null!, _tCurrent = null!, _tLinePlus1 = null!, _tLinePlus2 = null!;
    private TextBlock _tTimeStartText = null!, _tTimeText = null!;
    private Border _tProgressTrack = null!, _tProgressFill = null!;
    private Ellipse _tProgressThumb = null!;
    private Path _tPlayIcon = null!, _tModeIcon = null!, _tLockIcon = null!;
    private Button _tModeBtn = null!;
    private RotateTransform _tVinylRotate = null!, _tTonearmRotate = null!;

    public LyricsOverlayWindow(DesktopLyricsService service)
    {
        _service = service;
        Title = "Momi Desk 悬浮歌词";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        // The overlay takes no activation when shown and stays out of the taskbar; Topmost is off
        // because it is placed at the bottom of the z-order instead.
        ShowActivated = false;
        ShowInTaskbar = false;
        Topmost = false;
        ResizeMode = ResizeMode.NoResize;

        var settings = DesktopLyricsSettings.Current;
        // A stored preset outside 0..1 is clamped.
        _currentStyle = Math.Clamp(settings.StylePreset, 0, 1);
        _locked = settings.Locked;
        _saveDebounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };

        BuildUI(_currentStyle);

        ApplyOpacity(settings.Opacity);
        ThemeService.ThemeChanged += ApplyTheme;
        AppearanceService.Changed += ApplyTheme;
        ClearGlassService.Changed += OnGlassAppearanceChanged;
        ClearGlassService.SurfacePolicyChanged += OnGlassAppearanceChanged;
        WallpaperGlassService.Updated += OnGlassAppearanceChanged;
        Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;

        var screen = SystemParameters.WorkArea;
        // A saved position is used only near the virtual desktop: up to 100 left of and 50 above
        // its origin, and at least 50 inside its right and bottom edges. Otherwise the window is
        // centred horizontally in the primary work area, 60 above its bottom.
        if (settings.WindowX.HasValue && settings.WindowY.HasValue &&
            settings.WindowX.Value >= SystemParameters.VirtualScreenLeft - 100 &&
            settings.WindowX.Value <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 50 &&
            settings.WindowY.Value >= SystemParameters.VirtualScreenTop - 50 &&
            settings.WindowY.Value <= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 50)
        {
            Left = settings.WindowX.Value;
            Top = settings.WindowY.Value;
        }
        else
        {
            // Width and Height here are the values BuildUI's ResizeVisuals set, so the scale is
            // already included.
            Left = screen.Left + (screen.Width - Width) / 2;
            Top = screen.Bottom - Height - 60;
        }

        // Drags from anywhere unless locked, skipping presses that originate on a Button or on an
        // element whose own Cursor is the hand; handlers that already marked the press handled
        // (drag handles, disc, progress bar) never reach this one.
        MouseLeftButtonDown += (_, e) =>
        {
            if (!_locked
                && e.ButtonState == MouseButtonState.Pressed
                && e.OriginalSource is not Button)
            {
                var source = e.OriginalSource as FrameworkElement;
                if (source is null || source.Cursor != Cursors.Hand)
                {
                    DragMove();
                    e.Handled = true;
                }
            }
        };

        LocationChanged += (_, _) =>
        {
            _saveDebounce.Stop();
            _saveDebounce.Start();
        };
        // Saves the current bounds; Width and Height are stored along with the position.
        _saveDebounce.Tick += (_, _) =>
        {
            _saveDebounce.Stop();
            DesktopLyricsSettings.Current.WindowX = Left;
            DesktopLyricsSettings.Current.WindowY = Top;
            DesktopLyricsSettings.Current.WindowWidth = Width;
            DesktopLyricsSettings.Current.WindowHeight = Height;
            DesktopLyricsSettings.Save();
        };

        // These calls need the native handle, which exists from SourceInitialized on; the lock is
        // reapplied here for the same reason.
        SourceInitialized += (_, _) =>
        {
            BackdropService.DisableDwmBackdrop(this);
            WindowChromeService.ApplyNoActivate(this);
            // Sit at the bottom of the z-order, below every window, like Rainmeter.
            WindowChromeService.PlaceOnDesktop(this);
            if (_locked)
            {
                SetLocked(true);
            }
        };

        // After losing activation the overlay is put back at desktop level.
        Deactivated += (_, _) => WindowChromeService.PlaceOnDesktop(this);

        IsVisibleChanged += (_, _) =>
        {
            // On show: subscribe, re-place at desktop level, start the service and draw at once
            // instead of waiting for the first Changed.
            if (IsVisible && !_subscribed)
            {
                _service.Changed += Refresh;
                _subscribed = true;
                WindowChromeService.PlaceOnDesktop(this);
                _service.Start();
                Refresh();
            }
            else if (!IsVisible && _subscribed)
            {
                // On hide: unsubscribe, cancel any exchange and re-evaluate the visuals; IsVisible
                // is now false, so the spin stops and the needle lifts.
                _service.Changed -= Refresh;
                _subscribed = false;
                // Stop pushing full-lyrics changes for a hidden overlay.
                _service.SetFullLyricsWanted(false);
                StopDiscExchange();
                UpdatePlaybackVisuals();
            }
        };

        Closed += (_, _) =>
        {
            // Set first so Refresh and ApplyTheme calls still queued on the dispatcher return
            // early.
            _closed = true;
            // Static and system events hold a reference to their handlers, so each is unhooked to
            // release this window.
            ThemeService.ThemeChanged -= ApplyTheme;
            AppearanceService.Changed -= ApplyTheme;
            ClearGlassService.Changed -= OnGlassAppearanceChanged;
            ClearGlassService.SurfacePolicyChanged -= OnGlassAppearanceChanged;
            WallpaperGlassService.Updated -= OnGlassAppearanceChanged;
            Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch;
            _saveDebounce.Stop();
            StopDiscExchange();
            SetSpin(false);
            if (_subscribed)
            {
                _service.Changed -= Refresh;
                _subscribed = false;
            }
        };
    }

    private void OnGlassAppearanceChanged() => ApplyTheme();

    /// <summary>
    /// Registers the surface as Glass in the window's name scope, creating the scope if needed; an
    /// older registration is removed first because RegisterName rejects a name already in use.
    /// </summary>
    private void EnsureSurfaceRegistered(Border surface)
    {
        var scope = NameScope.GetNameScope(this);
        if (scope is null)
        {
            scope = new NameScope();
            NameScope.SetNameScope(this, scope);
        }
        if (scope.FindName("Glass") is not null)
        {
            scope.UnregisterName("Glass");
        }
        scope.RegisterName("Glass", surface);
    }

    /// <summary>
    /// Switches layout at runtime: rebuild, reattach clear glass when it applies, then reapply
    /// opacity, the lock state (which also saves settings) and the content.
    /// </summary>
    public void ApplyStyle(int stylePreset)
    {
        _currentStyle = Math.Clamp(stylePreset, 0, 1);
        BuildUI(_currentStyle);
        if (ClearGlassService.Enabled && !SystemParameters.HighContrast)
        {
            ClearGlassService.ReattachWindow(this);
        }
        ApplyOpacity(DesktopLyricsSettings.Current.Opacity);
        SetLocked(_locked);
        Refresh();
    }

    /// <summary>
    /// Paints the surface background. With clear glass and no high contrast the glass service
    /// repaints, falling back to the widget brush if that fails; otherwise a solid panel colour is
    /// forced to alpha 255, so only the brush Opacity from LyricsVisualPolicy sets the
    /// translucency, and high contrast stays fully opaque.
    /// </summary>
    public void ApplyOpacity(double opacity)
    {
        if (_surface is null) return;
        if (ClearGlassService.Enabled && !SystemParameters.HighContrast)
        {
            if (!ClearGlassService.TryRepaintWindow(this, false))
            {
                _surface.Background = AppearanceService.WidgetBrush();
            }
        }
        else
        {
            var panel = SystemParameters.HighContrast
                ? SystemColors.WindowColor
                : ThemeService.PanelBackground;
            panel.A = 255;
            var background = new SolidColorBrush(panel)
            {
                Opacity = SystemParameters.HighContrast
                    ? 1
                    : LyricsVisualPolicy.BackgroundOpacity(opacity)
            };
            _surface.Background = ClearGlassService
                .Background(background, "LyricsOverlayWindow:Glass.Background");
        }
        _surface.BorderThickness = new Thickness(0);
        _surface.BorderBrush = Brushes.Transparent;
    }

    /// <summary>
    /// Publishes foreground and secondary brushes as window resources; every control bound with
    /// SetResourceReference picks them up without a rebuild. Off the UI thread it re-posts itself,
    /// and after close it does nothing. Dark themes get white text with an 80% secondary (alpha
    /// 204), clear-white themes dark slate tones, and high contrast the system text colour at full
    /// alpha.
    /// </summary>
    private void ApplyTheme()
    {
        if (_closed) return;
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(ApplyTheme);
            return;
        }

        var useClearColors = ThemeService.IsClearWhite;
        var foreground = SystemParameters.HighContrast
            ? SystemColors.WindowTextColor
            : useClearColors ? Color.FromRgb(17, 24, 39) : Colors.White;
        var secondary = SystemParameters.HighContrast
            ? SystemColors.WindowTextColor
            : useClearColors ? Color.FromRgb(71, 85, 105) : Color.FromArgb(204, 255, 255, 255);
        foreground.A = 255;
        if (SystemParameters.HighContrast)
        {
            secondary.A = 255;
        }
        Resources["Lyrics.Foreground"] = new SolidColorBrush(foreground);
        Resources["Lyrics.Secondary"] = new SolidColorBrush(secondary);
        if (_surface is not null)
        {
            _surface.BorderThickness = new Thickness(0);
            _surface.BorderBrush = Brushes.Transparent;
        }

        ApplyOpacity(DesktopLyricsSettings.Current.Opacity);
    }

    /// <summary>
    /// Updates both layouts' lock icons, then persists the lock. The extended style loses
    /// WS_EX_TRANSPARENT in either state, so the window keeps receiving mouse input; locking itself
    /// works through the _locked checks in the drag handlers.
    /// </summary>
    public void SetLocked(bool locked)
    {
        _locked = locked;
        _cLockIcon.Data = locked ? LockClosedGeo : LockOpenGeo;
        ApplyLockColor(_cLockIcon, locked);
        _tLockIcon.Data = locked ? LockClosedGeo : LockOpenGeo;
        ApplyLockColor(_tLockIcon, locked);

        // EnsureHandle creates the native window if it does not exist yet, so this works before
        // the window is shown.
        var hwnd = new WindowInteropHelper(this).EnsureHandle();
        var ex = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE);
        NativeMethods.SetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE, ex & ~NativeMethods.WS_EX_TRANSPARENT);

        DesktopLyricsSettings.Current.Locked = locked;
        DesktopLyricsSettings.Save();
    }

    // A locked overlay is an active control state, not another unlocked icon:
    // keep the saturated amber cue rather than using the theme-adaptive
    // foreground ink.
    private static void ApplyLockColor(Path icon, bool locked)
    {
        if (locked)
        {
            icon.Stroke = new SolidColorBrush(Color.FromRgb(245, 158, 11));
        }
        else
        {
            icon.SetResourceReference(Shape.StrokeProperty, "Lyrics.Foreground");
        }
    }

    /// <summary>
    /// Splits the freshly built surface into two layers. The surface keeps only the background and
    /// leaves hit testing; its former child moves into a transparent foreground border that takes
    /// over the padding. Both sit in _visualRoot at the layout's design size inside a Viewbox, so
    /// scaling the window scales the content uniformly while the background fills it. Content and
    /// _surface.Child are cleared first because a WPF element can have only one parent.
    /// </summary>
    private void InstallBackgroundLayer()
    {
        // Nothing to split when the surface has no child.
        if (_surface?.Child is not UIElement visualChild)
        {
            return;
        }

        // The window Content is replaced below, so re-register the surface
        // name on every rebuild, not just once at construction.
        EnsureSurfaceRegistered(_surface);

        // The background border keeps the full window size, but the content
        // layer below may be scaled up or down (Viewbox).
        var originalPadding = _surface.Padding;
        Content = null;
        _surface.Child = null;
        _surface.Padding = new Thickness(0);
        _surface.Opacity = 1;

        var foreground = new Border
        {
            Background = Brushes.Transparent,
            Padding = originalPadding,
            Child = visualChild
        };

        // Design size: Width and Height still hold the values the layout builder set, because
        // ResizeVisuals runs only at the end.
        _visualRoot = new Grid
        {
            Width = Width,
            Height = Height
        };
        _surface.IsHitTestVisible = false; // background layer stays purely decorative
        _visualRoot.Children.Add(_surface);
        _visualRoot.Children.Add(foreground);

        var viewbox = new Viewbox
        {
            Stretch = Stretch.Uniform,
            Child = new System.Windows.Documents.AdornerDecorator { Child = _visualRoot }
        };
        Content = viewbox;

        // These must read the current theme instead of carrying the colours
        // frozen at construction.
        foreach (var title in new[] { _tTrackTitle })
        {
            title.SetResourceReference(TextBlock.ForegroundProperty, "Lyrics.Foreground");
        }
        // Rebinds texts created with fixed colours or none to the theme resources; the lock icons
        // are recoloured after this because CreateButtonFromPath bound their stroke to the
        // foreground.
        foreach (var secondary in new[] { _cTimeText, _tTrackArtist, _tTimeStartText, _tTimeText })
        {
            secondary.SetResourceReference(TextBlock.ForegroundProperty, "Lyrics.Secondary");
        }
        ApplyLockColor(_cLockIcon, _locked);
        ApplyLockColor(_tLockIcon, _locked);
        // Resizes the window to design size times the stored scale.
        ResizeVisuals(DesktopLyricsSettings.Current.Scale);
    }

    /// <summary>
    /// Window size is the design size times the normalized scale, and the Viewbox scales the
    /// content to match: if the normalized scale is 1.2 the turntable becomes 912 by 420.
    /// </summary>
    private void ResizeVisuals(double scale)
    {
        if (_visualRoot is null)
        {
            return;
        }

        scale = LyricsVisualPolicy.Scale(scale);
        Width = _visualRoot.Width * scale;
        Height = _visualRoot.Height * scale;
    }

    /// <summary>
    /// Stores the normalized scale, resizes, keeps the window inside its own display's working area
    /// and saves the new bounds. The working-area corners come in screen pixels; PointFromScreen
    /// turns them into offsets from the window, and adding Left and Top gives coordinates in the
    /// same units as the window's position.
    /// </summary>
    public void ApplySize(double scale)
    {
        DesktopLyricsSettings.Current.Scale = LyricsVisualPolicy.Scale(scale);
        ResizeVisuals(scale);
        // Keep the resized window inside its own display's working area
        // rather than the virtual desktop as a whole.
        var helper = new System.Windows.Interop.WindowInteropHelper(this);
        // Before the handle exists there is no display to clamp against, so only size and settings
        // are updated.
        if (helper.Handle != nint.Zero)
        {
            var work = Services.Win32.DisplayScreen.FromHandle(helper.Handle).WorkingArea;
            var topLeft = PointFromScreen(new Point(work.Left, work.Top));
            var bottomRight = PointFromScreen(new Point(work.Right, work.Bottom));
            var workLeft = Left + topLeft.X;
            var workTop = Top + topLeft.Y;
            var workRight = Left + bottomRight.X;
            var workBottom = Top + bottomRight.Y;
            // Math.Max keeps the upper bound at least the lower one, so a window larger than the
            // area is pinned to its left or top edge instead of making Clamp throw.
            Left = Math.Clamp(Left, workLeft, Math.Max(workLeft, workRight - Width));
            Top = Math.Clamp(Top, workTop, Math.Max(workTop, workBottom - Height));
        }
        DesktopLyricsSettings.Current.WindowWidth = Width;
        DesktopLyricsSettings.Current.WindowHeight = Height;
        DesktopLyricsSettings.Current.WindowX = Left;
        DesktopLyricsSettings.Current.WindowY = Top;
        DesktopLyricsSettings.Save();
        // Rebuilt so the size items' checks reflect the new scale.
        AttachContextMenu();
    }
}
