/*
 * Builds the control center's power card in code and keeps it in step with the power service while
 * the popup is open. The card has four immediate action tiles, a confirmation bar, an error line
 * and a scheduling area. In that area a setup host holds the action and mode pickers and the
 * countdown and target-time panels, and a separate active-schedule panel sits beside it.
 * InitPowerControl builds the card once and hooks the popup's Opened and Closed events. Opening
 * subscribes to the service's Changed event and starts a one-second timer, and both of these call
 * SyncPowerUi. Closing stops the timer, unsubscribes and clears any pending confirmation. Button
 * handlers only change shared fields such as _countdownMinutes, _targetHour and
 * _selectedTargetAction, or call the service, and then call SyncPowerUi.
 */
using System;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using FormsApplication = System.Windows.Forms.Application;
using FormsSystemInformation = System.Windows.Forms.SystemInformation;
using Media = System.Windows.Media;
using SydaFen.Localization;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.MediaControl;
using SydaFen.Services.Win32;
using SydaFen.ViewModels;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Rectangle = System.Windows.Shapes.Rectangle;
using ThicknessAnimation = System.Windows.Media.Animation.ThicknessAnimation;
using Timer = System.Windows.Threading.DispatcherTimer;
using Window = System.Windows.Window;

namespace SydaFen.Views;

public partial class TopBarWindow : Window
{
    /// <summary>
    /// Entry point for the power card. It may be called more than once: the first call builds the
    /// visual tree, and later calls only re-hook popup events and refresh.
    /// </summary>
    internal void InitPowerControl(ScheduledShutdownService? serviceOverride = null)
    {
        // The override is stored before the one-time guard, so a repeat call that passes a service
        // still records it.
        if (serviceOverride != null) _powerOverride = serviceOverride;
        // Building again would add a second card to CcHost. Repeat calls instead re-attach the
        // popup handlers (safe to repeat, since they detach first) and resync the UI.
        if (_powerInited) { AttachPowerPopupLifecycle(); SyncPowerUi(); return; }
        // The flag is set before the try block, so if building throws, later calls take the early
        // path above rather than building again.
        _powerInited = true;
        try
        {
            var host = CcHost;

            // The card starts Collapsed, and nothing in this method makes it visible.
            var card = new Border
            {
                Name = "CcPowerCard", CornerRadius = new CornerRadius(16),
                BorderThickness = new Thickness(1), Padding = new Thickness(12, 10, 12, 12),
                Margin = new Thickness(0, 12, 0, 2), Visibility = Visibility.Collapsed
            };
            // SetResourceReference binds to the named theme resource, so the brush follows
            // resource changes instead of being copied once.
            card.SetResourceReference(Border.BackgroundProperty, "Glass.Inset");
            card.SetResourceReference(Border.BorderBrushProperty, "Glass.Border");

            var cardStack = new StackPanel();

            // The title and the status badge share the grid's single cell. The badge's right
            // alignment places it opposite the left-hand title on the same line.
            var titleGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            var titleTb = new TextBlock { Text = "电源、定时休眠与关机", FontSize = 12.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            titleTb.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
            titleGrid.Children.Add(titleTb);

            // The badge is kept in a field so its text can be updated after construction. "未预约" is
            // only its starting text.
            _powerStatusBadge = new TextBlock { Text = "未预约", FontSize = 11, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            _powerStatusBadge.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
            titleGrid.Children.Add(_powerStatusBadge);
            cardStack.Children.Add(titleGrid);

            // Four equal tiles. Lock and sleep run at once through RunImmediatePowerAction, while
            // restart and shutdown go through RequestConfirmPowerAction, which pairs with the
            // confirmation bar below.
            var actionsRow = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 6) };
            actionsRow.Children.Add(BuildPowerActionTile("CcPowerLockBtn", "\uE72E", "锁屏", "锁定当前 Windows 会话", () => RunImmediatePowerAction(SystemPowerAction.Lock)));
            actionsRow.Children.Add(BuildPowerActionTile("CcPowerSleepBtn", "\uE708", "睡眠", "立即使电脑进入低功耗休眠", () => RunImmediatePowerAction(SystemPowerAction.Sleep)));
            actionsRow.Children.Add(BuildPowerActionTile("CcPowerRestartBtn", "\uE777", "重启", "重新启动电脑（需二次确认）", () => RequestConfirmPowerAction(SystemPowerAction.Restart)));
            actionsRow.Children.Add(BuildPowerActionTile("CcPowerShutdownBtn", "\uE7E8", "关机", "关闭电脑（需二次确认）", () => RequestConfirmPowerAction(SystemPowerAction.Shutdown)));
            cardStack.Children.Add(actionsRow);

            // The confirmation bar is built Collapsed with a translucent red fill passed through
            // ClearGlassService.Background. Its buttons call ExecutePendingConfirmAction or
            // ClearPendingConfirm.
            _powerConfirmBar = new Border
            {
                Name = "CcPowerConfirmBar", Visibility = Visibility.Collapsed, CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 4, 0, 6),
                Background = ClearGlassService.Background(new SolidColorBrush(Color.FromArgb(46, 239, 68, 68)), "PowerConfirmBadge"),
                BorderBrush = new SolidColorBrush(Color.FromArgb(102, 248, 113, 113))
            };
            var confirmStack = new StackPanel();
            _powerConfirmText = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            _powerConfirmText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
            confirmStack.Children.Add(_powerConfirmText);

            // Columns are star, 8 px and star: two equal-width buttons with a fixed gap, and the
            // middle column left empty.
            var confirmBtnGrid = new Grid();
            confirmBtnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            confirmBtnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            confirmBtnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _powerConfirmExecuteBtn = BuildCompactPillButton("CcPowerConfirmExecuteBtn", "确认执行", true, false, ExecutePendingConfirmAction);
            var cancelBtn = BuildCompactPillButton("CcPowerConfirmCancelBtn", "取消", false, false, ClearPendingConfirm);
            Grid.SetColumn(_powerConfirmExecuteBtn, 0); Grid.SetColumn(cancelBtn, 2);
            confirmBtnGrid.Children.Add(_powerConfirmExecuteBtn); confirmBtnGrid.Children.Add(cancelBtn);
            confirmStack.Children.Add(confirmBtnGrid);
            _powerConfirmBar.Child = confirmStack;
            cardStack.Children.Add(_powerConfirmBar);

            // The error line starts Collapsed and has a fixed light-red foreground rather than a
            // theme resource.
            _powerErrorText = new TextBlock
            {
                Name = "CcPowerErrorText", Visibility = Visibility.Collapsed, FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(252, 165, 165)), Margin = new Thickness(2, 2, 2, 6)
            };
            cardStack.Children.Add(_powerErrorText);

