/*
 * Fills the system-monitor page of the island from the latest sample snapshot: CPU text,
 * temperature and sparkline, per-core bars, the RAM bar, and the top-process rows with cached exe
 * icons. It also rebuilds the device battery tiles, draws sparklines, plays the pill reveal
 * animation, maps weather to a glyph and resolves the shutdown service. RefreshSystemMonitorPage
 * first calls EnsureSystemMonitorVisuals so that _sysCoreFills matches the core count, then calls
 * RenderSparkline, then passes the snapshot's battery values to RefreshSystemMonitorDevices as
 * fallbacks. _sysMonSortByMem, _sysProcRows and _sysProcIconCache are shared with the rest of the
 * window.
 */
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Win32;
using SydaFen.Services.Hardware;
using SydaFen.Services.Network;
using SydaFen.Services.Media;
using SydaFen.Services.Desktop;
using SydaFen.Services.Desktop.Widgets;
using SydaFen.Shell;
using SydaFen.Shell.Desktop;
using SydaFen.Shell.Wallpaper;
using SydaFen.Services.Notifications;
using SydaFen.Services.AppBlock;
using SydaFen.Services.Platform;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Documents;
using Microsoft.Win32;
namespace SydaFen.Views
{
    public partial class TopBarWindow : Window
    {
        private void RefreshSystemMonitorPage(IslandSystemMonitorService service)
        {
            IslandSystemMonitorSnapshot? s = service?.Latest;
            SystemInfoService? info = App.CurrentApp?.SystemInfo;
            // With no snapshot yet, a placeholder layout is shown, with the bar count clamped to
            // 4..16 (for example, 32 logical processors gives 16 bars). CPU text comes from
            // SystemInfoService when it reports a value, and the device tiles get no snapshot
            // fallbacks.
            if (s is null)
            {
                EnsureSystemMonitorVisuals(Math.Clamp(Environment.ProcessorCount, 4, 16));
                IslandSysCpuText.Text = info is { CpuAvailable: true } ? $"{info.CpuPercent:0}%" : "--%";
                IslandSysRamText.Text = "采样中…";
                RefreshSystemMonitorDevices(info);
                return;
            }

            // The compacted load list sets how many core bars exist; if it is empty, the processor
            // count is used instead.
            IReadOnlyList<double> loads = DynamicIslandPolicy.CompactCoreLoads(s.PerCoreLoads);
            EnsureSystemMonitorVisuals(loads.Count > 0 ? loads.Count : Environment.ProcessorCount);

            IslandSysCpuText.Text = $"{Math.Round(s.CpuPercent):0}%";
            if (s.CpuTempC.HasValue)
            {
                IslandSysCpuTempText.Text = $"{s.CpuTempC.Value:0}°C";
                IslandSysCpuTempText.Visibility = Visibility.Visible;
            }
            else
            {
                IslandSysCpuTempText.Visibility = Visibility.Collapsed;
            }
            // The 20 passed here is the minimum vertical scale, so a history that stays near 5%
            // draws low instead of filling the 12-pixel height.
            RenderSparkline(IslandSysCpuSparkline, s.CpuHistory, 88, 12, 20);

            const double colH = 15;
            // Each bar is 15 × load fraction, rounded to 0.1 with a floor of 2: 40% gives 6, and
            // 0% or a bar beyond the loads list gives 2, so a bar never vanishes.
            for (var i = 0; i < _sysCoreFills.Count; i++)
            {
                var v = i < loads.Count ? loads[i] : 0;
                _sysCoreFills[i].Height = Math.Max(2, Math.Round(colH * Math.Clamp(v / 100.0, 0, 1), 1));
            }

            IslandSysRamText.Text = DynamicIslandPolicy.FormatMemorySummary(s.RamUsedBytes, s.RamTotalBytes);
            IslandSysRamPctText.Text = $"{Math.Round(s.RamPercent):0}%";
            // The two star columns split the bar width: 63.4% gives 0.634* filled and 0.366* rest,
            // and Max keeps the rest from going negative.
            var fillFraction = Math.Clamp(s.RamPercent / 100.0, 0, 1);
            IslandSysRamFillCol.Width = new GridLength(fillFraction, GridUnitType.Star);
            IslandSysRamRestCol.Width = new GridLength(Math.Max(0, 1.0 - fillFraction), GridUnitType.Star);

            // The snapshot battery values are only fallbacks; RefreshSystemMonitorDevices prefers
            // SystemInfoService whenever info is not null.
            RefreshSystemMonitorDevices(info, s.BatteryPercent, s.IsCharging, s.OnAcPower);

            // The sort toggle chooses which list feeds the rows, and rows past the list's length
            // are collapsed rather than removed.
            var procs = _sysMonSortByMem ? s.TopMemoryProcesses : s.TopCpuProcesses;
            for (var i = 0; i < _sysProcRows.Count; i++)
            {
                var (row, icon, fallback, initial, nameText, stat) = _sysProcRows[i];
                if (i >= procs.Count)
                {
                    row.Visibility = Visibility.Collapsed;
                    continue;
                }

                var p = procs[i];
                row.Visibility = Visibility.Visible;
                row.ToolTip = string.IsNullOrEmpty(p.ExePath) ? p.DisplayName : $"{p.DisplayName}\n{p.ExePath}";
                nameText.Text = p.DisplayName;
                // 当前子标签（CPU/内存）只显示对应数值，不挤进另一列
                if (_sysMonSortByMem)
                {
                    // 内存用 大MB/GB 格式
                    stat.Text = p.WorkingSetBytes >= 1024L * 1024 * 1024
                        ? $"{p.WorkingSetBytes / (1024.0 * 1024 * 1024):0.0} GB"
                        : $"{p.WorkingSetBytes / (1024.0 * 1024):0} MB";
                }
                else
                {
                    stat.Text = $"{p.CpuPercent:0.0}%";
                }

                // 真实程序图标（exe → Shell 缩略图缓存）
                ImageSource? iconSrc = null;
                // On a hit, TryGetValue already sets iconSrc. On a miss the lookup result is
                // stored even when null, so a failed exe is not looked up again. When the cache
                // holds more than 128 entries, it is emptied completely before the next insert.
                if (!string.IsNullOrEmpty(p.ExePath) && !_sysProcIconCache.TryGetValue(p.ExePath, out iconSrc))
                {
                    if (_sysProcIconCache.Count > 128)
                    {
                        _sysProcIconCache.Clear();
                    }

                    iconSrc = SydaFen.Services.Win32.IconService.GetIconSource(p.ExePath);
                    _sysProcIconCache[p.ExePath] = iconSrc;
                }

                if (iconSrc is not null)
                {
                    icon.Source = iconSrc;
                    icon.Visibility = Visibility.Visible;
                    fallback.Visibility = Visibility.Collapsed;
                }
                else
                {
                    icon.Visibility = Visibility.Collapsed;
                    fallback.Visibility = Visibility.Visible;
                    // The fallback badge shows the first character of the name, upper-cased, or
                    // "?" for a blank name.
                    initial.Text = string.IsNullOrWhiteSpace(p.DisplayName) ? "?" : p.DisplayName.Substring(0, 1).ToUpperInvariant();
                }
            }
        }

