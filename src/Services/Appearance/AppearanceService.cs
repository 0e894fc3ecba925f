/*
 * Keeps one process-wide opacity value and turns it, together with the app settings and the active
 * theme, into frozen brushes for the desktop layers. InitFromSettings seeds the value once from
 * settings. SetGlobalOpacity and the preset and material setters change settings, then raise
 * Changed so listeners can fetch fresh brushes. The brush factories read the current opacity and
 * settings at call time, and most of them build a new frozen brush on each call, so callers must
 * call them again after Changed. SyncToSettings copies the current value back into the settings
 * object.
 */
using System.Windows;
using System.Windows.Media;
using SydaFen.Models;

namespace SydaFen.Services.Appearance;

/// <summary>
/// 全局外观：唯一参数 GlobalOpacity 控制所有桌面图层的透明度与画刷。
/// </summary>
public static class AppearanceService
{
    /// <summary>
    /// Default used until InitFromSettings replaces it. InitFromSettings keeps its value within
    /// 0.05–0.95, while SetGlobalOpacity stores whatever GlassMaterialPolicy.Strength returns.
    /// </summary>
    private static double _globalOpacity = 0.62;
    private static double _widgetTextOpacity = 1.0;

    /// <summary>
    /// Raised through RaiseChanged after an appearance change. Each handler is invoked separately,
    /// so one failing listener does not stop the rest.
    /// </summary>
    public static event Action? Changed;

    public static double GlobalOpacity => _globalOpacity;

    public static double WidgetTextOpacity => 1.0;

    /// <summary>
    /// Requires App.CurrentApp to be set. The source value is chosen in order: the liquid-glass
    /// opacity when liquid glass is on, otherwise ThemeOpacity if positive, otherwise
    /// GlobalSurfaceOpacity.
    /// </summary>
    public static void InitFromSettings()
    {
        AppSettings settings = App.CurrentApp.Settings;
        double initial = settings.LiquidGlassEnabled ? GlassParameters.Read(settings).Opacity
            : settings.ThemeOpacity > 0 ? settings.ThemeOpacity
            : settings.GlobalSurfaceOpacity;
        // With liquid glass off and AppearanceVersion below 1, the legacy per-layer values are
        // averaged instead; once SyncToSettings raises the version, a later call takes the stored
        // value. Example: liquid glass off, version 1, ThemeOpacity 0 and GlobalSurfaceOpacity 1.0
        // give 1.0, which is clamped to 0.95.
        _globalOpacity = Math.Clamp(settings.LiquidGlassEnabled ? initial : settings.AppearanceVersion < 1
            ? MigrateFromLegacy(settings)
            : initial, 0.05, 0.95);
        _widgetTextOpacity = 1.0;
        GlassTuning.SyncDerived();
    }

    /// <summary>
    /// 将旧版分项不透明度迁移为统一的全局不透明度（取平均值）。
    /// </summary>
    public static double MigrateFromLegacy(AppSettings s)
    {
        // Example: Dock 0, MenuBar 0.8, Clock 1.2 and Weather 0.4 become 0.62, 0.8, 1.0 and 0.4
        // after Clamp01, which average to 0.705.
        double avg = (Clamp01(s.DockOpacity) + Clamp01(s.MenuBarOpacity)
                      + Clamp01(s.ClockWidgetOpacity) + Clamp01(s.WeatherWidgetOpacity)) / 4.0;
        return Math.Clamp(avg, 0.05, 0.95);
    }

    /// <summary>
    /// Non-positive values count as unset and take the 0.62 default. The upper bound here is 1.0;
    /// the 0.95 cap is applied only to the average.
    /// </summary>
    private static double Clamp01(double v) => Math.Clamp(v <= 0 ? 0.62 : v, 0.05, 1.0);

