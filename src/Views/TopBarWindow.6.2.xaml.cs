/*
 * Runs the top bar's theming center and control center popups, and opens, hides and recreates the
 * utility hub window. SyncThemingCenterControls copies the current theme, glass and backdrop state
 * into the popup's controls while _syncingTheming is set. The change handlers skip their work
 * during that sync and while the popup is closed, so only user edits reach the services. Hub
 * opening and dock clicks decide between hiding and showing by comparing the hub's LastShownAtMs
 * with Environment.TickCount64 and its visibility and focus. Control center sliders take effect at
 * once and are written to settings after 600 ms of inactivity through a DispatcherTimer. Popup and
 * hub dismissal is skipped while a snip is in progress.
 */
using System;
using System.Diagnostics;
using System.Windows;
using WpfButton = System.Windows.Controls.Button;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Threading;
using SydaFen.Services.Appearance;
using SydaFen.Services.FileStack;
using SydaFen.Services.Snip;
using SydaFen.Services.MusicCenter;
using SydaFen.Services.MusicCenter.Controllers;
using SydaFen.Services.Widgets;
using SydaFen.Services.Win32;
using SydaFen.Views.Hub;
using WpfRadioButton = System.Windows.Controls.RadioButton;
using WpfSlider = System.Windows.Controls.Slider;

namespace SydaFen.Views
{
    public partial class TopBarWindow : Window
    {
        /// <summary>
        /// Null until the hub is first opened, and set back to null when that instance raises
        /// Closed.
        /// </summary>
        internal UtilityHubWindow? UtilityHub => _utilityHub;

        private void OnOpenThemingCenter(object sender, RoutedEventArgs e)
        {
            // Read before ClosePopups clears IsOpen, so a click while the popup is open acts as a
            // close-only toggle. If ClosePopups is suppressed during a snip, the popup stays open.
            var open = !ThemingCenterPopup.IsOpen;
            ClosePopups();
            CloseUtilityHub();

            // The launchpad is hidden even when the click only closes the popup.
            if (App.CurrentApp.Launchpad is { IsVisible: true })
            {
                App.CurrentApp.Launchpad.HideLaunchpad();
            }

            if (!open) return;
            // The controls are synced before opening, so the first frame shows current values, and
            // the guard in each handler rejects the echoes.
            SyncThemingCenterControls();
            ThemingCenterPopup.IsOpen = true;
            UpdatePopupGlass();
        }

