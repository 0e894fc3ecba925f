/*
 * Builds the control center's inline power panel and keeps it in step with the schedule service.
 * Three code-built sub-panels handle countdown setup, target-time setup and an active schedule,
 * and CcMainView and CcPowerView are swapped in place inside the popup. Every handler writes a
 * shared field (_countdownMinutes, _targetHour, _targetMinute, _selectedTargetAction,
 * _pendingConfirmAction) and then calls SyncPowerUi to redraw. While the popup is open, the UI
 * also refreshes on the service's Changed event and on a one-second timer. Shutdown and restart go
 * through a two-step confirm bar before RunImmediatePowerAction runs them.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Lyrics;
using SydaFen.Services.Win32;
using TextBlock = System.Windows.Controls.TextBlock;

namespace SydaFen.Views;

public partial class TopBarWindow : Window
{
    // ─── 开关机控制中心内联面板 ───
    // 开关机不另开页面，而是把 Popup 主区(CcMainView)临时替换为内联开关机面板(CcPowerView)。

    // ─────────────────────────── 构建控件 ───────────────────────────

    /// <summary>倒计时设置区：4 个预设胶囊 + 分钟步进器 + 实时预计 + 底部启动按钮。</summary>
    private StackPanel BuildCountdownSetupPanel()
    {
        // This panel is not created Collapsed, unlike the target-time and active panels built
        // below.
        var root = new StackPanel();

        // 预设胶囊行（等宽 4 列）
        var presetsGrid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        // Each tuple pairs a pill label with its minute value. The minutes also form the button
        // name and the key in _countdownPresetBtns.
        var presets = new (string Text, int Mins)[] { ("15分", 15), ("30分", 30), ("1小时", 60), ("2小时", 120) };
        for (int i = 0; i < presets.Length; i++)
        {
            // Star columns alternate with 6px gutters, so four presets make seven columns: pills
            // sit in 0, 2, 4 and 6 and gaps in 1, 3 and 5. That is why the pill's column is i * 2.
            presetsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            if (i < presets.Length - 1)
                presetsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });

            // Deconstructing into loop-local variables gives each click lambda its own mins value,
            // so it does not read a shared one.
            var (text, mins) = presets[i];
            var pill = BuildCompactPillButton($"CcPowerPreset{mins}Btn", text, false, false, () =>
            {
                // A preset writes the minutes directly without going through ClampMinutes, unlike
                // the steppers.
                _countdownMinutes = mins;
                SyncPowerUi();
            });
            pill.Height = 28;
            Grid.SetColumn(pill, i * 2);
            presetsGrid.Children.Add(pill);
            // This is an indexer assignment, so two presets with the same minute value would leave
            // only the later pill in the dictionary.
            _countdownPresetBtns[mins] = pill;
        }
        root.Children.Add(presetsGrid);

        // 分钟步进器
        var stepperCard = new Border
        {
            CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
            Padding = new Thickness(6), Margin = new Thickness(0, 0, 0, 10)
        };
        // A resource reference, not a fixed brush, lets the card follow later changes to the
        // Glass.Inset and Separator.Brush resources.
        stepperCard.SetResourceReference(Border.BackgroundProperty, "Glass.Inset");
        stepperCard.SetResourceReference(Border.BorderBrushProperty, "Separator.Brush");

        var stepperGrid = new Grid();
        stepperGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        stepperGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Two fixed-width stepper columns sit on each side, and the star column in the middle
        // takes the remaining width for the value display.
        stepperGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        stepperGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        stepperGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var stepDown5 = BuildStepperButton("-5", "减少 5 分钟", () => AdjustCountdownMinutes(-5), 34);
        var stepDown1 = BuildStepperButton("-1", "减少 1 分钟", () => AdjustCountdownMinutes(-1), 34);
        stepDown1.Margin = new Thickness(4, 0, 0, 0);

        var valueStack = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // Kept in a field so code outside this builder can write the current minutes into it. No
        // Text is set here.
        _countdownMinutesText = new TextBlock
        {
            FontSize = 15, FontWeight = FontWeights.Bold, VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        _countdownMinutesText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
        var unitLabel = new TextBlock
        {
            Text = " 分钟", FontSize = 12, VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(2, 1, 0, 0)
        };
        unitLabel.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        valueStack.Children.Add(_countdownMinutesText);
        valueStack.Children.Add(unitLabel);

        var stepUp1 = BuildStepperButton("+1", "增加 1 分钟", () => AdjustCountdownMinutes(1), 34);
        stepUp1.Margin = new Thickness(0, 0, 4, 0);
        var stepUp5 = BuildStepperButton("+5", "增加 5 分钟", () => AdjustCountdownMinutes(5), 34);

        // Columns run left to right: -5, -1, value, +1, +5.
        Grid.SetColumn(stepDown5, 0); Grid.SetColumn(stepDown1, 1);
        Grid.SetColumn(valueStack, 2); Grid.SetColumn(stepUp1, 3); Grid.SetColumn(stepUp5, 4);
        stepperGrid.Children.Add(stepDown5); stepperGrid.Children.Add(stepDown1);
        stepperGrid.Children.Add(valueStack); stepperGrid.Children.Add(stepUp1); stepperGrid.Children.Add(stepUp5);
        stepperCard.Child = stepperGrid;
        root.Children.Add(stepperCard);

        // 到点预览
        var previewCard = new Border
        {
            CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 10)
        };
        previewCard.SetResourceReference(Border.BackgroundProperty, "Accent.Soft");
        var previewGrid = new Grid();
        var previewLabel = new TextBlock
        {
            Text = "实时预计", FontSize = 11.5, FontWeight = FontWeights.Medium, VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        previewLabel.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        // Also left empty at build time. Only the field reference lets it be filled later.
        _countdownPreviewText = new TextBlock
        {
            FontSize = 11.5, FontWeight = FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        _countdownPreviewText.SetResourceReference(TextBlock.ForegroundProperty, "Accent.Brush");
        previewGrid.Children.Add(previewLabel);
        previewGrid.Children.Add(_countdownPreviewText);
        previewCard.Child = previewGrid;
        root.Children.Add(previewCard);

        // ClearPendingConfirm runs first so an open shutdown/restart confirm bar does not remain
        // after scheduling. If PowerService is null, nothing is scheduled but SyncPowerUi still
        // runs.
        var startBtn = BuildCompactPillButton("CcPowerStartCountdownBtn", "开启定时关机", false, true, () =>
        {
            ClearPendingConfirm();
            PowerService?.ScheduleCountdown(_countdownMinutes, _selectedTargetAction);
            SyncPowerUi();
        });
        startBtn.Height = 40;
        _startCountdownBtn = startBtn;
        root.Children.Add(startBtn);

        return root;
    }

    /// <summary>定时关机时间设置区：4 个预设时间胶囊 + 小时/分钟双编辑 + 实时预计 + 底部启动按钮。
    /// 与 <see cref="BuildCountdownSetupPanel"/> 视觉同形。</summary>
    private StackPanel BuildTargetTimeSetupPanel()
    {
        // Starts Collapsed. Nothing in this builder makes it visible.
        var root = new StackPanel { Visibility = Visibility.Collapsed };

        var presetsGrid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        // The presets cross midnight: 00:00 and 01:00 come after 22:00 and 23:00.
        var presets = new (int Hour, int Minute)[] { (22, 0), (23, 0), (0, 0), (1, 0) };
        for (int i = 0; i < presets.Length; i++)
        {
            presetsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            if (i < presets.Length - 1)
                presetsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });

            var (pHour, pMinute) = presets[i];
            // The 00 format pads both parts, so (0, 0) gives the label "00:00" and the name
            // "CcPowerAt0000Btn".
            var label = $"{pHour:00}:{pMinute:00}";
            // Unlike the countdown presets, these pills are not stored in any field or dictionary.
            var pill = BuildCompactPillButton($"CcPowerAt{pHour:00}{pMinute:00}Btn", label, false, false, () =>
            {
                // Hour and minute are assigned as given, with no NormalizeHour or NormalizeMinute
                // call.
                _targetHour = pHour;
                _targetMinute = pMinute;
                SyncPowerUi();
            });
            pill.Height = 28;
            Grid.SetColumn(pill, i * 2);
            presetsGrid.Children.Add(pill);
        }
        root.Children.Add(presetsGrid);

        // 小时:分钟 双编辑
        var editCard = new Border
        {
            CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 10)
        };
        editCard.SetResourceReference(Border.BackgroundProperty, "Glass.Inset");
        editCard.SetResourceReference(Border.BorderBrushProperty, "Separator.Brush");

        var editStack = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };

        // Hours step by 1. Minutes step by 1 or 10 through AdjustTargetMinute.
        var hourDown = BuildStepperButton("‹", "减少 1 小时", () => AdjustTargetHour(-1), 26);
        _targetHourText = new TextBlock
        {
            Width = 28, TextAlignment = System.Windows.TextAlignment.Center, FontSize = 14, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        _targetHourText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
        var hourUp = BuildStepperButton("›", "增加 1 小时", () => AdjustTargetHour(1), 26);

        var colon = new TextBlock
        {
            Text = ":", Width = 14, TextAlignment = System.Windows.TextAlignment.Center, FontSize = 14, FontWeight = FontWeights.Bold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        colon.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");

        var minuteDown10 = BuildStepperButton("«", "减少 10 分钟", () => AdjustTargetMinute(-10), 26);
        var minuteDown1 = BuildStepperButton("‹", "减少 1 分钟", () => AdjustTargetMinute(-1), 24);
        minuteDown1.Margin = new Thickness(3, 0, 0, 0);
        _targetMinuteText = new TextBlock
        {
            Width = 28, TextAlignment = System.Windows.TextAlignment.Center, FontSize = 14, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        _targetMinuteText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
        var minuteUp1 = BuildStepperButton("›", "增加 1 分钟", () => AdjustTargetMinute(1), 24);
        minuteUp1.Margin = new Thickness(0, 0, 3, 0);
        var minuteUp10 = BuildStepperButton("»", "增加 10 分钟", () => AdjustTargetMinute(10), 26);

        // The order children are added sets the layout: ‹ hour › : « ‹ minute › ».
        editStack.Children.Add(hourDown);
        editStack.Children.Add(_targetHourText);
        editStack.Children.Add(hourUp);
        editStack.Children.Add(colon);
        editStack.Children.Add(minuteDown10);
        editStack.Children.Add(minuteDown1);
        editStack.Children.Add(_targetMinuteText);
        editStack.Children.Add(minuteUp1);
        editStack.Children.Add(minuteUp10);
        editCard.Child = editStack;
        root.Children.Add(editCard);

        // 预计倒计时预览
        var previewCard = new Border
        {
            CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 10)
        };
        previewCard.SetResourceReference(Border.BackgroundProperty, "Accent.Soft");
        var previewGrid = new Grid();
        var previewLabel = new TextBlock
        {
            Text = "实时预计", FontSize = 11.5, FontWeight = FontWeights.Medium, VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        previewLabel.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        _targetTimePreviewText = new TextBlock
        {
            FontSize = 11.5, FontWeight = FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        _targetTimePreviewText.SetResourceReference(TextBlock.ForegroundProperty, "Accent.Brush");
        previewGrid.Children.Add(previewLabel);
        previewGrid.Children.Add(_targetTimePreviewText);
        previewCard.Child = previewGrid;
        root.Children.Add(previewCard);

        var startBtn = BuildCompactPillButton("CcPowerStartTargetTimeBtn", "预约定时关机", false, true, () =>
        {
            ClearPendingConfirm();
            // The hour and minute fields, plus the selected action, are handed to ScheduleAt. As
            // in the countdown path, a null PowerService skips scheduling.
            PowerService?.ScheduleAt(_targetHour, _targetMinute, _selectedTargetAction);
            SyncPowerUi();
        });
        startBtn.Height = 40;
        _startTargetTimeBtn = startBtn;
        root.Children.Add(startBtn);

        return root;
    }

    /// <summary>活跃定时页：剩余时间大字 + 目标时间小字 + 底部"推迟 15 分钟 / 取消定时"胶囊。</summary>
    private StackPanel BuildActiveSchedulePanel()
    {
        // Starts Collapsed like the target-time panel.
        var root = new StackPanel { Visibility = Visibility.Collapsed };

        // Setting Name gives the element a stable identifier; WPF UI Automation uses Name as the
        // default AutomationId.
        _activeCountdownText = new TextBlock
        {
            Name = "CcPowerActiveCountdownText",
            FontSize = 22, FontWeight = FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 2)
        };
        _activeCountdownText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
        root.Children.Add(_activeCountdownText);

        _activeTargetText = new TextBlock
        {
            Name = "CcPowerActiveTargetText",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            TextAlignment = System.Windows.TextAlignment.Center, Margin = new Thickness(0, 0, 0, 10)
        };
        _activeTargetText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        root.Children.Add(_activeTargetText);

        var buttonsGrid = new Grid();
        buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var snoozeBtn = BuildCompactPillButton("CcPowerSnoozeBtn", "推迟 15 分钟", false, false, () =>
        {
            // The fixed 15 passed to Snooze matches the button label.
            PowerService?.Snooze(15);
            SyncPowerUi();
        });
        var cancelBtn = BuildCompactPillButton("CcPowerCancelScheduleBtn", "取消定时", true, false, () =>
        {
            PowerService?.Cancel();
            SyncPowerUi();
        });
        snoozeBtn.Height = 36;
        cancelBtn.Height = 36;
        // Only the cancel pill is kept in a field. The snooze pill has no reference outside this
        // method.
        _activeCancelBtn = cancelBtn;

        Grid.SetColumn(snoozeBtn, 0); Grid.SetColumn(cancelBtn, 2);
        buttonsGrid.Children.Add(snoozeBtn); buttonsGrid.Children.Add(cancelBtn);
        root.Children.Add(buttonsGrid);

        return root;
    }

    // ─────────────────────────── 生命周期接线 ───────────────────────────

    /// <summary>订阅 Popup 的 Opened（订阅 ScheduledShutdownService.Changed、启动刷新计时器）
    /// 与 Closed（退订 Changed、停计时器、清空确认态）。</summary>
    private void AttachPowerPopupLifecycle()
    {
        // Removing each handler before adding it keeps at most one subscription per event, even if
        // this method is called more than once.
        ControlCenterPopup.Opened -= OnPowerPopupOpened;
        ControlCenterPopup.Opened += OnPowerPopupOpened;
        ControlCenterPopup.Closed -= OnPowerPopupClosed;
        ControlCenterPopup.Closed += OnPowerPopupClosed;
    }

    private void OnPowerPopupOpened(object? sender, EventArgs e)
    {
        // When the service instance has changed since the last open, the old one is unsubscribed
        // and the new one subscribed. The same instance is left alone, so Changed is never hooked
        // twice. A null service leaves any earlier subscription in place.
        var svc = PowerService;
        if (svc != null)
        {
            if (_subscribedPowerService != null && !ReferenceEquals(_subscribedPowerService, svc))
                _subscribedPowerService.Changed -= OnPowerServiceChanged;
            if (!ReferenceEquals(_subscribedPowerService, svc))
            {
                svc.Changed += OnPowerServiceChanged;
                _subscribedPowerService = svc;
            }
        }

        // The timer is created once and reused on later opens. It runs at Background dispatcher
        // priority every second.
        if (_powerUiTimer == null)
            _powerUiTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
        // The same remove-then-add pattern keeps a single Tick handler on the reused timer.
        _powerUiTimer.Tick -= OnPowerUiTimerTick;
        _powerUiTimer.Tick += OnPowerUiTimerTick;
        _powerUiTimer.Start();

        // Syncing right away shows current state without waiting up to a second for the first
        // tick.
        SyncPowerUi();
    }

    private void OnPowerPopupClosed(object? sender, EventArgs e)
    {
        // Closing undoes what Opened set up: the timer stops, Changed is unhooked and the field
        // cleared, so the next open subscribes again.
        _powerUiTimer?.Stop();
        if (_subscribedPowerService != null)
        {
            _subscribedPowerService.Changed -= OnPowerServiceChanged;
            _subscribedPowerService = null;
        }
        ClearPendingConfirm();
    }

    private void OnPowerServiceChanged()
    {
        // BeginInvoke queues SyncPowerUi on this window's dispatcher. Once dispatcher shutdown has
        // started, nothing is queued.
        if (Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(new Action(SyncPowerUi));
    }

    private void OnPowerUiTimerTick(object? sender, EventArgs e)
    {
        // 控制中心已关闭时停止刷新
        if (!ControlCenterPopup.IsOpen)
        {
            // A tick can still arrive after the popup is closed, so the timer stops itself here as
            // well as in the Closed handler.
            _powerUiTimer?.Stop();
            return;
        }
        SyncPowerUi();
    }

    // ─────────────────────────── 开关机控制中心：内联原地切换（替换 Popup 主区）───────────────────────────

    /// <summary>开关机按钮：首次使用时初始化，然后原地切换 CcMainView ⇄ CcPowerView。</summary>
    private void OnTogglePowerPanel(object sender, RoutedEventArgs e)
    {
        // The first toggle runs InitPowerControl(null) once. After that only the view is flipped.
        if (!_powerInited) InitPowerControl(null);
        SetPowerViewOpen(!_powerPanelOpen);
    }

    /// <summary>切换 CcMainView/CcPowerView 显隐并同步状态；关闭时清空确认条。
    /// 控制中心打开时重排高度并刷新毛玻璃层。</summary>
    private void SetPowerViewOpen(bool open)
    {
        // The flag is set before SyncPowerUi runs so the sync sees the new state. The confirm bar
        // is cleared only when the panel closes.
        _powerPanelOpen = open;
        if (!open) ClearPendingConfirm();
        // Each named view is null-checked, so a missing element just keeps its current visibility.
        if (CcMainView != null) CcMainView.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        if (CcPowerView != null) CcPowerView.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        SyncPowerUi();
        if (ControlCenterPopup.IsOpen)
        {
            // Height fitting and glass refresh happen only while the popup is showing.
            FitControlCenterHeight();

            // Re-settle layered glass after the embedded page's layout size can change.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                if (!ControlCenterPopup.IsOpen) return;
                // UpdateLayout forces a measure and arrange of the chrome border before
                // UpdatePopupGlass reads the new size.
                if (ControlCenterPopup.Child is Border chrome)
                    chrome.UpdateLayout();
                UpdatePopupGlass();
                // Readability is reapplied to the power card only when the panel is being opened.
                if (_powerCard != null && open)
                    GlassReadability.Apply(_powerCard, false);
            }));
        }
    }

    // ─────────────────────────── 回调逻辑 ───────────────────────────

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
        // Example: 30 minutes plus -5 passes 25 to ClampMinutes, and whatever it returns becomes
        // the new value.
        _countdownMinutes = ScheduledShutdownPolicy.ClampMinutes(_countdownMinutes + delta);
        SyncPowerUi();
    }

    private void AdjustTargetHour(int delta)
    {
        // Example: hour 23 plus 1 passes 24 to NormalizeHour, and the field takes its result.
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
        // The action is stored even when the bar elements are null, so ExecutePendingConfirmAction
        // can still run it later.
        _pendingConfirmAction = action;
        if (_powerConfirmBar != null && _powerConfirmText != null && _powerConfirmExecuteBtn != null)
        {
            // Only Shutdown gets the shutdown text and button label. Every other action gets the
            // restart wording.
            var isShutdown = action == SystemPowerAction.Shutdown;
            _powerConfirmText.Text = isShutdown
                ? "将保存设置并恢复系统任务栏与桌面图标后关闭电脑（未保存文档会由系统提示保存）。"
                : "将保存设置并恢复系统任务栏与桌面图标后重启电脑（未保存文档会由系统提示保存）。";
            _powerConfirmExecuteBtn.Content = isShutdown ? "确认关机" : "确认重启";
            _powerConfirmBar.Visibility = Visibility.Visible;
            if (_powerCard != null)
                GlassReadability.Apply(_powerCard, false);
        }
    }

    private void ClearPendingConfirm()
    {
        _pendingConfirmAction = null;
        if (_powerConfirmBar != null)
            _powerConfirmBar.Visibility = Visibility.Collapsed;
    }

    private void ExecutePendingConfirmAction()
    {
        // The pattern pulls the non-null value into action. Clearing before running means a second
        // confirm click finds nothing pending.
        if (_pendingConfirmAction is not { } action) return;
        ClearPendingConfirm();
        RunImmediatePowerAction(action);
    }

    private void RunImmediatePowerAction(SystemPowerAction action)
    {
        // With no service, the call returns without closing popups or touching the view.
        var svc = PowerService;
        if (svc == null) return;

        // 关机/重启前先关闭弹出层
        if (action is SystemPowerAction.Shutdown or SystemPowerAction.Restart)
            ClosePopups();

        var executed = svc.ExecuteImmediate(action).Succeeded;
        if (executed)
        {
            if (action is SystemPowerAction.Lock or SystemPowerAction.Sleep)
                ClosePopups();
            return;
        }
        // On failure the power view is reopened and synced so the panel shows current state again.
        SetPowerViewOpen(true);
        SyncPowerUi();
    }
}