        /// <summary>
        /// Rebuilds every tile from scratch on each call. A fallbackBatteryPct below zero means no
        /// battery. The fallbacks are used only when info is null.
        /// </summary>
        internal void RefreshSystemMonitorDevices(SystemInfoService? info, int fallbackBatteryPct = -1, bool fallbackCharging = false, bool fallbackAc = true)
        {
            if (IslandSysDevicesHost is null)
            {
                return;
            }

            IslandSysDevicesHost.Children.Clear();
            var entries = new List<(string Glyph, string Name, int Batt, bool Charging, bool HasBatt)>();

            // Without info, battery presence is inferred from the fallback percentage being 0 or
            // more.
            bool localHasBatt = info?.HasBattery ?? fallbackBatteryPct >= 0;
            int localBatt = info is not null ? (info.HasBattery ? info.BatteryPercent : -1) : fallbackBatteryPct;
            bool localCharging = info?.IsCharging ?? fallbackCharging;
            bool localAc = info?.OnAcPower ?? fallbackAc;

            // The local machine is always the first entry, and its Charging flag is true when
            // charging or on AC power.
            entries.Add((localHasBatt ? "💻" : "🖥\uFE0F", localHasBatt ? "电脑本机" : "交流供电", localBatt, localCharging || localAc, localHasBatt));

            if (info?.BluetoothDevices != null)
            {
                foreach (var dev in info.BluetoothDevices)
                {
                    // A Bluetooth battery below zero is treated as unknown, so HasBatt is false
                    // and the tile shows the unknown label.
                    entries.Add((dev.IconGlyph, dev.Name, dev.BatteryPercent, false, dev.BatteryPercent >= 0));
                }
            }

            // The count is capped at 4 to match Take(4) below: local plus 5 Bluetooth devices is 6
            // entries, which shows 4.
            IslandSysDeviceCountText.Text = entries.Count <= 1 ? (localHasBatt ? "本机电量" : "交流供电") : $"已连接 {Math.Min(entries.Count, 4)} 台";
            
            // Layout by entry count: 1 entry gives 1×1, 2 entries give 2×1, and 3 or more give
            // 2×2.
            IslandSysDevicesHost.Columns = entries.Count <= 1 ? 1 : 2;
            IslandSysDevicesHost.Rows = entries.Count <= 2 ? 1 : 2;

            foreach (var item in entries.Take(4))
            {
                // Low means under 10% and mid means 10–20% inclusive. Charging or AC suppresses
                // both highlights.
                bool isLowBatt = item.HasBatt && item.Batt >= 0 && item.Batt < 10 && !item.Charging;
                bool isMidBatt = item.HasBatt && item.Batt >= 10 && item.Batt <= 20 && !item.Charging;

                var rowBorder = new Border
                {
                    CornerRadius = new CornerRadius(5),
                    Background = isLowBatt ? CreateFrozen(44, 239, 68, 68) : CreateFrozen(20, 255, 255, 255),
                    BorderBrush = isLowBatt ? CreateFrozen(140, 248, 113, 113) : Brushes.Transparent,
                    BorderThickness = new Thickness(isLowBatt ? 0.8 : 0),
                    Padding = new Thickness(4, 1, 4, 1),
                    Margin = new Thickness(1.5, 1, 1.5, 1),
                    VerticalAlignment = VerticalAlignment.Stretch,
                    ToolTip = $"{item.Name} · {(item.HasBatt ? $"{item.Batt}%{(item.Charging ? " (充电/供电)" : "")}" : "交流供电")}"
                };

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var icon = new TextBlock { Text = item.Glyph, FontSize = 9, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 2.5, 0) };
                // A lone tile gets 14 characters of name, and tiles sharing the grid get 7.
                var nameText = new TextBlock { Text = DynamicIslandPolicy.TruncateLabel(item.Name, entries.Count == 1 ? 14 : 7), FontSize = 9, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                nameText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
                Grid.SetColumn(nameText, 1);

                // Without a battery, the local entry's names map to "AC" and other devices to the
                // unknown label.
                var stat = new TextBlock
                {
                    Text = item.HasBatt ? $"{item.Batt}%{(item.Charging ? "⚡" : "")}" : (item.Name == "电脑本机" || item.Name == "交流供电" ? "AC" : "未知"),
                    FontSize = 9,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = isLowBatt ? CreateFrozen(255, 248, 113, 113) : (isMidBatt ? BatteryAmberBrush : (item.Charging ? BatteryGreenBrush : (Brush)FindResource("Text.Primary"))),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(2.5, 0, 0, 0)
                };
                Grid.SetColumn(stat, 2);

                grid.Children.Add(icon);
                grid.Children.Add(nameText);
                grid.Children.Add(stat);

                rowBorder.Child = grid;
                IslandSysDevicesHost.Children.Add(rowBorder);
            }
        }

