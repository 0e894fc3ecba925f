/*
 * Draws rectangle, ellipse, line and arrow annotations spanned by Start and End; an arrow can
 * instead bend as a quadratic Bezier through a control point. Bounds, Draw, HitTest and HitsLasso
 * branch on the tool fixed at construction. For arrows they share ArrowHeadLength and ArrowWings,
 * so the head that is drawn is the same one that is boxed and hit-tested. The control point
 * follows DefaultCurveControl until it is assigned or a transform pins it. Snapshots keep the raw
 * control with its set flag, and ApplyTransform always maps from such a snapshot.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace SydaFen.Views.Snip;

/// <summary>矩形 / 圆 / 直线 / 箭头（箭头可直线或抛物线二次贝塞尔曲线，手绘粗笔）。</summary>
public sealed class ShapeAnnotation : SnipAnnotation
{
    private readonly SnipTool _tool;

    /// <summary>矩形 / 圆 / 直线 / 箭头的两个端点。</summary>
    public Point Start, End;

    /// <summary>箭头曲线的贝塞尔控制点（曲率可在绘制后精细调整）。</summary>
    private Point _control;
    /// <summary>
    /// While this is false, _control is ignored and Control derives the default arc from the
    /// current endpoints, so the bend follows the ends as they move.
    /// </summary>
    private bool _hasControl;

    /// <summary>直线虚线模式。矩形 / 圆忽略。</summary>
    public bool IsDashed { get; set; }

    /// <summary>箭头曲线模式：直线 ↔ 二次贝塞尔抛物线弯曲箭头。</summary>
    public bool IsCurved { get; set; }

    /// <summary>曲率控制点（箭头曲线模式）。未显式设置时返回与 <see cref="DefaultCurveControl"/> 相同的默认弧心。</summary>
    public Point Control
    {
        get => _hasControl ? _control : DefaultCurveControl(Start, End);
        set { _control = value; _hasControl = true; }
    }

    public ShapeAnnotation(SnipTool tool, Point start, Point end)
    {
        _tool = tool;
        Start = start;
        End = end;
    }

    public override SnipTool Tool => _tool;

    /// <summary>箭头含箭头头：最小盒会截断它们。</summary>
    public override Rect Bounds
    {
        get
        {
            // Arrows need more than the endpoint box, because the wings reach back from the tip
            // and a curve can bulge past its ends.
            if (_tool == SnipTool.Arrow)
            {
                var b = new Rect(Start, End);
                if (IsCurved)
                {
                    var ctrl = Control;
                    IncludeQuadExtrema(ref b, Start, ctrl, End);   // 曲线真实峰值可能超出端点盒
                    // The wings follow the curve's end tangent, which runs from the control point
                    // to End; if those two coincide, the chord from Start is used instead, exactly
                    // as in drawing and hit testing.
                    var (curvWing1, curvWing2) = ArrowWings((End - ctrl).Length >= 0.01 ? ctrl : Start, End, ArrowHeadLength(Width));
                    b.Union(curvWing1);
                    b.Union(curvWing2);
                }
                else if ((End - Start).Length >= 0.01)
                {
                    var (wing1, wing2) = ArrowWings(Start, End, ArrowHeadLength(Width));
                    b.Union(wing1);
                    b.Union(wing2);
                }
                return b;
            }
            // Rect(Start, End) normalizes any drag direction, so the box is valid even when End
            // lies above or to the left of Start.
            return new Rect(Start, End);
        }
    }

    /// <summary>把二次贝塞尔曲线在 X / Y 上的极值点并入包围盒。</summary>
    private static void IncludeQuadExtrema(ref Rect b, Point p0, Point p1, Point p2)
    {
        // Finds where the curve's derivative on one axis is zero: t = (a − ctrl)/(a − 2·ctrl + f).
        // Example: a=0, ctrl=10, f=0 gives t=0.5 and Eval x=5, so the real peak lies halfway to
        // the control point, not at it. A near-zero denominator, or a t outside (0,1), leaves the
        // extreme at an endpoint, which is already in the box.
        static double? ExtremumT(double a, double ctrl, double f)
        {
            var denom = a - 2 * ctrl + f;
            if (Math.Abs(denom) <= 1e-6) return null;
            var t = (a - ctrl) / denom;
            return t > 0 && t < 1 ? t : null;
        }
        Point Eval(double t)
        {
            var u = 1 - t;
            return new Point(
                u * u * p0.X + 2 * u * t * p1.X + t * t * p2.X,
                u * u * p0.Y + 2 * u * t * p1.Y + t * t * p2.Y);
        }
        if (ExtremumT(p0.X, p1.X, p2.X) is double tx) b.Union(Eval(tx));
        if (ExtremumT(p0.Y, p1.Y, p2.Y) is double ty) b.Union(Eval(ty));
    }

    public override void Draw(DrawingContext dc)
    {
        // Only Line honours IsDashed; rectangles, ellipses and arrows are drawn solid whatever the
        // flag says.
        var dashed = _tool == SnipTool.Line && IsDashed;
        var pen = CreatePen(1, null, dashed);
        switch (_tool)
        {
            case SnipTool.Rect:
                dc.DrawRectangle(null, pen, new Rect(Start, End));
                break;
            case SnipTool.Ellipse:
                var er = new Rect(Start, End);
                dc.DrawEllipse(null, pen, new Point((er.Left + er.Right) / 2, (er.Top + er.Bottom) / 2),
                    er.Width / 2, er.Height / 2);
                break;
            case SnipTool.Line:
                dc.DrawLine(pen, Start, End);
                break;
            case SnipTool.Arrow:
                {
                    // The head length is max(10, 3.2·width), so width 2 gives 10 and width 5 gives
                    // 16.
                    var len = ArrowHeadLength(Width);
                    if (IsCurved)
                    {
                        DrawCurvedArrow(dc, pen, Start, Control, End, len);
                    }
                    else
                    {
                        DrawArrow(dc, pen, Start, End, len);
                    }
                }
                break;
        }
    }

    /// <summary>箭头头长度（直线 / 曲线共用，保证曲率变化时尾翼几何一致）。</summary>
    public static double ArrowHeadLength(double width) => Math.Max(10, width * 3.2);

    /// <summary>
    /// 抛物线弯曲箭头的默认弧心：垂直于起终连线、落在线段一侧（像实物抛出的轨迹）；
    /// <paramref name="flip"/> 翻到另一侧。
    /// </summary>
    public static Point DefaultCurveControl(Point start, Point end, bool flip = false)
    {
        var d = end - start;
        var len = d.Length;
        if (len < 0.001) return start;                            // 退化：起终重合 → 弧心回退端点
        var n = new Vector(d.Y / len, -d.X / len);                // 垂直于端线的单位法向（y 向下坐标系）
        // 按笔画主导轴统一法向的侧向：
        //   横向主导（|dx|≥|dy|）→ 弧心在上侧 → 若落到下侧（ny>0，y 下为正）就翻到上侧；
        //   纵向主导（|dy|>|dx|）→ 弧心朝左   → 若朝右（nx<0）就翻到左侧。
        if (Math.Abs(d.X) >= Math.Abs(d.Y) && n.Y > 0) n = -n;
        else if (Math.Abs(d.Y) > Math.Abs(d.X) && n.X < 0) n = -n;
        // The flip is applied after the side is normalized, so it always yields the mirror of the
        // default side.
        if (flip) n = -n;
        // The control point sits 0.45 chord lengths off the midpoint. For (0,0)→(100,0), n=(0,−1)
        // is kept and the result is (50,−45). The reverse stroke starts with n=(0,1), gets
        // flipped, and lands on the same (50,−45). A vertical stroke (0,0)→(0,100) keeps n=(1,0)
        // and gives (45,50).
        return new Point((start.X + end.X) / 2, (start.Y + end.Y) / 2) + n * (len * 0.45);
    }

    /// <summary>二次贝塞尔采样（hit-test / 套索用；渲染为原生 BezierTo，更平滑）。</summary>
    public static List<Point> SampleQuadraticBezier(Point p0, Point p1, Point p2, int steps = 16)
    {
        // At least two steps are used, and the list holds steps+1 points including both ends, so
        // the default of 16 yields 17 points and 16 chords.
        steps = Math.Max(2, steps);
        var pts = new List<Point>(steps + 1);
        for (int i = 0; i <= steps; i++)
        {
            var t = (double)i / steps;
            var u = 1 - t;
            pts.Add(new Point(
                u * u * p0.X + 2 * u * t * p1.X + t * t * p2.X,
                u * u * p0.Y + 2 * u * t * p1.Y + t * t * p2.Y));
        }
        return pts;
    }

    public static void DrawArrow(DrawingContext dc, Pen pen, Point from, Point to, double headLen)
    {
        dc.DrawLine(pen, from, to);
        var (wing1, wing2) = ArrowWings(from, to, headLen);
        dc.DrawLine(pen, to, wing1);
        dc.DrawLine(pen, to, wing2);
    }

    /// <summary>
    /// 二次贝塞尔弯曲箭头（手绘粗笔）；箭头朝向由 <paramref name="control"/> →
    /// <paramref name="to"/> 决定。
    /// </summary>
    public static void DrawCurvedArrow(DrawingContext dc, Pen pen, Point from, Point control, Point to, double headLen)
    {
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            // The figure is neither filled nor closed, so only the open stroke is drawn, and it is
            // frozen before drawing.
            ctx.BeginFigure(from, false, false);
            ctx.QuadraticBezierTo(control, to, isStroked: true, isSmoothJoin: true);
        }
        geo.Freeze();
        dc.DrawGeometry(null, pen, geo);
        // 切线终点方向（控制点贴近终点时退化的方向兜底）
        var (wing1, wing2) = ArrowWings((to - control).Length >= 0.01 ? control : from, to, headLen);
        dc.DrawLine(pen, to, wing1);
        dc.DrawLine(pen, to, wing2);
    }

    /// <summary>箭头的两尾翼端点（直线 / 曲线共用）。</summary>
    public static (Point, Point) ArrowWings(Point from, Point to, double headLen)
    {
        var d = to - from;
        // A zero-length direction collapses both wings onto the tip, so no head shows.
        if (d.Length < 0.01) return (to, to);
        var ang = Math.Atan2(d.Y, d.X);

        Point Wing(double a) => new Point(
            to.X - headLen * Math.Cos(a),
            to.Y - headLen * Math.Sin(a));

        // The wings lie headLen back from the tip, 0.46 radians either side of the shaft; an arrow
        // pointing right to (100,0) with headLen 10 gets wings near (91.0, 4.4) and (91.0, −4.4).
        return (Wing(ang - 0.46), Wing(ang + 0.46));
    }

    public override bool HitTest(Point phys, double tol)
    {
        // The tolerance is never less than the stroke width, so thick strokes can be grabbed
        // anywhere along their visible width.
        var tolW = Math.Max(tol, Width);
        if (_tool == SnipTool.Line)
        {
            return DistanceToSegment(phys, Start, End) <= tolW;
        }
        if (_tool == SnipTool.Arrow)
        {
            if (IsCurved)
            {
                var ctrl = Control;
                var pts = SampleQuadraticBezier(Start, ctrl, End);
                for (int i = 1; i < pts.Count; i++)
                {
                    if (DistanceToSegment(phys, pts[i - 1], pts[i]) <= tolW) return true;
                }
                var (wing1, wing2) = ArrowWings((End - ctrl).Length >= 0.01 ? ctrl : Start, End, ArrowHeadLength(Width));
                return DistanceToSegment(phys, End, wing1) <= tolW || DistanceToSegment(phys, End, wing2) <= tolW;
            }
            var headLen = ArrowHeadLength(Width);
            var (wingA, wingB) = ArrowWings(Start, End, headLen);
            return DistanceToSegment(phys, Start, End) <= tolW
                || DistanceToSegment(phys, End, wingA) <= tolW
                || DistanceToSegment(phys, End, wingB) <= tolW;
        }
        return base.HitTest(phys, tol);
    }

    public override bool HitsLasso(IReadOnlyList<Point> polygon)
    {
        // Bounds already includes the arrow wings and curve peaks, so this box test covers the
        // whole drawn shape.
        if (polygon.Count < 3 || !Bounds.IntersectsWith(PolygonBounds(polygon))) return false;
        switch (_tool)
        {
            case SnipTool.Rect:
                var r = new Rect(Start, End);
                // The rectangle is tested as its four corners joined into a closed outline.
                return PolylineHitsPolygon(
                    new[] { new Point(r.Left, r.Top), new Point(r.Right, r.Top), new Point(r.Right, r.Bottom), new Point(r.Left, r.Bottom) },
                    polygon, closed: true);
            case SnipTool.Ellipse:
                var er = new Rect(Start, End);
                const int es = 16;
                double cx = (er.Left + er.Right) / 2, cy = (er.Top + er.Bottom) / 2, rx = er.Width / 2, ry = er.Height / 2;
                var ring = new List<Point>(es);
                for (int i = 0; i < es; i++)
                {
                    var a = i * Math.PI * 2 / es;
                    ring.Add(new Point(cx + rx * Math.Cos(a), cy + ry * Math.Sin(a)));
                }
                return PolylineHitsPolygon(ring, polygon, closed: true);
            case SnipTool.Line:
                return PolylineHitsPolygon(new[] { Start, End }, polygon, closed: false);
            case SnipTool.Arrow:
                if (IsCurved)
                {
                    var ctrl = Control;
                    if (PolylineHitsPolygon(SampleQuadraticBezier(Start, ctrl, End), polygon, closed: false))
                        return true;
                    var (wing1, wing2) = ArrowWings((End - ctrl).Length >= 0.01 ? ctrl : Start, End, ArrowHeadLength(Width));
                    // The head is tested as one open wing–tip–wing polyline, using the same wing
                    // fallback as drawing.
                    return PolylineHitsPolygon(new[] { wing1, End, wing2 }, polygon, closed: false);
                }
                var (wA, wB) = ArrowWings(Start, End, ArrowHeadLength(Width));
                return PolylineHitsPolygon(new[] { Start, End }, polygon, closed: false)
                    || PolylineHitsPolygon(new[] { wA, End, wB }, polygon, closed: false);
        }
        return base.HitsLasso(polygon);
    }

    /// <summary>
    /// The raw _control and its set flag are saved rather than the Control property, so restoring
    /// an unset control lets it follow the endpoints again.
    /// </summary>
    public override SnipAnnotationState CaptureState() => new ShapeState(Start, End, _control, _hasControl, Width);

    public override void RestoreState(SnipAnnotationState state)
    {
        if (state is not ShapeState s) return;
        Start = s.Start;
        End = s.End;
        _control = s.Control;
        _hasControl = s.HasControl;
        Width = s.Width;
    }

    public override void ApplyTransform(SnipAnnotationState origin, Rect srcBounds, Rect dstBounds, double uniformScale)
    {
        if (origin is not ShapeState s) return;
        Start = MapPoint(s.Start, srcBounds, dstBounds);
        End = MapPoint(s.End, srcBounds, dstBounds);
        // A curved arrow has its snapshot control point mapped and pinned, so the bend stretches
        // with the box in the same way as the endpoints.
        if (IsCurved)
        {
            var c0 = s.HasControl ? s.Control : DefaultCurveControl(s.Start, s.End);
            _control = MapPoint(c0, srcBounds, dstBounds);
            _hasControl = true;
        }
        // The stroke width changes only under a uniform scale, clamped to 1–64; otherwise the
        // snapshot width is kept.
        Width = uniformScale > 0 ? Math.Clamp(s.Width * uniformScale, 1, 64) : s.Width;
    }

    public static double DistanceToSegment(Point p, Point a, Point b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lenSq = dx * dx + dy * dy;
        // A segment of near-zero length reduces to the distance from point a.
        if (lenSq < 1e-9) return (p - a).Length;
        var t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq;
        // Clamping t projects onto the segment instead of the infinite line: with a=(0,0) and
        // b=(10,0), p=(5,5) gives t=0.5 and distance 5, while p=(15,0) gives t=1.5, clamped to 1,
        // which is distance 5 from b.
        t = Math.Clamp(t, 0, 1);
        var proj = new Point(a.X + t * dx, a.Y + t * dy);
        return (p - proj).Length;
    }

    public sealed record ShapeState(Point Start, Point End, Point Control, bool HasControl, double Width) : SnipAnnotationState;
}
