namespace SydaFen.Views.Widgets;

using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Views.Widgets.Editor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

public sealed partial class SonomaWidget : UserControl, IDisposable, IWidgetSizeAware, IWidgetMenuProvider
{
    /// <summary>
    /// Shows the current quote with buttons to search the source, copy the quote or advance to the
    /// next one.
    /// </summary>
    void OpenDailyQuoteEditor()
    {
        // The quote is resolved once when the editor opens. Copy, search and the displayed text
        // all use this captured zh, en and author.
        var service = _quoteService;
        (string zh, string en, string author) = DailyQuoteService.ResolveQuote(_document, service);

        void closeEditor() => _editor?.Close();
        void goToOriginal() => _ = LaunchBookSearchAsync(author);
        void nextQuote()
        {
            Change(document =>
            {
                // The index wraps to the start after the last quote. With 10 quotes, index 9
                // becomes 0.
                document.QuoteIndex = (document.QuoteIndex + 1) % Quotes.Length;
            });
            // The service may be null. In that case only the local index advances. Otherwise a
            // forced refresh is started and not awaited.
            service?.RefreshAsync(force: true);
        }

        Button editorPillButton(string glyph, string tip, Action onClick)
        {
            var border = new FrameworkElementFactory(typeof(Border));
            // The trigger setter targets this element by the name "Bd". Renaming one without the
            // other breaks the hover background.
            border.Name = "Bd";
            border.SetValue(Border.BackgroundProperty, _pillBg);
            border.SetValue(Border.BorderBrushProperty, _pillBorder);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(presenter);
            var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
            var trigger = new Trigger { Property = IsMouseOverProperty, Value = true };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, _pillHover, "Bd"));
            template.Triggers.Add(trigger);
            var button = new Button
            {
                Width = 24,
                Height = 24,
                FocusVisualStyle = null,
                Template = template,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = tip,
                Content = new TextBlock
                {
                    Text = glyph,
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 10.5,
                    Foreground = _white,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            button.Click += (_, e) =>
            {
                // Marking the click handled stops it from bubbling to the card and widget
                // underneath.
                e.Handled = true;
                onClick();
            };
            return button;
        }

        void copyQuote()
        {
            // Clipboard.SetText can throw when another process holds the clipboard. A failed copy
            // is silently dropped.
            try
            {
                // When the Chinese line is blank, the copied text has only the English line and
                // the author.
                string text = string.IsNullOrWhiteSpace(zh) ? $"{en}\n—— {author}" : $"{zh}\n{en}\n—— {author}";
                Clipboard.SetText(text);
            }
            catch
            {
            }
        }

        EditorCard card = new(closeEditor, "随机语录");
        card.Header.Children.Add(editorPillButton(Lucide.Search, "去原著查看", goToOriginal));
        card.Header.Children.Add(editorPillButton(Lucide.Copy, "复制", copyQuote));
        card.Header.Children.Add(editorPillButton(Lucide.RotateCw, "换一条", nextQuote));
        card.Content.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(zh) ? en : $"{zh}\n{en}",
            Foreground = _white,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 22
        });
        card.Content.Children.Add(new TextBlock
        {
            Text = $"—— {author}",
            Foreground = Brush("Accent.Brush"),
            FontSize = 11.5,
            Margin = new Thickness(0, 6, 0, 14),
            HorizontalAlignment = HorizontalAlignment.Right
        });
        // The debug line appears only when the service has an error message or its last refresh
        // failed. A null service never shows it.
        if (service is not null && (service.DebugLastError is not null || service.LastRefreshFailed))
        {
            card.Content.Children.Add(new TextBlock
            {
                Text = $"调试：{service.DebugMode} · {service.DebugLastError ?? "刷新失败"}",
                Foreground = _secondary,
                FontSize = 10,
                Margin = new Thickness(0, 0, 0, 8),
                TextWrapping = TextWrapping.Wrap
            });
        }
        card.Content.Children.Add(new TextBlock { Height = 14 });
        Attach(card, 300, 140, 1080, 720);
    }

    /// <summary>
    /// Lists countdowns with days remaining or elapsed, and builds new ones from a title, an
    /// optional emoji and a date.
    /// </summary>
    void OpenCountdownEditor()
    {
        StackPanel cardsHost = new();
        // Rebuilds every card from the document, so it must run after any change to Countdowns.
        void refreshCards()
        {
            cardsHost.Children.Clear();
            if (_document.Countdowns.Count == 0)
            {
                cardsHost.Children.Add(new EditorEmptyState("⏳", "暂无倒数日\n在下方新建一个重要的日子"));
                return;
            }

            string[] weekNames = ["周日", "周一", "周二", "周三", "周四", "周五", "周六"];
            for (int index = 0; index < _document.Countdowns.Count; index++)
            {
                // A C# for loop shares one index variable across iterations, so each handler needs
                // its own copy. Without it, every delete or rename would act on the final value of
                // index.
                int capturedIndex = index;
                var entry = _document.Countdowns[index];
                // Both sides are date-only, so the time of day never shifts the count. A target
                // two days in the past gives -2, which shows as "已过" with 2.
                int days = (entry.TargetDate.Date - DateTime.Today).Days;
                bool upcoming = days >= 0;

                StackPanel badgeStack = new()
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                badgeStack.Children.Add(new TextBlock
                {
                    Text = upcoming ? "还有" : "已过",
                    FontSize = 10,
                    Foreground = _secondary,
                    Opacity = 0.72,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, -2)
                });
                StackPanel countLine = new()
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                countLine.Children.Add(new TextBlock
                {
                    Text = Math.Abs(days).ToString(),
                    FontSize = 22,
                    FontWeight = FontWeights.Bold,
                    Foreground = _white,
                    VerticalAlignment = VerticalAlignment.Bottom
                });
                countLine.Children.Add(new TextBlock
                {
                    Text = " 天",
                    FontSize = 11,
                    Foreground = _secondary,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(2, 0, 0, 3)
                });
                badgeStack.Children.Add(countLine);

                // DayOfWeek numbers Sunday as 0, which is why weekNames starts with Sunday.
                string dayName = weekNames[(int)entry.TargetDate.DayOfWeek];
                string weekInfo = $"目标日期：{entry.TargetDate:yyyy-MM-dd} · {dayName}";
                if (!string.IsNullOrWhiteSpace(entry.Subtitle))
                {
                    weekInfo += $" · {entry.Subtitle}";
                }

                var item = new EditorListItem(badgeStack, entry.Title, weekInfo, true, false, false, "删除倒数日", 68, null);
                item.DeleteRequested += () =>
                {
                    // Removal is by index. The list is rebuilt right after, so every remaining
                    // card captures its new index.
                    if (Change(document => document.Countdowns.RemoveAt(capturedIndex)))
                    {
                        refreshCards();
                    }
                };
                item.TextEdited += (t) =>
                {
                    if (Change(document => document.Countdowns[capturedIndex].Title = t))
                    {
                        refreshCards();
                    }
                };
                cardsHost.Children.Add(item);
            }
        }

        // Composer
        string[] emojiList = ["🪔", "🎉", "🎓", "🎂", "🏠", "💖", "✈️", "🏃", "📖", "🎵", "🎁", "🍺"];
        List<(string, Button)> emojiButtons = [];
        // Null means no emoji. Clicking the selected emoji again clears it.
        string? selectedEmoji = null;

        void refreshEmojiSelection()
        {
            foreach ((string e, Button btn) in emojiButtons)
            {
                bool isSelected = e == selectedEmoji;
                btn.Background = new SolidColorBrush(isSelected ? Color.FromArgb(0x4D, 0x0A, 0x84, 0xFF) : Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF));
                btn.BorderBrush = new SolidColorBrush(isSelected ? Color.FromRgb(0x38, 0xBD, 0xF8) : Color.FromArgb(0x24, 0xFF, 0xFF, 0xFF));
                btn.BorderThickness = new Thickness(isSelected ? 1.5 : 1);
                btn.Opacity = isSelected ? 1.0 : 0.75;
            }
        }

        // Declared before it is created because submitNew and the emoji click handlers capture it.
        // It is assigned further down when the input is built, and submitNew returns early while
        // it or the date picker is still null.
        EditorInput? titleInput = null;
        DatePicker? datePick = null;

        void submitNew()
        {
            if (titleInput is null || datePick is null)
            {
                return;
            }

            string title = titleInput.Text.Trim();
            DateTime? selected = datePick.SelectedDate;
            if (title.Length == 0 || selected is null)
            {
                return;
            }

            // The emoji is added only if the title does not already start with it, so a user who
            // typed the same emoji does not get it twice.
            if (selectedEmoji is not null && !title.StartsWith(selectedEmoji, StringComparison.Ordinal))
            {
                title = $"{selectedEmoji} {title}";
            }

            // The title is stored with any chosen emoji as its prefix, and the target is kept as a
            // bare date.
            if (Change(document => document.Countdowns.Add(new CountdownEntry
            {
                Title = title,
                TargetDate = selected.Value.Date,
                CreatedDate = DateTime.Today,
                Subtitle = ""
            })))
            {
                titleInput.Clear();
                refreshCards();
                // Focus returns to the title box so several countdowns can be entered in a row.
                titleInput.Focus();
            }
        }

        // The close action only clears the _editor reference.
        var card = new EditorCard(() => _editor = null, "倒数日");
        var listBorder = EditorListItem.CreateListBorder(cardsHost);

        var composer = new Border
        {
            Background = EditorInput.FormRowBackground,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12)
        };
        StackPanel composerStack = new();

        StackPanel rowTitle = new()
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8)
        };
        rowTitle.Children.Add(new TextBlock
        {
            Text = "新建倒数日",
            Foreground = FindResource("Accent.Brush") as Brush,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold
        });
        composerStack.Children.Add(rowTitle);

        StackPanel emojiStack = new()
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 10)
        };
        foreach (string emoji in emojiList)
        {
            string e = emoji;
            var btnBorder = new FrameworkElementFactory(typeof(Border));
            btnBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            // Background, border brush and thickness are template-bound so that
            // refreshEmojiSelection can restyle the button through its own properties.
            btnBorder.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            btnBorder.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            btnBorder.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            btnBorder.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            var emojiButton = new Button
            {
                Width = 34,
                Height = 34,
                Margin = new Thickness(0, 0, 6, 0),
                FontSize = 14,
                FontFamily = new FontFamily("Segoe UI Emoji"),
                Content = new TextBlock
                {
                    Text = e,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                },
                ToolTip = e,
                Template = new ControlTemplate(typeof(Button))
                {
                    VisualTree = btnBorder
                }
            };

            emojiButton.Click += (_, ev) =>
            {
                ev.Handled = true;
                // Selecting an emoji toggles it, and focus returns to the title box so typing can
                // continue.
                selectedEmoji = selectedEmoji == e ? null : e;
                refreshEmojiSelection();
                titleInput.Focus();
            };
            emojiButtons.Add((e, emojiButton));
            emojiStack.Children.Add(emojiButton);
        }
        // Applies the unselected style once. Until this call the buttons have no background or
        // border set.
        refreshEmojiSelection();
        composerStack.Children.Add(emojiStack);

        titleInput = new EditorInput("事件名，如：国庆节") { Margin = new Thickness(0, 0, 0, 10) };
        titleInput.EnterPressed += () =>
        {
            submitNew();
        };
        composerStack.Children.Add(titleInput);

        datePick = new DatePicker
        {
            SelectedDate = DateTime.Today,
            Height = 34,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = EditorInput.FormRowBackground,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(0, 0, 0, 10)
        };
        datePick.Foreground = (Brush)FindResource("Text.Primary");
        composerStack.Children.Add(datePick);

        composer.Child = composerStack;
        card.Content.Children.Add(listBorder);
        card.Content.Children.Add(composer);
        card.Content.Children.Add(new TextBlock { Height = 14 });
        refreshCards();
        card.Loaded += (_, _) => titleInput.Focus();
        Attach(card, 300, 120, 800, 800);
    }

