/*
 * Hosts a resizable desktop to-do list. Its entries live in an in-memory list that is mirrored in
 * two places: the widget instance's Payload, as JSON, and a shared task store when the app exposes
 * one. The constructor loads the Payload. If the store exists, the constructor then replaces that
 * data with the store's contents and subscribes to the store's Changed event. Every edit (add,
 * toggle, priority change, delete, clear) updates the local entry, sends the same change to the
 * task store by Id, rebuilds the whole visible view from the list and restarts a 600 ms save
 * timer. The view is either a flat scrolling list or a two-by-two priority grid, switched by a
 * header button shown only at the largest size preset, and Dispose unsubscribes from the store and
 * writes the Payload at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using SydaFen.Models;
using SydaFen.Services.Appearance;

namespace SydaFen.Views.Widgets;

/// <summary>
/// 桌面待办清单小组件，支持调整尺寸；WidgetInstance.Payload 保存条目列表的 JSON。
/// </summary>
public sealed class TodoWidget : UserControl, IDisposable, IWidgetSizeAware
{
    // ── 静态颜色 ──────────────────────────────────────────────────
    private static readonly Color AccentColor = Color.FromRgb(0x0A, 0x84, 0xFF); // #0A84FF
    private static readonly Color DelColor    = Color.FromRgb(0xFF, 0x6B, 0x6B); // #FF6B6B

    // 优先级象限对应颜色
    private static readonly Color ColorQ1 = Color.FromRgb(0xFF, 0x45, 0x3A); // 第I象限 重要且紧急 (红)
    /// <summary>
    /// These quadrant colours are shared by the small priority dot on each row and by the tint,
    /// border and title of the matching matrix card, so changing one colour changes both places.
    /// </summary>
    private static readonly Color ColorQ2 = Color.FromRgb(0xFF, 0x9F, 0x0A); // 第II象限 重要不紧急 (橙)
    private static readonly Color ColorQ3 = Color.FromRgb(0x0A, 0x84, 0xFF); // 第III象限 紧急不重要 (蓝)
    private static readonly Color ColorQ4 = Color.FromRgb(0x8E, 0x8E, 0x93); // 第IV象限 普通 (灰)

    // ── 内部数据类 ──────────────────────────────────────────────
    private sealed class TodoEntry
    {
        /// <summary>
        /// A fresh Guid is only the default; entries read from JSON or copied from the task store
        /// overwrite it with their stored Id, which is the key passed to every task store call.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Text { get; set; } = string.Empty;
        public bool Done { get; set; }
        /// <summary>
        /// New entries, and entries whose JSON omits this field, start in the Normal quadrant.
        /// </summary>
        public TaskPriority Priority { get; set; } = TaskPriority.Normal;
    }

    /// <summary>
    /// Wrapper serialized into WidgetInstance.Payload, so the stored JSON is an object holding a
    /// single Items array.
    /// </summary>
    private sealed class TodoPayload
    {
        public List<TodoEntry> Items { get; set; } = new();
    }

    // ── 实例字段 ──────────────────────────────────────────────────
    private readonly WidgetInstance _instance;
    /// <summary>
    /// The list every view is drawn from; rows capture references to these entries, so handlers
    /// change entries in place and then rebuild.
    /// </summary>
    private readonly List<TodoEntry> _items = new();
    /// <summary>
    /// Restarted by QueueSave and stopped by Save, so it fires at most once per burst of edits.
    /// </summary>
    private readonly DispatcherTimer _saveDebounce;
    /// <summary>
    /// False shows the scrolling list in Row 1; true shows the four-quadrant grid in that same row
    /// instead.
    /// </summary>
    private bool _isMatrixView;

    // ── UI 控件 ──────────────────────────────────────────────────
    private readonly TextBlock   _title;
    /// <summary>
    /// Shows done/total, or nothing when the list is empty.
    /// </summary>
    private readonly TextBlock   _counter;
    private readonly Button      _clearBtn;
    private readonly Button      _viewModeBtn;
    private readonly ScrollViewer _scroller;
    private readonly StackPanel  _list;
    private readonly Grid        _matrixGrid;
    private readonly TextBox     _input;
    private readonly TextBlock   _hint;
    private readonly Button      _addBtn;
    /// <summary>
    /// Track and fill form the progress bar; the fill's Width is the track's ActualWidth times the
    /// ratio kept in the fill's Tag.
    /// </summary>
    private readonly Border      _progressTrack;
    private readonly Border      _progressFill;
    private readonly Grid        _root;
    private int _currentPreset;

    // ── 构造 ──────────────────────────────────────────────────────
    public TodoWidget(WidgetInstance instance)
    {
        _instance = instance;
        // Load runs before any control exists and only fills _items; nothing is drawn until
        // RebuildView near the end of the constructor.
        Load();

        // 标题
        _title = new TextBlock
        {
            Text              = "待办清单",
            FontSize          = 13,
            FontWeight        = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A resource reference keeps the brush tied to the key, so a theme change restyles the
        // title without rebuilding.
        _title.SetResourceReference(TextBlock.ForegroundProperty, "Widget.Text.Primary");

        _counter = new TextBlock
        {
            FontSize          = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _counter.SetResourceReference(TextBlock.ForegroundProperty, "Widget.Text.Secondary");

        // 视图模式切换按钮 (清单/矩阵)
        _viewModeBtn = new Button
        {
            Width             = 22,
            Height            = 22,
            FontSize          = 11,
            Content           = "⊞",
            Background        = ClearGlassService.Background<SolidColorBrush>(Brushes.Transparent, "TodoWidget:Background:Brushes.Transparent"),
            BorderThickness   = new Thickness(0),
            Cursor            = Cursors.Hand,
            Focusable         = false,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity           = 0.65,
            ToolTip           = "切换四象限 / 清单视图",
            Visibility        = Visibility.Collapsed,
        };
        // The content-only template drops the default button chrome, so only the glyph is drawn
        // and hover feedback comes from the Opacity handlers below.
        _viewModeBtn.Template = ContentOnlyTemplate();
        _viewModeBtn.MouseEnter += (_, _) => _viewModeBtn.Opacity = 1.0;
        _viewModeBtn.MouseLeave += (_, _) => _viewModeBtn.Opacity = 0.65;
        _viewModeBtn.Click += (_, _) => ToggleViewMode();

        // 列表区（加 ScrollViewer 包裹，使超出时可滚动）
        _list = new StackPanel();
        // Vertical scrolling appears only when rows overflow; horizontal scrolling is disabled, so
        // the width stays constrained and long entry text wraps.
        _scroller = new ScrollViewer
        {
            Content                    = _list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable                  = false,
        };

        // 四象限视图区
        _matrixGrid = new Grid
        {
            Visibility = Visibility.Collapsed,
            Margin     = new Thickness(4, 2, 4, 2),
        };
        // Two equal star rows and two equal star columns split the matrix into four equal cells.
        _matrixGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _matrixGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _matrixGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _matrixGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // 进度条
        _progressFill = new Border
        {
            Height              = 4,
            CornerRadius        = new CornerRadius(2),
            Background          = ClearGlassService.Background<SolidColorBrush>(new SolidColorBrush(AccentColor), "TodoWidget:Background:new SolidColorBrush(AccentColor)"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Width               = 0,
        };
        // The track starts collapsed; ApplySize shows it only at the big preset.
        _progressTrack = new Border
        {
            Height       = 4,
            CornerRadius = new CornerRadius(2),
            Child        = _progressFill,
            Visibility   = Visibility.Collapsed,
        };
        _progressTrack.SetResourceReference(Border.BackgroundProperty, "Widget.Track.Brush");

        // 输入框（无边框，背景 track）
        _input = new TextBox
        {
            BorderThickness           = new Thickness(0),
            FontSize                  = 12,
            Padding                   = new Thickness(8, 5, 8, 5),
            VerticalContentAlignment  = VerticalAlignment.Center,
        };
        _input.SetResourceReference(TextBox.BackgroundProperty, "Widget.Track.Brush");
        _input.SetResourceReference(TextBox.ForegroundProperty, "Widget.Text.Primary");
        // The caret brush is looked up once here rather than bound by resource reference, so it
        // keeps the brush found at construction, or null if the key is not found at that point.
        _input.CaretBrush = TryFindResource("Widget.Text.Primary") as Brush;
        // Enter in the box adds the entry, the same as clicking the add button.
        _input.KeyDown += OnInputKeyDown;

        // 占位提示
        _hint = new TextBlock
        {
            Text                = "添加新待办，按回车",
            FontSize            = 12,
            Margin              = new Thickness(8, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment   = VerticalAlignment.Center,
            IsHitTestVisible    = false,
        };
        _hint.SetResourceReference(TextBlock.ForegroundProperty, "Widget.Text.Secondary");

        // 添加按钮（圆角 ControlTemplate）
        _addBtn = new Button
        {
            Content                 = "+",
            Width                   = 30,
            FontSize                = 15,
            FontWeight              = FontWeights.SemiBold,
            Foreground              = Brushes.White,
            Background              = ClearGlassService.Background<SolidColorBrush>(new SolidColorBrush(AccentColor), "TodoWidget:Background:new SolidColorBrush(AccentColor)"),
            BorderThickness         = new Thickness(0),
            Cursor                  = Cursors.Hand,
            Focusable               = false,
            VerticalAlignment       = VerticalAlignment.Center,
            Padding                 = new Thickness(0),
            Template                = MakeAddBtnTemplate(),
        };
        _addBtn.Click += (_, _) => AddFromInput();

        // 输入区（TextBox + 占位 TextBlock 覆盖）
        var inputGrid = new Grid { VerticalAlignment = VerticalAlignment.Center };
        inputGrid.Children.Add(_input);
        // The hint is added after the TextBox, so it draws on top; because it is not hit-test
        // visible, clicks pass through to the TextBox underneath.
        inputGrid.Children.Add(_hint);
        // The hint shows only while the box is empty and unfocused, so these three events cover
        // every change to either condition.
        _input.GotFocus    += (_, _) => UpdateHintVisibility();
        _input.LostFocus   += (_, _) => UpdateHintVisibility();
        _input.TextChanged += (_, _) => UpdateHintVisibility();

        // ── 根布局 ─────────────────────────────────────────────────
        // Row 0: 标题栏
        // Row 1: 列表 (*)
        // Row 2: 进度条
        // Row 3: 输入区
        _root = new Grid();
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });               // Row 0
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Row 1
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });               // Row 2
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });               // Row 3

        // Row 0: 标题栏（DockPanel：左侧标题，右侧计数 + 清空按钮）
        var headerPanel = new DockPanel { Margin = new Thickness(12, 10, 12, 4) };
        // Right-docked children stack inward in the order added: the clear button sits far right,
        // then the view toggle, then the counter, and the title, added last, fills the rest.
        _clearBtn = MakeClearButton();
        DockPanel.SetDock(_clearBtn, Dock.Right);
        headerPanel.Children.Add(_clearBtn);
        DockPanel.SetDock(_viewModeBtn, Dock.Right);
        headerPanel.Children.Add(_viewModeBtn);
        DockPanel.SetDock(_counter, Dock.Right);
        headerPanel.Children.Add(_counter);
        headerPanel.Children.Add(_title); // DockPanel 最后子元素填充剩余空间
        Grid.SetRow(headerPanel, 0);
        _root.Children.Add(headerPanel);

        // Row 1: 列表
        _scroller.Margin = new Thickness(6, 0, 6, 0);
        Grid.SetRow(_scroller, 1);
        _root.Children.Add(_scroller);

        // Row 1 (alternate): 矩阵网格
        Grid.SetRow(_matrixGrid, 1);
        _root.Children.Add(_matrixGrid);

        // Row 2: 进度条
        _progressTrack.Margin = new Thickness(12, 6, 12, 0);
        Grid.SetRow(_progressTrack, 2);
        _root.Children.Add(_progressTrack);

        // Row 3: 输入区
        var inputArea = new Grid { Margin = new Thickness(10, 6, 10, 10) };
        inputArea.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inputArea.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inputGrid.Margin = new Thickness(0, 0, 6, 0);
        Grid.SetColumn(inputGrid, 0);
        inputArea.Children.Add(inputGrid);
        Grid.SetColumn(_addBtn, 1);
        inputArea.Children.Add(_addBtn);
        Grid.SetRow(inputArea, 3);
        _root.Children.Add(inputArea);

        Content = _root;

        // 进度条：需要等 layout 完成后才能获得宽度
        _progressTrack.SizeChanged += (_, _) => ApplyProgressWidth();

        // Edits call QueueSave, which restarts this timer; Save runs on the first tick, 600 ms
        // after the last edit, and stops the timer itself, so each burst of edits writes once.
        _saveDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _saveDebounce.Tick += (_, _) => Save();

        // 监听 TaskStore 变化，自动同步数据
        if (App.CurrentApp?.TaskStore != null)
        {
            // When the store exists, its contents replace whatever Load put in _items, so the
            // Payload supplies entries only when there is no task store.
            App.CurrentApp.TaskStore.Changed += OnTaskStoreChanged;
            SyncFromTaskStore();
        }

        RebuildView();
        // ApplySize runs after the first build. The list view is active at construction, so it
        // never toggles the view here; it only sets fonts, the add button width and which header
        // and progress elements are visible.
        ApplySize(instance.SizePreset);
    }

    private void OnTaskStoreChanged()
    {
        // BeginInvoke queues the sync and rebuild on the widget's dispatcher, so the controls are
        // touched on their own thread whichever thread raises Changed.
        Dispatcher.BeginInvoke(() =>
        {
            SyncFromTaskStore();
            RebuildView();
        });
    }

    private void SyncFromTaskStore()
    {
        if (App.CurrentApp?.TaskStore == null) return;
        // The local list is rebuilt from scratch: Title becomes Text, IsCompleted becomes Done,
        // and the store's Id is kept so later edits address the same task. No save is queued, so
        // the Payload catches up on the next edit or on Dispose.
        var active = App.CurrentApp.TaskStore.GetAll();
        _items.Clear();
        foreach (var t in active)
        {
            _items.Add(new TodoEntry
            {
                Id = t.Id,
                Text = t.Title,
                Done = t.IsCompleted,
                Priority = t.Priority,
            });
        }
    }

    // ── 交互：切换视图模式 ──
    private void ToggleViewMode()
    {
        // Flips the mode, swaps the title, glyph, tooltip and which Row 1 element is visible, then
        // rebuilds the view now shown.
        _isMatrixView = !_isMatrixView;
        _title.Text = _isMatrixView ? "任务矩阵 (四象限)" : "待办清单";
        _viewModeBtn.Content = _isMatrixView ? "☰" : "⊞";
        _viewModeBtn.ToolTip = _isMatrixView ? "切换为清单视图" : "切换为四象限视图";
        _scroller.Visibility = _isMatrixView ? Visibility.Collapsed : Visibility.Visible;
        _matrixGrid.Visibility = _isMatrixView ? Visibility.Visible : Visibility.Collapsed;
        RebuildView();
    }

    private void RebuildView()
    {
        // Only the visible view is rebuilt, which is why ToggleViewMode must rebuild after
        // switching; the counter and progress bar are refreshed in both modes.
        if (_isMatrixView) RebuildMatrix();
        else RebuildList();
        UpdateCounter();
    }

    // ── 持久化 ──
    private void Load()
    {
        try
        {
            // A blank Payload leaves _items empty.
            if (!string.IsNullOrWhiteSpace(_instance.Payload))
            {
                var payload = JsonSerializer.Deserialize<TodoPayload>(_instance.Payload);
                // Null entries and entries with empty text are skipped; if deserializing throws,
                // the catch below leaves _items empty and the widget still starts.
                if (payload?.Items != null)
                    _items.AddRange(payload.Items.Where(i => i != null && i.Text.Length > 0));
            }
        }
        catch { /* 容错 */ }
    }

    private void Save()
    {
        // Stopping first means a direct call, such as the one from Dispose, also cancels any
        // pending debounced save.
        _saveDebounce.Stop();
        try
        {
            // The live _items list is serialized as it is, then the app-wide settings are saved;
            // failures are ignored, and the next edit queues another attempt.
            _instance.Payload = JsonSerializer.Serialize(new TodoPayload { Items = _items });
            App.CurrentApp?.SaveSettings();
        }
        catch { /* 容错 */ }
    }

    private void QueueSave()
    {
        // Stop then Start resets the interval: edits at 0 ms and at 400 ms give a single save at
        // about 1000 ms.
        _saveDebounce.Stop();
        _saveDebounce.Start();
    }

    // ── 清单视图渲染 ──
    private void RebuildList()
    {
        // Every row is recreated on each rebuild rather than patched, so each row's handlers refer
        // to the current entries.
        _list.Children.Clear();
        foreach (var item in _items)
            _list.Children.Add(BuildRow(item));
    }

    // ── 矩阵视图渲染 ──
    private void RebuildMatrix()
    {
        _matrixGrid.Children.Clear();

        // Cards sit with important-and-urgent top left, important top right, urgent bottom left
        // and normal bottom right. Each card filters _items itself, so an entry appears only in
        // the card whose priority matches exactly.
        _matrixGrid.Children.Add(BuildQuadrantCard("重要且紧急",      ColorQ1, TaskPriority.UrgentImportant, 0, 0));
        _matrixGrid.Children.Add(BuildQuadrantCard("重要不紧急",      ColorQ2, TaskPriority.Important,       0, 1));
        _matrixGrid.Children.Add(BuildQuadrantCard("紧急不重要",      ColorQ3, TaskPriority.Urgent,          1, 0));
        _matrixGrid.Children.Add(BuildQuadrantCard("不紧急不重要",      ColorQ4, TaskPriority.Normal,          1, 1));
    }

    private Border BuildQuadrantCard(string title, Color color, TaskPriority priority, int row, int col)
    {
        // The tint uses alpha 20 and the border alpha 45 out of 255 over the quadrant colour, so
        // each card shows a faint wash behind its rows.
        var card = new Border
        {
            Background      = ClearGlassService.Background<SolidColorBrush>(new SolidColorBrush(Color.FromArgb(20, color.R, color.G, color.B)), "BuildQuadrantCard:Background:new SolidColorBrush(Color.FromArgb(20, color.R, color.G, color.B))"),
            BorderBrush     = new SolidColorBrush(Color.FromArgb(45, color.R, color.G, color.B)),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(8),
            Margin          = new Thickness(3),
        };
        Grid.SetRow(card, row);
        Grid.SetColumn(card, col);

        var innerGrid = new Grid();
        innerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        innerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var titleText = new TextBlock
        {
            Text       = title,
            FontSize   = 10.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(color),
            Margin     = new Thickness(6, 4, 6, 2),
        };
        Grid.SetRow(titleText, 0);
        innerGrid.Children.Add(titleText);

        var listPanel = new StackPanel();
        // Each quadrant keeps the order of _items, and its rows are compact, with smaller text and
        // margins.
        var filtered = _items.Where(i => i.Priority == priority).ToList();
        foreach (var item in filtered)
        {
            var row2 = BuildRow(item, compact: true);
            listPanel.Children.Add(row2);
        }

        // Each card scrolls on its own once its rows exceed the card's share of the grid.
        var scroller = new ScrollViewer
        {
            Content                       = listPanel,
            VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        Grid.SetRow(scroller, 1);
        innerGrid.Children.Add(scroller);

        card.Child = innerGrid;
        return card;
    }

    private Border BuildRow(TodoEntry item, bool compact = false)
    {
        var text = new TextBlock
        {
            Text              = item.Text,
            FontSize          = compact ? 11 : 12,
            TextWrapping      = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin            = new Thickness(4, 2, 4, 2),
        };
        // Completed text is struck through and drawn in white at reduced alpha instead of
        // following the theme brush.
        if (item.Done)
        {
            text.TextDecorations = TextDecorations.Strikethrough;
            var white = Colors.White;
            // Alpha is 255 × clamp(WidgetTextOpacity × 0.45, 0.15, 1.0). An opacity of 1.0 gives
            // 0.45, so alpha 115; an opacity of 0.2 gives 0.09, clamped to 0.15, so alpha 38.
            byte a = (byte)Math.Round(255 * Math.Clamp(AppearanceService.WidgetTextOpacity * 0.45, 0.15, 1.0));
            text.Foreground = new SolidColorBrush(Color.FromArgb(a, white.R, white.G, white.B));
        }
        else
        {
            text.SetResourceReference(TextBlock.ForegroundProperty, "Widget.Text.Primary");
        }

        // 左侧操作按钮
        var toggleBtn = BuildCheckCircle(item);
        var priBtn    = BuildPriorityDot(item);

        // 右侧删除按钮
        var delBtn = new Button
        {
            Content         = "✕",
            Width           = 18,
            Height          = 18,
            FontSize        = 9,
            Foreground      = new SolidColorBrush(DelColor),
            Background      = ClearGlassService.Background<SolidColorBrush>(Brushes.Transparent, "BuildRow:Background:Brushes.Transparent"),
            BorderThickness = new Thickness(0),
            Cursor          = Cursors.Hand,
            Focusable       = false,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity         = 0.45,
            ToolTip         = "删除",
            Template        = ContentOnlyTemplate(),
        };
        // Removes the entry by reference from the local list and by Id from the task store, then
        // redraws and queues a save; the context menu's delete item repeats these steps.
        delBtn.Click += (_, _) =>
        {
            _items.Remove(item);
            App.CurrentApp?.TaskStore?.Delete(item.Id);
            RebuildView();
            QueueSave();
        };

        // 行容器：| 优先级 | 复选圈 | 文本(*) | 删除 |
        var rowGrid = new Grid { Margin = new Thickness(compact ? 2 : 6, 2, compact ? 2 : 6, 2) };
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // 优先级按钮
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // 复选圈
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // 文本
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // 删除按钮

        Grid.SetColumn(priBtn, 0);
        rowGrid.Children.Add(priBtn);
        Grid.SetColumn(toggleBtn, 1);
        rowGrid.Children.Add(toggleBtn);
        Grid.SetColumn(text, 2);
        rowGrid.Children.Add(text);
        Grid.SetColumn(delBtn, 3);
        rowGrid.Children.Add(delBtn);

        var border = new Border
        {
            Background      = ClearGlassService.Background<SolidColorBrush>(Brushes.Transparent, "BuildRow:Background:Brushes.Transparent"),
            CornerRadius    = new CornerRadius(6),
            Padding         = new Thickness(2, 1, 2, 1),
            Child           = rowGrid,
        };

        // The hover highlight is a translucent grey with alpha 18, set back to transparent when
        // the pointer leaves.
        border.MouseEnter += (_, _) => border.Background = ClearGlassService.Background<SolidColorBrush>(new SolidColorBrush(Color.FromArgb(18, 128, 128, 128)), "BuildRow:border.Background:new SolidColorBrush(Color.FromArgb(18, 128, 128, 128))");
        border.MouseLeave += (_, _) => border.Background = ClearGlassService.Background<SolidColorBrush>(Brushes.Transparent, "BuildRow:border.Background:Brushes.Transparent");
        // Each row gets its own context menu, so the menu's handlers close over this entry.
        border.ContextMenu = BuildItemContextMenu(item);
        return border;
    }

    private ContextMenu BuildItemContextMenu(TodoEntry item)
    {
        var menu = new ContextMenu();

        // Pomodoro option
        var pomodoroMi = new MenuItem { Header = "⏱\uFE0F 开始番茄钟专注此任务" };
        // Passes the entry's Id and current text to the pomodoro timer; this item does not change
        // the entry itself.
        pomodoroMi.Click += (_, _) => App.CurrentApp?.Pomodoro.SetCurrentTask(item.Id, item.Text);
        menu.Items.Add(pomodoroMi);

        menu.Items.Add(new Separator());

        // 归类象限 selector
        var priorityMenu = new MenuItem { Header = "🏷\uFE0F 设置优先级 (象限)" };

        // Builds one checkable item per quadrant. The check mark shows the priority at the moment
        // the menu was built, and rows and menus are recreated on every rebuild.
        void AddPriorityOption(string name, TaskPriority p)
        {
            var mi = new MenuItem
            {
                Header    = name,
                IsChecked = item.Priority == p
            };
            mi.Click += (_, _) =>
            {
                // The local entry changes before the store call, so the rebuild below moves the
                // row to its new quadrant even when there is no store.
                item.Priority = p;
                App.CurrentApp?.TaskStore?.ChangePriority(item.Id, p);
                RebuildView();
                QueueSave();
            };
            priorityMenu.Items.Add(mi);
        }

        AddPriorityOption("🔴 重要且紧急 (第 I 象限)", TaskPriority.UrgentImportant);
        AddPriorityOption("🟡 重要不紧急 (第 II 象限)", TaskPriority.Important);
        AddPriorityOption("🔵 紧急不重要 (第 III 象限)", TaskPriority.Urgent);
        AddPriorityOption("⚪ 普通任务 (第 IV 象限)", TaskPriority.Normal);

        menu.Items.Add(priorityMenu);

        // Delete option
        var deleteMi = new MenuItem { Header = "🗑\uFE0F 删除" };
        deleteMi.Click += (_, _) =>
        {
            _items.Remove(item);
            App.CurrentApp?.TaskStore?.Delete(item.Id);
            RebuildView();
            QueueSave();
        };
        menu.Items.Add(deleteMi);

        return menu;
    }

    private Button BuildPriorityDot(TodoEntry item)
    {
        // Any priority other than the three named ones is drawn grey, like Normal.
        Color c = item.Priority switch
        {
            TaskPriority.UrgentImportant => ColorQ1,
            TaskPriority.Important       => ColorQ2,
            TaskPriority.Urgent          => ColorQ3,
            _                            => ColorQ4
        };

        var dot = new Ellipse
        {
            Width  = 6,
            Height = 6,
            Fill   = new SolidColorBrush(c),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        };

        var btn = new Button
        {
            Content           = dot,
            Width             = 14,
            Height            = 18,
            Background        = ClearGlassService.Background<SolidColorBrush>(Brushes.Transparent, "BuildPriorityDot:Background:Brushes.Transparent"),
            BorderThickness   = new Thickness(0),
            Cursor            = Cursors.Hand,
            Focusable         = false,
            ToolTip           = $"优先级: {item.Priority} (点击切换)",
            Template          = ContentOnlyTemplate()
        };

        btn.Click += (_, _) =>
        {
            // Each click cycles UrgentImportant → Important → Urgent → Normal → UrgentImportant;
            // any other value jumps to UrgentImportant.
            item.Priority = item.Priority switch
            {
                TaskPriority.UrgentImportant => TaskPriority.Important,
                TaskPriority.Important       => TaskPriority.Urgent,
                TaskPriority.Urgent          => TaskPriority.Normal,
                _                            => TaskPriority.UrgentImportant
            };
            App.CurrentApp?.TaskStore?.ChangePriority(item.Id, item.Priority);
            RebuildView();
            QueueSave();
        };

        return btn;
    }

    // ── 复选圈 ─────────────────────────────────────────────────────
    private Button BuildCheckCircle(TodoEntry item)
    {
        UIElement content;
        // A done entry shows a filled accent circle with a check mark; an open entry shows an
        // outlined ring whose border follows the secondary text brush.
        if (item.Done)
        {
            // 选中态：accent 背景 + 白色 ✓
            var circle = new Border
            {
                Width           = 15,
                Height          = 15,
                CornerRadius    = new CornerRadius(7.5),
                Background      = ClearGlassService.Background<SolidColorBrush>(new SolidColorBrush(AccentColor), "BuildCheckCircle:Background:new SolidColorBrush(AccentColor)"),
                Child           = new TextBlock
                {
                    Text              = "✓",
                    FontSize          = 9.5,
                    FontWeight        = FontWeights.Bold,
                    Foreground        = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center,
                    Margin            = new Thickness(0, -1, 0, 0),
                },
            };
            content = circle;
        }
        else
        {
            // 未选中态：透明背景 + 边框色跟随主题
            var ring = new Border
            {
                Width           = 15,
                Height          = 15,
                CornerRadius    = new CornerRadius(7.5),
                BorderThickness = new Thickness(1.5),
                Background      = ClearGlassService.Background<SolidColorBrush>(Brushes.Transparent, "BuildCheckCircle:Background:Brushes.Transparent"),
            };
            ring.SetResourceReference(Border.BorderBrushProperty, "Widget.Text.Secondary");
            content = ring;
        }

        var btn = new Button
        {
            Width           = 20,
            Height          = 20,
            Background      = ClearGlassService.Background<SolidColorBrush>(Brushes.Transparent, "BuildCheckCircle:Background:Brushes.Transparent"),
            BorderThickness = new Thickness(0),
            Cursor          = Cursors.Hand,
            Focusable       = false,
            VerticalAlignment = VerticalAlignment.Center,
            Content         = content,
            Template        = ContentOnlyTemplate(),
        };
        btn.Click += (_, _) =>
        {
            // The local flag is flipped here and the store is sent a toggle request for the same
            // Id; the rebuild then redraws the row with its new check state and strikethrough.
            item.Done = !item.Done;
            App.CurrentApp?.TaskStore?.ToggleComplete(item.Id);
            RebuildView();
            QueueSave();
        };
        return btn;
    }

    // 用于 Button 按钮的极简模板（只保留内容，无自绘样式）
    private static ControlTemplate ContentOnlyTemplate()
    {
        // The template is only a centred ContentPresenter, so the button's Background, border and
        // default hover and pressed visuals are not drawn.
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = content };
        return template;
    }

    // ── 清空按钮 ──────────────────────────────────────────────────
    private Button MakeClearButton()
    {
        var btn = new Button
        {
            Width                     = 22,
            Height                    = 22,
            FontSize                  = 11,
            Content                   = "🗑",
            Background                = ClearGlassService.Background<SolidColorBrush>(Brushes.Transparent, "MakeClearButton:Background:Brushes.Transparent"),
            BorderThickness           = new Thickness(0),
            Cursor                    = Cursors.Hand,
            Focusable                 = false,
            VerticalAlignment         = VerticalAlignment.Center,
            Opacity                   = 0.55,
            ToolTip                   = "清空全部待办",
            Template                  = ContentOnlyTemplate(),
        };
        btn.MouseEnter += (_, _) => btn.Opacity = 1.0;
        btn.MouseLeave += (_, _) => btn.Opacity = 0.55;
        btn.Click      += (_, _) =>
        {
            // An empty list returns early, so no save is queued.
            if (_items.Count == 0) return;
            // Every entry is deleted from the task store by Id before the local list is cleared.
            foreach (var item in _items)
            {
                App.CurrentApp?.TaskStore?.Delete(item.Id);
            }
            _items.Clear();
            RebuildView();
            QueueSave();
        };
        return btn;
    }

    // ── 计数 ──────────────────────────────────────────────────────
    private void UpdateCounter()
    {
        // Example: 3 done out of 4 gives the text 3/4 and a progress ratio of 0.75.
        int completed = _items.Count(i => i.Done);
        _counter.Text = _items.Count == 0 ? "" : $"{completed}/{_items.Count}";

        double progress = _items.Count == 0 ? 0.0 : (double)completed / _items.Count;
        // The ratio is boxed into Tag so ApplyProgressWidth can reapply it whenever the track's
        // width changes.
        _progressFill.Tag = progress; // 暂存进度
        ApplyProgressWidth();
    }

    private void ApplyProgressWidth()
    {
        // Before the first layout ActualWidth is 0 and the fill stays empty; a 200-pixel track
        // with ratio 0.75 gives a 150-pixel fill. A null Tag counts as 0.
        _progressFill.Width = _progressTrack.ActualWidth * (double)(_progressFill.Tag ?? 0.0);
    }

    // ── 输入 ──────────────────────────────────────────────────────
    private void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            AddFromInput();
            // Marking Enter handled stops the key from being processed further once the entry has
            // been added.
            e.Handled = true;
        }
    }

    private void AddFromInput()
    {
        // Whitespace-only input is ignored; otherwise the trimmed text becomes a new, undone,
        // Normal entry added at the end.
        var text = _input.Text.Trim();
        if (text.Length == 0) return;
        var newItem = new TodoEntry { Id = Guid.NewGuid(), Text = text, Done = false, Priority = TaskPriority.Normal };
        // The store gets a task with the same Id, so later toggle, priority and delete calls from
        // this widget refer to it.
        _items.Add(newItem);

        // 同步到统一任务存储
        App.CurrentApp?.TaskStore?.Add(new TaskItem(
            newItem.Id, text, null, TaskPriority.Normal, null,
            new List<string>(), new List<SubTaskItem>(), null, TimeSpan.Zero,
            false, DateTime.UtcNow, null));

        // Clears the box and re-checks the hint, which stays hidden while the box keeps focus.
        _input.Clear();
        UpdateHintVisibility();
        RebuildView();
        // New entries go at the end, so scrolling to the end keeps the new row in sight in the
        // list view.
        _scroller.ScrollToEnd();
        QueueSave();
    }

    private void UpdateHintVisibility()
    {
        _hint.Visibility = (_input.Text.Length == 0 && !_input.IsKeyboardFocusWithin)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    // 添加（+）按钮用圆角 ContentPresenter 模板
    private static ControlTemplate MakeAddBtnTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        // Binding Background to the templated parent lets the button's own Background fill this
        // rounded border, unlike the content-only template.
        border.SetBinding(Border.BackgroundProperty,
            new System.Windows.Data.Binding("Background")
            { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty,   VerticalAlignment.Center);
        border.AppendChild(content);

        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        return template;
    }

    // ── 尺寸分级显示 ──────────────────────────────────────────────
    public void OnSizeChanged(int preset) => ApplySize(preset);

    private void ApplySize(int preset)
    {
        _currentPreset  = preset;
        // Preset 0 or below is small and 2 or above is big. Preset 1 is the middle size, which
        // uses the normal fonts but hides the progress bar and the view toggle.
        bool isSmall    = preset <= 0;
        bool isBig      = preset >= 2;

        if (isSmall)
        {
            _title.FontSize       = 11.5;
            _input.FontSize       = 11;
            _addBtn.Width         = 26;
            _addBtn.FontSize      = 13;
            _progressTrack.Visibility = Visibility.Collapsed;
            _viewModeBtn.Visibility   = Visibility.Collapsed;
            // The small size drops the grid: an open matrix view is switched back to the list, and
            // the switch also rebuilds it.
            if (_isMatrixView) ToggleViewMode();
        }
        else
        {
            _title.FontSize       = 13;
            _input.FontSize       = 12;
            _addBtn.Width         = 30;
            _addBtn.FontSize      = 15;
            _progressTrack.Visibility = isBig ? Visibility.Visible : Visibility.Collapsed;
            // At the middle size the toggle is hidden, but the current view is left unchanged.
            _viewModeBtn.Visibility   = isBig ? Visibility.Visible : Visibility.Collapsed;
        }

        // Queued at Loaded priority so the fill width is recomputed after layout has applied the
        // visibility and size changes above.
        Dispatcher.BeginInvoke(new Action(ApplyProgressWidth), DispatcherPriority.Loaded);
    }

    public void Dispose()
    {
        if (App.CurrentApp?.TaskStore != null)
        {
            // Unsubscribing stops the store's event from holding this widget through the handler.
            // The save that follows runs at once and also stops any pending debounced save.
            App.CurrentApp.TaskStore.Changed -= OnTaskStoreChanged;
        }
        Save();
    }
}
