using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SydaFen.Models;

namespace SydaFen.Services.Appearance;

/// <summary>
/// Keeps frosted-surface ink provably recomposited through a compositor
/// refresh. The OS sheen changes bright and dark surfaces independently, so
/// widgets must restore the module's role-resolved ink at theme and after
/// later Foreground writes.
/// </summary>
internal static class StableGlassInk
{
    /// <summary>
    /// Inherits, so enabling one container turns on every descendant TextBlock; ScopeChanged acts
    /// only on TextBlocks.
    /// </summary>
    internal static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled",
            typeof(bool),
            typeof(StableGlassInk),
            new FrameworkPropertyMetadata(
                false,
                FrameworkPropertyMetadataOptions.Inherits,
                ScopeChanged));

    /// <summary>
    /// -1 means no role is set, so colour is inferred. 0 is primary, 1 is secondary and 2 keeps the
    /// original brush.
    /// </summary>
    private static readonly DependencyProperty RoleProperty =
        DependencyProperty.RegisterAttached(
            "Role",
            typeof(int),
            typeof(StableGlassInk),
            new PropertyMetadata(-1, (d, e) =>
            {
                if (d is TextBlock text && GetEnabled(text)) ApplyText(text);
            }));

    /// <summary>
    /// Weak tables let per-element state die with the TextBlock or window without explicit cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBlock, State> States = new();
    private static readonly ConditionalWeakTable<Window, ResourceState> Resources = new();
    private sealed class State
    {
        internal Brush? Original;
        internal Brush? Applied;
        internal bool Secondary;
        internal bool Normalize;
        internal bool Writing;
        internal bool Watching;
        internal bool Queued;
        internal bool LifecycleHooks;
    }

    private sealed class ResourceState
    {
        internal bool? Light;
        internal Brush? Primary;
        internal Brush? Secondary;
    }

    /// <summary>
    /// Maps exact theme text colours to whether they are secondary; a colour found here is
    /// normalised even if it is saturated.
    /// </summary>
    private static readonly Dictionary<Color, bool> ThemeTextColors = KnownThemeText();
    private static readonly DependencyPropertyDescriptor Foreground =
        DependencyPropertyDescriptor.FromProperty(TextBlock.ForegroundProperty, typeof(TextBlock));

    internal static SolidColorBrush Primary => ThemeGlassPalette.Current.Primary;
    internal static SolidColorBrush Secondary => ThemeGlassPalette.Current.Secondary;

    internal static bool IsExplicitlyDisabled(DependencyObject target)
    {
        object value = target.ReadLocalValue(EnabledProperty);
        // True only for a local false; inherited or default values do not count as an opt-out.
        return value is bool enabled && !enabled;
    }

    internal static void SetThemeRole(TextBlock text, bool secondary)
        => text.SetValue(RoleProperty, secondary ? 1 : 0);

    internal static void SetSemanticRole(TextBlock text)
        => text.SetValue(RoleProperty, 2);

    private static Dictionary<Color, bool> KnownThemeText()
    {
        var known = new Dictionary<Color, bool>();
        foreach (var preset in ThemeTokens.BuiltInPresets)
        {
            // Primary is written after secondary, so a preset whose two values match records the
            // colour as primary.
            known[ThemeColorHelper.ParseHex(
                preset.Typography.Secondary, default)] = true;
            known[ThemeColorHelper.ParseHex(
                preset.Typography.Primary, default)] = false;
        }
        return known;
    }

    internal static void RememberThemeText()
    {
        // The active theme can be user-authored. Known palettes remain
        // exact; the current brushes are additional, not their replacement.
        if (ThemeTextColors.Count > 256)
        {
            ThemeTextColors.Clear();
            foreach (var known in KnownThemeText())
                ThemeTextColors[known.Key] = known.Value;
        }
        ThemeTextColors[ThemeService.TextSecondary] = true;
        ThemeTextColors[ThemeService.TextPrimary] = false;
    }

    internal static bool GetEnabled(DependencyObject target) => (bool)target.GetValue(EnabledProperty);

    internal static void SetEnabled(DependencyObject target, bool enabled)
    {
        // Keep an exact local opt-out intact when an ancestor's Inherited
        // value is set later; scoped reconcilers use the same non-destructive
        // convention. Ordinary inherited true/false and restoration remain.
        object current = target.ReadLocalValue(EnabledProperty);
        // Skips only when the same local value already exists, so no change notification fires
        // again.
        if (current is bool local && local == enabled) return;
        target.SetValue(EnabledProperty, enabled);
    }

    /// <summary>
    /// Touching the field forces the static constructor, so the attached property is registered
    /// before XAML uses it.
    /// </summary>
    internal static void Initialize() => _ = EnabledProperty;

    private static void HookLifecycle(TextBlock text)
    {
        var state = States.GetValue(text, _ => new State());
        // Guarded so that repeated enable toggles never stack duplicate Loaded and Unloaded
        // handlers.
        if (state.LifecycleHooks) return;
        state.LifecycleHooks = true;
        text.Loaded += Loaded;
        text.Unloaded += Unloaded;
    }
    private static void UnhookLifecycle(TextBlock text)
    {
        if (!States.TryGetValue(text, out var state) || !state.LifecycleHooks) return;
        state.LifecycleHooks = false;
        text.Loaded -= Loaded;
        text.Unloaded -= Unloaded;
    }
    private static void Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBlock text && GetEnabled(text)) { Watch(text); ApplyText(text); }
    }
    private static void Unloaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBlock text) Unwatch(text);
    }
    private static void ScopeChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        if (target is not TextBlock text) return;
        // The value-change watch is attached only while loaded; Loaded attaches it later.
        if ((bool)e.NewValue) { HookLifecycle(text); if (text.IsLoaded) Watch(text); ApplyText(text); return; }
        Unwatch(text);
        UnhookLifecycle(text);
        // On disable, the brush captured before normalisation is put back. The Writing flag stops
        // ForegroundChanged from treating this write as foreign.
        if (States.TryGetValue(text, out var state) && state.Original is not null)
        {
            state.Writing = true;
            try
            {
                text.SetCurrentValue(TextBlock.ForegroundProperty, state.Original);
            }
            finally { state.Writing = false; }
        }
    }
    private static void Watch(TextBlock text)
    {
        var state = States.GetValue(text, _ => new State());
        if (state.Watching) return;
        state.Watching = true;
        // This descriptor subscription holds the text strongly, so it is paired with Unwatch on
        // Unloaded and on disable.
        Foreground.AddValueChanged(text, ForegroundChanged);
    }
    private static void Unwatch(TextBlock text)
    {
        if (!States.TryGetValue(text, out var state) || !state.Watching) return;
        state.Watching = false;
        Foreground.RemoveValueChanged(text, ForegroundChanged);
    }
    private static void ForegroundChanged(object? sender, EventArgs e)
    {
        if (sender is not TextBlock text || !GetEnabled(text)) return;
        var state = States.GetValue(text, _ => new State());
        // Writes made by this helper are ignored, and a burst of foreign writes collapses into one
        // deferred reapply.
        if (state.Writing || state.Queued) return;
        state.Queued = true;
        // Settle competing direct writers without re-entering their setter.
        text.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, () =>
        {
            state.Queued = false;
            if (text.IsLoaded && GetEnabled(text)) ApplyText(text);
        });
    }

    internal static bool IsWatching(TextBlock text)
        => States.TryGetValue(text, out var state) && state.Watching;

    internal static void ApplyText(TextBlock text)
    {
        if (!GetEnabled(text) || SystemParameters.HighContrast) return;
        var state = States.GetValue(text, _ => new State());
        if (state.Writing) return;
        var current = text.Foreground;
        bool expression = DependencyPropertyHelper.GetValueSource(
            text, TextBlock.ForegroundProperty).IsExpression;
        // Binding/template ownership must remain live and unwatched.
        if (expression)
        {
            state.Normalize = false;
            state.Original = null;
        }
        // Any brush other than the one this helper last applied counts as a new original and is
        // classified again.
        if (!expression && !ReferenceEquals(current, state.Applied))
        {
            state.Original = current;
            state.Normalize = false;
            if (current is SolidColorBrush solid)
            {
                var color = solid.Color;
                // Theme-authored hue (teal/lavender), not a witness color.
                // 0.38 saturation reclassifies every supported teal/lavender
                // ink as polychromatic; exact previous glass text shares the
                // role and cannot fail a stricter follow-up theme switch.
                int high = Math.Max(color.R, Math.Max(color.G, color.B));
                int low = Math.Min(color.R, Math.Min(color.G, color.B));
                // Saturation is the spread over the maximum channel. Example: (0,128,128) gives
                // 1.0, so it is polychromatic; grey gives 0.
                bool polychromatic = high > 0
                    && (high - low) / (double)high > 0.38;
                bool knownGlassTint = ThemeTextColors.TryGetValue(
                    color, out bool legacyGlassSecondary);
                // Fully transparent ink is never normalised, so hidden text stays hidden.
                state.Normalize = color.A > 0
                    && (knownGlassTint || !polychromatic
                        || ReferenceEquals(current, Primary)
                        || ReferenceEquals(current, Secondary));
                // When a colour is unknown, small, light-weight, non-white text is treated as
                // secondary. Otherwise it is primary.
                state.Secondary = !ReferenceEquals(current, Primary)
                    && (ReferenceEquals(current, Secondary)
                        || (knownGlassTint
                            ? legacyGlassSecondary
                            : text.FontWeight.ToOpenTypeWeight() < 600
                                && text.FontSize < 14
                                && color != Colors.White));
            }
        }
        int role = (int)text.GetValue(RoleProperty);
        if (!expression && role >= 0)
        {
            // An explicit exact role is not a color guess; consume the
            // original foreground as the fallback and always normalize it.
            state.Normalize = role != 2;
            state.Secondary = role == 1;
        }
        // Any ink that is not normalised is written back as it is.
        Brush resolved = !state.Normalize ? current : state.Secondary ? Secondary : Primary;

        state.Writing = true;
        try
        {
            // Applied is recorded before the write so the next pass can tell its own brush from a
            // foreign one.
            state.Applied = resolved;
            if (!ReferenceEquals(current, resolved))
                text.SetCurrentValue(TextBlock.ForegroundProperty, resolved);
            // Recover only this helper's own prior selection/disabled
            // containment. Never brighten the original pale/disabled inks.
            if (text.IsEnabled && (ReferenceEquals(resolved, Primary)
                    || ReferenceEquals(resolved, Secondary))
                && text.Opacity is > 0 and < 1)
                text.SetCurrentValue(UIElement.OpacityProperty, 1d);
            // Remove only the old legacy shadow's fingerprint; preserve a
            // custom effect that also has blur and/or nonzero depth.
            if (text.Effect is System.Windows.Media.Effects.DropShadowEffect shadow
                && shadow.ShadowDepth == 0 && shadow.BlurRadius <= 1.5)
                text.Effect = null;
            // Truly opaque LCD ClearType is capable of red/blue fringes on a
            // translucent frost. Re-assert per text; summary extraction alone
            // can miss a TextBlock, and this targets only managed text.
            TextOptions.SetTextRenderingMode(text, TextRenderingMode.Grayscale);
        }
        finally { state.Writing = false; }
    }

    internal static Color FaceTint(Color theme, double strength)
        => ThemeGlassPalette.FaceColor(theme, ThemeService.Accent, ThemeService.IsDark, strength);

    /// <summary>Desktop windows admitted to this exception, matched by
    /// the concrete window type's name.</summary>
    internal static bool IsDesktopWindow(Window window) => window.GetType().Name switch
    {
        "DockWindow" or "TopBarWindow" or "WidgetWindow" or "LyricsOverlayWindow"
            or "WidgetGalleryWindow" or "LyricsSettingsWindow" or "ScheduleEditorWindow"
            or "FileZoneWindow" or "SettingsWindow" or "UtilityHubWindow" or "GlassStudioWindow"
            or "LaunchpadWindow" or "ProcessInspectorWindow" => true,
        _ => false
    };

    /// <summary>
    /// Window-owned carrier for the same invariant. The shared backdrop host
    /// is reused by every surface and may have a stale or unrelated parent,
    /// so it deliberately does not participate; this writes only the local
    /// resource keys read by the generated page through that window.
    /// </summary>
    internal static void ApplyWindowResources(Window window, bool light)
    {
        var state = Resources.GetValue(window, _ => new ResourceState());
        // A dark window needs no work while it stays dark. A light window is skipped only if it
        // already holds the current brush instances.
        if (state.Light == light
            && (!light || (ReferenceEquals(state.Primary, Primary)
                && ReferenceEquals(state.Secondary, Secondary))))
            return;
        // Keys are removed only when moving from a light state this helper applied. A first dark
        // call writes nothing.
        bool stale = state.Light == true;
        state.Light = light;
        if (!light)
        {
            if (!stale) return;
            // Clear only inks this shared helper installed; a page or
            // widget may own an unrelated local key with the same name.
            foreach (string key in new[]
            {
                "Text.Primary", "Text.Secondary", "Widget.Text.Primary",
                "Widget.Text.Secondary", "Widget.Circle.Brush",
                "Widget.Track.Brush", "Theme.Typography.Primary",
                "Theme.Typography.Secondary"
            })
                window.Resources.Remove(key);
            return;
        }

        state.Primary = Primary;
        state.Secondary = Secondary;
        window.Resources["Theme.Typography.Primary"] = Primary;
        window.Resources["Theme.Typography.Secondary"] = Secondary;
        window.Resources["Text.Primary"] = Primary;
        window.Resources["Text.Secondary"] = Secondary;
        window.Resources["Widget.Text.Primary"] = Primary;
        window.Resources["Widget.Text.Secondary"] = Secondary;
        window.Resources["Widget.Circle.Brush"] = Primary;
        // The track uses the primary colour at alpha 85 of 255, about one third.
        window.Resources["Widget.Track.Brush"] = Make(Color.FromArgb(
            85, Primary.Color.R, Primary.Color.G, Primary.Color.B));
    }

    private static SolidColorBrush Make(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
