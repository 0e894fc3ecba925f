/*
 * How a snip session ends: cancelled, or finished with one of its output actions.
 */
using System.Windows;
using SydaFen.Views.Snip;

namespace SydaFen.Services.Snip;

public enum SnipExitAction
{
    Cancel,
    Copy,
    Save,
    Pin,
    Ocr,
    LongCapture
}
