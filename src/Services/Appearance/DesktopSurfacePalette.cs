/*
 * Derives a colour palette for desktop surfaces and writes it as brushes into an element's own
 * resource dictionary, so lookups of keys such as "Desktop.Surface" or "Text.Primary" from that
 * element find these values. Apply is the entry point. It gathers theme, glass, high-contrast and
 * backdrop-brightness state from the theme and glass services, then takes one of three paths: a
 * workbench palette, a high-contrast palette, or the general glass palette. After painting, it
 * records a signature of its inputs for the element, so repeated calls on workbench targets can
 * return early when nothing changed. The other helpers compute accent, scrim and brightness values
 * that Apply and other callers share.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using SydaFen.Services;

namespace SydaFen.Services.Appearance;

internal static class DesktopSurfacePalette
{
    /// <summary>
    /// Maps each element to the signature string of the inputs last applied to it. The weak table
    /// does not keep elements alive, so closed windows drop out without explicit removal. Only
    /// workbench targets read it back to skip repainting.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, string> AppliedSignatures = new();

    /// <summary>
    /// Turns a theme accent into a saturated, mid-lightness colour. Near-grey input is replaced by
    /// a fixed blue; this is HSV-style saturation below 0.18, and it includes black, where max is
    /// 0. Other colours go through HSL: saturation is raised to at least 0.72 and lightness is
    /// clamped to 0.48–0.6. Example: (200, 40, 40) has h 0, s about 0.67 and l about 0.47. It
    /// becomes s 0.72 and l 0.48, giving q 0.8256, p 0.1344 and the result (211, 34, 34).
    /// </summary>
    internal static Color VibrantWorkbenchAccent(Color raw)
    {
        var max = Math.Max(raw.R, Math.Max(raw.G, raw.B));
        var min = Math.Min(raw.R, Math.Min(raw.G, raw.B));
        var satValue = max == 0 ? 0d : (max - min) / (double)max;
        if (satValue < 0.18)
        {
            return Color.FromRgb(46, 168, 246);
        }

        // Standard RGB to HSL conversion on channels scaled to 0–1; h ends in 0–1 after the sector
        // value is divided by 6.
        var r = raw.R / 255d;
        var g = raw.G / 255d;
        var b = raw.B / 255d;
        var mx = Math.Max(r, Math.Max(g, b));
        var mn = Math.Min(r, Math.Min(g, b));
        var l = (mx + mn) / 2d;
        var h = 0d;
        var s = 0d;
        if (mx > mn)
        {
            var delta = mx - mn;
            // The denominator differs above and below half lightness so that s stays within 0–1 at
            // both ends of the lightness range.
            s = l > 0.5 ? delta / (2d - mx - mn) : delta / (mx + mn);
            if (mx == r)
            {
                // Adding 6 when g < b wraps a negative red-sector hue into 5–6, so h never goes
                // negative.
                h = ((g - b) / delta) + (g < b ? 6 : 0);
            }
            else if (mx == g)
            {
                h = ((b - r) / delta) + 2;
            }
            else
            {
                h = ((r - g) / delta) + 4;
            }

            h /= 6d;
        }

        // Saturation is only ever raised, so an already vivid accent keeps its own; hue passes
        // through unchanged.
        s = Math.Max(s, 0.72);
        // Very dark or very pale accents are pulled into a middle band of lightness.
        l = Math.Clamp(l, 0.48, 0.6);
        var q = l < 0.5 ? l * (1 + s) : l + s - (l * s);
        var p = 2 * l - q;
        // Maps a hue offset to one channel. t is wrapped into 0–1 first, because the red channel
        // is evaluated at h + 1/3 and the blue channel at h − 1/3.
        double HueToRgb(double p, double q, double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1d / 6) return p + ((q - p) * 6 * t);
            if (t < 1d / 2) return q;
            if (t < 2d / 3) return p + ((q - p) * ((2d / 3d) - t) * 6);
            return p;
        }

        // HueToRgb returns values between p and q, both within 0–1 for the clamped s and l, so
        // scaling by 255 and rounding fits a byte.
        return Color.FromRgb(
            (byte)Math.Round(HueToRgb(p, q, h + (1d / 3d)) * 255),
            (byte)Math.Round(HueToRgb(p, q, h) * 255),
            (byte)Math.Round(HueToRgb(p, q, h - (1d / 3d)) * 255));
    }

    /// <summary>
    /// Picks the text colour for content drawn on an accent: white for accents with luminance at
    /// most 0.5, otherwise a dark slate. The shared Brushes.White is returned as is. The slate
    /// brush is created on each call and frozen, so it is read-only like the shared one.
    /// </summary>
    internal static SolidColorBrush OnAccentBrush(Color actionColor)
    {
        if (GlassReadability.Luminance(actionColor) <= 0.5)
        {
            return Brushes.White;
        }

        var brush = new SolidColorBrush(Color.FromRgb(15, 23, 42));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// True when the element is the hub or settings window, or sits inside one of them. It is also
    /// true for any type in the SydaFen.Views.Hub namespace and for the schedule and settings
    /// panels. Window.GetWindow returns null for elements not yet hosted in a window, so those
    /// match only through their own type.
    /// </summary>
    internal static bool IsWorkbenchSurface(FrameworkElement target)
    {
        return target is Views.Hub.UtilityHubWindow
            || Window.GetWindow(target) is Views.Hub.UtilityHubWindow
            || target is Views.SettingsWindow
            || Window.GetWindow(target) is Views.SettingsWindow
            || string.Equals(target.GetType().Namespace, "SydaFen.Views.Hub", StringComparison.Ordinal)
            || target is Views.Schedule.SchedulePanel
            || target is Views.SettingsPanel;
    }

    /// <summary>
    /// Reports whether glass is on and the configured tint is both dark (luminance below 0.32) and
    /// dense enough (surface opacity at least 0.3). Missing settings, a blank tint and a tint that
    /// fails to parse all yield false.
    /// </summary>
    internal static bool IsDarkGlassTintActive()
    {
        if (!ClearGlassService.Enabled)
        {
            return false;
        }

        var settings = (System.Windows.Application.Current as App)?.Settings;
        if (settings is not null && !string.IsNullOrWhiteSpace(settings.GlassTintHex))
        {
            try
            {
                // Trimmed so stray whitespace in the setting does not fail parsing; ColorConverter
                // accepts hex forms such as #RRGGBB and #AARRGGBB as well as named colours.
                var conv = System.Windows.Media.ColorConverter.ConvertFromString(settings.GlassTintHex.Trim());
                if (conv is System.Windows.Media.Color tint && GlassReadability.Luminance(tint) < 0.32
                    && settings.GlassSurfaceOpacity >= 0.3)
                {
                    return true;
                }
            }
            catch (FormatException)
            {
                // Invalid tint hex falls back to neutral content treatment
            }
        }

        return false;
    }

    /// <summary>
    /// Maps backdrop brightness to a 0–1 weight with a smoothstep between 0.68 and 0.88. Missing,
    /// NaN or infinite luma counts as dark and gives 0. Example: luma 0.78 gives t 0.5 and weight
    /// 0.25·(3 − 1) = 0.5; luma 0.70 gives t 0.1 and weight 0.028.
    /// </summary>
    internal static double ComputeBrightBackdropFactor(float? backdropLuma)
    {
        if (backdropLuma is not { } luma || !float.IsFinite(luma) || luma <= 0.68f)
        {
            return 0;
        }

        if (luma >= 0.88f)
        {
            return 1;
        }

        var t = (luma - 0.68) / 0.2;
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// Returns a dark slate scrim and border whose alpha grows with backdrop brightness. Both are
    /// transparent when glass is off, when a dark tint is active, when luma is missing or
    /// non-finite, or when luma is at most 0.74. Above that, brightness is smoothstepped over
    /// 0.74–0.94, capping alpha at 22 for the scrim and 40 for the border. Example: luma 0.84 gives
    /// smooth 0.5 and alphas 11 and 20.
    /// </summary>
    internal static (Color Scrim, Color Border) ComputeBrightBackdropScrim(
        float? backdropLuma,
        bool glassEnabled,
        bool darkGlassTint)
    {
        if (!glassEnabled || darkGlassTint || backdropLuma is not { } luma || !float.IsFinite(luma) || luma <= 0.74f)
        {
            return (Colors.Transparent, Colors.Transparent);
        }

        var t = Math.Clamp((luma - 0.74) / 0.20, 0.0, 1.0);
        var smooth = t * t * (3.0 - 2.0 * t);
        var scrimA = (byte)Math.Round(22 * smooth);
        var borderA = (byte)Math.Round(40 * smooth);
        return (Color.FromArgb(scrimA, 15, 23, 42),
                Color.FromArgb(borderA, 15, 23, 42));
    }

    /// <summary>
    /// Interpolates all four channels, alpha included, unlike the RGB-only Mix inside Apply. t is
    /// clamped, so weights outside 0–1 return a or b. Example: (90, 255, 255, 255) toward (46, 15,
    /// 23, 42) at 0.5 gives (68, 135, 139, 148), because Math.Round rounds 148.5 to even.
    /// </summary>
    private static Color LerpArgb(Color a, Color b, double t)
    {
        t = Math.Clamp(t, 0, 1);
        return Color.FromArgb(
            (byte)Math.Round(a.A + ((b.A - a.A) * t)),
            (byte)Math.Round(a.R + ((b.R - a.R) * t)),
            (byte)Math.Round(a.G + ((b.G - a.G) * t)),
            (byte)Math.Round(a.B + ((b.B - a.B) * t)));
    }

    /// <summary>
    /// Computes the palette for one element and writes it into target.Resources; later calls
    /// overwrite the same keys. Each nullable parameter left null falls back to service state. A
    /// workbench target returns without work when its inputs match the stored signature and its
    /// resources still hold "Desktop.Surface".
    /// </summary>
    internal static void Apply(
        FrameworkElement target,
        bool? workspaceOverride = null,
        bool? stableInkOverride = null,
        bool? workbenchBlackOverride = null,
        float? backdropLuma = null,
        bool? dark = null,
        float? liveBackdropLuma = null,
        bool solidDefaultThisSession = false,
        bool isClearGlass = false)
    {
        // dark forces the dark or light palette; solidDefaultThisSession paints
        // the surface solid; liveBackdropLuma is the sampled backdrop luma; a clear-glass target is
        // painted as a glass panel rather than the workspace surface.
        backdropLuma ??= liveBackdropLuma;
        // A clear-glass target is not treated as the hub workspace unless the caller says so,
        // which bypasses the type-name test below.
        if (isClearGlass) workspaceOverride ??= false;
        // Blends RGB only and always returns an opaque colour, dropping both inputs' alpha;
        // callers set A afterwards where translucency is needed. Example: or 0.1 moves each
        // channel a tenth of the way toward op.
        static Color Mix(Color on, Color op, double or) => Color.FromRgb(
            (byte)Math.Round(on.R + ((op.R - on.R) * or)),
            (byte)Math.Round(on.G + ((op.G - on.G) * or)),
            (byte)Math.Round(on.B + ((op.B - on.B) * or)));
        // Color is a struct, so forcing A on this copy makes the panel colour opaque for mixing
        // without changing ThemeService.PanelBackground.
        var onWhite = ThemeService.PanelBackground;
        onWhite.A = 255;
        var isDark = dark ?? ThemeService.IsDark;
        // Matched by simple type name, so any type named UtilityHubWindow counts as a workspace
        // surface.
        var workspaceSurface = workspaceOverride
            ?? target.GetType().Name == "UtilityHubWindow";
        var pureFrost = ClearGlassService.MaterialStyle == "purefrosted";
        var workbench = IsWorkbenchSurface(target);
        // Black workbench text applies only to workbench surfaces; for other targets it stays
        // false whatever the theme reports.
        var workbenchBlack = (workbenchBlackOverride ?? ThemeService.IsWorkbenchBlackText) && workbench;
        var highContrast = SystemParameters.HighContrast;
        var glassEnabled = ClearGlassService.Enabled;
        var darkGlassTint = IsDarkGlassTintActive();
        // When no luma was passed, a hub window samples the mean brightness of its "HubShell"
        // element. Settings windows and panels outside a hub window find no hub and keep null,
        // which the bright-backdrop weight treats as dark.
        if (workbench && !highContrast && backdropLuma is null)
        {
            var workbenchWindow = target as Views.Hub.UtilityHubWindow
                ?? Window.GetWindow(target) as Views.Hub.UtilityHubWindow;
            if (workbenchWindow?.FindName("HubShell") is FrameworkElement hubShell
                && ClearGlassService.TryGetMeanLuma(hubShell, out var backdrop))
            {
                backdropLuma = backdrop;
            }
        }

        var tintHex = (System.Windows.Application.Current as App)?.Settings.GlassTintHex ?? string.Empty;
        // Joins every input that shapes the output. Opacity and luma are rounded to three
        // decimals, so sampling jitter below that does not change the signature. A missing luma is
        // written as -1, which no sampled luma produces.
        var shellSignature = $"{isDark}|{workspaceSurface}|{ClearGlassService.MaterialStyle}|{workbenchBlack}|{workbench}|{ThemeService.CurrentTheme.Id}|{ThemeService.PanelBackground}|{ThemeService.Accent}|{ThemeService.UsesDarkText}|{ThemeService.IsPalette}|{ThemeService.IsLensIce}|{ThemeService.IsClearWhite}|{ClearGlassService.StableLightContent}|{Math.Round(AppearanceService.GlobalOpacity, 3)}|{highContrast}|{glassEnabled}|{darkGlassTint}|{(backdropLuma.HasValue ? MathF.Round(backdropLuma.Value, 3) : -1f)}|{tintHex}|{stableInkOverride}|{solidDefaultThisSession}";
        // The "Desktop.Surface" check ties the skip to the resources still being present, so an
        // element whose dictionary was emptied is painted again even with a matching signature.
        if (workbench && AppliedSignatures.TryGetValue(target, out var signature) && string.Equals(signature, shellSignature, StringComparison.Ordinal) && target.Resources.Contains("Desktop.Surface"))
        {
            return;
        }
        // The workspace card shifts the panel colour slightly toward white or black; other cards
        // move most of the way to a slate or to white.
        var card = workspaceSurface
            ? Mix(onWhite, isDark ? Colors.White : Colors.Black, isDark ? 0.08 : 0.025)
            : Mix(onWhite, isDark ? Color.FromRgb(46, 55, 68) : Colors.White, isDark ? 0.86 : 0.92);
        var surface = ClearGlassService.MaterialTint(isDark, AppearanceService.GlobalOpacity);

        var text = Color.FromRgb(17, 24, 39);
        var muted = Color.FromRgb(71, 85, 105);
        var placeholder = Color.FromArgb(153, 51, 65, 85);
        text.A = 255;
        muted.A = 255;
        var actionSource = ThemeService.Accent;
        actionSource.A = 255;
        // Dark themes give a dark card and surface, where black only lowers the contrast.
        var readableOnSurface = isDark ? Colors.White : Colors.Black;
        var action = actionSource;
        // Pulls the accent 10% toward black (white in a dark theme) per step until it reaches
        // 4.5:1 against both card and surface, stopping after 30 steps. Alpha is ignored in the
        // contrast test.
        for (var i = 0; i < 30 && ContrastAgainstWorkbench(action) < 4.5; i++)
        {
            action = Mix(action, readableOnSurface, 0.10);
        }

        // 1.05 / (L + 0.05) is the contrast of the accent against white, whose luminance is 1.
        // Darkening in 10% steps toward black stops once that ratio reaches 4.5:1 or after 20
        // steps; a white accent starts at 1:1.
        for (var i = 0; i < 20 && (1.05 / (RelativeLuminance(actionSource) + 0.05) < 4.5); i++)
        {
            actionSource = Mix(actionSource, Colors.Black, 0.10);
        }

        // The border is derived from the first surface value; the later reassignment of surface
        // does not update it.
        var border = Mix(surface, isDark ? Colors.White : Color.FromRgb(90, 110, 135), isDark ? 0.21 : 0.24);
        // High contrast swaps in system colours, and "Desktop.Accent" then takes actionSource
        // rather than the contrast-adjusted action.
        if (SystemParameters.HighContrast)
        {
            surface = card = SystemColors.WindowColor;
            text = SystemColors.WindowTextColor;
            muted = SystemColors.WindowTextColor;
            placeholder = SystemColors.GrayTextColor;
            actionSource = SystemColors.HighlightColor;
            border = SystemColors.WindowTextColor;
        }
        else
        {
            // The card becomes translucent only here, after the contrast loop above has already
            // measured it as an opaque colour.
            surface = ClearGlassService.MaterialTint(isDark, AppearanceService.GlobalOpacity);
            card.A = 72;
        }

        // An explicit override wins. Otherwise stable ink applies to workspace surfaces, to any
        // Window, and whenever the glass service reports stable light content.
        var stableInk = stableInkOverride is { } si
            ? si
            : workspaceSurface
              || target is Window
              || ClearGlassService.StableLightContent;
        if (stableInk && !highContrast)
        {
            // Pure-frosted material uses fixed white-alpha card and border colours over the
            // frosted tint. Both stable branches take the action colour from the accent measured
            // against the current glass backing, replacing the result of the contrast loop.
            if (pureFrost)
            {
                surface = FrostMaterial.PureFrostedTint(isDark, AppearanceService.GlobalOpacity);
                card = isDark
                    ? Color.FromArgb(30, 255, 255, 255)
                    : Color.FromArgb(52, 255, 255, 255);
                border = isDark
                    ? Color.FromArgb(52, 255, 255, 255)
                    : Color.FromArgb(95, 255, 255, 255);
                text = Color.FromRgb(17, 24, 39);
                muted = Color.FromRgb(71, 85, 105);
                action = GlassReadability.InkAgainst(ThemeService.Accent, ThemeGlassPalette.Current.Backing);
            }
            else
            {
                text = Color.FromRgb(17, 24, 39);
                muted = Color.FromRgb(71, 85, 105);
                // Other materials tint the surface from the opaque panel colour, and the card uses
                // the palette face colour at alpha 32. The "liquid" style then swaps in a thinner
                // border and a card alpha of 32 or 38.
                surface = StableGlassInk.FaceTint(onWhite, AppearanceService.GlobalOpacity);
                var faceColor = ThemeGlassPalette.Current.Face;
                card = Color.FromArgb(32, faceColor.R, faceColor.G, faceColor.B);
                if (ClearGlassService.MaterialStyle == "liquid")
                {
                    border = isDark
                        ? Color.FromArgb(40, 255, 255, 255)
                        : Color.FromArgb(35, 0, 0, 0);
                    card = Color.FromArgb(isDark ? (byte)32 : (byte)38, faceColor.R, faceColor.G, faceColor.B);
                    text = Color.FromRgb(17, 24, 39);
                    muted = Color.FromRgb(71, 85, 105);
                }

                action = GlassReadability.InkAgainst(ThemeService.Accent, ThemeGlassPalette.Current.Backing);
            }
        }

        // Workbench surfaces outside high contrast take a separate palette built from the accent,
        // glass state and backdrop. They write it, record the signature and return here.
        if (workbench && !highContrast)
        {
            var ws = ThemeService.Accent;
            ws.A = 255;
            // Themes with light text that are not palette themes get the vivid accent; dark-text
            // and palette themes keep their accent, made opaque.
            if (!ThemeService.UsesDarkText && !ThemeService.IsPalette)
            {
                ws = VibrantWorkbenchAccent(ThemeService.Accent);
            }

            var lensIce = ThemeService.IsLensIce;
            var clearWhite = ThemeService.IsClearWhite;
            Color wt;
            Color wm;
            Color field;
            Color fieldLift;
            Color wcv;
            Color wsb;
            Color wins;
            Color wh;
            Color inLight;
            Color aSoft;
            Color aBorder;
            // With glass on, two colour sets are chosen by the dark tint: light text over dark
            // translucent fills, or dark text over white translucent fills.
            if (glassEnabled)
            {
                wt = darkGlassTint ? Color.FromRgb(248, 250, 252) : Color.FromRgb(17, 24, 39);
                wm = darkGlassTint ? Color.FromArgb(200, 226, 232, 240) : Color.FromRgb(71, 85, 105);
                field = darkGlassTint
                    ? Color.FromArgb(140, 255, 255, 255)
                    : Color.FromArgb(153, 51, 65, 85);
                fieldLift = darkGlassTint
                    ? Color.FromArgb(54, 255, 255, 255)
                    : Color.FromArgb(90, 255, 255, 255);
                wcv = darkGlassTint
                    ? Color.FromArgb(176, 22, 30, 46)
                    : Color.FromArgb(184, 245, 248, 252);
                wsb = darkGlassTint
                    ? Color.FromArgb(66, 15, 23, 42)
                    : Color.FromArgb(56, 255, 255, 255);
                wins = darkGlassTint
                    ? Color.FromArgb(104, 30, 41, 59)
                    : Color.FromArgb(120, 255, 255, 255);
                wh = darkGlassTint
                    ? Color.FromArgb(64, 255, 255, 255)
                    : Color.FromArgb(152, 255, 255, 255);
                inLight = Color.FromArgb(40, 15, 23, 42);
                if (darkGlassTint)
                {
                    inLight = Color.FromArgb(48, 255, 255, 255);
                }
                else
                {
                    // Over a bright backdrop without a dark tint, the border, sidebar and hover
                    // colours move toward translucent slate. The content and card fills move
                    // toward more opaque white, weighted by the bright factor. Below 0.001 the
                    // base values stay unchanged.
                    var bright = ComputeBrightBackdropFactor(backdropLuma);
                    if (bright > 0.001)
                    {
                        fieldLift = LerpArgb(fieldLift, Color.FromArgb(46, 15, 23, 42), bright);
                        wsb = LerpArgb(wsb, Color.FromArgb(22, 15, 23, 42), bright);
                        wins = LerpArgb(wins, Color.FromArgb(216, 255, 255, 255), bright);
                        wcv = LerpArgb(wcv, Color.FromArgb(224, 255, 255, 255), bright);
                        wh = LerpArgb(wh, Color.FromArgb(26, 15, 23, 42), bright);
                    }
                }
            }
            else
            {
                wt = Color.FromRgb(17, 24, 39);
                wm = Color.FromRgb(71, 85, 105);
                field = Color.FromArgb(153, 51, 65, 85);
                // Without glass the fills are mostly opaque. Lens-ice and clear-white themes get
                // translucent variants, and lens-ice is checked first when both flags are set.
                fieldLift = lensIce
                    ? Color.FromArgb(204, 255, 255, 255)
                    : clearWhite
                        ? Color.FromArgb(219, 255, 255, 255)
                        : Color.FromRgb(229, 231, 235);
                wcv = lensIce
                    ? Color.FromArgb(235, 235, 246, 255)
                    : clearWhite
                        ? Color.FromArgb(240, 250, 252, 255)
                        : Colors.White;
                wsb = lensIce
                    ? Color.FromArgb(224, 226, 240, 255)
                    : clearWhite
                        ? Color.FromArgb(232, 245, 248, 252)
                        : Color.FromRgb(247, 248, 250);
                wins = lensIce
                    ? Color.FromArgb(168, 255, 255, 255)
                    : clearWhite
                        ? Color.FromArgb(200, 255, 255, 255)
                        : Color.FromRgb(248, 250, 252);
                wh = lensIce
                    ? Color.FromArgb(212, 255, 255, 255)
                    : clearWhite
                        ? Color.FromArgb(230, 255, 255, 255)
                        : Color.FromRgb(241, 245, 249);
                inLight = lensIce
                    ? Color.FromArgb(22, 12, 42, 78)
                    : clearWhite
                        ? Color.FromArgb(16, 15, 23, 42)
                        : Color.FromRgb(243, 244, 246);
            }

            // The soft and border accent variants reuse the accent RGB at alphas 36 and 87.
            aSoft = Color.FromArgb(36, ws.R, ws.G, ws.B);
            aBorder = Color.FromArgb(87, ws.R, ws.G, ws.B);
            // With glass on, the schedule field is a faint white in dark themes or under a dark
            // tint and a near-opaque white otherwise. Without glass it matches the inset colour.
            var stableScheduleField = isDark || darkGlassTint;
            var scheduleField = glassEnabled
                ? (stableScheduleField
                    ? Color.FromArgb(46, 255, 255, 255)
                    : Color.FromArgb(204, 255, 255, 255))
                : inLight;
            // With glass on, the workspace content layer is transparent, while "Desktop.Surface"
            // still carries the content fill.
            SetWorkbenchBrush("Desktop.WorkspaceContent", glassEnabled ? Colors.Transparent : wcv);
            SetWorkbenchBrush("Desktop.Surface", wcv);
            SetWorkbenchBrush("Desktop.Card", wins);
            SetWorkbenchBrush("Desktop.Sidebar", wsb);
            SetWorkbenchBrush("Desktop.Border", fieldLift);
            SetWorkbenchBrush("Desktop.Text", wt);
            SetWorkbenchBrush("Desktop.Muted", wm);
            SetWorkbenchBrush("Desktop.Placeholder", field);
            SetWorkbenchBrush("Desktop.Accent", ws);
            SetWorkbenchBrush("Desktop.Action", ws);
            SetWorkbenchBrush("Desktop.AccentSoft", aSoft);
            SetWorkbenchBrush("Desktop.GlassHover", wh);
            SetWorkbenchBrush("Desktop.GlassHoverBorder", aBorder);
            // Dark slate goes on accents whose relative luminance exceeds 0.56, white otherwise;
            // this threshold is higher than the 0.5 used elsewhere in this class.
            SetWorkbenchBrush("Desktop.OnAccent", RelativeLuminance(ws) > 0.56 ? Color.FromRgb(15, 23, 42) : Colors.White);
            SetWorkbenchBrush("Text.Primary", wt);
            SetWorkbenchBrush("Text.Secondary", wm);
            SetWorkbenchBrush("Accent.Brush", ws);
            SetWorkbenchBrush("Accent.Soft", aSoft);
            SetWorkbenchBrush("Accent.Border", aBorder);
            SetWorkbenchBrush("Glass.Inset", inLight);
            SetWorkbenchBrush("Glass.Hover", wh);
            // Under glass, the readable, tooltip and popup backgrounds reuse the content colour at
            // alphas 232, 235 and 238, so they stay nearly opaque.
            SetWorkbenchBrush("Glass.Readable", glassEnabled ? Color.FromArgb(232, wcv.R, wcv.G, wcv.B) : wcv);
            SetWorkbenchBrush("Mac.Tooltip.Background", glassEnabled ? Color.FromArgb(235, wcv.R, wcv.G, wcv.B) : wcv);
            SetWorkbenchBrush("Glass.Menu.Text", wt);
            SetWorkbenchBrush("Glass.Menu.HighlightText", wt);
            SetWorkbenchBrush("Glass.Selected", Color.FromArgb(36, ws.R, ws.G, ws.B));
            SetWorkbenchBrush("Schedule.Field", scheduleField);
            SetWorkbenchBrush("Schedule.PopupBackground", glassEnabled ? Color.FromArgb(238, wcv.R, wcv.G, wcv.B) : wcv);
            // Stored only after every key is written, so a later call with the same inputs can
            // return early.
            AppliedSignatures.AddOrUpdate(target, shellSignature);
            return;
        }

        // The general path handles non-workbench targets and every target in high contrast. Its
        // content layer stays transparent unless high contrast needs the opaque window colour.
        var canvasBg = highContrast ? SystemColors.WindowColor : Colors.Transparent;
        SetWorkbenchBrush("Desktop.WorkspaceContent", canvasBg);
        // solidDefaultThisSession makes only the surface opaque; the card and other fills keep
        // their alpha.
        if (solidDefaultThisSession) surface.A = 255;
        SetWorkbenchBrush("Desktop.Surface", surface);
        SetWorkbenchBrush("Desktop.Card", card);
        // Mix returns an opaque colour, so the sidebar alpha is set afterwards: 255 in high
        // contrast, 44 with black workbench text, 32 otherwise.
        var canvas = Mix(surface, card, 0.45);
        canvas.A = highContrast ? (byte)255 : workbenchBlack ? (byte)44 : (byte)32;
        SetWorkbenchBrush("Desktop.Sidebar", canvas);
        SetWorkbenchBrush("Desktop.Border", border);
        SetWorkbenchBrush("Desktop.Text", text);
        SetWorkbenchBrush("Desktop.Muted", muted);
        SetWorkbenchBrush("Desktop.Placeholder", placeholder);
        SetWorkbenchBrush("Desktop.Accent", highContrast ? actionSource : action);
        SetWorkbenchBrush("Desktop.Action", actionSource);
        // Non-workbench sidebars tint the card toward the action colour, more strongly in dark
        // themes (0.22 versus 0.1), then take alpha 96 or 72.
        var sidebar = workbench ? Color.FromArgb(workbenchBlack ? (byte)96 : (byte)56, 255, 255, 255) : Mix(card, actionSource, isDark ? 0.22 : 0.1);
        if (!workbench)
        {
            sidebar.A = workbenchBlack ? (byte)96 : (byte)72;
        }

        SetWorkbenchBrush("Desktop.AccentSoft", highContrast ? SystemColors.WindowColor : sidebar);
        SetWorkbenchBrush(
            "Desktop.GlassHover",
            highContrast ? SystemColors.HighlightColor : Color.FromArgb(workbenchBlack ? (byte)84 : (byte)46, 255, 255, 255));
        SetWorkbenchBrush(
            "Desktop.GlassHoverBorder",
            highContrast ? SystemColors.HighlightColor : Color.FromArgb(workbenchBlack ? (byte)150 : (byte)112, 255, 255, 255));
        // Dark slate on a bright action is chosen only for workbench targets; outside high
        // contrast, other targets always get white.
        var onAccent = highContrast
            ? SystemColors.HighlightTextColor
            : workbench && RelativeLuminance(actionSource) > 0.5
                ? Color.FromRgb(15, 23, 42)
                : Colors.White;
        SetWorkbenchBrush("Desktop.OnAccent", onAccent);
        SetWorkbenchBrush("Text.Primary", text);
        SetWorkbenchBrush("Text.Secondary", muted);
        var inset = highContrast
            ? SystemColors.WindowColor
            : workbenchBlack
                ? Color.FromArgb(72, 255, 255, 255)
                : Color.FromArgb(isDark ? (byte)36 : (byte)42, 255, 255, 255);
        var readable = highContrast
            ? SystemColors.WindowColor
            : Color.FromArgb(242, 245, 248, 252);
        SetWorkbenchBrush("Schedule.Field", inset);
        SetWorkbenchBrush("Schedule.PopupBackground", readable);
        if (workbench && !highContrast)
        {
            SetWorkbenchBrush("Glass.Readable", Color.FromArgb(242, 245, 248, 252));
            SetWorkbenchBrush("Mac.Tooltip.Background", Color.FromArgb(245, 245, 248, 252));
            SetWorkbenchBrush("Glass.Menu.Text", Colors.Black);
            SetWorkbenchBrush("Glass.Menu.HighlightText", Colors.Black);
            SetWorkbenchBrush("Glass.Selected", Color.FromArgb(40, 15, 23, 42));
        }

        // High contrast ends here with system colours for the launchpad keys, so none of the
        // translucent launchpad values below apply. The signature is stored before returning.
        if (highContrast)
        {
            SetWorkbenchBrush("Launchpad.CellHover", SystemColors.HighlightColor);
            SetWorkbenchBrush("Launchpad.CellLabel", SystemColors.WindowTextColor);
            SetWorkbenchBrush("Launchpad.PillFill", SystemColors.WindowColor);
            SetWorkbenchBrush("Launchpad.PillEdge", SystemColors.WindowTextColor);
            // Set directly because the normal path stores a gradient under this key rather than a
            // solid colour; this brush is not frozen.
            target.Resources["Launchpad.Edge"] = new SolidColorBrush(SystemColors.WindowTextColor);
            AppliedSignatures.AddOrUpdate(target, shellSignature);
            return;
        }

        SetWorkbenchBrush(
            "Launchpad.CellHover",
            isDark
                ? Color.FromArgb(26, 255, 255, 255)
                : Color.FromArgb(22, 255, 255, 255));
        SetWorkbenchBrush("Launchpad.CellLabel", Colors.Black);
        SetWorkbenchBrush(
            "Launchpad.PillFill",
            isDark
                ? Color.FromArgb(30, 255, 255, 255)
                : Color.FromArgb(176, 255, 255, 255));
        SetWorkbenchBrush(
            "Launchpad.PillEdge",
            isDark
                ? Color.FromArgb(40, 255, 255, 255)
                : Color.FromArgb(26, 22, 30, 42));
        // A vertical gradient, brightest at the top edge, frozen before it is stored.
        var launchpadEdge = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1)
        };
        if (isDark)
        {
            launchpadEdge.GradientStops.Add(
                new GradientStop(Color.FromArgb(64, 255, 255, 255), 0));
            launchpadEdge.GradientStops.Add(
                new GradientStop(Color.FromArgb(22, 255, 255, 255), 0.45));
            launchpadEdge.GradientStops.Add(
                new GradientStop(Color.FromArgb(14, 255, 255, 255), 1));
        }
        else
        {
            launchpadEdge.GradientStops.Add(
                new GradientStop(Color.FromArgb(150, 255, 255, 255), 0));
            launchpadEdge.GradientStops.Add(
                new GradientStop(Color.FromArgb(60, 255, 255, 255), 0.5));
            launchpadEdge.GradientStops.Add(
                new GradientStop(Color.FromArgb(34, 90, 105, 125), 1));
        }

        launchpadEdge.Freeze();
        target.Resources["Launchpad.Edge"] = launchpadEdge;

        // Every path that writes brushes stores the signature after its last write.
        AppliedSignatures.AddOrUpdate(target, shellSignature);

        // sRGB relative luminance: each channel is linearised and weighted by 0.2126, 0.7152 and
        // 0.0722. White gives 1 and black 0, and alpha is ignored.
        static double RelativeLuminance(Color c)
        {
            return 0.2126 * Linear(c.R) + 0.7152 * Linear(c.G) + 0.0722 * Linear(c.B);
        }

        // Undoes sRGB gamma: values up to 0.04045 are scaled linearly and the rest follow the 2.4
        // power curve, so 128 maps to about 0.216.
        static double Linear(byte v)
        {
            var x = v / 255.0;
            return x <= 0.04045 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        }

        // Ratio of the lighter luminance to the darker, each plus 0.05, so results run from 1 for
        // equal colours to 21 for black on white.
        static double ContrastRatio(Color a, Color b)
        {
            var al = RelativeLuminance(a);
            var bl = RelativeLuminance(b);
            return (Math.Max(al, bl) + 0.05) / (Math.Min(al, bl) + 0.05);
        }
        // Captures card and surface by reference, so it measures against their values at call
        // time. The action loop runs before the card gets its alpha and before high contrast
        // replaces both colours.
        double ContrastAgainstWorkbench(Color c)
        {
            return Math.Min(ContrastRatio(c, card), ContrastRatio(c, surface));
        }

        // Each call creates a new frozen brush and replaces any value stored under the key in the
        // element's own dictionary. Lookups from that element search this dictionary before its
        // ancestors and the application resources.
        void SetWorkbenchBrush(string key, Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            target.Resources[key] = brush;
        }
    }
}
