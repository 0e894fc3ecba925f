/*
 * The power action to schedule, and whether its timing is a countdown or a target time.
 */
namespace SydaFen.Services;

public enum ScheduledPowerTarget
{
    Shutdown,
    Sleep
}

public enum ShutdownScheduleMode
{
    Countdown,
    TargetTime
}
