namespace SydaFen.Services;

/// <summary>CPU scheduling modes; the names are stored in AppSettings.CpuSchedulerMode.</summary>
public enum CpuScheduleMode
{
    Off,
    Smart,
    Turbo,
    Eco
}
