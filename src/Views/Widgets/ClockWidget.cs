/*
 * A WPF tile that shows the current time as three digit cards (hours, minutes, seconds) with a
 * date line below, all inside a Viewbox so the layout scales uniformly. A background-priority
 * DispatcherTimer calls UpdateTime every second, and UpdateTime rewrites only the parts that
 * changed since its last run. ApplyTheme picks the text colour from ThemeService.IsClearWhite and
 * re-fetches the container background; it runs at construction and whenever ThemeService or
 * AppearanceService raises a change. Unloading calls Dispose, which stops the timer and
 * unsubscribes, and a later Loaded reverses that, so the control survives being detached and
 * re-attached.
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
/// 桌面贴片时钟，大数字 Grid 结构，支持主题切换
/// </summary>
public sealed class ClockWidget : ContentControl, IDisposable
{
    private readonly Border _container;
    private readonly TextBlock _hourText;
    private readonly TextBlock _minuteText;
    private readonly TextBlock _secondText;
    private readonly TextBlock _dateText;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// The -1 values, and DateTime.MinValue for the date, never match a real clock value, so the
    /// first UpdateTime writes every text block.
    /// </summary>
    private int _lastHour = -1;
    private int _lastMinute = -1;
    private int _lastSecond = -1;
    private DateTime _lastDate = DateTime.MinValue;
    /// <summary>
    /// Also serves as the "detached" marker that the Loaded handler checks before restarting.
    /// </summary>
    private bool _disposed;

    public ClockWidget()
    {
        // 三个数字卡片
        var digitGrid = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        _hourText = MakeDigitText();
        _minuteText = MakeDigitText();
        _secondText = MakeDigitText();

        // Each card is a fixed 44×56 box; the Viewbox scales these fixed sizes, not the cards
        // themselves.
        digitGrid.Children.Add(MakeDigitCard(_hourText, 44, 56));
        digitGrid.Children.Add(MakeDigitCard(_minuteText, 44, 56));
        digitGrid.Children.Add(MakeDigitCard(_secondText, 44, 56));

        // 日期
        _dateText = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeights.Normal,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 2)
        };

        var root = new Grid
        {
            Margin = new Thickness(10, 8, 10, 8)
        };
        // The star row gives the digits all height left after the Auto row has sized itself to the
        // date text.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Grid.SetRow(digitGrid, 0);
        root.Children.Add(digitGrid);

        Grid.SetRow(_dateText, 1);
        root.Children.Add(_dateText);

        _container = new Border
        {
            CornerRadius = new CornerRadius(22),
            BorderThickness = new Thickness(0),
            BorderBrush = Brushes.Transparent,
            Background = ClearGlassService.Background(Brushes.Transparent, "ClockWidget:Background:Brushes.Transparent"),
            Child = root
        };

        Content = new Viewbox { Stretch = System.Windows.Media.Stretch.Uniform, Child = _container };
        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch;

        // Called before the timer starts so the first frame already has the theme's colours.
        ApplyTheme();
        ThemeService.ThemeChanged += ApplyTheme;
        AppearanceService.Changed += ApplyTheme;

        // 每秒刷新
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _timer.Tick += (_, _) => UpdateTime();
        _timer.Start();

        // Fills the text right away; otherwise the cards would stay blank until the first tick a
        // second later.
        UpdateTime();

        Unloaded += (_, _) => Dispose();
        Loaded += (_, _) =>
        {
            // On the first Loaded after construction _disposed is still false, so this returns and
            // the constructor's subscriptions and running timer are not doubled.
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
        return new Border
        {
            Width = w, Height = h,
            CornerRadius = new CornerRadius(10),
            Background = ClearGlassService.Background(new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x28, 0, 0, 0)), "MakeDigitCard:Background:new SolidColorBrush(Color.FromArgb(0x28, 0, 0, 0))"),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Child = text,
            Margin = new Thickness(3, 0, 3, 0)
        };
    }

    private static TextBlock MakeDigitText()
    {
        return new TextBlock
        {
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Display, Bahnschrift, DIN Alternate, Impact, Segoe UI, sans-serif"),
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
    }

    private void ApplyTheme()
    {
        _container.Background = ClearGlassService.Background(Brushes.Transparent, "ApplyTheme:_container.Background:Brushes.Transparent");
        _container.BorderBrush = Brushes.Transparent;
        _container.BorderThickness = new Thickness(0);
        // The clear-white theme gets black text for contrast; every other theme gets white.
        var txtBrush = ThemeService.IsClearWhite ? Brushes.Black : Brushes.White;
        _hourText.Foreground = txtBrush;
        _minuteText.Foreground = txtBrush;
        _secondText.Foreground = txtBrush;
        _dateText.Foreground = txtBrush;
    }

    private void UpdateTime()
    {
        var now = DateTime.Now;
        // Each unit is compared on its own: at 09:59:59 → 10:00:00 all three blocks change, while
        // at 10:00:01 only the seconds block is rewritten.
        if (now.Hour != _lastHour)
        {
            _lastHour = now.Hour;
            _hourText.Text = now.ToString("HH");
        }
        if (now.Minute != _lastMinute)
        {
            _lastMinute = now.Minute;
            _minuteText.Text = now.ToString("mm");
        }
        if (now.Second != _lastSecond)
        {
            _lastSecond = now.Second;
            _secondText.Text = now.ToString("ss");
        }
        // Compared by calendar date, so the date line from ChineseCalendarHelper is rebuilt once
        // per day, at midnight when the hour wraps from 23 to 0.
        if (now.Date != _lastDate)
        {
            _lastDate = now.Date;
            _dateText.Text = ChineseCalendarHelper.GetFullClockDateLine(now);
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing, so a Dispose followed by Unloaded never unsubscribes twice.
        if (_disposed) return;
        _disposed = true;
        // The timer object is kept, only stopped, so the Loaded handler can start the same
        // instance again.
        _timer.Stop();
        ThemeService.ThemeChanged -= ApplyTheme;
        AppearanceService.Changed -= ApplyTheme;
    }
}
