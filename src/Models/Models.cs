/*
 * Holds the data the shell works with: launchable apps and file-search hits, dock entries that mix
 * saved fields with live window state, and one flat settings object whose property initializers
 * are its defaults. AppItem and DockItem raise PropertyChanged only from a few setters, so bound
 * views refresh when an icon or running or flashing state changes. Members marked JsonIgnore are
 * skipped by System.Text.Json, so icons and window handles never reach the settings JSON. A
 * DockItem comes from an AppItem through FromApp or is a named placeholder from Special.
 * AppSettings.DockItemsForPersist maps the live dock list through ClonePersist, so only the saved
 * fields are copied.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Text.Json.Serialization;

namespace SydaFen.Models;

/// <summary>
/// Only Icon raises PropertyChanged. Name, TargetPath and the other plain properties change
/// silently, so a binding to them will not refresh if they are reassigned after the item is shown.
/// </summary>
public class AppItem : INotifyPropertyChanged
{
    public string Name { get; set; } = string.Empty;
    public string TargetPath { get; set; } = string.Empty;
    public string Arguments { get; set; } = string.Empty;
    public string IconFallbackPath { get; set; } = string.Empty;
    /// <summary>搜索命中时的辅助文本。</summary>
    public string Keywords { get; set; } = string.Empty;
    /// <summary>
    /// 应用来源（如 "Steam"）。
    /// </summary>
    public string Source { get; set; } = string.Empty;

    private ImageSource? _icon;
    /// <summary>
    /// 运行时专用（JsonIgnore）。
    /// </summary>
    [JsonIgnore]
    public ImageSource? Icon
    {
        get => _icon;
        // Raises on every assignment, even when the same image is assigned again. DockItem's
        // IsRunning and IsFlashing compare first.
        set { _icon = value; Raise(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the calling property's name, so the Icon setter raises "Icon". A
    /// null name becomes an empty string, which WPF reads as "all properties changed".
    /// </summary>
    private void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name ?? string.Empty));

    /// <summary>
    /// Lets a list or text element that shows the item directly display its Name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// 全局文件搜索结果项。
/// </summary>
public sealed class FileSearchResultItem : AppItem
{
    /// <summary>
    /// These three are init-only, so they are fixed once the search hit is built, while the
    /// inherited AppItem members stay settable.
    /// </summary>
    public bool IsDirectory { get; init; }
    public long FileSize { get; init; }
    /// <summary>用于显示的路径。</summary>
    public string DisplayPath { get; init; } = string.Empty;
}

/// <summary>
/// Dock entry with two groups of members. The saved ones are Name, TargetPath, Arguments, IsSpecial
/// and SpecialKey. The others, marked JsonIgnore, are only kept while the program runs. They are
/// Icon, IsRunning, IsEphemeral, IsFlashing, Windows, Pid and WindowTitle.
/// </summary>
public class DockItem : INotifyPropertyChanged
{
    public string Name { get; set; } = string.Empty;
    public string TargetPath { get; set; } = string.Empty;
    public string Arguments { get; set; } = string.Empty;
    /// <summary>
    /// Set by Special; such entries carry a SpecialKey and a Name but leave TargetPath and
    /// Arguments empty.
    /// </summary>
    public bool IsSpecial { get; set; }
    public string SpecialKey { get; set; } = string.Empty;
    private ImageSource? _icon;
    [JsonIgnore]
    public ImageSource? Icon
    {
        get => _icon;
        // Like AppItem.Icon, this raises on every assignment without comparing to the old image.
        set { _icon = value; Raise(); }
    }

    private bool _isRunning;
    /// <summary>
    /// 是否有正在运行的窗口。
    /// </summary>
    [JsonIgnore]
    public bool IsRunning
    {
        get => _isRunning;
        // The equality check means setting the same state again, for example on each status poll,
        // raises no event and causes no rebinding.
        set { if (_isRunning != value) { _isRunning = value; Raise(); } }
    }

    /// <summary>
    /// 是否由「最近使用」临时生成（不写入 DockItems 持久化）。
    /// </summary>
    [JsonIgnore]
    public bool IsEphemeral { get; set; }

    private bool _isFlashing;
    /// <summary>
    /// 是否处于提醒闪烁状态。
    /// </summary>
    [JsonIgnore]
    public bool IsFlashing
    {
        get => _isFlashing;
        // Same guard as IsRunning: only a real change between true and false notifies.
        set { if (_isFlashing != value) { _isFlashing = value; Raise(); } }
    }

    /// <summary>
    /// 与该应用关联的窗口句柄（HWND）。仅运行期有效。
    /// </summary>
    [JsonIgnore]
    public List<nint> Windows { get; set; } = new();

    /// <summary>关联进程 PID（运行期有效）。</summary>
    [JsonIgnore]
    public uint Pid { get; set; }

    /// <summary>关联窗口标题（运行期有效）。</summary>
    [JsonIgnore]
    public string WindowTitle { get; set; } = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Same pattern as AppItem.Raise: the caller's property name, or an empty string meaning every
    /// property.
    /// </summary>
    private void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name ?? string.Empty));

    public DockItem() { }

    /// <summary>
    /// Builds a placeholder entry: IsSpecial is true, key and name come from the arguments, and
    /// path and arguments stay empty.
    /// </summary>
    public static DockItem Special(string key, string name)
        => new DockItem { IsSpecial = true, SpecialKey = key, Name = name };

    /// <summary>
    /// Copies only Name, TargetPath, Arguments and Icon. Keywords, Source and IconFallbackPath are
    /// dropped, and the result is neither special nor ephemeral.
    /// </summary>
    public static DockItem FromApp(AppItem app) => new DockItem
    {
        Name = app.Name,
        TargetPath = app.TargetPath,
        Arguments = app.Arguments,
        Icon = app.Icon
    };

    /// <summary>
    /// 用于写入设置文件的克隆。
    /// 移除运行时专用的 Icon / Windows 等字段，避免将图像序列化到 JSON。
    /// </summary>
    public DockItem ClonePersist() => new DockItem
    {
        Name = Name,
        TargetPath = TargetPath,
        Arguments = Arguments,
        IsSpecial = IsSpecial,
        SpecialKey = SpecialKey
    };
}

/// <summary>
/// A plain settings object with no change notification. When the JSON lacks a property,
/// System.Text.Json leaves the initializer value in place, so each initializer here is the default
/// for older or partial files.
/// </summary>
public class AppSettings
{
    public bool HideTaskbarOnStart { get; set; } = true;
    public bool AutoStartWithWindows { get; set; } = false;
    /// <summary>
    /// Stored as free text. Nothing here checks it against the values listed in the trailing
    /// comment.
    /// </summary>
    public string TaskbarHideMode { get; set; } = "auto"; // auto | fullscreen | always | show
    public double? ClockWidgetLeft { get; set; }
    public double? ClockWidgetTop { get; set; }
    public double? WeatherWidgetLeft { get; set; }
    public double? WeatherWidgetTop { get; set; }
    /// <summary>
    /// DockMaxScale (1.8) and DockIconScale (1.0) are separate settings with separate defaults.
    /// </summary>
    public double DockMaxScale { get; set; } = 1.8;
    public double DockIconScale { get; set; } = 1.0;
    /// <summary>
    /// Dock 布局版本。
    /// </summary>
    public int DockLayoutVersion { get; set; } = 3;
    public double DockOpacity { get; set; } = 0.8;
    /// <summary>
    /// 顶部菜单栏的窗口级整体不透明度，默认 0.7。
    /// </summary>
    public double MenuBarOpacity { get; set; } = 0.7;
    /// <summary>时钟微件整体不透明度，默认 0.8。</summary>
    public double ClockWidgetOpacity { get; set; } = 0.8;
    /// <summary>天气卡片整体不透明度，默认 0.8。</summary>
    public double WeatherWidgetOpacity { get; set; } = 0.8;
    public bool ShowClockWidget { get; set; } = true;
    public bool ShowWeatherWidget { get; set; } = true;
    /// <summary>
    /// WeatherCity, WeatherLat and WeatherLon are independent properties; nothing in this class
    /// keeps the coordinates in step with the city name.
    /// </summary>
    public string WeatherCity { get; set; } = "北京";
    public double WeatherLat { get; set; } = 39.9042;
    public double WeatherLon { get; set; } = 116.4074;
    public bool WeatherAutoLocate { get; set; } = true;
    public int LaunchpadIconSize { get; set; } = 112;
    /// <summary>缓存目录上次成功清理（UTC）。</summary>
    public DateTime CacheLastCleanUtc { get; set; } = DateTime.MinValue;
    /// <summary>是否自动清理各应用的临时缓存目录。</summary>
    public bool CacheAutoCleanEnabled { get; set; } = false;
    /// <summary>物理内存使用率达到该百分比时自动压缩后台进程工作集。</summary>
    public int MemoryAutoCleanThreshold { get; set; } = 85;
    /// <summary>是否自动在高负载时压缩后台进程工作集。</summary>
    public bool MemoryAutoCleanEnabled { get; set; } = false;
    /// <summary>CPU 调度模式：Smart（前台加权）/ PCoreHigh（P 核高优先）。</summary>
    public string CpuSchedulerMode { get; set; } = "Smart";
    /// <summary>是否启用前台窗口 CPU 优先级微调。</summary>
    public bool CpuForegroundBoostEnabled { get; set; } = true;

    // ---- 全局/外观渐变 ----
    /// <summary>
    /// 全局玻璃渐变不透明度：menubar / Dock / 时钟天气微件共用。
    /// </summary>
    public double GlobalSurfaceOpacity { get; set; } = 0.62;
    /// <summary>
    /// Defaults to 0, while DockLayoutVersion defaults to 3, so a file that lacks this field reads
    /// back as 0.
    /// </summary>
    public int AppearanceVersion { get; set; }

    // ---- 桌面文件区 自定义渐变 ----
    /// <summary>为 true 时使用全局渐变，否则使用 FileZoneOpacityOverride。</summary>
    public bool FileZoneUseGlobalOpacity { get; set; } = true;
    public double FileZoneOpacityOverride { get; set; } = 0.62;

    // ---- 时钟天气微件 自定义渐变 ----
    public bool WidgetUseGlobalOpacity { get; set; } = true;
    /// <summary>
    /// Both override values default to 0.62, the same as GlobalSurfaceOpacity, so turning off the
    /// matching Use…GlobalOpacity flag changes nothing visible until the override is edited.
    /// </summary>
    public double WidgetOpacityOverride { get; set; } = 0.62;
    /// <summary>微件文字透明度（0~1）。</summary>
    public double WidgetTextOpacity { get; set; } = 0.9;

    /// <summary>
    /// ThemeBlurRadius, GlassBlurRadius and WorkbenchBlurRadius all default to 36 but are stored
    /// and read independently.
    /// </summary>
    public string ThemePresetId { get; set; } = "liquid";
    public string ThemePaletteColor { get; set; } = "#7FB2FF";
    public double ThemeBlurRadius { get; set; } = 36;
    public double ThemeOpacity { get; set; } = 0.65;
    public bool FollowSystemTheme { get; set; } = true;
    public string CustomThemeJson { get; set; } = string.Empty;
    /// <summary>窗口背景材质（如 acrylic）。</summary>
    public string BackdropType { get; set; } = "acrylic";
    /// <summary>
    /// The default set compares ids ignoring case, so "App" and "app" count as the same hidden
    /// entry.
    /// </summary>
    public HashSet<string> LaunchpadHiddenIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool LaunchpadIncludeDesktopShortcuts { get; set; } = true;
    public bool LaunchpadHideBrokenShortcuts { get; set; } = true;
    public bool LaunchpadShowSystemTools { get; set; }
    public bool LaunchpadIncludeStoreApps { get; set; }
    /// <summary>启动台是否开启 Everything 全盘文件搜索。</summary>
    public bool LaunchpadEnableEverythingSearch { get; set; } = true;
    public bool HideDesktopIcons { get; set; } = true;
    public bool ShowFileZone { get; set; } = true;
    /// <summary>自由浮窗折叠状态（默认展开）。</summary>
    public bool FileZoneCollapsed { get; set; }
    /// <summary>自由浮窗显示样式：List 或 Stack。</summary>
    public string? FileZoneDisplay { get; set; }
    /// <summary>列表展开时的左上角锚点（X）。null 表示使用默认位置。</summary>
    public double? FileZoneAnchorX { get; set; }
    /// <summary>列表展开时的左上角锚点（Y）。null 表示使用默认位置。</summary>
    public double? FileZoneAnchorY { get; set; }
    /// <summary>
    /// Stored as a string; "None" is the initial value.
    /// </summary>
    public string FileZoneEdge { get; set; } = "None";
    public double FileZoneWidth { get; set; } = 320;
    public bool FileZoneEditable { get; set; } = true;
    /// <summary>是否整理桌面文件。</summary>
    public bool OrganizeDesktopFiles { get; set; } = false;
    /// <summary>桌面文件区（自由浮窗）位置/尺寸。null 表示使用默认尺寸。</summary>
    public double? FileZoneLeft { get; set; }
    /// <summary>
    /// FileZoneTop and FileZoneHeight are null by default, like FileZoneLeft.
    /// </summary>
    public double? FileZoneTop { get; set; }
    public double? FileZoneHeight { get; set; }
    /// <summary>桌面文件区大图标视图（true=大图标视图，false=列表视图）。</summary>
    public bool FileZoneIconView { get; set; } = false;
    /// <summary>桌面自由微件列表。</summary>
    public List<WidgetInstance> Widgets { get; set; } = new();
    /// <summary>微件布局版本。</summary>
    public int WidgetsVersion { get; set; }
    /// <summary>
    /// Dock 是否已被用户自定义（拖拽重排/新增/移除）。
    /// </summary>
    public bool DockCustomized { get; set; }
    /// <summary>
    /// Holds live DockItem objects with runtime state. Serializing this list still skips the
    /// JsonIgnore members. DockItemsForPersist returns a new list of new objects, so editing that
    /// copy leaves DockItems untouched.
    /// </summary>
    public List<DockItem> DockItems { get; set; } = new();
    /// <summary>DockItems 的仅持久化投影：剥掉运行时专用的 Icon / Windows / WindowTitle / Pid。</summary>
    public List<DockItem> DockItemsForPersist() => DockItems.Select(d => d.ClonePersist()).ToList();
    /// <summary>
    /// Defaults to 0, while the pomodoro hotkeys default their modifiers to 0x3.
    /// </summary>
    public uint SnipHotkeyModifiers { get; set; }
    /// <summary>贴图热键修饰符。</summary>
    public uint PinHotkeyModifiers { get; set; }
    /// <summary>贴图热键键码（Virtual-Key）。默认 0x72 = VK_F3。</summary>
    public uint PinHotkeyKey { get; set; } = 0x72;
    public uint SnipHotkeyKey { get; set; } = 0x70; // VK_F1
    public string SnipSaveDirectory { get; set; } = string.Empty;
    /// <summary>截图保存格式：png / jpg / bmp。默认 png（无损）。</summary>
    public string SnipImageFormat { get; set; } = "png";
    /// <summary>仅在 jpg 格式下生效的画质（0-100）。</summary>
    public int SnipJpegQuality { get; set; } = 95;
    /// <summary>
    /// Free-form string like TaskbarHideMode; the trailing comment lists the expected values.
    /// </summary>
    public string DockAutoHideMode { get; set; } = "app"; // app | all | off
    /// <summary>Dock 显示延迟（毫秒）。默认 500ms。</summary>
    public int DockAutoHideDelayMs { get; set; } = 500;
    /// <summary>Dock 隐藏时底部探测条宽度（DIP）。</summary>
    public double DockRevealBandDip { get; set; } = 3;
    /// <summary>
    /// Off by default, while the neighbouring LiquidGlassEnabled defaults to true.
    /// </summary>
    public bool DockAttentionPopEnabled { get; set; }
    public bool LiquidGlassEnabled { get; set; } = true;
    public string GlassMaterialStyle { get; set; } = "liquid";
    public double GlassHighlightStrength { get; set; } = 1.0;
    public double GlassBlurRadius { get; set; } = 36;
    public double WorkbenchBlurRadius { get; set; } = 36;
    public double GlassRefractionStrength { get; set; } = 1.2;
    public double GlassSurfaceOpacity { get; set; } = 0.18;
    public double GlassSpecularShine { get; set; } = 1.3;
    public double GlassBevelDepth { get; set; } = 2.0;
    public uint PomodoroToggleHotkeyModifiers { get; set; } = 0x3; // Ctrl+Shift
    public uint PomodoroToggleHotkeyKey { get; set; } = 0x50; // VK_P
    public uint PomodoroMiniHotkeyModifiers { get; set; } = 0x3;
    public uint PomodoroMiniHotkeyKey { get; set; } = 0x4F; // VK_O
    /// <summary>番茄钟专注时长（分钟）。</summary>
    public int PomodoroFocusMinutes { get; set; } = 25;
    /// <summary>番茄钟短休息时长（分钟）。</summary>
    public int PomodoroShortBreakMinutes { get; set; } = 5;
    /// <summary>番茄钟长休息时长（分钟）。</summary>
    public int PomodoroLongBreakMinutes { get; set; } = 15;
    /// <summary>番茄钟长休息间隔（每完成几个番茄触发长休息）。</summary>
    public int PomodoroLongBreakInterval { get; set; } = 4;
    /// <summary>
    /// 剪切板历史最大保留时长（默认 7d）。
    /// 可选值示例："12h" / "1d" / "3d" / "7d" / "" （无限）。
    /// 格式：纯数字+h|H 为小时；纯数字+d|D 为天。
    /// </summary>
    public string? ClipboardRetentionPolicy { get; set; } = "7d";

    // ===================== 菜单栏模式 =====================
    /// <summary>
    /// 顶栏展示模式。
    /// <list type="bullet">
    ///   <item><c>island</c>（默认）— <b>灵动岛</b>：悬浮桌面顶部，不预留屏幕空间。</item>
    ///   <item><c>auto</c> — 把顶栏作为 <b>AppBar</b>：预留屏幕空间。</item>
    /// </list>
    /// </summary>
    public string TopBarMode { get; set; } = "island";
    /// <summary>灵动岛是否显示媒体信息。</summary>
    public bool TopIslandShowMedia { get; set; } = true;
    public bool TopIslandShowPomodoro { get; set; } = true;
    /// <summary>
    /// TopIslandShowPomodoro and TopIslandInlineLyrics default to true, like TopIslandShowMedia.
    /// TopIslandEnabledPages has no initializer, so it is null until set or loaded.
    /// </summary>
    public bool TopIslandInlineLyrics { get; set; } = true;
    /// <summary>
    /// 灵动岛启用的功能页面列表（有序）。
    /// </summary>
    public System.Collections.Generic.List<string>? TopIslandEnabledPages { get; set; }
    /// <summary>灵动岛上次停留的功能页面索引。</summary>
    public int TopIslandLastPage { get; set; } = 0;
}

/// <summary>
/// 桌面微件项。
/// </summary>
public class WidgetInstance
{
    public string Type { get; set; } = string.Empty;
    public double? Left { get; set; }
    public double? Top { get; set; }
    /// <summary>0=小 1=中 2=大。</summary>
    public int SizePreset { get; set; }
    /// <summary>微件自定义参数。</summary>
    public string? Payload { get; set; }
}
