/*
 * Holds a set of surface, typography and accent colour values that round-trips through JSON under
 * the attribute-given property names. Clone gives each copy its own nested token objects. Static
 * factories build the built-in presets. Palette derives all of its tinted colours from one user
 * colour that NormalizeColor has first reduced to #RRGGBB form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;
using SydaFen.Services;

namespace SydaFen.Models;

/// <summary>
/// 可序列化的 Design Token。
/// </summary>
public sealed class ThemeTokens
{
    /// <summary>
    /// Fallback used by NormalizeColor when the input is null or malformed, and so also by
    /// Palette() called without an argument.
    /// </summary>
    public const string DefaultPaletteColor = "#7FB2FF";

    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("isDark")]
    public bool IsDark { get; set; }

    [JsonPropertyName("surface")]
    public SurfaceTokens Surface { get; set; } = new();

    [JsonPropertyName("typography")]
    public TypographyTokens Typography { get; set; } = new();

    [JsonPropertyName("accent")]
    public AccentTokens Accent { get; set; } = new();

    public ThemeTokens Clone()
    {
        // Calls Clone on each nested token object instead of copying their references.
        return new ThemeTokens
        {
            Id = Id,
            Name = Name,
            IsDark = IsDark,
            Surface = Surface.Clone(),
            Typography = Typography.Clone(),
            Accent = Accent.Clone()
        };
    }

    public string ToJson(bool indented = true)
    {
        var options = new JsonSerializerOptions { WriteIndented = indented };
        // Only indentation is configured; the JSON names come from the JsonPropertyName
        // attributes.
        return JsonSerializer.Serialize(this, options);
    }

    public static ThemeTokens? FromJson(string json)
    {
        // Any exception, including from malformed JSON or a null string, becomes null, and so does
        // the JSON literal null. Callers must handle both cases.
        try
        {
            return JsonSerializer.Deserialize<ThemeTokens>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>系统玻璃风格——折射微阴影、边缘高光与底色毛玻璃处理。</summary>
    public static ThemeTokens LiquidDroplet(bool isDark = false)
    {
        // Only the surface values change with isDark; typography and accent are the same in both
        // variants.
        return new ThemeTokens
        {
            Id = "liquid",
            Name = "液态玻璃",
            IsDark = isDark,
            Surface = new SurfaceTokens
            {
                Bg = isDark ? "#38182232" : "#50FFFFFF",
                Blur = 36,
                Opacity = isDark ? 0.65 : 0.55,
                Border = isDark ? "#40FFFFFF" : "#70FFFFFF",
                Shadow = isDark ? "#40000000" : "#20000000"
            },
            Typography = new TypographyTokens
            {
                Primary = "#FFFFFF",
                Secondary = "#FFFFFF",
                Shadow = "#40000000"
            },
            Accent = new AccentTokens
            {
                Main = "#007AFF",
                Glow = "#66007AFF",
                Hover = "#26007AFF"
            }
        };
    }

    /// <summary>极轻微折光与高通透质感。</summary>
    public static ThemeTokens HyaliteLens(bool isDark = false)
    {
        // Only Bg and Opacity depend on isDark here.
        return new ThemeTokens
        {
            Id = "hyalite",
            Name = "透镜折光",
            IsDark = isDark,
            Surface = new SurfaceTokens
            {
                Bg = isDark ? "#30141E2E" : "#38E6F4FF",
                Blur = 42,
                Opacity = isDark ? 0.65 : 0.58,
                Border = "#90FFFFFF",
                Shadow = "#280A1A2F"
            },
            Typography = new TypographyTokens
            {
                Primary = "#FFFFFF",
                Secondary = "#FFFFFF",
                Shadow = "#50000000"
            },
            Accent = new AccentTokens
            {
                Main = "#00D2FF",
                Glow = "#6600D2FF",
                Hover = "#2600D2FF"
            }
        };
    }

    /// <summary>单色主题：基于 <paramref name="colorHex" /> 生成 Design Tokens。</summary>
    public static ThemeTokens Palette(string? colorHex = null)
    {
        var hex = NormalizeColor(colorHex);
        // Holds the six hex digits without '#', so prefixing a two-digit alpha gives an ARGB
        // string. For #7FB2FF, Bg and Glow become #667FB2FF and Hover becomes #267FB2FF.
        var alpha = hex.TrimStart('#');
        return new ThemeTokens
        {
            Id = "palette",
            Name = "调色盘",
            IsDark = false,
            Surface = new SurfaceTokens
            {
                Bg = "#66" + alpha,
                Blur = 36,
                Opacity = 0.30,
                Border = "#70FFFFFF",
                Shadow = "#20000000"
            },
            Typography = new TypographyTokens
            {
                Primary = "#FFFFFF",
                Secondary = "#FFFFFF",
                Shadow = "#40000000"
            },
            Accent = new AccentTokens
            {
                Main = hex,
                Glow = "#66" + alpha,
                Hover = "#26" + alpha
            }
        };
    }

    /// <summary>将用户选择统一为带 # 的颜色。</summary>
    public static string NormalizeColor(string? hex)
    {
        // Null becomes empty, and surrounding whitespace and any leading '#' characters are
        // removed. For example, " ##abc " becomes "abc".
        var input = (hex ?? string.Empty).Trim().TrimStart('#');
        // Only 3, 6 or 8 hex digits pass. Empty input and other lengths fall through to the
        // default colour.
        var valid = (input.Length == 3 || input.Length == 6 || input.Length == 8) && input.All(Uri.IsHexDigit);
        Color color = ThemeColorHelper.ParseHex(valid ? input : DefaultPaletteColor, default);
        // Emits only the RGB channels, so the alpha of an 8-digit input is dropped and the result
        // always has the #RRGGBB form.
        return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    /// <summary>
    /// Builds a new list of new instances on every read, so changes made by one caller do not reach
    /// another.
    /// </summary>
    public static IReadOnlyList<ThemeTokens> BuiltInPresets =>
        new List<ThemeTokens>
        {
            LiquidDroplet(),
            HyaliteLens(),
            Palette()
        };
}
