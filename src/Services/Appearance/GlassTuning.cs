/*
 * Turns slider percentages and preset names into glass parameters, writes them onto the running
 * App's AppSettings and pushes the live values into ThemeService. The getters read the stored
 * values back in slider units; when no App settings exist, they read a freshly constructed
 * AppSettings instead. Most setters follow one order: bound the input, update Settings, push to
 * ThemeService, then repaint, notify listeners and optionally persist. Refraction strength and
 * bevel depth are derived from opacity through RefractionFor and DepthFor, so an opacity change
 * rewrites both. Single-dial setters mark the preset "custom" unless markCustom is false.
 */
using System;
using System.Windows;
using SydaFen.Models;

namespace SydaFen.Services.Appearance;

/// <summary>
/// Map the user-facing sliders onto the ThemeService parameters and the
/// stored glass settings, so every surface reads the same values.
/// </summary>
internal static class GlassTuning
{
    /// <summary>
    /// Slider ranges in UI units: blur is a pixel radius, density a percentage whose bounds match
    /// the 0.05–0.95 opacity range used by the opacity setters.
    /// </summary>
    internal const double BlurMinimum = 0, BlurMaximum = 80, DensityMinimum = 5, DensityMaximum = 95;
    /// <summary>
    /// Shine is a percentage of the stored 0–2 specular factor, so 200 means a stored 2.0.
    /// </summary>
    internal const double ShineMinimum = 0, ShineMaximum = 200;

    /// <summary>
    /// Null when the current application is not an App; every setter checks this before touching
    /// Settings.
    /// </summary>
    internal static AppSettings Settings => (Application.Current as App)?.Settings;

    /// <summary>Backdrop blur radius in px. 0–80.</summary>
    internal static double Blur => GlassParameters.Read(Settings ?? new AppSettings()).Blur;

    /// <summary>
    /// Without settings the workbench blur reads as 36; the stored value is passed through
    /// GlassParameters.Finite with bounds 0..BlurMaximum and 36 as fallback.
    /// </summary>
    internal static double WorkbenchBlur => GlassParameters.Finite(
        Settings?.WorkbenchBlurRadius ?? 36d, 0d, BlurMaximum, 36d);

    /// <summary>
    /// "Density" as the user sees it: the glass opacity as a percentage,
    /// so a higher number here thickens the glass.
    /// </summary>
    internal static double Density => Math.Round(GlassParameters.Read(Settings ?? new AppSettings()).Opacity * 100, 1);

    /// <summary>
    /// Edge specular shine. 0 = off, 200 = maximum. Persisted on AppSettings so
    /// the slider keeps its value across restarts.
    /// </summary>
    internal static double Shine => Math.Round(
        GlassParameters.Finite(Settings?.GlassSpecularShine ?? 1.1, 0d, 2d, 1.1) * 100, 1);

    /// <summary>
    /// Refraction tracks density: a heavier panel reads as thicker glass and
    /// therefore bends the wallpaper more. Both track density linearly enough
    /// that the user reads them as one knob.
    /// </summary>
    internal static double RefractionFor(double density) => Math.Round(0.08 + density * 0.45, 3);
    /// <summary>
    /// Depth in the same linear form as refraction: opacity 0.5 gives 1 + 1.4 = 2.4, and opacity
    /// 0.08 gives 1.224, rounded to 1.22.
    /// </summary>
    internal static double DepthFor(double density) => Math.Round(1 + density * 2.8, 2);

    /// <summary>
    /// Blur goes straight to ThemeService and triggers an immediate repaint; nothing is written
    /// onto Settings here.
    /// </summary>
    internal static void SetBlur(double blur)
    {
        ThemeService.SetBlur(GlassParameters.Finite(blur, 0d, BlurMaximum, 36d));
        ClearGlassService.RepaintAllImmediate();
        Persist();
    }

    internal static void SetWorkbenchBlur(double blur)
    {
        ThemeService.SetWorkbenchBlur(GlassParameters.Finite(blur, 0d, BlurMaximum, 36d));
        ClearGlassService.RepaintAllImmediate();
        Persist();
    }

