namespace SydaFen.Views.Snip;

/// <summary>
/// Shape-based annotations: rectangles, ellipses, lines and arrows — arrows with an
/// optional bend via a draggable bend handle.
///
/// A bent arrow is a quadratic Bezier from <see cref="Start"/> to <see cref="End"/>
/// with <see cref="Control"/> as its control point; without an explicit handle position
/// the control point sits off the segment's midpoint along its normal
/// (see <see cref="DefaultCurveControl"/>). The arrowhead always starts along the curve's
/// final tangent, so it stays anchored on the Control side of <see cref="End"/>.
/// </summary>
public sealed class ShapeAnnotation : SnipAnnotation
{
    private readonly SnipTool _tool;

    public Point Start;
    public Point End;

    /// <summary>Bend control point; meaningful only when <see cref="IsCurved"/> (defaults to <see cref="DefaultCurveControl"/>).</summary>
    private Point _control;
    private bool _hasControl;

    public bool IsDashed { get; set; }

    /// <summary>Arrows can be bent into a quadratic Bezier.</summary>
    public bool IsCurved { get; set; }

    /// <summary>Quadratic Bezier control point — until set explicitly it follows <see cref="DefaultCurveControl"/> for the current endpoints.</summary>
    public Point Control
    {
        // Until a handle position is set, the default is recomputed from the current endpoints on
        // every read, so moving Start or End moves the bend with them.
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

    public override Rect Bounds
    {
        get
        {
            if (_tool == SnipTool.Arrow)
            {
                // The head is folded in so the bounds cover the whole arrow.
                var rect = new Rect(Start, End);
                if (IsCurved)
                {
                    var c = Control;
                    IncludeQuadExtrema(ref rect, Start, c, End);
                    // When the control point sits on End the tangent there is zero, so the head is
                    // aimed along Start→End instead, matching DrawCurvedArrow.
                    var (a, b) = ArrowWings((End - c).Length < 0.01 ? Start : c, End, ArrowHeadLength(Width));
                    rect.Union(a);
                    rect.Union(b);
                }
                else if ((End - Start).Length >= 0.01)
                {
                    var (a, b) = ArrowWings(Start, End, ArrowHeadLength(Width));
                    rect.Union(a);
                    rect.Union(b);
                }
                return rect;
            }
            return new Rect(Start, End);
        }
    }

    /// <summary>Tight on-curve bounds of the quadratic from endpoints <paramref name="p0"/> through control <paramref name="p1"/> to endpoint <paramref name="p2"/> — the curve's finite extreme point along each axis is added when it lies strictly inside (0,1) on that axis.</summary>
    private static void IncludeQuadExtrema(ref Rect b, Point p0, Point p1, Point p2)
    {
        static double? ExtremumT(double a, double ctrl, double f)
        {
            // The derivative of the quadratic is zero at t = (a − ctrl) / (a − 2·ctrl + f); for
            // example a=0, ctrl=10, f=0 gives t = −10 / −20 = 0.5.
            double denom = a - 2 * ctrl + f;
            // A near-zero denominator means the coordinate is linear in t, so the endpoints
            // already bound it.
            if (Math.Abs(denom) <= 1e-6) return null;
            double t = (a - ctrl) / denom;
            // Extrema at t of 0 or 1 are the endpoints, which the rectangle already contains.
            return t > 0 && t < 1 ? t : null;
        }
        Point Eval(double t)
        {
            double u = 1 - t;
            return new Point(u * u * p0.X + 2 * u * t * p1.X + t * t * p2.X,
                             u * u * p0.Y + 2 * u * t * p1.Y + t * t * p2.Y);
        }
        if (ExtremumT(p0.X, p1.X, p2.X) is double tx) b.Union(Eval(tx));
        if (ExtremumT(p0.Y, p1.Y, p2.Y) is double ty) b.Union(Eval(ty));
    }

    public override void Draw(DrawingContext dc)
    {
        // Only lines honour IsDashed; arrows, rectangles and ellipses always draw solid.
        bool dash = _tool == SnipTool.Line && IsDashed;
        var pen = CreatePen(1.0, dashed: dash);
        switch (_tool)
        {
            case SnipTool.Rect:
                dc.DrawRectangle(null, pen, new Rect(Start, End));
                break;
            case SnipTool.Ellipse:
                var r = new Rect(Start, End);
                dc.DrawEllipse(null, pen,
                    new Point((r.Left + r.Right) / 2, (r.Top + r.Bottom) / 2),
                    r.Width / 2, r.Height / 2);
                break;
            case SnipTool.Line:
                dc.DrawLine(pen, Start, End);
                break;
            case SnipTool.Arrow:
                double headLen = ArrowHeadLength(Width);
                if (IsCurved) DrawCurvedArrow(dc, pen, Start, Control, End, headLen);
                else DrawArrow(dc, pen, Start, End, headLen);
                break;
        }
    }

    /// <summary>Single source of truth for arrowhead size: 3.2× the stroke width, never
    /// shorter than 10px.</summary>
    public static double ArrowHeadLength(double width) => Math.Max(10, width * 3.2);

    public static void DrawArrow(DrawingContext dc, Pen pen, Point from, Point to, double headLen)
    {
        // Shaft from `from` to `to`, then the open two-segment head at `to`.
        dc.DrawLine(pen, from, to);
        var (a, b) = ArrowWings(from, to, headLen);
        dc.DrawLine(pen, to, a);
        dc.DrawLine(pen, to, b);
    }

    /// <summary>Draw the bent arrow: a quadratic Bezier from <paramref name="from"/> with
    /// control point <paramref name="control"/> to the head tip at <paramref name="to"/>,
    /// with the same open two-segment head as the straight arrow, aimed along the end of
    /// the curve. When the control point coincides with the tip, the head is aimed along
    /// <paramref name="from"/>→<paramref name="to"/> instead.
    /// </summary>
    public static void DrawCurvedArrow(
        DrawingContext dc, Pen pen,
        Point from, Point control, Point to, double headLen)
    {
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(from, isFilled: false, isClosed: false);
            // A degenerate control (== `from`) collapses the curve to a straight line
            // — no special case needed here; the rendering stays well-defined.
            ctx.QuadraticBezierTo(control, to, isStroked: true, isSmoothJoin: true);
        }
        geo.Freeze();
        dc.DrawGeometry(null, pen, geo);

        // Same fallback as in Bounds and the hit tests, so the head that is drawn matches the head
        // that is hit and bounded.
        var (wingA, wingB) = ArrowWings((to - control).Length < 0.01 ? from : control, to, headLen);
        dc.DrawLine(pen, to, wingA);
        dc.DrawLine(pen, to, wingB);
    }

