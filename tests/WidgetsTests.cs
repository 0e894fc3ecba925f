/*
 * Checks the widget data and helpers: the widget JSON document with its copy-on-change saves and
 * demo purge, grouping of calendar events, lunar and statutory calendar lookups, the city table,
 * the weather temperature curve and the English-only quote filter. Every test feeds fixed days and
 * strings into static methods and asserts exact outputs.
 */
using SydaFen.Services;

namespace SydaFen.Tests;

public sealed class WidgetsTests
{
    [Fact]
    public void WidgetDocumentReadsChangesAndCopies()
    {
        // The unknown "Future" field does not stop the read.
        Assert.True(WidgetDocument.TryRead("{\"NoteTitle\":\"a\",\"Future\":7}", out var doc));
        Assert.Equal("a", doc.NoteTitle);

        // A failed save keeps the old document; a successful one adopts the changed copy and
        // writes back fields this version does not know.
        Assert.False(WidgetDocument.TryChange(doc, d => d.NoteTitle = "b", _ => false, out var kept));
        Assert.Same(doc, kept);
        Assert.Equal("a", doc.NoteTitle);
        string? saved = null;
        // On success the result is a new document: the original keeps no items, and the saved JSON
        // still carries the unknown field.
        Assert.True(WidgetDocument.TryChange(doc, d => d.Items.Add(new ReminderEntry { Text = "x" }), json => { saved = json; return true; }, out var next));
        Assert.Empty(doc.Items);
        Assert.Single(next.Items);
        Assert.Contains("\"Future\":7", saved);
    }

    [Fact]
    public void WidgetDocumentRejectsBrokenPayloads()
    {
        // A non-object root, null Items and an item with null Text are all rejected.
        Assert.False(WidgetDocument.TryRead("[1,2]", out _));
        Assert.False(WidgetDocument.TryRead("{\"Items\":null}", out _));
        Assert.False(WidgetDocument.TryRead("{\"Items\":[{\"Text\":null}]}", out _));
        // Malformed JSON fails, yet the out value is still a usable empty document.
        Assert.False(WidgetDocument.TryRead("{not json", out var fresh));
        Assert.Empty(fresh.Items);
        // Unlike Items, a null Countdowns list is accepted and becomes empty.
        Assert.True(WidgetDocument.TryRead("{\"Countdowns\":null}", out var doc));
        Assert.Empty(doc.Countdowns);
    }

    [Fact]
    public void WidgetDocumentPurgesOnlyDemoContent()
    {
        var demo = WidgetDocument.CreateDemoDocument();
        // An untouched demo is fully cleared, including its note title.
        Assert.True(WidgetDocument.PurgeDemoContent(demo));
        Assert.Empty(demo.Items);
        Assert.Equal("", demo.NoteTitle);

        // Once any demo item is marked done or other fields change, the purge leaves the demo
        // items and the edited values in place.
        var touched = WidgetDocument.CreateDemoDocument();
        touched.Items[0].Done = true;
        touched.WaterIntake = 100;
        WidgetDocument.PurgeDemoContent(touched);
        Assert.Equal(3, touched.Items.Count);
        Assert.Equal(100, touched.WaterIntake);
    }

    [Fact]
    public void EditorLogicGroupsEventsByDay()
    {
        var wednesday = new DateTime(2026, 3, 4);
        var groups = WidgetEditorLogic.GroupEvents(new[]
        {
            new CalendarEntry { Text = "b", Date = wednesday },
            new CalendarEntry { Text = "old", Date = wednesday.AddDays(-1) },
            new CalendarEntry { Text = "sun", Date = wednesday.AddDays(4) },
            new CalendarEntry { Text = "a", Date = wednesday },
            new CalendarEntry { Text = "later", Date = wednesday.AddDays(5) },
        }, wednesday);

        // Groups come out as today, this week, later, then earlier; four days ahead of the
        // Wednesday still counts as this week, and five days ahead does not.
        Assert.Equal(new[] { "今天", "本周", "以后", "更早" }, groups.Select(g => g.Category));
        // Within the today group, the entries come out sorted "a" then "b", not in input order.
        Assert.Equal(new[] { "a", "b" }, groups[0].Items.Select(e => e.Text));
        // From a Wednesday the next weekend is the Saturday three days on; a Saturday returns
        // itself.
        Assert.Equal(new DateTime(2026, 3, 7), WidgetEditorLogic.NextWeekend(wednesday));
        Assert.Equal(new DateTime(2026, 3, 7), WidgetEditorLogic.NextWeekend(new DateTime(2026, 3, 7)));
    }

