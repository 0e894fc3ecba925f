using System.Text.Json.Serialization;

namespace SydaFen.Models
{
    public enum ScheduleKind { Task, Event, Todo = Task }

    /// <summary>
    /// UrgentImportant is 0, so an unset priority reads as UrgentImportant, not Normal.
    /// </summary>
    public enum TaskPriority
    {
        UrgentImportant,
        Important,
        Urgent,
        Normal
    }

    public enum RepeatRule
    {
        None,
        Daily,
        Weekly,
        Monthly
    }
}