    /// <summary>
    /// Slider percent to opacity: 50 becomes 0.5, which also stores refraction 0.305 and depth 2.4.
    /// The opacity reaches ThemeService and is persisted, but this path does not call the repaint
    /// or notification steps.
    /// </summary>
    internal static void SetDensity(double percent)
    {
        double opacity = GlassParameters.Finite(percent / 100, 0.05, 0.95, 0.18);
        if (Settings != null)
        {
            Settings.GlassRefractionStrength = RefractionFor(opacity);
            Settings.GlassBevelDepth = DepthFor(opacity);
        }
        ThemeService.SetOpacity(opacity);
        Persist();
    }

    /// <summary>
    /// Persist the slider value, then drive the live path: SAVE the parameter,
    /// PUSH one composed brush.
    /// </summary>
    internal static void SetShine(double percent)
    {
        // The stored factor is percent/100, so a slider at 120 stores 1.2, and the Shine getter
        // multiplies it back to 120.
        double shine = GlassParameters.Finite(percent / 100, 0, 2, 1.1);
        if (Settings != null)
        {
            Settings.GlassSpecularShine = shine;
            // Specular shine and highlight strength are always written as the same value.
            Settings.GlassHighlightStrength = shine;
        }
        // Refreshes and notifies directly instead of using NotifyMaterialChanged, so the launchpad
        // wallpaper is not refreshed on this path.
        ClearGlassService.Refresh();
        AppearanceService.NotifyChanged();
        Persist();
    }

    /// <summary>
    /// Recomputes the derived refraction and depth from the stored opacity; with no settings there
    /// is nothing to update.
    /// </summary>
    internal static void SyncDerived()
    {
        if (Settings == null) return;
        double opacity = GlassParameters.Read(Settings).Opacity;
        Settings.GlassRefractionStrength = RefractionFor(opacity);
        Settings.GlassBevelDepth = DepthFor(opacity);
    }

    /// <summary>
    /// Every preset writes the full set of material fields onto Settings, then pushes preset, blur,
    /// workbench blur and opacity to ThemeService. This way no value from the previous preset
    /// survives.
    /// </summary>
    internal static void ApplyLiquidPreset(bool save = true)
    {
        if (Settings != null)
        {
            Settings.LiquidGlassEnabled = true;
            Settings.GlassPreset = "liquid";
            Settings.GlassMaterialStyle = "liquid";
            Settings.GlassRefractionPx = 30;
            Settings.GlassEdgeWidthPx = 24;
            Settings.GlassDispersion = 0;
            Settings.GlassSpecularShine = 1.2;
            Settings.GlassHighlightStrength = 1.2;
            Settings.GlassShadowStrength = 0.30;
            Settings.GlassTintHex = string.Empty;
            // Refraction and depth follow the formulas at opacity 0.08, giving 0.116 and 1.22,
            // whereas the other presets store fixed values.
            Settings.GlassRefractionStrength = RefractionFor(0.08);
            Settings.GlassBevelDepth = DepthFor(0.08);
            Settings.WorkbenchBlurRadius = BlurMaximum;
            Settings.WorkbenchSurfaceOpacity = 0.08;
        }
        ThemeService.SetPreset("liquid");
        // The panel blur is 36 while the workbench blur is set to the 80 maximum, so the two
        // surfaces differ in this preset.
        ThemeService.SetBlur(36);
        ThemeService.SetWorkbenchBlur(BlurMaximum);
        ThemeService.SetOpacity(0.08);
        NotifyMaterialChanged(save);
    }

    internal static void ApplyFrostedPreset(bool save = true)
    {
        if (Settings != null)
        {
            Settings.LiquidGlassEnabled = true;
            Settings.GlassPreset = "frosted";
            Settings.GlassMaterialStyle = "liquid";
            Settings.GlassRefractionPx = 6;
            Settings.GlassEdgeWidthPx = 10;
            Settings.GlassDispersion = 0;
            Settings.GlassSpecularShine = 0.675;
            Settings.GlassHighlightStrength = 0.675;
            Settings.GlassShadowStrength = 0.30;
            Settings.GlassTintHex = "#F5F5FA";
            Settings.GlassRefractionStrength = 0.12;
            Settings.GlassBevelDepth = 1.4;
            Settings.WorkbenchBlurRadius = 64;
            Settings.WorkbenchSurfaceOpacity = 0.25;
        }
        // The frosted preset uses the "liquid" theme preset; its difference lies in the tint, blur
        // and opacity values.
        ThemeService.SetPreset("liquid");
        ThemeService.SetBlur(64);
        ThemeService.SetWorkbenchBlur(64);
        ThemeService.SetOpacity(0.25);
        NotifyMaterialChanged(save);
    }

