/*
 * A list row for the widget editor, built as a Border around a three-column grid: a fixed-width
 * action slot, the main text (optionally stacked over a subtitle), and a trailing strip that ends
 * with a delete button. When editable, hovering shows the delete button and double-clicking the
 * text swaps it for an EditorInput in place. Enter or losing focus commits, Escape cancels. The
 * row only raises DeleteRequested or TextEdited; acting on them is up to the handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SydaFen.Views.Widgets.Editor
{
    /// <summary>
    /// 组件编辑器列表条目 — 双击原地编辑 + 悬停/可见删除。
    /// </summary>
    public sealed class EditorListItem : Border
    {
        private readonly TextBlock _main;
        private readonly Grid _mainHost;
        private readonly FrameworkElement? _actionSlot;
        private readonly Button _delete;
        private readonly StackPanel _trailingHost;

        public event Action? DeleteRequested;
        public event Action<string>? TextEdited;

        public EditorListItem(FrameworkElement? actionSlot, string text, string? subText = null,
            bool editable = true, bool dimmed = false, bool strike = false,
            string? deleteTooltip = null, double slotWidth = 32,
            FrameworkElement? trailing = null)
        {
            CornerRadius = new CornerRadius(10);
            SetResourceReference(BackgroundProperty, "Card.Background");
            Margin = new Thickness(0, 0, 0, 6);
            Padding = new Thickness(10, 6, 8, 6);
            MinHeight = 40;

            var grid = new Grid();
            // Column 0 keeps slotWidth even when actionSlot is null, so the text column lines up
            // across rows with and without a slot.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(slotWidth) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _actionSlot = actionSlot;
            if (actionSlot != null)
            {
                actionSlot.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(actionSlot, 0);
                grid.Children.Add(actionSlot);
            }

            _main = new TextBlock { Text = text, FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            _main.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
            if (strike) _main.TextDecorations = System.Windows.TextDecorations.Strikethrough;

            _mainHost = new Grid { VerticalAlignment = VerticalAlignment.Center };
            _mainHost.Children.Add(_main);
            if (subText != null)
            {
                var sub = new TextBlock { Text = subText, FontSize = 11, Margin = new Thickness(0, 1, 0, 0) };
                sub.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
                var stack = new StackPanel();
                stack.Children.Add(_main);
                stack.Children.Add(sub);
                _mainHost.Children.Clear();
                _mainHost.Children.Add(stack);
            }
            // Only the main line is dimmed; the subtitle keeps its normal colour.
            if (dimmed) _main.Opacity = 0.45;

            Grid.SetColumn(_mainHost, 1);
            grid.Children.Add(_mainHost);

            _trailingHost = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            if (trailing != null) _trailingHost.Children.Add(trailing);

            _delete = new Button
            {
                Content = "✕", FontSize = 11, Width = 22, Height = 22,
                Margin = new Thickness(6, 0, 0, 0),
                Cursor = Cursors.Hand, BorderThickness = new Thickness(0),
                Background = SydaFen.Services.Appearance.ClearGlassService.Background(Brushes.Transparent),
                Foreground = Brushes.Firebrick,
                ToolTip = deleteTooltip ?? "删除",
                Visibility = Visibility.Hidden
            };
            // Marking the click handled stops it from bubbling to ancestors of the row.
            _delete.Click += (_, e) => { e.Handled = true; DeleteRequested?.Invoke(); };
            _trailingHost.Children.Add(_delete);

            Grid.SetColumn(_trailingHost, 2);
            grid.Children.Add(_trailingHost);

            Child = grid;

            // Non-editable rows get neither handler, so their delete button stays hidden and
            // cannot be clicked.
            if (editable)
            {
                MouseEnter += (_, _) => _delete.Visibility = Visibility.Visible;
                MouseLeave += (_, _) => _delete.Visibility = Visibility.Hidden;
                _main.Cursor = Cursors.Hand;
                _mainHost.MouseLeftButtonDown += OnMainDoubleClick;
            }
        }

        private void OnMainDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // MouseLeftButtonDown fires on every press with a rising ClickCount; only the second
            // press of a double-click starts editing.
            if (e.ClickCount != 2) return;
            BeginInlineEdit();
            e.Handled = true;
        }

        public void BeginInlineEdit()
        {
            var original = _main.Text;
            var edit = new EditorInput(string.Empty, original, multiline: false)
            {
                Margin = new Thickness(0),
                MinHeight = 28
            };

            _mainHost.Children.Clear();
            _mainHost.Children.Add(edit);
            edit.Focus();
            edit.Box.SelectAll();

            void Commit()
            {
                // Trimmed input that is empty or equal to the original raises nothing, so "  Task
                // " over "Task" is a no-op. _main.Text is not updated here; only TextEdited
                // receives the new value.
                var next = edit.Text.Trim();
                CloseEdit();
                if (next.Length > 0 && next != original) TextEdited?.Invoke(next);
            }

            void CloseEdit()
            {
                // Unsubscribing before the editor is removed matters: removing a focused element
                // fires LostKeyboardFocus, which would otherwise call Commit a second time.
                edit.LostKeyboardFocus -= OnLost;
                // _main is detached from whatever panel still holds it (the subtitle stack, if one
                // was built) because WPF allows an element only one parent. It is then re-added
                // directly under _mainHost, so the subtitle is not shown again after an edit.
                _mainHost.Children.Clear();
                (_main.Parent as Panel)?.Children.Remove(_main);
                _mainHost.Children.Add(_main);
            }

            void OnLost(object? s, System.Windows.Input.KeyboardFocusChangedEventArgs e) => Commit();
            edit.LostKeyboardFocus += OnLost;
            edit.Box.KeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    Commit();
                    e.Handled = true;
                }
                else if (e.Key == System.Windows.Input.Key.Escape)
                {
                    // 取消失焦监听 → 避免取消时顺手 Commit
                    edit.LostKeyboardFocus -= OnLost;
                    CloseEdit();
                    e.Handled = true;
                }
            };
        }

        /// <summary>追加到尾部区域（删除按钮右侧），用于附属操作。</summary>
        public void AddTrailing(FrameworkElement element)
        {
            // Items added here go after the delete button, in call order.
            _trailingHost.Children.Add(element);
        }
    }
}
