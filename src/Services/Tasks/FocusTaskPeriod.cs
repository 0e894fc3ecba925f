/*
 * Four periods a focus task can fall in, with Overdue last.
 */
namespace SydaFen.Services.Tasks;

public enum FocusTaskPeriod
{
    Day,
    Week,
    Month,
    Overdue
}
