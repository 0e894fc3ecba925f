/*
 * Provides the view models and ring gauge for a system-clean screen. SystemOpVm wraps one
 * SystemCleanOp and its SystemCleanEstimate, which can arrive after construction through
 * UpdateEstimate. CleanGroupVm holds CleanRowVm rows and keeps a three-state header check plus
 * size totals in step with them, while each row stores its selection on its CleanScanItem rather
 * than in itself. CleanGauge draws a 270° ring of used and reclaimable fractions and, while
 * Scanning is set, redraws on every rendering frame to spin an extra arc.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SydaFen.Services.Appearance;
using SydaFen.Services.Maintenance;
using SydaFen.Services.Maintenance.Clean;

namespace SydaFen.Views.Hub;

/// <summary>
/// Binding wrapper for one system clean operation; selection starts from the op's DefaultOn and the
/// estimate may be null until it is delivered.
/// </summary>
internal sealed class SystemOpVm : INotifyPropertyChanged
{
    /// <summary>
    /// Each background brush uses the same RGB as its foreground at alpha 0x33, about 20% opacity;
    /// all brushes are frozen so these statics can be shared by every instance.
    /// </summary>
    private static readonly Brush SafeBg = Freeze(Color.FromArgb(0x33, 0x34, 0xD3, 0x99));
    private static readonly Brush SafeFg = Freeze(Color.FromRgb(0x34, 0xD3, 0x99));
    private static readonly Brush SugBg  = Freeze(Color.FromArgb(0x33, 0xFB, 0xBF, 0x24));
    private static readonly Brush SugFg  = Freeze(Color.FromRgb(0xFB, 0xBF, 0x24));
    private static readonly Brush CauBg  = Freeze(Color.FromArgb(0x33, 0xF8, 0x71, 0x71));
    private static readonly Brush CauFg  = Freeze(Color.FromRgb(0xF8, 0x71, 0x71));

    public SystemCleanOp Op { get; }
    public SystemCleanEstimate? Estimate { get; private set; }

    /// <summary>
    /// These flags compare Op.Id against fixed ids so the view can pick a specialised layout for
    /// those two operations.
    /// </summary>
    public bool IsWinSxS     => Op.Id == "winsxs";
    public bool IsHibernation => Op.Id == "hibernation";

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
    }

    private bool _deepWinSxS;
    public bool DeepWinSxS
    {
        get => _deepWinSxS;
        set { if (_deepWinSxS != value) { _deepWinSxS = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// HibKeep starts true and the other two start false; nothing in these setters clears the other
    /// two flags when one is set.
    /// </summary>
    private bool _hibKeep = true;
    public bool HibKeep
    {
        get => _hibKeep;
        set { if (_hibKeep != value) { _hibKeep = value; OnPropertyChanged(); } }
    }

    private bool _hibReduced;
    public bool HibReduced
    {
        get => _hibReduced;
        set { if (_hibReduced != value) { _hibReduced = value; OnPropertyChanged(); } }
    }

    private bool _hibOff;
    public bool HibOff
    {
        get => _hibOff;
        set { if (_hibOff != value) { _hibOff = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Only the hibernation op hides its checkbox; every other op shows one.
    /// </summary>
    public bool ShowCheckBox => !IsHibernation;

    /// <summary>
    /// Only the "windows_old" op can be hidden, and only while its estimate is null or has Present
    /// false; every other op is always visible.
    /// </summary>
    public bool IsVisible
    {
        get => !(Op.Id == "windows_old" && !(Estimate?.Present ?? false));
    }

    public bool HibPresent => Estimate?.Present ?? false;

    public string EstimateText
    {
        get
        {
            // Cases are checked in order: no estimate gives a placeholder, an absent item with a
            // note shows the note, a byte count is formatted (with "≥ " when LowerBound is set),
            // and otherwise the note or a fallback label is shown.
            if (Estimate == null) return "正在评估…";
            if (!Estimate.Present && !string.IsNullOrEmpty(Estimate.Note)) return Estimate.Note;
            if (Estimate.Bytes is { } b)
            {
                string text = DiskAnalysisService.FormatBytes(b);
                return Estimate.LowerBound ? "≥ " + text : text;
            }
            return Estimate.Note ?? "执行时统计";
        }
    }

    public string SideEffectText => "⚠ " + Op.SideEffect;
    /// <summary>
    /// Only Caution ops get the red warning colour; Safe and Suggested ops both use the amber one.
    /// </summary>
    public Brush SideEffectBrush => Op.Safety == CleanSafety.Caution ? CauFg : SugFg;

    /// <summary>
    /// Any Safety value other than Safe or Suggested falls through to the caution label and brushes
    /// here and in the two brush properties below.
    /// </summary>
    public string SafetyText => Op.Safety switch
    {
        CleanSafety.Safe     => "安全",
        CleanSafety.Suggested => "建议",
        _                    => "谨慎",
    };

    public Brush SafetyBgBrush => Op.Safety switch
    {
        CleanSafety.Safe      => SafeBg,
        CleanSafety.Suggested => SugBg,
        _                     => CauBg,
    };
    public Brush SafetyFgBrush => Op.Safety switch
    {
        CleanSafety.Safe      => SafeFg,
        CleanSafety.Suggested => SugFg,
        _                     => CauFg,
    };

    public SystemOpVm(SystemCleanOp op, SystemCleanEstimate? estimate)
    {
        Op = op;
        // The field is set directly so construction raises no IsSelected change.
        _isSelected = op.DefaultOn;
        UpdateEstimate(estimate);
    }

    /// <summary>
    /// Every property computed from Estimate is notified here, since Estimate has no setter that
    /// raises them; a new estimate-based property needs its own notification added here.
    /// </summary>
    public void UpdateEstimate(SystemCleanEstimate? estimate)
    {
        Estimate = estimate;
        OnPropertyChanged(nameof(Estimate));
        OnPropertyChanged(nameof(EstimateText));
        OnPropertyChanged(nameof(IsVisible));
        OnPropertyChanged(nameof(HibPresent));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private static Brush Freeze(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
}

/// <summary>
/// Collapsible group of scan rows whose header check reflects its rows: true when all are selected,
/// false when none are, null when some are.
/// </summary>
internal sealed class CleanGroupVm : INotifyPropertyChanged
{
    /// <summary>
    /// Raised after the group has recomputed its own check state, whether the change came from a
    /// row or from the header.
    /// </summary>
    public event Action? SelectionChanged;

    public string Name  { get; }
    public string Glyph { get; }
    public System.Collections.ObjectModel.ObservableCollection<CleanRowVm> Rows { get; } = new();

    public CleanGroupVm(string name, string glyph, bool expanded = true)
    {
        Name = name;
        Glyph = glyph;
        _isExpanded = expanded;
    }

    /// <summary>
    /// Rows must be added through AddRow, because adding to Rows directly skips this subscription,
    /// so the header and totals would not follow that row. Adding a row does not itself recompute
    /// IsChecked.
    /// </summary>
    public void AddRow(CleanRowVm row)
    {
        row.SelectionChanged += () => { RecalculateChecked(); SelectionChanged?.Invoke(); };
        Rows.Add(row);
    }

    /// <summary>
    /// Sums every row's bytes, selected or not.
    /// </summary>
    public long Bytes => Rows.Sum(r => r.Item.Bytes);
    public string SizeText  => DiskAnalysisService.FormatBytes(Bytes);
    public string CountText => $"({Rows.Count} 项)";

    private bool _isExpanded;
    public bool IsExpanded
    {
        get => _isExpanded;
        set { if (_isExpanded != value) { _isExpanded = value; OnPropertyChanged(); } }
    }

    private bool? _isChecked;
    public bool? IsChecked
    {
        get => _isChecked;
        set
        {
            // A null value selects all rows. Rows are set silently so that, for example, checking
            // a header over five rows raises one SelectionChanged instead of five.
            bool target = value ?? true;
            foreach (var r in Rows) r.SetSelectedSilent(target);
            RecalculateChecked();
            SelectionChanged?.Invoke();
        }
    }

    public void RecalculateChecked()
    {
        // An empty group reports false rather than true.
        if (Rows.Count == 0)
        {
            _isChecked = false;
        }
        else
        {
            int n = Rows.Count(r => r.IsSelected);
            // For five rows: 0 selected gives false, 5 gives true, and 3 gives null.
            _isChecked = n switch { 0 => false, _ when n == Rows.Count => true, _ => null };
        }
        // IsChecked is raised manually because _isChecked was written directly; the size and count
        // texts are refreshed alongside it.
        OnPropertyChanged(nameof(IsChecked));
        OnPropertyChanged(nameof(Bytes));
        OnPropertyChanged(nameof(SizeText));
        OnPropertyChanged(nameof(CountText));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// Binding wrapper for one scan result; its selection lives on Item.IsSelected, so the item and
/// this row always agree.
/// </summary>
internal sealed class CleanRowVm : INotifyPropertyChanged
{
    private static readonly Brush SafeBg = Freeze(Color.FromArgb(0x33, 0x34, 0xD3, 0x99));
    private static readonly Brush SafeFg = Freeze(Color.FromRgb(0x34, 0xD3, 0x99));
    private static readonly Brush SugBg  = Freeze(Color.FromArgb(0x33, 0xFB, 0xBF, 0x24));
    private static readonly Brush SugFg  = Freeze(Color.FromRgb(0xFB, 0xBF, 0x24));
    private static readonly Brush CauBg  = Freeze(Color.FromArgb(0x33, 0xF8, 0x71, 0x71));
    private static readonly Brush CauFg  = Freeze(Color.FromRgb(0xF8, 0x71, 0x71));

    public CleanScanItem Item { get; }

    public event Action? SelectionChanged;

    /// <summary>
    /// The default of -1 hides the ratio bar; any value of 0 or more shows it.
    /// </summary>
    public CleanRowVm(CleanScanItem item, double ratioPercent = -1)
    {
        Item = item;
        RatioPercent = ratioPercent;
    }

    public double RatioPercent { get; }
    public bool ShowRatioBar => RatioPercent >= 0;

    public string Name        => Item.Rule.Name;
    public string Description => Item.Rule.Description;
    public string SizeText    => Item.SizeText;
    public bool ShowRunning   => Item.ProcessRunning;
    public string RunningText => "⚠ 程序运行中，部分文件将跳过";
    public string SafetyText  => Item.Rule.Safety switch
    {
        CleanSafety.Safe      => "安全",
        CleanSafety.Suggested => "建议",
        _                     => "谨慎",
    };
    public Brush SafetyBgBrush => Item.Rule.Safety switch
    {
        CleanSafety.Safe      => SafeBg,
        CleanSafety.Suggested => SugBg,
        _                     => CauBg,
    };
    public Brush SafetyFgBrush => Item.Rule.Safety switch
    {
        CleanSafety.Safe      => SafeFg,
        CleanSafety.Suggested => SugFg,
        _                     => CauFg,
    };

    /// <summary>
    /// The setter writes through to Item and raises SelectionChanged only on a real change;
    /// CleanGroupVm relies on that event to update its header and totals.
    /// </summary>
    public bool IsSelected
    {
        get => Item.IsSelected;
        set
        {
            if (Item.IsSelected == value) return;
            Item.IsSelected = value;
            OnPropertyChanged();
            SelectionChanged?.Invoke();
        }
    }

    /// <summary>更新选中状态但不触发 SelectionChanged。</summary>
    internal void SetSelectedSilent(bool selected)
    {
        // The group header uses this so it can change many rows and raise a single event itself
        // afterwards.
        if (Item.IsSelected == selected) return;
        Item.IsSelected = selected;
        OnPropertyChanged(nameof(IsSelected));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private static Brush Freeze(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
}

/// <summary>
/// 环形仪表：底环、已用弧、绿色可回收弧，扫描时显示旋转弧，中心显示文字与说明。
/// </summary>
public sealed class CleanGauge : FrameworkElement
{
    /// <summary>
    /// Fractions are expected in 0..1 but are clamped in OnRender; AffectsRender makes any change
    /// redraw the gauge.
    /// </summary>
    public static readonly DependencyProperty UsedFractionProperty =
        DependencyProperty.Register(nameof(UsedFraction), typeof(double), typeof(CleanGauge),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty ReclaimFractionProperty =
        DependencyProperty.Register(nameof(ReclaimFraction), typeof(double), typeof(CleanGauge),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Scanning uses a change callback instead of AffectsRender because it must also start or stop
    /// the per-frame animation.
    /// </summary>
    public static readonly DependencyProperty ScanningProperty =
        DependencyProperty.Register(nameof(Scanning), typeof(bool), typeof(CleanGauge),
            new FrameworkPropertyMetadata(false, OnScanningChanged));
    public static readonly DependencyProperty CenterTextProperty =
        DependencyProperty.Register(nameof(CenterText), typeof(string), typeof(CleanGauge),
            new FrameworkPropertyMetadata("—", FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty CenterCaptionProperty =
        DependencyProperty.Register(nameof(CenterCaption), typeof(string), typeof(CleanGauge),
            new FrameworkPropertyMetadata("等待扫描", FrameworkPropertyMetadataOptions.AffectsRender));

    public double UsedFraction   { get => (double)GetValue(UsedFractionProperty);   set => SetValue(UsedFractionProperty, value); }
    public double ReclaimFraction { get => (double)GetValue(ReclaimFractionProperty); set => SetValue(ReclaimFractionProperty, value); }
    public bool   Scanning       { get => (bool)GetValue(ScanningProperty);         set => SetValue(ScanningProperty, value); }
    public string CenterText     { get => (string)GetValue(CenterTextProperty);     set => SetValue(CenterTextProperty, value); }
    public string CenterCaption { get => (string)GetValue(CenterCaptionProperty); set => SetValue(CenterCaptionProperty, value); }

    /// <summary>
    /// The animation subscription is re-evaluated when the control loads or changes visibility;
    /// unloading detaches from the static CompositionTarget.Rendering event, which would otherwise
    /// keep calling this control.
    /// </summary>
    public CleanGauge()
    {
        Loaded += (_, _) => UpdateAnimation();
        Unloaded += (_, _) => Detach();
        IsVisibleChanged += (_, _) => UpdateAnimation();
    }

    private static void OnScanningChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CleanGauge g) { g.UpdateAnimation(); g.InvalidateVisual(); }
    }

    private readonly Stopwatch _spinClock = new();
    private bool _attached;

    /// <summary>
    /// Per-frame redraws run only while the control is loaded, visible and scanning, and reduced
    /// motion is off; _attached prevents a second subscription to the same event.
    /// </summary>
    private void UpdateAnimation()
    {
        if (!IsLoaded || !IsVisible || !Scanning || ClearGlassService.ReducedMotion)
        {
            Detach();
            return;
        }
        if (_attached) return;
        // Restarting the clock makes the spinning arc start from angle 0 each time the animation
        // attaches.
        _spinClock.Restart();
        CompositionTarget.Rendering += OnRenderTick;
        _attached = true;
    }

    private void Detach()
    {
        if (!_attached) return;
        CompositionTarget.Rendering -= OnRenderTick;
        _attached = false;
    }

    private void OnRenderTick(object? sender, EventArgs e) => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        double w = ActualWidth, h = ActualHeight;
        // At 20 px or less in either dimension nothing is drawn.
        if (w <= 20 || h <= 20) return;

        double diameter = Math.Min(w, h);
        double stroke = 16d;
        // The radius leaves the stroke plus a 4 px margin inside half the smaller side, with a
        // minimum of 10; for 200×160, radius = 80 − 16 − 4 = 60.
        double radius = Math.Max(10, diameter / 2d - stroke - 4);
        Point center = new(w / 2d, h / 2d);

        Brush trackBrush = (TryFindResource("Desktop.Border") as Brush)
                           ?? new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
        Pen trackPen = new(trackBrush, stroke) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // WPF angles run clockwise from the +X axis because Y points down, so starting at 135° and
        // sweeping 270° runs from lower-left over the top to lower-right, leaving a gap at the
        // bottom.
        DrawArc(dc, center, radius, 135, 270, trackPen);

        // NaN or infinite fractions draw as 0.
        double used  = double.IsFinite(UsedFraction) ? Math.Clamp(UsedFraction, 0, 1) : 0;
        double reclaim = double.IsFinite(ReclaimFraction) ? Math.Clamp(ReclaimFraction, 0, 1) : 0;

        Color accent = (TryFindResource("Desktop.Accent") as SolidColorBrush)?.Color
                       ?? Color.FromRgb(0x38, 0xBD, 0xF8);
        LinearGradientBrush accentBrush = new(
            accent,
            Color.FromArgb(0x99, accent.R, accent.G, accent.B),
            new Point(0, 0), new Point(1, 1));
        accentBrush.Freeze();

        // Fractions of 0.002 or less are skipped so a round-capped pen does not leave a stray dot.
        if (used > 0.002)
        {
            Pen valuePen = new(accentBrush, stroke) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            DrawArc(dc, center, radius, 135, 270 * used, valuePen);
        }

        if (reclaim > 0.002)
        {
            // The green arc marks the tail of the used arc, from used − reclaim up to used; with
            // used 0.6 and reclaim 0.15 it starts at 135 + 270 × 0.45 = 256.5° and sweeps 40.5°.
            // With no used arc it runs from 0 to reclaim, and a reclaim above used is clipped at
            // the track start.
            double reclaimTop = used > 0.002 ? used : reclaim;
            double reclaimStart = Math.Max(0, reclaimTop - reclaim);
            double reclaimAngle = 135 + 270 * reclaimStart;
            double reclaimSweep = 270 * (reclaimTop - reclaimStart);
            if (reclaimSweep > 0.2)
            {
                SolidColorBrush halo = new(Color.FromArgb(0x32, 0x34, 0xD3, 0x99));
                halo.Freeze();
                // A wider 24 px translucent pen is drawn first so the green arc has a halo behind
                // it.
                Pen haloPen = new(halo, 24) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                DrawArc(dc, center, radius, reclaimAngle, reclaimSweep, haloPen);

                SolidColorBrush brush = new(Color.FromRgb(0x34, 0xD3, 0x99));
                brush.Freeze();
                Pen reclaimPen = new(brush, stroke) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                DrawArc(dc, center, radius, reclaimAngle, reclaimSweep, reclaimPen);
            }
        }

        if (Scanning && !ClearGlassService.ReducedMotion)
        {
            // The arc head turns 210° per second and wraps at 360; the 40° arc is placed on the
            // full circle, so it also crosses the gap below the track.
            double head = (_spinClock.Elapsed.TotalSeconds * 210) % 360;
            LinearGradientBrush orbitBrush = new(
                Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF),
                Color.FromArgb(0xDC, 0xFF, 0xFF, 0xFF),
                new Point(0, 0), new Point(1, 1));
            orbitBrush.Freeze();
            Pen orbitPen = new(orbitBrush, stroke * 0.6)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            DrawArc(dc, center, radius, head, 40, orbitPen);
        }

        // FormattedText needs PixelsPerDip to render text crisply on the current monitor scale.
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        Brush textBrush = (TryFindResource("Desktop.Text") as Brush) ?? Brushes.White;
        Brush muteBrush = (TryFindResource("Desktop.Muted") as Brush) ?? Brushes.LightGray;
        Typeface value = new(
            new FontFamily("Segoe UI Variable Text, Segoe UI, Microsoft YaHei UI"),
            FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        Typeface cap = new(
            new FontFamily("Segoe UI Variable Text, Segoe UI, Microsoft YaHei UI"),
            FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

        // Both texts wrap to 1.6 × radius and are centred within that width, so drawing them from
        // center.X − 0.8 × radius centres them horizontally.
        FormattedText main = new(
            string.IsNullOrEmpty(CenterText) ? "—" : CenterText,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, value, 34, textBrush, dpi)
        { MaxTextWidth = radius * 1.6, TextAlignment = TextAlignment.Center };

        FormattedText sub = new(
            CenterCaption ?? string.Empty,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, cap, 12, muteBrush, dpi)
        { MaxTextWidth = radius * 1.6, TextAlignment = TextAlignment.Center };

        // The value, a 4 px gap and the caption are stacked and centred as one block on the ring's
        // centre.
        double totalHeight = main.Height + 4 + sub.Height;
        double top = center.Y - totalHeight / 2;
        dc.DrawText(main, new Point(center.X - radius * 0.8, top));
        dc.DrawText(sub, new Point(center.X - radius * 0.8, top + main.Height + 4));
    }

    private static void DrawArc(DrawingContext dc, Point center, double radius,
        double startDeg, double sweepDeg, Pen pen)
    {
        // Sweeps of 0.1° or less are skipped; capping at 359.9° is needed because ArcTo draws
        // nothing when the end point equals the start.
        if (sweepDeg <= 0.1 || radius <= 0) return;
        double sweep = Math.Min(sweepDeg, 359.9);

        double sr = startDeg * Math.PI / 180;
        double er = (startDeg + sweep) * Math.PI / 180;
        Point ps = new(center.X + radius * Math.Cos(sr), center.Y + radius * Math.Sin(sr));
        Point pe = new(center.X + radius * Math.Cos(er), center.Y + radius * Math.Sin(er));
        // The large-arc flag picks the longer of the two arcs joining the points, which is needed
        // for any sweep over 180°.
        bool large = sweep > 180;

        StreamGeometry geo = new();
        using (var ctx = geo.Open())
        {
            // The figure is neither filled nor closed, so only the pen stroke of the arc is drawn.
            ctx.BeginFigure(ps, false, false);
            ctx.ArcTo(pe, new Size(radius, radius), 0, large,
                SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        }
        geo.Freeze();
        dc.DrawGeometry(null, pen, geo);
    }
}
