/*
 * States and pages of the dynamic island window. The states are hidden during fullscreen, a
 * compact pill, a toast and an expanded view. The pages range from music to system monitoring, and
 * the first member of each enum is its default value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using BrushPath   = System.Windows.Point;
using SydaFen.Services.Audio;

namespace SydaFen.Views
{
    internal enum DynamicIslandState
    {
        FullscreenHidden,
        CompactPill,
        Toast,
        Expanded
    }

    internal enum DynamicIslandPage
    {
        Music,
        Pomodoro,
        Todo,
        Health,
        Shelf,
        Clipboard,
        SystemMonitor
    }
}