    internal static void ApplyClearWhitePreset(bool save = true)
    {
        if (Settings != null)
        {
            Settings.LiquidGlassEnabled = true;
            Settings.GlassPreset = "clear_white";
            Settings.GlassMaterialStyle = "liquid";
            Settings.GlassRefractionPx = 16;
            Settings.GlassEdgeWidthPx = 18;
            Settings.GlassDispersion = 0;
            Settings.GlassSpecularShine = 1.15;
            Settings.GlassHighlightStrength = 1.15;
            Settings.GlassShadowStrength = 0.25;
            Settings.GlassTintHex = string.Empty;
            Settings.GlassRefractionStrength = 0.45;
            Settings.GlassBevelDepth = 2.0;
            Settings.WorkbenchBlurRadius = 40;
            Settings.WorkbenchSurfaceOpacity = 0.76;
        }
        ThemeService.SetPreset("clear_white");
        ThemeService.SetBlur(40);
        ThemeService.SetWorkbenchBlur(40);
        ThemeService.SetOpacity(0.76);
        NotifyMaterialChanged(save);
    }

    internal static void ApplyLensIcePreset(bool save = true)
    {
        if (Settings != null)
        {
            Settings.LiquidGlassEnabled = true;
            Settings.GlassPreset = "lens_ice";
            Settings.GlassMaterialStyle = "liquid";
            Settings.GlassRefractionPx = 38;
            Settings.GlassEdgeWidthPx = 26;
            Settings.GlassDispersion = 0;
            Settings.GlassSpecularShine = 1.15;
            Settings.GlassHighlightStrength = 1.15;
            Settings.GlassShadowStrength = 0.30;
            Settings.GlassTintHex = string.Empty;
            Settings.GlassRefractionStrength = 0.72;
            Settings.GlassBevelDepth = 3.2;
            Settings.WorkbenchBlurRadius = 42;
            Settings.WorkbenchSurfaceOpacity = 0.64;
        }
        ThemeService.SetPreset("lens_ice");
        ThemeService.SetBlur(42);
        ThemeService.SetWorkbenchBlur(42);
        ThemeService.SetOpacity(0.64);
        NotifyMaterialChanged(save);
    }

    /// <summary>
    /// Input is trimmed and lower-cased, so " Frosted " selects frosted. Null or unrecognised
    /// names, including "custom", fall through to the liquid preset.
    /// </summary>
    internal static void ApplyStylePreset(string preset, bool save = true)
    {
        switch (preset?.Trim().ToLowerInvariant())
        {
            case "frosted":
                ApplyFrostedPreset(save);
                break;
            case "clear_white":
                ApplyClearWhitePreset(save);
                break;
            case "lens_ice":
                ApplyLensIcePreset(save);
                break;
            default:
                ApplyLiquidPreset(save);
                break;
        }
    }

    /// <summary>
    /// A reset is the liquid preset applied with saving on.
    /// </summary>
    internal static void ResetToDefaults() => ApplyLiquidPreset(true);

    /// <summary>
    /// With no settings these single-dial setters return at once, so nothing is repainted or saved.
    /// </summary>
    internal static void SetRefractionPx(double px, bool markCustom = true, bool save = true)
    {
        if (Settings == null) return;
        Settings.LiquidGlassEnabled = true;
        Settings.GlassRefractionPx = GlassParameters.Finite(px, 0, 60, 30);
        if (markCustom) Settings.GlassPreset = "custom";
        NotifyMaterialChanged(save);
    }

    internal static void SetEdgeWidthPx(double px, bool markCustom = true, bool save = true)
    {
        if (Settings == null) return;
        Settings.LiquidGlassEnabled = true;
        Settings.GlassEdgeWidthPx = GlassParameters.Finite(px, 4, 48, 24);
        if (markCustom) Settings.GlassPreset = "custom";
        NotifyMaterialChanged(save);
    }

    internal static void SetDispersion(double ratio, bool markCustom = true, bool save = true)
    {
        if (Settings == null) return;
        Settings.LiquidGlassEnabled = true;
        // The stored dispersion is 0 whatever ratio is passed.
        Settings.GlassDispersion = 0;
        if (markCustom) Settings.GlassPreset = "custom";
        NotifyMaterialChanged(save);
    }

