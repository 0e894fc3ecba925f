/*
 * Runs the control center part of the top bar window. It refreshes the scheduled-power card from
 * the power service and the user's pending choices, and builds the buttons that card uses in code.
 * It also decides whether a physical cursor point lies over the bar or its open popups, and opens,
 * sizes and places the control center popup either under the top bar or above a dock button. The
 * _controlCenterFromDock flag chooses between those two placements, and the sizing, hit-test and
 * close logic branches on it. InitQuickSettings hooks the popup's Opened and Closed events, which
 * start and stop a 6-second refresh timer.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Win32;

namespace SydaFen.Views;

public partial class TopBarWindow
{
    /// <summary>
    /// Writes every power-related text, tag and visibility from the service state plus the local
    /// selection fields. It changes no service or field state, so repeated calls only move the
    /// clock-based texts forward.
    /// </summary>
    internal void SyncPowerUi()
    {
        var service = PowerService;
        var now = DateTimeOffset.Now;
        // A schedule counts only when the service is active and has a target time; an active
        // service with a null TargetAt is shown as unscheduled, and a null service makes both
        // flags false.
        var scheduled = service?.IsActive == true && service.TargetAt is not null;
        var sleeping = scheduled && service?.TargetAction == ScheduledPowerTarget.Sleep;
        // Falls back to the shutdown wording when there is no service or it gives no display name.
        var actionName = service?.TargetActionDisplayName ?? "关机";

        /* Mini 通知栏胶囊：已预约 → 显示「关机 01:41:51」倒计时；否则显示「未预约」 */
        if (CcPowerToggleLabel is not null)
        {
            CcPowerToggleLabel.Text = scheduled && service is not null
                ? $"{actionName} {ScheduledShutdownPolicy.FormatRemaining(service.Remaining)}"
                : "未预约";
        }

        /* 胶囊 Tag：scheduled 给预约态样式；expanded 给面板展开态样式 */
        if (CcPowerToggleBtn is not null)
        {
            // The scheduled style wins over expanded, so an open panel with a live schedule still
            // shows the scheduled look; null clears both.
            CcPowerToggleBtn.Tag = scheduled ? "scheduled" : _powerPanelOpen ? "expanded" : null;
        }

        /* 以下全部依赖卡片内控件，未初始化时跳过 */
        if (!_powerInited || _powerCard is null)
        {
            // The pill above works before the card is built; everything below needs both
            // _powerInited and the card.
            return;
        }

        if (_powerStatusBadge is not null)
        {
            // The null-forgiving operators lean on scheduled, which already proved service and
            // TargetAt non-null.
            _powerStatusBadge.Text = scheduled
                ? $"已预约{actionName} · {ScheduledShutdownPolicy.FormatTargetLabel(now, service!.TargetAt!.Value)}"
                : "未预约任务";
        }

        if (_powerErrorText is not null)
        {
            var error = service?.LastError ?? string.Empty;
            _powerErrorText.Text = error;
            // The text is always written, but whitespace-only errors keep the line collapsed.
            _powerErrorText.Visibility = string.IsNullOrWhiteSpace(error) ? Visibility.Collapsed : Visibility.Visible;
        }

        if (_scheduleSetupHost is not null && _scheduleActiveHost is not null)
        {
            // The setup and active hosts are mutually exclusive and are toggled only when both
            // exist.
            _scheduleSetupHost.Visibility = scheduled ? Visibility.Collapsed : Visibility.Visible;
            _scheduleActiveHost.Visibility = scheduled ? Visibility.Visible : Visibility.Collapsed;
        }

        // In the active branch the setup controls below are not touched, so they keep whatever
        // they showed before the schedule started.
        if (scheduled && service?.TargetAt is { } target)
        {
            if (_activeCountdownText is not null)
            {
                _activeCountdownText.Text = ScheduledShutdownPolicy.FormatRemaining(service.Remaining);
            }
            if (_activeTargetText is not null)
            {
                // The 60-second reminder is fixed text here and is not read from the service.
                _activeTargetText.Text = $"预计 {ScheduledShutdownPolicy.FormatTargetLabel(now, target)} 自动{actionName} · 60 秒前弹窗提醒";
            }
            if (_activeCancelBtn is not null)
            {
                _activeCancelBtn.Content = sleeping ? "取消休眠" : "取消定时";
            }
            if (_powerCard.IsVisible)
            {
                // Readability is reapplied after the texts change, but only while the card is on
                // screen.
                GlassReadability.Apply(_powerCard);
            }
            return;
        }

        // From here the card is in setup mode and mirrors the pending selection rather than the
        // service.
        var selectedSleep = _selectedTargetAction == ScheduledPowerTarget.Sleep;
        var selectedActionName = selectedSleep ? "休眠" : "关机";

        /* 胶囊式两段选择器：关机 / 休眠，通过 Tag 标记选中项 */
        if (_actionShutdownBtn is not null)
        {
            // Each selector pair gets opposite tags, so exactly one of the two shows as selected.
            _actionShutdownBtn.Tag = selectedSleep ? null : "selected";
        }
        if (_actionSleepBtn is not null)
        {
            _actionSleepBtn.Tag = selectedSleep ? "selected" : null;
        }

        if (_startCountdownBtn is not null)
        {
            _startCountdownBtn.Content = selectedSleep ? "开启定时休眠" : "开启定时关机";
        }
        if (_startTargetTimeBtn is not null)
        {
            _startTargetTimeBtn.Content = selectedSleep ? "预约定时休眠" : "预约定时关机";
        }

        // Any mode other than Countdown shows the target-time panel.
        var countdownMode = _selectedScheduleMode == ShutdownScheduleMode.Countdown;
        if (_countdownSetupPanel is not null)
        {
            _countdownSetupPanel.Visibility = countdownMode ? Visibility.Visible : Visibility.Collapsed;
        }
        if (_targetTimeSetupPanel is not null)
        {
            _targetTimeSetupPanel.Visibility = countdownMode ? Visibility.Collapsed : Visibility.Visible;
        }
        if (_modeCountdownBtn is not null)
        {
            _modeCountdownBtn.Tag = countdownMode ? "selected" : null;
        }
        if (_modeTargetTimeBtn is not null)
        {
            _modeTargetTimeBtn.Tag = countdownMode ? null : "selected";
        }

        /* Tag-触发样式会自动接管，无需手动 SetResourceReference/BorderThickness */
        foreach (var (presetMinutes, presetButton) in _countdownPresetBtns)
        {
            // A preset is marked only on an exact match with _countdownMinutes; a stepper value
            // that matches no preset leaves every preset unmarked.
            presetButton.Tag = presetMinutes == _countdownMinutes ? "selected" : null;
        }

        if (_countdownMinutesText is not null)
        {
            _countdownMinutesText.Text = _countdownMinutes.ToString();
        }
        if (_countdownPreviewText is not null)
        {
            // The preview is now plus the minutes, e.g. at 22:10 with 45 minutes it is 22:55; now
            // is passed too so the label can be phrased relative to it.
            var previewTarget = now.AddMinutes(_countdownMinutes);
            _countdownPreviewText.Text = $"将于{ScheduledShutdownPolicy.FormatTargetLabel(now, previewTarget)}自动{selectedActionName}";
        }
        if (_targetHourText is not null)
        {
            // The "00" format pads single digits, e.g. hour 7 shows as 07.
            _targetHourText.Text = _targetHour.ToString("00");
        }
        if (_targetMinuteText is not null)
        {
            _targetMinuteText.Text = _targetMinute.ToString("00");
        }
        if (_targetTimePreviewText is not null)
        {
            // The selected action is passed in, so switching between shutdown and sleep can change
            // the preview; only its Description is shown.
            var preview = ScheduledShutdownPolicy.DescribeTargetTime(now, _targetHour, _targetMinute, _selectedTargetAction);
            _targetTimePreviewText.Text = preview.Description;
        }

        if (_powerCard.IsVisible)
        {
            GlassReadability.Apply(_powerCard);
        }
    }

    /// <summary>构建电源动作圆形按钮：顶部彩色圆形 + 玻璃方框包裹（简洁马卡龙风格），方框可点击执行 action。</summary>
    private Button BuildPowerActionTile(string name, string glyph, string label, string tip, Color circleBg, Color glyphColor, Color? labelColor, Action onClick)
    {
        // Stacks a 36-pixel circle (corner radius 18 makes it round) holding the glyph above the
        // label.
        var outer = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        /* 彩色圆形图标容器 —— 直填背景 */
        var circle = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(18),
            Background = new SolidColorBrush(circleBg),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 6),
        };
        var icon = new TextBlock
        {
            Text = glyph,
            FontFamily = MdlFont,
            FontSize = 15,
            Foreground = new SolidColorBrush(glyphColor),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The glyph keeps its fixed colour and is marked with a semantic ink role.
        StableGlassInk.SetSemanticRole(icon);
        circle.Child = icon;

        /* 标签 */
        var text = new TextBlock
        {
            Text = label,
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // An explicit label colour is fixed and marked like the glyph; without one the label
        // follows the theme's Text.Primary resource.
        if (labelColor is Color lc)
        {
            StableGlassInk.SetSemanticRole(text);
            text.Foreground = new SolidColorBrush(lc);
        }
        else
        {
            text.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
        }

        outer.Children.Add(circle);
        outer.Children.Add(text);

        /* 外层玻璃方框按钮 —— 简洁暗色系 */
        var tile = new Button
        {
            Name = name,
            Margin = new Thickness(3, 0, 3, 0),
            Height = 82,
            Cursor = Cursors.Hand,
            ToolTip = tip,
            Content = outer,
        };
        // The automation name comes from the label because the button content is a panel, not
        // text.
        System.Windows.Automation.AutomationProperties.SetName(tile, label);
        /* 背景/边框随主题资源走（Card.Background/Glass.CardBorder），模板通过 TemplateBinding 取用。 */
        tile.SetResourceReference(Control.BackgroundProperty, "Card.Background");
        tile.SetResourceReference(Control.BorderBrushProperty, "Glass.CardBorder");
        tile.BorderThickness = new Thickness(1);
        // The template takes background, border brush and thickness through TemplateBinding, so
        // the resource references above reach the drawn border.
        tile.Template = MakeGlassPillButtonTemplate(16);

        // Sender and arguments are ignored; onClick runs on every click.
        tile.Click += (_, _) => onClick();
        return tile;
    }

    /// <summary>毛玻璃胶囊按钮模板：圆角边框，悬停与按下时切换背景。</summary>
    private static ControlTemplate MakeGlassPillButtonTemplate(double cornerRadius)
    {
        // The border is named "bd" so the trigger setters below can target it by name.
        var template = new ControlTemplate(typeof(Button));

        var border = new FrameworkElementFactory(typeof(Border));
        border.Name = "bd";
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(cornerRadius));
        // TemplateBinding forwards the button's own background, border and padding to the border,
        // so each caller styles it through ordinary properties.
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));

        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);

        template.VisualTree = border;

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Glass.Hover"), "bd"));
        template.Triggers.Add(hover);

        // The press trigger comes after hover, so while the mouse is down over the button the
        // later Pressed background wins.
        var press = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        press.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Glass.Pressed"), "bd"));
        template.Triggers.Add(press);

        return template;
    }

    /// <summary>
    /// Builds a 30-pixel rounded pill in one of three looks; when both flags are true, primary is
    /// checked first and wins.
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
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(1),
        };
        System.Windows.Automation.AutomationProperties.SetName(btn, text);

        if (primary)
        {
            btn.SetResourceReference(Control.BackgroundProperty, "Accent.Brush");
            btn.BorderBrush = Brushes.Transparent;
            btn.Foreground = Brushes.White;
        }
        else if (danger)
        {
            // The danger background comes from ClearGlassService, given a translucent red default
            // brush and a key, with a translucent red border.
            btn.Background = ClearGlassService.Background<SolidColorBrush>(
                new SolidColorBrush(Color.FromArgb(216, 255, 69, 58)),
                "PowerDangerBadge");
            btn.BorderBrush = new SolidColorBrush(Color.FromArgb(112, 248, 113, 113));
            btn.Foreground = Brushes.White;
        }
        else
        {
            btn.SetResourceReference(Control.BackgroundProperty, "Card.Background");
            btn.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
            btn.BorderBrush = Brushes.Transparent;
            btn.SetResourceReference(Control.ForegroundProperty, "Text.Secondary");
        }

        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.Name = "bd";
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(11));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));

        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;

        // Only plain pills get the selected and hover triggers; primary and danger pills keep
        // their fixed background.
        if (!primary && !danger)
        {
            // SyncPowerUi sets the Tag to "selected", which this trigger matches by value to
            // switch the border to the accent brush.
            var selected = new Trigger { Property = FrameworkElement.TagProperty, Value = "selected" };
            selected.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Accent.Brush"), "bd"));
            selected.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            template.Triggers.Add(selected);

            // Hover is added after selected, so a selected pill under the mouse shows the hover
            // background instead of the accent.
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Glass.Hover"), "bd"));
            template.Triggers.Add(hover);
        }

        btn.Template = template;
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// A fixed 28-pixel-high button, 34 wide unless the caller passes another width.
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
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
        };
        System.Windows.Automation.AutomationProperties.SetName(btn, accessibleName);
        // Uses the PillBtn style only if that resource is found; otherwise the default button
        // style stays.
        if (TryFindResource("PillBtn") is Style pillStyle)
        {
            btn.Style = pillStyle;
        }

        /* 显式设置卡片底色与主文字色，避免小按钮在浅色背景上「字在、背景不存在」。 */
        btn.SetResourceReference(Control.BackgroundProperty, "Card.Background");
        // These resource references are local values set after the style, so they take precedence
        // over colours from the style.
        btn.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// 由全局鼠标邻近检测接管：停止隐藏计时并把间隔放宽到 30 秒；
    /// 岛体不处于展开相关状态时，命中测试跟随顶栏是否已显示。
    /// </summary>
    internal void PrepareProximityOwner()
    {
        // Runs once; later calls neither restart nor re-time the hide timer.
        if (_proximityOwned)
        {
            return;
        }

        _proximityOwned = true;
        // Stops auto-hide and widens the interval to 30 seconds, so any later restart uses the
        // longer delay.
        _hideTimer.Stop();
        _hideTimer.Interval = TimeSpan.FromSeconds(30);
        // While the island shows a toast or is expanded, hit-testing is left as it is, so it is not
        // turned off under an open island.
        if (_lastAppliedState is not (DynamicIslandState.Toast or DynamicIslandState.Expanded))
        {
            // Otherwise the window takes mouse input only while the bar is revealed.
            IsHitTestVisible = IsRevealed;
        }
    }

    /// <summary>
    /// The cursor is in physical screen pixels. Returns true over the bar with 8 pixels of slack,
    /// while the compact context menu is open, or over an open control or theming popup with 12
    /// pixels of slack.
    /// </summary>
    internal bool PointerIsInsideActiveSurface(NativeMethods.POINT cursor)
    {
        // Every call stops the hide timer first, whatever the result.
        _hideTimer.Stop();
        if (ContainsPhysical(Bar, cursor, 8))
        {
            return true;
        }

        if (_compactContextMenu?.IsOpen == true)
        {
            return true;
        }

        /* 控制中心/主题中心：鼠标位于弹出浮层上时视为仍在顶栏区域 */
        if ((ControlCenterPopup.IsOpen && !_controlCenterFromDock && ContainsPopup(ControlCenterPopup, cursor)) ||
            (ThemingCenterPopup.IsOpen && ContainsPopup(ThemingCenterPopup, cursor)))
        {
            // A control center opened from the dock does not count here; the theming popup counts
            // whenever it is open.
            return true;
        }
        return false;
    }

    private static bool ContainsPopup(Popup popup, NativeMethods.POINT cursor)
    {
        // Only the popup child's bounds are checked; a child that is not a FrameworkElement counts
        // as outside.
        return popup.Child is FrameworkElement element &&
               ContainsPhysical(element, cursor, 12);
    }

    private static bool ContainsPhysical(FrameworkElement element, NativeMethods.POINT cursor, double padding)
    {
        // Hidden or zero-sized elements are outside before any screen conversion is tried.
        if (!element.IsVisible || element.ActualWidth <= 0 || element.ActualHeight <= 0)
        {
            return false;
        }

        try
        {
            // PointToScreen gives device pixels, matching the cursor. Min and Max allow for
            // flipped corners, and with padding 8 an element spanning X 100 to 300 accepts X from
            // 92 to 308.
            var topLeft = element.PointToScreen(new Point(0, 0));
            var bottomRight = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));

            return cursor.X >= Math.Min(topLeft.X, bottomRight.X) - padding &&
                cursor.X <= Math.Max(topLeft.X, bottomRight.X) + padding &&
                cursor.Y >= Math.Min(topLeft.Y, bottomRight.Y) - padding &&
                cursor.Y <= Math.Max(topLeft.Y, bottomRight.Y) + padding;
        }
        catch (InvalidOperationException)
        {
            // PointToScreen throws when the element is not connected to a presentation source;
            // that case is treated as outside.
            return false;
        }
    }

    internal void CloseFromPointer()
    {
        // Nothing closes while a snip is running or dismissal is suppressed.
        if (SydaFen.Services.Snip.SnipDismissalGuard.IsSuppressed ||
            App.CurrentApp?.Snip.IsSnipping == true)
        {
            return;
        }

        if (_islandPinnedOpen ||
            IslandTodoInput.IsKeyboardFocusWithin ||
            IslandClipSearch.IsKeyboardFocusWithin)
        {
            return;
        }
        if (_compactContextMenu?.IsOpen == true)
        {
            return;
        }
        // A dock-opened control center stays open; only the theming popup closes, and the bar
        // still retracts.
        if (_controlCenterFromDock)
        {
            ThemingCenterPopup.IsOpen = false;
        }
        else
        {
            ClosePopups();
        }

        RetractFromPointer();
    }

    /// <summary>
    /// True only while the control center is open and anchored to the dock.
    /// </summary>
    public bool IsControlCenterAnchoredToDock => ControlCenterPopup.IsOpen && _controlCenterFromDock;

    /* ========================================================================= */
    /* 控制中心快捷设置区（Wi-Fi / 蓝牙 / 亮度 / 音量 / 投屏 / 省电模式）           */
    /* ========================================================================= */

    private static SolidColorBrush Frozen(byte a, byte r, byte g, byte b)
    {
        // Freezing makes the brush read-only, which lets WPF share it across threads.
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    internal void InitQuickSettings()
    {
        // The flag is set before the try, so a failed initialisation is not retried.
        if (_quickInited)
        {
            return;
        }

        _quickInited = true;
        try
        {
            WidenPopup();
            FitControlCenterHeight();
            InjectQuickPanel();

            // Background priority keeps the 6-second refresh behind input and rendering work.
            _quickTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(6),
            };
            _quickTimer.Tick += (_, _) => OnQuickTick();

            // Each open refits the height, does a full first-open sync, notifies the sound card
            // and starts the timer; each close stops the timer and notifies the sound card.
            ControlCenterPopup.Opened += (_, _) =>
            {
                FitControlCenterHeight();
                SyncQuickPanel(firstOpen: true);
                OnSoundCardOpened();
                _quickTimer.Start();
            };
            ControlCenterPopup.Closed += (_, _) =>
            {
                _quickTimer.Stop();
                OnSoundCardClosed();
            };

            // When the window closes, timers stop and the radio handler is detached so the service
            // no longer calls into a closed window.
            Closed += (_, _) =>
            {
                _quickTimer?.Stop();
                _brightnessThrottle?.Stop();
                RadioService.Changed -= OnRadioChanged;
            };

            RadioService.Changed += OnRadioChanged;
            // Starts an initial radio probe and brightness probe so the tiles have state before
            // the first open.
            RadioService.QuickProbe();
            ProbeBrightnessAsync();
            App.Log("控制中心快捷设置已就绪（WiFi/蓝牙/亮度/音量/省电模式/投屏）");
        }
        catch (Exception ex)
        {
            // Any failure is logged by message and swallowed, and _quickInited stays true.
            App.Log("顶部快捷设置初始化失败: " + ex.Message);
        }
    }

    private void WidenPopup()
    {
        // The dock panel has its own fixed width, so it is left alone.
        if (_controlCenterFromDock)
        {
            return;
        }

        if (ControlCenterPopup.Child is Border popupBorder)
        {
            // Because width is at least 420, width - 24 is at least 396, so for any numeric window
            // width the border ends up 396 wide, e.g. 1200 becomes 1176 and then 396.
            var width = Math.Max(Width, 420);
            popupBorder.Width = Math.Min(396, Math.Max(280, width - 24));
            // With a 396 border the offset is -336, moving the popup left of its bottom placement
            // so its right end sits 60 past the target's left edge.
            ControlCenterPopup.HorizontalOffset = -popupBorder.Width + 60;
        }
    }

    private void RestoreTopBarPopupPlacement()
    {
        // Undoes the dock placement: the popup hangs 8 below the bar again.
        ControlCenterPopup.PlacementTarget = Bar;
        ControlCenterPopup.Placement = PlacementMode.Bottom;
        ControlCenterPopup.VerticalOffset = 8;
        WidenPopup();
    }

    private void FitControlCenterHeight()
    {
        // The dock path measures the screen holding the dock anchor and converts its working area
        // into device-independent units.
        if (_controlCenterFromDock)
        {
            var workArea = SystemParameters.WorkArea;
            var popupH = TopBarLayoutPolicy.PopupHeight(workArea.Height);
            if (_dockControlCenterAnchor is not null &&
                PresentationSource.FromVisual(_dockControlCenterAnchor) is not null)
            {
                try
                {
                    var anchorScreen = _dockControlCenterAnchor.PointToScreen(new Point(0, 0));
                    var screen = DisplayScreen.FromPoint(
                        new System.Drawing.Point((int)anchorScreen.X, (int)anchorScreen.Y));
                    var wa = screen.WorkingArea;
                    var dpi = VisualTreeHelper.GetDpi(_dockControlCenterAnchor);
                    // The Y scale is never below 1 and is used for both axes, e.g. at 150% a
                    // 1400-pixel working height becomes about 933.
                    var scaleY = Math.Max(1.0, dpi.DpiScaleY);
                    workArea = new Rect(
                        wa.Left / scaleY,
                        wa.Top / scaleY,
                        wa.Width / scaleY,
                        wa.Height / scaleY);

                    var dockTopDip = anchorScreen.Y / scaleY;
                    var screenTopDip = wa.Top / scaleY;
                    // Height is the smaller of the work-area policy height and the dock-based
                    // limit, which gets the dock top, the screen top and 148 units of chrome.
                    popupH = Math.Min(
                        TopBarLayoutPolicy.PopupHeight(workArea.Height),
                        TopBarLayoutPolicy.DockPopupScrollerMaxHeight(
                            dockTopDip,
                            screenTopDip,
                            chromeHeightDip: 148));
                }
                catch
                {
                    /* 定位失败时沿用主工作区高度 */
                }
            }
            else
            {
                // Without a connected anchor, the primary work area's policy height is used.
                popupH = TopBarLayoutPolicy.PopupHeight(workArea.Height);
            }

            if (ControlCenterPopup.Child is Border dockBorder)
            {
                dockBorder.Width = 396;
            }

            // Only the scroller's MaxHeight is capped, so taller content scrolls inside the popup.
            CcScroller.MaxHeight = popupH;
            return;
        }

        WidenPopup();
        // The top-bar path sizes from the bar's current work area instead.
        CcScroller.MaxHeight = TopBarLayoutPolicy.PopupHeight(CurrentWorkArea().Height);
    }

    private void SyncStatusCluster()
    {
    }

    private void OnQuickTick()
    {
        // Ticks while the popup is closed do nothing.
        if (!ControlCenterPopup.IsOpen)
        {
            return;
        }

        // RefreshAsync is not awaited; radio changes come back through OnRadioChanged, while the
        // rest of the panel syncs now.
        RadioService.RefreshAsync();
        SyncQuickPanel(firstOpen: false);
    }

    private void OnRadioChanged()
    {
        // The event may arrive on any thread, so the handler reposts itself to the UI dispatcher
        // before touching tiles.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(OnRadioChanged));
            return;
        }

        SyncRadioTiles();
    }

    private void OpenQuickCenter()
    {
        /* 托盘入口：控制中心已在顶栏下方打开时收起；未打开或由坞区打开时，改为在顶栏下方打开。
         * ClosePopups() 会把任何已经在显示的弹层一起收起来。 */
        var wasDockCc = _controlCenterFromDock;
        // Decided before ClosePopups changes IsOpen: closed or dock-anchored means open under the
        // bar, open under the bar means just close.
        var open = !ControlCenterPopup.IsOpen || wasDockCc;
        ClosePopups();
        CloseUtilityHub();
        if (App.CurrentApp.Launchpad?.IsVisible == true)
        {
            App.CurrentApp.Launchpad.HideLaunchpad();
        }
        if (!open)
        {
            return;
        }

        // Dock state is cleared first so the sizing helpers and the Opened handler take the
        // top-bar path.
        _controlCenterFromDock = false;
        _dockControlCenterAnchor = null;
        Reveal();
        RestoreTopBarPopupPlacement();
        SyncSwitches();
        SyncSystemInfo();
        SyncIconSizeSliders();
        RadioService.RefreshAsync(force: true);
        // Opening last lets the Opened handler see the final placement and synced switches.
        ControlCenterPopup.IsOpen = true;
    }

    /// <summary>坞区按钮：切换控制中心。
    /// 传入 <paramref name="dockAnchor"/> 且已在可视树中时，弹层位于按钮上方并相对按钮水平居中；
    /// 否则在主工作区右下方弹出。与顶栏托盘入口 OpenQuickCenter() 彼此独立。</summary>
    public void ToggleControlCenterFromDock(FrameworkElement? dockAnchor = null)
    {
        // Reposts itself to the UI dispatcher when called from another thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => ToggleControlCenterFromDock(dockAnchor)));
            return;
        }

        // A second press while it is dock-anchored only closes it.
        if (ControlCenterPopup.IsOpen && _controlCenterFromDock)
        {
            ControlCenterPopup.IsOpen = false;
            return;
        }

        if (ThemingCenterPopup.IsOpen)
        {
            ThemingCenterPopup.IsOpen = false;
        }
        if (ControlCenterPopup.IsOpen)
        {
            ControlCenterPopup.IsOpen = false;
        }
        CloseUtilityHub();
        if (App.CurrentApp.Launchpad?.IsVisible == true)
        {
            App.CurrentApp.Launchpad.HideLaunchpad();
        }

        // The flag is set before opening so FitControlCenterHeight in the Opened handler takes the
        // dock branch.
        _controlCenterFromDock = true;
        _dockControlCenterAnchor = dockAnchor;
        /* 坞区弹出的面板固定宽 396 */
        if (ControlCenterPopup.Child is Border panelBorder)
        {
            panelBorder.Width = 396;
        }
        // The anchor must be connected to a presentation source for relative placement.
        if (dockAnchor is not null && PresentationSource.FromVisual(dockAnchor) is not null)
        {
            /* Top 模式：弹层在按钮上方，水平偏移使其相对按钮居中。 */
            var anchorWidth = dockAnchor.ActualWidth > 0 ? dockAnchor.ActualWidth : 44;
            ControlCenterPopup.PlacementTarget = dockAnchor;
            ControlCenterPopup.Placement = PlacementMode.Top;
            ControlCenterPopup.VerticalOffset = -10;
            // Centers the 396-wide panel on the button, e.g. a 44-wide anchor gives -(396 - 44) /
            // 2 = -176.
            ControlCenterPopup.HorizontalOffset = -(396 - anchorWidth) / 2;
        }
        else
        {
            // Without an anchor, the panel sits 16 from the work area's right edge with its top
            // 620 above the bottom, e.g. (1508, 420) in a 1920 by 1040 area.
            var workArea = SystemParameters.WorkArea;
            ControlCenterPopup.PlacementTarget = null;
            ControlCenterPopup.Placement = PlacementMode.AbsolutePoint;
            ControlCenterPopup.HorizontalOffset = workArea.Right - 396 - 16;
            ControlCenterPopup.VerticalOffset = workArea.Bottom - 620;
        }

        SyncSwitches();
        SyncSystemInfo();
        SyncIconSizeSliders();
        RadioService.RefreshAsync(force: true);
        ControlCenterPopup.IsOpen = true;
    }
}
