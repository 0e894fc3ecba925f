/*
 * Holds desktop widget data (reminders, calendar events, countdowns, zones, water tracking and a
 * note) as one JSON document, with validation on read, first-run demo content and a
 * copy-modify-persist update. TryRead accepts only a JSON object whose required lists and entry
 * texts are present. CreateDemoDocument builds sample content, and the IsDemo checks let
 * PurgeDemoContent clear any of it that was saved to disk. TryChange edits a clone and hands it
 * back only after the persist callback succeeds. WidgetEditorLogic sorts calendar events into date
 * groups relative to a given day.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using WinPoint = System.Windows.Point;
using WinColor = System.Windows.Media.Color;
using WPFDragEventArgs = System.Windows.DragEventArgs;

namespace SydaFen.Services
{
    /// <summary>桌面小组件的数据文档。</summary>
    public sealed class WidgetDocument
    {
        /// <summary>
        /// Items, Events and Zones must be non-null after a read; TryRead rejects JSON that sets
        /// any of them to null.
        /// </summary>
        public List<ReminderEntry> Items { get; set; } = new List<ReminderEntry>();
        public List<CalendarEntry> Events { get; set; } = new List<CalendarEntry>();
        public List<CountdownEntry> Countdowns { get; set; } = new List<CountdownEntry>();
        public List<string> Zones { get; set; } = new List<string>();
        public string Style { get; set; } = "Color";
        public int WaterGoal { get; set; } = 2400;
        /// <summary>
        /// Evaluated when each instance is constructed, so a document read without this key gets
        /// the current local date as yyyy-MM-dd.
        /// </summary>
        public string WaterDate { get; set; } = DateTime.Today.ToString("yyyy-MM-dd");
        public string NoteTitle { get; set; } = "";
        public string NoteContent { get; set; } = "";
        public string NoteColor { get; set; } = "#FFF59D";
        public double NoteFontSize { get; set; } = 14;

        /// <summary>
        /// A stored value of exactly 742 matches the demo amount, and PurgeDemoContent resets it to
        /// 0.
        /// </summary>
        public int WaterIntake { get; set; }
        public int QuoteIndex { get; set; }

        /// <summary>
        /// Unknown JSON properties land here on read and are written back on serialize, so Copy and
        /// TryChange keep fields this class does not declare.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Extra { get; set; }

        public static bool TryRead(string json, out WidgetDocument document)
        {
            document = new WidgetDocument();
            // Empty or whitespace input counts as success and yields a default document.
            if (string.IsNullOrWhiteSpace(json))
                return true;
            try
            {
                // Parsed once first so that a top-level array or scalar returns false instead of
                // reaching the typed deserializer.
                using var parsed = JsonDocument.Parse(json);
                var root = parsed.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    return false;

                var raw = JsonSerializer.Deserialize<WidgetDocument>(json);
                // Explicit JSON nulls can leave these lists or entry texts null, and any such case
                // rejects the whole document.
                if (raw is null || raw.Items is null || raw.Events is null || raw.Zones is null
                    || raw.Items.Any(i => i is null || i.Text is null)
                    || raw.Events.Any(i => i is null || i.Text is null))
                    return false;

                // Unlike the other lists, a null Countdowns is tolerated and replaced with an
                // empty list.
                raw.Countdowns ??= [];
                document = raw;
                return true;
            }
            catch (JsonException)
            {
                // Only JsonException is caught; on failure, document still holds the fresh default
                // rather than null.
                return false;
            }
        }

        // ---- 首次安装演示内容 ----
        internal const string DemoNoteTitle = "FenriNor 使用小技巧";
        internal const string DemoNoteContent =
            "1 桌面便笺\n2 锁屏桌面\n3 批量修改文件\n4 自动抠图\n5 触发角设计\n6 待办清单与任务矩阵\n7 一键隐藏文件与应用\n8 效率桌面小组件\n9 显示电量百分比\n10 快速预览文件\n11 触控手势与快捷键";

        /// <summary>
        /// Events are dated relative to today, while countdowns use fixed dates; the collection
        /// initializers add to the property's default lists.
        /// </summary>
        internal static WidgetDocument CreateDemoDocument()
        {
            var today = DateTime.Today;
            return new WidgetDocument
            {
                Items =
                {
                    new ReminderEntry { Text = "取快递", Done = false },
                    new ReminderEntry { Text = "毛笔课", Done = false },
                    new ReminderEntry { Text = "洗衣服", Done = false }
                },
                Events =
                {
                    new CalendarEntry { Text = "午睡 12:15-13:15", Date = today },
                    new CalendarEntry { Text = "书法 16:00-17:00", Date = today },
                    new CalendarEntry { Text = "国画 18:30-20:00", Date = today.AddDays(1) },
                    new CalendarEntry { Text = "小满", Date = today.AddDays(2) }
                },
                Countdowns =
                {
                    new CountdownEntry { Title = "26新年", TargetDate = new DateTime(2026, 1, 1), Subtitle = "" },
                    new CountdownEntry { Title = "在一起", TargetDate = new DateTime(2016, 6, 21), Subtitle = "" },
                    new CountdownEntry { Title = "考研", TargetDate = new DateTime(2022, 12, 24), Subtitle = "日拱一卒，功不唐捐" }
                },
                WaterIntake = 742,
                NoteTitle = DemoNoteTitle,
                NoteContent = DemoNoteContent
            };
        }

        /// <summary>
        /// Matches only these exact three texts in this order with none done, so reordering or
        /// ticking one makes the list count as user data.
        /// </summary>
        internal static bool IsDemoReminders(IReadOnlyList<ReminderEntry> items)
        {
            if (items.Count != 3) return false;
            if (!items.All(i => !i.Done)) return false;
            return items[0].Text == "取快递" && items[1].Text == "毛笔课" && items[2].Text == "洗衣服";
        }

        /// <summary>
        /// Dates are compared against the first event's date rather than today, so demo events
        /// saved on an earlier day still match, for example the 5th, 5th, 6th and 7th.
        /// </summary>
        internal static bool IsDemoEvents(IReadOnlyList<CalendarEntry> events)
        {
            if (events.Count != 4) return false;
            var texts = new[] { "午睡 12:15-13:15", "书法 16:00-17:00", "国画 18:30-20:00", "小满" };
            for (var i = 0; i < 4; i++)
                if (events[i].Text != texts[i]) return false;
            var t0 = events[0].Date.Date;
            return events[1].Date.Date == t0 && events[2].Date.Date == t0.AddDays(1)
                && events[3].Date.Date == t0.AddDays(2);
        }

        /// <summary>
        /// Compares only the date part of each TargetDate, and CreatedDate is ignored.
        /// </summary>
        internal static bool IsDemoCountdowns(IReadOnlyList<CountdownEntry> list)
        {
            if (list.Count != 3) return false;
            return list[0].Title == "26新年" && list[0].TargetDate.Date == new DateTime(2026, 1, 1)
                && list[0].Subtitle == ""
                && list[1].Title == "在一起" && list[1].TargetDate.Date == new DateTime(2016, 6, 21)
                && list[1].Subtitle == ""
                && list[2].Title == "考研" && list[2].TargetDate.Date == new DateTime(2022, 12, 24)
                && list[2].Subtitle == "日拱一卒，功不唐捐";
        }

        internal static bool IsDemoNote(WidgetDocument doc)
            => doc.NoteTitle == DemoNoteTitle && doc.NoteContent == DemoNoteContent;

        /// <summary>剥离旧版本曾写入磁盘的演示内容（易失性数据不应落盘）。</summary>
        internal static bool PurgeDemoContent(WidgetDocument doc)
        {
            // Each section is checked and cleared on its own, so partly edited demo data loses
            // only its untouched parts; the result tells the caller whether anything changed.
            var changed = false;
            if (IsDemoReminders(doc.Items)) { doc.Items.Clear(); changed = true; }
            if (IsDemoEvents(doc.Events)) { doc.Events.Clear(); changed = true; }
            if (IsDemoCountdowns(doc.Countdowns)) { doc.Countdowns.Clear(); changed = true; }
            if (doc.WaterIntake == 742) { doc.WaterIntake = 0; changed = true; }
            if (IsDemoNote(doc)) { doc.NoteTitle = ""; doc.NoteContent = ""; changed = true; }
            return changed;
        }

        // ---- 事务式改动：克隆 → 修改 → 落盘成功才替换当前状态 ----
        public WidgetDocument Copy()
            => JsonSerializer.Deserialize<WidgetDocument>(JsonSerializer.Serialize(this))!;

        public static bool TryChange(WidgetDocument current, Action<WidgetDocument> change,
            Func<string, bool> persist, out WidgetDocument next)
        {
            // Set first so that on failure the caller's reference still points at the unchanged
            // current document.
            next = current;
            // The change runs on a deep clone, so current is never mutated even when persisting
            // fails.
            var copy = current.Copy();
            change(copy);
            // persist receives the serialized clone; exceptions from change or persist propagate
            // to the caller.
            if (!persist(JsonSerializer.Serialize(copy)))
                return false;
            next = copy;
            return true;
        }
    }

    /// <summary>
    /// Each entry type keeps its own Extra so unknown per-entry properties also round-trip.
    /// </summary>
    public sealed class ReminderEntry
    {
        public string Text { get; set; } = "";
        public bool Done { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Extra { get; set; }
    }

    public sealed class CalendarEntry
    {
        public string Text { get; set; } = "";
        public DateTime Date { get; set; } = DateTime.Today;

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Extra { get; set; }
    }

    public sealed class CountdownEntry
    {
        public string Title { get; set; } = "";
        public DateTime TargetDate { get; set; } = DateTime.Today;
        public string Subtitle { get; set; } = "";
        /// <summary>
        /// Defaults to the construction day and plays no part in demo detection.
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.Today;

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Extra { get; set; }
    }

    /// <summary>小组件编辑页的纯逻辑（分组 / 分区排序），便于脱离 UI 项目测试。</summary>
    internal static class WidgetEditorLogic
    {
        public const string Today = "今天";
        public const string Tomorrow = "明天";
        public const string ThisWeek = "本周";
        public const string Later = "以后";
        public const string Earlier = "更早";

        /// <summary>按日期归入标准分组，排序键越小越靠前。</summary>
        public static (string CategoryName, int Order) DateGroup(DateTime date, DateTime today)
        {
            // Time of day is dropped so that any moment on the same day lands in the same group.
            date = date.Date;
            today = today.Date;
            // Past dates get the largest order, so they come after all future groups.
            if (date < today) return (Earlier, 4);
            if (date == today) return (Today, 0);
            if (date == today.AddDays(1)) return (Tomorrow, 1);
            // Sunday (0) steps back 6 days, and any other day steps back DayOfWeek minus 1; for a
            // Wednesday (3), Monday is 2 days earlier.
            var monday = today.AddDays(today.DayOfWeek == 0
                ? -6 : -((int)today.DayOfWeek - 1)); // 本周一
            var sunday = monday.AddDays(6);
            // Today and tomorrow are tested first, so they never fall here; with today on a
            // Thursday, Saturday is ThisWeek and the next Monday is Later.
            if (date >= monday && date <= sunday) return (ThisWeek, 2);
            return (Later, 3);
        }

        /// <summary>将日程按日期分组排序。</summary>
        public static List<(string Category, List<CalendarEntry> Items)> GroupEvents(
            IEnumerable<CalendarEntry> events, DateTime today)
        {
            // Keyed by order so iteration yields Today, Tomorrow, ThisWeek, Later and then
            // Earlier, and groups with no events are left out.
            var groups = new SortedDictionary<int, List<CalendarEntry>>();
            foreach (var e in events)
            {
                var key = DateGroup(e.Date, today).Order;
                if (!groups.TryGetValue(key, out var list))
                    groups[key] = list = new List<CalendarEntry>();
                list.Add(e);
            }
            var result = new List<(string, List<CalendarEntry>)>();
            foreach (var (order, list) in groups)
            {
                // Within a group, entries are ordered by day and then by ordinal text; these lists
                // are new, but they share the caller's entry objects.
                list.Sort((a, b) => a.Date.Date != b.Date.Date
                    ? a.Date.Date.CompareTo(b.Date.Date)
                    : string.CompareOrdinal(a.Text, b.Text));
                // Maps each order back to the same names DateGroup returns.
                var name = order switch
                {
                    0 => Today,
                    1 => Tomorrow,
                    2 => ThisWeek,
                    3 => Later,
                    _ => Earlier
                };
                result.Add((name, list));
            }
            return result;
        }

        /// <summary>下一个周六（若今天已是周六则返回今天）。</summary>
        public static DateTime NextWeekend(DateTime today)
        {
            today = today.Date;
            // Indexed by DayOfWeek with Sunday at 0; a Wednesday (3) adds 3 days, and a Sunday
            // adds 6.
            int[] add = { 6, 5, 4, 3, 2, 1, 0 }; // 按 DayOfWeek(Sun..Sat) 计算到周六的天数
            return today.AddDays(add[(int)today.DayOfWeek]);
        }
    }

    /// <summary>
    /// Positional record, so two entries are equal when all four values match.
    /// </summary>
    public record WidgetCatalogEntry(string Type, string Title, string Desc, int DefaultPreset);
}
