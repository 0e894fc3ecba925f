/*
 * Drives a WPF statistics panel for focus sessions: it reads every recorded session and abandoned
 * timestamp from the audit service and renders overview totals, today's figures, a topic pie chart
 * with a breakdown list, an optional records list, an hourly chart and a 12-week heatmap.
 * Configure must run first, because RefreshStats does nothing until both services are set. Every
 * button handler follows the same pattern: it changes one piece of view state (range mode, anchor
 * date, custom dates, drawer flag or hourly month) and then calls RefreshStats, which rebuilds
 * every section from the full session list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Tasks;

namespace SydaFen.Views.Hub
{
    public partial class FocusStatsPanel : UserControl
    {
        /// <summary>
        /// Both services stay null until Configure runs; RefreshStats and ApplyTheme check for
        /// that.
        /// </summary>
        private TimeAuditService? _audit;
        private PomodoroService? _clock;
        private Action? _onManualAdd;
        private Action? _onScrollTop;

        /// <summary>
        /// Mode and anchor date together select the period for the pie chart, the breakdown list
        /// and the records drawer. The anchor is kept when the mode changes.
        /// </summary>
        private FocusRangeMode _mode = FocusRangeMode.Day;
        private DateTime _anchorDate = DateTime.Today;
        /// <summary>
        /// The custom range defaults to seven days ending today, counting both ends (today-6
        /// through today). It only applies in Custom mode.
        /// </summary>
        private DateTime _customStart = DateTime.Today.AddDays(-6);
        private DateTime _customEnd = DateTime.Today;
        private bool _recordsExpanded;
        /// <summary>
        /// Always the first day of a month, so AddMonths stepping never lands on an invalid day.
        /// This month is independent of the range mode.
        /// </summary>
        private DateTime _hourlyMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);

        public FocusStatsPanel()
        {
            InitializeComponent();

            // Turns off the StableGlassInk effect on the root element, using whatever SetEnabled
            // does with false.
            StableGlassInk.SetEnabled(StatsRoot, false);

            // Seeds the pickers with the default range, so applying without touching them keeps
            // the seven-day window.
            CustomStartPicker.SelectedDate = _customStart;
            CustomEndPicker.SelectedDate = _customEnd;

            // Recomputes column counts on every resize. The first call may see a width of 0 and
            // skip.
            SizeChanged += (_, _) => AdjustResponsiveColumns();
        }

        internal void Configure(
            TimeAuditService audit,
            PomodoroService clock,
            Action? onManualAdd = null,
            Action? onScrollTop = null)
        {
            // The callbacks are optional; their buttons do nothing when they are null.
            _audit = audit;
            _clock = clock;
            _onManualAdd = onManualAdd;
            _onScrollTop = onScrollTop;

            // Runs the full refresh immediately, so the panel fills as soon as its services are
            // supplied.
            ApplyTheme();
            RefreshStats(DateTime.Today);
        }

        public void ApplyTheme()
        {
            DesktopSurfacePalette.Apply(this, true);
            // Can run before Configure. The heatmap is then drawn from an empty array, so only
            // empty cells and the legend appear.
            RenderHeatmap(_audit?.GetAllSessions() ?? Array.Empty<Models.PomodoroSessionRecord>(), DateTime.Today);
        }

        public void RefreshStats(DateTime today)
        {
            if (_audit == null || _clock == null)
            {
                return;
            }

            var allSessions = _audit.GetAllSessions();
            var abandonedTimestamps = _audit.GetAllAbandonedTimestamps();

            // Pending focus time from the clock is passed in, so the overview can include time not
            // yet saved as a session.
            var overview = FocusStatsCalculator.ComputeOverview(allSessions, abandonedTimestamps, today, _clock.PendingFocusTime);
            TotalCountText.Text = overview.TotalCount.ToString();
            SetFormattedDuration(TotalDurationText, overview.TotalDuration);
            SetFormattedDuration(DailyAvgText, overview.DailyAverageDuration);
            // Counts distinct calendar dates on which a positive-duration session started. A
            // session running past midnight counts only on its start date; zero-length sessions
            // add no day.
            var distinctDays = allSessions
                .Where(s => s.Duration > TimeSpan.Zero)
                .Select(s => DateOnly.FromDateTime(s.StartTime))
                .Distinct()
                .Count();
            CumulativeDaysText.Text = $"共 {distinctDays} 个专注日";

            TodayDateBadge.Text = today.ToString("MM-dd");
            TodayCountText.Text = overview.TodayCount.ToString();
            SetFormattedDuration(TodayDurationText, overview.TodayDuration);
            TodayAbandonedText.Text = overview.TodayAbandonedCount.ToString();
            // One brush marks days with at least one abandoned session, another marks days with
            // none.
            TodayAbandonedText.Foreground = overview.TodayAbandonedCount > 0
                ? new SolidColorBrush(Color.FromRgb(0xFB, 0x92, 0x3C))
                : new SolidColorBrush(Color.FromRgb(0x5C, 0xE1, 0xE6));

            var distribution = FocusStatsCalculator.CalculateDistribution(allSessions, _mode, _anchorDate, _customStart, _customEnd);
            RangeDateLabel.Text = distribution.RangeLabel;
            // The back-to-today button appears only for Day, Week or Month when the anchor period
            // differs from the one containing today. Custom ranges never show it.
            bool isCurrentPeriod = IsCurrentPeriod(today);
            BackToTodayBtn.Visibility = (_mode != FocusRangeMode.Custom && !isCurrentPeriod)
                ? Visibility.Visible : Visibility.Collapsed;

            PieChart.SetData(distribution.Slices);
            // Only the preformatted text part is used here; the hour and minute numbers are
            // discarded.
            var (_, _, totalText) = FocusStatsCalculator.FormatDurationParts(distribution.TotalDuration);
            RangeTotalText.Text = "总计: " + totalText;

            RenderBreakdown(distribution.Slices);

            // Uses the distribution's resolved range, so the records drawer always lists the same
            // period as the pie chart.
            RenderRecordsDrawer(allSessions, distribution.RangeStart, distribution.RangeEnd);

            // The hourly chart uses its own month field, not the selected range.
            var hourly = FocusStatsCalculator.CalculateHourlyDistribution(allSessions, _hourlyMonth);
            HourlyMonthLabel.Text = hourly.MonthLabel;
            HourlyChart.SetData(hourly);

            // The heatmap always ends at today, whatever anchor or mode is selected.
            RenderHeatmap(allSessions, today);
        }

        private void AdjustResponsiveColumns()
        {
            double width = ActualWidth;
            // ActualWidth is 0 before the first layout pass, so the method leaves the columns
            // untouched until then.
            if (width <= 0)
            {
                return;
            }

            // Below 700 px the two overview cards stack, and the first one gets a 12 px bottom
            // gap. Otherwise each card gets a 7 px inner margin, a 14 px gutter in total.
            bool narrow = width < 700;
            OverviewGrid.Columns = narrow ? 1 : 2;
            CumulativeCard.Margin = narrow
                ? new Thickness(0, 0, 0, 12)
                : new Thickness(0, 0, 7, 0);
            TodayCard.Margin = narrow
                ? new Thickness(0)
                : new Thickness(7, 0, 0, 0);

            // The breakdown has its own threshold. At 600 px, for example, the overview is one
            // column but the breakdown stays two.
            BreakdownGrid.Columns = width < 520 ? 1 : 2;
        }

        private bool IsCurrentPeriod(DateTime today)
        {
            // Week compares the start dates of the resolved weeks, so any two dates in the same
            // week match. Month compares year and month. Custom falls to true.
            return _mode switch
            {
                FocusRangeMode.Day => _anchorDate.Date == today.Date,
                FocusRangeMode.Week => FocusStatsCalculator.ResolveRange(FocusRangeMode.Week, _anchorDate).Item1
                                       == FocusStatsCalculator.ResolveRange(FocusRangeMode.Week, today).Item1,
                FocusRangeMode.Month => _anchorDate.Year == today.Year && _anchorDate.Month == today.Month,
                _ => true
            };
        }

        /// <summary>
        /// Rebuilds the inlines as large bold numbers with small unit labels. If the parts are 2
        /// hours and 5 minutes it shows "2 小时 5 分钟". With 0 hours it shows only "5 分钟".
        /// </summary>
        private static void SetFormattedDuration(TextBlock target, TimeSpan duration)
        {
            var (hours, minutes, _) = FocusStatsCalculator.FormatDurationParts(duration);
            // Clears first, because the same TextBlock is refilled on every refresh.
            target.Inlines.Clear();
            if (hours > 0)
            {
                target.Inlines.Add(new Run(hours.ToString()) { FontSize = 24, FontWeight = FontWeights.Bold });
                target.Inlines.Add(new Run(" 小时 ") { FontSize = 11, FontWeight = FontWeights.Normal });
                target.Inlines.Add(new Run(minutes.ToString()) { FontSize = 24, FontWeight = FontWeights.Bold });
                target.Inlines.Add(new Run(" 分钟") { FontSize = 11, FontWeight = FontWeights.Normal });
            }
            else
            {
                target.Inlines.Add(new Run(minutes.ToString()) { FontSize = 24, FontWeight = FontWeights.Bold });
                target.Inlines.Add(new Run(" 分钟") { FontSize = 11, FontWeight = FontWeights.Normal });
            }
        }

        private void RenderBreakdown(IReadOnlyList<FocusTopicSlice> slices)
        {
            // Clears old cards so repeated refreshes don't stack up. The empty-state text toggles
            // with the slice count.
            BreakdownGrid.Children.Clear();
            BreakdownEmptyText.Visibility = slices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (slices.Count == 0)
            {
                return;
            }

            foreach (var slice in slices)
            {
                // Each slice becomes a card with three columns: colour dot, topic and duration,
                // then percentage. Only the middle column stretches, so long topics get trimmed
                // rather than pushing the percentage out.
                var item = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Background = new SolidColorBrush(Color.FromArgb(0x10, 0xFF, 0xFF, 0xFF)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF)),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(12, 9, 12, 9),
                    Margin = new Thickness(4)
                };
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // The dot uses the slice's ColorIndex palette brush, presumably the same index the
                // pie chart uses, so the two views match.
                var dot = new Ellipse { Width = 9, Height = 9, Fill = FocusChartPalette.BrushAt(slice.ColorIndex), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 5, 10, 0) };
                grid.Children.Add(dot);

                var (_, _, durationText) = FocusStatsCalculator.FormatDurationParts(slice.Duration);
                var titleStack = new StackPanel();
                var titleText = new TextBlock
                {
                    Text = slice.Topic,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = slice.Topic
                };
                // A resource reference, unlike a fixed brush, lets the text colour follow later
                // changes to the Desktop.Text resource.
                titleText.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Text");

                var detailText = new TextBlock
                {
                    Text = durationText,
                    FontSize = 11.5,
                    Margin = new Thickness(0, 2, 0, 0)
                };
                detailText.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Muted");

                titleStack.Children.Add(titleText);
                titleStack.Children.Add(detailText);
                Grid.SetColumn(titleStack, 1);
                grid.Children.Add(titleStack);

                var pctText = new TextBlock
                {
                    Text = $"{slice.Percentage:0.0}%",
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 0, 0)
                };
                pctText.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Muted");
                Grid.SetColumn(pctText, 2);
                grid.Children.Add(pctText);

                item.Child = grid;
                BreakdownGrid.Children.Add(item);
            }
        }

        private void RenderRecordsDrawer(IReadOnlyList<Models.PomodoroSessionRecord> allSessions, DateTime start, DateTime end)
        {
            // Visibility and button label are set on every refresh, whether the drawer is open or
            // closed. When closed, the method returns before any filtering work.
            RecordsDrawer.Visibility = _recordsExpanded ? Visibility.Visible : Visibility.Collapsed;
            ToggleRecordsBtn.Content = _recordsExpanded ? "收起专注记录" : "查看专注记录";
            if (!_recordsExpanded)
            {
                return;
            }

            var sessions = FocusStatsCalculator.FilterSessionsInRange(allSessions, start, end);
            // The title reports the full count in range, even though at most 40 rows are drawn
            // below.
            RecordsDrawerTitle.Text = $"专注记录明细（共 {sessions.Count} 条）";

            RecordsDrawerList.Children.Clear();
            // An empty range gets a single message line instead of rows.
            if (sessions.Count == 0)
            {
                var emptyText = new TextBlock
                {
                    Text = "当前筛选范围内还没有专注记录。",
                    FontSize = 12,
                    Margin = new Thickness(0, 4, 0, 4)
                };
                emptyText.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Muted");
                RecordsDrawerList.Children.Add(emptyText);
                return;
            }

            // Caps the list at 40 rows. With 55 sessions the title says 55 but only the first 40
            // returned by the filter appear.
            foreach (var session in sessions.Take(40))
            {
                var item = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Background = new SolidColorBrush(Color.FromArgb(0x0E, 0xFF, 0xFF, 0xFF)),
                    Padding = new Thickness(10, 7, 10, 7),
                    Margin = new Thickness(0, 0, 0, 6)
                };
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var timeText = new TextBlock
                {
                    Text = $"{session.StartTime:MM-dd HH:mm}–{session.EndTime:HH:mm}",
                    FontSize = 11.5,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 12, 0)
                };
                timeText.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Muted");
                grid.Children.Add(timeText);

                var titleText = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(session.Tag) ? session.Topic : session.Topic + " · #" + session.Tag,
                    FontSize = 12.5,
                    FontWeight = FontWeights.Medium,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                };
                titleText.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Text");
                Grid.SetColumn(titleText, 1);
                grid.Children.Add(titleText);

                var (_, _, durText) = FocusStatsCalculator.FormatDurationParts(session.Duration);
                var durText2 = new TextBlock
                {
                    Text = durText,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x7D, 0xD3, 0xFC)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 0, 0)
                };
                Grid.SetColumn(durText2, 2);
                grid.Children.Add(durText2);

                item.Child = grid;
                RecordsDrawerList.Children.Add(item);
            }
        }

        private void RenderHeatmap(IReadOnlyList<Models.PomodoroSessionRecord> sessions, DateTime today)
        {
            // Guards against the canvas not existing yet, since ApplyTheme can run this
            // independently of RefreshStats.
            if (StatsHeatmapCanvas == null)
            {
                return;
            }

            StatsHeatmapCanvas.Children.Clear();
            HeatmapLegendHost.Children.Clear();

            var todayDate = DateOnly.FromDateTime(today);
            // Asks for the 84 days ending today (today-83 through today), which is 12 seven-day
            // columns.
            var items = TimeAuditService.CalculateHeatmap(sessions, todayDate.AddDays(-83), todayDate);

            var accentColor = Color.FromRgb(0x38, 0xBD, 0xF8);
            // Level 0 gets a fixed faint grey. Higher levels use the accent colour with alpha 70 +
            // 46 × level: 116 at level 1, 162, 208, and 254 at level 4.
            Color LevelColor(int level)
            {
                if (level == 0)
                {
                    return Color.FromArgb(0x1E, 0x94, 0xA3, 0xB8);
                }

                return Color.FromArgb((byte)(70 + level * 46), accentColor.R, accentColor.G, accentColor.B);
            }

            // The legend shows levels 0 to 4 in ascending order.
            for (int level = 0; level <= 4; level++)
            {
                var legendDot = new Rectangle
                {
                    Width = 10,
                    Height = 10,
                    RadiusX = 2.5,
                    RadiusY = 2.5,
                    Margin = new Thickness(1.5, 0, 1.5, 0),
                    Fill = new SolidColorBrush(LevelColor(level))
                };
                HeatmapLegendHost.Children.Add(legendDot);
            }

            // Uses ceiling division for the column count. 84 items give (84+6)/7 = 12 columns, a
            // width of 186 px, and 8 items give 2. Max(1, …) keeps at least one column width for
            // an empty list.
            int columns = Math.Max(1, (items.Count + 6) / 7);
            StatsHeatmapCanvas.Width = columns * 15.5;
            StatsHeatmapCanvas.Height = 7 * 15.5;

            // Fills column by column: index 9 goes to column 1, row 2, at left 15.5 and top 31.
            // Each 12 px cell leaves a 3.5 px gap.
            for (int index = 0; index < items.Count; index++)
            {
                var item = items[index];
                var rect = new Rectangle
                {
                    Width = 12,
                    Height = 12,
                    RadiusX = 3,
                    RadiusY = 3,
                    Fill = new SolidColorBrush(LevelColor(item.Level)),
                    ToolTip = $"{item.Date:yyyy-MM-dd} · {item.TotalMinutes:0} 分钟"
                };
                Canvas.SetLeft(rect, (index / 7) * 15.5);
                Canvas.SetTop(rect, (index % 7) * 15.5);
                StatsHeatmapCanvas.Children.Add(rect);
            }
        }

        /// <summary>
        /// Exactly one of the four segment buttons gets the "active" tag; the others are cleared.
        /// </summary>
        private void UpdateSegmentButtons()
        {
            SegDayBtn.Tag = _mode == FocusRangeMode.Day ? "active" : null;
            SegWeekBtn.Tag = _mode == FocusRangeMode.Week ? "active" : null;
            SegMonthBtn.Tag = _mode == FocusRangeMode.Month ? "active" : null;
            SegCustomBtn.Tag = _mode == FocusRangeMode.Custom ? "active" : null;

            CustomRangeBar.Visibility = _mode == FocusRangeMode.Custom ? Visibility.Visible : Visibility.Collapsed;
            // Custom ranges aren't stepped, so the previous and next buttons are disabled and
            // dimmed to 0.4 opacity while the custom bar shows.
            PrevRangeBtn.IsEnabled = _mode != FocusRangeMode.Custom;
            NextRangeBtn.IsEnabled = _mode != FocusRangeMode.Custom;
            PrevRangeBtn.Opacity = _mode != FocusRangeMode.Custom ? 1.0 : 0.4;
            NextRangeBtn.Opacity = _mode != FocusRangeMode.Custom ? 1.0 : 0.4;
        }

        private void OnSegmentClick(object sender, RoutedEventArgs e)
        {
            // A sender that matches no segment leaves the mode unchanged, but the buttons and
            // stats still refresh.
            if (sender == SegDayBtn) _mode = FocusRangeMode.Day;
            else if (sender == SegWeekBtn) _mode = FocusRangeMode.Week;
            else if (sender == SegMonthBtn) _mode = FocusRangeMode.Month;
            else if (sender == SegCustomBtn) _mode = FocusRangeMode.Custom;

            UpdateSegmentButtons();
            RefreshStats(DateTime.Today);
        }

        private void OnPrevRangeClick(object sender, RoutedEventArgs e)
        {
            // Moves the anchor back one period of the current mode, using StepAnchor. RefreshStats
            // then resolves the new range from it.
            _anchorDate = FocusStatsCalculator.StepAnchor(_mode, _anchorDate, -1);
            RefreshStats(DateTime.Today);
        }

        private void OnNextRangeClick(object sender, RoutedEventArgs e)
        {
            _anchorDate = FocusStatsCalculator.StepAnchor(_mode, _anchorDate, +1);
            RefreshStats(DateTime.Today);
        }

        private void OnBackToTodayClick(object sender, RoutedEventArgs e)
        {
            // Only resets the anchor. The mode stays as it was, so Week mode jumps to the current
            // week.
            _anchorDate = DateTime.Today;
            RefreshStats(DateTime.Today);
        }

        private void OnApplyCustomRangeClick(object sender, RoutedEventArgs e)
        {
            // A cleared picker keeps the previously applied date rather than nulling the range.
            _customStart = CustomStartPicker.SelectedDate ?? _customStart;
            _customEnd = CustomEndPicker.SelectedDate ?? _customEnd;
            // A reversed range is swapped and written back to the pickers. Start 10th and end 3rd
            // become 3rd to 10th, so the calculator always gets start ≤ end.
            if (_customEnd < _customStart)
            {
                (_customStart, _customEnd) = (_customEnd, _customStart);
                CustomStartPicker.SelectedDate = _customStart;
                CustomEndPicker.SelectedDate = _customEnd;
            }
            RefreshStats(DateTime.Today);
        }

        private void OnToggleRecordsClick(object sender, RoutedEventArgs e)
        {
            // Flips the drawer flag and runs a full refresh, which rebuilds the drawer contents
            // for the current range.
            _recordsExpanded = !_recordsExpanded;
            RefreshStats(DateTime.Today);
        }

        private void OnPrevMonthClick(object sender, RoutedEventArgs e)
        {
            // Moving back from 1 January gives 1 December of the previous year. The day stays 1.
            _hourlyMonth = _hourlyMonth.AddMonths(-1);
            RefreshStats(DateTime.Today);
        }

        private void OnNextMonthClick(object sender, RoutedEventArgs e)
        {
            _hourlyMonth = _hourlyMonth.AddMonths(1);
            RefreshStats(DateTime.Today);
        }

        /// <summary>
        /// Both actions are forwarded to the callbacks given to Configure, or ignored if none were
        /// given.
        /// </summary>
        private void OnManualAddClick(object sender, RoutedEventArgs e) => _onManualAdd?.Invoke();
        private void OnScrollTopClick(object sender, RoutedEventArgs e) => _onScrollTop?.Invoke();
    }
}
