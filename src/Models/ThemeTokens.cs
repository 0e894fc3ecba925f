/*
 * Describes a glass UI theme as colour strings plus blur and opacity numbers that round-trip
 * through System.Text.Json under the lowercase names set by JsonPropertyName. ThemeTokens owns one
 * SurfaceTokens, one TypographyTokens and one AccentTokens, and its Clone copies all three so a
 * copy never shares them with the original. Static factories build the built-in presets, and
 * Palette derives every colour from a single hex value normalized by NormalizeColor.
 * ThemeColorHelper turns #RGB, #RRGGBB and #AARRGGBB strings into WPF Colors and frozen brushes,
 * and turns Colors back into strings.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Linq;
using System.Windows.Media;

namespace SydaFen.Models
{
    public sealed class ThemeTokens
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("isDark")]
        public bool IsDark { get; set; }

        /// <summary>
        /// When the JSON has no surface key, this default instance stays in place, so a partial
        /// theme file still gets the SurfaceTokens defaults; the same holds for typography and
        /// accent below.
        /// </summary>
        [JsonPropertyName("surface")]
        public SurfaceTokens Surface { get; set; } = new SurfaceTokens();

        [JsonPropertyName("typography")]
        public TypographyTokens Typography { get; set; } = new TypographyTokens();

        [JsonPropertyName("accent")]
        public AccentTokens Accent { get; set; } = new AccentTokens();

        /// <summary>
        /// Scalars are copied directly and each sub-object through its own Clone, so changing a
        /// colour on the copy leaves the original untouched; strings are immutable and need no
        /// copy.
        /// </summary>
        public ThemeTokens Clone()
        {
            return new ThemeTokens
            {
                Id         = this.Id,
                Name       = this.Name,
                IsDark     = this.IsDark,
                Surface    = this.Surface.Clone(),
                Typography = this.Typography.Clone(),
                Accent     = this.Accent.Clone()
            };
        }

        /// <summary>
        /// The options are built on each call and set only WriteIndented, so property names come
        /// from the attributes, e.g. {"id":"palette","surface":{"bg":"#667FB2FF"}}; static presets
        /// and constants are not written.
        /// </summary>
        public string ToJson(bool indented = true)
        {
            var options = new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = indented
            };
            return System.Text.Json.JsonSerializer.Serialize(this, options);
        }

        /// <summary>
        /// Default options are used, so keys must match the attribute names in exact case and
        /// unknown keys are ignored; malformed text or any other exception returns null, and so
        /// does the JSON literal null.
        /// </summary>
        public static ThemeTokens? FromJson(string json)
        {
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<ThemeTokens>(json);
            }
            catch
            {
                return null;
            }
        }

        // ---- 便捷预设 ----

        public const string DefaultAccentColor = "#0EA5E9";
        /// <summary>
        /// NormalizeColor falls back to this value when its input is not 3, 6 or 8 hex digits, so
        /// Palette() with no argument uses this colour.
        /// </summary>
        public const string DefaultPaletteColor = "#7FB2FF";

        /// <summary>清澈白玻璃：更透明的纯白玻璃，降低背景色压制</summary>
        public static ThemeTokens ClearWhiteGlass()
        {
            // Eight-digit colours are #AARRGGBB with alpha first, which is how ParseHex reads
            // them; Glow is DefaultAccentColor with alpha 0x4D (77/255, about 30%), and Hover uses
            // alpha 0x24 (36/255, about 14%).
            return new ThemeTokens
            {
                Id     = "clear_white",
                Name   = "清澈白玻璃",
                IsDark = false,
                Surface = new SurfaceTokens
                {
                    Bg      = "#C2FAFCFF", // 透明度 76%（C2）的纯白
                    Blur    = 40.0,
                    Opacity = 0.76,
                    Border  = "#DBFFFFFF",
                    Shadow  = "#2B0F172A"
                },
                Typography = new TypographyTokens
                {
                    Primary   = "#000000", // 极简黑主色
                    Secondary = "#000000", // 极简黑辅色
                    Shadow    = "#00000000"
                },
                Accent = new AccentTokens
                {
                    Main  = DefaultAccentColor,
                    Glow  = "#4D0EA5E9",
                    Hover = "#240EA5E9"
                }
            };
        }

        /// <summary>透镜冰蓝：白玻璃+轻微冰蓝色背景</summary>
        public static ThemeTokens LensIceBlue()
        {
            // Shares its typography and accent with ClearWhiteGlass; only the surface colours,
            // blur and opacity differ.
            return new ThemeTokens
            {
                Id     = "lens_ice",
                Name   = "透镜冰蓝",
                IsDark = false,
                Surface = new SurfaceTokens
                {
                    Bg      = "#ADEBF6FF", // 半透明冰蓝
                    Blur    = 42.0,
                    Opacity = 0.64,
                    Border  = "#CCFFFFFF",
                    Shadow  = "#380E60A8"
                },
                Typography = new TypographyTokens
                {
                    Primary   = "#000000",
                    Secondary = "#000000",
                    Shadow    = "#00000000"
                },
                Accent = new AccentTokens
                {
                    Main  = DefaultAccentColor,
                    Glow  = "#4D0EA5E9",
                    Hover = "#240EA5E9"
                }
            };
        }

        /// <summary>液态玻璃：半透明玻璃容器，极简黑统一排版，可选深色变体</summary>
        public static ThemeTokens LiquidDroplet(bool isDark = false)
        {
            // isDark switches only the surface values and the IsDark flag; typography stays black
            // and Id stays "liquid" in both variants, so Id alone does not tell them apart.
            return new ThemeTokens
            {
                Id     = "liquid",
                Name   = "液态玻璃",
                IsDark = isDark,
                Surface = new SurfaceTokens
                {
                    Bg      = isDark ? "#38182232" : "#50FFFFFF",
                    Blur    = 36.0,
                    Opacity = isDark ? 0.65 : 0.55,
                    Border  = isDark ? "#40FFFFFF" : "#70FFFFFF",
                    Shadow  = isDark ? "#40000000" : "#20000000"
                },
                Typography = new TypographyTokens
                {
                    Primary   = "#000000",
                    Secondary = "#000000",
                    Shadow    = "#00000000"
                },
                Accent = new AccentTokens
                {
                    Main  = DefaultAccentColor,
                    Glow  = "#4D0EA5E9",
                    Hover = "#240EA5E9"
                }
            };
        }

        /// <summary>调色盘：以所选颜色为底色的玻璃主题，强调色同为所选颜色</summary>
        public static ThemeTokens Palette(string? colorHex = null)
        {
            // Example: null normalizes to "#7FB2FF", so hex is "7FB2FF". Bg and Glow become
            // "#667FB2FF" (alpha 0x66, 40%), Hover becomes "#267FB2FF" (0x26, about 15%), and Main
            // stays the opaque six-digit colour.
            var palette = NormalizeColor(colorHex);
            // The '#' is removed so an alpha byte can be put in front; NormalizeColor has already
            // dropped any alpha from the input.
            var hex = palette.TrimStart('#');
            return new ThemeTokens
            {
                Id     = "palette",
                Name   = "调色盘",
                IsDark = false,
                Surface = new SurfaceTokens
                {
                    Bg      = "#66" + hex,
                    Blur    = 36.0,
                    Opacity = 0.30,  // 30% 不透明度
                    Border  = "#70FFFFFF",
                    Shadow  = "#20000000"
                },
                Typography = new TypographyTokens
                {
                    Primary   = "#000000",
                    Secondary = "#000000",
                    Shadow    = "#00000000"
                },
                Accent = new AccentTokens
                {
                    Main  = palette,
                    Glow  = "#66" + hex,
                    Hover = "#26" + hex
                }
            };
        }

        /// <summary>
        /// Trims the input, strips leading '#' characters and accepts only 3, 6 or 8 hex digits,
        /// otherwise using DefaultPaletteColor; the parsed colour is written back as uppercase
        /// #RRGGBB with alpha dropped. Examples: "#abc" gives "#AABBCC", "80FF0000" gives
        /// "#FF0000", and "" or "blue" give "#7FB2FF".
        /// </summary>
        public static string NormalizeColor(string? hex)
        {
            var normalized = (hex ?? string.Empty).Trim().TrimStart('#');
            var isHex = normalized.Length is 3 or 6 or 8 && normalized.All(Uri.IsHexDigit);
            var color = ThemeColorHelper.ParseHex(isHex ? normalized : DefaultPaletteColor, default);
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        /// <summary>
        /// The property is expression-bodied, so every read builds a new list of fresh instances:
        /// four presets, including the light LiquidDroplet and Palette with its default colour.
        /// Callers can edit what they get without affecting later reads.
        /// </summary>
        public static IReadOnlyList<ThemeTokens> BuiltInPresets => new List<ThemeTokens>
        {
            ClearWhiteGlass(),
            LensIceBlue(),
            LiquidDroplet(false),
            Palette()
        };

        // 预设常用强调色（天蓝 / 冰青 / 青绿 / 玫瑰粉 / 紫罗兰 / 琥珀橙）
        public static readonly (string Name, string Hex)[] AccentPresets = new[]
        {
            ("天蓝", "#0EA5E9"),
            ("冰青", "#06B6D4"),
            ("青绿", "#10B981"),
            ("玫瑰粉", "#F43F5E"),
            ("紫罗兰", "#8B5CF6"),
            ("琥珀橙", "#F59E0B")
        };
    }

    /// <summary>
    /// These defaults apply to new instances and to surface JSON that omits keys; the Border
    /// default has alpha 00 and is fully transparent.
    /// </summary>
    public sealed class SurfaceTokens
    {
        [JsonPropertyName("bg")]
        public string Bg { get; set; } = "#E8F4F8FC";

        [JsonPropertyName("blur")]
        public double Blur { get; set; } = 36.0;

        [JsonPropertyName("opacity")]
        public double Opacity { get; set; } = 0.65;

        [JsonPropertyName("border")]
        public string Border { get; set; } = "#00000000";

        [JsonPropertyName("shadow")]
        public string Shadow { get; set; } = "#10000000";

        /// <summary>
        /// Every member is a string or a double, so this member-wise copy is complete.
        /// </summary>
        public SurfaceTokens Clone()
        {
            return new SurfaceTokens
            {
                Bg      = this.Bg,
                Blur    = this.Blur,
                Opacity = this.Opacity,
                Border  = this.Border,
                Shadow  = this.Shadow
            };
        }
    }

    public sealed class TypographyTokens
    {
        [JsonPropertyName("primary")]
        public string Primary { get; set; } = "#000000";

        [JsonPropertyName("secondary")]
        public string Secondary { get; set; } = "#000000";

        [JsonPropertyName("shadow")]
        public string Shadow { get; set; } = "#00000000";

        public TypographyTokens Clone()
        {
            return new TypographyTokens
            {
                Primary   = this.Primary,
                Secondary = this.Secondary,
                Shadow    = this.Shadow
            };
        }
    }

    /// <summary>
    /// The Glow and Hover defaults are Main "#007AFF" with alpha 0x66 and 0x26, the same alpha
    /// prefixes that Palette uses.
    /// </summary>
    public sealed class AccentTokens
    {
        [JsonPropertyName("main")]
        public string Main { get; set; } = "#007AFF";

        [JsonPropertyName("glow")]
        public string Glow { get; set; } = "#66007AFF";

        [JsonPropertyName("hover")]
        public string Hover { get; set; } = "#26007AFF";

        public AccentTokens Clone()
        {
            return new AccentTokens
            {
                Main  = this.Main,
                Glow  = this.Glow,
                Hover = this.Hover
            };
        }
    }

    public static class ThemeColorHelper
    {
        /// <summary>
        /// Trims the string, removes leading '#' characters and picks a layout by length: 6 gives
        /// opaque RRGGBB, 8 gives AARRGGBB with alpha first, and 3 doubles each digit. Null, blank,
        /// any other length, or a non-hex pair that makes Convert.ToByte throw all return fallback,
        /// which defaults to default(Color) with every channel zero.
        /// </summary>
        public static System.Windows.Media.Color ParseHex(string hex, System.Windows.Media.Color fallback = default)
        {
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            hex = hex.Trim().TrimStart('#');
            try
            {
                if (hex.Length == 6)
                {
                    var r = System.Convert.ToByte(hex.Substring(0, 2), 16);
                    var g = System.Convert.ToByte(hex.Substring(2, 2), 16);
                    var b = System.Convert.ToByte(hex.Substring(4, 2), 16);
                    return System.Windows.Media.Color.FromArgb(255, r, g, b);
                }
                if (hex.Length == 8)
                {
                    var a = System.Convert.ToByte(hex.Substring(0, 2), 16);
                    var r = System.Convert.ToByte(hex.Substring(2, 2), 16);
                    var g = System.Convert.ToByte(hex.Substring(4, 2), 16);
                    var b = System.Convert.ToByte(hex.Substring(6, 2), 16);
                    return System.Windows.Media.Color.FromArgb(a, r, g, b);
                }
                if (hex.Length == 3)
                {
                    // new string(c, 2) repeats the digit, so "F80" becomes FF, 88 and 00, that is
                    // 255, 136 and 0.
                    var r = System.Convert.ToByte(new string(hex[0], 2), 16);
                    var g = System.Convert.ToByte(new string(hex[1], 2), 16);
                    var b = System.Convert.ToByte(new string(hex[2], 2), 16);
                    return System.Windows.Media.Color.FromArgb(255, r, g, b);
                }
            }
            catch { }
            // Reached for unsupported lengths and after a parse error caught above.
            return fallback;
        }

        /// <summary>
        /// Digits are uppercase, and with alpha the order is AARRGGBB, the same order ParseHex
        /// reads for eight digits, so ToHex followed by ParseHex returns the same colour.
        /// </summary>
        public static string ToHex(System.Windows.Media.Color color, bool includeAlpha = true)
        {
            if (!includeAlpha)
                return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
            return $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        /// <summary>
        /// The brush is frozen, which makes it read-only and usable from any thread; to change its
        /// colour, build a new brush.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush ToBrush(string hex, System.Windows.Media.Color fallback = default)
        {
            var brush = new System.Windows.Media.SolidColorBrush(ParseHex(hex, fallback));
            brush.Freeze();
            return brush;
        }

        public static System.Windows.Media.SolidColorBrush ToBrush(System.Windows.Media.Color color)
        {
            var brush = new System.Windows.Media.SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Keeps R, G and B and replaces alpha; for example, alpha 0x4D on the default accent gives
        /// the same colour as the "#4D0EA5E9" glow strings.
        /// </summary>
        public static System.Windows.Media.Color WithAlpha(System.Windows.Media.Color color, byte alpha)
        {
            return System.Windows.Media.Color.FromArgb(alpha, color.R, color.G, color.B);
        }
    }
}
