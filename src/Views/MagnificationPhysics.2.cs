/*
 * Pure, stateless helpers behind a magnification effect: StepScale advances a damped spring that
 * moves one item's scale toward a target, StepMouse advances a similar spring that makes a tracked
 * X coordinate follow the pointer, and ComputeRowLayout turns desired item sizes plus current
 * scales into scaled widths, heights and a centred starting X. Nothing is stored between calls, so
 * the caller keeps each returned scale, X and velocity and passes them back on the next frame.
 * Every entry point replaces or clamps non-finite and out-of-range input before doing any
 * arithmetic.
 */
using System;

namespace SydaFen.Views
{
    /// <summary>
    /// 放大状态机的纯计算层：缩放弹簧积分、鼠标 X 跟踪与行排布几何。
    /// </summary>
    internal static class MagnificationPhysics
    {
        /// <summary>
        /// Bounds that StepScale clamps to and that ComputeRowLayout re-applies to each incoming
        /// scale.
        /// </summary>
        public const double MinScale = 0.05;
        public const double MaxScale = 3.0;
        /// <summary>
        /// Caps spring velocity after every substep so one large step cannot move the scale
        /// arbitrarily far.
        /// </summary>
        public const double MaxScaleVelocity = 35.0;
        public const double MaxMouseSpeed = 12000.0;

        /// <summary>
        /// 缩放的弹簧积分：默认 stiffness=300, damping=16.5，子步细分（每 ≤1/120s 一步，每步重读 scale），
        /// 端点钳制 + 对撞速度归零。非有限的 target 视为 1，非有限的 scale 视为 target。
        /// </summary>
        public static (double Scale, double Velocity) StepScale(
            double scale, double velocity, double target, double dt,
            double stiffness = 300.0, double damping = 16.5)
        {
            // The target is sanitised first because a non-finite scale on the next line falls back
            // to it.
            target = double.IsFinite(target) ? Math.Clamp(target, MinScale, MaxScale) : 1.0;
            scale = double.IsFinite(scale) ? Math.Clamp(scale, MinScale, MaxScale) : target;
            velocity = double.IsFinite(velocity) ? Math.Clamp(velocity, -MaxScaleVelocity, MaxScaleVelocity) : 0;
            stiffness = double.IsFinite(stiffness) ? Math.Clamp(stiffness, 0, 1000) : 300;
            damping = double.IsFinite(damping) ? Math.Clamp(damping, 0, 100) : 16.5;
            var safeDt = double.IsFinite(dt) ? Math.Clamp(dt, 0, 0.1) : 0;
            // Substep count is the ceiling of dt*120, so a 0.02 s frame gives 3 substeps of about
            // 0.0067 s; dt of 0 still runs one substep of length 0, which leaves scale and
            // velocity unchanged.
            int steps = Math.Max(1, (int)Math.Ceiling(safeDt * 120.0));
            double sub = safeDt / steps;
            for (int i = 0; i < steps; i++)
            {
                // Semi-implicit Euler: velocity is updated first and the new velocity moves the
                // scale; with stiffness 300 the critical damping is about 34.6, so the default
                // 16.5 is underdamped and can overshoot.
                velocity += (stiffness * (target - scale) - damping * velocity) * sub;
                velocity = Math.Clamp(velocity, -MaxScaleVelocity, MaxScaleVelocity);
                scale = Math.Clamp(scale + velocity * sub, MinScale, MaxScale);
                // The exact equality holds because Math.Clamp returns the bound itself; zeroing
                // velocity here stops it from building up against the wall and holding the scale
                // pinned after the target moves away.
                if ((scale == MinScale && velocity < 0) || (scale == MaxScale && velocity > 0))
                {
                    velocity = 0;
                }
            }
            return (scale, velocity);
        }

