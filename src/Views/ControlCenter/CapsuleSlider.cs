/*
 * Renders a pill-shaped slider whose accent fill grows with its value, with a label on the left
 * and a formatted value on the right, and lets clicks, drags, the mouse wheel and the arrow keys
 * change that value. Every input path ends in the Value setter, which clamps, snaps, redraws
 * through UpdateVisual and raises ValueChanged unless the change comes from SetValueSilent.
 * DragCompleted marks the end of a gesture: once per mouse release, and once per wheel notch or
 * arrow-key press. UpdateVisual also runs on every resize, because the fill width depends on the
 * laid-out width.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SydaFen.Views.ControlCenter;

/// <summary>
/// Pill-shaped horizontal slider drawn as a Border whose inner fill width
/// tracks the value. The label sits on the left and the value text on the right.
/// Clicks, drags, the mouse wheel and the arrow keys all set the value.
/// </summary>
public sealed class CapsuleSlider : Border
{
    public event Action<double>? ValueChanged;       // fires on every non-silent value change
    public event Action<double>? DragCompleted;      // fires once per release, wheel step or key press

    private readonly Border _fill;
    private readonly TextBlock _labelText;
    private readonly TextBlock _valueText;

    private double _value;
    private double _minimum;
    private double _maximum = 100;
    private double _step = 1;
    private string _unit = "%";
    /// <summary>
    /// Set only while SetValueSilent runs, so that updates pushed in from outside don't raise
    /// ValueChanged.
    /// </summary>
    private bool _suppressEvent;

    public bool IsDragging { get; private set; }

    public string Label
    {
        get => _labelText.Text;
        set => _labelText.Text = value ?? string.Empty;
    }

    public string Unit
    {
        get => _unit;
        set { _unit = value ?? string.Empty; UpdateVisual(); }
    }

    public double Minimum
    {
        get => _minimum;
        set { _minimum = value; UpdateVisual(); }
    }

    public double Maximum
    {
        get => _maximum;
        // The floor uses the current minimum, so set Minimum before Maximum. Neither bound setter
        // re-clamps the stored value, and UpdateVisual clamps only the drawn fraction.
        set { _maximum = Math.Max(_minimum + 1, value); UpdateVisual(); }
    }

    public double Step
    {
        get => _step;
        // Step is never below 0.1. At exactly 0.1, ClampAndSnap rounds to whole numbers instead of
        // snapping to a grid.
        set => _step = Math.Max(0.1, value);
    }

    public double Value
    {
        get => _value;
        set
        {
            var clamped = ClampAndSnap(value);
            // Changes under 0.001 are ignored, which stops drag moves that land on the same
            // snapped value from raising ValueChanged again.
            if (Math.Abs(clamped - _value) < 0.001) return;
            _value = clamped;
            UpdateVisual();
            if (!_suppressEvent) ValueChanged?.Invoke(_value);
        }
    }

    /// <summary>
    /// Wraps the attached AutomationProperties.Name, so screen readers get a name for the control.
    /// </summary>
    public new string? AutomationName
    {
        get => System.Windows.Automation.AutomationProperties.GetName(this);
        set => System.Windows.Automation.AutomationProperties.SetName(this, value);
    }

    /// <summary>
    /// Writes _value directly rather than through Value, so the 0.001 change check is skipped and
    /// the control always redraws.
    /// </summary>
    public void SetValueSilent(double value)
    {
        _suppressEvent = true;
        try
        {
            var clamped = ClampAndSnap(value);
            _value = clamped;
            UpdateVisual();
        }
        finally
        {
            _suppressEvent = false;
        }
    }

    public CapsuleSlider()
    {
        Height = 36;
        CornerRadius = new System.Windows.CornerRadius(12);
        BorderThickness = new System.Windows.Thickness(1);
        ClipToBounds = true;
        Cursor = System.Windows.Input.Cursors.SizeWE;
        Focusable = true;

        // These are dynamic resource references, so the brushes follow any change to those
        // resources.
        SetResourceReference(BackgroundProperty, "Glass.Inset");
        SetResourceReference(BorderBrushProperty, "Glass.CardBorder");

        // The 2px right border in the accent brush draws an edge line where the fill ends. The
        // fill ignores hit testing, so mouse input reaches the outer border.
        _fill = new Border
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
            BorderThickness = new System.Windows.Thickness(0, 0, 2, 0),
            Width = 0,
            IsHitTestVisible = false
        };
        _fill.SetResourceReference(BackgroundProperty, "Theme.Accent.TrackFill");
        _fill.SetResourceReference(Border.BorderBrushProperty, "Accent.Brush");

        _labelText = new TextBlock
        {
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.Medium,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        _labelText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");

        _valueText = new TextBlock
        {
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        _valueText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");

        var labelHost = new Grid
        {
            Margin = new System.Windows.Thickness(12, 0, 12, 0),
            IsHitTestVisible = false
        };
        labelHost.Children.Add(_labelText);
        labelHost.Children.Add(_valueText);

        var host = new Grid();
        // The fill is added before the text grid so the label and value are drawn on top of it.
        host.Children.Add(_fill);
        host.Children.Add(labelHost);
        Child = host;

        SizeChanged += (_, _) => UpdateVisual();

        MouseLeftButtonDown += OnMouseDown;
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseUp;
        PreviewMouseWheel += OnWheel;
        KeyDown += OnKey;
    }

    /// <summary>
    /// Snaps to a grid anchored at the minimum. For example, with minimum 0 and step 5, a raw 7.4
    /// gives 7.4/5 = 1.48, which rounds to 1, giving 5. Math.Round rounds midpoints to even, so a
    /// raw 12.5 gives 2.5, rounds to 2, and becomes 10. The second clamp keeps a snap that lands
    /// beyond the maximum inside the range.
    /// </summary>
    private double ClampAndSnap(double raw)
    {
        var clamped = Math.Clamp(raw, _minimum, _maximum);
        if (_step > 0.1)
        {
            var snapped = Math.Round((clamped - _minimum) / _step) * _step + _minimum;
            clamped = Math.Clamp(snapped, _minimum, _maximum);
        }
        else
        {
            clamped = Math.Round(clamped);
        }
        return clamped;
    }

    private void UpdateVisual()
    {
        // The "0" format shows whole numbers, so a value of 42 with unit "%" reads "42%". The text
        // updates even when the width check below returns early.
        _valueText.Text = $"{_value:0}{_unit}";
        // Before the first layout ActualWidth is 0, so this falls back to Width. If Width is unset
        // it is NaN and drawing waits for SizeChanged.
        var w = ActualWidth > 0 ? ActualWidth : Width;
        if (double.IsNaN(w) || w <= 2) return;

        // Fill pill inset by 1px on each side.
        var inner = Math.Max(0.0, w - 2.0);
        var range = Math.Max(1.0, _maximum - _minimum);
        var frac = Math.Clamp((_value - _minimum) / range, 0.0, 1.0);
        // With a width of 202, a range of 0–100 and a value of 25, inner is 200 and frac is 0.25,
        // so the fill is 50px wide.
        _fill.Width = frac * inner;

        // Opacity follows IsEnabled only as of the last UpdateVisual call.
        Opacity = IsEnabled ? 1.0 : 0.45;
    }

    private void SetFromPoint(System.Windows.Point pt)
    {
        if (!IsEnabled) return;
        var w = ActualWidth;
        if (w <= 4) return;
        // The pointer maps across the full width. At width 200, x = 50 gives 25 on a 0–100 range,
        // and the Value setter then snaps it.
        var frac = Math.Clamp(pt.X / w, 0.0, 1.0);
        Value = _minimum + frac * (_maximum - _minimum);
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!IsEnabled) return;
        // Focus lets the arrow keys reach OnKey afterwards. Capturing the mouse keeps moves and
        // the release coming here even when the pointer leaves the control.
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
        // This fires on every release, even when the value did not change.
        DragCompleted?.Invoke(_value);
        e.Handled = true;
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (!IsEnabled) return;
        // A delta of exactly 0 counts as a downward step.
        var sign = e.Delta > 0 ? 1 : -1;
        // Both branches give _step when it is above 1. Smaller steps move by 2.
        var stepSize = _step >= 5 ? _step : (_step > 1 ? _step : 2);
        Value = _value + sign * stepSize;
        DragCompleted?.Invoke(_value);
        // Marking the tunnelling wheel event handled stops the bubbling MouseWheel, so parent
        // scroll containers don't scroll as well.
        e.Handled = true;
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (!IsEnabled) return;
        // This uses the same rule as the wheel: _step when above 1, otherwise 2. Keys other than
        // the four arrows are left unhandled.
        var stepSize = _step > 1 ? _step : 2.0;
        if (e.Key == Key.Left || e.Key == Key.Down)
        {
            Value = _value - stepSize;
            DragCompleted?.Invoke(_value);
            e.Handled = true;
        }
        else if (e.Key == Key.Right || e.Key == Key.Up)
        {
            Value = _value + stepSize;
            DragCompleted?.Invoke(_value);
            e.Handled = true;
        }
    }
}