    public static void SetGlobalOpacity(double value)
    {
        // The incoming value goes through GlassMaterialPolicy.Strength first, and the comparison
        // below uses that result.
        double clamped = GlassMaterialPolicy.Strength(value);
        // Changes under 0.001 are ignored, so repeated near-equal values neither write settings
        // nor raise Changed.
        if (Math.Abs(clamped - _globalOpacity) < 0.001)
        {
            return;
        }

        _globalOpacity = clamped;
        // Settings are mirrored only when the WPF application object is an App; the field and the
        // Changed event update either way. Nothing is saved to disk here.
        if (System.Windows.Application.Current is App app)
        {
            if (app.Settings.LiquidGlassEnabled)
            {
                // GlassSurfaceOpacity follows only while liquid glass is on; ThemeOpacity and
                // GlobalSurfaceOpacity are always updated.
                app.Settings.GlassSurfaceOpacity = clamped;
            }

            app.Settings.ThemeOpacity = clamped;
            app.Settings.GlobalSurfaceOpacity = clamped;
        }

        RaiseChanged();
    }

    /// <summary>按风格预设套用外观材质（透明等级 + 毛玻璃柔和度）。</summary>
    public static void ApplyAppearancePreset(string id)
    {
        AppSettings s = App.CurrentApp.Settings;
        // The preset supplies material style, surface opacity and blur radius, and the same
        // opacity goes to both the glass and the workbench surfaces.
        var (materialStyle, op, blur) = GlassMaterialPolicy.AppearancePreset(id);
        s.GlassMaterialStyle = materialStyle;
        s.GlassPreset = ThemeService.NormalizePresetId(id);
        // A custom tint is kept only for the normalized palette preset and cleared for every other
        // preset.
        if (!string.Equals(s.GlassPreset, "palette", StringComparison.OrdinalIgnoreCase))
        {
            s.GlassTintHex = string.Empty;
        }

        s.GlassSurfaceOpacity = op;
        s.WorkbenchSurfaceOpacity = op;
        s.GlassBlurRadius = blur;
        GlassTuning.SyncDerived();
        // These per-preset highlight values are written after GlassTuning.SyncDerived, so that
        // call in this method does not see them. lens_ice and clear_white are matched on the raw
        // id; other liquid-style presets get only the shine and highlight bump.
        if (string.Equals(id, "lens_ice", StringComparison.OrdinalIgnoreCase))
        {
            s.GlassSpecularShine = 1.15;
            s.GlassHighlightStrength = 1.15;
            s.GlassBevelDepth = 3.2;
            s.GlassRefractionStrength = 0.72;
        }
        else if (string.Equals(id, "clear_white", StringComparison.OrdinalIgnoreCase))
        {
            s.GlassSpecularShine = 1.15;
            s.GlassHighlightStrength = 1.15;
            s.GlassBevelDepth = 2.0;
            s.GlassRefractionStrength = 0.45;
        }
        else if (materialStyle == "liquid")
        {
            s.GlassSpecularShine = 1.10;
            s.GlassHighlightStrength = 1.10;
        }

        // Theme updates run in this order: preset, blur, optional workbench blur, opacity. Then
        // come the clear-glass refresh and the listeners, and the save runs last, so listeners run
        // before the settings reach disk.
        ThemeService.SetPreset(id);
        ThemeService.SetBlur(blur);
        // This check uses the normalized preset id, unlike the two id checks above.
        if (string.Equals(s.GlassPreset, "liquid", StringComparison.OrdinalIgnoreCase))
        {
            ThemeService.SetWorkbenchBlur(80);
        }

        ThemeService.SetOpacity(op);
        ClearGlassService.Refresh();
        RaiseChanged();
        App.CurrentApp.SaveSettings();
    }

    /// <summary>设置全局毛玻璃风格。</summary>
    public static void SetMaterialStyle(string style)
    {
        // The style is normalized before it is stored, and the wallpaper glass cache is
        // invalidated before the clear-glass refresh and the listeners run.
        string normalized = GlassMaterialPolicy.MaterialStyle(style);
        App.CurrentApp.Settings.GlassMaterialStyle = normalized;
        WallpaperGlassService.Invalidate();
        ClearGlassService.Refresh();
        RaiseChanged();
        App.CurrentApp.SaveSettings();
    }

    /// <summary>
    /// Rebuilds the four widget text brushes at full opacity and notifies listeners.
    /// </summary>
    public static void SetWidgetTextOpacity(double value)
    {
        _widgetTextOpacity = 1.0;
        ApplyWidgetTextBrushes();
        RaiseChanged();
    }

