/*
 * A floating window for tuning glass blur, opacity, shine, refraction and edge width with sliders
 * and presets, with a live rendered preview. Each slider change goes through QueuePreview, which
 * refreshes the labels and starts a one-shot 50 ms timer. When the timer ticks, ApplyPreview
 * writes the slider values into settings and the theme surface and repaints. The _loading flag
 * stops changes from being queued while Loaded copies settings into the sliders and while a preset
 * sets them together. Save applies at once and then persists, and closing flushes any preview that
 * is still pending.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using SydaFen.Models;
using SydaFen.Services.Appearance;
using SydaFen.Services.Win32;

namespace SydaFen.Views;

/// <summary>
/// Apple-flavoured Liquid Glass studio: floating window, segmented presets,
/// refraction/depth sliders, and a pure-WPF backdrop replica (Aurora) so users
/// can preview glass without screenshots.
/// </summary>
public partial class GlassStudioWindow : Window
{
    /// <summary>
    /// Starts true so the change events raised while SyncFromSettings fills the sliders are not
    /// written back to settings.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// This timer throttles rather than debounces. QueuePreview starts it only when it is idle, and
    /// Tick stops it before applying. A burst of changes therefore applies once, about 50 ms after
    /// the first change.
    /// </summary>
    private readonly DispatcherTimer _preview = new() { Interval = TimeSpan.FromMilliseconds(50) };

    private AppSettings Settings => (Application.Current as App)?.Settings ?? _fallbackSettings;
    private readonly AppSettings _fallbackSettings = new();

    public GlassStudioWindow()
    {
        InitializeComponent();
        // This is a launcher panel, not a modal dialog: clicking the desktop
        // must dismiss it while another app remains active.
        new OutsideClickScope(this, Close, () =>
        {
            var app = Application.Current as App;
            return app == null || !app.Snip.IsSnipping;
        });
        // Uses the work-area height minus 24, but never less than 320.
        MaxHeight = Math.Max(320, SystemParameters.WorkArea.Height - 24);
        PreviewGlass.SizeChanged += (_, _) => UpdateMaterialPreview();
        // This is a static event, so Closed unsubscribes it.
        ThemeService.ThemeChanged += UpdateMaterialPreview;

        _preview.Tick += (_, _) =>
        {
            _preview.Stop();
            ApplyPreview();
        };

        Loaded += (_, _) =>
        {
            SyncFromSettings();
            _loading = false;
        };
        Closed += (_, _) =>
        {
            ThemeService.ThemeChanged -= UpdateMaterialPreview;
            // A running timer means the latest slider values were never applied. Applying them
            // here keeps them when the window closes.
            bool flush = _preview.IsEnabled;
            _preview.Stop();
            if (flush && !_loading) ApplyPreview();
            GlassPreviewSample.Clear();
        };
    }

    // ---------- Sync ----------

    private void SyncFromSettings()
    {
        var p = GlassParameters.Read(Settings);
        BlurSlider.Value = p.Blur;
        OpacitySlider.Value = p.Opacity * 100;
        ShineSlider.Value = p.Shine * 100;
        // Maps RefractionPx 0–60 onto the slider's 0–200 scale, so 30 px gives 100. The result is
        // then clamped to the slider's own limits.
        RefractionSlider.Value = Math.Clamp(p.RefractionPx / 60d * 200d,
            RefractionSlider.Minimum, RefractionSlider.Maximum);
        // Maps edge width 4–48 px onto 0–120, so 26 px gives (22/44)·120 = 60.
        DepthSlider.Value = Math.Clamp((p.EdgeWidthPx - 4d) / 44d * 120d,
            DepthSlider.Minimum, DepthSlider.Maximum);

        UpdateLabels();
        UpdateMaterialPreview();
    }

    private GlassParameters CurrentParameters()
    {
        // Reverses the mappings used in SyncFromSettings. Opacity is held to 0.05–0.95, so a
        // slider value of 100 gives 0.95. Refraction and Depth are derived from opacity, not taken
        // from the sliders. Dispersion, Shadow and tint are carried over unchanged from stored
        // settings.
        double opacity = Math.Clamp(OpacitySlider.Value / 100, 0.05, 0.95);
        double refraction = Math.Clamp(RefractionSlider.Value / 200d * 60d, 0, 60);
        double edgeWidth = Math.Clamp(4d + DepthSlider.Value / 120d * 44d, 4d, 48d);

        return new GlassParameters(
            Blur: BlurSlider.Value,
            Opacity: opacity,
            Refraction: GlassTuning.RefractionFor(opacity),
            Shine: ShineSlider.Value / 100d,
            Depth: GlassTuning.DepthFor(opacity),
            EdgeWidthPx: edgeWidth,
            RefractionPx: refraction,
            Dispersion: GlassParameters.Read(Settings).Dispersion,
            Shadow: GlassParameters.Read(Settings).Shadow,
            TintHex: Settings.GlassTintHex ?? "");
    }

    // ---------- Drag debounced preview ----------

    private void UpdateLabels()
    {
        // Uses the same formulas as CurrentParameters so the labels show pixels. For example, a
        // depth slider value of 60 shows as 26 px.
        double refraction = Math.Clamp(RefractionSlider.Value / 200d * 60d, 0, 60);
        double edgeWidth = Math.Clamp(4d + DepthSlider.Value / 120d * 44d, 4d, 48d);
        BlurVal.Text = $"{BlurSlider.Value:0} DIP";
        RefractionVal.Text = $"{refraction:0} px";
        OpacityVal.Text = $"{OpacitySlider.Value:0}%";
        ShineVal.Text = $"{ShineSlider.Value:0}%";
        DepthVal.Text = $"{edgeWidth:0} px";
    }

    private void QueuePreview()
    {
        if (_loading) return;
        UpdateLabels();
        if (!_preview.IsEnabled) _preview.Start();
    }

    private void ApplyPreview()
    {
        var p = CurrentParameters();
        // Applying a preview always turns glass on and passes the material style through the
        // policy before writing the parameters.
        Settings.LiquidGlassEnabled = true;
        Settings.GlassMaterialStyle = GlassMaterialPolicy.MaterialStyle(Settings.GlassMaterialStyle);
        p.Apply(Settings);

        // Also pushes blur and opacity into the live theme surface and the global opacity, so open
        // surfaces repaint with them.
        ThemeService.CurrentTheme.Surface.Blur = p.Blur;
        ThemeService.CurrentTheme.Surface.Opacity = p.Opacity;
        AppearanceService.SetGlobalOpacity(p.Opacity);
        ClearGlassService.RepaintAllImmediate();
        UpdateMaterialPreview();
    }

    // ---------- Material preview ----------

    private void UpdateMaterialPreview()
    {
        // Returns early before layout has given the element a size. The SizeChanged handler calls
        // this again once it has one.
        if (PreviewGlass.ActualWidth < 2 || PreviewGlass.ActualHeight < 2) return;
        var p = CurrentParameters();

        // In high contrast mode, plain system brushes replace the rendered glass.
        if (SystemParameters.HighContrast)
        {
            PreviewStage.Background = SystemColors.WindowBrush;
            PreviewGlass.Background = SystemColors.WindowBrush;
            return;
        }

        PreviewStage.Background = GlassPreviewSample.Get(0);
        var backdrop = GlassPreviewSample.GetBackdropObject("aurora");
        var spec = AtriumFullGlassSpec.FromParameters(
            p,
            new Size(PreviewGlass.ActualWidth, PreviewGlass.ActualHeight),
            ThemeService.IsDark,
            ThemeService.IsLensIce);
        // Renders over the "aurora" backdrop at the element's current size and top-left corner
        // radius. A null result leaves the previous background in place.
        var bitmap = AtriumGlassRenderer.RenderFullGlassPanel(
            backdrop,
            new Rect(0.10, 0.15, 0.80, 0.70),
            new Size(PreviewGlass.ActualWidth, PreviewGlass.ActualHeight),
            PreviewGlass.CornerRadius.TopLeft,
            spec,
            out _);
        if (bitmap is not null)
        {
            var brush = new ImageBrush(bitmap)
            {
                Stretch = Stretch.Fill
            };
            brush.Freeze();
            PreviewGlass.Background = brush;
        }
    }

    // ---------- Interactions ----------

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        // Presses that start on a Button are ignored so the button still receives its click.
        if (e.ChangedButton == MouseButton.Left && e.OriginalSource is not Button)
        {
            try { DragMove(); }
            catch (InvalidOperationException) { /* window detached */ }
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void OnBlurSliderChanged(object s, RoutedPropertyChangedEventArgs<double> e) => QueuePreview();
    private void OnRefractionSliderChanged(object s, RoutedPropertyChangedEventArgs<double> e) => QueuePreview();
    private void OnOpacitySliderChanged(object s, RoutedPropertyChangedEventArgs<double> e) => QueuePreview();
    private void OnShineSliderChanged(object s, RoutedPropertyChangedEventArgs<double> e) => QueuePreview();
    private void OnDepthSliderChanged(object s, RoutedPropertyChangedEventArgs<double> e) => QueuePreview();

    private void ApplyPreset(double blur, double opacity, double shine)
    {
        // Sets the three sliders without queuing a preview for each one. It then cancels any
        // pending tick and applies once, synchronously. The refraction and depth sliders are left
        // as they are.
        _loading = true;
        BlurSlider.Value = blur;
        OpacitySlider.Value = opacity;
        ShineSlider.Value = shine;
        _loading = false;

        _preview.Stop();
        UpdateLabels();
        ApplyPreview();
    }

    /// <summary>
    /// The arguments are blur in DIP, opacity percent and shine percent, so 90 becomes a Shine of
    /// 0.9.
    /// </summary>
    private void OnPresetIdealClick(object s, RoutedEventArgs e) => ApplyPreset(36, 18, 90);     // 柔光 luxury default
    private void OnPresetWaterClick(object s, RoutedEventArgs e) => ApplyPreset(10, 8, 140);    // 镜像 mirror-clear
    private void OnPresetCrystalClick(object s, RoutedEventArgs e) => ApplyPreset(24, 25, 170);
    private void OnPresetFrostClick(object s, RoutedEventArgs e) => ApplyPreset(70, 50, 35);

    private void OnResetClick(object s, RoutedEventArgs e)
    {
        // Same as Ideal
        OnPresetIdealClick(s, e);
    }

    private void OnSaveClick(object s, RoutedEventArgs e)
    {
        // Applies synchronously first so the persisted settings match the sliders, even if a
        // throttled tick was pending.
        _preview.Stop();
        ApplyPreview();
        AppearanceService.SyncToSettings();
        (Application.Current as App)?.SaveSettings();

        // The button text is not restored anywhere in this window.
        if (s is Button btn) btn.Content = "✓ 已保存";
    }
}