#if STICKY_NOTE_CARD_EDITOR // another copy of OpenStickyNoteEditor; the one in SonomaWidget.NoteClockBattery.cs is built
    /// <summary>
    /// Edits the note's title, content, colour and size with a live preview. Nothing reaches the
    /// document until Apply is clicked.
    /// </summary>
    void OpenStickyNoteEditor()
    {
        const string NoteFont = "Segoe UI, 'Microsoft YaHei UI'";
        // The setting is split on '|' and the first four parts become the colour swatches below.
        // It must yield at least four parts, or the options array throws.
        string[] noteSettings = DefaultConfiguration.SettingsFileName.Split('|');
        // Only an empty string falls back to the default colour. A null NoteColor does not match
        // the { Length: 0 } pattern and is kept as is.
        string selected = _document.NoteColor is { Length: 0 } ? DefaultConfiguration.DefaultDocument.NoteColor : _document.NoteColor;
        List<Border> ringList = [];
        Border? preview = null;

        double selectedSize = _document.NoteFontSize;
        List<(Button, double)> sizeChips = [];

        var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        var previewTitle = new TextBlock
        {
            Text = DefaultConfiguration.DefaultDocument.NoteTitle,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = _white,
            FontFamily = new FontFamily(NoteFont),
            Margin = new Thickness(0, 0, 0, 6),
            TextWrapping = TextWrapping.Wrap
        };
        var previewContent = new TextBlock
        {
            Text = _document.NoteContent,
            FontSize = _document.NoteFontSize,
            Foreground = _white,
            FontFamily = new FontFamily(NoteFont),
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 19,
            MinHeight = 42,
            MaxHeight = 92
        };
        titleStack.Children.Add(previewTitle);
        titleStack.Children.Add(previewContent);

        preview = new Border
        {
            Background = BrushOf(selected),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 14),
            MinHeight = 104,
            Child = titleStack
        };
        var card = new EditorCard(() => _editor = null, "编辑便签");
        card.Content.Children.Add(preview);

        var titleInput = new EditorInput(DefaultConfiguration.DefaultDocument.NoteTitle) { Margin = new Thickness(0, 0, 0, 8) };
        titleInput.TextChanged += (_, _) => previewTitle.Text = titleInput.Text;
        card.Content.Children.Add(FormRow("标题", titleInput, withSeparator: true));

        var contentInput = new EditorInput(DefaultConfiguration.DefaultDocument.NoteContent, multiline: true)
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 96,
            Margin = new Thickness(0, 0, 0, 8)
        };
        contentInput.TextChanged += (_, _) => previewContent.Text = contentInput.Text;
        card.Content.Children.Add(FormRow("内容", contentInput, withSeparator: true));

        WrapPanel colorRow = new() { Orientation = Orientation.Horizontal };
        (string hex, Brush brush)[] options =
        [
            (noteSettings[0], BrushOf(noteSettings[0])),
            (noteSettings[1], BrushOf(noteSettings[1])),
            (noteSettings[2], BrushOf(noteSettings[2])),
            (noteSettings[3], BrushOf(noteSettings[3]))
        ];
        foreach ((string hex, Brush brush) in options)
        {
            string hexRef = hex;
            Border ring = new()
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(2),
                BorderBrush = hexRef.Equals(selected, StringComparison.OrdinalIgnoreCase) ? FindResource("Accent.Brush") as Brush : Brushes.Transparent,
                Margin = new Thickness(0, 4, 8, 4),
                Background = hexRef.Equals("#FFD6D6D6", StringComparison.OrdinalIgnoreCase) ? BrushOf("#F3F3F3") : brush,
                Cursor = System.Windows.Input.Cursors.Hand,
                SnapsToDevicePixels = true
            };
            ringList.Add(ring);
            Border ringRef = ring;
            ring.MouseUp += (_, _) =>
            {
                selected = hexRef;
                foreach (Border b in ringList)
                {
                    b.BorderBrush = Brushes.Transparent;
                }
                ringRef.BorderBrush = (Brush)Application.Current.FindResource("Accent.Brush");
                // The preview's background passes through ClearGlassService here, while the
                // initial preview uses BrushOf directly.
                preview!.Background = ClearGlassService.Background(BrushOf(hexRef), "OpenStickyNoteEditor:preview.Background:BrushOf(hexRef)");
            };
            colorRow.Children.Add(ring);
        }
        card.Content.Children.Add(FormRow("颜色（Shift+C/B/G/Y）", colorRow, withSeparator: true));

        // Font size chips
        WrapPanel sizeRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        (double, string)[] sizeOptions = [(11, "小"), (13, "标准"), (15, "大"), (17, "特大")];
        foreach ((double s, string label) in sizeOptions)
        {
            double capturedSize = s;
            var chipBorder = new FrameworkElementFactory(typeof(Border));
            chipBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            chipBorder.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            chipBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            chipBorder.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            var chipPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            chipPresenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            chipPresenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            chipBorder.AppendChild(chipPresenter);
            var chip = new Button
            {
                Content = new TextBlock
                {
                    Text = label,
                    FontFamily = new FontFamily(NoteFont),
                    FontSize = 11
                },
                Height = 26,
                MinWidth = 50,
                Padding = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(0, 0, 6, 0),
                FontWeight = capturedSize == _document.NoteFontSize ? FontWeights.Bold : FontWeights.Normal,
                FocusVisualStyle = null,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Template = new ControlTemplate(typeof(Button))
                {
                    VisualTree = chipBorder
                }
            };

            Button capturedChip = chip;
            chip.Click += (_, _) =>
            {
                selectedSize = capturedSize;
                previewContent.FontSize = capturedSize;
                foreach ((Button b, double _) in sizeChips)
                {
                    // Every chip is reset through resource references so it follows theme changes.
                    // Only then is the clicked chip highlighted.
                    b.SetResourceReference(Control.BackgroundProperty, "Card.Background");
                    b.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
                }
                capturedChip.SetResourceReference(Control.BackgroundProperty, "Accent.Brush");
                // The clicked chip's foreground is a fixed white rather than a resource reference.
                // The next click resets it.
                capturedChip.Foreground = Brushes.White;
            };
            sizeChips.Add((chip, capturedSize));
            sizeRow.Children.Add(chip);
        }
        card.Content.Children.Add(FormRow("字体大小", sizeRow, withSeparator: false));

        EditorActionButton close = new("关闭");
        close.Click += (_, _) =>
        {
            _editor?.Close();
        };
        EditorActionButton apply = new("应用", isDestructive: false);
        apply.Click += (_, _) =>
        {
            // Change reports success as a bool, and the editor closes only when it succeeds. The
            // title is trimmed, but the content is stored exactly as typed.
            if (Change(document =>
            {
                document.NoteTitle = titleInput.Text.Trim();
                document.NoteContent = contentInput.Text;
                document.NoteColor = selected;
                document.NoteFontSize = selectedSize;
            }))
            {
                _editor?.Close();
            }
        };
        card.Footer.Children.Add(close);
        card.Footer.Children.Add(apply);
        card.Content.Children.Add(new TextBlock { Height = 14 });
        card.Loaded += (_, _) => contentInput.Focus();
        Attach(card, 380, 340);
    }
