/*
 * Builds a colour palette for desktop surfaces and writes it into a target element's Resources
 * dictionary as frozen SolidColorBrush values under fixed keys such as "Desktop.Text" and
 * "Accent.Brush". Apply is the entry point. It reads theme, glass-material and high-contrast
 * state, then takes one of two paths. Workbench surfaces outside high contrast get a dedicated
 * palette and return early; every other case goes through a general path that also sets the
 * Launchpad keys. The helpers supply sRGB relative luminance and contrast ratios, an HSL accent
 * boost, and smoothstep factors that strengthen fills when the desktop behind is bright. No state
 * is kept between calls, and each call overwrites the keys on the element it is given.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace SydaFen.Services.Appearance;

internal static class DesktopSurfacePalette
{
    /// <summary>
    /// Converts the accent to HSL, raises saturation to at least 0.72, clamps lightness into [0.48,
    /// 0.6], and converts back. For example, (200,50,50) gives lightness 0.49, saturation 0.6 and
    /// hue 0; after the boost, q = 0.8428 and p = 0.1372, so the result is (215,35,35). Near-grey
    /// inputs return a fixed colour instead.
    /// </summary>
    internal static Color VibrantWorkbenchAccent(Color raw)
    {
        // Standard HSL channel helper. The callers pass hue plus or minus 1/3 with hue in [0,1),
        // so a single wrap brings t back into [0,1].
        static double HueToRgb(double p, double q, double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0 / 6.0) return p + (q - p) * 6 * t;
            if (t < 1.0 / 2.0) return q;
            if (t < 2.0 / 3.0) return p + (q - p) * (2.0 / 3.0 - t) * 6;
            return p;
        }

        var max = Math.Max(raw.R, Math.Max(raw.G, raw.B));
        var min = Math.Min(raw.R, Math.Min(raw.G, raw.B));
        // This grey test uses HSV-style saturation (range over max) on the raw bytes. The max == 0
        // guard keeps pure black from dividing by zero and treats it as grey.
        var saturation = max == 0 ? 0 : (double)(max - min) / max;
        if (saturation < 0.18)
        {
            // 用户把强调色调灰时，工作台按钮仍恢复为熟悉的蓝色，避免灰按钮破坏可识别性。
            return Color.FromRgb(0x2E, 0xA8, 0xF6);
        }

        var r = raw.R / 255.0;
        var g = raw.G / 255.0;
        var b = raw.B / 255.0;
        var cmax = Math.Max(r, Math.Max(g, b));
        var cmin = Math.Min(r, Math.Min(g, b));
        var lightness = (cmax + cmin) / 2.0;
        double hue = 0;
        double sat = 0;
        if (cmax > cmin)
        {
            var delta = cmax - cmin;
            // HSL saturation uses a different denominator above and below half lightness, so the
            // result stays within [0,1].
            sat = lightness > 0.5 ? delta / (2 - cmax - cmin) : delta / (cmax + cmin);
            // Hue is first measured in sixths of the colour wheel. Adding 6 keeps red-dominant
            // hues non-negative when blue exceeds green, and the division by 6 below maps the
            // result to [0,1).
            if (cmax == r) hue = (g - b) / delta + (g < b ? 6 : 0);
            else if (cmax == g) hue = (b - r) / delta + 2;
            else hue = (r - g) / delta + 4;
            hue /= 6;
        }

        // Only boost interaction controls. Text and content areas already use the
        // readable desktop palette, so this step does not alter document contrast.
        sat = Math.Max(sat, 0.72);
        lightness = Math.Clamp(lightness, 0.48, 0.6);
        // q and p are the upper and lower channel bounds for the boosted lightness and saturation,
        // and each output channel falls between them.
        var q = lightness < 0.5 ? lightness * (1 + sat) : lightness + sat - lightness * sat;
        var p = 2 * lightness - q;
        return Color.FromRgb(
            (byte)Math.Round(HueToRgb(p, q, hue + 1.0 / 3.0) * 255),
            (byte)Math.Round(HueToRgb(p, q, hue) * 255),
            (byte)Math.Round(HueToRgb(p, q, hue - 1.0 / 3.0) * 255));
    }

    /// <summary>
    /// Returns white text for accents whose GlassReadability luminance is at most 0.5, and a frozen
    /// dark slate brush otherwise. The shared Brushes.White instance is returned as is.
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
    /// Window.GetWindow yields null for elements not hosted in a window, which makes those tests
    /// false. The namespace check is ordinal and exact, so types in nested namespaces under
    /// SydaFen.Views.Hub do not match.
    /// </summary>
    internal static bool IsWorkbenchSurface(FrameworkElement target)
        => target is Views.Hub.UtilityHubWindow
            || Window.GetWindow(target) is Views.Hub.UtilityHubWindow
            || target is Views.SettingsWindow
            || Window.GetWindow(target) is Views.SettingsWindow
            || string.Equals(target.GetType().Namespace, "SydaFen.Views.Hub", StringComparison.Ordinal)
            || target is Views.Schedule.SchedulePanel
            || target is Views.SettingsPanel;

    /// <summary>
    /// Returns true only when glass is enabled, the saved tint parses to a Color whose luminance is
    /// below 0.32, and surface opacity is at least 0.3. A blank, missing or unparsable tint yields
    /// false.
    /// </summary>
    internal static bool IsDarkGlassTintActive()
    {
        if (!ClearGlassService.Enabled) return false;
        var settings = (Application.Current as App)?.Settings;
        if (settings != null && !string.IsNullOrWhiteSpace(settings.GlassTintHex))
        {
            try
            {
                if (ColorConverter.ConvertFromString(settings.GlassTintHex.Trim()) is Color rgb
                    && GlassReadability.Luminance(rgb) < 0.32
                    && settings.GlassSurfaceOpacity >= 0.3)
                {
                    return true;
                }
            }
            catch (FormatException) { }
        }
        return false;
    }

    /// <summary>亮底反馈因子：把背后桌面亮度平滑映射为 0→1 因子；暗底恒为 0。</summary>
    internal static double ComputeBrightBackdropFactor(float? backdropLuma)
    {
        // A missing or non-finite sample counts as a dark backdrop, so no brightening is applied.
        if (backdropLuma == null || float.IsNaN(backdropLuma.Value) || !float.IsFinite(backdropLuma.Value)) return 0;
        var luma = backdropLuma.Value;
        if (luma <= 0.68f) return 0;
        if (luma >= 0.88f) return 1;
        // Maps the band from 0.68 to 0.88 onto t in [0,1] before easing. For example, a luma of
        // 0.78 gives t = 0.5, and smoothstep returns 0.5; a luma of 0.73 gives t = 0.25 and a
        // factor of about 0.156.
        var t = (luma - 0.68) / 0.2;
        return t * t * (3 - 2 * t); // smoothstep
    }

    /// <summary>亮底深墨遮罩：返回底色与遮罩色；未启用玻璃、暗色染色或背后不够亮时均为透明。</summary>
    internal static (Color Base, Color Scrim) ComputeBrightBackdropScrim(float? backdropLuma, bool glassEnabled, bool darkGlassTint)
    {
        // This threshold is 0.74, higher than the 0.68 used by ComputeBrightBackdropFactor, so the
        // scrim starts later than the fill adjustment.
        if (!glassEnabled || darkGlassTint || backdropLuma == null || !float.IsFinite(backdropLuma.Value) || backdropLuma.Value <= 0.74f)
        {
            return (Colors.Transparent, Colors.Transparent);
        }
        // For example, a luma of 0.84 gives t = 0.5 and an eased value of 0.5, producing a base
        // alpha of 11 and a scrim alpha of 20. Both colours share the same dark slate RGB.
        var t = Math.Clamp((backdropLuma.Value - 0.74) / 0.2, 0d, 1d);
        var eased = t * t * (3 - 2 * t);
        return (Color.FromArgb((byte)Math.Round(22 * eased), 15, 23, 42),
            Color.FromArgb((byte)Math.Round(40 * eased), 15, 23, 42));
    }

    /// <summary>
    /// Interpolates every channel, alpha included, with t clamped to [0,1]. Mix inside Apply, by
    /// contrast, produces opaque colours.
    /// </summary>
    private static Color LerpArgb(Color a, Color b, double t)
    {
        t = Math.Clamp(t, 0d, 1d);
        return Color.FromArgb(
            (byte)Math.Round(a.A + (b.A - a.A) * t),
            (byte)Math.Round(a.R + (b.R - a.R) * t),
            (byte)Math.Round(a.G + (b.G - a.G) * t),
            (byte)Math.Round(a.B + (b.B - a.B) * t));
    }

    /// <summary>
    /// Resolves each null override from ThemeService, ClearGlassService or the target's type,
    /// builds the base colours, and then lets high contrast, the stable glass palette and the
    /// workbench branch override them in that order before writing the resource keys. Calling it
    /// again re-reads the current state and replaces the brushes.
    /// </summary>
    internal static void Apply(FrameworkElement target, bool? workspaceOverride = null, bool? stableInkOverride = null, bool? workbenchBlackOverride = null, float? backdropLuma = null)
    {
        // Color.FromRgb sets alpha to 255, so every Mix result is opaque whatever the alpha of its
        // inputs. For example, mixing black toward white by 0.1 gives (26,26,26).
        static Color Mix(Color a, Color b, double amount) => Color.FromRgb(
            (byte)Math.Round(a.R + (b.R - a.R) * amount),
            (byte)Math.Round(a.G + (b.G - a.G) * amount),
            (byte)Math.Round(a.B + (b.B - a.B) * amount));

        var isDark = ThemeService.IsDark;
        var workspace = workspaceOverride
            ?? target.GetType().Name == "UtilityHubWindow";
        var purefrosted = ClearGlassService.MaterialStyle == "purefrosted";
        // The black-text variant applies only when the theme flag is set and the target is also a
        // workbench surface.
        var workbenchBlack = (workbenchBlackOverride ?? ThemeService.IsWorkbenchBlackText)
            && IsWorkbenchSurface(target);
        var card = ThemeService.PanelBackground;
        // Color is a struct, so this changes the local copy and leaves
        // ThemeService.PanelBackground untouched.
        card.A = 255;
        // Workspace cards shift the panel colour slightly (8% toward white in dark theme, 2.5%
        // toward black in light). Other cards are mostly replaced by a fixed slate or white.
        var cardColor = (workspace ? Mix(card, isDark ? Colors.White : Colors.Black, isDark ? 0.08 : 0.025)
            : Mix(card, isDark ? Color.FromRgb(46, 55, 68) : Colors.White, isDark ? 0.86 : 0.92));
        var surfaceColor = (ClearGlassService.MaterialTint(isDark, AppearanceService.GlobalOpacity));
        var ink = Color.FromRgb(17, 24, 39);          // soft neutral ink (gray-900)
        var inkSubtle = Color.FromRgb(71, 85, 105);   // subtle text (slate-600)
        var placeholder = Color.FromArgb(153, 51, 65, 85);
        ink.A = 255; inkSubtle.A = 255;

        var action = ThemeService.Accent;
        action.A = 255;
        // This is the contrast target, white in dark theme and black in light theme, despite its
        // name.
        var white = isDark ? Colors.White : Colors.Black;
        var contentAction = action;
        // Moves the content accent in 10% steps toward black (white in dark theme) until it reaches 4.5:1 against both
        // the card and the surface colour, for at most 30 steps. If it never gets there, the last
        // mix is used.
        for (var guard = 0; guard < 30 && MinSurfaceContrast(contentAction, cardColor, surfaceColor) < 4.5; guard++)
        {
            contentAction = Mix(contentAction, white, 0.1);
        }
        // Darkens the action colour in 10% steps toward black, for at most 20 steps, until white
        // text on it reaches 4.5:1.
        for (var guard = 0; guard < 20 && Contrast(action, Colors.White) < 4.5; guard++)
        {
            action = Mix(action, Colors.Black, 0.10);
        }
        // This becomes the value of the Desktop.Border key in the general path.
        var surface = Mix(surfaceColor, isDark ? Colors.White : Color.FromRgb(90, 110, 135), isDark ? 0.21 : 0.24);

        // Every later branch that overrides colours checks for high contrast first, so these
        // system colours survive to the resource writes.
        if (SystemParameters.HighContrast)
        {
            surfaceColor = cardColor = SystemColors.WindowColor;
            ink = SystemColors.WindowTextColor;
            inkSubtle = SystemColors.WindowTextColor;
            placeholder = SystemColors.GrayTextColor;
            action = SystemColors.HighlightColor;
            surface = SystemColors.WindowTextColor;
        }

        // Business material reset should preserve shell transparency. Callers may choose a
        // high-contrast shade on top of that tint, but should not replace the structural material.
        if (!SystemParameters.HighContrast)
        {
            surfaceColor = ClearGlassService.MaterialTint(isDark, AppearanceService.GlobalOpacity);
            // The card backing must carry its own alpha so the wallpaper shows through.
            // 0x48 keeps the backing subtle over the live acrylic blur.
            cardColor.A = 0x48;
        }

        // Physical glass windows and utility panels must use the stable, wallpaper-independent
        // palette. Themes remain a workspace/tool-only concern.
        var stableLightContent = stableInkOverride
            ?? (workspace
                || target is Window
                || ClearGlassService.StableLightContent);
        // An explicit stableInkOverride wins. Otherwise the stable palette is used for workspaces,
        // any Window target, or when ClearGlassService requests stable content.
        if (stableLightContent && !SystemParameters.HighContrast)
        {
            if (purefrosted)
            {
                surfaceColor = FrostMaterial.PureFrostedTint(isDark, AppearanceService.GlobalOpacity);
                cardColor = isDark
                    ? Color.FromArgb(30, 255, 255, 255)
                    : Color.FromArgb(52, 255, 255, 255);
                surface = isDark
                    ? Color.FromArgb(52, 255, 255, 255)
                    : Color.FromArgb(95, 255, 255, 255);
                ink = Color.FromRgb(17, 24, 39);          // gray-900
                inkSubtle = Color.FromRgb(71, 85, 105);   // slate-600
                // The content accent is recomputed here against the theme's glass backing with a
                // 4.5 target, replacing the stepped result from the loop above.
                contentAction = GlassReadability.InkAgainst(ThemeService.Accent, ThemeGlassPalette.Current.Backing, 4.5);
            }
            else
            {
                ink = Color.FromRgb(17, 24, 39);          // soft neutral ink (gray-900)
                inkSubtle = Color.FromRgb(71, 85, 105);   // slate-600 subtle text
                var face = StableGlassInk.FaceTint(card, AppearanceService.GlobalOpacity);
                surfaceColor = face;
                var faceC = ThemeGlassPalette.Current.Face;
                // The card becomes the theme's face colour at a low alpha, so the material beneath
                // stays visible.
                cardColor = Color.FromArgb(32, faceC.R, faceC.G, faceC.B);
                if (ClearGlassService.MaterialStyle == "liquid")
                {
                    surface = isDark
                        ? Color.FromArgb(40, 255, 255, 255)
                        : Color.FromArgb(35, 0, 0, 0);
                    cardColor = Color.FromArgb(isDark ? (byte)32 : (byte)38, faceC.R, faceC.G, faceC.B);
                    ink = Color.FromRgb(17, 24, 39);          // gray-900
                    inkSubtle = Color.FromRgb(71, 85, 105);   // slate-600 subtle text
                }
                contentAction = GlassReadability.InkAgainst(ThemeService.Accent, ThemeGlassPalette.Current.Backing, 4.5);
            }
        }

        var isWorkbenchSurface = IsWorkbenchSurface(target);
        // Workbench surfaces outside high contrast take this branch and return before the general
        // path below.
        if (isWorkbenchSurface && !SystemParameters.HighContrast)
        {
            var workbenchAction = ThemeService.Accent;
            workbenchAction.A = 255;
            // The HSL boost applies only when the theme uses light text and is not a palette
            // theme; otherwise the raw accent is kept at full opacity.
            if (!ThemeService.UsesDarkText && !ThemeService.IsPalette)
            {
                workbenchAction = VibrantWorkbenchAccent(ThemeService.Accent);
            }
            var lensIce = ThemeService.IsLensIce;
            var clearWhite = ThemeService.IsClearWhite;
            var glassActive = ClearGlassService.Enabled;
            var darkGlassTint = IsDarkGlassTintActive();

            // Without an explicit sample, read the brightness behind the hub shell.
            if (backdropLuma == null)
            {
                // Sampling works only for a hub window or an element hosted in one that has a
                // named HubShell element and a successful luma read. Otherwise backdropLuma stays
                // null and the bright-backdrop factor becomes 0.
                var hubHost = (target as Views.Hub.UtilityHubWindow)
                    ?? Window.GetWindow(target) as Views.Hub.UtilityHubWindow;
                if (hubHost?.FindName("HubShell") is FrameworkElement shell
                    && ClearGlassService.TryGetMeanLuma(shell, out var sampled))
                {
                    backdropLuma = sampled;
                }
            }

            Color text, muted, ph, border, windowSurface, sidebar, cardFill, hover, inset;
            if (glassActive)
            {
                // With a dark glass tint the text turns near-white over dark translucent fills;
                // otherwise dark ink sits over light translucent fills.
                text = darkGlassTint ? Color.FromRgb(248, 250, 252) : Color.FromRgb(17, 24, 39);
                muted = darkGlassTint ? Color.FromArgb(200, 226, 232, 240) : Color.FromRgb(71, 85, 105);
                ph = darkGlassTint ? Color.FromArgb(140, 255, 255, 255) : Color.FromArgb(153, 51, 65, 85);
                border = darkGlassTint ? Color.FromArgb(54, 255, 255, 255) : Color.FromArgb(90, 255, 255, 255);
                windowSurface = darkGlassTint ? Color.FromArgb(176, 22, 30, 46) : Color.FromArgb(184, 245, 248, 252);
                sidebar = darkGlassTint ? Color.FromArgb(66, 15, 23, 42) : Color.FromArgb(56, 255, 255, 255);
                cardFill = darkGlassTint ? Color.FromArgb(104, 30, 41, 59) : Color.FromArgb(120, 255, 255, 255);
                hover = darkGlassTint ? Color.FromArgb(64, 255, 255, 255) : Color.FromArgb(152, 255, 255, 255);
                inset = darkGlassTint ? Color.FromArgb(48, 255, 255, 255) : Color.FromArgb(40, 15, 23, 42);
                if (!darkGlassTint)
                {
                    // Below a factor of 0.001 the fills are left as set. For example, a luma of
                    // 0.78 gives 0.5, which moves the border from (90,255,255,255) to
                    // (68,135,139,148) after rounding.
                    var darkenT = ComputeBrightBackdropFactor(backdropLuma);
                    if (darkenT > 0.001)
                    {
                        border = LerpArgb(border, Color.FromArgb(46, 15, 23, 42), darkenT);
                        sidebar = LerpArgb(sidebar, Color.FromArgb(22, 15, 23, 42), darkenT);
                        cardFill = LerpArgb(cardFill, Color.FromArgb(216, 255, 255, 255), darkenT);
                        windowSurface = LerpArgb(windowSurface, Color.FromArgb(224, 255, 255, 255), darkenT);
                        hover = LerpArgb(hover, Color.FromArgb(26, 15, 23, 42), darkenT);
                    }
                }
            }
            else
            {
                text = Color.FromRgb(17, 24, 39);          // gray-900
                muted = Color.FromRgb(71, 85, 105);        // slate-600
                ph = Color.FromArgb(153, 51, 65, 85);
                // Without glass, LensIce is checked before ClearWhite, and the default case uses
                // opaque light greys.
                border = lensIce ? Color.FromArgb(204, 255, 255, 255)
                    : clearWhite ? Color.FromArgb(219, 255, 255, 255)
                    : Color.FromRgb(229, 231, 235);
                windowSurface = lensIce ? Color.FromArgb(235, 235, 246, 255)
                    : clearWhite ? Color.FromArgb(240, 250, 252, 255)
                    : Colors.White;
                sidebar = lensIce ? Color.FromArgb(224, 226, 240, 255)
                    : clearWhite ? Color.FromArgb(232, 245, 248, 252)
                    : Color.FromRgb(247, 248, 250);
                cardFill = lensIce ? Color.FromArgb(168, 255, 255, 255)
                    : clearWhite ? Color.FromArgb(200, 255, 255, 255)
                    : Color.FromRgb(248, 250, 252);
                hover = lensIce ? Color.FromArgb(212, 255, 255, 255)
                    : clearWhite ? Color.FromArgb(230, 255, 255, 255)
                    : Color.FromRgb(241, 245, 249);
                inset = lensIce ? Color.FromArgb(22, 12, 42, 78)
                    : clearWhite ? Color.FromArgb(16, 15, 23, 42)
                    : Color.FromRgb(243, 244, 246);
            }

            // Soft and border accent variants keep the accent RGB at alphas of 36 and 87.
            var accentSoft = Color.FromArgb((byte)36, workbenchAction.R, workbenchAction.G, workbenchAction.B);
            var accentBorder = Color.FromArgb((byte)87, workbenchAction.R, workbenchAction.G, workbenchAction.B);
            var darkField = isDark || darkGlassTint;
            // Under glass the schedule field uses a fixed translucent white chosen by field
            // darkness; without glass it reuses the inset colour.
            var scheduleField = glassActive
                ? (darkField ? Color.FromArgb(46, 255, 255, 255) : Color.FromArgb(204, 255, 255, 255))
                : inset;

            // Under glass the workspace content is transparent so the shell material shows
            // through.
            SetColor("Desktop.WorkspaceContent", glassActive ? Colors.Transparent : windowSurface, ref target);
            SetColor("Desktop.Surface", windowSurface, ref target);
            SetColor("Desktop.Card", cardFill, ref target);
            SetColor("Desktop.Sidebar", sidebar, ref target);
            SetColor("Desktop.Border", border, ref target);
            SetColor("Desktop.Text", text, ref target);
            SetColor("Desktop.Muted", muted, ref target);
            SetColor("Desktop.Placeholder", ph, ref target);
            SetColor("Desktop.Accent", workbenchAction, ref target);
            SetColor("Desktop.Action", workbenchAction, ref target);
            SetColor("Desktop.AccentSoft", accentSoft, ref target);
            SetColor("Desktop.GlassHover", hover, ref target);
            SetColor("Desktop.GlassHoverBorder", accentBorder, ref target);
            // For example, (215,35,35) has a relative luminance of about 0.158, which is below
            // 0.56, so the text on it is white.
            SetColor("Desktop.OnAccent", Relative(workbenchAction) > 0.56 ? Color.FromRgb(15, 23, 42) : Colors.White, ref target);
            SetColor("Text.Primary", text, ref target);
            SetColor("Text.Secondary", muted, ref target);
            SetColor("Accent.Brush", workbenchAction, ref target);
            SetColor("Accent.Soft", accentSoft, ref target);
            SetColor("Accent.Border", accentBorder, ref target);
            SetColor("Glass.Inset", inset, ref target);
            SetColor("Glass.Hover", hover, ref target);
            // Under glass, these popup surfaces reuse the window surface RGB at fixed high alphas
            // so their text stays readable over the blur.
            SetColor("Glass.Readable", glassActive ? Color.FromArgb(232, windowSurface.R, windowSurface.G, windowSurface.B) : windowSurface, ref target);
            SetColor("Mac.Tooltip.Background", glassActive ? Color.FromArgb(235, windowSurface.R, windowSurface.G, windowSurface.B) : windowSurface, ref target);
            SetColor("Glass.Menu.Text", text, ref target);
            SetColor("Glass.Menu.HighlightText", text, ref target);
            SetColor("Glass.Selected", Color.FromArgb(36, workbenchAction.R, workbenchAction.G, workbenchAction.B), ref target);
            SetColor("Schedule.Field", scheduleField, ref target);
            SetColor("Schedule.PopupBackground", glassActive ? Color.FromArgb(238, windowSurface.R, windowSurface.G, windowSurface.B) : windowSurface, ref target);
            // Returning here leaves the Launchpad keys unset by this call for workbench targets.
            return;
        }

        // General path: the workspace content is transparent except in high contrast, where it
        // takes the system window colour.
        var workspaceTint = SystemParameters.HighContrast ? SystemColors.WindowColor : Colors.Transparent;
        SetColor("Desktop.WorkspaceContent", workspaceTint, ref target);
        SetColor("Desktop.Surface", surfaceColor, ref target);
        SetColor("Desktop.Card", cardColor, ref target);
        var sidebarInk = Mix(surfaceColor, cardColor, 0.45);
        // The sidebar is a 45% mix of surface and card made translucent, with alpha 32, or 44 with
        // black text, and opaque in high contrast.
        sidebarInk.A = SystemParameters.HighContrast ? (byte)255 : workbenchBlack ? (byte)44 : (byte)32;
        SetColor("Desktop.Sidebar", sidebarInk, ref target);
        SetColor("Desktop.Border", surface, ref target);
        SetColor("Desktop.Text", ink, ref target);
        SetColor("Desktop.Muted", inkSubtle, ref target);
        SetColor("Desktop.Placeholder", placeholder, ref target);
        SetColor("Desktop.Accent", SystemParameters.HighContrast ? action : contentAction, ref target);
        SetColor("Desktop.Action", action, ref target);
        // Workbench surfaces get a translucent white accent well; other targets tint the card
        // toward the action colour, more strongly in dark theme.
        var acc = isWorkbenchSurface ? Color.FromArgb(workbenchBlack ? (byte)96 : (byte)56, (byte)255, (byte)255, (byte)255)
            : Mix(cardColor, action, isDark ? 0.22 : 0.10);
        if (!isWorkbenchSurface)
        {
            // Standard desk controls have to remain legible over coloured backing cards.
            // The active-tab well is slightly stronger, and the stable Text.Primary token keeps
            // text dark regardless of the user's selected accent tint.
            acc.A = workbenchBlack ? (byte)96 : (byte)72;
        }
        SetColor("Desktop.AccentSoft", SystemParameters.HighContrast ? SystemColors.WindowColor : acc, ref target);
        SetColor("Desktop.GlassHover", SystemParameters.HighContrast ? SystemColors.HighlightColor : Color.FromArgb(workbenchBlack ? (byte)84 : (byte)46, (byte)255, (byte)255, (byte)255), ref target);
        SetColor("Desktop.GlassHoverBorder", SystemParameters.HighContrast ? SystemColors.HighlightColor : Color.FromArgb(workbenchBlack ? (byte)150 : (byte)112, (byte)255, (byte)255, (byte)255), ref target);
        // Dark ink is chosen only on workbench surfaces whose action colour has a relative
        // luminance above 0.5.
        var onAction = SystemParameters.HighContrast
            ? SystemColors.HighlightTextColor
            : isWorkbenchSurface && Relative(action) > 0.5
                ? Color.FromRgb(15, 23, 42) // Hard ink on light accent actions.
                : Colors.White;
        SetColor("Desktop.OnAccent", onAction, ref target);

        SetColor("Text.Primary", ink, ref target);
        SetColor("Text.Secondary", inkSubtle, ref target);
        // Input fields get a faint white wash, stronger with black text, and the system window
        // colour in high contrast.
        var glassInput = SystemParameters.HighContrast ? SystemColors.WindowColor
            : workbenchBlack ? Color.FromArgb(72, (byte)255, (byte)255, (byte)255)
            : Color.FromArgb(isDark ? (byte)36 : (byte)42, (byte)255, (byte)255, (byte)255);
        var glassMenu = SystemParameters.HighContrast
            ? SystemColors.WindowColor
            : Color.FromArgb(242, (byte)245, (byte)248, (byte)252);
        SetColor("Schedule.Field", glassInput, ref target);
        SetColor("Schedule.PopupBackground", glassMenu, ref target);
        if (isWorkbenchSurface && !SystemParameters.HighContrast)
        {
            SetColor("Glass.Readable", Color.FromArgb(242, (byte)245, (byte)248, (byte)252), ref target);
            SetColor("Mac.Tooltip.Background", Color.FromArgb(245, (byte)245, (byte)248, (byte)252), ref target);
            SetColor("Glass.Menu.Text", Colors.Black, ref target);
            SetColor("Glass.Menu.HighlightText", Colors.Black, ref target);
            SetColor("Glass.Selected", Color.FromArgb(40, (byte)15, (byte)23, (byte)42), ref target);
        }
        // In high contrast, the Launchpad keys use system colours and the edge is stored as a
        // plain brush rather than a gradient.
        if (SystemParameters.HighContrast)
        {
            SetColor("Launchpad.CellHover", SystemColors.HighlightColor, ref target);
            SetColor("Launchpad.CellLabel", SystemColors.WindowTextColor, ref target);
            SetColor("Launchpad.PillFill", SystemColors.WindowColor, ref target);
            SetColor("Launchpad.PillEdge", SystemColors.WindowTextColor, ref target);
            target.Resources["Launchpad.Edge"] = new SolidColorBrush(SystemColors.WindowTextColor);
            return;
        }

        SetColor("Launchpad.CellHover", isDark ? Color.FromArgb(26, 255, 255, 255) : Color.FromArgb(22, 255, 255, 255), ref target);
        SetColor("Launchpad.CellLabel", Colors.Black, ref target);
        SetColor("Launchpad.PillFill", isDark ? Color.FromArgb(30, 255, 255, 255) : Color.FromArgb(176, 255, 255, 255), ref target);
        SetColor("Launchpad.PillEdge", isDark ? Color.FromArgb(40, 255, 255, 255) : Color.FromArgb(26, 22, 30, 42), ref target);
        // The vertical edge gradient runs from bright at the top to faint at the bottom. It is
        // frozen before storing so it cannot be changed afterwards.
        var shimmer = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        if (isDark)
        {
            shimmer.GradientStops.Add(new GradientStop(Color.FromArgb(64, 255, 255, 255), 0));
            shimmer.GradientStops.Add(new GradientStop(Color.FromArgb(22, 255, 255, 255), 0.45));
            shimmer.GradientStops.Add(new GradientStop(Color.FromArgb(14, 255, 255, 255), 1));
        }
        else
        {
            shimmer.GradientStops.Add(new GradientStop(Color.FromArgb(150, 255, 255, 255), 0));
            shimmer.GradientStops.Add(new GradientStop(Color.FromArgb(60, 255, 255, 255), 0.5));
            shimmer.GradientStops.Add(new GradientStop(Color.FromArgb(34, 90, 105, 125), 1));
        }
        shimmer.Freeze();
        target.Resources["Launchpad.Edge"] = shimmer;
    }

    /// <summary>
    /// Returns sRGB relative luminance in [0,1], from 0 for black to 1 for white.
    /// </summary>
    internal static double Relative(Color c)
        => 0.2126 * Linearize(c.R) + 0.7152 * Linearize(c.G) + 0.0722 * Linearize(c.B);

    internal static double Linearize(byte v)
    {
        var value = v / 255.0;
        // Piecewise sRGB decoding. For example, 128 becomes 0.502 and then about 0.216 in linear
        // light.
        return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
    }

    /// <summary>
    /// The result is symmetric in its arguments and ranges from 1 for equal colours to 21 for black
    /// against white, since 1.05 / 0.05 = 21.
    /// </summary>
    internal static double Contrast(Color a, Color b)
    {
        var la = Relative(a);
        var lb = Relative(b);
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>
    /// The candidate passes only if it reaches the target against both backgrounds.
    /// </summary>
    private static double MinSurfaceContrast(Color candidate, Color card, Color surface)
        => Math.Min(Contrast(candidate, card), Contrast(candidate, surface));

    /// <summary>
    /// Each call creates a new frozen brush and replaces any existing value under that key in the
    /// target's own Resources.
    /// </summary>
    private static void SetColor(string key, Color color, ref FrameworkElement target)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        target.Resources[key] = brush;
    }
}
