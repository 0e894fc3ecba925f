/*
 * Lays children out in one horizontal row, aligned to the bottom, and animates a scale for each
 * child that peaks near MouseX. Changes to MouseX or MaxScale, Loaded, becoming visible and every
 * measure pass call EnsureAnimating, which hooks CompositionTarget.Rendering. Each frame,
 * OnRendering smooths the cursor with MagnificationPhysics.StepMouse, computes each child's target
 * scale from its distance to the child's unscaled centre, springs toward it with StepScale and
 * invalidates arrange. Once everything settles, it snaps to the targets and unhooks.
 * ArrangeOverride passes the animated scales to ComputeRowLayout and places the children left to
 * right.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SydaFen.Services.Appearance;

namespace SydaFen.Views;

/// <summary>
/// Single-row panel that magnifies each child based on its distance from
/// MouseX. Vertical alignment is bottom so icons grow upward toward the
/// cursor (dock-style). Item sizes from each child's DesiredSize are kept;
/// only position and scale change.
/// </summary>
public class MagnificationPanel : Panel
{
    /// <summary>
    /// Horizontal spacing in pixels, used identically in measure, base-centre calculation and
    /// arrange, so all three agree.
    /// </summary>
    private const double Gap = 10;
    /// <summary>
    /// Settle thresholds: a child counts as at rest when it is within 0.002 of its target scale and
    /// its velocity magnitude is below 0.02.
    /// </summary>
    private const double EpsilonX = 0.002;
    private const double EpsilonV = 0.02;

    /// <summary>
    /// The NaN default means no cursor, which makes every target scale 1.0. Any change restarts the
    /// animation loop.
    /// </summary>
    public static readonly DependencyProperty MouseXProperty =
        DependencyProperty.Register(
            nameof(MouseX),
            typeof(double),
            typeof(MagnificationPanel),
            new FrameworkPropertyMetadata(double.NaN,
                    new PropertyChangedCallback(OnAnimationTargetChanged)));

    /// <summary>
    /// Largest scale at the cursor; 1.0 means no magnification.
    /// </summary>
    public static readonly DependencyProperty MaxScaleProperty =
        DependencyProperty.Register(
            nameof(MaxScale),
            typeof(double),
            typeof(MagnificationPanel),
            new FrameworkPropertyMetadata(1.8,
                    new PropertyChangedCallback(OnAnimationTargetChanged)));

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
    /// Half-width of the influence envelope, in unscaled pixels. Beyond this
    /// distance the scale falls back to 1.0. NOT an output-rect clip: the
    /// cosine in <see cref="OnRendering"/> is fully clamped to 0 at
    /// |dist| &gt;= Range, but any cursor within Range lifts every child
    /// whose base centre sits within Range of the cursor (not only the one
    /// nearest), because the envelope is purely distance-based.
    /// </summary>
    public double Range { get; set; } = 130;

    /// <summary>
    /// Parallel arrays indexed by child position. OnRendering resizes them and keeps existing
    /// entries; ArrangeOverride resets them to 1.0 and 0 when their length differs from the child
    /// count.
    /// </summary>
    private double[] _animScale = Array.Empty<double>();
    private double[] _animVel = Array.Empty<double>();
    /// <summary>
    /// Smoothed cursor that trails MouseX; NaN means there is no smoothed position yet.
    /// </summary>
    private double _animMouseX = double.NaN;
    private double _mouseVel;
    private bool _animating;
    /// <summary>
    /// TimeSpan.MinValue marks "no previous frame", which makes the next frame use the default
    /// step.
    /// </summary>
    private TimeSpan _lastFrame;
    private double[] _baseCenters = Array.Empty<double>();
    /// <summary>
    /// Checksum of the widths the cached centres were built from; -1 never matches a real checksum
    /// for the first computation.
    /// </summary>
    private double _baseCentersChecksum = -1;

    public MagnificationPanel()
    {
        Loaded += (_, _) => EnsureAnimating();
        Unloaded += (_, _) => ResetAnimation();
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) EnsureAnimating();
            else ResetAnimation();
        };
    }

    /// <summary>
    /// Snaps instantly back to rest instead of animating: all scales go to 1.0, velocities to 0 and
    /// the cursor is forgotten, then arrange shows the unscaled row.
    /// </summary>
    private void ResetAnimation()
    {
        StopAnimating();
        _animMouseX = double.NaN;
        _mouseVel = 0;
        Array.Fill(_animScale, 1.0);
        Array.Clear(_animVel, 0, _animVel.Length);
        InvalidateArrange();
    }

    private static void OnAnimationTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((MagnificationPanel)d).EnsureAnimating();
    }

    private void EnsureAnimating()
    {
        // The guard prevents a second Rendering subscription, which would step the physics twice
        // per frame.
        if (_animating || !IsLoaded || !IsVisible) return;
        _animating = true;
        _lastFrame = TimeSpan.MinValue;
        CompositionTarget.Rendering += OnRendering;
        InvalidateArrange();
    }

    private void StopAnimating()
    {
        if (!_animating) return;
        _animating = false;
        CompositionTarget.Rendering -= OnRendering;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        // With no children there is nothing to animate; a later measure pass calls EnsureAnimating
        // again.
        if (!IsLoaded || !IsVisible || InternalChildren.Count == 0)
        {
            StopAnimating();
            return;
        }

        var args = (System.Windows.Media.RenderingEventArgs)e;
        // The first frame, or a Rendering call whose time has not advanced, uses 16ms. Clamping to
        // 2..100ms means a 0.5s stall is integrated as a single 0.1s step.
        double dt = 0.016;
        if (_lastFrame != TimeSpan.MinValue && args.RenderingTime > _lastFrame)
        {
            dt = (args.RenderingTime - _lastFrame).TotalSeconds;
        }
        _lastFrame = args.RenderingTime;
        dt = Math.Clamp(dt, 0.002, 0.1);

        int n = InternalChildren.Count;
        // When the child count changes, existing scales and velocities carry over by index and new
        // slots start at 1.0 and 0.
        if (_animScale.Length != n)
        {
            var newScale = new double[n];
            var newVel = new double[n];
            for (int i = 0; i < n; i++)
            {
                newScale[i] = i < _animScale.Length ? _animScale[i] : 1.0;
                newVel[i] = i < _animVel.Length ? _animVel[i] : 0;
            }
            _animScale = newScale;
            _animVel = newVel;
        }

        // Snap mouse when targets change discontinuously (lost mouse on dock resize vs restore).
        if (!double.IsFinite(_animMouseX) || !double.IsFinite(MouseX))
        {
            // If either the smoothed or the target cursor is not finite, the smoothed value jumps
            // straight to MouseX with zero velocity instead of springing from a stale point.
            _animMouseX = MouseX;
            _mouseVel = 0;
        }
        else
        {
            var mouseStep = MagnificationPhysics.StepMouse(_animMouseX, _mouseVel, MouseX, dt);
            _animMouseX = mouseStep.Position;
            _mouseVel = mouseStep.Velocity;
        }

        // Distances are measured to unscaled centres, so growing neighbours do not move the points
        // the cursor is compared against.
        var baseCentersArr = ComputeBaseCenters(n);
        bool anyChanged = false;
        for (int i = 0; i < n; i++)
        {
            double target = 1.0;
            if (double.IsFinite(_animMouseX))
            {
                double dist = Math.Abs(_animMouseX - baseCentersArr[i]);
                double distNorm = Math.Min(dist / (double.IsFinite(Range) && Range > 0 ? Range : 130), 1.0);
                double scaleMax = Math.Clamp(double.IsFinite(MaxScale) ? MaxScale : 1.8, 1.0, 3.0);
                // Cosine falloff from the cursor. With Range 130, MaxScale 1.8 and dist 65:
                // distNorm is 0.5, cos(pi/4) is about 0.707, so the target is about 1 + 0.8 ×
                // 0.707 = 1.566. At dist 130 or more it is 1.0. An invalid Range falls back to
                // 130, and MaxScale is clamped to 1..3.
                target = 1.0 + (scaleMax - 1.0) * Math.Cos(distNorm * Math.PI / 2.0);
            }

            var scaleStep = MagnificationPhysics.StepScale(
                _animScale[i], _animVel[i], target, dt,
                300,
                16.5);
            _animScale[i] = scaleStep.Position;
            _animVel[i] = scaleStep.Velocity;

            // Any child still away from its target or still moving keeps the loop running.
            if (Math.Abs(target - _animScale[i]) > EpsilonX ||
                Math.Abs(_animVel[i]) > EpsilonV)
            {
                anyChanged = true;
            }
        }

        // The loop also keeps running while the smoothed cursor is more than half a pixel behind
        // MouseX.
        if (double.IsFinite(_animMouseX) && double.IsFinite(MouseX)
            && Math.Abs(MouseX - _animMouseX) > 0.5)
        {
            anyChanged = true;
        }

        InvalidateArrange();

        if (!anyChanged)
        {
            // Once settled, the targets are recomputed with the same formula and assigned exactly
            // with zero velocity, so no tiny residual offset remains after the loop stops.
            for (int i = 0; i < n; i++)
            {
                double target = 1.0;
                if (double.IsFinite(_animMouseX))
                {
                    double dist = Math.Abs(_animMouseX - baseCentersArr[i]);
                    double distNorm = Math.Min(dist / (double.IsFinite(Range) && Range > 0 ? Range : 130), 1.0);
                    double scaleMax = Math.Clamp(double.IsFinite(MaxScale) ? MaxScale : 1.8, 1.0, 3.0);
                    target = 1.0 + (scaleMax - 1.0) * Math.Cos(distNorm * Math.PI / 2.0);
                }
                _animScale[i] = target;
                _animVel[i] = 0;
            }
            InvalidateArrange();
            StopAnimating();
        }
    }

    /// <summary>
    /// Each centre is the sum of the preceding widths plus gaps, plus half its own width. Widths 40
    /// and 40 give centres 20 and 70 (40 + 10 + 20). The cache is reused when the count matches and
    /// the checksum is within 0.001.
    /// </summary>
    private double[] ComputeBaseCenters(int n)
    {
        // Invalidate the cache whenever DesiredSize changes (Measure)
        // so we don't have to explicitly clear it then. Use a rolling hash of widths as checksum.
        double checksum = n;
        for (int i = 0; i < n; i++) checksum = checksum * 31 + InternalChildren[i].DesiredSize.Width;

        if (_baseCenters.Length == n && Math.Abs(_baseCentersChecksum - checksum) < 0.001)
            return _baseCenters;

        var centers = new double[n];
        double cum = 0;
        for (int i = 0; i < n; i++)
        {
            // DesiredSize was set during Measure.
            double w = InternalChildren[i].DesiredSize.Width;
            centers[i] = cum + w / 2;
            cum += w + Gap;
        }
        _baseCenters = centers;
        _baseCentersChecksum = checksum;
        return centers;
    }

    /// <summary>
    /// Measures each child with unlimited space to get its natural size. The width is the sum of
    /// the children's widths plus Gap × (n − 1), so three 40px children give 140, and no children
    /// give 0. The height is the tallest child.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        double totalWidth = 0;
        double maxH = 0;
        int childCount = InternalChildren.Count;
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            totalWidth += child.DesiredSize.Width;
            if (child.DesiredSize.Height > maxH) maxH = child.DesiredSize.Height;
        }
        totalWidth += Gap * Math.Max(0, childCount - 1);
        // Starting the animation from measure means newly added or resized children get their
        // scales updated.
        EnsureAnimating();
        return new Size(totalWidth, maxH);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        int n = InternalChildren.Count;
        if (n == 0) return finalSize;

        // Arrange can run before the next frame has resized the arrays; every scale then restarts
        // at 1.0.
        if (_animScale.Length != n)
        {
            _animScale = Enumerable.Repeat(1.0, n).ToArray();
            _animVel = new double[n];
        }

        // Base widths and heights can be shared with the pure layout contract.
        var baseWidths = new double[n];
        var baseHeights = new double[n];
        for (int i = 0; i < n; i++)
        {
            baseWidths[i] = InternalChildren[i].DesiredSize.Width;
            baseHeights[i] = InternalChildren[i].DesiredSize.Height;
        }

        var layout = MagnificationPhysics.ComputeRowLayout(
            baseWidths,
            baseHeights,
            _animScale,
            Gap,
            finalSize.Width,
            finalSize.Height);
        // When the layout is not valid, the method returns without arranging any child.
        if (!layout.Valid)
            return finalSize;

        double cursor = layout.Cursor;

        for (int i = 0; i < n; i++)
        {
            double newW = layout.Widths[i];
            double newH = layout.Heights[i];
            // The top is finalSize.Height minus the scaled height, so bottoms line up and grown
            // children extend upward. The x position advances by the scaled width plus Gap, so
            // neighbours move aside.
            InternalChildren[i].Arrange(new Rect(cursor, finalSize.Height - newH, newW, newH));
            cursor += newW + Gap;
        }

        return finalSize;
    }
}
