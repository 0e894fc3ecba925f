/*
 * Stateless policy helpers for the dynamic island. They turn stored page keys into
 * DynamicIslandPage values and back, pick the visual state and window sizes from the mode and
 * activity flags, turn raw wheel input into single page steps, and format battery, timer,
 * transfer, memory and storage text. Configured keys pass through ResolveEnabledPages, then feed
 * CoerceActivePage and CycleEnabledPage. ToPersistedKeys writes them back in the same key form
 * that TryParseKey reads. The class holds only constants and a read-only catalog; ConsumeWheelStep
 * keeps its running state in ref arguments that the caller owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SydaFen.Views;

internal static class DynamicIslandPolicy
{
    /// <summary>
    /// Mode strings as stored in settings; NormalizeMode maps aliases and unknown input onto these
    /// three.
    /// </summary>
    internal const string ModeIsland = "island";
    internal const string ModeAutoHide = "autohide";
    internal const string ModeOff = "off";
    /// <summary>
    /// CyclePage wraps and NormalizePage clamps integer page values against this count, so it has
    /// to match the number of pages.
    /// </summary>
    internal const int PageCount = 7;
    /// <summary>
    /// Each corner radius is half its pill height, so the pill ends are fully round.
    /// </summary>
    internal const double CompactPillHeight = 24;
    internal const double CompactPillCornerRadius = 12;
    internal const double CompactPillTopMargin = 2;
    internal const double CompactPillBottomMargin = 2;
    /// <summary>
    /// Window height is the pill plus its top and bottom margins: 24 + 2 + 2 = 28.
    /// </summary>
    internal const double CompactWindowHeight = CompactPillHeight + CompactPillTopMargin + CompactPillBottomMargin;
    internal const double ToastPillHeight = 30;
    internal const double ToastPillCornerRadius = 15;
    /// <summary>
    /// The toast pill reuses the compact margins: 30 + 2 + 2 = 34.
    /// </summary>
    internal const double ToastWindowHeight = ToastPillHeight + CompactPillTopMargin + CompactPillBottomMargin;
    internal const double ExpandedCornerRadius = 22;

    /// <summary>
    /// Catalog order is the default page order: ResolveEnabledPages returns these pages in this
    /// order when no configuration exists.
    /// </summary>
    internal static readonly IReadOnlyList<IslandModuleDescriptor> ModuleCatalog = new[]
    {
        new IslandModuleDescriptor(
            DynamicIslandPage.Music,
            "music",
            "音乐与歌词",
            "\uE8D6",
            "媒体播放控制、专辑封面与桌面同步歌词"),
        new IslandModuleDescriptor(
            DynamicIslandPage.Pomodoro,
            "pomodoro",
            "番茄专注",
            "\uE916",
            "沉浸专注计时、休息轮次切换与统计"),
        new IslandModuleDescriptor(
            DynamicIslandPage.Todo,
            "todo",
            "待办清单",
            "\uE762",
            "查看并勾选今日待办，随时快速添加事项"),
        new IslandModuleDescriptor(
            DynamicIslandPage.Health,
            "health",
            "健康提醒",
            "\uE95E",
            "饮水打卡记录、久坐起身提醒与每日目标"),
        new IslandModuleDescriptor(
            DynamicIslandPage.Shelf,
            "shelf",
            "文件置物架",
            "\uE8F1",
            "拖拽文件到灵动岛跨应用暂存、打开或拖出"),
        new IslandModuleDescriptor(
            DynamicIslandPage.Clipboard,
            "clipboard",
            "剪切板",
            "\uE8C8",
            "快速检索近期复制的文本、图片与文件记录"),
        new IslandModuleDescriptor(
            DynamicIslandPage.SystemMonitor,
            "sysmon",
            "系统监控",
            "\uE9D9",
            "CPU / 内存状态、连接设备电量与进程排行"),
    };

    /// <summary>
    /// Any value outside the seven known pages falls back to the music key, so the result is always
    /// a key that TryParseKey accepts.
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

    internal static bool TryParseKey(string? key, out DynamicIslandPage page)
    {
        switch ((key ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "music": page = DynamicIslandPage.Music; return true;
            case "pomodoro": page = DynamicIslandPage.Pomodoro; return true;
            case "todo": page = DynamicIslandPage.Todo; return true;
            case "health": page = DynamicIslandPage.Health; return true;
            case "shelf": page = DynamicIslandPage.Shelf; return true;
            case "clipboard": page = DynamicIslandPage.Clipboard; return true;
            case "sysmon":
            // Both "sysmon" (the key KeyOf writes) and "systemmonitor" are accepted for the same
            // page.
            case "systemmonitor": page = DynamicIslandPage.SystemMonitor; return true;
            // On failure page is still set to Music, so callers that ignore the return value get a
            // usable page.
            default: page = DynamicIslandPage.Music; return false;
        }
    }

    internal static IReadOnlyList<DynamicIslandPage> ResolveEnabledPages(IEnumerable<string>? configuredKeys)
    {
        // A null list means nothing is configured, so every catalog page is enabled. An empty list
        // is handled differently and falls through to the Music-only fallback.
        if (configuredKeys is null)
        {
            var all = new DynamicIslandPage[ModuleCatalog.Count];
            for (var i = 0; i < ModuleCatalog.Count; i++)
            {
                all[i] = ModuleCatalog[i].Page;
            }

            return all;
        }

        var set = new HashSet<DynamicIslandPage>();
        var result = new List<DynamicIslandPage>();
        foreach (var key in configuredKeys)
        {
            if (TryParseKey(key, out var page) && set.Add(page))
            {
                result.Add(page);
            }
        }

        // At least one page always stays enabled, so CoerceActivePage and CycleEnabledPage never
        // see an empty list from here.
        if (result.Count == 0)
        {
            result.Add(DynamicIslandPage.Music);
        }

        return result;
    }

    /// <summary>
    /// Mirrors ResolveEnabledPages: pages are de-duplicated in first-seen order, and an empty input
    /// is stored as just the music key.
    /// </summary>
    internal static List<string> ToPersistedKeys(IEnumerable<DynamicIslandPage> pages)
    {
        var result = new List<string>();
        var set = new HashSet<DynamicIslandPage>();
        foreach (var page in pages)
        {
            if (set.Add(page))
            {
                result.Add(KeyOf(page));
            }
        }

        if (result.Count == 0)
        {
            result.Add(KeyOf(DynamicIslandPage.Music));
        }

        return result;
    }

    /// <summary>
    /// Keeps the current page if it is still enabled; otherwise switches to the first enabled page.
    /// An empty list gives Music.
    /// </summary>
    internal static DynamicIslandPage CoerceActivePage(
        DynamicIslandPage current,
        IReadOnlyList<DynamicIslandPage> enabledPages)
    {
        if (enabledPages.Count == 0)
        {
            return DynamicIslandPage.Music;
        }

        for (var i = 0; i < enabledPages.Count; i++)
        {
            if (enabledPages[i] == current)
            {
                return current;
            }
        }

        return enabledPages[0];
    }

    /// <summary>
    /// Only the sign of delta counts, so one call moves at most one page. The move wraps around the
    /// enabled list.
    /// </summary>
    internal static DynamicIslandPage CycleEnabledPage(
        DynamicIslandPage current,
        int delta,
        IReadOnlyList<DynamicIslandPage> enabledPages)
    {
        if (enabledPages.Count == 0)
        {
            return DynamicIslandPage.Music;
        }

        var idx = -1;
        for (var i = 0; i < enabledPages.Count; i++)
        {
            if (enabledPages[i] == current)
            {
                idx = i;
                break;
            }
        }

        // A current page that is not enabled snaps to the first enabled page instead of stepping.
        if (idx < 0)
        {
            return enabledPages[0];
        }

        var dir = delta == 0 ? 0 : (delta > 0 ? 1 : -1);
        // C# remainder keeps the sign of the dividend. Stepping back from index 0 of 3 gives -1,
        // and adding the count turns it into 2, the last page.
        var next = (idx + dir) % enabledPages.Count;
        if (next < 0)
        {
            next += enabledPages.Count;
        }

        return enabledPages[next];
    }

    internal static List<BatteryAlertTarget> FindLowBatteryDevices(
        int hostPercent,
        bool hostHasBattery,
        bool hostCharging,
        bool hostOnAc,
        IEnumerable<SydaFen.Services.BluetoothDeviceInfo>? bluetoothDevices,
        int threshold = 10)
    {
        var list = new List<BatteryAlertTarget>();
        // The host alerts only on battery power, not charging, with a known percent below 100 and
        // below the threshold. With the default 10, 9% alerts and 10% does not.
        if (hostHasBattery
            && !hostOnAc
            && !hostCharging
            && hostPercent >= 0
            && hostPercent < 100
            && hostPercent < threshold)
        {
            list.Add(new BatteryAlertTarget("host:pc", "电脑本机", hostPercent, false));
        }

        if (bluetoothDevices is not null)
        {
            foreach (var device in bluetoothDevices)
            {
                // A negative battery percent counts as unknown and is skipped along with null
                // entries.
                if (device is null || device.BatteryPercent < 0 || device.BatteryPercent >= threshold)
                {
                    continue;
                }

                // A device with a blank id gets "bt:" plus its name as id, so such entries can
                // still be told apart by name.
                var id = string.IsNullOrWhiteSpace(device.DeviceId) ? $"bt:{device.Name}" : device.DeviceId;
                var name = string.IsNullOrWhiteSpace(device.Name) ? "蓝牙设备" : device.Name.Trim();
                list.Add(new BatteryAlertTarget(id, name, device.BatteryPercent, false));
            }
        }

        return list;
    }

    /// <summary>
    /// Anything unrecognised, including null or empty, becomes island mode. "classic" and "hover"
    /// map to autohide; "hidden" and "disabled" map to off.
    /// </summary>
    internal static string NormalizeMode(string? mode) => (mode ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        ModeAutoHide or "classic" or "hover" => ModeAutoHide,
        ModeOff or "hidden" or "disabled" => ModeOff,
        _ => ModeIsland,
    };

    internal static DynamicIslandPage NormalizePage(int page)
    {
        // Out-of-range integers are clamped rather than rejected: -3 becomes 0 and 9 becomes 6.
        return (DynamicIslandPage)Math.Clamp(page, 0, PageCount - 1);
    }

    internal static DynamicIslandPage CyclePage(DynamicIslandPage current, int delta)
    {
        // Unlike CycleEnabledPage, the whole delta is applied across all seven pages: page 5 with
        // delta 4 gives 9 % 7 = 2, and page 0 with delta -1 gives -1 + 7 = 6.
        var next = ((int)current + delta) % PageCount;
        if (next < 0)
        {
            next += PageCount;
        }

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
        _ => "灵动岛",
    };

    /// <summary>
    /// The checks are in priority order, and the first match wins.
    /// </summary>
    internal static DynamicIslandState SelectState(
        string? rawMode,
        bool isFullscreen,
        bool isExpanded,
        bool hasOpenPopup,
        bool hasToast)
    {
        var mode = NormalizeMode(rawMode);
        // Off mode hides the island even when a popup is open or a toast is pending.
        if (mode == ModeOff)
        {
            return DynamicIslandState.FullscreenHidden;
        }

        // Fullscreen hides the island unless a popup is open; an open popup keeps it expanded over
        // the fullscreen app.
        if (isFullscreen && !hasOpenPopup)
        {
            return DynamicIslandState.FullscreenHidden;
        }

        if (hasOpenPopup || isExpanded)
        {
            return DynamicIslandState.Expanded;
        }

        if (hasToast)
        {
            return DynamicIslandState.Toast;
        }

        if (mode == ModeIsland)
        {
            return DynamicIslandState.CompactPill;
        }

        // Only autohide mode reaches here when nothing is expanded or toasting, so autohide rests
        // hidden and island mode rests as a pill.
        return DynamicIslandState.FullscreenHidden;
    }

    /// <summary>
    /// This overload and the next pass false for the parameters they lack, so older callers get the
    /// non-battery, non-lyric width.
    /// </summary>
    internal static double CompactPillWidth(
        bool hasWeather,
        bool hasPomodoro,
        bool hasMedia,
        bool hasToast,
        double availableScreenDip)
    {
        return CompactPillWidth(hasWeather, hasPomodoro, hasMedia, hasToast, availableScreenDip, false);
    }

    internal static double CompactPillWidth(
        bool hasWeather,
        bool hasPomodoro,
        bool hasMedia,
        bool hasToast,
        double availableScreenDip,
        bool hasBattery)
    {
        return CompactPillWidth(
            hasWeather,
            hasPomodoro,
            hasMedia,
            hasToast,
            availableScreenDip,
            hasBattery,
            false);
    }

    internal static double CompactPillWidth(
        bool hasWeather,
        bool hasPomodoro,
        bool hasMedia,
        bool hasToast,
        double availableScreenDip,
        bool hasBattery,
        bool showCompactLyric)
    {
        double contentWidth;
        if (hasToast)
        {
            // A toast uses a fixed content width, whatever indicators are present.
            contentWidth = 276;
        }
        else if (showCompactLyric)
        {
            // 歌词模式基础宽度 264，上限 412。
            contentWidth = 264;
            // With lyrics, each indicator adds to the 264 base. Battery, weather and pomodoro
            // together give 264 + 44 + 40 + 62 = 410.
            if (hasBattery)
            {
                contentWidth += 44;
            }

            if (hasWeather)
            {
                contentWidth += 40;
            }

            if (hasPomodoro)
            {
                contentWidth += 62;
            }

            contentWidth = Math.Clamp(contentWidth, 264, 412);
        }
        else
        {
            // 无歌词：保持紧凑胶囊。
            contentWidth = 84;
            // Without lyrics, each indicator adds to the 84 base. All four give 84 + 52 + 42 + 22
            // + 58 = 258. With none, 84 is raised to the 86 floor.
            if (hasBattery)
            {
                contentWidth += 52;
            }

            if (hasWeather)
            {
                contentWidth += 42;
            }

            if (hasMedia)
            {
                contentWidth += 22;
            }

            if (hasPomodoro)
            {
                contentWidth += 58;
            }

            contentWidth = Math.Clamp(contentWidth, 86, 320);
        }

        var screenMax = showCompactLyric ? 412 : 340;
        // A finite screen width over 160 caps the pill at that width minus one pill height, but
        // not below 86. On a 300-wide screen, a 410 lyric pill shrinks to 276. Otherwise the fixed
        // cap applies.
        var maxByScreen = double.IsFinite(availableScreenDip) && availableScreenDip > 160
            ? Math.Max(86, availableScreenDip - CompactPillHeight)
            : screenMax;
        return Math.Min(contentWidth, maxByScreen);
    }

    /// <summary>
    /// Turns a stream of wheel deltas into -1, 0 or +1 page steps. The three ref values must be
    /// kept by the caller between events for the same control, and they start at zero. Ticks come
    /// from the caller's clock; the 450, 45 and 130 limits are in those units.
    /// </summary>
    internal static int ConsumeWheelStep(
        ref int accumulator,
        ref long lastEventTick,
        ref long lastStepTick,
        int rawDelta,
        long nowTick,
        bool isHorizontal = false)
    {
        if (rawDelta == 0)
        {
            return 0;
        }

        // 传统垂直滚轮的 +120 表示向上，切换卡片使用下一页方向，因此取反；
        // 水平滚轮/触控板方向保持原样。
        var normalizedDelta = isHorizontal ? rawDelta : -rawDelta;
        // A pause of more than 450 ticks, or a reversal of direction, throws away partial
        // scrolling so it cannot add to the new gesture.
        if (nowTick - lastEventTick > 450 ||
            (accumulator != 0 && Math.Sign(normalizedDelta) != Math.Sign(accumulator)))
        {
            accumulator = 0;
        }

        lastEventTick = nowTick;
        accumulator += normalizedDelta;

        const int stepThreshold = 80;
        // Small touchpad deltas build up: three events of 30 within the gap reach 90 and pass the
        // 80 threshold on the third.
        if (Math.Abs(accumulator) < stepThreshold)
        {
            return 0;
        }

        // Deltas of at least 120 look like wheel notches and may step every 45 ticks; smaller,
        // smoother deltas must wait 130 ticks between steps.
        var detentMinimum = Math.Abs(rawDelta) >= 120 ? 45 : 130;
        if (nowTick - lastStepTick < detentMinimum)
        {
            // Too soon after the last step, the accumulator is held at exactly the threshold, so
            // the next same-direction event after the wait steps at once instead of rebuilding
            // from zero.
            accumulator = Math.Sign(accumulator) * stepThreshold;
            return 0;
        }

        // Vertical +120 becomes -120 after the sign flip, so a single notch returns -1 once 45
        // ticks have passed since the last step.
        var direction = Math.Sign(accumulator);
        accumulator = 0;
        lastStepTick = nowTick;
        return direction;
    }

    internal static double ExpandedWidth(double availableScreenDip)
    {
        if (!double.IsFinite(availableScreenDip))
        {
            return 476;
        }

        // Width is the screen width minus one pill height, clamped to 300..476: 400 gives 376, and
        // 200 still gives 300.
        return Math.Clamp(availableScreenDip - CompactPillHeight, 300, 476);
    }

    internal static double ExpandedWidth(double availableScreenDip, DynamicIslandPage page, bool clipboardOpen)
        => ExpandedWidth(availableScreenDip);

    internal static double ExpandedHeight(double availableScreenDip) => ExpandedHeight(availableScreenDip, false);

    internal static double ExpandedHeight(double availableScreenDip, bool clipboardOpen)
    {
        if (clipboardOpen)
        {
            // Screens narrower than 360 get a slightly taller panel: 228 against 224 with the
            // clipboard open, 196 against 186 otherwise. A non-finite width takes the
            // larger-screen values.
            return double.IsFinite(availableScreenDip) && availableScreenDip < 360 ? 228 : 224;
        }

        return double.IsFinite(availableScreenDip) && availableScreenDip < 360 ? 196 : 186;
    }

    internal static double ExpandedHeight(double availableScreenDip, DynamicIslandPage page, bool clipboardOpen)
        => ExpandedHeight(availableScreenDip, clipboardOpen);

    internal static (string Text, double Fraction, bool Charging, string HealthTier) FormatBatteryBadge(
        int batteryPercent,
        bool onAcPower,
        bool isCharging)
    {
        // A negative percent means no battery reading, so the badge shows mains power as full and
        // charging, with its own "ac" tier.
        if (batteryPercent < 0)
        {
            return ("供电", 1.0, true, "ac");
        }

        var clampedPercent = Math.Clamp(batteryPercent, 0, 100);
        // Being on AC counts as charging, so a plugged-in 5% battery is "normal", not critical.
        var charging = isCharging || onAcPower;
        // Tiers apply only when not charging: 10% or less is critical and 11..20% is low. For 15%
        // on battery the result is ("15%", 0.15, false, "low").
        var tier = !charging && clampedPercent <= 10
            ? "critical"
            : !charging && clampedPercent <= 20
                ? "low"
                : "normal";

        return ($"{clampedPercent}%", clampedPercent / 100.0, charging, tier);
    }

    internal static bool ShouldRunEqualizerAnimation(
        DynamicIslandState state,
        bool mediaPlaying,
        bool reducedMotion)
    {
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
        // Passes mediaPlaying as false, so through this overload the compact pill never enables
        // lyric sync, only the overlay or the expanded music page.
        return ShouldEnableLyricsSync(state, currentPage, inlineLyricsEnabled, lyricsOverlayVisible, false);
    }

    internal static bool ShouldEnableLyricsSync(
        DynamicIslandState state,
        DynamicIslandPage currentPage,
        bool inlineLyricsEnabled,
        bool lyricsOverlayVisible,
        bool mediaPlaying)
    {
        // A visible lyrics overlay needs sync whatever the island state or page.
        if (lyricsOverlayVisible)
        {
            return true;
        }

        var expandedLyricsNeed = state == DynamicIslandState.Expanded
            && currentPage == DynamicIslandPage.Music
            && inlineLyricsEnabled;

        // 收起态必须以 MediaPlaying 为闸门：暂停 / 停止后不再驱动歌词同步。
        var compactLyricsNeed = state == DynamicIslandState.CompactPill
            && inlineLyricsEnabled
            && mediaPlaying;

        return expandedLyricsNeed || compactLyricsNeed;
    }

    internal static string TruncateLabel(string? text, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(text) || maxChars <= 0)
        {
            return string.Empty;
        }

        // Trimming runs before the line breaks are replaced, so outer newlines disappear and inner
        // ones become spaces.
        var t = text.Trim().Replace('\r', ' ').Replace('\n', ' ');
        if (t.Length > maxChars)
        {
            // The result has maxChars characters including the ellipsis: "Hello world" at 5 gives
            // "Hell…". For maxChars 1 the result is one character plus the ellipsis.
            return t[..Math.Max(1, maxChars - 1)] + "…";
        }

        return t;
    }

    internal static string FormatPomodoroCompact(PomodoroPhaseKind phase, TimeSpan remaining)
    {
        // Seconds are rounded up, so 59.2 s shows "01:00" and the display reaches 00:00 only when
        // time is fully up. Negative values show as zero, and minutes are not wrapped into hours.
        var total = Math.Max(0, (int)Math.Ceiling(remaining.TotalSeconds));
        var mm = total / 60;
        var ss = total % 60;
        var tag = phase switch
        {
            PomodoroPhaseKind.ShortBreak => "休",
            PomodoroPhaseKind.LongBreak => "长休",
            _ => "专注",
        };

        return $"{tag} {mm:00}:{ss:00}";
    }

    internal static string FormatMinutesSeconds(TimeSpan ts)
    {
        // Rounds down, unlike FormatPomodoroCompact: 59.9 s shows "00:59".
        var totalSec = Math.Max(0, (int)Math.Floor(ts.TotalSeconds));
        var mm = totalSec / 60;
        var ss = totalSec % 60;
        return $"{mm:00}:{ss:00}";
    }

    /// <summary>
    /// 计算正在播放曲目的剩余时间（负号前缀）。<br/>
    /// 位置超过总时长时剩余值按零显示；总时长无效时返回 <c>--:--</c>。
    /// </summary>
    internal static string FormatRemaining(TimeSpan position, TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero)
        {
            return "--:--";
        }

        // A negative position makes the remaining time longer than the duration; only the
        // overshoot past the end is clamped.
        var remaining = duration - position;
        if (remaining < TimeSpan.Zero)
        {
            remaining = TimeSpan.Zero;
        }

        return "-" + FormatMinutesSeconds(remaining);
    }

    internal static IReadOnlyList<double> CompactCoreLoads(IReadOnlyList<double>? cores, int maxBuckets = 16)
    {
        if (cores is null || cores.Count == 0 || maxBuckets <= 0)
        {
            return Array.Empty<double>();
        }

        // With few enough cores each load is returned as is, clamped to 0..100, and non-finite
        // readings become 0.
        if (cores.Count <= maxBuckets)
        {
            return cores.Select(static v => double.IsFinite(v) ? Math.Clamp(v, 0, 100) : 0).ToArray();
        }

        var result = new double[maxBuckets];
        // With more cores than buckets, each bucket averages a contiguous run. For 24 cores and 16
        // buckets the size is 1.5, so buckets take cores [0,1), [1,3), [3,4)… alternating one and
        // two cores, and the last takes [22,24).
        var bucketSize = cores.Count / (double)maxBuckets;
        for (var i = 0; i < maxBuckets; i++)
        {
            var start = (int)Math.Floor(i * bucketSize);
            var end = Math.Min(cores.Count, (int)Math.Floor((i + 1) * bucketSize));
            if (end <= start)
            {
                end = Math.Min(cores.Count, start + 1);
            }

            double sum = 0;
            for (var j = start; j < end; j++)
            {
                sum += double.IsFinite(cores[j]) ? Math.Clamp(cores[j], 0, 100) : 0;
            }

            // Divides by the actual number of cores in the bucket, so one- and two-core buckets
            // are both plain averages.
            result[i] = sum / Math.Max(1, end - start);
        }

        return result;
    }

    internal static string FormatTransferRate(double bytesPerSec)
    {
        // Zero, negative and non-finite rates all show as "0 KB/s" rather than bytes.
        if (!double.IsFinite(bytesPerSec) || bytesPerSec <= 0)
        {
            return "0 KB/s";
        }

        if (bytesPerSec < 1024)
        {
            return $"{bytesPerSec:0} B/s";
        }

        var kb = bytesPerSec / 1024;
        // Units switch at 1000 rather than 1024, so values stay within three digits: 1,500,000 B/s
        // is 1464.8 KB, which shows as "1.4 MB/s".
        if (kb < 1000)
        {
            return $"{kb:0} KB/s";
        }

        var mb = kb / 1024;
        if (mb < 1000)
        {
            return $"{mb:0.0} MB/s";
        }

        var gb = mb / 1024;
        return $"{gb:0.00} GB/s";
    }

    internal static string FormatMemorySummary(long usedBytes, long totalBytes)
    {
        if (totalBytes <= 0)
        {
            return "— / — GB";
        }

        // Uses 1024³ bytes per GB. Used shows one decimal and total up to two, so 16 GiB total
        // with 8.5 used shows "8.5 / 16 GB".
        var usedGb = Math.Max(0, usedBytes) / (1024.0 * 1024 * 1024);
        var totalGb = totalBytes / (1024.0 * 1024 * 1024);
        return $"{usedGb:0.0} / {totalGb:0.##} GB";
    }

    internal static string FormatStorageSummary(long usedBytes, long totalBytes)
    {
        if (totalBytes <= 0)
        {
            return "— / — GB";
        }

        // Totals of 900 GiB or more switch to TB (1024⁴ bytes). A 1,000,000,000,000-byte disk is
        // about 931 GiB, so it shows as "… / 0.9 TB".
        if (totalBytes >= 900L * 1024 * 1024 * 1024)
        {
            var usedTb = Math.Max(0, usedBytes) / (1024.0 * 1024 * 1024 * 1024);
            var totalTb = totalBytes / (1024.0 * 1024 * 1024 * 1024);
            return $"{usedTb:0.0} / {totalTb:0.0} TB";
        }

        var usedGb = Math.Max(0, usedBytes) / (1024.0 * 1024 * 1024);
        var gb = totalBytes / (1024.0 * 1024 * 1024);
        return $"{usedGb:0} / {gb:0} GB";
    }

    internal static bool ShouldRemoveShelfItemAfterDrag(System.Windows.DragDropEffects effect, bool existsOnDisk)
    {
        // Any completed drop effect removes the item, as does a file that no longer exists. Only a
        // cancelled drag of a file still on disk keeps it.
        return effect != System.Windows.DragDropEffects.None || !existsOnDisk;
    }

    internal static bool RemoveShelfPath(IList<string> shelfFiles, string? path)
    {
        if (shelfFiles is null || string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var removed = false;
        // Walks backwards so that RemoveAt does not shift unvisited items. Every case-insensitive
        // match is removed, not only the first.
        for (var i = shelfFiles.Count - 1; i >= 0; i--)
        {
            if (string.Equals(shelfFiles[i], path, StringComparison.OrdinalIgnoreCase))
            {
                shelfFiles.RemoveAt(i);
                removed = true;
            }
        }

        return removed;
    }

    internal enum PomodoroPhaseKind
    {
        Focus,
        ShortBreak,
        LongBreak,
    }
}