    /// <summary>The two arrowhead barbs for the head at <paramref name="to"/> along the
    /// incoming direction <paramref name="from"/>→<paramref name="to"/> — shared by
    /// <see cref="DrawArrow"/>, <see cref="DrawCurvedArrow"/>, the bounds and the hit-tests,
    /// so they always match. A zero-length segment returns both wings collapsed onto
    /// <paramref name="to"/>.</summary>
    public static (Point a, Point b) ArrowWings(Point from, Point to, double headLen)
    {
        var d = to - from;
        if (d.Length < 0.01)
            return (to, to);
        // Each wing points back from the tip at ±0.46 rad around the reversed shaft; with headLen
        // 10 along +X the wings land at about (to.X − 8.96, to.Y ∓ 4.44).
        double ang = Math.Atan2(d.Y, d.X);
        Point Wing(double a) => new(to.X - headLen * Math.Cos(a), to.Y - headLen * Math.Sin(a));
        return (Wing(ang - 0.46), Wing(ang + 0.46));
    }

    public override bool HitTest(Point phys, double tol)
    {
        // The hit band is never narrower than the stroke width itself, even when the tolerance is
        // small.
        double pad = Math.Max(tol, Width);
        if (_tool == SnipTool.Line)
            return DistanceToSegment(phys, Start, End) <= pad;
        if (_tool == SnipTool.Arrow)
        {
            if (IsCurved)
            {
                // The shaft: sampled along the same curve Draw() uses, then the head's wings.
                var c = Control;
                // Hit-testing uses the same 16-sample flattening as the lasso, so both agree on
                // where the bent shaft is.
                var samples = SampleQuadraticBezier(Start, c, End);
                for (int i = 1; i < samples.Count; i++)
                    if (DistanceToSegment(phys, samples[i - 1], samples[i]) <= pad) return true;
                var (wa, wb) = ArrowWings((End - c).Length < 0.01 ? Start : c, End, ArrowHeadLength(Width));
                return DistanceToSegment(phys, End, wa) <= pad
                    || DistanceToSegment(phys, End, wb) <= pad;
            }
            var (a, b) = ArrowWings(Start, End, ArrowHeadLength(Width));
            return DistanceToSegment(phys, Start, End) <= pad
                || DistanceToSegment(phys, End, a) <= pad
                || DistanceToSegment(phys, End, b) <= pad;
        }
        // Rectangles and ellipses fall back to the base test.
        return base.HitTest(phys, tol);
    }

