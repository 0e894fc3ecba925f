using System.Windows.Controls;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Tasks;
using SydaFen.Views.Schedule;

namespace SydaFen.Views.Widgets;

/// <summary>
/// The "shixu" desktop widget: the schedule planner (month grid, the day's to-dos, focus timer)
/// on the shared task store. Without a store or timer it takes the app's own.
/// </summary>
public sealed class ScheduleWidget : UserControl, IDisposable
{
    private readonly SchedulePanel _panel;

    public ScheduleWidget(WidgetInstance instance, bool preview = false, TaskStore? store = null, PomodoroService? pomodoro = null)
    {
        _panel = new SchedulePanel(store, pomodoro);
        Content = _panel;
        // Previews in the gallery only show the planner; they take no clicks.
        if (preview) IsHitTestVisible = false;
    }

    public void Dispose() => _panel.Dispose();
}
