/*
 * Phases of a pomodoro cycle: focus, a short break or a long break.
 */
namespace SydaFen.Services;

public enum PomodoroPhase
{
    Focus,
    ShortBreak,
    LongBreak
}
