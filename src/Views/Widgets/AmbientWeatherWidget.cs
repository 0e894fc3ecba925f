/*
 * Draws a weather card from App.CurrentApp.Weather.Current, rebuilding the whole visual tree on
 * every Render. Live instances subscribe to the weather service's Updated event, move it onto the
 * UI thread and render again; Dispose unsubscribes, while previews neither subscribe nor take
 * input. The size preset, clamped to 0..2, picks the layout: above 0 adds the temperature curve,
 * and 2 also adds a fixed-width forecast column. The context menu adds items for the city settings
 * and a forced refresh.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using SydaFen.Models;
using SydaFen.Services;

namespace SydaFen.Views.Widgets;

/// <summary>
/// The weather desktop widget: a sky that follows the condition, time of day and season, the
/// current reading, the day's 24 h temperature curve (medium and large) and the 5-day forecast
/// (large).
/// </summary>
public sealed class AmbientWeatherWidget : UserControl, IDisposable, IWidgetSizeAware, IWidgetMenuProvider
{
    private readonly WidgetInstance _instance;
    private readonly bool _preview;
    /// <summary>
    /// Stays the control's Content for its lifetime; Render only replaces its Background and Child.
    /// </summary>
    private readonly Border _surface = new() { CornerRadius = new CornerRadius(22) };
    private int _preset;
    private bool _disposed;

    public AmbientWeatherWidget(WidgetInstance instance, bool preview)
    {
        _instance = instance;
        _preview = preview;
        // Out-of-range presets are clamped, e.g. 3 renders the large layout and -1 the small one.
        _preset = Math.Clamp(instance.SizePreset, 0, 2);
        FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI");
        Content = _surface;
        // Previews ignore hit testing and never subscribe, which is why Dispose unsubscribes only
        // when not a preview.
        if (preview) IsHitTestVisible = false;
        else App.CurrentApp.Weather.Updated += Updated;
        Render();
    }

    /// <summary>
    /// A size change re-renders at once with the clamped preset.
    /// </summary>
    public void OnSizeChanged(int preset) { _preset = Math.Clamp(preset, 0, 2); Render(); }

    public void AddMenuItems(ContextMenu menu)
    {
        var city = new MenuItem { Header = "天气城市设置…" };
        city.Click += (_, _) => App.CurrentApp.OpenWorkbenchSettings("general");
        var refresh = new MenuItem { Header = "刷新天气" };
        refresh.Click += (_, _) => App.CurrentApp.Weather.RefreshAsync(force: true);
        menu.Items.Add(city);
        menu.Items.Add(refresh);
        // The trailing separator divides these items from whatever the host adds after them.
        menu.Items.Add(new Separator());
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (!_preview) App.CurrentApp.Weather.Updated -= Updated;
    }

    private void Updated()
    {
        if (_disposed) return;
        // Updated may arrive off the UI thread; it is re-posted to the dispatcher, and the
        // _disposed check runs again there.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(Updated); return; }
        Render();
    }

    private static TextBlock Text(string value, double size, double opacity = 1, bool bold = false) => new()
    {
        Text = value, FontSize = size, Foreground = Brushes.White, Opacity = opacity,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextTrimming = TextTrimming.CharacterEllipsis
    };

    /// <summary>
    /// Night wins over every condition because the guarded first arm is tested before any kind;
    /// clear daytime skies vary by season, other kinds use fixed pairs, and missing data counts as
    /// an unknown daytime sky.
    /// </summary>
    private static Brush Sky(WeatherData? data)
    {
        var kind = data?.Kind ?? WeatherKind.Unknown;
        var day = data?.IsDay ?? true;
        var (top, bottom) = kind switch
        {
            _ when !day => ("#0B1A3A", "#27345C"),
            WeatherKind.Clear => WeatherCurveHelper.DetermineSeason(DateTime.Today) switch
            {
                WeatherSeason.Summer => ("#1E7BD8", "#5EB6F2"),
                WeatherSeason.Autumn => ("#3A7BC8", "#E0A95E"),
                WeatherSeason.Winter => ("#5D8BC2", "#B8CDE6"),
                _ => ("#3C8EDB", "#86C8F0"),
            },
            WeatherKind.PartlyCloudy => ("#4B7FB8", "#93B5D6"),
            WeatherKind.Rain or WeatherKind.Drizzle or WeatherKind.Thunder => ("#3A4656", "#66768A"),
            WeatherKind.Snow => ("#7D93AE", "#C9D6E4"),
            _ => ("#5A6B80", "#8D9AAB"),
        };
        // An angle of 90 runs the gradient vertically, from the top colour to the bottom colour.
        return new LinearGradientBrush((Color)ColorConverter.ConvertFromString(top), (Color)ColorConverter.ConvertFromString(bottom), 90);
    }

    private void Render()
    {
        var weather = App.CurrentApp.Weather;
        var data = weather.Current;
        _surface.Background = Sky(data);
        // Falls back to the configured city when there is no data or the data carries no city.
        var city = string.IsNullOrWhiteSpace(data?.City) ? App.CurrentApp.Settings.WeatherCity : data!.City;
        // The first daily entry is treated as today for the max/min line.
        var today = data?.Daily.FirstOrDefault();

        var root = new Grid { Margin = new Thickness(16, 12, 16, 12) };
        root.ColumnDefinitions.Add(new ColumnDefinition());
        // The large layout adds a second column 170 wide that holds the forecast.
        if (_preset == 2) root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        var main = new DockPanel();
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel();
        left.Children.Add(Text(city, 14, 1, true));
        // Temperatures are rounded to whole degrees, e.g. 21.6 shows as 22°; the small preset uses
        // a smaller font.
        left.Children.Add(Text(data == null ? "--°" : $"{data.Temperature:0}°", _preset == 0 ? 38 : 44));
        head.Children.Add(left);
        var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        right.Children.Add(new ContentControl { Content = WeatherIconRenderer.Build(data?.Kind ?? WeatherKind.Unknown, 40, data?.IsDay ?? true), HorizontalAlignment = HorizontalAlignment.Right });
        // The failure text appears only when there is an error and no data; with older data the
        // condition text stays and the tooltip reports the error.
        right.Children.Add(Text(weather.LastError != null && data == null ? "更新失败" : data?.KindText ?? "加载中", 13));
        right.Children.Add(Text(today == null ? "--° / --°" : $"{today.Max:0}° / {today.Min:0}°", 11, .8));
        Grid.SetColumn(right, 1);
        head.Children.Add(right);
        DockPanel.SetDock(head, Dock.Top);
        main.Children.Add(head);
        // Added last, the curve fills the DockPanel space left under the header.
        if (_preset > 0) main.Children.Add(Curve(data));
        root.Children.Add(main);
        if (_preset == 2) root.Children.Add(Forecast(data));
        _surface.Child = root;
        // Three tooltip cases: no error shows city, update time and attribution; an error with
        // data keeps the old time; an error without data shows only the error.
        ToolTip = weather.LastError == null
            ? $"城市：{city}；更新于 {data?.UpdatedAt:g}。{data?.Attribution}"
            : (data != null ? $"更新失败：{weather.LastError}；显示上次数据（{data.UpdatedAt:g}）" : "更新失败：" + weather.LastError);
    }

    /// <summary>Today's temperature from 0 to 24 h, with a dot at the current hour.</summary>
    private static UIElement Curve(WeatherData? data)
    {
        var points = WeatherCurveHelper.BuildDayCurvePoints(data, 0);
        var canvas = new Canvas { Margin = new Thickness(0, 6, 0, 0), ClipToBounds = true };
        // Drawing waits for SizeChanged because the canvas size is known only after layout; each
        // resize clears and redraws.
        canvas.SizeChanged += (_, _) =>
        {
            canvas.Children.Clear();
            // The bottom 14 px are kept free for the hour labels.
            double w = canvas.ActualWidth, h = canvas.ActualHeight - 14;
            if (w <= 0 || h <= 0) return;
            // The range is kept at least one degree, so a flat day does not divide by zero, e.g.
            // all points at 20 give min 20 and max 21.
            double min = points.Min(p => p.temp), max = Math.Max(min + 1, points.Max(p => p.temp));
            // Maps a temperature to a y with 4 px padding and the maximum at the top; with h = 60,
            // max lands at 4 and min at 56.
            double Y(double t) => 4 + (h - 8) * (1 - (t - min) / (max - min));
            var line = new Polyline { Stroke = Brushes.White, StrokeThickness = 2, Opacity = .9 };
            // 49 samples at half-hour steps from 0 to 24 h, spread evenly across the width.
            for (double hour = 0; hour <= 24; hour += .5)
                line.Points.Add(new Point(w * hour / 24, Y(WeatherCurveHelper.EvaluateTemperature(points, hour))));
            canvas.Children.Add(line);
            // Local time as fractional hours, e.g. 18:30 gives 18.5; subtracting 4 centres the 8
            // px dot on that point.
            var now = DateTime.Now.Hour + DateTime.Now.Minute / 60.0;
            var dot = new Ellipse { Width = 8, Height = 8, Fill = Brushes.White };
            Canvas.SetLeft(dot, w * now / 24 - 4);
            Canvas.SetTop(dot, Y(WeatherCurveHelper.EvaluateTemperature(points, now)) - 4);
            canvas.Children.Add(dot);
            foreach (var hour in new[] { 0, 6, 12, 18 })
            {
                var label = Text(WeatherCurveHelper.FormatHour(hour), 9, .7);
                Canvas.SetLeft(label, w * hour / 24);
                // Labels sit at y = h, inside the reserved strip below the curve.
                Canvas.SetTop(label, h);
                canvas.Children.Add(label);
            }
        };
        return canvas;
    }

    private static UIElement Forecast(WeatherData? data)
    {
        var list = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // At most five days; with no data the loop is empty and the placeholder below is shown.
        foreach (var d in data?.Daily.Take(5) ?? Enumerable.Empty<DailyItem>())
        {
            var row = new Grid { Height = 30 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            // data is non-null inside the loop because the sequence came from it; the day matching
            // LocalDate gets the fixed today label, others a zh-CN short weekday.
            var name = Text(d.Date.Date == data!.LocalDate ? "今天" : d.Date.ToString("ddd", System.Globalization.CultureInfo.GetCultureInfo("zh-CN")), 12);
            name.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(name);
            var icon = new ContentControl { Content = WeatherIconRenderer.Build(d.Kind, 20), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(icon, 1);
            row.Children.Add(icon);
            var range = Text($"{d.Min:0}° ~ {d.Max:0}°", 12);
            range.VerticalAlignment = VerticalAlignment.Center;
            range.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(range, 2);
            row.Children.Add(range);
            list.Children.Add(row);
        }
        // Placeholder when there are no forecast rows.
        if (list.Children.Count == 0) list.Children.Add(Text("预报加载中…", 12, .8));
        return list;
    }
}
