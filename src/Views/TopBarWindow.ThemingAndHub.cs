/*
 * Drives the top bar's theming popup, its control-center popup and the life of the utility hub
 * window. SyncThemingCenterControls copies shared service state into the theming controls while
 * _syncingTheming is set. The change handlers that fire during that copy return early, and every
 * handler also ignores input while its popup is closed. User changes go to ThemeService,
 * GlassTuning, AppearanceService or the app settings, and UpdatePopupGlass then repaints whichever
 * popups are open. The hub window is created lazily and reused until it closes; it is shown or
 * hidden by two debounced rules that take plain values rather than the window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Snip;
using SydaFen.Services.Win32;
using SydaFen.Views.Hub;

namespace SydaFen.Views;

public partial class TopBarWindow : Window
{
    /// <summary>
    /// Setting IsChecked or Value below raises the matching change handlers. They see the flag and
    /// return, so a refresh never writes values back to the services.
    /// </summary>
    private void SyncThemingCenterControls()
    {
        if (_syncingTheming) return;
        _syncingTheming = true;
        try
        {
            // Caps the scroll area to a height derived from the current work area, so the popup
            // fits on the screen the bar is on.
            ThemePopupScroll.MaxHeight = TopBarLayoutPolicy.PopupHeight(CurrentWorkArea().Height);
            // Clamps Width - 24 into the range 256 to 384. A window 1000 wide gives 384, one 300
            // wide gives 276, and one 200 wide gives 256.
            if (ThemingCenterPopup.Child is Border tb)
                tb.Width = Math.Min(384.0, Math.Max(256.0, Width - 24));

            FollowSystemSwitch.IsChecked = ThemeService.FollowSystemTheme;
            ThemeBlurSlider.Value = GlassTuning.Blur;
            // The label shows the value rounded to a whole number, so a blur of 12.6 reads "13px".
            ThemeBlurValue.Text = $"{(int)Math.Round(GlassTuning.Blur)}px";
            
            WorkbenchBlurSlider.Value = GlassTuning.WorkbenchBlur;
            WorkbenchBlurValue.Text = $"{(int)Math.Round(GlassTuning.WorkbenchBlur)}px";
            
            ThemeOpacitySlider.Value = GlassTuning.Density;
            ThemeOpacityValue.Text = $"{(int)Math.Round(GlassTuning.Density)}%";
            
            // Settings is null when no App instance exists. Every later read uses null-conditional
            // access, so the panel then shows the acrylic radio and the material-off hint.
            var settings = App.CurrentApp?.Settings;
            GlassShineSlider.Value = GlassTuning.Shine;
            GlassShineValue.Text = $"{(int)Math.Round(GlassTuning.Shine)}%";

            HighlightActiveCapsule(ThemeService.CurrentTheme.Id);

            // Any stored value other than "mica_alt", including null, selects the acrylic radio.
            if (settings?.BackdropType == "mica_alt") BackdropMicaAltRadio.IsChecked = true;
            else BackdropAcrylicRadio.IsChecked = true;
            
            MaterialStateHint.Text = settings?.LiquidGlassEnabled == true
                ? "三档旋钮统一生效；选择主题不会改写全局开关。"
                : "全局材质已关闭。可在应用设置中开启；选择预设不会擅自开启。";

            // The shine slider is editable only when the global glass effect is on and the
            // material style is "liquid". In every other case it is disabled and its tooltip
            // changes.
            var liquidMaterialActive = settings?.LiquidGlassEnabled == true &&
                                       ClearGlassService.MaterialStyle == "liquid";
            GlassShineSlider.IsEnabled = liquidMaterialActive;
            GlassShineSlider.ToolTip = liquidMaterialActive
                ? "边缘与顶弧的高光强度；不会改变文字透明度。"
                : "选择液态材质并开启全局效果后可调节；其他主题不会强制启用。";

            UpdatePopupGlass();
        }
        finally
        {
            // Clearing the flag in finally matters: if a control threw with the flag still set,
            // every theming handler would stay muted.
            _syncingTheming = false;
        }
    }

    /// <summary>
    /// Repaints only popups that are currently open; a closed popup is painted on its next refresh.
    /// Each border gets its own glass panel brush while ClearGlassService is enabled, and the plain
    /// popup brush otherwise.
    /// </summary>
    private void UpdatePopupGlass()
    {
        if (ControlCenterPopup.IsOpen && ControlCenterPopup.Child is Border ccB)
        {
            ccB.Background = ClearGlassService.Enabled
                ? ClearGlassService.PanelBrush(ccB)
                : AppearanceService.PopupBrush();
        }
        if (ThemingCenterPopup.IsOpen && ThemingCenterPopup.Child is Border tcB)
        {
            tcB.Background = ClearGlassService.Enabled
                ? ClearGlassService.PanelBrush(tcB)
                : AppearanceService.PopupBrush();
        }
    }

    private void HighlightActiveCapsule(string currentPresetId)
    {
        // Normalizing first lets aliases match the four fixed ids below. An id that matches none
        // leaves all four capsules inactive.
        currentPresetId = ThemeService.NormalizePresetId(currentPresetId);
        var presetBorders = new[]
        {
            ("clear_white", PillBdClearWhite),
            ("lens_ice", PillBdLensIce),
            ("liquid", PillBdLiquid),
            ("palette", PillBdPalette)
        };
        foreach (var (id, border) in presetBorders)
        {
            bool isActive = id == currentPresetId;
            // The active capsule gets a 2.2 border in the accent colour. The others get a 1.2
            // border in white with alpha 64 of 255.
            border.BorderThickness = new Thickness(isActive ? 2.2 : 1.2);
            border.BorderBrush = isActive
                ? new SolidColorBrush(ThemeService.Accent)
                : new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
        }

        // The selected dot is found by the hex stored in settings, falling back to "#0EA5E9" when
        // there is no App. The match ignores case, so a Tag of "#0ea5e9" still matches.
        var activeAccentHex = (Application.Current as App)?.Settings.ThemeAccentColor ?? "#0EA5E9";

        var transmittedBrush = new SolidColorBrush(ThemeService.Accent);
        // One frozen brush is shared by every selected dot in both panels.
        transmittedBrush.Freeze();

        foreach (var dotsPanel in new[] { ThemingAccentDots, CcAccentDots })
        {
            if (dotsPanel == null) continue;
            foreach (var btn in dotsPanel.Children.OfType<Button>())
            {
                bool isSelected = string.Equals(btn.Tag as string, activeAccentHex, StringComparison.OrdinalIgnoreCase);
                // Only buttons whose Content is a Border get an outline; unselected ones get a
                // transparent one.
                if (btn.Content is Border b)
                {
                    b.BorderBrush = isSelected ? transmittedBrush : Brushes.Transparent;
                }
            }
        }
    }

    private void OnAccentColorClick(object sender, RoutedEventArgs e)
    {
        // Clicks from anything other than a Button with a string Tag are ignored.
        if (sender is not Button btn || btn.Tag is not string accentHex) return;
        TriggerSpringAnimation(btn);

        ThemeService.SetAccentColor(accentHex);
        SyncThemingCenterControls();
        HighlightActiveCapsule(ThemeService.CurrentTheme.Id);
        UpdatePopupGlass();
    }

    private void OnPresetCapsuleClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string presetId) return;
        TriggerSpringAnimation(btn);

        // The preset id comes from the capsule's Tag. The sync that follows moves the highlight to
        // the new preset.
        AppearanceService.ApplyAppearancePreset(presetId);
        SyncThemingCenterControls();
        UpdatePopupGlass();
    }

    private void OnPaletteColorClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string colorHex) return;
        TriggerSpringAnimation(btn);
        ThemeService.SetPaletteColor(colorHex);
        SyncThemingCenterControls();
        UpdatePopupGlass();
    }

    /// <summary>
    /// Gives the clicked element a short press-and-bounce, and does nothing when reduced motion is
    /// on. It shrinks to 0.92 at 70ms, overshoots to 1.06 at 180ms with a back ease, and settles at
    /// 1.00 by 300ms.
    /// </summary>
    private static void TriggerSpringAnimation(FrameworkElement element)
    {
        if (ClearGlassService.ReducedMotion) return;
        var st = new ScaleTransform(1.0, 1.0);
        element.RenderTransformOrigin = new Point(0.5, 0.5);
        // Each click installs a fresh ScaleTransform, replacing whatever RenderTransform the
        // element had before.
        element.RenderTransform = st;

        var animX = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
        animX.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0.92, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(70))));
        animX.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(1.06, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180))) { EasingFunction = new System.Windows.Media.Animation.BackEase { Amplitude = 0.5, EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
        animX.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(1.00, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300))) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });

        var animY = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
        animY.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0.92, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(70))));
        animY.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(1.06, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180))) { EasingFunction = new System.Windows.Media.Animation.BackEase { Amplitude = 0.5, EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
        animY.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(1.00, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300))) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });

        // Both axes run identical key frames, so the element scales uniformly around its centre.
        st.BeginAnimation(ScaleTransform.ScaleXProperty, animX);
        st.BeginAnimation(ScaleTransform.ScaleYProperty, animY);
    }

    private void OnThemeBlurChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider handlers skip while syncing or while the popup is closed, so programmatic
        // value changes never reach GlassTuning. The blur handler also asks the launchpad, if one
        // exists, to refresh its wallpaper.
        if (_syncingTheming || !ThemingCenterPopup.IsOpen) return;
        ThemeBlurValue.Text = $"{(int)Math.Round(e.NewValue)}px";
        GlassTuning.SetBlur(e.NewValue);
        App.CurrentApp?.Launchpad?.RefreshWallpaperForSettings();
        UpdatePopupGlass();
    }

    private void OnWorkbenchBlurChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_syncingTheming || !ThemingCenterPopup.IsOpen) return;
        WorkbenchBlurValue.Text = $"{(int)Math.Round(e.NewValue)}px";
        GlassTuning.SetWorkbenchBlur(e.NewValue);
        UpdatePopupGlass();
    }

    private void OnThemeOpacitySliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_syncingTheming || !ThemingCenterPopup.IsOpen) return;
        // Math.Round yields a double here, which still prints as a whole number: 40.4 shows as
        // "40%".
        ThemeOpacityValue.Text = $"{Math.Round(e.NewValue)}%";
        GlassTuning.SetDensity(e.NewValue);
        UpdatePopupGlass();
    }

    private void OnGlassShineSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_syncingTheming || !ThemingCenterPopup.IsOpen) return;
        GlassShineValue.Text = $"{(int)Math.Round(e.NewValue)}%";
        GlassTuning.SetShine(e.NewValue);
        UpdatePopupGlass();
    }

    private void OnOpenGlassStudioClick(object sender, RoutedEventArgs e)
    {
        ClosePopups();
        App.CurrentApp.OpenGlassStudio();
    }

    private void OnFollowSystemChecked(object sender, RoutedEventArgs e)
    {
        if (_syncingTheming || !ThemingCenterPopup.IsOpen) return;
        // Stores the switch state, then resyncs every control from the services' resulting state.
        ThemeService.SetFollowSystemTheme(FollowSystemSwitch.IsChecked == true);
        SyncThemingCenterControls();
    }

    private void OnBackdropChanged(object sender, RoutedEventArgs e)
    {
        if (_syncingTheming || !ThemingCenterPopup.IsOpen) return;
        // Mica Alt is used when its radio is checked and acrylic otherwise. The choice is stored
        // as "mica_alt" or "acrylic" only when settings exist.
        var kind = BackdropMicaAltRadio.IsChecked == true 
            ? BackdropService.BackdropKind.MicaAlt 
            : BackdropService.BackdropKind.Acrylic;
            
        var settings = App.CurrentApp?.Settings;
        if (settings != null)
        {
            settings.BackdropType = kind == BackdropService.BackdropKind.MicaAlt ? "mica_alt" : "acrylic";
            App.CurrentApp?.SaveSettings();
        }
        // The backdrop is applied to every open application window except those with
        // AllowsTransparency set.
        foreach (Window window in Application.Current.Windows)
        {
            if (!window.AllowsTransparency) BackdropService.UpdateBackdrop(window, kind);
        }
    }

    private void OnExportThemeClick(object sender, RoutedEventArgs e)
    {
        try
        {
            string json = ThemeService.ExportThemeJson();
            Clipboard.SetText(json);
            MessageBox.Show("当前主题 Token JSON 已复制到剪贴板！", "主题导出", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any exception from export or from the clipboard is reported in an error box instead
            // of propagating.
            MessageBox.Show("导出失败: " + ex.Message, "主题中心", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnImportThemeClick(object sender, RoutedEventArgs e)
    {
        try
        {
            string text = Clipboard.GetText();
            // A cheap pre-check: the text must be non-blank and its first non-whitespace character
            // must be '{'. So "  {...}" passes on to the parser, while "[...]" is rejected here.
            if (string.IsNullOrWhiteSpace(text) || !text.TrimStart().StartsWith("{"))
            {
                MessageBox.Show("剪贴板中未找到合法的 JSON 文本，请先复制主题配置后再导入。", "导入提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A false result means the JSON could not be applied. Controls are resynced only on
            // success.
            if (ThemeService.ImportThemeJson(text))
            {
                SyncThemingCenterControls();
                MessageBox.Show("成功导入并应用主题！", "主题中心", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else MessageBox.Show("解析主题配置失败，请确认 JSON 结构符合 ThemeTokens 规范。", "导入失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            MessageBox.Show("导入失败: " + ex.Message, "主题中心", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    internal UtilityHubWindow? UtilityHub => _utilityHub;

    private void OnClockClick(object sender, RoutedEventArgs e) => OpenQuickCenter();

    private void OnOpenControlCenter(object sender, RoutedEventArgs e) => OpenQuickCenter();

    /// <summary>
    /// A trigger hides the panel when it is already visible, not minimized and in foreground,
    /// and no tab was requested. Triggers within 500ms of the last show are ignored.
    /// </summary>
    internal static bool ShouldToggleHideOnReopen(
        bool isVisible, bool isMinimized, bool isActiveOrForeground, string? tab,
        long lastShownAtMs, long nowMs)
    {
        // A visible, non-minimized panel is never hidden when a tab is requested, so tab requests
        // always go down the show path.
        if (!isVisible || !string.IsNullOrEmpty(tab) || isMinimized) return false;
        // A lastShownAtMs of 0 means the panel was never shown, and a nowMs before it skips the
        // debounce. Otherwise a trigger arriving less than UtilityHubToggleDebounceMs after the
        // last show returns false and leaves the panel open.
        if (lastShownAtMs > 0 && nowMs >= lastShownAtMs &&
            nowMs - lastShownAtMs < UtilityHubToggleDebounceMs)
            return false;
        return isActiveOrForeground;
    }

    /// <summary>
    /// A dock click hides the panel whenever it is visible and not minimized,
    /// regardless of foreground state; clicks within 260ms of the last show are ignored.
    /// </summary>
    internal static bool ShouldToggleHideOnDockClick(
        bool isVisible, bool isMinimized, long lastShownAtMs, long nowMs)
    {
        if (!isVisible || isMinimized) return false;
        // Same debounce shape as above, but measured against DockClickToggleDebounceMs.
        if (lastShownAtMs > 0 && nowMs >= lastShownAtMs &&
            nowMs - lastShownAtMs < DockClickToggleDebounceMs)
            return false;
        // Foreground state is not consulted, so a dock click hides a panel that sits behind other
        // windows.
        return true;
    }

    /// <summary>
    /// Dock click: hides the panel when it is visible, otherwise opens it via OpenUtilityHub.
    /// </summary>
    public void ToggleUtilityHub()
    {
        var w = _utilityHub;
        // A closed window counts as absent, so the call falls through to OpenUtilityHub, which
        // creates a new one.
        if (w is not null && !w.IsClosed &&
            ShouldToggleHideOnDockClick(w.IsVisible, w.WindowState == WindowState.Minimized,
                w.LastShownAtMs, Environment.TickCount64))
        {
            ClosePopups();
            // Pending child navigation is cancelled before hiding, so the hidden hub does not keep
            // navigating.
            w.CancelChildNavigation();
            App.Log("(workbench) toggle hide requested from dock");
            w.Hide();
            return;
        }

        OpenUtilityHub();
    }

    private UtilityHubWindow EnsureUtilityHub()
    {
        // A closed instance cannot be shown again, so it is dropped and replaced. The Closed
        // handler clears the field once the window closes by any route.
        if (_utilityHub is { IsClosed: true })
            _utilityHub = null;
        if (_utilityHub is null)
        {
            _utilityHub = new UtilityHubWindow();
            _utilityHub.Closed += OnUtilityHubClosed;
        }
        return _utilityHub;
    }

    private void OnUtilityHubClosed(object? sender, EventArgs e)
    {
        // Only the current hub clears the field, so a stale window closing late cannot null out a
        // newer one.
        if (sender == _utilityHub)
            _utilityHub = null;
    }

    private void OnOpenToolbox(object sender, RoutedEventArgs e) => OpenUtilityHub();

    /// <summary>
    /// Closes the popups and dismisses the launchpad if it is visible or still hiding. It then gets
    /// or creates the hub and either hides it under the reopen rule, or shows it and opens the
    /// requested section.
    /// </summary>
    public void OpenUtilityHub(string? tab = null)
    {
        ClosePopups();

        var launchpad = App.CurrentApp?.Launchpad;
        if (launchpad is not null && (launchpad.IsVisible || launchpad.IsHiding))
            launchpad.DismissImmediately();

        var hub = EnsureUtilityHub();

        long openNow = Environment.TickCount64;
        if (ShouldToggleHideOnReopen(hub.IsVisible,
                hub.WindowState == WindowState.Minimized,
                hub.IsForegroundWindow(), tab, hub.LastShownAtMs, openNow))
        {
            App.Log("(workbench) toggle hide requested from active trigger");
            hub.Hide();
            return;
        }

        hub.ShowHub();

        // The section is opened only after ShowHub, on the window that is now visible.
        if (!string.IsNullOrEmpty(tab)) hub.OpenSection(tab);
    }

    private void ClosePopups()
    {
        // Popups stay open while snip dismissal is suppressed or a snip is in progress.
        if (SnipDismissalGuard.IsSuppressed || App.CurrentApp?.Snip.IsSnipping == true)
            return;
        ControlCenterPopup.IsOpen = false;
        ThemingCenterPopup.IsOpen = false;
    }

    public void CloseUtilityHub()
    {
        if (SnipDismissalGuard.IsSuppressed || App.CurrentApp?.Snip.IsSnipping == true)
            return;
        var w = _utilityHub;
        if (w is not null && !w.IsClosed && w.IsVisible)
        {
            App.Log("(workbench) hidden via CloseUtilityHub");
            // Hides rather than closes, so the same instance is reused on the next open.
            w.Hide();
        }
    }

    /// <summary>
    /// Unlike the other paths, this one skips the snip guard and closes the window instead of
    /// hiding it. The field is cleared even when no hub exists, so the next open builds a fresh
    /// window.
    /// </summary>
    internal void CloseUtilityHubForLock()
    {
        ControlCenterPopup.IsOpen = false;
        ThemingCenterPopup.IsOpen = false;
        var w = _utilityHub;
        if (w is not null && !w.IsClosed)
        {
            App.Log("(workbench) closed for auth lock");
            w.CancelChildNavigation();
            w.Close();
        }
        _utilityHub = null;
    }

    private void OnCcDockSizeChanged(double newValue)
    {
        if (!ControlCenterPopup.IsOpen) return;
        // Converts the slider's percent to a scale rounded to two decimals: 125 gives 1.25 and
        // 87.456 gives 0.87. The scale is applied at once, and saving is debounced.
        var scale = Math.Round(newValue / 100.0, 2);
        App.CurrentApp.Settings.DockIconScale = scale;
        App.CurrentApp.Dock?.SetIconScale(scale);
        DebounceCcSave();
    }

    private void OnCcLaunchpadSizeChanged(double newValue)
    {
        if (!ControlCenterPopup.IsOpen) return;
        // Rounded to an int, so 63.6 becomes 64.
        var size = (int)Math.Round(newValue);
        App.CurrentApp.Settings.LaunchpadIconSize = size;
        App.CurrentApp.ApplyLaunchpadIconSize();
        DebounceCcSave();
    }

    private void OnCcWidgetBlurChanged(double newValue)
    {
        if (!ControlCenterPopup.IsOpen) return;
        // Writes the same GlassTuning blur as the theming slider, rounded to a whole value.
        GlassTuning.SetBlur(Math.Round(newValue));
        UpdatePopupGlass();
    }

    /// <summary>
    /// A trailing-edge debounce. Each call restarts the 600ms timer, so the save runs once, 600ms
    /// after the last slider change. The timer is created on first use.
    /// </summary>
    private void DebounceCcSave()
    {
        _ccSaveTimer ??= new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(600)
        };
        // Removing the handler before adding it keeps exactly one subscription however many times
        // this runs.
        _ccSaveTimer.Tick -= OnCcSaveTick;
        _ccSaveTimer.Tick += OnCcSaveTick;
        // Stop followed by Start restarts the full interval.
        _ccSaveTimer.Stop();
        _ccSaveTimer.Start();
    }

    private void OnCcSaveTick(object? sender, EventArgs e)
    {
        // Stopping the timer makes it fire once per burst of changes instead of every 600ms.
        _ccSaveTimer?.Stop();
        App.CurrentApp.SaveSettings();
    }

    private void SyncSwitches()
    {
        // The flag makes the toggle handlers skip while the switches are set from service state.
        // The taskbar switch reads as checked when the taskbar is not hidden by this app.
        _ccSwitchesSyncing = true;
        try
        {
            TaskbarSwitch.IsChecked = !TaskbarService.HiddenByUs;
            DesktopIconsSwitch.IsChecked = DesktopIconsService.DesiredHidden;
            FileZoneSwitch.IsChecked = App.CurrentApp?.Settings.ShowFileZone ?? false;
        }
        finally
        {
            _ccSwitchesSyncing = false;
        }
    }

    private void OnTaskbarToggled(object sender, RoutedEventArgs e)
    {
        if (_ccSwitchesSyncing || !ControlCenterPopup.IsOpen) return;
        // Only the taskbar service is called; nothing is written to settings here.
        if (TaskbarSwitch.IsChecked == true)
            TaskbarService.Show();
        else
            TaskbarService.Hide();
    }

    private void OnDesktopIconsToggled(object sender, RoutedEventArgs e)
    {
        if (_ccSwitchesSyncing || !ControlCenterPopup.IsOpen) return;
        // Checked means hide. The setting is saved before the change is applied to the desktop.
        bool hide = DesktopIconsSwitch.IsChecked == true;
        App.CurrentApp.Settings.HideDesktopIcons = hide;
        App.CurrentApp.SaveSettings();
        DesktopIconsService.Apply(hide);
    }

    private void OnFileZoneToggled(object sender, RoutedEventArgs e)
    {
        if (_ccSwitchesSyncing || !ControlCenterPopup.IsOpen) return;
        bool show = FileZoneSwitch.IsChecked == true;
        App.CurrentApp.Settings.ShowFileZone = show;
        App.CurrentApp.SaveSettings();
        App.CurrentApp.ApplyFileZoneVisibility();
    }

    private void OnExitApp(object sender, RoutedEventArgs e)
    {
        // Popups are closed (subject to the snip guard) before the app exits.
        ClosePopups();
        App.CurrentApp.ExitApp();
    }
}
