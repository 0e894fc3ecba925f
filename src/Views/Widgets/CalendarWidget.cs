/*
 * Shows a one-month calendar with a navigation bar (previous and next buttons around a
 * "year/month" title) above a grid of seven equal columns: one weekday header row and six rows of
 * 42 reusable date cells. The constructor builds every element once; Rebuild only rewrites the
 * text and colours of the existing cells for the month held in _month. Rebuild runs at startup,
 * after each navigation click, and on theme or appearance change events. Those event handlers are
 * removed when the control unloads.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Input;
using SydaFen.Services;
using SydaFen.Services.Appearance;

namespace SydaFen.Views.Widgets;

/// <summary>
/// 小组件：月历（iOS 风）——今天用圆形高亮，非当月日期淡显。
/// </summary>
public sealed class CalendarWidget : UserControl
{
    /// <summary>
    /// Starts with Sunday, matching the DayOfWeek cast in Rebuild where Sunday is 0, so header
    /// column c lines up with the date columns.
    /// </summary>
    private static readonly string[] WeekNames = { "日", "一", "二", "三", "四", "五", "六" };

    /// <summary>
    /// Always day 1 of a month: it is built that way and only changed through AddMonths, which
    /// never has to clamp day 1.
    /// </summary>
    private DateTime _month;   // 当前月份
    private readonly TextBlock _title;
    private readonly Border[] _dayCells;

    public CalendarWidget()
    {
        _month = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        // 42 cells are enough for any month: at most 6 leading days plus 31 days is 37.
        _dayCells = new Border[42]; // 6 行 × 7 列

        var root = new DockPanel { Margin = new Thickness(10) };

        // ── 顶部：月份导航 ──
        var nav = new DockPanel { Margin = new Thickness(4, 2, 4, 6) };
        var prev = NavButton("‹");
        var next = NavButton("›");
        _title = new TextBlock
        {
            FontSize = 14, FontWeight = System.Windows.FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment   = System.Windows.VerticalAlignment.Center,
        };
        _title.SetResourceReference(TextBlock.ForegroundProperty, "Widget.Text.Primary");
        prev.Click += (_, _) => { _month = _month.AddMonths(-1); Rebuild(); };
        next.Click += (_, _) => { _month = _month.AddMonths(1);  Rebuild(); };
        DockPanel.SetDock(prev, System.Windows.Controls.Dock.Left);
        DockPanel.SetDock(next, System.Windows.Controls.Dock.Right);
        nav.Children.Add(prev);
        nav.Children.Add(next);
        // The title is added after both docked buttons because a DockPanel's last child fills the
        // remaining centre space by default.
        nav.Children.Add(_title);
        DockPanel.SetDock(nav, System.Windows.Controls.Dock.Top);
        root.Children.Add(nav);

        // ── 日历表格 ──
        var grid = new Grid();
        for (int c = 0; c < 7; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Row 0 holds the weekday names and rows 1–6 hold dates; all rows share height equally.
        for (int r = 0; r < 7; r++) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // 星期行
        for (int c = 0; c < 7; c++)
        {
            var wk = new TextBlock
            {
                Text = WeekNames[c], FontSize = 10.5,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment   = System.Windows.VerticalAlignment.Center,
            };
            wk.SetResourceReference(TextBlock.ForegroundProperty, "Widget.Text.Secondary");
            Grid.SetColumn(wk, c);
            grid.Children.Add(wk);
        }

        // 日期格子
        for (int r = 1; r < 7; r++)
        {
            for (int c = 0; c < 7; c++)
            {
                var cell = new Border
                {
                    CornerRadius = new CornerRadius(11),
                    Child = new TextBlock
                    {
                        FontSize = 12,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment   = System.Windows.VerticalAlignment.Center,
                    },
                };
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
                // Flattens grid row and column into the cell index Rebuild walks, e.g. row 1 col 0
                // → 0 and row 6 col 6 → 41.
                _dayCells[(r - 1) * 7 + c] = cell;
            }
        }

        root.Children.Add(grid);
        Content = root;

        Rebuild();
        // Any theme or appearance change repaints all cells. The Unloaded handler below detaches
        // both subscriptions.
        ThemeService.ThemeChanged += Rebuild;
        AppearanceService.Changed += Rebuild;
        Unloaded += (_, _) =>
        {
            ThemeService.ThemeChanged -= Rebuild;
            AppearanceService.Changed -= Rebuild;
        };
    }

    private Button NavButton(string glyph)
    {
        var button = new Button
        {
            Content = glyph, FontSize = 15, Width = 26, Height = 26,
            Background = ClearGlassService.Background(System.Windows.Media.Brushes.Transparent, "NavButton:Background:Brushes.Transparent"), BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand, Focusable = false,
        };
        button.SetResourceReference(Button.ForegroundProperty, "Widget.Text.Primary");
        return button;
    }

    private void Rebuild()
    {
        _title.Text = $"{_month.Year}年{_month.Month}月";

        var today = DateTime.Today;
        int firstDow = (int)_month.DayOfWeek; // 0=周日..6=周六
        int daysInMonth = DateTime.DaysInMonth(_month.Year, _month.Month);
        var prev = _month.AddMonths(-1);
        int daysInPrev = DateTime.DaysInMonth(prev.Year, prev.Month);

        for (int i = 0; i < 42; i++)
        {
            var cell = _dayCells[i];
            var txt = (TextBlock)cell.Child;

            int day;
            bool isCurrent;
            // Three ranges: leading cells from the previous month, the month itself, then the next
            // month. Example, March 2024: firstDow = 5 (Friday) and daysInPrev = 29, so i = 0 → 25
            // and i = 4 → 29; i = 5 → 1; i = 35 → 31; i = 36 → 36 − 5 − 31 + 1 = 1.
            if (i < firstDow)
            {
                day = daysInPrev - firstDow + 1 + i;
                isCurrent = false;
            }
            else if (i - firstDow < daysInMonth)
            {
                day = i - firstDow + 1;
                isCurrent = true;
            }
            else
            {
                day = i - firstDow - daysInMonth + 1;
                isCurrent = false;
            }

            txt.Text = day.ToString();

            var pri = System.Windows.Media.Colors.White;
            var sec = System.Windows.Media.Colors.White;
            double op = AppearanceService.WidgetTextOpacity;
            // Current-month days use the user opacity clamped to [0.2, 1]. Other days use 82 % of
            // it, clamped to [0.12, 1]. Example: op = 1 gives alphas 255 and 209; op = 0.1 gives
            // 51 and 31.
            double priA = System.Math.Clamp(op, 0.2, 1.0);
            double secA = System.Math.Clamp(op * 0.82, 0.12, 1.0);
            byte alpha = (byte)Math.Round(255 * priA);
            byte alpha2 = (byte)Math.Round(255 * secA);
            Color baseColor = isCurrent
                ? Color.FromArgb(alpha, pri.R, pri.G, pri.B)
                : Color.FromArgb(alpha2, sec.R, sec.G, sec.B);
            txt.Foreground = new SolidColorBrush(baseColor);

            // Built only for current-month cells, where day is always valid for _month. Leading or
            // trailing numbers could otherwise form an invalid date.
            bool isToday = isCurrent && new DateTime(_month.Year, _month.Month, day) == today;
            cell.Background = ClearGlassService.Background(isToday
                ? new SolidColorBrush(ThemeService.Accent)
                : System.Windows.Media.Brushes.Transparent, "Rebuild:cell.Background:isToday ? new SolidColorBrush(ThemeService.Accent) : Brushes.Transparent");
            // Overrides the faded base colour so today's number stays fully opaque on the accent
            // circle.
            if (isToday) txt.Foreground = System.Windows.Media.Brushes.White;
        }
    }
}
