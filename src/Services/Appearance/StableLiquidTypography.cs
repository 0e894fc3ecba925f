/*
 * Holds the app's current theme tokens in static state and builds them once in Initialize from
 * saved settings and the Windows light/dark registry value. The public setters change the preset,
 * accent, palette colour, blur, opacity or follow-system mode, and copy the result into the
 * settings fields. They then call RaiseThemeChanged, which moves onto the UI dispatcher, writes
 * brushes and numbers into the application resource dictionary, notifies each ThemeChanged
 * listener, and repaints the glass layers. Initialize also subscribes to Windows preference
 * changes so the theme can follow the system's dark mode. WallpaperAmbience reduces a BGRA pixel
 * buffer to one weighted average hue and saturation, published behind a volatile ready flag.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using SydaFen.Models;

namespace SydaFen.Services.Appearance;

public static class ThemeService
{
    /// <summary>
    /// Guards Initialize so settings are read and the system preference handler is attached only on
    /// the first call.
    /// </summary>
    private static bool _initialized;
    /// <summary>
    /// Default before Initialize runs: the light liquid droplet tokens, so properties read early
    /// still return usable colours.
    /// </summary>
    private static ThemeTokens _currentTheme = ThemeTokens.LiquidDroplet(false);
    /// <summary>
    /// When true, OnSettingChange reacts to OS brightness changes and SetPreset takes its dark flag
    /// from the registry instead of the current theme.
    /// </summary>
    private static bool _followSystemTheme = true;

    public static ThemeTokens CurrentTheme => _currentTheme;
    public static bool IsDark => _currentTheme.IsDark;
    public static bool FollowSystemTheme => _followSystemTheme;

    /// <summary>
    /// RaiseThemeChanged calls each handler separately after resources are rewritten; Initialize
    /// invokes the event directly without writing resources.
    /// </summary>
    public static event System.Action? ThemeChanged;

    /// <summary>
    /// These three Id checks ignore case, while OnSettingChange compares the Id to "liquid" with
    /// case-sensitive ==.
    /// </summary>
    public static bool IsPalette =>
        string.Equals(_currentTheme.Id, "palette", StringComparison.OrdinalIgnoreCase);

    public static bool IsClearWhite =>
        string.Equals(_currentTheme.Id, "clear_white", StringComparison.OrdinalIgnoreCase);

    public static bool IsLensIce =>
        string.Equals(_currentTheme.Id, "lens_ice", StringComparison.OrdinalIgnoreCase);

    /// <summary>固定黑体；不读叠层亮度。</summary>
    public static bool UsesDarkText => true;

    /// <summary>
    /// Fixed value; SetWorkbenchTextColor below never stores anything else.
    /// </summary>
    public static string WorkbenchTextColor => "black";

    public static bool IsWorkbenchBlackText => true;

    /// <summary>
    /// The argument is never read. If the stored value differs from "black" ignoring case (for
    /// example "White"), it is set to "black" and saved; "BLACK" counts as a match and is left
    /// alone.
    /// </summary>
    public static void SetWorkbenchTextColor(string? color)
    {
        var s = App.CurrentApp?.Settings;
        if (s == null) return;
        if (!string.Equals(s.WorkbenchTextColor, "black", StringComparison.OrdinalIgnoreCase))
        {
            s.WorkbenchTextColor = "black";
            App.CurrentApp?.SaveSettings();
        }
    }

    /// <summary>
    /// Trims and lowercases, then maps each known id to itself; null, empty and unknown ids (such
    /// as an imported theme's own Id) all become "liquid". Example: " Lens_Ice " gives "lens_ice",
    /// "ocean" gives "liquid".
    /// </summary>
    public static string NormalizePresetId(string? presetId) =>
        presetId?.Trim().ToLowerInvariant() switch
        {
            "clear_white" => "clear_white",
            "lens_ice" => "lens_ice",
            "palette" => "palette",
            "glacier" => "glacier",
            "lilac" => "lilac",
            "lagoon" => "lagoon",
            "aurora" => "aurora",
            _ => "liquid"
        };

    // ─────────────────────────────────────────────────────────────────────────
    //  初始化和生命周期
    // ─────────────────────────────────────────────────────────────────────────
    public static void Initialize()
    {
        // The flag is set before any work, so a second call returns at once even if the first one
        // threw partway through.
        if (_initialized) return;
        _initialized = true;

        // Read once here. It feeds the custom-JSON fallback unconditionally and the preset choice
        // only when following the system.
        bool systemWantsDark = ReadDarkPreference();
        var settings = App.CurrentApp?.Settings;

        if (settings != null)
        {
            _followSystemTheme = settings.FollowSystemTheme;
            var normalizedPresetId = NormalizePresetId(settings.ThemePresetId);
            // Without custom JSON, a stored id that is not a known preset is rewritten to its
            // normalized form. An imported theme keeps its own Id and JSON across a restart.
            if (string.IsNullOrEmpty(settings.CustomThemeJson) &&
                !string.Equals(normalizedPresetId, settings.ThemePresetId, StringComparison.OrdinalIgnoreCase))
            {
                // Example: a stored "ocean" normalizes to "liquid" and is rewritten, with the
                // glass style reset. A stored "Glacier" equals "glacier" ignoring case, so it is
                // kept.
                settings.ThemePresetId = normalizedPresetId;
                settings.CustomThemeJson = string.Empty;
                settings.GlassMaterialStyle = "liquid";
            }

            // If the stored JSON no longer parses, the preset is resolved with the system dark
            // flag, even when follow-system is off.
            if (!string.IsNullOrEmpty(settings.CustomThemeJson))
            {
                _currentTheme = ThemeTokens.FromJson(settings.CustomThemeJson)
                                ?? ResolvePreset(normalizedPresetId, systemWantsDark);
            }
            else
            {
                _currentTheme = ResolvePreset(normalizedPresetId, _followSystemTheme ? systemWantsDark : false);
            }

            // A saved value of zero or less means "not set" and keeps the preset value. Values
            // above the range are clamped, e.g. opacity 0.99 becomes 0.95 and blur 120 becomes 80.
            if (settings.ThemeBlurRadius > 0)
                _currentTheme.Surface.Blur = Math.Clamp(settings.ThemeBlurRadius, 0, 80);
            if (settings.ThemeOpacity > 0)
                _currentTheme.Surface.Opacity = Math.Clamp(settings.ThemeOpacity, 0.05, 0.95);
            // When liquid glass is enabled, its parameters override the blur and opacity just
            // applied from the theme settings.
            if (settings.LiquidGlassEnabled)
            {
                var glass = GlassParameters.Read(settings);
                _currentTheme.Surface.Blur = glass.Blur;
                _currentTheme.Surface.Opacity = glass.Opacity;
            }
            // Applied last so a saved accent wins over both preset and imported JSON accents.
            ApplySavedAccent(_currentTheme, settings);
        }
        else
        {
            _currentTheme = ThemeTokens.LiquidDroplet(systemWantsDark);
        }

        // Reached only once because of the guard above, so the handler is attached a single time.
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;

        // Listeners are told here, but ApplyToResources is not called from this method.
        ThemeChanged?.Invoke();
    }

    private static void OnUserPreferenceChanged(object? sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
    {
        // Only the General and Color categories can carry a light/dark switch; all other
        // categories are ignored.
        if (e.Category == Microsoft.Win32.UserPreferenceCategory.General ||
            e.Category == Microsoft.Win32.UserPreferenceCategory.Color)
            OnSettingChange();
    }

    /// <summary>
    /// Does nothing unless following the system and the registry brightness differs from the
    /// current theme's IsDark.
    /// </summary>
    public static void OnSettingChange()
    {
        if (!_followSystemTheme) return;

        bool systemWantsDark = ReadDarkPreference();
        if (systemWantsDark != _currentTheme.IsDark)
        {
            // The liquid preset is rebuilt for the new brightness while carrying over the user's
            // blur and opacity.
            if (_currentTheme.Id == "liquid")
            {
                var wasBlur = _currentTheme.Surface.Blur;
                var wasOpacity = _currentTheme.Surface.Opacity;
                _currentTheme = ThemeTokens.LiquidDroplet(systemWantsDark);
                _currentTheme.Surface.Blur = wasBlur;
                _currentTheme.Surface.Opacity = wasOpacity;
            }
            else if (IsClearWhite || IsLensIce || IsPalette)
            {
                // 这些霜感样式有固定亮度；白模式下切暗会变成脏灰，不能被系统深色模式覆盖。
                return;
            }
            else
            {
                // Wallpaper presets and imported themes keep all their tokens and only flip the
                // dark flag.
                _currentTheme.IsDark = systemWantsDark;
            }
            // Live liquid glass parameters again take priority over the carried or preset surface
            // values.
            var liveSettings = App.CurrentApp?.Settings;
            if (liveSettings != null && liveSettings.LiquidGlassEnabled)
            {
                var liveGlass = GlassParameters.Read(liveSettings);
                _currentTheme.Surface.Blur = liveGlass.Blur;
                _currentTheme.Surface.Opacity = liveGlass.Opacity;
            }
            // Settings are mirrored before listeners run, so handlers that read settings see the
            // new Id and surface values.
            SyncSettings();
            RaiseThemeChanged();
        }
    }

    /// <summary>
    /// Windows stores AppsUseLightTheme as 0 for dark apps. The method returns true only for an int
    /// 0; a missing key, missing value, non-int value or any exception yields false (light).
    /// </summary>
    public static bool ReadDarkPreference()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            var val = key?.GetValue("AppsUseLightTheme");
            if (val is int i) return i == 0;
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// The four wallpaper presets reuse the light liquid tokens under their own Id and ignore
    /// isDark. Only the plain liquid preset uses the isDark argument.
    /// </summary>
    public static ThemeTokens ResolvePreset(string? presetId, bool isDark)
    {
        var normalized = NormalizePresetId(presetId);
        if (normalized is "glacier" or "lilac" or "lagoon" or "aurora")
        {
            var wallpaper = ThemeTokens.LiquidDroplet(false);
            wallpaper.Id = normalized;
            ApplySavedAccent(wallpaper, (System.Windows.Application.Current as App)?.Settings);
            return wallpaper;
        }

        // The palette preset reads its base colour from settings; with no App or settings, null is
        // passed to ThemeTokens.Palette.
        var theme = normalized switch
        {
            "clear_white" => ThemeTokens.ClearWhiteGlass(),
            "lens_ice" => ThemeTokens.LensIceBlue(),
            "palette" => ThemeTokens.Palette(
                (System.Windows.Application.Current as App)?.Settings?.ThemePaletteColor),
            _ => ThemeTokens.LiquidDroplet(isDark)
        };

        ApplySavedAccent(theme, (System.Windows.Application.Current as App)?.Settings);

        return theme;
    }

    /// <summary>
    /// Turns the saved accent into three tokens by putting an alpha byte in front of the hex
    /// digits: 0x52 for Glow and 0x24 for Hover. If NormalizeColor returns "#3A7BFF", Glow is
    /// "#523A7BFF" and Hover is "#243A7BFF". Blank or missing accents leave the tokens unchanged.
    /// </summary>
    private static void ApplySavedAccent(ThemeTokens tokens, AppSettings? settings)
    {
        if (settings == null || string.IsNullOrWhiteSpace(settings.ThemeAccentColor)) return;
        var accent = ThemeTokens.NormalizeColor(settings.ThemeAccentColor);
        var hex = accent.TrimStart('#');
        tokens.Accent = new AccentTokens
        {
            Main = accent,
            Glow = "#52" + hex,
            Hover = "#24" + hex
        };
    }

    // ─────────────────────────────────────────────────────────────────────────
    //  对外方法
    // ─────────────────────────────────────────────────────────────────────────
    public static void SetPreset(string? presetId)
    {
        presetId = NormalizePresetId(presetId);

        // The three frosted presets are always light. Others use the registry when following the
        // system, otherwise they keep the current brightness.
        bool isDark = !(presetId == "palette" || presetId == "clear_white" || presetId == "lens_ice")
                      && (_followSystemTheme ? ReadDarkPreference() : _currentTheme.IsDark);
        _currentTheme = ResolvePreset(presetId, isDark);
        var settings = App.CurrentApp?.Settings;
        if (settings != null)
        {
            // Clear white and lens ice keep their own surface values. Palette and the liquid or
            // wallpaper presets take the liquid glass parameters.
            if (settings.LiquidGlassEnabled &&
                presetId != "clear_white" &&
                presetId != "lens_ice")
            {
                var glass = GlassParameters.Read(settings);
                _currentTheme.Surface.Blur = glass.Blur;
                _currentTheme.Surface.Opacity = glass.Opacity;
            }

            // Clearing CustomThemeJson stops Initialize from reloading a previously imported theme
            // over the chosen preset on the next start.
            settings.ThemePresetId = presetId;
            settings.CustomThemeJson = string.Empty;
            settings.ThemeBlurRadius = _currentTheme.Surface.Blur;
            settings.ThemeOpacity = _currentTheme.Surface.Opacity;
        }
        // Global opacity is pushed before listeners run, and settings are saved only after
        // everything has been applied.
        AppearanceService.SetGlobalOpacity(_currentTheme.Surface.Opacity);
        RaiseThemeChanged();
        App.CurrentApp?.SaveSettings();
    }

    /// <summary>
    /// Uses the same alpha prefixes as ApplySavedAccent. Storing the accent lets later
    /// ResolvePreset and Initialize calls reapply it to any preset.
    /// </summary>
    public static void SetAccentColor(string? hex)
    {
        var accent = ThemeTokens.NormalizeColor(hex);
        var value = accent.TrimStart('#');
        _currentTheme.Accent = new AccentTokens
        {
            Main = accent,
            Glow = "#52" + value,
            Hover = "#24" + value
        };
        var settings = (System.Windows.Application.Current as App)?.Settings;
        if (settings != null)
        {
            settings.ThemeAccentColor = accent;
        }

        RaiseThemeChanged();
        ClearGlassService.Refresh();
        (System.Windows.Application.Current as App)?.SaveSettings();
    }

    /// <summary>
    /// Builds a fresh palette theme from the colour but keeps the current blur and opacity, then
    /// marks palette as the stored preset.
    /// </summary>
    public static void SetPaletteColor(string? hex)
    {
        var color = ThemeTokens.NormalizeColor(hex);
        var theme = ThemeTokens.Palette(color);
        theme.Surface.Blur = _currentTheme.Surface.Blur;
        theme.Surface.Opacity = _currentTheme.Surface.Opacity;
        _currentTheme = theme;
        var settings = App.CurrentApp?.Settings;
        if (settings != null)
        {
            settings.ThemePaletteColor = color;
            settings.ThemePresetId = "palette";
            settings.CustomThemeJson = string.Empty;
        }
        RaiseThemeChanged();
        ClearGlassService.Refresh();
    }

    public static void SetBlur(double blur)
    {
        // Clamped through GlassParameters.Finite with range 0–80 and fallback 36.
        var safeBlur = GlassParameters.Finite(blur, 0, 80, 36);
        // Changes under 0.1 are ignored, e.g. 36.0 to 36.05, so slider jitter raises no event.
        if (Math.Abs(_currentTheme.Surface.Blur - safeBlur) < 0.1) return;
        _currentTheme.Surface.Blur = safeBlur;
        var settings = (System.Windows.Application.Current as App)?.Settings;
        if (settings != null)
        {
            settings.ThemeBlurRadius = safeBlur;
            if (settings.LiquidGlassEnabled)
                settings.GlassBlurRadius = safeBlur;
        }
        RaiseThemeChanged();
        ClearGlassService.Refresh();
    }

    public static void SetOpacity(double opacity)
    {
        var safeOp = GlassMaterialPolicy.Strength(opacity);
        // Differences under 0.005 are dropped. Otherwise the value is written to the theme and to
        // three settings fields.
        if (Math.Abs(_currentTheme.Surface.Opacity - safeOp) < 0.005) return;
        _currentTheme.Surface.Opacity = safeOp;
        var settings = (System.Windows.Application.Current as App)?.Settings;
        if (settings != null)
        {
            settings.ThemeOpacity = safeOp;
            settings.GlobalSurfaceOpacity = safeOp;
            if (settings.LiquidGlassEnabled)
                settings.GlassSurfaceOpacity = safeOp;
        }
        AppearanceService.SetGlobalOpacity(safeOp);
        RaiseThemeChanged();
        ClearGlassService.Refresh();
    }

    /// <summary>工作台底层（全局统计、预览等）与任务卡片模糊分开持久化。</summary>
    public static void SetWorkbenchBlur(double blur)
    {
        var safeBlur = GlassParameters.Finite(blur, 0, 80, 36);
        var settings = (System.Windows.Application.Current as App)?.Settings;
        // Stored apart from the theme's surface blur and never written into tokens. With no
        // settings object the comparison is skipped and the event still fires.
        if (settings != null && Math.Abs(settings.WorkbenchBlurRadius - safeBlur) < 0.1) return;
        if (settings != null) settings.WorkbenchBlurRadius = safeBlur;
        // The wallpaper warm-up runs only when the running Application is this App.
        if (System.Windows.Application.Current is App)
            WallpaperGlassService.WarmUpForBlur(safeBlur);
        RaiseThemeChanged();
        ClearGlassService.Refresh();
    }

    /// <summary>
    /// Falls back to 36, the same default used when clamping, when there is no App or no settings.
    /// </summary>
    public static double WorkbenchBlur =>
        (System.Windows.Application.Current as App)?.Settings?.WorkbenchBlurRadius ?? 36;

    /// <summary>
    /// Turning following off changes no colours. Turning it on immediately re-checks the registry
    /// through OnSettingChange.
    /// </summary>
    public static void SetFollowSystemTheme(bool follow)
    {
        _followSystemTheme = follow;
        var settings = App.CurrentApp?.Settings;
        if (settings != null)
        {
            settings.FollowSystemTheme = follow;
            App.CurrentApp?.SaveSettings();
        }
        if (follow) OnSettingChange();
    }

    public static string ExportThemeJson() => _currentTheme.ToJson(true);

    /// <summary>
    /// Fails only when parsing gives null or the Id is blank. The raw JSON is stored so Initialize
    /// reloads it, and because it is non-empty, the unknown Id is not normalized back to "liquid".
    /// </summary>
    public static bool ImportThemeJson(string json)
    {
        var parsed = ThemeTokens.FromJson(json);
        if (parsed == null || string.IsNullOrWhiteSpace(parsed.Id)) return false;
        _currentTheme = parsed;
        var app = System.Windows.Application.Current as App;
        var settings = app?.Settings;
        if (settings != null)
        {
            settings.ThemePresetId = parsed.Id;
            settings.CustomThemeJson = json;
            settings.ThemeBlurRadius = parsed.Surface.Blur;
            settings.ThemeOpacity = parsed.Surface.Opacity;
            app?.SaveSettings();
        }
        RaiseThemeChanged();
        return true;
    }

    // ─────────────────────────────────────────────────────────────────────────
    //  WPF 属性包装，方便控件绑定
    // ─────────────────────────────────────────────────────────────────────────
    public static System.Windows.Media.Color GlassBackground => ThemeColorHelper.ParseHex(_currentTheme.Surface.Bg);
    public static System.Windows.Media.Color PanelBackground => ThemeColorHelper.ParseHex(_currentTheme.Surface.Bg);
    /// <summary>
    /// A fixed translucent card colour chosen only by IsDark, independent of the preset's surface
    /// tokens.
    /// </summary>
    public static System.Windows.Media.Color CardBackground =>
        IsDark ? Color.FromArgb(89, 50, 60, 80) : Color.FromArgb(102, 255, 255, 255);
    public static System.Windows.Media.Color HighlightBorder => ThemeColorHelper.ParseHex(_currentTheme.Surface.Border);
    public static System.Windows.Media.Color SurfaceShadow => ThemeColorHelper.ParseHex(_currentTheme.Surface.Shadow);
    /// <summary>
    /// The three text colours are black for every theme, matching UsesDarkText and
    /// WorkbenchTextColor.
    /// </summary>
    public static Color TextPrimary => System.Windows.Media.Colors.Black;
    public static Color TextSecondary => System.Windows.Media.Colors.Black;
    public static Color TextMuted => System.Windows.Media.Colors.Black;
    public static Color TypographyShadow => ThemeColorHelper.ParseHex(_currentTheme.Typography.Shadow);
    /// <summary>
    /// Checks in order: clear white, then lens ice, then the dark or light fallback. The first two
    /// match the trackBG colours in ApplyToResources.
    /// </summary>
    public static Color Separator => IsClearWhite ? Color.FromArgb(20, 15, 23, 42) : IsLensIce ? Color.FromArgb(26, 12, 42, 78) : IsDark ? Color.FromArgb(51, 255, 255, 255) : Color.FromArgb(38, 136, 153, 179);
    public static System.Windows.Media.Color Accent => ThemeColorHelper.ParseHex(_currentTheme.Accent.Main);
    public static System.Windows.Media.Color AccentGlow => ThemeColorHelper.ParseHex(_currentTheme.Accent.Glow);
    public static System.Windows.Media.Color AccentHover => ThemeColorHelper.ParseHex(_currentTheme.Accent.Hover);

    public static double SurfaceBlur => _currentTheme.Surface.Blur;
    public static double SurfaceOpacity => _currentTheme.Surface.Opacity;

    // ─────────────────────────────────────────────────────────────────────────
    //  将当前设定写出至全局资源字典
    // ─────────────────────────────────────────────────────────────────────────
    public static void ApplyToResources(System.Windows.Application app)
    {
        if (app == null) return;

        // 规范命名 Token
        StableGlassInk.RememberThemeText();
        // Brushes are rebuilt on each call, so each theme change hands out new objects rather than
        // mutating brushes already in use.
        var bg = ThemeColorHelper.ToBrush(GlassBackground);
        var border = ThemeColorHelper.ToBrush(HighlightBorder);
        var shadow = ThemeColorHelper.ToBrush(SurfaceShadow);
        var tPrimary = ThemeColorHelper.ToBrush(TextPrimary);
        var tSecondary = ThemeColorHelper.ToBrush(TextSecondary);
        var tMuted = ThemeColorHelper.ToBrush(TextMuted);
        var typographyShadow = ThemeColorHelper.ToBrush(TypographyShadow);
        var accent = Accent;
        var accentBrush = ThemeColorHelper.ToBrush(accent);
        // Alphas 82 and 36 equal the 0x52 and 0x24 token prefixes, but they are computed from the
        // main accent here. The Glow and Hover strings of an imported theme therefore do not reach
        // these resources.
        var accentGlow = ThemeColorHelper.ToBrush(ThemeColorHelper.WithAlpha(accent, 82));
        var accentHover = ThemeColorHelper.ToBrush(ThemeColorHelper.WithAlpha(accent, 36));
        var accentSoft = ThemeColorHelper.ToBrush(ThemeColorHelper.WithAlpha(accent, 36));
        var accentBorder = ThemeColorHelper.ToBrush(ThemeColorHelper.WithAlpha(accent, 87));

        // 滑块等控件的动态渐变（不会跟着 accent 层一起被 Local 覆盖，
        // 所以必须保留为 Theme.Accent.TrackFill）
        var asRg = new LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0.5),
            EndPoint = new System.Windows.Point(1, 0.5)
        };
        // Horizontal track fill. The default alpha runs from 77 at the left to 133 at the right;
        // the frosted presets use lighter pairs.
        asRg.GradientStops.Add(
            new GradientStop(ThemeColorHelper.WithAlpha(accent,
                IsClearWhite ? (byte)41 : IsLensIce ? (byte)51 : (byte)77), 0));
        asRg.GradientStops.Add(
            new GradientStop(ThemeColorHelper.WithAlpha(accent,
                IsClearWhite ? (byte)82 : IsLensIce ? (byte)97 : (byte)133), 1));
        // Frozen Freezables are immutable, so they can be shared by every control that references
        // the resource.
        asRg.Freeze();

        // 开关开启态的动态渐变（同上：随选中主题色变化，需保留为 Theme.*）
        var tileActive = new LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint = new System.Windows.Point(1, 1)
        };
        // Diagonal tile fill from a white wash at the top left to an accent tint at the bottom
        // right; the frosted presets start nearly opaque white.
        tileActive.GradientStops.Add(
            new GradientStop(IsClearWhite ? Color.FromArgb(235, 255, 255, 255)
                : IsLensIce ? Color.FromArgb(209, 255, 255, 255)
                : Color.FromArgb(36, 255, 255, 255), 0));
        tileActive.GradientStops.Add(
            new GradientStop(ThemeColorHelper.WithAlpha(accent,
                IsClearWhite ? (byte)31 : IsLensIce ? (byte)41 : (byte)56), 1));
        tileActive.Freeze();

        // 开关外层边框：复用主题静态的 accent.border 色号，
        // 但为兼容缓存文件写成 Theme.TileActive.Border（与 Theme.Accent.Border 同色）
        var tileActiveBorder = ThemeColorHelper.ToBrush(
            ThemeColorHelper.WithAlpha(accent, UsesDarkText ? (byte)87 : (byte)122));

        // Horizontal accent gradient from full accent to alpha 217, published only under the
        // "Mac.Accent" key.
        var accentGrad = new LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint = new System.Windows.Point(1, 0)
        };
        accentGrad.GradientStops.Add(new GradientStop(accent, 0));
        accentGrad.GradientStops.Add(
            new GradientStop(ThemeColorHelper.WithAlpha(accent, 217), 1));
        accentGrad.Freeze();

        // Card, hover, border and track colours are chosen per preset. Only the card background
        // falls back to the brightness-based CardBackground.
        var cardBG = IsClearWhite ? Color.FromArgb(163, 255, 255, 255)
                    : IsLensIce ? Color.FromArgb(122, 255, 255, 255)
                    : CardBackground;
        var cardHover = IsClearWhite ? Color.FromArgb(219, 255, 255, 255)
                       : IsLensIce ? Color.FromArgb(179, 255, 255, 255)
                       : Color.FromArgb(33, 255, 255, 255);
        var cardBorder = IsClearWhite ? Color.FromArgb(209, 255, 255, 255)
                        : IsLensIce ? Color.FromArgb(173, 255, 255, 255)
                        : Color.FromArgb(31, 255, 255, 255);
        var trackBG = IsClearWhite ? Color.FromArgb(20, 15, 23, 42)
                     : IsLensIce ? Color.FromArgb(26, 12, 42, 78)
                     : Color.FromArgb(31, 255, 255, 255);
        var cardBrush = ThemeColorHelper.ToBrush(cardBG);
        var separatorBrush = ThemeColorHelper.ToBrush(Separator);
        // Replacing entries in the application dictionary updates any DynamicResource reference to
        // these keys; StaticResource lookups keep the old brush.
        app.Resources["Theme.Surface.Background"] = bg;
        app.Resources["Theme.Surface.Border"] = border;
        app.Resources["Theme.Surface.Shadow"] = shadow;
        app.Resources["Theme.Typography.Primary"] = tPrimary;
        app.Resources["Theme.Typography.Secondary"] = tSecondary;
        app.Resources["Theme.Typography.Shadow"] = typographyShadow;
        app.Resources["Theme.Accent.Main"] = accentBrush;
        app.Resources["Theme.Accent.Soft"] = accentSoft;
        app.Resources["Theme.Accent.Border"] = accentBorder;
        app.Resources["Theme.Accent.Glow"] = accentGlow;
        app.Resources["Theme.Accent.Hover"] = accentHover;
        app.Resources["Theme.Accent.TrackFill"] = asRg;
        app.Resources["Theme.TileActive.Background"] = tileActive;
        app.Resources["Theme.TileActive.Border"] = tileActiveBorder;
        app.Resources["Theme.Surface.Blur"] = SurfaceBlur;
        app.Resources["Theme.Surface.Opacity"] = SurfaceOpacity;

        // 兼容旧版字段
        app.Resources["Glass.Background"] = bg;
        // Both the current "Theme.*" keys and these other key names point at the same brush
        // objects.
        app.Resources["Panel.Background"] = bg;
        app.Resources["Card.Background"] = cardBrush;
        app.Resources["Glass.Card"] = cardBrush;
        app.Resources["Glass.CardHover"] = ThemeColorHelper.ToBrush(cardHover);
        app.Resources["Glass.CardBorder"] = ThemeColorHelper.ToBrush(cardBorder);
        app.Resources["Track.Background"] = ThemeColorHelper.ToBrush(trackBG);
        app.Resources["Glass.Border"] = border;
        app.Resources["Text.Primary"] = tPrimary;
        app.Resources["Text.Secondary"] = tSecondary;
        app.Resources["Text.Muted"] = tMuted;
        app.Resources["Separator.Brush"] = separatorBrush;
        app.Resources["Accent.Brush"] = accentBrush;
        app.Resources["Accent.Soft"] = accentSoft;
        app.Resources["Accent.Border"] = accentBorder;
        app.Resources["Accent.Glow"] = accentGlow;
        app.Resources["Mac.Accent"] = accentGrad;

        // Runs after all brush keys are written, so widget text sees the new resources.
        AppearanceService.ApplyWidgetTextBrushes();

        // 推播给 Widget 宿主前，复合层+桌面纹理重算完，
        // 避免壁纸模式下 Widget 收到主题事件后重新处理旧快照或混用 token 逻辑。
        ClearGlassService.Publish();

        // Each open window reapplies its backdrop so the window chrome matches the new brightness.
        foreach (var wObj in app.Windows)
        {
            if (wObj is Window w)
            {
                BackdropService.ApplyWindowTheme(w, true);
            }
        }
    }

    /// <summary>
    /// Off the UI thread it queues itself through BeginInvoke (skipped once shutdown has begun) and
    /// returns at once, so callers on other threads finish before the resources change.
    /// </summary>
    private static void RaiseThemeChanged()
    {
        System.Windows.Application? app = System.Windows.Application.Current;
        if (app != null && !app.Dispatcher.CheckAccess())
        {
            if (!app.Dispatcher.HasShutdownStarted)
                app.Dispatcher.BeginInvoke(new System.Action(RaiseThemeChanged));
            return;
        }

        if (System.Windows.Application.Current != null)
            ApplyToResources(System.Windows.Application.Current);
        // Invoking each delegate separately means one throwing listener is logged and the rest are
        // still called.
        if (ThemeChanged != null)
        {
            // 防止单个主题监听器异常导致整条调度链终止（如 Thickness 冻结异常）
            foreach (System.Action handler in ThemeChanged.GetInvocationList())
            {
                try { handler(); }
                catch (Exception ex) { App.Log($"ThemeChanged 通知异常: {ex.Message}"); }
            }
        }
        AppearanceService.NotifyChanged();
        // resources 已更新；不等独立 Dispatcher(0) 队列把同一合成再算一遍
        ClearGlassService.RepaintThemeNow();
    }

    /// <summary>
    /// Copies the live Id, follow flag, blur and opacity into settings without saving them.
    /// </summary>
    private static void SyncSettings()
    {
        var settings = App.CurrentApp?.Settings;
        if (settings != null)
        {
            settings.ThemePresetId = _currentTheme.Id;
            settings.FollowSystemTheme = _followSystemTheme;
            settings.ThemeBlurRadius = _currentTheme.Surface.Blur;
            settings.ThemeOpacity = _currentTheme.Surface.Opacity;
        }
    }
}

/// <summary>
/// Other code can read Hue and Saturation once Ready is true. Until then, or after Reset, the hue
/// is NaN and the saturation is 0.35.
/// </summary>
internal static class WallpaperAmbience
{
    /// <summary>
    /// Held as an int so it can be read and written with Volatile, 1 meaning a result is published.
    /// </summary>
    private static int _ready;

    internal static bool Ready => System.Threading.Volatile.Read(ref _ready) == 1;

    internal static double Hue => _hue;

    internal static double Saturation => _saturation;

    private static double _hue = double.NaN;
    private static double _saturation = 0.35;

    internal static void Reset()
    {
        System.Threading.Volatile.Write(ref _ready, 0);
        _hue = double.NaN;
        _saturation = 0.35;
    }

    /// <summary>
    /// Hue in degrees in the range 0 to 360, or NaN for grey. Example r=255, g=128, b=0: d=255, the
    /// red branch gives 128/255≈0.502, times 60 is about 30.1°. For r=255, g=0, b=128 the raw value
    /// is about −30.1 and becomes 329.9.
    /// </summary>
    internal static double HueOf(byte r, byte g, byte b)
    {
        double mx = Math.Max(r, Math.Max(g, b));
        double mn = Math.Min(r, Math.Min(g, b));
        double d = mx - mn;
        if (d <= 0) return double.NaN;

        double h = mx == r ? (g - b) / d % 6
                 : mx == g ? (b - r) / d + 2
                 : (r - g) / d + 4;
        h *= 60;
        if (h < 0) h += 360;
        return h;
    }

    internal static void Accept(byte[] pixels)
    {
        // Buffers under 1024 bytes (256 four-byte pixels) are ignored and leave the previous
        // result in place.
        if (pixels == null || pixels.Length < 1024) return;

        // Aims for about 24000 samples and keeps the stride a multiple of 4, so each step starts
        // on a pixel. For 1920×1080×4 bytes, 2,073,600/24000=86, so the stride is 344 bytes and
        // about 24,112 pixels are sampled. Small buffers get a stride of 4.
        int stride = Math.Max(4, (pixels.Length / 4 / 24000) * 4);
        double sumX = 0, sumY = 0, weight = 0, satSum = 0;
        for (int i = 0; i + 3 < pixels.Length; i += stride)
        {
            // Bytes are read in blue, green, red order; the fourth byte of each pixel is not used.
            double blue = pixels[i], green = pixels[i + 1], red = pixels[i + 2];
            double mx = Math.Max(blue, Math.Max(green, red));
            double mn = Math.Min(blue, Math.Min(green, red));
            // Near-black pixels (max below 6) and pixels with saturation under 0.10 add nothing.
            if (mx < 6) continue;
            double sat = (mx - mn) / mx;
            if (sat < 0.10) continue;
            double hue = HueOf((byte)red, (byte)green, (byte)blue);
            if (double.IsNaN(hue)) continue;
            double bright = mx / 255;
            // The weight is saturation squared times a brightness factor that peaks at 1 for
            // brightness 0.62 and never drops below 0.25. At brightness 1.0 the distance is
            // 0.38×1.45≈0.551, so the factor is 0.25+0.75×0.449≈0.587.
            double w = sat * sat * (0.25 + 0.75 *
                (1 - Math.Min(1, Math.Abs(bright - 0.62) * 1.45)));
            if (w <= 0) continue;
            // Hues are summed as unit vectors, so 350° and 10° average to 0° instead of 180°.
            double rr = hue * Math.PI / 180;
            sumX += Math.Cos(rr) * w;
            sumY += Math.Sin(rr) * w;
            weight += w;
            satSum += sat * w;
        }

        // Too little coloured weight, as with a grey or dark wallpaper, clears any earlier result.
        if (weight < 0.25)
        {
            Reset();
            return;
        }
        // Atan2 returns −180 to 180 degrees; adding 360 and taking the remainder maps it to 0 to
        // 360.
        _hue = (Math.Atan2(sumY, sumX) * 180 / Math.PI + 360) % 360;
        _saturation = Math.Clamp(satSum / weight, 0, 1);
        // The flag is written last with a volatile write, after the hue and saturation fields.
        System.Threading.Volatile.Write(ref _ready, 1);
    }
}
