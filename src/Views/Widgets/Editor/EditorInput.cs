/*
 * Builds a rounded input field: a bordered shell holding a templated TextBox, with hint text laid
 * over it in the same grid cell. The constructor hooks the box's text and focus events back into
 * the shell. The hint hides whenever there is text, and the outer border restyles when focus
 * changes. Single-line instances also raise EnterPressed on the Enter key. Callers read and write
 * content through Text, or reach the inner TextBox through Box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace SydaFen.Views.Widgets.Editor;

/// <summary>
/// 编辑窗共用输入控件：圆角底板 + 带 watermark 的 TextBox。
/// 本类不依赖任何具体窗口，可继续下沉复用。
/// </summary>
public sealed class EditorInput : Border
{
    /// <summary>
    /// Hint text stacked over the TextBox; it ignores hit testing, so clicks fall through to the
    /// box underneath.
    /// </summary>
    private readonly TextBlock _placeholder;
    public TextBox Box { get; }

    /// <summary>单行模式下按下 Enter 时触发。</summary>
    public event Action? EnterPressed;

    public EditorInput(string placeholder = "", string text = "", bool multiline = false)
    {
        CornerRadius = new CornerRadius(10);
        Background = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF));
        BorderBrush = new SolidColorBrush(Color.FromArgb(0x38, 0xFF, 0xFF, 0xFF));
        BorderThickness = new Thickness(1);
        // Single-line inputs get no vertical padding because their text is centred instead;
        // multiline inputs get 8 on the top and bottom.
        Padding = new Thickness(12, multiline ? 8 : 0, 12, multiline ? 8 : 0);

        // 手搭 ControlTemplate：替换默认 TextBox 模板（默认模板的 Border 会叠一层系统底色），
        // 边框/焦点皆由自身 CornerRadius 外壳驱动（R2a）。
        var sv = new FrameworkElementFactory(typeof(ScrollViewer));
        // WPF's TextBox renders its editable text inside the template element named
        // PART_ContentHost, so without this name the box would show no text area.
        sv.Name = "PART_ContentHost";
        // Keeps keyboard focus on the TextBox itself rather than letting it stop on the inner
        // scroll viewer.
        sv.SetValue(FocusableProperty, false);
        sv.SetValue(FrameworkElement.VerticalAlignmentProperty,
            new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        // Input is capped at 500 characters by MaxLength. The custom template replaces the stock
        // chrome, so only the outer Border draws the frame.
        var box = new TextBox
        {
            Text = text,
            FontSize = 12.5,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FocusVisualStyle = null,
            Template = new ControlTemplate(typeof(TextBox)) { VisualTree = sv },
            MaxLength = 500,
            AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };
        Box = box;
        // 输入文字与光标统一走 Text.Primary，随主题切换。
        Box.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
        Box.SetResourceReference(TextBoxBase.CaretBrushProperty, "Text.Primary");
        if (multiline)
        {
            // In multiline mode the box is at least 120 tall and starts text at the top. It
            // scrolls vertically and wraps instead of scrolling sideways.
            Box.MinHeight = 120;
            Box.VerticalContentAlignment = System.Windows.VerticalAlignment.Top;
            Box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            Box.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        }
        else
        {
            Box.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
        }

        _placeholder = new TextBlock
        {
            Text = placeholder,
            FontSize = 12.5,
            IsHitTestVisible = false,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = multiline ? System.Windows.VerticalAlignment.Top : System.Windows.VerticalAlignment.Center,
            Margin = multiline ? new Thickness(1, 0, 1, 0) : new Thickness(1, 0, 1, 0),
        };
        // watermark 走语义色 Text.Secondary，随主题切换。
        _placeholder.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");

        var grid = new Grid();
        grid.Children.Add(Box);
        // Added after Box so it is drawn on top within the shared cell.
        grid.Children.Add(_placeholder);
        Child = grid;

        // Runs once before any TextChanged fires, so a non-empty initial text hides the hint from
        // the start.
        UpdatePlaceholder();
        Box.TextChanged += (_, _) => UpdatePlaceholder();
        Box.GotKeyboardFocus += (_, _) => SyncFocus(true);
        Box.LostKeyboardFocus += (_, _) => SyncFocus(false);
        if (!multiline)
        {
            // Only the single-line form listens for Enter, since multiline mode needs Enter for
            // new lines through AcceptsReturn. Setting Handled stops the key from bubbling
            // further.
            Box.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter) { EnterPressed?.Invoke(); e.Handled = true; }
            };
        }
    }

    /// <summary>Fill of the form rows and composers that hold these inputs.</summary>
    public static Brush FormRowBackground { get; } = new SolidColorBrush(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF));

    public string Text { get => Box.Text; set => Box.Text = value; }
    public void Clear() => Box.Clear();
    public void Focus() => Box.Focus();

    /// <summary>
    /// 聚焦时描边换为强调蓝并加粗，失焦恢复白色半透明细描边。
    /// 本层只管 EditorInput 边框（BorderBrush / BorderThickness），不触达子结构。
    /// </summary>
    private void SyncFocus(bool focused)
    {
        // Each call creates a fresh brush. The unfocused branch must match the constructor's
        // initial BorderBrush and thickness, so that losing focus returns to the starting look.
        if (focused)
        {
            BorderBrush = new SolidColorBrush(Color.FromArgb(0xCC, 0x38, 0xBD, 0xF8));
            BorderThickness = new Thickness(1.2);
        }
        else
        {
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x38, 0xFF, 0xFF, 0xFF));
            BorderThickness = new Thickness(1);
        }
    }

    /// <summary>
    /// Only Text.Length is checked, so text made only of spaces still hides the hint.
    /// </summary>
    private void UpdatePlaceholder()
        => _placeholder.Visibility = Box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
}
