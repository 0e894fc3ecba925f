/*
 * Integrates a damped spring per frame and provides a rubber-band easing for overscroll.
 * SpringAnimator holds the value, target and velocity, and subscribes to
 * CompositionTarget.Rendering only while it is moving. It advances the spring with SpringMath.Step
 * on each frame, raises Updated with the new value, and on settling snaps to the target,
 * unsubscribes, and raises Completed.
 */
using System;
using System.Windows.Media;

namespace SydaFen.Views;

public static class SpringMath
{
    public const double PagingStiffness = 195.0;
    public const double PagingDamping = 22.0;

    public const double SnapBackStiffness = 320.0;
    public const double SnapBackDamping = 30.0;

    public static (double value, double velocity) Step(double value, double target, double velocity,
        double stiffness, double damping, double dt)
    {
        // Clamping to between 0.5 ms and 50 ms keeps a long frame gap from producing one huge,
        // unstable step.
        dt = Math.Clamp(dt, 0.0005, 0.05);
        // Velocity is updated first and position then uses the new velocity. Example: value 0,
        // target 100, velocity 0, stiffness 195, damping 22, dt 1/60 gives accel 19500, velocity
        // 325 and value ≈ 5.42.
        double accel = -stiffness * (value - target) - damping * velocity;
        velocity += accel * dt;
        value += velocity * dt;
        return (value, velocity);
    }

    public static bool IsAtRest(double value, double target, double velocity,
        double posEpsilon = 0.5, double velEpsilon = 12.0)
        => Math.Abs(value - target) < posEpsilon && Math.Abs(velocity) < velEpsilon;

    public static double RubberBandOffset(double overshoot, double dimension, double constant = 0.55)
    {
        if (dimension <= 0) return 0;
        double a = Math.Abs(overshoot);
        // The result approaches dimension as the overshoot grows. Example: an overshoot of 100 on
        // a dimension of 400 gives 0.55·100·400/(400+55) ≈ 48.35, and the sign is kept.
        double eased = constant * a * dimension / (dimension + constant * a);
        return Math.Sign(overshoot) * eased;
    }
}

public sealed class SpringAnimator
{
    private readonly double _stiffness;
    private readonly double _damping;

    private double _value;
    private double _target;
    private double _velocity;

    private bool _running;
    private TimeSpan? _lastTick;

    public event Action<double>? Updated;
    public event Action? Completed;

    public double Value => _value;
    public double Velocity => _velocity;
    public bool IsRunning => _running;

    public SpringAnimator(double initial, double stiffness, double damping)
    {
        _value = _target = initial;
        _stiffness = stiffness;
        _damping = damping;
    }

    public void SnapTo(double value)
    {
        Stop();
        _value = _target = value;
        _velocity = 0;
    }

    /// <summary>
    /// Aligns the animator's logical value with an externally observed value without
    /// firing Updated.
    /// </summary>
    public void SyncValue(double value)
    {
        _value = value;
        // While running, the target is kept, so the spring continues from the new value toward the
        // old target.
        if (!_running) _target = value;
    }

    public void SpringTo(double target, double initialVelocity = double.NaN)
    {
        _target = target;
        // NaN means the current velocity is kept. Other values are clamped to ±3000.
        if (!double.IsNaN(initialVelocity))
            _velocity = Math.Clamp(initialVelocity, -3000, 3000);

        // Already settled: the animator jumps to the target and raises Updated, but raises
        // Completed only if a run was interrupted.
        if (SpringMath.IsAtRest(_value, _target, _velocity, posEpsilon: 0.5, velEpsilon: 12.0))
        {
            bool wasRunning = _running;
            Stop();
            _value = _target;
            Updated?.Invoke(_value);
            if (wasRunning) Completed?.Invoke();
            return;
        }

        // A running animator picks up the new target on its next frame, so Rendering is subscribed
        // only once.
        if (_running) return;
        _running = true;
        _lastTick = null;
        CompositionTarget.Rendering += OnRendering;
    }

    public void Stop()
    {
        if (!_running) return;
        _running = false;
        CompositionTarget.Rendering -= OnRendering;
        _lastTick = null;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        var now = (e as RenderingEventArgs)?.RenderingTime ?? TimeSpan.Zero;
        // The first frame after a start, and any zero or negative gap, step by 1/60 s.
        double dt = _lastTick is { } last ? (now - last).TotalSeconds : 1.0 / 60.0;
        _lastTick = now;

        if (dt <= 0) dt = 1.0 / 60.0;

        var (newValue, newVelocity) = SpringMath.Step(
            _value, _target, _velocity, _stiffness, _damping, dt);
        _value = newValue;
        _velocity = newVelocity;

        // 1.2px / 70px·s⁻¹ — snaps before the landing becomes visibly under- or over-damped,
        // especially behind the wallpaper-refraction overlay.
        if (SpringMath.IsAtRest(_value, _target, _velocity, posEpsilon: 1.2, velEpsilon: 70.0))
        {
            _value = _target;
            _velocity = 0;
            Stop();
            Updated?.Invoke(_value);
            Completed?.Invoke();
            return;
        }

        Updated?.Invoke(_value);
    }
}
