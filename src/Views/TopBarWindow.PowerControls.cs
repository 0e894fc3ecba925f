/*
 * Builds and drives the power section of the control center. It offers immediate shutdown,
 * restart, sleep and lock, a confirm step, and scheduled shutdown or sleep by countdown or by
 * clock time. Handlers only change selection fields such as _selectedTargetAction,
 * _selectedScheduleMode, _countdownMinutes, _targetHour, _targetMinute and _pendingConfirmAction.
 * They then call SyncPowerUi, which derives the labels, tags and visibilities from those fields
 * and PowerService. The card's element fields can be null, so writes to them are null-checked. The
 * Build helpers create tiles, pill buttons and steppers in code and tie their colors to theme
 * resources.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Win32;

namespace SydaFen.Views;

public partial class TopBarWindow
{
    /// <summary>
    /// The card is initialized lazily on first toggle. Collapsing clears any pending confirm, so a
    /// reopened card never shows an old confirm bar. While the popup is open, the height is fitted
    /// at once. At Render priority the popup is then measured again, the glass and readability are
    /// reapplied, and the card is scrolled into view if it was opened.
    /// </summary>
    private void OnTogglePowerPanel(object sender, RoutedEventArgs e)
    {
        if (!_powerInited) InitPowerControl(null);
        _powerPanelOpen = !_powerPanelOpen;
        if (_powerCard != null)
            _powerCard.Visibility = _powerPanelOpen ? Visibility.Visible : Visibility.Collapsed;
        if (!_powerPanelOpen) ClearPendingConfirm();
        SyncPowerUi();
        if (ControlCenterPopup.IsOpen)
        {
            FitControlCenterHeight();
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
            {
                if (!ControlCenterPopup.IsOpen) return;
                if (ControlCenterPopup.Child is Border popup) popup.UpdateLayout();

                UpdatePopupGlass();
                if (_powerCard != null)
                    GlassReadability.Apply(_powerCard);
                if (_powerPanelOpen)
                    _powerCard?.BringIntoView();
            }));
        }
    }

    private void SwitchPowerTargetAction(ScheduledPowerTarget targetAction)
    {
        _selectedTargetAction = targetAction;
        SyncPowerUi();
    }

    private void SwitchScheduleMode(ShutdownScheduleMode mode)
    {
        _selectedScheduleMode = mode;
        SyncPowerUi();
    }

    private void AdjustCountdownMinutes(int delta)
    {
        // The new value always goes through ScheduledShutdownPolicy.ClampMinutes, so the allowed
        // range is set there and not in the stepper.
        _countdownMinutes = ScheduledShutdownPolicy.ClampMinutes(_countdownMinutes + delta);
        SyncPowerUi();
    }

    private void AdjustTargetHour(int delta)
    {
        // Hour and minute steps go through NormalizeHour and NormalizeMinute. Stepping past either
        // end is resolved by the policy, not here.
        _targetHour = ScheduledShutdownPolicy.NormalizeHour(_targetHour + delta);
        SyncPowerUi();
    }

    private void AdjustTargetMinute(int delta)
    {
        _targetMinute = ScheduledShutdownPolicy.NormalizeMinute(_targetMinute + delta);
        SyncPowerUi();
    }

    private void RequestConfirmPowerAction(SystemPowerAction action)
    {
        // The pending action is recorded before the null check. ExecutePendingConfirmAction can
        // therefore still run it even if the confirm bar was never built.
        _pendingConfirmAction = action;
        if (_powerConfirmBar == null || _powerConfirmText == null || _powerConfirmExecuteBtn == null) return;

        // Only Shutdown gets shutdown wording. Any other action gets the restart text and button
        // label.
        var isShutdown = action == SystemPowerAction.Shutdown;
        _powerConfirmText.Text = isShutdown
            ? "将保存设置并恢复系统任务栏与桌面图标后关闭电脑（未保存文档会由系统提示保存）。"
            : "将保存设置并恢复系统任务栏与桌面图标后重启电脑（未保存文档会由系统提示保存）。";
        _powerConfirmExecuteBtn.Content = isShutdown ? "确认关机" : "确认重启";
        _powerConfirmBar.Visibility = Visibility.Visible;
        if (_powerCard != null)
            GlassReadability.Apply(_powerCard);
    }

    private void ClearPendingConfirm()
    {
        _pendingConfirmAction = null;
        if (_powerConfirmBar != null)
            _powerConfirmBar.Visibility = Visibility.Collapsed;
    }

    private void ExecutePendingConfirmAction()
    {
        // Clearing first hides the bar and consumes the pending action before the service call. A
        // later click with nothing pending returns at once.
        if (_pendingConfirmAction is not { } action) return;

        ClearPendingConfirm();
        RunImmediatePowerAction(action);
    }

    private void RunImmediatePowerAction(SystemPowerAction action)
    {
        var service = PowerService;
        if (service == null) return;

        // Shutdown and Restart close popups before the call. Sleep and Lock close them only after
        // success, so a failed sleep or lock leaves the popup in place.
        if (action is SystemPowerAction.Shutdown or SystemPowerAction.Restart)
            ClosePopups();

        var result = service.ExecuteImmediate(action);
        if (result.Succeeded)
        {
            if (action is SystemPowerAction.Sleep or SystemPowerAction.Lock)
                ClosePopups();
            return;
        }

        // On failure the card is forced open. SyncPowerUi then shows service.LastError in
        // _powerErrorText.
        if (_powerCard != null && _powerCard.Visibility != Visibility.Visible)
        {
            _powerPanelOpen = true;
            _powerCard.Visibility = Visibility.Visible;
        }
        SyncPowerUi();
    }

    internal void SyncPowerUi()
    {
        var service = PowerService;
        var now = DateTimeOffset.Now;

        // A schedule counts as active only when the service is active and TargetAt is set. Without
        // a service, the display name falls back to shutdown.
        var scheduled = service?.IsActive == true && service.TargetAt != null;
        var isSleep = scheduled && service?.TargetAction == ScheduledPowerTarget.Sleep;
        var actionName = service?.TargetActionDisplayName ?? "关机";

        if (CcPowerToggleLabel != null)
        {
            CcPowerToggleLabel.Text = scheduled && service != null
                ? $"{actionName} {ScheduledShutdownPolicy.FormatRemaining(service.Remaining)}"
                : "电源选项";
        }
        if (CcPowerToggleBtn != null)
            CcPowerToggleBtn.Tag = scheduled ? "scheduled" : (_powerPanelOpen ? "expanded" : null);

        // Before the card exists, only the toggle button label and tag above are updated.
        if (!_powerInited || _powerCard == null) return;
        if (_powerStatusBadge != null)
            _powerStatusBadge.Text = scheduled && service?.TargetAt != null
                ? $"已预约{actionName} · {ScheduledShutdownPolicy.FormatTargetLabel(now, service.TargetAt.Value)}"
                : "未预约";

        if (_powerErrorText != null)
        {
            var err = service?.LastError ?? string.Empty;
            _powerErrorText.Text = err;
            // Empty or whitespace-only errors collapse the line, so the error text takes space
            // only when there is a message.
            _powerErrorText.Visibility = string.IsNullOrWhiteSpace(err) ? Visibility.Collapsed : Visibility.Visible;
        }

        if (_scheduleSetupHost != null && _scheduleActiveHost != null)
        {
            // The setup and active hosts are shown one at a time, chosen by the same scheduled
            // flag.
            _scheduleSetupHost.Visibility = scheduled ? Visibility.Collapsed : Visibility.Visible;
            _scheduleActiveHost.Visibility = scheduled ? Visibility.Visible : Visibility.Collapsed;
        }

        // In the active branch the texts come from the service's target and remaining time, not
        // from the local selection fields.
        if (scheduled && service?.TargetAt is { } targetAt)
        {
            if (_powerTimerTitle != null)
                _powerTimerTitle.Text = $"定时{actionName}";
            if (_activeCountdownText != null)
                _activeCountdownText.Text = ScheduledShutdownPolicy.FormatRemaining(service.Remaining);
            if (_activeTargetText != null)
                _activeTargetText.Text = $"预计 {ScheduledShutdownPolicy.FormatTargetLabel(now, targetAt)} 自动{actionName} · 60 秒前弹窗提醒";
            if (_activeCancelBtn != null)
                _activeCancelBtn.Content = isSleep ? "取消休眠" : "取消定时";
        }
        else
        {
            // Setup wording only distinguishes sleep from shutdown. Any target other than Sleep is
            // labeled and tagged as shutdown.
            var selectedIsSleep = _selectedTargetAction == ScheduledPowerTarget.Sleep;
            var selectedName = selectedIsSleep ? "休眠" : "关机";
            if (_powerTimerTitle != null)
                _powerTimerTitle.Text = $"定时{selectedName}";

            if (_actionShutdownBtn != null) _actionShutdownBtn.Tag = selectedIsSleep ? null : "selected";
            if (_actionSleepBtn != null) _actionSleepBtn.Tag = selectedIsSleep ? "selected" : null;

            if (_startCountdownBtn != null)
                _startCountdownBtn.Content = selectedIsSleep ? "开启定时休眠" : "开启定时关机";
            if (_startTargetTimeBtn != null)
                _startTargetTimeBtn.Content = selectedIsSleep ? "预约定时休眠" : "预约定时关机";

            // Countdown and target-time panels and their mode buttons are exclusive. The mode
            // button for the shown panel gets the selected tag.
            var countdown = _selectedScheduleMode == ShutdownScheduleMode.Countdown;
            if (_countdownSetupPanel != null) _countdownSetupPanel.Visibility = countdown ? Visibility.Visible : Visibility.Collapsed;
            if (_targetTimeSetupPanel != null) _targetTimeSetupPanel.Visibility = countdown ? Visibility.Collapsed : Visibility.Visible;
            if (_modeCountdownBtn != null) _modeCountdownBtn.Tag = countdown ? "selected" : null;
            if (_modeTargetTimeBtn != null) _modeTargetTimeBtn.Tag = countdown ? null : "selected";

            if (_countdownMinutesText != null)
                _countdownMinutesText.Text = _countdownMinutes >= 60 && _countdownMinutes % 60 == 0
                    ? $"{_countdownMinutes / 60} 小时"
                    : $"{_countdownMinutes} 分钟";
            if (_countdownPreviewText != null)
            {
                // The preview target is computed from the current time on every sync, so it moves
                // forward each time the UI is synced again.
                var previewTarget = now.AddMinutes(_countdownMinutes);
                _countdownPreviewText.Text = "将于" + ScheduledShutdownPolicy.FormatTargetLabel(now, previewTarget) + "自动" + selectedName;
            }

            if (_targetHourText != null)
                _targetHourText.Text = _targetHour.ToString("00");
            if (_targetMinuteText != null)
                _targetMinuteText.Text = _targetMinute.ToString("00");
            if (_targetTimePreviewText != null)
                _targetTimePreviewText.Text = ScheduledShutdownPolicy.DescribeTargetTime(now, _targetHour, _targetMinute, _selectedTargetAction).Item2;
        }

        // Readability is reapplied only while the card is actually visible.
        if (_powerCard.IsVisible)
            GlassReadability.Apply(_powerCard);
    }

    /// <summary>
    /// A vertical glyph over label tile. Foregrounds use SetResourceReference so they follow theme
    /// changes. The label also serves as the automation name.
    /// </summary>
    private Button BuildPowerActionTile(string name, string glyph, string label, string tip, Action onClick)
    {
        var panel = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        var glyphBlock = new TextBlock
        {
            Text = glyph,
            FontFamily = MdlFont,
            FontSize = 15,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 3)
        };
        glyphBlock.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
        var textBlock = new TextBlock
        {
            Text = label,
            FontSize = 11.5,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        textBlock.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
        panel.Children.Add(glyphBlock);
        panel.Children.Add(textBlock);

        var btn = new Button
        {
            Name = name,
            Margin = new Thickness(2, 0, 2, 0),
            Height = 52,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = tip,
            Content = panel
        };
        AutomationProperties.SetName(btn, label);
        // The PillBtn style is applied only if the resource is found. Background is set after the
        // style as a local value, so it overrides any background from the style.
        if (TryFindResource("PillBtn") is Style ps)
            btn.Style = ps;
        btn.SetResourceReference(Control.BackgroundProperty, "Glass.Inset");
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// Primary takes priority over danger. Only the plain variant gets theme resource brushes and
    /// template triggers. Primary and danger use fixed colors passed through ClearGlassService with
    /// their own keys.
    /// </summary>
    private Button BuildCompactPillButton(string name, string text, bool danger, bool primary, Action onClick)
    {
        var btn = new Button
        {
            Name = name,
            Content = text,
            Height = 30,
            Padding = new Thickness(8, 0, 8, 0),
            FontSize = 11.5,
            FontWeight = primary || danger ? FontWeights.SemiBold : FontWeights.Normal,
            Cursor = System.Windows.Input.Cursors.Hand,
            BorderThickness = new Thickness(1)
        };
        AutomationProperties.SetName(btn, text);

        if (primary)
        {
            btn.Background = ClearGlassService.Background(new SolidColorBrush(Color.FromArgb(216, 10, 132, 255)), "PowerPrimaryBadge");
            btn.BorderBrush = new SolidColorBrush(Color.FromArgb(102, 255, 255, 255));
            btn.Foreground = Brushes.White;
        }
        else if (danger)
        {
            btn.Background = ClearGlassService.Background(new SolidColorBrush(Color.FromArgb(200, 220, 38, 38)), "PowerDangerBadge");
            btn.BorderBrush = new SolidColorBrush(Color.FromArgb(112, 248, 113, 113));
            btn.Foreground = Brushes.White;
        }
        else
        {
            btn.SetResourceReference(Control.BackgroundProperty, "Glass.Inset");
            btn.SetResourceReference(Control.BorderBrushProperty, "Glass.Border");
            btn.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
        }

        // The template is replaced with a border named bd with rounded corners, template-bound to
        // the button's background, border brush and thickness. Trigger setters target bd directly.
        var template = new ControlTemplate(typeof(Button));
        var border = new System.Windows.FrameworkElementFactory(typeof(Border));
        border.Name = "bd";
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
        border.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new System.Windows.TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new System.Windows.TemplateBindingExtension(Control.BorderThicknessProperty));
        var presenter = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;

        if (!primary && !danger)
        {
            var selTrigger = new Trigger { Property = FrameworkElement.TagProperty, Value = "selected" };
            selTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new System.Windows.DynamicResourceExtension("Glass.NavigationSelected"), "bd"));
            selTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, new System.Windows.DynamicResourceExtension("Accent.Brush"), "bd"));
            template.Triggers.Add(selTrigger);
            // The hover trigger is added after the selected trigger, so a selected button under
            // the mouse shows the Glass.Hover background while keeping the Accent.Brush border.
            var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new System.Windows.DynamicResourceExtension("Glass.Hover"), "bd"));
            template.Triggers.Add(hoverTrigger);
        }

        btn.Template = template;
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// A fixed-size stepper with a default width of 34. Padding 0 and MinWidth 0 are local values,
    /// so they take precedence over any matching setters in PillBtn.
    /// </summary>
    private Button BuildStepperButton(string text, string accessibleName, Action onClick, double width = 34)
    {
        var btn = new Button
        {
            Content = text,
            Width = width,
            Height = 28,
            Padding = new Thickness(0),
            MinWidth = 0,
            FontSize = 12,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        AutomationProperties.SetName(btn, accessibleName);
        if (TryFindResource("PillBtn") is Style ps)
            btn.Style = ps;
        btn.SetResourceReference(Control.BackgroundProperty, "Glass.Inset");
        btn.Click += (_, _) => onClick();
        return btn;
    }
}
