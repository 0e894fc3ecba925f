/*
 * Forces stable ink colours onto TextBlocks and into window resource dictionaries wherever an
 * inheritable attached Enabled flag is set. Enabling runs ScopeChanged, which hooks Loaded and
 * Unloaded, watches Foreground once the element is loaded, and applies ink immediately. Each
 * Foreground change queues at most one deferred ApplyText. ApplyText classifies the current brush
 * as theme text or a tinted material colour, remembers it for later restore, and writes primary or
 * secondary ink while a Writing flag suppresses its own change notifications. ApplyWindowResources
 * separately installs or removes the text brush keys in a window's Resources.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using SydaFen.Models;

namespace SydaFen.Services.Appearance;

/// <summary>
/// Glass-MATERIAL typography for frutiger-glass. Keyed text surfaces get stable
/// BLACK ink, widget display windows get white ink unless the clear-white theme is
/// active, and text inside popup chrome keeps its inherited colour.
/// </summary>
internal static class StableGlassInk
{
    private static readonly SolidColorBrush DarkPrimary = Make(Colors.Black);
    private static readonly SolidColorBrush DarkSecondary = Make(Colors.Black);
    private static readonly SolidColorBrush ClearWhitePrimary = Make(Colors.Black);
    private static readonly SolidColorBrush ClearWhiteSecondary = Make(Colors.Black);
    private static readonly SolidColorBrush LensIcePrimary = Make(Colors.Black);
    private static readonly SolidColorBrush LensIceSecondary = Make(Colors.Black);
    private static readonly SolidColorBrush WhitePrimary = Make(Colors.White);
    /// <summary>
    /// Alpha 225 of 255, so the secondary white is about 88% opaque.
    /// </summary>
    private static readonly SolidColorBrush WhiteSecondary = Make(Color.FromArgb(225, 255, 255, 255));
    /// <summary>
    /// Translucent whites with rising alpha for inset, hover and pressed; they are used only as
    /// Glass.* resources of excluded windows.
    /// </summary>
    private static readonly SolidColorBrush ExcludedInset = Make(Color.FromArgb(32, 255, 255, 255));
    private static readonly SolidColorBrush ExcludedHover = Make(Color.FromArgb(46, 255, 255, 255));
    private static readonly SolidColorBrush ExcludedPressed = Make(Color.FromArgb(64, 255, 255, 255));
    private static readonly SolidColorBrush ExcludedBorder = Make(Color.FromArgb(45, 255, 255, 255));
    private static readonly SolidColorBrush ExcludedAccent = Make(Color.FromRgb(0, 122, 255));

    /// <summary>
    /// Clear-white and lens-ice use fixed brushes, and other themes use the current palette.
    /// ApplyText compares brushes against these to recognise theme text.
    /// </summary>
    internal static SolidColorBrush Primary => ThemeService.IsClearWhite
        ? ClearWhitePrimary : ThemeService.IsLensIce ? LensIcePrimary : ThemeGlassPalette.Current.Primary;
    internal static SolidColorBrush Secondary => ThemeService.IsClearWhite
        ? ClearWhiteSecondary : ThemeService.IsLensIce ? LensIceSecondary : ThemeGlassPalette.Current.Secondary;

    /// <summary>
    /// The window is the target itself or the one from Window.GetWindow, matched by runtime type
    /// name only. A null target, or one with no window, yields false.
    /// </summary>
    internal static bool IsWidgetDisplayWindow(DependencyObject target) =>
        (target as Window ?? (target is not null ? Window.GetWindow(target) : null))?.GetType().Name
            is "WidgetWindow";

    /// <summary>
    /// The window's type name, which may be null, is passed to ClearGlassService to decide
    /// exclusion.
    /// </summary>
    internal static bool IsExcludedTarget(DependencyObject target) =>
        ClearGlassService.IsExcludedFromThemeMaterial((target as Window ??
            (target is not null ? Window.GetWindow(target) : null))?.GetType().Name);

    /// <summary>
    /// High contrast always rules out dark ink. Widget windows use it only under clear-white.
    /// </summary>
    internal static bool UsesDarkInk(DependencyObject target) =>
        !SystemParameters.HighContrast && (!IsWidgetDisplayWindow(target) || ThemeService.IsClearWhite);

    /// <summary>
    /// A TextBlock in a WidgetWindow under a non-clear-white theme gets WhitePrimary. Everything
    /// else, including targets with no window, gets DarkPrimary.
    /// </summary>
    internal static SolidColorBrush PrimaryFor(DependencyObject target) =>
        IsWidgetDisplayWindow(target) && !ThemeService.IsClearWhite ? WhitePrimary : DarkPrimary;

    internal static SolidColorBrush SecondaryFor(DependencyObject target) =>
        IsWidgetDisplayWindow(target) && !ThemeService.IsClearWhite ? WhiteSecondary : DarkSecondary;

    /// <summary>
    /// Only a locally set false counts. An inherited value or the default does not.
    /// </summary>
    internal static bool IsExplicitlyDisabled(DependencyObject target) =>
        target.ReadLocalValue(EnabledProperty) is bool value && !value;

    /// <summary>
    /// Role values: -1 (the default) leaves classification to the heuristic, 0 forces primary, 1
    /// forces secondary, and 2 turns normalisation off.
    /// </summary>
    internal static void SetThemeRole(TextBlock text, bool secondary = false) =>
        text.SetValue(RoleProperty, secondary ? 1 : 0);

    internal static void SetSemanticRole(TextBlock text) => text.SetValue(RoleProperty, 2);

    /// <summary>
    /// Primary is written after secondary, so a colour used as both counts as primary. Unparseable
    /// hex maps to default(Color).
    /// </summary>
    private static Dictionary<Color, bool> KnownThemeText()
    {
        var values = new Dictionary<Color, bool>();
        foreach (var preset in ThemeTokens.BuiltInPresets)
        {
            values[ThemeColorHelper.ParseHex(preset.Typography.Secondary, default)] = true;
            values[ThemeColorHelper.ParseHex(preset.Typography.Primary, default)] = false;
        }
        return values;
    }

    internal static void RememberThemeText()
    {
        // Once the cache holds more than 256 entries, it is reset to the built-in preset colours
        // before the active theme's pair is added.
        if (ThemeTextColors.Count > 256)
        {
            ThemeTextColors.Clear();
            foreach (var value in KnownThemeText())
                ThemeTextColors[value.Key] = value.Value;
        }
        ThemeTextColors[ThemeService.TextSecondary] = true;
        ThemeTextColors[ThemeService.TextPrimary] = false;
    }

    internal static bool GetEnabled(DependencyObject target) => (bool)target.GetValue(EnabledProperty);
    internal static void SetEnabled(DependencyObject target, bool enabled)
    {
        // Skips SetValue when the same local value is already present, avoiding a redundant
        // ScopeChanged run.
        if (target.ReadLocalValue(EnabledProperty) is not bool current || current != enabled)
            target.SetValue(EnabledProperty, enabled);
    }
    /// <summary>
    /// Reading the field runs the static initializer, so both attached properties are registered
    /// before anything references them.
    /// </summary>
    internal static void Initialize() => _ = EnabledProperty;

    private static void HookLifecycle(TextBlock text)
    {
        // The LifecycleHooks flag makes hooking idempotent, so repeated enabling never stacks
        // Loaded or Unloaded handlers.
        var state = States.GetValue(text, static _ => new State());
        if (state.LifecycleHooks)
            return;
        state.LifecycleHooks = true;
        text.Loaded += Loaded;
        text.Unloaded += Unloaded;
    }

    private static void UnhookLifecycle(TextBlock text)
    {
        if (!States.TryGetValue(text, out var state) || !state.LifecycleHooks)
            return;
        state.LifecycleHooks = false;
        text.Loaded -= Loaded;
        text.Unloaded -= Unloaded;
    }

    /// <summary>
    /// The watch is re-added on every load because Unloaded removes it. The ink is reapplied in
    /// case the theme changed meanwhile.
    /// </summary>
    private static void Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBlock text && GetEnabled(text))
        {
            Watch(text);
            ApplyText(text);
        }
    }

    private static void Unloaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBlock text) Unwatch(text);
    }

    private static void ScopeChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        if (target is not TextBlock text)
            return;
        // When disabled, the brush kept in state.Original is restored with Writing set, so
        // ForegroundChanged ignores that write.
        if ((bool)e.NewValue)
        {
            HookLifecycle(text);
            if (text.IsLoaded) Watch(text);
            ApplyText(text);
        }
        else
        {
            Unwatch(text);
            UnhookLifecycle(text);
            if (States.TryGetValue(text, out var state) && state.Original is not null)
            {
                state.Writing = true;
                try { text.SetCurrentValue(TextBlock.ForegroundProperty, state.Original); }
                finally { state.Writing = false; }
            }
        }
    }

    private static void Watch(TextBlock text)
    {
        var state = States.GetValue(text, static _ => new State());
        if (state.Watching)
            return;
        state.Watching = true;
        Foreground.AddValueChanged(text, ForegroundChanged);
    }

    private static void Unwatch(TextBlock text)
    {
        if (!States.TryGetValue(text, out var state) || !state.Watching)
            return;
        state.Watching = false;
        Foreground.RemoveValueChanged(text, ForegroundChanged);
    }

    /// <summary>
    /// Queued allows only one pending ApplyText per element, and Writing ignores changes made by
    /// ApplyText itself. DataBind priority lets the new value settle before the ink is reapplied.
    /// </summary>
    private static void ForegroundChanged(object? sender, EventArgs e)
    {
        if (sender is not TextBlock text || !GetEnabled(text))
            return;
        var state = States.GetValue(text, static _ => new State());
        if (state.Writing || state.Queued)
            return;
        state.Queued = true;
        text.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, () =>
        {
            state.Queued = false;
            // Rechecked because the element may have unloaded or been disabled after the work was
            // queued.
            if (text.IsLoaded && GetEnabled(text)) ApplyText(text);
        });
    }

    internal static bool IsWatching(TextBlock text) => States.TryGetValue(text, out var state) && state.Watching;

    // Menu/submenu item labels and ToolTip text live in popup chrome that keeps
    // its inherited Foreground; only the nearest eight ancestors are checked.
    internal static bool IsPopupChromeDescendant(DependencyObject target)
    {
        int depth = 0;
        // Visual parents are used for visuals and logical parents otherwise, so content elements
        // still reach their container. The walk stops after eight steps or at a root.
        for (DependencyObject? current = target, next; depth < 8 && current is not null; current = next, depth++)
        {
            if (current is ContextMenu or MenuItem or ToolTip)
                return true;
            next = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return false;
    }

    internal static void ApplyText(TextBlock text)
    {
        // In high contrast or popup chrome the foreground is left alone and no state is created.
        if (!GetEnabled(text) || SystemParameters.HighContrast || IsPopupChromeDescendant(text))
            return;
        var state = States.GetValue(text, static _ => new State());
        if (state.Writing)
            return;
        var current = text.Foreground;
        var primary = PrimaryFor(text);
        var secondary = SecondaryFor(text);
        // When an expression such as a binding supplies Foreground, nothing is remembered for
        // restore. Normalize stays false and the role check below is skipped, so the expression's
        // brush is left in place.
        bool localExpression = DependencyPropertyHelper
            .GetValueSource(text, TextBlock.ForegroundProperty).IsExpression;
        if (localExpression)
        {
            state.Normalize = false;
            state.Original = null;
        }
        // A foreground that differs from the last applied brush is treated as a new source value,
        // remembered and reclassified. When it equals Applied, the earlier classification is
        // reused.
        if (!localExpression && current != state.Applied)
        {
            state.Original = current;
            state.Normalize = false;
            if (current is SolidColorBrush brush)
            {
                var color = brush.Color;
                int max = Math.Max(color.R, Math.Max(color.G, color.B));
                int min = Math.Min(color.R, Math.Min(color.G, color.B));
                bool knownThemeText = ThemeTextColors.TryGetValue(color, out bool themeSecondary);
                // Saturation is (max-min)/max. For (0,122,255) it is 1.0, above .38, so the colour
                // counts as a tint and is left unless it is known theme text. Grey (128,128,128)
                // gives 0 and is normalised.
                bool chromaticMaterialTint = max > 0 && (max - min) / (double)max > .38;
                // Fully transparent ink is never normalised, so hidden text stays hidden.
                bool opaqueForeground = color.A > 0;
                state.Normalize = opaqueForeground &&
                                  (knownThemeText || !chromaticMaterialTint ||
                                   current == Primary || current == DarkPrimary ||
                                   current == Secondary || current == DarkSecondary);
                // Known theme colours use their recorded role. Other colours count as secondary
                // only below weight 600, below size 14 and when not pure white; for example, 12px
                // regular grey text becomes secondary.
                state.Secondary = current != Primary && current != DarkPrimary &&
                    (current == Secondary || current == DarkSecondary || (knownThemeText
                    ? themeSecondary
                    : text.FontWeight.ToOpenTypeWeight() < 600 && text.FontSize < 14 &&
                      color != Colors.White));
            }
        }
        // An explicit role overrides the heuristic for non-expression foregrounds.
        int role = (int)text.GetValue(RoleProperty);
        if (!localExpression && role >= 0)
        {
            state.Normalize = role != 2;
            state.Secondary = role == 1;
        }
        // Text that is not normalised keeps its current brush, but that brush is still recorded as
        // Applied.
        Brush target = !state.Normalize ? current : state.Secondary ? secondary : primary;
        state.Writing = true;
        try
        {
            // Applied is set before writing, so the next ApplyText recognises this brush as its
            // own output rather than as a new original.
            state.Applied = target;
            if (current != target) text.SetCurrentValue(TextBlock.ForegroundProperty, target);
            // Clear a placeholder opacity on themed ink and any hairline glow shadow.
            if (text.IsEnabled && (ReferenceEquals(target, primary) || ReferenceEquals(target, secondary)) &&
                text.Opacity > 0d && text.Opacity < 1d)
                text.SetCurrentValue(TextBlock.OpacityProperty, 1d);
            // Only a zero-depth shadow with blur up to 1.5 is removed, so real drop shadows
            // survive.
            if (text.Effect is DropShadowEffect old && old.ShadowDepth == 0d && old.BlurRadius <= 1.5)
                text.Effect = null;
            // ClearType's subpixel fringes misregister on translucent lensed
            // backgrounds and read as fuzzy strokes. Grayscale antialiasing keeps
            // glyph edges crisp and stable over busy wallpapers.
            TextOptions.SetTextRenderingMode(text, TextRenderingMode.Grayscale);
        }
        finally { state.Writing = false; }
    }

    /// <summary>
    /// Passes the service's current accent and dark flag to the palette.
    /// </summary>
    internal static Color FaceTint(Color theme, double strength) =>
        ThemeGlassPalette.FaceColor(theme, ThemeService.Accent, ThemeService.IsDark, strength);

    /// <summary>
    /// Matching is by exact runtime type name, and any other window type returns false.
    /// </summary>
    internal static bool IsDesktopWindow(Window window) => window.GetType().Name is
        "DockWindow" or "TopBarWindow" or "WidgetWindow" or "LyricsOverlayWindow" or
        "WidgetGalleryWindow" or "LyricsSettingsWindow" or "ScheduleEditorWindow" or
        "FileZoneWindow" or "SettingsWindow" or "UtilityHubWindow" or "GlassStudioWindow" or
        "LaunchpadWindow" or "ProcessInspectorWindow";

    /// <summary>
    /// Frozen brushes are immutable and shareable across elements and threads, which the static
    /// fields rely on.
    /// </summary>
    private static SolidColorBrush Make(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze(); return brush;
    }

    /// <summary>
    /// Inherits lets Enabled set on a window or panel reach each descendant TextBlock, and each one
    /// runs ScopeChanged.
    /// </summary>
    internal static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled", typeof(bool), typeof(StableGlassInk),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits, ScopeChanged));
    /// <summary>
    /// Changing the role reapplies ink immediately on enabled text.
    /// </summary>
    private static readonly DependencyProperty RoleProperty = DependencyProperty.RegisterAttached(
        "Role", typeof(int), typeof(StableGlassInk),
        new PropertyMetadata(-1, (d, e) => { if (d is TextBlock text && GetEnabled(text)) ApplyText(text); }));

    /// <summary>
    /// Original is the brush restored on disable, and Applied is the last brush written. Secondary
    /// and Normalize cache the classification, and the remaining flags guard against re-entry and
    /// duplicate hooks.
    /// </summary>
    private sealed class State
    {
        internal Brush? Original, Applied;
        internal bool Secondary, Normalize, Writing, Watching, Queued, LifecycleHooks;
    }

    internal static void ApplyWindowResources(Window window, bool light)
    {
        // Excluded windows get a fixed set of keys on every call, including translucent glass
        // brushes and a blue accent. These keys are not tracked in ResourceState, so disabling
        // light mode never removes them.
        if (IsExcludedTarget(window))
        {
            bool widgetInk = IsWidgetDisplayWindow(window);
            bool widgetWhite = widgetInk && ThemeService.IsClearWhite;
            var ink = widgetInk && !widgetWhite ? WhitePrimary : DarkPrimary;
            var secondary = widgetInk && !widgetWhite ? WhiteSecondary : DarkSecondary;
            // The Widget.* keys stay white, except in a widget window under clear-white, where
            // they turn dark along with the text.
            var white = widgetWhite ? DarkPrimary : WhitePrimary;
            var track = widgetWhite ? Make(Color.FromArgb(85, 0, 0, 0)) : Make(Color.FromArgb(85, 255, 255, 255));
            window.Resources["Theme.Typography.Primary"] = ink;
            window.Resources["Theme.Typography.Secondary"] = secondary;
            window.Resources["Text.Primary"] = ink;
            window.Resources["Text.Secondary"] = secondary;
            window.Resources["Widget.Text.Primary"] = white;
            window.Resources["Widget.Text.Secondary"] = white;
            window.Resources["Widget.Circle.Brush"] = white;
            window.Resources["Widget.Track.Brush"] = track;
            window.Resources["Glass.Inset"] = ExcludedInset;
            window.Resources["Glass.Hover"] = ExcludedHover;
            window.Resources["Glass.Pressed"] = ExcludedPressed;
            window.Resources["Glass.Border"] = ExcludedBorder;
            window.Resources["Accent.Brush"] = ExcludedAccent;
            return;
        }
        var primary = PrimaryFor(window);
        var secondaryText = SecondaryFor(window);
        var state = Resources.GetValue(window, static _ => new ResourceState());
        // On the first call state.Light is null, so the method always proceeds. Later calls return
        // early when the mode is unchanged, and in light mode also when the same brush instances
        // are already installed.
        if (state.Light == light && (!light || (ReferenceEquals(state.Primary, primary) && ReferenceEquals(state.Secondary, secondaryText))))
            return;
        bool wasLight = state.Light == true;
        state.Light = light;
        if (!light)
        {
            // Keys are removed only if a previous light call installed them. A first non-light
            // call changes nothing.
            if (!wasLight)
                return;
            // Removing the local keys lets lookups fall back to outer resource dictionaries.
            foreach (var key in new[]
            {
                "Text.Primary", "Text.Secondary", "Widget.Text.Primary",
                "Widget.Text.Secondary", "Widget.Circle.Brush", "Widget.Track.Brush",
                "Theme.Typography.Primary", "Theme.Typography.Secondary"
            }) window.Resources.Remove(key);
            return;
        }
        state.Primary = primary;
        state.Secondary = secondaryText;
        window.Resources["Theme.Typography.Primary"] = primary;
        window.Resources["Theme.Typography.Secondary"] = secondaryText;
        window.Resources["Text.Primary"] = primary;
        window.Resources["Text.Secondary"] = secondaryText;
        window.Resources["Widget.Text.Primary"] = primary;
        window.Resources["Widget.Text.Secondary"] = secondaryText;
        window.Resources["Widget.Circle.Brush"] = primary;
        // The track is the primary colour at alpha 85, about one third opaque, built as a new
        // brush on each call.
        window.Resources["Widget.Track.Brush"] = Make(Color.FromArgb(85, primary.Color.R, primary.Color.G, primary.Color.B));
    }

    /// <summary>
    /// The weak tables let per-element state be collected together with its element.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBlock, State> States = new();
    private static readonly ConditionalWeakTable<Window, ResourceState> Resources = new();
    /// <summary>
    /// Seeded with the built-in preset colours; RememberThemeText adds the active theme's colours.
    /// </summary>
    private static readonly Dictionary<Color, bool> ThemeTextColors = KnownThemeText();
    /// <summary>
    /// Handlers added through this shared descriptor must be removed by Unwatch, or the element
    /// stays referenced.
    /// </summary>
    private static readonly DependencyPropertyDescriptor Foreground =
        DependencyPropertyDescriptor.FromProperty(TextBlock.ForegroundProperty, typeof(TextBlock));
    private sealed class ResourceState { internal bool? Light; internal Brush? Primary, Secondary; }
}