    public override bool HitsLasso(IReadOnlyList<Point> polygon)
    {
        // This is a cheap bounding-box rejection before the per-segment test; a polygon with fewer
        // than 3 points encloses nothing.
        if (polygon.Count < 3 || !Bounds.IntersectsWith(PolygonBounds(polygon)))
            return false;
        switch (_tool)
        {
            case SnipTool.Rect:
            {
                var r = new Rect(Start, End);
                var corners = new[]
                {
                    new Point(r.Left, r.Top), new Point(r.Right, r.Top),
                    new Point(r.Right, r.Bottom), new Point(r.Left, r.Bottom),
                };
                return PolylineHitsPolygon(corners, polygon, closed: true);
            }
            case SnipTool.Ellipse:
            {
                // Sample the ellipse outline and test it against the lasso.
                var r = new Rect(Start, End);
                double cx = (r.Left + r.Right) / 2, cy = (r.Top + r.Bottom) / 2;
                double rx = r.Width / 2, ry = r.Height / 2;
                var ring = new List<Point>(16);
                // 16 outline samples, one every 22.5°, approximate the ellipse for the lasso test
                // only.
                for (int i = 0; i < 16; i++)
                {
                    double ang = i * Math.PI * 2 / 16;
                    ring.Add(new Point(cx + rx * Math.Cos(ang), cy + ry * Math.Sin(ang)));
                }
                return PolylineHitsPolygon(ring, polygon, closed: true);
            }
            case SnipTool.Line:
                return PolylineHitsPolygon(new[] { Start, End }, polygon, closed: false);
            case SnipTool.Arrow:
                if (IsCurved)
                {
                    // Sample the bent shaft + the head's two wing segments, same as the
                    // straight arrow below.
                    var c = Control;
                    if (PolylineHitsPolygon(SampleQuadraticBezier(Start, c, End), polygon, closed: false))
                        return true;
                    var (wa, wb) = ArrowWings((End - c).Length < 0.01 ? Start : c, End, ArrowHeadLength(Width));
                    // Wings are tested as one open polyline wing→tip→wing, which covers both barb
                    // segments.
                    return PolylineHitsPolygon(new[] { wa, End, wb }, polygon, closed: false);
                }
                var (a, b) = ArrowWings(Start, End, ArrowHeadLength(Width));
                return PolylineHitsPolygon(new[] { Start, End }, polygon, closed: false)
                    || PolylineHitsPolygon(new[] { a, End, b }, polygon, closed: false);
            default:
                return base.HitsLasso(polygon);
        }
    }

    public override SnipAnnotationState CaptureState() =>
        new ShapeState(Start, End, _control, _hasControl, Width);

    public override void RestoreState(SnipAnnotationState state)
    {
        if (state is not ShapeState s) return;
        Start = s.Start; End = s.End;
        _control = s.Control; _hasControl = s.HasControl;
        Width = s.Width;
    }

