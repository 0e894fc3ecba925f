using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Win32;
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace SydaFen.Views;

/// <summary>Layout sizes for the top bar shelf and its popups.</summary>
internal static class TopBarLayoutPolicy
{
    /// <summary>Centered shelf width with breathing room at both viewport edges.</summary>
    internal static double Width(double available)
    {
        if (!double.IsFinite(available)) return 600;
        // 12 px margin per side, width kept within 280–600; e.g. 800 available gives 600, 500
        // gives 476.
        return Math.Clamp(available - 24, 280, 600);
    }

    /// <summary>Below this width the shelf gets too cramped to show the action labels.</summary>
    internal static bool Compact(double width) => !double.IsFinite(width) || width < 540;

    internal static double PopupHeight(double available)
    {
        if (!double.IsFinite(available)) return 420;
        // Leaves 176 px for the bar and chrome, bounded to 120–640; non-finite input falls back to
        // 420.
        return Math.Clamp(available - 176,
            120, 640);
    }

    internal static double DockPopupScrollerMaxHeight(double anchorTopDip, double workTopDip, double chromeHeightDip = 148)
    {
        if (!double.IsFinite(anchorTopDip) || !double.IsFinite(workTopDip)) return 420;
        // Space above the anchor minus the chrome, bounded to 140–560; e.g. anchor 900, work top 0
        // gives 560.
        return Math.Clamp(anchorTopDip - workTopDip - chromeHeightDip, 140, 560);
    }
}
