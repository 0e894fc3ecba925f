/*
 * Code-behind for a weather widget that redraws whenever the shared weather service raises
 * Updated. It subscribes and renders once during construction, then unsubscribes on Unloaded. Each
 * update fills in the temperature, description, city with humidity and the large icon, then
 * rebuilds the daily forecast rows from the service's daily list, leaving out the first entry. The
 * refresh handler only starts the service's refresh; new data reaches the screen through the same
 * Updated path.
 */
using System.Linq;
using System.Windows;
using SydaFen.Services;

namespace SydaFen.Views.Widgets;

public partial class WeatherWidget
{
    public WeatherWidget()
    {
        InitializeComponent();
        App.CurrentApp.Weather.Updated += OnUpdated;
        // The first call after subscribing fills the widget at once instead of waiting for the
        // next event.
        OnUpdated();
        // Detaching on Unloaded stops the service's event from keeping this widget reachable and
        // updating it.
        Unloaded += (_, _) => App.CurrentApp.Weather.Updated -= OnUpdated;
    }

    private void OnUpdated()
    {
        // Throws if Updated is raised off the UI thread, because the handler writes to UI elements
        // directly.
        Dispatcher.VerifyAccess();
        var w = App.CurrentApp.Weather.Current;
        if (w is null)
        {
            // With no current data, the widget shows placeholders, the configured city and the
            // fallback cloud icon.
            TempText.Text = "--";
            KindText.Text = "离线";
            CityText.Text = App.CurrentApp.Settings.WeatherCity;
            BigIcon.Content = WeatherIconRenderer.Build(WeatherKind.Unknown, 52);
            return;
        }
        TempText.Text = $"{System.Math.Round(w.Temperature)}";
        KindText.Text = w.KindText;
        CityText.Text = $"{w.City} · {w.Humidity}%湿";
        BigIcon.Content = WeatherIconRenderer.Build(w.Kind, 52);

        // Clearing first keeps repeated updates from stacking duplicate forecast rows.
        DailyList.Children.Clear();
        foreach (var d in w.Daily.Skip(1))
        {
            var row = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var dow = new System.Windows.Controls.TextBlock
            {
                Text = d.Date.ToString("ddd").Replace("周", ""),
                FontSize = 11,
                Width = 30,
                Foreground = TryFindResource("Widget.Text.Secondary") as System.Windows.Media.SolidColorBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            var icon = new System.Windows.Controls.ContentControl
            {
                Content = WeatherIconRenderer.Build(d.Kind, 16),
                VerticalAlignment = VerticalAlignment.Center
            };
            var hi = new System.Windows.Controls.TextBlock
            {
                Text = $"{System.Math.Round(d.Max)}°",
                FontSize = 11.5,
                Foreground = TryFindResource("Widget.Text.Primary") as System.Windows.Media.SolidColorBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            var lo = new System.Windows.Controls.TextBlock
            {
                Text = $"{System.Math.Round(d.Min)}°",
                FontSize = 11.5,
                Foreground = TryFindResource("Widget.Text.Secondary") as System.Windows.Media.SolidColorBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            System.Windows.Controls.DockPanel.SetDock(dow, System.Windows.Controls.Dock.Left);
            System.Windows.Controls.DockPanel.SetDock(icon, System.Windows.Controls.Dock.Left);
            System.Windows.Controls.DockPanel.SetDock(hi, System.Windows.Controls.Dock.Right);
            System.Windows.Controls.DockPanel.SetDock(lo, System.Windows.Controls.Dock.Right);
            row.Children.Add(dow);
            row.Children.Add(icon);
            // lo is added before hi, so lo takes the right edge; hi, added last, fills the space
            // that remains between the icon and lo.
            row.Children.Add(lo);
            row.Children.Add(hi);
            DailyList.Children.Add(row);
        }
    }

    private void OnRefresh(object sender, RoutedEventArgs e)
        => App.CurrentApp.Weather.RefreshAsync();
}