    public override void ApplyTransform(SnipAnnotationState origin, Rect srcBounds, Rect dstBounds, double uniformScale)
    {
        if (origin is not ShapeState s) return;
        Start = MapPoint(s.Start, srcBounds, dstBounds);
        End = MapPoint(s.End, srcBounds, dstBounds);
        // Straight arrows and other shapes leave _control untouched, so a later switch to curved
        // still follows the default.
        if (IsCurved)
        {
            // The bend handle rides the transform like any other point; a bend still at
            // its implicit default is resolved from the source endpoints, mapped, and
            // becomes explicit.
            var c = s.HasControl ? s.Control : DefaultCurveControl(s.Start, s.End);
            _control = MapPoint(c, srcBounds, dstBounds);
            // After a transform the bend is pinned explicitly; otherwise a resize would recompute
            // it from the new endpoints and the bend would jump.
            _hasControl = true;
        }
        // Scale the source stroke width with the annotation, clamped to 1..64; a
        // non-positive uniformScale leaves the width unchanged.
        Width = uniformScale > 0 ? Math.Clamp(s.Width * uniformScale, 1, 64) : s.Width;
    }

    /// <summary>The curve's default control point, used wherever an arrow has no explicit
    /// handle position: the segment's midpoint displaced 45% of its length along the
    /// segment's normal. Flat segments (|dx| ≥ |dy|) take the upward normal; steep ones
    /// (|dy| &gt; |dx|) take the rightward normal.</summary>
    /// <param name="start">Drag start point.</param>
    /// <param name="end">Drag end point.</param>
    /// <param name="flip">When true, the normal is negated so the curve bows the other way.</param>
    public static Point DefaultCurveControl(Point start, Point end, bool flip = false)
    {
        var delta = end - start;
        double len = delta.Length;
        // Below 0.001 length the normal would divide by nearly zero.
        if (len < 0.001)
            return start; // Degenerate — no direction to curve along; control == start.

        // Unit normal (perpendicular to delta); its direction is chosen below.
        var normal = new Vector(delta.Y / len, -delta.X / len);

        // WPF Y grows downward, so "up" means a negative Y component; the flip makes the side of
        // the bend independent of drag direction.
        if (Math.Abs(delta.X) >= Math.Abs(delta.Y) && normal.Y > 0)
            normal = -normal; // Flat line: point up.
        else if (Math.Abs(delta.Y) > Math.Abs(delta.X) && normal.X < 0)
            normal = -normal; // Steep line: point right.

        if (flip) normal = -normal;

        var mid = new Point((start.X + end.X) / 2, (start.Y + end.Y) / 2);
        // For example start (0,0) and end (100,0) give mid (50,0), normal (0,−1) and control
        // (50,−45).
        return mid + normal * (len * 0.45);
    }

    /// <summary>Flatten the quadratic (p0, p1=control, p2=end) into a polyline for
    /// hit-testing/lasso — cheap, and precise enough (16 samples) at annotation scale.</summary>
    public static List<Point> SampleQuadraticBezier(Point p0, Point p1, Point p2, int steps = 16)
    {
        // At least 2 steps keep the polyline from collapsing to the endpoints and avoid dividing
        // by zero.
        steps = Math.Max(2, steps);
        var pts = new List<Point>(steps + 1);
        for (int i = 0; i <= steps; i++)
        {
            double t = (double)i / steps, u = 1 - t;
            pts.Add(new Point(u * u * p0.X + 2 * u * t * p1.X + t * t * p2.X,
                              u * u * p0.Y + 2 * u * t * p1.Y + t * t * p2.Y));
        }
        return pts;
    }

    public static double DistanceToSegment(Point p, Point a, Point b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len2 = dx * dx + dy * dy;
        // A zero-length segment is a point, and projecting onto it would divide by zero.
        if (len2 < 1e-9) return (p - a).Length;
        double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
        // Clamping the projection to the segment makes the distance go to the nearer endpoint when
        // the foot lies beyond it.
        t = Math.Clamp(t, 0, 1);
        return (p - new Point(a.X + t * dx, a.Y + t * dy)).Length;
    }

    /// <summary>SnipAnnotationState for ShapeAnnotation — includes the bend control point
    /// and whether it was set explicitly.</summary>
    public sealed record ShapeState(Point Start, Point End, Point Control, bool HasControl, double Width) : SnipAnnotationState;
}
