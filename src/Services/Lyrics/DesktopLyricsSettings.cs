/*
 * Holds the floating lyrics window's settings as one static Current instance, backed by a JSON
 * file under the user's roaming application-data folder. Load replaces Current with the file's
 * contents. If the file is missing, holds null or fails to read, Load uses a fresh default
 * instance instead. Save writes Current back through a temporary file. Both take the same lock, so
 * a load and a save never overlap on the file. Property initializers also supply values for keys
 * absent from the file, because deserialization starts from a default-constructed instance.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydaFen.Services.Lyrics
{
    /// <summary>
    /// 桌面歌词浮窗的本地配置。
    /// 持久化到 %AppData%\MomiDesk\lyrics-settings.json。
    /// </summary>
    public sealed class DesktopLyricsSettings
    {
        /// <summary>
        /// Resolved once when the type initializes, so the path stays fixed for the rest of the
        /// process.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MomiDesk", "lyrics-settings.json");

        /// <summary>
        /// Serializes Load and Save against each other so the temporary file and the final file are
        /// never touched by both at once.
        /// </summary>
        private static readonly object SyncLock = new();

        /// <summary>当前内存视图。</summary>
        public static DesktopLyricsSettings Current { get; set; } = new();

        /// <summary>总开关。默认 true。</summary>
        [JsonPropertyName("Enabled")]
        public bool Enabled { get; set; } = true;

        /// <summary>风格预设编号，默认 1。</summary>
        [JsonPropertyName("StylePreset")]
        public int StylePreset { get; set; } = 1;

        /// <summary>窗体背景不透明度，0.0–1.0。</summary>
        [JsonPropertyName("Opacity")]
        public double Opacity { get; set; } = 0.95;

        /// <summary>窗口模式，默认 Floating。</summary>
        [JsonPropertyName("Mode")]
        public string Mode { get; set; } = "Floating";

        /// <summary>目标显示器索引。-1=主屏。</summary>
        [JsonPropertyName("MonitorIndex")]
        public int MonitorIndex { get; set; } = -1;

        /// <summary>歌词正文字体族，默认 Microsoft YaHei UI。</summary>
        [JsonPropertyName("FontFamily")]
        public string? FontFamily { get; set; } = "Microsoft YaHei UI";

        /// <summary>歌词正文字号，默认 17。</summary>
        [JsonPropertyName("FontSize")]
        public double FontSize { get; set; } = 17;

        /// <summary>翻译行字号，默认 12。</summary>
        [JsonPropertyName("TranslationFontSize")]
        public double TranslationFontSize { get; set; } = 12;

        /// <summary>主歌词颜色（#RRGGBB），默认 #E2E8F0。</summary>
        [JsonPropertyName("TextColor")]
        public string? TextColor { get; set; } = "#E2E8F0";

        /// <summary>当前行高亮色（#RRGGBB），默认 #38BDF8。</summary>
        [JsonPropertyName("HighlightColor")]
        public string? HighlightColor { get; set; } = "#38BDF8";

        /// <summary>翻译颜色（#RRGGBB），默认 #94A3B8。</summary>
        [JsonPropertyName("TranslationColor")]
        public string? TranslationColor { get; set; } = "#94A3B8";

        /// <summary>文字对齐方式，默认 Left。</summary>
        [JsonPropertyName("TextAlignment")]
        public string? TextAlignment { get; set; } = "Left";

        /// <summary>缩放倍数，默认 0.8。</summary>
        [JsonPropertyName("Scale")]
        public double Scale { get; set; } = 0.8;

        /// <summary>封面位置，默认 Left。</summary>
        [JsonPropertyName("CoverPosition")]
        public string? CoverPosition { get; set; } = "Left";

        /// <summary>频谱动效开关。</summary>
        [JsonPropertyName("ShowSpectrum")]
        public bool ShowSpectrum { get; set; } = true;

        /// <summary>首选歌词源，默认 Auto。</summary>
        [JsonPropertyName("PreferredProvider")]
        public string? PreferredProvider { get; set; } = "Auto";

        /// <summary>抓歌词时是否允许访问网络。</summary>
        [JsonPropertyName("OnlineEnabled")]
        public bool OnlineEnabled { get; set; } = true;

        /// <summary>在线歌词源（LRCLIB 式接口）的基地址；可指向本机。</summary>
        [JsonPropertyName("OnlineBaseAddress")]
        public string? OnlineBaseAddress { get; set; } = "https://lrclib.net/";

        /// <summary>浮窗是否锁定位置。</summary>
        [JsonPropertyName("Locked")]
        public bool Locked { get; set; }

        /// <summary>无播放时自动隐藏浮窗。</summary>
        [JsonPropertyName("AutoHideWhenNoPlayback")]
        public bool AutoHideWhenNoPlayback { get; set; }

        /// <summary>浮窗位置 X（像素）。null=默认位置。</summary>
        [JsonPropertyName("WindowX")]
        public double? WindowX { get; set; }

        /// <summary>浮窗位置 Y（像素）。null=默认位置。</summary>
        [JsonPropertyName("WindowY")]
        public double? WindowY { get; set; }

        /// <summary>浮窗宽度（像素），默认 580。</summary>
        [JsonPropertyName("WindowWidth")]
        public double WindowWidth { get; set; } = 580;

        /// <summary>浮窗高度（像素），默认 88。</summary>
        [JsonPropertyName("WindowHeight")]
        public double WindowHeight { get; set; } = 88;

        public static void Load()
        {
            lock (SyncLock)
            {
                try
                {
                    if (File.Exists(SettingsPath))
                    {
                        var json = File.ReadAllText(SettingsPath);
                        // Case-insensitive matching lets differently cased keys still bind;
                        // unknown keys are ignored and missing keys keep their initializer values.
                        var loaded = JsonSerializer.Deserialize<DesktopLyricsSettings>(json, new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });
                        // A file containing the JSON literal null deserializes to null, which
                        // falls through to the default instance below.
                        if (loaded is not null)
                        {
                            Current = loaded;
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception type name is logged; execution then continues below, so a
                    // corrupt or unreadable file still yields defaults.
                    App.Log($"(lyrics-settings) load failed: {ex.GetType().Name}");
                }
                // Reached on a missing file, a null result or any exception; whatever Current held
                // before is discarded.
                Current = new DesktopLyricsSettings();
            }
        }

        public static void Save()
        {
            lock (SyncLock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                    // Serializes Current as it is at this moment; property names come from the
                    // JsonPropertyName attributes.
                    var json = JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true });
                    // 原子写：先写临时再 Move，避免进程在写一半时被杀留下坏 JSON。
                    var tmp = SettingsPath + ".tmp";
                    File.WriteAllText(tmp, json);
                    // overwrite: true replaces an existing settings file; if the move throws, the
                    // .tmp file is left behind and overwritten by the next Save.
                    File.Move(tmp, SettingsPath, overwrite: true);
                }
                catch (Exception ex)
                {
                    // Failures are only logged; the caller gets no signal and Current keeps its
                    // in-memory values.
                    App.Log($"(lyrics-settings) save failed: {ex.GetType().Name}");
                }
            }
        }
    }
}
