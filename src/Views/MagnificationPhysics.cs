/*
 * Static spring-damper integrators for a scale value and a pointer X, plus a centred row-layout
 * calculation, with no UI dependencies. Both integrators replace non-finite inputs with defaults,
 * clamp them, cap dt at 0.1 s, and split it into equal sub-steps of at most 1/120 s. Each sub-step
 * updates velocity first and then moves the position with the new velocity. ComputeRowLayout
 * reports bad input through a Valid flag instead of throwing.
 */
using System;
using System.Linq;

namespace SydaFen.Views;

/// <summary>
/// Pure, UI-free physics and layout helpers for the dock wave animation.
/// </summary>
internal static class MagnificationPhysics
{
    /// <summary>
    /// Bounds for every scale these helpers return, and speed caps for both integrators.
    /// </summary>
    public const double MinScale = 0.05;
    public const double MaxScale = 3.0;
    public const double MaxScaleVelocity = 35.0;
    public const double MaxMouseSpeed = 12_000.0;

    /// <summary>
    /// Advance a spring-damper scale value by <paramref name="dt"/> seconds
    /// using fixed sub-steps. Returns (newScale, newVelocity).
    /// </summary>
    public static (double scale, double velocity) StepScale(
        double scale, double velocity, double target, double dt,
        double stiffness = 300, double damping = 16.5)
    {
        // A non-finite target falls back to 1. A non-finite current scale snaps straight to the
        // target.
        target = double.IsFinite(target)
            ? Math.Clamp(target, MinScale, MaxScale) : 1.0;
        scale = double.IsFinite(scale)
            ? Math.Clamp(scale, MinScale, MaxScale) : target;
        velocity = double.IsFinite(velocity)
            ? Math.Clamp(velocity, -MaxScaleVelocity, MaxScaleVelocity) : 0.0;
        stiffness = double.IsFinite(stiffness)
            ? Math.Clamp(stiffness, 0.0, 1000.0) : 300.0;
        damping = double.IsFinite(damping)
            ? Math.Clamp(damping, 0.0, 100.0) : 16.5;

        var safeDt = double.IsFinite(dt) ? Math.Clamp(dt, 0.0, 0.1) : 0.0;

        const double physicsHz = 120.0;
        // For example, dt 0.05 gives ceil(6) = 6 steps of 1/120 s. dt 0 gives one step of length
        // 0, which leaves the state unchanged.
        var steps = Math.Max(1, (int)Math.Ceiling(safeDt * physicsHz));
        var h = safeDt / steps;

        for (var i = 0; i < steps; i++)
        {
            // With the defaults, stiffness 300 and damping 16.5 give a damping ratio of about 16.5
            // / (2 * sqrt(300)) ≈ 0.48, so the scale overshoots and settles.
            var acceleration = stiffness * (target - scale) - damping * velocity;
            velocity += acceleration * h;
            velocity = Math.Clamp(velocity, -MaxScaleVelocity, MaxScaleVelocity);
            scale += velocity * h;
            scale = Math.Clamp(scale, MinScale, MaxScale);

            // Zeroing velocity at a bound stops it from pressing against the clamp on later
            // sub-steps.
            if ((scale == MinScale && velocity < 0) || (scale == MaxScale && velocity > 0))
                velocity = 0;
        }

        return (scale, velocity);
    }

    /// <summary>
    /// Advance a spring-damper mouse-X value by <paramref name="dt"/> seconds.
    /// Returns (newX, newVelocity). A non-finite target returns NaN.
    /// </summary>
    public static (double x, double velocity) StepMouse(
        double x, double velocity, double targetX, double dt)
    {
        // NaN means there is no pointer, so the position and velocity are dropped.
        if (!double.IsFinite(targetX))
            return (double.NaN, 0.0);

        targetX = Math.Clamp(targetX, -10_000_000, 10_000_000);

        // With no previous position, the pointer jumps straight to the target at rest.
        if (!double.IsFinite(x))
            return (targetX, 0.0);

        x = Math.Clamp(x, -10_000_000, 10_000_000);

        velocity = double.IsFinite(velocity)
            ? Math.Clamp(velocity, -MaxMouseSpeed, MaxMouseSpeed) : 0.0;

        var safeDt = double.IsFinite(dt) ? Math.Clamp(dt, 0.0, 0.1) : 0.0;

        const double physicsHz = 120.0;
        var steps = Math.Max(1, (int)Math.Ceiling(safeDt * physicsHz));
        var h = safeDt / steps;

        for (var i = 0; i < steps; i++)
        {
            // Damping 34 against stiffness 300 gives a ratio of about 34 / 34.64 ≈ 0.98, close to
            // critical, so X approaches the target with almost no overshoot.
            var acceleration = 300 * (targetX - x) - 34 * velocity;
            velocity += acceleration * h;
            velocity = Math.Clamp(velocity, -MaxMouseSpeed, MaxMouseSpeed);
            x += velocity * h;
        }

        return (x, velocity);
    }

    // ---------------------------------------------------------------
    // Layout geometry: compute (left-origin Cursor, Widths[], Heights[])
    // for a row of items with per-item scale factors.
    // ---------------------------------------------------------------

    public sealed record RowLayoutResult(
        bool Valid,
        double Cursor,
        double[] Widths,
        double[] Heights);

    /// <summary>
    /// Given a row of children with desired (unscaled) widths/heights and a
    /// parallel array of per-item scale factors, compute scaled widths,
    /// total row width, center-aligned left origin, and per-item scaled
    /// heights.
    /// </summary>
    public static RowLayoutResult ComputeRowLayout(
        double[] desiredWidths,
        double[] desiredHeights,
        double[] scale,
        double gap,
        double finalWidth,
        double finalHeight)
    {
        // Each invalid-input case returns Valid = false with empty arrays and cursor 0.
        if (!IsFinite(finalWidth) || !IsFinite(finalHeight) || finalWidth < 0 || finalHeight < 0)
            return new RowLayoutResult(false, 0, [], []);

        if (desiredWidths is null || desiredHeights is null || scale is null)
            return new RowLayoutResult(false, 0, [], []);

        var n = desiredWidths.Length;
        if (n == 0 || desiredHeights.Length != n || scale.Length != n)
            return new RowLayoutResult(false, 0, [], []);

        // A negative or non-finite gap becomes 0 instead of invalidating the layout.
        if (!IsFinite(gap) || gap < 0)
            gap = 0;

        var widths = new double[n];
        var heights = new double[n];
        double rowWidth = 0;

        // Each scale is clamped to [MinScale, MaxScale], and a non-finite scale counts as 1. A
        // non-finite size yields 0 for that item.
        for (var i = 0; i < n; i++)
        {
            var s = scale[i];
            if (!IsFinite(s))
                s = 1.0;
            if (s < MinScale) s = MinScale;
            if (s > MaxScale) s = MaxScale;

            var w = desiredWidths[i];
            var h = desiredHeights[i];
            widths[i] = IsFinite(w) ? Math.Max(0, w * s) : 0;
            heights[i] = IsFinite(h) ? Math.Max(0, h * s) : 0;
            rowWidth += widths[i];
        }
        rowWidth += gap * (n - 1);

        // The cursor is negative when the row is wider than finalWidth, so the overflow is split
        // evenly on both sides.
        var cursor = (finalWidth - rowWidth) / 2.0;
        if (!IsFinite(cursor))
            return new RowLayoutResult(false, 0, [], []);

        return new RowLayoutResult(true, cursor, widths, heights);
    }

    private static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
}
