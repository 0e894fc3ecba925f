/*
 * Two custom-drawn elements for the disk pages. The activity bar paints a rounded track, a filled
 * part whose length is a clamped fraction of the width, and, while running, a translucent band
 * that sweeps across. That sweep is driven by the per-frame Rendering event and timed by a
 * stopwatch. The doughnut paints a ring track and then one arc per positive segment, each sized by
 * its share of the segment total. The arcs start at the top and go clockwise in the order they
 * were given. Both elements redraw only through InvalidateVisual.
 */
using System.Windows;
using System.Windows.Media;

namespace SydaFen.Views.Hub;

/// <summary>
/// Thin progress strip of the clean and disk pages: a filled part for known progress and a moving
/// band while work runs.
/// </summary>
public sealed class DiskScanActivityBar : FrameworkElement
{
    /// <summary>
    /// Always kept within 0 to 1; SetProgress clamps it and Reset sets it back to 0.
    /// </summary>
    private double _fraction;
    private bool _running;
    private readonly System.Diagnostics.Stopwatch _clock = new();

    /// <summary>
    /// Leaving the tree stops the animation, so the element no longer redraws every frame while it
    /// is not shown.
    /// </summary>
    public DiskScanActivityBar() => Unloaded += (_, _) => SetRunning(false);

    public void Reset() { _fraction = 0; InvalidateVisual(); }

    public void SetProgress(double fraction)
    {
        // NaN and infinities become 0; for example 1.3 becomes 1 and -0.2 becomes 0.
        _fraction = double.IsFinite(fraction) ? Math.Clamp(fraction, 0, 1) : 0;
        InvalidateVisual();
    }

    public void SetRunning(bool running)
    {
        // Without this guard, a repeated SetRunning(true) would add a second Rendering handler and
        // restart the sweep.
        if (_running == running) return;
        _running = running;
        // Restarting the clock puts the band back at its starting point, just off the left edge.
        if (running) { _clock.Restart(); CompositionTarget.Rendering += OnRenderTick; }
        else { _clock.Stop(); CompositionTarget.Rendering -= OnRenderTick; }
        InvalidateVisual();
    }

    /// <summary>
    /// Each frame only asks for a redraw; the band's position comes from the elapsed clock time,
    /// not from a frame count.
    /// </summary>
    private void OnRenderTick(object? sender, EventArgs e) => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Nothing is drawn before layout has given the element a size.
        if (w <= 0 || h <= 0) return;
        var track = TryFindResource("Desktop.Border") as Brush ?? new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
        var fill = TryFindResource("Desktop.Action") as Brush ?? new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB));
        // A corner radius of half the height makes both ends fully round.
        dc.DrawRoundedRectangle(track, null, new Rect(0, 0, w, h), h / 2, h / 2);
        if (_fraction > 0) dc.DrawRoundedRectangle(fill, null, new Rect(0, 0, w * _fraction, h), h / 2, h / 2);
        if (_running)
        {
            // A band a quarter wide sweeps across every 1.6 seconds.
            double band = w / 4, t = _clock.Elapsed.TotalSeconds % 1.6 / 1.6;
            // t runs from 0 to 1 each cycle, so x moves from -band to w. With w = 400 the band is
            // 100 wide; at 0.8 s, t = 0.5 and x = -100 + 500 * 0.5 = 150, so the band covers 150
            // to 250.
            double x = -band + (w + band) * t;
            dc.PushOpacity(0.55);
            // The rectangle is clipped to the track at both ends: at x = -50 it is drawn from 0
            // with width 50, and its width never goes below 0.
            dc.DrawRoundedRectangle(fill, null, new Rect(Math.Max(0, x), 0, Math.Max(0, Math.Min(w, x + band) - Math.Max(0, x)), h), h / 2, h / 2);
            dc.Pop();
        }
    }
}

/// <summary>Ring chart of the disk categories: one arc per segment, in the given order.</summary>
public sealed class DiskDoughnut : FrameworkElement
{
    private IReadOnlyList<(long Value, Brush Brush)> _segments = Array.Empty<(long, Brush)>();

    public void SetSegments(IEnumerable<(long Value, Brush Brush)> segments)
    {
        // The sequence is copied into an array once, so drawing does not enumerate the caller's
        // source again.
        _segments = segments.ToArray();
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double size = Math.Min(ActualWidth, ActualHeight);
        // At 20 px or less, nothing is drawn, not even the track.
        if (size <= 20) return;
        // The stroke is at least 8 px, or an eighth of the size. The radius is pulled in by half
        // the stroke so the ring stays inside the box; at size 200 the stroke is 25 and the radius
        // 87.5.
        double stroke = Math.Max(8, size / 8), radius = size / 2 - stroke / 2;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        var track = TryFindResource("Desktop.Border") as Brush ?? new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
        dc.DrawEllipse(null, new Pen(track, stroke), center, radius, radius);
        // Negative values count as zero. With an empty list or an all-zero list, only the track is
        // drawn.
        double total = _segments.Sum(s => (double)Math.Max(0, s.Value));
        if (total <= 0) return;
        // In screen coordinates, with y pointing down, -90 degrees is the top of the ring and
        // angles grow clockwise.
        double start = -90;
        foreach (var (value, brush) in _segments)
        {
            if (value <= 0) continue;
            // Each sweep is the segment's share of 360; values 3 and 1 give 270 and 90 degrees.
            double sweep = value / total * 360;
            // The cap keeps a single full segment from starting and ending on the same point,
            // where the arc would draw nothing. The uncapped sweep still advances the start angle.
            DrawArc(dc, center, radius, start, Math.Min(sweep, 359.99), new Pen(brush, stroke));
            start += sweep;
        }
    }

    private static void DrawArc(DrawingContext dc, Point c, double r, double startDeg, double sweepDeg, Pen pen)
    {
        Point At(double deg) => new(c.X + r * Math.Cos(deg * Math.PI / 180), c.Y + r * Math.Sin(deg * Math.PI / 180));
        var figure = new PathFigure { StartPoint = At(startDeg), IsClosed = false };
        // The large-arc flag is set above 180 degrees so the arc takes the long way round between
        // its two end points.
        figure.Segments.Add(new ArcSegment(At(startDeg + sweepDeg), new Size(r, r), 0, sweepDeg > 180, SweepDirection.Clockwise, true));
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        dc.DrawGeometry(null, pen, geometry);
    }
}
