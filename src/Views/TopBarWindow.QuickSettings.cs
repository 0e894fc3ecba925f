/*
 * Builds and drives the quick-settings area of the control-center popup: four toggle tiles in a
 * 2×2 grid, a vertical brightness pill beside them, and a sound card below. InjectQuickPanel
 * creates the controls once. It wires left clicks to the toggle actions and right clicks to the
 * matching system settings pages. SyncQuickPanel then repaints tile text and highlight from
 * RadioService, PowerPlanService and ScreenCastService, and reads brightness on a background task
 * whose result is posted back through the Dispatcher. User brightness changes go through a hidden
 * 0–100 Slider into _pendingBrightness, where -1 means nothing is queued; a 75 ms timer or an
 * explicit flush sends that value to BrightnessService.Set. _quickSuppress is raised during
 * programmatic writes so a value read back from the display is never sent out again.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using SydaFen.Services.Appearance;
using SydaFen.Services.Win32;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Control = System.Windows.Controls.Control;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Rect = System.Windows.Rect;
using Slider = System.Windows.Controls.Slider;
using Stretch = System.Windows.Media.Stretch;
using TextBox = System.Windows.Controls.TextBox;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Visibility = System.Windows.Visibility;

namespace SydaFen.Views;

public partial class TopBarWindow
{
    // ==================== 快速面板上半区：开关按钮 x4 + 亮度竖条滑块 ====================
    // 交互规格：开关按钮单击切换、右键打开系统设置。

    /// <summary>注入快速面板。排布：WiFi / 蓝牙 / 省电模式 / 显示投屏 + 亮度竖条滑块，下方为声音卡片。</summary>
    private void InjectQuickPanel()
    {
        // The panel is appended to QuickSettingsHost's children, so each call adds another full
        // set of controls.
        var host = QuickSettingsHost;

        var quickPanel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };

        // ---- 左列 2×2 开关按钮 + 右列亮度竖条滑块 ----
        _tileWifi = BuildTile("\uE701", "WiFi", "检测中…");
        _tileBt = BuildTile("\uE702", "蓝牙", "检测中…");
        _tileSaver = BuildTile("\uE945", "省电模式", "已关闭 · 平衡");
        _tileProject = BuildTile("\uE7F4", "显示投屏", "复制 / 扩展");
        _tileProject.Root.Name = "CcTileProject";

        // Each right-click handler marks the event handled before opening settings, so the click
        // does not bubble further up the popup.
        _tileWifi.Root.Click += (_, _) => ToggleRadio(RadioService.RadioKind.WiFi);
        _tileWifi.Root.MouseRightButtonUp += (_, e) =>
        {
            e.Handled = true;
            RadioService.OpenSystemSettings(RadioService.RadioKind.WiFi);
        };
        _tileBt.Root.Click += (_, _) => ToggleRadio(RadioService.RadioKind.Bluetooth);
        _tileBt.Root.MouseRightButtonUp += (_, e) =>
        {
            e.Handled = true;
            RadioService.OpenSystemSettings(RadioService.RadioKind.Bluetooth);
        };
        _tileSaver.Root.Click += (_, _) => ToggleSaver();
        _tileSaver.Root.MouseRightButtonUp += (_, e) =>
        {
            e.Handled = true;
            PowerPlanService.OpenSystemSettings();
        };
        _tileProject.Root.Click += (_, _) => TriggerScreenCast(false);
        _tileProject.Root.MouseRightButtonUp += (_, e) =>
        {
            e.Handled = true;
            // The popup is closed before the display settings open, in the same way
            // TriggerScreenCast closes it.
            ControlCenterPopup.IsOpen = false;
            ScreenCastService.OpenDisplaySettings();
        };

        // ---- 右侧：亮度垂直 pill 滑块 ----
        _pillBrightness = BuildVerticalPillSlider(
            "\uE706", Color.FromRgb(0xF5, 0x9E, 0x0B),
            "屏幕亮度",
            "屏幕亮度（拖动调节，右键或双击切换 100% / 50%）",
            out _sliderBrightness, out _valueBrightness,
            // 快速切换：在 100% 与 50% 之间互切
            onQuickToggle: () =>
            {
                // The quick toggle rounds the current value and flips it: 93 becomes 50, and 72
                // becomes 100.
                if (_sliderBrightness is null) return;
                var v = (int)Math.Round(_sliderBrightness.Value);
                _sliderBrightness.Value = v >= 90 ? 50 : 100;
                // Setting Value above raises ValueChanged, which queues the value and starts the
                // timer. Flushing here stops that timer and sends the value at once.
                FlushBrightnessNow();
            },
            onDragCompleted: FlushBrightnessNow);

        // 亮度值变化接入节流下发
        _sliderBrightness.ValueChanged += OnQuickBrightnessChanged;

        // ---- 左右主排：左 2×2 开关网格 / 右 亮度 pill ----
        var mainRow = new Grid { Height = 136 };
        // The star column takes the tiles, a fixed 10 px gap follows, and the auto column sizes to
        // the pill (78 px wide by default). The row height of 136 matches the default pill height.
        mainRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        mainRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        mainRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The 2×2 toggle grid uses 8 px spacer rows and columns at index 1, so tiles sit only at
        // indices 0 and 2.
        var toggleGrid = new Grid();
        toggleGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        toggleGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
        toggleGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        toggleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toggleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        toggleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        Grid.SetRow(_tileWifi.Root, 0); Grid.SetColumn(_tileWifi.Root, 0);
        Grid.SetRow(_tileBt.Root, 0); Grid.SetColumn(_tileBt.Root, 2);
        Grid.SetRow(_tileSaver.Root, 2); Grid.SetColumn(_tileSaver.Root, 0);
        Grid.SetRow(_tileProject.Root, 2); Grid.SetColumn(_tileProject.Root, 2);
        toggleGrid.Children.Add(_tileWifi.Root);
        toggleGrid.Children.Add(_tileBt.Root);
        toggleGrid.Children.Add(_tileSaver.Root);
        toggleGrid.Children.Add(_tileProject.Root);
        Grid.SetColumn(toggleGrid, 0);
        mainRow.Children.Add(toggleGrid);

        Grid.SetColumn(_pillBrightness.Root, 2);
        mainRow.Children.Add(_pillBrightness.Root);

        quickPanel.Children.Add(mainRow);
        // The sound card is stacked beneath the tile/pill row inside the same vertical panel.
        quickPanel.Children.Add(BuildSoundCard());
        host.Children.Add(quickPanel);
    }

    /// <summary>两个等比例开关按钮的横排容器。</summary>
    private static Grid TileRow(UIElement left, UIElement right)
    {
        // Two equal star columns separated by an 8 px gap; the left element stays in column 0 by
        // default, and the right element is moved to column 2.
        var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(right, 2);
        row.Children.Add(left);
        row.Children.Add(right);
        return row;
    }

    /// <summary>构建一枚开关按钮：圆形图标胶囊 + 标题/状态文字，样式由 CcTile 提供。</summary>
    private QuickTile BuildTile(string glyph, string title, string state)
    {
        // The returned QuickTile keeps Glyph, Chip, State and Root so the Sync and Paint methods
        // can restyle them later. The title TextBlock is not stored, so the title cannot be
        // changed after the tile is built.
        var tile = new QuickTile
        {
            Glyph = new TextBlock
            {
                Text = glyph, FontFamily = MdlFont, FontSize = 15,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        StableGlassInk.SetSemanticRole(tile.Glyph);
        // 初始前景取次要文字色；随后由 SyncRadioTiles → PaintTile 等按真实态覆盖。
        tile.Glyph.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");

        tile.Chip = new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(17), VerticalAlignment = VerticalAlignment.Center,
            Child = tile.Glyph
        };
        // The chip background is a resource reference, so it follows theme changes until
        // ApplyTileActiveVisual assigns a custom brush.
        tile.Chip.SetResourceReference(Border.BackgroundProperty, "Glass.Inset");

        var titleText = new TextBlock
        {
            Text = title, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        titleText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
        tile.State = new TextBlock
        {
            Text = state, FontSize = 10.5, Margin = new Thickness(0, 1, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        tile.State.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 0, 0) };
        textStack.Children.Add(titleText);
        textStack.Children.Add(tile.State);

        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(textStack, 1);
        content.Children.Add(tile.Chip);
        content.Children.Add(textStack);

        tile.Root = new Button
        {
            Padding = new Thickness(10, 8, 10, 8),
            MinHeight = 64,
            Content = content,
            SnapsToDevicePixels = true,
            Cursor = Cursors.Hand
        };
        // 找到 CcTile 样式则套用
        if (TryFindResource("CcTile") is Style tileStyle)
            tile.Root.Style = tileStyle;
        // 主体底色与描边跟随主题资源
        tile.Root.SetResourceReference(Control.BackgroundProperty, "Card.Background");
        // Background and border are set after the style as resource references. Those local values
        // outrank the CcTile style's setters, so theme resources always drive the tile body.
        tile.Root.SetResourceReference(Control.BorderBrushProperty, "Glass.CardBorder");
        // The automation name is the fixed title. PaintTile later puts the changing state text
        // into HelpText.
        AutomationProperties.SetName(tile.Root, title);
        return tile;
    }

    /// <summary>
    /// 构建 macOS 风格的可点击垂直 pill 滑块。
    /// 交互：右键=快速切换；拖动调节；鼠标悬浮滚轮微调（步长 5%）。
    /// 默认 78×136 pill + 18 圆角；填充高度按百分比同步。
    /// </summary>
    private static VerticalPillSlider BuildVerticalPillSlider(
        string glyph, Color activeIconColor, string automationName, string tooltip,
        out Slider slider, out TextBlock valueText, Action onQuickToggle,
        Action? onDragCompleted = null, double pillWidth = 78, double pillHeight = 136)
    {
        // pill 圆角裁剪（固定 18 圆角）与轨道底色跟随主题资源。
        var pillGeom = new RectangleGeometry(new Rect(0, 0, pillWidth, pillHeight), 18, 18);
        // The clip uses pillWidth/pillHeight but a fixed 18 px radius, which matches the root's
        // CornerRadius.
        pillGeom.Freeze();

        // The fill is bottom-anchored and starts at zero height; UpdateVisual grows it in
        // proportion to the value, so the pill fills from the bottom up.
        var fill = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 0,
            Background = Frozen(250, 255, 255, 255)
        };
        var activeIconBrush = new SolidColorBrush(activeIconColor);
        activeIconBrush.Freeze();
        var mutedIconBrush = Frozen(255, 0xF5, 0x9E, 0x0B);
        var dark = Frozen(255, 0x0F, 0x17, 0x2A);

        var icon = new TextBlock
        {
            Text = glyph, FontFamily = MdlFont, FontSize = 20, Foreground = activeIconBrush,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 14), IsHitTestVisible = false
        };
        StableGlassInk.SetSemanticRole(icon);

        // The label shows "--" until a caller writes a percentage. The pill's own handlers never
        // set this text; they only change the slider value.
        valueText = new TextBlock
        {
            Text = "--", FontSize = 11, FontWeight = FontWeights.ExtraBold,
            Foreground = dark, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        StableGlassInk.SetSemanticRole(valueText);

        Border valueWrap = new Border
        {
            CornerRadius = new CornerRadius(7),
            Background = Frozen(144, 255, 255, 255),
            Padding = new Thickness(6, 2, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 10, 0, 0),
            IsHitTestVisible = false,
            Child = valueText
        };

        // 内部隐藏 Slider 仅作 Value/ValueChanged 数据源
        slider = new Slider
        {
            Minimum = 0, Maximum = 100, SmallChange = 1, LargeChange = 10,
            Visibility = Visibility.Collapsed
        };
        // The collapsed slider never renders or takes input; it only stores the 0–100 value and
        // raises ValueChanged. Its Minimum and Maximum bound every clamp below.
        AutomationProperties.SetName(slider, automationName);

        var grid = new Grid();
        // Children are added in this order so the fill sits behind the value label and the icon.
        grid.Children.Add(fill);
        grid.Children.Add(valueWrap);
        grid.Children.Add(icon);
        grid.Children.Add(slider);

        // Focusable lets the root receive the KeyDown handler below.
        var root = new Border
        {
            Width = pillWidth, Height = pillHeight,
            CornerRadius = new CornerRadius(18),
            BorderThickness = new Thickness(1),
            Clip = pillGeom,
            Cursor = Cursors.SizeNS,
            Focusable = true,
            ToolTip = tooltip,
            Child = grid
        };
        root.SetResourceReference(Border.BackgroundProperty, "Track.Background");
        root.SetResourceReference(Border.BorderBrushProperty, "Glass.CardBorder");
        AutomationProperties.SetName(root, automationName);

        // The out parameter is copied to a local because C# does not allow out parameters to be
        // captured by lambdas or local functions.
        var localSlider = slider;

        /// <summary>刷新填充与图标（百分比 0-100；isMuted 决定静音色）。</summary>
        void UpdateVisual(double percent, bool isMuted)
        {
            // Fill height is proportional to the value: 40% of the default 136 px gives 54.4 px.
            percent = Math.Clamp(percent, 0, 100);
            fill.Height = pillHeight * (percent / 100.0);
            icon.Foreground = isMuted ? mutedIconBrush : activeIconBrush;
        }

        // This captured flag is shared by the three left-button handlers of this one pill only.
        bool dragging = false;

        void SetFromY(double y)
        {
            // The y coordinate is inverted, so the top edge is 100 and the bottom is 0. For
            // example, y = 34 on a 136 px pill gives (1 − 0.25) × 100 = 75. Points outside the
            // pill are clamped first.
            double clamped = Math.Clamp(y, 0, pillHeight);
            double percent = (1.0 - clamped / pillHeight) * 100.0;
            // Rounding keeps the value on whole percentages. Setting Value raises ValueChanged,
            // and that handler updates the label and queues the write.
            localSlider.Value = Math.Round(Math.Clamp(percent, localSlider.Minimum, localSlider.Maximum)); // 与键盘/滚轮逻辑一致
            UpdateVisual(localSlider.Value, false);
        }

        root.MouseLeftButtonDown += (_, e) =>
        {
            // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving while the pointer
            // is outside the pill during a drag.
            root.CaptureMouse();
            dragging = true;
            SetFromY(e.GetPosition(root).Y);
            // The reduced opacity marks an active drag and is restored to 1.0 on release.
            root.Opacity = 0.85;
            e.Handled = true;  // 不冒泡至 Popup 根容器
        };

        root.MouseMove += (_, e) =>
        {
            if (!dragging) return;
            SetFromY(e.GetPosition(root).Y);
            e.Handled = true;
        };

        root.MouseLeftButtonUp += (_, e) =>
        {
            // A button release without a matching press on this pill is ignored.
            if (!dragging) return;
            dragging = false;
            root.Opacity = 1.0;
            root.ReleaseMouseCapture();
            // For brightness, this callback is FlushBrightnessNow, which sends the final value
            // without waiting for the timer.
            onDragCompleted?.Invoke();
            e.Handled = true;
        };

        root.MouseRightButtonUp += (_, e) =>
        {
            e.Handled = true;
            // A right click runs the same quick toggle as the M key.
            onQuickToggle?.Invoke();
        };

        root.PreviewMouseWheel += (_, e) =>
        {
            // 每格 ±5（Delta>0 向上增大，与拖动方向一致）
            double delta = e.Delta > 0 ? 5.0 : -5.0;
            // Only the sign of Delta is used, so each wheel event moves exactly 5 steps; 98 plus 5
            // clamps to 100. Each event is flushed immediately.
            localSlider.Value = Math.Round(Math.Clamp(localSlider.Value + delta, 0, 100));
            UpdateVisual(localSlider.Value, false);
            onDragCompleted?.Invoke();
            e.Handled = true;
        };

        // === 键盘输入 ===
        root.KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Enter:
                case Key.Space:
                    localSlider.Value = Math.Round(Math.Clamp(localSlider.Value - 1, localSlider.Minimum, localSlider.Maximum));
                    UpdateVisual(localSlider.Value, false);
                    onDragCompleted?.Invoke();
                    e.Handled = true;
                    break;
                // Up adds SmallChange (1) and Down subtracts it, both clamped to the slider range.
                case Key.Up:
                    localSlider.Value = Math.Round(Math.Clamp(localSlider.Value + localSlider.SmallChange, localSlider.Minimum, localSlider.Maximum));
                    UpdateVisual(localSlider.Value, false);
                    onDragCompleted?.Invoke();
                    e.Handled = true;
                    break;
                // Right and PageUp add LargeChange (10); from 95 the value clamps to 100.
                case Key.Right:
                case Key.PageUp:
                    localSlider.Value = Math.Round(Math.Clamp(localSlider.Value + localSlider.LargeChange, localSlider.Minimum, localSlider.Maximum));
                    UpdateVisual(localSlider.Value, false);
                    onDragCompleted?.Invoke();
                    e.Handled = true;
                    break;
                case Key.Down:
                    localSlider.Value = Math.Round(Math.Clamp(localSlider.Value - localSlider.SmallChange, localSlider.Minimum, localSlider.Maximum));
                    UpdateVisual(localSlider.Value, false);
                    onDragCompleted?.Invoke();
                    e.Handled = true;
                    break;
                case Key.Left:
                case Key.PageDown:
                    localSlider.Value = Math.Round(Math.Clamp(localSlider.Value - localSlider.LargeChange, localSlider.Minimum, localSlider.Maximum));
                    UpdateVisual(localSlider.Value, false);
                    onDragCompleted?.Invoke();
                    e.Handled = true;
                    break;
                // M runs the quick toggle, as a right click does.
                case Key.M:
                    onQuickToggle?.Invoke();
                    e.Handled = true;
                    break;
            }
        };

        // The returned handle exposes UpdateVisual, so code outside the pill can redraw the fill
        // after programmatic value changes.
        return new VerticalPillSlider
        {
            Root = root,
            Fill = fill,
            Icon = icon,
            ValueText = valueText,
            BackingSlider = slider,
            PillHeight = pillHeight,
            UpdateVisual = UpdateVisual
        };
    }

    // ==================== 快速面板数据与动作 ====================

    /// <summary>
    /// 刷新快速面板所有状态。首开或尚未探测时读取亮度，否则走轻量亮度校准。
    /// </summary>
    private void SyncQuickPanel(bool firstOpen)
    {
        // Tiles and volume are refreshed synchronously. Brightness is read on a background task
        // and lands on the UI later.
        SyncRadioTiles();
        SyncSaverTile();
        SyncCastTiles();
        SyncVolume();
        // A probe runs on the first open, or while no probe has started yet. Later opens use
        // SyncBrightness.
        if (firstOpen || !_brightnessProbed) ProbeBrightnessAsync();
        else SyncBrightness();
    }

    /// <summary>对齐 WiFi / 蓝牙两枚开关按钮（含无线电真实状态）。</summary>
    private void SyncRadioTiles()
    {
        if (_tileWifi is not null)
        {
            // When the radio is on, the text shows the SSID plus the signal if WiFiSignal is
            // non-negative, for example "Lab · 72%". An empty SSID shows the
            // connected-but-no-network text.
            var ssid = RadioService.WiFiSsid;
            _tileWifi.State.Text = RadioService.WiFi switch
            {
                RadioService.RadioState.Unavailable => "无无线网卡",
                RadioService.RadioState.Busy => "切换中…",
                RadioService.RadioState.Off => "已关闭",
                RadioService.RadioState.On => ssid.Length > 0
                    ? (RadioService.WiFiSignal >= 0 ? $"{ssid} · {RadioService.WiFiSignal}%" : ssid)
                    : "已开启 · 未连接",
                _ => "检测中…"
            };
            PaintTile(_tileWifi, RadioService.WiFi);
        }
        if (_tileBt is not null)
        {
            _tileBt.State.Text = RadioService.Bluetooth switch
            {
                RadioService.RadioState.Unavailable => "本机无蓝牙",
                RadioService.RadioState.Busy => "切换中…",
                RadioService.RadioState.Off => "已关闭",
                RadioService.RadioState.On => "已开启",
                _ => "检测中…"
            };
            // When on, Bluetooth uses a fixed frozen chip brush instead of Accent.Brush.
            PaintTile(_tileBt, RadioService.Bluetooth, activeChip: Frozen(255, 99, 102, 241));
        }
    }

    /// <summary>
    /// 将 tile 的选中态统一到主题资源：选中用 Theme.TileActive.*，未选中回到卡片底色与描边。
    /// </summary>
    private static void ApplyTileActiveVisual(QuickTile tile, bool active, Brush? customActiveBrush = null)
    {
        tile.Highlighted = active;
        if (active)
        {
            tile.Root.SetResourceReference(Control.BackgroundProperty, "Theme.TileActive.Background");
            tile.Root.SetResourceReference(Control.BorderBrushProperty, "Theme.TileActive.Border");
            if (customActiveBrush != null)
            {
                // A custom brush is assigned as a local value and replaces the resource reference.
                // The inactive branch restores the reference.
                tile.Chip.Background = customActiveBrush;
            }
            else
            {
                tile.Chip.SetResourceReference(Border.BackgroundProperty, "Accent.Brush");
            }
            // While active, the glyph is white; the inactive branch returns it to the
            // Text.Secondary resource.
            tile.Glyph.Foreground = Brushes.White;
        }
        else
        {
            tile.Root.SetResourceReference(Control.BackgroundProperty, "Card.Background");
            tile.Root.SetResourceReference(Control.BorderBrushProperty, "Glass.CardBorder");
            tile.Chip.SetResourceReference(Border.BackgroundProperty, "Glass.Inset");
            tile.Glyph.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        }
    }

    /// <summary>tile 态：On=高亮，Busy=切换中色高亮，Off=无高亮，Unavailable=半透明禁用。activeChip 为空时取 Accent.Brush。</summary>
    private static void PaintTile(QuickTile tile, RadioService.RadioState state, Brush? activeChip = null)
    {
        // Busy is painted as active with ChipBusy, so a radio in the middle of switching still
        // looks highlighted.
        if (state == RadioService.RadioState.Busy)
            ApplyTileActiveVisual(tile, true, ChipBusy);
        else
            ApplyTileActiveVisual(tile, state == RadioService.RadioState.On, activeChip);
        // HelpText is copied from State.Text, so callers must set the state text before PaintTile,
        // as SyncRadioTiles does.
        AutomationProperties.SetHelpText(tile.Root, tile.State.Text);
        // Unavailable tiles are only dimmed and stay clickable; ToggleRadio ignores clicks in that
        // state.
        tile.Root.Opacity = state == RadioService.RadioState.Unavailable ? 0.5 : 1.0;
    }

    /// <summary>对齐省电模式按钮。</summary>
    private void SyncSaverTile()
    {
        if (_tileSaver is null) return;
        // The saver state is queried fresh on every sync. When active, the tile uses ChipBusy as
        // its chip colour.
        var active = PowerPlanService.IsSaverActive();
        _tileSaver.State.Text = active ? "已开启 · 节能" : "已关闭 · 平衡";
        ApplyTileActiveVisual(_tileSaver, active, ChipBusy);
    }

    /// <summary>对齐显示投屏开关按钮状态。</summary>
    private void SyncCastTiles()
    {
        // The cast status is queried even when the projection tile has not been built.
        var (summary, active) = ScreenCastService.GetTileStatus();
        if (_tileProject is not null)
        {
            // The summary text replaces the default label only while casting is active.
            _tileProject.State.Text = active ? summary : "复制 / 扩展";
            ApplyTileActiveVisual(_tileProject, active);
        }
    }

    /// <summary>音量：交由声音卡片的主音量同步。</summary>
    private void SyncVolume()
    {
        SyncSoundCardMaster();
    }

    /// <summary>后台读取亮度，拿到结果后在 UI 线程回写滑块。</summary>
    private void ProbeBrightnessAsync()
    {
        // The flag is set before the read finishes, so a failed read is not retried by later
        // SyncQuickPanel calls; those use SyncBrightness instead.
        _brightnessProbed = true;
        // The continuation is not bound to the UI thread, so the UI update is posted through the
        // Dispatcher.
        Task.Run(BrightnessService.Get).ContinueWith(t =>
        {
            // A faulted or cancelled read becomes -1, which ApplyBrightnessToUi treats as a
            // failure.
            var value = t.IsCompletedSuccessfully ? t.Result : -1;
            Dispatcher.BeginInvoke(() => ApplyBrightnessToUi(value));
        });
    }

    /// <summary>已知稳定态时的轻量亮度校准。</summary>
    private void SyncBrightness()
    {
        // Without a slider there is nothing to calibrate, so no read is started.
        if (_sliderBrightness is null) return;
        Task.Run(BrightnessService.Get).ContinueWith(t =>
        {
            var value = t.IsCompletedSuccessfully ? t.Result : -1;
            Dispatcher.BeginInvoke(() => ApplyBrightnessToUi(value));
        });
    }

    private void ApplyBrightnessToUi(int percent)
    {
        if (_sliderBrightness is null || _valueBrightness is null) return;
        // On -1, one more read is made directly on the calling thread. If that read also fails,
        // 100 is shown.
        if (percent < 0)
        {
            // 读取失败：再同步读取一次，仍失败则按 100% 显示
            percent = BrightnessService.Get();
            if (percent < 0) percent = 100;
        }
        // The suppress flag stops the ValueChanged handler from queueing this read-back as a new
        // write. The finally block resets it even if an update throws.
        _quickSuppress = true;
        try
        {
            _sliderBrightness.Value = percent;
            _valueBrightness.Text = $"{percent}%";
            // The label and fill are written here because the suppressed handler will not update
            // them.
            _pillBrightness?.UpdateVisual(percent, false);
        }
        finally { _quickSuppress = false; }
    }

    /// <summary>开关 WiFi / 蓝牙；操作失败则打开系统设置兜底。</summary>
    private async void ToggleRadio(RadioService.RadioKind kind)
    {
        var current = kind == RadioService.RadioKind.WiFi ? RadioService.WiFi : RadioService.Bluetooth;
        // Clicks are ignored while the radio is unavailable or already switching.
        if (current == RadioService.RadioState.Unavailable || current == RadioService.RadioState.Busy) return;
        bool turnOn = current != RadioService.RadioState.On;
        // The tiles are repainted both before and after the await, so the UI reflects the service
        // state on each side of the switch.
        SyncRadioTiles();
        var ok = await RadioService.SetAsync(kind, turnOn);
        SyncRadioTiles();
        SyncStatusCluster();
        if (!ok)
        {
            App.Log($"无线电切换失败，回退到系统设置: {kind} -> {(turnOn ? "On" : "Off")}");
            // On failure, the attempt is logged and the system settings page for that radio is
            // opened.
            RadioService.OpenSystemSettings(kind);
        }
    }

    /// <summary>一键切换省电 / 平衡电源模式。</summary>
    private void ToggleSaver()
    {
        // The saver state is inverted from a fresh query. On failure the settings page opens and
        // the tile is not resynced; on success the tile is repainted.
        if (!PowerPlanService.SetSaver(!PowerPlanService.IsSaverActive()))
            PowerPlanService.OpenSystemSettings();
        else
            SyncSaverTile();
    }

    /// <summary>关控制中心后触发 Win+P 风格的显示模式飞出面板。</summary>
    /// <param name="wirelessCast">为 true 时打开无线投屏面板，否则打开屏幕投影飞出面板。</param>
    private void TriggerScreenCast(bool wirelessCast)
    {
        // The popup is closed first. The flyout is started at Background priority so queued work
        // from the close runs before it, and on the thread pool so the UI thread is not blocked.
        ControlCenterPopup.IsOpen = false;
        // 以后台优先级延后拉起飞出面板，避免两个面板重叠
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (wirelessCast)
                Task.Run(ScreenCastService.OpenWirelessCast);
            else
                Task.Run(ScreenCastService.OpenProjectFlyout);
        });
    }

    /// <summary>
    /// 人手拖动亮度实时生效：75 ms 节流取最新值下发，避免过密写入造成积压。
    /// 程序化回写（_quickSuppress）与面板未打开时不触发，避免确认读数回写回弹。
    /// </summary>
    private void OnQuickBrightnessChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Programmatic writes, and changes made while the popup is closed, never queue a
        // brightness write.
        if (_quickSuppress || !ControlCenterPopup.IsOpen) return;
        var v = (int)Math.Round(e.NewValue);
        if (_valueBrightness is not null)
            _valueBrightness.Text = $"{v}%";           // 数字反馈立即跟随，不必等底层读回
        _pillBrightness?.UpdateVisual(v, false);
        // Each change overwrites the pending value, so a quick 40→41→42 sends only 42.
        _pendingBrightness = v;                        // 只下发最后一次
        // The timer is created once, lazily, at Background dispatcher priority.
        _brightnessThrottle ??= new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(75) };  // 保留“实时”手感同时避免积压
        // Removing the handler before adding it keeps exactly one subscription, however many times
        // this runs.
        _brightnessThrottle.Tick -= OnBrightnessThrottleTick;
        _brightnessThrottle.Tick += OnBrightnessThrottleTick;  // 先摘后挂，不重复订阅
        // Restarting the timer on every change means it ticks only once changes pause for 75 ms.
        _brightnessThrottle.Stop();
        _brightnessThrottle.Start();
    }

    /// <summary>松手后立即下发亮度；无排队值时取滑块当前值。</summary>
    private void FlushBrightnessNow()
    {
        // The timer is stopped so a later tick cannot send the same value again.
        _brightnessThrottle?.Stop();
        var v = _pendingBrightness;
        // With nothing pending (-1), the current slider value is sent instead. This happens, for
        // example, when ValueChanged returned early because the popup was closed.
        if (v < 0 && _sliderBrightness is not null) v = (int)Math.Round(_sliderBrightness.Value);
        if (v < 0) return;
        // The pending value is cleared before the write is started on the thread pool, and the
        // task is not awaited.
        _pendingBrightness = -1;
        _ = Task.Run(() => BrightnessService.Set(v));
    }

    /// <summary>节流触发：只取最新值下发，取后即清（无新输入不重复下发）。</summary>
    private void OnBrightnessThrottleTick(object? sender, EventArgs e)
    {
        // Stopping here makes each tick one-shot; the next value change restarts the timer.
        _brightnessThrottle?.Stop();                       // 单次：下发后停表，直到下一次拖动
        var v = _pendingBrightness;
        // If a flush already sent and cleared the value, the tick has nothing to send.
        if (v < 0) return;
        _pendingBrightness = -1;
        _ = Task.Run(() => BrightnessService.Set(v));      // fire-and-forget
    }
}
