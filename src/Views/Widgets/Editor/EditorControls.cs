/*
 * Builds small widget-editor UI pieces in code: an empty-state panel, primary and secondary
 * buttons, group headers, badges, and a bordered text input with a placeholder. Colors are bound
 * with SetResourceReference to theme keys such as Text.Secondary, Card.Background and
 * Accent.Brush, so they follow resource changes made after the element is created.
 * EditorEmptyState reuses PrimaryButton for its optional action. EditorInput raises EnterPressed
 * for single-line boxes, so callers can submit without a button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SydaFen.Services.Appearance;

namespace SydaFen.Views.Widgets.Editor;

/// <summary>
/// A centered column with an icon glyph, a wrapped guide text and an optional action button, meant
/// for an editor with nothing to show yet.
/// </summary>
public sealed class EditorEmptyState : StackPanel
{
    public EditorEmptyState(string icon, string guide, string? actionLabel = null, Action? onAction = null)
    {
        Orientation = Orientation.Vertical;
        HorizontalAlignment = HorizontalAlignment.Center;
        // The vertical margins give the empty state space above and below it inside the editor's
        // layout.
        Margin = new Thickness(0, 32, 0, 24);

        Children.Add(new TextBlock { Text = icon, FontSize = 32, HorizontalAlignment = HorizontalAlignment.Center, Opacity = 0.9 });
        var text = new TextBlock
        {
            Text = guide,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        // This is a dynamic resource reference, so the guide text picks up a new secondary color
        // when the theme's resources change.
        text.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        Children.Add(text);

        // The button is added only when both a label and a callback are given. If either one is
        // missing, no button appears.
        if (actionLabel is not null && onAction is not null)
        {
            var button = WidgetEditorControls.PrimaryButton(actionLabel, onAction);
            // The top margin separates the button from the guide text, overriding the default
            // margin PrimaryButton leaves unset.
            button.Margin = new Thickness(0, 14, 0, 0);
            Children.Add(button);
        }
    }
}

public static class WidgetEditorControls
{
    /// Accent-colored button for the primary action.
    public static Button PrimaryButton(string label, Action action)
    {
        var button = new Button
        {
            Content = label,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(14, 5, 14, 5),
            MinHeight = 30,
            MinWidth = 64,
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Foreground = Brushes.White
        };
        // The fill comes from the accent resource, while the text stays white regardless of theme.
        button.SetResourceReference(Control.BackgroundProperty, "Accent.Brush");
        // Marking Click as handled stops it from bubbling to ancestor handlers before the callback
        // runs.
        button.Click += (_, e) => { e.Handled = true; action(); };
        return button;
    }

    /// Quiet bordered button for secondary actions (delete, settings).
    public static Button SecondaryButton(string label, Action action, string? tooltip = null)
    {
        var button = new Button
        {
            Content = label,
            FontSize = 12,
            Padding = new Thickness(10, 4, 10, 4),
            MinHeight = 28,
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(1),
            ToolTip = tooltip
        };
        // Background, border and text all come from theme keys, so the button restyles when those
        // resources change.
        button.SetResourceReference(Control.BackgroundProperty, "Card.Background");
        button.SetResourceReference(Control.BorderBrushProperty, "Separator.Brush");
        button.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
        button.Click += (_, e) => { e.Handled = true; action(); };
        return button;
    }

    /// <summary>
    /// Returns a small caption in the secondary color. When a count is given, it is appended after
    /// a middle dot, so label "Notes" with count 3 gives "Notes · 3 项".
    /// </summary>
    public static TextBlock GroupHeader(string label, int? count = null)
    {
        var header = new TextBlock
        {
            Text = count is null ? label : $"{label} · {count} 项",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(2, 0, 0, 6),
        };
        header.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        return header;
    }

    /// <summary>
    /// Wraps a short text in a rounded pill that uses the card background.
    /// </summary>
    public static Border Badge(string text)
    {
        var label = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold };
        var border = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(9, 2, 9, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = label
        };
        border.SetResourceReference(Border.BackgroundProperty, "Card.Background");
        // Foreground is set on the Border through the inherited TextBlock.Foreground property, so
        // the child label takes the accent color.
        border.SetResourceReference(TextBlock.ForegroundProperty, "Accent.Brush");
        return border;
    }
}

/// Rounded input with a placeholder that shows while the box is empty.
public sealed class EditorInput : Border
{
    /// <summary>
    /// Exposed so callers can reach the TextBox directly. Text, Clear and Focus simply forward to
    /// it.
    /// </summary>
    public TextBox Box { get; }
    private readonly TextBlock _placeholder;

    /// <summary>
    /// Raised only for single-line inputs, when Enter is pressed inside the box.
    /// </summary>
    public event Action? EnterPressed;

    public EditorInput(string placeholder = "", string text = "", bool multiline = false)
    {
        CornerRadius = new CornerRadius(8);
        SetResourceReference(BackgroundProperty, "Card.Background");
        SetResourceReference(BorderBrushProperty, "Separator.Brush");
        BorderThickness = new Thickness(1);
        Padding = new Thickness(10, 6, 10, 6);

        // Input is capped at 500 characters. Multiline mode accepts Return and wraps lines, while
        // single-line mode does neither.
        Box = new TextBox
        {
            Text = text,
            FontSize = 12.5,
            BorderThickness = new Thickness(0),
            Background = ClearGlassService.Background(Brushes.Transparent, "EditorInput:Background:Brushes.Transparent"),
            AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MaxLength = 500
        };
        Box.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
        Box.SetResourceReference(System.Windows.Controls.Primitives.TextBoxBase.CaretBrushProperty, "Text.Primary");
        // Multiline boxes get a minimum height, align text to the top, and scroll only vertically,
        // since their lines wrap.
        if (multiline)
        {
            Box.MinHeight = 120;
            Box.VerticalContentAlignment = VerticalAlignment.Top;
            Box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            Box.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        }
        else
        {
            Box.VerticalContentAlignment = VerticalAlignment.Center;
        }

        // The placeholder ignores hit testing, so clicks on it fall through to the TextBox
        // underneath.
        _placeholder = new TextBlock
        {
            Text = placeholder,
            FontSize = 12.5,
            IsHitTestVisible = false,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center,
            Margin = new Thickness(1, 0, 1, 0)
        };
        _placeholder.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");

        // Both children share the Grid's single cell, and the placeholder is added second so it
        // draws over the empty box.
        var grid = new Grid();
        grid.Children.Add(Box);
        grid.Children.Add(_placeholder);
        Child = grid;

        // Runs once before subscribing, because the initial text was assigned before the
        // TextChanged handler existed.
        UpdatePlaceholder();
        Box.TextChanged += (_, _) => UpdatePlaceholder();
        Box.GotKeyboardFocus += (_, _) => SyncFocus(true);
        Box.LostKeyboardFocus += (_, _) => SyncFocus(false);
        if (!multiline)
        {
            // Enter is marked handled after raising the event, so it does not continue to other
            // handlers.
            Box.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    EnterPressed?.Invoke();
                    e.Handled = true;
                }
            };
        }
    }

    /// <summary>
    /// Setting Text goes through the TextBox, so TextChanged fires and the placeholder visibility
    /// updates.
    /// </summary>
    public string Text { get => Box.Text; set => Box.Text = value; }

    public void Clear() => Box.Clear();
    public void Focus() => Box.Focus();

    private void SyncFocus(bool focused)
    {
        if (focused)
        {
            // On focus, the accent brush is looked up once as a fixed value. On blur, the live
            // resource reference to Separator.Brush is restored.
            BorderBrush = (Brush)Application.Current.FindResource("Accent.Brush");
            BorderThickness = new Thickness(1.6);
        }
        else
        {
            SetResourceReference(BorderBrushProperty, "Separator.Brush");
            BorderThickness = new Thickness(1);
        }
    }

    /// <summary>
    /// The placeholder shows only while the box is empty. Whitespace counts as text and hides it.
    /// </summary>
    private void UpdatePlaceholder() => _placeholder.Visibility =
        Box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
}
