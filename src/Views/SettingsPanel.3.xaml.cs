/*
 * Implements the settings control. A side column of five nav buttons picks which one of five
 * detail panes is shown, and each control's change handler writes straight into the shared App
 * settings object, then pushes the change to the matching live service or window. Toggles and
 * combos save at once. Slider changes only restart a 500 ms debounce timer, and its tick,
 * unloading or disposal writes the settings, appearance and desktop-experience stores together.
 * Two guard flags, _loading and _syncingAppearance, are raised while code itself fills the
 * controls, so the change events this causes are ignored instead of being treated as user edits.
 * Theme and appearance events are subscribed on load, dropped on unload or dispose, and re-sync
 * the theme buttons and appearance controls through the dispatcher.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Snip;
using SydaFen.Services.Win32;
using WpfKeyMod = System.Windows.Input.ModifierKeys;

namespace SydaFen.Views;

/// <summary>
/// 设置面板 —— 外观 / 通用 / 程序坞 / 截图 / 关于。
/// 左侧列表切换右侧单列详情。
/// </summary>
public partial class SettingsPanel : UserControl, IDisposable
{
    /// <summary>滑动/输入类设置的合并保存定时器</summary>
    private readonly DispatcherTimer _saveDebounce;
    /// <summary>
    /// Optional callbacks supplied by the host; when set, OnEditWidgets and OnOpenGlassStudioClick
    /// call them instead of going to the App directly.
    /// </summary>
    private readonly Action? _onRequestWidgets;
    private readonly Action? _onRequestOpenGlassStudio;
    /// <summary>
    /// True only while SyncAppearanceState writes into the glass, material, opacity and blur
    /// controls, so their handlers skip those programmatic value changes.
    /// </summary>
    private bool _syncingAppearance;
    /// <summary>
    /// Keeps the static event subscription to a single handler: Loaded can fire more than once, and
    /// without this flag each load would attach OnThemeChanged again.
    /// </summary>
    private bool _subscribed;
    /// <summary>
    /// Once set by Dispose, OnLoaded, ApplyTheme and any queued theme callback return without
    /// touching the controls.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Passes no callbacks, so widget and glass-studio requests fall back to the App's own methods.
    /// </summary>
    public SettingsPanel() : this(null, null) { }

    internal SettingsPanel(Action? onRequestWidgets, Action? onRequestOpenGlassStudio)
    {
        _onRequestWidgets = onRequestWidgets;
        _onRequestOpenGlassStudio = onRequestOpenGlassStudio;
        // The _loading field initializer has already run and is true, so value-change events
        // raised while InitializeComponent builds the XAML return early and never reach
        // RestartSaveTimer before _saveDebounce exists.
        InitializeComponent();
        // Called again in OnLoaded and ApplyTheme; once a fallback is stored in this control's
        // Resources, later lookups find it, so repeated calls add nothing.
        EnsureDesktopSurfaceFallbacks();
        // Every slider change restarts this timer, so it fires 500 ms after the last change;
        // dragging a slider for two seconds ends in one save rather than one per step.
        _saveDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _saveDebounce.Tick += (_, _) => FlushPendingSave();
        _loading = false;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>当前选中的分区。</summary>
    internal string ActiveSection => _activeSection;

    /// <summary>
    /// Runs on every load: re-adds fallbacks, subscribes once, then refills every control from the
    /// current settings.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_disposed) return;
        EnsureDesktopSurfaceFallbacks();
        if (!_subscribed)
        {
            _subscribed = true;
            ThemeService.ThemeChanged += OnThemeChanged;
            AppearanceService.Changed += OnThemeChanged;
        }
        LoadState();
        // Queued with BeginInvoke so the readability pass runs after this handler returns, with
        // the values written by LoadState already in place.
        Dispatcher.BeginInvoke(() => GlassReadability.Apply(this, force: false));
    }

    /// <summary>
    /// Unsubscribes without setting _disposed, so a later Loaded subscribes again; hotkeys are
    /// resumed in case a hotkey box still had them suspended, and any pending debounced save is
    /// written now.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_subscribed)
        {
            _subscribed = false;
            ThemeService.ThemeChanged -= OnThemeChanged;
            AppearanceService.Changed -= OnThemeChanged;
        }
        App.CurrentApp?.ResumeHotkeys();
        FlushPendingSave();
    }

    /// <summary>
    /// A second call returns immediately because _disposed is already set.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_subscribed)
        {
            _subscribed = false;
            ThemeService.ThemeChanged -= OnThemeChanged;
            AppearanceService.Changed -= OnThemeChanged;
        }
        FlushPendingSave();
    }

    /// <summary>将待保存的数值立即落盘。</summary>
    private void FlushPendingSave()
    {
        // IsEnabled means a debounced save is still waiting, and it must be read before Stop
        // clears it; with nothing pending or no App, nothing is written, so flushes from tick,
        // unload and dispose don't repeat a save.
        var hadPending = _saveDebounce.IsEnabled;
        _saveDebounce.Stop();
        if (!hadPending || App.CurrentApp is null) return;

        // Appearance state is copied into the settings object before the settings are saved;
        // desktop-experience values such as the desktop blur radius are saved through their own
        // store.
        AppearanceService.SyncToSettings();
        App.CurrentApp.SaveSettings();
        DesktopExperienceSettings.SaveAsync();
    }

    // ==================== 主题 / 外观 ====================

    public void ApplyTheme()
    {
        // Lets a host refresh theming on demand: fallbacks, theme button highlights and appearance
        // controls.
        if (_disposed) return;
        EnsureDesktopSurfaceFallbacks();
        UpdateThemeButtonSelection();
        SyncAppearanceState();
    }

    /// <summary>
    /// 找不到对应资源时，给桌面 Surface 提供稳定的深色回退色，
    /// 避免卡片/开关因缺少资源而无法正常显示。
    /// </summary>
    private void EnsureDesktopSurfaceFallbacks()
    {
        // TryFindResource searches this control, its ancestors and application resources; a local
        // fallback is added only when the key is missing or its value is not of the expected type.
        if (TryFindResource("Desktop.AccentSoft") is not Brush)
            Resources["Desktop.AccentSoft"] = new SolidColorBrush(Color.FromArgb(72, 56, 189, 248));
        if (TryFindResource("Desktop.Accent") is not Brush)
            Resources["Desktop.Accent"] = new SolidColorBrush(Color.FromRgb(56, 189, 248));
        if (TryFindResource("Desktop.Border") is not Brush)
            Resources["Desktop.Border"] = new SolidColorBrush(Color.FromArgb(46, 255, 255, 255));
        if (TryFindResource("Desktop.Card") is not Brush)
            Resources["Desktop.Card"] = new SolidColorBrush(Color.FromArgb(42, 30, 41, 59));
        if (TryFindResource("Desktop.Text") is not Brush)
            Resources["Desktop.Text"] = Brushes.White;
        if (TryFindResource("Desktop.Muted") is not Brush)
            Resources["Desktop.Muted"] = new SolidColorBrush(Color.FromArgb(220, 226, 232, 240));
        if (TryFindResource("Glass.Inset") is not Brush)
            Resources["Glass.Inset"] = new SolidColorBrush(Color.FromArgb(36, 255, 255, 255));
        if (TryFindResource("Glass.Hover") is not Brush)
            Resources["Glass.Hover"] = new SolidColorBrush(Color.FromArgb(56, 255, 255, 255));
        // The fallback switch style is an empty ToggleButton style, so elements that reference
        // MacSwitch still resolve a Style and get the default toggle look.
        if (TryFindResource("MacSwitch") is not Style)
            Resources["MacSwitch"] = new Style(typeof(System.Windows.Controls.Primitives.ToggleButton));
    }

    /// <summary>
    /// Without a running App this returns a new AppSettings each time, so the controls show default
    /// values.
    /// </summary>
    private static AppSettings CurrentSettings => App.CurrentApp?.Settings ?? new AppSettings();

    // ==================== 侧边导航 ====================

    private bool _loading = true;
    /// <summary>当前激活分区：appearance / general / dock / snip / about。</summary>
    private string _activeSection = "appearance";

    private void OnNavClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        // Maps the clicked button's name to a section key; NavAppearance and any unrecognised
        // button both fall to "appearance".
        string key = btn.Name switch
        {
            nameof(NavGeneral) => "general",
            nameof(NavDock) => "dock",
            nameof(NavSnip) => "snip",
            nameof(NavAbout) => "about",
            _ => "appearance"
        };
        ActivateSection(key);
    }

    /// <summary>切换右侧详情区到指定分区（appearance / general / dock / snip / about）。</summary>
    internal void ActivateSection(string key)
    {
        // For each known key exactly one pane is visible and one nav button is tagged; an unknown
        // key collapses every pane and clears every tag, while _activeSection still records it.
        _activeSection = key;
        PaneAppearance.Visibility = key == "appearance" ? Visibility.Visible : Visibility.Collapsed;
        PaneGeneral.Visibility = key == "general" ? Visibility.Visible : Visibility.Collapsed;
        PaneDock.Visibility = key == "dock" ? Visibility.Visible : Visibility.Collapsed;
        PaneSnip.Visibility = key == "snip" ? Visibility.Visible : Visibility.Collapsed;
        PaneAbout.Visibility = key == "about" ? Visibility.Visible : Visibility.Collapsed;

        // 侧栏选中态由 Tag="active" 驱动
        NavAppearance.Tag = key == "appearance" ? "active" : null;
        NavGeneral.Tag    = key == "general"    ? "active" : null;
        NavDock.Tag       = key == "dock"       ? "active" : null;
        NavSnip.Tag       = key == "snip"       ? "active" : null;
        NavAbout.Tag      = key == "about"      ? "active" : null;

        // Each switch starts the new pane at the top instead of keeping the previous pane's scroll
        // offset.
        ContentScroller?.ScrollToTop();
        Dispatcher.BeginInvoke(() => GlassReadability.Apply(this, force: false));
    }

    // ==================== 加载状态 ====================

    public void LoadState()
    {
        // _loading stays true for every control write below, and the finally clears it even if a
        // read throws, so the handlers are not left disabled.
        _loading = true;
        try
        {
            var s = CurrentSettings;

            // With a running App the switch shows what AutoStartService reports, not the stored
            // flag; the stored flag is used only without an App.
            AutoStartSwitch.IsChecked = App.CurrentApp != null
                ? AutoStartService.IsEnabled()
                : s.AutoStartWithWindows;
            HideTaskbarSwitch.IsChecked = s.HideTaskbarOnStart;
            HideDesktopIconsSwitch.IsChecked = s.HideDesktopIcons;

            DockIconScaleSlider.Value = s.DockIconScale;
            // A scale of 1.25 is shown as 125%.
            DockIconScaleValue.Text = $"{s.DockIconScale * 100:0}%";
            ScaleSlider.Value = s.DockMaxScale;
            // A max scale of 1.5 is shown as 1.5×.
            ScaleValue.Text = $"{s.DockMaxScale:0.0}×";

            LaunchpadIconSlider.Value = s.LaunchpadIconSize;
            LaunchpadIconValue.Text = $"{s.LaunchpadIconSize}px";

            FileZoneSwitch.IsChecked = s.ShowFileZone;
            FileZoneWidthSlider.Value = s.FileZoneWidth;
            FileZoneWidthValue.Text = $"{s.FileZoneWidth:0}px";
            OrganizeFilesSwitch.IsChecked = s.OrganizeDesktopFiles;

            // 各界面透明度
            DockOpacitySlider.Value = s.DockOpacity;
            // Pct shows whole percents, e.g. 0.856 is shown as 86%.
            DockOpacityValue.Text = Pct(s.DockOpacity);
            GlobalOpacitySlider.Value = AppearanceService.GlobalOpacity;
            GlobalOpacityValue.Text = Pct(AppearanceService.GlobalOpacity);
            // 文件暂放区 / 桌面小组件：是否跟随全局透明度
            FileZoneUseGlobalSwitch.IsChecked = s.FileZoneUseGlobalOpacity;
            WidgetUseGlobalSwitch.IsChecked = s.WidgetUseGlobalOpacity;
            // A slider is disabled while its surface follows the global opacity, but its override
            // value is still loaded, so the slider shows it when the switch is turned off.
            FileZoneOpacitySlider.IsEnabled = !s.FileZoneUseGlobalOpacity;
            WidgetOpacitySlider.IsEnabled = !s.WidgetUseGlobalOpacity;
            FileZoneOpacitySlider.Value = s.FileZoneOpacityOverride;
            WidgetOpacitySlider.Value = s.WidgetOpacityOverride;

            SystemToolsSwitch.IsChecked = s.LaunchpadShowSystemTools;
            // The stored mode is normalised first; "autohide" maps to index 1, "off" to 2, and
            // anything else, "island" included, to 0, the reverse of OnTopBarModeChanged.
            var mode = DynamicIslandPolicy.NormalizeMode(s.TopBarMode);
            TopBarModeCombo.SelectedIndex = mode switch { "autohide" => 1, "off" => 2, _ => 0 };
            TopIslandMediaSwitch.IsChecked = s.TopIslandShowMedia;
            TopIslandPomodoroSwitch.IsChecked = s.TopIslandShowPomodoro;
            // These run inside the _loading window; SyncAppearanceState also raises
            // _syncingAppearance around its own writes.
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
    /// Math.Round rounds halves to even by default, so 0.125 becomes 12.5 and then 12%, while 0.135
    /// gives 14%.
    /// </summary>
    private static string Pct(double v) => $"{Math.Round(v * 100)}%";

    private void SyncAppearanceState()
    {
        // If either named control is null, nothing is synced and the guard flag is never raised.
        if (GlobalGlassSwitch is null || MaterialStyleCombo is null) return;
        _syncingAppearance = true;
        try
        {
            var s = CurrentSettings;
            GlobalGlassSwitch.IsChecked = s.LiquidGlassEnabled;
            // Material names map "frosted" to 1, "tinted" to 2 and anything else to 0;
            // OnMaterialStyleChanged reads the chosen item's Tag rather than this index.
            MaterialStyleCombo.SelectedIndex = ClearGlassService.MaterialStyle switch
            {
                "frosted" => 1,
                "tinted" => 2,
                _ => 0
            };
            GlobalOpacitySlider.Value = AppearanceService.GlobalOpacity;
            GlobalOpacityValue.Text = $"{AppearanceService.GlobalOpacity:P0}";

            // Each blur slider and each label is null-checked on its own, and a missing one is
            // skipped.
            if (DesktopBlurSlider is not null)
            {
                DesktopBlurSlider.Value = s.GlassBlurRadius;
                if (DesktopBlurValue is not null) DesktopBlurValue.Text = $"{s.GlassBlurRadius:F0}px";
            }
            if (WorkbenchBlurSlider is not null)
            {
                WorkbenchBlurSlider.Value = s.WorkbenchBlurRadius;
                if (WorkbenchBlurValue is not null) WorkbenchBlurValue.Text = $"{s.WorkbenchBlurRadius:F0}px";
            }
        }
        finally
        {
            _syncingAppearance = false;
        }
    }

    private void OnDesktopBlurChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading || _syncingAppearance) return;
        // The radius is rounded to whole pixels, e.g. 12.6 becomes 13, stored in
        // DesktopExperienceSettings, applied at once via ThemeService, and written to disk by the
        // debounced flush.
        var v = Math.Round(e.NewValue);
        if (DesktopBlurValue is not null) DesktopBlurValue.Text = $"{v:0}px";
        DesktopExperienceSettings.BlurRadius = v;
        ThemeService.SetBlur(v);
        RestartSaveTimer();
    }

    private void OnWorkbenchBlurChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading || _syncingAppearance) return;
        var v = Math.Round(e.NewValue);
        if (WorkbenchBlurValue is not null) WorkbenchBlurValue.Text = $"{v:0}px";
        ThemeService.SetWorkbenchBlur(v);
        // The launchpad wallpaper is refreshed, if a launchpad exists, so the new workbench blur
        // shows immediately.
        App.CurrentApp?.Launchpad?.RefreshWallpaperForSettings();
        RestartSaveTimer();
    }

    private void OnGlobalGlassChanged(object sender, RoutedEventArgs e)
    {
        if (_loading || _syncingAppearance || App.CurrentApp is null) return;
        // Saved immediately rather than debounced; the glass service is refreshed before the App
        // redraws its glass surfaces.
        App.CurrentApp.Settings.LiquidGlassEnabled = GlobalGlassSwitch.IsChecked == true;
        ClearGlassService.Refresh();
        App.CurrentApp.RefreshGlassSurfaces();
        App.CurrentApp.SaveSettings();
    }

    private void OnMaterialStyleChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _syncingAppearance || App.CurrentApp is null) return;
        // The style string comes from the selected item's Tag, and items without a string Tag are
        // ignored; this handler does no save of its own.
        if (MaterialStyleCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string style) return;
        AppearanceService.SetMaterialStyle(style);
    }

    // ==================== 自启 / 托盘设置 ====================

    private void OnAutoStartToggled(object sender, RoutedEventArgs e)
    {
        // The stored flag and the system auto-start state are both updated before saving.
        if (_loading || App.CurrentApp is null) return;
        var on = AutoStartSwitch.IsChecked == true;
        App.CurrentApp.Settings.AutoStartWithWindows = on;
        AutoStartService.SetEnabled(on);
        App.CurrentApp.SaveSettings();
    }

    private void OnHideTaskbarToggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.CurrentApp is null) return;
        App.CurrentApp.Settings.HideTaskbarOnStart = HideTaskbarSwitch.IsChecked == true;
        App.CurrentApp.SaveSettings();
    }

    private void OnHideDesktopIconsToggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.CurrentApp is null) return;
        // The setting is saved first, then desktop icons are hidden or shown to match.
        var hide = HideDesktopIconsSwitch.IsChecked == true;
        App.CurrentApp.Settings.HideDesktopIcons = hide;
        App.CurrentApp.SaveSettings();
        DesktopIconsService.Apply(hide);
    }

    // ==================== 截图设置 ====================

    private void SyncSnipSettings()
    {
        // Called from LoadState while _loading is true, so the combo and slider writes here do not
        // reach the save handlers.
        var s = CurrentSettings;
        SnipHotkeyBox.Text = HotkeyService.Format(s.SnipHotkeyModifiers, s.SnipHotkeyKey);
        PinHotkeyBox.Text = HotkeyService.Format(s.PinHotkeyModifiers, s.PinHotkeyKey);
        SnipDirBox.Text = s.SnipSaveDirectory;
        // A null format counts as "png"; matching trims and ignores case, so " JPG " selects index
        // 1 and any unknown value selects 0.
        SnipFormatCombo.SelectedIndex = (s.SnipImageFormat ?? "png").Trim().ToLowerInvariant() switch
        {
            "jpg" => 1,
            "bmp" => 2,
            _ => 0
        };
        // Quality is clamped to 10–100 for display only, e.g. a stored 5 shows as 10; the stored
        // value is left as it is.
        SnipQualitySlider.Value = Math.Clamp(s.SnipJpegQuality, 10, 100);
        // The quality slider is enabled only when the stored format is "jpg", compared ignoring
        // case.
        SnipQualitySlider.IsEnabled = string.Equals(s.SnipImageFormat, "jpg", StringComparison.OrdinalIgnoreCase);
        SnipQualityValue.Text = $"JPG 质量 {Math.Clamp(s.SnipJpegQuality, 10, 100)}（仅 JPG 生效）";
        HotkeyConflictText.Text = App.CurrentApp?.HotkeyStatus ?? string.Empty;
    }

    private void OnHotkeyBoxFocus(object sender, RoutedEventArgs e)
    {
        // Global hotkeys are suspended while a hotkey box has focus, so pressing a registered
        // combination is captured here instead of firing it; they are resumed on lost focus and on
        // unload.
        App.CurrentApp?.SuspendHotkeys();
        if (sender is TextBox box) box.SelectAll();
    }

    private void OnHotkeyBoxLostFocus(object sender, RoutedEventArgs e) => App.CurrentApp?.ResumeHotkeys();

    private void OnHotkeyPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Every key press is swallowed first, so no key edits the box text directly, modifier-only
        // presses included.
        e.Handled = true;
        if (sender is not TextBox box || App.CurrentApp is null) return;

        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        // A lone modifier press returns without saving, so the box waits for the non-modifier key
        // that completes the combination.
        if (key is System.Windows.Input.Key.LeftCtrl or System.Windows.Input.Key.RightCtrl
            or System.Windows.Input.Key.LeftAlt or System.Windows.Input.Key.RightAlt
            or System.Windows.Input.Key.LeftShift or System.Windows.Input.Key.RightShift
            or System.Windows.Input.Key.LWin or System.Windows.Input.Key.RWin)
        {
            return;
        }

        // Each held modifier sets one bit: Ctrl 0x2, Alt 0x1, Shift 0x4, Win 0x8; Ctrl+Shift+A
        // gives mods 0x6 together with A's virtual-key code.
        uint mods = 0;
        var state = System.Windows.Input.Keyboard.Modifiers;
        if (state.HasFlag(WpfKeyMod.Control)) mods |= 0x0002;
        if (state.HasFlag(WpfKeyMod.Alt)) mods |= 0x0001;
        if (state.HasFlag(WpfKeyMod.Shift)) mods |= 0x0004;
        if (state.HasFlag(WpfKeyMod.Windows)) mods |= 0x0008;

        uint vk = (uint)System.Windows.Input.KeyInterop.VirtualKeyFromKey(key);
        var s = App.CurrentApp.Settings;
        // Any box other than SnipHotkeyBox is treated as the pin hotkey box.
        if (box == SnipHotkeyBox)
        {
            s.SnipHotkeyModifiers = mods;
            s.SnipHotkeyKey = vk;
        }
        else
        {
            s.PinHotkeyModifiers = mods;
            s.PinHotkeyKey = vk;
        }

        // After saving, hotkeys are reloaded and the status text is read again from the App, so it
        // reflects the new registration.
        box.Text = HotkeyService.Format(mods, vk);
        App.CurrentApp.SaveSettings();
        App.CurrentApp.ReloadHotkeys();
        HotkeyConflictText.Text = App.CurrentApp.HotkeyStatus;
    }

    private void OnClearSnipHotkey(object sender, RoutedEventArgs e)
    {
        if (App.CurrentApp is null) return;
        var s = App.CurrentApp.Settings;
        // Zero modifiers and a zero key mark the hotkey as cleared; the box shows whatever Format
        // returns for (0, 0).
        s.SnipHotkeyModifiers = 0;
        s.SnipHotkeyKey = 0;
        SnipHotkeyBox.Text = HotkeyService.Format(0, 0);
        App.CurrentApp.SaveSettings();
        App.CurrentApp.ReloadHotkeys();
        HotkeyConflictText.Text = App.CurrentApp.HotkeyStatus;
    }

    private void OnClearPinHotkey(object sender, RoutedEventArgs e)
    {
        if (App.CurrentApp is null) return;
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
        // Both guards live until the method returns, so they cover the modal folder dialog;
        // outside the hub window the cast yields null and that using disposes nothing.
        using var _ = SnipDismissalGuard.Enter();
        using var __ = (System.Windows.Window.GetWindow(this) as SydaFen.Views.Hub.UtilityHubWindow)?.SuppressAutoHide(0);
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "选择截图保存目录",
            UseDescriptionForTitle = true
        };
        // Cancelling or picking a blank path leaves both the text box and the settings unchanged.
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK
            || string.IsNullOrWhiteSpace(dialog.SelectedPath)) return;
        SnipDirBox.Text = dialog.SelectedPath;
        if (App.CurrentApp is not null)
        {
            App.CurrentApp.Settings.SnipSaveDirectory = dialog.SelectedPath;
            App.CurrentApp.SaveSettings();
        }
    }

    private void OnSnipDirEnter(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only Enter commits: it saves the path, clears keyboard focus and marks the key handled.
        if (e.Key != System.Windows.Input.Key.Enter) return;
        SaveSnipDir();
        System.Windows.Input.Keyboard.ClearFocus();
        e.Handled = true;
    }

    private void OnSnipDirLostFocus(object sender, RoutedEventArgs e) => SaveSnipDir();

    private void SaveSnipDir()
    {
        // The text is trimmed and stored as is; an empty box stores an empty string.
        if (_loading || App.CurrentApp is null) return;
        App.CurrentApp.Settings.SnipSaveDirectory = SnipDirBox.Text.Trim();
        App.CurrentApp.SaveSettings();
    }

    private void OnSnipFormatChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || App.CurrentApp is null) return;
        var s = App.CurrentApp.Settings;
        // Index 1 gives "jpg", 2 gives "bmp", anything else "png", the reverse of
        // SyncSnipSettings; the quality slider is enabled for jpg only.
        s.SnipImageFormat = SnipFormatCombo.SelectedIndex switch { 1 => "jpg", 2 => "bmp", _ => "png" };
        SnipQualitySlider.IsEnabled = s.SnipImageFormat == "jpg";
        App.CurrentApp.SaveSettings();
    }

    private void OnSnipQualityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        // The label updates even without an App; the value itself is persisted only through the
        // debounce timer.
        var v = (int)Math.Round(e.NewValue);
        SnipQualityValue.Text = $"JPG 质量 {v}（仅 JPG 生效）";
        if (App.CurrentApp is null) return;
        App.CurrentApp.Settings.SnipJpegQuality = v;
        RestartSaveTimer();
    }

    // ==================== Dock 设置 ====================

    private void OnDockIconScaleChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        // Kept to two decimals, e.g. 0.876 becomes 0.88 and is shown as 88%, then applied to the
        // dock at once.
        var v = Math.Round(e.NewValue, 2);
        DockIconScaleValue.Text = $"{v * 100:0}%";
        if (App.CurrentApp is null) return;
        App.CurrentApp.Settings.DockIconScale = v;
        App.CurrentApp.Dock?.SetIconScale(v);
        RestartSaveTimer();
    }

    private void OnScaleChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        // Kept to one decimal, e.g. 1.46 becomes 1.5 and is shown as 1.5×.
        var v = Math.Round(e.NewValue, 1);
        ScaleValue.Text = $"{v:0.0}×";
        if (App.CurrentApp is null) return;
        App.CurrentApp.Settings.DockMaxScale = v;
        App.CurrentApp.Dock?.SetMaxScale(v);
        RestartSaveTimer();
    }

    private void OnLaunchpadIconChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        // Rounded before the cast, so 64.4 becomes 64 and 64.6 becomes 65.
        var v = (int)Math.Round(e.NewValue);
        LaunchpadIconValue.Text = $"{v}px";
        if (App.CurrentApp is null) return;
        App.CurrentApp.Settings.LaunchpadIconSize = v;
        App.CurrentApp.ApplyLaunchpadIconSize();
        RestartSaveTimer();
    }

    private void OnTopBarModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || App.CurrentApp is null) return;
        // Index 1 gives "autohide", 2 gives "off", anything else "island".
        var mode = TopBarModeCombo.SelectedIndex switch { 1 => "autohide", 2 => "off", _ => "island" };
        App.CurrentApp.Settings.TopBarMode = mode;
        App.CurrentApp.SaveSettings();
        App.CurrentApp.ApplyTopBarMode();
    }

    private void OnTopIslandFeatureToggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.CurrentApp is null) return;
        var settings = App.CurrentApp.Settings;
        // Both flags are read from their switches each time, so this one handler can serve both
        // switches.
        settings.TopIslandShowMedia = TopIslandMediaSwitch.IsChecked == true;
        settings.TopIslandShowPomodoro = TopIslandPomodoroSwitch.IsChecked == true;
        App.CurrentApp.SaveSettings();
        App.CurrentApp.ApplyTopBarMode();
    }

    private void OnEditWidgets(object sender, RoutedEventArgs e)
    {
        // The host callback takes priority; the App's widget gallery is the fallback.
        if (_onRequestWidgets is not null)
        {
            _onRequestWidgets();
            return;
        }
        App.CurrentApp?.ShowWidgetGallery();
    }

    private void OnFileZoneToggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.CurrentApp is null) return;
        App.CurrentApp.Settings.ShowFileZone = FileZoneSwitch.IsChecked == true;
        App.CurrentApp.SaveSettings();
        App.CurrentApp.ApplyFileZoneVisibility();
    }

    private void OnFileZoneWidthChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        // The width is rounded to whole pixels and the file zone layout is reapplied before the
        // debounced save.
        var v = Math.Round(e.NewValue);
        FileZoneWidthValue.Text = $"{v:0}px";
        if (App.CurrentApp is null) return;
        App.CurrentApp.Settings.FileZoneWidth = v;
        App.CurrentApp.ApplyFileZoneLayout();
        RestartSaveTimer();
    }

    private void OnOrganizeToggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.CurrentApp is null) return;
        App.CurrentApp.Settings.OrganizeDesktopFiles = OrganizeFilesSwitch.IsChecked == true;
        App.CurrentApp.SaveSettings();
        // Organising runs only when the switch is turned on; turning it off only stores the flag.
        if (OrganizeFilesSwitch.IsChecked == true)
            DesktopFileService.Organize();
    }

    // ==================== Appearance 设置 ====================

    private void OnOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // One handler serves all four opacity sliders, told apart by sender; values are kept to
        // two decimals.
        if (_loading || _syncingAppearance) return;
        var v = Math.Round(e.NewValue, 2);
        if (sender == DockOpacitySlider)
        {
            DockOpacityValue.Text = Pct(v);
            if (App.CurrentApp is not null)
            {
                App.CurrentApp.Settings.DockOpacity = v;
                App.CurrentApp.Dock?.SetBackgroundOpacity(v);
            }
        }
        else if (sender == GlobalOpacitySlider)
        {
            GlobalOpacityValue.Text = Pct(v);
            AppearanceService.SetGlobalOpacity(v);
        }
        else if (sender == FileZoneOpacitySlider)
        {
            if (App.CurrentApp is not null) App.CurrentApp.Settings.FileZoneOpacityOverride = v;
            // The override is stored, then the current global opacity is passed back unchanged, so
            // SetGlobalOpacity runs again after the override changes.
            AppearanceService.SetGlobalOpacity(AppearanceService.GlobalOpacity);
        }
        else if (sender == WidgetOpacitySlider)
        {
            if (App.CurrentApp is not null) App.CurrentApp.Settings.WidgetOpacityOverride = v;
            AppearanceService.SetGlobalOpacity(AppearanceService.GlobalOpacity);
        }
        // All four paths end in the shared debounced save, even when no App exists.
        RestartSaveTimer();
    }

    private void OnOpenGlassStudioClick(object sender, RoutedEventArgs e)
    {
        if (_onRequestOpenGlassStudio is not null)
        {
            _onRequestOpenGlassStudio();
            return;
        }
        App.CurrentApp?.OpenGlassStudio();
    }

    private void OnFileZoneGlobalToggled(object sender, RoutedEventArgs e)
    {
        // Unlike the opacity sliders, these switches save immediately; the matching slider is
        // disabled while the global value is followed.
        if (_loading) return;
        var useGlobal = FileZoneUseGlobalSwitch.IsChecked == true;
        FileZoneOpacitySlider.IsEnabled = !useGlobal;
        if (App.CurrentApp is not null) App.CurrentApp.Settings.FileZoneUseGlobalOpacity = useGlobal;
        AppearanceService.SetGlobalOpacity(AppearanceService.GlobalOpacity);
        App.CurrentApp?.SaveSettings();
    }

    private void OnWidgetGlobalToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var useGlobal = WidgetUseGlobalSwitch.IsChecked == true;
        WidgetOpacitySlider.IsEnabled = !useGlobal;
        if (App.CurrentApp is not null) App.CurrentApp.Settings.WidgetUseGlobalOpacity = useGlobal;
        AppearanceService.SetGlobalOpacity(AppearanceService.GlobalOpacity);
        App.CurrentApp?.SaveSettings();
    }

    // ==================== Launchpad 设置 ====================

    private void OnSystemToolsToggled(object sender, RoutedEventArgs e)
    {
        if (_loading || App.CurrentApp is null) return;
        App.CurrentApp.Settings.LaunchpadShowSystemTools = SystemToolsSwitch.IsChecked == true;
        App.CurrentApp.SaveSettings();
    }

    // ==================== 主题 ====================

    private void OnThemeChanged()
    {
        // The update runs later on this control's dispatcher and checks _disposed again when it
        // runs, since disposal may happen between the event and the queued call.
        Dispatcher.BeginInvoke(() =>
        {
            if (_disposed) return;
            UpdateThemeButtonSelection();
            SyncAppearanceState();
        });
    }

    private void OnSelectThemePreset(object sender, RoutedEventArgs e)
    {
        if (App.CurrentApp is null) return;
        if (sender is Button btn && btn.Tag is string key)
        {
            AppearanceService.ApplyAppearancePreset(key);
            UpdateThemeButtonSelection();
        }
    }

    private void OnSettingsPaletteColorClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string hex)
        {
            ThemeService.SetPaletteColor(hex);
            UpdateThemeButtonSelection();
        }
    }

    private void UpdateThemeButtonSelection()
    {
        // A theme without an Id counts as "liquid"; the id is compared, ignoring case, with each
        // theme button's Tag.
        var current = ThemeService.CurrentTheme?.Id?.ToLowerInvariant() ?? "liquid";
        var btns = new[] { SetThemeLiquid, SetThemeHyalite, SetThemePalette };
        if (SettingsPaletteBar is not null)
            SettingsPaletteBar.Visibility = Visibility.Visible;
        if (SettingsPaletteSwatches is not null)
        {
            // "#7FB2FF" is used as the selected swatch colour when no App is available.
            var selectedPalette = (Application.Current as App)?.Settings.ThemePaletteColor ?? "#7FB2FF";
            foreach (var dot in SettingsPaletteSwatches.Children.OfType<Button>())
            {
                var selected = current == "palette"
                    && string.Equals(dot.Tag as string, selectedPalette, StringComparison.OrdinalIgnoreCase);
                // ApplyTemplate lets FindName reach the template's ring even for swatches not yet
                // rendered; a swatch is ringed white only when the palette theme is active and its
                // Tag matches the saved colour, ignoring case.
                dot.ApplyTemplate();
                if (dot.Template?.FindName("ring", dot) is Border ring)
                    ring.BorderBrush = selected ? Brushes.White : Brushes.Transparent;
            }
        }
        foreach (var btn in btns)
        {
            if (btn is null) continue;
            var selected = string.Equals(btn.Tag as string, current, StringComparison.OrdinalIgnoreCase);
            // The selected button gets a 2.2 border in the current accent; the others get a
            // resource reference to Desktop.Border again, so they follow later theme changes.
            btn.BorderThickness = new Thickness(selected ? 2.2 : 1);
            if (selected)
                btn.BorderBrush = new SolidColorBrush(ThemeService.Accent);
            else
                btn.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");
        }
    }

    // ==================== 公共 ====================

    private void RestartSaveTimer()
    {
        // Stop then Start restarts the 500 ms countdown from zero, which is what collapses rapid
        // changes into one save.
        _saveDebounce.Stop();
        _saveDebounce.Start();
    }

    // ==================== 关于 / GitHub / 法务声明 ====================

    private void OnGithubLink(object sender, RequestNavigateEventArgs e)
    {
        // The link's URI is opened through the shell, so the system's default handler is used.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private void OnViewLicensesLink(object sender, RequestNavigateEventArgs e)
    {
        e.Handled = true;
        // The auto-hide guard, called with 1000 here and with 0 in OnBrowseSnipDir, lives until
        // this handler returns; outside the hub window it is null.
        using var _ = (System.Windows.Window.GetWindow(this) as SydaFen.Views.Hub.UtilityHubWindow)?.SuppressAutoHide(1000);
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        // Candidates are tried in order: .txt beside the executable, then two folders up, then .md
        // in the same two places; the first file found is opened, and the message box appears only
        // when none exists.
        foreach (var c in new[]
        {
            System.IO.Path.Combine(baseDir, "THIRD-PARTY-NOTICES.txt"),
            System.IO.Path.Combine(baseDir, "..", "..", "THIRD-PARTY-NOTICES.txt"),
            System.IO.Path.Combine(baseDir, "THIRD-PARTY-NOTICES.md"),
            System.IO.Path.Combine(baseDir, "..", "..", "THIRD-PARTY-NOTICES.md"),
        })
        {
            if (System.IO.File.Exists(c))
            {
                Process.Start(new ProcessStartInfo(System.IO.Path.GetFullPath(c)) { UseShellExecute = true });
                return;
            }
        }
        System.Windows.MessageBox.Show("未找到开源组件声明文件，可访问应用目录查看 THIRD-PARTY-NOTICES.txt。",
            "第三方开源组件声明", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    private void OnViewTermsPrivacyLink(object sender, RequestNavigateEventArgs e)
    {
        e.Handled = true;
        using var _ = (System.Windows.Window.GetWindow(this) as SydaFen.Views.Hub.UtilityHubWindow)?.SuppressAutoHide(1000);
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        // Two candidates are tried: the file beside the executable, then two folders up; the first
        // one that exists is opened through the shell.
        foreach (var c in new[]
        {
            System.IO.Path.Combine(baseDir, "PRIVACY-AND-TERMS.txt"),
            System.IO.Path.Combine(baseDir, "..", "..", "PRIVACY-AND-TERMS.txt")
        })
        {
            if (System.IO.File.Exists(c))
            {
                Process.Start(new ProcessStartInfo(System.IO.Path.GetFullPath(c)) { UseShellExecute = true });
                return;
            }
        }
        // Reached only when neither candidate file exists.
        System.Windows.MessageBox.Show(
            "用户服务协议与隐私政策文件可在应用安装目录或官方渠道查看 PRIVACY-AND-TERMS.txt。",
            "用户协议与隐私政策", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }
}
