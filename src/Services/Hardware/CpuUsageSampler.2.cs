namespace SydaFen.Services.Hardware;

public readonly record struct CpuSampleOutcome(CpuSampleStatus Status, double Percent)
{
    public bool IsValid => Status == CpuSampleStatus.Valid;
}

/// <summary>
/// Turns paired CPU time snapshots into usage percentages.
/// Raw samples are reduced with a short median window,
/// then filtered with a first-order exponential moving average.
/// </summary>
public sealed class CpuUsageSampler
{
    /// <summary>Total kernel + user time (in 100 ns ticks) below which a window is too short to be trusted; 100 ms.</summary>
    public const long MinValidTotalTicks = 1_000_000L;

    /// <summary>Number of most recent valid instantaneous values used by the median reducer.</summary>
    public const int MedianWindow = 3;

    private readonly double alpha;
    private readonly long minTotalTicks;
    private readonly double[] recent = new double[MedianWindow];
    private int recentCount;
    private int recentIndex;
    private CpuTimesSnapshot previous;
    private bool hasPrevious;
    private bool reseedFilter;
    private double? smoothed;

    /// <summary>Reason the most recent <see cref="Push"/> call produced no valid sample (or <see cref="CpuSampleStatus.Valid"/>).</summary>
    public CpuSampleStatus LastStatus { get; private set; } = CpuSampleStatus.WindowTooShort;

    public CpuUsageSampler(double alpha = 0.4, long minTotalTicks = MinValidTotalTicks)
    {
        // Alpha is kept within 0.05 to 1.0 so the filter always moves; NaN or infinity falls back
        // to the default.
        this.alpha = double.IsFinite(alpha) ? Math.Clamp(alpha, 0.05, 1.0) : 0.4;
        // A threshold of zero or less would let a zero total reach the division, so at least one
        // tick is required.
        this.minTotalTicks = Math.Max(1, minTotalTicks);
    }

    public double? Percent => smoothed;
    public double? LastInstant { get; private set; }
    public int ConsecutiveInvalidSamples { get; private set; }

    /// <summary>
    /// Computes the instantaneous CPU usage between two snapshots:
    /// total = kernel + user, percent = clamp(100 * (1 - idle/total), 0, 100).
    /// Returns a non-valid status for counters that went backwards, inconsistent readings
    /// or windows too short to be measurable.
    /// </summary>
    public static CpuSampleOutcome Compute(in CpuTimesSnapshot previous, in CpuTimesSnapshot current, long minTotalTicks = 1_000_000)
    {
        // A negative baseline or any counter smaller than before is reported as backwards, so each
        // delta below is never negative.
        if (previous.IdleTicks < 0 || previous.KernelTicks < 0 || previous.UserTicks < 0 ||
            current.IdleTicks < previous.IdleTicks ||
            current.KernelTicks < previous.KernelTicks ||
            current.UserTicks < previous.UserTicks)
        {
            return new CpuSampleOutcome(CpuSampleStatus.CounterWentBackwards, 0);
        }

        long idle = current.IdleTicks - previous.IdleTicks;
        long kernel = current.KernelTicks - previous.KernelTicks;
        long user = current.UserTicks - previous.UserTicks;

        // Rejects a kernel + user sum that would overflow long before it is formed.
        if (kernel > long.MaxValue - user)
            return new CpuSampleOutcome(CpuSampleStatus.Inconsistent, 0);

        long total = kernel + user;
        if (total < Math.Max(1, minTotalTicks))
            return new CpuSampleOutcome(CpuSampleStatus.WindowTooShort, 0);

        // Idle time larger than the whole window is an inconsistent reading.
        if (idle > total)
            return new CpuSampleOutcome(CpuSampleStatus.Inconsistent, 0);

        // Example: idle 600,000 of total 2,000,000 ticks gives (1 - 0.3) * 100 = 70 percent.
        double raw = (1.0 - idle / (double)total) * 100.0;
        return new CpuSampleOutcome(CpuSampleStatus.Valid, Math.Clamp(raw, 0, 100));
    }

    /// <summary>
    /// Pushes a new snapshot and updates the smoothed percent. Returns the current smoothed
    /// value, which is left unchanged by an invalid sample and is null until the first valid one.
    /// </summary>
    public double? Push(in CpuTimesSnapshot current)
    {
        // The first snapshot only sets the baseline; no percentage can be computed from one
        // reading.
        if (!hasPrevious)
        {
            previous = current;
            hasPrevious = true;
            LastStatus = CpuSampleStatus.WindowTooShort;
            LastInstant = null;
            return smoothed;
        }

        var sample = Compute(previous, current, minTotalTicks);
        LastStatus = sample.Status;
        if (!sample.IsValid)
        {
            LastInstant = null;
            // Saturates instead of wrapping to a negative count.
            if (ConsecutiveInvalidSamples < int.MaxValue)
                ConsecutiveInvalidSamples++;

            // A too-short window keeps the old baseline so time accumulates until the next push
            // spans enough ticks; other failures move the baseline and restart the median and
            // filter.
            if (sample.Status != CpuSampleStatus.WindowTooShort)
            {
                previous = current;
                ResetFilterWindow();
            }

            return smoothed;
        }

        ConsecutiveInvalidSamples = 0;
        previous = current;
        LastInstant = sample.Percent;
        double medianInstant = PushMedianWindow(sample.Percent);
        // After a reset the filter restarts from the median instead of blending with a value from
        // before the gap.
        smoothed = reseedFilter || smoothed is null
            ? medianInstant
            : smoothed.Value + alpha * (medianInstant - smoothed.Value);
        reseedFilter = false;
        return smoothed;
    }

    public void MarkSourceFailure()
    {
        // Dropping the baseline makes the next push only re-seed instead of diffing across the
        // failed read.
        hasPrevious = false;
        LastStatus = CpuSampleStatus.CounterWentBackwards;
        LastInstant = null;
        if (ConsecutiveInvalidSamples < int.MaxValue)
            ConsecutiveInvalidSamples++;
        ResetFilterWindow();
    }

    private void ResetFilterWindow()
    {
        recentCount = 0;
        recentIndex = 0;
        reseedFilter = true;
    }

    private double PushMedianWindow(double value)
    {
        recent[recentIndex] = value;
        recentIndex = (recentIndex + 1) % MedianWindow;
        if (recentCount < MedianWindow)
            recentCount++;

        // Sorts a copy so the ring buffer keeps insertion order for overwriting the oldest value.
        Span<double> ordered = stackalloc double[MedianWindow];
        for (int i = 0; i < recentCount; i++)
            ordered[i] = recent[i];
        var active = ordered[..recentCount];
        active.Sort();

        if (recentCount % 2 == 1)
            return active[recentCount / 2];

        // With two values the median is their mean, for example 40 and 60 give 50.
        return (active[(recentCount / 2) - 1] + active[recentCount / 2]) / 2.0;
    }
}
