/*
 * A WPF settings panel that reads the app's settings into its controls and writes user edits back,
 * either right away or through a 500 ms save debounce. Its sections cover appearance and glass
 * material, general desktop options, dock and launchpad sizing, capture hotkeys and save format,
 * weather location, and about links. The `_loading` and `_syncingAppearance` flags stay set while
 * code fills the controls, so the change handlers this raises don't write the values straight
 * back. The panel subscribes to theme, appearance, wallpaper and weather events on Loaded and
 * drops them on Unloaded or Dispose. It re-syncs its controls when those events arrive on the UI
 * thread. A 24 ms debounce merges bursts of glass edits into one render of the live preview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Snip;
using SydaFen.Services.Win32;
using Microsoft.Win32;

namespace SydaFen.Views;

public partial class SettingsPanel : UserControl, IDisposable
{
    /// <summary>
    /// Restarted by every slider edit that is saved later. Its Tick handler runs FlushPendingSave,
    /// which stops the timer, so it fires once, 500 ms after the last restart.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _saveDebounce;
    /// <summary>
    /// Merges preview requests. A drag that fires many ValueChanged events in a row renders the
    /// preview once, 24 ms after the last event.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _glassPreviewDebounce;
    /// <summary>
    /// Used by OnEditWidgets instead of the widget gallery when it is set. The parameterless
    /// constructor passes null.
    /// </summary>
    private readonly System.Action? _onRequestWidgets;
    /// <summary>
    /// True while SyncAppearanceState pushes settings into the glass controls. Slider handlers
    /// check it so they don't persist values that came from settings.
    /// </summary>
    private bool _syncingAppearance;
    /// <summary>
    /// Set while a glass slider handler is writing through GlassTuning. Other slider handlers
    /// raised during that write return early, and so does a deferred theme refresh that runs while
    /// it is set.
    /// </summary>
    private bool _updatingFromLocalSlider;
    /// <summary>
    /// Records that this panel, not something else, suspended the global hotkeys. It makes sure
    /// Resume is called only once per Suspend, whichever of focus loss, key capture or unload comes
    /// first.
    /// </summary>
    private bool _hotkeySuspendedByBox;
    /// <summary>
    /// Guards against subscribing to the static service events twice. Loaded can fire more than
    /// once when the panel is re-parented.
    /// </summary>
    private bool _subscribed;
    private bool _disposed;
    /// <summary>
    /// Belongs to the latest city search. Each new search cancels and replaces it, and unload or
    /// dispose cancels it.
    /// </summary>
    private System.Threading.CancellationTokenSource? _weatherSearchCts;
    public SettingsPanel() : this(null, null)
    {
    }

    /// <summary>
    /// `onRequestOpenGlassStudio` is accepted but not stored.
    /// </summary>
    internal SettingsPanel(System.Action? onRequestWidgets, System.Action? onRequestOpenGlassStudio)
    {
        _onRequestWidgets = onRequestWidgets;
        // `_loading` is already true here from its field initializer. Handlers that fire when
        // InitializeComponent applies XAML defaults to sliders and switches return early instead
        // of overwriting saved settings.
        InitializeComponent();
        // Called before the panel has a host window, so the fallback brushes are added and the
        // XAML's resource lookups resolve.
        EnsureDesktopSurfaceFallbacks();
        _saveDebounce = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        // A tick only happens while the timer is enabled, so FlushPendingSave sees a pending save
        // and writes it.
        _saveDebounce.Tick += (_, _) =>
        {
            FlushPendingSave();
        };
        _glassPreviewDebounce = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(24)
        };
        // Stops first so the timer acts as a one-shot. Without the Stop it would render again
        // every 24 ms.
        _glassPreviewDebounce.Tick += (_, _) =>
        {
            _glassPreviewDebounce.Stop();
            RenderGlassStudioPreview();
        };
        // A resize changes the bitmap size the preview needs, so each size change requests a
        // debounced re-render. This also renders the preview once layout first gives the cards a
        // real size.
        if (PreviewWidgetCard is not null)
        {
            PreviewWidgetCard.SizeChanged += (_, _) => ScheduleGlassPreview();
        }
        if (PreviewDockBar is not null)
        {
            PreviewDockBar.SizeChanged += (_, _) => ScheduleGlassPreview();
        }
        // Only after this do user edits reach the settings.
        _loading = false;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// The Environment.TickCount64 value in milliseconds from the last LoadState. OnLoaded uses it
    /// to skip a reload that would repeat one done just before.
    /// </summary>
    private long _lastLoadedTick;
    private bool _loading = true;
    private string _activeSection = "appearance";
    /// <summary>
    /// Names the preview background: "wallpaper" or the Tag of one of the other backdrop buttons.
    /// It is compared without regard to case.
    /// </summary>
    private string _previewBackdrop = "wallpaper";

    internal string ActiveSection => _activeSection;

    /// <summary>
    /// A disposed panel stays inert even if WPF loads it again.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_disposed)
        {
            return;
        }
        // Run again now that a host window may exist, so the local fallback brushes give way to
        // the window's own theme resources.
        EnsureDesktopSurfaceFallbacks();
        if (!_subscribed)
        {
            _subscribed = true;
            ThemeService.ThemeChanged += OnThemeChanged;
            AppearanceService.Changed += OnThemeChanged;
            WallpaperGlassService.Updated += OnWallpaperBackdropUpdated;
            // The weather event is hooked only when an app instance exists. OnUnloaded and Dispose
            // check the same condition before unhooking.
            if (App.CurrentApp is not null)
            {
                App.CurrentApp.Weather.Updated += OnWeatherUpdated;
            }
        }
        // Skips the reload when LoadState ran in the last 150 ms. For example, a caller that ran
        // LoadState at tick 10 000 and a Loaded at tick 10 100 gives a gap of 100, so the controls
        // are not refilled a second time.
        if (Environment.TickCount64 - _lastLoadedTick > 150)
        {
            LoadState();
        }
        // Deferred through the dispatcher so the readability pass runs after the queued layout and
        // template work, once the visual tree it walks is built. It is skipped entirely in the
        // workbench black-text mode.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!ThemeService.IsWorkbenchBlackText)
            {
                GlassReadability.Apply(this);
            }
        }));
    }

    /// <summary>
    /// Unlike Dispose, this leaves `_disposed` false, so a later Loaded subscribes again and the
    /// panel keeps working.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_subscribed)
        {
            _subscribed = false;
            ThemeService.ThemeChanged -= OnThemeChanged;
            AppearanceService.Changed -= OnThemeChanged;
            WallpaperGlassService.Updated -= OnWallpaperBackdropUpdated;
            if (App.CurrentApp is not null)
            {
                App.CurrentApp.Weather.Updated -= OnWeatherUpdated;
            }
        }
        // Cancels an in-flight city search. When it completes it sees the cancellation and doesn't
        // touch controls that are no longer shown.
        _weatherSearchCts?.Cancel();
        // If a hotkey box still had focus when the panel went away, the global hotkeys would stay
        // suspended without this.
        if (_hotkeySuspendedByBox)
        {
            _hotkeySuspendedByBox = false;
            App.CurrentApp?.ResumeHotkeys();
        }
        // Writes any slider change still waiting in the 500 ms window, so leaving the panel
        // quickly doesn't lose it.
        FlushPendingSave();
    }

    /// <summary>
    /// Safe to call more than once: the flag makes later calls return at once. It also turns
    /// OnLoaded, ApplyTheme and preview scheduling into no-ops.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_subscribed)
        {
            _subscribed = false;
            ThemeService.ThemeChanged -= OnThemeChanged;
            AppearanceService.Changed -= OnThemeChanged;
            WallpaperGlassService.Updated -= OnWallpaperBackdropUpdated;
            if (App.CurrentApp is not null)
            {
                App.CurrentApp.Weather.Updated -= OnWeatherUpdated;
            }
        }
        _weatherSearchCts?.Cancel();
        FlushPendingSave();
    }

    /// <summary>
    /// Saves only if the debounce timer was running, meaning an edit is unsaved. Calls with nothing
    /// pending just stop the timer. Nothing is written when no app instance exists.
    /// </summary>
    private void FlushPendingSave()
    {
        // Read before Stop, because Stop clears IsEnabled and the pending state would be lost.
        var pending = _saveDebounce.IsEnabled;
        _saveDebounce.Stop();
        if (!pending || App.CurrentApp is null)
        {
            return;
        }
        // The appearance service state is copied into the settings object first, so the
        // SaveSettings call after it writes the current glass values.
        AppearanceService.SyncToSettings();
        App.CurrentApp.SaveSettings();
        DesktopExperienceSettings.SaveAsync();
    }

    /// <summary>
    /// Lets a host refresh the panel after a theme switch without a full LoadState. The general and
    /// snip controls are left as they are.
    /// </summary>
    public void ApplyTheme()
    {
        if (_disposed)
        {
            return;
        }

        EnsureDesktopSurfaceFallbacks();
        UpdateThemeButtonSelection();
        SyncAppearanceState();
    }

    /// <summary>
    /// Switches between two resource modes, depending on whether the panel is inside a window.
    /// </summary>
    private void EnsureDesktopSurfaceFallbacks()
    {
        // Window.GetWindow returns null until the panel is placed in a window's visual tree. This
        // is the case in the constructor and when the panel is created but not shown.
        var hasHostWindow = Window.GetWindow(this) is not null;
        // Removing the local keys lets lookups fall through to the window's resources. Keys that
        // were never added are ignored by Remove. The MacSwitch style is not in this list and
        // stays once added.
        if (hasHostWindow)
        {
            // 已有宿主窗口时由窗口提供面板色；只移除旧版固定的白面板资源。
            foreach (var key in new[] { "Desktop.AccentSoft", "Desktop.Accent", "Desktop.Border", "Desktop.Card", "Desktop.Text", "Desktop.Muted", "Glass.Inset", "Glass.Hover" })
            {
                Resources.Remove(key);
            }
            return;
        }
        // In this branch a brush is added only when no ancestor or application resource already
        // supplies one under the key. Existing theme brushes win over these fallbacks.
        if (TryFindResource("Desktop.AccentSoft") is not Brush)
        {
            Resources["Desktop.AccentSoft"] = new SolidColorBrush(Color.FromRgb(0xEA, 0xF3, 0xFF));
        }
        if (TryFindResource("Desktop.Accent") is not Brush)
        {
            Resources["Desktop.Accent"] = new SolidColorBrush(Color.FromRgb(0x2E, 0xA8, 0xF6));
        }
        if (TryFindResource("Desktop.Border") is not Brush)
        {
            Resources["Desktop.Border"] = new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB));
        }
        if (TryFindResource("Desktop.Card") is not Brush)
        {
            Resources["Desktop.Card"] = new SolidColorBrush(Color.FromRgb(0xF8, 0xFA, 0xFC));
        }
        if (TryFindResource("Desktop.Text") is not Brush)
        {
            Resources["Desktop.Text"] = Brushes.Black;
        }
        if (TryFindResource("Desktop.Muted") is not Brush)
        {
            Resources["Desktop.Muted"] = new SolidColorBrush(Color.FromRgb(0x4B, 0x55, 0x63));
        }
        if (TryFindResource("Glass.Inset") is not Brush)
        {
            Resources["Glass.Inset"] = new SolidColorBrush(Color.FromRgb(0xF3, 0xF4, 0xF6));
        }
        if (TryFindResource("Glass.Hover") is not Brush)
        {
            Resources["Glass.Hover"] = new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB));
        }
        // A bare ToggleButton style is added under the name so XAML references to MacSwitch
        // resolve when nothing defines it.
        if (TryFindResource("MacSwitch") is not Style)
        {
            Resources["MacSwitch"] = new Style(typeof(System.Windows.Controls.Primitives.ToggleButton));
        }
    }

    /// <summary>
    /// Without an app instance this returns a new default AppSettings on each access. Reads then
    /// show defaults, and that's why handlers that change settings write to App.CurrentApp.Settings
    /// instead.
    /// </summary>
    private static AppSettings CurrentSettings => App.CurrentApp?.Settings ?? new AppSettings();

    /// <summary>
    /// The section comes from the button's Name, not from its Tag or Content. Renaming a nav button
    /// in XAML changes which section it opens.
    /// </summary>
    private void OnNavClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Name: var name })
        {
            return;
        }

        // Any name not listed falls to "appearance". This covers the appearance button itself.
        var key = name switch
        {
            nameof(NavGeneral) => "general",
            nameof(NavDock) => "dock",
            nameof(NavSnip) => "snip",
            nameof(NavAbout) => "about",
            _ => "appearance"
        };
        ActivateSection(key);
    }

    /// <summary>
    /// A key outside the five listed hides every pane and clears every nav tag, but it is still
    /// stored as ActiveSection.
    /// </summary>
    internal void ActivateSection(string key)
    {
        _activeSection = key;
        // Only one pane is visible at a time. Collapsed panes take no layout space.
        PaneAppearance.Visibility = key == "appearance" ? Visibility.Visible : Visibility.Collapsed;
        PaneGeneral.Visibility = key == "general" ? Visibility.Visible : Visibility.Collapsed;
        PaneDock.Visibility = key == "dock" ? Visibility.Visible : Visibility.Collapsed;
        PaneSnip.Visibility = key == "snip" ? Visibility.Visible : Visibility.Collapsed;
        PaneAbout.Visibility = key == "about" ? Visibility.Visible : Visibility.Collapsed;

        // The nav button style reads the "active" tag. Setting null clears the highlight on every
        // other button.
        NavAppearance.Tag = key == "appearance" ? "active" : null;
        NavGeneral.Tag = key == "general" ? "active" : null;
        NavDock.Tag = key == "dock" ? "active" : null;
        NavSnip.Tag = key == "snip" ? "active" : null;
        NavAbout.Tag = key == "about" ? "active" : null;

        // 切换页面时把滚动条复位到顶部，避免保留上一个分区的滚动位置
        ContentScroller?.ScrollToTop();
        // Newly shown panes build their visuals later. The readability pass is queued behind that
        // work so it reaches them.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!ThemeService.IsWorkbenchBlackText)
            {
                GlassReadability.Apply(this);
            }
        }));
    }

    /// <summary>
    /// Fills the general, dock, launchpad, top-bar, appearance and snip controls from the current
    /// settings. The try/finally makes sure `_loading` is cleared even if a control assignment
    /// throws.
    /// </summary>
    public void LoadState()
    {
        _lastLoadedTick = Environment.TickCount64;
        // Every assignment below raises the control's change event. With `_loading` set, each
        // handler returns before it saves or applies anything.
        _loading = true;
        try
        {
            var s = CurrentSettings;
            // With a running app the switch shows the real auto-start state from AutoStartService,
            // not the stored flag, so the two can't visibly disagree.
            AutoStartSwitch.IsChecked = App.CurrentApp is not null
                ? AutoStartService.IsEnabled()
                : s.AutoStartWithWindows;
            HideTaskbarSwitch.IsChecked = s.HideTaskbarOnStart;
            HideDesktopIconsSwitch.IsChecked = s.HideDesktopIcons;
            DockIconScaleSlider.Value = s.DockIconScale;
            // Scale is stored as a factor and shown as a percent. For example, 0.85 is shown as
            // "85%".
            DockIconScaleValue.Text = $"{s.DockIconScale * 100:0}%";
            ScaleSlider.Value = s.DockMaxScale;
            // Shown with one decimal and a times sign. For example, 1.5 is shown as "1.5×".
            ScaleValue.Text = $"{s.DockMaxScale:0.0}×";
            LaunchpadIconSlider.Value = s.LaunchpadIconSize;
            LaunchpadIconValue.Text = $"{s.LaunchpadIconSize}px";
            FileZoneSwitch.IsChecked = s.ShowFileZone;
            FileZoneWidthSlider.Value = s.FileZoneWidth;
            FileZoneWidthValue.Text = $"{s.FileZoneWidth:0}px";
            OrganizeFilesSwitch.IsChecked = s.OrganizeDesktopFiles;
            SystemToolsSwitch.IsChecked = s.LaunchpadShowSystemTools;
            // Maps the normalized mode to the combo index. OnTopBarModeChanged uses the reverse
            // mapping, and any unrecognized mode shows index 0, the same index that writes
            // "island".
            TopBarModeCombo.SelectedIndex = DynamicIslandPolicy.NormalizeMode(s.TopBarMode) switch
            {
                "autohide" => 1,
                "off" => 2,
                _ => 0
            };
            TopIslandMediaSwitch.IsChecked = s.TopIslandShowMedia;
            TopIslandPomodoroSwitch.IsChecked = s.TopIslandShowPomodoro;

            // Runs inside the `_loading` window too, so the glass, snip and theme selections are
            // all filled without side effects.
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
    /// Converts stored glass parameters into slider positions and labels. Returns early if the
    /// glass controls have not been created yet.
    /// </summary>
    private void SyncAppearanceState()
    {
        if (GlobalGlassSwitch is null)
        {
            return;
        }

        // `_loading` may be false here, for example after a theme event, so this separate flag is
        // what stops the slider handlers from saving the values being shown.
        _syncingAppearance = true;
        try
        {
            var s = CurrentSettings;
            GlobalGlassSwitch.IsChecked = s.LiquidGlassEnabled;
            if (GlassTransparencySlider is not null)
            {
                // The slider shows transparency, the inverse of stored surface opacity. An opacity
                // of 0.18 gives round((1 − 0.18) × 100) = 82%. The result is clamped to 5–95.
                double percent = Math.Clamp(Math.Round((1.0 - GlassParameters.Finite(s.GlassSurfaceOpacity, 0.05, 0.95, 0.18)) * 100), 5, 95);
                GlassTransparencySlider.Value = percent;
                if (GlassTransparencyValue is not null)
                {
                    GlassTransparencyValue.Text = $"{percent:0}%";
                }
            }
            if (WorkbenchTransparencySlider is not null)
            {
                // Same conversion as the glass slider, applied to the workbench surface opacity.
                double percent = Math.Clamp(Math.Round((1.0 - GlassParameters.Finite(s.WorkbenchSurfaceOpacity, 0.05, 0.95, 0.18)) * 100), 5, 95);
                WorkbenchTransparencySlider.Value = percent;
                if (WorkbenchTransparencyValue is not null)
                {
                    WorkbenchTransparencyValue.Text = $"{percent:0}%";
                }
            }
            if (GlassRefractionSlider is not null)
            {
                double v = GlassParameters.Finite(s.GlassRefractionPx, 0, 60, 30);
                GlassRefractionSlider.Value = v;
                if (GlassRefractionValue is not null) GlassRefractionValue.Text = $"{v:0} px";
            }
            if (GlassEdgeWidthSlider is not null)
            {
                double v = GlassParameters.Finite(s.GlassEdgeWidthPx, 4, 48, 24);
                GlassEdgeWidthSlider.Value = v;
                if (GlassEdgeWidthValue is not null) GlassEdgeWidthValue.Text = $"{v:0} px";
            }
            if (GlassHighlightSlider is not null)
            {
                // Shine is scaled so that 1.5 reads 100%. A shine of 1.2 gives 1.2 / 1.5 × 100 =
                // 80%, and any shine of 1.5 or above is clamped to 100%.
                double v = Math.Clamp(Math.Round(GlassParameters.Finite(s.GlassSpecularShine, 0, 2, 1.2) / 1.5 * 100), 0, 100);
                GlassHighlightSlider.Value = v;
                if (GlassHighlightValue is not null) GlassHighlightValue.Text = $"{v:0}%";
            }
            if (GlassShadowSlider is not null)
            {
                // Strength is shown as a whole percent. For example, 0.3 gives 30.
                // OnGlassShadowChanged divides by 100 to reverse this.
                double v = Math.Round(GlassParameters.Finite(s.GlassShadowStrength, 0, 1, 0.3) * 100);
                GlassShadowSlider.Value = v;
                if (GlassShadowValue is not null) GlassShadowValue.Text = $"{v:0}%";
            }
            // Works out the preset from the stored value, falling back to the theme, so the preset
            // buttons match what was loaded and not the last button clicked.
            UpdateStylePresetSelection(ResolveActiveStylePreset(s));
            UpdateGlassTintSelection(s.GlassTintHex);
            UpdateAccentSwatchSelection();
            // Calls ScheduleGlassPreview directly, because QueueGlassPreview would refuse while
            // `_syncingAppearance` is set. The sync still ends with one preview render.
            ScheduleGlassPreview();
        }
        finally
        {
            _syncingAppearance = false;
        }
    }

    /// <summary>参数变化的预览是状态聚合，不应让每一次滑块跳动都直接触发重采样。</summary>
    private void ScheduleGlassPreview()
    {
        // Checked because the debounce timer would otherwise still render into a disposed panel.
        if (_disposed)
        {
            return;
        }
        // Stop followed by Start restarts the 24 ms interval. Calls that keep coming push the
        // render back until they pause.
        _glassPreviewDebounce.Stop();
        _glassPreviewDebounce.Start();
    }

    /// <summary>
    /// For user-driven changes only. While loading or syncing it does nothing, because
    /// SyncAppearanceState already schedules one preview at its end.
    /// </summary>
    private void QueueGlassPreview()
    {
        if (_loading || _syncingAppearance)
        {
            return;
        }
        ScheduleGlassPreview();
    }

    /// <summary>
    /// Returns early while loading. After the reset the sliders are re-synced so they show the
    /// default values.
    /// </summary>
    private void OnResetGlassMaterialClick(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        // The defaults are set in GlassTuning. Only the controls here are refreshed from the
        // settings afterwards.
        GlassTuning.ResetToDefaults();
        SyncAppearanceState();
    }

    // ---------- 玻璃实验台预览 ----------
    private void OnPreviewBackdropClick(object sender, RoutedEventArgs e)
    {
        // The button's Tag is the backdrop name. Switching backdrops renders right away, without
        // the debounce, because it is a single discrete click.
        if (sender is Button { Tag: string mode })
        {
            _previewBackdrop = mode;
            UpdatePreviewBackdropButtons();
            RenderGlassStudioPreview();
        }
    }

    private void UpdatePreviewBackdropButtons()
    {
        foreach (var btn in new[] { PreviewBgWallpaper, PreviewBgAurora, PreviewBgSky, PreviewBgNight })
        {
            if (btn is null)
            {
                continue;
            }
            // Comparison ignores case, matching the wallpaper check in OnWallpaperBackdropUpdated.
            bool selected = string.Equals(btn.Tag as string, _previewBackdrop, StringComparison.OrdinalIgnoreCase);
            // Only the alpha differs between the selected and idle states. The selected button
            // gets the more opaque background of the two.
            btn.Background = new SolidColorBrush(Color.FromArgb(selected ? (byte)0xB4 : (byte)0x60, 0x0F, 0x17, 0x2A));
        }
    }

    private void OnPreviewMagnifyChanged(object sender, RoutedEventArgs e)
    {
        // A null or indeterminate check state counts as off.
        bool on = PreviewMagnifyBtn?.IsChecked ?? false;
        if (PreviewNormalLayer is not null)
        {
            PreviewNormalLayer.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        }
        if (PreviewZoomCard is not null)
        {
            PreviewZoomCard.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        // Re-rendered so the zoom card gets its magnified bitmap as soon as it becomes visible.
        // RenderGlassStudioPreview fills it only while magnify is on.
        RenderGlassStudioPreview();
    }

    private void OnGlassPresetClick(object sender, RoutedEventArgs e)
    {
        if (_loading || sender is not Button { Tag: string preset })
        {
            return;
        }

        // The preset comes from the button's Tag. Clicks during loading are ignored.
        SelectGlassPreset(preset);
    }

    internal void SelectGlassPreset(string preset)
    {
        // Trimmed and lower-cased before matching. Null or any unknown name becomes "liquid", so "
        // Frosted " selects "frosted" and "glass" selects "liquid".
        var normalized = preset?.Trim().ToLowerInvariant() switch
        {
            "frosted" => "frosted",
            "clear_white" => "clear_white",
            "lens_ice" => "lens_ice",
            "custom" => "custom",
            _ => "liquid"
        };

        if (normalized == "custom")
        {
            // 「自定义」= 进入自由调节模式；不套用预设、不覆盖滑块参数。
            if (App.CurrentApp is not null)
            {
                // Only the preset name changes and is saved at once. The glass parameters keep
                // their current values, so the sliders can be changed freely from where they are.
                App.CurrentApp.Settings.GlassPreset = "custom";
                App.CurrentApp.SaveSettings();
            }
        }
        else
        {
            // Any named preset goes to GlassTuning, which applies it to the glass parameters.
            // SyncAppearanceState below then moves the sliders to match.
            GlassTuning.ApplyStylePreset(normalized);
        }
        SyncAppearanceState();
    }

    /// <summary>
    /// A recognized stored preset always wins. Otherwise the theme id decides: "clear_white" and
    /// "lens_ice" map to themselves, and everything else, including a missing theme, maps to
    /// "liquid". The theme fallback never yields "frosted".
    /// </summary>
    private static string ResolveActiveStylePreset(AppSettings s)
    {
        var stored = (s.GlassPreset ?? string.Empty).Trim().ToLowerInvariant();
        if (stored == "custom")
        {
            return "custom";
        }
        if (stored is "liquid" or "frosted" or "clear_white" or "lens_ice")
        {
            return stored;
        }

        // 老版本未保存预设时，按当前皮肤反推最接近的风格。
        var theme = ThemeService.CurrentTheme?.Id?.ToLowerInvariant() ?? "liquid";
        return theme is "clear_white" or "lens_ice" ? theme : "liquid";
    }

    private void UpdateStylePresetSelection(string? preset = null)
    {
        // An explicit argument, such as "custom" from a slider handler, overrides the stored
        // preset. This updates the highlight at once even before settings change.
        var resolved = string.IsNullOrWhiteSpace(preset) ? ResolveActiveStylePreset(CurrentSettings) : preset.Trim().ToLowerInvariant();
        if (GlassCustomBadge is not null)
        {
            // When the value is "custom" no preset button matches, so all four stay idle and only
            // this badge shows.
            GlassCustomBadge.Visibility = resolved == "custom" ? Visibility.Visible : Visibility.Collapsed;
        }
        // The brushes are read once per call. Changing the theme later updates the buttons only
        // through OnThemeChanged calling this again.
        var accentBrush = new SolidColorBrush(ThemeService.Accent);
        var selectedFill = TryFindResource("Desktop.AccentSoft") as Brush ?? Brushes.Transparent;
        var idleFill = TryFindResource("Glass.Inset") as Brush ?? Brushes.Transparent;
        var selectedFg = TryFindResource("Desktop.Text") as Brush ?? Brushes.Black;
        var idleFg = TryFindResource("Desktop.Muted") as Brush ?? Brushes.Gray;

        foreach (var (btn, tag) in new (Button?, string)[]
        {
            (PresetLiquidBtn, "liquid"),
            (PresetFrostedBtn, "frosted"),
            (PresetClearWhiteBtn, "clear_white"),
            (PresetLensIceBtn, "lens_ice")
        })
        {
            if (btn is null)
            {
                continue;
            }
            bool selected = resolved == tag;
            btn.Background = selected ? selectedFill : idleFill;
            btn.Foreground = selected ? selectedFg : idleFg;
            btn.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
            btn.BorderThickness = new Thickness(selected ? 2 : 1);
            if (selected)
            {
                btn.BorderBrush = accentBrush;
            }
            else
            {
                // Idle borders use a dynamic resource reference, so they follow later theme
                // changes on their own. The selected border is a fixed snapshot of the accent.
                btn.SetResourceReference(Control.BorderBrushProperty, "Desktop.Border");
            }
        }
    }

    private void OnAdvancedGlassToggleChanged(object sender, RoutedEventArgs e)
    {
        SetAdvancedGlassExpanded(AdvancedGlassToggle?.IsChecked ?? false);
    }

    /// <summary>
    /// Both the toggle handler and outside callers use this, so the toggle, the panel and the
    /// chevron stay in step.
    /// </summary>
    internal void SetAdvancedGlassExpanded(bool expanded)
    {
        // IsChecked is written only when it differs. Writing it raises Checked or Unchecked, which
        // calls back into this method. With this check the second call changes nothing and the
        // loop ends.
        if (AdvancedGlassToggle is not null && AdvancedGlassToggle.IsChecked != expanded)
        {
            AdvancedGlassToggle.IsChecked = expanded;
        }
        if (AdvancedGlassPanel is not null)
        {
            AdvancedGlassPanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        }
        // The chevron lives inside the toggle's template. If the template has not been applied
        // yet, FindName returns nothing and the glyph is left unchanged.
        if (AdvancedGlassToggle?.Template?.FindName("AdvancedGlassChevron", AdvancedGlassToggle) is TextBlock chevron)
        {
            chevron.Text = expanded ? "\uE70E" : "\uE70D"; // ChevronUp / ChevronDown
        }
    }

    /// <summary>
    /// Every glass slider handler follows the same pattern: update the label, skip when loading,
    /// syncing or already inside a slider write, then write through GlassTuning, mark the preset as
    /// custom, preview, and restart the save debounce.
    /// </summary>
    private void OnGlassTransparencyChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The label is updated before the guards, so it also tracks values pushed in by
        // SyncAppearanceState.
        if (GlassTransparencyValue is not null)
        {
            GlassTransparencyValue.Text = $"{e.NewValue:0}%";
        }
        if (_loading || _syncingAppearance || _updatingFromLocalSlider)
        {
            return;
        }

        _updatingFromLocalSlider = true;
        try
        {
            // Here, and in the other slider handlers, persist: true writes into settings. The file
            // save is left to the 500 ms debounce, so a drag causes a single save.
            GlassTuning.SetOpacityPercent(e.NewValue, persist: true);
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
        if (WorkbenchTransparencyValue is not null)
        {
            WorkbenchTransparencyValue.Text = $"{e.NewValue:0}%";
        }
        if (_loading || _syncingAppearance || _updatingFromLocalSlider)
        {
            return;
        }
        _updatingFromLocalSlider = true;
        try
        {
            GlassTuning.SetWorkbenchOpacityPercent(e.NewValue, persist: true);
            // Unlike the glass sliders, this one doesn't request a preview re-render.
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
        // The swatch's Tag holds the tint hex that is stored as-is.
        if (_loading || sender is not Button { Tag: string hex })
        {
            return;
        }

        if (CustomTintRow is not null)
        {
            // Choosing a preset swatch closes the custom-hex row, so only one tint source is open
            // at a time.
            CustomTintRow.Visibility = Visibility.Collapsed;
        }
        GlassTuning.SetTintHex(hex, persist: true);
        UpdateStylePresetSelection("custom");
        UpdateGlassTintSelection(hex);
        RenderGlassStudioPreview();
    }

    private void OnCustomTintToggleClick(object sender, RoutedEventArgs e)
    {
        if (CustomTintRow is not null)
        {
            CustomTintRow.Visibility = CustomTintRow.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }

    private void OnApplyCustomTintClick(object sender, RoutedEventArgs e)
    {
        // A missing box or empty text gives "", which becomes "#" and is then rejected by the
        // parse below.
        var input = CustomTintHexBox?.Text?.Trim() ?? string.Empty;
        // Lets the user type the hex without the leading hash. For example, "FF8800" becomes
        // "#FF8800".
        if (!input.StartsWith('#'))
        {
            input = "#" + input;
        }
        try
        {
            // Used only to validate. If it throws FormatException, none of the steps after it run,
            // so a bad value never reaches the settings.
            ColorConverter.ConvertFromString(input);
            GlassTuning.SetTintHex(input, persist: true);
            UpdateStylePresetSelection("custom");
            UpdateGlassTintSelection(input);
            RenderGlassStudioPreview();
        }
        catch (FormatException)
        {
            // 忽略非法颜色输入
        }
    }

    /// <summary>
    /// Marks the swatch whose Tag equals the given hex, ignoring case. "#ff8800" matches a
    /// "#FF8800" swatch, but a custom tint that matches no swatch leaves all rings clear.
    /// </summary>
    private void UpdateGlassTintSelection(string? hex)
    {
        if (GlassTintSwatches is null)
        {
            return;
        }
        var target = hex?.Trim() ?? string.Empty;
        // 简洁描边：选中色用主题强调色，未选中无描边
        var ringBrush = TryFindResource("Desktop.Accent") as Brush ?? Brushes.DeepSkyBlue;
        foreach (var child in GlassTintSwatches.Children.OfType<Button>())
        {
            if (child.Tag is not string swatch)
            {
                continue;
            }
            bool selected = string.Equals(swatch, target, StringComparison.OrdinalIgnoreCase);
            // Forces the template to be built so FindName can find the ring even on swatches that
            // have not rendered yet.
            child.ApplyTemplate();
            if (child.Template?.FindName("ring", child) is Border ring)
            {
                ring.BorderBrush = selected ? ringBrush : Brushes.Transparent;
            }
        }
    }

    private void OnGlassRefractionChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (GlassRefractionValue is not null) GlassRefractionValue.Text = $"{e.NewValue:0} px";
        if (_loading || _syncingAppearance || _updatingFromLocalSlider) return;
        _updatingFromLocalSlider = true;
        // Same guarded write-through sequence as the transparency slider, with refraction in
        // pixels.
        try { GlassTuning.SetRefractionPx(e.NewValue, persist: true); UpdateStylePresetSelection("custom"); QueueGlassPreview(); RestartSaveTimer(); }
        finally { _updatingFromLocalSlider = false; }
    }

    private void OnGlassEdgeWidthChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (GlassEdgeWidthValue is not null) GlassEdgeWidthValue.Text = $"{e.NewValue:0} px";
        if (_loading || _syncingAppearance || _updatingFromLocalSlider) return;
        _updatingFromLocalSlider = true;
        // Same sequence with the edge width in pixels.
        try { GlassTuning.SetEdgeWidthPx(e.NewValue, persist: true); UpdateStylePresetSelection("custom"); QueueGlassPreview(); RestartSaveTimer(); }
        finally { _updatingFromLocalSlider = false; }
    }

    private void OnGlassHighlightChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (GlassHighlightValue is not null) GlassHighlightValue.Text = $"{e.NewValue:0}%";
        if (_loading || _syncingAppearance || _updatingFromLocalSlider) return;
        _updatingFromLocalSlider = true;
        // The percent goes to GlassTuning as-is. The 1.5 shine scaling is handled there, not here.
        try { GlassTuning.SetHighlightPercent(e.NewValue, persist: true); UpdateStylePresetSelection("custom"); QueueGlassPreview(); RestartSaveTimer(); }
        finally { _updatingFromLocalSlider = false; }
    }

    private void OnGlassShadowChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (GlassShadowValue is not null) GlassShadowValue.Text = $"{e.NewValue:0}%";
        if (_loading || _syncingAppearance || _updatingFromLocalSlider) return;
        _updatingFromLocalSlider = true;
        // The slider percent becomes a fraction. For example, 30 becomes 0.3, the inverse of the
        // ×100 in SyncAppearanceState.
        try { GlassTuning.SetShadow(e.NewValue / 100.0, persist: true); UpdateStylePresetSelection("custom"); QueueGlassPreview(); RestartSaveTimer(); }
        finally { _updatingFromLocalSlider = false; }
    }
    // ---------- /实验台预览 ----------

    /// <summary>实验台预览：按当前参数渲染示例小组件与 Dock 的玻璃效果。</summary>
    private void RenderGlassStudioPreview()
    {
        // Skipped in high-contrast mode and before the stage exists. It renders the sample widget
        // and dock through the same glass renderer with one shared spec.
        if (GlassPreviewStage is null || SystemParameters.HighContrast)
        {
            return;
        }

        var s = CurrentSettings;
        var p = GlassParameters.Read(s);
        // The stage background and the sampled backdrop object both come from the selected
        // backdrop name, so the glass refracts the same image that sits behind it.
        GlassPreviewStage.Background = GlassPreviewSample.GetBackdrop(_previewBackdrop, 0, false);

        // 复用与悬浮 Dock 一致的 Atrium 光学管线。
        var backdrop = GlassPreviewSample.GetBackdropObject(_previewBackdrop);
        // A fixed probe size goes into the spec regardless of the cards' real sizes, so the spec
        // depends only on the parameters and the theme.
        var probeSize = new System.Windows.Size(220, 82);
        var spec = AtriumFullGlassSpec.FromParameters(
            p,
            probeSize,
            ThemeService.IsDark,
            ThemeService.IsLensIce);
        // 外层投影按阴影参数驱动（观感与真实悬浮一致）
        double shadowAlpha = Math.Clamp(p.Shadow * 0.72, 0.0, 0.75);
        // Both shadows follow the shadow parameter. A strength of 0.3 gives opacity 0.3 × 0.72 =
        // 0.216 and blur 10 + 0.3 × 18 = 15.4. At 1.0 they are 0.72 and 28. The 0.75 clamp only
        // takes effect above a strength of about 1.04.
        double shadowBlur = 10 + (p.Shadow * 18);
        if (PreviewWidgetShadow is not null)
        {
            PreviewWidgetShadow.Opacity = shadowAlpha;
            PreviewWidgetShadow.BlurRadius = shadowBlur;
        }
        if (PreviewDockShadow is not null)
        {
            PreviewDockShadow.Opacity = shadowAlpha;
            PreviewDockShadow.BlurRadius = shadowBlur;
        }
        // Cards smaller than 8 px in either direction, including ones not laid out yet, are
        // skipped. Their SizeChanged handler asks for a render once they have a size.
        if (PreviewWidgetCard is not null && PreviewWidgetCard.ActualWidth >= 8 && PreviewWidgetCard.ActualHeight >= 8)
        {
            var panelRect = new System.Windows.Rect(0.05, 0.20, 0.36, 0.60);
            var panelRenderSize = new System.Windows.Size(PreviewWidgetCard.ActualWidth, PreviewWidgetCard.ActualHeight);
            // The widget and dock pass different fixed rects to the same renderer, backdrop and
            // spec. The card's top-left corner radius sets the shape of the rendered glass.
            var panelBitmap = AtriumGlassRenderer.RenderFullGlassPanel(
                backdrop,
                panelRect,
                panelRenderSize,
                PreviewWidgetCard.CornerRadius.TopLeft,
                spec,
                out _,
                640);
            // A null bitmap keeps whatever background the card had before.
            if (panelBitmap is not null)
            {
                var brush = new ImageBrush(panelBitmap) { Stretch = Stretch.Fill };
                // Frozen because the brush never changes after creation, which lets WPF skip
                // change tracking for it.
                brush.Freeze();
                PreviewWidgetCard.Background = brush;
                // The rendered bitmap replaces the XAML border, so the border is removed to avoid
                // drawing a second edge over it.
                PreviewWidgetCard.BorderThickness = new Thickness(0);
            }
        }
        if (PreviewDockBar is not null && PreviewDockBar.ActualWidth >= 8 && PreviewDockBar.ActualHeight >= 8)
        {
            var dockRect = new System.Windows.Rect(0.42, 0.54, 0.53, 0.34);
            var dockRenderSize = new System.Windows.Size(PreviewDockBar.ActualWidth, PreviewDockBar.ActualHeight);
            var dockBitmap = AtriumGlassRenderer.RenderFullGlassPanel(
                backdrop,
                dockRect,
                dockRenderSize,
                PreviewDockBar.CornerRadius.TopLeft,
                spec,
                out _,
                640);
            if (dockBitmap is not null)
            {
                var brush = new ImageBrush(dockBitmap) { Stretch = Stretch.Fill };
                brush.Freeze();
                PreviewDockBar.Background = brush;
                PreviewDockBar.BorderThickness = new Thickness(0);
            }

            // The magnified view is built only while magnify is on and the dock was big enough to
            // render. Otherwise the zoom card keeps its last background.
            if ((PreviewMagnifyBtn?.IsChecked ?? false) && PreviewZoomCard is not null)
            {
                PreviewZoomCard.Background = GlassPreviewSample.RenderMagnifiedCorner(backdrop, dockRect, dockRenderSize, PreviewDockBar.CornerRadius.TopLeft, spec);
            }
        }
    }

    private void OnGlobalGlassChanged(object sender, RoutedEventArgs e)
    {
        if (_loading || _syncingAppearance || App.CurrentApp is null)
        {
            return;
        }

        // This and the toggles below save right away, not through the debounce, because a switch
        // changes once per click.
        App.CurrentApp.Settings.LiquidGlassEnabled = GlobalGlassSwitch.IsChecked == true;
        // The glass service is refreshed before the app redraws its glass surfaces, so the redraw
        // sees the new enabled state.
        ClearGlassService.Refresh();
        App.CurrentApp.RefreshGlassSurfaces();
        App.CurrentApp.SaveSettings();
    }

    private void OnAutoStartToggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.CurrentApp is null)
        {
            return;
        }

        // IsChecked == true treats a null state as off.
        var enabled = AutoStartSwitch.IsChecked == true;
        App.CurrentApp.Settings.AutoStartWithWindows = enabled;
        // Both the stored flag and the system auto-start entry are updated, so LoadState, which
        // reads the service, shows the same value.
        AutoStartService.SetEnabled(enabled);
        App.CurrentApp.SaveSettings();
    }

    private void OnHideTaskbarToggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.CurrentApp is null)
        {
            return;
        }

        App.CurrentApp.Settings.HideTaskbarOnStart = HideTaskbarSwitch.IsChecked == true;
        App.CurrentApp.SaveSettings();
    }

    private void OnHideDesktopIconsToggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.CurrentApp is null)
        {
            return;
        }

        // The choice is saved before it is applied.
        var hide = HideDesktopIconsSwitch.IsChecked == true;
        App.CurrentApp.Settings.HideDesktopIcons = hide;
        App.CurrentApp.SaveSettings();
        DesktopIconsService.Apply(hide);
    }

    /// <summary>
    /// Fills the capture controls. It is called from LoadState inside the `_loading` window, so the
    /// combo and slider changes it causes are ignored.
    /// </summary>
    private void SyncSnipSettings()
    {
        var s = CurrentSettings;
        SnipHotkeyBox.Text = HotkeyService.Format(s.SnipHotkeyModifiers, s.SnipHotkeyKey);
        PinHotkeyBox.Text = HotkeyService.Format(s.PinHotkeyModifiers, s.PinHotkeyKey);
        SnipDirBox.Text = s.SnipSaveDirectory;
        // A null format counts as "png". "JPG" maps to index 1 after lower-casing, and any
        // unrecognized format shows png at index 0.
        SnipFormatCombo.SelectedIndex = (s.SnipImageFormat ?? "png").Trim().ToLowerInvariant() switch
        {
            "jpg" => 1,
            "bmp" => 2,
            _ => 0
        };
        // Out-of-range stored quality is shown clamped. For example, 5 shows as 10 and 150 as 100.
        // The stored value itself isn't changed here.
        SnipQualitySlider.Value = Math.Clamp(s.SnipJpegQuality, 10, 100);
        // Compared without regard to case. A null format gives false, so the quality slider is
        // enabled only for jpg.
        SnipQualitySlider.IsEnabled = string.Equals(s.SnipImageFormat, "jpg", StringComparison.OrdinalIgnoreCase);
        SnipQualityValue.Text = $"JPG 质量 {Math.Clamp(s.SnipJpegQuality, 10, 100)}（仅 JPG 生效）";
        // Shows the app's latest hotkey registration status, or nothing if there is no app.
        HotkeyConflictText.Text = App.CurrentApp?.HotkeyStatus ?? string.Empty;
        if (StageManagerQuickSwitch is not null)
        {
            StageManagerQuickSwitch.IsChecked = s.StageManagerEnabled;
        }
    }

    private void OnStageManagerQuickToggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.CurrentApp is null)
        {
            return;
        }

        // Saved first, then applied to the running stage-manager feature.
        App.CurrentApp.Settings.StageManagerEnabled = StageManagerQuickSwitch.IsChecked == true;
        App.CurrentApp.SaveSettings();
        App.CurrentApp.ApplyStageManagerSettings();
    }

    private void OnOpenStageManagerSettings(object sender, RoutedEventArgs e)
    {
        // 代码将开关拆到「台前调度」面板，快捷按钮直接跳转过去
        App.CurrentApp?.OpenWorkbenchTab("stagemanager");
    }

    private void OnHotkeyBoxFocus(object sender, RoutedEventArgs e)
    {
        // 编辑热键期间暂停全局热键，否则重绑 Alt+S 这类组合在彻底保存前仍会先触发截图。
        if (!_hotkeySuspendedByBox)
        {
            // Suspends once per focus, even if focus returns repeatedly, so a single Resume always
            // balances it.
            _hotkeySuspendedByBox = true;
            App.CurrentApp?.SuspendHotkeys();
        }
        if (sender is TextBox box)
        {
            // Selecting all makes it clear the box is waiting for a new combination.
            box.SelectAll();
        }
    }

    private void OnHotkeyBoxLostFocus(object sender, RoutedEventArgs e)
    {
        // 离开输入框后恢复全局热键。
        if (_hotkeySuspendedByBox)
        {
            // Resumes only if this panel suspended the hotkeys. If a key capture already resumed
            // them, this does nothing.
            _hotkeySuspendedByBox = false;
            App.CurrentApp?.ResumeHotkeys();
        }
    }

    /// <summary>
    /// Records the next non-modifier key, together with the modifiers held at that moment, as the
    /// hotkey for the box that sent the event.
    /// </summary>
    private void OnHotkeyPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Marked handled before any check, so no typed character ever reaches the text box. Its
        // text comes only from HotkeyService.Format.
        e.Handled = true;
        if (sender is not TextBox box || App.CurrentApp is null)
        {
            return;
        }

        // While Alt is held WPF reports Key.System and puts the real key in SystemKey. For
        // example, Alt+S arrives as Key.System with SystemKey S.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Pressing a modifier alone is ignored, so the user can hold Ctrl or Alt before pressing
        // the main key. Any other key, Escape and Tab included, is recorded.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
        {
            return;
        }

        // Each held modifier sets its own bit. For example, Ctrl+Shift gives 0x0002 | 0x0004 =
        // 0x0006.
        uint modifiers = 0;
        var current = Keyboard.Modifiers;
        if (current.HasFlag(ModifierKeys.Control))
        {
            modifiers |= 0x0002;
        }
        if (current.HasFlag(ModifierKeys.Alt))
        {
            modifiers |= 0x0001;
        }
        if (current.HasFlag(ModifierKeys.Shift))
        {
            modifiers |= 0x0004;
        }
        if (current.HasFlag(ModifierKeys.Windows))
        {
            modifiers |= 0x0008;
        }

        // The WPF key is converted to a virtual-key code because that is the form stored in
        // settings and passed to HotkeyService.Format.
        uint virtualKey = (uint)KeyInterop.VirtualKeyFromKey(key);
        var settings = App.CurrentApp.Settings;
        // Any box other than the snip box is treated as the pin box.
        if (box == SnipHotkeyBox)
        {
            settings.SnipHotkeyModifiers = modifiers;
            settings.SnipHotkeyKey = virtualKey;
        }
        else
        {
            settings.PinHotkeyModifiers = modifiers;
            settings.PinHotkeyKey = virtualKey;
        }

        box.Text = HotkeyService.Format(modifiers, virtualKey);
        App.CurrentApp.SaveSettings();
        // Hotkeys are resumed before they are reloaded, so the new binding is registered while
        // they are active.
        if (_hotkeySuspendedByBox)
        {
            _hotkeySuspendedByBox = false;
            App.CurrentApp.ResumeHotkeys();
        }
        App.CurrentApp.ReloadHotkeys();
        // Shown right after the reload, so a combination that failed to register shows its
        // conflict at once.
        HotkeyConflictText.Text = App.CurrentApp.HotkeyStatus;
    }

    private void OnClearSnipHotkey(object sender, RoutedEventArgs e)
    {
        if (App.CurrentApp is null)
        {
            return;
        }

        var settings = App.CurrentApp.Settings;
        // A modifier of 0 and a key of 0 together mean no hotkey. ReloadHotkeys then registers
        // nothing for the snip slot.
        settings.SnipHotkeyModifiers = 0;
        settings.SnipHotkeyKey = 0;
        SnipHotkeyBox.Text = HotkeyService.Format(0, 0);
        App.CurrentApp.SaveSettings();
        App.CurrentApp.ReloadHotkeys();
        HotkeyConflictText.Text = App.CurrentApp.HotkeyStatus;
    }

    private void OnClearPinHotkey(object sender, RoutedEventArgs e)
    {
        if (App.CurrentApp is null)
        {
            return;
        }

        var settings = App.CurrentApp.Settings;
        // Same clearing as the snip hotkey, for the pin slot.
        settings.PinHotkeyModifiers = 0;
        settings.PinHotkeyKey = 0;
        PinHotkeyBox.Text = HotkeyService.Format(0, 0);
        App.CurrentApp.SaveSettings();
        App.CurrentApp.ReloadHotkeys();
        HotkeyConflictText.Text = App.CurrentApp.HotkeyStatus;
    }

    private void OnBrowseSnipDir(object sender, RoutedEventArgs e)
    {
        // Both guards are disposed when the method returns, after the modal dialog closes. They
        // cover exactly the time the dialog is open.
        using var guard = SnipDismissalGuard.Enter();
        // 文件夹对话框未显示即被判定「点击外部」→ 截图面板在对话框弹出前已关闭。
        using var _ = (Window.GetWindow(this) as SydaFen.Views.Hub.UtilityHubWindow)?.SuppressAutoHide();
        var dialog = new OpenFolderDialog
        {
            Title = "选择截图保存目录"
        };
        // Cancelling or getting an empty folder name leaves both the box and the setting
        // unchanged.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
        {
            SnipDirBox.Text = dialog.FolderName;
            if (App.CurrentApp is not null)
            {
                App.CurrentApp.Settings.SnipSaveDirectory = dialog.FolderName;
                App.CurrentApp.SaveSettings();
            }
        }
    }

    /// <summary>
    /// Enter saves at once and takes focus away from the box. Marking the key handled keeps Enter
    /// from reaching other handlers.
    /// </summary>
    private void OnSnipDirEnter(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            SaveSnipDir();
            Keyboard.ClearFocus();
            e.Handled = true;
        }
    }

    private void OnSnipDirLostFocus(object sender, RoutedEventArgs e)
    {
        // Focus loss also saves, so edits are kept even without pressing Enter.
        SaveSnipDir();
    }

    private void SaveSnipDir()
    {
        if (_loading || App.CurrentApp is null)
        {
            return;
        }

        // The trimmed text is stored as typed, and an empty string is accepted. The path isn't
        // checked for existence here.
        App.CurrentApp.Settings.SnipSaveDirectory = SnipDirBox.Text.Trim();
        App.CurrentApp.SaveSettings();
    }

    /// <summary>
    /// Also fires when LoadState sets SelectedIndex, and `_loading` keeps that from saving.
    /// </summary>
    private void OnSnipFormatChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || App.CurrentApp is null)
        {
            return;
        }

        var s = App.CurrentApp.Settings;
        // Index 0 and any unexpected index both store "png". This is the reverse of the mapping in
        // SyncSnipSettings.
        s.SnipImageFormat = SnipFormatCombo.SelectedIndex switch
        {
            1 => "jpg",
            2 => "bmp",
            _ => "png"
        };
        SnipQualitySlider.IsEnabled = string.Equals(s.SnipImageFormat, "jpg", StringComparison.OrdinalIgnoreCase);
        App.CurrentApp.SaveSettings();
    }

    private void OnSnipQualityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading)
        {
            return;
        }

        // The slider value is rounded to a whole quality. For example, 72.6 becomes 73. Saving
        // goes through the debounce because dragging fires continuously.
        var quality = (int)Math.Round(e.NewValue);
        SnipQualityValue.Text = $"JPG 质量 {quality}（仅 JPG 生效）";
        if (App.CurrentApp is null)
        {
            return;
        }
        App.CurrentApp.Settings.SnipJpegQuality = quality;
        RestartSaveTimer();
    }

    private void OnDockIconScaleChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading)
        {
            return;
        }

        // Rounded to two decimals before it is shown and applied. For example, 0.876 becomes 0.88
        // and is shown as "88%". The dock updates live while the save waits for the debounce.
        var scale = Math.Round(e.NewValue, 2);
        DockIconScaleValue.Text = $"{scale * 100:0}%";
        if (App.CurrentApp is null)
        {
            return;
        }
        App.CurrentApp.Settings.DockIconScale = scale;
        App.CurrentApp.Dock?.SetIconScale(scale);
        RestartSaveTimer();
    }

    private void OnScaleChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading)
        {
            return;
        }

        // Rounded to one decimal, so 1.46 becomes 1.5 and is shown as "1.5×".
        var scale = Math.Round(e.NewValue, 1);
        ScaleValue.Text = $"{scale:0.0}×";
        if (App.CurrentApp is null)
        {
            return;
        }
        App.CurrentApp.Settings.DockMaxScale = scale;
        App.CurrentApp.Dock?.SetMaxScale(scale);
        RestartSaveTimer();
    }

    private void OnLaunchpadIconChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading)
        {
            return;
        }

        // Stored as whole pixels and applied to the launchpad at once. The save is debounced.
        var size = (int)Math.Round(e.NewValue);
        LaunchpadIconValue.Text = $"{size}px";
        if (App.CurrentApp is null)
        {
            return;
        }
        App.CurrentApp.Settings.LaunchpadIconSize = size;
        App.CurrentApp.ApplyLaunchpadIconSize();
        RestartSaveTimer();
    }

    private void OnTopBarModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || App.CurrentApp is null)
        {
            return;
        }

        // Index to mode name: 1 is "autohide", 2 is "off", and anything else is "island".
        var mode = TopBarModeCombo.SelectedIndex switch
        {
            1 => "autohide",
            2 => "off",
            _ => "island"
        };
        App.CurrentApp.Settings.TopBarMode = mode;
        App.CurrentApp.SaveSettings();
        App.CurrentApp.ApplyTopBarMode();
    }

    private void OnTopIslandFeatureToggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.CurrentApp is null)
        {
            return;
        }

        // Both top-island switches share this handler, so both values are read and stored together
        // on every toggle.
        var settings = App.CurrentApp.Settings;
        settings.TopIslandShowMedia = TopIslandMediaSwitch.IsChecked == true;
        settings.TopIslandShowPomodoro = TopIslandPomodoroSwitch.IsChecked == true;
        App.CurrentApp.SaveSettings();
        App.CurrentApp.ApplyTopBarMode();
    }

    private void OnEditWidgets(object sender, RoutedEventArgs e)
    {
        // A host-supplied callback takes priority. Without one the app's widget gallery opens
        // instead.
        if (_onRequestWidgets is not null)
        {
            _onRequestWidgets();
            return;
        }

        App.CurrentApp?.ShowWidgetGallery();
    }

    private void OnFileZoneToggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.CurrentApp is null)
        {
            return;
        }

        App.CurrentApp.Settings.ShowFileZone = FileZoneSwitch.IsChecked == true;
        App.CurrentApp.SaveSettings();
        App.CurrentApp.ApplyFileZoneVisibility();
    }

    private void OnFileZoneWidthChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading)
        {
            return;
        }

        // Width is rounded to whole pixels, applied to the layout at once, and saved through the
        // debounce.
        var width = Math.Round(e.NewValue);
        FileZoneWidthValue.Text = $"{width:0}px";
        if (App.CurrentApp is null)
        {
            return;
        }
        App.CurrentApp.Settings.FileZoneWidth = width;
        App.CurrentApp.ApplyFileZoneLayout();
        RestartSaveTimer();
    }

    private void OnOrganizeToggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.CurrentApp is null)
        {
            return;
        }

        App.CurrentApp.Settings.OrganizeDesktopFiles = OrganizeFilesSwitch.IsChecked == true;
        App.CurrentApp.SaveSettings();
        // Organizing runs only when the option is turned on. Turning it off saves the flag but
        // doesn't undo earlier moves.
        if (OrganizeFilesSwitch.IsChecked == true)
        {
            DesktopFileService.Organize();
        }
    }

    private void OnSystemToolsToggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.CurrentApp is null)
        {
            return;
        }

        App.CurrentApp.Settings.LaunchpadShowSystemTools = SystemToolsSwitch.IsChecked == true;
        App.CurrentApp.SaveSettings();
    }

    /// <summary>
    /// 主题或外观变化后刷新选中态与外观参数。
    /// </summary>
    private void OnThemeChanged()
    {
        // 必须在 UI 线程上操作可视树。
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Both the theme and appearance events land here. The work is queued on the
            // dispatcher, so it always runs on the UI thread. It is dropped if the panel was
            // disposed first or a local slider write is still running.
            if (_disposed || _updatingFromLocalSlider)
            {
                return;
            }
            UpdateThemeButtonSelection();
            SyncAppearanceState();
        }));
    }

    private void OnWallpaperBackdropUpdated()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Wallpaper updates matter only when the preview uses the wallpaper backdrop. Other
            // backdrops don't change, so no render is needed.
            if (_disposed || !string.Equals(_previewBackdrop, "wallpaper", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            RenderGlassStudioPreview();
        }));
    }

    /// <summary>点击色块切换主题强调色。</summary>
    private void OnSettingsAccentColorClick(object sender, RoutedEventArgs e)
    {
        // The swatch Tag is the accent hex. Refreshing both selections also redraws the selected
        // preset border with the new accent.
        if (sender is Button { Tag: string hex })
        {
            ThemeService.SetAccentColor(hex);
            UpdateThemeButtonSelection();
        }
    }

    /// <summary>刷新风格预设与强调色色块的选中态。</summary>
    private void UpdateThemeButtonSelection()
    {
        // The preset is resolved from settings, with no override, because a theme change can
        // change the fallback preset.
        UpdateStylePresetSelection();
        UpdateAccentSwatchSelection();
    }

    private void UpdateAccentSwatchSelection()
    {
        if (SettingsAccentSwatches is null)
        {
            return;
        }
        // Without an app a fixed default hex is used, so the matching swatch still shows as
        // selected.
        var current = App.CurrentApp?.Settings.ThemeAccentColor ?? "#0EA5E9";
        foreach (var child in SettingsAccentSwatches.Children.OfType<Button>())
        {
            bool selected = string.Equals(child.Tag as string, current, StringComparison.OrdinalIgnoreCase);
            child.ApplyTemplate();
            if (child.Template?.FindName("ring", child) is Border ring)
            {
                // A new brush is made per selected swatch from the current accent. Unselected
                // rings become transparent instead of being hidden.
                ring.BorderBrush = selected ? new SolidColorBrush(ThemeService.Accent) : Brushes.Transparent;
            }
        }
    }

    /// <summary>
    /// Each call moves the save 500 ms later. For example, slider events at 0, 200 and 400 ms save
    /// once, at about 900 ms.
    /// </summary>
    private void RestartSaveTimer()
    {
        _saveDebounce.Stop();
        _saveDebounce.Start();
    }

    private void OnContactDeveloperLink(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        e.Handled = true;
        // Keeps the hub window from hiding itself while the message box is open, so the panel is
        // still there after it closes.
        using var _ = (Window.GetWindow(this) as SydaFen.Views.Hub.UtilityHubWindow)?.SuppressAutoHide(1000);
        // A failed clipboard write, for example when another process holds the clipboard, is
        // swallowed. The message box still shows.
        try { System.Windows.Clipboard.SetText("developer@mail.example"); } catch { }
        MessageBox.Show("已复制开发者邮箱：developer@mail.example", "联系开发者", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OnViewTermsPrivacyLink(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        e.Handled = true;
        using var _ = (Window.GetWindow(this) as SydaFen.Views.Hub.UtilityHubWindow)?.SuppressAutoHide(1000);
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        // The app's base directory is checked first, then the directory two levels above it. The
        // first file that exists is used.
        var candidate = new[]
        {
            Path.Combine(baseDir, "PRIVACY-AND-TERMS.txt"),
            Path.Combine(baseDir, "..", "..", "PRIVACY-AND-TERMS.txt")
        }.FirstOrDefault(File.Exists);
        if (candidate is not null)
        {
            // Shell execute opens the text file with the system's default handler for its type.
            Process.Start(new ProcessStartInfo(Path.GetFullPath(candidate)) { UseShellExecute = true });
            return;
        }
        MessageBox.Show("用户服务协议与隐私政策文件可在应用安装目录或官方渠道查看 PRIVACY-AND-TERMS.txt。", "用户协议与隐私政策", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ---------- 天气设置 ----------
    private void OnWeatherUpdated()
    {
        if (_disposed)
        {
            return;
        }
        // Weather updates can arrive off the UI thread, so the status text is updated through the
        // dispatcher.
        Dispatcher.BeginInvoke(UpdateWeatherStatusText);
    }

    private void UpdateWeatherStatusText()
    {
        if (WeatherCurrentCityText is null)
        {
            return;
        }
        var settings = CurrentSettings;
        var actualCity = App.CurrentApp?.Weather.Current?.City ?? string.Empty;
        // The city reported by the weather service wins over the configured one, and the
        // configured city is used only while no result has a city. When neither has one, the "not
        // located" text is shown.
        var city = !string.IsNullOrWhiteSpace(actualCity) ? actualCity : settings.WeatherCity;
        var mode = settings.WeatherAutoLocate ? "自动定位" : "手动设置";
        if (!string.IsNullOrWhiteSpace(city))
        {
            WeatherCurrentCityText.Text = $"当前城市：{city}（{mode}）";
        }
        else
        {
            WeatherCurrentCityText.Text = "当前城市：未定位（" + mode + "）";
        }
    }

    private void OnWeatherAutoLocateToggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.CurrentApp is null)
        {
            return;
        }
        var enabled = WeatherAutoLocateSwitch.IsChecked == true;
        App.CurrentApp.Settings.WeatherAutoLocate = enabled;
        App.CurrentApp.SaveSettings();
        UpdateWeatherStatusText();
        // Only turning auto-locate on forces a refresh. Turning it off keeps the last city until
        // the user picks one or refreshes.
        if (enabled)
        {
            SetWeatherSearchStatus("正在自动定位当前位置…");
            // Not awaited. The result arrives through the Weather.Updated event, which updates the
            // status text.
            App.CurrentApp.Weather.RefreshAsync(force: true);
        }
    }

    private void OnWeatherRefreshClick(object sender, RoutedEventArgs e)
    {
        if (App.CurrentApp is null)
        {
            return;
        }
        SetWeatherSearchStatus(App.CurrentApp.Settings.WeatherAutoLocate
            ? "正在重新定位并刷新天气…"
            : "正在刷新天气…");
        App.CurrentApp.Weather.RefreshAsync(force: true);
    }

    private void OnWeatherCitySearchTextChanged(object sender, TextChangedEventArgs e)
    {
        if (WeatherCitySearchPlaceholder is not null)
        {
            // Shows the placeholder hint only while the box is empty. The text is not trimmed, so
            // a box holding only spaces hides it.
            WeatherCitySearchPlaceholder.Visibility = string.IsNullOrEmpty(WeatherCitySearchBox.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    private void OnWeatherCitySearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Started without awaiting. The search method handles its own errors and cancellation,
            // so nothing escapes the key handler.
            _ = RunWeatherCitySearchAsync();
        }
    }

    private void OnWeatherCitySearchClick(object sender, RoutedEventArgs e)
    {
        _ = RunWeatherCitySearchAsync();
    }

    private void SetWeatherSearchStatus(string message)
    {
        if (WeatherSearchStatus is null)
        {
            return;
        }
        // Blank messages hide the status line completely, instead of leaving an empty line that
        // still takes space.
        if (string.IsNullOrWhiteSpace(message))
        {
            WeatherSearchStatus.Visibility = Visibility.Collapsed;
            WeatherSearchStatus.Text = string.Empty;
        }
        else
        {
            WeatherSearchStatus.Text = message;
            WeatherSearchStatus.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Runs one search at a time. Starting a new one cancels the previous token, so older results
    /// never overwrite newer ones.
    /// </summary>
    private async Task RunWeatherCitySearchAsync()
    {
        if (App.CurrentApp is null || WeatherCitySearchBox is null)
        {
            return;
        }
        var query = WeatherCitySearchBox.Text.Trim();
        // An empty or whitespace-only query makes no request and hides any earlier results.
        if (query.Length == 0)
        {
            SetWeatherSearchStatus("请输入要搜索的城市或区县名称。");
            WeatherSearchResultsBorder.Visibility = Visibility.Collapsed;
            return;
        }

        // The old source is cancelled, then disposed, then replaced. The old search still holds
        // its token and sees the cancellation once its await returns.
        _weatherSearchCts?.Cancel();
        _weatherSearchCts?.Dispose();
        _weatherSearchCts = new System.Threading.CancellationTokenSource();
        var ct = _weatherSearchCts.Token;
        // The search button stays disabled while this search runs. The finally block turns it back
        // on.
        WeatherCitySearchBtn.IsEnabled = false;
        SetWeatherSearchStatus("正在搜索“" + query + "”…");
        // Old results are cleared before the request, so results from an earlier query are never
        // left showing during a new search.
        WeatherSearchResultsPanel.Children.Clear();
        WeatherSearchResultsBorder.Visibility = Visibility.Collapsed;
        try
        {
            var results = await App.CurrentApp.Weather.SearchCitiesAsync(query, ct);
            // After the await, the panel may have been unloaded or a newer search started. Either
            // way, this stale result is dropped without touching the UI.
            if (ct.IsCancellationRequested || _disposed)
            {
                return;
            }
            if (results.Count == 0)
            {
                SetWeatherSearchStatus("未找到与“" + query + "”匹配的城市或区县，请尝试输入完整地名。");
                return;
            }
            SetWeatherSearchStatus($"找到 {results.Count} 个匹配结果，点击即可应用：");
            foreach (var candidate in results)
            {
                WeatherSearchResultsPanel.Children.Add(BuildWeatherCandidateButton(candidate));
            }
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
            // After dispose the controls are left alone. Otherwise the button comes back on
            // whether the search succeeded, failed or was cancelled.
            if (!_disposed)
            {
                WeatherCitySearchBtn.IsEnabled = true;
            }
        }
    }

    private Button BuildWeatherCandidateButton(WeatherLocationCandidate candidate)
    {
        var stack = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var nameText = new System.Windows.Controls.TextBlock
        {
            Text = candidate.DisplayName,
            FontSize = 12.5,
            FontWeight = System.Windows.FontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        // A resource reference, not a fixed brush, so the result text follows later theme changes.
        nameText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Desktop.Text");
        stack.Children.Add(nameText);
        // The region is added only when present. The two leading spaces separate it from the name
        // in the same row.
        if (!string.IsNullOrWhiteSpace(candidate.Region))
        {
            var regionText = new System.Windows.Controls.TextBlock
            {
                Text = "  " + candidate.Region,
                FontSize = 11.5,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            regionText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Desktop.Muted");
            stack.Children.Add(regionText);
        }
        var button = new System.Windows.Controls.Button
        {
            Content = stack,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new System.Windows.Thickness(0),
            Padding = new System.Windows.Thickness(10, 7, 10, 7),
            Cursor = System.Windows.Input.Cursors.Hand,
            Focusable = false,
            Margin = new System.Windows.Thickness(0, 1, 0, 1),
            Style = (System.Windows.Style)FindResource("SectionNavBtn"),
        };
        // Each button captures its own candidate. The click applies that candidate and no other.
        button.Click += (_, _) => ApplyWeatherCandidate(candidate);
        return button;
    }

    private void ApplyWeatherCandidate(WeatherLocationCandidate candidate)
    {
        if (App.CurrentApp is null)
        {
            return;
        }
        // `_loading` is held while the switch is unchecked, so OnWeatherAutoLocateToggled returns
        // early instead of saving and refreshing on its own. This method then saves once and
        // refreshes once.
        _loading = true;
        try
        {
            var settings = App.CurrentApp.Settings;
            settings.WeatherAutoLocate = false;
            // The city name and coordinates are stored together with auto-locate off, so the next
            // refresh uses this exact location.
            settings.WeatherCity = candidate.CityName;
            settings.WeatherLat = candidate.Lat;
            settings.WeatherLon = candidate.Lon;
            if (WeatherAutoLocateSwitch is not null)
            {
                WeatherAutoLocateSwitch.IsChecked = false;
            }
        }
        finally
        {
            _loading = false;
        }
        App.CurrentApp.SaveSettings();
        UpdateWeatherStatusText();
        WeatherSearchResultsBorder.Visibility = Visibility.Collapsed;
        SetWeatherSearchStatus("已切换至：" + candidate.CityName + "，正在更新天气…");
        // Forced so the new city's weather is fetched at once. Its update then refreshes the
        // status text through OnWeatherUpdated.
        App.CurrentApp.Weather.RefreshAsync(force: true);
    }
}