    [Fact]
    public void LunarCalendarKnowsSpringFestivalAndStatutoryDays()
    {
        var springFestival = new DateTime(2026, 2, 17);
        // The festival day gives both the holiday name and the first lunar month's first day, and
        // the day before it gives the eve.
        Assert.Equal("春节", ChineseCalendarHelper.GetHoliday(springFestival));
        Assert.Equal("正月初一", ChineseCalendarHelper.GetLunarMonthAndDay(springFestival));
        Assert.Equal("除夕", ChineseCalendarHelper.GetHoliday(springFestival.AddDays(-1)));
        Assert.Equal("中秋", ChineseCalendarHelper.GetCompactLunarOrFestival(new DateTime(2026, 9, 25)));
        Assert.Equal("清明节", ChineseCalendarHelper.GetHoliday(new DateTime(2026, 4, 5)));

        Assert.Equal(StatutoryDayKind.Rest, ChineseCalendarHelper.GetStatutoryDayKind(springFestival));
        // A weekend day before the festival is badged as a make-up working day, and an ordinary
        // weekday has no statutory kind.
        Assert.Equal("班", ChineseCalendarHelper.GetStatutoryBadge(new DateTime(2026, 2, 14)));
        Assert.Equal(StatutoryDayKind.None, ChineseCalendarHelper.GetStatutoryDayKind(new DateTime(2026, 3, 4)));
    }

    [Fact]
    public void CityTableFindsAliasesPrefixesAndSearchHits()
    {
        // The apostrophe romanization, a name with the city suffix and a city-plus-district string
        // all resolve to the base city.
        Assert.True(ChinaCityGeo.TryFind("Xi'an", out var xian));
        Assert.Equal("西安", xian.Name);
        Assert.True(ChinaCityGeo.TryFind("杭州市", out var hz));
        Assert.Equal(30.2741, hz.Lat);
        Assert.True(ChinaCityGeo.TryFind("北京朝阳", out var bj));
        Assert.Equal("北京", bj.Name);
        // A single character is not enough for a match.
        Assert.False(ChinaCityGeo.TryFind("南", out _));

        // Search caps hits at the limit and returns no duplicate names; a blank query finds
        // nothing.
        var hits = ChinaCityGeo.Search("zhou", 3);
        Assert.Equal(3, hits.Count);
        Assert.Equal(hits.Count, hits.Select(h => h.Name).Distinct().Count());
        Assert.Empty(ChinaCityGeo.Search("  "));
    }

    [Fact]
    public void WeatherCurveFollowsDailyRangeAndHourlyReadings()
    {
        // Fractional hours are shown as minutes, so 7.25 gives "07:15", and values past 24 clamp
        // to "24:00".
        Assert.Equal("07:15", WeatherCurveHelper.FormatHour(7.25));
        Assert.Equal("24:00", WeatherCurveHelper.FormatHour(30));
        Assert.Equal(WeatherSeason.Winter, WeatherCurveHelper.DetermineSeason(new DateTime(2026, 2, 17)));

        var day = new DateTime(2026, 5, 1);
        var data = new WeatherData
        {
            Temperature = 20,
            LocalDate = day,
            Daily = { new DailyItem { Date = day, Min = 10, Max = 30 }, new DailyItem { Date = day.AddDays(1), Min = 30, Max = 10 } },
            Hourly = { new HourlyItem { Time = day.AddHours(6), Temperature = 5 } },
        };
        var today = WeatherCurveHelper.BuildDayCurvePoints(data, 0);
        // Today's curve has one point per hour from 0 to 24, and it uses the real 06:00 reading of
        // 5 even though it falls below the daily minimum.
        Assert.Equal(25, today.Count);
        Assert.Equal(5, today[6].temp);
        // Other days take the synthetic curve, with a swapped range put right: highest at 14:00–15:00.
        var tomorrow = WeatherCurveHelper.BuildDayCurvePoints(data, 1);
        // The next day's min and max are swapped back before the synthetic curve is built.
        Assert.InRange(tomorrow.Max(p => p.temp), 29.5, 30);
        Assert.Equal(tomorrow.Max(p => p.temp), tomorrow[14].temp);
        // Evaluating at hour 6 reproduces the stored point to six decimals.
        Assert.Equal(5, WeatherCurveHelper.EvaluateTemperature(today, 6), 6);
    }

    [Fact]
    public void DailyQuoteAcceptsOnlyEnglishText()
    {
        Assert.True(DailyQuoteService.IsEnglishText("Brevity is the soul of wit."));
        // Any CJK text rejects the quote, and blank or digit-only text has no letters to accept.
        Assert.False(DailyQuoteService.IsEnglishText("千里之行，始于足下。 A journey"));
        Assert.False(DailyQuoteService.IsEnglishText("   "));
        Assert.False(DailyQuoteService.IsEnglishText("123 456"));
    }
}
