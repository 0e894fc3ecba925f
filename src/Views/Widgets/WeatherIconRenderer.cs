/*
 * Builds weather icons as WPF canvases of vector shapes drawn on a 24×24 design grid, where every
 * coordinate is multiplied by s = size / 24. Build picks a layout for each WeatherKind and calls
 * the helpers Sun, Moon, Cloud, RainLines and Snowflake, or draws mist lines and a bolt inline.
 * Each helper appends children to the same canvas, so a shape added later is drawn over earlier
 * ones. All brushes are static and frozen, so every icon shares the same instances. Any kind
 * without its own case, such as Unknown, falls back to a single plain cloud.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using SydaFen.Services;

namespace SydaFen.Views.Widgets;

/// <summary>
/// 以矢量 Path + Canvas.Set* 的方式把内置天气图标绘制成 WPF Canvas。
/// </summary>
public static class WeatherIconRenderer
{
    // 提前冻结画刷：避免可写对象的线程敏感与变更通知开销。
    private static readonly Brush SunCoreBrush = Freeze(new RadialGradientBrush(
        Color.FromRgb(255, 224, 90),   // 中心亮黄
        Color.FromRgb(255, 122, 0))    // 外沿琥珀
    { GradientOrigin = new Point(0.35, 0.3), Center = new Point(0.45, 0.45), RadiusX = 0.65, RadiusY = 0.65 });
    private static readonly Brush SunRayBrush = Freeze(new SolidColorBrush(Color.FromRgb(255, 168, 38)));
    private static readonly Brush MoonBrush = Freeze(new LinearGradientBrush(
        Color.FromRgb(255, 220, 115), Color.FromRgb(255, 148, 46),
        new Point(0.2, 0.1), new Point(0.8, 0.9)));

    private static readonly Brush CloudLightBrush = Freeze(new LinearGradientBrush(
        Color.FromRgb(255, 255, 255), Color.FromRgb(210, 218, 230),
        new Point(0.5, 0), new Point(0.5, 1)));
    /// <summary>
    /// The darker cloud fill is used behind rain and thunder so the drops and bolt stand out
    /// against it.
    /// </summary>
    private static readonly Brush CloudDarkBrush = Freeze(new LinearGradientBrush(
        Color.FromRgb(232, 238, 246), Color.FromRgb(158, 172, 192),
        new Point(0.5, 0), new Point(0.5, 1)));
    /// <summary>
    /// Back-layer fill, used only for the rear cloud in Overcast so the front cloud reads as
    /// nearer.
    /// </summary>
    private static readonly Brush CloudBackBrush = Freeze(new LinearGradientBrush(
        Color.FromRgb(190, 201, 216), Color.FromRgb(126, 140, 160),
        new Point(0.5, 0), new Point(0.5, 1)));
    /// <summary>
    /// Alpha 136 of 255 makes the rim stroke roughly half-transparent white over the cloud fill.
    /// </summary>
    private static readonly Brush CloudRimBrush = Freeze(new SolidColorBrush(
        Color.FromArgb(136, 255, 255, 255)));

    // 雨水：青蓝 -> 蓝；雪花：浅碧 -> 青蓝；闪电：明黄 -> 橙
    private static readonly Brush RainBrush = Freeze(new LinearGradientBrush(
        Color.FromRgb(97, 200, 255), Color.FromRgb(30, 126, 255),
        new Point(0.5, 0), new Point(0.5, 1)));
    private static readonly Brush SnowBrush = Freeze(new LinearGradientBrush(
        Color.FromRgb(154, 210, 255), Color.FromRgb(71, 134, 255),
        new Point(0.2, 0.1), new Point(0.8, 0.9)));
    private static readonly Brush BoltBrush = Freeze(new LinearGradientBrush(
        Color.FromRgb(255, 225, 69), Color.FromRgb(255, 125, 0),
        new Point(0.5, 0), new Point(0.5, 1)));
    private static readonly Brush MistBrush = Freeze(new LinearGradientBrush(
        Color.FromRgb(216, 226, 239), Color.FromRgb(153, 168, 188),
        new Point(0, 0.5), new Point(1, 0.5)));

    /// <summary>
    /// Freezes the brush and returns the same instance, so a field initializer can build and freeze
    /// in one expression; frozen brushes cannot be changed later and can be shared by every icon.
    /// </summary>
    private static Brush Freeze(Brush b)
    {
        b.Freeze();
        return b;
    }

    /// <summary>
    /// This overload always draws the daytime variant, so Clear and PartlyCloudy show a sun rather
    /// than a moon.
    /// </summary>
    public static UIElement Build(WeatherKind kind, double size)
        => Build(kind, size, isDay: true);
    /// <param name="isDay">日间/夜间：Clear 晴天是太阳，夜间是月亮；其余天气图元视觉不变。</param>
    public static UIElement Build(WeatherKind kind, double size, bool isDay)
    {
        var canvas = new Canvas { Width = size, Height = size };
        // Grid-to-pixel factor; for size 52, s ≈ 2.167, so grid point 12 lands at 26 px, the
        // canvas centre.
        double s = size / 24d;
        switch (kind)
        {
            case WeatherKind.Clear:
                // With r = 4.9 the rays reach r + 3.4 = 8.3 grid units from the centre, spanning
                // 3.7 to 20.3, which stays inside the 24-unit grid.
                if (isDay)
                    Sun(12, 12, 4.9, true, canvas, s);
                else
                    Moon(12, 12, 1.0, canvas, s);
                break;
            case WeatherKind.PartlyCloudy:
                // The sun or moon is added before the cloud, so the cloud overlaps it; the sun is
                // drawn smaller and without rays here.
                if (isDay)
                    Sun(15.6, 8.6, 3.8, false, canvas, s);
                else
                    Moon(16.2, 8.2, 0.72, canvas, s);   // 夜间：右上月牙，背后不再有太阳
                Cloud(10.8, 14.8, 1.04, CloudLightBrush, canvas, s);
                break;
            case WeatherKind.Overcast:
                // The smaller, darker back cloud is added first so the front cloud covers part of
                // it.
                Cloud(13.2, 10.6, 0.88, CloudBackBrush, canvas, s);
                Cloud(11.2, 14.4, 1.06, CloudLightBrush, canvas, s);
                break;
            case WeatherKind.Fog:
                Cloud(12, 10.2, 0.96, CloudLightBrush, canvas, s);
                // Each mist line is 1.4 units shorter, starts 0.7 units further right and sits 2.5
                // units lower: i = 0 spans x 5.8 to 18.3 at y 15.8, and i = 2 spans 7.2 to 16.9 at
                // y 20.8.
                for (int i = 0; i < 3; i++)
                {
                    var wisp = new Line
                    {
                        X1 = 0,
                        Y1 = 0,
                        X2 = (12.5 - i * 1.4) * s,
                        Y2 = 0,
                        Stroke = MistBrush,
                        StrokeThickness = 1.7 * s,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round
                    };
                    // The line's own coordinates start at 0, so these Canvas offsets set where it
                    // appears.
                    Canvas.SetLeft(wisp, (5.8 + i * 0.7) * s);
                    Canvas.SetTop(wisp, (15.8 + i * 2.5) * s);
                    canvas.Children.Add(wisp);
                }
                break;
            case WeatherKind.Drizzle:
                Cloud(12, 10.2, 1.0, CloudLightBrush, canvas, s);
                // Drizzle uses two shorter drops; Rain below uses three longer ones.
                RainLines(12, 15.6, 2, 2.5, canvas, s);
                break;
            case WeatherKind.Rain:
                Cloud(12, 9.8, 1.02, CloudDarkBrush, canvas, s);
                RainLines(12, 15.2, 3, 3.2, canvas, s);
                break;
            case WeatherKind.Snow:
                Snowflake(12, 12, 6.8, canvas, s);
                break;
            case WeatherKind.Thunder:
                Cloud(12, 9.8, 1.02, CloudDarkBrush, canvas, s);
                // The bolt geometry is written in grid units and scaled by s around its own
                // origin, while the Canvas offsets are already in pixels, so the path origin lands
                // at grid point (11.4, 12.6).
                var bolt = new Path
                {
                    Data = Geometry.Parse("M0.5,0 L-2.8,5.4 L0.3,5.4 L-1.6,10.6 L3.8,3.8 L0.6,3.8 L2.6,0 Z"),
                    Fill = BoltBrush,
                    RenderTransform = new ScaleTransform(s, s)
                };
                Canvas.SetLeft(bolt, 11.4 * s);
                Canvas.SetTop(bolt, 12.6 * s);
                canvas.Children.Add(bolt);
                break;
            default:
                Cloud(12, 12, 1.0, CloudLightBrush, canvas, s);
                break;
        }
        return canvas;
    }

    /// <summary>
    /// Converts a grid-unit top-left corner to pixels and adds the element; only the sun core uses
    /// it.
    /// </summary>
    private static void Place(FrameworkElement e, double left, double top, Canvas c, double s)
    {
        Canvas.SetLeft(e, left * s);
        Canvas.SetTop(e, top * s);
        c.Children.Add(e);
    }

    /// <summary>
    /// Each ray is a Line whose endpoints are offsets from the centre, placed at the centre; eight
    /// rays at 45° steps run from r + 1.4 to r + 3.4, which leaves a gap around the core.
    /// </summary>
    private static void Sun(double cx, double cy, double r, bool withRays, Canvas c, double s)
    {
        // 以太阳为中心的 8 道等长射线
        if (withRays)
        {
            for (int i = 0; i < 8; i++)
            {
                double a = i * Math.PI / 4;
                var ray = new Line
                {
                    X1 = Math.Cos(a) * (r + 1.4) * s,
                    Y1 = Math.Sin(a) * (r + 1.4) * s,
                    X2 = Math.Cos(a) * (r + 3.4) * s,
                    Y2 = Math.Sin(a) * (r + 3.4) * s,
                    Stroke = SunRayBrush,
                    StrokeThickness = 1.6 * s,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round
                };
                Canvas.SetLeft(ray, cx * s);
                Canvas.SetTop(ray, cy * s);
                c.Children.Add(ray);
            }
        }
        // The core is added after the rays so it is drawn on top; its top-left corner is the
        // centre minus r on both axes.
        var core = new Ellipse { Width = r * 2 * s, Height = r * 2 * s, Fill = SunCoreBrush };
        Place(core, cx - r, cy - r, c, s);
    }

    /// <summary>
    /// The crescent path is written in grid units and scaled by s·scale around its origin; shifting
    /// by cx − 12·scale puts its grid point (12, 12) at (cx, cy), for example 16.2 − 8.64 = 7.56
    /// when scale is 0.72.
    /// </summary>
    private static void Moon(double cx, double cy, double scale, Canvas c, double s)
    {
        var path = new Path
        {
            Data = Geometry.Parse("M 14.5,4.2 A 7.2,7.2 0 1 0 20.6,15.3 A 5.8,5.8 0 1 1 14.5,4.2 Z"),
            Fill = MoonBrush,
            RenderTransform = new ScaleTransform(s * scale, s * scale)
        };
        Canvas.SetLeft(path, (cx - 12 * scale) * s);
        Canvas.SetTop(path, (cy - 12 * scale) * s);
        c.Children.Add(path);
    }
    private static void Cloud(double cx, double cy, double scale, Brush fill, Canvas c, double s)
    {
        // Unlike the bolt and moon, the cloud outline is built directly in pixel space around (cx,
        // cy): a flat base 14.4 units wide, then four counterclockwise arcs with radii 2.5, 3.0,
        // 3.6 and 2.7 back along the top, forming the bumps.
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point((cx - 7.2) * s, (cy + 2.4) * s), true, true);
            ctx.LineTo(new Point((cx + 7.2) * s, (cy + 2.4) * s), true, false);
            ctx.ArcTo(new Point((cx + 7.2) * s, (cy - 2.2) * s), new Size(2.5 * s, 2.5 * s), 0, false, SweepDirection.Counterclockwise, true, false);
            ctx.ArcTo(new Point((cx + 2.4) * s, (cy - 3.6) * s), new Size(3.0 * s, 3.0 * s), 0, false, SweepDirection.Counterclockwise, true, false);
            ctx.ArcTo(new Point((cx - 3.4) * s, (cy - 2.8) * s), new Size(3.6 * s, 3.6 * s), 0, false, SweepDirection.Counterclockwise, true, false);
            ctx.ArcTo(new Point((cx - 7.2) * s, (cy + 2.4) * s), new Size(2.7 * s, 2.7 * s), 0, false, SweepDirection.Counterclockwise, true, false);
        }
        // Freezing has to come after the using block has closed the context, which is what commits
        // the figure.
        g.Freeze();
        var path = new Path
        {
            Data = g,
            Fill = fill,
            Stroke = CloudRimBrush,   // 极细半透明白描边，让云朵边界更清晰
            StrokeThickness = 0.6 * s
        };
        // Scaling is centred on the cloud's pixel centre, so the cloud grows or shrinks in place;
        // the rim stroke scales with it.
        path.RenderTransform = new ScaleTransform(scale, scale, cx * s, cy * s);
        c.Children.Add(path);
    }

    private static void RainLines(double cx, double cy, int count, double len, Canvas c, double s)
    {
        // Spreads the drops 3.2 units apart, centred on cx: count 3 gives offsets −3.2, 0 and 3.2,
        // and count 2 gives −1.6 and 1.6.
        double start = -(count - 1) * 0.5;
        for (int i = 0; i < count; i++)
        {
            double dx = (start + i) * 3.2;
            // Only the middle drop of exactly three is lowered by 0.7, which staggers the row.
            double dy = (i == 1 && count == 3) ? 0.7 : 0;
            // Each drop slants 0.8 units to the left over its length.
            var row = new Line
            {
                X1 = 0,
                Y1 = 0,
                X2 = -0.8 * s,
                Y2 = len * s,
                Stroke = RainBrush,
                StrokeThickness = 1.65 * s,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            Canvas.SetLeft(row, (cx + dx) * s);
            Canvas.SetTop(row, (cy + dy) * s);
            c.Children.Add(row);
        }
    }

    private static void Snowflake(double cx, double cy, double r, Canvas c, double s)
    {
        // Three full-diameter strokes at 0°, 60° and 120° through the centre make the six arms.
        for (int i = 0; i < 3; i++)
        {
            double a = i * Math.PI / 3;
            var main = new Line
            {
                X1 = -Math.Cos(a) * r * s,
                Y1 = -Math.Sin(a) * r * s,
                X2 = Math.Cos(a) * r * s,
                Y2 = Math.Sin(a) * r * s,
                Stroke = SnowBrush,
                StrokeThickness = 1.65 * s,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            Canvas.SetLeft(main, cx * s);
            Canvas.SetTop(main, cy * s);
            c.Children.Add(main);
        }
        // Each of the six arms gets two side branches that start 0.58·r from the centre, are
        // angled ±0.55 rad from the arm and are 0.34·r long; with r = 6.8 that is 3.94 and 2.31
        // units.
        for (int i = 0; i < 6; i++)
        {
            double a = i * Math.PI / 3;
            double pivotDist = r * 0.58;
            double px = Math.Cos(a) * pivotDist * s;
            double py = Math.Sin(a) * pivotDist * s;
            foreach (double side in new[] { -0.55, 0.55 })
            {
                double a2 = a + side;
                var branch = new Line
                {
                    X1 = px,
                    Y1 = py,
                    X2 = px + Math.Cos(a2) * (r * 0.34) * s,
                    Y2 = py + Math.Sin(a2) * (r * 0.34) * s,
                    Stroke = SnowBrush,
                    StrokeThickness = 1.25 * s,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round
                };
                Canvas.SetLeft(branch, cx * s);
                Canvas.SetTop(branch, cy * s);
                c.Children.Add(branch);
            }
        }
    }
}
