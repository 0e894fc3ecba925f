/*
 * Keeps one desktop widget window per widget type and keeps those windows in step with the widget
 * list stored in the app settings. ApplyFromSettings, its timer-driven variant and Add all open
 * windows through OpenWindow, which builds the content with Create and registers the window. A
 * window with no stored position gets a free spot from PlaceNewWindow, and that spot is written
 * back to its settings entry before saving. The lyrics type never gets a window here; it is routed
 * to the app's lyrics overlay and its own settings. Migrate upgrades the stored widget list
 * according to WidgetsVersion and writes JSON backups before the steps that rewrite it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using SydaFen.Models;
using SydaFen.Services.Lyrics;
using SydaFen.Services.Win32;
using SydaFen.Services.Tasks;
using SydaFen.Views.Widgets;

namespace SydaFen.Services
{
    public sealed class WidgetManager : IDisposable
    {
        /// <summary>
        /// Open windows keyed by widget type, ignoring case, so "Clock" and "clock" share one slot;
        /// OpenWindow adds entries, while CloseWindow and each window's Closed handler remove them.
        /// </summary>
        private readonly Dictionary<string, WidgetWindow> _windows = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each entry pairs a type key with a display title and a description; Add reads its
        /// DefaultPreset as the SizePreset of a newly created instance.
        /// </summary>
        public static readonly WidgetCatalogEntry[] Catalog =
        {
            new("lyrics", "音乐与歌词", "桌面播放控制 · 同步歌词 · 右键设置", 1),
            new("weather", "天气", "动态氛围 · 24h 曲线 · 5日预报", 1),
            new("clock", "时钟", "现代数字翻牌 · 农历显示", 1),
            new("battery", "电池", "四环多设备电量 · 供电状态", 0),

            new("shixu", "时序日程", "月历规划 · 每日待办 · 番茄专注", 1),
            new("water", "饮水打卡", "喝水打卡 · 进度百分比 · 快速加水", 0),
            new("quote", "每日一句", "双语名句金句 · 朗读与复制", 1),
            new("countdown", "倒数日", "新年/纪念日/考研 · 天数倒计", 1),
            new("note", "桌面便签", "彩色便签 · 待办备忘小技巧", 1),
            new("pomodoro", "番茄时钟", "25/5/15 循环 · 极简计时 · 迷你悬浮窗", 0),
            new("sysmon", "系统监视", "CPU / 内存曲线 + 电池（保留原版）", 2),
        };

        /// <summary>
        /// Raised after widgets are opened, closed, added or removed, or the lyrics overlay is
        /// switched; ResetPositions and edit-mode changes do not raise it.
        /// </summary>
        public event Action Changed;
        public event Action<bool> EditModeChanged;

        public bool IsEditMode { get; private set; }

        public void SetEditMode(bool enable)
        {
            // Returning early when nothing changes means listeners only hear real transitions.
            if (IsEditMode == enable) return;
            IsEditMode = enable;
            EditModeChanged?.Invoke(enable);
        }

        public void ToggleEditMode() => SetEditMode(!IsEditMode);

        /// <summary>
        /// Lyrics is judged by its own settings flag rather than the widget list; any other type
        /// counts as enabled when some settings entry has that type, ignoring case.
        /// </summary>
        public bool IsEnabled(string type)
        {
            if (type == "lyrics") return DesktopLyricsSettings.Current.Enabled;
            return App.CurrentApp.Settings.Widgets.Any(w => w.Type.Equals(type, System.StringComparison.OrdinalIgnoreCase));
        }

        public void ApplyFromSettings()
        {
            var deduped = App.CurrentApp.Settings.Widgets
                .Where(w => Catalog.Any(c => c.Type == w.Type && c.Type != "lyrics") ||
                            w.Type is "todo" or "calendar")
                .GroupBy(w => w.Type, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            // The keys are copied first because CloseWindow removes from the dictionary while the
            // loop runs.
            foreach (var type in _windows.Keys.ToList())
            {
                if (deduped.All(w => w.Type != type))
                    CloseWindow(type);
            }

            foreach (var inst in deduped)
            {
                if (!_windows.ContainsKey(inst.Type))
                {
                    var window = OpenWindow(inst);
                    // Only entries without both coordinates are placed, and the chosen spot is
                    // stored so the next start reuses it.
                    if (!inst.Left.HasValue || !inst.Top.HasValue)
                    {
                        PlaceNewWindow(window);
                        inst.Left = window.Left;
                        inst.Top = window.Top;
                    }
                }
            }

            // Settings are saved even when nothing opened, because a placement above may have
            // written new coordinates.
            App.CurrentApp.SaveSettings();
            Changed?.Invoke();
        }

        /// <summary>
        /// Uses the same filtering as ApplyFromSettings, but opens one pending window per timer
        /// tick instead of all at once; onCompleted runs after the last pending window, or
        /// immediately when none are pending.
        /// </summary>
        public void ApplyFromSettingsStaggered(Action onCompleted = null)
        {
            var deduped = App.CurrentApp.Settings.Widgets
                .Where(w => Catalog.Any(c => c.Type == w.Type && c.Type != "lyrics") ||
                            w.Type is "todo" or "calendar")
                .GroupBy(w => w.Type, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            foreach (var type in _windows.Keys.ToList())
            {
                if (deduped.All(w => w.Type != type))
                    CloseWindow(type);
            }

            // Built after the closes, so types that already have a window are skipped.
            var pending = deduped.Where(inst => !_windows.ContainsKey(inst.Type)).ToList();
            if (pending.Count == 0)
            {
                // No save on this path, since no window was placed.
                Changed?.Invoke();
                onCompleted?.Invoke();
                return;
            }

            int index = 0;
            // Background priority makes each tick wait behind higher-priority dispatcher work;
            // with four pending widgets the opening takes at least four ticks, about 140 ms.
            var timer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(35)
            };
            timer.Tick += (_, _) =>
            {
                // Stops and finishes if a tick arrives after every pending entry has been handled.
                if (index >= pending.Count)
                {
                    timer.Stop();
                    App.CurrentApp.SaveSettings();
                    Changed?.Invoke();
                    onCompleted?.Invoke();
                    return;
                }

                var inst = pending[index++];
                try
                {
                    // Checked again because the type may have gained a window through another path
                    // between ticks.
                    if (!_windows.ContainsKey(inst.Type))
                    {
                        var window = OpenWindow(inst);
                        if (!inst.Left.HasValue || !inst.Top.HasValue)
                        {
                            PlaceNewWindow(window);
                            inst.Left = window.Left;
                            inst.Top = window.Top;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // One widget failing is logged and skipped, so the remaining ones still open.
                    App.Log($"小组件 {inst.Type} 装配失败: {ex.Message}");
                }

                // Finishing right after the last window avoids waiting an extra tick before saving
                // and notifying.
                if (index >= pending.Count)
                {
                    timer.Stop();
                    App.CurrentApp.SaveSettings();
                    Changed?.Invoke();
                    onCompleted?.Invoke();
                }
            };
            timer.Start();
        }

        public void Toggle(string type)
        {
            // IsEnabled decides the direction, so lyrics follows its overlay flag and every other
            // type follows its presence in the widget list.
            if (IsEnabled(type))
                Remove(type);
            else
                Add(type);
        }

        public void Add(string type)
        {
            // Lyrics only switches the overlay and never adds a widget entry.
            if (type == "lyrics")
            {
                App.CurrentApp.SetLyricsOverlay(true);
                Changed?.Invoke();
                return;
            }
            if (IsEnabled(type))
                return;

            // Types missing from the catalog are ignored, so nothing is stored for them.
            var cat = Catalog.FirstOrDefault(c => c.Type == type);
            if (cat == null)
                return;

            var inst = new WidgetInstance { Type = type, SizePreset = cat.DefaultPreset };
            // The instance is added to the settings before the window opens, and it is always
            // placed because a new instance has no coordinates.
            App.CurrentApp.Settings.Widgets.Add(inst);

            var window = OpenWindow(inst);
            PlaceNewWindow(window);
            inst.Left = window.Left;
            inst.Top = window.Top;

            App.CurrentApp.SaveSettings();
            Changed?.Invoke();
        }

        /// <summary>
        /// Scans the work area in 16-pixel steps, left to right and then downward, for the first
        /// rectangle that overlaps no other window; each window is inflated by 8 pixels on every
        /// side, which leaves a gap. The right edge reserves the file zone width plus 24 when that
        /// zone is shown and expanded, otherwise 12, and 64 pixels are kept clear at the bottom.
        /// For example, with a 1920-wide work area and a 300-wide open file zone, maxRight is 1596,
        /// so a 200-wide window tries x = 12, 28, and so on while x + 200 ≤ 1596. Math.Max keeps at
        /// least one column available at the left edge even when the reservation is very wide.
        /// </summary>
        private void PlaceNewWindow(WidgetWindow window)
        {
            var work = SystemParameters.WorkArea;
            double reservedRight = App.CurrentApp.Settings.ShowFileZone &&
                                   !App.CurrentApp.Settings.FileZoneCollapsed
                ? App.CurrentApp.Settings.FileZoneWidth + 24
                : 12;
            double maxRight = Math.Max(work.Left + window.Width + 12, work.Right - reservedRight);
            var occupied = _windows.Values
                .Where(w => !ReferenceEquals(w, window))
                .Select(w => new Rect(w.Left - 8, w.Top - 8,
                    w.Width + 16, w.Height + 16))
                .ToList();

            const double step = 16;
            for (double y = work.Top + 12; y + window.Height <= work.Bottom - 64; y += step)
            for (double x = work.Left + 12; x + window.Width <= maxRight; x += step)
            {
                var rect = new Rect(x, y, window.Width, window.Height);
                if (occupied.All(other => !other.IntersectsWith(rect)))
                {
                    window.Left = x;
                    window.Top = y;
                    return;
                }
            }

            // When no free spot exists, the window stacks at the top-left corner and a message is
            // logged.
            window.Left = work.Left + 12;
            window.Top = work.Top + 12;
            App.Log("桌面空间不足：请缩小或移除部分小组件后重新排列");
        }

        public void ResetPositions()
        {
            // Clearing the map first means each window avoids only the windows already re-placed,
            // so the layout packs again from the top-left in dictionary order.
            var windows = _windows.ToList();
            _windows.Clear();
            foreach (var (type, window) in windows)
            {
                PlaceNewWindow(window);
                _windows[type] = window;
                var inst = App.CurrentApp.Settings.Widgets.FirstOrDefault(w => w.Type == type);
                if (inst != null)
                {
                    inst.Left = window.Left;
                    inst.Top = window.Top;
                }
                WindowChromeService.BringToDesktopTop(window);
            }
            App.CurrentApp.SaveSettings();
        }

        public void Remove(string type)
        {
            if (type == "lyrics")
            {
                App.CurrentApp.SetLyricsOverlay(false);
                Changed?.Invoke();
                return;
            }
            CloseWindow(type);
            // Removes every entry of the type, ignoring case, so duplicates are dropped too.
            App.CurrentApp.Settings.Widgets.RemoveAll(w => w.Type.Equals(type, System.StringComparison.OrdinalIgnoreCase));
            App.CurrentApp.SaveSettings();
            Changed?.Invoke();
        }

        private WidgetWindow OpenWindow(WidgetInstance inst)
        {
            // Returns the existing window, so there is at most one window per type.
            if (_windows.TryGetValue(inst.Type, out var existing))
                return existing;

            var (title, element) = Create(inst);
            var window = new WidgetWindow(inst, title, element);
            // The window is registered before Show, and its Closed handler unregisters it when it
            // is closed by any route.
            _windows[inst.Type] = window;
            window.Closed += (_, _) =>
            {
                _windows.Remove(inst.Type);
            };
            try
            {
                // If Show throws, the window is unregistered, its content is disposed when
                // disposable, and the exception is rethrown to the caller.
                window.Show();
            }
            catch
            {
                _windows.Remove(inst.Type);
                if (element is IDisposable disposableElement)
                    disposableElement.Dispose();
                throw;
            }
            return window;
        }

        private void CloseWindow(string type)
        {
            // The entry is removed before Close, so the removal in the Closed handler finds
            // nothing left to do.
            if (_windows.Remove(type, out var window))
                window.Close();
        }

        /// <summary>
        /// Lock clean screen: widget windows stay cached in memory but are hidden.
        /// </summary>
        public void HideAllForLock()
        {
            // Per-window errors are swallowed so that one failing window does not stop the rest;
            // the same applies when showing again after unlock.
            foreach (var window in _windows.Values.ToList())
            {
                try { window.Hide(); }
                catch { }
            }
        }

        public void ShowAllAfterUnlock()
        {
            foreach (var window in _windows.Values.ToList())
            {
                try { window.Show(); }
                catch { }
            }
        }

        public static (string Title, FrameworkElement Element) Create(WidgetInstance inst)
        {
            if (inst.Type == "weather") return ("天气", new AmbientWeatherWidget(inst, false));
            if (inst.Type == "shixu") return ("时序日程", new ScheduleWidget(inst, false, null, null));

            if (inst.Type == "sysmon") return ("系统监视", new SystemMonitorWidget(inst));
            if (inst.Type is "todo" or "calendar")
                return ("旧版日程 · 数据待迁移", new SonomaWidget(inst, false));
            if (inst.Type == "pomodoro") return ("番茄时钟", new PomodoroWidget(inst));
            var cat = Catalog.FirstOrDefault(c => c.Type == inst.Type);
            if (cat != null)
                return (cat.Title, new SonomaWidget(inst, false));
            return ("小组件", new TextBlock { Text = "此组件已撤下" });
        }

        /// <summary>
        /// Returns true when at least one entry was removed, ignoring case, so the caller knows a
        /// save is needed.
        /// </summary>
        static internal bool RetireHealth(AppSettings settings) =>
            settings.Widgets.RemoveAll(
                w => string.Equals(w.Type, "health", StringComparison.OrdinalIgnoreCase)) > 0;

        static internal bool RetireWeather(AppSettings settings) =>
            settings.Widgets.RemoveAll(
                w => string.Equals(w.Type, "weather", StringComparison.OrdinalIgnoreCase)) > 0;

        /// <summary>
        /// Runs staged upgrades keyed on WidgetsVersion. Below 1 the old clock flag becomes a
        /// widget entry; below 3 the list is backed up first; below 4 it is filtered, deduplicated
        /// and clamped; version 5 backs up the list and purges demo content; finally the schedule
        /// migration runs and the version becomes 6.
        /// </summary>
        public static void Migrate()
        {
            var settings = App.CurrentApp.Settings;

            // A schedule migration failure is logged and swallowed, so the version bump still
            // happens; settings are saved only when Run reports a change.
            void MigrateSchedule()
            {
                try
                {
                    if (ScheduleMigration.Run(App.CurrentApp.TaskStore, settings))
                        App.CurrentApp.SaveSettings();
                }
                catch (Exception ex)
                {
                    App.Log($"时序日程迁移未完成，保留旧组件和数据: {ex.Message}");
                }
            }

            var changedHealth = RetireHealth(settings);
            if (settings.WidgetsVersion >= 5)
            {
                MigrateSchedule();
                // Also saves when health entries were removed; version 5 becomes 6, while a higher
                // version keeps its value but is still saved.
                if (changedHealth || settings.WidgetsVersion < 6)
                {
                    settings.WidgetsVersion = Math.Max(6, settings.WidgetsVersion);
                    App.CurrentApp.SaveSettings();
                }
                return;
            }

            // Backups go to a folder under the roaming application data directory.
            var migrationDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MomiDesk");
            if (settings.WidgetsVersion < 3)
            {
                try
                {
                    Directory.CreateDirectory(migrationDir);
                    var backupPath = Path.Combine(migrationDir, $"widgets-before-sonoma-{Guid.NewGuid():N}.json");
                    // CreateNew with a GUID file name never overwrites an earlier backup, and
                    // flushToDisk forces the bytes to disk before the list is changed.
                    using var backup = new FileStream(backupPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    JsonSerializer.Serialize(backup, settings.Widgets, new JsonSerializerOptions { WriteIndented = true });
                    backup.Flush(flushToDisk: true);
                    App.Log($"旧小组件配置已备份: {backupPath}");
                }
                catch (Exception ex)
                {
                    App.Log($"小组件迁移取消，备份失败: {ex.Message}");
                    // Returning here leaves the version unchanged, so the whole migration runs
                    // again on the next start.
                    return;
                }
            }

            if (settings.WidgetsVersion < 1 && settings.ShowClockWidget)
                settings.Widgets.Add(new WidgetInstance
                {
                    Type = "clock",
                    Left = settings.ClockWidgetLeft,
                    Top = settings.ClockWidgetTop
                });
            if (settings.WidgetsVersion < 4)
            {
                // This filter keeps lyrics entries, unlike ApplyFromSettings, because it matches
                // the whole catalog.
                settings.Widgets = settings.Widgets
                    .Where(w => Catalog.Any(c => c.Type == w.Type) ||
                                w.Type is "todo" or "calendar")
                    .GroupBy(w => w.Type, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();
                foreach (var inst in settings.Widgets)
                {
                    // Out-of-range presets are pulled into 0–2; for example, 5 becomes 2 and −1
                    // becomes 0.
                    inst.SizePreset = Math.Clamp(inst.SizePreset, 0, 2);
                }
                settings.WidgetsVersion = 4;
                App.CurrentApp.SaveSettings();
            }

            // v5: 先备份小组件配置，再清除其中的演示内容
            try
            {
                Directory.CreateDirectory(migrationDir);
                var backupPath = Path.Combine(migrationDir, $"widgets-before-demo-purge-{Guid.NewGuid():N}.json");
                using (var backup = new FileStream(backupPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(backup, settings.Widgets, new JsonSerializerOptions { WriteIndented = true });
                    backup.Flush(flushToDisk: true);
                }
                App.Log($"演示内容清除前已备份小组件配置: {backupPath}");
                var cleared = 0;
                foreach (var inst in settings.Widgets)
                {
                    // Blank payloads, unreadable payloads and payloads with nothing purged are
                    // left untouched; only changed payloads are reserialized and counted.
                    if (string.IsNullOrWhiteSpace(inst.Payload)) continue;
                    if (!WidgetDocument.TryRead(inst.Payload, out var doc)) continue;
                    if (!WidgetDocument.PurgeDemoContent(doc)) continue;
                    inst.Payload = JsonSerializer.Serialize(doc);
                    cleared++;
                }
                App.Log($"小组件演示内容迁移完成（v4 → v5），清理 {cleared} 个组件");
            }
            catch (Exception ex)
            {
                App.Log($"演示内容迁移失败，原配置已保留: {ex.Message}");
                // At this point the version is 4, so the next start takes this path again instead
                // of the early return for version 5 and above.
                return;
            }
            MigrateSchedule();
            settings.WidgetsVersion = 6;
            App.CurrentApp.SaveSettings();
        }

        public void Dispose()
        {
            // The values are copied first because each Close fires the Closed handler, which
            // removes from the dictionary.
            foreach (var window in _windows.Values.ToList())
                window.Close();
            _windows.Clear();
        }
    }
}
