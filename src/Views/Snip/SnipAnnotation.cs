/*
 * Base type for snip annotations: each subclass draws itself, reports its bounds and captures its
 * state as a record, so a TransformRecord can hold one item's state before and after a change.
 * ApplyTransform receives a previously captured state plus source and destination rectangles, and
 * MapPoint helps map points between them. Point hit testing defaults to a padded bounding box.
 * Lasso hits first reject by bounding box, then run a rectangle-versus-polygon test built on the
 * even-odd point test and segment intersection helpers, which subclasses can also use.
 */
using System.Windows;
using System.Windows.Media;

namespace SydaFen.Views.Snip;

/// <summary>标注状态（不同 Tool 实现不同的 State，由各自的 ApplyTransform 解释）。</summary>
public abstract record SnipAnnotationState;

/// <summary>一次变换的记录：标注对象及其变换前后的状态。</summary>
public sealed record TransformRecord(SnipAnnotation Item, SnipAnnotationState Before, SnipAnnotationState After);

/// <summary>标注图形抽象基类：画图 + 命中 + 状态 + 变换。</summary>
public abstract class SnipAnnotation
{
    /// <summary>
    /// Default stroke colour and width; Width also sets the minimum hit-test padding.
    /// </summary>
    public Color Color = Color.FromRgb(0xE8, 0x46, 0x3A);
    public double Width = 4;

    public abstract SnipTool Tool { get; }
    /// <summary>标注的包围盒。</summary>
    public abstract Rect Bounds { get; }

    /// <summary>在 dc 上画出当前状态。</summary>
    public abstract void Draw(DrawingContext dc);

    // ==================== 状态 ====================

    public abstract SnipAnnotationState CaptureState();
    public abstract void RestoreState(SnipAnnotationState state);

    /// <summary>以 origin 状态为基准，把标注从 srcBounds 变换到 dstBounds。</summary>
    public abstract void ApplyTransform(SnipAnnotationState origin, Rect srcBounds, Rect dstBounds, double uniformScale);

    // ==================== 命中 ====================

    public virtual bool HitTest(Point phys, double tol) => ExpandedBounds(tol).Contains(phys);
    public virtual bool HitsLasso(IReadOnlyList<Point> polygon)
    {
        // Fewer than three lasso points enclose no area, and empty bounds never hit.
        if (polygon.Count < 3 || Bounds.IsEmpty) return false;
        // Cheap bounding-box rejection before the exact polygon test.
        var poly = PolygonBounds(polygon);
        return Bounds.IntersectsWith(poly) && RectHitsPolygon(Bounds, polygon);
    }

    protected Rect ExpandedBounds(double tol)
    {
        var rect = Bounds;
        // Padding by at least the stroke width keeps the whole visible stroke clickable. With tol
        // 3 and Width 4, a 100x50 box becomes 108x58.
        double pad = Math.Max(tol, Width);
        rect.Inflate(pad, pad);
        return rect;
    }

    protected Pen CreatePen(double alpha = 1, double? width = null, bool dashed = false)
    {
        var color = Color;
        // Alpha is replaced only below 1; 0.5 gives byte 127.
        if (alpha < 1) color = Color.FromArgb((byte)(alpha * 255), color.R, color.G, color.B);
        var brush = new SolidColorBrush(color);
        // Frozen brushes and pens are immutable, which makes them cheaper to render.
        brush.Freeze();
        var pen = new Pen(brush, width ?? Width)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        if (dashed)
        {
            // WPF dash lengths are multiples of pen thickness, so the pattern scales with the
            // width.
            pen.DashStyle = new DashStyle(new double[] { 2.8, 2.8 }, 0);
            pen.DashCap = PenLineCap.Round;
        }
        pen.Freeze();
        return pen;
    }

    /// <summary>把点从源矩形映射到目标矩形：尺寸不变时直接平移；源矩形宽或高过小时该方向按中心平移。</summary>
    protected static Point MapPoint(Point p, Rect src, Rect dst)
    {
        const double eps = 1e-6;
        // For equal sizes the point is only translated, which avoids scaling round-off.
        if (Math.Abs(dst.Width - src.Width) < eps && Math.Abs(dst.Height - src.Height) < eps)
            return new Point(p.X + (dst.X - src.X), p.Y + (dst.Y - src.Y));

        // Mapping src X 10, width 100 to dst X 50, width 200 sends 60 to 150. Below a width of 2,
        // the point keeps its offset from the source centre, applied to the destination centre.
        double x = src.Width >= 2 ? dst.X + (p.X - src.X) * (dst.Width / src.Width) : dst.X + dst.Width / 2 + (p.X - (src.X + src.Width / 2));
        double y = src.Height >= 2 ? dst.Y + (p.Y - src.Y) * (dst.Height / src.Height) : dst.Y + dst.Height / 2 + (p.Y - (src.Y + src.Height / 2));
        return new Point(x, y);
    }

    protected static Rect ComputePointsBounds(IReadOnlyList<Point> points)
    {
        if (points.Count == 0) return Rect.Empty;
        // A rectangle from the same point twice has zero size there; each Union then grows it.
        var rect = new Rect(points[0], points[0]);
        for (int i = 1; i < points.Count; i++) rect.Union(points[i]);
        return rect;
    }

