/*
 * Draws a pie chart of focus time per topic straight onto a WPF DrawingContext, with a hover
 * highlight and leader-line labels. SetData turns the input slices into RenderedSlice entries,
 * whose angles start at 12 o'clock and run clockwise, then asks for a redraw. OnRender gets the
 * centre and radius from GetPieGeometry and draws each slice. It tries to fit topic text inside
 * wide slices, then DrawCallouts places side labels that ResolveVerticalCollisions keeps apart.
 * OnMouseMove hit-tests against the same geometry and angles and stores _hoveredIndex, which
 * OnRender reads to push the hovered slice outward.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SydaFen.Services.Tasks;

namespace SydaFen.Views.Hub;

/// <summary>专注主题饼状图 + 指示线标签。不依赖第三方图表库，使用 DrawingContext 直接绘制。</summary>
public sealed class FocusPieChart : FrameworkElement
{
    /// <summary>
    /// Holds only slices with a positive duration, in input order, laid end to end, so each
    /// StartAngle equals the previous StartAngle plus its SweepAngle.
    /// </summary>
    private readonly List<FocusPieChart.RenderedSlice> _slices = new();
    /// <summary>
    /// Index into _slices, or -1 when nothing is hovered; SetData resets it because old indices no
    /// longer match the new list.
    /// </summary>
    private int _hoveredIndex = -1;
    /// <summary>
    /// One tooltip is reused and is assigned to ToolTip only while a slice is hovered.
    /// </summary>
    private readonly ToolTip _hoverTip = new();

    public FocusPieChart()
    {
        MinHeight = 250;
        Cursor = System.Windows.Input.Cursors.Arrow;
    }

    internal void SetData(IReadOnlyList<FocusTopicSlice> slices)
    {
        _slices.Clear();
        _hoveredIndex = -1;
        // If the total is not positive, no slices are built and OnRender draws the empty
        // placeholder.
        var total = slices.Sum(s => s.Duration.TotalSeconds);
        if (total > 0)
        {
            var angle = -Math.PI / 2; // 从 12 点方向起顺时针
            foreach (var slice in slices)
            {
                if (slice.Duration <= TimeSpan.Zero)
                {
                    continue;
                }
                // Example: 30 minutes out of a 120-minute total gives 0.25 × 2π = π/2, so a slice
                // starting at −π/2 (12 o'clock) ends at 0 (3 o'clock); WPF's y axis points down,
                // so growing angles turn clockwise on screen.
                var sweep = slice.Duration.TotalSeconds / total * (Math.PI * 2);
                var fillColor = FocusChartPalette.ColorAt(slice.ColorIndex);
                var fillBrush = FocusChartPalette.BrushAt(slice.ColorIndex);
                _slices.Add(new RenderedSlice(
                    Data: slice,
                    StartAngle: angle,
                    SweepAngle: sweep,
                    MidAngle: angle + sweep / 2,
                    FillColor: fillColor,
                    FillBrush: fillBrush));
                angle += sweep;
            }
        }

        // Drops any tooltip built from the previous data.
        ToolTip = null;
        InvalidateVisual();
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_slices.Count == 0)
        {
            return;
        }

        var point = e.GetPosition(this);
        var (center, radius) = GetPieGeometry();
        var dx = point.X - center.X;
        var dy = point.Y - center.Y;
        var distance = Math.Sqrt(dx * dx + dy * dy);
        var newIndex = -1;
        // The hit area reaches 8 px past the radius, which covers the 6 px outward push of a
        // hovered slice.
        if (distance <= radius + 8)
        {
            var mouseAngle = Math.Atan2(dy, dx);
            // Atan2 returns values in (−π, π], while slices cover [−π/2, 3π/2). Angles in the
            // upper-left quadrant are moved up by 2π, so pointing up-left (−3π/4) becomes 5π/4.
            while (mouseAngle < -Math.PI / 2)
            {
                mouseAngle += Math.PI * 2;
            }

            // The test uses the unshifted centre, and a point on a shared boundary goes to the
            // earlier slice.
            for (var i = 0; i < _slices.Count; i++)
            {
                var item = _slices[i];
                if (mouseAngle >= item.StartAngle && mouseAngle <= item.StartAngle + item.SweepAngle)
                {
                    newIndex = i;
                    break;
                }
            }
        }

        // The tooltip and a redraw are only rebuilt when the hovered slice changes, not on every
        // mouse move.
        if (newIndex != _hoveredIndex)
        {
            _hoveredIndex = newIndex;
            if (newIndex >= 0)
            {
                var s = _slices[newIndex].Data;
                var (_, _, durationText) = FocusStatsCalculator.FormatDurationParts(s.Duration);
                // The percentage is taken from the slice data as given, not worked out from the
                // angles here.
                _hoverTip.Content = $"{s.Topic}\n时长：{durationText}（{s.Percentage:0.0}%）";
                ToolTip = _hoverTip;
                _hoverTip.IsOpen = true;
            }
            else
            {
                _hoverTip.IsOpen = false;
                ToolTip = null;
            }

            InvalidateVisual();
        }
    }

    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hoveredIndex >= 0)
        {
            _hoveredIndex = -1;
            _hoverTip.IsOpen = false;
            ToolTip = null;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Render and hit-testing both call this, so the drawn pie and the hover area match. About 310
    /// px of width is kept for callouts. Example: 600×300 gives horizontal room 145 and vertical
    /// room 131, so the radius clamps to 114 at centre (300,150). At 400 px wide, horizontal room
    /// drops to 46 and the radius clamps to 52.
    /// </summary>
    private (Point center, double radius) GetPieGeometry()
    {
        var availableWidth = Math.Max(260, ActualWidth);
        var availableHeight = Math.Max(200, ActualHeight);
        var horizontalRoom = Math.Max(46, (availableWidth - 310) / 2);
        var verticalRoom = Math.Max(46, (availableHeight - 38) / 2);
        var radius = Math.Clamp(Math.Min(horizontalRoom, verticalRoom), 52, 114);
        var center = new Point(availableWidth / 2, availableHeight / 2);
        return (center, radius);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        var width = ActualWidth;
        var height = ActualHeight;
        // Below 60 px in either direction nothing is drawn at all.
        if (width < 60 || height < 60)
        {
            return;
        }

        // The theme brushes are looked up by resource key, with fixed fallbacks when a key is
        // missing or is not a Brush.
        var textBrush = TryFindResource("Desktop.Text") as Brush ?? Brushes.White;
        var mutedBrush = TryFindResource("Desktop.Muted") as Brush ?? Brushes.LightGray;
        var borderBrush = TryFindResource("Desktop.Border") as Brush
                          ?? new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        var regularTypeface = new Typeface(new FontFamily("Segoe UI Variable Text, Segoe UI, Microsoft YaHei UI"),
            FontStyles.Normal, FontWeights.Medium, FontStretches.Normal);
        var semiBoldTypeface = new Typeface(new FontFamily("Segoe UI Variable Text, Segoe UI, Microsoft YaHei UI"),
            FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

        var (center, radius) = GetPieGeometry();

        if (_slices.Count == 0)
        {
            // 空状态占位：圆环 + 虚线 + 文字
            var emptyFill = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255));
            emptyFill.Freeze();
            dc.DrawEllipse(emptyFill, new Pen(borderBrush, 1.5), center, radius, radius);
            var accentDash = new SolidColorBrush(Color.FromArgb(40, 56, 189, 248));
            var dashPen = new Pen(accentDash, 1) {DashStyle = DashStyles.Dash};
            dashPen.Freeze();
            dc.DrawEllipse(null, dashPen, center, radius * 0.65, radius * 0.65);
            var emptyText = CreateText("暂无专注数据", 13, mutedBrush, regularTypeface, dpi);
            dc.DrawText(emptyText, new Point(center.X - emptyText.Width / 2, center.Y - emptyText.Height / 2));
            return;
        }

        // 外描边环
        var outerRingPen = new Pen(new SolidColorBrush(Color.FromArgb(28, 255, 255, 255)), 1.5);
        outerRingPen.Freeze();
        dc.DrawEllipse(null, outerRingPen, center, radius + 3, radius + 3);

        // A separating stroke is used only when there is more than one slice.
        var strokePen = new Pen(
            new SolidColorBrush(Color.FromArgb(140, 255, 255, 255)),
            _slices.Count > 1 ? 1 : 0);
        strokePen.Freeze();

        // Records which slices got inner text, so their callout shows only the duration.
        var insidePlaced = new bool[_slices.Count];

        for (var idx = 0; idx < _slices.Count; idx++)
        {
            var slice = _slices[idx];
            // The hovered slice is moved 6 px out along its mid-angle.
            var pop = idx == _hoveredIndex ? 6.0 : 0;
            var sliceCenter = new Point(center.X + Math.Cos(slice.MidAngle) * pop, center.Y + Math.Sin(slice.MidAngle) * pop);

            // 全圆扇形特殊处理
            if (slice.SweepAngle >= Math.PI * 2 - 0.00001)
            {
                // A single arc cannot start and end at the same point, so a full sweep is drawn as
                // an ellipse; the small tolerance absorbs floating-point rounding in the angle
                // sum.
                dc.DrawEllipse(slice.FillBrush, null, sliceCenter, radius, radius);
            }
            else
            {
                var p1 = new Point(sliceCenter.X + Math.Cos(slice.StartAngle) * radius,
                    sliceCenter.Y + Math.Sin(slice.StartAngle) * radius);
                var p2 = new Point(
                    sliceCenter.X + Math.Cos(slice.StartAngle + slice.SweepAngle) * radius,
                    sliceCenter.Y + Math.Sin(slice.StartAngle + slice.SweepAngle) * radius);
                var geometry = new StreamGeometry();
                using (var ctx = geometry.Open())
                {
                    ctx.BeginFigure(sliceCenter, true, true);
                    ctx.LineTo(p1, true, true);
                    // isLargeArc is set above π so the arc takes the long way round, and Clockwise
                    // matches angles that grow on screen.
                    ctx.ArcTo(p2, new System.Windows.Size(radius, radius), 0, slice.SweepAngle > Math.PI,
                        SweepDirection.Clockwise, true, false);
                }

                geometry.Freeze();
                dc.DrawGeometry(slice.FillBrush, strokePen, geometry);
            }

            // 尝试在切片内部放置主题文字
            if (slice.SweepAngle >= 0.62)
            {
                // Slices narrower than 0.62 rad never get inner text. Slices wider than 2.4 rad
                // put the label nearer the centre.
                var labelRadius = radius * (slice.SweepAngle > 2.4 ? 0.48 : 0.64);
                // Roughly the chord across the slice at the label radius, with the angle capped at
                // 0.9π and scaled down. Example: radius 100 and sweep 1.0 give label radius 64 and
                // chord 2×64×sin(0.5)×0.86 ≈ 52.8 px, which the text width must not exceed.
                var chordHeight = 2 * labelRadius * Math.Sin(Math.Min(Math.PI * 0.9, slice.SweepAngle) / 2) * 0.86;
                var labelPos = new Point(sliceCenter.X + Math.Cos(slice.MidAngle) * labelRadius,
                    sliceCenter.Y + Math.Sin(slice.MidAngle) * labelRadius);
                // Dark text is picked on light fills and white on the rest.
                var innerColor = FocusChartPalette.IsLightColor(slice.FillColor)
                    ? Color.FromRgb(30, 41, 59)
                    : Color.FromRgb(255, 255, 255);
                var innerBrush = new SolidColorBrush(innerColor);
                innerBrush.Freeze();
                // Topics are cut to seven characters, six plus an ellipsis, before measuring.
                var innerText = CreateText(Truncate(slice.Data.Topic, 7), 11, innerBrush, semiBoldTypeface, dpi);
                if (innerText.Width <= chordHeight && innerText.Height <= chordHeight * 0.9)
                {
                    dc.DrawText(innerText, new Point(labelPos.X - innerText.Width / 2, labelPos.Y - innerText.Height / 2));
                    insidePlaced[idx] = true;
                }
            }
        }

        // 指示线标签（内部无文字时为主题 + 时长，否则为时长）
        DrawCallouts(dc, center, radius, width, height, insidePlaced, textBrush, mutedBrush, regularTypeface, dpi);
    }

    /// <summary>
    /// Gives each slice a callout, except slivers under 0.06 rad when there are more than seven
    /// slices. Each callout is anchored at 0.9 radius on its mid-angle and starts from a label
    /// height at radius + 16. The positions use the unshifted centre.
    /// </summary>
    private void DrawCallouts(DrawingContext dc, Point center, double radius, double width, double height,
        bool[] insidePlaced, Brush textBrush, Brush mutedBrush, Typeface typeface, double dpi)
    {
        var right = new List<(RenderedSlice Slice, double AnchorX, double AnchorY, double LabelY, bool PrintTopic)>();
        var left = new List<(RenderedSlice Slice, double AnchorX, double AnchorY, double LabelY, bool PrintTopic)>();
        for (var idx = 0; idx < _slices.Count; idx++)
        {
            var slice = _slices[idx];
            if (slice.SweepAngle < 0.06 && _slices.Count > 7)
            {
                continue;
            }

            var anchorX = center.X + Math.Cos(slice.MidAngle) * (radius * 0.9);
            var anchorY = center.Y + Math.Sin(slice.MidAngle) * (radius * 0.9);
            var labelY = center.Y + Math.Sin(slice.MidAngle) * (radius + 16);
            // Slices whose mid-angle points almost straight up or down have a cosine near zero;
            // the −0.02 threshold sends them to the right side.
            var isRight = Math.Cos(slice.MidAngle) >= -0.02;
            var printTopic = !insidePlaced[idx];
            if (isRight)
            {
                right.Add((slice, anchorX, anchorY, labelY, printTopic));
            }
            else
            {
                left.Add((slice, anchorX, anchorY, labelY, printTopic));
            }
        }

        // Labels are kept at least 21 px apart and within 12 px of the top and bottom edges, with
        // each side handled on its own.
        ResolveVerticalCollisions(right, 12, height - 12, 21);
        ResolveVerticalCollisions(left, 12, height - 12, 21);
        DrawCalloutGroup(right, true);
        DrawCalloutGroup(left, false);

        void DrawCalloutGroup(
            List<(RenderedSlice Slice, double AnchorX, double AnchorY, double LabelY, bool PrintTopic)> list,
            bool isRight)
        {
            foreach (var item in list)
            {
                var (_, _, title) = FocusStatsCalculator.FormatDurationParts(item.Slice.Data.Duration);
                // 无内文字时打印 "主题 · 时长"；其余都只打印纯时长
                var labelText = item.PrintTopic
                    ? Truncate(item.Slice.Data.Topic, 6) + " · " + title
                    : title;

                // The leader line bends at radius + 14 and ends at radius + 30. Example: centre x
                // 300 and radius 114 give right-side x values of 428 and 444, and left-side x
                // values of 172 and 156.
                var elbowX = center.X + (isRight ? radius + 14 : -(radius + 14));
                var labelAnchorX = center.X + (isRight ? radius + 30 : -(radius + 30));
                // Keeps the label end at least 128 px from each edge, which leaves room for the
                // text.
                labelAnchorX = Math.Clamp(labelAnchorX, 128, Math.Max(128, width - 128));
                var linePen = new Pen(
                    new SolidColorBrush(Color.FromArgb(180, item.Slice.FillColor.R, item.Slice.FillColor.G,
                        item.Slice.FillColor.B)),
                    1.2);
                linePen.Freeze();
                var dotBrush = item.Slice.FillBrush;
                dc.DrawEllipse(dotBrush, null, new Point(item.AnchorX, item.AnchorY), 2.5, 2.5);
                dc.DrawLine(linePen, new Point(item.AnchorX, item.AnchorY), new Point(elbowX, item.LabelY));
                dc.DrawLine(linePen, new Point(elbowX, item.LabelY), new Point(labelAnchorX, item.LabelY));
                var labelText2 = CreateText(labelText, 11, textBrush, typeface, dpi);
                // Right labels start 5 px past the line end. Left labels end 5 px before it, but
                // their left edge never goes below x = 4.
                var txtX = isRight
                    ? labelAnchorX + 5
                    : Math.Max(4, labelAnchorX - labelText2.Width - 5);
                dc.DrawText(labelText2, new Point(txtX, item.LabelY - labelText2.Height / 2));
            }
        }
    }

    /// <summary>
    /// Sorts by height and then pushes each label down to keep minGap. If the last label passes
    /// maxY, every label moves up by that overflow and a backward pass pushes earlier ones up. The
    /// final clamp can bring overlaps back when the list does not fit. Example: 100, 110 and 150
    /// with a gap of 21 become 100, 121 and 150.
    /// </summary>
    private static void ResolveVerticalCollisions(
        List<(RenderedSlice Slice, double AnchorX, double AnchorY, double LabelY, bool PrintTopic)> list,
        double minY, double maxY, double minGap)
    {
        if (list.Count <= 1)
        {
            return;
        }

        list.Sort((a, b) => a.LabelY.CompareTo(b.LabelY));
        for (var i = 1; i < list.Count; i++)
        {
            if (list[i].LabelY - list[i - 1].LabelY < minGap)
            {
                // The tuples are values, so a changed copy is written back into the list.
                list[i] = list[i] with {LabelY = list[i - 1].LabelY + minGap};
            }
        }

        var overflow = list[^1].LabelY - maxY;
        if (overflow > 0)
        {
            for (var i = 0; i < list.Count; i++)
            {
                list[i] = list[i] with {LabelY = list[i].LabelY - overflow};
            }

            for (var i = list.Count - 2; i >= 0; i--)
            {
                if (list[i + 1].LabelY - list[i].LabelY < minGap)
                {
                    list[i] = list[i] with {LabelY = list[i + 1].LabelY - minGap};
                }
            }
        }

        for (var i = 0; i < list.Count; i++)
        {
            list[i] = list[i] with {LabelY = Math.Clamp(list[i].LabelY, minY, maxY)};
        }
    }

    /// <summary>
    /// Keeps max − 1 characters plus an ellipsis, so the result is max characters long. For
    /// example, a nine-character topic with max 7 becomes six characters and "…".
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length > max ? string.Concat(s.AsSpan(0, max - 1), "…") : s;

    /// <summary>
    /// Passes the element's pixels-per-DIP so the text is measured and drawn for the current
    /// display scaling.
    /// </summary>
    private static FormattedText CreateText(string text, double size, Brush brush, Typeface typeface, double dpi)
    {
        return new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            typeface, size, brush, dpi);
    }

    /// <summary>
    /// The angles are in radians in screen coordinates, where 0 points right and −π/2 points up.
    /// </summary>
    private sealed record RenderedSlice(
        FocusTopicSlice Data,
        double StartAngle,
        double SweepAngle,
        double MidAngle,
        System.Windows.Media.Color FillColor,
        SolidColorBrush FillBrush);
}
