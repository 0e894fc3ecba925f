/*
 * Builds the weather card for the desktop widget from the shared weather service's current
 * snapshot and last error, with a compact layout for the small size and a header-plus-hourly
 * layout for larger sizes that adds a five-day range list when Large. Every text slot falls back
 * to placeholders while no data has arrived, and an error keeps showing the last snapshot with a
 * stale marker. The file also holds the bilingual quote table and the keyword rule that picks a
 * countdown entry's accent colour and icon.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Win32;

namespace SydaFen.Views.Widgets;

/// <summary>桌面小组件：macOS 26「青绿玻璃」卡片，含天气、倒数日、待办提醒、饮水与每日一句；右键菜单用 WPF ContextMenu 实现。</summary>
public sealed partial class SonomaWidget : UserControl, IDisposable, IWidgetSizeAware, IWidgetMenuProvider
{
    /// <summary>
    /// Rebuilds the whole element tree from scratch on each call, reading the service state at that
    /// moment, so it has to be called again after the weather data or error changes.
    /// </summary>
    private UIElement Weather()
    {
        var weather = App.CurrentApp.Weather;
        var data = weather.Current;
        // Monochrome mode draws with the ink brush instead of white so the text stays readable on
        // a light card.
        var fg = _monochrome ? (Brush)_ink : _white;
        // City falls back in order: the city reported with the data, then the city set in
        // settings, then the "未定位" label.
        var city = string.IsNullOrWhiteSpace(data?.City) ? (string.IsNullOrWhiteSpace(App.CurrentApp.Settings.WeatherCity) ? "未定位" : App.CurrentApp.Settings.WeatherCity) : data.City;

        // Small layout uses three rows: city with today's high and low, the big current
        // temperature, then a bottom-aligned detail list that takes the remaining height.
        if (Small)
        {
            var g = new Grid { Margin = new Thickness(14, 10, 14, 10) };
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var top = new Grid();
            top.ColumnDefinitions.Add(new ColumnDefinition());
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var city1 = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            city1.Children.Add(Text(city, 13, fg, true));
            city1.Children.Add(new TextBlock { Text = " ↗", FontSize = 11, Foreground = _secondary, VerticalAlignment = VerticalAlignment.Center });
            top.Children.Add(city1);
            var hi = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            var hiRow = new StackPanel { Orientation = Orientation.Horizontal };
            hiRow.Children.Add(WeatherGlyph(data?.Kind ?? WeatherKind.Unknown, 16));
            var hiCol = new StackPanel { Margin = new Thickness(4, 0, 0, 0) };
            // The first daily item is treated as today; with no data or an empty daily list both
            // high and low show "--°".
            var today = data?.Daily.FirstOrDefault();
            hiCol.Children.Add(Text(today == null ? "--°" : $"{today.Max:0}°", 10, fg, true));
            hiCol.Children.Add(Text(today == null ? "--°" : $"{today.Min:0}°", 10, _secondary));
            hiRow.Children.Add(hiCol);
            hi.Children.Add(hiRow);
            Grid.SetColumn(hi, 1);
            top.Children.Add(hi);
            Put(g, top, 0, 0);

            var temp = new TextBlock
            {
                Text = data == null ? "--°" : $"{data.Temperature:0}°",
                FontSize = 36,
                FontWeight = FontWeights.Bold,
                Foreground = fg,
                Margin = new Thickness(0, 1, 0, 2)
            };
            Put(g, temp, 1, 0);

            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
            // Local helper for one detail line, with the label in a fixed 56-pixel column and the
            // value right-aligned in the remaining width.
            void Row(StackPanel host, string label, string value, Brush fg, Brush muted)
            {
                var row = new Grid { Margin = new Thickness(0, 1, 0, 0) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.Children.Add(Text(label, 11, muted));
                var val = new TextBlock { Text = value, FontSize = 11, Foreground = fg, HorizontalAlignment = HorizontalAlignment.Right };
                Grid.SetColumn(val, 1);
                row.Children.Add(val);
                host.Children.Add(row);
            }
            // Precipitation has no data source here and always shows "--".
            Row(panel, "降水", "--", fg, _secondary);
            Row(panel, "风", data == null ? "--" : $"{data.WindSpeed:0} km/h", fg, _secondary);
            Row(panel, "湿度", data == null ? "--" : $"{data.Humidity}%", fg, _secondary);
            // Status reads "更新失败" whenever an error is recorded, even if older data is still on
            // screen; otherwise it reads "加载中" until the first snapshot and "已更新" after it.
            Row(panel, "状态", weather.LastError == null ? (data == null ? "加载中" : "已更新") : "更新失败", fg, _secondary);
            Put(g, panel, 2, 0);
            // With no error and no data, the interpolated null timestamp formats as empty text; on
            // error the tooltip keeps the last snapshot's time when one exists.
            g.ToolTip = weather.LastError == null
                ? $"城市：{city}；更新于 {data?.UpdatedAt:g}。数据：Open-Meteo"
                : (data != null ? $"更新失败：{weather.LastError}；显示上次数据（{data.UpdatedAt:g}）" : "更新失败：" + weather.LastError);
            return g;
        }

        var root = Rows(78, 54, Large ? -1 : 0);
        root.Margin = new Thickness(16, 12, 16, 12);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var left = new StackPanel();
        var cityRow = new StackPanel { Orientation = Orientation.Horizontal };
        cityRow.Children.Add(Text(city, 16, fg, true));
        cityRow.Children.Add(new TextBlock { Text = " ↗", FontSize = 13, Foreground = _secondary, VerticalAlignment = VerticalAlignment.Center });
        left.Children.Add(cityRow);
        left.Children.Add(Text(data == null ? "--°" : $"{data.Temperature:0}°", 44, fg));
        Put(grid, left, 0, 0);
        var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        right.Children.Add(WeatherGlyph(data?.Kind ?? WeatherKind.Unknown, 26));
        // Condition line: with no error it shows the condition text, or "加载中" before the first
        // load; on error it shows "更新失败" without data, or the old condition text with " · 未更新"
        // appended.
        right.Children.Add(Text(weather.LastError == null ? (data?.KindText ?? "加载中") : (data == null ? "更新失败" : data.KindText + " · 未更新"), 13, fg));
        var t = data?.Daily.FirstOrDefault();
        right.Children.Add(Text(t == null ? "最高 --°  最低 --°" : $"最高 {t.Max:0}°  最低 {t.Min:0}°", 11, fg));
        Put(grid, right, 0, 1);
        Put(root, grid, 0, 0);

        var hours = new UniformGrid { Columns = 6 };
        // At most six hourly cells are built into a six-column grid, so fewer hours leave the
        // cells on the right empty.
        foreach (var h in data?.Hourly.Take(6) ?? Enumerable.Empty<HourlyItem>())
        {
            var cell = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            cell.Children.Add(Center(h.Time.ToString("HH时"), 10, fg));
            cell.Children.Add(WeatherGlyph(h.Kind, 20));
            cell.Children.Add(Center($"{h.Temperature:0}°", 12, fg));
            hours.Children.Add(cell);
        }
        // A null snapshot makes the comparison false, so the hourly row is swapped for a message
        // that tells a failed update apart from a load still in progress.
        Put(root, data?.Hourly.Count > 0 ? hours : Text(weather.LastError != null ? "更新失败，请检查网络" : "逐小时预报加载中…", 12, fg), 1, 0);

        if (Large)
        {
            var days = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            // The shared scale spans the lowest minimum and highest maximum over all daily items,
            // not only the five shown, falling back to 18 and 32 when there are no daily items or
            // no data.
            var min = data?.Daily.Select(d => d.Min).DefaultIfEmpty(18).Min() ?? 18;
            var max = data?.Daily.Select(d => d.Max).DefaultIfEmpty(32).Max() ?? 32;
            foreach (var d in data?.Daily.Take(5) ?? Enumerable.Empty<DailyItem>())
            {
                var row = new Grid { Height = 28 };
                // Five columns hold the day name, icon, low, range bar and high; only the bar
                // column stretches.
                foreach (var len in new GridLength[] { new(42), new(26), new(32), new(1, GridUnitType.Star), new(32) }) row.ColumnDefinitions.Add(new ColumnDefinition { Width = len });
                // The loop only runs when data is non-null, which makes the null-forgiving access
                // safe here; a day matching the local date reads "今天", and any other day shows its
                // abbreviated name in the current culture.
                Put(row, Text(d.Date.Date == data!.LocalDate ? "今天" : d.Date.ToString("ddd"), 12, fg), 0, 0);
                Put(row, WeatherGlyph(d.Kind, 19), 0, 1);
                Put(row, Text($"{d.Min:0}°", 12, fg), 0, 2);
                var range = new Grid { Height = 4, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 8, 0) };
                // The bar is three star columns in proportion to the scale. Example: scale 18–32
                // gives total 14; a day of 21–28 gets offset 3/14≈0.21, length 7/14=0.5 and
                // remainder ≈0.29. Total is kept at least 1 so a flat scale cannot divide by zero.
                var total = Math.Max(1, max - min);
                var offset = Math.Max(0, (d.Min - min) / total);
                // The 0.03 floor keeps a visible sliver when a day's low equals its high.
                var length = Math.Max(0.03, (d.Max - d.Min) / total);
                range.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(offset, GridUnitType.Star) });
                range.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(length, GridUnitType.Star) });
                range.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, 1 - offset - length), GridUnitType.Star) });
                // The track spans all three columns behind the fill, so the fill in the middle
                // column marks the day's range on the full-width track.
                var trackBar = new Border { Background = ClearGlassService.Background(_track, "Weather:Background:_track"), CornerRadius = new CornerRadius(2) };
                Grid.SetColumnSpan(trackBar, 3);
                range.Children.Add(trackBar);
                var fill2 = new Border { Background = ClearGlassService.Background(_monochrome ? _ink : _white, "Weather:Background:_monochrome ? _ink : _white"), CornerRadius = new CornerRadius(2) };
                Grid.SetColumn(fill2, 1);
                range.Children.Add(fill2);
                Put(row, range, 0, 3);
                Put(row, Text($"{d.Max:0}°", 12, fg), 0, 4);
                days.Children.Add(row);
            }
            Put(root, days, 2, 0);
        }
        root.ToolTip = weather.LastError == null
            ? $"城市：{city}；更新于 {data?.UpdatedAt:g}。数据：Open-Meteo"
            : (data != null ? $"更新失败：{weather.LastError}；显示上次数据（{data.UpdatedAt:g}）" : "更新失败：" + weather.LastError);
        return root;
    }

    /// <summary>
    /// Each quote is stored as an English line, a Chinese rendering and the author's name in
    /// Chinese.
    /// </summary>
    internal static readonly (string en, string zh, string author)[] Quotes =
    [
        ("Stay hungry, stay foolish.", "求知若饥，虚心若愚。", "史蒂夫·乔布斯"),
        ("Free man is by necessity insecure; thinking man by necessity uncertain.", "自由者必然不安，思考者注定犹豫。", "艾瑞克·弗洛姆"),
        ("The only way to do great work is to love what you do.", "成就伟大事业的唯一途径，是热爱你的工作。", "史蒂夫·乔布斯"),
        ("In the middle of difficulty lies opportunity.", "在困难的中央，蕴藏着机遇。", "阿尔伯特·爱因斯坦"),
        ("Life is what happens when you're busy making other plans.", "生活就是当你忙着做其他计划时所发生的事。", "约翰·列侬"),
        ("Do what you can, with what you have, where you are.", "用你拥有的，尽你所能，从你所在之处出发。", "西奥多·罗斯福"),
        ("Simplicity is the ultimate sophistication.", "至繁归于至简。", "列奥纳多·达·芬奇"),
        ("To be yourself in a world that is constantly trying to make you something else is the greatest accomplishment.", "在千篇一律的世俗中坚持做自己，是最了不起的成就。", "拉尔夫·爱默生"),
        ("Keep your face always toward the sunshine—and shadows will fall behind you.", "面朝阳光，阴影便会落在身后。", "沃尔特·惠特曼"),
        ("Tomorrow is the first blank page of a 365-page book. Write a good one.", "明天是三百六十五页书卷的第一张白纸，写下精彩的一页。", "布拉德·帕斯利"),
        ("The journey of a thousand miles begins with a single step.", "千里之行，始于足下。", "老子"),
        ("The future belongs to those who believe in the beauty of their dreams.", "未来属于那些坚信梦想之美好的人。", "埃莉诺·罗斯福")
    ];

    /// <summary>
    /// Keyword matches on the title come first, with the first group checked before the second; any
    /// other title alternates between two accent and icon pairs by its position in the list, even
    /// indexes taking the first pair.
    /// </summary>
    internal static (Color accent, string icon) CountdownAccent(CountdownEntry item, int index)
    {
        // A null title becomes empty, so it matches no keyword and falls through to the
        // index-based pair.
        var title = item.Title ?? string.Empty;
        if (title.Contains("考") || title.Contains("学") || title.Contains("试")) return (Color.FromRgb(56, 189, 248), "\uE7BE");
        if (title.Contains("生") || title.Contains("礼") || title.Contains("周年") || title.Contains("爱")) return (Color.FromRgb(251, 113, 133), "\uE898");
        return index % 2 == 0 ? (Color.FromRgb(56, 189, 248), "\uE787") : (Color.FromRgb(251, 113, 133), "\uE734");
    }
}
