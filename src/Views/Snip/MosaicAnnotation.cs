/*
 * Freehand brush annotation that shows a prebuilt pixelated bitmap only where the brush has
 * passed. AddPoint collects centre points and grows the bounds. Draw turns those points into a
 * stroke outline and clips the bitmap to it. Hit and lasso tests work from distances to the
 * segments between points. State snapshots hold points, bounds and radius, so undo and transforms
 * can rebuild the stroke; the bitmap and its target rectangle are fixed when the annotation is
 * created.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SydaFen.Views.Snip;

/// <summary>
/// 高清画笔（mosaic）标注：自由涂抹，笔刷下区域显示预先生成的像素化位图 <see cref="Pixelated"/>。
/// <see cref="Draw"/> 以 <c>PushClip(路径) + DrawImage(Pixelated, DestPhys)</c> 绘制。
/// 物理像素坐标；<see cref="DestPhys"/> 为像素化图的目标矩形。
/// </summary>
public sealed class MosaicAnnotation : SnipAnnotation
{
    public readonly List<Point> Points = new();
    /// <summary>半径（物理像素）；默认 14。</summary>
    public double Radius { get; set; } = 14;

    /// <summary>
    /// Tracks only the centre points, not the brush radius, so the painted area reaches up to
    /// Radius beyond these bounds.
    /// </summary>
    private Rect _bounds = Rect.Empty;

    /// <summary>像素化位图。Draw 时 DrawImage(Pixelated, DestPhys)。</summary>
    public required BitmapSource Pixelated { get; init; }

    /// <summary>Pixelated 覆盖的物理矩形。</summary>
    public required Rect DestPhys { get; init; }

    /// <summary>累加涂抹点，维护 bounds。</summary>
    public void AddPoint(Point p)
    {
        Points.Add(p);
        // The first point sets a zero-size rectangle, and later points stretch it.
        if (_bounds.IsEmpty)
            _bounds = new Rect(p, p);
        else
            _bounds.Union(p);
    }

    public override SnipTool Tool => SnipTool.Mosaic;

    public override Rect Bounds => _bounds;

    public override void Draw(DrawingContext dc)
    {
        if (Points.Count == 0) return;

        // 单点 → 圆；多点 → 折线用 GetWidenedPathGeometry 生成笔刷路径（加宽圆角）
        Geometry stroke;
        if (Points.Count == 1)
        {
            // A single point is drawn as a filled disc of Radius.
            stroke = new EllipseGeometry(Points[0], Radius, Radius);
        }
        else
        {
            var stream = new StreamGeometry();
            using (var ctx = stream.Open())
            {
                // The figure is left unfilled because only its widened outline is used.
                ctx.BeginFigure(Points[0], isFilled: false, isClosed: false);
                // PolyLineTo 要求 IList<Point>，先物化为 List<Point>
                var rest = Points.Skip(1).ToList();
                ctx.PolyLineTo(rest, isStroked: true, isSmoothJoin: true);
            }
            // 笔刷路径 = 中心线加宽 Radius 的圆角胶囊线
            var widenPen = new Pen(System.Windows.Media.Brushes.Black, Radius * 2)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            // The pen is twice Radius wide, so the outline reaches Radius on each side of the
            // centre line; for example, Radius 14 gives a 28-wide band. Round caps make the ends
            // match the single-point disc.
            stroke = stream.GetWidenedPathGeometry(widenPen);
        }
        stroke.Freeze();

        // 只在笔刷路径内（PushClip）画像素化图
        dc.PushClip(stroke);
        // The whole bitmap is drawn into DestPhys, but the clip leaves only the part under the
        // brush visible.
        dc.DrawImage(Pixelated, DestPhys);
        dc.Pop();
    }

    public override bool HitTest(Point phys, double tol)
    {
        // 容差 = max(tol, 半径)
        var tolerance = Math.Max(tol, Radius);
        // Example: tol 5 and Radius 14 give a tolerance of 14, so a click within 14 px of any
        // segment hits; this loop runs only when there are at least two points.
        for (var i = 1; i < Points.Count; i++)
            if (ShapeAnnotation.DistanceToSegment(phys, Points[i - 1], Points[i]) <= tolerance)
                return true;
        // 单点：点到点的距离
        if (Points.Count == 1)
            return (phys - Points[0]).Length <= tolerance;
        // An annotation with no points never hits.
        return false;
    }

    public override bool HitsLasso(IReadOnlyList<Point> polygon)
    {
        if (polygon.Count < 3) return false;
        if (_bounds.IsEmpty) return false;  // 空笔迹（无有效 Points）不命中
        var selRect = PolygonBounds(polygon);
        if (!_bounds.IntersectsWith(selRect)) return false;
        // The bounds check cheaply rejects most lassos; the base helper then tests the point
        // polyline against the polygon.
        return PolylineHitsPolygon(Points, polygon, false);
    }

    // 状态快照：Points / Bounds / Radius；Pixelated 不属于快照。
    public override SnipAnnotationState CaptureState() =>
        new MosaicState(Points.ToArray(), _bounds, Radius);

    public override void RestoreState(SnipAnnotationState state)
    {
        // A snapshot of another annotation type is ignored and leaves this stroke unchanged.
        if (state is not MosaicState s) return;
        Points.Clear();
        Points.AddRange(s.Points);
        _bounds = s.Bounds;
        Radius = s.Radius;
    }

    /// <summary>
    /// Radius example: 14 scaled by 10 gives 140, which is clamped to 96, and 14 scaled by 0.1
    /// gives 1.4, which is raised to 4.
    /// </summary>
    public override void ApplyTransform(SnipAnnotationState origin, Rect srcBounds, Rect dstBounds, double uniformScale)
    {
        if (origin is not MosaicState s) return;
        Points.Clear();
        // Each point is mapped from the origin snapshot, not the current points, so repeated calls
        // during one drag don't compound.
        for (var i = 0; i < s.Points.Length; i++)
            Points.Add(MapPoint(s.Points[i], srcBounds, dstBounds));
        // The bounds are rebuilt from the mapped points rather than mapped as a rectangle.
        _bounds = ComputePointsBounds(Points);

        // Radius 按 uniformScale 等比缩放；uniformScale ≤ 0 时保持不变，结果 clamp 到 [4, 96]。
        Radius = uniformScale > 0
            ? Math.Clamp(s.Radius * uniformScale, 4, MaxRadiusDip)
            : s.Radius;
    }
    // Radius 上界。
    private const double MaxRadiusDip = 96;

    /// <summary>马赛克标注的状态快照。</summary>
    public sealed record MosaicState(Point[] Points, Rect Bounds, double Radius) : SnipAnnotationState;
}
