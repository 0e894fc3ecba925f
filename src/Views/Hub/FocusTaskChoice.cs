/*
 * Builds one picker row from a task and its period. The colours and short priority label come from
 * a palette theme picked by the task's priority, and the subtitle joins an optional date, a time
 * label and the time already spent.
 */
using System;
using System.Windows.Media;
using SydaFen.Models;
using SydaFen.Services.Tasks;

// INPUT: source TaskItem and period kind.
// OUTPUT: picker row display model.

namespace SydaFen.Views.Hub
{
    internal sealed record FocusTaskChoice(
        TaskItem Task,
        FocusTaskPeriod Period)
    {
        /// <summary>
        /// This is looked up again on every access, so the row follows the task's current priority.
        /// </summary>
        private FocusQuadrantTheme Theme => FocusQuadrantPalette.Of(Task.Priority);

        public string Title => Task.Title;

        public string PriorityShort => Theme.ShortTitle;

        public SolidColorBrush StripeBrush => Theme.AccentBrush;

        public SolidColorBrush BadgeFillBrush => Theme.BadgeFillBrush;

        public SolidColorBrush BadgeBorderBrush => Theme.BorderBrush;

        public SolidColorBrush BadgeTextBrush => Theme.BadgeTextBrush;

        public string Subtitle
        {
            get
            {
                // Only overdue rows get a month-day prefix, e.g. "03-05 · ".
                string date = Period == FocusTaskPeriod.Overdue
                    ? $"{FocusWorkspacePolicy.TaskDate(Task):MM-dd} · "
                    : string.Empty;
                // Zero or negative spent time adds nothing, and the "0" format rounds minutes, so
                // 90.6 shows as 91.
                string spent = Task.ActualSpent > TimeSpan.Zero
                    ? $" · 已投入 {Task.ActualSpent.TotalMinutes:0} 分钟"
                    : string.Empty;
                return date + ScheduleQuery.TimeLabel(Task) + spent;
            }
        }
    }
}
