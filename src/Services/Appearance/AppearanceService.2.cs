/*
 * Holds the app-wide surface opacity and widget text opacity in static fields and turns them into
 * frozen brushes for file zones, file cards, widgets, toolbars, popups and the launchpad.
 * InitFromSettings seeds both fields from settings. The setters clamp or normalize the new value,
 * ignore changes smaller than 0.001, and then notify Changed subscribers. Most brush builders hand
 * off to ClearGlassService when it is enabled; otherwise they derive alpha from the theme's panel
 * colour or use fixed colours. SyncToSettings writes the fields back and raises AppearanceVersion
 * to at least 1, so a later InitFromSettings skips the legacy migration.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using SydaFen.Models;

namespace SydaFen.Services.Appearance;

/// <summary>
/// 统一外观：全局透明度、组件透明度、实时联动。
/// </summary>
public static class AppearanceService
{
    /// <summary>
    /// Default used until InitFromSettings runs; every opacity-following brush reads it.
    /// </summary>
    private static double _globalOpacity = 0.62;
    private static double _widgetTextOpacity = 0.90;

    public static event Action? Changed;

    public static double GlobalOpacity => _globalOpacity;
    public static double WidgetTextOpacity => _widgetTextOpacity;

    public static void InitFromSettings()
    {
        var st = App.CurrentApp.Settings;
        // Source order: glass parameters when liquid glass is on; otherwise ThemeOpacity if it is
        // positive, else GlobalSurfaceOpacity.
        double raw = st.LiquidGlassEnabled
            ? GlassParameters.Read(st).Opacity
            : (st.ThemeOpacity > 0 ? st.ThemeOpacity : st.GlobalSurfaceOpacity);
        // Without liquid glass, settings older than version 1 are rebuilt from the four legacy
        // per-component values instead of raw. The result is clamped to [0.05, 0.95], e.g. a raw
        // 0.99 becomes 0.95.
        _globalOpacity = Math.Clamp(st.LiquidGlassEnabled ? raw : (st.AppearanceVersion < 1
            ? MigrateFromLegacy(st)
            : raw), 0.05, 0.95);
        // The lower bound 0.15 matches SetWidgetTextOpacity.
        _widgetTextOpacity = Math.Clamp(st.WidgetTextOpacity, 0.15, 1);
        GlassTuning.SyncDerived();
    }

    /// <summary>
    /// Averages four legacy opacities after Clamp01, e.g. dock 0, menu 0.8, clock 0.5, weather 2
    /// become 0.62, 0.8, 0.5, 1.0, which averages to 0.73.
    /// </summary>
    public static double MigrateFromLegacy(AppSettings s)
    {
        double dock = Clamp01(s.DockOpacity);
        double menu = Clamp01(s.MenuBarOpacity);
        double clock = Clamp01(s.ClockWidgetOpacity);
        double weather = Clamp01(s.WeatherWidgetOpacity);
        return Math.Clamp((dock + menu + clock + weather) / 4.0, 0.05, 0.95);
    }

    /// <summary>
    /// A non-positive value is treated as unset and replaced by 0.62; anything else is clamped to
    /// [0.05, 1.0].
    /// </summary>
    private static double Clamp01(double v) => Math.Clamp(v <= 0 ? 0.62 : v, 0.05, 1.0);

    public static void SetGlobalOpacity(double value)
    {
        // Normalizing happens before the change check, so the 0.001 tolerance compares normalized
        // values.
        double next = GlassMaterialPolicy.Strength(value);
        if (Math.Abs(next - _globalOpacity) < 0.001) return;
        _globalOpacity = next;
        // Settings are written only when the running Application is App. GlassSurfaceOpacity is
        // touched only in liquid-glass mode.
        if (Application.Current is App app)
        {
            if (app.Settings.LiquidGlassEnabled)
                app.Settings.GlassSurfaceOpacity = next;
            app.Settings.ThemeOpacity = next;
            app.Settings.GlobalSurfaceOpacity = next;
        }
        RaiseChanged();
    }

    /// <summary>
    /// Order matters: preset values are stored, derived tuning is synced, per-style overrides are
    /// written, the theme service is updated, and only then are the glass surfaces refreshed,
    /// listeners notified and settings saved.
    /// </summary>
    public static void ApplyAppearancePreset(string id)
    {
        var settings = App.CurrentApp.Settings;
        var preset = GlassMaterialPolicy.AppearancePreset(id);
        settings.GlassMaterialStyle = preset.Style;
        settings.GlassSurfaceOpacity = preset.Opacity;
        settings.GlassBlurRadius = preset.Radius;
        GlassTuning.SyncDerived();
        // The id is matched case-insensitively and is checked before the style, so a "hyalite"
        // preset gets its own values even if its style is "liquid". Other non-liquid styles keep
        // their previous shine values.
        if (string.Equals(id, "hyalite", StringComparison.OrdinalIgnoreCase))
        {
            settings.GlassSpecularShine = 1.35;
            settings.GlassHighlightStrength = 1.35;
            settings.GlassBevelDepth = 4.2;
            settings.GlassRefractionStrength = 0.85;
        }
        else if (preset.Style == "liquid")
        {
            settings.GlassSpecularShine = 1.1;
            settings.GlassHighlightStrength = 1.1;
        }
        ThemeService.SetPreset(id);
        ThemeService.SetBlur(preset.Radius);
        ThemeService.SetOpacity(preset.Opacity);
        ClearGlassService.Refresh();
        RaiseChanged();
        App.CurrentApp.SaveSettings();
    }

    public static void SetMaterialStyle(string style)
    {
        // There is no unchanged-value check here, so every call refreshes, notifies and saves.
        App.CurrentApp.Settings.GlassMaterialStyle = GlassMaterialPolicy.MaterialStyle(style);
        ClearGlassService.Refresh();
        RaiseChanged();
        App.CurrentApp.SaveSettings();
    }

    public static void SetWidgetTextOpacity(double value)
    {
        // Changes smaller than 0.001 return early without rebuilding the brushes or notifying.
        double next = Math.Clamp(value, 0.15, 1.0);
        if (Math.Abs(next - _widgetTextOpacity) < 0.001) return;
        _widgetTextOpacity = next;
        ApplyWidgetTextBrushes();
        RaiseChanged();
    }

    public static void ApplyWidgetTextBrushes()
    {
        if (Application.Current is not { } app) return;
        // The floor here is 0.20, above the setter's 0.15, so a stored 0.15 renders as 0.20.
        double t = Math.Clamp(_widgetTextOpacity, 0.20, 1.0);
        var baseColor = Colors.White;
        // Text brushes use alpha round(255*t). The circle alpha uses at least 0.88 and stays
        // within 210–255, while the track uses max(0.35, 0.4t) within 80–180. For t = 0.9: text
        // 230, circle 230, track 92.
        byte primaryA = (byte)Math.Clamp(Math.Round(255 * Math.Max(0.88, t)), 210, 255);
        byte secondaryA = (byte)Math.Clamp(Math.Round(255 * Math.Max(0.35, t * 0.4)), 80, 180);
        var primary = new SolidColorBrush(Color.FromArgb((byte)Math.Round(255 * t), baseColor.R, baseColor.G, baseColor.B));
        var secondary = new SolidColorBrush(Color.FromArgb((byte)Math.Round(255 * t), 255, 255, 255));
        var circle = new SolidColorBrush(Color.FromArgb(primaryA, baseColor.R, baseColor.G, baseColor.B));
        var track = new SolidColorBrush(Color.FromArgb(secondaryA, baseColor.R, baseColor.G, baseColor.B));
        // Frozen brushes cannot be modified. Replacing the resource entries lets DynamicResource
        // consumers pick up the new brushes.
        primary.Freeze(); secondary.Freeze(); circle.Freeze(); track.Freeze();
        app.Resources["Widget.Text.Primary"] = primary;
        app.Resources["Widget.Text.Secondary"] = secondary;
        app.Resources["Widget.Circle.Brush"] = circle;
        app.Resources["Widget.Track.Brush"] = track;
    }

    public static Brush FileZoneBrush()
    {
        var settings = App.CurrentApp.Settings;
        // When the zone does not follow the global value, its own override is clamped to [0.05,
        // 0.95].
        double op = settings.FileZoneUseGlobalOpacity
            ? _globalOpacity
            : Math.Clamp(settings.FileZoneOpacityOverride, 0.05, 0.95);
        return Tint(op);
    }

    public static Brush FileCardBrush()
    {
        // The fallback alpha scales with opacity: dark uses op*0.35 within [0.05, 0.50], light
        // uses op*0.45 within [0.08, 0.60]. For op 0.62 that gives dark 55 and light 71.
        if (ClearGlassService.Enabled) return (SolidColorBrush)ClearGlassService.Surface(GlassRole.Inset, _globalOpacity);
        var settings = App.CurrentApp.Settings;
        double op = settings.FileZoneUseGlobalOpacity
            ? _globalOpacity
            : Math.Clamp(settings.FileZoneOpacityOverride, 0.05, 0.95);
        byte aDark = (byte)Math.Round(255 * Math.Clamp(op * 0.35, 0.05, 0.50));
        byte aLight = (byte)Math.Round(255 * Math.Clamp(op * 0.45, 0.08, 0.60));
        var fallback = ThemeService.IsDark
            ? Color.FromArgb(aDark, 50, 60, 80)
            : Color.FromArgb(aLight, 255, 255, 255);
        var brush = new SolidColorBrush(fallback);
        brush.Freeze();
        return brush;
    }

    public static Brush WidgetBrush()
    {
        var settings = App.CurrentApp?.Settings;
        // `??` binds tighter than `?:`, so missing settings fall back to the global opacity and
        // `settings!` is reached only when settings exist.
        double op = settings?.WidgetUseGlobalOpacity ?? true
            ? _globalOpacity
            : Math.Clamp(settings!.WidgetOpacityOverride, 0.05, 0.95);
        return Tint(op);
    }

    public static Brush ToolbarBrush()
    {
        // Floor of 0.15 keeps the toolbar more opaque than the 0.05 minimum the global value
        // allows.
        double op = Math.Clamp(_globalOpacity, 0.15, 0.95);
        return Tint(op);
    }

    public static Brush PopupBrush()
    {
        if (ClearGlassService.Enabled) return ClearGlassService.Surface(GlassRole.Main, _globalOpacity);
        // Without clear glass, the popup colour depends only on the theme, not on any opacity
        // value.
        var brush = new SolidColorBrush(ThemeService.IsDark
            ? Color.FromArgb(242, 34, 42, 58)
            : Color.FromArgb(204, 242, 245, 250));
        brush.Freeze();
        return brush;
    }

    public static Brush LaunchpadTintBrush()
    {
        // The launchpad tint ignores opacity entirely; it depends only on the material style or
        // the theme.
        if (ClearGlassService.Enabled)
        {
            var brush = new SolidColorBrush(ClearGlassService.MaterialStyle == "liquid"
                ? Color.FromArgb(32, 255, 255, 255)
                : Color.FromArgb(72, 0, 0, 0));
            brush.Freeze();
            return brush;
        }
        if (ThemeService.IsDark)
        {
            var dim = new SolidColorBrush(Color.FromArgb(85, 20, 26, 40));
            dim.Freeze();
            return dim;
        }
        var light = new SolidColorBrush(Color.FromArgb(56, 242, 245, 250));
        light.Freeze();
        return light;
    }

    private static SolidColorBrush Tint(double opacity)
    {
        // Alpha = panel alpha (0.88 if the panel alpha is zero) × clamp(opacity/0.65, 0.7, 1.15),
        // kept within 140–255. Example: panel A 204 and opacity 0.62 give 0.8 × 0.954 × 255 ≈ 195.
        if (ClearGlassService.Enabled) return (SolidColorBrush)ClearGlassService.Surface(GlassRole.Main, opacity);
        var panel = ThemeService.PanelBackground;
        double baseA = panel.A > 0 ? panel.A / 255.0 : 0.88;
        double multiplier = Math.Clamp(opacity / 0.65, 0.7, 1.15);
        var brush = new SolidColorBrush(Color.FromArgb(
            (byte)Math.Clamp(Math.Round(255 * baseA * multiplier), 140, 255),
            panel.R, panel.G, panel.B));
        brush.Freeze();
        return brush;
    }

    private static void RaiseChanged()
    {
        // Handlers are invoked one by one so that an exception is logged and the remaining
        // handlers still run; a plain multicast invoke would stop at the first throw.
        if (Changed is null) return;
        foreach (var handler in Changed.GetInvocationList().Cast<Action>())
        {
            try
            {
                handler();
            }
            catch (Exception ex)
            {
                App.Log("外观更新失败: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Lets callers notify listeners without changing any value.
    /// </summary>
    public static void NotifyChanged() => RaiseChanged();

    public static void SyncToSettings()
    {
        var st = App.CurrentApp.Settings;
        st.GlobalSurfaceOpacity = _globalOpacity;
        st.ThemeOpacity = _globalOpacity;
        if (st.LiquidGlassEnabled) st.GlassSurfaceOpacity = _globalOpacity;
        st.WidgetTextOpacity = _widgetTextOpacity;
        // Max keeps any version above 1 that is already stored.
        st.AppearanceVersion = Math.Max(st.AppearanceVersion, 1);
    }
}
