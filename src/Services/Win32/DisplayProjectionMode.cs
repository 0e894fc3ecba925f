/*
 * Display projection modes: internal only, clone, extend, or external only.
 */
namespace SydaFen.Services.Win32;

internal enum DisplayProjectionMode
{
    Internal,
    Clone,
    Extend,
    External,
}
