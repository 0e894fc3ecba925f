/*
 * Tray icon interactions, from hovering and opening or closing the popup to mouse clicks.
 */
using System;
using System.Windows;

namespace SydaFen.Services.Tray;

internal enum TrayHostAction
{
    HoverIn,
    PopupOpen,
    PopupClose,
    Left,
    DoubleContinuation,
    Double,
    Right,
    Middle
}
