using System;

namespace SydaFen.Views
{
    // Hover-wave math: while the pointer rests over the dock, icons swell into a
    // smooth hump that follows the pointer — icons underneath it ride on it, the
    // ones further away shift back.
    internal sealed class DockHoverWave
    {
        public double Amount => _amount;
        public double Centre => _centre;
        public double MaxScale => _mag;
        public double Range => _range;

        private double _mag = 1.0;
        private double _range = 130.0;
        private double _amount;       // 0…1 — how completely the wave is raised
        private double _centre;       // pointer x (screen) the wave is built around

        // The hump settles back a little slower than it builds up.
        public const double EnterRate = 16.0;
        public const double LeaveRate = 13.0;

        /// <summary>Exponential approach used by the hover wave.</summary>
        public static double Approach(double value, double target, double dtSeconds, double rate)
        {
            if (!double.IsFinite(dtSeconds) || dtSeconds <= 0) return value;
            // Each step covers a fixed fraction of the remaining gap. At 60 fps with rate 16, that
            // is 1 − e^−0.267 ≈ 0.23.
            var next = value + (target - value) * (1.0 - Math.Exp(-dtSeconds * rate));
            // Snapping lets the value reach the target exactly, so Update can eventually report no
            // motion.
            return Math.Abs(target - next) < 0.002 ? target : next; // settle cleanly
        }

        /// <summary>Anti-derivative of the wave shape, normalised so that x = ±1 ⇒ ±0.5:
        /// a raised-cosine hump, flat at both ends.</summary>
        public static double WaveArea(double x)
        {
            if (x >= 1.0) return 0.5;
            if (x <= -1.0) return -0.5;
            // The derivative is 0.5 + 0.5·cos(πx): 1 at the centre, 0 at ±1.
            return x * 0.5 + Math.Sin(Math.PI * x) / (2.0 * Math.PI);
        }

        public void Reset() => _amount = 0;

        /// <summary>Advance the animation one tick against the (already fresh) pointer x.
        /// Returns whether anything is still in flight, so the caller knows when to
        /// idle the render/timing loops.</summary>
        public bool Update(bool isHovering, double pointerX, double maxScale, double range,
            double dtSeconds)
        {
            _mag = double.IsFinite(maxScale) ? Math.Clamp(maxScale, 1.0, 3.0) : 1.0;
            _range = double.IsFinite(range) && range > 1.0 ? range : 130.0;
            // A magnification of about 1 is treated as no hover, so the wave sinks.
            bool liveHover = isHovering && double.IsFinite(pointerX) && _mag > 1.001;
            // The centre is kept after the pointer leaves, so the hump sinks where it was.
            if (liveHover) _centre = pointerX;

            double target = liveHover ? 1.0 : 0.0;
            double rate = liveHover ? EnterRate : LeaveRate;
            double next = Approach(_amount, target, dtSeconds, rate);
            // Reports motion until the value has both stopped changing and settled at the target.
            bool moving = Math.Abs(next - _amount) > 1e-5 || Math.Abs(target - next) > 0.002;
            _amount = next;
            return moving;
        }

        public void SetPointerImmediate(double pointerX, double maxScale, double range)
        {
            _mag = double.IsFinite(maxScale) ? Math.Clamp(maxScale, 1.0, 3.0) : 1.0;
            _range = double.IsFinite(range) && range > 1.0 ? range : 130.0;
            if (double.IsFinite(pointerX) && _mag > 1.001) _centre = pointerX;
        }

        /// <summary>Map a slot boundary x (screen space) through the hump.</summary>
        public double MapX(double x)
        {
            // With maxScale 2, amount 1 and range 130, icons beyond the hump shift by ±65, and the
            // centre icon draws at about 2×.
            double amp = (_mag - 1.0) * _amount;
            if (amp <= 1e-6) return x;
            return x + amp * _range * WaveArea((x - _centre) / _range);
        }

        /// <summary>Drawn scale of an icon centred at <paramref name="centerX"/> (screen space):
        /// the mapped width of its [center ± width/2] extent. Adjacent icons share those
        /// boundary points, so they always tile without gaps.</summary>
        public double Scale(double centerX, double width)
        {
            // Width is held at ≥ 1 to avoid dividing by zero.
            double w = Math.Max(1.0, width);
            return (MapX(centerX + w / 2.0) - MapX(centerX - w / 2.0)) / w;
        }
    }
}