    public static void ApplyWidgetTextBrushes()
    {
        // Returns without touching any resources when no WPF application object exists.
        Application? app = System.Windows.Application.Current;
        if (app == null)
        {
            return;
        }

        double op = 1.0;
        bool clear = ThemeService.IsClearWhite;
        // High contrast uses the system window text color for both primary and secondary text.
        // Otherwise text is black on the clear-white theme and white elsewhere.
        Color textC = System.Windows.SystemParameters.HighContrast
            ? System.Windows.SystemColors.WindowTextColor
            : (clear ? Colors.Black : Colors.White);
        Color secC = System.Windows.SystemParameters.HighContrast
            ? System.Windows.SystemColors.WindowTextColor
            : (clear ? Colors.Black : Colors.White);
        var primary = new SolidColorBrush(Color.FromArgb(255, textC.R, textC.G, textC.B));
        var secondary = new SolidColorBrush(Color.FromArgb(255, secC.R, secC.G, secC.B));
        // With op fixed at 1.0, the circle alpha is round(255 × 1.0) = 255, inside the 210–255
        // range.
        var circle = new SolidColorBrush(Color.FromArgb(
            (byte)Math.Clamp(Math.Round(255 * Math.Max(0.88, op)), 210, 255), textC.R, textC.G, textC.B));
        // The track alpha is max(0.35, 1.0 × 0.40) = 0.40, and 255 × 0.40 = 102, which stays
        // within 80–180.
        var track = new SolidColorBrush(Color.FromArgb(
            (byte)Math.Clamp(Math.Round(255 * Math.Max(0.35, op * 0.40)), 80, 180), textC.R, textC.G, textC.B));
        // Frozen brushes cannot be modified and can be shared across threads.
        primary.Freeze();
        secondary.Freeze();
        circle.Freeze();
        track.Freeze();
        // Replacing these application resource entries updates the elements that reference these
        // keys as dynamic resources.
        app.Resources["Widget.Text.Primary"] = primary;
        app.Resources["Widget.Text.Secondary"] = secondary;
        app.Resources["Widget.Circle.Brush"] = circle;
        app.Resources["Widget.Track.Brush"] = track;
    }

    public static Brush FileZoneBrush()
    {
        AppSettings settings = App.CurrentApp.Settings;
        // The file zone follows the global opacity unless settings turn that off. In that case its
        // own override is clamped to 0.05–0.95.
        double op = settings.FileZoneUseGlobalOpacity
            ? _globalOpacity
            : Math.Clamp(settings.FileZoneOpacityOverride, 0.05, 0.95);
        return NeutralLiquidTint(op);
    }

    public static Brush FileCardBrush()
    {
        // Clear-glass mode uses a fixed faint white card whatever the opacity.
        if (ClearGlassService.Enabled)
        {
            var c = new SolidColorBrush(Color.FromArgb(32, 255, 255, 255));
            c.Freeze();
            return c;
        }

        AppSettings settings = App.CurrentApp.Settings;
        double op = settings.FileZoneUseGlobalOpacity
            ? _globalOpacity
            : Math.Clamp(settings.FileZoneOpacityOverride, 0.05, 0.95);
        // Card alpha is 45% of the zone opacity, limited to 0.08–0.60. Example: op 0.62 gives
        // 0.279, and 255 × 0.279 ≈ 71.
        byte a = (byte)Math.Round(255 * Math.Clamp(op * 0.45, 0.08, 0.60));
        var cardBrush = new SolidColorBrush(Color.FromArgb(a, 255, 255, 255));
        cardBrush.Freeze();
        return cardBrush;
    }

    public static Brush WidgetBrush()
    {
        // Unlike the file zone brushes, this accepts a missing App or settings object and then
        // falls back to the global opacity.
        AppSettings? settings = App.CurrentApp?.Settings;
        double op = settings == null || settings.WidgetUseGlobalOpacity
            ? _globalOpacity
            : Math.Clamp(settings.WidgetOpacityOverride, 0.05, 0.95);
        return NeutralLiquidTint(op);
    }

