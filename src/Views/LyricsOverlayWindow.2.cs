/*
 * Renders a borderless, non-activating desktop overlay that shows lyrics, playback time and
 * transport buttons for the track reported by DesktopLyricsService, in either a compact capsule
 * layout (style 0) or a larger turntable layout with five lyric lines (style 1). BuildUI builds
 * the chosen layout inside a Border surface. InstallBackgroundLayer then splits that surface into
 * a non-hit-testable background and a foreground layer inside a Viewbox, so the saved scale only
 * changes the window size. While the window is visible, each service Changed event runs Refresh,
 * which writes texts and progress and then calls RefreshDisc and UpdatePlaybackVisuals to keep the
 * spinning disc, tonearm and disc label in step with playback and track changes. Position, size,
 * scale and lock state are read from and written back to DesktopLyricsSettings, and theme or glass
 * changes arrive through static events and reach the controls through dynamically referenced
 * resource keys.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Lyrics;
using SydaFen.Services.Win32;

namespace SydaFen.Views
{
    /// <summary>
    /// Both layouts share these fields. Only the controls of the most recently built style are in
    /// the visual tree; the other style's fields keep whatever instances they last held, which lets
    /// SetLocked and similar code touch both sets without null checks.
    /// </summary>
    public sealed class LyricsOverlayWindow : Window
    {
        /// <summary>
        /// Supplies lyric lines, timing, metadata, cover art and play state, and receives every
        /// transport command sent from this window.
        /// </summary>
        private readonly DesktopLyricsService _service;
        /// <summary>
        /// Restarted on every LocationChanged, so a drag that fires many moves is persisted once,
        /// 500 ms after the last one.
        /// </summary>
        private readonly DispatcherTimer _saveDebounce = new() { Interval = TimeSpan.FromMilliseconds(500) };
        /// <summary>
        /// The Border built by the current style. After InstallBackgroundLayer it only paints the
        /// background and is registered in the window's name scope as "Glass".
        /// </summary>
        private Border _surface = null!;
        /// <summary>
        /// 0 selects the capsule layout and 1 the turntable layout; other inputs are clamped into
        /// that range wherever this field is assigned.
        /// </summary>
        private int _currentStyle;
        /// <summary>
        /// When true, the window-wide drag and both drag handles ignore presses; buttons, the disc
        /// and the seek bar keep working.
        /// </summary>
        private bool _locked;
        /// <summary>
        /// Guards against attaching Refresh to the service's Changed event twice when visibility
        /// toggles repeatedly.
        /// </summary>
        private bool _subscribed;

        // Visual-only disc exchange
        private Grid? _visualRoot;
        /// <summary>
        /// The disc Grid of the current style. The exchange animation fades it and StopDiscExchange
        /// resets its opacity.
        /// </summary>
        private Grid? _activeDisc;
        /// <summary>
        /// Centre ellipse of the disc; its Fill is either the cover image or a hashed gradient.
        /// </summary>
        private Ellipse? _discLabel;
        /// <summary>
        /// The note glyph drawn over the label, shown only while no cover art is known.
        /// </summary>
        private FrameworkElement? _discPlaceholder;
        /// <summary>
        /// Replaced by ConfigureDisc on each rebuild, so spin control always acts on the disc that
        /// is currently displayed.
        /// </summary>
        private RotateTransform _activeRotation = new();
        private ScaleTransform _discScale = new();
        private TranslateTransform _discTravel = new();
        /// <summary>
        /// The running exchange storyboard, kept so StopDiscExchange can remove it early.
        /// </summary>
        private Storyboard? _discExchange;
        /// <summary>
        /// Label brush waiting to be applied when the running exchange ends or is stopped; a cover
        /// arriving mid-exchange replaces it here.
        /// </summary>
        private Brush? _replacementLabel;
        private bool _spinning;
        /// <summary>
        /// True while the exchange animation runs; UpdatePlaybackVisuals treats it as not playing,
        /// so the disc stops spinning and the needle lifts.
        /// </summary>
        private bool _changingDisc;
        /// <summary>
        /// Set first in the Closed handler so queued Refresh and ApplyTheme calls return without
        /// touching the window.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Null means the needle position is unknown, which forces the next UpdatePlaybackVisuals
        /// to animate the tonearm even if playback has not changed.
        /// </summary>
        private bool? _needleEngaged;
        /// <summary>
        /// Source, title, artist and album joined into one string; an empty string means there is
        /// no session source.
        /// </summary>
        private string? _trackIdentity;
        /// <summary>
        /// Compared by reference, so a new bitmap instance counts as a cover change even if its
        /// pixels are identical.
        /// </summary>
        private BitmapSource? _discCoverArt;
        /// <summary>
        /// Incremented by every StopDiscExchange; a storyboard's Completed handler only acts if the
        /// version it captured is still current.
        /// </summary>
        private int _visualVersion;

        // Capsule-specific controls
        private TextBlock _cCurrent = new(), _cNext = new(), _cTimeText = new();
        private Border _cProgressTrack = new(), _cProgressFill = new();
        private Ellipse _cProgressThumb = new();
        private Path _cPlayIcon = new(), _cModeIcon = new(), _cLockIcon = new();
        private Button _cModeBtn = new();
        private RotateTransform _cVinylRotate = new(), _cTonearmRotate = new();

        // Turntable-specific controls
        private TextBlock _tTrackTitle = new(), _tTrackArtist = new(), _tLineMinus2 = new(), _tLineMinus1 = new(), _tCurrent = new(), _tLinePlus1 = new(), _tLinePlus2 = new(), _tTimeStartText = new(), _tTimeText = new();
        private Border _tProgressTrack = new(), _tProgressFill = new();
        private Ellipse _tProgressThumb = new();
        private Path _tPlayIcon = new(), _tModeIcon = new(), _tLockIcon = new();
        private Button _tModeBtn = new();
        private RotateTransform _tVinylRotate = new(), _tTonearmRotate = new();

        // Geometries
        private static readonly Geometry PrevGeo = Geometry.Parse("M 5,5 L 5,15 M 5,10 L 15,4 L 15,16 Z");
        private static readonly Geometry PlayGeo = Geometry.Parse("M 7,4 L 17,10 L 7,16 Z");
        private static readonly Geometry PauseGeo = Geometry.Parse("M 7,4 L 7,16 M 13,4 L 13,16");
        private static readonly Geometry NextGeo = Geometry.Parse("M 15,5 L 15,15 M 15,10 L 5,4 L 5,16 Z");
        private static readonly Geometry ShuffleGeo = Geometry.Parse("M 3,6 H 6.5 L 13.5,14 H 17 M 14.5,11.8 L 17,14 L 14.5,16.2 M 3,14 H 6.5 L 9,11.2 M 11,8.8 L 13.5,6 H 17 M 14.5,3.8 L 17,6 L 14.5,8.2");
        private static readonly Geometry RepeatListGeo = Geometry.Parse("M 14.5,3.5 L 17,6 L 14.5,8.5 M 17,6 H 6.5 A 3.5,3.5 0 0,0 3,9.5 V 10.5 M 5.5,16.5 L 3,14 L 5.5,11.5 M 3,14 H 13.5 A 3.5,3.5 0 0,0 17,10.5 V 9.5");
        private static readonly Geometry RepeatOneGeo = Geometry.Parse("M 14.5,3.5 L 17,6 L 14.5,8.5 M 17,6 H 6.5 A 3.5,3.5 0 0,0 3,9.5 V 10.5 M 5.5,16.5 L 3,14 L 5.5,11.5 M 3,14 H 13.5 A 3.5,3.5 0 0,0 17,10.5 V 9.5 M 9.5,8.5 L 10.7,7.5 V 12.8");
        private static readonly Geometry LockOpenGeo = Geometry.Parse("M 6,9 V 5 A 4,4 0 0,1 14,5 M 4,9 H 16 V 17 H 4 Z");
        private static readonly Geometry LockClosedGeo = Geometry.Parse("M 6,9 V 5 A 4,4 0 0,1 14,5 V 9 M 4,9 H 16 V 17 H 4 Z");
        private static readonly Geometry CloseGeo = Geometry.Parse("M 5,5 L 15,15 M 15,5 L 5,15");

        /// <summary>
        /// One full turn of the disc takes 8.1 seconds.
        /// </summary>
        private static readonly TimeSpan SpinPeriod = TimeSpan.FromSeconds(8.1);

        /// <summary>
        /// The order matters: the service must be set before BuildUI because BuildTurntableModule
        /// reads IsPlaying, and BuildUI must run before placement because it sets Width and Height.
        /// </summary>
        public LyricsOverlayWindow(DesktopLyricsService service)
        {
            _service = service;

            Title = "FenriNor 悬浮歌词";
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            // The window never takes focus when shown; together with ApplyNoActivate below this
            // keeps the overlay from stealing input from other applications.
            ShowActivated = false;
            ShowInTaskbar = false;
            Topmost = false;
            ResizeMode = ResizeMode.NoResize;

            var settings = DesktopLyricsSettings.Current;
            // A saved preset outside 0..1 falls back to the nearest style, for example 5 becomes
            // the turntable layout.
            _currentStyle = Math.Clamp(settings.StylePreset, 0, 1);
            _locked = settings.Locked;

            // BuildUI ends by calling InstallBackgroundLayer, which applies the saved scale to
            // Width and Height, so the placement code below sees the scaled size.
            BuildUI(_currentStyle);
            ApplyOpacity(settings.Opacity);

            // Subscriptions
            ThemeService.ThemeChanged += ApplyTheme;
            AppearanceService.Changed += ApplyTheme;
            ClearGlassService.Changed += OnGlassAppearanceChanged;
            ClearGlassService.SurfacePolicyChanged += OnGlassAppearanceChanged;
            WallpaperGlassService.Updated += OnGlassAppearanceChanged;

            // Placement
            var wa = SystemParameters.WorkArea;
            // A saved position is used only if it lies inside the virtual desktop with some slack:
            // x may start up to 100 px left of it and must start at least 50 px before its right
            // edge, y has a 50 px margin on both sides. This keeps a position saved on a
            // disconnected monitor from placing the window off-screen.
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
                // Fallback placement: centred horizontally in the work area and 60 px above its
                // bottom. For a 1920x1040 work area at the origin and a 680x90 window, Left = 620
                // and Top = 890.
                Left = wa.Left + (wa.Width - Width) / 2;
                Top = wa.Bottom - Height - 60;
            }

            // Lets the whole window act as a drag area. Presses starting on a Button, or on an
            // element whose own Cursor is Hand such as the disc, are left alone so those elements
            // keep their click behaviour; handlers on inner elements that mark the event handled
            // also prevent the drag.
            MouseLeftButtonDown += (_, e) =>
            {
                if (!_locked && e.ButtonState == MouseButtonState.Pressed &&
                    e.OriginalSource is not Button &&
                    (e.OriginalSource as FrameworkElement)?.Cursor != Cursors.Hand)
                {
                    DragMove();
                    e.Handled = true;
                }
            };
            // Stop then Start resets the debounce interval, so only a pause of 500 ms after the
            // last move triggers the save.
            LocationChanged += (_, _) =>
            {
                _saveDebounce.Stop();
                _saveDebounce.Start();
            };
            // Stops itself so it fires only once per burst of moves, then persists position and
            // size together in one save.
            _saveDebounce.Tick += (_, _) =>
            {
                _saveDebounce.Stop();
                DesktopLyricsSettings.Current.WindowX = Left;
                DesktopLyricsSettings.Current.WindowY = Top;
                DesktopLyricsSettings.Current.WindowWidth = Width;
                DesktopLyricsSettings.Current.WindowHeight = Height;
                DesktopLyricsSettings.Save();
            };

            // Runs once the native window handle exists, which the backdrop, no-activate and
            // desktop placement calls require. A saved lock is reapplied here so the native style
            // change hits a real handle.
            SourceInitialized += (_, _) =>
            {
                BackdropService.DisableDwmBackdrop(this);
                WindowChromeService.ApplyNoActivate(this);
                WindowChromeService.PlaceOnDesktop(this);
                if (_locked)
                {
                    SetLocked(true);
                }
            };
            // Losing activation can change the window's z-order, so the desktop placement is
            // applied again each time.
            Deactivated += (_, _) => WindowChromeService.PlaceOnDesktop(this);

            // The service is started and listened to only while the overlay is visible. Showing
            // subscribes, places the window and refreshes at once so no stale text is displayed;
            // hiding unsubscribes and tells the service full lyrics are no longer needed.
            IsVisibleChanged += (_, _) =>
            {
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
                    _service.Changed -= Refresh;
                    _subscribed = false;
                    _service.SetFullLyricsWanted(false);
                    // With IsVisible now false, UpdatePlaybackVisuals computes engaged = false,
                    // which stops the spin and lifts the needle while hidden.
                    StopDiscExchange();
                    UpdatePlaybackVisuals();
                }
            };

            // Tears down in an order where _closed comes first, so any Refresh or ApplyTheme
            // already queued on the dispatcher becomes a no-op; then static handlers, timers,
            // animations and the service subscription are released.
            Closed += (_, _) =>
            {
                _closed = true;
                ThemeService.ThemeChanged -= ApplyTheme;
                AppearanceService.Changed -= ApplyTheme;
                ClearGlassService.Changed -= OnGlassAppearanceChanged;
                ClearGlassService.SurfacePolicyChanged -= OnGlassAppearanceChanged;
                WallpaperGlassService.Updated -= OnGlassAppearanceChanged;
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

        /// <summary>
        /// Adapter giving the three glass events the same handling as a theme change.
        /// </summary>
        private void OnGlassAppearanceChanged()
        {
            ApplyTheme();
        }

        /// <summary>
        /// Makes the current surface findable under the name "Glass" in the window's name scope,
        /// creating the scope if the window has none. An existing registration is removed first
        /// because NameScope.RegisterName throws when the name is already taken, which happens on
        /// every style rebuild.
        /// </summary>
        private void EnsureSurfaceRegistered(Border surface)
        {
            var scope = NameScope.GetNameScope(this);
            if (scope == null)
            {
                scope = new NameScope();
                NameScope.SetNameScope(this, scope);
            }

            if (scope.FindName("Glass") != null)
            {
                scope.UnregisterName("Glass");
            }

            scope.RegisterName("Glass", surface);
        }

        /// <summary>
        /// Rebuilds the whole layout for another style, then reapplies the things the fresh
        /// controls lack: the glass attachment, background opacity, lock icons and native style,
        /// and current texts.
        /// </summary>
        public void ApplyStyle(int stylePreset)
        {
            _currentStyle = Math.Clamp(stylePreset, 0, 1);
            BuildUI(_currentStyle);
            // Glass is only reattached when enabled and the system is not in high-contrast mode,
            // the same condition ApplyOpacity uses.
            if (ClearGlassService.Enabled && !SystemParameters.HighContrast)
            {
                ClearGlassService.ReattachWindow(this);
            }

            ApplyOpacity(DesktopLyricsSettings.Current.Opacity);
            SetLocked(_locked);
            Refresh();
        }

        /// <summary>
        /// Paints the surface background. With glass active it first asks ClearGlassService to
        /// repaint and falls back to the widget brush if that fails; otherwise it builds a solid
        /// brush from the panel colour. Does nothing before a surface exists.
        /// </summary>
        public void ApplyOpacity(double opacity)
        {
            if (_surface == null) return;

            if (ClearGlassService.Enabled && !SystemParameters.HighContrast)
            {
                if (!ClearGlassService.TryRepaintWindow(this))
                {
                    _surface.Background = AppearanceService.WidgetBrush();
                }
            }
            else
            {
                var baseColor = SystemParameters.HighContrast ? SystemColors.WindowColor : ThemeService.PanelBackground;
                // Alpha is forced to 255 so the only transparency is the brush Opacity computed
                // from the setting, not any alpha carried by the theme colour.
                baseColor.A = 255;
                // High-contrast mode ignores the opacity setting and paints fully opaque.
                var brush = new SolidColorBrush(baseColor) { Opacity = SystemParameters.HighContrast ? 1.0 : LyricsVisualPolicy.BackgroundOpacity(opacity) };
                _surface.Background = (Brush)ClearGlassService.Background(brush, "LyricsOverlayWindow:Glass.Background");
            }
            // Both paths end with no border, so the surface edge is defined only by its background
            // and corner radius.
            _surface.BorderThickness = new Thickness(0);
            _surface.BorderBrush = Brushes.Transparent;
        }

        /// <summary>
        /// Pushes the current theme colours into the window resources. Callers may be on any
        /// thread, so it re-posts itself to the dispatcher; the _closed check runs first so a post
        /// that arrives after closing does nothing.
        /// </summary>
        private void ApplyTheme()
        {
            if (_closed) return;
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Action(ApplyTheme));
                return;
            }

            // In high-contrast mode both primary and secondary text use the system window text
            // colour.
            var foreground = SystemParameters.HighContrast ? SystemColors.WindowTextColor : ThemeService.TextPrimary;
            foreground.A = 255;
            var secondary = SystemParameters.HighContrast ? SystemColors.WindowTextColor : ThemeService.TextSecondary;
            secondary.A = 255;

            // Controls bound with SetResourceReference to these keys pick up the new brushes
            // automatically, without being rebuilt.
            Resources["Lyrics.Foreground"] = new SolidColorBrush(foreground);
            Resources["Lyrics.Secondary"] = new SolidColorBrush(secondary);

            if (_surface != null)
            {
                _surface.BorderThickness = new Thickness(0);
                _surface.BorderBrush = Brushes.Transparent;
            }

            // Background colour also depends on the theme, so it is recomputed with the saved
            // opacity.
            ApplyOpacity(DesktopLyricsSettings.Current.Opacity);
        }

        /// <summary>
        /// Updates both styles' lock icons, adjusts the native extended window style and persists
        /// the new state. It is called again after every rebuild so new icons match _locked.
        /// </summary>
        public void SetLocked(bool locked)
        {
            _locked = locked;

            _cLockIcon.Data = locked ? LockClosedGeo : LockOpenGeo;
            ApplyLockColor(_cLockIcon, locked);

            _tLockIcon.Data = locked ? LockClosedGeo : LockOpenGeo;
            ApplyLockColor(_tLockIcon, locked);

            // EnsureHandle creates the native window if needed, so this works even before the
            // window is shown.
            var hwnd = new WindowInteropHelper(this).EnsureHandle();
            var ex = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE);
            // Both locked and unlocked states clear WS_EX_TRANSPARENT, so the window keeps
            // receiving mouse input, including right clicks for the context menu while locked.
            _ = NativeMethods.SetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE, ex & ~NativeMethods.WS_EX_TRANSPARENT);

            DesktopLyricsSettings.Current.Locked = locked;
            DesktopLyricsSettings.Save();
        }

        /// <summary>
        /// Locked icons get a fixed amber stroke; unlocked icons follow the theme foreground
        /// through a resource reference, replacing any fixed stroke set earlier.
        /// </summary>
        private static void ApplyLockColor(Path icon, bool locked)
        {
            if (locked)
            {
                icon.Stroke = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
            }
            else
            {
                icon.SetResourceReference(Shape.StrokeProperty, "Lyrics.Foreground");
            }
        }

        /// <summary>
        /// Restructures the freshly built surface into two stacked layers: the surface alone as a
        /// background that ignores the mouse, and a transparent Border carrying the original
        /// content and padding on top. Both sit in a Grid fixed at the style's unscaled design
        /// size, and a uniform Viewbox scales that Grid to whatever window size ResizeVisuals sets.
        /// </summary>
        private void InstallBackgroundLayer()
        {
            // Returns when no surface or no content exists, leaving the window as it is.
            if (_surface?.Child is not UIElement content)
            {
                return;
            }

            EnsureSurfaceRegistered(_surface);

            // The background has no pointer events. Move its padding to the visual content
            // so the glass radius and the hit-test/drag region keep the same geometry.
            var padding = _surface.Padding;

            // A WPF element can have only one parent, so the surface is detached from the window
            // and its child from the surface before either is placed in the new tree.
            Content = null;
            _surface.Child = null;
            _surface.Padding = new Thickness(0);
            _surface.Opacity = 1.0;

            var foregroundPresenter = new Border
            {
                Background = Brushes.Transparent,
                Padding = padding,
                Child = content
            };

            // Captures the current Width and Height, which at this point are the style's design
            // size set by its builder, for example 680x90 for the capsule.
            _visualRoot = new Grid
            {
                Width = Width,
                Height = Height
            };

            // The background ignores hit testing so presses fall through to the foreground layer
            // or the window, which keeps the drag region and the visible rounded shape identical.
            _surface.IsHitTestVisible = false;
            _visualRoot.Children.Add(_surface);

            _visualRoot.Children.Add(foregroundPresenter);
            var layoutViewbox = new Viewbox { Stretch = Stretch.Uniform, Child = new AdornerDecorator { Child = _visualRoot } };

            Content = layoutViewbox;

            // Re-register foregrounds to dynamic theme brushes
            foreach (var tb in new TextBlock[] { _cCurrent, _tCurrent, _tTrackTitle })
            {
                tb.SetResourceReference(TextBlock.ForegroundProperty, "Lyrics.Foreground");
            }
            foreach (var tb in new TextBlock[] { _cNext, _cTimeText, _tTrackArtist, _tTimeStartText, _tTimeText, _tLineMinus2, _tLineMinus1, _tLinePlus1, _tLinePlus2 })
            {
                tb.SetResourceReference(TextBlock.ForegroundProperty, "Lyrics.Secondary");
            }

            // Lock icons are recoloured after the tree is rebuilt so they match the current lock
            // state.
            ApplyLockColor(_cLockIcon, _locked);
            ApplyLockColor(_tLockIcon, _locked);

            // Applies the saved scale, which changes the window size now that the design size is
            // stored on _visualRoot.
            ResizeVisuals(DesktopLyricsSettings.Current.Scale);
        }

        /// <summary>
        /// Sets the window size to the design size times the scale returned by
        /// LyricsVisualPolicy.Scale. If that returns 1.2 for a 760x350 turntable, the window
        /// becomes 912x420. Does nothing before InstallBackgroundLayer has run.
        /// </summary>
        private void ResizeVisuals(double scale)
        {
            if (_visualRoot == null) return;
            scale = LyricsVisualPolicy.Scale(scale);
            Width = _visualRoot.Width * scale;
            Height = _visualRoot.Height * scale;
        }

        /// <summary>
        /// Applies a new scale chosen from the context menu, keeps the resized window inside the
        /// working area of its monitor, persists scale, size and position, and rebuilds the context
        /// menu so the check marks move to the new size.
        /// </summary>
        private void ApplySize(double scale)
        {
            DesktopLyricsSettings.Current.Scale = LyricsVisualPolicy.Scale(scale);
            // The outer visual Viewbox owns actual scaling. It keeps both mouse hit-testing
            // and rendering in exactly the same coordinate space for 80%, 100% and 120%.
            ResizeVisuals(scale);

            var helper = new WindowInteropHelper(this);
            var hwnd = helper.Handle;
            if (hwnd != IntPtr.Zero)
            {
                // Screen.FromHandle gives the working area of the monitor holding the window, in
                // physical pixels.
                var screenBounds = System.Windows.Forms.Screen.FromHandle(hwnd).WorkingArea;
                // PointFromScreen converts the working-area corners into coordinates relative to
                // the window; adding Left and Top turns them into the same coordinate space as
                // Left and Top.
                var dpiPoint = PointFromScreen(new Point(screenBounds.Left, screenBounds.Top));
                var screenRight = PointFromScreen(new Point(screenBounds.Right, screenBounds.Bottom));
                double minLeft = Left + dpiPoint.X;
                double minTop = Top + dpiPoint.Y;
                double maxLeft = Left + screenRight.X;
                double maxTop = Top + screenRight.Y;
                // The upper bound is raised to at least the lower bound because Math.Clamp throws
                // when min exceeds max, which would happen if the scaled window were wider or
                // taller than the working area; in that case the window is pinned to the left or
                // top edge.
                Left = Math.Clamp(Left, minLeft, Math.Max(minLeft, maxLeft - Width));
                Top = Math.Clamp(Top, minTop, Math.Max(minTop, maxTop - Height));
            }

            DesktopLyricsSettings.Current.WindowWidth = Width;
            DesktopLyricsSettings.Current.WindowHeight = Height;
            DesktopLyricsSettings.Current.WindowX = Left;
            DesktopLyricsSettings.Current.WindowY = Top;
            DesktopLyricsSettings.Save();

            // The menu is rebuilt rather than updated in place because each size item's check
            // state is computed when the menu is created.
            AttachContextMenu();
        }

        /// <summary>
        /// Makes the given disc the target of spin and exchange animations and wires its click to
        /// toggle play and pause. Each call replaces the scale and translate transforms, so older
        /// discs keep their own transform groups but are no longer animated.
        /// </summary>
        private void ConfigureDisc(Grid disc, RotateTransform rotation)
        {
            _activeDisc = disc;
            _activeRotation = rotation;

            // Scaling is centred on the disc so the shrink during an exchange does not shift it
            // sideways.
            _discScale = new ScaleTransform(1, 1, disc.Width / 2, disc.Height / 2);
            _discTravel = new TranslateTransform();
            // Rotation is applied first, then scale, then translation, so the disc spins about its
            // own centre and the travel moves the already rotated and scaled disc.
            TransformGroup group = new();
            group.Children.Add(rotation);
            group.Children.Add(_discScale);
            group.Children.Add(_discTravel);
            disc.RenderTransform = group;

            disc.Cursor = Cursors.Hand;
            disc.ToolTip = "点击光盘播放 / 暂停";
            // Marking the event handled stops it from bubbling to the window-wide drag handler.
            disc.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                _ = _service.ControlAsync(_service.IsPlaying ? "pause" : "play");
            };
        }

        /// <summary>
        /// Starts or stops the endless rotation, continuing from the current angle so the disc
        /// never jumps. Repeated calls with the same state return immediately.
        /// </summary>
        private void SetSpin(bool playing)
        {
            if (_spinning == playing) return;
            _spinning = playing;
            // Reads the animated angle before removing the animation, reduced modulo 360. For
            // example an animated angle of 725 becomes 5.
            double current = _activeRotation.Angle % 360;
            // Removing the animation returns the property to its base value, so the captured angle
            // is written back on the next line to freeze the disc where it was.
            _activeRotation.BeginAnimation(RotateTransform.AngleProperty, null);
            _activeRotation.Angle = current;
            if (playing)
            {
                // Animates from the frozen angle through one full turn and repeats forever;
                // resuming at 5 degrees animates 5 to 365 and starts again at 5.
                DoubleAnimation animation = new(current, current + 360, SpinPeriod)
                {
                    RepeatBehavior = RepeatBehavior.Forever
                };
                _activeRotation.BeginAnimation(RotateTransform.AngleProperty, animation);
            }
        }

        /// <summary>
        /// Derives one engaged flag from window state and playback: the disc spins and the needle
        /// rests on it only when the window is open and visible, the service reports playing and no
        /// disc exchange is running.
        /// </summary>
        private void UpdatePlaybackVisuals()
        {
            bool engaged = !_closed && IsVisible && _service.IsPlaying && !_changingDisc;
            SetSpin(engaged);

            // The needle animates only when the engaged state changes, or when it is unknown after
            // a rebuild, so frequent Refresh calls do not restart the 220 ms animation.
            if (_needleEngaged != engaged)
            {
                _needleEngaged = engaged;
                RotateTransform target = _currentStyle == 1 ? _tTonearmRotate : _cTonearmRotate;
                // Engaged rests the arm at 0 degrees and lifted swings it to -24 degrees, about
                // the pivot set in BuildTurntableModule.
                DoubleAnimation needle = new(engaged ? 0 : -24, TimeSpan.FromMilliseconds(220))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
                };
                target.BeginAnimation(RotateTransform.AngleProperty, needle);
            }
        }

        /// <summary>
        /// Cancels any disc exchange and puts the disc back in its resting state. Incrementing the
        /// version first makes the Completed handler of the cancelled storyboard ignore itself.
        /// </summary>
        private void StopDiscExchange()
        {
            _visualVersion++;
            // The storyboard was begun as controllable on this window, so it must be removed
            // through this window; removal also drops its animated values.
            _discExchange?.Remove(this);
            _discExchange = null;
            // A pending label is applied immediately, so a cancelled exchange still ends with the
            // new track's label instead of the old one.
            if (_replacementLabel != null && _discLabel != null)
            {
                _discLabel.Fill = _replacementLabel;
                if (_discPlaceholder != null)
                {
                    _discPlaceholder.Visibility = _discCoverArt == null ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            _replacementLabel = null;
            _changingDisc = false;
            // The transform values are reset explicitly so the disc is centred, full-size and
            // opaque even when no storyboard was running.
            _discTravel.Y = 0;
            _discScale.ScaleX = _discScale.ScaleY = 1;
            if (_activeDisc != null) _activeDisc.Opacity = 1;
        }

        /// <summary>
        /// Fills the label with the cover image, cropped to cover the circle and centred.
        /// </summary>
        private static Brush MakeCoverBrush(BitmapSource cover) =>
            new ImageBrush(cover)
            {
                Stretch = Stretch.UniformToFill,
                AlignmentX = AlignmentX.Center,
                AlignmentY = AlignmentY.Center
            };

        /// <summary>
        /// Builds a deterministic gradient from a string with the 32-bit FNV-1a hash, so each track
        /// gets a stable label colour without cover art. Masking each byte with 0x6F keeps the
        /// added value between 0 and 111, so red stays in 58..169, green in 64..175 and blue in
        /// 86..197, and the gradient runs from that colour to the theme accent at 45 degrees.
        /// </summary>
        private static Brush MakeFallbackLabelBrush(string seed)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char ch in seed) hash = (hash ^ ch) * 16777619;
                var brush = new LinearGradientBrush(
                    Color.FromRgb((byte)(58 + (hash & 0x6F)), (byte)(64 + ((hash >> 8) & 0x6F)), (byte)(86 + ((hash >> 16) & 0x6F))),
                    ThemeService.Accent,
                    45);
                // Frozen because the brush is never modified after creation.
                brush.Freeze();
                return brush;
            }
        }

        /// <summary>
        /// Decides whether the disc label needs to change and how. A cover-only change swaps the
        /// label in place; a change of track plays the exchange animation when there was a previous
        /// track, the window is visible and the system allows client-area animation, and otherwise
        /// swaps it directly.
        /// </summary>
        private void RefreshDisc()
        {
            // The unit separator keeps field boundaries distinct, so a title ending in a word and
            // an artist starting with one cannot merge into the same identity as a different
            // split.
            string identity = string.IsNullOrEmpty(_service.Source) ? "" : string.Join("\u001F", _service.Source, _service.Title, _service.Artist, _service.Album);
            var cover = _service.CoverArt;
            bool trackChanged = identity != _trackIdentity;
            bool coverChanged = !ReferenceEquals(cover, _discCoverArt);
            // Nothing to do when neither identity nor cover reference changed, which is the common
            // case since Refresh runs on every service change.
            if (!trackChanged && !coverChanged) return;

            // Only a change from one real track to another animates. After a rebuild
            // _trackIdentity is null, and going to or from no session yields an empty identity, so
            // those cases swap the label without animation.
            bool animate = trackChanged && !string.IsNullOrEmpty(identity) && !string.IsNullOrEmpty(_trackIdentity);
            _trackIdentity = identity;
            _discCoverArt = cover;
            // The stored identity and cover are updated even when no disc exists yet, so a later
            // check does not replay the same change.
            if (_discLabel == null || _activeDisc == null) return;

            var label = cover != null ? MakeCoverBrush(cover) : MakeFallbackLabelBrush(identity);

            // Cover downloads update in place without interrupting the disc exchange.
            if (!trackChanged)
            {
                // A cover that arrives while the exchange is running is queued, so it is applied
                // when the animation ends instead of interrupting it.
                if (_changingDisc)
                {
                    _replacementLabel = label;
                    return;
                }
                _discLabel.Fill = label;
                if (_discPlaceholder != null) _discPlaceholder.Visibility = cover == null ? Visibility.Visible : Visibility.Collapsed;
                return;
            }

            // Any exchange already running for an earlier track is cancelled before the new one
            // starts or the label is set directly.
            StopDiscExchange();
            if (!animate || !IsVisible || !SystemParameters.ClientAreaAnimation)
            {
                _discLabel.Fill = label;
                if (_discPlaceholder != null) _discPlaceholder.Visibility = cover == null ? Visibility.Visible : Visibility.Collapsed;
                return;
            }

            BeginDiscExchange(label);
        }

        /// <summary>
        /// Runs the visual swap of the disc: it rises and fades out, reappears below, and returns
        /// to rest carrying the new label. The needle and spin are disengaged for the whole
        /// animation and reapplied when it completes.
        /// </summary>
        private void BeginDiscExchange(Brush label)
        {
            if (_activeDisc == null || _discLabel == null) return;
            // Cancels any earlier exchange and bumps the version, so only this storyboard's
            // Completed handler stays valid.
            StopDiscExchange();
            // Without animation the label is set at once and the playback visuals are recomputed,
            // since the stop above may have ended an exchange that was holding them disengaged.
            if (_closed || !IsVisible || !SystemParameters.ClientAreaAnimation)
            {
                _discLabel.Fill = label;
                UpdatePlaybackVisuals();
                return;
            }

            _replacementLabel = label;
            _changingDisc = true;
            UpdatePlaybackVisuals();
            // Captured so the Completed handler can tell whether a later StopDiscExchange
            // superseded this run.
            int version = _visualVersion;

            Storyboard board = new();
            // The disc travels 24% of its width; for the 148 px turntable disc that is 35.52 px,
            // for the 46 px capsule disc 11.04 px.
            var apexGap = _activeDisc.Width * 0.24;

            // Adds one keyframed animation to the board, easing every segment in and out; times
            // are milliseconds from the start of the storyboard.
            void Animate(DependencyObject target, DependencyProperty property, params (int RelMs, double Value)[] frames)
            {
                var animation = new DoubleAnimationUsingKeyFrames();
                foreach (var frame in frames)
                {
                    animation.KeyFrames.Add(new EasingDoubleKeyFrame(frame.Value, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(frame.RelMs)), new CubicEase { EasingMode = EasingMode.EaseInOut }));
                }
                Storyboard.SetTarget(animation, target);
                Storyboard.SetTargetProperty(animation, new PropertyPath(property));
                board.Children.Add(animation);
            }

            // Timeline shared by the four tracks: hold until 180 ms, rise to -apexGap by 380 ms,
            // jump to +apexGap during the 20 ms while the disc is invisible, glide back to 0 by
            // 720 ms, then hold until 760 ms.
            Animate(_discTravel, TranslateTransform.YProperty, (0, 0), (180, 0), (380, -apexGap), (400, apexGap), (720, 0), (760, 0));
            // The disc shrinks to 84% on the way out and grows back on the way in, with both axes
            // on the same keyframes.
            Animate(_discScale, ScaleTransform.ScaleXProperty, (0, 1), (180, 1), (380, 0.84), (400, 0.84), (720, 1), (760, 1));
            Animate(_discScale, ScaleTransform.ScaleYProperty, (0, 1), (180, 1), (380, 0.84), (400, 0.84), (720, 1), (760, 1));
            // Opacity reaches 0 at 380 ms and stays there until 400 ms, hiding the downward jump
            // and the label swap.
            Animate(_activeDisc, OpacityProperty, (0, 1), (180, 1), (380, 0), (400, 0), (720, 1), (760, 1));

            // The label changes at 390 ms, inside the invisible window, so the disc is never seen
            // with the wrong label.
            ObjectAnimationUsingKeyFrames labelSwap = new();
            labelSwap.KeyFrames.Add(new DiscreteObjectKeyFrame(label, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(390))));
            Storyboard.SetTarget(labelSwap, _discLabel);
            Storyboard.SetTargetProperty(labelSwap, new PropertyPath(Ellipse.FillProperty));
            board.Children.Add(labelSwap);

            // On completion the label is set permanently, since the storyboard's animated value is
            // dropped when StopDiscExchange removes it, and StopDiscExchange then applies any
            // cover that was queued during the run before spin and needle are recomputed.
            board.Completed += (_, _) =>
            {
                if (version != _visualVersion || _closed) return;
                _discLabel.Fill = label;
                if (_discPlaceholder != null) _discPlaceholder.Visibility = _discCoverArt == null ? Visibility.Visible : Visibility.Collapsed;
                StopDiscExchange();
                UpdatePlaybackVisuals();
            };

            _discExchange = board;
            // Begun as controllable with this window as the containing object, which
            // StopDiscExchange relies on to remove it.
            board.Begin(this, true);
        }

        /// <summary>
        /// Rebuilds the layout for a style from scratch, then installs the background layering,
        /// context menu and theme brushes.
        /// </summary>
        private void BuildUI(int stylePreset)
        {
            // Animations and spin are stopped while the fields still point at the old disc,
            // because the builders replace those fields.
            StopDiscExchange();
            SetSpin(false);
            // Clearing identity and cover forces the next RefreshDisc to see a track change;
            // because the old identity is then null, it sets the new disc's label without
            // animating.
            _trackIdentity = null;
            _discCoverArt = null;
            _discPlaceholder = null;
            _needleEngaged = null;

            // Any preset other than 1 builds the capsule.
            if (stylePreset == 1)
            {
                BuildStyle2Turntable();
            }
            else
            {
                BuildStyle1Capsule();
            }

            // Must follow the builder, since it works on the _surface and content the builder
            // created.
            InstallBackgroundLayer();
            AttachContextMenu();
            ApplyTheme();
        }

        /// <summary>
        /// Maps a loop mode to its icon, tooltip and whether it shows as active. Shuffle and
        /// repeat-one are active; list loop and any other value use the list-loop icon and show as
        /// inactive.
        /// </summary>
        private static (Geometry Icon, string Tooltip, bool Active) ResolvePlayModeVisual(PlaybackLoopMode mode) => mode switch
        {
            PlaybackLoopMode.Shuffle => (ShuffleGeo, "随机播放（点击切换单曲循环）", true),
            PlaybackLoopMode.RepeatOne => (RepeatOneGeo, "单曲循环（点击切换列表循环）", true),
            _ => (RepeatListGeo, "列表循环（点击切换随机播放）", false)
        };

        /// <summary>
        /// Builds a turntable drawing at a given disc size: platter, grooved vinyl disc with a
        /// label and placeholder note, and a tonearm whose pivot sits centred at pivotY. All sizes
        /// derive from discDiameter, so the capsule and turntable styles share this code at 46 and
        /// 148 px.
        /// </summary>
        private FrameworkElement BuildTurntableModule(double discDiameter, double containerWidth, double containerHeight, double pivotY, out RotateTransform discRotate, out RotateTransform tonearmRotate)
        {
            var container = new Grid
            {
                Width = containerWidth,
                Height = containerHeight,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            double centerX = containerWidth / 2;
            // The disc centre lies 0.768 diameters below the pivot. For the capsule (46 px disc,
            // pivot 7.5) that is 42.828; for the turntable (148 px, pivot 13) it is 126.664, so
            // the disc ends at 200.664 inside the 210 px container.
            double centerY = pivotY + 0.768 * discDiameter;
            // The platter is about 9.4% wider than the disc and the label is 70% of it; for 148 px
            // these round to 161.9 and 103.6.
            double platterSize = Math.Round(discDiameter * 1.094, 1);
            double labelSize = Math.Round(discDiameter * 0.7, 1);

            // Platter behind the disc
            var platter = new Ellipse
            {
                Width = platterSize,
                Height = platterSize,
                Fill = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)),
                Stroke = new SolidColorBrush(Color.FromArgb(44, 255, 255, 255)),
                StrokeThickness = 1,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(centerX - platterSize / 2, centerY - platterSize / 2, 0, 0),
                IsHitTestVisible = false
            };
            // Added before the disc so the platter rim shows around it, and it ignores hit tests
            // so only the disc reacts to clicks.
            container.Children.Add(platter);

            // Disc
            var disc = new Grid
            {
                Width = discDiameter,
                Height = discDiameter,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(centerX - discDiameter / 2, centerY - discDiameter / 2, 0, 0)
            };
            // The rotation is centred on the disc, so spinning keeps it in place.
            discRotate = new RotateTransform(0, discDiameter / 2, discDiameter / 2);
            ConfigureDisc(disc, discRotate);

            // The gradient origin is offset up and left of centre, giving the vinyl a slight
            // off-centre highlight.
            var vinylBrush = new RadialGradientBrush
            {
                GradientOrigin = new Point(0.45, 0.42),
                Center = new Point(0.5, 0.5),
                RadiusX = 0.55,
                RadiusY = 0.55
            };
            vinylBrush.GradientStops.Add(new GradientStop(Color.FromRgb(18, 20, 25), 0.68));
            vinylBrush.GradientStops.Add(new GradientStop(Color.FromRgb(9, 10, 13), 0.9));
            vinylBrush.GradientStops.Add(new GradientStop(Color.FromRgb(15, 17, 22), 1.0));
            vinylBrush.Freeze();
            disc.Children.Add(new Ellipse
            {
                Width = discDiameter,
                Height = discDiameter,
                Fill = vinylBrush,
                Stroke = new SolidColorBrush(Color.FromRgb(4, 5, 7)),
                StrokeThickness = Math.Max(0.8, discDiameter * 0.008)
            });

            // Grooves
            int grooveCount = discDiameter >= 100 ? 5 : 3;
            // Discs of 100 px or more get five grooves, smaller ones three. Diameters are spread
            // from 75% to 95% of the disc: 0.75, 0.80, 0.85, 0.90, 0.95 for five, and 0.75, 0.85,
            // 0.95 for three. Math.Max keeps the step finite if the count were 1.
            for (int i = 0; i < grooveCount; i++)
            {
                double ratio = 0.75 + i * (0.2 / Math.Max(1, grooveCount - 1));
                double grooveSize = Math.Round(discDiameter * ratio, 1);
                disc.Children.Add(new Ellipse
                {
                    Width = grooveSize,
                    Height = grooveSize,
                    Stroke = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)),
                    StrokeThickness = 0.65,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false
                });
            }

            // Sheen
            var sheenStops = new GradientStopCollection
            {
                new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.0),
                new GradientStop(Color.FromArgb(20, 255, 255, 255), 0.45),
                new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.65),
                new GradientStop(Color.FromArgb(14, 255, 255, 255), 0.92),
                new GradientStop(Color.FromArgb(0, 255, 255, 255), 1.0)
            };
            // The sheen is 2 px smaller than the disc so it stays inside the outer stroke, and
            // never under 10 px.
            disc.Children.Add(new Ellipse
            {
                Width = Math.Max(10, discDiameter - 2),
                Height = Math.Max(10, discDiameter - 2),
                IsHitTestVisible = false,
                Fill = new LinearGradientBrush(sheenStops, new Point(0.1, 0), new Point(0.9, 1))
            });

            // Center label and placeholder note
            var label = new Ellipse
            {
                Width = labelSize,
                Height = labelSize,
                Fill = MakeFallbackLabelBrush(""),
                Stroke = new SolidColorBrush(Color.FromArgb(220, 7, 8, 11)),
                StrokeThickness = Math.Max(1, discDiameter * 0.01),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The label starts with the gradient for an empty seed; RefreshDisc replaces it on the
            // first refresh after a build.
            disc.Children.Add(label);
            _discLabel = label;

            // The note glyph scales with the disc but never falls below 11 pt, and ignores hit
            // tests so clicks reach the disc.
            var placeholder = new TextBlock
            {
                Text = "♫",
                FontSize = Math.Max(11, Math.Round(discDiameter * 0.19)),
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromArgb(215, 255, 255, 255)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            disc.Children.Add(placeholder);
            _discPlaceholder = placeholder;
            container.Children.Add(disc);

            // Tonearm overlay
            var overlay = new Canvas { Width = containerWidth, Height = containerHeight, IsHitTestVisible = false };
            // The overlay ignores hit testing as a whole, so the tonearm drawn over the disc never
            // blocks the disc's click.
            double baseSize = Math.Max(7, 0.105 * discDiameter);
            var armBase = new Ellipse
            {
                Width = baseSize,
                Height = baseSize,
                Fill = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255))
            };
            Canvas.SetLeft(armBase, centerX - baseSize / 2);
            Canvas.SetTop(armBase, pivotY - baseSize / 2);
            overlay.Children.Add(armBase);

            // The arm parts sit on their own canvas so one rotation about the pivot moves the
            // whole arm as a unit.
            var arm = new Canvas { Width = containerWidth, Height = containerHeight };
            // The arm starts in the pose matching the current playback state;
            // UpdatePlaybackVisuals animates it from there.
            tonearmRotate = new RotateTransform(_service.IsPlaying ? 0 : -24, centerX, pivotY);
            arm.RenderTransform = tonearmRotate;

            // Arm control points are fixed fractions of the diameter measured from the disc
            // centre, so the arm shape scales with the disc.
            double control1X = centerX + 0.022 * discDiameter;
            double control1Y = centerY - 0.66 * discDiameter;
            double control2X = centerX + 0.044 * discDiameter;
            double control2Y = centerY - 0.556 * discDiameter;
            double elbowX = centerX + 0.072 * discDiameter;
            double elbowY = centerY - 0.492 * discDiameter;
            double headX = centerX + 0.208 * discDiameter;
            double headY = centerY - 0.365 * discDiameter;

            // The arm runs from the pivot through a Bezier curve to the elbow, then straight to
            // the head. It is frozen because it never changes.
            var armGeometry = new PathGeometry();
            var armFigure = new PathFigure { StartPoint = new Point(centerX, pivotY), IsClosed = false };
            armFigure.Segments.Add(new BezierSegment(new Point(control1X, control1Y), new Point(control2X, control2Y), new Point(elbowX, elbowY), true));
            armFigure.Segments.Add(new LineSegment(new Point(headX, headY), true));
            armGeometry.Figures.Add(armFigure);
            armGeometry.Freeze();

            // Only larger discs get shadows; at capsule size the arm, cartridge and hub are drawn
            // without effects.
            DropShadowEffect? armShadow = discDiameter >= 90
                ? new DropShadowEffect { BlurRadius = 7, ShadowDepth = 2, Direction = 285, Color = Colors.Black, Opacity = 0.35 }
                : null;

            arm.Children.Add(new Path
            {
                Data = armGeometry,
                Stroke = Brushes.White,
                StrokeThickness = Math.Max(1.3, 0.024 * discDiameter),
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Flat,
                Effect = armShadow
            });

            // Direction of the final straight segment in degrees. The head-minus-elbow offset is
            // (0.136, 0.127) diameters, so the angle is about 43 degrees at every size.
            double headAngle = Math.Atan2(headY - elbowY, headX - elbowX) * 180 / Math.PI;
            double neckWidth = Math.Max(2.2, 0.036 * discDiameter);
            double neckHeight = Math.Max(2, 0.032 * discDiameter);
            var neck = new Border
            {
                Width = neckWidth,
                Height = neckHeight,
                CornerRadius = new CornerRadius(Math.Max(0.5, neckHeight * 0.15)),
                Background = Brushes.White,
                RenderTransformOrigin = new Point(0, 0.5),
                RenderTransform = new RotateTransform(headAngle)
            };
            // The neck starts half a unit behind the head point so it overlaps the arm line with
            // no gap.
            Canvas.SetLeft(neck, headX - 0.5);
            Canvas.SetTop(neck, headY - neckHeight / 2);
            arm.Children.Add(neck);

            // The cartridge is placed 72% of the neck width further along the segment's direction,
            // so it stays aligned at any disc size.
            double headOffset = neckWidth * 0.72;
            double cartridgeX = headX + headOffset * Math.Cos(headAngle * Math.PI / 180);
            double cartridgeY = headY + headOffset * Math.Sin(headAngle * Math.PI / 180);
            double cartridgeWidth = Math.Max(3.6, 0.072 * discDiameter);
            double cartridgeHeight = Math.Max(2.8, 0.056 * discDiameter);
            var cartridge = new Border
            {
                Width = cartridgeWidth,
                Height = cartridgeHeight,
                CornerRadius = new CornerRadius(Math.Max(0.8, 0.011 * discDiameter)),
                Background = Brushes.White,
                Effect = armShadow,
                RenderTransformOrigin = new Point(0, 0.5),
                RenderTransform = new RotateTransform(headAngle)
            };
            Canvas.SetLeft(cartridge, cartridgeX);
            Canvas.SetTop(cartridge, cartridgeY - cartridgeHeight / 2);
            arm.Children.Add(cartridge);
            overlay.Children.Add(arm);

            // Hub and pin are drawn after the arm so they cover its start at the pivot.
            double hubSize = Math.Max(5.2, 0.068 * discDiameter);
            var hub = new Ellipse
            {
                Width = hubSize,
                Height = hubSize,
                Fill = Brushes.White,
                Effect = armShadow
            };
            Canvas.SetLeft(hub, centerX - hubSize / 2);
            Canvas.SetTop(hub, pivotY - hubSize / 2);
            overlay.Children.Add(hub);

            double pinSize = Math.Max(1.8, 0.024 * discDiameter);
            var pin = new Ellipse
            {
                Width = pinSize,
                Height = pinSize,
                Fill = new SolidColorBrush(Color.FromRgb(122, 130, 142))
            };
            Canvas.SetLeft(pin, centerX - pinSize / 2);
            Canvas.SetTop(pin, pivotY - pinSize / 2);
            overlay.Children.Add(pin);
            // The overlay is added after the disc so the arm is drawn on top of it.
            container.Children.Add(overlay);

            return container;
        }

        /// <summary>
        /// Creates the loop-mode button with the icon and tooltip for the current mode; clicking
        /// asks the service to cycle the mode, and Refresh later shows the result through
        /// UpdatePlayModeControl.
        /// </summary>
        private Button CreatePlayModeButton(out Path iconPath, double size = 26)
        {
            var (geometry, tip, _) = ResolvePlayModeVisual(_service.PlayMode);
            iconPath = new Path
            {
                Data = geometry,
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
                Stroke = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
                StrokeThickness = 1.5,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Fill = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // CreateButtonFromPath replaces the fixed stroke set above with the theme foreground
            // reference.
            return CreateButtonFromPath(iconPath, tip, () =>
            {
                _ = _service.CyclePlayModeAsync();
            }, size, size);
        }

        /// <summary>
        /// Refreshes a loop-mode button for a mode: active modes get an accent stroke and full
        /// opacity, the inactive list loop follows the theme foreground at 85% opacity.
        /// </summary>
        private void UpdatePlayModeControl(Button btn, Path icon, PlaybackLoopMode mode)
        {
            var (geometry, tip, active) = ResolvePlayModeVisual(mode);
            icon.Data = geometry;
            btn.ToolTip = tip;
            if (active)
            {
                // The accent is copied into a new brush on each call, so a theme change shows on
                // the next Refresh.
                icon.Stroke = new SolidColorBrush(ThemeService.Accent);
                btn.Opacity = 1;
            }
            else
            {
                icon.SetResourceReference(Shape.StrokeProperty, "Lyrics.Foreground");
                btn.Opacity = 0.85;
            }
        }

        /// <summary>
        /// Builds the 680x90 capsule: a drag handle and small turntable on the left, the current
        /// and next lyric lines with a seek bar in the middle, and transport, lock and close
        /// buttons on the right.
        /// </summary>
        private void BuildStyle1Capsule()
        {
            // This is the design size; InstallBackgroundLayer later stores it on _visualRoot and
            // ResizeVisuals scales the window from it.
            Width = 680;
            Height = 90;

            // Root Layout Grid: Col 0 (Vinyl), Col 1 (Texts), Col 2 (Controls)
            var root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Col 0: Vinyl Record + Drag Handle
            var vinylPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            var dragHandle = new TextBlock
            {
                Text = "⋮⋮",
                FontSize = 14,
                Opacity = 0.55,
                Cursor = Cursors.SizeAll,
                ToolTip = "按住拖动歌词浮窗",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            dragHandle.SetResourceReference(TextBlock.ForegroundProperty, "Lyrics.Secondary");
            // The handle works even where the window-wide handler would skip the press, and
            // marking it handled prevents a second DragMove.
            dragHandle.MouseLeftButtonDown += (_, e) =>
            {
                if (!_locked && e.ButtonState == MouseButtonState.Pressed)
                {
                    DragMove();
                    e.Handled = true;
                }
            };
            vinylPanel.Children.Add(dragHandle);
            // Small turntable: 46 px disc in a 56x70 container with the pivot 7.5 px from the top.
            var vinylVisual = BuildTurntableModule(46, 56, 70, 7.5, out _cVinylRotate, out _cTonearmRotate);
            vinylPanel.Children.Add(vinylVisual);
            Grid.SetColumn(vinylPanel, 0);
            root.Children.Add(vinylPanel);

            // Col 1: Texts & Progress
            var textCol = new Grid { VerticalAlignment = VerticalAlignment.Center };
            textCol.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            textCol.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            textCol.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The fixed white foreground is replaced by a theme reference in
            // InstallBackgroundLayer; the glow effect remains.
            _cCurrent = new TextBlock
            {
                FontSize = 17.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 0, Color = Color.FromRgb(0x81, 0x8C, 0xF8), Opacity = 0.42 }
            };
            Grid.SetRow(_cCurrent, 0);
            textCol.Children.Add(_cCurrent);

            _cNext = new TextBlock
            {
                FontSize = 12.0,
                Opacity = 0.85,
                Foreground = new SolidColorBrush(Color.FromArgb(210, 203, 213, 225)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                Margin = new Thickness(0, 2, 0, 5)
            };
            Grid.SetRow(_cNext, 1);
            textCol.Children.Add(_cNext);

            // Progress row
            var progressGrid = new Grid { Margin = new Thickness(0, 1, 0, 0) };
            progressGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            progressGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var progressBar = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center, Height = 14, Cursor = Cursors.Hand };
            // Track and fill share height and corner radius, so the fill sits exactly over the
            // track. Refresh sets the fill width from the play position.
            _cProgressTrack = new Border { Height = 3.5, CornerRadius = new CornerRadius(1.75), Background = new SolidColorBrush(Color.FromArgb(90, 148, 163, 184)), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
            progressBar.Children.Add(_cProgressTrack);

            var gradBrush = new GradientStopCollection { new GradientStop(Color.FromRgb(0x38, 0xbd, 0xf8), 0.0), new GradientStop(Color.FromRgb(0x81, 0x8c, 0xf8), 0.5), new GradientStop(Color.FromRgb(0xec, 0x48, 0x99), 1.0) };
            _cProgressFill = new Border { Height = 3.5, CornerRadius = new CornerRadius(1.75), Background = new LinearGradientBrush(gradBrush, new Point(0, 0), new Point(1, 0)), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Width = 0 };
            progressBar.Children.Add(_cProgressFill);

            // The negative left margin of half the thumb's width centres the thumb on the progress
            // point; Refresh recomputes this margin.
            _cProgressThumb = new Ellipse { Width = 8, Height = 8, Fill = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(-4, 0, 0, 0), Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 0, Color = Color.FromRgb(0x81, 0x8c, 0xf8), Opacity = 0.75 } };
            progressBar.Children.Add(_cProgressThumb);
            // Clicks anywhere across the 14 px high bar seek, not only on the thin track.
            progressBar.MouseLeftButtonDown += OnProgressSeek;
            Grid.SetColumn(progressBar, 0);
            progressGrid.Children.Add(progressBar);

            _cTimeText = new TextBlock { FontSize = 10.5, Opacity = 0.85, Foreground = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            Grid.SetColumn(_cTimeText, 1);
            progressGrid.Children.Add(_cTimeText);

            Grid.SetRow(progressGrid, 2);
            textCol.Children.Add(progressGrid);
            Grid.SetColumn(textCol, 1);
            root.Children.Add(textCol);

            // Col 2: Transport & Controls
            var controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            // The transport row runs: loop mode, previous, play or pause, next, a divider, lock
            // and close.
            _cModeBtn = CreatePlayModeButton(out _cModeIcon, 26);
            var prevBtn = CreateOutlineButton(PrevGeo, "上一首", () => _ = _service.ControlAsync("previous"), 26, 26);
            _cPlayIcon = CreatePlayPausePath();
            // The play command is chosen at click time from the current playing state, so the same
            // button pauses while playing.
            var playBtn = CreateHighlightPlayButton(_cPlayIcon, "播放 / 暂停", () => _ = _service.ControlAsync(_service.IsPlaying ? "pause" : "play"), 30);
            playBtn.Margin = new Thickness(6, 0, 6, 0);
            var nextBtn = CreateOutlineButton(NextGeo, "下一首", () => _ = _service.ControlAsync("next"), 26, 26);
            var divider = new Rectangle { Width = 1, Height = 16, Fill = new SolidColorBrush(Color.FromArgb(65, 255, 255, 255)), Margin = new Thickness(5, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };

            _cLockIcon = new Path
            {
                Data = _locked ? LockClosedGeo : LockOpenGeo,
                Width = 13,
                Height = 13,
                Stretch = Stretch.Uniform,
                Stroke = _locked ? new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B)) : new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
                StrokeThickness = 1.5,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Fill = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The button flips the current lock state through SetLocked, which also saves it.
            var lockBtn = CreateButtonFromPath(_cLockIcon, "锁定位置（右键解锁）", () =>
            {
                SetLocked(!_locked);
            }, 25, 25);
            // Closing asks the application object to turn the overlay off rather than closing the
            // window directly.
            var closeBtn = CreateOutlineButton(CloseGeo, "关闭桌面悬浮歌词", () =>
            {
                App.CurrentApp.SetLyricsOverlay(false);
            }, 25, 25);

                controls.Children.Add(_cModeBtn);
            controls.Children.Add(prevBtn);
            controls.Children.Add(playBtn);
            controls.Children.Add(nextBtn);
            controls.Children.Add(divider);
            controls.Children.Add(lockBtn);
            controls.Children.Add(closeBtn);
            Grid.SetColumn(controls, 2);
            root.Children.Add(controls);

            // The surface initially wraps the whole layout with its padding;
            // InstallBackgroundLayer moves that padding onto the foreground layer.
            _surface = new Border
            {
                Name = "Glass",
                CornerRadius = new CornerRadius(22),
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(14, 8, 16, 8),
                Child = root
            };
            Content = _surface;
        }

        /// <summary>
        /// Creates the play icon used by both styles; the small left margin shifts the triangle to
        /// look centred in the round button.
        /// </summary>
        private static Path CreatePlayPausePath()
        {
            var icon = new Path
            {
                Data = PlayGeo,
                Width = 13,
                Height = 13,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(1.5, 0, 0, 0),
                Stroke = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
                StrokeThickness = 1.7,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Fill = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            return icon;
        }

        /// <summary>
        /// Shows pause while playing and play otherwise; the nudge margin is applied only to the
        /// triangle.
        /// </summary>
        private static void UpdatePlayPauseIcon(Path icon, bool isPlaying)
        {
            icon.Data = isPlaying ? PauseGeo : PlayGeo;
            icon.Margin = isPlaying ? new Thickness(0) : new Thickness(1.5, 0, 0, 0);
        }

        /// <summary>
        /// Builds the round play button: the normal path button, with its template replaced by one
        /// that has a translucent fill and outline that brighten while the mouse is over it.
        /// </summary>
        private Button CreateHighlightPlayButton(Path icon, string tooltip, Action onClick, double size)
        {
            var btn = CreateButtonFromPath(icon, tooltip, onClick, size, size);

            // Rebuild template to add highlight border state
            var template = new ControlTemplate(typeof(Button));
            // The template part is named so the hover trigger can target its Background.
            var border = new FrameworkElementFactory(typeof(Border), "btnBorder");
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(size / 2));
            border.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(46, 255, 255, 255)));
            border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(88, 255, 255, 255)));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            template.VisualTree = border;

            // The trigger switches only the background; the border outline stays the same on
            // hover.
            var trigger = new Trigger { Property = IsMouseOverProperty, Value = true };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(82, 255, 255, 255)), "btnBorder"));
            template.Triggers.Add(trigger);
            btn.Template = template;

            return btn;
        }

        /// <summary>
        /// Builds the 760x350 turntable style: a 282 px left column with the large turntable,
        /// title, artist, seek bar and transport controls, a thin divider, and a right column with
        /// five lyric lines centred on the current one.
        /// </summary>
        private void BuildStyle2Turntable()
        {
            Width = 760;
            Height = 350;

            var root = new Grid();
            _tLockIcon = new Path { Data = _locked ? LockClosedGeo : LockOpenGeo, Width = 13, Height = 13, Stretch = Stretch.Uniform };

            // Root Layout: Col 0 (Turntable Left), Col 1 (Divider), Col 2 (Lyrics Right)
            var mainGrid = new Grid();
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(282) });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Col 0: Turntable Left Group (Vinyl + Track Info + Bottom Transports)
            var turntableGrid = new Grid { Margin = new Thickness(0, 0, 12, 0) };
            turntableGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            turntableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            turntableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            turntableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Row 0: Vinyl Record+
            var vinylRow = new Grid { VerticalAlignment = VerticalAlignment.Center };
            var dragHandle = new TextBlock
            {
                Text = "⋮⋮",
                FontSize = 14,
                Opacity = 0.55,
                Cursor = Cursors.SizeAll,
                ToolTip = "按住拖动小组件",
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(-2, 0, 0, 0)
            };
            dragHandle.SetResourceReference(TextBlock.ForegroundProperty, "Lyrics.Secondary");
            dragHandle.MouseLeftButtonDown += (_, e) =>
            {
                if (!_locked && e.ButtonState == MouseButtonState.Pressed)
                {
                    DragMove();
                    e.Handled = true;
                }
            };
            vinylRow.Children.Add(dragHandle);
            // Large turntable: 148 px disc in a 178x210 container with the pivot 13 px from the
            // top.
            var vinylVisual = BuildTurntableModule(148, 178, 210, 13, out _tVinylRotate, out _tTonearmRotate);
            vinylRow.Children.Add(vinylVisual);
            Grid.SetRow(vinylRow, 0);
            turntableGrid.Children.Add(vinylRow);

            // Row 1: Track Title & Artist
            var trackInfo = new StackPanel { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(6, 2, 6, 4) };
            // Title and artist are centred and end in an ellipsis rather than wrapping, so long
            // names cannot change the column height.
            _tTrackTitle = new TextBlock { FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
            _tTrackArtist = new TextBlock { FontSize = 11.5, Opacity = 0.78, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, Margin = new Thickness(0, 1, 0, 0) };
            trackInfo.Children.Add(_tTrackTitle);
            trackInfo.Children.Add(_tTrackArtist);
            Grid.SetRow(trackInfo, 1);
            turntableGrid.Children.Add(trackInfo);

            // Row 2: Scrubber + Time stacked below Track Artist text to avoid lyrics panel overlap
            var scrubberCol = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(8, 0, 8, 2) };
            // Same seek bar as the capsule, 12 px high; both bars share OnProgressSeek, which
            // works from the clicked bar's own width.
            var progressBar = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center, Height = 12, Cursor = Cursors.Hand };
            _tProgressTrack = new Border { Height = 3.5, CornerRadius = new CornerRadius(1.75), Background = new SolidColorBrush(Color.FromArgb(90, 148, 163, 184)), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
            progressBar.Children.Add(_tProgressTrack);
            var gradBrush = new GradientStopCollection { new GradientStop(Color.FromRgb(0x38, 0xbd, 0xf8), 0.0), new GradientStop(Color.FromRgb(0x81, 0x8c, 0xf8), 0.5), new GradientStop(Color.FromRgb(0xec, 0x48, 0x99), 1.0) };
            _tProgressFill = new Border { Height = 3.5, CornerRadius = new CornerRadius(1.75), Background = new LinearGradientBrush(gradBrush, new Point(0, 0), new Point(1, 0)), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Width = 0 };
            progressBar.Children.Add(_tProgressFill);
            _tProgressThumb = new Ellipse { Width = 8, Height = 8, Fill = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(-4, 0, 0, 0), Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 0, Color = Color.FromRgb(0x81, 0x8C, 0xF8), Opacity = 0.75 } };
            progressBar.Children.Add(_tProgressThumb);
            progressBar.MouseLeftButtonDown += OnProgressSeek;
            scrubberCol.Children.Add(progressBar);

            // Elapsed time is left aligned and total time right aligned in the same single-cell
            // grid.
            var timeRow = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            _tTimeStartText = new TextBlock { FontSize = 10.5, Opacity = 0.78, HorizontalAlignment = HorizontalAlignment.Left };
            _tTimeText = new TextBlock { FontSize = 10.5, Opacity = 0.78, HorizontalAlignment = HorizontalAlignment.Right };
            timeRow.Children.Add(_tTimeStartText);
            timeRow.Children.Add(_tTimeText);
            scrubberCol.Children.Add(timeRow);
            Grid.SetRow(scrubberCol, 2);
            turntableGrid.Children.Add(scrubberCol);

            // Row 3: Transport Controls centered
            var transportRow = new Grid { Name = "Style2TransportRow", HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) };
            // Two equal star columns around an auto centre column keep the play button exactly
            // centred whatever the widths of the side groups.
            transportRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            transportRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            transportRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var leftToolGroup = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            // The mode and previous buttons hug the centre from the left, and next hugs it from
            // the right.
            _tModeBtn = CreatePlayModeButton(out _tModeIcon, 28);
            _tModeBtn.Margin = new Thickness(0, 0, 10, 0);
            var prevBtn = CreateOutlineButton(PrevGeo, "上一首", () => _ = _service.ControlAsync("previous"), 28, 28);
            prevBtn.Margin = new Thickness(0);
            leftToolGroup.Children.Add(_tModeBtn);
            leftToolGroup.Children.Add(prevBtn);
            Grid.SetColumn(leftToolGroup, 0);
            transportRow.Children.Add(leftToolGroup);

            _tPlayIcon = CreatePlayPausePath();
            var playBtn = CreateHighlightPlayButton(_tPlayIcon, "播放 / 暂停", () => _ = _service.ControlAsync(_service.IsPlaying ? "pause" : "play"), 34);
            playBtn.Name = "Style2PlayButton";
            playBtn.HorizontalAlignment = HorizontalAlignment.Center;
            playBtn.Margin = new Thickness(12, 0, 12, 0);
            Grid.SetColumn(playBtn, 1);
            transportRow.Children.Add(playBtn);

            var nextBtn = CreateOutlineButton(NextGeo, "下一首", () => _ = _service.ControlAsync("next"), 28, 28);
            nextBtn.HorizontalAlignment = HorizontalAlignment.Left;
            nextBtn.Margin = new Thickness(0);
            Grid.SetColumn(nextBtn, 2);
            transportRow.Children.Add(nextBtn);

            Grid.SetRow(transportRow, 3);
            turntableGrid.Children.Add(transportRow);

            Grid.SetColumn(turntableGrid, 0);
            mainGrid.Children.Add(turntableGrid);

            // Col 1: Divider
            var divider = new Border { Width = 1, VerticalAlignment = VerticalAlignment.Stretch, Margin = new Thickness(2, 20, 6, 20), Background = new SolidColorBrush(Color.FromArgb(36, 255, 255, 255)) };
            // The divider is inset 20 px from top and bottom so it does not reach the rounded
            // corners.
            Grid.SetColumn(divider, 1);
            mainGrid.Children.Add(divider);

            // Col 2: Right Lyrics Panel
            var rightCol = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(12, 16, 10, 12) };

            // The neighbouring lines shrink and fade with distance from the current line: 13 pt at
            // 48% opacity two lines away and 15 pt at 72% one line away.
            _tLineMinus2 = new TextBlock { FontSize = 13.0, Opacity = 0.48, Foreground = Brushes.White, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 10) };
            rightCol.Children.Add(_tLineMinus2);

            _tLineMinus1 = new TextBlock { FontSize = 15.0, Opacity = 0.72, Foreground = Brushes.White, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 14) };
            rightCol.Children.Add(_tLineMinus1);

            // The current line is the largest and bold, with an accent-coloured glow.
            _tCurrent = new TextBlock
            {
                FontSize = 21.5,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 0, Color = Color.FromRgb(0x81, 0x8C, 0xF8), Opacity = 0.48 },
                Margin = new Thickness(0, 0, 0, 14)
            };
            rightCol.Children.Add(_tCurrent);

            _tLinePlus1 = new TextBlock { FontSize = 15.0, Opacity = 0.72, Foreground = Brushes.White, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 10) };
            rightCol.Children.Add(_tLinePlus1);

            _tLinePlus2 = new TextBlock { FontSize = 13.0, Opacity = 0.48, Foreground = Brushes.White, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            rightCol.Children.Add(_tLinePlus2);

            Grid.SetColumn(rightCol, 2);
            mainGrid.Children.Add(rightCol);
            root.Children.Add(mainGrid);

            // Wrap within the glass surface
            _surface = new Border
            {
                Name = "Glass",
                CornerRadius = new CornerRadius(22),
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(16, 12, 18, 12),
                Child = root
            };
            // The surface becomes the window content only until InstallBackgroundLayer takes it
            // apart into layers.
            Content = _surface;
        }

        /// <summary>
        /// Creates a round, transparent icon button for a geometry, with the shared 13 px icon
        /// styling.
        /// </summary>
        private Button CreateOutlineButton(Geometry geometry, string tooltip, Action onClick, double width = 28, double height = 28)
        {
            var path = new Path
            {
                Data = geometry,
                Width = 13,
                Height = 13,
                Stretch = Stretch.Uniform,
                Stroke = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
                StrokeThickness = 1.5,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Fill = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            return CreateButtonFromPath(path, tooltip, onClick, width, height);
        }

        /// <summary>
        /// Wraps an icon path in a focus-less round button with a flat template whose background
        /// darkens on hover, and routes clicks to the given action.
        /// </summary>
        private Button CreateButtonFromPath(Path path, string tooltip, Action onClick, double width = 28, double height = 28)
        {
            // The icon follows the theme foreground from here on, overriding any stroke the caller
            // set; the lock and mode controls recolour it again afterwards as needed.
            path.SetResourceReference(Shape.StrokeProperty, "Lyrics.Foreground");
            var btn = new Button
            {
                Width = width,
                Height = height,
                Margin = new Thickness(2, 0, 2, 0),
                Padding = new Thickness(0),
                Cursor = Cursors.Hand,
                ToolTip = tooltip,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Focusable = false,
                Content = path
            };

            // A custom template replaces the default button chrome, so only the rounded border and
            // the icon are drawn.
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border), "btnBorder");
            // The corner radius of half the width makes square buttons circular.
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(width / 2));
            border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            template.VisualTree = border;
            var trigger = new Trigger { Property = IsMouseOverProperty, Value = true };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(90, 51, 65, 85)), "btnBorder"));
            template.Triggers.Add(trigger);
            btn.Template = template;
            // Click is used rather than the raw mouse event, so Button marks the press handled and
            // the window does not start a drag.
            btn.Click += (_, _) => onClick();
            return btn;
        }

        /// <summary>
        /// Builds a fresh context menu for the window: style choices, size choices, lock, retry,
        /// settings and hide. It is rebuilt after each style build and each size change so its
        /// check marks match the current state.
        /// </summary>
        private void AttachContextMenu()
        {
            var cm = new ContextMenu();
            // The style items only ask the application object to switch style, and the check mark
            // reflects the style this menu was built for.
            var style1Item = new MenuItem { Header = "风格一：极简胶囊悬浮条 (图一)", IsChecked = _currentStyle == 0 };
            style1Item.Click += (_, _) => App.CurrentApp.SetLyricsStyle(0);

            var style2Item = new MenuItem { Header = "风格二：复古黑胶多行唱机 (图二)", IsChecked = _currentStyle == 1 };
            style2Item.Click += (_, _) => App.CurrentApp.SetLyricsStyle(1);

            // Locking still leaves this menu reachable, since SetLocked never makes the window
            // transparent to mouse input.
            var lockItem = new MenuItem { Header = "锁定位置（仍可右键设置）", IsChecked = _locked };
            lockItem.Click += (_, _) => SetLocked(!_locked);

            var retryItem = new MenuItem { Header = "重试匹配歌词 (Retry)" };
            retryItem.Click += (_, _) => _service.Retry();

            var settingsItem = new MenuItem { Header = "小组件设置…" };
            settingsItem.Click += (_, _) => App.CurrentApp.ShowLyricsSettings();

            var hideItem = new MenuItem { Header = "隐藏悬浮歌词" };
            hideItem.Click += (_, _) => App.CurrentApp.SetLyricsOverlay(false);

            cm.Items.Add(style1Item);
            cm.Items.Add(style2Item);
            cm.Items.Add(new Separator());
            cm.Items.Add(lockItem);
            cm.Items.Add(retryItem);
            cm.Items.Add(new Separator());
            cm.Items.Add(settingsItem);
            cm.Items.Add(hideItem);

            var sizeMenu = new MenuItem { Header = "小组件大小" };
            // Offers three fixed scales: 0.8, 1.0 and 1.2.
            foreach (var (label, s) in new[] { ("小", 0.8), ("标准", 1.0), ("大", 1.2) })
            {
                // Copied into a loop-local variable so each click handler keeps its own value.
                var scale = s;
                var item = new MenuItem
                {
                    Header = label,
                    IsCheckable = true,
                    IsChecked = Math.Abs(LyricsVisualPolicy.Scale(DesktopLyricsSettings.Current.Scale) - scale) < 0.01
                };
                item.Click += (_, _) => ApplySize(scale);
                sizeMenu.Items.Add(item);
            }
            // Inserted at index 2, directly after the two style items and before the first
            // separator.
            cm.Items.Insert(2, sizeMenu);

            // The lock can change through the lock button without the menu being rebuilt, so the
            // check mark is resynced each time the menu opens.
            cm.Opened += (_, _) => lockItem.IsChecked = _locked;
            ContextMenu = cm;
        }

        /// <summary>
        /// Seeks to the clicked fraction of the bar. The event is handled first so the press never
        /// starts a window drag, even when seeking is skipped because the duration is unknown or
        /// zero.
        /// </summary>
        private void OnProgressSeek(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (_service.Duration <= TimeSpan.Zero) return;
            if (sender is not FrameworkElement fe) return;

            var pos = e.GetPosition(fe);
            // The width is floored at 1 to avoid dividing by zero before layout. Clicking at x =
            // 65 on a 260 px bar gives a ratio of 0.25.
            var ratio = Math.Clamp(pos.X / Math.Max(1, fe.ActualWidth), 0, 1);
            // With a 4:00 duration, a ratio of 0.25 seeks to 1:00; the result is computed in ticks
            // to keep full precision.
            var target = TimeSpan.FromTicks((long)(ratio * _service.Duration.Ticks));
            _ = _service.SeekAsync(target);
        }

        /// <summary>
        /// Times of an hour or more show hours, shorter ones show minutes and seconds: 4 minutes
        /// gives 04:00, 1 hour 5 minutes 3 seconds gives 1:05:03.
        /// </summary>
        private static string FormatTime(TimeSpan t) =>
            t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"mm\:ss");

        /// <summary>
        /// Copies the service state into the controls of the current style, then updates the disc
        /// label and the spin and needle. Service events may fire off the UI thread, so the call
        /// re-posts itself to the dispatcher, and it does nothing once the window is closed.
        /// </summary>
        private void Refresh()
        {
            if (_closed) return;
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Action(Refresh));
                return;
            }

            bool playing = _service.IsPlaying;
            // Without a known duration both time fields show zeros and progress stays at 0.
            string timeStr = _service.Duration > TimeSpan.Zero
                ? FormatTime(_service.Position) + " / " + FormatTime(_service.Duration)
                : "00:00 / 00:00";
            // The ratio is clamped so a position reported past the end never overflows the bar;
            // 1:30 of 4:00 gives 0.375.
            double ratio = _service.Duration > TimeSpan.Zero ? Math.Clamp(_service.Position.TotalSeconds / _service.Duration.TotalSeconds, 0, 1) : 0;

            if (_currentStyle == 0)
            {
                _cCurrent.Text = _service.CurrentLine;
                _cNext.Text = _service.NextLine;
                _cTimeText.Text = timeStr;

                // Before the first layout the track has no width, so 260 px is assumed. With ratio
                // 0.375 the fill is 97.5 px wide and the thumb margin is 93 px.
                double progressW = _cProgressTrack.ActualWidth > 0 ? _cProgressTrack.ActualWidth : 260;
                _cProgressFill.Width = ratio * progressW;
                _cProgressThumb.Margin = new Thickness(ratio * progressW - 4.5, 0, 0, 0);
                UpdatePlayPauseIcon(_cPlayIcon, playing);
                UpdatePlayModeControl(_cModeBtn, _cModeIcon, _service.PlayMode);
            }
            else
            {
                // Without a title the turntable shows a placeholder instead of an empty line.
                _tTrackTitle.Text = string.IsNullOrWhiteSpace(_service.Title) ? "尚未检测到播放会话" : _service.Title;
                // Without an artist the text depends on whether a playback session exists: one
                // placeholder for an active session without an artist, another when no session is
                // active.
                _tTrackArtist.Text = string.IsNullOrWhiteSpace(_service.Artist) ? (_service.HasActiveSession ? "未知艺术家" : "打开音乐播放器开始播放") : _service.Artist;

                _tLineMinus2.Text = _service.LineMinus2;
                _tLineMinus1.Text = _service.LineMinus1;
                _tCurrent.Text = _service.CurrentLine;
                _tLinePlus1.Text = _service.LinePlus1;
                _tLinePlus2.Text = _service.LinePlus2;

                // The turntable splits elapsed and total time into two fields instead of the
                // capsule's combined string.
                _tTimeStartText.Text = _service.Duration > TimeSpan.Zero ? FormatTime(_service.Position) : "00:00";
                _tTimeText.Text = _service.Duration > TimeSpan.Zero ? FormatTime(_service.Duration) : "00:00";

                // The turntable assumes 220 px before layout, and its thumb offset is 4 px, half
                // of the 8 px thumb.
                double progressW = _tProgressTrack.ActualWidth > 0 ? _tProgressTrack.ActualWidth : 220;
                _tProgressFill.Width = ratio * progressW;
                _tProgressThumb.Margin = new Thickness(ratio * progressW - 4, 0, 0, 0);
                UpdatePlayPauseIcon(_tPlayIcon, playing);
                UpdatePlayModeControl(_tModeBtn, _tModeIcon, _service.PlayMode);
            }

            // Run after the texts so disc label and playback visuals reflect the same service
            // state just written.
            RefreshDisc();
            UpdatePlaybackVisuals();

            // Clears any tooltip on the window itself, so only the individual controls show
            // tooltips.
            ToolTip = null;
        }
    }
}
