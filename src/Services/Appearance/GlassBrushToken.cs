using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace SydaFen.Services.Appearance;

/// <summary>
/// Exposes a colour through a SolidColorBrush bound to it; setting the colour
/// refreshes the brush binding while the brush is not frozen.
/// </summary>
internal sealed class GlassBrushToken : DependencyObject
{
    internal static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
        nameof(Color),
        typeof(Color),
        typeof(GlassBrushToken));

    public Color Color
    {
        get => (Color)GetValue(ColorProperty);
        set
        {
            SetValue(ColorProperty, value);
            // A frozen brush cannot take new values. UpdateTarget pushes the new colour at once.
            if (!Brush.IsFrozen)
            {
                // If the update throws InvalidOperationException, the stored colour still stays
                // set.
                try { BindingOperations.GetBindingExpression(Brush, SolidColorBrush.ColorProperty)?.UpdateTarget(); }
                catch (InvalidOperationException) { }
            }
        }
    }

    public SolidColorBrush Brush { get; }

    public GlassBrushToken(Color color)
    {
        // The colour is set directly because the setter would read Brush while it is still null.
        SetValue(ColorProperty, color);
        Brush = new SolidColorBrush();
        BindingOperations.SetBinding(Brush, SolidColorBrush.ColorProperty, new Binding
        {
            Source = this,
            Path = new PropertyPath(ColorProperty),
            Mode = BindingMode.OneWay
        });
    }
}
