using System;

namespace SydaFen.Services.Hardware;

/// <summary>
/// Point-in-time system CPU counters (only the windowed deltas represent usage over a period).
/// Units: 100-nanosecond ticks, matching GetSystemTimes and ProcessorPerformance.
/// </summary>
public readonly record struct CpuTimesSnapshot(long IdleTicks, long KernelTicks, long UserTicks);

/// <summary>
/// Percent is 0 for every non-valid status, so check IsValid before using it.
/// </summary>
public readonly record struct CpuSampleOutcome(CpuSampleStatus Status, double Percent)
{
    public bool IsValid => Status == CpuSampleStatus.Valid;
}

/// <summary>
/// CPU utilization baseline/delta logic (the Activity Monitor model):
///   busy = (kernel + user) - idle, where kernel ticks already include idle.
///   usage = busy / (kernel + user).
/// The first snapshot only establishes the baseline; no percent is emitted.
/// Pure computation in Compute; window and filter state in Push — no I/O or clock.
/// </summary>
public sealed class CpuUsageSampler
{
    /// <summary>Minimum total-tick delta for a single instantaneous sample (1,000,000 ticks = 100 ms).</summary>
    public const long MinValidTotalTicks = 1_000_000L;

    /// <summary>median(3) filter window, sized for k = 3 without allocation.</summary>
    public const int MedianWindow = 3;

    private readonly double _alpha;
    private readonly long _minTotalTicks;

    /// <summary>
    /// Ring buffer of the last MedianWindow valid instant percents.
    /// </summary>
    private readonly double[] _recent = new double[MedianWindow];
    private int _recentCount;
    private int _recentIndex;

    private CpuTimesSnapshot _previous;
    private bool _hasPrevious;
    /// <summary>
    /// When set, the next valid median replaces the smoothed value instead of blending into it.
    /// </summary>
    private bool _reseedFilter;

    public CpuSampleStatus LastStatus { get; private set; } = CpuSampleStatus.WindowTooShort;

    /// <summary>Smoothed value, updated only by Push; null before the first valid sample.</summary>
    public double? Percent => _smoothed;
    private double? _smoothed;

    /// <summary>Unfiltered percent of the last valid interval; null after an invalid sample.</summary>
    public double? LastInstant { get; private set; }

    public int ConsecutiveInvalidSamples { get; private set; }

    public CpuUsageSampler(double alpha = 0.4, long minTotalTicks = MinValidTotalTicks)
    {
        // Alpha is clamped to 0.05..1.0 and NaN or infinity falls back to 0.4; 1.0 turns smoothing
        // off.
        _alpha = double.IsFinite(alpha) ? Math.Clamp(alpha, 0.05, 1.0) : 0.4;
        // At least 1, so a zero total can never reach the division in Compute.
        _minTotalTicks = Math.Max(1, minTotalTicks);
    }

    /// <summary>Pure computation of usage between two counter snapshots; does not update any sampler state.</summary>
    public static CpuSampleOutcome Compute(in CpuTimesSnapshot previous, in CpuTimesSnapshot current, long minTotalTicks = MinValidTotalTicks)
    {
        if (previous.IdleTicks < 0 || previous.KernelTicks < 0 || previous.UserTicks < 0
            || current.IdleTicks < previous.IdleTicks
            || current.KernelTicks < previous.KernelTicks
            || current.UserTicks < previous.UserTicks)
        {
            return new CpuSampleOutcome(CpuSampleStatus.CounterWentBackwards, 0);
        }

        var deltaIdle = current.IdleTicks - previous.IdleTicks;
        var deltaKernel = current.KernelTicks - previous.KernelTicks;
        var deltaUser = current.UserTicks - previous.UserTicks;
        // Rejects a kernel plus user sum that would overflow a long.
        if (deltaKernel > long.MaxValue - deltaUser)
        {
            return new CpuSampleOutcome(CpuSampleStatus.Inconsistent, 0);
        }

        var total = deltaKernel + deltaUser; // kernel includes idle; user/kernel are disjoint per-CPU partitions
        // With the default, 500,000 ticks (50 ms) is too short.
        if (total < Math.Max(1, minTotalTicks))
        {
            return new CpuSampleOutcome(CpuSampleStatus.WindowTooShort, 0);
        }

        // Kernel ticks include idle, so idle above the total means the counters are not
        // consistent.
        if (deltaIdle > total)
        {
            return new CpuSampleOutcome(CpuSampleStatus.Inconsistent, 0);
        }

        // For example, idle 600,000, kernel 800,000 and user 200,000 give total 1,000,000 and 40%.
        var percent = (1 - (double)deltaIdle / total) * 100;
        return new CpuSampleOutcome(CpuSampleStatus.Valid, Math.Clamp(percent, 0, 100));
    }

