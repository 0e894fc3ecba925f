/*
 * Draws a bar chart of focus minutes for the 24 hours of a day from a FocusHourlyResult. SetData
 * stores the result and asks for a redraw. OnRender draws horizontal grid lines with value labels
 * at every YAxisStep up to YAxisMax, then one centred bar per hour, clipped to the axis maximum,
 * with hour labels underneath.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using SydaFen.Services.Tasks;

namespace SydaFen.Views.Hub;

/// <summary>专注时段分布：24 根小时柱，纵轴按 FocusHourlyResult 的刻度。DrawingContext 直接绘制。</summary>
public sealed class FocusHourlyBarChart : FrameworkElement
{
    private FocusHourlyResult? _data;

    internal void SetData(FocusHourlyResult data)
    {
        _data = data;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        double width = ActualWidth, height = ActualHeight;
        // Nothing is drawn until data is set and the element is at least 80 by 60.
        if (_data is null || width < 80 || height < 60) return;

        var mutedBrush = TryFindResource("Desktop.Muted") as Brush ?? Brushes.LightGray;
        var gridPen = new Pen(new SolidColorBrush(Color.FromArgb(28, 255, 255, 255)), 1);
        gridPen.Freeze();
        var barBrush = new SolidColorBrush(Color.FromRgb(0x38, 0xBD, 0xF8));
        barBrush.Freeze();
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var typeface = new Typeface(new FontFamily("Segoe UI Variable Text, Segoe UI, Microsoft YaHei UI"),
            FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        FormattedText Label(string text) => new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            typeface, 10, mutedBrush, dpi);

        // The left margin holds the value labels, and the bottom margin holds the hour labels.
        const double left = 34, bottom = 18, top = 6;
        double plotWidth = width - left - 4, plotHeight = height - bottom - top;
        // The floors of 1 keep the divisions below finite and stop the grid loop from never ending
        // when the step is 0.
        double axisMax = Math.Max(1, _data.YAxisMax);
        int step = Math.Max(1, _data.YAxisStep);

        for (int v = 0; v <= axisMax; v += step)
        {
            // The value is mapped from the bottom of the plot upwards; with axisMax 60, v = 30
            // lands halfway up.
            double y = top + plotHeight - v / axisMax * plotHeight;
            dc.DrawLine(gridPen, new Point(left, y), new Point(width - 4, y));
            var text = Label(v.ToString(CultureInfo.InvariantCulture));
            // Value labels are right-aligned 6 px to the left of the plot and vertically centred
            // on their line.
            dc.DrawText(text, new Point(left - 6 - text.Width, y - text.Height / 2));
        }

        // The width is split into 24 equal slots, and each bar takes 60% of its slot, centred, but
        // is never narrower than 2 px.
        double slot = plotWidth / 24;
        double barWidth = Math.Max(2, slot * 0.6);
        // If fewer than 24 values are given, the later hours get neither a bar nor a label.
        for (int hour = 0; hour < 24 && hour < _data.HourlyMinutes.Count; hour++)
        {
            // Values above the axis maximum are clipped so the bar stops at the top of the plot.
            double minutes = Math.Min(_data.HourlyMinutes[hour], axisMax);
            double x = left + hour * slot + (slot - barWidth) / 2;
            if (minutes > 0)
            {
                // Any non-zero value is drawn at least 1 px tall so it stays visible.
                double h = Math.Max(1, minutes / axisMax * plotHeight);
                dc.DrawRoundedRectangle(barBrush, null, new Rect(x, top + plotHeight - h, barWidth, h), 2, 2);
            }
            // Every third hour is labelled so the labels fit narrow widths.
            if (hour % 3 == 0)
            {
                var text = Label(hour.ToString(CultureInfo.InvariantCulture));
                dc.DrawText(text, new Point(x + barWidth / 2 - text.Width / 2, top + plotHeight + 3));
            }
        }
    }
}
