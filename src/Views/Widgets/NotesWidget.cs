/*
 * Edits a plain-text note stored in the widget instance's Payload. A placeholder hint overlays the
 * empty text box. Every text change restarts a 700 ms timer, and the note is written to Payload
 * and the settings are saved only after typing pauses that long. Dispose writes the current text
 * immediately.
 */
using System;
using SydaFen.Services.Appearance;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SydaFen.Models;

namespace SydaFen.Views.Widgets;

/// <summary>
/// Sticky note: plain text, autosaved into the instance Payload (persisted with
/// the rest of the settings). No toolbar — it is just a note.
/// </summary>
public sealed class NotesWidget : UserControl, IDisposable
{
    private readonly TextBox _box;
    private readonly TextBlock _hint;
    private readonly WidgetInstance _instance;
    private readonly System.Windows.Threading.DispatcherTimer _saveDebounce;

    public NotesWidget(WidgetInstance instance)
    {
        _instance = instance;

        // A null Payload starts the box empty, and the hint below is then shown.
        _box = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderThickness = new Thickness(0),
            Background = ClearGlassService.Background<SolidColorBrush>(Brushes.Transparent, "NotesWidget:Background:Brushes.Transparent"),
            FontSize = 12.5,
            Padding = new Thickness(10, 8, 10, 8),
            Text = instance.Payload ?? string.Empty
        };
        _box.SetResourceReference(Control.ForegroundProperty, "Widget.Text.Primary");
        _box.SetResourceReference(TextBox.CaretBrushProperty, "Widget.Text.Primary");

        // The hint is added after the box so it draws on top, and IsHitTestVisible is false so
        // clicks pass through it to the text box.
        _hint = new TextBlock
        {
            Text = "备忘录…",
            FontSize = 12.5,
            Margin = new Thickness(12, 10, 0, 0),
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = _box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed
        };
        _hint.SetResourceReference(Control.ForegroundProperty, "Widget.Text.Secondary");

        var host = new Grid();
        host.Children.Add(_box);
        host.Children.Add(_hint);

        Content = host;

        _saveDebounce = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(700)
        };
        _saveDebounce.Tick += (_, _) => Save();

        _box.TextChanged += (_, _) =>
        {
            _hint.Visibility = _box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Stopping before starting resets the interval, so continuous typing postpones the
            // save until 700 ms after the last keystroke.
            _saveDebounce.Stop();
            _saveDebounce.Start();
        };
    }

    private void Save()
    {
        // DispatcherTimer repeats every interval until stopped, so stopping it here limits each
        // burst of edits to one save. This also covers the call from Dispose.
        _saveDebounce.Stop();
        _instance.Payload = _box.Text;
        App.CurrentApp.SaveSettings();
    }

    /// <summary>
    /// Save runs even when no edit is pending, so disposing always writes Payload and saves the
    /// settings.
    /// </summary>
    public void Dispose()
    {
        // Flush any pending edit so closing the detail view never loses text.
        Save();
    }
}
