using System.Windows;
using System.Windows.Media;

namespace SydaFen.Views.Snip;

/// <summary>Freehand stroke in physical px; the marker gets its 3× widening from
/// <see cref="EffectiveWidth"/>, shared by draw/hit/lasso.</summary>
public sealed class StrokeAnnotation : SnipAnnotation
{
    private readonly SnipTool _tool;
    /// <summary>Freehand points in physical px.</summary>
    public readonly List<Point> Points = new();
    /// <summary>
    /// The bounds are kept up to date point by point, so Bounds costs nothing per frame; Rect.Empty
    /// marks a stroke that has no points yet.
    /// </summary>
    private Rect _bounds = Rect.Empty;

    public StrokeAnnotation(SnipTool tool) => _tool = tool;

    public override SnipTool Tool => _tool;
    public override Rect Bounds => _bounds;

    /// <summary>Pen width actually drawn: the marker is the pen 3× wider (and is drawn at
    /// 45% opacity). The one place this lives — shared by draw/hit/lasso.</summary>
    public double EffectiveWidth => _tool == SnipTool.Marker ? Width * 3.0 : Width;

    public void AddPoint(Point p)
    {
        Points.Add(p);
        // A Union onto Rect.Empty is replaced here by a zero-size rect at the first point, which
        // keeps the first point as the origin.
        if (_bounds.IsEmpty)
            _bounds = new Rect(p, p);
        else
            _bounds.Union(p);
    }

    public override void Draw(DrawingContext dc)
    {
        // An empty stroke draws nothing, and its bounds stay Empty.
        if (Points.Count == 0) return;
        var pen = CreatePen(_tool == SnipTool.Marker ? 0.45 : 1.0, EffectiveWidth);
        if (Points.Count == 1)
        {
            // A click without drag: a dot (round caps would also show it, but an
            // ellipse states the intent).
            dc.DrawEllipse(pen.Brush, null, Points[0], pen.Thickness / 2, pen.Thickness / 2);
        }
        else
        {
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(Points[0], isFilled: false, isClosed: false);
                // PolyLineTo takes the points after the figure start, so the first point is
                // skipped.
                ctx.PolyLineTo(Points.Skip(1).ToList(), isStroked: true, isSmoothJoin: true);
            }
            geo.Freeze();
            dc.DrawGeometry(null, pen, geo);
        }
    }

    public override bool HitTest(Point phys, double tol)
    {
        // Half the drawn width plus 2px of slack, but never less than the tolerance.
        double pad = Math.Max(tol, EffectiveWidth / 2 + 2);
        for (int i = 1; i < Points.Count; i++)
            if (ShapeAnnotation.DistanceToSegment(phys, Points[i - 1], Points[i]) <= pad)
                return true;
        // A single-point stroke has no segments, so it is tested as a dot of radius pad.
        return Points.Count == 1 && (phys - Points[0]).Length <= pad;
    }

    public override bool HitsLasso(IReadOnlyList<Point> polygon)
    {
        // Empty bounds means no points, and no points cannot be lassoed.
        if (polygon.Count < 3 || _bounds.IsEmpty || !_bounds.IntersectsWith(PolygonBounds(polygon)))
            return false;
        return PolylineHitsPolygon(Points, polygon, closed: false);
    }

    /// <summary>
    /// The points are copied into an array, so later edits to Points do not change the stored
    /// state.
    /// </summary>
    public override SnipAnnotationState CaptureState() => new StrokeState(Points.ToArray(), _bounds, Width);
    public override void RestoreState(SnipAnnotationState state)
    {
        if (state is not StrokeState s) return;
        Points.Clear();
        Points.AddRange(s.Points);
        _bounds = s.Bounds;
        Width = s.Width;
    }

    public override void ApplyTransform(SnipAnnotationState origin, Rect srcBounds, Rect dstBounds, double uniformScale)
    {
        if (origin is not StrokeState s) return;
        Points.Clear();
        for (int i = 0; i < s.Points.Length; i++)
            Points.Add(MapPoint(s.Points[i], srcBounds, dstBounds));
        // The bounds are recomputed from the mapped points rather than mapped, because the map may
        // not keep the old rectangle tight.
        _bounds = ComputePointsBounds(Points);
        // Scale width by the uniform factor, clamped 1..64; uniformScale ≤ 0 leaves
        // the width untouched.
        Width = uniformScale > 0 ? Math.Clamp(s.Width * uniformScale, 1, 64) : s.Width;
    }

    public sealed record StrokeState(Point[] Points, Rect Bounds, double Width) : SnipAnnotationState;
}
