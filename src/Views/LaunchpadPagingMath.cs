/*
 * Paging arithmetic for horizontal swipes. DragOffset turns a finger displacement into the shown
 * offset, rubber-banding past the first and last pages. PageDelta decides on release whether to
 * move by one page. TargetOffset converts that delta into the offset to animate toward.
 */
using System;

namespace SydaFen.Views;
/// <summary>
/// Pure paging arithmetic kept framework-neutral so tests cover the actual
/// Launchpad logic without constructing a WPF window or page grid.
/// </summary>
public static class LaunchpadPagingMath
{
    public const double FlickVelocity = 350; // WPF DIP/s
    public const double CommitRatio = 0.42;

    public static double DragOffset(double dx, int page, int pageCount, double width)
    {
        // With width ≤ 1 or only one page, there is nothing to page, so the offset is 0.
        if (width <= 1 || pageCount <= 1) return 0;
        page = Math.Clamp(page, 0, pageCount - 1);
        if (dx > 0 && page == 0)
            return SpringMath.RubberBandOffset(dx, width);
        if (dx < 0 && page >= pageCount - 1)
            return -SpringMath.RubberBandOffset(-dx, width);
        return Math.Clamp(dx, -width, width);
    }

    public static int PageDelta(double offset, double velocity, int page, int pageCount, double width)
    {
        if (width <= 1 || pageCount <= 1) return 0;
        page = Math.Clamp(page, 0, pageCount - 1);
        int step = 0;
        // A negative offset or velocity moves to the next page. With width 1000, an offset of -420
        // commits and -419 does not, unless velocity is ≤ -350. Clamping at the last page turns
        // the step back into 0.
        if (velocity <= -FlickVelocity || offset <= -width * CommitRatio) step = 1;
        else if (velocity >= FlickVelocity || offset >= width * CommitRatio) step = -1;
        return Math.Clamp(page + step, 0, pageCount - 1) - page;
    }

    /// <summary>
    /// A delta of 1 gives -width, sliding the next page in from the right.
    /// </summary>
    public static double TargetOffset(int delta, double width)
        => delta == 0 ? 0 : -Math.Sign(delta) * Math.Max(0, width);
}