        /// <summary>
        /// 鼠标 X 跟踪：
        /// dt 上限 0.1s(≤12 次积分子步)；target 非有限 = 离开，返回 NaN/0；
        /// x 非有限 = 直接跳到 target；其余一律钳制。
        /// 单子步公式：v += (300*(target-x) - 34*v) * loopDt; x += v * loopDt。
        /// </summary>
        public static (double X, double Velocity) StepMouse(double x, double velocity, double targetX, double dt)
        {
            // A non-finite target means the pointer has left, and NaN tells the caller that there
            // is no tracked position.
            if (!double.IsFinite(targetX))
            {
                return (double.NaN, 0);
            }
            targetX = Math.Clamp(targetX, -1e7, 1e7);
            // With no valid current X, tracking starts at the target with no velocity instead of
            // springing in from nowhere.
            if (!double.IsFinite(x))
            {
                return (targetX, 0);
            }
            x = Math.Clamp(x, -1e7, 1e7);
            velocity = double.IsFinite(velocity) ? Math.Clamp(velocity, -MaxMouseSpeed, MaxMouseSpeed) : 0;
            var safeDt = double.IsFinite(dt) ? Math.Clamp(dt, 0, 0.1) : 0;
            // 与 Scale 积分相同的子步细分(≤1/120s 一步)。
            int steps = Math.Max(1, (int)Math.Ceiling(safeDt * 120.0));
            double sub = safeDt / steps;
            for (int i = 0; i < steps; i++)
            {
                // Fixed constants: damping 34 is just under the critical value 2*sqrt(300) ≈ 34.6,
                // so X settles with very little overshoot.
                velocity += (300.0 * (targetX - x) - 34.0 * velocity) * sub;
                velocity = Math.Clamp(velocity, -MaxMouseSpeed, MaxMouseSpeed);
                // Unlike the scale, X is not clamped inside the loop; only the inputs were
                // clamped.
                x += velocity * sub;
            }
            return (x, velocity);
        }

        /// <summary>
        /// 纯函数：计算逐个缩放行的排布宽度与高度。
        /// 宽度 widths[i] = desiredWidths[i] * scale[i]，总宽为其累加 + (n-1)*gap；
        /// 高度 heights[i] = desiredHeights[i] * scale[i]。
        /// 本函数只接收调用方已算好的 gap。
        /// Cursor(左 X) = (finalWidth - widthsTotal) / 2。
        /// </summary>
        public static RowLayoutResult ComputeRowLayout(
            double[] desiredWidths,
            double[] desiredHeights,
            double[] scale,
            double gap,
            double finalWidth,
            double finalHeight)
        {
            // 容器尺寸非有限或为负时直接返回 valid=false。
            if (!IsFinite(finalWidth) || !IsFinite(finalHeight) || finalWidth < 0 || finalHeight < 0)
            {
                // Every invalid case returns Valid=false with Cursor 0 and empty arrays, so
                // callers can skip drawing without null checks.
                return new RowLayoutResult(false, 0, Array.Empty<double>(), Array.Empty<double>());
            }
            if (desiredWidths == null || desiredHeights == null || scale == null)
            {
                return new RowLayoutResult(false, 0, Array.Empty<double>(), Array.Empty<double>());
            }
            int n = desiredWidths.Length;
            // All three arrays must have the same non-zero length, because index i pairs one item
            // across them.
            if (n == 0 || desiredHeights.Length != n || scale.Length != n)
            {
                return new RowLayoutResult(false, 0, Array.Empty<double>(), Array.Empty<double>());
            }
            // A negative or non-finite gap is treated as no gap.
            if (!IsFinite(gap) || gap < 0) gap = 0;

            var widths = new double[n];
            var heights = new double[n];
            double widthsTotal = 0.0;
            for (int i = 0; i < n; i++)
            {
                // 内部再做一次 ClampScale(IEEE 容错)，避免调用方传入非有限值把几何撑飞。
                double s = scale[i];
                if (!IsFinite(s)) s = 1.0;
                if (s < MinScale) s = MinScale;
                if (s > MaxScale) s = MaxScale;
                double w = desiredWidths[i];
                double h = desiredHeights[i];
                // Negative desired sizes come out as 0 rather than negative widths.
                widths[i] = IsFinite(w) ? Math.Max(0.0, w * s) : 0.0;
                heights[i] = IsFinite(h) ? Math.Max(0.0, h * s) : 0.0;
                widthsTotal += widths[i];
            }
            // Gaps sit only between neighbours: widths 40 and 60 with gap 10 give 110, and with
            // finalWidth 200 the cursor is (200-110)/2 = 45.
            widthsTotal += gap * (n - 1);
            // The cursor goes negative when the row is wider than the container, so the row
            // overhangs both sides equally.
            double cursor = (finalWidth - widthsTotal) / 2.0;
            // Even with finite inputs, large products can overflow to infinity and make the cursor
            // non-finite.
            if (!IsFinite(cursor))
            {
                return new RowLayoutResult(false, 0, Array.Empty<double>(), Array.Empty<double>());
            }
            return new RowLayoutResult(true, cursor, widths, heights);
        }

        private static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        /// <summary>
        /// ComputeRowLayout 的输出。Cursor 是逐项绘制的左 X 起点，
        /// Widths/Heights 是已应用 scale 后的当前项尺寸。
        /// </summary>
        public sealed record RowLayoutResult(bool Valid, double Cursor, double[] Widths, double[] Heights);
    }
}
