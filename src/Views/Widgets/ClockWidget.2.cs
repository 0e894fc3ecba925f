/*
 * Displays a digital clock as three card-style blocks for hours, minutes and seconds, above a date
 * line produced by ChineseCalendarHelper. The whole layout sits in a uniform Viewbox so it scales
 * with the control's size. A one-second DispatcherTimer drives UpdateTime, and ApplyTheme re-runs
 * on theme and appearance events to reset the background and white text. Dispose stops the timer
 * and detaches both events; Unloaded calls it, and Loaded reverses it, so the control can be
 * removed and re-added.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SydaFen.Services;
using SydaFen.Services.Appearance;

namespace SydaFen.Views.Widgets;

/// <summary>
/// 小组件：数字时钟。白字，时/分/秒分卡显示。
/// 下方显示日期行。
/// </summary>
public sealed class ClockWidget : ContentControl, IDisposable
{
    private readonly Border _container;
    private readonly TextBlock _hourText, _minuteText, _secondText;
    private readonly TextBlock _dateText;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Tracks whether the timer is stopped and events detached. Dispose and the Loaded handler
    /// check it, so the handlers are never added or removed twice.
    /// </summary>
    private bool _disposed;

    public ClockWidget()
    {
        var dockPanel = new Grid
        {
            Margin = new Thickness(10, 8, 10, 8),
        };
        dockPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // The time row takes all spare height; the date row is only as tall as its text.
        dockPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var timePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment   = System.Windows.VerticalAlignment.Center,
        };
        _hourText   = MakeDigitText();
        _minuteText = MakeDigitText();
        _secondText = MakeDigitText();
        timePanel.Children.Add(MakeDigitCard(_hourText,   44, 56));
        timePanel.Children.Add(MakeDigitCard(_minuteText, 44, 56));
        timePanel.Children.Add(MakeDigitCard(_secondText, 44, 56));
        Grid.SetRow(timePanel, 0);
        dockPanel.Children.Add(timePanel);

        _dateText = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = System.Windows.FontWeights.Normal,
            Foreground = System.Windows.Media.Brushes.White,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment   = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 2),
        };
        Grid.SetRow(_dateText, 1);
        dockPanel.Children.Add(_dateText);

        _container = new Border
        {
            CornerRadius = new CornerRadius(22),
            BorderThickness = new Thickness(0),
            BorderBrush = System.Windows.Media.Brushes.Transparent,
            Background = ClearGlassService.Background(System.Windows.Media.Brushes.Transparent, "ClockWidget:Background:Brushes.Transparent"),
            Child = dockPanel,
        };

        // Uniform stretch scales the fixed-size digit cards (44×56 each plus 3 px side margins)
        // with the control while keeping their proportions.
        var viewbox = new Viewbox { Stretch = Stretch.Uniform, Child = _container };
        Content = viewbox;
        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        VerticalContentAlignment   = System.Windows.VerticalAlignment.Stretch;

        ApplyTheme();
        ThemeService.ThemeChanged += ApplyTheme;
        AppearanceService.Changed += ApplyTheme;

        // Ticks every second at Render priority. Each tick overwrites all three digit fields and
        // the date line.
        _timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        _timer.Tick += (_, _) => UpdateTime();
        _timer.Start();
        // Fills the text at once; otherwise the cards stay empty until the first tick a second
        // later.
        UpdateTime();

        Unloaded += (_, _) => Dispose();
        // Returns early on a first load, where the constructor already subscribed and started the
        // timer. It only re-subscribes, refreshes and restarts after an Unloaded-triggered
        // Dispose.
        Loaded += (_, _) =>
        {
            if (!_disposed) return;
            _disposed = false;
            ThemeService.ThemeChanged += ApplyTheme;
            AppearanceService.Changed += ApplyTheme;
            ApplyTheme();
            UpdateTime();
            _timer.Start();
        };
    }

    private static Border MakeDigitCard(TextBlock text, double w, double h)
    {
        var card = new Border
        {
            Width = w, Height = h,
            CornerRadius = new CornerRadius(10),
            Child = text,
            Background = ClearGlassService.Background(new SolidColorBrush(Color.FromArgb(0x28, 0x00, 0x00, 0x00)), "MakeDigitCard:Background:new SolidColorBrush(Color.FromArgb(0x28, 0, 0, 0))"),
            BorderBrush = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
        };
        card.Margin = new Thickness(3, 0, 3, 0);
        return card;
    }

    /// <summary>
    /// WPF tries the comma-separated families in order, so the first one installed is used for the
    /// digits.
    /// </summary>
    private static TextBlock MakeDigitText() => new()
    {
        FontSize = 26,
        FontWeight = System.Windows.FontWeights.Bold,
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Display, Bahnschrift, DIN Alternate, Impact, Segoe UI, sans-serif"),
        Foreground = System.Windows.Media.Brushes.White,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        VerticalAlignment   = System.Windows.VerticalAlignment.Center,
        TextAlignment = System.Windows.TextAlignment.Center,
    };

    private void ApplyTheme()
    {
        _container.Background = ClearGlassService.Background(System.Windows.Media.Brushes.Transparent, "ApplyTheme:_container.Background:Brushes.Transparent");
        _container.BorderBrush = System.Windows.Media.Brushes.Transparent;
        _container.BorderThickness = new Thickness(0);
        _hourText.Foreground   = System.Windows.Media.Brushes.White;
        _minuteText.Foreground = System.Windows.Media.Brushes.White;
        _secondText.Foreground = System.Windows.Media.Brushes.White;
        _dateText.Foreground   = System.Windows.Media.Brushes.White;
    }

    private void UpdateTime()
    {
        var now = DateTime.Now;
        // "HH" is the 24-hour clock with a leading zero, so each card always shows two digits.
        _hourText.Text   = now.ToString("HH");
        _minuteText.Text = now.ToString("mm");
        _secondText.Text = now.ToString("ss");
        _dateText.Text = ChineseCalendarHelper.GetFullClockDateLine(now);
    }

    public void Dispose()
    {
        // A second call, for example an explicit Dispose after Unloaded, does nothing.
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        ThemeService.ThemeChanged -= ApplyTheme;
        AppearanceService.Changed -= ApplyTheme;
    }
}
