/*
 * Seven pages with explicit values from zero to six, with Music first.
 */
namespace SydaFen.Views;

internal enum DynamicIslandPage
{
    Music = 0,
    Pomodoro = 1,
    Todo = 2,
    Health = 3,
    Shelf = 4,
    Clipboard = 5,
    SystemMonitor = 6
}
