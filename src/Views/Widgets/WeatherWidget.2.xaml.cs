/*
 * Shows the current weather and a list of daily forecasts taken from the app's shared weather
 * service. The constructor subscribes to the service's Updated event and draws once right away,
 * and it unsubscribes when the control is unloaded. OnUpdated rebuilds the texts, the large icon
 * and the daily rows. When there is no current data it shows offline placeholders and an Unknown
 * icon.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SydaFen.Services;

namespace SydaFen.Views.Widgets;

public partial class WeatherWidget : UserControl
{
    public WeatherWidget()
    {
        InitializeComponent();
        App.CurrentApp.Weather.Updated += OnUpdated;
        OnUpdated();
        Unloaded += (_, _) => App.CurrentApp.Weather.Updated -= OnUpdated;
    }

    private void OnUpdated()
    {
        // Throws if Updated is raised off the UI thread, so the service has to raise it on the
        // dispatcher thread.
        Dispatcher.VerifyAccess();
        var current = App.CurrentApp.Weather.Current;
        if (current is null)
        {
            TempText.Text = "--";
            KindText.Text = "离线";
            CityText.Text = App.CurrentApp.Settings.WeatherCity;
            BigIcon.Content = WeatherIconRenderer.Build(WeatherKind.Unknown, 52);
            return;
        }

        // Math.Round(double) rounds halves to even, so 2.5 shows as 2 and 3.5 shows as 4.
        TempText.Text = $"{Math.Round(current.Temperature)}";
        KindText.Text = current.KindText;
        CityText.Text = $"{current.City} · {current.Humidity}%湿";
        BigIcon.Content = WeatherIconRenderer.Build(current.Kind, 52);

        // Rows are rebuilt from scratch on each update. The first Daily entry is skipped, so rows
        // start from the second.
        DailyList.Children.Clear();
        foreach (var d in current.Daily.Skip(1))
        {
            var grid = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var day = new TextBlock
            {
                Text = d.Date.ToString("ddd").Replace("周", ""),
                FontSize = 11,
                Width = 30,
                Foreground = TryFindResource("Widget.Text.Secondary") as SolidColorBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            var icon = new ContentControl
            {
                Content = WeatherIconRenderer.Build(d.Kind, 16),
                VerticalAlignment = VerticalAlignment.Center
            };
            var hi = new TextBlock
            {
                Text = $"{Math.Round(d.Max)}°",
                FontSize = 11.5,
                Foreground = TryFindResource("Widget.Text.Primary") as SolidColorBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            var lo = new TextBlock
            {
                Text = $"{Math.Round(d.Min)}°",
                FontSize = 11.5,
                Foreground = TryFindResource("Widget.Text.Secondary") as SolidColorBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Children dock in the order they are added: lo takes the right edge first, and hi,
            // added last, fills the remaining space because DockPanel's LastChildFill defaults to
            // true.
            DockPanel.SetDock(day, Dock.Left);
            DockPanel.SetDock(icon, Dock.Left);
            DockPanel.SetDock(hi, Dock.Right);
            DockPanel.SetDock(lo, Dock.Right);
            grid.Children.Add(day);
            grid.Children.Add(icon);
            grid.Children.Add(lo);
            grid.Children.Add(hi);
            DailyList.Children.Add(grid);
        }
    }

    /// <summary>
    /// The refresh call is not awaited, so the click handler returns at once. The display changes
    /// only when OnUpdated runs.
    /// </summary>
    private void OnRefresh(object sender, RoutedEventArgs e) => App.CurrentApp.Weather.RefreshAsync();
}
