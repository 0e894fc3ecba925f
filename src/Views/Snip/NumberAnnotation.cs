/*
 * Draws a filled, numbered disc and supports hit testing, lasso selection, undo snapshots and
 * resizing for it. Position and size live in the Center and Radius fields. CaptureState copies
 * them, with Number, into a NumberState record. RestoreState reads that record back, and
 * ApplyTransform treats it as the fixed origin, so a drag-resize is recomputed from the starting
 * values instead of compounding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace SydaFen.Views.Snip;

/// <summary>编号标注（序号圆）：一个带自增序号的实心圆徽标。</summary>
public sealed class NumberAnnotation : SnipAnnotation
{
    /// <summary>圆心（物理坐标）。</summary>
    public Point Center;

    /// <summary>圆半径（物理坐标）。</summary>
    public double Radius = 16;

    /// <summary>序号（1 开始）。</summary>
    public int Number { get; set; } = 1;

    public override SnipTool Tool => SnipTool.Number;

    public override Rect Bounds => new(Center.X - Radius, Center.Y - Radius, Radius * 2, Radius * 2);

    /// <summary>按笔粗换算默认半径（8 + 2.5·粗细）。</summary>
    public static double RadiusFromWidth(double widthPhys) => Math.Clamp(widthPhys * 2.5 + 8, 12, 56);

    public override void Draw(DrawingContext dc)
    {
        var fill = new SolidColorBrush(Color);
        fill.Freeze();
        var ring = new Pen(Brushes.White, Math.Max(1.5, Radius * 0.14));
        ring.Freeze();
        dc.DrawEllipse(fill, ring, Center, Radius, Radius);

        // 文字颜色按笔色明度反相（黄 / 白等浅色 → 深字；其余 → 白字）
        var lum = 0.299 * Color.R + 0.587 * Color.G + 0.114 * Color.B;
        // When the weighted brightness of the fill is above 185, the digits switch to near-black
        // so they stay readable on light colours.
        var textBrush = new SolidColorBrush(lum > 185 ? Color.FromRgb(26, 26, 26) : Colors.White);
        textBrush.Freeze();

        var text = Number.ToString(CultureInfo.InvariantCulture);
        // The font shrinks as digits are added so the text fits inside the circle; at radius 16,
        // one digit is 19.84, two are 16.96, and three or more are 14.4.
        var pt = Number >= 100 ? Radius * 0.9 : Number >= 10 ? Radius * 1.06 : Radius * 1.24;
        var ft = new FormattedText(
            text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Microsoft YaHei UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
            pt, textBrush, 1.0);
        dc.DrawText(ft, new Point(Center.X - ft.Width / 2, Center.Y - ft.Height / 2));
    }

    /// <summary>
    /// Any point on the solid disc counts as a hit, not just the outline, and tol widens the
    /// radius.
    /// </summary>
    public override bool HitTest(Point phys, double tol) => (phys - Center).Length <= Radius + tol;

    public override bool HitsLasso(IReadOnlyList<Point> polygon)
    {
        // The bounding-box test rejects distant lassos before any polygon math, and fewer than
        // three points cannot enclose anything.
        if (polygon.Count < 3 || !Bounds.IntersectsWith(PolygonBounds(polygon))) return false;
        if (PointInPolygon(Center, polygon)) return true;
        // When the centre is outside the lasso, the circle is approximated by a closed ring of 12
        // points and tested against the lasso.
        const int n = 12;
        var ring = new List<Point>(n);
        for (int i = 0; i < n; i++)
        {
            var a = i * Math.PI * 2 / n;
            ring.Add(new Point(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a)));
        }
        return PolylineHitsPolygon(ring, polygon, closed: true);
    }

    public override SnipAnnotationState CaptureState() => new NumberState(Center, Radius, Number);

    public override void RestoreState(SnipAnnotationState state)
    {
        if (state is not NumberState s) return;
        Center = s.Center;
        Radius = s.Radius;
        Number = s.Number;
    }

    public override void ApplyTransform(SnipAnnotationState origin, Rect srcBounds, Rect dstBounds, double uniformScale)
    {
        if (origin is not NumberState s) return;
        Center = MapPoint(s.Center, srcBounds, dstBounds);
        // 未给等比缩放时，取宽 / 高中变化较大一轴的缩放比
        double sx = srcBounds.Width >= 2 ? dstBounds.Width / srcBounds.Width : 1;
        double sy = srcBounds.Height >= 2 ? dstBounds.Height / srcBounds.Height : 1;
        // Example with no uniform scale: mapping a 100×100 source to 150×90 gives sx 1.5 and sy
        // 0.9; 1.5 is further from 1, so radius 16 becomes 24, which stays within the 8 to 120
        // clamp.
        double ratio = uniformScale > 0 ? uniformScale : (Math.Abs(sx - 1) >= Math.Abs(sy - 1) ? sx : sy);
        Radius = Math.Clamp(s.Radius * ratio, 8, 120);
    }

    public sealed record NumberState(Point Center, double Radius, int Number) : SnipAnnotationState;
}