        private void SyncThemingCenterControls()
        {
            // Re-entrancy guard. Setting slider values, the combo and the radios below raises
            // their change handlers, which return early while this flag is set. That keeps the
            // services from getting their own values back. The finally block clears it even if a
            // step throws.
            if (_syncingTheming) return;
            _syncingTheming = true;
            try
            {
                var wa = CurrentWorkArea();
                // Popup width follows the window minus 24, clamped to 256–384. For example, Width
                // 300 gives 276, Width 1000 gives 384 and Width 200 gives 256.
                ThemePopupScroll.MaxHeight = TopBarLayoutPolicy.PopupHeight(wa.Height);
                if (ThemingCenterPopup.Child is System.Windows.Controls.Border tBorder)
                    tBorder.Width = Math.Min(384, Math.Max(256, Width - 24));

                // Sync Material selection
                TopMaterialCombo.SelectedIndex = ClearGlassService.MaterialStyle switch
                {
                    "frosted" => 1,
                    "tinted" => 2,
                    _ => 0
                };

                // Sync Follow System Switch
                FollowSystemSwitch.IsChecked = ThemeService.FollowSystemTheme;

                // Sync sliders
                ThemeBlurSlider.Value = GlassTuning.Blur;
                ThemeBlurValue.Text = $"{(int)Math.Round(GlassTuning.Blur)}px";

                WorkbenchBlurSlider.Value = GlassTuning.WorkbenchBlur;
                WorkbenchBlurValue.Text = $"{(int)Math.Round(GlassTuning.WorkbenchBlur)}px";

                ThemeOpacitySlider.Value = GlassTuning.Density;
                ThemeOpacityValue.Text = $"{(int)Math.Round(GlassTuning.Density)}%";

                // Settings may be null. In that case the hint shows the disabled text, shine stays
                // disabled and the Acrylic radio is chosen.
                var settings = App.CurrentApp?.Settings;
                GlassShineSlider.Value = GlassTuning.Shine;
                GlassShineValue.Text = $"{(int)Math.Round(GlassTuning.Shine)}%";

                // Highlight matching capsule
                HighlightActiveCapsule(ThemeService.CurrentTheme.Id);

                // Backdropping selection
                if (settings?.BackdropType == "mica_alt")
                    BackdropMicaAltRadio.IsChecked = true;
                else
                    BackdropAcrylicRadio.IsChecked = true;

                // The hint depends only on the global LiquidGlassEnabled flag, not on the material
                // or preset.
                MaterialStateHint.Text = settings?.LiquidGlassEnabled == true
                    ? "三档旋钮统一生效；选择主题不会改写全局开关。"
                    : "全局材质已关闭。可在应用设置中开启；选择预设不会擅自开启。";
                // Shine is adjustable only when global glass is on and the material style is
                // exactly "liquid". Otherwise the slider keeps its value but is locked, and the
                // tooltip says why.
                var canShine = settings?.LiquidGlassEnabled == true
                               && ClearGlassService.MaterialStyle == "liquid";
                GlassShineSlider.IsEnabled = canShine;
                GlassShineSlider.ToolTip = canShine
                    ? "边缘与顶弧的高光强度；不会改变文字透明度。"
                    : "选择液态材质并开启全局效果后可调节；其他主题不会强制启用。";

                // Repaints the open popups so their backgrounds match the state just read.
                UpdatePopupGlass();
            }
            finally
            {
                _syncingTheming = false;
            }
        }

        /// <summary>
        /// Only popups that are open and whose child is a Border get repainted. With
        /// ClearGlassService enabled each border gets a panel brush built for that element;
        /// otherwise the plain popup brush is used.
        /// </summary>
        private void UpdatePopupGlass()
        {
            if (ControlCenterPopup.IsOpen && ControlCenterPopup.Child is System.Windows.Controls.Border ccBorder)
            {
                ccBorder.Background = ClearGlassService.Enabled 
                    ? ClearGlassService.PanelBrush(ccBorder) 
                    : AppearanceService.PopupBrush();
            }
            if (ThemingCenterPopup.IsOpen && ThemingCenterPopup.Child is System.Windows.Controls.Border thBorder)
            {
                thBorder.Background = ClearGlassService.Enabled 
                    ? ClearGlassService.PanelBrush(thBorder) 
                    : AppearanceService.PopupBrush();
            }
        }

        private void HighlightActiveCapsule(string currentPresetId)
        {
            // The id is normalized first, so aliases match one of the three capsule ids. An id
            // matching none leaves all three in the thin, dim style.
            currentPresetId = ThemeService.NormalizePresetId(currentPresetId);
            var capsules = new[]
            {
                ("liquid", PillBdLiquid),
                ("hyalite", PillBdHyalite),
                ("palette", PillBdPalette)
            };
            foreach (var (id, border) in capsules)
            {
                // The active capsule gets a 2.2 border in the accent color; the others get 1.2 in
                // white at alpha 64. New brushes are made each call, so accent changes show up on
                // the next sync.
                var isActive = id == currentPresetId;
                border.BorderThickness = new Thickness(isActive ? 2.2 : 1.2);
                border.BorderBrush = isActive 
                    ? new SolidColorBrush(ThemeService.Accent) 
                    : new SolidColorBrush(System.Windows.Media.Color.FromArgb(64, 255, 255, 255));
            }
        }

        private void OnTopMaterialChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Skips programmatic selection changes made during sync and any change while the popup
            // is closed.
            if (_syncingTheming || !ThemingCenterPopup.IsOpen) return;
            // Items without a string Tag are ignored, so the combo's tags must carry the style
            // ids.
            if (TopMaterialCombo.SelectedItem is not System.Windows.Controls.ComboBoxItem item
                || item.Tag is not string tag) return;

