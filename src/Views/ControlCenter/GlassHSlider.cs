/*
 * Draws a thin track with an accent fill and a round white thumb, and turns pointer, wheel and
 * arrow-key input into a clamped value. UpdateVisual and SetFromPoint share an 8px inset at each
 * end, so a position maps to a value and back consistently and the thumb is not cut off at the
 * edges. Input goes through the Value setter, which raises ValueChanged unless SetValueSilent is
 * running. DragCompleted fires once per release, wheel notch or key press.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SydaFen.Views.ControlCenter;

/// <summary>
/// Control-center style slider with a 6px rounded track and an accent fill
/// whose width is proportional to the value. A 14px white circular thumb sits
/// at the end of the fill. A click anywhere jumps to that point, and a drag follows the mouse.
/// </summary>
internal sealed class GlassHSlider : Border
{
    public event Action<double>? ValueChanged;   // fired on every non-silent value change
    public event Action<double>? DragCompleted;  // fired once per release, wheel step or key press

    private readonly Border _track;
    private readonly Border _fill;
    private readonly Ellipse _thumb;
    private readonly Grid _canvas;

    private double _value;
    private double _minimum;
    private double _maximum = 100;
    private bool _suppressEvent;

    public bool IsDragging { get; private set; }

    public Brush? FillBrush
    {
        get => _fill.Background;
        // Assigning a brush replaces the "Accent.Brush" resource reference set in the constructor.
        set => _fill.Background = value;
    }

    public double Minimum
    {
        get => _minimum;
        set { _minimum = value; UpdateVisual(); }
    }

    public double Maximum
    {
        get => _maximum;
        // The floor uses the current minimum, so set Minimum first. The stored value is not
        // re-clamped when either bound changes.
        set { _maximum = Math.Max(_minimum + 1, value); UpdateVisual(); }
    }

    public double Value
    {
        get => _value;
        set
        {
            // Unlike the capsule slider, the setter only clamps. Whole numbers come from the
            // rounding done by each input handler.
            var clamped = Math.Clamp(value, _minimum, _maximum);
            if (Math.Abs(clamped - _value) < 0.001) return;
            _value = clamped;
            UpdateVisual();
            if (!_suppressEvent) ValueChanged?.Invoke(_value);
        }
    }

    public void SetValueSilent(double value)
    {
        _suppressEvent = true;
        // This goes through the Value setter, so a change under 0.001 neither redraws nor fires an
        // event.
        try { Value = value; } finally { _suppressEvent = false; }
    }

    public new string? AutomationName
    {
        get => AutomationProperties.GetName(this);
        set => AutomationProperties.SetName(this, value);
    }

    public GlassHSlider()
    {
        Height = 22;
        Background = Brushes.Transparent; // lets the hit-test land on the border even when track colour is translucent
        Cursor = Cursors.Hand;
        Focusable = true;

        _track = new Border
        {
            Height = 6,
            CornerRadius = new CornerRadius(3),
            VerticalAlignment = VerticalAlignment.Center
        };
        _track.SetResourceReference(Border.BackgroundProperty, "Track.Background");

        _fill = new Border
        {
            Height = 6,
            CornerRadius = new CornerRadius(3),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 0
        };
        _fill.SetResourceReference(Border.BackgroundProperty, "Accent.Brush");

        // The thumb ignores hit testing so that clicks on it reach the slider's own mouse
        // handlers.
        _thumb = new Ellipse
        {
            Width = 14,
            Height = 14,
            Fill = Brushes.White,
            Stroke = Frozen(64, 0, 0, 0),
            StrokeThickness = 1,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };

        _canvas = new Grid();
        _canvas.Children.Add(_track);
        _canvas.Children.Add(_fill);
        _canvas.Children.Add(_thumb);
        Child = _canvas;

        SizeChanged += (_, _) => UpdateVisual();

        MouseLeftButtonDown += OnMouseDown;
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseUp;
        PreviewMouseWheel += OnWheel;
        KeyDown += OnKey;
    }

    /// <summary>
    /// A frozen brush can't be changed afterwards and can be shared across threads.
    /// </summary>
    private static SolidColorBrush Frozen(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    private void UpdateVisual()
    {
        var w = ActualWidth > 0 ? ActualWidth : Width;
        if (double.IsNaN(w) || w <= 0) return;
        var range = Math.Max(1.0, _maximum - _minimum);
        var frac = Math.Clamp((_value - _minimum) / range, 0.0, 1.0);

        // 8px inset each side so the thumb doesn't clip.
        var inner = Math.Max(0.0, w - 16.0);
        var midX = frac * inner;
        _fill.Width = Math.Max(0, midX + 8);
        _thumb.Margin = new Thickness(midX, 0, 0, 0);
        Opacity = IsEnabled ? 1.0 : 0.45;
    }

    private void SetFromPoint(Point pt)
    {
        if (!IsEnabled) return;
        var w = ActualWidth;
        // Widths of 16 or less leave no usable span, and the divisor below would be zero or
        // negative.
        if (w <= 16) return;
        // This reverses the inset mapping: at width 216, x = 108 gives 100/200 = 0.5, which is 50
        // on 0–100.
        var frac = Math.Clamp((pt.X - 8) / (w - 16), 0.0, 1.0);
        var newVal = _minimum + frac * (_maximum - _minimum);
        Value = Math.Round(newVal);
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!IsEnabled) return;
        Focus();
        IsDragging = true;
        CaptureMouse();
        SetFromPoint(e.GetPosition(this));
        e.Handled = true;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!IsDragging || !IsMouseCaptured || e.LeftButton != MouseButtonState.Pressed) return;
        SetFromPoint(e.GetPosition(this));
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!IsDragging) return;
        IsDragging = false;
        if (IsMouseCaptured) ReleaseMouseCapture();
        DragCompleted?.Invoke(_value);
        e.Handled = true;
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (!IsEnabled) return;
        var sign = e.Delta > 0 ? 1 : -1;
        // Each notch moves the value by 5 and rounds it to a whole number. At a bound,
        // DragCompleted still fires with the unchanged value.
        Value = Math.Round(Value + sign * 5);
        DragCompleted?.Invoke(_value);
        e.Handled = true;
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (!IsEnabled) return;
        if (e.Key == Key.Left || e.Key == Key.Down)
        {
            // An arrow key moves the value by 2 and rounds it. Down and Left both decrease it.
            Value = Math.Round(Value - 2);
            DragCompleted?.Invoke(_value);
            e.Handled = true;
        }
        else if (e.Key == Key.Right || e.Key == Key.Up)
        {
            Value = Math.Round(Value + 2);
            DragCompleted?.Invoke(_value);
            e.Handled = true;
        }
    }
}
