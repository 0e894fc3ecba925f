/*
 * Geometry helpers for the file zone window. EdgeBounds is a rectangle whose right and bottom
 * edges are exclusive. DockSide decides whether a widget pushed past a screen edge docks to that
 * side. Place turns stored fractions and an edge into concrete bounds inside a work area.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SydaFen.Views;

internal readonly record struct EdgeBounds(double Left, double Top, double Width, double Height)
{
    internal double Right => Left + Width;
    internal double Bottom => Top + Height;
    internal bool Contains(double x, double y) => x >= Left && x < Right && y >= Top && y < Bottom;
}

internal static class FileZoneEdgePolicy
{
    internal static FileZoneEdge DockSide(EdgeBounds widget, EdgeBounds screen,
        IEnumerable<EdgeBounds> screens)
    {
        if (!Valid(widget) || !Valid(screen)) return FileZoneEdge.None;
        var y = Math.Clamp(widget.Top + widget.Height / 2, screen.Top, screen.Bottom - 1);
        // Another monitor covering the point just outside an edge at the widget's clamped center
        // height means that edge is shared, not exposed. The comparison uses record value
        // equality, so the screen itself is excluded.
        var leftExposed = !screens.Any(s => s != screen && s.Contains(screen.Left - 1, y));
        var rightExposed = !screens.Any(s => s != screen && s.Contains(screen.Right, y));
        // A widget docks only when at least half its width hangs past an exposed edge: screen left
        // 0, widget left -120 and width 200 gives 120 ≥ 100, so it docks left.
        if (screen.Left - widget.Left >= widget.Width / 2 && leftExposed) return FileZoneEdge.Left;
        if (widget.Right - screen.Right >= widget.Width / 2 && rightExposed) return FileZoneEdge.Right;
        return FileZoneEdge.None;
    }

    internal static EdgeBounds Place(EdgeBounds work, double width, double height,
        double xFraction, double yFraction, FileZoneEdge edge, bool collapsed)
    {
        // Non-finite sizes default to 320 × 600. Sizes are then limited to between 1 and the work
        // area size.
        width = Math.Clamp(double.IsFinite(width) ? width : 320,
            1, Math.Max(1, work.Width));
        height = Math.Clamp(double.IsFinite(height) ? height : 600,
            1, Math.Max(1, work.Height));
        var x = Unit(xFraction);
        var y = Unit(yFraction);
        // A docked window sits flush with its edge and xFraction is ignored; otherwise the
        // fraction spreads the free width: a work width of 1920 with width 320 at 0.5 gives left
        // 800.
        var left = edge switch
        {
            FileZoneEdge.Left => work.Left,
            FileZoneEdge.Right => work.Right - width,
            _ => work.Left + (work.Width - width) * x,
        };
        return new EdgeBounds(left, work.Top + (work.Height - height) * y, width, height);
    }

    internal static double Unit(double value) => double.IsFinite(value)
        ? Math.Clamp(value, 0, 1) : 0;

    private static bool Valid(EdgeBounds b)
        => double.IsFinite(b.Left) && double.IsFinite(b.Top) &&
           double.IsFinite(b.Width) && double.IsFinite(b.Height) &&
           b.Width > 0 && b.Height > 0;
}
