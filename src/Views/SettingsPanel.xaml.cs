/*
 * Binds the app's settings object to the switches, sliders and combo boxes of a sectioned settings
 * view, and applies and saves the user's edits through app and service calls. A `_loading` flag
 * blocks write-back while `LoadState` fills the controls. `_syncingAppearance` and
 * `_updatingFromLocalSlider` keep the glass slider handlers and theme-change callbacks from
 * feeding values back into each other. Slider edits update settings at once but are saved through
 * a 500 ms debounce that `FlushPendingSave` drains on unload or disposal, while the switches and
 * combos shown save immediately. The glass preview is throttled by a 24 ms timer, skipped when a
 * signature of its inputs is unchanged, and rendered on a worker thread; a generation counter
 * drops stale results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Win32;
using SydaFen.Views.Hub;

namespace SydaFen.Views;

public partial class SettingsPanel : System.Windows.Controls.UserControl, IDisposable
{
    /// <summary>
    /// One frozen ease object shared by every panel instance. A frozen Freezable can be reused by
    /// each section fade animation without being cloned.
    /// </summary>
    private static readonly System.Windows.Media.Animation.CubicEase SectionFadeEase = CreateSectionFadeEase();

    private static System.Windows.Media.Animation.CubicEase CreateSectionFadeEase()
    {
        var ease = new System.Windows.Media.Animation.CubicEase
        {
            EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut,
        };
        ease.Freeze();
        return ease;
    }

    /// <summary>
    /// Restarted by each slider edit. Settings are saved only when it fires or is flushed, so a
    /// long drag produces one save 500 ms after the last movement instead of one save per tick.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _saveDebounce;
    /// <summary>
    /// Trailing throttle for the glass preview. Each request restarts it, so a burst of slider or
    /// size changes renders once, 24 ms after the last request.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _glassPreviewDebounce;
    private readonly Action? _onRequestWidgets;
    /// <summary>
    /// Starts true so that any change handlers raised while `InitializeComponent` assigns control
    /// values skip writing to settings. The constructor clears it at the end.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set while `SyncAppearanceState` pushes settings into the glass controls, so their change
    /// handlers do not write those same values back through GlassTuning.
    /// </summary>
    private bool _syncingAppearance;
    /// <summary>
    /// Raised while a glass slider handler writes through GlassTuning. It stops other slider
    /// handlers from running nested, and `OnThemeChanged`'s dispatched callback also checks it.
    /// </summary>
    private bool _updatingFromLocalSlider;
    /// <summary>
    /// True only while a hotkey text box holds global hotkeys suspended. Every resume path clears
    /// it first, so `ResumeHotkeys` is called at most once per `SuspendHotkeys`.
    /// </summary>
    private bool _hotkeySuspendedByBox;
    /// <summary>
    /// `Loaded` and `Unloaded` can fire several times as the control is re-parented. This flag
    /// keeps each service event subscribed at most once.
    /// </summary>
    private bool _subscribed;
    private bool _disposed;
    /// <summary>
    /// Belongs to the city search currently in flight. Starting a new search cancels the previous
    /// one, so only the newest search can fill the results list.
    /// </summary>
    private System.Threading.CancellationTokenSource? _weatherSearchCts;
    /// <summary>
    /// Key of the visible section. Preview rendering checks it and runs only while it is
    /// "appearance".
    /// </summary>
    private string _activeSection = "appearance";
    /// <summary>
    /// Tick count in milliseconds of the last `LoadState`, used by `OnLoaded` to skip a reload that
    /// would repeat one just done.
    /// </summary>
    private long _lastLoadedTick;
    /// <summary>
    /// Incremented for each background preview render. A finished render is applied only if its
    /// number still matches, so a slow older render cannot overwrite a newer one.
    /// </summary>
    private int _previewRenderGen;
    /// <summary>
    /// Signature of the inputs to the last preview render. Null forces the next render to run even
    /// when the inputs are unchanged.
    /// </summary>
    private string? _lastPreviewSig;
    /// <summary>
    /// Backdrop key chosen by the preview backdrop buttons. It is compared case-insensitively
    /// against each button's Tag.
    /// </summary>
    private string _previewBackdrop = "wallpaper";

    internal string ActiveSection => _activeSection;

    /// <summary>
    /// Creates the panel with no callback, so `OnEditWidgets` falls back to the app's widget
    /// gallery.
    /// </summary>
    public SettingsPanel()
        : this(null, null)
    {
    }

    /// <summary>
    /// When `onRequestWidgets` is given, `OnEditWidgets` calls it instead of opening the app's
    /// widget gallery.
    /// </summary>
    internal SettingsPanel(Action? onRequestWidgets, Action? onRequestOpenGlassStudio)
    {
        _onRequestWidgets = onRequestWidgets;
        InitializeComponent();
        // A freshly built control has no window yet, so this call adds local fallback brushes and
        // a fallback switch style for any key the tree and application cannot resolve.
        EnsureDesktopSurfaceFallbacks();

        _saveDebounce = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500),
        };
        // The tick handler calls `FlushPendingSave`, which stops the timer, so each burst of edits
        // saves once.
        _saveDebounce.Tick += (_, _) => FlushPendingSave();

        _glassPreviewDebounce = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(24),
        };
        _glassPreviewDebounce.Tick += (_, _) =>
        {
            // Stopping inside the tick makes the repeating DispatcherTimer behave as a one-shot.
            _glassPreviewDebounce.Stop();
            RenderGlassStudioPreview();
        };
        // The card and dock sizes are part of the preview signature, so a layout change has to
        // re-render the glass bitmaps at the new size.
        if (PreviewWidgetCard != null)
            PreviewWidgetCard.SizeChanged += (_, _) => ScheduleGlassPreview();
        if (PreviewDockBar != null)
            PreviewDockBar.SizeChanged += (_, _) => ScheduleGlassPreview();

        // Construction is complete, so control changes made after this point are treated as user
        // edits.
        _loading = false;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A disposed panel stays inert even if it is loaded into the tree again.
        if (_disposed) return;
        EnsureDesktopSurfaceFallbacks();
        if (!_subscribed)
        {
            _subscribed = true;
            ThemeService.ThemeChanged += OnThemeChanged;
            AppearanceService.Changed += OnThemeChanged;
            WallpaperGlassService.Updated += OnWallpaperBackdropUpdated;
            if (App.CurrentApp != null)
                App.CurrentApp.Weather.Updated += OnWeatherUpdated;
        }

        // Reloads settings into the controls unless `LoadState` ran within the last 150 ms. For
        // example, a host that calls `LoadState` right before showing the panel does not trigger a
        // second full pass here.
        if (Environment.TickCount64 - _lastLoadedTick > 150)
            LoadState();

        // Posted to a later dispatcher turn, so the readability pass runs after the current load
        // has finished. It is skipped on workbench surfaces and while the workbench black-text
        // mode is on.
        if (!DesktopSurfacePalette.IsWorkbenchSurface(this))
            Dispatcher.BeginInvoke(() =>
            {
                if (!ThemeService.IsWorkbenchBlackText)
                {
                    GlassReadability.Apply(this);
                }
            });
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Removes the same four handlers `OnLoaded` added, so a detached panel stops reacting to
        // theme, appearance, wallpaper and weather events.
        if (_subscribed)
        {
            _subscribed = false;
            ThemeService.ThemeChanged -= OnThemeChanged;
            AppearanceService.Changed -= OnThemeChanged;
            WallpaperGlassService.Updated -= OnWallpaperBackdropUpdated;
            if (App.CurrentApp != null)
                App.CurrentApp.Weather.Updated -= OnWeatherUpdated;
        }

        // Cancels a pending city search so its results are not added to a panel that has left the
        // tree.
        _weatherSearchCts?.Cancel();
        // A hotkey box that still has focus when the panel unloads may never raise `LostFocus`, so
        // global hotkeys are resumed here instead.
        if (_hotkeySuspendedByBox)
        {
            _hotkeySuspendedByBox = false;
            App.CurrentApp?.ResumeHotkeys();
        }

        // Saves any slider edit still waiting in the 500 ms debounce, so closing the panel right
        // after a drag does not lose it.
        FlushPendingSave();
    }

    public void Dispose()
    {
        // Dispose is idempotent; later calls and later `Loaded` events do nothing.
        if (_disposed) return;
        _disposed = true;

        if (_subscribed)
        {
            _subscribed = false;
            ThemeService.ThemeChanged -= OnThemeChanged;
            AppearanceService.Changed -= OnThemeChanged;
            WallpaperGlassService.Updated -= OnWallpaperBackdropUpdated;
            if (App.CurrentApp != null)
                App.CurrentApp.Weather.Updated -= OnWeatherUpdated;
        }

        _weatherSearchCts?.Cancel();

        FlushPendingSave();
    }

    /// <summary>
    /// The running debounce timer is the only sign that an edit is unsaved. Example: a slider moved
    /// 200 ms before unload leaves the timer enabled, so everything is saved now. With the timer
    /// idle nothing happens. If there is no app, the timer is stopped and the edit is not saved.
    /// </summary>
    private void FlushPendingSave()
    {
        var had = _saveDebounce.IsEnabled;
        _saveDebounce.Stop();
        if (!had || App.CurrentApp == null) return;
        // Appearance state is copied into the settings object before `SaveSettings`, so the saved
        // file includes the latest glass values.
        AppearanceService.SyncToSettings();
        App.CurrentApp.SaveSettings();
        DesktopExperienceSettings.SaveAsync();
    }

    /// <summary>
    /// Lets the host refresh the selection visuals and glass controls after a theme change that
    /// this panel did not receive as an event.
    /// </summary>
    public void ApplyTheme()
    {
        if (_disposed) return;
        EnsureDesktopSurfaceFallbacks();
        UpdateThemeButtonSelection();
        SyncAppearanceState();
    }

    /// <summary>
    /// Outside a window, this adds local brushes for keys that nothing else provides. Inside a
    /// window it removes them again, so the window's or application's dictionaries take over.
    /// </summary>
    private void EnsureDesktopSurfaceFallbacks()
    {
        // `ResourceDictionary.Remove` ignores missing keys, so the removal is safe whether or not
        // fallbacks were added before.
        if (Window.GetWindow(this) != null)
        {
            foreach (var key in new[]
            {
                "Desktop.AccentSoft", "Desktop.Accent", "Desktop.Border", "Desktop.Card",
                "Desktop.Text", "Desktop.Muted", "Glass.Inset", "Glass.Hover",
            })
                Resources.Remove(key);
            return;
        }

        // `TryFindResource` searches up the element tree and then the application resources. A
        // local brush is added only when no brush is found for the key.
        if (TryFindResource("Desktop.AccentSoft") is not System.Windows.Media.Brush)
            Resources["Desktop.AccentSoft"] = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb(234, 243, 255));
        if (TryFindResource("Desktop.Accent") is not System.Windows.Media.Brush)
            Resources["Desktop.Accent"] = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb(46, 168, 246));
        if (TryFindResource("Desktop.Border") is not System.Windows.Media.Brush)
            Resources["Desktop.Border"] = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb(229, 231, 235));
        if (TryFindResource("Desktop.Card") is not System.Windows.Media.Brush)
            Resources["Desktop.Card"] = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb(248, 250, 252));
        if (TryFindResource("Desktop.Text") is not System.Windows.Media.Brush)
            Resources["Desktop.Text"] = System.Windows.Media.Brushes.Black;
        if (TryFindResource("Desktop.Muted") is not System.Windows.Media.Brush)
            Resources["Desktop.Muted"] = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb(75, 85, 99));
        if (TryFindResource("Glass.Inset") is not System.Windows.Media.Brush)
            Resources["Glass.Inset"] = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb(243, 244, 246));
        if (TryFindResource("Glass.Hover") is not System.Windows.Media.Brush)
            Resources["Glass.Hover"] = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb(229, 231, 235));
        // 壳避免引用 Menu.xaml；开关样式在 Menu 里，工作台复用时兜底空样式防 StaticResource 崩溃
        if (TryFindResource("MacSwitch") is not System.Windows.Style)
            Resources["MacSwitch"] = new System.Windows.Style(typeof(System.Windows.Controls.Primitives.ToggleButton));
    }

    /// <summary>
    /// With no running app, each access returns a fresh default AppSettings, so values written to
    /// it are discarded.
    /// </summary>
    private static AppSettings CurrentSettings =>
        App.CurrentApp?.Settings ?? new AppSettings();

    /// <summary>
    /// Maps a nav button's x:Name to a section key. Any unmatched button name selects "appearance".
    /// </summary>
    private void OnNavClick(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button btn) return;
        var key = btn.Name switch
        {
            "NavGeneral" => "general",
            "NavDock" => "dock",
            "NavSnip" => "snip",
            "NavAbout" => "about",
            _ => "appearance",
        };
        ActivateSection(key);
    }

    /// <summary>
    /// Shows exactly one pane, marks its nav button, scrolls to the top and fades the pane in. Any
    /// key other than the four named ones selects the appearance pane.
    /// </summary>
    internal void ActivateSection(string key)
    {
        var target = key switch
        {
            "general" => PaneGeneral,
            "dock" => PaneDock,
            "snip" => PaneSnip,
            "about" => PaneAbout,
            _ => PaneAppearance,
        };
        // Does nothing only when the key is already active and its pane is visible. A repeated
        // call for a pane that is not visible still re-applies all the visibility and tag
        // settings.
        if (string.Equals(_activeSection, key, StringComparison.Ordinal)
            && target != null && target.Visibility == Visibility.Visible)
            return;

        _activeSection = key;

        PaneAppearance.Visibility = key == "appearance" ? Visibility.Visible : Visibility.Collapsed;
        PaneGeneral.Visibility = key == "general" ? Visibility.Visible : Visibility.Collapsed;
        PaneDock.Visibility = key == "dock" ? Visibility.Visible : Visibility.Collapsed;
        PaneSnip.Visibility = key == "snip" ? Visibility.Visible : Visibility.Collapsed;
        PaneAbout.Visibility = key == "about" ? Visibility.Visible : Visibility.Collapsed;

        // Each nav button's Tag is "active" only for its own key and null otherwise.
        NavAppearance.Tag = key == "appearance" ? "active" : null;
        NavGeneral.Tag = key == "general" ? "active" : null;
        NavDock.Tag = key == "dock" ? "active" : null;
        NavSnip.Tag = key == "snip" ? "active" : null;
        NavAbout.Tag = key == "about" ? "active" : null;

        ContentScroller?.ScrollToTop();
        // Fades opacity from 0.88 to 1 over 100 ms. `FillBehavior.Stop` releases the animated
        // value when it ends, so the pane returns to its base opacity. The fade is skipped under
        // reduced motion.
        if (target != null && !ClearGlassService.ReducedMotion)
        {
            var fade = new System.Windows.Media.Animation.DoubleAnimation(0.88, 1, TimeSpan.FromMilliseconds(100))
            {
                EasingFunction = SectionFadeEase,
                FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop,
            };
            target.BeginAnimation(OpacityProperty, fade);
        }
        // The preview renders only while the appearance pane is visible, so entering that pane has
        // to request a render.
        if (key == "appearance")
            ScheduleGlassPreview();
    }

    /// <summary>
    /// Copies every stored setting into its control with `_loading` raised, so the resulting change
    /// events do not save or re-apply anything. The finally block clears the flag even if a control
    /// assignment throws.
    /// </summary>
    public void LoadState()
    {
        _lastLoadedTick = Environment.TickCount64;
        _loading = true;
        try
        {
            var s = CurrentSettings;

            AutoStartSwitch.IsChecked = s.AutoStartWithWindows;
            // The switch first shows the stored value. The real auto-start state is then read on a
            // worker thread and, if it differs, written to the switch later on the UI thread.
            if (App.CurrentApp != null)
            {
                _ = System.Threading.Tasks.Task.Run(() => AutoStartService.IsEnabled())
                    .ContinueWith(t =>
                    {
                        // A faulted or cancelled read, or a disposed panel, leaves the stored
                        // value on screen.
                        if (_disposed || !t.IsCompletedSuccessfully) return;
                        var actual = t.Result;
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
                        {
                            if (_disposed || AutoStartSwitch == null) return;
                            if (AutoStartSwitch.IsChecked == actual) return;
                            // The previous flag value is restored afterwards, so a `_loading`
                            // raised by an enclosing `LoadState` stays raised. While it is set,
                            // `OnAutoStartToggled` does not write the corrected value back.
                            var prev = _loading;
                            _loading = true;
                            try { AutoStartSwitch.IsChecked = actual; }
                            finally { _loading = prev; }
                        });
                    });
            }

            HideTaskbarSwitch.IsChecked = s.HideTaskbarOnStart;
            HideDesktopIconsSwitch.IsChecked = s.HideDesktopIcons;
            WeatherAutoLocateSwitch.IsChecked = s.WeatherAutoLocate;
            UpdateWeatherStatusText();

            DockIconScaleSlider.Value = s.DockIconScale;
            // The scale factor is shown as a percentage, for example 1.25 becomes "125%".
            DockIconScaleValue.Text = $"{s.DockIconScale * 100:0}%";

            ScaleSlider.Value = s.DockMaxScale;
            ScaleValue.Text = $"{s.DockMaxScale:0.0}×";

            LaunchpadIconSlider.Value = s.LaunchpadIconSize;
            LaunchpadIconValue.Text = $"{s.LaunchpadIconSize}px";

            FileZoneSwitch.IsChecked = s.ShowFileZone;
            FileZoneWidthSlider.Value = s.FileZoneWidth;
            FileZoneWidthValue.Text = $"{s.FileZoneWidth:0}px";
            OrganizeFilesSwitch.IsChecked = s.OrganizeDesktopFiles;

            SystemToolsSwitch.IsChecked = s.LaunchpadShowSystemTools;

            // "autohide" maps to index 1 and "off" to index 2. Every other normalized mode shows
            // index 0, the inverse of `OnTopBarModeChanged`.
            var topMode = DynamicIslandPolicy.NormalizeMode(s.TopBarMode);
            TopBarModeCombo.SelectedIndex = topMode switch
            {
                "autohide" => 1,
                "off" => 2,
                _ => 0,
            };
            TopIslandMediaSwitch.IsChecked = s.TopIslandShowMedia;
            TopIslandPomodoroSwitch.IsChecked = s.TopIslandShowPomodoro;

            SyncAppearanceState();
            SyncSnipSettings();
            UpdateThemeButtonSelection();
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Pushes the glass settings into the appearance controls with `_syncingAppearance` raised,
    /// then refreshes the preset, tint and accent selections and schedules a preview. Does nothing
    /// when the glass switch is not present.
    /// </summary>
    private void SyncAppearanceState()
    {
        if (GlobalGlassSwitch == null) return;
        _syncingAppearance = true;
        try
        {
            var s = CurrentSettings;
            GlobalGlassSwitch.IsChecked = s.LiquidGlassEnabled;

            if (GlassTransparencySlider != null)
            {
                // The slider shows transparency, the inverse of the stored opacity, which is
                // passed to `Finite` with range 0.05–0.95 and 0.18 as its last argument. Example:
                // opacity 0.18 gives (1 − 0.18) × 100 = 82%. The result is clamped to 5–95.
                var uiPercent = Math.Clamp(Math.Round(
                    (1 - GlassParameters.Finite(s.GlassSurfaceOpacity, 0.05, 0.95, 0.18)) * 100), 5, 95);
                GlassTransparencySlider.Value = uiPercent;
                if (GlassTransparencyValue != null)
                    GlassTransparencyValue.Text = $"{uiPercent:0}%";
            }

            if (WorkbenchTransparencySlider != null)
            {
                // Same inverse mapping as the glass slider, applied to the workbench surface
                // opacity.
                var wbPercent = Math.Clamp(Math.Round(
                    (1 - GlassParameters.Finite(s.WorkbenchSurfaceOpacity, 0.05, 0.95, 0.18)) * 100), 5, 95);
                WorkbenchTransparencySlider.Value = wbPercent;
                if (WorkbenchTransparencyValue != null)
                    WorkbenchTransparencyValue.Text = $"{wbPercent:0}%";
            }

            if (GlassRefractionSlider != null)
            {
                var v = GlassParameters.Finite(s.GlassRefractionPx, 0, 60, 30);
                GlassRefractionSlider.Value = v;
                if (GlassRefractionValue != null) GlassRefractionValue.Text = $"{v:0} px";
            }

            if (GlassEdgeWidthSlider != null)
            {
                var v = GlassParameters.Finite(s.GlassEdgeWidthPx, 4, 48, 24);
                GlassEdgeWidthSlider.Value = v;
                if (GlassEdgeWidthValue != null) GlassEdgeWidthValue.Text = $"{v:0} px";
            }

            if (GlassHighlightSlider != null)
            {
                // Shine is scaled so that 1.5 fills the slider. Example: shine 1.2 gives 1.2 / 1.5
                // × 100 = 80%, and any shine of 1.5 or more is capped at 100%.
                var highlightPercent = Math.Clamp(Math.Round(
                    GlassParameters.Finite(s.GlassSpecularShine, 0, 2, 1.2) / 1.5 * 100), 0, 100);
                GlassHighlightSlider.Value = highlightPercent;
                if (GlassHighlightValue != null)
                    GlassHighlightValue.Text = $"{highlightPercent:0}%";
            }

            if (GlassShadowSlider != null)
            {
                // Shadow strength 0–1 is shown as a whole percentage, for example 0.3 becomes 30.
                var v = Math.Round(GlassParameters.Finite(s.GlassShadowStrength, 0, 1, 0.3) * 100);
                GlassShadowSlider.Value = v;
                if (GlassShadowValue != null) GlassShadowValue.Text = $"{v:0}%";
            }

            UpdateStylePresetSelection(ResolveActiveStylePreset(s));
            UpdateGlassTintSelection(s.GlassTintHex);
            UpdateAccentSwatchSelection();
            // Calls `ScheduleGlassPreview` directly, because `QueueGlassPreview` would refuse
            // while `_syncingAppearance` is raised.
            ScheduleGlassPreview();
        }
        finally
        {
            _syncingAppearance = false;
        }
    }

    private void ScheduleGlassPreview()
    {
        // Restarting the timer makes the render trail the last request by 24 ms.
        if (_disposed) return;
        _glassPreviewDebounce.Stop();
        _glassPreviewDebounce.Start();
    }

    private void QueueGlassPreview()
    {
        // Only user edits queue a preview. Loads and syncs schedule their own render, or rely on
        // the one `SyncAppearanceState` schedules.
        if (_loading || _syncingAppearance) return;
        ScheduleGlassPreview();
    }

    private void OnResetGlassMaterialClick(object sender, RoutedEventArgs e)
    {
        // After the reset, resyncing redraws the sliders; their handlers skip saving because
        // `_syncingAppearance` is raised.
        if (_loading) return;
        GlassTuning.ResetToDefaults();
        SyncAppearanceState();
    }

    private void OnPreviewBackdropClick(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button btn && btn.Tag is string key)
        {
            // The backdrop key is part of the preview signature, so this render runs immediately
            // instead of waiting for the throttle.
            _previewBackdrop = key;
            UpdatePreviewBackdropButtons();
            RenderGlassStudioPreview();
        }
    }

    private void UpdatePreviewBackdropButtons()
    {
        foreach (var btn in new[] { PreviewBgWallpaper, PreviewBgAurora, PreviewBgSky, PreviewBgNight })
        {
            if (btn == null) continue;
            var selected = string.Equals(btn.Tag as string, _previewBackdrop, StringComparison.OrdinalIgnoreCase);
            // Every button gets the same RGB color; the selected one gets alpha 180 and the others
            // 96.
            btn.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(
                selected ? (byte)180 : (byte)96, 15, 23, 42));
        }
    }

    private void OnPreviewMagnifyChanged(object sender, RoutedEventArgs e)
    {
        // Magnify mode swaps the normal layer for the zoom card, then re-renders so the zoom brush
        // is produced.
        var magnify = PreviewMagnifyBtn?.IsChecked == true;
        if (PreviewNormalLayer != null)
            PreviewNormalLayer.Visibility = magnify ? Visibility.Collapsed : Visibility.Visible;
        if (PreviewZoomCard != null)
            PreviewZoomCard.Visibility = magnify ? Visibility.Visible : Visibility.Collapsed;
        RenderGlassStudioPreview();
    }

    private void OnGlassPresetClick(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        if (sender is not System.Windows.Controls.Button btn || btn.Tag is not string preset)
            return;

        SelectGlassPreset(preset);
    }

    /// <summary>
    /// Null, blank or unknown names normalize to "liquid". "custom" only records the preset name
    /// and saves, leaving every tuned value as it is. Any other preset applies its values through
    /// GlassTuning. Both paths then resync the controls.
    /// </summary>
    internal void SelectGlassPreset(string preset)
    {
        var normalized = preset?.Trim().ToLowerInvariant() switch
        {
            "frosted" => "frosted",
            "clear_white" => "clear_white",
            "lens_ice" => "lens_ice",
            "custom" => "custom",
            _ => "liquid",
        };

        if (normalized == "custom")
        {
            if (App.CurrentApp != null)
            {
                App.CurrentApp.Settings.GlassPreset = "custom";
                App.CurrentApp.SaveSettings();
            }
        }
        else
        {
            GlassTuning.ApplyStylePreset(normalized);
        }

        SyncAppearanceState();
    }

    /// <summary>
    /// A recognized stored preset wins. Otherwise the theme id decides: "clear_white" and
    /// "lens_ice" map to themselves and anything else, "frosted" included, maps to "liquid".
    /// Example: an empty preset with theme id "Lens_Ice" returns "lens_ice".
    /// </summary>
    private static string ResolveActiveStylePreset(AppSettings s)
    {
        var preset = (s.GlassPreset ?? string.Empty).Trim().ToLowerInvariant();
        if (preset == "custom")
            return "custom";
        if (preset == "liquid" || preset == "frosted"
            || preset == "clear_white" || preset == "lens_ice")
            return preset;

        var themeId = ThemeService.CurrentTheme?.Id?.ToLowerInvariant() ?? "liquid";
        return themeId is "clear_white" or "lens_ice"
            ? themeId
            : "liquid";
    }

    /// <summary>
    /// Styles the four preset buttons so that only the active one is highlighted. With no argument,
    /// the active preset is resolved from the current settings. "custom" matches no button and only
    /// shows the custom badge.
    /// </summary>
    private void UpdateStylePresetSelection(string? preset = null)
    {
        var active = string.IsNullOrWhiteSpace(preset)
            ? ResolveActiveStylePreset(CurrentSettings)
            : preset.Trim().ToLowerInvariant();

        if (GlassCustomBadge != null)
            GlassCustomBadge.Visibility = active == "custom"
                ? Visibility.Visible
                : Visibility.Collapsed;

        var accentBrush = new SolidColorBrush(ThemeService.Accent);
        // Each lookup falls back to a fixed brush when the key is missing, so styling still works
        // before any fallbacks are added.
        Brush selectedBg = TryFindResource("Desktop.AccentSoft") as Brush ?? Brushes.Transparent;
        Brush idleBg = TryFindResource("Glass.Inset") as Brush ?? Brushes.Transparent;
        Brush selectedFg = TryFindResource("Desktop.Text") as Brush ?? Brushes.Black;
        Brush idleFg = TryFindResource("Desktop.Muted") as Brush ?? Brushes.Gray;

        foreach (var pair in new[]
        {
            (btn: PresetLiquidBtn, key: "liquid"),
            (btn: PresetFrostedBtn, key: "frosted"),
            (btn: PresetClearWhiteBtn, key: "clear_white"),
            (btn: PresetLensIceBtn, key: "lens_ice"),
        })
        {
            if (pair.btn == null) continue;
            var isSelected = active == pair.key;
            pair.btn.Background = isSelected ? selectedBg : idleBg;
            pair.btn.Foreground = isSelected ? selectedFg : idleFg;
            pair.btn.FontWeight = isSelected ? FontWeights.SemiBold : FontWeights.Normal;
            pair.btn.BorderThickness = new Thickness(isSelected ? 2 : 1);
            if (isSelected)
                pair.btn.BorderBrush = accentBrush;
            else
                pair.btn.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Desktop.Border");
        }
    }

    private void OnAdvancedGlassToggleChanged(object sender, RoutedEventArgs e)
    {
        SetAdvancedGlassExpanded(AdvancedGlassToggle?.IsChecked == true);
    }

    /// <summary>
    /// Sets the toggle, the panel visibility and the chevron glyph together. The toggle is only
    /// assigned when it differs, so if its change handler calls back here, the second pass finds
    /// them equal and does not loop.
    /// </summary>
    internal void SetAdvancedGlassExpanded(bool expanded)
    {
        if (AdvancedGlassToggle != null && AdvancedGlassToggle.IsChecked != expanded)
            AdvancedGlassToggle.IsChecked = expanded;

        if (AdvancedGlassPanel != null)
            AdvancedGlassPanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;

        // The chevron lives inside the toggle's template, so it is looked up by name there. It is
        // not found until the template has been applied.
        if (AdvancedGlassToggle?.Template?.FindName("AdvancedGlassChevron", AdvancedGlassToggle) is System.Windows.Controls.TextBlock chevron)
            chevron.Text = expanded ? "\uE70E" : "\uE70D";
    }

    /// <summary>
    /// The value label is always updated, so it also follows values set by loads and syncs. Only
    /// user edits pass the guard and write through GlassTuning.
    /// </summary>
    private void OnGlassTransparencyChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (GlassTransparencyValue != null)
            GlassTransparencyValue.Text = $"{e.NewValue:0}%";

        if (_loading || _syncingAppearance || _updatingFromLocalSlider) return;
        _updatingFromLocalSlider = true;
        try
        {
            GlassTuning.SetOpacityPercent(e.NewValue);
            // Marks the "custom" state in the buttons and badge only; the stored preset name is
            // not changed here.
            UpdateStylePresetSelection("custom");
            QueueGlassPreview();
            RestartSaveTimer();
        }
        finally
        {
            _updatingFromLocalSlider = false;
        }
    }

    private void OnWorkbenchTransparencyChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (WorkbenchTransparencyValue != null)
            WorkbenchTransparencyValue.Text = $"{e.NewValue:0}%";

        if (_loading || _syncingAppearance || _updatingFromLocalSlider) return;
        _updatingFromLocalSlider = true;
        try
        {
            // No preview refresh is queued for this slider; it only writes the value, marks the
            // custom state and restarts the save.
            GlassTuning.SetWorkbenchOpacityPercent(e.NewValue);
            UpdateStylePresetSelection("custom");
            RestartSaveTimer();
        }
        finally
        {
            _updatingFromLocalSlider = false;
        }
    }

    private void OnGlassTintClick(object sender, RoutedEventArgs e)
    {
        // A swatch click hides the custom hex row, writes the tint, marks the custom state and
        // renders the preview at once, without the throttle.
        if (_loading) return;
        if (sender is not System.Windows.Controls.Button btn || btn.Tag is not string hex)
            return;

        if (CustomTintRow != null)
            CustomTintRow.Visibility = Visibility.Collapsed;

        GlassTuning.SetTintHex(hex);
        UpdateStylePresetSelection("custom");
        UpdateGlassTintSelection(hex);
        RenderGlassStudioPreview();
    }

    /// <summary>
    /// Shows or hides the custom hex input row; nothing is written until the apply click.
    /// </summary>
    private void OnCustomTintToggleClick(object sender, RoutedEventArgs e)
    {
        if (CustomTintRow == null) return;
        CustomTintRow.Visibility = CustomTintRow.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void OnApplyCustomTintClick(object sender, RoutedEventArgs e)
    {
        // A leading '#' is added when missing, so "abc" is tried as "#abc".
        var raw = CustomTintHexBox?.Text?.Trim() ?? string.Empty;
        if (!raw.StartsWith('#')) raw = "#" + raw;

        try
        {
            // `ColorConverter` only validates the text here. An unparsable value throws
            // FormatException, which is swallowed, so bad input changes nothing and shows no
            // message.
            _ = ColorConverter.ConvertFromString(raw);
            GlassTuning.SetTintHex(raw);
            UpdateStylePresetSelection("custom");
            UpdateGlassTintSelection(raw);
            RenderGlassStudioPreview();
        }
        catch (FormatException)
        {
        }
    }

    /// <summary>
    /// Puts an accent ring on the swatch whose Tag matches the hex case-insensitively and clears
    /// the ring on the others. A hex that matches no swatch, such as a custom one, leaves every
    /// ring cleared.
    /// </summary>
    private void UpdateGlassTintSelection(string? hex)
    {
        if (GlassTintSwatches == null) return;
        var selected = hex?.Trim() ?? string.Empty;
        Brush glassAccent = TryFindResource("Desktop.Accent") as Brush ?? Brushes.DeepSkyBlue;

        foreach (var btn in GlassTintSwatches.Children.OfType<System.Windows.Controls.Button>())
        {
            if (btn.Tag is not string presetHex) continue;
            var isSelected = string.Equals(presetHex, selected, StringComparison.OrdinalIgnoreCase);
            // Forces the template to be built, so the named ring can be found even on swatches
            // that have not been rendered yet.
            btn.ApplyTemplate();
            if (btn.Template?.FindName("ring", btn) is System.Windows.Controls.Border ring)
                ring.BorderBrush = isSelected ? glassAccent : Brushes.Transparent;
        }
    }

    private void OnGlassRefractionChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (GlassRefractionValue != null)
            GlassRefractionValue.Text = $"{e.NewValue:0} px";

        if (_loading || _syncingAppearance || _updatingFromLocalSlider) return;
        _updatingFromLocalSlider = true;
        try
        {
            GlassTuning.SetRefractionPx(e.NewValue);
            UpdateStylePresetSelection("custom");
            QueueGlassPreview();
            RestartSaveTimer();
        }
        finally
        {
            _updatingFromLocalSlider = false;
        }
    }

    private void OnGlassEdgeWidthChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (GlassEdgeWidthValue != null)
            GlassEdgeWidthValue.Text = $"{e.NewValue:0} px";

        if (_loading || _syncingAppearance || _updatingFromLocalSlider) return;
        _updatingFromLocalSlider = true;
        try
        {
            GlassTuning.SetEdgeWidthPx(e.NewValue);
            UpdateStylePresetSelection("custom");
            QueueGlassPreview();
            RestartSaveTimer();
        }
        finally
        {
            _updatingFromLocalSlider = false;
        }
    }

    private void OnGlassHighlightChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (GlassHighlightValue != null)
            GlassHighlightValue.Text = $"{e.NewValue:0}%";

        if (_loading || _syncingAppearance || _updatingFromLocalSlider) return;
        _updatingFromLocalSlider = true;
        try
        {
            GlassTuning.SetHighlightPercent(e.NewValue);
            UpdateStylePresetSelection("custom");
            QueueGlassPreview();
            RestartSaveTimer();
        }
        finally
        {
            _updatingFromLocalSlider = false;
        }
    }

    private void OnGlassShadowChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (GlassShadowValue != null)
            GlassShadowValue.Text = $"{e.NewValue:0}%";

        if (_loading || _syncingAppearance || _updatingFromLocalSlider) return;
        _updatingFromLocalSlider = true;
        try
        {
            // The slider works in percent, while GlassTuning takes a fraction, so 30 becomes 0.3.
            GlassTuning.SetShadow(e.NewValue / 100);
            UpdateStylePresetSelection("custom");
            QueueGlassPreview();
            RestartSaveTimer();
        }
        finally
        {
            _updatingFromLocalSlider = false;
        }
    }

    /// <summary>
    /// Renders the widget card, dock bar and optional zoom corner as glass over the chosen
    /// backdrop. It returns early in high-contrast mode, outside the appearance section, while the
    /// panel is hidden, or when nothing relevant has changed since the last render.
    /// </summary>
    private void RenderGlassStudioPreview()
    {
        if (_disposed || GlassPreviewStage == null || SystemParameters.HighContrast
            || _activeSection != "appearance"
            || PaneAppearance?.Visibility != Visibility.Visible
            || !IsVisible)
            return;

        var s = CurrentSettings;
        var parameters = GlassParameters.Read(s);
        var dark = ThemeService.IsDark;
        var lensIce = ThemeService.IsLensIce;
        var magnify = PreviewMagnifyBtn?.IsChecked == true;

        var cardW = PreviewWidgetCard != null ? (int)Math.Round(PreviewWidgetCard.ActualWidth) : 0;
        var cardH = PreviewWidgetCard != null ? (int)Math.Round(PreviewWidgetCard.ActualHeight) : 0;
        var dockW = PreviewDockBar != null ? (int)Math.Round(PreviewDockBar.ActualWidth) : 0;
        var dockH = PreviewDockBar != null ? (int)Math.Round(PreviewDockBar.ActualHeight) : 0;
        // Every input that affects the output goes into the signature. Fixed-decimal formatting
        // means changes below the shown precision, such as an opacity change under 0.0005, do not
        // trigger a re-render.
        var sig = $"{_previewBackdrop}|{dark}|{lensIce}|{magnify}|{cardW}x{cardH}|{dockW}x{dockH}|"
                  + $"{parameters.Blur:F1}|{parameters.Opacity:F3}|{parameters.Refraction:F2}|"
                  + $"{parameters.Shine:F2}|{parameters.Depth:F2}|{parameters.EdgeWidthPx:F1}|"
                  + $"{parameters.RefractionPx:F1}|{parameters.Dispersion:F2}|{parameters.Shadow:F2}|{parameters.TintHex}";
        if (string.Equals(_lastPreviewSig, sig, StringComparison.Ordinal)) return;
        _lastPreviewSig = sig;

        // 预览舞台内底采样
        GlassPreviewStage.Background = GlassPreviewSample.GetBackdrop(_previewBackdrop, 0);
        // The backdrop object is taken on the UI thread and then handed to the worker.
        var backdrop = GlassPreviewSample.GetBackdropObject(_previewBackdrop);
        // The spec is built for a fixed 220×82 size, and the same spec is passed to every panel
        // render below.
        var fullSpec = AtriumFullGlassSpec.FromParameters(
            parameters,
            new System.Windows.Size(220, 82),
            dark,
            lensIce);
        // Example: shadow 0.3 gives opacity 0.216 and blur 15.4, and shadow 1 gives opacity 0.72
        // and blur 28. The 0.75 clamp only matters for shadow values above about 1.04.
        var previewShadowOpacity = Math.Clamp(parameters.Shadow * 0.72, 0, 0.75);
        var previewShadowBlur = 10 + parameters.Shadow * 18;
        if (PreviewWidgetShadow != null)
        {
            PreviewWidgetShadow.Opacity = previewShadowOpacity;
            PreviewWidgetShadow.BlurRadius = previewShadowBlur;
        }
        if (PreviewDockShadow != null)
        {
            PreviewDockShadow.Opacity = previewShadowOpacity;
            PreviewDockShadow.BlurRadius = previewShadowBlur;
        }

        // A surface narrower or shorter than 8 px, such as one with zero size before layout, is
        // not rendered.
        var needWidget = PreviewWidgetCard != null
            && PreviewWidgetCard.ActualWidth >= 8 && PreviewWidgetCard.ActualHeight >= 8;
        var widgetSize = needWidget
            ? new System.Windows.Size(PreviewWidgetCard!.ActualWidth, PreviewWidgetCard.ActualHeight)
            : System.Windows.Size.Empty;
        var widgetRadius = needWidget ? PreviewWidgetCard!.CornerRadius.TopLeft : 0;
        var needDock = PreviewDockBar != null
            && PreviewDockBar.ActualWidth >= 8 && PreviewDockBar.ActualHeight >= 8;
        var dockSize = needDock
            ? new System.Windows.Size(PreviewDockBar!.ActualWidth, PreviewDockBar.ActualHeight)
            : System.Windows.Size.Empty;
        var dockRadius = needDock ? PreviewDockBar!.CornerRadius.TopLeft : 0;
        // The magnified corner needs the dock render and magnify mode, because it samples the
        // dock's region.
        var needZoom = needDock && magnify && PreviewZoomCard != null;
        // With neither surface renderable, the method stops here; the signature stays recorded, so
        // the same inputs are not retried until one of them changes.
        if (!needWidget && !needDock) return;

        // The generation is captured before the work starts, so the UI callback can tell whether a
        // newer render has begun since.
        var gen = ++_previewRenderGen;
        System.Threading.Tasks.Task.Run(() =>
        {
            var backdrop2 = backdrop;
            System.Windows.Media.Imaging.BitmapSource? widgetBmp = needWidget
                ? AtriumGlassRenderer.RenderFullGlassPanel(
                    backdrop2,
                    new System.Windows.Rect(0.05, 0.20, 0.36, 0.60),
                    widgetSize, widgetRadius, fullSpec, out _)
                : null;
            // One bounds rectangle is shared by the dock render and its magnified corner, so both
            // sample the same region of the backdrop.
            var dockBounds = new System.Windows.Rect(0.42, 0.54, 0.53, 0.34);
            System.Windows.Media.Imaging.BitmapSource? dockBmp = needDock
                ? AtriumGlassRenderer.RenderFullGlassPanel(
                    backdrop2, dockBounds,
                    dockSize, dockRadius, fullSpec, out _)
                : null;
            System.Windows.Media.ImageBrush? zoomBrush = needZoom
                ? GlassPreviewSample.RenderMagnifiedCorner(
                    backdrop2, dockBounds,
                    dockSize, dockRadius, fullSpec)
                : null;
            // Skips posting when the panel is disposed or the dispatcher is shutting down, since
            // the callback could not run usefully.
            if (_disposed || Dispatcher.HasShutdownStarted) return;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
            {
                // Drops the result if another render started meanwhile, or if the panel was
                // disposed, hidden or moved to another section while the work ran.
                if (gen != _previewRenderGen || _disposed || !IsVisible || _activeSection != "appearance") return;
                if (widgetBmp != null && PreviewWidgetCard != null)
                {
                    var wBrush = new ImageBrush(widgetBmp) { Stretch = Stretch.Fill };
                    // The brush is frozen before being assigned as the card background.
                    wBrush.Freeze();
                    PreviewWidgetCard.Background = wBrush;
                    PreviewWidgetCard.BorderThickness = new Thickness(0);
                }

                if (dockBmp != null && PreviewDockBar != null)
                {
                    var dBrush = new ImageBrush(dockBmp) { Stretch = Stretch.Fill };
                    dBrush.Freeze();
                    PreviewDockBar.Background = dBrush;
                    PreviewDockBar.BorderThickness = new Thickness(0);
                }

                if (zoomBrush != null && PreviewZoomCard != null)
                {
                    PreviewZoomCard.Background = zoomBrush;
                }
            });
        });
    }

    private void OnGlobalGlassChanged(object sender, RoutedEventArgs e)
    {
        // Also ignored while the controls are being synced, so `SyncAppearanceState` setting the
        // switch does not refresh surfaces or save.
        if (_loading || _syncingAppearance || App.CurrentApp == null) return;
        App.CurrentApp.Settings.LiquidGlassEnabled = GlobalGlassSwitch.IsChecked == true;
        ClearGlassService.Refresh();
        App.CurrentApp.RefreshGlassSurfaces();
        App.CurrentApp.SaveSettings();
    }

    private void OnAutoStartToggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.CurrentApp == null) return;
        var enabled = AutoStartSwitch.IsChecked == true;
        App.CurrentApp.Settings.AutoStartWithWindows = enabled;
        // Writes the setting and the system auto-start state together, then saves.
        AutoStartService.SetEnabled(enabled);
        App.CurrentApp.SaveSettings();
    }

    private void OnHideTaskbarToggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.CurrentApp == null) return;
        App.CurrentApp.Settings.HideTaskbarOnStart = HideTaskbarSwitch.IsChecked == true;
        App.CurrentApp.SaveSettings();
    }

    private void OnHideDesktopIconsToggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.CurrentApp == null) return;
        var on = HideDesktopIconsSwitch.IsChecked == true;
        App.CurrentApp.Settings.HideDesktopIcons = on;
        App.CurrentApp.SaveSettings();
        // The desktop-icon change is applied after the setting is saved.
        DesktopIconsService.Apply(on);
    }

    /// <summary>
    /// Fills the screenshot section from settings. Unknown or null formats show PNG, quality is
    /// shown clamped to 10–100, and the quality slider is enabled only when the stored format is
    /// "jpg", compared case-insensitively.
    /// </summary>
    private void SyncSnipSettings()
    {
        var s = CurrentSettings;
        SnipHotkeyBox.Text = HotkeyService.Format(s.SnipHotkeyModifiers, s.SnipHotkeyKey);
        PinHotkeyBox.Text = HotkeyService.Format(s.PinHotkeyModifiers, s.PinHotkeyKey);
        SnipDirBox.Text = s.SnipSaveDirectory;
        SnipFormatCombo.SelectedIndex = (s.SnipImageFormat ?? "png").Trim().ToLowerInvariant() switch
        {
            "jpg" => 1,
            "bmp" => 2,
            _ => 0,
        };
        SnipQualitySlider.Value = Math.Clamp(s.SnipJpegQuality, 10, 100);
        SnipQualitySlider.IsEnabled = string.Equals(s.SnipImageFormat, "jpg", StringComparison.OrdinalIgnoreCase);
        SnipQualityValue.Text = $"JPG 质量 {Math.Clamp(s.SnipJpegQuality, 10, 100)}（仅 JPG 生效）";
        HotkeyConflictText.Text = App.CurrentApp?.HotkeyStatus ?? string.Empty;
        if (StageManagerQuickSwitch != null)
            StageManagerQuickSwitch.IsChecked = s.StageManagerEnabled;
    }

    private void OnStageManagerQuickToggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.CurrentApp == null) return;
        App.CurrentApp.Settings.StageManagerEnabled = StageManagerQuickSwitch.IsChecked == true;
        App.CurrentApp.SaveSettings();
        // Saves the setting first and then tells the app to apply it.
        App.CurrentApp.ApplyStageManagerSettings();
    }

    private void OnOpenStageManagerSettings(object sender, RoutedEventArgs e)
    {
        App.CurrentApp?.OpenWorkbenchTab("stagemanager");
    }

    /// <summary>
    /// Suspends the app's global hotkeys while a hotkey box has focus, at most once per focus.
    /// Selecting all the text lets a new combination visibly replace the old one.
    /// </summary>
    private void OnHotkeyBoxFocus(object sender, RoutedEventArgs e)
    {
        if (!_hotkeySuspendedByBox)
        {
            _hotkeySuspendedByBox = true;
            App.CurrentApp?.SuspendHotkeys();
        }

        if (sender is System.Windows.Controls.TextBox tb)
            tb.SelectAll();
    }

    private void OnHotkeyBoxLostFocus(object sender, RoutedEventArgs e)
    {
        if (_hotkeySuspendedByBox)
        {
            _hotkeySuspendedByBox = false;
            App.CurrentApp?.ResumeHotkeys();
        }
    }

    private void OnHotkeyPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Every key press is marked handled, so no typed text reaches the box; the box shows only
        // the formatted combination.
        e.Handled = true;
        if (sender is not System.Windows.Controls.TextBox tb || App.CurrentApp == null) return;

        // System modifier keys are reported on Key; Alt combos use SystemKey (Key == Key.System).
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        // A press of a modifier key alone is ignored; recording waits for a non-modifier key with
        // the modifiers held.
        if (key is System.Windows.Input.Key.LeftCtrl or System.Windows.Input.Key.RightCtrl
            or System.Windows.Input.Key.LeftAlt or System.Windows.Input.Key.RightAlt
            or System.Windows.Input.Key.LeftShift or System.Windows.Input.Key.RightShift
            or System.Windows.Input.Key.LWin or System.Windows.Input.Key.RWin)
            return;

        // Each held modifier sets its own bit: Ctrl 0x2, Alt 0x1, Shift 0x4, Win 0x8. Example:
        // Ctrl+Shift gives 0x6.
        uint modNative = 0;
        var modifiers = System.Windows.Input.Keyboard.Modifiers;
        if (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control)) modNative |= 0x0002;
        if (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt)) modNative |= 0x0001;
        if (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift)) modNative |= 0x0004;
        if (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Windows)) modNative |= 0x0008;

        // The WPF key is converted to its Win32 virtual-key code, which is the form stored in
        // settings.
        var vk = (uint)System.Windows.Input.KeyInterop.VirtualKeyFromKey(key);
        var s = App.CurrentApp.Settings;
        // Any box other than the snip box is treated as the pin box.
        if (ReferenceEquals(tb, SnipHotkeyBox))
        {
            s.SnipHotkeyModifiers = modNative;
            s.SnipHotkeyKey = vk;
        }
        else
        {
            s.PinHotkeyModifiers = modNative;
            s.PinHotkeyKey = vk;
        }

        tb.Text = HotkeyService.Format(modNative, vk);
        App.CurrentApp.SaveSettings();

        // ReleaseFocus while HotkeysSuspended would skip ReloadHotkeys; release suspension first.
        if (_hotkeySuspendedByBox)
        {
            _hotkeySuspendedByBox = false;
            App.CurrentApp.ResumeHotkeys();
        }

        // Registers the new combination, then shows the status the app reports, which may describe
        // a conflict.
        App.CurrentApp.ReloadHotkeys();
        HotkeyConflictText.Text = App.CurrentApp.HotkeyStatus;
    }

    private void OnClearSnipHotkey(object sender, RoutedEventArgs e)
    {
        if (App.CurrentApp == null) return;
        var s = App.CurrentApp.Settings;
        // A cleared hotkey is stored as modifiers 0 and key 0 and displayed through the same
        // formatter.
        s.SnipHotkeyModifiers = 0;
        s.SnipHotkeyKey = 0;
        SnipHotkeyBox.Text = HotkeyService.Format(0, 0);
        App.CurrentApp.SaveSettings();
        App.CurrentApp.ReloadHotkeys();
        HotkeyConflictText.Text = App.CurrentApp.HotkeyStatus;
    }

    private void OnClearPinHotkey(object sender, RoutedEventArgs e)
    {
        if (App.CurrentApp == null) return;
        var s = App.CurrentApp.Settings;
        s.PinHotkeyModifiers = 0;
        s.PinHotkeyKey = 0;
        PinHotkeyBox.Text = HotkeyService.Format(0, 0);
        App.CurrentApp.SaveSettings();
        App.CurrentApp.ReloadHotkeys();
        HotkeyConflictText.Text = App.CurrentApp.HotkeyStatus;
    }

    private void OnBrowseSnipDir(object sender, RoutedEventArgs e)
    {
        // Both guards stay held until the method returns, covering the whole time the modal folder
        // dialog is open. The hub guard is null when the panel is not hosted in UtilityHubWindow.
        using var snipGuard = Services.Snip.SnipDismissalGuard.Enter();
        using var _ = (Window.GetWindow(this) as UtilityHubWindow)?.SuppressAutoHide();
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "选择截图保存目录",
        };
        // A cancelled dialog or an empty folder name leaves both the box and the setting
        // unchanged.
        if (dlg.ShowDialog(Window.GetWindow(this)) == true
            && !string.IsNullOrWhiteSpace(dlg.FolderName))
        {
            SnipDirBox.Text = dlg.FolderName;
            if (App.CurrentApp != null)
            {
                App.CurrentApp.Settings.SnipSaveDirectory = dlg.FolderName;
                App.CurrentApp.SaveSettings();
            }
        }
    }

    private void OnSnipDirEnter(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter commits the typed path and drops keyboard focus; the key is handled so it goes no
        // further.
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            SaveSnipDir();
            System.Windows.Input.Keyboard.ClearFocus();
            e.Handled = true;
        }
    }

    private void OnSnipDirLostFocus(object sender, RoutedEventArgs e)
    {
        SaveSnipDir();
    }

    private void SaveSnipDir()
    {
        // The trimmed text is stored as typed, including an empty string, with no check that the
        // directory exists.
        if (_loading || App.CurrentApp == null) return;
        App.CurrentApp.Settings.SnipSaveDirectory = SnipDirBox.Text.Trim();
        App.CurrentApp.SaveSettings();
    }

    private void OnSnipFormatChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading || App.CurrentApp == null) return;
        var s = App.CurrentApp.Settings;
        // Index 1 maps to "jpg", index 2 to "bmp" and any other index to "png", the inverse of the
        // mapping in `SyncSnipSettings`.
        s.SnipImageFormat = SnipFormatCombo.SelectedIndex switch
        {
            1 => "jpg",
            2 => "bmp",
            _ => "png",
        };
        SnipQualitySlider.IsEnabled = s.SnipImageFormat == "jpg";
        App.CurrentApp.SaveSettings();
    }

    private void OnSnipQualityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        // The label is updated before the app check, so it tracks the slider even when there is no
        // app. The save goes through the debounce.
        var quality = (int)Math.Round(e.NewValue);
        SnipQualityValue.Text = $"JPG 质量 {quality}（仅 JPG 生效）";
        if (App.CurrentApp == null) return;
        App.CurrentApp.Settings.SnipJpegQuality = quality;
        RestartSaveTimer();
    }

    private void OnDockIconScaleChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        // Rounded to two decimals before storing. Example: 0.876 becomes 0.88 and is shown as
        // "88%".
        var raw = Math.Round(e.NewValue, 2);
        DockIconScaleValue.Text = $"{raw * 100:0}%";
        if (App.CurrentApp == null) return;
        App.CurrentApp.Settings.DockIconScale = raw;
        App.CurrentApp.Dock?.SetIconScale(raw);
        RestartSaveTimer();
    }

    private void OnScaleChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        // Rounded to one decimal. Example: 1.76 becomes 1.8 and is shown as "1.8×". It is applied
        // to the dock live and saved after the debounce.
        var raw = Math.Round(e.NewValue, 1);
        ScaleValue.Text = $"{raw:0.0}×";
        if (App.CurrentApp == null) return;
        App.CurrentApp.Settings.DockMaxScale = raw;
        App.CurrentApp.Dock?.SetMaxScale(raw);
        RestartSaveTimer();
    }

    private void OnLaunchpadIconChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        // Rounded to whole pixels before being stored and applied.
        var size = (int)Math.Round(e.NewValue);
        LaunchpadIconValue.Text = $"{size}px";
        if (App.CurrentApp == null) return;
        App.CurrentApp.Settings.LaunchpadIconSize = size;
        App.CurrentApp.ApplyLaunchpadIconSize();
        RestartSaveTimer();
    }

    private void OnTopBarModeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading || App.CurrentApp == null) return;
        // Index 1 maps to "autohide", index 2 to "off" and any other index to "island".
        var mode = TopBarModeCombo.SelectedIndex switch
        {
            1 => "autohide",
            2 => "off",
            _ => "island",
        };
        App.CurrentApp.Settings.TopBarMode = mode;
        App.CurrentApp.SaveSettings();
        App.CurrentApp.ApplyTopBarMode();
    }

    private void OnTopIslandFeatureToggled(object sender, RoutedEventArgs e)
    {
        // Both island switches share this handler and both are re-read on every toggle, so one
        // click saves the current state of both.
        if (_loading || App.CurrentApp == null) return;
        var s = App.CurrentApp.Settings;
        s.TopIslandShowMedia = TopIslandMediaSwitch.IsChecked == true;
        s.TopIslandShowPomodoro = TopIslandPomodoroSwitch.IsChecked == true;
        App.CurrentApp.SaveSettings();
        App.CurrentApp.ApplyTopBarMode();
    }

    private void OnEditWidgets(object sender, RoutedEventArgs e)
    {
        // A host-supplied callback replaces the app's widget gallery.
        if (_onRequestWidgets != null)
        {
            _onRequestWidgets();
            return;
        }
        App.CurrentApp?.ShowWidgetGallery();
    }

    private void OnFileZoneToggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.CurrentApp == null) return;
        App.CurrentApp.Settings.ShowFileZone = FileZoneSwitch.IsChecked == true;
        App.CurrentApp.SaveSettings();
        App.CurrentApp.ApplyFileZoneVisibility();
    }

    private void OnFileZoneWidthChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        // Rounded to whole pixels. The layout is applied live and saved after the debounce.
        var width = Math.Round(e.NewValue);
        FileZoneWidthValue.Text = $"{width:0}px";
        if (App.CurrentApp == null) return;
        App.CurrentApp.Settings.FileZoneWidth = width;
        App.CurrentApp.ApplyFileZoneLayout();
        RestartSaveTimer();
    }

    private void OnOrganizeToggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.CurrentApp == null) return;
        App.CurrentApp.Settings.OrganizeDesktopFiles = OrganizeFilesSwitch.IsChecked == true;
        App.CurrentApp.SaveSettings();
        // Files are organized only when the switch is turned on; turning it off only records the
        // setting.
        if (OrganizeFilesSwitch.IsChecked == true)
            DesktopFileService.Organize();
    }

    private void OnSystemToolsToggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.CurrentApp == null) return;
        App.CurrentApp.Settings.LaunchpadShowSystemTools = SystemToolsSwitch.IsChecked == true;
        App.CurrentApp.SaveSettings();
    }

    /// <summary>
    /// These events may be raised away from the UI thread, so the resync is posted to the
    /// dispatcher. Syncing raises `_syncingAppearance`, so slider values rewritten by the sync are
    /// not written back.
    /// </summary>
    private void OnThemeChanged()
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_disposed || _updatingFromLocalSlider) return;
            UpdateThemeButtonSelection();
            SyncAppearanceState();
        });
    }

    /// <summary>
    /// The wallpaper content is not in the preview signature, so the signature is cleared to force
    /// a re-render. Other backdrops are unaffected by wallpaper updates and are skipped.
    /// </summary>
    private void OnWallpaperBackdropUpdated()
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_disposed || !string.Equals(_previewBackdrop, "wallpaper", StringComparison.OrdinalIgnoreCase))
                return;
            _lastPreviewSig = null;
            RenderGlassStudioPreview();
        });
    }

    private void OnSettingsAccentColorClick(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button btn) return;
        if (btn.Tag is not string hex) return;

        // Only the selection visuals are refreshed here; the new accent reaches the rest of the
        // panel through the theme events.
        ThemeService.SetAccentColor(hex);
        UpdateThemeButtonSelection();
    }

    private void UpdateThemeButtonSelection()
    {
        UpdateStylePresetSelection();
        UpdateAccentSwatchSelection();
    }

    private void UpdateAccentSwatchSelection()
    {
        if (SettingsAccentSwatches == null) return;
        // When there is no running app, the fixed fallback color marks which swatch is selected.
        var current = (Application.Current as App)?.Settings.ThemeAccentColor ?? "#0EA5E9";
        foreach (var btn in SettingsAccentSwatches.Children.OfType<System.Windows.Controls.Button>())
        {
            var isSelected = string.Equals(btn.Tag as string, current, StringComparison.OrdinalIgnoreCase);
            btn.ApplyTemplate();
            if (btn.Template?.FindName("ring", btn) is System.Windows.Controls.Border ring)
                ring.BorderBrush = isSelected
                    ? new SolidColorBrush(ThemeService.Accent)
                    : Brushes.Transparent;
        }
    }

    /// <summary>
    /// Restarting instead of only starting pushes the save back to 500 ms after the latest edit.
    /// </summary>
    private void RestartSaveTimer()
    {
        _saveDebounce.Stop();
        _saveDebounce.Start();
    }

    private void OnContactDeveloperLink(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // The link is handled here, so no navigation happens. Auto-hide is suppressed while the
        // message box is open, and clipboard failures are ignored so the message still appears.
        e.Handled = true;
        using var _ = (Window.GetWindow(this) as UtilityHubWindow)?.SuppressAutoHide(1000);
        try { System.Windows.Clipboard.SetText("developer@mail.example"); }
        catch { }
        MessageBox.Show("已复制开发者邮箱：developer@mail.example", "联系开发者",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OnViewTermsPrivacyLink(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        e.Handled = true;
        using var _ = (Window.GetWindow(this) as UtilityHubWindow)?.SuppressAutoHide(1000);
        // Looks for the text file next to the executable and then two directories up. The first
        // existing path is opened with the shell's default handler; if neither exists, a message
        // is shown instead.
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var candidates = new[]
        {
            System.IO.Path.Combine(baseDir, "PRIVACY-AND-TERMS.txt"),
            System.IO.Path.Combine(baseDir, "..", "..", "PRIVACY-AND-TERMS.txt"),
        };
        var path = candidates.FirstOrDefault(System.IO.File.Exists);
        if (path != null)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.IO.Path.GetFullPath(path))
            {
                UseShellExecute = true,
            });
            return;
        }

        MessageBox.Show("用户服务协议与隐私政策文件可在应用安装目录或官方渠道查看 PRIVACY-AND-TERMS.txt。",
            "用户协议与隐私政策", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OnWeatherUpdated()
    {
        if (_disposed) return;
        // Weather updates may arrive away from the UI thread, so the text refresh is posted to the
        // dispatcher.
        Dispatcher.BeginInvoke(UpdateWeatherStatusText);
    }

    private void UpdateWeatherStatusText()
    {
        if (WeatherCurrentCityText == null) return;
        var s = CurrentSettings;
        // The city from the latest weather report is preferred over the configured one. When both
        // are blank, the text shows the not-located form.
        var reportCity = App.CurrentApp?.Weather.Current?.City ?? string.Empty;
        var city = !string.IsNullOrWhiteSpace(reportCity) ? reportCity : s.WeatherCity;
        var mode = s.WeatherAutoLocate ? "自动定位" : "手动设置";
        if (string.IsNullOrWhiteSpace(city))
        {
            WeatherCurrentCityText.Text = "当前城市：未定位（" + mode + "）";
            return;
        }
        WeatherCurrentCityText.Text = $"当前城市：{city}（{mode}）";
    }

    private void OnWeatherAutoLocateToggled(object sender, RoutedEventArgs e)
    {
        // Turning auto-locate on saves and forces a weather refresh. Turning it off only saves and
        // updates the text.
        if (_loading || App.CurrentApp == null) return;
        var enabled = WeatherAutoLocateSwitch.IsChecked == true;
        App.CurrentApp.Settings.WeatherAutoLocate = enabled;
        App.CurrentApp.SaveSettings();
        UpdateWeatherStatusText();
        if (enabled)
        {
            SetWeatherSearchStatus("正在自动定位当前位置…");
            App.CurrentApp.Weather.RefreshAsync(force: true);
        }
    }

    private void OnWeatherRefreshClick(object sender, RoutedEventArgs e)
    {
        if (App.CurrentApp == null) return;
        // The status message depends on whether auto-locate is on; either way a forced refresh is
        // requested.
        SetWeatherSearchStatus(App.CurrentApp.Settings.WeatherAutoLocate ? "正在重新定位并刷新天气…" : "正在刷新天气…");
        App.CurrentApp.Weather.RefreshAsync(force: true);
    }

    private void OnWeatherCitySearchTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The placeholder is visible only while the box is empty; whitespace counts as text.
        if (WeatherCitySearchPlaceholder != null)
            WeatherCitySearchPlaceholder.Visibility = string.IsNullOrEmpty(WeatherCitySearchBox.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    private void OnWeatherCitySearchKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            e.Handled = true;
            _ = RunWeatherCitySearchAsync();
        }
    }

    private void OnWeatherCitySearchClick(object sender, RoutedEventArgs e)
    {
        _ = RunWeatherCitySearchAsync();
    }

    private void SetWeatherSearchStatus(string? message)
    {
        if (WeatherSearchStatus == null) return;
        if (string.IsNullOrWhiteSpace(message))
        {
            WeatherSearchStatus.Visibility = Visibility.Collapsed;
            WeatherSearchStatus.Text = string.Empty;
            return;
        }
        WeatherSearchStatus.Text = message;
        WeatherSearchStatus.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Searches for cities and lists each match as a button. An empty query only shows a prompt. A
    /// newer search cancels this one, cancellation is silent, other failures are logged and shown
    /// as a message, and the search button is re-enabled in finally.
    /// </summary>
    private async System.Threading.Tasks.Task RunWeatherCitySearchAsync()
    {
        if (App.CurrentApp == null || WeatherCitySearchBox == null) return;
        var query = WeatherCitySearchBox.Text.Trim();
        if (query.Length == 0)
        {
            SetWeatherSearchStatus("请输入要搜索的城市或区县名称。");
            WeatherSearchResultsBorder.Visibility = Visibility.Collapsed;
            return;
        }

        // The previous source is cancelled and disposed before a new one is created, so at most
        // one search holds a live token.
        _weatherSearchCts?.Cancel();
        _weatherSearchCts?.Dispose();
        _weatherSearchCts = new System.Threading.CancellationTokenSource();
        var ct = _weatherSearchCts.Token;
        WeatherCitySearchBtn.IsEnabled = false;
        SetWeatherSearchStatus("正在搜索“" + query + "”…");
        WeatherSearchResultsPanel.Children.Clear();
        WeatherSearchResultsBorder.Visibility = Visibility.Collapsed;

        try
        {
            var results = await App.CurrentApp.Weather.SearchCitiesAsync(query, ct);
            // After the await, a cancelled search or a disposed panel leaves the results list
            // alone.
            if (ct.IsCancellationRequested || _disposed) return;
            if (results.Count == 0)
            {
                SetWeatherSearchStatus("未找到与“" + query + "”匹配的城市或区县，请尝试输入完整地名。");
                return;
            }

            SetWeatherSearchStatus($"找到 {results.Count} 个匹配结果，点击即可应用：");
            foreach (var candidate in results)
                WeatherSearchResultsPanel.Children.Add(BuildWeatherCandidateButton(candidate));
            WeatherSearchResultsBorder.Visibility = Visibility.Visible;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            App.Log("天气城市搜索异常: " + ex.Message);
            SetWeatherSearchStatus("搜索失败，请检查网络连接后重试。");
        }
        finally
        {
            if (!_disposed)
                WeatherCitySearchBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds one result row: the name, followed by the region when it is not blank. Resource
    /// references make the text colors follow later theme changes. `FindResource` throws if the nav
    /// button style cannot be found.
    /// </summary>
    private System.Windows.Controls.Button BuildWeatherCandidateButton(WeatherLocationCandidate candidate)
    {
        var panel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var nameBlock = new System.Windows.Controls.TextBlock
        {
            Text = candidate.DisplayName,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        nameBlock.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Desktop.Text");
        panel.Children.Add(nameBlock);
        if (!string.IsNullOrWhiteSpace(candidate.Region))
        {
            var regionBlock = new System.Windows.Controls.TextBlock
            {
                Text = "  " + candidate.Region,
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
            };
            regionBlock.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Desktop.Muted");
            panel.Children.Add(regionBlock);
        }

        var button = new System.Windows.Controls.Button
        {
            Content = panel,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 7, 10, 7),
            Cursor = System.Windows.Input.Cursors.Hand,
            Focusable = false,
            Margin = new Thickness(0, 1, 0, 1),
            Style = (Style)FindResource("SectionNavBtn"),
        };
        // The handler captures its own candidate, so each row applies the place it shows.
        button.Click += (_, _) => ApplyWeatherCandidate(candidate);
        return button;
    }

    private void ApplyWeatherCandidate(WeatherLocationCandidate candidate)
    {
        if (App.CurrentApp == null) return;
        // `_loading` is raised while the auto-locate switch is unchecked in code, so
        // `OnWeatherAutoLocateToggled` does not save or refresh at that point. The single save and
        // forced refresh happen below instead.
        _loading = true;
        try
        {
            var s = App.CurrentApp.Settings;
            s.WeatherAutoLocate = false;
            s.WeatherCity = candidate.CityName;
            s.WeatherLat = candidate.Lat;
            s.WeatherLon = candidate.Lon;
            if (WeatherAutoLocateSwitch != null) WeatherAutoLocateSwitch.IsChecked = false;
        }
        finally
        {
            _loading = false;
        }

        App.CurrentApp.SaveSettings();
        UpdateWeatherStatusText();
        WeatherSearchResultsBorder.Visibility = Visibility.Collapsed;
        SetWeatherSearchStatus("已切换至：" + candidate.CityName + "，正在更新天气…");
        // The results list is already hidden and the status set before the forced refresh starts.
        App.CurrentApp.Weather.RefreshAsync(force: true);
    }
}
