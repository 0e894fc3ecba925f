/*
 * Builds and drives the quick-settings section of the top bar's control center popup. It holds a
 * tile grid for WiFi, Bluetooth, power saver, system panel, screen cast and multi-screen
 * projection, with brightness and volume sliders below. InjectQuickPanel creates these controls in
 * code and stores them in fields; the Sync methods later read state from the radio, power plan,
 * screen cast, audio and brightness services and repaint those fields. ToggleControlCenterFromDock
 * places and opens the popup after syncing. Tile clicks call the services and open the matching
 * system settings page when a toggle fails. Code-driven slider writes are wrapped in
 * _quickSuppress.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SydaFen.Services.Appearance;
using SydaFen.Services.Win32;
using Button = System.Windows.Controls.Button;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace SydaFen.Views;

public partial class TopBarWindow
{
    // ───────────────────── 快捷设置（Control Center · Quick Settings）─────────────────────
    //
    // 把 WiFi / 蓝牙 / 省电模式 / 系统面板 / 屏幕投屏 / 多屏投影 / 亮度 / 音量 这些用户最常点的开关摆到磁贴上。
    // 左键切换、右键直达系统设置；开关失败时退回系统设置页。
    //
    // 布局：三行两列磁贴（WiFi │ 蓝牙 ／ 省电 │ 系统面板 ／ 屏幕投屏 │ 多屏投影），下面是亮度 / 音量滑块。
    // WiFi、蓝牙磁贴点击后会重新读取状态再刷新。

    public void ToggleControlCenterFromDock(FrameworkElement? dockAnchor = null)
    {
        // The method can be called from any thread. Off the UI thread it re-posts itself to the
        // dispatcher and returns at once, so the popup opens later and asynchronously.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => ToggleControlCenterFromDock(dockAnchor));
            return;
        }

        // This makes a second dock click a toggle. If the popup was opened some other way, the
        // flag is false, so execution falls through and the popup reopens anchored to the dock.
        if (ControlCenterPopup.IsOpen && _controlCenterFromDock)
        {
            ControlCenterPopup.IsOpen = false;
            return;
        }

        if (ThemingCenterPopup.IsOpen) ThemingCenterPopup.IsOpen = false;
        // The popup is closed before it is reopened so that the new placement values below take
        // effect.
        if (ControlCenterPopup.IsOpen) ControlCenterPopup.IsOpen = false;
        // 打开前先收起可能残留的浮层
        CloseUtilityHub();
        if (App.CurrentApp.Launchpad?.IsVisible == true) App.CurrentApp.Launchpad.HideLaunchpad();

        // The next dock call reads this flag to tell whether the open popup came from the dock.
        _controlCenterFromDock = true;
        _dockControlCenterAnchor = dockAnchor;

        const double ccWidth = 368; // 磁贴两列 + 面板内边距
        // The width is forced only when the popup's child is a Border; any other child keeps its
        // own width.
        if (ControlCenterPopup.Child is Border panelBorder)
            panelBorder.Width = ccWidth;

        // Placement relative to the anchor needs the anchor to be connected to a presentation
        // source. A detached or unset anchor falls back to an absolute spot near the work area
        // corner.
        if (dockAnchor != null && PresentationSource.FromVisual(dockAnchor) != null)
        {
            // Before layout, ActualWidth is 0, so 44 is used instead.
            double aw = dockAnchor.ActualWidth > 0 ? dockAnchor.ActualWidth : 44;
            ControlCenterPopup.PlacementTarget = dockAnchor;
            ControlCenterPopup.Placement = PlacementMode.Top;
            ControlCenterPopup.VerticalOffset = -10;
            // Example with a 44-wide anchor: -(368 - 44) + 12 = -312. The popup's left edge sits
            // 312 left of the anchor's left edge, so its right edge ends 12 past the anchor's
            // right edge. The -10 vertical offset lifts it 10 above the anchor.
            ControlCenterPopup.HorizontalOffset = -(ccWidth - aw) + 12;
        }
        else
        {
            var wa = SystemParameters.WorkArea;
            ControlCenterPopup.PlacementTarget = null;
            ControlCenterPopup.Placement = PlacementMode.AbsolutePoint;
            // The popup sits 16 in from the work area's right edge, with its top 620 above the
            // work area's bottom.
            ControlCenterPopup.HorizontalOffset = wa.Right - ccWidth - 16;
            ControlCenterPopup.VerticalOffset = wa.Bottom - 620;
        }

        // State is synced before IsOpen so the first visible frame already shows current values.
        // RefreshAsync is fire-and-forget and its result is discarded.
        SyncSwitches();
        SyncSystemInfo();
        SyncIconSizeSliders();
        _ = RadioService.RefreshAsync(true);
        ControlCenterPopup.IsOpen = true;
    }

    /// <summary>
    /// Each call builds a fresh panel and overwrites every tile, slider and chip field. It then
    /// inserts the panel into QuickSettingsHost as the second child, or as the first child if the
    /// host is empty.
    /// </summary>
    private void InjectQuickPanel()
    {
        var host = QuickSettingsHost;
        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };

        var caption = new TextBlock
        {
            Text = "快捷设置",
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(2, 0, 0, 6)
        };
        caption.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        panel.Children.Add(caption);

        _tileWifi = BuildTile("\uE701", "WiFi", "检测中…");
        _tileBt = BuildTile("\uE702", "蓝牙", "检测中…");
        _tileSaver = BuildTile("\uE945", "省电模式", "已关闭");
        _tileSystem = BuildTile("\uE713", "系统面板", "网络 / 电源设置");
        _tileCast = BuildTile("\uEC15", "屏幕投屏", "连接无线显示器");
        _tileProject = BuildTile("\uE7F4", "多屏投影", "复制 / 扩展屏幕");
        _tileCast.Root.Name = "CcTileCast";
        _tileProject.Root.Name = "CcTileProject";

        // Left click toggles the radio. The right-click handlers below mark the event handled so
        // it does not bubble further, then open the settings page.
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
        _tileSystem.Root.Click += (_, _) => PowerPlanService.OpenSystemSettings();
        _tileCast.Root.Click += (_, _) => TriggerScreenCast(true);
        // For cast and projection, a right click closes the popup before opening the settings
        // page.
        _tileCast.Root.MouseRightButtonUp += (_, e) => { e.Handled = true; ControlCenterPopup.IsOpen = false; ScreenCastService.OpenWirelessDisplaySettings(); };
        _tileProject.Root.Click += (_, _) => TriggerScreenCast(false);
        _tileProject.Root.MouseRightButtonUp += (_, e) => { e.Handled = true; ControlCenterPopup.IsOpen = false; ScreenCastService.OpenDisplaySettings(); };

        panel.Children.Add(TileRow(_tileWifi.Root, _tileBt.Root));
        panel.Children.Add(TileRow(_tileSaver.Root, _tileSystem.Root));
        panel.Children.Add(TileRow(_tileCast.Root, _tileProject.Root));

        _rowBrightness = BuildSliderRow("\uE706", 0, 100, out _sliderBrightness, out _valueBrightness);
        _sliderBrightness.ValueChanged += OnQuickBrightnessChanged;
        // 松手时立刻把亮度写到硬件
        _sliderBrightness.PreviewMouseLeftButtonUp += (_, _) => FlushBrightnessNow();
        // 亮度图标：点击在常用档位（100%）与省电档（50%）之间切换
        if (_rowBrightness.Children.Count > 0 && _rowBrightness.Children[0] is Border bIcon)
        {
            bIcon.Cursor = System.Windows.Input.Cursors.Hand;
            bIcon.Focusable = true;
            bIcon.ToolTip = "屏幕亮度（点击快速切换 100% / 50%）";
            System.Windows.Automation.AutomationProperties.SetName(bIcon, "屏幕亮度");
            bIcon.MouseLeftButtonUp += (_, _) =>
            {
                if (_sliderBrightness != null)
                {
                    int cur = (int)Math.Round(_sliderBrightness.Value);
                    // The threshold is 90, so near-full counts as full. For example, 95 goes to
                    // 50, 89 goes to 100, and 50 goes to 100.
                    int next = cur >= 90 ? 50 : 100;
                    _sliderBrightness.Value = next;
                    // Setting Value raises ValueChanged first; the flush then pushes the new value
                    // to hardware without waiting for a drag to end.
                    FlushBrightnessNow();
                }
            };
            // 键盘等价激活：Enter / 空格
            bIcon.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter || e.Key == Key.Space)
                {
                    if (_sliderBrightness != null)
                    {
                        int cur = (int)Math.Round(_sliderBrightness.Value);
                        _sliderBrightness.Value = cur >= 90 ? 50 : 100;
                        FlushBrightnessNow();
                    }
                    e.Handled = true;
                }
            };
        }
        panel.Children.Add(_rowBrightness);

        var volRow = BuildSliderRow("\uE767", 0, 100, out _sliderVolume, out _valueVolume);
        _sliderVolume.ValueChanged += OnQuickVolumeChanged;
        // These casts depend on BuildSliderRow's layout: a Border at index 0 whose Child is the
        // glyph TextBlock. Reordering that row would make these casts throw.
        _muteChip = (Border)volRow.Children[0];
        _muteGlyph = (TextBlock)_muteChip.Child;
        _muteChip.Cursor = System.Windows.Input.Cursors.Hand;
        _muteChip.Focusable = true;
        System.Windows.Automation.AutomationProperties.SetName(_muteChip, "静音或取消静音");
        _muteChip.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                // The mute state is flipped in the service and then re-read through SyncVolume,
                // rather than inverted locally in the UI.
                AudioService.ToggleMuted();
                SyncVolume();
                SyncStatusCluster();
                e.Handled = true;
            }
        };
        _muteChip.ToolTip = "静音 / 取消静音";
        _muteChip.MouseLeftButtonUp += (_, _) =>
        {
            AudioService.ToggleMuted();
            SyncVolume();
            SyncStatusCluster();
        };
        panel.Children.Add(volRow);

        _quickHint = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 6, 0, 0),
            Text = "左键开关，右键打开对应的 Windows 设置页。"
        };
        _quickHint.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        panel.Children.Add(_quickHint);

        var divider = new Border
        {
            Height = 1,
            Background = ClearGlassService.Background(Frozen(0x1F, 0x88, 0x99, 0xB3)),
            CornerRadius = new CornerRadius(1),
            Margin = new Thickness(2, 12, 2, 0)
        };
        panel.Children.Add(divider);

        // Math.Min keeps the index valid: it is 1 when the host has children and 0 when it is
        // empty.
        host.Children.Insert(Math.Min(1, host.Children.Count), panel);
    }

    /// <summary>
    /// The grid has two equal star columns with an 8-wide gap column between them. The left element
    /// stays in the default column 0.
    /// </summary>
    private static Grid TileRow(UIElement left, UIElement right)
    {
        var g = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(right, 2);
        g.Children.Add(left);
        g.Children.Add(right);
        return g;
    }

    /// <summary>
    /// The chip starts with the ChipOff brush, and the state text is shown until a Sync method
    /// replaces it. Background, BorderBrush, BorderThickness and Padding are local values, so they
    /// take precedence over the same setters in the CcTile style.
    /// </summary>
    private QuickTile BuildTile(string glyph, string title, string state)
    {
        var tile = new QuickTile
        {
            Glyph = new TextBlock
            {
                Text = glyph,
                FontFamily = MdlFont,
                FontSize = 15,
                Foreground = System.Windows.Media.Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        tile.Chip = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16),
            Background = ClearGlassService.Background(ChipOff),
            VerticalAlignment = VerticalAlignment.Center,
            Child = tile.Glyph
        };

        var titleLabel = new TextBlock { Text = title, FontSize = 12, FontWeight = FontWeights.SemiBold };
        titleLabel.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
        tile.State = new TextBlock
        {
            Text = state,
            FontSize = 12,
            Margin = new Thickness(0, 1, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        tile.State.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");

        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        labels.Children.Add(titleLabel);
        labels.Children.Add(tile.State);

        var inner = new Grid();
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(labels, 1);
        inner.Children.Add(tile.Chip);
        inner.Children.Add(labels);

        tile.Root = new Button
        {
            Background = TileIdle,
            BorderBrush = TileEdge,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10),
            MinHeight = 72,
            Content = inner
        };
        tile.Root.SnapsToDevicePixels = true;
        tile.Root.Cursor = System.Windows.Input.Cursors.Hand;

        var styleKey = TryFindResource("CcTile");
        // TryFindResource returns null when CcTile is not found, and the tile then keeps its
        // default Button style.
        if (styleKey is Style tileStyle) tile.Root.Style = tileStyle;
        System.Windows.Automation.AutomationProperties.SetName(tile.Root, title);
        return tile;
    }

    /// <summary>
    /// The row has three columns: icon chip (auto), slider (star) and value text (auto). The value
    /// text reads "--" until a sync writes a percent.
    /// </summary>
    private static Grid BuildSliderRow(string glyph, int min, int max, out Slider slider, out TextBlock value)
    {
        var row = new Grid { Margin = new Thickness(0, 2, 0, 6) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var g = new TextBlock
        {
            Text = glyph,
            FontFamily = MdlFont,
            FontSize = 13,
            Foreground = System.Windows.Media.Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var chip = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(14),
            Background = ClearGlassService.Background(ChipOff),
            VerticalAlignment = VerticalAlignment.Center,
            Child = g
        };
        row.Children.Add(chip);

        slider = new Slider
        {
            Minimum = min,
            Maximum = max,
            SmallChange = 1,
            LargeChange = 10,
            IsMoveToPointEnabled = true,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 10, 0)
        };
        // 自动化语义：亮度 vs 音量滑块分别命名
        System.Windows.Automation.AutomationProperties.SetName(
            slider,
            glyph == "\uE706" ? "屏幕亮度" : "系统音量");
        Grid.SetColumn(slider, 1);

        value = new TextBlock
        {
            Text = "--",
            FontSize = 12,
            MinWidth = 34,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        value.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        Grid.SetColumn(value, 2);

        row.Children.Add(slider);
        row.Children.Add(value);
        return row;
    }
    /// <summary>
    /// Brightness is read via ProbeBrightnessAsync on first open or while no probe has been made.
    /// Later calls use SyncBrightness. Both read on a pool thread and apply the result through
    /// ApplyBrightnessToUi.
    /// </summary>
    private void SyncQuickPanel(bool firstOpen)
    {
        SyncRadioTiles();
        SyncSaverTile();
        SyncCastTiles();
        SyncVolume();
        // 首次打开或尚未探测过亮度时，先触发一次探测
        if (firstOpen || !_brightnessProbed)
        {
            ProbeBrightnessAsync();
        }
        else
        {
            SyncBrightness();
        }
    }

    private void SyncRadioTiles()
    {
        if (_tileWifi != null)
        {
            var ssid = RadioService.WiFiSsid;
            // For example, when the radio is On with SSID "Home" and signal 70, the text is "Home
            // · 70%". A negative signal shows only "Home", and an empty SSID shows "已开启 · 未连接".
            var wState = RadioService.WiFi switch
            {
                RadioService.RadioState.On => ssid.Length > 0
                    ? (RadioService.WiFiSignal >= 0 ? $"{ssid} · {RadioService.WiFiSignal}%" : ssid)
                    : "已开启 · 未连接",
                RadioService.RadioState.Off => "已关闭",
                RadioService.RadioState.Busy => "切换中…",
                RadioService.RadioState.Unavailable => "无无线网卡",
                _ => "检测中…"
            };
            _tileWifi.State.Text = wState;
            // PaintTile copies State.Text into the automation help text, so the text must be set
            // before this call.
            PaintTile(_tileWifi, RadioService.WiFi);
        }
        if (_tileBt != null)
        {
            var bState = RadioService.Bluetooth switch
            {
                RadioService.RadioState.On => "已开启",
                RadioService.RadioState.Off => "已关闭",
                RadioService.RadioState.Busy => "切换中…",
                RadioService.RadioState.Unavailable => "本机无蓝牙",
                _ => "检测中…"
            };
            _tileBt.State.Text = bState;
            PaintTile(_tileBt, RadioService.Bluetooth);
        }
        // The hint is replaced only while LastError is non-empty; this method never writes the
        // original hint text back.
        if (_quickHint != null && RadioService.LastError.Length > 0)
            _quickHint.Text = $"开关失败：{RadioService.LastError}（可右键磁贴打开系统设置）";
    }

    /// <summary>
    /// On uses ChipOn and Busy uses ChipBusy; Off, Unavailable and any other state use ChipOff.
    /// Unavailable also dims the tile to half opacity.
    /// </summary>
    private static void PaintTile(QuickTile tile, RadioService.RadioState state)
    {
        tile.Chip.Background = ClearGlassService.Background(state switch
        {
            RadioService.RadioState.On => ChipOn,
            RadioService.RadioState.Busy => ChipBusy,
            _ => ChipOff
        });
        System.Windows.Automation.AutomationProperties.SetHelpText(
            tile.Root,
            tile.State.Text);
        tile.Root.Opacity = state == RadioService.RadioState.Unavailable ? 0.5 : 1;
        tile.Highlighted = state == RadioService.RadioState.On;
    }

    /// <summary>
    /// The saver state is queried from PowerPlanService on every call and is not cached.
    /// </summary>
    private void SyncSaverTile()
    {
        if (_tileSaver == null) return;
        bool active = PowerPlanService.IsSaverActive();
        _tileSaver.State.Text = active ? "已开启 · 能效优先" : "已关闭 · 平衡";
        _tileSaver.Chip.Background = ClearGlassService.Background(active ? ChipSaver : ChipOff);
        _tileSaver.Highlighted = active;
    }

    /// <summary>
    /// GetTileStatus runs even when both tiles are null. The cast tile is always reset to fixed
    /// text and the off chip; only the projection tile reflects the returned status.
    /// </summary>
    private void SyncCastTiles()
    {
        var (multiScreenDesc, multiScreenActive) = ScreenCastService.GetTileStatus();
        if (_tileCast != null)
        {
            _tileCast.State.Text = "连接无线显示器";
            _tileCast.Chip.Background = ClearGlassService.Background(ChipOff);
        }
        if (_tileProject != null)
        {
            _tileProject.State.Text = multiScreenActive ? multiScreenDesc : "复制 / 扩展屏幕";
            _tileProject.Chip.Background = ClearGlassService.Background(multiScreenActive ? ChipOn : ChipOff);
            _tileProject.Highlighted = multiScreenActive;
        }
    }

    private void SyncVolume()
    {
        // A negative percent means the volume could not be read. The slider is then disabled,
        // keeps its last value, and the label shows "--".
        if (_sliderVolume == null || _valueVolume == null) return;
        int pct = AudioService.GetVolumePercent();
        // Only a return of exactly 1 counts as muted; any other value shows the unmuted glyph and
        // the ChipOn brush.
        bool muted = AudioService.GetMuted() == 1;
        _quickSuppress = true;
        try
        {
            if (pct >= 0) _sliderVolume.Value = pct;
            _sliderVolume.IsEnabled = pct >= 0;
            _valueVolume.Text = pct < 0 ? "--" : $"{pct}%";
            // 图标本身表达静音状态
            if (_muteGlyph != null) _muteGlyph.Text = muted ? "\uE74F" : "\uE767";
            if (_muteChip != null) _muteChip.Background = ClearGlassService.Background(muted ? ChipBusy : ChipOn);
        }
        finally
        {
            // The finally block clears the flag even if a slider write throws, so later user
            // changes are not left suppressed.
            _quickSuppress = false;
        }
    }

    private void ProbeBrightnessAsync()
    {
        // The flag is set before the read finishes. A SyncQuickPanel call made while this read is
        // still running takes the SyncBrightness path.
        _brightnessProbed = true;
        // 亮度查询走线程池，结果用 BeginInvoke 回到 UI 线程，不阻塞控制中心的交互。
        var bgTask = System.Threading.Tasks.Task.Run(() => BrightnessService.Get());
        bgTask.ContinueWith(t =>
        {
            // A faulted or cancelled read becomes -1, which ApplyBrightnessToUi treats as a failed
            // read.
            int pct = t.IsCompletedSuccessfully ? t.Result : -1;
            Dispatcher.BeginInvoke(() => ApplyBrightnessToUi(pct));
        });
    }

    private void SyncBrightness()
    {
        // Unlike the probe, this read is skipped when the slider has not been built.
        if (_sliderBrightness == null) return;
        var bgTask = System.Threading.Tasks.Task.Run(() => BrightnessService.Get());
        bgTask.ContinueWith(t =>
        {
            int pct = t.IsCompletedSuccessfully ? t.Result : -1;
            Dispatcher.BeginInvoke(() => ApplyBrightnessToUi(pct));
        });
    }

    /// <summary>把读到的亮度值落到滑块 UI；读取失败时再试一次，仍失败则按 100% 显示。</summary>
    private void ApplyBrightnessToUi(int percent)
    {
        if (_rowBrightness == null || _sliderBrightness == null || _valueBrightness == null) return;
        // The row is made visible whatever the result, including the fallback value.
        _rowBrightness.Visibility = Visibility.Visible;
        if (percent < 0)
        {
            // The retry runs synchronously on the UI thread. For example, -1 then -1 shows 100%,
            // while -1 then 40 shows 40%.
            percent = BrightnessService.Get();
            if (percent < 0) percent = 100;
        }
        _quickSuppress = true;
        try
        {
            _sliderBrightness.Value = percent;
            _valueBrightness.Text = $"{percent}%";
        }
        finally
        {
            _quickSuppress = false;
        }
    }

    /// <summary>
    /// Busy and Unavailable radios ignore clicks. Otherwise On turns the radio off, and Off or an
    /// unknown state turns it on. The tiles are repainted before and after the await, and the
    /// continuation resumes on the UI thread's synchronization context.
    /// </summary>
    private async void ToggleRadio(RadioService.RadioKind kind)
    {
        var current = kind == RadioService.RadioKind.WiFi
            ? RadioService.WiFi
            : RadioService.Bluetooth;
        if (current == RadioService.RadioState.Unavailable || current == RadioService.RadioState.Busy) return;
        bool turnOn = current != RadioService.RadioState.On;
        SyncRadioTiles();
        bool ok = await RadioService.SetAsync(kind, turnOn);
        SyncRadioTiles();
        SyncStatusCluster();
        if (!ok)
        {
            // 切换失败时回退打开系统设置页
            App.Log($"无线电切换失败，回退到系统设置: {kind} -> {(turnOn ? "On" : "Off")}");
            RadioService.OpenSystemSettings(kind);
        }
    }

    private void ToggleSaver()
    {
        // The target is the inverse of the state read just now. On failure the settings page opens
        // and the tile is left unrepainted.
        bool target = !PowerPlanService.IsSaverActive();
        var ok = PowerPlanService.SetSaver(target);
        if (!ok)
        {
            PowerPlanService.OpenSystemSettings();
            return;
        }
        SyncSaverTile();
    }
}
