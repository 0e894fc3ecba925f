/*
 * Holds four independent pieces: a sizing rule for a near-square icon grid, a window for tuning
 * Liquid Glass blur, opacity and shine, pure rules for when the launchpad panel hides after losing
 * activation, and swipe-paging arithmetic. In the window, slider changes recompute derived sliders
 * and labels, then start a 50 ms timer. When the timer fires, ApplyPreview writes the values into
 * settings and the running theme. Presets apply at once, and Save applies, syncs and persists. The
 * dismissal and paging classes keep no state; callers pass in every flag, tick and size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using SydaFen.Helpers;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Performance;
using SydaFen.Services.Win32;
using IoFile = System.IO.File;
using SearchOption = System.IO.SearchOption;

namespace SydaFen.Views;

internal readonly record struct FolderGridLayout(int Columns, int Rows, double CellSize, double IconSize)
{
    internal double Width => Columns * CellSize;

    /// <summary>
    /// Cells are at most 104 wide, and columns aim for the square root of count but never exceed
    /// what fits. For example, count 10 and width 300 give cell 104, maxColumns 2, ideal 4, columns
    /// 2, rows 5 and Width 208. A non-finite width falls back to one 104 cell per row. A count of 0
    /// still yields one column and one row.
    /// </summary>
    internal static FolderGridLayout Create(int count, double availableWidth)
    {
        double availableCellWidth = double.IsFinite(availableWidth)
            ? Math.Max(1, availableWidth)
            : 104;
        double cellSize = Math.Min(104, availableCellWidth);
        int maxColumns = Math.Max(1, (int)Math.Floor(availableCellWidth / cellSize));
        int idealColumns = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(Math.Max(0, count))));
        int columns = Math.Min(idealColumns, maxColumns);
        int rows = Math.Max(1, (int)Math.Ceiling(Math.Max(0, count) / (double)columns));
        // The icon leaves 40 of the cell as margin and is capped at 64, so a cell of 80 gives a 40
        // icon.
        return new FolderGridLayout(columns, rows, cellSize, Math.Max(1, Math.Min(64, cellSize - 40)));
    }
}

/// <summary>Liquid Glass 参数实验台 —— 与设置独立的画布，方便随意尝试、找到最佳效果后一次保存。</summary>
public partial class GlassStudioWindow : Window
{
    /// <summary>
    /// Outside App, edits land in a private AppSettings instance that OnSaveClick's SaveSettings
    /// call never reaches.
    /// </summary>
    private AppSettings Settings => (Application.Current as App)?.Settings ?? _fallbackSettings;

    /// <summary>
    /// Starts true so the ValueChanged events raised while Loaded assigns saved values don't queue
    /// previews; ApplyPreset also raises it briefly.
    /// </summary>
    private bool _loading = true;
    private readonly AppSettings _fallbackSettings = new();
    /// <summary>
    /// The timer is started but not restarted by changes, so a continuous drag applies the latest
    /// values at most once per 50 ms.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _preview =
        new() { Interval = TimeSpan.FromMilliseconds(50) };

    public GlassStudioWindow()
    {
        InitializeComponent();
        // A click outside closes the window, except while a snip is in progress.
        new OutsideClickScope(this, Close, () =>
            Application.Current is not App { Snip.IsSnipping: true });
        MaxHeight = Math.Max(320, SystemParameters.WorkArea.Height - 24);
        PreviewGlass.SizeChanged += (_, _) => UpdateMaterialPreview();
        ThemeService.ThemeChanged += UpdateMaterialPreview;
        _preview.Tick += (_, _) =>
        {
            _preview.Stop();
            ApplyPreview();
        };
        Loaded += (_, _) => { SyncFromSettings(); _loading = false; };
        // If a preview was still pending at close, it is flushed so the last slider move isn't
        // lost.
        Closed += (_, _) =>
        {
            ThemeService.ThemeChanged -= UpdateMaterialPreview;
            bool pending = _preview.IsEnabled;
            _preview.Stop();
            if (pending && !_loading)
                ApplyPreview();
        };
    }

    private void SyncFromSettings()
    {
        var snapshot = GlassParameters.Read(Settings);
        BlurSlider.Value = snapshot.Blur;
        OpacitySlider.Value = snapshot.Opacity * 100;
        ShineSlider.Value = snapshot.Shine * 100;
        SyncDerivedSliders();
        UpdateLabels();
        UpdateMaterialPreview();
    }

    /// <summary>
    /// Refraction and depth follow opacity alone, so their sliders only display values and their
    /// handlers only refresh labels. Depth is stored in tenths, which is why UpdateLabels divides
    /// by 10.
    /// </summary>
    private void SyncDerivedSliders()
    {
        double opacity = OpacitySlider.Value / 100.0;
        RefractionSlider.Value = GlassTuning.RefractionFor(opacity) * 100;
        DepthSlider.Value = GlassTuning.DepthFor(opacity) * 10;
    }

    private GlassParameters CurrentParameters()
    {
        double opacity = OpacitySlider.Value / 100.0;
        return new GlassParameters(
            BlurSlider.Value,
            opacity,
            GlassTuning.RefractionFor(opacity),
            ShineSlider.Value / 100.0,
            GlassTuning.DepthFor(opacity));
    }

    private void UpdateLabels()
    {
        BlurVal.Text = $"{BlurSlider.Value:0} DIP";
        RefractionVal.Text = $"{RefractionSlider.Value:0}%";
        OpacityVal.Text = $"{OpacitySlider.Value:0}%";
        ShineVal.Text = $"{ShineSlider.Value:0}%";
        DepthVal.Text = $"{DepthSlider.Value / 10:0.#} DIP";
    }

    private void QueuePreview()
    {
        // Skipping during loads and presets avoids a timer start for each programmatic slider
        // assignment.
        if (_loading) return;
        SyncDerivedSliders();
        UpdateLabels();
        if (!_preview.IsEnabled)
            _preview.Start();
    }

    /// <summary>
    /// Forces liquid mode on every apply, then also writes blur and opacity into the current
    /// theme's surface so open windows update without a theme switch.
    /// </summary>
    private void ApplyPreview()
    {
        var snapshot = CurrentParameters();
        Settings.LiquidGlassEnabled = true;
        Settings.GlassMaterialStyle = "liquid";
        snapshot.Apply(Settings);
        // 推到已经运行的 Light / Dark 主题，主窗口、Dock 立刻跟随
        // 不然要等到下一次切主题才会吃到参数
        var current = ThemeService.CurrentTheme;
        current.Surface.Blur = snapshot.Blur;
        current.Surface.Opacity = snapshot.Opacity;
        AppearanceService.SetGlobalOpacity(snapshot.Opacity);
        ClearGlassService.Refresh();
        UpdateMaterialPreview();
    }

    private void UpdateMaterialPreview()
    {
        // Skips before layout gives a size; the SizeChanged handler calls this again once it does.
        if (PreviewGlass.ActualWidth < 2 || PreviewGlass.ActualHeight < 2) return;
        var snapshot = CurrentParameters();
        // High contrast replaces the composed glass with the plain system window brush.
        if (SystemParameters.HighContrast)
        {
            PreviewGlass.Background = SystemColors.WindowBrush;
            return;
        }

        PreviewGlass.Background = ClearGlassService.ComposeTunedWallpaper(
            GlassPreviewSample.Get(snapshot.Blur),
            ClearGlassService.MaterialTint(ThemeService.IsDark, snapshot.Opacity),
            new Size(PreviewGlass.ActualWidth, PreviewGlass.ActualHeight),
            PreviewGlass.CornerRadius.TopLeft,
            snapshot);
    }

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        // Only left presses outside buttons drag. DragMove throws InvalidOperationException if the
        // button is already released, and that exception is swallowed.
        if (e.ChangedButton == MouseButton.Left && e.OriginalSource is not Button)
        {
            try { DragMove(); } catch (InvalidOperationException) { }
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void OnBlurSliderChanged(object s, RoutedPropertyChangedEventArgs<double> e) => QueuePreview();
    private void OnRefractionSliderChanged(object s, RoutedPropertyChangedEventArgs<double> e) => UpdateLabels();
    private void OnOpacitySliderChanged(object s, RoutedPropertyChangedEventArgs<double> e) => QueuePreview();
    private void OnShineSliderChanged(object s, RoutedPropertyChangedEventArgs<double> e) => QueuePreview();
    private void OnDepthSliderChanged(object s, RoutedPropertyChangedEventArgs<double> e) => UpdateLabels();

    // 四个预设：用滑块可达的数值表达「理想 / 水玻璃 / 高透琉璃 / 毛玻璃」的不同调性
    private void ApplyPreset(double blur, double opacity, double shine)
    {
        // Opacity and shine arrive in slider percent, so 18 becomes 0.18 opacity. The timer is
        // stopped and the preview applied directly so the preset takes effect immediately.
        _loading = true;
        BlurSlider.Value = blur;
        OpacitySlider.Value = opacity;
        ShineSlider.Value = shine;
        SyncDerivedSliders();
        _loading = false;
        _preview.Stop();
        UpdateLabels();
        ApplyPreview();
    }

    private void OnPresetIdealClick(object s, RoutedEventArgs e) => ApplyPreset(36, 18, 90);
    private void OnPresetWaterClick(object s, RoutedEventArgs e) => ApplyPreset(10, 8, 140);
    private void OnPresetCrystalClick(object s, RoutedEventArgs e) => ApplyPreset(24, 25, 170);
    private void OnPresetFrostClick(object s, RoutedEventArgs e) => ApplyPreset(70, 50, 35);

    /// <summary>
    /// Reset is the same as the ideal preset.
    /// </summary>
    private void OnResetClick(object s, RoutedEventArgs e) => OnPresetIdealClick(s, e);

    // 把参数写进设置并落盘,关窗也保留
    private void OnSaveClick(object s, RoutedEventArgs e)
    {
        // Flushes any pending preview first so the saved settings match the sliders rather than
        // the last 50 ms tick.
        _preview.Stop();
        ApplyPreview();
        AppearanceService.SyncToSettings();
        (Application.Current as App)?.SaveSettings();
        // The button text stays changed for the life of the window.
        if (s is Button b) b.Content = "✓ 已保存";
    }
}

/// <summary>Pure rules for when the launchpad panel dismisses itself after losing activation.</summary>
internal static class LaunchpadDismissalPolicy
{
    /// <summary>First-summon grace window (ms).</summary>
    internal const long StartupActivationGraceMs = 450;

    /// <summary>Last SetForegroundWindow grace window (ms).</summary>
    internal const long ForceActivateGraceMs = 250;

    /// <summary>Is the panel inside the first-show or last-foreground grace window?</summary>
    internal static bool IsWithinStartupGrace(
        long shownAtTickMs, long lastForceActivateTickMs, long nowTickMs)
    {
        // A zero tick means no mark was recorded, and a now earlier than a mark counts as outside.
        // With shown at 1000, now 1400 is inside (400 < 450) and now 1450 is not, unless a
        // force-activate at 1300 still covers it (150 < 250).
        if (shownAtTickMs > 0 && nowTickMs >= shownAtTickMs
            && nowTickMs - shownAtTickMs < StartupActivationGraceMs)
        {
            return true;
        }
        if (lastForceActivateTickMs > 0 && nowTickMs >= lastForceActivateTickMs
            && nowTickMs - lastForceActivateTickMs < ForceActivateGraceMs)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Dismiss only for the current show, while the panel is visible and inactive,
    /// with no hide, drag-drop, context menu or snip in progress, after it has been
    /// active at least once and outside the first-show (450 ms) and last foreground
    /// request (250 ms) grace windows.
    /// </summary>
    internal static bool ShouldDismissOnDeactivated(
        int capturedShowVersion,
        int currentShowVersion,
        bool isVisible,
        bool isActive,
        bool isHiding,
        bool dragDropActive,
        bool contextMenuOpen,
        bool snipSuppressed,
        bool everSettledActive,
        long shownAtTickMs,
        long lastForceActivateTickMs,
        long nowTickMs)
    {
        // A deactivation captured during an earlier show must not hide the current one.
        if (capturedShowVersion != currentShowVersion) return false;
        if (!isVisible || isActive || isHiding || dragDropActive || contextMenuOpen || snipSuppressed)
            return false;
        // Until the panel has been active once, losing activation never dismisses it.
        if (!everSettledActive) return false;
        if (IsWithinStartupGrace(shownAtTickMs, lastForceActivateTickMs, nowTickMs))
            return false;
        return true;
    }
}

public static class LaunchpadPagingMath
{
    public const double FlickVelocity = 350;
    public const double CommitRatio = 0.42;

    /// <summary>
    /// Drags past the first or last page get a rubber-band offset instead of the raw dx. On a
    /// middle page the raw dx is clamped to one width, so dx -900 at width 800 gives -800. With one
    /// page or no width, the result is 0.
    /// </summary>
    public static double DragOffset(double dx, int page, int pageCount, double width)
    {
        if (width <= 1 || pageCount <= 1)
            return 0;
        page = Math.Clamp(page, 0, pageCount - 1);
        if (dx > 0 && page == 0)
            return SpringMath.RubberBandOffset(dx, width, 0.55);
        if (dx < 0 && page >= pageCount - 1)
            return -SpringMath.RubberBandOffset(-dx, width, 0.55);
        return Math.Clamp(dx, -width, width);
    }

    public static int PageDelta(double offset, double velocity, int page, int pageCount, double width)
    {
        if (width <= 1 || pageCount <= 1)
            return 0;
        page = Math.Clamp(page, 0, pageCount - 1);
        int delta = 0;
        // A leftward drag or flick (negative) advances. At width 1000, offset -420 reaches the
        // 0.42 commit line and gives +1, as does velocity -350 at any offset.
        if (velocity <= -FlickVelocity || offset <= -width * CommitRatio)
            delta = 1;
        else if (velocity >= FlickVelocity || offset >= width * CommitRatio)
            delta = -1;
        // Returns the delta after clamping, so a +1 on the last page becomes 0.
        return Math.Clamp(page + delta, 0, pageCount - 1) - page;
    }

    /// <summary>
    /// Only the sign of delta counts, so delta 1 at width 800 targets -800 and delta -1 targets
    /// +800.
    /// </summary>
    public static double TargetOffset(int delta, double width)
        => delta == 0 ? 0 : -Math.Sign(delta) * Math.Max(0, width);
}