    /// <summary>多边形包围框。</summary>
    public static Rect PolygonBounds(IReadOnlyList<Point> points) => ComputePointsBounds(points);

    /// <summary>射线法判定点是否在多边形内（奇偶规则）。</summary>
    public static bool PointInPolygon(Point p, IReadOnlyList<Point> polygon)
    {
        if (polygon.Count < 3) return false;
        bool inside = false;
        // j trails i, so every consecutive pair is an edge, including the closing edge from the
        // last point back to the first.
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var a = polygon[i]; var b = polygon[j];
            // Only edges that straddle p's horizontal line count, which also guarantees a.Y != b.Y
            // for the division. For the square (0,0)-(10,10) and p = (5,5), only the edge at x =
            // 10 lies right of p, so it toggles once and p is inside.
            if ((a.Y > p.Y) != (b.Y > p.Y) &&
                p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>跨立实验判定：两线段是否相交（共线重叠算相交）。</summary>
    public static bool SegmentsIntersect(Point a, Point b, Point c, Point d)
    {
        static double Cross(Point o, Point u, Point v) => (u.X - o.X) * (v.Y - o.Y) - (u.Y - o.Y) * (v.X - o.X);
        static bool OnSegment(Point p, Point q, Point r) =>
            r.X >= Math.Min(p.X, q.X) - 1e-6 && r.X <= Math.Max(p.X, q.X) + 1e-6 &&
            r.Y >= Math.Min(p.Y, q.Y) - 1e-6 && r.Y <= Math.Max(p.Y, q.Y) + 1e-6;

        // If the segments' bounding boxes are disjoint (with 1e-6 slack), they cannot intersect.
        if (Math.Max(a.X, b.X) < Math.Min(c.X, d.X) - 1e-6 || Math.Max(c.X, d.X) < Math.Min(a.X, b.X) - 1e-6 ||
            Math.Max(a.Y, b.Y) < Math.Min(c.Y, d.Y) - 1e-6 || Math.Max(c.Y, d.Y) < Math.Min(a.Y, b.Y) - 1e-6)
            return false;

        // Each cross product's sign tells which side of a line the other segment's endpoint lies
        // on.
        double d1 = Cross(a, b, c), d2 = Cross(a, b, d), d3 = Cross(c, d, a), d4 = Cross(c, d, b);
        // A strict straddle in both directions is a proper crossing.
        if (((d1 > 1e-6 && d2 < -1e-6) || (d1 < -1e-6 && d2 > 1e-6)) &&
            ((d3 > 1e-6 && d4 < -1e-6) || (d3 < -1e-6 && d4 > 1e-6)))
            return true;
        // Collinear or touching endpoints count as hits when they lie within the other segment's
        // extent.
        if (Math.Abs(d1) <= 1e-6 && OnSegment(a, b, c)) return true;
        if (Math.Abs(d2) <= 1e-6 && OnSegment(a, b, d)) return true;
        if (Math.Abs(d3) <= 1e-6 && OnSegment(c, d, a)) return true;
        if (Math.Abs(d4) <= 1e-6 && OnSegment(c, d, b)) return true;
        return false;
    }

    /// <summary>折线与多边形相交：任一折线顶点落入多边形，或任一折线线段与多边形某边相交。closed=true 时首尾线段也参与判定。</summary>
    public static bool PolylineHitsPolygon(IReadOnlyList<Point> polyline, IReadOnlyList<Point> polygon, bool closed = false)
    {
        if (polyline.Count == 0 || polygon.Count < 3) return false;
        foreach (var P in polyline)
            if (PointInPolygon(P, polygon)) return true;
        // An open polyline has Count-1 segments; closing it adds the last-to-first edge through
        // the modulo.
        int n = closed ? polyline.Count : polyline.Count - 1;
        for (int i = 0; i < n; i++)
        {
            var A = polyline[i]; var B = polyline[(i + 1) % polyline.Count];
            for (int j = 0; j < polygon.Count; j++)
            {
                var C = polygon[j]; var D = polygon[(j + 1) % polygon.Count];
                if (SegmentsIntersect(A, B, C, D)) return true;
            }
        }
        return false;
    }

    /// <summary>矩形与多边形相交：多边形首个顶点落入矩形，或矩形的 3×3 采样点落入多边形，或矩形边与多边形相交。</summary>
    protected static bool RectHitsPolygon(Rect rect, IReadOnlyList<Point> polygon)
    {
        // Catches a polygon lying inside the rectangle; callers must pass a non-empty polygon.
        if (rect.Contains(polygon[0])) return true;
        // Samples the corners, edge midpoints and centre, which catches a rectangle lying inside
        // the polygon.
        for (int ix = 0; ix <= 2; ix++)
            for (int iy = 0; iy <= 2; iy++)
                if (PointInPolygon(new Point(rect.Left + rect.Width * ix / 2, rect.Top + rect.Height * iy / 2), polygon)) return true;
        // This handles the remaining case, where edges cross but no sampled point lies inside the
        // other shape.
        var corners = new[] { new Point(rect.Left, rect.Top), new Point(rect.Right, rect.Top), new Point(rect.Right, rect.Bottom), new Point(rect.Left, rect.Bottom) };
        return PolylineHitsPolygon(corners, polygon, closed: true);
    }
}