    private static SolidColorBrush NeutralLiquidTint(double opacity)
    {
        var brush = new SolidColorBrush(ClearGlassService.LiquidSurfaceTint(false, opacity));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Toolbars get a floor of 0.15 instead of 0.05 before tinting.
    /// </summary>
    public static Brush ToolbarBrush()
        => Tint(Math.Clamp(_globalOpacity, 0.15, 0.95));

    public static Brush PopupBrush()
    {
        if (ClearGlassService.Enabled)
        {
            return ClearGlassService.Surface(GlassRole.Main, _globalOpacity);
        }

        // Outside clear-glass mode the popup color depends only on whether the theme is dark, not
        // on the opacity.
        var brush = new SolidColorBrush(ThemeService.IsDark
            ? Color.FromArgb(242, 34, 42, 58)
            : Color.FromArgb(204, 242, 245, 250));
        brush.Freeze();
        return brush;
    }

    public static Brush LaunchpadTintBrush()
    {
        if (ClearGlassService.Enabled)
        {
            var brush = new SolidColorBrush(ClearGlassService.MaterialStyle == "liquid"
                ? Color.FromArgb(32, 255, 255, 255)
                : ThemeService.IsDark
                    ? Color.FromArgb(88, 22, 22, 22)
                    : Color.FromArgb(64, 245, 245, 245));
            brush.Freeze();
            return brush;
        }

        if (ThemeService.IsDark)
        {
            var dark = new SolidColorBrush(Color.FromArgb(85, 20, 26, 40));
            dark.Freeze();
            return dark;
        }

        var light = new SolidColorBrush(Color.FromArgb(56, 242, 245, 250));
        light.Freeze();
        return light;
    }

    private static SolidColorBrush Tint(double opacity)
    {
        if (ClearGlassService.Enabled)
        {
            // The cast requires ClearGlassService.Surface to return a SolidColorBrush for
            // GlassRole.Main.
            return (SolidColorBrush)ClearGlassService.Surface(GlassRole.Main, opacity);
        }

        Color palette = ThemeService.PanelBackground;
        // The base is the panel color's own alpha, or 0.88 when that alpha is zero. The opacity
        // scales it relative to 0.65 within 0.70–1.15, and the result is kept to 140–255. Example:
        // panel alpha 204 (0.8) and opacity 0.62 give a scale of 0.954 and an alpha of
        // round(194.6) = 195.
        double stored = palette.A > 0 ? palette.A / 255.0 : 0.88;
        double scale = Math.Clamp(opacity / 0.65, 0.70, 1.15);
        byte alpha = (byte)Math.Clamp(Math.Round(255 * stored * scale), 140, 255);
        var brush = new SolidColorBrush(Color.FromArgb(alpha, palette.R, palette.G, palette.B));
        brush.Freeze();
        return brush;
    }

    private static void RaiseChanged()
    {
        if (Changed == null)
        {
            return;
        }

        // Each handler in the invocation list is called on its own, so an exception is logged and
        // the remaining handlers still run.
        foreach (Action handler in Changed.GetInvocationList().Cast<Action>())
        {
            try
            {
                handler();
            }
            catch (Exception ex)
            {
                App.Log($"外观更新失败: {ex.Message}");
            }
        }
    }

    /// <summary>触发外观刷新（不改变参数）。</summary>
    public static void NotifyChanged() => RaiseChanged();

    /// <summary>
    /// Copies the current value into the settings object without saving it.
    /// </summary>
    public static void SyncToSettings()
    {
        AppSettings settings = App.CurrentApp.Settings;
        settings.GlobalSurfaceOpacity = _globalOpacity;
        settings.ThemeOpacity = _globalOpacity;
        if (settings.LiquidGlassEnabled)
        {
            settings.GlassSurfaceOpacity = _globalOpacity;
        }

        settings.WidgetTextOpacity = 1.0;
        // Raising the version to at least 1 makes later InitFromSettings calls skip the legacy
        // migration.
        settings.AppearanceVersion = Math.Max(settings.AppearanceVersion, 1);
    }
}
