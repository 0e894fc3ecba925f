/*
 * Which screen edge the file zone uses, left or right, or None for neither; None comes first, so
 * it is the enum's default value.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using SydaFen.Services;
using SydaFen.Services.Maintenance;

namespace SydaFen.Views
{
    internal enum FileZoneEdge
    {
        None,
        Left,
        Right
    }
}
