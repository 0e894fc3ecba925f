using System.Windows;

namespace SydaFen.Views;

/// <summary>Placement of the dock's hover surfaces (window previews) above a dock icon.</summary>
internal static class DockHoverGeometry
{
    /// <summary>
    /// Centres a surface of <paramref name="size"/> over the anchor, <paramref name="gap"/> above
    /// its top edge, and keeps it inside the work area. Example: anchor 500..560 at top 1000, size
    /// 200x120, gap 0 gives left 430, top 880. All values are in DIPs.
    /// </summary>
    public static Rect PlaceAbove(Rect anchor, Size size, Rect work, double gap)
    {
        var left = anchor.Left + anchor.Width / 2 - size.Width / 2;
        left = Math.Clamp(left, work.Left, Math.Max(work.Left, work.Right - size.Width));
        var top = anchor.Top - gap - size.Height;
        top = Math.Clamp(top, work.Top, Math.Max(work.Top, work.Bottom - size.Height));
        return new Rect(left, top, size.Width, size.Height);
    }
}
