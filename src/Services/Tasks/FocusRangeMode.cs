/*
 * Day, week, month or custom range. Day is the zero default.
 */
namespace SydaFen.Services.Tasks;

public enum FocusRangeMode
{
    Day,
    Week,
    Month,
    Custom
}
