/*
 * Pure static rules for a small top-of-screen window that switches between feature pages. It
 * converts between pages and their persisted string keys, resolves and cycles the user's enabled
 * pages, and picks the visible state from mode, fullscreen, popup and toast flags. It sizes the
 * compact pill and the expanded panel, turns raw mouse-wheel deltas into single page steps, and
 * slices and centres the music playlist strip. It also formats battery, timer, network, memory and
 * storage text. No state is kept here: the wheel logic keeps its running totals in variables the
 * caller owns and passes by reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace SydaFen.Views
{
    internal static class DynamicIslandPolicy
    {
        /// <summary>
        /// The array order is the default page order that ResolveEnabledPages returns when no
        /// configuration exists. PageCount is a separate constant, so adding an entry here does not
        /// change what NormalizePage or CyclePage accept.
        /// </summary>
        public static readonly IReadOnlyList<IslandModuleDescriptor> ModuleCatalog = new[]
        {
            new IslandModuleDescriptor(DynamicIslandPage.Music, "music", "音乐与歌词", "\uE8D6", "媒体播放控制、专辑封面与桌面同步歌词"),
            new IslandModuleDescriptor(DynamicIslandPage.Pomodoro, "pomodoro", "番茄专注", "\uE916", "沉浸专注计时、休息轮次切换与统计"),
            new IslandModuleDescriptor(DynamicIslandPage.Todo, "todo", "待办清单", "\uE762", "查看并勾选今日待办，随时快速添加事项"),
            new IslandModuleDescriptor(DynamicIslandPage.Health, "health", "健康提醒", "\uE95E", "饮水打卡记录、久坐起身提醒与每日目标"),
            new IslandModuleDescriptor(DynamicIslandPage.Shelf, "shelf", "文件置物架", "\uE8F1", "拖拽文件到momi小岛跨应用暂存、打开或拖出"),
            new IslandModuleDescriptor(DynamicIslandPage.Clipboard, "clipboard", "剪切板", "\uE8C8", "快速检索近期复制的文本、图片与文件记录"),
            new IslandModuleDescriptor(DynamicIslandPage.SystemMonitor, "sysmon", "系统监控", "\uE9D9", "CPU / 内存状态、实时网速与连接设备电量")
        };

        /// <summary>
        /// These are the canonical mode strings. NormalizeMode folds aliases and unknown input onto
        /// one of them.
        /// </summary>
        internal const string ModeIsland = "island";
        internal const string ModeAutoHide = "autohide";
        internal const string ModeOff = "off";
        internal const int PageCount = 7;

        internal const double CompactPillHeight = 24;
        /// <summary>
        /// Half the height gives fully rounded ends (12 for a 24-high pill).
        /// </summary>
        internal const double CompactPillCornerRadius = CompactPillHeight / 2;
        internal const double CompactPillTopMargin = 2;
        internal const double CompactPillBottomMargin = 2;
        /// <summary>
        /// 24 + 2 + 2 = 28, the window height that holds the compact pill with its margins.
        /// </summary>
        internal const double CompactWindowHeight = CompactPillHeight + CompactPillTopMargin + CompactPillBottomMargin;
        internal const double ToastPillHeight = 30;
        internal const double ToastPillCornerRadius = ToastPillHeight / 2;
        /// <summary>
        /// 30 + 2 + 2 = 34. The toast reuses the compact margins around its taller pill.
        /// </summary>
        internal const double ToastWindowHeight = ToastPillHeight + CompactPillTopMargin + CompactPillBottomMargin;
        internal const double ExpandedCornerRadius = 22;

        /// <summary>
        /// This is the inverse of TryParseKey for every named page. Any other enum value maps to
        /// "music", so the result is always a key TryParseKey accepts.
        /// </summary>
        internal static string KeyOf(DynamicIslandPage page) => page switch
        {
            DynamicIslandPage.Music => "music",
            DynamicIslandPage.Pomodoro => "pomodoro",
            DynamicIslandPage.Todo => "todo",
            DynamicIslandPage.Health => "health",
            DynamicIslandPage.Shelf => "shelf",
            DynamicIslandPage.Clipboard => "clipboard",
            DynamicIslandPage.SystemMonitor => "sysmon",
            _ => "music"
        };

        internal static bool TryParseKey(string key, out DynamicIslandPage page)
        {
            switch ((key ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "music": page = DynamicIslandPage.Music; return true;
                case "pomodoro": page = DynamicIslandPage.Pomodoro; return true;
                case "todo": page = DynamicIslandPage.Todo; return true;
                case "health": page = DynamicIslandPage.Health; return true;
                case "shelf": page = DynamicIslandPage.Shelf; return true;
                case "clipboard": page = DynamicIslandPage.Clipboard; return true;
                // Both "sysmon" and the longer "systemmonitor" are accepted. KeyOf only ever
                // writes "sysmon".
                case "sysmon":
                case "systemmonitor": page = DynamicIslandPage.SystemMonitor; return true;
                // On failure the out value is still set to Music, so callers must check the return
                // value rather than the page.
                default: page = DynamicIslandPage.Music; return false;
            }
        }

        internal static IReadOnlyList<DynamicIslandPage> ResolveEnabledPages(IEnumerable<string>? configuredKeys)
        {
            if (configuredKeys == null)
            {
                var all = new DynamicIslandPage[ModuleCatalog.Count];
                for (int i = 0; i < ModuleCatalog.Count; i++) all[i] = ModuleCatalog[i].Page;
                return all;
            }

            var seen = new HashSet<DynamicIslandPage>();
            var resolved = new List<DynamicIslandPage>();
            foreach (var key in configuredKeys)
            {
                if (TryParseKey(key, out var page) && seen.Add(page))
                    resolved.Add(page);
            }

            // An empty or all-invalid list falls back to Music alone, so the result is never
            // empty. This matters to CycleEnabledPage and CoerceActivePage callers.
            if (resolved.Count == 0)
                resolved.Add(DynamicIslandPage.Music);

            return resolved;
        }

        /// <summary>
        /// This mirrors ResolveEnabledPages for saving: duplicates are removed keeping first order,
        /// and an empty input still persists ["music"]. Reading the saved list back therefore
        /// yields the same pages.
        /// </summary>
        internal static List<string> ToPersistedKeys(IEnumerable<DynamicIslandPage> pages)
        {
            var result = new List<string>();
            var seen = new HashSet<DynamicIslandPage>();
            foreach (var page in pages)
            {
                if (seen.Add(page)) result.Add(KeyOf(page));
            }
            if (result.Count == 0) result.Add(KeyOf(DynamicIslandPage.Music));
            return result;
        }

        /// <summary>
        /// This keeps the current page if it is still enabled, otherwise it jumps to the first
        /// enabled page. An empty list yields Music.
        /// </summary>
        internal static DynamicIslandPage CoerceActivePage(
            DynamicIslandPage current,
            IReadOnlyList<DynamicIslandPage> enabledPages)
        {
            if (enabledPages.Count == 0) return DynamicIslandPage.Music;
            for (int i = 0; i < enabledPages.Count; i++)
            {
                if (enabledPages[i] == current) return current;
            }
            return enabledPages[0];
        }

        /// <summary>
        /// This moves one slot through the enabled list whatever the size of delta, wrapping at
        /// both ends. Delta 0 returns the current page. If the current page is not enabled, the
        /// first enabled page is returned instead of stepping.
        /// </summary>
        internal static DynamicIslandPage CycleEnabledPage(
            DynamicIslandPage current,
            int delta,
            IReadOnlyList<DynamicIslandPage> enabledPages)
        {
            if (enabledPages.Count == 0) return DynamicIslandPage.Music;
            int index = -1;
            for (int i = 0; i < enabledPages.Count; i++)
            {
                if (enabledPages[i] == current)
                {
                    index = i;
                    break;
                }
            }

            if (index < 0) return enabledPages[0];

            int step = delta == 0 ? 0 : (delta > 0 ? 1 : -1);
            int next = (index + step) % enabledPages.Count;
            // C# % keeps the sign of the dividend, so a negative remainder is shifted back into
            // range.
            if (next < 0) next += enabledPages.Count;
            return enabledPages[next];
        }

        /// <summary>
        /// This returns one alert target for each battery below the threshold, with the host first
        /// when it qualifies. With the default threshold of 10, a battery at 9% is included and one
        /// at 10% is not.
        /// </summary>
        internal static List<BatteryAlertTarget> FindLowBatteryDevices(
            int hostPercent,
            bool hostHasBattery,
            bool hostCharging,
            bool hostOnAc,
            IEnumerable<SydaFen.Services.BluetoothDeviceInfo> bluetoothDevices,
            int threshold = 10)
        {
            var results = new List<BatteryAlertTarget>();

            // The host counts only when it has a battery, is off AC power, is not charging, and
            // reports a known percent (not negative) under both 100 and the threshold.
            if (hostHasBattery &&
                !hostOnAc &&
                !hostCharging &&
                hostPercent >= 0 &&
                hostPercent < 100 &&
                hostPercent < threshold)
            {
                results.Add(new BatteryAlertTarget("host:pc", "电脑本机", hostPercent, IsCharging: false));
            }

            if (bluetoothDevices != null)
            {
                foreach (var device in bluetoothDevices)
                {
                    // Null devices and a negative percent (unknown level) are skipped. Bluetooth
                    // charging state is not consulted here.
                    if (device == null || device.BatteryPercent < 0 || device.BatteryPercent >= threshold)
                        continue;

                    // The device id is preferred as the alert key. Without one, a key is built
                    // from the name under a "bt:" prefix.
                    string deviceId = !string.IsNullOrWhiteSpace(device.DeviceId)
                        ? device.DeviceId
                        : "bt:" + device.Name;
                    string deviceName = string.IsNullOrWhiteSpace(device.Name) ? "蓝牙设备" : device.Name.Trim();
                    results.Add(new BatteryAlertTarget(deviceId, deviceName, device.BatteryPercent, IsCharging: false));
                }
            }

            return results;
        }

        /// <summary>
        /// Whitespace runs collapse to single spaces and the ends are trimmed. Splitting with a
        /// null separator splits on any whitespace character. Example: "  WH-1000XM4   Pro "
        /// becomes "WH-1000XM4 Pro"; null or blank gives an empty string.
        /// </summary>
        internal static string NormalizeDeviceAliasKey(string? deviceName)
        {
            if (string.IsNullOrWhiteSpace(deviceName)) return string.Empty;
            return string.Join(' ', deviceName.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// A user alias wins over everything. First an exact key lookup is tried, using the
        /// dictionary's own comparer, then a scan that compares whitespace-collapsed keys ignoring
        /// case. Blank alias values are ignored in both passes. Without an alias, icon glyphs and
        /// lower-cased name keywords decide the label, with a final fallback.
        /// </summary>
        internal static string ResolveDeviceTypeLabel(
            string? deviceName,
            string? iconGlyph = null,
            IReadOnlyDictionary<string, string>? customAliases = null)
        {
            string normalized = (deviceName ?? string.Empty).Trim();
            if (customAliases != null && normalized.Length > 0)
            {
                if (customAliases.TryGetValue(normalized, out var exact) && !string.IsNullOrWhiteSpace(exact))
                    return exact.Trim();

                string normalizedKey = NormalizeDeviceAliasKey(normalized);
                foreach (var kv in customAliases)
                {
                    if (!string.IsNullOrWhiteSpace(kv.Value) &&
                        string.Equals(NormalizeDeviceAliasKey(kv.Key), normalizedKey, StringComparison.OrdinalIgnoreCase))
                    {
                        return kv.Value.Trim();
                    }
                }
            }

            string glyph = (iconGlyph ?? string.Empty).Trim();
            // Keyword lists overlap, so order matters. "magic trackpad" hits the mouse list before
            // the tablet's "pad". "gamepad" reaches the controller check before the tablet check.
            // "ipad" matches no earlier list and lands on the tablet label.
            string lower = normalized.ToLowerInvariant();
            // The headphone test runs first and uses broad fragments such as "ear" and "pod". Any
            // name containing them, for example "airpods", is labelled as headphones before the
            // other lists are tried.
            if (glyph == "🎧" || ContainsAny(lower, "head", "airpod", "ear", "buds", "pod", "wh-", "wf-", "freebuds", "enco", "sennheiser", "bose", "beats", "jabra", "soundcore", "marshall", "耳机", "耳麦"))
                return "耳机";
            bool looksLikeMouse;
            // The glyph is compared with and without the emoji variation selector, since either
            // form may arrive.
            if (glyph == "🖱️" || glyph == "🖱")
            {
                looksLikeMouse = true;
            }
            else
            {
                looksLikeMouse = false;
            }
            if (looksLikeMouse || ContainsAny(lower, "mouse", "trackpad", "mx master", "mx anywhere", "viper", "deathadder", "g pro", "bt5.2", "鼠标", "触控板"))
                return "鼠标";
            bool looksLikeKeyboard;
            if (glyph == "⌨️" || glyph == "⌨")
            {
                looksLikeKeyboard = true;
            }
            else
            {
                looksLikeKeyboard = false;
            }
            if (looksLikeKeyboard || ContainsAny(lower, "keyboard", "keychron", "hhkb", "nuphy", "kbd", "键盘"))
                return "键盘";
            if (glyph == "📱" || ContainsAny(lower, "phone", "iphone", "pixel", "galaxy", "手机"))
                return "手机";
            if (ContainsAny(lower, "xbox", "dualsense", "dualshock", "controller", "gamepad", "joy-con", "手柄"))
                return "手柄";
            if (ContainsAny(lower, "speaker", "soundbar", "homepod", "音箱", "音响"))
                return "音箱";
            if (ContainsAny(lower, "watch", "band", "手表", "手环"))
                return "手表";
            if (ContainsAny(lower, "pen", "pencil", "stylus", "手写笔", "触控笔"))
                return "手写笔";
            if (ContainsAny(lower, "ipad", "tablet", "pad", "平板"))
                return "平板";
            return "外设";
        }

        /// <summary>
        /// The match is ordinal and case-sensitive, so callers lower-case the text first, as
        /// ResolveDeviceTypeLabel does. Empty text never matches.
        /// </summary>
        private static bool ContainsAny(string text, params string[] keywords)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (var kw in keywords)
            {
                if (text.Contains(kw, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// "hover" and "classic" mean auto-hide, and "disabled" and "hidden" mean off. Null, empty
        /// or any unknown value falls back to the island mode.
        /// </summary>
        internal static string NormalizeMode(string? mode)
        {
            return (mode ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                ModeAutoHide or "hover" or "classic" => ModeAutoHide,
                ModeOff or "disabled" or "hidden" => ModeOff,
                _ => ModeIsland
            };
        }

        /// <summary>
        /// Out-of-range integers clamp to the ends instead of failing. Example: 9 gives the value 6
        /// and -2 gives 0.
        /// </summary>
        internal static DynamicIslandPage NormalizePage(int page)
            => (DynamicIslandPage)Math.Clamp(page, 0, PageCount - 1);

        /// <summary>
        /// Unlike CycleEnabledPage, this walks all PageCount values and applies the full delta.
        /// Example: value 5 with delta 3 gives 8 % 7 = 1. Value 0 with delta -9 gives -2, which
        /// becomes 5.
        /// </summary>
        internal static DynamicIslandPage CyclePage(DynamicIslandPage current, int delta)
        {
            int next = ((int)current + delta) % PageCount;
            if (next < 0) next += PageCount;
            return (DynamicIslandPage)next;
        }

        internal static string PageTitle(DynamicIslandPage page) => page switch
        {
            DynamicIslandPage.Music => "音乐",
            DynamicIslandPage.Pomodoro => "番茄专注",
            DynamicIslandPage.Todo => "待办清单",
            DynamicIslandPage.Health => "健康提醒",
            DynamicIslandPage.Shelf => "文件置物架",
            DynamicIslandPage.Clipboard => "剪切板",
            DynamicIslandPage.SystemMonitor => "系统监控",
            _ => "momi小岛"
        };

        /// <summary>
        /// The checks run in priority order, and the first match wins. Off mode always hides.
        /// Fullscreen hides unless a popup is open. An open popup or an expand request shows the
        /// panel. A pending toast shows the toast pill. When idle, island mode shows the pill and
        /// auto-hide mode hides, so auto-hide is visible only for popups, expansion and toasts.
        /// </summary>
        internal static DynamicIslandState SelectState(
            string? rawMode,
            bool isFullscreen,
            bool isExpanded,
            bool hasOpenPopup,
            bool hasToast)
        {
            string mode = NormalizeMode(rawMode);
            if (mode == ModeOff)
                return DynamicIslandState.FullscreenHidden;

            if (isFullscreen && !hasOpenPopup)
                return DynamicIslandState.FullscreenHidden;

            if (hasOpenPopup || isExpanded)
                return DynamicIslandState.Expanded;

            if (hasToast)
                return DynamicIslandState.Toast;

            return mode == ModeIsland
                ? DynamicIslandState.CompactPill
                : DynamicIslandState.FullscreenHidden;
        }

        /// <summary>
        /// This is the shorter overload, with no battery capsule and no lyric.
        /// </summary>
        internal static double CompactPillWidth(
            bool hasWeather,
            bool hasPomodoro,
            bool hasMedia,
            bool hasToast,
            double availableScreenDip)
        {
            return CompactPillWidth(hasWeather, hasPomodoro, hasMedia, hasToast, availableScreenDip, hasBattery: false, showCompactLyric: false);
        }

        internal static double CompactPillWidth(
            bool hasWeather,
            bool hasPomodoro,
            bool hasMedia,
            bool hasToast,
            double availableScreenDip,
            bool hasBattery)
        {
            return CompactPillWidth(hasWeather, hasPomodoro, hasMedia, hasToast, availableScreenDip, hasBattery, showCompactLyric: false);
        }

        /// <summary>
        /// Toast width is fixed at 276. In lyric mode the width starts at 264 and adds 44 for
        /// battery, 40 for weather and 62 for pomodoro, clamped to 264–412, and media adds nothing.
        /// Otherwise it starts at 84 and adds 52 for battery, 42 for weather, 22 for media and 58
        /// for pomodoro, clamped to 86–320. Example: weather plus media gives 84 + 42 + 22 = 148.
        /// </summary>
        internal static double CompactPillWidth(
            bool hasWeather,
            bool hasPomodoro,
            bool hasMedia,
            bool hasToast,
            double availableScreenDip,
            bool hasBattery,
            bool showCompactLyric)
        {
            const double compactWidth = 84;
            const double lyricWidth = 264;
            const double extraCapsuleWidth = 42;
            const double pomodoroCapsuleWidth = 58;
            const double batteryCapsuleWidth = 52;

            double width;
            if (hasToast)
            {
                width = 276;
            }
            else if (showCompactLyric)
            {
                width = lyricWidth;
                if (hasBattery) width += 44;
                if (hasWeather) width += 40;
                if (hasPomodoro) width += 62;
                width = Math.Clamp(width, lyricWidth, 412);
            }
            else
            {
                width = compactWidth;
                if (hasBattery) width += batteryCapsuleWidth;
                if (hasWeather) width += extraCapsuleWidth;
                if (hasMedia) width += ExpandedCornerRadius;
                if (hasPomodoro) width += pomodoroCapsuleWidth;
                width = Math.Clamp(width, 86, 320);
            }

            // A usable screen width (finite and over 160) caps the pill at that width minus 24,
            // never below 86. Otherwise a fixed cap applies. Example: with 200 available the cap
            // is 176, so a width of 148 stays 148.
            double hardMax = showCompactLyric ? 412 : 340;
            double maxWidth = double.IsFinite(availableScreenDip) && availableScreenDip > 160
                ? Math.Max(86, availableScreenDip - CompactPillHeight)
                : hardMax;
            return Math.Min(width, maxWidth);
        }

        /// <summary>
        /// This returns +1, -1 or 0 page steps for one wheel event. The caller must pass the same
        /// three state variables on every event. The 450 gap and the cooldowns are compared
        /// directly against differences of nowTick, so all of them share nowTick's unit. A negative
        /// vertical delta counts toward +1, and horizontal deltas keep their sign.
        /// </summary>
        internal static int ConsumeWheelStep(
            ref int accumulator,
            ref long lastEventTick,
            ref long lastStepTick,
            int rawDelta,
            long nowTick,
            bool isHorizontal = false)
        {
            const int threshold = 80;
            const int coarseTick = 120;
            const int coarseCooldownMs = 45;
            const int fineCooldownMs = 130;

            if (rawDelta == 0)
                return 0;

            int contribution = isHorizontal ? rawDelta : -rawDelta;

            // A pause of more than 450 or a reversal of direction starts the total afresh, so
            // leftover movement cannot add to a new gesture.
            if (nowTick - lastEventTick > 450 ||
                (accumulator != 0 && Math.Sign(contribution) != Math.Sign(accumulator)))
            {
                accumulator = 0;
            }

            lastEventTick = nowTick;
            accumulator += contribution;
            // Small touchpad deltas build up until they reach 80. Example: three events of 30
            // total 90, which crosses the threshold on the third.
            if (Math.Abs(accumulator) < threshold)
                return 0;

            // A full-notch delta (magnitude 120 or more) gets the short 45 cooldown, so notched
            // wheels can step quickly. Smaller, touchpad-like deltas must wait 130 since the last
            // step.
            int cooldown = Math.Abs(rawDelta) >= coarseTick ? coarseCooldownMs : fineCooldownMs;
            if (nowTick - lastStepTick < cooldown)
            {
                // 冷却期内把累加器钳到刚好达到阈值，避免极端大跳在释放瞬间连推多页。
                accumulator = Math.Sign(accumulator) * threshold;
                return 0;
            }

            // After a step the total is cleared and the step time recorded, so the next page needs
            // a fresh 80 of movement and an elapsed cooldown.
            int direction = Math.Sign(accumulator);
            accumulator = 0;
            lastStepTick = nowTick;
            return direction;
        }

        /// <summary>
        /// The baseline width is 476. On screens narrower than 500 it shrinks to the screen width
        /// minus 24, never below 300. Example: 400 available gives 376. A non-finite width keeps
        /// 476.
        /// </summary>
        internal static double ExpandedWidth(double availableScreenDip)
        {
            if (!double.IsFinite(availableScreenDip))
                return 476;

            return Math.Clamp(availableScreenDip - CompactPillHeight, 300, 476);
        }

        internal static double ExpandedWidth(
            double availableScreenDip,
            DynamicIslandPage page,
            bool clipboardOpen)
        {
            // 所有页面统一返回 476 DIP 基线，近屏时再连续收缩。
            return ExpandedWidth(availableScreenDip);
        }

        internal static double ExpandedHeight(double availableScreenDip)
            => ExpandedHeight(availableScreenDip, clipboardOpen: false);

        /// <summary>
        /// Narrow screens (under 360) get a slightly taller panel: 228 instead of 224 with the
        /// clipboard open, 196 instead of 186 otherwise. A non-finite width counts as wide.
        /// </summary>
        internal static double ExpandedHeight(double availableScreenDip, bool clipboardOpen)
        {
            if (clipboardOpen)
                return double.IsFinite(availableScreenDip) && availableScreenDip < 360 ? 228 : 224;
            return double.IsFinite(availableScreenDip) && availableScreenDip < 360 ? 196 : 186;
        }

        /// <summary>
        /// The page is accepted but does not change the result.
        /// </summary>
        internal static double ExpandedHeight(
            double availableScreenDip,
            DynamicIslandPage page,
            bool clipboardOpen)
        {
            return ExpandedHeight(availableScreenDip, clipboardOpen);
        }

        internal static double ExpandedHeight(
            double availableScreenDip,
            DynamicIslandPage page,
            bool clipboardOpen,
            bool musicPlaylistOpen)
        {
            // The taller playlist height (292 narrow, 284 otherwise) applies only on the music
            // page with the clipboard closed. An open clipboard takes precedence.
            if (!clipboardOpen && page == DynamicIslandPage.Music && musicPlaylistOpen)
            {
                return double.IsFinite(availableScreenDip) && availableScreenDip < 360 ? 292 : 284;
            }
            return ExpandedHeight(availableScreenDip, clipboardOpen);
        }

        #region Music playlist sliding window

        /// <summary>
        /// 播放列表内存滑动窗口切片。
        /// 从全量歌单中，以当前歌曲为锚点，截取最大 45 条的滑动窗口。
        /// 当歌单长度小于等于 45 时返回全量；否则以锚点为中心取居中窗口，边界自动平移以保证正好 45 条。
        /// </summary>
        internal static (int StartInclusive, int EndExclusive) SlicePlaylistWindow(int totalCount, int anchorIndex, int maxWindow = 45)
        {
            // An empty list or a non-positive window size yields the empty range (0, 0).
            if (totalCount <= 0 || maxWindow <= 0)
                return (0, 0);

            if (totalCount <= maxWindow)
                return (0, totalCount);

            int anchor = Math.Clamp(anchorIndex, 0, totalCount - 1);
            int half = maxWindow / 2;
            // The start is the anchor minus half the window, clamped so the window stays inside
            // the list. Example: total 100, anchor 98 gives 98 - 22 = 76, clamped to 55, so the
            // range is (55, 100). Anchor 10 gives -12, clamped to 0, so the range is (0, 45).
            int start = Math.Clamp(anchor - half, 0, totalCount - maxWindow);
            return (start, start + maxWindow);
        }

        /// <summary>
        /// 给定局部行内索引（0..localCount-1）、视口宽度与插槽宽度，计算把该行
        /// 居中到视口所需的偏移量（单位 DIP，保留两位小数）。
        /// 行中心 = localIndex*slotWidth + slotWidth/2，居中偏移 = viewportWidth/2 - 该中心。
        /// </summary>
        internal static double CalculatePlaylistStripOffset(int localIndex, int localCount, double viewportWidth, double slotWidth)
        {
            // Any non-finite or non-positive geometry, or an empty strip, gives offset 0.
            if (localCount <= 0 || !double.IsFinite(viewportWidth) || !double.IsFinite(slotWidth) || viewportWidth <= 0 || slotWidth <= 0)
                return 0;

            int safeLocal = Math.Clamp(localIndex, 0, localCount - 1);
            // Example: slot 60, viewport 300, index 3. The centre is 3 × 60 + 30 = 210, so the
            // offset is 150 - 210 = -60.
            double borderCenter = safeLocal * slotWidth + slotWidth / 2.0;
            double offset = viewportWidth / 2.0 - borderCenter;
            return Math.Round(offset, 2);
        }

        /// <summary>
        /// 根据偏移量 offsetX 推算最近的局部插槽索引。
        /// 反解自 offsetX = viewportWidth/2 - (localIndex*slotWidth + slotWidth/2)，
        /// 即 localIndex ≈ round((viewportWidth/2 - offsetX - slotWidth/2) / slotWidth)。
        /// </summary>
        internal static int NearestPlaylistIndexFromOffset(double offsetX, int localCount, double viewportWidth, double slotWidth)
        {
            // -1 signals that there are no items. Bad geometry returns index 0 instead.
            if (localCount <= 0) return -1;
            if (!double.IsFinite(offsetX) || !double.IsFinite(viewportWidth) || !double.IsFinite(slotWidth) || slotWidth <= 0)
                return 0;

            // Example with the geometry above: offset -60 gives (150 + 60 - 30) / 60 = 3. Rounding
            // picks the nearest slot, and the result is clamped to the strip.
            double estimated = (viewportWidth / 2.0 - offsetX - slotWidth / 2.0) / slotWidth;
            return Math.Clamp((int)Math.Round(estimated), 0, localCount - 1);
        }

        #endregion


        internal static (string Text, double Level, bool Charging, string HintKey) FormatBatteryBadge(
            int batteryPercent,
            bool onAcPower,
            bool isCharging)
        {
            const string Ac = "ac";
            const string Normal = "normal";
            const string Low = "low";
            const string Critical = "critical";

            // A negative percent means no battery reading. The badge then shows the power label
            // with a full level, marked active, with hint "ac".
            if (batteryPercent < 0)
                return ("供电", 1.0, true, Ac);

            int clamped = Math.Clamp(batteryPercent, 0, 100);
            // Being on AC counts as charging for the badge even if the battery is not charging.
            bool active = isCharging || onAcPower;
            // Warnings apply only on battery: 10% or below is "critical" and 20% or below is
            // "low". Example: 15% unplugged gives ("15%", 0.15, false, "low"). 150% clamps to
            // "100%".
            string hint = !active && clamped <= 10
                ? Critical
                : !active && clamped <= 20
                    ? Low
                    : Normal;
            return ($"{clamped}%", clamped / 100.0, active, hint);
        }

        internal static bool ShouldRunEqualizerAnimation(
            DynamicIslandState state,
            bool mediaPlaying,
            bool reducedMotion)
        {
            // 系统请求减弱动效、未在播放，或可见态不需要展示动态图标时，不运行动画。
            return !reducedMotion
                   && mediaPlaying
                   && (state == DynamicIslandState.CompactPill || state == DynamicIslandState.Expanded);
        }

        internal static bool ShouldEnableLyricsSync(
            DynamicIslandState state,
            DynamicIslandPage currentPage,
            bool inlineLyricsEnabled,
            bool lyricsOverlayVisible)
        {
            // Passing false for mediaPlaying means this overload never enables sync for the
            // compact pill.
            return ShouldEnableLyricsSync(state, currentPage, inlineLyricsEnabled, lyricsOverlayVisible, false);
        }

        internal static bool ShouldEnableLyricsSync(
            DynamicIslandState state,
            DynamicIslandPage currentPage,
            bool inlineLyricsEnabled,
            bool lyricsOverlayVisible,
            bool mediaPlaying)
        {
            // A visible overlay needs sync in every state, even when the window is hidden.
            if (lyricsOverlayVisible)
                return true;

            if (state == DynamicIslandState.Expanded &&
                currentPage == DynamicIslandPage.Music &&
                inlineLyricsEnabled)
            {
                return true;
            }

            // 紧凑态右侧歌词胶囊：仅"正在播放"才需要拉取歌词文本与时间同步。
            if (state == DynamicIslandState.CompactPill &&
                inlineLyricsEnabled &&
                mediaPlaying)
            {
                return true;
            }

            return false;
        }

        internal static string TruncateLabel(string? text, int maxChars)
        {
            // Null, blank text or a non-positive limit gives an empty string.
            if (string.IsNullOrWhiteSpace(text) || maxChars <= 0) return string.Empty;
            // Trimming happens before the line breaks become spaces, so inner breaks turn into
            // spaces and a CR-LF pair turns into two.
            var normalized = text.Trim().Replace('\r', ' ').Replace('\n', ' ');
            if (normalized.Length <= maxChars) return normalized;
            // One character is reserved for the ellipsis. Example: "Hello world" with limit 5
            // gives "Hell…". Limit 1 still keeps one character, giving two in total.
            return normalized[..Math.Max(1, maxChars - 1)] + "…";
        }

        internal static string FormatPomodoroCompact(PomodoroPhaseKind phase, TimeSpan remaining)
        {
            // The seconds are rounded up, so 0.2 s left shows 00:01 and 00:00 appears only at zero
            // or below. Minutes are not wrapped into hours: 90 minutes shows 90:00.
            int total = Math.Max(0, (int)Math.Ceiling(remaining.TotalSeconds));
            int m = total / 60;
            int s = total % 60;
            // Any phase other than the two breaks is labelled as focus.
            string label = phase switch
            {
                PomodoroPhaseKind.ShortBreak => "休",
                PomodoroPhaseKind.LongBreak => "长休",
                _ => "专注"
            };
            return $"{label} {m:00}:{s:00}";
        }

        internal static string FormatMinutesSeconds(TimeSpan ts)
        {
            // The seconds are rounded down, unlike the pomodoro format, so 59.9 s shows 00:59.
            // Negative spans show 00:00.
            int total = Math.Max(0, (int)Math.Floor(ts.TotalSeconds));
            int m = total / 60, s = total % 60;
            return $"{m:00}:{s:00}";
        }

        internal static string FormatRemaining(TimeSpan position, TimeSpan duration)
        {
            // A zero or negative duration is treated as unknown. The position may pass the
            // duration, and the remaining time then clamps to zero, giving "-00:00".
            if (duration <= TimeSpan.Zero) return "--:--";
            var remain = duration - position;
            if (remain < TimeSpan.Zero) remain = TimeSpan.Zero;
            return "-" + FormatMinutesSeconds(remain);
        }

        /// <summary>
        /// Each load is clamped to 0–100, and non-finite values count as 0. With more cores than
        /// buckets, neighbouring cores are averaged into maxBuckets groups. Example: 24 cores into
        /// 16 buckets gives a step of 1.5, and the buckets alternately cover 1 and 2 cores ([0,1),
        /// [1,3), [3,4), and so on).
        /// </summary>
        internal static IReadOnlyList<double> CompactCoreLoads(
            IReadOnlyList<double>? cores,
            int maxBuckets = 16)
        {
            if (cores == null || cores.Count == 0 || maxBuckets <= 0)
                return Array.Empty<double>();

            if (cores.Count <= maxBuckets)
            {
                return cores.Select(v => double.IsFinite(v) ? Math.Clamp(v, 0, 100) : 0).ToArray();
            }

            var buckets = new double[maxBuckets];
            double step = cores.Count / (double)maxBuckets;
            for (int bucket = 0; bucket < maxBuckets; bucket++)
            {
                int start = (int)Math.Floor(bucket * step);
                int end = Math.Min(cores.Count, (int)Math.Floor((bucket + 1) * step));
                // This keeps every bucket at least one core wide, so the average below never
                // divides an empty range.
                if (end <= start) end = Math.Min(cores.Count, start + 1);
                double sum = 0;
                for (int i = start; i < end; i++)
                    sum += double.IsFinite(cores[i]) ? Math.Clamp(cores[i], 0, 100) : 0;
                buckets[bucket] = sum / Math.Max(1, end - start);
            }

            return buckets;
        }

        internal static string FormatTransferRate(double bytesPerSec)
        {
            // Zero, negative and non-finite rates all show as "0 KB/s". Rates under 1024 show
            // whole bytes.
            if (!double.IsFinite(bytesPerSec) || bytesPerSec <= 0) return "0 KB/s";
            if (bytesPerSec < 1024) return $"{bytesPerSec:0} B/s";
            double kb = bytesPerSec / 1024.0;
            // Switching units at 1000 instead of 1024 keeps at most three integer digits. Example:
            // 1,500,000 B/s is about 1464.8 KB, so it shows as "1.4 MB/s".
            if (kb < 1000) return $"{kb:0} KB/s";
            double mb = kb / 1024.0;
            if (mb < 1000) return $"{mb:0.0} MB/s";
            double gb = mb / 1024.0;
            return $"{gb:0.00} GB/s";
        }

        internal static string FormatMemorySummary(long usedBytes, long totalBytes)
        {
            if (totalBytes <= 0) return "— / — GB";
            // The divisor is 2^30, so the figures are binary gigabytes. Used shows one decimal and
            // total up to two, dropping trailing zeros. Example: 8.5 of 16 shows "8.5 / 16 GB".
            // Negative used counts as 0.
            double used = Math.Max(0, usedBytes) / 1073741824.0;
            double total = totalBytes / 1073741824.0;
            return $"{used:0.0} / {total:0.##} GB";
        }

        internal static string FormatStorageSummary(long usedBytes, long totalBytes)
        {
            if (totalBytes <= 0) return "— / — GB";
            // Totals of 900 binary gigabytes or more switch to terabytes (divisor 2^40) with one
            // decimal. Below that, whole gigabytes are shown.
            if (totalBytes >= 1024L * 1024 * 1024 * 900)
            {
                double used = Math.Max(0, usedBytes) / (1024.0 * 1024 * 1024 * 1024);
                double total = totalBytes / (1024.0 * 1024 * 1024 * 1024);
                return $"{used:0.0} / {total:0.0} TB";
            }
            double usedG = Math.Max(0, usedBytes) / 1073741824.0;
            double totalG = totalBytes / 1073741824.0;
            return $"{usedG:0} / {totalG:0} GB";
        }

        internal static bool ShouldRemoveShelfItemAfterDrag(DragDropEffects effect, bool existsOnDisk)
        {
            // 拖放已生效，或源文件已不在原位置时，从置物架移除。
            return effect != DragDropEffects.None || !existsOnDisk;
        }

        internal static bool RemoveShelfPath(IList<string>? shelfFiles, string? path)
        {
            if (shelfFiles == null || string.IsNullOrWhiteSpace(path)) return false;
            bool removed = false;
            // The loop runs backwards so RemoveAt does not shift entries not yet visited. Every
            // case-insensitive match is removed, and the result is true if any was.
            for (int i = shelfFiles.Count - 1; i >= 0; i--)
            {
                if (string.Equals(shelfFiles[i], path, StringComparison.OrdinalIgnoreCase))
                {
                    shelfFiles.RemoveAt(i);
                    removed = true;
                }
            }
            return removed;
        }

        internal readonly record struct SystemMonitorDeviceLayout(
            int Columns,
            int Rows,
            bool CompactHorizontal,
            bool NeedsHorizontalScroll,
            double CpuColumnWidth);

        /// <summary>
        /// Zero or negative counts are treated as 1. Up to three devices sit in one row with a
        /// 92-wide CPU column. Four use one row with a 78-wide column. Five or more use two rows
        /// with ceil(count / 2) columns in compact form. Example: 7 devices give 4 columns and 2
        /// rows, and horizontal scroll is needed because the count exceeds 6.
        /// </summary>
        internal static SystemMonitorDeviceLayout ComputeSystemMonitorDeviceLayout(int deviceCount)
        {
            int count = Math.Max(1, deviceCount);
            if (count <= 3)
                return new SystemMonitorDeviceLayout(count, 1, false, false, 92);
            if (count == 4)
                return new SystemMonitorDeviceLayout(4, 1, false, false, 78);
            int columns = (count + 1) / 2;
            return new SystemMonitorDeviceLayout(columns, 2, true, count > 6, 78);
        }

        internal enum PomodoroPhaseKind { Focus, ShortBreak, LongBreak }
    }
}
