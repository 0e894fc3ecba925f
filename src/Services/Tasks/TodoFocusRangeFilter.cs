/*
 * Period choices for focus statistics; FocusRangeMode adds Custom beside day, week and month.
 */
using SydaFen.Models;
using SydaFen.Services;

namespace SydaFen.Services.Tasks;

public enum FocusTaskPeriod
{
    Day,
    Week,
    Month,
}

/// <summary>
/// 专注统计范围模式，Custom 为用户手动选择的区间。
/// </summary>
public enum FocusRangeMode
{
    Day,
    Week,
    Month,
    Custom,
}
