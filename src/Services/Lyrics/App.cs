/*
 * Keeps the desktop lyrics display preferences in a JSON file under the user's application data
 * folder, and exposes them through one static, process-wide instance. Load replaces that instance
 * from disk and falls back to a fresh default instance when the file is missing, holds null or
 * cannot be read. Save writes the instance to a temporary file and then moves it over the target.
 * Both methods take the same lock, so a load and a save never interleave. The file also declares a
 * record that bundles a track's metadata and playback state.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Net.Http;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Windows.Threading;
using System.Runtime.Versioning;
using System.Windows.Interop;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using Microsoft.Win32;

namespace SydaFen.Services.Lyrics
{
    public sealed class DesktopLyricsSettings
    {
        /// <summary>
        /// Resolves to ApplicationData\MomiDesk\lyrics-settings.json, and both Load and Save use
        /// only this path.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MomiDesk", "lyrics-settings.json");
        /// <summary>
        /// Only Load and Save take this lock; reads of Current and writes to individual properties
        /// go through it unguarded.
        /// </summary>
        private static readonly object SyncLock = new object();

        [System.Text.Json.Serialization.JsonPropertyName("Enabled")] public bool Enabled { get; set; } = true;
        [System.Text.Json.Serialization.JsonPropertyName("Opacity")] public double Opacity { get; set; } = 0.95;
        [System.Text.Json.Serialization.JsonPropertyName("Mode")] public string Mode { get; set; } = "Floating";
        [System.Text.Json.Serialization.JsonPropertyName("Locked")] public bool Locked { get; set; } = false;
        [System.Text.Json.Serialization.JsonPropertyName("MonitorIndex")] public int MonitorIndex { get; set; } = -1;
        [System.Text.Json.Serialization.JsonPropertyName("FontFamily")] public string FontFamily { get; set; } = "Microsoft YaHei UI";
        [System.Text.Json.Serialization.JsonPropertyName("FontSize")] public double FontSize { get; set; } = 17;
        [System.Text.Json.Serialization.JsonPropertyName("TranslationFontSize")] public double TranslationFontSize { get; set; } = 12;
        [System.Text.Json.Serialization.JsonPropertyName("TextColor")] public string TextColor { get; set; } = "#E2E8F0";
        [System.Text.Json.Serialization.JsonPropertyName("HighlightColor")] public string HighlightColor { get; set; } = "#38BDF8";
        [System.Text.Json.Serialization.JsonPropertyName("TranslationColor")] public string TranslationColor { get; set; } = "#94A3B8";
        [System.Text.Json.Serialization.JsonPropertyName("TextAlignment")] public string TextAlignment { get; set; } = "Left";
        [System.Text.Json.Serialization.JsonPropertyName("StylePreset")] public int StylePreset { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("Scale")] public double Scale { get; set; } = 1.0;
        [System.Text.Json.Serialization.JsonPropertyName("AutoHideWhenNoPlayback")] public bool AutoHideWhenNoPlayback { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("CoverPosition")] public string CoverPosition { get; set; } = "Left";
        [System.Text.Json.Serialization.JsonPropertyName("ShowSpectrum")] public bool ShowSpectrum { get; set; } = true;
        [System.Text.Json.Serialization.JsonPropertyName("PreferredProvider")] public string PreferredProvider { get; set; } = "Auto";
        [System.Text.Json.Serialization.JsonPropertyName("OnlineEnabled")] public bool OnlineEnabled { get; set; } = true;
        /// <summary>
        /// These stay null until a value is assigned, and are then serialized as JSON null.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("WindowX")] public double? WindowX { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("WindowY")] public double? WindowY { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("WindowWidth")] public double WindowWidth { get; set; } = 580;
        [System.Text.Json.Serialization.JsonPropertyName("WindowHeight")] public double WindowHeight { get; set; } = 88;

        /// <summary>
        /// Load assigns a new object here rather than updating the old one, so any reference taken
        /// before a Load keeps the old values.
        /// </summary>
        public static DesktopLyricsSettings Current { get; set; } = new DesktopLyricsSettings();

        public static void Load()
        {
            lock (SyncLock)
            {
                try
                {
                    if (File.Exists(SettingsPath))
                    {
                        // Matching is case-insensitive, and properties missing from the JSON keep
                        // their initializer defaults. For example, a file holding only
                        // {"opacity":0.5} yields Opacity 0.5 while Enabled stays true.
                        var t = JsonSerializer.Deserialize<DesktopLyricsSettings>(File.ReadAllText(SettingsPath),
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        // A file holding the JSON literal null deserializes to null and falls
                        // through to the defaults below; the return skips that reset on success.
                        if (t != null) { Current = t; return; }
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception type name is logged, and control then falls through to
                    // the defaults.
                    App.Log($"(lyrics-settings) load failed: {ex.GetType().Name}");
                }
                // Reached when the file is missing, deserializes to null or throws; whatever
                // Current held before is discarded.
                Current = new DesktopLyricsSettings();
            }
        }

        public static void Save()
        {
            lock (SyncLock)
            {
                try
                {
                    // Creates the MomiDesk folder on first save, and does nothing if it already
                    // exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                    var json = JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true });
                    var tmp = SettingsPath + ".tmp";
                    // The JSON goes to the .tmp file first, so a failure while writing leaves the
                    // existing settings file untouched.
                    File.WriteAllText(tmp, json);
                    // The overwrite flag lets the move replace an existing settings file in one
                    // step.
                    File.Move(tmp, SettingsPath, true);
                }
                catch (Exception ex)
                {
                    // Errors are swallowed after logging, so the caller cannot tell that the file
                    // was not updated, and Current stays as it was in memory.
                    App.Log($"(lyrics-settings) save failed: {ex.GetType().Name}");
                }
            }
        }
    }

    /// <summary>
    /// The trailing parameters are optional and default to empty strings, a zero Duration and the
    /// default DateTimeOffset.
    /// </summary>
    internal sealed record FallbackMediaSnapshot(
        string Title,
        string Artist,
        string Album,
        string Source,
        bool IsPlaying,
        bool HasLiveTitle,
        string TrackId = "",
        string CoverUrl = "",
        TimeSpan Duration = default,
        DateTimeOffset StartedAtUtc = default);
}