            var divider = new Border { Height = 1, CornerRadius = new CornerRadius(1), Margin = new Thickness(0, 4, 0, 8) };
            divider.SetResourceReference(Border.BackgroundProperty, "Glass.Border");
            cardStack.Children.Add(divider);

            var timerTitleGrid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            _powerTimerTitle = new TextBlock { Text = "定时关机", FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            _powerTimerTitle.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
            timerTitleGrid.Children.Add(_powerTimerTitle);

            // The right-aligned note shares the cell with the left-aligned timer title, the same
            // way as the header above.
            var onlyTodayTb = new TextBlock { Text = "仅本次运行有效", FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            onlyTodayTb.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
            timerTitleGrid.Children.Add(onlyTodayTb);
            cardStack.Children.Add(timerTitleGrid);

            // The setup host stacks, in order: the shutdown/sleep target picker, the
            // countdown/target-time mode picker, then both mode panels.
            _scheduleSetupHost = new StackPanel();
            var actionGrid = new UniformGrid { Columns = 2, Margin = new Thickness(0, 0, 0, 6) };
            // Each target button only passes a ScheduledPowerTarget to SwitchPowerTargetAction.
            // The inner margins of 4 px give an 8 px gap between the pair.
            _actionShutdownBtn = BuildCompactPillButton("CcPowerActionShutdownBtn", "定时/预约关机", false, false, () => SwitchPowerTargetAction(ScheduledPowerTarget.Shutdown));
            _actionShutdownBtn.Margin = new Thickness(0, 0, 4, 0);
            _actionSleepBtn = BuildCompactPillButton("CcPowerActionSleepBtn", "定时/预约休眠", false, false, () => SwitchPowerTargetAction(ScheduledPowerTarget.Sleep));
            _actionSleepBtn.Margin = new Thickness(4, 0, 0, 0);
            actionGrid.Children.Add(_actionShutdownBtn); actionGrid.Children.Add(_actionSleepBtn);
            _scheduleSetupHost.Children.Add(actionGrid);

            var modeGrid = new UniformGrid { Columns = 2, Margin = new Thickness(0, 0, 0, 8) };
            _modeCountdownBtn = BuildCompactPillButton("CcPowerModeCountdownBtn", "倒计时", false, false, () => SwitchScheduleMode(ShutdownScheduleMode.Countdown));
            _modeCountdownBtn.Margin = new Thickness(0, 0, 4, 0);
            _modeTargetTimeBtn = BuildCompactPillButton("CcPowerModeTargetTimeBtn", "指定时刻", false, false, () => SwitchScheduleMode(ShutdownScheduleMode.TargetTime));
            _modeTargetTimeBtn.Margin = new Thickness(4, 0, 0, 0);
            modeGrid.Children.Add(_modeCountdownBtn); modeGrid.Children.Add(_modeTargetTimeBtn);
            _scheduleSetupHost.Children.Add(modeGrid);

            // The countdown panel is built visible and the target-time panel Collapsed, so
            // countdown is what shows until the mode is switched.
            _countdownSetupPanel = BuildCountdownSetupPanel();
            _scheduleSetupHost.Children.Add(_countdownSetupPanel);
            _targetTimeSetupPanel = BuildTargetTimeSetupPanel();
            _scheduleSetupHost.Children.Add(_targetTimeSetupPanel);
            cardStack.Children.Add(_scheduleSetupHost);

            // The active-schedule panel is a sibling of the setup host inside the card and is
            // built Collapsed.
            _scheduleActiveHost = BuildActiveSchedulePanel();
            cardStack.Children.Add(_scheduleActiveHost);

            card.Child = cardStack;
            _powerCard = card;
            host.Children.Add(card);
            // Popup handlers are attached only after the card is in CcHost, so SyncPowerUi runs
            // against a complete tree.
            AttachPowerPopupLifecycle();
            SyncPowerUi();
        }
        catch (Exception ex)
        {
            // Any exception is only logged. If it happens before the card is added to the host,
            // the card never appears and some fields may still be null.
            App.Log("电源控制面板初始化失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds the countdown setup: preset buttons, a −5/−1/+1/+5 stepper around the minute display,
    /// a preview line and a start button.
    /// </summary>
    private StackPanel BuildCountdownSetupPanel()
    {
        var panel = new StackPanel();
        var presetGrid = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 8) };
        var presets = new[] { ("15分", 15), ("30分", 30), ("1小时", 60), ("2小时", 120) };
        // Each foreach iteration has its own mins variable, so every lambda captures its own
        // value. For example, "1小时" sets _countdownMinutes to 60, and its button is named
        // CcPowerPreset60Btn.
        foreach (var (label, mins) in presets)
        {
            var b = BuildCompactPillButton($"CcPowerPreset{mins}Btn", label, false, false, () => { _countdownMinutes = mins; SyncPowerUi(); });
            b.Margin = new Thickness(2, 0, 2, 0);
            presetGrid.Children.Add(b);
        }
        panel.Children.Add(presetGrid);

        // Columns are auto, auto, star, auto and auto, so the two minus buttons hug the left, the
        // two plus buttons the right, and the minute text centers in the remaining space.
        var stepperGrid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        stepperGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        stepperGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        stepperGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        stepperGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        stepperGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The stepper buttons pass signed deltas to AdjustCountdownMinutes. The value they change
        // is shown in _countdownMinutesText.
        var minus5 = BuildStepperButton("-5", "减少 5 分钟", () => AdjustCountdownMinutes(-5), 34);
        var minus1 = BuildStepperButton("-1", "减少 1 分钟", () => AdjustCountdownMinutes(-1), 34);
        minus1.Margin = new Thickness(4, 0, 0, 0);
        _countdownMinutesText = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _countdownMinutesText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");

        var plus1 = BuildStepperButton("+1", "增加 1 分钟", () => AdjustCountdownMinutes(1), 34);
        plus1.Margin = new Thickness(0, 0, 4, 0);
        var plus5 = BuildStepperButton("+5", "增加 5 分钟", () => AdjustCountdownMinutes(5), 34);

        Grid.SetColumn(minus5, 0); Grid.SetColumn(minus1, 1); Grid.SetColumn(_countdownMinutesText, 2);
        Grid.SetColumn(plus1, 3); Grid.SetColumn(plus5, 4);
        stepperGrid.Children.Add(minus5); stepperGrid.Children.Add(minus1); stepperGrid.Children.Add(_countdownMinutesText);
        stepperGrid.Children.Add(plus1); stepperGrid.Children.Add(plus5);
        panel.Children.Add(stepperGrid);

        _countdownPreviewText = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 2, 8) };
        _countdownPreviewText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        panel.Children.Add(_countdownPreviewText);