            AppearanceService.SetMaterialStyle(tag);
            // Resync after the change because shine enablement depends on the material style.
            SyncThemingCenterControls();
        }

        private void OnPresetCapsuleClick(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the preset id; clicks from other senders or untagged buttons
            // do nothing.
            if (sender is not WpfButton btn || btn.Tag is not string presetId) return;
            
            // 触发呼吸弹跳动画
            TriggerSpringAnimation(btn);

            // 直接应用预设主题！
            AppearanceService.ApplyAppearancePreset(presetId);
            
            // Resyncs because a preset can change sliders, the material and the active capsule.
            SyncThemingCenterControls();
            UpdatePopupGlass();
        }

        private void OnPaletteColorClick(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the palette color string passed to ThemeService unchanged.
            if (sender is not WpfButton btn || btn.Tag is not string hex) return;
            
            // 动画反馈
            TriggerSpringAnimation(btn);

            ThemeService.SetPaletteColor(hex);
            SyncThemingCenterControls();
            UpdatePopupGlass();
        }

        /// <summary>
        /// A press-and-spring pulse. Both axes shrink linearly to 0.92 by 70 ms, overshoot to 1.06
        /// at 180 ms with a BackEase, then settle to 1.0 at 300 ms. It is skipped entirely when
        /// reduced motion is on.
        /// </summary>
        private static void TriggerSpringAnimation(FrameworkElement element)
        {
            if (ClearGlassService.ReducedMotion) return;
            var scaleTransform = new ScaleTransform(1, 1);
            // A centered origin makes the button scale in place. Each click replaces the
            // RenderTransform, which discards any transform already set on it.
            element.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            element.RenderTransform = scaleTransform;

            var scaleXAnim = new DoubleAnimationUsingKeyFrames();
            scaleXAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0.92, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(70))));
            scaleXAnim.KeyFrames.Add(new EasingDoubleKeyFrame(1.06, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180))) 
            { 
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 }
            });
            scaleXAnim.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300))) 
            { 
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });

            var scaleYAnim = new DoubleAnimationUsingKeyFrames();
            scaleYAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0.92, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(70))));
            scaleYAnim.KeyFrames.Add(new EasingDoubleKeyFrame(1.06, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180))) 
            { 
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 }
            });
            scaleYAnim.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300))) 
            { 
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });

            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnim);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnim);
        }

        private void OnThemeBlurChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Slider handlers write the rounded label and the raw value. UpdatePopupGlass then
            // rebuilds the open popups' brushes from the new tuning.
            if (_syncingTheming || !ThemingCenterPopup.IsOpen) return;
            ThemeBlurValue.Text = $"{(int)Math.Round(e.NewValue)}px";
            GlassTuning.SetBlur(e.NewValue);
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
            // The density value is stored unrounded; only the label is rounded.
            ThemeOpacityValue.Text = $"{Math.Round(e.NewValue)}%";
            GlassTuning.SetDensity(e.NewValue);
            UpdatePopupGlass();
        }

        private void OnGlassShineSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The XAML still raises this when the slider is disabled by value changes, but the
            // guard stops it during sync.
            if (_syncingTheming || !ThemingCenterPopup.IsOpen) return;
            GlassShineValue.Text = $"{(int)Math.Round(e.NewValue)}%";
            GlassTuning.SetShine(e.NewValue);
            UpdatePopupGlass();
        }

        private void OnOpenGlassStudioClick(object sender, RoutedEventArgs e)
        {
            // Popups close before the studio opens, so its window isn't hidden behind them.
            ClosePopups();
            App.CurrentApp.OpenGlassStudio();
        }

        private void OnFollowSystemChecked(object sender, RoutedEventArgs e)
        {
            if (_syncingTheming || !ThemingCenterPopup.IsOpen) return;
            // IsChecked null (indeterminate) counts as off. The resync picks up whatever theme the
            // service switched to.
            ThemeService.SetFollowSystemTheme(FollowSystemSwitch.IsChecked == true);
            SyncThemingCenterControls();
        }

        private void OnBackdropChanged(object sender, RoutedEventArgs e)
        {
            if (_syncingTheming || !ThemingCenterPopup.IsOpen) return;
            // Anything other than Mica Alt checked counts as Acrylic, matching how sync picks the
            // radio.
            var kind = BackdropMicaAltRadio.IsChecked == true ? BackdropService.BackdropKind.MicaAlt : BackdropService.BackdropKind.Acrylic;
            var settings = App.CurrentApp?.Settings;
            // If settings are unavailable, the backdrop still applies to the open windows but is
            // not persisted.
            if (settings != null)
            {
                settings.BackdropType = kind == BackdropService.BackdropKind.MicaAlt ? "mica_alt" : "acrylic";
                App.CurrentApp?.SaveSettings();
            }
            // Only windows without AllowsTransparency are updated, so layered windows keep their
            // own backgrounds.
            foreach (Window win in System.Windows.Application.Current.Windows)
            {
                if (!win.AllowsTransparency) BackdropService.UpdateBackdrop(win, kind);
            }
        }

        private void OnExportThemeClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Errors from export or clipboard access are shown in a message box instead of
                // propagating.
                var json = ThemeService.ExportThemeJson();
                System.Windows.Clipboard.SetText(json);
                System.Windows.MessageBox.Show("当前主题 Token JSON 已复制到剪贴板！", "主题导出", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"导出失败: {ex.Message}", "主题中心", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnImportThemeClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var json = System.Windows.Clipboard.GetText();
                // Quick pre-check. Text must be non-blank and start with "{" after leading
                // whitespace, so a JSON array or plain text is rejected before parsing.
                if (string.IsNullOrWhiteSpace(json) || !json.TrimStart().StartsWith("{"))
                {
                    System.Windows.MessageBox.Show("剪贴板中未找到合法的 JSON 文本，请先复制主题配置后再导入。", "导入提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // A false return means the service rejected the JSON. Controls resync only on
                // success, so a failed import leaves the popup as it was.
                var ok = ThemeService.ImportThemeJson(json);
                if (ok)
                {
                    SyncThemingCenterControls();
                    System.Windows.MessageBox.Show("成功导入并应用主题！", "主题中心", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    System.Windows.MessageBox.Show("解析主题配置失败，请确认 JSON 结构符合 ThemeTokens 规范。", "导入失败", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"导入失败: {ex.Message}", "主题中心", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// The clock and the control center button open the same quick center.
        /// </summary>
        private void OnClockClick(object sender, RoutedEventArgs e)
        {
            OpenQuickCenter();
        }

        private void OnOpenControlCenter(object sender, RoutedEventArgs e)
        {
            OpenQuickCenter();
        }

        /// <summary>
        /// Pure decision for whether a show request should hide the hub instead. It returns false
        /// if the hub is hidden or minimized, or if a tab was requested, since tab requests always
        /// show. It also returns false inside the debounce window after the last show. The window
        /// is checked only when lastShownAtMs is positive and the clock hasn't gone backwards.
        /// Otherwise the result is whether the hub is active or in the foreground.
        /// </summary>
        internal static bool ShouldToggleHideOnReopen(
            bool isVisible,
            bool isMinimized,
            bool isActiveOrForeground,
            string? tab,
            long lastShownAtMs,
            long nowMs)
        {
            if (!isVisible || !string.IsNullOrEmpty(tab) || isMinimized)
                return false;
            if (lastShownAtMs > 0 && nowMs >= lastShownAtMs && nowMs - lastShownAtMs < UtilityHubToggleDebounceMs)
                return false;
            return isActiveOrForeground;
        }

        /// <summary>
        /// Dock variant of the check. Focus is ignored, so a visible, non-minimized hub shown
        /// longer ago than the dock debounce is always hidden.
        /// </summary>
        internal static bool ShouldToggleHideOnDockClick(
            bool isVisible,
            bool isMinimized,
            long lastShownAtMs,
            long nowMs)
        {
            if (!isVisible || isMinimized) return false;
            if (lastShownAtMs > 0 && nowMs >= lastShownAtMs && nowMs - lastShownAtMs < DockClickToggleDebounceMs)
                return false;
            return true;
        }

        public void ToggleUtilityHub()
        {
            // A hub that has been closed is treated as absent and falls through to OpenUtilityHub,
            // which recreates it.
            if (_utilityHub is { IsClosed: false } hub)
            {
                var minimized = hub.WindowState == WindowState.Minimized;
                if (ShouldToggleHideOnDockClick(hub.IsVisible, minimized, hub.LastShownAtMs, Environment.TickCount64))
                {
                    ClosePopups();
                    // Pending child navigation is cancelled before hiding, so it doesn't resurface
                    // the hub later.
                    hub.CancelChildNavigation();
                    App.Log("(workbench) toggle hide requested from dock");
                    hub.Hide();
                    return;
                }
            }

            OpenUtilityHub();
        }

        private UtilityHubWindow EnsureUtilityHub()
        {
            // A closed WPF window cannot be shown again, so a closed instance is dropped and
            // replaced.
            if (_utilityHub is { IsClosed: true })
                _utilityHub = null;

            if (_utilityHub == null)
            {
                _utilityHub = new UtilityHubWindow();
                // Subscribing here makes every created instance clear the field when it closes.
                _utilityHub.Closed += OnUtilityHubClosed;
            }
            return _utilityHub;
        }

        private void OnUtilityHubClosed(object? sender, EventArgs e)
        {
            // The sender check keeps a late Closed event from an old instance from clearing a
            // newer one.
            if (sender == _utilityHub)
                _utilityHub = null;
        }

        private void OnOpenToolbox(object sender, RoutedEventArgs e)
        {
            OpenUtilityHub();
        }

        public void OpenUtilityHub(string? tab = null)
        {
            ClosePopups();

            // The launchpad is dismissed even mid-hide animation, so it can't overlap the hub.
            if (App.CurrentApp?.Launchpad is { } launchpad
                && (launchpad.IsVisible || launchpad.IsHiding))
            {
                launchpad.DismissImmediately();
            }

            var hub = EnsureUtilityHub();
            var now = Environment.TickCount64;
            // Captured before any show, because ShowHub changes the minimized state the decision
            // depends on.
            var wasMinimized = hub.WindowState == WindowState.Minimized;

            // 精细化处理工作空间开合逻辑
            if (ShouldToggleHideOnReopen(
                hub.IsVisible,
                wasMinimized,
                hub.IsForegroundWindow(),
                tab,
                hub.LastShownAtMs,
                now))
            {
                App.Log("(workbench) toggle hide requested from active trigger");
                hub.Hide();
                return;
            }

            // The section opens after showing, so a tab request on a hidden hub both reveals it
            // and navigates.
            hub.ShowHub();
            if (!string.IsNullOrEmpty(tab))
                hub.OpenSection(tab);
        }

        private void ClosePopups()
        {
            // During a snip, or while the guard is suppressed, popups are left open. Every
            // caller's close then silently does nothing.
            if (SnipDismissalGuard.IsSuppressed || (App.CurrentApp?.Snip.IsSnipping ?? false)) return;
            ControlCenterPopup.IsOpen = false;
            ThemingCenterPopup.IsOpen = false;
        }

        public void CloseUtilityHub()
        {
            // 截图执行时，绝对不允许 UtilityHubWindow 因为失去焦点而静默隐藏
            if (SnipDismissalGuard.IsSuppressed || (App.CurrentApp?.Snip.IsSnipping ?? false)) return;
            // Hides rather than closes, so the same instance and its state are reused on the next
            // open.
            if (_utilityHub != null && !_utilityHub.IsClosed && _utilityHub.IsVisible)
            {
                App.Log("(workbench) hidden via CloseUtilityHub");
                _utilityHub.Hide();
            }
        }

        private void OnCcDockSizeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!ControlCenterPopup.IsOpen) return;
            // Slider percent becomes a scale ratio rounded to two decimals. For example, 125 gives
            // 1.25 and 87.456 gives 0.87.
            var ratio = Math.Round(e.NewValue / 100.0, 2);
            CcDockSizeValue.Text = $"{e.NewValue:0}%";
            // Settings change and the dock updates at once; only the save to disk is deferred.
            App.CurrentApp.Settings.DockIconScale = ratio;
            App.CurrentApp.Dock?.SetIconScale(ratio);
            DebounceCcSave();
        }

        private void OnCcLaunchpadSizeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!ControlCenterPopup.IsOpen) return;
            // Pixel size is rounded to an integer before it is stored and applied.
            var px = (int)Math.Round(e.NewValue);
            CcLaunchpadSizeValue.Text = $"{px}px";
            App.CurrentApp.Settings.LaunchpadIconSize = px;
            App.CurrentApp.ApplyLaunchpadIconSize();
            DebounceCcSave();
        }

        private void DebounceCcSave()
        {
            // The timer is created lazily and shared by both size sliders.
            if (_ccSaveTimer == null)
                _ccSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            // Removing before adding keeps exactly one handler attached, however many times this
            // runs.
            _ccSaveTimer.Tick -= OnCcSaveTick;
            _ccSaveTimer.Tick += OnCcSaveTick;
            // Stop then Start restarts the 600 ms countdown. A drag saves once, 600 ms after the
            // last change.
            _ccSaveTimer.Stop();
            _ccSaveTimer.Start();
        }

        private void OnCcSaveTick(object? sender, EventArgs e)
        {
            // Stopping makes each burst of changes produce a single save.
            _ccSaveTimer?.Stop();
            App.CurrentApp.SaveSettings();
        }

        private void SyncSwitches()
        {
            // The taskbar switch is on when the taskbar is shown, so it reads the inverse of
            // HiddenByUs.
            TaskbarSwitch.IsChecked = !TaskbarService.HiddenByUs;
            DesktopIconsSwitch.IsChecked = DesktopIconsService.DesiredHidden;
        }

        private void OnCcWidgetTextChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!ControlCenterPopup.IsOpen) return;
            // Slider percent 0–100 becomes opacity 0–1. For example, 40 gives 0.4.
            AppearanceService.SetWidgetTextOpacity(e.NewValue / 100.0);
            var value = (int)Math.Round(e.NewValue);
            CcWidgetTextValue.Text = $"{value}%";
            // The pending shared timer is stopped and replaced by a fresh one whose handler also
            // copies appearance into settings before saving. Only the newest change leads to a
            // save.
            _ccSaveTimer?.Stop();
            _ccSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            _ccSaveTimer.Tick += (_, _) =>
            {
                _ccSaveTimer.Stop();
                AppearanceService.SyncToSettings();
                App.CurrentApp?.SaveSettings();
            };
            _ccSaveTimer.Start();
        }

        private void OnTaskbarToggled(object sender, RoutedEventArgs e)
        {
            // The guard limits these toggles to user clicks while the control center is open;
            // SyncSwitches can set them without side effects.
            if (!ControlCenterPopup.IsOpen) return;
            if (TaskbarSwitch.IsChecked == true) TaskbarService.Show();
            else TaskbarService.Hide();
        }

        private void OnDesktopIconsToggled(object sender, RoutedEventArgs e)
        {
            if (!ControlCenterPopup.IsOpen) return;
            var hide = DesktopIconsSwitch.IsChecked == true;
            // The desktop icon choice is saved immediately, not debounced, then applied.
            App.CurrentApp.Settings.HideDesktopIcons = hide;
            App.CurrentApp.SaveSettings();
            DesktopIconsService.Apply(hide);
        }

        private void OnExitApp(object sender, RoutedEventArgs e)
        {
            // Popups close before exit is requested from the app.
            ClosePopups();
            App.CurrentApp.ExitApp();
        }
    }
}
