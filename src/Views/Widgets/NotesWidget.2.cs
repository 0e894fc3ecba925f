/*
 * Shows an editable notes box whose text is loaded from a widget instance's Payload, with a hint
 * drawn over it while the box is empty. Each edit restarts a 700 ms timer, and when the timer
 * fires, Save copies the text back into Payload and asks the app to persist its settings. Dispose
 * runs Save once more, so text typed within the last 700 ms is still written.
 */
using System.Windows.Controls;
using System.Windows.Media;
using SydaFen.Services.Appearance;

namespace SydaFen.Views.Widgets;

/// <summary>
/// 备忘录小组件 —— 玻璃底上的透明多行文本框。文本输入停止片刻后保存到 WidgetInstance.Payload。
/// 不随尺寸变化重建布局，保留 UI 元素与光标。
/// </summary>
public sealed class NotesWidget : UserControl, IDisposable
{
    private readonly TextBox _box;
    private readonly TextBlock _hint;
    private readonly SydaFen.Models.WidgetInstance _instance;
    /// <summary>
    /// Debounce timer: every edit restarts it, so saving waits until typing has paused for 700 ms.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _saveDebounce;

    public NotesWidget(SydaFen.Models.WidgetInstance instance)
    {
        _instance = instance;
        // A null Payload opens as an empty box.
        _box = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderThickness = new System.Windows.Thickness(0),
            Background = ClearGlassService.Background(System.Windows.Media.Brushes.Transparent, "NotesWidget:Background:Brushes.Transparent"),
            FontSize = 12.5,
            Padding = new System.Windows.Thickness(10, 8, 10, 8),
            Text = instance.Payload ?? string.Empty
        };
        _box.SetResourceReference(Control.ForegroundProperty, "Widget.Text.Primary");
        // Caret color uses the same resource as the text, so it stays visible when the resource
        // changes.
        _box.SetResourceReference(System.Windows.Controls.Primitives.TextBoxBase.CaretBrushProperty, "Widget.Text.Primary");

        // IsHitTestVisible false lets clicks on the hint reach the text box beneath it.
        _hint = new TextBlock
        {
            Text = "备忘录…",
            FontSize = 12.5,
            Margin = new System.Windows.Thickness(12, 10, 0, 0),
            IsHitTestVisible = false,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Visibility = _box.Text.Length == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed
        };
        _hint.SetResourceReference(Control.ForegroundProperty, "Widget.Text.Secondary");

        var grid = new Grid();
        grid.Children.Add(_box);
        grid.Children.Add(_hint);
        Content = grid;

        _saveDebounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _saveDebounce.Tick += (_, _) => Save();

        _box.TextChanged += (_, _) =>
        {
            _hint.Visibility = _box.Text.Length == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // Stop then Start restarts the full interval; typing every 300 ms keeps postponing the
            // save until a 700 ms pause.
            _saveDebounce.Stop();
            _saveDebounce.Start();
        };
    }

    private void Save()
    {
        // Stops the timer so each pause leads to one save and a manual call cancels any pending
        // tick.
        _saveDebounce.Stop();
        _instance.Payload = _box.Text;
        App.CurrentApp.SaveSettings();
    }

    public void Dispose()
    {
        // Saves unconditionally, even if nothing changed since the last save.
        Save();
    }
}