        // Clears any pending confirmation first, then schedules with the current minutes and
        // selected target. If PowerService is null nothing is scheduled, but the UI still resyncs.
        var startBtn = BuildCompactPillButton("CcPowerStartCountdownBtn", "开启定时关机", false, true, () =>
        {
            ClearPendingConfirm(); PowerService?.ScheduleCountdown(_countdownMinutes, _selectedTargetAction); SyncPowerUi();
        });
        _startCountdownBtn = startBtn;
        panel.Children.Add(startBtn);
        return panel;
    }

    /// <summary>
    /// Builds the target-time setup, Collapsed at first: clock presets, an hour and minute stepper
    /// row, a preview line and a start button.
    /// </summary>
    private StackPanel BuildTargetTimeSetupPanel()
    {
        var panel = new StackPanel { Visibility = Visibility.Collapsed };
        var presetGrid = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 8) };
        // Presets run 22:00, 23:00, 00:00 and 01:00. With the "00" format, (0, 0) is labelled
        // "00:00" and named CcPowerAt0000Btn.
        var presets = new[] { (22, 0), (23, 0), (0, 0), (1, 0) };
        foreach (var (hour, min) in presets)
        {
            var label = $"{hour:00}:{min:00}";
            // Each preset sets hour and minute together before a single resync, so the display
            // never shows a mixed pair.
            var b = BuildCompactPillButton($"CcPowerAt{hour:00}{min:00}Btn", label, false, false, () => { _targetHour = hour; _targetMinute = min; SyncPowerUi(); });
            b.Margin = new Thickness(2, 0, 2, 0);
            presetGrid.Children.Add(b);
        }
        panel.Children.Add(presetGrid);

        // A horizontal row in this order: hour −, hour, hour +, colon, −10, −1, minute, +1, +10.
        var stepperRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6) };
        var hourMinus = BuildStepperButton("‹", "减少 1 小时", () => AdjustTargetHour(-1), 26);
        // The fixed 28 px width with centered text keeps the row from shifting as the displayed
        // number changes.
        _targetHourText = new TextBlock { Width = 28, TextAlignment = TextAlignment.Center, FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        _targetHourText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
        var hourPlus = BuildStepperButton("›", "增加 1 小时", () => AdjustTargetHour(1), 26);

        var colon = new TextBlock { Text = ":", Width = 14, TextAlignment = TextAlignment.Center, FontSize = 14, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
        colon.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");

        // The minute stepper has 10-minute and 1-minute steps on each side. Hours step only by
        // one.
        var tenMinMinus = BuildStepperButton("«", "减少 10 分钟", () => AdjustTargetMinute(-10), 26);
        var minMinus = BuildStepperButton("‹", "减少 1 分钟", () => AdjustTargetMinute(-1), 24);
        minMinus.Margin = new Thickness(3, 0, 0, 0);
        _targetMinuteText = new TextBlock { Width = 28, TextAlignment = TextAlignment.Center, FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        _targetMinuteText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");

        var minPlus = BuildStepperButton("›", "增加 1 分钟", () => AdjustTargetMinute(1), 24);
        minPlus.Margin = new Thickness(0, 0, 3, 0);
        var tenMinPlus = BuildStepperButton("»", "增加 10 分钟", () => AdjustTargetMinute(10), 26);

        stepperRow.Children.Add(hourMinus); stepperRow.Children.Add(_targetHourText); stepperRow.Children.Add(hourPlus);
        stepperRow.Children.Add(colon); stepperRow.Children.Add(tenMinMinus); stepperRow.Children.Add(minMinus);
        stepperRow.Children.Add(_targetMinuteText); stepperRow.Children.Add(minPlus); stepperRow.Children.Add(tenMinPlus);
        panel.Children.Add(stepperRow);

        _targetTimePreviewText = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 2, 8) };
        _targetTimePreviewText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        panel.Children.Add(_targetTimePreviewText);

        // Same pattern as the countdown start, but it passes the chosen hour and minute to
        // ScheduleAt.
        var startBtn = BuildCompactPillButton("CcPowerStartTargetTimeBtn", "预约定时关机", false, true, () =>
        {
            ClearPendingConfirm(); PowerService?.ScheduleAt(_targetHour, _targetMinute, _selectedTargetAction); SyncPowerUi();
        });
        _startTargetTimeBtn = startBtn;
        panel.Children.Add(startBtn);
        return panel;
    }

    /// <summary>
    /// Builds the panel for a running schedule: a large countdown line, a target description, and
    /// snooze and cancel buttons.
    /// </summary>
    private StackPanel BuildActiveSchedulePanel()
    {
        var panel = new StackPanel { Visibility = Visibility.Collapsed };
        _activeCountdownText = new TextBlock { Name = "CcPowerActiveCountdownText", FontSize = 22, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 2) };
        _activeCountdownText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
        panel.Children.Add(_activeCountdownText);

        _activeTargetText = new TextBlock { Name = "CcPowerActiveTargetText", FontSize = 11, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 10) };
        _activeTargetText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        panel.Children.Add(_activeTargetText);

        var btnGrid = new Grid();
        btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Snooze and cancel call the service without null-forgiving, so they do nothing when no
        // service is available. They resync either way.
        var snoozeBtn = BuildCompactPillButton("CcPowerSnoozeBtn", "推迟 15 分钟", false, false, () => { PowerService?.Snooze(15); SyncPowerUi(); });
        var cancelBtn = BuildCompactPillButton("CcPowerCancelScheduleBtn", "取消定时", true, false, () => { PowerService?.Cancel(); SyncPowerUi(); });
        _activeCancelBtn = cancelBtn;
        Grid.SetColumn(snoozeBtn, 0); Grid.SetColumn(cancelBtn, 2);
        btnGrid.Children.Add(snoozeBtn); btnGrid.Children.Add(cancelBtn);
        panel.Children.Add(btnGrid);
        return panel;
    }

    /// <summary>
    /// Detaching before attaching leaves exactly one handler of each kind, however many times
    /// InitPowerControl runs. Detaching a handler that is not attached has no effect.
    /// </summary>
    private void AttachPowerPopupLifecycle()
    {
        ControlCenterPopup.Opened -= OnPowerPopupOpened;
        ControlCenterPopup.Opened += OnPowerPopupOpened;
        ControlCenterPopup.Closed -= OnPowerPopupClosed;
        ControlCenterPopup.Closed += OnPowerPopupClosed;
    }

    /// <summary>
    /// Subscribes to the current service and starts per-second refresh while the popup is visible.
    /// </summary>
    private void OnPowerPopupOpened(object? sender, EventArgs e)
    {
        var svc = PowerService;
        if (svc != null)
        {
            // If PowerService now returns a different instance than the subscribed one (A then B),
            // A is unsubscribed first so its changes no longer reach this window.
            if (_subscribedPowerService != null && !ReferenceEquals(_subscribedPowerService, svc)) _subscribedPowerService.Changed -= OnPowerServiceChanged;
            // Subscribes only when the instance differs, so reopening with the same service adds
            // no duplicate handler.
            if (!ReferenceEquals(_subscribedPowerService, svc)) { svc.Changed += OnPowerServiceChanged; _subscribedPowerService = svc; }
        }

        // The timer is created once, lazily, at Background priority with a one-second interval so
        // a running countdown updates each second. Later openings reuse it.
        _powerUiTimer ??= new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        // Detach then attach keeps a single Tick handler across repeated openings.
        _powerUiTimer.Tick -= OnPowerUiTimerTick;
        _powerUiTimer.Tick += OnPowerUiTimerTick;
        _powerUiTimer.Start();
        // Syncs immediately so the popup does not show stale values for up to a second before the
        // first tick.
        SyncPowerUi();
    }

    /// <summary>
    /// Undoes what Opened set up, so neither the timer nor service events refresh a hidden card.
    /// </summary>
    private void OnPowerPopupClosed(object? sender, EventArgs e)
    {
        _powerUiTimer?.Stop();
        if (_subscribedPowerService != null) { _subscribedPowerService.Changed -= OnPowerServiceChanged; _subscribedPowerService = null; }
        // Drops any pending restart or shutdown confirmation, so it does not carry over to the
        // next opening.
        ClearPendingConfirm();
    }

    /// <summary>
    /// Refresh requests from the service are queued onto the window's dispatcher with BeginInvoke
    /// instead of touching controls directly.
    /// </summary>
    private void OnPowerServiceChanged()
    {
        // Once the dispatcher has begun shutting down, nothing more is queued to it.
        if (Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(new Action(SyncPowerUi));
    }

    /// <summary>
    /// If the popup has already closed while the timer still runs, the timer stops itself instead
    /// of refreshing a hidden card.
    /// </summary>
    private void OnPowerUiTimerTick(object? sender, EventArgs e)
    {
        if (!ControlCenterPopup.IsOpen) { _powerUiTimer?.Stop(); return; }
        SyncPowerUi();
    }
}
