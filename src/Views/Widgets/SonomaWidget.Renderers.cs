/*
 * Builds the calendar, reminders, quote, countdown and sticky-note cards of SonomaWidget from the
 * shared _document, picking content and sizes by the Small and Large flags. Renderers only read
 * the document; the reminders toggle changes it through Change, and the quote's more button opens
 * its editor. Editors are shown through Attach, which keeps one window in _editor and closes the
 * previous one before showing the next. EditorCard is the card those windows host, and Lucide
 * holds its tool glyph characters. The book search runs on a pool thread and only logs failures.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Views.Widgets.Editor;

namespace SydaFen.Views.Widgets;

/// <summary>Calendar, reminders, quote, countdown and note cards, and the helpers their editors share.</summary>
public sealed partial class SonomaWidget
{
    /// <summary>
    /// Previews pass null to ResolveQuote; only live widgets use the shared
    /// DailyQuoteService.Instance.
    /// </summary>
    private DailyQuoteService? _quoteService => _preview ? null : DailyQuoteService.Instance;
    /// <summary>
    /// Translucent white brushes with rising alpha for a pill's fill, border and hover state,
    /// created per widget instance.
    /// </summary>
    private readonly SolidColorBrush _pillBg = new(Color.FromArgb(0x24, 0xFF, 0xFF, 0xFF));
    private readonly SolidColorBrush _pillBorder = new(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF));
    private readonly SolidColorBrush _pillHover = new(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF));

    /// <summary>
    /// The key must resolve from this element's resources or above, since FindResource throws when
    /// it is not found.
    /// </summary>
    private Brush Brush(string key) => (Brush)FindResource(key);

    /// <summary>
    /// Glyphs follow the current day/night flag from the weather service and default to day when
    /// there is no data.
    /// </summary>
    private UIElement WeatherGlyph(WeatherKind kind, double size) =>
        WeatherIconRenderer.Build(kind, size, App.CurrentApp.Weather.Current?.IsDay ?? true);

    private UIElement Calendar()
    {
        var today = DateTime.Today;
        if (Small)
        {
            var day = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14) };
            day.Children.Add(Text(today.ToString("dddd", System.Globalization.CultureInfo.GetCultureInfo("zh-CN")), 13, _accent, true));
            day.Children.Add(Text(today.Day.ToString(), 52, _ink, true));
            day.Children.Add(Text(ChineseCalendarHelper.GetLunarMonthAndDay(today), 12, _secondary));
            // Dates are compared without their time, so an event later today still counts; the
            // earliest such event is chosen.
            var next = _document.Events.Where(e => e.Date.Date >= today).OrderBy(e => e.Date).FirstOrDefault();
            day.Children.Add(Text(next == null ? "今日无日程" : next.Text, 11, _secondary));
            return day;
        }
        var root = Rows(24, 18, -1);
        root.Margin = new Thickness(14, 10, 14, 10);
        // The heading and grid use _month, not today, so the card can show a month other than the
        // current one.
        Put(root, Text(_month.ToString("yyyy年M月"), 14, _accent, true), 0);
        var heads = new System.Windows.Controls.Primitives.UniformGrid { Columns = 7 };
        foreach (var name in new[] { "一", "二", "三", "四", "五", "六", "日" }) heads.Children.Add(Center(name, 10, _secondary));
        Put(root, heads, 1);
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 7 };
        var offset = MondayOffset(_month);
        // One empty Border per offset cell moves day 1 under its column in the Monday-first
        // header.
        for (int i = 0; i < offset; i++) grid.Children.Add(new Border());
        // Walks day by day from _month until the month changes, so _month must be the first of the
        // month for the grid to hold every day.
        for (var d = _month; d.Month == _month.Month; d = d.AddDays(1))
        {
            // Both values are midnight dates, so plain equality finds today's cell.
            var isToday = d == today;
            var cell = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var number = Center(d.Day.ToString(), Large ? 14 : 12, isToday ? _white : _ink);
            var badge = ChineseCalendarHelper.GetStatutoryBadge(d);
            // The statutory badge is appended only when non-empty.
            if (badge.Length > 0) number.Text += badge;
            // Today's number is wrapped in an accent pill and drawn in white.
            cell.Children.Add(isToday ? new Border { Background = ClearGlassService.Background(_accent), CornerRadius = new CornerRadius(9), Child = number, HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(4, 0, 4, 0) } : number);
            if (Large) cell.Children.Add(Center(ChineseCalendarHelper.GetCompactLunarOrFestival(d), 9, _secondary));
            // A small accent dot marks days with at least one event.
            if (_document.Events.Any(e => e.Date.Date == d)) cell.Children.Add(new Border { Width = 4, Height = 4, CornerRadius = new CornerRadius(2), Background = _accent, HorizontalAlignment = HorizontalAlignment.Center });
            grid.Children.Add(cell);
        }
        Put(root, grid, 2);
        return root;
    }

    private UIElement Reminders()
    {
        var root = Rows(30, -1);
        root.Margin = new Thickness(14, 10, 14, 10);
        var pending = _document.Items.Count(i => !i.Done);
        Put(root, Text($"提醒事项 · {pending}", 15, _accent, true), 0);
        var list = new StackPanel();
        if (_document.Items.Count == 0) list.Children.Add(Text("没有待办，右键添加", 12, _secondary));
        // OrderBy on Done puts open items first (false sorts before true) and keeps their order
        // otherwise; the list is cut to 3, 9 or 4 rows by size.
        foreach (var entry in _document.Items.OrderBy(i => i.Done).Take(Small ? 3 : Large ? 9 : 4))
        {
            // The position is captured for the toggle, which flips Done on the item at that index
            // inside Change.
            var index = _document.Items.IndexOf(entry);
            var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
            var dot = new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(1.4), BorderBrush = _secondary, Background = entry.Done ? _accent : Brushes.Transparent };
            var toggle = ActionButton(dot, entry.Done ? "设为未完成" : $"完成：{entry.Text}", () => Change(d => d.Items[index].Done = !d.Items[index].Done));
            DockPanel.SetDock(toggle, Dock.Left);
            row.Children.Add(toggle);
            var text = Text(entry.Text, 12, entry.Done ? _secondary : _ink);
            // Done items are struck through and drawn in the secondary colour.
            if (entry.Done) text.TextDecorations = TextDecorations.Strikethrough;
            row.Children.Add(text);
            list.Children.Add(row);
        }
        Put(root, list, 1);
        return root;
    }

    private UIElement Quote()
    {
        var (zh, en, author) = DailyQuoteService.ResolveQuote(_document, _quoteService);
        var root = Rows(-1, 0);
        root.Margin = new Thickness(16, 12, 16, 10);
        var body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // The Chinese line is shown whenever it exists.
        if (!string.IsNullOrWhiteSpace(zh))
        {
            var line = Text(zh, Small ? 13 : 16, _ink, true);
            line.TextWrapping = TextWrapping.Wrap;
            body.Children.Add(line);
        }
        // The English line is shown except on the small card when Chinese exists, so the small
        // card shows one line and falls back to English.
        if (!Small || string.IsNullOrWhiteSpace(zh))
        {
            var line = Text(en, Small ? 11 : 12, _secondary);
            line.TextWrapping = TextWrapping.Wrap;
            line.Margin = new Thickness(0, 4, 0, 0);
            body.Children.Add(line);
        }
        Put(root, body, 0);
        var foot = new DockPanel();
        // The more button opens the daily quote editor.
        var more = ActionButton(Text("…", 13, _secondary), "语录详情", OpenDailyQuoteEditor);
        DockPanel.SetDock(more, Dock.Right);
        foot.Children.Add(more);
        foot.Children.Add(Text("—— " + author, 11, _accent));
        Put(root, foot, 1);
        return root;
    }

    private UIElement Countdown()
    {
        var today = DateTime.Today;
        var items = _document.Countdowns;
        // An empty list shows only a hint instead of any card.
        if (items.Count == 0) return Center("右键「管理倒数日」添加", 12, _secondary);
        if (Small)
        {
            // The small card shows only the first countdown, in list order.
            var first = items[0];
            var (accent, icon) = CountdownAccent(first, 0);
            // Days between dates only; a target three days ahead gives 3 and the future label, one
            // two days back gives -2, shown as 2 with the past label.
            int days = (first.TargetDate.Date - today).Days;
            var card = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14) };
            card.Children.Add(new TextBlock { Text = icon, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 18, Foreground = new SolidColorBrush(accent) });
            card.Children.Add(Text(first.Title, 13, _ink, true));
            card.Children.Add(Text(Math.Abs(days).ToString(), 40, _ink, true));
            card.Children.Add(Text(days >= 0 ? "天后" : "天前", 11, _secondary));
            return card;
        }
        var list = new StackPanel { Margin = new Thickness(14, 10, 14, 10) };
        // At most 7 rows on the large card and 3 on the medium one.
        for (int i = 0; i < Math.Min(items.Count, Large ? 7 : 3); i++)
        {
            var (accent, icon) = CountdownAccent(items[i], i);
            int days = (items[i].TargetDate.Date - today).Days;
            var row = new Grid { Height = 38 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Put(row, new TextBlock { Text = icon, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 16, Foreground = new SolidColorBrush(accent), VerticalAlignment = VerticalAlignment.Center });
            var title = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            title.Children.Add(Text(items[i].Title, 13, _ink, true));
            // The subtitle falls back to the target date when blank.
            title.Children.Add(Text(string.IsNullOrWhiteSpace(items[i].Subtitle) ? items[i].TargetDate.ToString("yyyy-MM-dd") : items[i].Subtitle, 10, _secondary));
            Put(row, title, 0, 1);
            Put(row, Text($"{(days >= 0 ? "还有" : "已过")} {Math.Abs(days)} 天", 14, _ink, true), 0, 2);
            list.Children.Add(row);
        }
        return list;
    }

    private UIElement StickyNote()
    {
        // The note ink is a fixed dark colour, independent of the theme brushes used by the other
        // cards.
        var ink = new SolidColorBrush(ColorOf("#1F1F1F"));
        // A blank NoteColor uses the default paper colour.
        var paper = new Border { Background = BrushOf(string.IsNullOrWhiteSpace(_document.NoteColor) ? "#FFF59D" : _document.NoteColor), Padding = new Thickness(14, 12, 14, 12) };
        var stack = new StackPanel();
        if (!string.IsNullOrWhiteSpace(_document.NoteTitle))
            stack.Children.Add(new TextBlock { Text = _document.NoteTitle, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = ink, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
        stack.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(_document.NoteContent) ? "右键「编辑便签内容」写点什么" : _document.NoteContent,
            FontSize = Math.Clamp(_document.NoteFontSize, 9, 24), Foreground = ink, TextWrapping = TextWrapping.Wrap,
            Opacity = string.IsNullOrWhiteSpace(_document.NoteContent) ? .55 : 1
        });
        paper.Child = stack;
        return paper;
    }

    private ContextMenu BuildPomodoroMenu(string topic)
    {
        var menu = new ContextMenu();
        var start = new MenuItem { Header = "以此开始番茄专注" };
        // The topic is always set; the timer is toggled only when stopped, so a running session
        // keeps running with the new topic.
        start.Click += (_, _) =>
        {
            var pomodoro = App.CurrentApp.Pomodoro;
            pomodoro.SetTopic(topic);
            if (!pomodoro.Running) pomodoro.ToggleRunning();
        };
        menu.Items.Add(start);
        return menu;
    }

    /// <summary>Shows an editor card in its own small window; one editor per widget at a time.</summary>
    private void Attach(FrameworkElement card, double minWidth, double minHeight, double maxWidth = 1080, double maxHeight = 720)
    {
        // The old window's Closed handler runs while _editor still points to it and clears it, and
        // the new window is stored after that.
        _editor?.Close();
        // Borderless, transparent, topmost and hidden from the taskbar; it sizes to the card
        // within the min and max limits.
        var window = new Window
        {
            Title = "FenriNor", Content = card, WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = Brushes.Transparent, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Topmost = true,
            SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterScreen,
            MinWidth = minWidth, MinHeight = minHeight, MaxWidth = maxWidth, MaxHeight = maxHeight
        };
        // Escape closes the editor and marks the key handled.
        window.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { window.Close(); e.Handled = true; } };
        // DragMove throws InvalidOperationException when the left button is no longer down, so
        // that case is ignored.
        card.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) try { window.DragMove(); } catch (InvalidOperationException) { } };
        _editor = window;
        // Clears _editor only if it still holds this window, so a replaced window closing late
        // cannot drop its successor.
        window.Closed += (_, _) => { if (ReferenceEquals(_editor, window)) _editor = null; };
        window.Show();
        window.Activate();
    }

    /// <summary>The editor window follows the theme's backdrop once it is shown.</summary>
    private static void ApplyWindowEffect(Window window) =>
        BackdropService.ApplyGlass(window, BackdropService.BackdropKind.Acrylic, adaptsToColorScheme: true);

    /// <summary>Opens a web search for the quote's author and work in the default browser.</summary>
    private static Task LaunchBookSearchAsync(string author) => Task.Run(() =>
    {
        // UseShellExecute makes the shell open the search address in the default browser; this
        // runs on a pool thread.
        try
        {
            Process.Start(new ProcessStartInfo("https://www.bing.com/search?q=" + Uri.EscapeDataString(author)) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, and the error is not passed on to the
            // caller.
            App.Log("(quote) search failed: " + ex.GetType().Name);
        }
    });
}

/// <summary>Dark card of the widget editors: title row with tool buttons, content column, footer buttons.</summary>
internal sealed class EditorCard : Border
{
    /// <summary>
    /// Tool buttons go here; it is docked right, next to the close button.
    /// </summary>
    public StackPanel Header { get; } = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    public StackPanel Content { get; } = new();
    public StackPanel Footer { get; } = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

    public EditorCard(Action onClose, string title)
    {
        CornerRadius = new CornerRadius(14);
        Padding = new Thickness(16, 12, 16, 12);
        BorderThickness = new Thickness(1);
        BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
        Background = ClearGlassService.Background(new SolidColorBrush(Color.FromArgb(0xEA, 0x16, 0x1E, 0x2B)), "EditorCard:Background");
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var close = new Button { Content = "✕", Width = 24, Height = 24, Margin = new Thickness(6, 0, 0, 0), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Brushes.White, Cursor = Cursors.Hand, ToolTip = "关闭" };
        // The hosting window is closed first, then onClose runs.
        close.Click += (_, _) => { Window.GetWindow(this)?.Close(); onClose(); };
        DockPanel.SetDock(close, Dock.Right);
        // Dock order matters: close is added first and takes the far right, Header sits to its
        // left, and the title fills what remains.
        DockPanel.SetDock(Header, Dock.Right);
        top.Children.Add(close);
        top.Children.Add(Header);
        top.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
        var layout = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        // The footer is docked before the scroll viewer, so content scrolls between the title row
        // and the footer.
        DockPanel.SetDock(Footer, Dock.Bottom);
        layout.Children.Add(top);
        layout.Children.Add(Footer);
        // Scrolls vertically only when needed; the host window's MaxHeight in Attach limits the
        // card's height.
        layout.Children.Add(new ScrollViewer { Content = Content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Child = layout;
    }
}

/// <summary>Tool glyphs of the editor cards (Segoe MDL2 Assets code points).</summary>
internal static class Lucide
{
    public const string Search = "\uE721";
    public const string Copy = "\uE8C8";
    public const string RotateCw = "\uE72C";
}