        /// <summary>把采样序列画进 Points 画布（0..width 横向铺满，纵向按自身最大值归一）</summary>
        private static void RenderSparkline(Polyline line, IReadOnlyList<double> samples, double width, double height, double maxFloor)
        {
            // Null or empty input draws a flat baseline 2 pixels above the bottom.
            var pts = new PointCollection();
            if (samples is null || samples.Count == 0)
            {
                pts.Add(new Point(0, height - 2));
                pts.Add(new Point(width, height - 2));
                line.Points = pts;
                return;
            }
            // The scale starts at maxFloor and grows to the largest finite sample; non-finite
            // samples do not raise it.
            var top = maxFloor;
            for (var i = 0; i < samples.Count; i++)
            {
                if (double.IsFinite(samples[i]))
                {
                    top = Math.Max(top, samples[i]);
                }
            }
            var n = samples.Count;
            for (var i = 0; i < n; i++)
            {
                // Points are spread evenly across the width: width 88 with 5 samples gives x = 0,
                // 22, 44, 66, 88. A single sample sits at the right edge.
                var x = n == 1 ? width : width * i / (n - 1.0);
                var ratio = top > 0 ? Math.Clamp(samples[i] / top, 0, 1) : 0;
                // Ratio 0 maps to height−2 and ratio 1 to 2; with height 12 and ratio 0.5, y =
                // 12−2−4 = 6. The final clamp keeps y within 1..height−1.
                var y = height - 2 - (ratio * (height - 4));
                pts.Add(new Point(x, Math.Clamp(y, 1, height - 1)));
            }
            line.Points = pts;
        }

