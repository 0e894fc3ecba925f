/*
 * Handles two features of the top bar window: dragging the playlist card strip sideways, and
 * building the power and scheduled-shutdown panel in code. A drag runs from a pointer-down flag
 * set elsewhere, through mouse moves that capture the mouse once the system drag threshold is
 * crossed, to a mouse-up. The moves track a smoothed velocity, shift the strip with rubber-band
 * edges and recolour the ambient light. On release, EndPlaylistDrag uses that velocity to pick the
 * card to snap to. InitPowerControl builds the power card tree once and keeps its badge, confirm
 * bar, error text, segmented buttons and setup/active hosts in fields. It then attaches the popup
 * lifecycle and syncs the UI; later calls only resync.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Input;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Win32;

namespace SydaFen.Views;

/// <summary>
/// 灵动岛电源与定时关机模块：控制中心式卡片布局。
/// </summary>
public partial class TopBarWindow
{
    /// <summary>
    /// Uses the override passed to InitPowerControl if there is one, otherwise the application's
    /// shared service, and yields null when neither is present.
    /// </summary>
    private ScheduledShutdownService? PowerService => _powerOverride ?? App.CurrentApp?.ScheduledShutdown;

    private void OnPlaylistViewportMouseMove(object sender, MouseEventArgs e)
    {
        // Only reacts while a press that began on the viewport is still held with the left button.
        if (!(_playlistPointerDown && e.LeftButton == MouseButtonState.Pressed))
            return;
        var p = e.GetPosition(IslandPlaylistViewport);
        // d0 is the total horizontal movement since the press, not since the previous move event.
        double d0 = p.X - _playlistDragStartX;
        if (!_playlistDragging)
        {
            // Below the system's minimum drag distance the gesture is still treated as a possible
            // click, so the mouse is not captured and the card click can still go through.
            if (Math.Abs(d0) < SystemParameters.MinimumHorizontalDragDistance)
                return;
            _playlistDragging = true;
            // Capturing keeps move and up events coming to the viewport even after the pointer
            // leaves it, so the drag cannot be left half finished.
            IslandPlaylistViewport!.CaptureMouse();
        }

        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        // The elapsed time is held to at least 2 ms so that two events in the same tick cannot
        // divide by zero; for example, 3 px over 1 ms counts as 3 / 0.002 = 1500 px/s instead of
        // 3000.
        double deltaSeconds = Math.Max(0.002, (now - _playlistDragPrevTimestamp) / (double)System.Diagnostics.Stopwatch.Frequency);
        double instantVelocity = (p.X - _playlistDragPrevX) / deltaSeconds;
        // Exponential smoothing keeps 58% of the old velocity and takes 42% of the new one: an old
        // 1000 px/s and an instant 2000 px/s give 580 + 840 = 1420 px/s.
        _playlistDragVelocityX = (_playlistDragVelocityX * 0.58) + (instantVelocity * 0.42);
        _playlistDragPrevX = p.X;
        _playlistDragPrevTimestamp = now;
        double viewport = ResolvePlaylistViewportWidth();
        // The offset for index 0 is used as the upper bound and the offset for the last card as
        // the lower bound, which assumes the strip offset falls as the index rises.
        double maxShift = DynamicIslandPolicy.CalculatePlaylistStripOffset(0, _playlistCardSlots.Count, viewport, PlaylistSlotWidth);
        double minShift = DynamicIslandPolicy.CalculatePlaylistStripOffset(_playlistCardSlots.Count - 1, _playlistCardSlots.Count, viewport, PlaylistSlotWidth);
        // The target is the strip shift at press time plus the drag distance. Past either bound
        // only 32% of the overshoot is applied, so 50 px beyond maxShift is drawn as 16 px beyond
        // it.
        double target = _playlistDragBaseShiftX + d0;
        // 拖到两端时启用橡皮筋阻尼，把"拉紧"感转化为有形的触觉反馈。
        if (target > maxShift) target = maxShift + ((target - maxShift) * 0.32);
        else if (target < minShift) target = minShift + ((target - minShift) * 0.32);
        // The drawn offset is kept in _playlistVisualX so that EndPlaylistDrag can project the
        // snap from where the strip actually is.
        _playlistVisualX = target;
        IslandPlaylistStripShift!.X = target;
        UpdateContinuousPlaylistLighting();

        // The card nearest the live offset sets the ambient colour while dragging, and the index
        // check skips any result outside the slot list.
        int near = DynamicIslandPolicy.NearestPlaylistIndexFromOffset(target, _playlistCardSlots.Count, viewport, PlaylistSlotWidth);
        if (near >= 0 && near < _playlistCardSlots.Count)
        {
            SetStageAmbientTarget(_playlistCardSlots[near].AccentColor, false);
            // 拖拽当帧走足量，保证光带随卡片墙跟手，不滞后不断连。
            _playlistStageColorCurrent = LerpColor(_playlistStageColorCurrent, _playlistStageColorTarget, 0.28);
            // Moving 28% toward the target on every move event makes the colour follow the drag
            // within a few events rather than waiting for a separate animation.
            ApplyStageAmbientColor(_playlistStageColorCurrent);
        }
    }

    private void OnPlaylistViewportMouseUp(object sender, MouseButtonEventArgs e)
    {
        // An up event with no press that started on the viewport is ignored.
        if (!_playlistPointerDown)
            return;
        if (_playlistDragging)
        {
            // Marking the event handled stops the release at the end of a drag from also counting
            // as a click on the card under the pointer.
            EndPlaylistDrag(commitSnap: true);
            e.Handled = true;
            return;
        }
        // Click: do not set e.Handled here.
        _playlistPointerDown = false;
    }

    private void EndPlaylistDrag(bool commitSnap)
    {
        // The flags are read before they are cleared, because a snap only makes sense if a real
        // drag took place.
        bool wasDragging = _playlistDragging;
        double releaseVelocity = _playlistDragVelocityX;
        _playlistPointerDown = false;
        _playlistDragging = false;
        // The capture is released only when it is held, since a press that never crossed the
        // threshold never captured the mouse.
        if (IslandPlaylistViewport!.IsMouseCaptured)
            IslandPlaylistViewport.ReleaseMouseCapture();
        // Passing commitSnap false ends the drag where it is, and an empty slot list skips the
        // snap because there is no card to focus.
        if (commitSnap && wasDragging && _playlistCardSlots.Count > 0)
        {
            // The release velocity, limited to ±2400 px/s, is projected 0.14 s ahead: a visual
            // offset of -300 with 1000 px/s gives -300 + 140 = -160, so a quick flick can land
            // beyond the nearest card.
            double projectedOffset = _playlistVisualX + Math.Clamp(releaseVelocity, -2400, 2400) * 0.14;
            int near = DynamicIslandPolicy.NearestPlaylistIndexFromOffset(projectedOffset, _playlistCardSlots.Count, ResolvePlaylistViewportWidth(), PlaylistSlotWidth);
            // near is an index within the visible window, so _playlistWindowStart is added to get
            // the absolute track index. The velocity passed on is 45% of the release speed,
            // limited to ±1100, so 1000 px/s becomes 450.
            FocusPlaylistIndex(_playlistWindowStart + near, animate: true, carryVelocity: Math.Clamp(releaseVelocity * 0.45, -1100, 1100));
        }
    }

    private static string BuildPlaylistWindowSignature(IReadOnlyList<Services.Lyrics.PlaylistTrackItem> tracks, int start, int end)
    {
        // The starting capacity assumes about 18 characters per track. It requires start <= end,
        // because a negative capacity makes StringBuilder throw, and end must not exceed
        // tracks.Count.
        var builder = new System.Text.StringBuilder((end - start) * 18);
        // The prefix records the window bounds and the full list length, so the same keys in a
        // different window or list give a different string; start 2, end 4, count 10 with keys a
        // and b gives "2:4:10|a;b;".
        builder.Append(start).Append(':').Append(end).Append(':').Append(tracks.Count).Append('|');
        for (int i = start; i < end; i++)
        {
            builder.Append(tracks[i].Key).Append(';');
        }
        return builder.ToString();
    }

    // ---------- 对外入口 ----------

    /// <summary>在灵动岛加载时调用，初始化电源选项（倒计时 / 定时关机）。
    /// 重入友好：已初始化时只做一次可见性同步，不重复 new 一整棵 UI 树。</summary>
    internal void InitPowerControl(ScheduledShutdownService? serviceOverride = null)
    {
        // The override is stored even on later calls, so a new service can be swapped in before
        // the resync below.
        if (serviceOverride != null)
            _powerOverride = serviceOverride;
        // On a repeat call the existing tree is kept, and only the popup lifecycle hookup and the
        // UI state are refreshed.
        if (_powerInited)
        {
            AttachPowerPopupLifecycle();
            SyncPowerUi();
            return;
        }
        // The flag is set before the try, so every later call takes the resync path whatever
        // happened during the build.
        _powerInited = true;
        try
        {
            var root = new Border
            {
                Name = "CcPowerCard",
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            var outer = new StackPanel();

            // ---------- 面板返回悬浮头 ----------
            var header = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            
            // The back button's content is an icon glyph from MdlFont next to a text label; both
            // use the Text.Primary resource so they follow theme changes.
            var backBtnContent = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var backIcon = new TextBlock { Text = "\uE76B", FontFamily = MdlFont, FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) };
            backIcon.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
            var backText = new TextBlock { Text = "返回", FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            backText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
            backBtnContent.Children.Add(backIcon);
            backBtnContent.Children.Add(backText);
            
            var backBtn = new Button
            {
                Name = "CcPowerBackBtn",
                Content = backBtnContent,
                Height = 30,
                Padding = new Thickness(10, 0, 12, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0)
            };
            AutomationProperties.SetName(backBtn, "返回控制中心");
            backBtn.SetResourceReference(Button.BackgroundProperty, "Glass.Inset");
            backBtn.Template = MakeGlassPillButtonTemplate(11);
            // The back button closes the power view and returns to the control centre, matching
            // its automation name.
            backBtn.Click += (_, _) => SetPowerViewOpen(false);
            header.Children.Add(backBtn);

            var titleText = new TextBlock
            {
                Text = "电源与定时任务",
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            titleText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
            header.Children.Add(titleText);

            // The status badge and its border are kept in fields so that code outside this method
            // can change the text and background after the build.
            _powerStatusBadge = new TextBlock
            {
                Text = "未预约",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            _powerStatusBadge.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
            _powerStatusBadgeBorder = new Border
            {
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(10, 4, 10, 4),
                Child = _powerStatusBadge,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            _powerStatusBadgeBorder.SetResourceReference(Border.BackgroundProperty, "Glass.Inset");
            header.Children.Add(_powerStatusBadgeBorder);

            outer.Children.Add(header);

            // ---------- 分割线 ----------
            var headerSeparator = new Border
            {
                Height = 1,
                Margin = new Thickness(0, 0, 0, 10)
            };
            headerSeparator.SetResourceReference(Border.BackgroundProperty, "Separator.Brush");
            outer.Children.Add(headerSeparator);

            // ---------- 控制动作区：四列磁贴按钮 ----------
            var actionsGrid = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 8) };
            
            // 1. 锁定磁贴 (天青蓝)
            actionsGrid.Children.Add(BuildPowerActionTile("CcPowerLockBtn", "\uE72E", "锁屏", "锁定当前 Windows 会话",
                Color.FromArgb(36, 14, 165, 233), Color.FromRgb(2, 132, 199), null,
                () => RunImmediatePowerAction(SystemPowerAction.Lock)));

            // 2. 睡眠磁贴 (靛紫)
            actionsGrid.Children.Add(BuildPowerActionTile("CcPowerSleepBtn", "\uE708", "睡眠", "立即使电脑进入低功耗休眠",
                Color.FromArgb(36, 99, 102, 241), Color.FromRgb(79, 70, 229), null,
                () => RunImmediatePowerAction(SystemPowerAction.Sleep)));

            // 3. 重启磁贴 (琥珀黄)
            actionsGrid.Children.Add(BuildPowerActionTile("CcPowerRestartBtn", "\uE777", "重启", "重新启动电脑（需二次确认）",
                Color.FromArgb(41, 245, 158, 11), Color.FromRgb(217, 119, 6), null,
                () => RequestConfirmPowerAction(SystemPowerAction.Restart)));

            // 4. 关机磁贴 (红)
            actionsGrid.Children.Add(BuildPowerActionTile("CcPowerShutdownBtn", "\uE7E8", "关机", "关闭电脑（需二次确认）",
                Color.FromArgb(41, 244, 63, 94), Color.FromRgb(225, 29, 72), Color.FromRgb(244, 63, 94),
                () => RequestConfirmPowerAction(SystemPowerAction.Shutdown)));

            // The four tiles split into two kinds: lock and sleep run at once, while restart and
            // shutdown go through RequestConfirmPowerAction to the confirm bar.
            outer.Children.Add(actionsGrid);

            // ---------- 二次确认弹窗 ----------
            _powerConfirmBar = new Border
            {
                Name = "CcPowerConfirmBar",
                Visibility = Visibility.Collapsed,
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 4, 0, 6),
                Background = ClearGlassService.Background(new SolidColorBrush(Color.FromArgb(46, 239, 68, 68)), "PowerConfirmBadge"),
                BorderBrush = new SolidColorBrush(Color.FromArgb(102, 248, 113, 113))
            };
            // The confirm bar starts collapsed and holds a wrapping prompt above the execute and
            // cancel buttons.
            var confirmStack = new StackPanel();
            _powerConfirmText = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            _powerConfirmText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
            confirmStack.Children.Add(_powerConfirmText);

            // Two star columns with an 8 px column between them give the two buttons equal widths
            // and a fixed gap.
            var btnGrid = new Grid();
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Only the execute button is kept in a field; cancel just calls ClearPendingConfirm
            // and needs no later reference.
            _powerConfirmExecuteBtn = BuildCompactPillButton("CcPowerConfirmExecuteBtn", "确认执行", primary: true, danger: false, onClick: ExecutePendingConfirmAction);
            var cancelBtn = BuildCompactPillButton("CcPowerConfirmCancelBtn", "取消", primary: false, danger: false, onClick: ClearPendingConfirm);
            Grid.SetColumn(_powerConfirmExecuteBtn, 0);
            Grid.SetColumn(cancelBtn, 2);
            btnGrid.Children.Add(_powerConfirmExecuteBtn);
            btnGrid.Children.Add(cancelBtn);
            confirmStack.Children.Add(btnGrid);
            _powerConfirmBar.Child = confirmStack;
            outer.Children.Add(_powerConfirmBar);

            // The error text starts collapsed and has a fixed light red foreground instead of a
            // theme resource.
            _powerErrorText = new TextBlock
            {
                Name = "CcPowerErrorText",
                Visibility = Visibility.Collapsed,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(252, 165, 165)),
                Margin = new Thickness(2, 2, 2, 6)
            };
            outer.Children.Add(_powerErrorText);

            // ---------- 定时任务隔离卡片 ----------
            var scheduleCard = new Border
            {
                CornerRadius = new CornerRadius(18),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 4, 0, 0)
            };
            // The schedule card takes its background and border from theme resources so it follows
            // appearance changes.
            scheduleCard.SetResourceReference(Border.BackgroundProperty, "Card.Background");
            scheduleCard.SetResourceReference(Border.BorderBrushProperty, "Glass.CardBorder");

            var scheduleStack = new StackPanel();

            // 定时任务头部
            var scheduleHeader = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            var scheduleTitle = new TextBlock
            {
                Text = "定时任务",
                FontSize = 12.5,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            scheduleTitle.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
            scheduleHeader.Children.Add(scheduleTitle);

            var scheduleHint = new TextBlock
            {
                Text = "仅本次运行有效",
                FontSize = 10.5,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            scheduleHint.SetResourceReference(TextBlock.ForegroundProperty, "Text.Muted");
            scheduleHeader.Children.Add(scheduleHint);

            scheduleStack.Children.Add(scheduleHeader);

            _scheduleSetupHost = new StackPanel();
            
            // 滑动切换器 A：动作目标 (定时关机 / 定时休眠)
            _actionShutdownBtn = BuildSegmentedButton("CcPowerActionShutdownBtn", "定时关机", () => SwitchPowerTargetAction(ScheduledPowerTarget.Shutdown));
            // Each segmented button passes its target or mode to a switch method; the buttons are
            // kept in fields so their selected state can be set later.
            _actionSleepBtn = BuildSegmentedButton("CcPowerActionSleepBtn", "定时休眠", () => SwitchPowerTargetAction(ScheduledPowerTarget.Sleep));
            _scheduleSetupHost.Children.Add(BuildSegmentedGroup(_actionShutdownBtn, _actionSleepBtn, new Thickness(0, 0, 0, 8)));

            // 滑动切换器 B：执行时间模式 (倒计时 / 指定时刻)
            _modeCountdownBtn = BuildSegmentedButton("CcPowerModeCountdownBtn", "倒计时", () => SwitchScheduleMode(ShutdownScheduleMode.Countdown));
            _modeTargetTimeBtn = BuildSegmentedButton("CcPowerModeTargetTimeBtn", "指定时刻", () => SwitchScheduleMode(ShutdownScheduleMode.TargetTime));
            _scheduleSetupHost.Children.Add(BuildSegmentedGroup(_modeCountdownBtn, _modeTargetTimeBtn, new Thickness(0, 0, 0, 10)));

            // Both setup panels are added side by side, and which one shows is left to the code
            // that handles the schedule mode.
            _countdownSetupPanel = BuildCountdownSetupPanel();
            _scheduleSetupHost.Children.Add(_countdownSetupPanel);
            _targetTimeSetupPanel = BuildTargetTimeSetupPanel();
            _scheduleSetupHost.Children.Add(_targetTimeSetupPanel);
            scheduleStack.Children.Add(_scheduleSetupHost);

            // The active-schedule panel sits in the same stack as the setup host, so the setup
            // controls and the running-schedule view share one card.
            _scheduleActiveHost = BuildActiveSchedulePanel();
            scheduleStack.Children.Add(_scheduleActiveHost);

            scheduleCard.Child = scheduleStack;
            outer.Children.Add(scheduleCard);

            root.Child = outer;
            _powerCard = root;
            // The finished tree is placed in CcPowerView and kept in _powerCard as well.
            CcPowerView.Content = root;
            // The lifecycle hookup and the sync run only after the content is in place, so they
            // work on the finished controls.
            AttachPowerPopupLifecycle();
            SyncPowerUi();
        }
        catch (Exception ex)
        {
            // A failure is only logged, and any partly built controls remain wherever they were
            // assigned before the exception.
            App.Log("电源控制面板初始化失败: " + ex.Message);
        }
    }

    private Border BuildSegmentedGroup(Button left, Button right, Thickness margin)
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(3),
            Margin = margin
        };
        border.SetResourceReference(Border.BackgroundProperty, "Glass.Inset");
        border.SetResourceReference(Border.BorderBrushProperty, "Separator.Brush");

        // The 3 px middle column separates the two equal halves of the segmented control.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(right);

        border.Child = grid;
        return border;
    }

    private Button BuildSegmentedButton(string name, string text, Action onClick)
    {
        var b = new Button
        {
            Name = name,
            Content = text,
            Height = 30,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent
        };
        b.SetResourceReference(Control.ForegroundProperty, "Text.Secondary");
        AutomationProperties.SetName(b, text);

        // A custom template replaces the default button chrome. Its Border is named "bd" so that
        // the trigger setter below can target it.
        var template = new ControlTemplate(typeof(Button));
        var bd = new FrameworkElementFactory(typeof(Border));
        bd.Name = "bd";
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        template.VisualTree = bd;

        // The selected look is keyed on Tag equal to the string "selected", so callers mark a
        // segment by setting its Tag. The highlight resources are dynamic, so theme switches
        // restyle a selected segment.
        var trigSel = new Trigger { Property = FrameworkElement.TagProperty, Value = "selected" };
        trigSel.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Glass.CardHover"), "bd"));
        trigSel.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Text.Primary")));
        template.Triggers.Add(trigSel);

        b.Template = template;
        // The Click handler drops the sender and event arguments and just calls the supplied
        // action.
        b.Click += (_, _) => onClick();
        return b;
    }
}
