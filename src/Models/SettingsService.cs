/*
 * Defines AppSettings, a flat bag of user preferences whose property initializers are the defaults
 * a fresh instance starts with. It also defines WidgetInstance for placed widgets. The properties
 * are grouped by area: taskbar and desktop hiding, launchpad, audio, memory and CPU tuning, glass
 * and theme appearance, widgets, file zone, dock, hotkeys, pomodoro, the top island and Stage
 * Manager. None of the setters validate ranges, so any value of the declared type can be stored.
 * The only behavior is DockItemsForPersist, which converts the live dock list into copies holding
 * just the fields meant to be saved.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using SydaFen.Models;

namespace SydaFen.Models;

/// <summary>
/// 持久化到 %AppData%\FenriNor\settings.json
/// </summary>
public class AppSettings
{
    /// <summary>
    /// This has no initializer, so a new settings object leaves auto-start off.
    /// </summary>
    public bool AutoStartWithWindows { get; set; }

    /// <summary>启动时隐藏 Windows 任务栏</summary>
    public bool HideTaskbarOnStart { get; set; } = true;

    /// <summary>任务栏隐藏方式："auto" 或 "aggressive"</summary>
    public string TaskbarHideMode { get; set; } = "auto";

    /// <summary>隐藏系统桌面图标</summary>
    public bool HideDesktopIcons { get; set; } = true;

    /// <summary>启动面板是否包含 Microsoft Store 应用（默认关闭）</summary>
    public bool LaunchpadIncludeStoreApps { get; set; }

    /// <summary>显示 Windows / system32 下的系统工具类 exe（cleanmgr.exe / taskmgr.exe / regedit.exe 等）。
    /// 默认关闭以避免普通用户误启动危险工具</summary>
    public bool LaunchpadShowSystemTools { get; set; } = false;

    /// <summary>启动台中被用户隐藏的应用 ID 集合（不区分大小写）</summary>
    public HashSet<string> LaunchpadHiddenIds { get; set; } = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>是否将桌面快捷方式纳入启动台（默认开启）</summary>
    public bool LaunchpadIncludeDesktopShortcuts { get; set; } = true;

    /// <summary>启动台是否自动隐藏目标不存在的坏快捷方式</summary>
    public bool LaunchpadHideBrokenShortcuts { get; set; } = true;

    /// <summary>启动台图标大小</summary>
    public int LaunchpadIconSize { get; set; } = 112;

    /// <summary>玻璃色散系数（0.0 关闭）。</summary>
    public double GlassDispersion { get; set; } = 0.0;

    /// <summary>AltTab 替代窗口切换的启用状态，默认不启用。</summary>
    public bool AltTabSwitcherEnabled { get; set; } = false;

    /// <summary>
    /// This is nullable with no initializer, so it stays null until a list is assigned. Any reader
    /// must handle null as well as an empty list.
    /// </summary>
    public List<string>? WorkbenchNavOrder { get; set; }
    /// <summary>音频快捷键总开关（默认关闭）。</summary>
    public bool AudioHotkeysEnabled { get; set; } = false;

    /// <summary>系统媒体键音量接管。启用后注册 VK_VOLUME_DOWN(0xAE)/VK_VOLUME_UP(0xAF)
    /// 两个全局热键并接管系统音量键；关闭则不注册，保留系统原生键。</summary>
    public bool AudioVolumeKeyTakeover { get; set; } = false;

    /// <summary>音量渐入开关（默认关闭）。</summary>
    public bool AudioFadeInEnabled { get; set; } = false;

    /// <summary>
    /// The set is seeded with three process-style names and compared ignoring case. So "taskmgr"
    /// already counts as a member, and adding a name that differs only in case leaves the set
    /// unchanged.
    /// </summary>
    public HashSet<string> StageManagerBlacklist { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        "SnippingTool",
        "ScreenClippingHost",
        "Taskmgr"
    };

    // 输出音量控制与设备阈值
    /// <summary>音量步进（百分点）。减少/增加音量快捷键的固定调整粒度，默认 2%。</summary>
    public int AudioVolumeStep { get; set; } = 2;
    /// <summary>各输出设备的音量上限（按设备键，不区分大小写）。</summary>
    public Dictionary<string, int> AudioDeviceMaxVolume { get; set; } = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>首次检测应用的处理规则。取值：<c>none</c> / <c>mute</c> / <c>preset</c>。默认：none。</summary>
    public string AudioNewAppRule { get; set; } = "none";
    /// <summary>首次处理应用时施加的预设音量百分比。默认 50。</summary>
    public int AudioNewAppPresetPercent { get; set; } = 50;
    /// <summary>已处理应用进程名集合（不区分大小写）。</summary>
    public HashSet<string> AudioKnownApps { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Its companion CacheLastCleanUtc starts at DateTime.MinValue until a time is stored.
    /// </summary>
    public bool CacheAutoCleanEnabled { get; set; } = false; // 武器库·清理缓存自动清理开关（默认关）
    /// <summary>物理内存使用率达到该百分比时自动压缩后台进程工作集。</summary>
    public int MemoryAutoCleanThreshold { get; set; } = 85;
    /// <summary>是否自动在高负载时压缩后台进程工作集。</summary>
    public bool MemoryAutoCleanEnabled { get; set; } = false;
    /// <summary>CPU 调度模式：Smart（前台加权）/ PCoreHigh（P 核高优先）。</summary>
    public string CpuSchedulerMode { get; set; } = "Smart";
    /// <summary>是否启用前台窗口 CPU 优先级微调。</summary>
    public bool CpuForegroundBoostEnabled { get; set; } = true;
    /// <summary>清理缓存上次自动清理时间（UTC）</summary>
    public System.DateTime CacheLastCleanUtc { get; set; } = System.DateTime.MinValue;
    /// <summary>全局玻璃表面不透明度（0.0-1.0）</summary>
    public double GlobalSurfaceOpacity { get; set; } = 0.62;

    /// <summary>文件专区是否跟随全局透明度：true → 走 GlobalSurfaceOpacity；false → 走 FileZoneOpacityOverride</summary>
    public bool FileZoneUseGlobalOpacity { get; set; } = true;

    /// <summary>文件专区单独不透明度（仅 UseGlobal=false 时生效）</summary>
    public double FileZoneOpacityOverride { get; set; } = 0.62;

    /// <summary>所有 Widget 是否跟随全局透明度</summary>
    public bool WidgetUseGlobalOpacity { get; set; } = true;

    /// <summary>所有 Widget 单独不透明度（仅 UseGlobal=false 时生效）</summary>
    public double WidgetOpacityOverride { get; set; } = 0.62;

    /// <summary>Widget 文字不透明度</summary>
    public double WidgetTextOpacity { get; set; } = 1.0;

    /// <summary>上次应用的外观配置版本号（用于跨版本时一次性应用视觉配置更新）</summary>
    public int AppearanceVersion { get; set; } = 0;

    /// <summary>是否启用 Liquid Glass 玻璃效果</summary>
    public bool LiquidGlassEnabled { get; set; } = true;

    /// <summary>玻璃材质风格</summary>
    public string GlassMaterialStyle { get; set; } = "liquid";

    /// <summary>玻璃高光强度</summary>
    public double GlassHighlightStrength { get; set; } = 1.0;

    /// <summary>玻璃折射强度</summary>
    public double GlassRefractionStrength { get; set; } = 1.2;

    /// <summary>玻璃表面不透明度</summary>
    public double GlassSurfaceOpacity { get; set; } = 0.18;

    /// <summary>工作台详情面板不透明度</summary>
    public double WorkbenchSurfaceOpacity { get; set; } = 0.18;

    /// <summary>玻璃背景模糊半径</summary>
    public double GlassBlurRadius { get; set; } = 36;

    /// <summary>工作台内容区背景模糊半径</summary>
    public double WorkbenchBlurRadius { get; set; } = 36;

    /// <summary>工作台文字颜色</summary>
    public string WorkbenchTextColor { get; set; } = "black";

    /// <summary>玻璃镜面高光强度</summary>
    public double GlassSpecularShine { get; set; } = 1.3;

    /// <summary>玻璃倒角深度（默认 2.0）</summary>
    public double GlassBevelDepth { get; set; } = 2.0;

    /// <summary>玻璃材质预设（默认 "liquid"）</summary>
    public string GlassPreset { get; set; } = "liquid";

    /// <summary>玻璃折射位移量（像素）</summary>
    public double GlassRefractionPx { get; set; } = 30.0;

    /// <summary>玻璃边缘宽度（像素）</summary>
    public double GlassEdgeWidthPx { get; set; } = 24.0;

    /// <summary>玻璃阴影浓度</summary>
    public double GlassShadowStrength { get; set; } = 0.30;

    /// <summary>玻璃染色层色号（"#RRGGBB"，空串表示未设置）</summary>
    public string GlassTintHex { get; set; } = "";

    /// <summary>主题 profile：主题预设 ID（如 "liquid"）</summary>
    public string ThemePresetId { get; set; } = "liquid";

    /// <summary>主题 profile：调色板主色 "#RRGGBB"</summary>
    public string ThemePaletteColor { get; set; } = "#7FB2FF";

    /// <summary>主题 profile：点缀色 accent "#RRGGBB"</summary>
    public string ThemeAccentColor { get; set; } = "#0EA5E9";

    /// <summary>主题 profile：玻璃模糊半径</summary>
    public double ThemeBlurRadius { get; set; } = 36;

    /// <summary>桌面背景类型（默认 "acrylic"）。</summary>
    public string BackdropType { get; set; } = "acrylic";

    /// <summary>主题 profile：玻璃通透度</summary>
    public double ThemeOpacity { get; set; } = 0.65;

    /// <summary>主题 profile：是否跟随系统 深色/浅色</summary>
    public bool FollowSystemTheme { get; set; } = true;

    /// <summary>主题 profile：自定义主题 JSON；空串表示未设置。</summary>
    public string CustomThemeJson { get; set; } = string.Empty;

    /// <summary>
    /// The list starts empty. Nothing here enforces one widget per type, so several entries can
    /// share the same Type.
    /// </summary>
    public List<WidgetInstance> Widgets { get; set; } = new();

    /// <summary>是否显示时钟小部件。</summary>
    public bool ShowClockWidget { get; set; } = true;
    /// <summary>时钟小部件位置 X。</summary>
    public double? ClockWidgetLeft { get; set; }
    /// <summary>时钟小部件位置 Y。</summary>
    public double? ClockWidgetTop { get; set; }

    /// <summary>是否显示天气小部件。</summary>
    public bool ShowWeatherWidget { get; set; } = true;
    /// <summary>天气城市。</summary>
    public string WeatherCity { get; set; } = "北京";
    /// <summary>天气纬度。</summary>
    public double WeatherLat { get; set; } = 39.9042;
    /// <summary>天气经度。</summary>
    public double WeatherLon { get; set; } = 116.4074;
    /// <summary>天气是否自动定位。</summary>
    public bool WeatherAutoLocate { get; set; } = true;
    /// <summary>天气小部件位置 X。</summary>
    public double? WeatherWidgetLeft { get; set; }
    /// <summary>天气小部件位置 Y。</summary>
    public double? WeatherWidgetTop { get; set; }

    // ===== 文件专区 =====
    /// <summary>是否显示文件专区。</summary>
    public bool ShowFileZone { get; set; } = true;
    /// <summary>文件专区停靠边（默认 "None"）。</summary>
    public string FileZoneEdge { get; set; } = "None";
    /// <summary>文件专区宽度（DIP）。</summary>
    public double FileZoneWidth { get; set; } = 320;
    /// <summary>文件专区是否可编辑。</summary>
    public bool FileZoneEditable { get; set; } = true;
    /// <summary>文件专区是否折叠。</summary>
    public bool FileZoneCollapsed { get; set; } = false;

    /// <summary>文件专区展示模式；null 表示默认。</summary>
    public string? FileZoneDisplay { get; set; }
    /// <summary>文件专区锚点 X。</summary>
    public double? FileZoneAnchorX { get; set; }
    /// <summary>文件专区锚点 Y。</summary>
    public double? FileZoneAnchorY { get; set; }
    /// <summary>文件专区位置 X。</summary>
    public double? FileZoneLeft { get; set; }
    /// <summary>文件专区位置 Y。</summary>
    public double? FileZoneTop { get; set; }
    /// <summary>文件专区高度（DIP）。</summary>
    public double? FileZoneHeight { get; set; }
    /// <summary>是否自动整理桌面文件到文件专区（默认关闭）。</summary>
    public bool OrganizeDesktopFiles { get; set; } = false;

    /// <summary>文件专区显示模式：true 图标视图 / false 列表视图（默认）。</summary>
    public bool FileZoneIconView { get; set; }

    /// <summary>
    /// This starts false and nothing in this class sets it. It changes only when other code assigns
    /// it or a saved value is loaded.
    /// </summary>
    public bool DockCustomized { get; set; } = false;

    /// <summary>
    /// Like AppearanceVersion, this version counter starts at 0 on a fresh settings object.
    /// </summary>
    public int WidgetsVersion { get; set; } = 0;

    /// <summary>
    /// These are two separate multipliers. At 1.0 the icon scale leaves the base size unchanged.
    /// Neither is clamped here, so zero or negative values can be stored.
    /// </summary>
    public double DockMaxScale { get; set; } = 1.8;
    public double DockIconScale { get; set; } = 1.0;
    /// <summary>截图快捷键修饰键位掩码（Windows HotkeyApi：Ctrl=0x02 / Shift=0x04 / Alt=0x01 / Win=0x08）</summary>
    public uint SnipHotkeyModifiers { get; set; }

    /// <summary>截图快捷键虚拟键码</summary>
    public uint SnipHotkeyKey { get; set; } = 0x70; // F1

    /// <summary>钉图快捷键修饰键位掩码</summary>
    public uint PinHotkeyModifiers { get; set; }

    /// <summary>钉图快捷键虚拟键码</summary>
    public uint PinHotkeyKey { get; set; } = 0x72; // F3

    /// <summary>截图保存目录；为空时使用默认目录</summary>
    public string SnipSaveDirectory { get; set; } = string.Empty;

    /// <summary>截图保存格式（"png" / "jpg"）</summary>
    public string SnipImageFormat { get; set; } = "png";
    /// <summary>JPG 保存质量 1..100（仅 jpg 生效）。</summary>
    public int SnipJpegQuality { get; set; } = 95;

    /// <summary>番茄钟开关快捷键（修饰键 + 虚拟键码）。</summary>
    public uint PomodoroToggleHotkeyModifiers { get; set; } = 0x03; // MOD_ALT | MOD_CONTROL
    /// <summary>
    /// The two defaults combine to Ctrl+Alt+P. The mask 0x03 is Alt 0x01 OR Ctrl 0x02, using the
    /// bit layout given for SnipHotkeyModifiers.
    /// </summary>
    public uint PomodoroToggleHotkeyKey { get; set; } = 0x50;      // VK_P
    /// <summary>番茄钟迷你窗快捷键（修饰键 + 虚拟键码）。</summary>
    public uint PomodoroMiniHotkeyModifiers { get; set; } = 0x03;
    /// <summary>
    /// With the same 0x03 mask this defaults to Ctrl+Alt+O, differing from the toggle hotkey only
    /// in the virtual key.
    /// </summary>
    public uint PomodoroMiniHotkeyKey { get; set; } = 0x4F;        // VK_O

    // ============================================================
    // 启动面板 Everything 搜索
    // ============================================================
    /// <summary>启用 Everything 搜索。</summary>
    public bool LaunchpadEnableEverythingSearch { get; set; } = true;

    /// <summary>工作台小赋能模块：番茄钟专注分钟数。</summary>
    public int PomodoroFocusMinutes { get; set; } = 25;
    /// <summary>工作台小赋能模块：番茄钟短休息分钟数。</summary>
    public int PomodoroShortBreakMinutes { get; set; } = 5;
    /// <summary>工作台小赋能模块：番茄钟长休息分钟数。</summary>
    public int PomodoroLongBreakMinutes { get; set; } = 15;
    /// <summary>工作台小赋能模块：每几个番茄钟进入一次长休息。</summary>
    public int PomodoroLongBreakInterval { get; set; } = 4;

    // ============================================================
    // 剪贴板历史
    // ============================================================
    public string ClipboardRetentionPolicy { get; set; } = "7d";

    // ============================================================
    // 顶栏 / 灵动岛
    // ============================================================
    /// <summary>顶栏模式（默认 "island"）。</summary>
    public string TopBarMode { get; set; } = "island";

    /// <summary>灵动岛模式下是否展示媒体卡片（默认 true）。</summary>
    public bool TopIslandShowMedia { get; set; } = true;

    /// <summary>灵动岛模式下是否展示工作台番茄钟（默认 true）。</summary>
    public bool TopIslandShowPomodoro { get; set; } = true;

    /// <summary>灵动岛模式下歌词是否内联到媒体卡片内（默认 true）。</summary>
    public bool TopIslandInlineLyrics { get; set; } = true;

    /// <summary>灵动岛最后停留的页。</summary>
    public int TopIslandLastPage { get; set; }

    /// <summary>灵动岛启用的功能页集合。</summary>
    public List<string>? TopIslandEnabledPages { get; set; }

    /// <summary>灵动岛设备别名表。</summary>
    public Dictionary<string, string>? IslandDeviceAliases { get; set; }

    /// <summary>灵动坞提醒弹跳是否启用。</summary>
    public bool DockAttentionPopEnabled { get; set; }

    /// <summary>Stage Manager：启用舞台组整理（侧边栏停靠分组窗口）。</summary>
    public bool StageManagerEnabled { get; set; } = true;
    /// <summary>Stage Manager：停靠侧。可选 "left" / "right"。</summary>
    public string StageManagerSide { get; set; } = "left";
    /// <summary>Stage Manager：侧边栏显示模式（默认 "hover"）。</summary>
    public string StageManagerDisplayMode { get; set; } = "hover";
    /// <summary>
    /// This pairs with the 12-pixel sensitivity below. While this is false, that value is still
    /// stored but documented as having no effect.
    /// </summary>
    public bool StageManagerAutoHide { get; set; } = true;   // 默认打开自动隐藏
    /// <summary>Stage Manager：自动隐藏触碰灵敏度（像素）。仅 AutoHide 开启时生效。</summary>
    public int StageManagerAutoHideSensitivity { get; set; } = 12;

    /// <summary>Stage Manager：在侧边栏每个分组下显示应用图标。</summary>
    public bool StageManagerShowAppIcons { get; set; } = true;
    /// <summary>Stage Manager：在侧边栏显示关闭按钮。</summary>
    public bool StageManagerShowCloseButton { get; set; } = true;

    /// <summary>Stage Manager：允许拖拽合并分组。</summary>
    public bool StageManagerDragMergeEnabled { get; set; } = true;
    /// <summary>Stage Manager：单击桌面即触发 Stage Manager 隐藏。</summary>
    public bool StageManagerClickDesktopToHide { get; set; } = true;

    /// <summary>Stage Manager：最多维护的分组数。</summary>
    public int StageManagerMaxGroups { get; set; } = 16;
    /// <summary>Stage Manager：每块屏幕最多同时摆出的窗口数。</summary>
    public int StageManagerMaxVisibleWindowsPerMonitor { get; set; } = 3;

    /// <summary>Stage Manager：切入/隐藏全局热键修饰键。</summary>
    public uint StageManagerHotkeyModifiers { get; set; } = 0x0001; // MOD_ALT
    /// <summary>Stage Manager：切入/隐藏全局热键虚拟键码（VK_OEM_3 `）。</summary>
    public uint StageManagerHotkeyKey { get; set; } = 0xC0;         // VK_OEM_3

    // ============================================================
    // 灵动坞自动隐藏
    // ============================================================
    public string DockAutoHideMode { get; set; } = "app";
    /// <summary>
    /// The value is in milliseconds, so the default 500 is half a second.
    /// </summary>
    public int DockAutoHideDelayMs { get; set; } = 500;
    /// <summary>
    /// The unit is device-independent pixels (1/96 inch). So 3 DIP is 3 physical pixels at 96 DPI
    /// and 4.5 at 144 DPI (150% scaling).
    /// </summary>
    public double DockRevealBandDip { get; set; } = 3;

    /// <summary>
    /// Unlike the other version counters, a fresh instance starts at 3 rather than 0, so new
    /// settings already report this layout version.
    /// </summary>
    public int DockLayoutVersion { get; set; } = 3;

    /// <summary>
    /// There is no range check here. The neighboring opacity summaries document a 0 to 1 range, so
    /// 0.8 means 80% opaque.
    /// </summary>
    public double DockOpacity { get; set; } = 0.8;
    /// <summary>菜单栏不透明度（0-1）</summary>
    public double MenuBarOpacity { get; set; } = 0.7;

    /// <summary>时钟小部件不透明度（0-1）</summary>
    public double ClockWidgetOpacity { get; set; } = 0.8;

    /// <summary>天气小部件不透明度（0-1）</summary>
    public double WeatherWidgetOpacity { get; set; } = 0.8;

    /// <summary>
    /// This is the live list, whose items may carry icons, window handles and process ids at run
    /// time. Those members are JsonIgnore, and DockItemsForPersist returns copies without them.
    /// </summary>
    public System.Collections.Generic.List<DockItem> DockItems { get; set; } = new();

    /// <summary>
    /// Each entry is projected through ClonePersist into a new list, which keeps the count and
    /// order of DockItems but shares no item objects with it. An empty dock yields an empty list,
    /// and a null element throws NullReferenceException.
    /// </summary>
    public List<DockItem> DockItemsForPersist() => DockItems.Select(d => d.ClonePersist()).ToList();
}

/// <summary>
/// Describes one placed desktop widget: its type name, an optional position, a size preset and an
/// optional type-specific JSON payload kept as text.
/// </summary>
public class WidgetInstance
{
    public string Type { get; set; } = string.Empty;  // stocks / notes / weather / clock / ...
    /// <summary>
    /// Null Left or Top means no stored position, while 0 is a real coordinate, so null and 0 mean
    /// different things.
    /// </summary>
    public double? Left { get; set; }
    public double? Top { get; set; }
    /// <summary>
    /// This is a plain int with no range check, so values outside the three listed presets can be
    /// stored.
    /// </summary>
    public int SizePreset { get; set; }                // 0=small, 1=medium, 2=large
    /// <summary>
    /// Because this is a string, its JSON is written as an escaped string value, not a nested
    /// object, when the settings are serialized.
    /// </summary>
    public string? Payload { get; set; }               // 存放类型特定的 JSON 数据
}
