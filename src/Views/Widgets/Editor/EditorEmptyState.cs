/*
 * Builds a centered vertical placeholder for widget editors. It shows a large icon, then a wrapped
 * guide line in the secondary text color, and an optional primary action button.
 */
using System.Windows;
using System.Windows.Controls;

namespace SydaFen.Views.Widgets.Editor;

public sealed class EditorEmptyState : StackPanel
{
    public EditorEmptyState(string icon, string guide, string? actionLabel = null, Action? onAction = null)
    {
        Orientation = System.Windows.Controls.Orientation.Vertical;
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        Margin = new Thickness(0, 32, 0, 24);

        Children.Add(new TextBlock { Text = icon, FontSize = 32,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Opacity = 0.9 });
        var hint = new TextBlock
        {
            Text = guide, FontSize = 12, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center
        };
        // A resource reference, unlike a fixed brush, keeps the guide text following the
        // Text.Secondary resource if that resource is replaced later.
        hint.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        Children.Add(hint);
        // The button is added only when both the label and the callback are non-null; either one
        // alone yields no button.
        if (actionLabel is not null && onAction is not null)
        {
            var button = WidgetEditorControls.PrimaryButton(actionLabel, onAction);
            button.Margin = new Thickness(0, 14, 0, 0);
            Children.Add(button);
        }
    }
}
