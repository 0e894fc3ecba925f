/*
 * Records that carry focus-session statistics: overall and today's totals, one period's split of
 * duration by topic into slices, and a month's minutes per hour with a y-axis maximum and step.
 */
namespace SydaFen.Services.Tasks;

public sealed record FocusOverviewStats(int TotalCount, TimeSpan TotalDuration, TimeSpan DailyAverageDuration,
 int TodayCount, TimeSpan TodayDuration, int TodayAbandonedCount);
public sealed record FocusTopicSlice(string Topic, TimeSpan Duration, double Percentage, int ColorIndex);
public sealed record FocusDistributionResult(DateTime RangeStart, DateTime RangeEnd, string RangeLabel, TimeSpan TotalDuration,
 int SessionCount, IReadOnlyList<FocusTopicSlice> Slices);
public sealed record FocusHourlyResult(DateTime MonthStart, string MonthLabel, IReadOnlyList<double> HourlyMinutes,
 double MaxMinutes, int YAxisMax, int YAxisStep);
