/*
 * A list row with three columns. The first is an optional action slot of fixed width, the second a
 * star-width body showing the main text with an optional smaller sub-line, and the third an
 * auto-width trailing strip ending in a delete button. On editable rows, hovering shows the delete
 * button, and double-clicking the body swaps it for an EditorInput. Confirming raises TextEdited
 * with the trimmed text, while the delete button raises DeleteRequested. The row itself keeps its
 * old text and stays in place; both changes are left to the event subscribers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SydaFen.Services.Appearance;

namespace SydaFen.Views.Widgets.Editor;

/// <summary>
/// 编辑窗共用列表行：双击正文行内编辑（Enter / 失焦确认，Esc 取消），
/// 悬停显示删除钮，可带尾插元素。本类不依赖任何具体窗口，可继续下沉复用。
/// </summary>
public sealed class EditorListItem : Border
{
    private readonly TextBlock _main;
    /// <summary>
    /// What the body shows when not editing: either _main alone, or a stack of _main and the
    /// sub-line. BeginInlineEdit puts this element back afterwards.
    /// </summary>
    private readonly UIElement _mainContent;
    /// <summary>
    /// Container whose single child is swapped between _mainContent and the inline editor; it also
    /// receives the double-click.
    /// </summary>
    private readonly Grid _mainHost;
    private readonly FrameworkElement? _actionSlot;  // 左列动作槽占位；可 null
    private readonly Button _delete;
    /// <summary>
    /// Holds the optional trailing element first, then the delete button, then anything added later
    /// through AddTrailing.
    /// </summary>
    private readonly StackPanel _trailingHost;        // 尾插元素 + 删除钮，横向相接

    /// <summary>删除钮被点击时回调（由承载窗口执行删除 + 广播）。</summary>
    public event Action? DeleteRequested;

    /// <summary>行内编辑确认后回调，传入新文本（承载窗口负责真编辑）。</summary>
    public event Action<string>? TextEdited;

    /// <summary>
    /// 构造列表行。
    /// - actionSlot：左列动作槽（列宽 slotWidth，默认 32px，垂直居中）；
    ///   null 时左列留空。
    /// - trailing：尾插元素（如设备编号的日期），留在删除钮左侧。
    /// </summary>
    public EditorListItem(FrameworkElement? actionSlot, string text, string? subText = null,
                          bool editable = true, bool dimmed = false, bool strike = false,
                          string? deleteTooltip = null, double slotWidth = 32,
                          FrameworkElement? trailing = null)
    {
        CornerRadius = new CornerRadius(10);
        SetResourceReference(BackgroundProperty, "Card.Background");
        Margin = new Thickness(0, 0, 0, 6);   // 行间距 6px（规格 §3.3）
        Padding = new Thickness(10, 6, 8, 6);
        MinHeight = 40;                       // 单行行高约数 40px（规格 §3.3）

        var grid = new Grid();
        // Column 0 keeps slotWidth even when actionSlot is null, so the bodies line up across rows
        // with and without slots.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(slotWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _actionSlot = actionSlot;
        if (actionSlot is not null)
        {
            actionSlot.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(actionSlot, 0);
            grid.Children.Add(actionSlot);
        }

        _main = new TextBlock
        {
            Text = text,
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        _main.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
        if (strike) _main.TextDecorations = TextDecorations.Strikethrough;

        _mainHost = new Grid { VerticalAlignment = VerticalAlignment.Center };
        if (subText is not null)
        {
            var sub = new TextBlock
            {
                Text = subText,
                FontSize = 11,
                Margin = new Thickness(0, 1, 0, 0),
            };
            sub.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
            var stack = new StackPanel();
            stack.Children.Add(_main);
            stack.Children.Add(sub);
            _mainContent = stack;
            _mainHost.Children.Add(stack);
        }
        else
        {
            _mainContent = _main;
            _mainHost.Children.Add(_main);
        }
        // Dimming and strikethrough apply only to the main line; the sub-line keeps full opacity
        // and no decoration.
        if (dimmed) _main.Opacity = 0.45;
        Grid.SetColumn(_mainHost, 1);
        grid.Children.Add(_mainHost);

        _trailingHost = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (trailing is not null) _trailingHost.Children.Add(trailing);

        _delete = new Button
        {
            Content = "✕",
            FontSize = 11,
            Width = 22,
            Height = 22,
            Margin = new Thickness(6, 0, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            BorderThickness = new Thickness(0),
            Background = ClearGlassService.Background(Brushes.Transparent, "EditorListItem:Background:Brushes.Transparent"),
            Foreground = Brushes.Firebrick,
            ToolTip = deleteTooltip ?? "删除",
            Visibility = Visibility.Collapsed,   // 悬停才现（设计基线：收起态）
        };
        // Marking the click handled keeps it from also reaching the row or its container before
        // DeleteRequested runs.
        _delete.Click += (_, e) => { e.Handled = true; DeleteRequested?.Invoke(); };
        _trailingHost.Children.Add(_delete);
        Grid.SetColumn(_trailingHost, 2);
        grid.Children.Add(_trailingHost);

        Child = grid;

        // Only these hover handlers reveal the collapsed delete button. As a result, rows that are
        // not editable never show it and never start inline editing.
        if (editable)
        {
            // 规格 §5：删除钮默认隐藏，仅悬停本行显示。
            MouseEnter += (_, _) => _delete.Visibility = Visibility.Visible;
            MouseLeave += (_, _) => _delete.Visibility = Visibility.Collapsed;

            // 双击正文即编辑
            _main.Cursor = System.Windows.Input.Cursors.Hand;
            // Uses MouseLeftButtonDown and checks ClickCount itself, because Grid has no
            // double-click event of its own.
            _mainHost.MouseLeftButtonDown += OnMainDoubleClick;
        }
    }

    private void OnMainDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A first click (ClickCount 1) passes through unhandled; only the second click of a
        // double-click opens the editor.
        if (e.ClickCount != 2) return;
        BeginInlineEdit();
        e.Handled = true;
    }

    /// <summary>把行内文本替换为编辑框，确认走 TextEdited 回调（承载窗口负责真编辑）。</summary>
    public void BeginInlineEdit()
    {
        // Kept so that confirming unchanged text raises nothing.
        var original = _main.Text;
        // 单行编辑区：紧凑，最小高 28px
        var edit = new EditorInput("", original) { Margin = new Thickness(0), MinHeight = 28 };
        _mainHost.Children.Clear();
        _mainHost.Children.Add(edit);
        edit.Focus();
        // Selecting everything lets typing replace the whole old text right away.
        edit.Box.SelectAll();

        void Restore()
        {
            // Detaches the handler before the focused editor is removed, so a focus loss caused by
            // the removal cannot run Confirm a second time.
            edit.LostKeyboardFocus -= OnFocusLost;
            _mainHost.Children.Clear();
            _mainHost.Children.Add(_mainContent);
        }
        void Confirm()
        {
            // Example: " abc " is confirmed as "abc". An empty or all-space result, or one equal
            // to the original, just restores the row without raising TextEdited.
            var newText = edit.Text.Trim();
            Restore();
            if (newText.Length > 0 && newText != original) TextEdited?.Invoke(newText);
        }
        // Clicking or tabbing away confirms, the same as pressing Enter.
        void OnFocusLost(object s, KeyboardFocusChangedEventArgs e) => Confirm();
        edit.LostKeyboardFocus += OnFocusLost;
        edit.Box.KeyDown += (_, e) =>
        {
            // Escape detaches the focus handler before restoring, so removing the editor does not
            // count as a confirm; Restore detaching it again is harmless.
            if (e.Key == Key.Enter) { Confirm(); e.Handled = true; }
            else if (e.Key == Key.Escape) { edit.LostKeyboardFocus -= OnFocusLost; Restore(); e.Handled = true; }
        };
    }

    /// <summary>在尾插序列末尾（删除钮之后）追加一个元素。</summary>
    public void AddTrailing(FrameworkElement element) => _trailingHost.Children.Add(element);

    /// <summary>Scrolling frame around a list of these rows.</summary>
    public static Border CreateListBorder(Panel rows) => new()
    {
        CornerRadius = new CornerRadius(10),
        Margin = new Thickness(0, 0, 0, 10),
        Child = new ScrollViewer { Content = rows, MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
    };
}