#endif

    /// <summary>
    /// Daily to-do list. Pending items sit in the main list, done items in a collapsible section,
    /// and deleted items are kept for undo.
    /// </summary>
    void OpenReminders()
    {
        var pendingHost = new StackPanel();
        var doneHost = new StackPanel();
        var doneSection = new Expander { Content = doneHost };
        // Undo stack of deleted reminders with their former indices. The newest is at position 0,
        // and it holds at most 20 entries.
        List<(int Index, ReminderEntry Entry)> undo = [];
        var badge = new Border
        {
            CornerRadius = new CornerRadius(6),
            Background = FindResource("Accent.Brush") as Brush,
            Padding = new Thickness(6, 1, 6, 1),
            Visibility = Visibility.Collapsed
        };
        var totalText = new TextBlock
        {
            FontSize = 11,
            Foreground = _secondary,
            VerticalAlignment = VerticalAlignment.Center
        };

        TextBlock pendingHeader = new()
        {
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = _secondary,
            Margin = new Thickness(4, 0, 0, 8)
        };

        // Rebuilds both lists and all counters from the document. Each Change that succeeds is
        // followed by a call to it.
        void refresh()
        {
            pendingHost.Children.Clear();
            doneHost.Children.Clear();
            int pending = _document.Items.Count(item => !item.Done);

            badge.Child = new TextBlock
            {
                Text = $"剩余 {pending} 项",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            };
            ((badge.Child as TextBlock)!).SetResourceReference(TextBlock.ForegroundProperty, "Accent.Brush");
            totalText.Text = $"共 {_document.Items.Count} 项";
            doneSection.Header = WidgetEditorControls.GroupHeader("已完成", _document.Items.Count - pending);
            pendingHeader.Text = $"未完成 · {pending} 项";

            // With no items, only the empty state shows: the pending header and the done section
            // are hidden.
            if (_document.Items.Count == 0)
            {
                pendingHeader.Visibility = Visibility.Collapsed;
                pendingHost.Children.Add(new EditorEmptyState("📝", "还没有待办\n在下方输入框添加第一条吧"));
                doneSection.Visibility = Visibility.Collapsed;
                return;
            }

            pendingHeader.Visibility = Visibility.Visible;
            // The done section appears only when at least one item is done.
            doneSection.Visibility = _document.Items.Any(item => item.Done) ? Visibility.Visible : Visibility.Collapsed;

            // Pending items first (not done), done items last
            var orderedItems = _document.Items.OrderBy(item => item.Done).ToList();
            foreach (var entry in orderedItems)
            {
                // This is the entry's position in the document list, not in the sorted view. The
                // toggle, delete and edit handlers below all address document.Items by this index.
                int index = _document.Items.IndexOf(entry);
                Border leadingBadge = new()
                {
                    Width = 16,
                    Height = 16,
                    CornerRadius = new CornerRadius(8),
                    BorderThickness = new Thickness(1.4),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(entry.Done ? (byte)0x55 : (byte)0xBB, 0x80, 0x80, 0x80)),
                    Background = SydaFen.Services.Appearance.ClearGlassService.Background(entry.Done ? new SolidColorBrush(Color.FromArgb(0x40, 0x80, 0x80, 0x80)) : Brushes.Transparent, "OpenReminders:Background:entry.Done ? new SolidColorBrush(Color.FromArgb(0x40, 0x80, 0x80, 0x80)) : Brushes.Transparent"),
                    Child = !entry.Done ? null : new TextBlock
                    {
                        Text = "✓",
                        FontSize = 10,
                        FontWeight = FontWeights.Bold,
                        Foreground = _white,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };

                var pop = new ScaleTransform(1, 1);
                leadingBadge.RenderTransform = pop;
                leadingBadge.RenderTransformOrigin = new Point(0.5, 0.5);

                Button actionButton = ActionButton(leadingBadge, entry.Done ? "设为未完成" : $"完成：{entry.Text}", () =>
                {
                    // When the toggle fails, no animation or rebuild happens.
                    if (!Change(document => document.Items[index].Done = !document.Items[index].Done))
                    {
                        return;
                    }
                    var animation = new System.Windows.Media.Animation.DoubleAnimation(1, 1.25, TimeSpan.FromMilliseconds(75)) { AutoReverse = true, EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
                    pop.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
                    pop.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
                    refresh();
                });
                actionButton.MinHeight = 26;
                var item = new EditorListItem(actionButton, entry.Text, null, true, false, entry.Done, "删除待办", 32, null);
                item.ContextMenu = BuildPomodoroMenu(entry.Text);
                item.DeleteRequested += () =>
                {
                    // The entry is captured before removal so it can be pushed onto the undo
                    // stack.
                    var removed = entry;
                    if (Change(document => document.Items.RemoveAt(index)))
                    {
                        // The newest deletion goes to the front. Once the stack passes 20, the
                        // oldest entry at the end is dropped.
                        undo.Insert(0, (index, removed));
                        if (undo.Count > 20)
                        {
                            undo.RemoveAt(undo.Count - 1);
                        }
                        refresh();
                    }
                };
                item.TextEdited += (t) =>
                {
                    if (Change(document => document.Items[index].Text = t))
                    {
                        refresh();
                    }
                };

                if (entry.Done)
                {
                    doneHost.Children.Add(item);
                }
                else
                {
                    pendingHost.Children.Add(item);
                }
            }

            // Show "所有待办已完成" if no pending items remain
            if (_document.Items.All(item => item.Done) && _document.Items.Count > 0)
            {
                // Shown only when every item is done. An empty list has already returned above.
                var allDoneHint = new TextBlock
                {
                    Text = "今日待办已全部完成 ✨",
                    FontSize = 11.5,
                    Margin = new Thickness(4, 4, 0, 4)
                };
                allDoneHint.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
                pendingHost.Children.Add(allDoneHint);
            }
        }

        var card = new EditorCard(() => _editor = null, "今日必做事项");
        // Only pending items go inside this border. Done items live in the expander added after
        // it.
        var listBorder = EditorListItem.CreateListBorder(pendingHost);

        var input = new EditorInput("添加复核待办...") { Margin = new Thickness(0, 0, 0, 10) };

        Action submitNew = () =>
        {
            string value = input.Text.Trim();
            if (value.Length == 0)
            {
                return;
            }

            // Input that is blank after trimming adds nothing.
            if (Change(document => document.Items.Add(new ReminderEntry { Text = value })))
            {
                input.Clear();
                refresh();
                input.Focus();
            }
        };
        // Restores the most recently deleted reminder. It does nothing when the undo stack is
        // empty.
        void handleUndoReminderShortcut()
        {
            if (undo.Count == 0)
            {
                return;
            }

            var restore = undo[0];
            int idx = restore.Index;
            var restored = restore.Entry;
            undo.RemoveAt(0);
            // The list may have shrunk since the delete, so the saved index is clamped to the
            // current count. For example, an item removed at 5 from a list that now has 3 items
            // goes back in at 3, the end.
            if (Change(document => document.Items.Insert(Math.Min(idx, document.Items.Count), restored)))
            {
                refresh();
            }
        }

        input.EnterPressed += () =>
        {
            submitNew();
        };
        card.Content.Children.Add(listBorder);
        card.Content.Children.Add(doneSection);
        card.Content.Children.Add(input);
        card.Content.Children.Add(new TextBlock { Height = 14 });
        refresh();
        // Focus is set on Loaded because an element cannot take keyboard focus before it is in the
        // visual tree.
        card.Loaded += (_, _) => input.Focus();
        // PreviewKeyDown runs before the input box sees the key, so Ctrl+Z restores a deleted
        // reminder instead of undoing typed text.
        card.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Z && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                handleUndoReminderShortcut();
                e.Handled = true;
            }
        };
        Attach(card, 340, 120, 1080, 560);
    }
}