        /// <summary>胶囊出现动画：淡入并位移入位；reduced motion 时直接落位</summary>
        private void RevealSurface(double targetY, bool animate)
        {
            // Passing a null animation removes any running or held animation; otherwise its value
            // would override the local values set next.
            if (!animate || ClearGlassService.ReducedMotion)
            {
                Bar.BeginAnimation(OpacityProperty, null);
                Bar.Opacity = 1;
                _pillShift.BeginAnimation(TranslateTransform.YProperty, null);
                _pillShift.Y = targetY;
                return;
            }
            // Opacity is animated only when it is more than 0.02 away from fully opaque.
            if (Math.Abs(Bar.Opacity - 1.0) > 0.02)
            {
                Bar.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(160)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }
            // Shifts of 0.5 pixel or less snap into place instead of starting a 190 ms animation.
            if (Math.Abs(_pillShift.Y - targetY) > 0.5)
            {
                _pillShift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(targetY, TimeSpan.FromMilliseconds(190)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }
            else
            {
                _pillShift.BeginAnimation(TranslateTransform.YProperty, null);
                _pillShift.Y = targetY;
            }
        }

        private static string FormatWeatherGlyph(WeatherData w)
        {
            // Day and night differ only for clear and partly cloudy; any other kind gets the
            // thermometer glyph.
            return w.Kind switch
            {
                WeatherKind.Clear => w.IsDay ? "☀" : "🌙",
                WeatherKind.PartlyCloudy => w.IsDay ? "⛅" : "☁",
                WeatherKind.Overcast or WeatherKind.Fog => "☁",
                WeatherKind.Drizzle or WeatherKind.Rain => "🌧",
                WeatherKind.Snow => "❄",
                WeatherKind.Thunder => "⛈",
                _ => "🌡"
            };
        }

        private ScheduledShutdownService? PowerService
        {
            // An override service, when set, takes precedence over the app's service; the result
            // is null when neither exists.
            get => _powerOverride ?? App.CurrentApp?.ScheduledShutdown;
        }
    }
}
