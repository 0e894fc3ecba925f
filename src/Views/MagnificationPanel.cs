/*
 * Lays its children out in one bottom-aligned, horizontally centred row, then magnifies them on
 * hover with render transforms instead of re-arranging them. MeasureOverride records each child's
 * unscaled size. ArrangeOverride places children in those unscaled baseline slots and stores their
 * left edges. ApplyFrameTransforms then takes a per-child scale from the shared DockHoverWave,
 * rebuilds a centred row from the scaled widths, translates each container by its offset from the
 * baseline, and scales the container's first visual child. MouseX and MaxScale changes start a
 * CompositionTarget.Rendering loop that steps the wave each frame and stops once nothing needs
 * another frame.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SydaFen.Views;

/// <summary>
/// Single-pass macOS-style magnification row.
///
/// All scales and layout are computed together in one frame, so neighbor items
/// expand sideways as the cursor travels across the dock — the icons stay
/// centred as a group because the entire row's width is derived from the same
/// per-frame scale.
///
/// Wave/layout animation runs on WPF composition timing (<see cref="CompositionTarget.Rendering"/>),
/// not the UI DispatcherTimer. Mouse-X input is DependencyProperty-driven.
/// </summary>
public class MagnificationPanel : Panel
{
    /// <summary>
    /// NaN by default. Any finite value counts as a present pointer in OnRendering and
    /// IsInteractingOrAnimating. Every change goes through OnAnimationTargetChanged.
    /// </summary>
    public static readonly DependencyProperty MouseXProperty = DependencyProperty.Register(
        nameof(MouseX), typeof(double), typeof(MagnificationPanel),
        new FrameworkPropertyMetadata(double.NaN, OnAnimationTargetChanged));

    /// <summary>
    /// Default 1.8. Readers clamp it to [1, 3] and replace a non-finite value with 1.8 before
    /// passing it to the wave.
    /// </summary>
    public static readonly DependencyProperty MaxScaleProperty = DependencyProperty.Register(
        nameof(MaxScale), typeof(double), typeof(MagnificationPanel),
        new FrameworkPropertyMetadata(1.8, OnAnimationTargetChanged));

    /// <summary>
    /// Spacing between adjacent slots, used in both the baseline row and the magnified row, so n
    /// children add Gap * (n - 1) to a row's width.
    /// </summary>
    private const double Gap = 10;

    // State updated every frame
    private double[] _animScale = [];
    /// <summary>
    /// Unscaled desired sizes from the last measure. EnsureBaseSizes replaces zero or negative
    /// entries with the child's DesiredSize, or 44 when that is unusable.
    /// </summary>
    private double[] _baseWidths = [];
    private double[] _baseHeights = [];
    /// <summary>
    /// Left edge of each child's baseline slot from the last successful arrange. Translations are
    /// computed relative to these edges.
    /// </summary>
    private double[] _baseLefts = [];
    /// <summary>
    /// Scaled sizes for the current frame, computed in the first pass of ApplyFrameTransforms and
    /// read in the second.
    /// </summary>
    private double[] _frameWidths = [];
    private double[] _frameHeights = [];
    /// <summary>
    /// Width passed to the last successful arrange, used to centre the magnified row without
    /// another layout pass.
    /// </summary>
    private double _arrangedFinalWidth;
    private double _arrangedFinalHeight;
    /// <summary>
    /// True only after an arrange that placed children. Without it, transforms cannot be applied
    /// and an arrange is requested instead.
    /// </summary>
    private bool _hasArranged;

    /// <summary>
    /// True while OnRendering is subscribed to CompositionTarget.Rendering. This guards against
    /// subscribing twice.
    /// </summary>
    private bool _animating;
    /// <summary>
    /// Set by every MouseX or MaxScale change so the next frame applies transforms even when the
    /// wave reports no hover.
    /// </summary>
    private bool _pointerDirty;
    /// <summary>
    /// Environment.TickCount64 milliseconds at the last pointer change. It keeps the loop running
    /// for 120 ms afterwards.
    /// </summary>
    private long _lastPointerMoveTick;
    private readonly DockHoverWave _wave = new();
    /// <summary>
    /// RenderingTime of the last processed frame. TimeSpan.MinValue marks that no frame has been
    /// processed since the loop started.
    /// </summary>
    private TimeSpan _lastFrame;

    /// <summary>
    /// Animation-frame cache: parallel arrays of container, translate,
    /// content-presenter, and content-scale. Avoids LINQ + VisualTreeHelper
    /// walks per child per animation tick.
    /// </summary>
    private UIElement[] _cachedChildren = [];
    /// <summary>
    /// Each index belongs to one child slot. All three entries are cleared when a different
    /// container appears at that index.
    /// </summary>
    private TranslateTransform?[] _cachedTranslates = [];
    private FrameworkElement?[] _cachedInners = [];
    private ScaleTransform?[] _cachedScales = [];

    public double MouseX
    {
        get => (double)GetValue(MouseXProperty);
        set => SetValue(MouseXProperty, value);
    }

    public double MaxScale
    {
        get => (double)GetValue(MaxScaleProperty);
        set => SetValue(MaxScaleProperty, value);
    }

    /// <summary>
    /// Plain CLR property with no change callback, so a new value takes effect on the next pointer
    /// change or frame. Non-finite or non-positive values fall back to 130.
    /// </summary>
    public double Range { get; set; } = 130;

    /// <summary>
    /// Runs the loop only while the panel is loaded and visible. Unloading or hiding snaps the
    /// icons back to their baseline.
    /// </summary>
    public MagnificationPanel()
    {
        Loaded += (_, _) => EnsureAnimating();
        Unloaded += (_, _) => ResetAnimation();
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
                EnsureAnimating();
            else
                ResetAnimation();
        };
    }

    /// <summary>
    /// Stops the loop, resets the wave and sets every scale to 1. It then reapplies transforms from
    /// the reset wave when a baseline exists, or requests an arrange when none does.
    /// </summary>
    private void ResetAnimation()
    {
        StopAnimating();
        _wave.Reset();
        Array.Fill(_animScale, 1.0);
        if (_hasArranged)
            ApplyFrameTransforms();
        else
            InvalidateArrange();
    }

    /// <summary>
    /// The argument is never negative. For example, two 40-wide icons with Gap 10 give a 90-wide
    /// baseline; scales 1.5 and 1 give 60 + 40 + 10 = 110, which reports 20.
    /// </summary>
    public event Action<double>? WaveExpansionChanged;
    /// <summary>
    /// Raised from StopAnimating each time a running loop actually stops.
    /// </summary>
    public event Action? HoverSettled;

    /// <summary>
    /// The 0.002 threshold treats a nearly faded wave as finished.
    /// </summary>
    public bool IsInteractingOrAnimating =>
        _animating || _pointerDirty || double.IsFinite(MouseX) || _wave.Amount > 0.002;

    public bool IsActivelyAnimating => _animating;

    /// <summary>
    /// Validates Range and MaxScale the same way OnRendering does. It pushes the pointer into the
    /// wave at once, marks input as pending and starts the loop.
    /// </summary>
    private static void OnAnimationTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var p = (MagnificationPanel)d;
        var rng = double.IsFinite(p.Range) && p.Range > 0 ? p.Range : 130.0;
        var s = Math.Clamp(double.IsFinite(p.MaxScale) ? p.MaxScale : 1.8, 1.0, 3.0);
        p._wave.SetPointerImmediate(p.MouseX, s, rng);
        p._pointerDirty = true;
        p._lastPointerMoveTick = Environment.TickCount64;
        p.EnsureAnimating();
    }

    /// <summary>
    /// Resetting _lastFrame makes the first frame use the default 16 ms step instead of a gap since
    /// a previous run.
    /// </summary>
    private void EnsureAnimating()
    {
        if (_animating || !IsLoaded || !IsVisible)
            return;

        _animating = true;
        _lastFrame = TimeSpan.MinValue;
        CompositionTarget.Rendering += OnRendering;
        if (!_hasArranged)
            InvalidateArrange();
    }

    /// <summary>
    /// Clears pending input along with the subscription, so a restarted loop begins from a clean
    /// state.
    /// </summary>
    private void StopAnimating()
    {
        if (!_animating)
            return;

        _animating = false;
        _pointerDirty = false;
        CompositionTarget.Rendering -= OnRendering;
        HoverSettled?.Invoke();
    }

    /// <summary>
    /// Per-frame step that advances the wave by the elapsed time, applies transforms, and decides
    /// whether another frame is needed.
    /// </summary>
    private void OnRendering(object? sender, EventArgs e)
    {
        if (!IsLoaded || !IsVisible || InternalChildren.Count == 0)
        {
            StopAnimating();
            return;
        }

        var re = (RenderingEventArgs)e;
        // Skips frames whose RenderingTime has not advanced, because Rendering can fire more than
        // once for the same frame.
        if (_lastFrame != TimeSpan.MinValue && re.RenderingTime <= _lastFrame)
            return;

        // Assumes roughly one 60 Hz frame when no previous timestamp exists.
        var dt = 0.016;
        if (_lastFrame != TimeSpan.MinValue)
            dt = (re.RenderingTime - _lastFrame).TotalSeconds;

        _lastFrame = re.RenderingTime;
        // WPF gives us variable wall-clock timestamps. Keep the integrator stable
        // on slow frames without making the animation depend on the display rate.
        dt = Math.Clamp(dt, 0.002, 0.05);

        var n = InternalChildren.Count;
        // Resized here as well as in ArrangeOverride because frames can run after the child count
        // changes and before the next arrange.
        if (_animScale.Length != n)
            _animScale = Enumerable.Repeat(1.0, n).ToArray();

        var rng = double.IsFinite(Range) && Range > 0 ? Range : 130.0;
        var s = Math.Clamp(double.IsFinite(MaxScale) ? MaxScale : 1.8, 1.0, 3.0);
        // The first argument tells the wave whether a pointer is present. The return value says
        // whether hover is still in effect.
        var hovering = _wave.Update(double.IsFinite(MouseX), MouseX, s, rng, dt);

        // Transforms are applied directly only when the baseline arrays match the current child
        // count. Otherwise a fresh arrange rebuilds them.
        if (hovering || _pointerDirty || !_hasArranged)
        {
            _pointerDirty = false;
            if (_hasArranged && _baseLefts.Length == n)
                ApplyFrameTransforms();
            else
                InvalidateArrange();
        }

        // For example, with a finite MouseX last changed 50 ms ago, the loop keeps running even
        // when not hovering. At 120 ms or more it stops.
        var needsMore = hovering || _pointerDirty
            || (double.IsFinite(MouseX) && Environment.TickCount64 - _lastPointerMoveTick < 120);

        if (!needsMore)
            StopAnimating();
    }

    /// <summary>Cached base-center positions (zero-scale layout baseline).</summary>
    private double[] _baseCenters = [];
    /// <summary>
    /// Starts at -1 so the first call always builds the centers.
    /// </summary>
    private double _baseCentersChecksum = -1;

    /// <summary>
    /// Centers come from an unscaled row whose left edge is at 0, not from _baseLefts. For example,
    /// widths 40 and 60 give centers 20 and 40 + 10 + 30 = 80.
    /// </summary>
    private double[] ComputeBaseCenters(int n)
    {
        EnsureBaseSizes(n);

        // Cheap content-hash to detect width changes that invalidate the cache.
        double hash = n;
        for (var i = 0; i < n; i++)
            hash = hash * 31 + _baseWidths[i];

        // Reuses the cached centers when the count matches and the width hash differs by less than
        // 0.001.
        if (_baseCenters.Length == n && Math.Abs(_baseCentersChecksum - hash) < 0.001)
            return _baseCenters;

        var centers = new double[n];
        double cursor = 0;
        for (var i = 0; i < n; i++)
        {
            var w = _baseWidths[i];
            centers[i] = cursor + w / 2.0;
            cursor += w + Gap;
        }

        _baseCenters = centers;
        _baseCentersChecksum = hash;
        return centers;
    }

    /// <summary>
    /// Reallocates both arrays when the count changes. It only fills entries that are zero or
    /// negative, so sizes already recorded by a measure are kept.
    /// </summary>
    private void EnsureBaseSizes(int n)
    {
        if (_baseWidths.Length != n || _baseHeights.Length != n)
        {
            _baseWidths = new double[n];
            _baseHeights = new double[n];
        }

        for (var i = 0; i < n; i++)
        {
            if (_baseWidths[i] <= 0)
            {
                var w = InternalChildren[i].DesiredSize.Width;
                _baseWidths[i] = double.IsFinite(w) && w > 0 ? w : 44;
            }
            if (_baseHeights[i] <= 0)
            {
                var h = InternalChildren[i].DesiredSize.Height;
                _baseHeights[i] = double.IsFinite(h) && h > 0 ? h : 44;
            }
        }
    }

    /// <summary>
    /// Returns the unscaled row size, so the panel's own size never changes on hover. For example,
    /// three 44-wide children give 132 + 2 * 10 = 152 wide. It also starts the loop whenever the
    /// panel is loaded and visible.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        double width = 0;
        double height = 0;
        var n = InternalChildren.Count;
        if (_baseWidths.Length != n || _baseHeights.Length != n)
        {
            _baseWidths = new double[n];
            _baseHeights = new double[n];
        }

        for (var i = 0; i < n; i++)
        {
            var child = InternalChildren[i];
            // Infinite space lets each child report its natural size.
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var w = child.DesiredSize.Width;
            var h = child.DesiredSize.Height;
            _baseWidths[i] = w;
            _baseHeights[i] = h;
            width += w;
            if (h > height)
                height = h;
        }
        width += Gap * Math.Max(0, n - 1);

        EnsureAnimating();
        return new Size(width, height);
    }

    /// <summary>
    /// Places children in their unscaled baseline slots and then applies the current frame's
    /// transforms on top.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        var n = InternalChildren.Count;
        if (n == 0)
        {
            _hasArranged = false;
            return finalSize;
        }

        // Reset per-slot state in case children count changed.
        if (_animScale.Length != n)
            _animScale = Enumerable.Repeat(1.0, n).ToArray();

        EnsureBaseSizes(n);

        if (_baseLefts.Length != n)
            _baseLefts = new double[n];

        // Stash the container's initial-arrange geometry as the immutable
        // "zero-scale" layout baseline. ApplyFrameTransforms then uses these
        // values to compute FINAL positions for the current pointer state and
        // compute per-child deltas — so hover-driven resets don't pollute the
        // baseline.
        double baseRowWidth = 0;
        for (var i = 0; i < n; i++)
            baseRowWidth += _baseWidths[i];
        baseRowWidth += Gap * Math.Max(0, n - 1);

        // Centres the baseline row. For example, a 200-wide panel holding a 152-wide row starts at
        // 24.
        var baseCursor = (finalSize.Width - baseRowWidth) / 2.0;

        // Invalid sizes leave the children where they were and do not mark the panel as arranged.
        if (!double.IsFinite(baseCursor) ||
            !double.IsFinite(finalSize.Width) ||
            !double.IsFinite(finalSize.Height) ||
            finalSize.Width < 0 ||
            finalSize.Height < 0)
        {
            return finalSize;
        }

        for (var i = 0; i < n; i++)
        {
            var w = _baseWidths[i];
            var h = _baseHeights[i];
            // Each slot's top is finalSize.Height - h, so all children share the panel's bottom
            // edge.
            _baseLefts[i] = baseCursor;
            // Keep the slot size equal to the mouse-UP layout. Magnification is
            // animated with render transforms, so this panel never grows its own
            // measured width when hover state changes.
            InternalChildren[i].Arrange(new Rect(baseCursor, finalSize.Height - h, w, h));
            baseCursor += w + Gap;
        }

        _arrangedFinalWidth = finalSize.Width;
        _arrangedFinalHeight = finalSize.Height;
        _hasArranged = true;
        // Applying transforms right away keeps a fresh arrange from showing one frame without
        // magnification.
        ApplyFrameTransforms();
        return finalSize;
    }

    /// <summary>
    /// Use the original zero-scale arrange as the immutable layout baseline,
    /// then move and scale only the already-arranged icons for the current wave
    /// with render transforms, so the mouse-UP layout is restored on release.
    /// </summary>
    private void ApplyFrameTransforms()
    {
        // Guards ensure every parallel array matches the child count. If one does not, the frame
        // is skipped.
        var n = InternalChildren.Count;
        if (n == 0)
            return;
        if (!_hasArranged)
            return;
        if (_baseLefts.Length != n || _baseWidths.Length != n || _baseHeights.Length != n)
            return;
        if (_animScale.Length != n)
            return;

        if (_frameWidths.Length != n)
        {
            _frameWidths = new double[n];
            _frameHeights = new double[n];
        }

        double maxRowWidth = 0;
        double zeroRowWidth = 0;
        var centers = ComputeBaseCenters(n);
        for (var i = 0; i < n; i++)
        {
            var w0 = Math.Max(1.0, _baseWidths[i]);
            // Skips the wave's per-item scale entirely when its amount is negligible.
            var raw = _wave.Amount > 0.0001 ? _wave.Scale(centers[i], w0) : 1.0;
            var finiteValue = raw;
            if (!double.IsFinite(finiteValue))
                finiteValue = 1.0;

            var s = Math.Clamp(finiteValue, 0.05, 3.0);
            _animScale[i] = s;
            var frameW = Math.Max(0, _baseWidths[i] * s);
            var frameH = Math.Max(0, _baseHeights[i] * s);
            _frameWidths[i] = frameW;
            _frameHeights[i] = frameH;
            maxRowWidth += frameW;
            zeroRowWidth += _baseWidths[i];
        }
        maxRowWidth += Gap * Math.Max(0, n - 1);
        zeroRowWidth += Gap * Math.Max(0, n - 1);

        // Centres the magnified row in the last arranged width. A row wider than the panel gives a
        // negative cursor, which spreads evenly past both edges.
        var cursor = (_arrangedFinalWidth - maxRowWidth) / 2.0;
        if (!double.IsFinite(cursor))
            return;

        // Report the extra horizontal footprint of the current wave.
        WaveExpansionChanged?.Invoke(Math.Max(0, maxRowWidth - zeroRowWidth));

        // All four caches are rebuilt together whenever the child count changes.
        if (_cachedChildren.Length != n)
        {
            _cachedChildren = new UIElement[n];
            _cachedTranslates = new TranslateTransform?[n];
            _cachedInners = new FrameworkElement?[n];
            _cachedScales = new ScaleTransform?[n];
        }

        for (var i = 0; i < n; i++)
        {
            var child = InternalChildren[i];

            var scale = _animScale[i];
            if (!double.IsFinite(scale))
                scale = 1.0;

            scale = Math.Clamp(scale, 0.05, 3.0);

            var frameW = _frameWidths[i];
            var frameH = _frameHeights[i];

            // Difference between the magnified center and the baseline center. For example, with
            // width 200, two 40-wide icons and Gap 10, the baseline lefts are 55 and 105. Scales
            // 1.5 and 1 give a 110-wide row starting at 45, so the first icon gets dx = 45 + 30 -
            // 75 = 0 and the second gets dx = 115 + 20 - 125 = 10.
            var dx = cursor + (frameW / 2.0) - (_baseLefts[i] + (_baseWidths[i] / 2.0));
            // Moves the container up by half its height growth, for example (44 - 66) / 2 = -11.
            // Content scaled about its centre then keeps its bottom at the slot's bottom when it
            // fills the container.
            var dy = (_baseHeights[i] - frameH) / 2.0;

            SetContainerOffsetCached(i, child, dx, dy);
            ApplyScaleToContentCached(i, child, scale);

            // Advances by the scaled width so neighbours are pushed sideways.
            cursor += frameW + Gap;
        }
    }

    /// <summary>
    /// Reuses an unfrozen TranslateTransform already on the container, or installs a new one.
    /// Offsets within 0.05 snap an existing transform back to zero without creating one. Changes
    /// under 0.02 are skipped to avoid redundant property sets.
    /// </summary>
    private void SetContainerOffsetCached(int index, UIElement container, double dx, double dy)
    {
        // A different element at this index means the cached transforms belong to another
        // container.
        if (!ReferenceEquals(_cachedChildren[index], container))
        {
            _cachedChildren[index] = container;
            _cachedTranslates[index] = null;
            _cachedInners[index] = null;
            _cachedScales[index] = null;
        }

        var translate = _cachedTranslates[index];

        if (Math.Abs(dx) <= 0.05 && Math.Abs(dy) <= 0.05)
        {
            if (translate is null)
            {
                if (container.RenderTransform is TranslateTransform ctt && !ctt.IsFrozen)
                {
                    translate = ctt;
                    _cachedTranslates[index] = translate;
                }
            }

            if (translate is not null)
            {
                if (Math.Abs(translate.X) > 0.01 || Math.Abs(translate.Y) > 0.01)
                {
                    translate.X = 0;
                    translate.Y = 0;
                }
            }

            return;
        }

        if (translate is null)
        {
            if (container.RenderTransform is TranslateTransform existing && !existing.IsFrozen)
            {
                translate = existing;
            }
            else
            {
                translate = new TranslateTransform(dx, dy);
                container.RenderTransform = translate;
            }

            _cachedTranslates[index] = translate;
        }

        if (Math.Abs(translate.X - dx) > 0.02)
            translate.X = dx;
        if (Math.Abs(translate.Y - dy) > 0.02)
            translate.Y = dy;
    }

    /// <summary>
    /// Scales the first visual child of a ContentPresenter rather than the container. Any other
    /// container type gets no scale. When the presenter has no child yet, the lookup is retried on
    /// later frames.
    /// </summary>
    private void ApplyScaleToContentCached(int index, UIElement container, double scale)
    {
        var inner = _cachedInners[index];
        if (inner is null && container is ContentPresenter cp && VisualTreeHelper.GetChildrenCount(cp) > 0)
        {
            inner = VisualTreeHelper.GetChild(cp, 0) as FrameworkElement;
            _cachedInners[index] = inner;
        }

        if (inner is null) return;

        var scaleTransform = _cachedScales[index];

        // Scales within 0.001 of 1 only reset an existing transform and never create one.
        if (Math.Abs(scale - 1.0) <= 0.001)
        {
            if (scaleTransform is null)
            {
                if (inner.RenderTransform is ScaleTransform existing && !existing.IsFrozen)
                {
                    scaleTransform = existing;
                    _cachedScales[index] = scaleTransform;
                }
            }

            if (scaleTransform is not null)
            {
                if (Math.Abs(scaleTransform.ScaleX - 1.0) > 0.0001
                    || Math.Abs(scaleTransform.ScaleY - 1.0) > 0.0001)
                {
                    scaleTransform.ScaleX = 1.0;
                    scaleTransform.ScaleY = 1.0;
                }
            }

            return;
        }

        // A centred origin spreads growth evenly on all sides, which the container's dy
        // translation relies on.
        if (inner.RenderTransformOrigin.X != 0.5 || inner.RenderTransformOrigin.Y != 0.5)
            inner.RenderTransformOrigin = new Point(0.5, 0.5);

        if (scaleTransform is null)
        {
            if (inner.RenderTransform is ScaleTransform existing && !existing.IsFrozen)
            {
                scaleTransform = existing;
            }
            else
            {
                scaleTransform = new ScaleTransform(scale, scale);
                inner.RenderTransform = scaleTransform;
            }

            _cachedScales[index] = scaleTransform;
        }

        // Changes under 0.0005 are skipped to avoid redundant property sets.
        if (Math.Abs(scaleTransform.ScaleX - scale) > 0.0005
            || Math.Abs(scaleTransform.ScaleY - scale) > 0.0005)
        {
            scaleTransform.ScaleX = scale;
            scaleTransform.ScaleY = scale;
        }
    }
}