    /// <summary>
    /// Feeds a snapshot and updates the smoothed Percent. Invalid intervals other than WindowTooShort
    /// re-baseline and clear the median filter window, while smoothed state is kept.
    /// </summary>
    public double? Push(in CpuTimesSnapshot current)
    {
        // After MarkSourceFailure this re-baselines while still returning the previously smoothed
        // value.
        if (!_hasPrevious)
        {
            _previous = current;
            _hasPrevious = true;
            LastStatus = CpuSampleStatus.WindowTooShort;
            LastInstant = null;
            return _smoothed;
        }

        var outcome = Compute(in _previous, in current, _minTotalTicks);
        LastStatus = outcome.Status;
        if (!outcome.IsValid)
        {
            LastInstant = null;
            // Saturates instead of wrapping to a negative count.
            if (ConsecutiveInvalidSamples < int.MaxValue)
            {
                ConsecutiveInvalidSamples++;
            }

            if (outcome.Status != CpuSampleStatus.WindowTooShort)
            {
                _previous = current; // re-baseline and clear the median window
                ResetFilterWindow();
            }
            // WindowTooShort keeps _previous as the baseline so successive sub-100ms reads
            // accumulate into one window instead of resetting forever.

            return _smoothed;
        }

        ConsecutiveInvalidSamples = 0;
        // The baseline only advances on a valid interval or on the non-short invalid cases above.
        _previous = current;
        LastInstant = outcome.Percent;

        var median = PushMedianWindow(outcome.Percent);
        // For example, previous 20, median 50 and alpha 0.4 give 20 + 0.4 × 30 = 32.
        _smoothed = _smoothed is { } previousSmoothed && !_reseedFilter
            ? previousSmoothed + _alpha * (median - previousSmoothed)
            : median;
        _reseedFilter = false;
        return _smoothed;
    }

    /// <summary>
    /// Source-level invalid sample (the counters could not be read).
    /// Drops the baseline so the next success starts fresh; successive failures accumulate into <see cref="ConsecutiveInvalidSamples"/>.
    /// </summary>
    public void MarkSourceFailure()
    {
        _hasPrevious = false;
        // A read failure is reported as CounterWentBackwards because the status set has no
        // separate source-failure value.
        LastStatus = CpuSampleStatus.CounterWentBackwards;
        LastInstant = null;
        if (ConsecutiveInvalidSamples < int.MaxValue)
        {
            ConsecutiveInvalidSamples++;
        }

        ResetFilterWindow();
    }

    private void ResetFilterWindow()
    {
        _recentCount = 0;
        _recentIndex = 0;
        _reseedFilter = true;
    }

    private double PushMedianWindow(double value)
    {
        _recent[_recentIndex] = value;
        _recentIndex = (_recentIndex + 1) % MedianWindow;
        if (_recentCount < MedianWindow)
        {
            _recentCount++;
        }

        // Until the window fills, the next write index equals the count, so slots 0..count-1 are
        // exactly the values written since the last reset.
        Span<double> sorted = stackalloc double[MedianWindow];
        for (var i = 0; i < _recentCount; i++)
        {
            sorted[i] = _recent[i];
        }

        var window = sorted[.._recentCount];
        window.Sort();
        // Three values drop a single spike: 10, 90, 30 gives 30. Two values are averaged: 10 and
        // 30 give 20.
        return _recentCount % 2 == 1
            ? window[_recentCount / 2]
            : (window[_recentCount / 2 - 1] + window[_recentCount / 2]) / 2;
    }
}
