/*
 * Text annotation placed by its top-left corner in physical pixels. Draw measures the formatted
 * text and caches the size, and Bounds uses that size, so hit and lasso tests follow the rendered
 * text after the first paint. Snapshots carry position, font size and the measured size.
 * ApplyTransform scales the font from the original snapshot and rescales the cached size to match.
 */
using System.Windows;
using System.Windows.Media;

namespace SydaFen.Views.Snip;

/// <summary>文字标注。Position 为物理像素坐标。</summary>
public sealed class TextAnnotation : SnipAnnotation
{
    public required string Text { get; set; }
    public Point Position;
    public double FontSize = 20;

    /// <summary>
    /// Stays empty until the first Draw.
    /// </summary>
    private Size _measured = Size.Empty;

    public override SnipTool Tool => SnipTool.Text;

    public override Rect Bounds
    {
        get
        {
            // 文本的 bounds 计算：优先用 Draw 实测得到的尺寸；未绘制时退化为估算
            var size = (_measured.IsEmpty || _measured.Width <= 0 || _measured.Height <= 0)
                ? new Size(Math.Max(1, FontSize * Math.Max(2, Text.Length * 0.72)), Math.Max(1, FontSize * 1.4))
                : _measured;
            return new Rect(Position, size);
        }
    }

    public override void Draw(DrawingContext dc)
    {
        var fmt = BuildFormattedText();
        // This is refreshed on every paint so Bounds keeps up with text or font changes.
        _measured = new Size(fmt.Width, fmt.Height);
        dc.DrawText(fmt, Position);
    }

    private FormattedText BuildFormattedText()
    {
        // A new frozen brush is built from Color on each call.
        var brush = new SolidColorBrush(Color);
        brush.Freeze();
        return new FormattedText(
            Text,
            System.Globalization.CultureInfo.GetCultureInfo("zh-CN"),
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Microsoft YaHei UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
            FontSize,
            brush,
            1.0);
    }

    public override bool HitTest(Point phys, double tol)
    {
        // 点 hit：容差内的文字 bounds 视为命中
        return ExpandedBounds(tol).Contains(phys);
    }

    public override bool HitsLasso(IReadOnlyList<Point> polygon)
    {
        if (polygon.Count < 3) return false;
        var rect = Bounds;
        var selRect = PolygonBounds(polygon);
        // The rectangle check rejects lassos that are clearly apart before the polygon test.
        if (!rect.IntersectsWith(selRect)) return false;
        // 文字矩形与套索多边形相交即视为命中
        return RectHitsPolygon(rect, polygon);
    }

    // 状态快照：Position / FontSize / Measured；Text 不变。
    public override SnipAnnotationState CaptureState() =>
        new TextState(Position, FontSize, _measured);

    public override void RestoreState(SnipAnnotationState state)
    {
        // A snapshot of another annotation type is ignored.
        if (state is not TextState s) return;
        Position = s.Position;
        FontSize = s.FontSize;
        _measured = s.Measured;
    }

    public override void ApplyTransform(SnipAnnotationState origin, Rect srcBounds, Rect dstBounds, double uniformScale)
    {
        if (origin is not TextState s) return;
        Position = MapPoint(s.Position, srcBounds, dstBounds);
        // 优先用传入的等比系数；未给出时按变化较大的一轴估算。
        var scale = uniformScale;
        if (scale <= 0)
        {
            // A side under 2 px counts as unscaled, which avoids dividing by a near-zero width.
            var sx = srcBounds.Width >= 2 ? dstBounds.Width / srcBounds.Width : 1;
            var sy = srcBounds.Height >= 2 ? dstBounds.Height / srcBounds.Height : 1;
            // Example: 100×50 resized to 150×55 gives sx 1.5 and sy 1.1; the change in x is
            // larger, so the scale is 1.5.
            scale = Math.Abs(sx - 1) >= Math.Abs(sy - 1) ? sx : sy;
        }
        // Example: 20 × 15 = 300 is clamped to 240.
        FontSize = Math.Clamp(s.FontSize * scale, MinFontSize, MaxFontSize);
        // Measured 按实际 FontSize 比例缩放（字号可能被 clamp）
        var ratio = FontSize / Math.Max(0.001, s.FontSize);
        // An empty measurement stays empty, so Bounds falls back to the estimate until the next
        // Draw.
        _measured = s.Measured.IsEmpty || s.Measured.Width <= 0 || s.Measured.Height <= 0
            ? Size.Empty
            : new Size(s.Measured.Width * ratio, s.Measured.Height * ratio);
    }
    // 字号下界。
    private const double MinFontSize = 8;
    // 字号上界。
    private const double MaxFontSize = 240;

    /// <summary>文字标注的状态快照。</summary>
    public sealed record TextState(Point Position, double FontSize, Size Measured) : SnipAnnotationState;
}
