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
    private sealed partial class lx
    {
        internal void RenderEvents()
        {
            listHost.Children.Clear();
            if (egl._document.Events.Count == 0)
            {
                listHost.Children.Add(new EditorEmptyState("📅", "暂无日程\n在下方添加第一条日程", null, null));
                return;
            }
            foreach (var (title, entries) in WidgetEditorLogic.GroupEvents(egl._document.Events, DateTime.Today))
            {
                // The past group is recognised only by this exact title, so it must match what
                // GroupEvents produces for earlier dates.
                bool isPast = title == "更早";
                listHost.Children.Add(WidgetEditorControls.GroupHeader(title, entries.Count));
                foreach (CalendarEntry entry in entries)
                {
                    // Handlers capture the position in the document list, not in the group. Every
                    // successful change re-renders, so indices are rebuilt before they can go
                    // stale.
                    int index = egl._document.Events.IndexOf(entry);
                    var marker = new Border
                    {
                        Width = 8,
                        Height = 8,
                        CornerRadius = new CornerRadius(4),
                        Background = ClearGlassService.Background<SolidColorBrush>(egl._accent, "OpenCalendar:Background:_accent"),
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center
                    };
                    var item = new EditorListItem(marker, entry.Text, entry.Date.ToString("M月d日 ddd", zh), true, isPast, false, "删除日程", 24, null);
                    item.DeleteRequested += () =>
                    {
                        // Nothing is re-rendered when Change returns false, so the list keeps its
                        // current handlers.
                        if (egl.Change(d => d.Events.RemoveAt(index), false))
                        {
                            RenderEvents();
                        }
                    };
                    item.TextEdited += text =>
                    {
                        if (egl.Change(d => d.Events[index].Text = text, false))
                        {
                            RenderEvents();
                        }
                    };
                    listHost.Children.Add(item);
                }
            }
        }

        internal Button CreateDateChip(string label, Func<DateTime> date)
        {
            // Declared before assignment so the click lambda can refer to its own chip; it is set
            // before any click can run.
            Button chip = null;
            chip = WidgetEditorControls.SecondaryButton(label, () =>
            {
                datePick.SelectedDate = date();
                // Every chip is reset before the clicked one is highlighted, so only one stays
                // highlighted.
                foreach (Button other in chips)
                {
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

        internal void AddEntry()
        {
            string value = input.Text.Trim();
            if (value.Length == 0)
            {
                return;
            }
            // With no date selected nothing is added and the typed text is kept.
            if (datePick.SelectedDate is not DateTime selected)
            {
                return;
            }
            // Only the date part is stored, so a time on the picker value never splits entries.
            if (egl.Change(d => d.Events.Add(new CalendarEntry { Date = selected.Date, Text = value }), false))
            {
                input.Clear();
                // The chip highlight is dropped after a successful add, while the picker keeps its
                // date.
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

        internal void OnEditorClosed(object sender, EventArgs e)
        {
            egl._editor = null;
        }

        internal void OnEditorLoaded(object sender, RoutedEventArgs e)
        {
            input.Focus();
        }
    }
}
