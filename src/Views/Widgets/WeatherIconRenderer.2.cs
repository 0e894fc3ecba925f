/*
 * Draws small weather icons as WPF vector shapes on a Canvas that is size by size pixels. Every
 * shape is laid out on a 24-unit design grid, and each coordinate is multiplied by s = size / 24
 * to turn it into pixels. Build chooses a set of drawing helpers for each WeatherKind, and each
 * helper appends its shapes to the shared canvas. Children are painted in the order they are
 * added, so a shape drawn later covers one drawn earlier. Any kind that is not listed falls
 * through to a single centred cloud.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using SydaFen.Services;

namespace SydaFen.Views.Widgets;

public static class WeatherIconRenderer
{
    public static UIElement Build(WeatherKind kind, double size)
    {
        var c = new Canvas { Width = size, Height = size };
        // Maps grid units to pixels: for size 52, s ≈ 2.167, so grid point 12 lands at 26 px, the
        // centre of the canvas.
        double s = size / 24.0;

        // New brushes are made on each call and shared by every shape in this one icon.
        var sun = new SolidColorBrush(Color.FromRgb(0xFF, 0xB3, 0x40));
        var cloud = new SolidColorBrush(Color.FromRgb(0xC7, 0xD3, 0xE8));
        var drop = new SolidColorBrush(Color.FromRgb(0x64, 0xA5, 0xF4));
        var snow = new SolidColorBrush(Color.FromRgb(0xBF, 0xE3, 0xFF));

        switch (kind)
        {
            case WeatherKind.Clear:
                DrawSun(12, 12, 4.6, s, sun, c);
                break;

            case WeatherKind.PartlyCloudy:
                // The sun is added before the cloud, so the cloud paints over the sun's lower
                // left.
                DrawSun(15.5, 8, 3.4, s, sun, c);
                DrawCloud(11, 15, 1.05, s, cloud, c);
                break;

            case WeatherKind.Overcast:
                DrawCloud(12, 11, 0.9, s, cloud, c);
                DrawCloud(12.5, 14.5, 1.1, s, cloud, c);
                break;

            case WeatherKind.Fog:
                DrawCloud(12, 10.5, 1.0, s, cloud, c);
                for (int i = 0; i < 3; i++)
                {
                    // Each line is 12 units long and starts at left 6, so it spans 6 to 18 on the
                    // grid; the tops fall at 16.5, 19.1 and 21.7.
                    var line = new Line { X1 = 0, Y1 = 0, X2 = 12 * s, Y2 = 0, Stroke = cloud, StrokeThickness = 1.4 * s, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
                    Canvas.SetLeft(line, 6 * s);
                    Canvas.SetTop(line, (16.5 + i * 2.6) * s);
                    c.Children.Add(line);
                }
                break;

            case WeatherKind.Drizzle:
                DrawCloud(12, 10.5, 1.0, s, cloud, c);
                DrawRain(12, 16, false, s, drop, c);
                break;

            case WeatherKind.Rain:
                DrawCloud(12, 10, 1.0, s, cloud, c);
                DrawRain(12, 15.5, true, s, drop, c);
                break;

            case WeatherKind.Snow:
                DrawCloud(12, 10, 1.0, s, cloud, c);
                DrawSnow(12, 16, s, snow, c);
                break;

            case WeatherKind.Thunder:
                DrawCloud(12, 10, 1.0, s, cloud, c);
                // The bolt path is written in grid units around its own origin, and the
                // ScaleTransform turns those units into pixels. Canvas.SetLeft and SetTop below
                // take pixel values, so they multiply by s themselves.
                var bolt = new Path { Data = Geometry.Parse("M0,0 L-2.6,5 L0.4,5 L-1.4,10 L3.4,3.6 L0.6,3.6 L2.4,0 Z"),
                                      Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0xD6, 0x0A)),
                                      RenderTransform = new ScaleTransform(s, s) };
                Canvas.SetLeft(bolt, 11.5 * s);
                Canvas.SetTop(bolt, 13.5 * s);
                c.Children.Add(bolt);
                break;

            default:
                // This also covers WeatherKind.Unknown, which the widget uses when it is offline.
                DrawCloud(12, 12, 1.0, s, cloud, c);
                break;
        }
        return c;
    }

    /// <summary>
    /// Takes left and top in grid units and sets the element's top-left corner in pixels.
    /// </summary>
    private static void Place(FrameworkElement e, double left, double top, double s, Canvas c)
    {
        Canvas.SetLeft(e, left * s);
        Canvas.SetTop(e, top * s);
        c.Children.Add(e);
    }

    /// <summary>
    /// The rays are eight lines spaced 45° apart, each running from r+1.2 to r+3.4 out from the
    /// centre. Their coordinates are relative to the point (cx, cy), which SetLeft and SetTop
    /// supply.
    /// </summary>
    private static void DrawSun(double cx, double cy, double r, double s, SolidColorBrush brush, Canvas c)
    {
        for (int i = 0; i < 8; i++)
        {
            // WPF's y axis points down, so i = 2 gives 90° with Sin = 1, and that ray points
            // straight down.
            double ang = i * Math.PI / 4;
            var line = new Line
            {
                X1 = Math.Cos(ang) * (r + 1.2) * s,
                Y1 = Math.Sin(ang) * (r + 1.2) * s,
                X2 = Math.Cos(ang) * (r + 3.4) * s,
                Y2 = Math.Sin(ang) * (r + 3.4) * s,
                Stroke = brush,
                StrokeThickness = 1.4 * s,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            Canvas.SetLeft(line, cx * s);
            Canvas.SetTop(line, cy * s);
            c.Children.Add(line);
        }
        var disc = new Ellipse { Width = r * 2 * s, Height = r * 2 * s, Fill = brush };
        // The disc is placed by its top-left corner, so r is subtracted to centre it on (cx, cy).
        Place(disc, cx - r, cy - r, s, c);
    }

    private static void DrawCloud(double cx, double cy, double scale, double s, SolidColorBrush brush, Canvas c)
    {
        // 简化的圆弧拼接云
        var g = new StreamGeometry();
        // The figure is built directly in pixels: a flat base at cy+2 from cx-7 to cx+7, then a
        // line up to the right and three arcs back to the start.
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point((cx - 7) * s, (cy + 2) * s), true, true);
            ctx.LineTo(new Point((cx + 7) * s, (cy + 2) * s), true, false);
            ctx.LineTo(new Point((cx + 5.5) * s, (cy - 2.5) * s), true, false);
            ctx.ArcTo(new Point((cx + 2) * s, (cy - 3.5) * s), new Size(2.6 * s, 2.6 * s), 0, false, SweepDirection.Counterclockwise, true, false);
            ctx.ArcTo(new Point((cx - 3) * s, (cy - 3) * s), new Size(2.8 * s, 2.8 * s), 0, false, SweepDirection.Counterclockwise, true, false);
            // The chord from (cx-3, cy-3) to (cx-7, cy+2) is about 6.4 units long, so half of it
            // is larger than the 2.4 radius. WPF enlarges the radii until the arc fits.
            ctx.ArcTo(new Point((cx - 7) * s, (cy + 2) * s), new Size(2.4 * s, 2.4 * s), 0, false, SweepDirection.Counterclockwise, true, false);
        }
        var path = new Path { Data = g, Fill = brush };
        // Scaling about (cx*s, cy*s) grows or shrinks the cloud around its own centre without
        // moving it.
        path.RenderTransform = new ScaleTransform(scale, scale, cx * s, cy * s);
        c.Children.Add(path);
    }

    private static void DrawRain(double cx, double cy, bool big, double s, SolidColorBrush brush, Canvas c)
    {
        // Draws three vertical streaks at cx-3.2, cx and cx+3.2, with the middle one 0.4 lower.
        // For Rain at cx 12 they sit at 8.8, 12 and 15.2.
        for (int i = -1; i <= 1; i++)
        {
            var line = new Line
            {
                X1 = 0,
                Y1 = 0,
                X2 = 0,
                Y2 = (big ? 3.2 : 2.0) * s,
                Stroke = brush,
                StrokeThickness = 1.5 * s,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            Canvas.SetLeft(line, (cx + i * 3.2) * s);
            Canvas.SetTop(line, (cy + (i == 0 ? 0.4 : 0)) * s);
            c.Children.Add(line);
        }
    }

    private static void DrawSnow(double cx, double cy, double s, SolidColorBrush brush, Canvas c)
    {
        for (int i = -1; i <= 1; i++)
        {
            // Three 3.2-unit lines at 0°, 60° and 120° cross at each flake's centre to form a
            // six-pointed star.
            for (int k = 0; k < 3; k++)
            {
                double ang = k * Math.PI / 3;
                var line = new Line
                {
                    X1 = -Math.Cos(ang) * 1.6 * s,
                    Y1 = -Math.Sin(ang) * 1.6 * s,
                    X2 = Math.Cos(ang) * 1.6 * s,
                    Y2 = Math.Sin(ang) * 1.6 * s,
                    Stroke = brush,
                    StrokeThickness = 1.2 * s,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round
                };
                Canvas.SetLeft(line, (cx + i * 3.4) * s);
                Canvas.SetTop(line, (cy) * s);
                c.Children.Add(line);
            }
        }
    }
}
