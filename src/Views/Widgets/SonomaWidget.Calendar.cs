/*
 * Builds and shows the calendar editor window for the widget's document events: a grouped,
 * scrollable list of entries, date shortcut chips, a date picker and a text input. The local
 * functions share the captured controls, so RenderEvents, CreateDateChip and AddEntry all read and
 * change the same list, picker and chip state. Every change goes through Change, and the list is
 * rebuilt only when Change returns true. _editor holds the open window until it closes, so the
 * editor opens at most once at a time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Views.Widgets.Editor;

namespace SydaFen.Views.Widgets;

public sealed partial class SonomaWidget : UserControl, IDisposable, IWidgetSizeAware, IWidgetMenuProvider
{
    private void OpenCalendar()
    {
        // A second call brings the open window forward instead of building another; OnEditorClosed
        // clears _editor so a later call can build a fresh one.
        if (_editor is not null) { _editor.Activate(); return; }
        // The zh-CN culture formats each entry's date, so the "ddd" part gives a Chinese weekday
        // name whatever the machine's culture is.
        var zh = System.Globalization.CultureInfo.GetCultureInfo("zh-CN");
        var listHost = new StackPanel();
        // chips holds every shortcut button so one click can reset them all; activeChip remembers
        // the highlighted one so AddEntry can clear it after a successful add.
        var chips = new List<Button>();
        Button? activeChip = null;
        var datePick = new DatePicker { SelectedDate = DateTime.Today, Height = 34, Margin = new Thickness(0, 8, 0, 8) };
        var input = new EditorInput("日程内容，如：书法 16:00-17:00");
        // Enter in the input and the window's primary button both go through AddEntry, so both
        // follow the same validation.
        input.EnterPressed += AddEntry;
        var chipRow = new WrapPanel();
        chipRow.Children.Add(CreateDateChip("今天", () => DateTime.Today));
        chipRow.Children.Add(CreateDateChip("明天", () => DateTime.Today.AddDays(1)));
        chipRow.Children.Add(CreateDateChip("周末", () => WidgetEditorLogic.NextWeekend(DateTime.Today)));
        chipRow.Children.Add(CreateDateChip("下周", () => DateTime.Today.AddDays(7)));
        var body = new StackPanel { Width = 360 };
        body.Children.Add(new ScrollViewer { Content = listHost, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        body.Children.Add(chipRow);
        body.Children.Add(datePick);
        body.Children.Add(input);
        // The list is filled before the window is shown, so it opens with the current events or
        // the empty state.
        RenderEvents();
        var window = new WidgetEditorWindow("日程时间线", "按日期分组 · 双击修改 · Enter 添加", _accent.Color, body, WidgetEditorControls.PrimaryButton("添加日程", AddEntry));
        _editor = window;
        window.Closed += OnEditorClosed;
        window.Loaded += OnEditorLoaded;
        window.Show();
        window.Activate();

        void RenderEvents()
        {
            // The list is rebuilt from scratch each time, so a call after any change cannot leave
            // duplicate rows.
            listHost.Children.Clear();
            if (_document.Events.Count == 0)
            {
                listHost.Children.Add(new EditorEmptyState("📅", "暂无日程\n在下方添加第一条日程", null, null));
                return;
            }
            foreach (var (title, entries) in WidgetEditorLogic.GroupEvents(_document.Events, DateTime.Today))
            {
                // Only the group titled "更早" is drawn as past; every other group title counts as
                // current.
                bool isPast = title == "更早";
                listHost.Children.Add(WidgetEditorControls.GroupHeader(title, entries.Count));
                foreach (CalendarEntry entry in entries)
                {
                    // The index is fixed when the row is rendered and is captured by the delete
                    // and edit handlers. That is why each successful change re-renders. Otherwise,
                    // after removing index 0 of three events, the remaining rows would still hold
                    // 1 and 2 while the events now sit at 0 and 1.
                    int index = _document.Events.IndexOf(entry);
                    var marker = new Border
                    {
                        Width = 8,
                        Height = 8,
                        CornerRadius = new CornerRadius(4),
                        Background = ClearGlassService.Background<SolidColorBrush>(_accent, "OpenCalendar:Background:_accent"),
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center
                    };
                    var item = new EditorListItem(marker, entry.Text, entry.Date.ToString("M月d日 ddd", zh), true, isPast, false, "删除日程", 24, null);
                    item.DeleteRequested += () =>
                    {
                        if (Change(d => d.Events.RemoveAt(index), false))
                        {
                            RenderEvents();
                        }
                    };
                    item.TextEdited += text =>
                    {
                        if (Change(d => d.Events[index].Text = text, false))
                        {
                            RenderEvents();
                        }
                    };
                    listHost.Children.Add(item);
                }
            }
        }

        Button CreateDateChip(string label, Func<DateTime> date)
        {
            // chip is declared before it is assigned so that the click lambda can refer to the
            // button it belongs to.
            Button chip = null;
            chip = WidgetEditorControls.SecondaryButton(label, () =>
            {
                datePick.SelectedDate = date();
                foreach (Button other in chips)
                {
                    // Resource references, rather than fixed brushes, let the reset chips follow
                    // the current theme.
                    other.SetResourceReference(Control.BackgroundProperty, "Card.Background");
                    other.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
                }
                chip.SetResourceReference(Control.BackgroundProperty, "Accent.Brush");
                chip.Foreground = Brushes.White;
                activeChip = chip;
            }, null);
            chips.Add(chip);
            return chip;
        }

        void AddEntry()
        {
            // Whitespace-only text is ignored, and so is a picker with no selected date.
            string value = input.Text.Trim();
            if (value.Length == 0)
            {
                return;
            }
            if (datePick.SelectedDate is not DateTime selected)
            {
                return;
            }
            // selected.Date drops any time part. The input and chip highlight are reset only when
            // Change reports success.
            if (Change(d => d.Events.Add(new CalendarEntry { Date = selected.Date, Text = value }), false))
            {
                input.Clear();
                if (activeChip != null)
                {
                    activeChip.SetResourceReference(Control.BackgroundProperty, "Card.Background");
                    activeChip.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
                    activeChip = null;
                }
                RenderEvents();
                input.Focus();
            }
        }

        void OnEditorClosed(object? sender, EventArgs e)
        {
            // Clearing the field lets the next OpenCalendar build a new window instead of
            // activating a closed one.
            _editor = null;
        }

        void OnEditorLoaded(object sender, RoutedEventArgs e)
        {
            // Focus is set on Loaded because the input cannot take focus before the window is
            // shown.
            input.Focus();
        }
    }
}