    /// <summary>UI expects 0..150; we clamp to 0.0–2.0 internally.</summary>
    internal static void SetHighlightPercent(double percent, bool markCustom = true, bool save = true)
    {
        if (Settings == null) return;
        Settings.LiquidGlassEnabled = true;
        // The UI percent is scaled by 1.5 before bounding, so 100 gives 1.5, and 150 gives 2.25,
        // which exceeds the 2 upper bound.
        double shine = GlassParameters.Finite(percent / 100.0 * 1.5, 0, 2, 1.2);
        Settings.GlassSpecularShine = shine;
        Settings.GlassHighlightStrength = shine;
        if (markCustom) Settings.GlassPreset = "custom";
        NotifyMaterialChanged(save);
    }

    internal static void SetShadow(double ratio, bool markCustom = true, bool save = true)
    {
        if (Settings == null) return;
        Settings.LiquidGlassEnabled = true;
        Settings.GlassShadowStrength = GlassParameters.Finite(ratio, 0.0, 1.0, 0.30);
        if (markCustom) Settings.GlassPreset = "custom";
        NotifyMaterialChanged(save);
    }

    internal static void SetTintHex(string hex, bool markCustom = true, bool save = true)
    {
        // On a palette theme the current blur and opacity are read before switching to the
        // "liquid" preset and re-applied afterwards, so the tint is applied to liquid glass
        // without losing them.
        if (ThemeService.IsPalette)
        {
            double blur = ThemeService.CurrentTheme.Surface.Blur, opacity = ThemeService.CurrentTheme.Surface.Opacity;
            ThemeService.SetPreset("liquid"); ThemeService.SetBlur(blur); ThemeService.SetOpacity(opacity);
        }
        if (Settings == null) return;
        Settings.LiquidGlassEnabled = true;
        // Null or whitespace clears the tint to an empty string; otherwise the trimmed text is
        // stored without validation.
        Settings.GlassTintHex = string.IsNullOrWhiteSpace(hex) ? string.Empty : hex.Trim();
        if (markCustom) Settings.GlassPreset = "custom";
        NotifyMaterialChanged(save);
    }

    /// <summary>5..95 transparency % (UI). Internally maps to 0.05..0.95 opacity.
    /// When markCustom is true we flip the preset to "custom" because the user is
    /// overriding the preset's default for this one dial.</summary>
    internal static void SetOpacityPercent(double transparencyPercent, bool markCustom = true, bool save = true)
    {
        // Transparency is the inverse of opacity: 92 gives 0.08, and 75 gives 0.25. The clamp
        // keeps the result within 0.05–0.95.
        double p = GlassParameters.Finite(transparencyPercent, 5, DensityMaximum, 92);
        double opacity = Math.Clamp(1 - (p / 100.0), 0.05, 0.95);
        if (Settings != null)
        {
            Settings.LiquidGlassEnabled = true;
            Settings.GlassRefractionStrength = RefractionFor(opacity);
            Settings.GlassBevelDepth = DepthFor(opacity);
            if (markCustom) Settings.GlassPreset = "custom";
        }
        ThemeService.SetOpacity(opacity);
        NotifyMaterialChanged(save);
    }

    /// <summary>
    /// Same inverse mapping as SetOpacityPercent, but the result is stored only as the workbench
    /// opacity. ThemeService and the derived refraction and depth are not touched.
    /// </summary>
    internal static void SetWorkbenchOpacityPercent(double transparencyPercent, bool markCustom = true, bool save = true)
    {
        double p = GlassParameters.Finite(transparencyPercent, 5, DensityMaximum, 92);
        double opacity = Math.Clamp(1 - (p / 100.0), 0.05, 0.95);
        if (Settings != null)
        {
            Settings.LiquidGlassEnabled = true;
            Settings.WorkbenchSurfaceOpacity = opacity;
            if (markCustom) Settings.GlassPreset = "custom";
        }
        NotifyMaterialChanged(save);
    }

    /// <summary>
    /// Shared tail of the material setters: repaint, notify appearance listeners, refresh the
    /// launchpad wallpaper, and save only when save is true.
    /// </summary>
    private static void NotifyMaterialChanged(bool save)
    {
        // Repaint immediately so the change shows at once.
        ClearGlassService.RepaintAllImmediate();
        AppearanceService.NotifyChanged();
        (Application.Current as App)?.Launchpad?.RefreshWallpaperForSettings();
        if (save) Persist();
    }

    /// <summary>
    /// Does nothing when the current application is not an App.
    /// </summary>
    private static void Persist() => (Application.Current as App)?.SaveSettings();
}
