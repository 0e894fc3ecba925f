/*
 * Builds the contents of two island pages: a shelf of file cards and a system monitor with a CPU
 * ring, a RAM bar, network rates and a grid of device battery rings. It also holds the reveal
 * animation for the bar. On the shelf, each card's handlers share _shelfDragStart and
 * _shelfDragPath to tell a click, which launches the file, from a drag, which hands the file to
 * the drop target. The monitor takes snapshots from CurrentSystemMonitorService and posts each
 * update to the dispatcher. RefreshSystemMonitorPage then calls RefreshSystemMonitorDevices, which
 * calls BuildDeviceRingVisual, which uses BuildRingGeometry for every arc.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Hardware;
using SydaFen.Services.Win32;

namespace SydaFen.Views;

public partial class TopBarWindow
{
    /// <summary>
    /// The header button is updated on every call, but the card list is rebuilt only when
    /// _shelfDirty is set or the card count differs from _shelfFiles.Count, so a list edit that
    /// keeps the same count is picked up only through _shelfDirty.
    /// </summary>
    private void RefreshShelfPage()
    {
        // The header button is changed only while the Shelf page is current and the clipboard view
        // is closed; otherwise its state is left as it was.
        if (!_clipboardOpen && _currentPage == DynamicIslandPage.Shelf)
        {
            // For example, 3 files make the button visible with the clear label and "(3)"; 0 files
            // collapse it.
            IslandPageActionBtn.Visibility = _shelfFiles.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            IslandPageActionBtn.Content = $"清空 ({_shelfFiles.Count})";
        }
        if (!_shelfDirty && IslandShelfHost.Children.Count == _shelfFiles.Count) return;
        _shelfDirty = false;
        IslandShelfHost.Children.Clear();
        IslandShelfEmptyHint.Visibility = _shelfFiles.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        // The PillBtn style is looked up once and kept in a field; FindResource throws if the key
        // cannot be resolved.
        _cachedPillBtnStyle ??= (Style)FindResource("PillBtn");
        foreach (var f in _shelfFiles)
        {
            // Every handler below captures this card's own path, which is how a shared drag field
            // is matched to the card that armed it.
            var filePath = f;
            var name = System.IO.Path.GetFileName(filePath);
            // GetFileName returns an empty string for a path ending in a separator, such as a
            // drive root like C:\, so the full path is shown instead.
            if (string.IsNullOrEmpty(name)) name = filePath;

            var card = new Border
            {
                Width = 236,
                Height = 36,
                CornerRadius = new CornerRadius(9),
                Background = SoftChipBg,
                BorderBrush = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 4, 5, 4),
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = Cursors.Hand,
                ToolTip = filePath
            };
            // Three columns: the icon and the remove button size to content, and the label takes
            // the remaining width.
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            UIElement icon;
            // When no icon source is found, one of two glyphs is shown, chosen by whether the path
            // is an existing directory.
            var src = IconService.GetIconSource(filePath);
            if (src != null)
                icon = new Image
                {
                    Source = src,
                    Width = 18,
                    Height = 18,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                };
            else
                icon = new TextBlock
                {
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 13,
                    Text = Directory.Exists(filePath) ? "\uE8B7" : "\uE8A5",
                    Foreground = PageTitleClipboardBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                };
            var label = new TextBlock
            {
                Text = DynamicIslandPolicy.TruncateLabel(name, 18),
                FontSize = 11.5,
                FontWeight = FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // A resource reference, not a fixed brush, so a theme change recolours existing cards.
            label.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
            Grid.SetColumn(label, 1);
            // The press arms both a possible click and a possible drag by recording where it
            // started and which card it was on.
            card.PreviewMouseLeftButtonDown += (_, e) =>
            {
                _shelfDragStart = e.GetPosition(card);
                _shelfDragPath = filePath;
            };
            card.MouseMove += (_, e) =>
            {
                // Moves are ignored unless the button is held and this card armed the shared path.
                if (e.LeftButton != MouseButtonState.Pressed || _shelfDragPath != filePath) return;
                var pos = e.GetPosition(card);
                // Movement within the system drag distance on both axes still counts as a click.
                // For example, with a 4 px threshold, a move of 3 px and 2 px returns here.
                if (Math.Abs(pos.X - _shelfDragStart.X) <= SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(pos.Y - _shelfDragStart.Y) <= SystemParameters.MinimumVerticalDragDistance)
                    return;
                // The path is disarmed before the drag, so the button-up that follows cannot also
                // launch the file.
                _shelfDragPath = null;
                // A path that no longer exists starts no drag; it is only disarmed and stays on
                // the shelf.
                if (System.IO.File.Exists(filePath) || Directory.Exists(filePath))
                {
                    // This marks the outgoing path for as long as the blocking DoDragDrop runs;
                    // finally clears it on every exit.
                    _activeShelfOutgoingDragPath = filePath;
                    try
                    {
                        // The suppression scope lasts until the end of the try block, so it covers
                        // the whole drag operation.
                        using var suppression = FileDragMonitor.SuppressAutoSwitch();
                        var effect = DragDrop.DoDragDrop(card, new DataObject(DataFormats.FileDrop, new[] { filePath }), DragDropEffects.Move | DragDropEffects.Copy);
                        // Existence is checked again after the drop, because a Move can take the
                        // source away; the effect and this check decide removal together.
                        bool targetExists = File.Exists(filePath) || Directory.Exists(filePath);
                        if (DynamicIslandPolicy.ShouldRemoveShelfItemAfterDrag(effect, targetExists)) RemoveShelfFile(filePath);
                    }
                    catch (Exception ex)
                    {
                        // Only the exception type is logged, and a failed drag leaves the item on
                        // the shelf.
                        App.Log($"(island) shelf drag-out failed: {ex.GetType().Name}");
                    }
                    finally
                    {
                        _activeShelfOutgoingDragPath = null;
                    }
                }
            };
            // 单左击启动文档
            card.MouseLeftButtonUp += (_, _) =>
            {
                // The launch happens only if this card's press armed the path and no drag or
                // remove-button press cleared it.
                if (_shelfDragPath != filePath) return;
                _shelfDragPath = null;
                LauncherService.Launch(filePath, "");
            };
            var rm = new Button
            {
                Style = _cachedPillBtnStyle,
                Height = 18,
                MinWidth = 18,
                Padding = new Thickness(2),
                ToolTip = "移出置物架",
                Content = new TextBlock { Text = "×", FontSize = 11 }
            };
            // A press on the remove button disarms the card, so the card's button-up handler does
            // not launch the file.
            rm.PreviewMouseLeftButtonDown += (_, _) => _shelfDragPath = null;
            rm.Click += (_, e) =>
            {
                // The routed Click is marked handled so ancestors do not also act on it.
                e.Handled = true;
                RemoveShelfFile(filePath);
            };
            Grid.SetColumn(rm, 2);
            g.Children.Add(icon);
            g.Children.Add(label);
            g.Children.Add(rm);
            card.Child = g;
            // Cards are appended in _shelfFiles order.
            IslandShelfHost.Children.Add(card);
        }
    }

    /// <summary>
    /// The app-wide monitor wins whenever it exists. Otherwise the window's own fallback is
    /// returned, and it is created and subscribed only once, when asked; without the flag and with
    /// no fallback yet, the result is null.
    /// </summary>
    private IslandSystemMonitorService? CurrentSystemMonitorService(bool createFallbackIfDetached = false)
    {
        if (App.CurrentApp?.IslandMonitor is { } appService)
        {
            return appService;
        }

        if (createFallbackIfDetached && _sysMonFallback is null)
        {
            _sysMonFallback = new IslandSystemMonitorService();
            _sysMonFallback.Updated += OnIslandSystemMonitorUpdated;
        }

        return _sysMonFallback;
    }

    private void OnIslandSystemMonitorUpdated(IslandSystemMonitorSnapshot snapshot)
    {
        // After shutdown has begun nothing is posted. The page test runs inside the queued action,
        // so a page or state change made before it runs is respected.
        if (Dispatcher.HasShutdownStarted) return;
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            if (_lastAppliedState == DynamicIslandState.Expanded &&
                _currentPage == DynamicIslandPage.SystemMonitor &&
                !_clipboardOpen)
                RefreshSystemMonitorPage(CurrentSystemMonitorService());
        }));
    }

    /// <summary>
    /// 同一份轮询数据喂驻留窗口（Expanded 态可见）。
    /// 设计原则：显示**安全可解释**的状态，不伪造不可靠的电池功率。
    /// </summary>
    private void RefreshSystemMonitorPage(IslandSystemMonitorService? service)
    {
        var snap = service?.Latest;
        var info = App.CurrentApp?.SystemInfo;
        // Before the first snapshot arrives, the CPU value comes from SystemInfo when available;
        // otherwise it shows "--%" and a 0 reading, which draws no arc.
        if (snap is null)
        {
            double cpuReading = info is { CpuAvailable: true } ? info.CpuPercent : 0;
            IslandSysCpuText.Text = info is { CpuAvailable: true } ? $"{cpuReading:0}%" : "--%";
            IslandSysCpuArc.Data = BuildRingGeometry(48, 4.6, cpuReading);
            IslandSysRamText.Text = "采样中…";
            IslandSysNetText.Text = string.Empty;
            RefreshSystemMonitorDevices(info);
            return;
        }

        IslandSysCpuText.Text = $"{Math.Round(snap.CpuPercent):0}%";
        IslandSysCpuArc.Data = BuildRingGeometry(48, 4.6, snap.CpuPercent);
        // The thresholds are 85 and above red, 65 to just under 85 amber, otherwise the theme
        // accent. The resource reference replaces any earlier fixed brush.
        if (snap.CpuPercent >= 85) IslandSysCpuArc.Stroke = BatteryRedBrush;
        else if (snap.CpuPercent >= 65) IslandSysCpuArc.Stroke = BatteryAmberBrush;
        else IslandSysCpuArc.SetResourceReference(Shape.StrokeProperty, "Accent.Brush");
        // A missing temperature hides the label instead of showing a placeholder.
        if (snap.CpuTempC is { } tempC)
        {
            IslandSysCpuTempText.Text = $"{tempC:0}°";
            IslandSysCpuTempText.Visibility = Visibility.Visible;
        }
        else
        {
            IslandSysCpuTempText.Visibility = Visibility.Collapsed;
        }

        IslandSysRamText.Text = DynamicIslandPolicy.FormatMemorySummary(snap.RamUsedBytes, snap.RamTotalBytes);
        // The value is rounded before the colour thresholds, so 69.6 becomes 70 and turns amber.
        var usedPct = Math.Round(snap.RamPercent);
        IslandSysRamPctText.Text = $"{usedPct:0}%";
        IslandSysRamPctText.Foreground = usedPct >= 85 ? BatteryRedBrush : usedPct >= 70 ? BatteryAmberBrush : BatteryGreenBrush;
        IslandSysNetText.Text = "↓ " + DynamicIslandPolicy.FormatTransferRate(snap.NetDownBytesPerSec) +
                                "  ↑ " + DynamicIslandPolicy.FormatTransferRate(snap.NetUpBytesPerSec);
        // The two star columns split the bar by ratio; for example, 62% gives 0.62* filled and
        // 0.38* rest. The clamp keeps values outside 0 to 100 from giving a negative width.
        var ramFrac = Math.Clamp(snap.RamPercent / 100.0, 0, 1);
        IslandSysRamFillCol.Width = new GridLength(ramFrac, GridUnitType.Star);
        IslandSysRamRestCol.Width = new GridLength(Math.Max(0, 1 - ramFrac), GridUnitType.Star);
        // The snapshot's battery values are only fallbacks; RefreshSystemMonitorDevices prefers
        // SystemInfo when it is not null.
        RefreshSystemMonitorDevices(info, snap.BatteryPercent, snap.IsCharging, snap.OnAcPower);
    }

    /// <summary>
    /// 设备格：**不固定列数**。按设备数动态重排 UniformGrid 的列与行，每格 94px，
    /// 需要时横向滚动，所有设备全量可见。
    /// </summary>
    // Every call re-reads the devices, so force (asked for by the island modules panel) is always met.
    internal void RefreshSystemMonitorDevices(SystemInfoService? info, int fallbackBatteryPct = -1, bool fallbackCharging = false, bool fallbackAc = true, bool force = false)
    {
        // Nothing happens when the host is null; otherwise every cell is cleared and rebuilt.
        if (IslandSysDevicesHost is null) return;
        IslandSysDevicesHost.Children.Clear();

        // Aux means the local machine is charging or on AC; OpensSettings marks Bluetooth entries,
        // whose cells open the hub.
        var items = new List<(string Name, string Device, int BatteryPct, bool Aux, bool HasBattery, bool OpensSettings)>();
        // Without SystemInfo, a fallback percent of 0 or more means a battery. The defaults of -1
        // and AC true give a no-battery, mains-powered entry.
        bool localHasBattery = info?.HasBattery ?? fallbackBatteryPct >= 0;
        int localBattery = info is not null ? (info.HasBattery ? info.BatteryPercent : -1) : fallbackBatteryPct;
        bool localCharging = info?.IsCharging ?? fallbackCharging;
        bool localAc = info?.OnAcPower ?? fallbackAc;
        // The local machine is always the first item, labelled by whether it has a battery.
        items.Add((localHasBattery ? "本机" : "电源", localHasBattery ? "电脑本机" : "交流供电", localBattery, localCharging || localAc, localHasBattery, false));
        var aliases = App.CurrentApp?.Settings.IslandDeviceAliases;
        if (info?.BluetoothDevices is { } bluetoothDevices)
            foreach (var dev in bluetoothDevices)
            {
                var type = DynamicIslandPolicy.ResolveDeviceTypeLabel(dev.Name, dev.IconGlyph, aliases);
                // A negative BatteryPercent marks a Bluetooth device whose level is unknown.
                items.Add((type, dev.Name, dev.BatteryPercent, false, dev.BatteryPercent >= 0, true));
            }

        // The layout from the item count sets the columns, rows, CPU column width and whether a
        // horizontal scroll is needed.
        var layout = DynamicIslandPolicy.ComputeSystemMonitorDeviceLayout(items.Count);
        if (IslandSysCpuCol is not null)
            IslandSysCpuCol.Width = new GridLength(layout.CpuColumnWidth);
        IslandSysDevicesHost.Columns = layout.Columns;
        IslandSysDevicesHost.Rows = layout.Rows;
        if (IslandSysDevicesScroller is not null)
            IslandSysDevicesScroller.HorizontalScrollBarVisibility = layout.NeedsHorizontalScroll ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        // When scrolling, each column gets a fixed 94 px, for example 5 columns make 470;
        // otherwise NaN lets the width follow the layout.
        IslandSysDevicesHost.Width = layout.NeedsHorizontalScroll ? layout.Columns * 94 : double.NaN;

        for (var i = 0; i < items.Count; i++)
        {
            var it = items[i];
            // 扁平化：电池设备用色相区分（识别度，不做拟物立体）；无电池设备退回中性/流水色相。
            bool lowBattery = it.HasBattery && it is { BatteryPct: >= 0 and < 10 } && !it.Aux;
            bool mediumBattery = it.HasBattery && it is { BatteryPct: >= 10 and <= 20 } && !it.Aux;
            // Colour precedence is low red, then medium amber, then green for Aux or the first
            // item; other items rotate by index: 1 purple, 2 amber, 3 the AC brush, 4 purple
            // again.
            var arcBrush = lowBattery ? BatteryRedBrush
                         : mediumBattery ? BatteryAmberBrush
                         : it.Aux || i == 0 ? BatteryGreenBrush
                         : i % 3 == 1 ? DevicePurpleBrush : i % 3 == 2 ? BatteryAmberBrush : BatteryAcBrush;
            // A battery shows its percent, the local entry without a battery shows AC, and
            // anything else shows "--".
            var centerText = it.HasBattery ? $"{it.BatteryPct}%" : (it.Name == "本机" || it.Name == "电源") ? "AC" : "--";
            // Without a battery, a powered entry draws a full ring and any other draws none.
            var percent = it.HasBattery ? it.BatteryPct : it.Aux ? 100 : 0;
            var cellCorner = layout.CompactHorizontal ? 11d : 16d;
            var wrap = new Border
            {
                CornerRadius = new CornerRadius(cellCorner),
                BorderThickness = new Thickness(1),
                Padding = layout.CompactHorizontal ? new Thickness(6, 3, 6, 3) : new Thickness(6, 5, 6, 5),
                Margin = layout.CompactHorizontal
                    ? new Thickness(2.5)
                    : new Thickness(i == 0 ? 0 : 4, 0, i == items.Count - 1 ? 0 : 4, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ClipToBounds = true,
                Cursor = it.OpensSettings ? Cursors.Hand : Cursors.Arrow,
                ToolTip = it.OpensSettings
                    ? $"{it.Name} ({it.Device}) · {(it.HasBattery ? $"{it.BatteryPct}%" : "电量未知")}\n点击前往「momi小岛管理」自定义名称"
                    : $"{it.Name} ({it.Device}) · {(it.HasBattery ? $"{it.BatteryPct}%{(it.Aux ? " (充电/供电)" : "")}" : "交流供电")}"
            };
            // Low-battery cells get fixed brushes; every other cell follows the theme's card
            // resources.
            if (lowBattery)
            {
                wrap.Background = CreateFrozen(44, 239, 68, 68);
                wrap.BorderBrush = CreateFrozen(140, 248, 113, 113);
            }
            else
            {
                wrap.SetResourceReference(Border.BackgroundProperty, "Card.Background");
                wrap.SetResourceReference(Border.BorderBrushProperty, "Glass.CardBorder");
            }
            // Clicking a Bluetooth cell clears the pinned state and opens the utility hub at its
            // island section.
            if (it.OpensSettings)
                wrap.MouseLeftButtonUp += (_, _) =>
                {
                    _islandPinnedOpen = false;
                    OpenUtilityHub("island");
                };
            if (layout.CompactHorizontal)
            {
                var row = new Grid { VerticalAlignment = VerticalAlignment.Center };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var ring = BuildDeviceRingVisual(24, 5.5, percent, arcBrush, centerText, 13.5);
                var label = new TextBlock
                {
                    Text = it.Name,
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextWrapping = TextWrapping.NoWrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(5, 0, 0, 0)
                };
                label.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
                Grid.SetColumn(label, 1);
                row.Children.Add(ring);
                row.Children.Add(label);
                wrap.Child = row;
            }
            else
            {
                // Rings are 44 for up to three items and 38 beyond that.
                double ring = items.Count <= 3 ? 44 : 38;
                var stack = new Grid { VerticalAlignment = VerticalAlignment.Stretch };
                stack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var ringVisual = BuildDeviceRingVisual(ring, 4.6, percent, arcBrush, centerText, 12);
                Grid.SetRow(ringVisual, 0);
                // 单设备时附带供电状态，多设备只显示名称
                var suffix = items.Count == 1 && !it.OpensSettings
                    ? it.Name + " · " + (it.HasBattery ? (it.Aux ? "充电/供电" : "使用电池") : "交流供电")
                    : it.Name;
                var label = new TextBlock
                {
                    Text = suffix,
                    FontSize = items.Count <= 3 ? 10.5 : 10,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextWrapping = TextWrapping.NoWrap,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(2, 2, 2, 0)
                };
                label.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
                Grid.SetRow(label, 1);
                stack.Children.Add(ringVisual);
                stack.Children.Add(label);
                wrap.Child = stack;
            }
            IslandSysDevicesHost.Children.Add(wrap);
        }
    }

    /// <summary>
    /// 设备状态环：**色相 + 扫弧角度**即状态，真彩色稳定不改环色（不做拟物/光泽）。
    /// 底为极淡 Stroke 废底环；Viewbox(Uniform) 等比缩放。
    /// percent: 0–100 扫弧。
    /// </summary>
    private FrameworkElement BuildDeviceRingVisual(double maxDisplaySize, double stroke, double percent,
        Brush arcBrush, string centerText, double fontSize)
    {
        // The Viewbox scales the 48-unit design uniformly, so stroke widths scale too: a
        // maxDisplaySize of 24 halves everything, and a stroke of 5.5 draws at about 2.75.
        var viewbox = new Viewbox
        {
            MaxWidth = maxDisplaySize,
            MaxHeight = maxDisplaySize,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        const double designSize = 48d;
        var canvas = new Grid { Width = designSize, Height = designSize };
        // The track is a full circle in the theme colour; the arc is added after it, so it draws
        // on top.
        var track = new Ellipse
        {
            Width = designSize - 1,
            Height = designSize - 1,
            StrokeThickness = stroke,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        track.SetResourceReference(Shape.StrokeProperty, "Track.Background");
        canvas.Children.Add(track);
        // The Path uses the same design size, so the geometry's coordinates line up with the
        // track.
        canvas.Children.Add(new System.Windows.Shapes.Path
        {
            Width = designSize,
            Height = designSize,
            Data = BuildRingGeometry(designSize, stroke, percent),
            Stroke = arcBrush,
            StrokeThickness = stroke,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        });
        var text = new TextBlock
        {
            Text = centerText,
            FontSize = fontSize,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
        canvas.Children.Add(text);
        viewbox.Child = canvas;
        return viewbox;
    }

    /// <summary>
    /// 状态环扫弧几何（StreamGeometry）：顶部 12 点方向起扫，percent 按顺时针比例。
    /// </summary>
    private static Geometry BuildRingGeometry(double size, double stroke, double percent)
    {
        // Percent is clamped to 0 to 100, and 0.5 or less returns an empty geometry, so 0.4% draws
        // nothing.
        double pct = Math.Clamp(percent, 0, 100);
        if (pct <= 0.5)
        {
            return Geometry.Empty;
        }

        double half = size / 2;
        // The radius subtracts half the stroke plus 0.5 so the stroke stays inside the box. For
        // example, size 48 and stroke 4.6 give 24 - 2.3 - 0.5 = 21.2, with a floor of 2.
        double radius = Math.Max(2, half - stroke / 2d - 0.5);
        var sg = new StreamGeometry();
        using (var ctx = sg.Open())
        {
            // At 99.5 or more, the circle is drawn as two half arcs, because a single arc whose
            // end equals its start draws nothing.
            if (pct >= 99.5)
            {
                // 全圆：0° 起点、180° 终点，数学取两段半圆弧避开 SweepAngle 不能整圆问题。
                ctx.BeginFigure(new Point(half, half - radius), false, false);
                ctx.ArcTo(new Point(half, half + radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
                ctx.ArcTo(new Point(half, half - radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
            }
            else
            {
                // The sweep runs clockwise from 12 o'clock. For example, 25% gives π/2 and ends at
                // (half + radius, half), at 3 o'clock; above 50% the large-arc flag is set.
                double sweepRad = pct / 100 * 2 * Math.PI;
                double endX = half + radius * Math.Sin(sweepRad);
                double endY = half - radius * Math.Cos(sweepRad);
                ctx.BeginFigure(new Point(half, half - radius), false, false);
                ctx.ArcTo(new Point(endX, endY), new Size(radius, radius), 0, pct > 50, SweepDirection.Clockwise, true, false);
            }
        }
        // Freezing makes the geometry read-only and lets it be shared.
        sg.Freeze();
        return sg;
    }

    // 显现动画: 平行 Opacity+TranslateY, 避免单容器 Show/Hide 闪现。
    private void RevealSurface(double targetY, bool animate)
    {
        // Running animations are cleared first, because an active animation would override the
        // local values set here.
        if (!animate || ClearGlassService.ReducedMotion)
        {
            Bar.BeginAnimation(OpacityProperty, null);
            Bar.Opacity = 1;
            _pillShift.BeginAnimation(TranslateTransform.YProperty, null);
            _pillShift.Y = targetY;
            return;
        }
        // Opacity is animated only when it is more than 0.02 away from 1, over 160 ms with an
        // ease-out.
        if (Math.Abs(Bar.Opacity - 1) > .02) Bar.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(160)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        // The Y offset is animated only when it is more than 0.5 away; otherwise it snaps,
        // clearing any running animation.
        if (Math.Abs(_pillShift.Y - targetY) > .5) _pillShift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(targetY, TimeSpan.FromMilliseconds(190)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        else { _pillShift.BeginAnimation(TranslateTransform.YProperty, null); _pillShift.Y = targetY; }
    }
}
