/*
 * None, AutoHide or FullyHide. None is the zero default.
 */
namespace SydaFen.Services.Win32
{
    internal enum TaskbarHideMode
    {
        None,
        AutoHide,
        FullyHide
    }
}
