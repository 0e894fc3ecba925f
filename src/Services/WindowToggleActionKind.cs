/*
 * Window toggle action: do nothing, minimize the foreground window, or activate a window.
 */
namespace SydaFen.Services;

public enum WindowToggleActionKind
{
    None,
    MinimizeForeground,
    ActivateWindow
}
