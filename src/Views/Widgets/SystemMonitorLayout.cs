/*
 * Reshapes a system monitor grid that has its parts in rows 0–5 into five rows: header, cards, a
 * body area, toolbar and a new process-browse button. The footer moves under the content, and the
 * settings drawer moves into a scroll viewer that shares the body cell with them, so the two swap
 * instead of stacking. The toolbar's first button toggles which of the two shows. The width
 * decides a compact label and badge state. Attach returns without changes if the expected rows or
 * button are missing, or if it has already run on this grid.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SydaFen.Services.Appearance;

namespace SydaFen.Views.Widgets;

internal static class SystemMonitorLayout
{
    internal static void Attach(Grid root, Action browse)
    {
        // The named browse button is added only by this method, so finding it means the grid was
        // already rebuilt and running again would find no rows 4–5.
        if (root.Children.OfType<Button>().Any(b => b.Name == "MonitorBrowseProcesses"))
        {
            return;
        }

        // Returns the first child whose Grid.Row matches, or null if none.
        FrameworkElement FindRow(int row) =>
            root.Children.OfType<FrameworkElement>().FirstOrDefault(e => Grid.GetRow(e) == row);

        FrameworkElement header = FindRow(0);
        FrameworkElement cards = FindRow(1);
        FrameworkElement content = FindRow(2);
        FrameworkElement footer = FindRow(3);
        DockPanel toolbar = FindRow(4) as DockPanel;
        StackPanel drawer = FindRow(5) as StackPanel;
        // All six parts must be present and of the expected types before anything is removed from
        // the grid.
        if (header == null || cards == null || content == null || footer == null || toolbar == null || drawer == null)
        {
            return;
        }

        // The first toolbar button is taken as the gear that opens and closes the drawer.
        Button gear = toolbar.Children.OfType<Button>().FirstOrDefault();
        if (gear == null)
        {
            return;
        }

        // Row 2 is the only star row, with MinHeight 0, so the body absorbs size changes and can
        // shrink to nothing while the auto rows keep their natural height.
        root.Children.Clear();
        root.RowDefinitions.Clear();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 0 });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.ClipToBounds = true;

        var normal = new Grid { ClipToBounds = true };
        normal.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 0 });
        normal.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(content, 0);
        Grid.SetRow(footer, 1);
        normal.Children.Add(content);
        normal.Children.Add(footer);

        // normal and settings occupy the same cell. SyncSettingsVisibility keeps exactly one of
        // them visible.
        var body = new Grid { ClipToBounds = true };
        body.Children.Add(normal);
        // CanContentScroll false makes the viewer scroll by pixels rather than by child items, and
        // the horizontal bar is disabled so wide drawer content wraps instead of scrolling
        // sideways.
        var settings = new ScrollViewer
        {
            Name = "MonitorSettingsViewport",
            Content = drawer,
            Visibility = Visibility.Collapsed,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            CanContentScroll = false,
            PanningMode = PanningMode.VerticalOnly
        };
        body.Children.Add(settings);

        Slider threshold = null;
        if (drawer.Children.OfType<Border>().FirstOrDefault()?.Child is StackPanel panel)
        {
            // The first Grid in the card that holds a Slider is treated as the threshold row. It
            // is moved to index 1, or to 0 if it was the card's only child.
            Grid thresholdRow = panel.Children.OfType<Grid>().FirstOrDefault(g => g.Children.OfType<Slider>().Any());
            threshold = thresholdRow != null ? thresholdRow.Children.OfType<Slider>().FirstOrDefault() : null;
            if (thresholdRow != null && threshold != null)
            {
                panel.Children.Remove(thresholdRow);
                panel.Children.Insert(Math.Min(1, panel.Children.Count), thresholdRow);
                thresholdRow.MinHeight = 30;
                threshold.MinWidth = 40;
                threshold.ToolTip = "自动内存清理阈值：70%–95%，推荐85%。";
                if (thresholdRow.ColumnDefinitions.Count >= 3)
                {
                    // A fixed 32-pixel third column keeps the slider from changing size as the
                    // value text changes.
                    thresholdRow.ColumnDefinitions[2].Width = new GridLength(32);
                }
                foreach (TextBlock valueText in thresholdRow.Children.OfType<TextBlock>().Where(t => Grid.GetColumn(t) == 2))
                {
                    valueText.MinWidth = 32;
                    // The text is set once here from the slider's current value, so 85.4 shows as
                    // "85%".
                    valueText.Text = $"{threshold.Value:0}%";
                    valueText.ToolTip = "推荐85%";
                }
            }
            foreach (CheckBox box in panel.Children.OfType<CheckBox>())
            {
                if (box.Content is string text)
                {
                    // Plain string content is wrapped in a TextBlock so long labels break onto new
                    // lines in the narrow drawer.
                    box.Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
                }
            }
            // This restyles the drawer's first child and expects it to be a Border.
            var card = (Border)drawer.Children[0];
            card.Background = ClearGlassService.Background<SolidColorBrush>(new SolidColorBrush(Color.FromArgb(24, 0, 245, 255)), "Attach:border.Background");
            card.BorderBrush = new SolidColorBrush(Color.FromArgb(53, 255, 255, 255));
            card.BorderThickness = new Thickness(1);
        }

        var browseButton = new Button
        {
            Name = "MonitorBrowseProcesses",
            Content = "后台查看 · CPU / RAM 前15",
            Height = 28,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 4, 0, 0),
            Background = ClearGlassService.Background<SolidColorBrush>(new SolidColorBrush(Color.FromArgb(40, 0, 245, 255)), "Attach:Background"),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)),
            FontSize = 10.5,
            Cursor = Cursors.Hand,
            ToolTip = "查看后台CPU和RAM占用前15进程，确认后可结束所选进程。"
        };
        AutomationProperties.SetName(browseButton, "后台查看 · CPU / RAM 前15");
        // The button only calls the supplied delegate; any process lookup happens in that
        // delegate.
        browseButton.Click += (_, _) => browse();

        Grid.SetRow(header, 0);
        Grid.SetRow(cards, 1);
        Grid.SetRow(body, 2);
        Grid.SetRow(toolbar, 3);
        Grid.SetRow(browseButton, 4);
        root.Children.Add(header);
        root.Children.Add(cards);
        root.Children.Add(body);
        root.Children.Add(toolbar);
        root.Children.Add(browseButton);

        // This handler does not toggle the drawer itself. It reads the drawer's visibility after
        // the gear's click and mirrors it onto the viewer, the cards and the normal view.
        gear.Click += (_, _) => SyncSettingsVisibility();
        root.SizeChanged += (_, _) => UpdateCompactLayout();
        // Both are run once so the first frame matches the drawer's current state and the grid's
        // current width.
        SyncSettingsVisibility();
        UpdateCompactLayout();

        void SyncSettingsVisibility()
        {
            bool open = drawer.Visibility == Visibility.Visible;
            settings.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            normal.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
            cards.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
            gear.ToolTip = open ? "收起设置，返回监控" : "展开监控与缓存设置";
            if (open && threshold != null)
            {
                // Scrolling is deferred to Loaded priority so the newly shown viewer is laid out
                // first. The check is repeated in case the drawer closed in between.
                root.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    if (drawer.Visibility == Visibility.Visible)
                    {
                        threshold.BringIntoView();
                    }
                }));
            }
        }

        void UpdateCompactLayout()
        {
            // Before the first layout, ActualWidth is 0, so the grid starts compact until
            // SizeChanged reports a width of 200 or more.
            bool compact = root.ActualWidth < 200;
            browseButton.Content = compact ? "后台查看 · 前15" : "后台查看 · CPU / RAM 前15";
            if (header is DockPanel headerPanel)
            {
                foreach (Border badge in headerPanel.Children.OfType<Border>())
                {
                    badge.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
                }
            }
        }
    }
}
