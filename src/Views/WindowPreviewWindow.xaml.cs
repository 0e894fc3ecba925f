/*
 * A non-activating popup that lists window preview cards above an anchor rectangle, kept inside a
 * work area. ShowPreview binds the items, measures them, places the popup, shows it, and then
 * places it again once layout gives the real size. It fades in only when it was hidden before.
 * HidePreview fades the content out, and a timer then hides the window. Card clicks, close buttons
 * and Escape raise events for the owner to handle. IsClosed stops every later call once the window
 * has closed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media; using System.Windows.Media.Animation;
using System.Windows.Threading;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Win32;

namespace SydaFen.Views;

public partial class WindowPreviewWindow : Window
{
    private readonly DispatcherTimer _hideTimer;

    public bool IsClosed { get; private set; }

    public event Action<WindowPreviewItem>? ItemActivated;
    public event Action<WindowPreviewItem>? ItemClosed;
    public event Action? RequestClose;

    private List<WindowPreviewItem> _items = new();

    public WindowPreviewWindow()
    {
        InitializeComponent();
        // SourceInitialized is the first point where the native window handle exists, so the
        // chrome style is applied here.
        SourceInitialized += (_, _) => WindowChromeService.ApplyNoActivate(this);

        // 130 ms is slightly longer than the 110 ms fade in HidePreview, so Hide runs only after
        // the content is already transparent.
        _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(130) };
        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            if (!IsClosed) Hide();
        };

        Closed += (_, _) =>
        {
            IsClosed = true;
            _hideTimer.Stop();
        };

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) RequestClose?.Invoke();
        };
    }

    public IReadOnlyList<WindowPreviewItem> Items => _items;
    /// <summary>
    /// Before the first layout pass ActualWidth and ActualHeight are 0, so the declared size is
    /// used instead.
    /// </summary>
    public Rect ScreenBoundsDip => new(Left, Top, ActualWidth > 0 ? ActualWidth : Width, ActualHeight > 0 ? ActualHeight : Height);

    public void ShowPreview(List<WindowPreviewItem> items, Rect anchor, Rect workArea)
    {
        if (IsClosed) return;
        _hideTimer.Stop();
        SetItems(items);
        // Measuring with infinite space gives the content's natural size before the window is
        // shown.
        RootHost.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Place(anchor, RootHost.DesiredSize, workArea);

        var wasVisible = IsVisible;
        if (!wasVisible) Show();

        // Loaded priority runs after layout, so the second Place uses the actual rendered size.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (IsClosed || !IsVisible) return;
            Place(anchor, new Size(ActualWidth, ActualHeight), workArea);
        }));

        // An already visible popup may be fading out. This clears that fade and shows the content
        // at full opacity without replaying the slide.
        if (wasVisible)
        {
            RootHost.BeginAnimation(OpacityProperty, null);
            RootHost.Opacity = 1;
            return;
        }

        AnimateIn();
    }

    public void HidePreview()
    {
        if (IsClosed || !IsVisible)
        {
            _hideTimer.Stop();
            return;
        }

        // 不清空 ItemsSource：隐藏后首次命中可快速复用。
        var anim = new DoubleAnimation(0, TimeSpan.FromMilliseconds(110));
        RootHost.BeginAnimation(OpacityProperty, anim);
        _hideTimer.Stop();
        _hideTimer.Start();
    }

    public void SetItems(List<WindowPreviewItem> items)
    {
        _items = items;
        // RemoveItem passes the same list instance, so setting null first makes the ItemsControl
        // rebuild its cards.
        PreviewItems.ItemsSource = null;
        PreviewItems.ItemsSource = _items;
    }

    /// <summary>
    /// Returns the number of items left. For example, removing one of 3 returns 2, and removing an
    /// item that is not in the list leaves the count unchanged.
    /// </summary>
    public int RemoveItem(WindowPreviewItem item)
    {
        _items.Remove(item);
        SetItems(_items);
        return _items.Count;
    }

    private void Place(Rect anchor, Size size, Rect workArea)
    {
        if (size.Width <= 0 || size.Height <= 0) return;
        var r = DockHoverGeometry.PlaceAbove(anchor, size, workArea, gap: 0);
        Left = Math.Round(r.Left);
        Top = Math.Round(r.Top);
    }

    private void AnimateIn()
    {
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
        // An active animation overrides a local value, so it is cleared before Opacity is set to
        // 0.
        RootHost.BeginAnimation(OpacityProperty, null);
        RootHost.Opacity = 0;
        RootHost.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)) { EasingFunction = easing });
        SlideShift.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(170)) { EasingFunction = easing });
    }

    private void OnCardMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is WindowPreviewItem item)
            ItemActivated?.Invoke(item);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is FrameworkElement fe && fe.DataContext is WindowPreviewItem item)
            ItemClosed?.Invoke(item);
    }
}
