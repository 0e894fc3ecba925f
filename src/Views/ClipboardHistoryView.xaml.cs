/*
 * Shows the entries of a ClipboardHistoryService through a filtered ListCollectionView, narrowed
 * by a kind radio button and a search box, with a preview pane for the selected entry. Service
 * status, collection and theme events are attached on Loaded and detached on Unloaded or Dispose,
 * so the page only reacts while it is shown. UpdateViewState recomputes the count, empty hint,
 * default selection, status and preview, and Select renders the preview only when the selection
 * really changes. ApplyPalette rebuilds frozen brushes into the control's own resources, and the
 * retention combo writes the policy to app settings before asking the service to trim.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SydaFen.Services;
using SydaFen.Services.Appearance;

namespace SydaFen.Views;

/// <summary>在轨桌面的系统剪贴板历史页面。</summary>
public partial class ClipboardHistoryView : UserControl, IDisposable
{
    private readonly ClipboardHistoryService _history;
    private readonly ListCollectionView _view;
    private string _kind = "";
    private bool _subscribed;
    private bool _disposed;
    private DateTime _lastSubscribedDate = DateTime.Today;
    /// <summary>
    /// Last set of theme inputs applied; ApplyPalette compares against it to skip rebuilding
    /// brushes, and null means no palette has been applied yet.
    /// </summary>
    private (bool Dark, Color Panel, Color Ink, Color Muted, Color Accent, bool Contrast, bool WorkbenchBlack)? _palette;
    /// <summary>
    /// Null until the first SizeChanged, so the first resize always applies a layout.
    /// </summary>
    private bool? _narrow;
    private ClipboardHistoryEntry? _previewed;
    /// <summary>
    /// Separates "never rendered" from "rendered an empty selection", since both leave _previewed
    /// null.
    /// </summary>
    private bool _previewInitialized;
    /// <summary>
    /// True only while the constructor selects the initial policy, so OnRetentionChanged ignores
    /// that selection.
    /// </summary>
    private bool _updatingRetention;

    /// <summary>传入持有 Services.ClipboardHistoryService 的历史状态来源。</summary>
    public ClipboardHistoryView(ClipboardHistoryService history)
    {
        _history = history;
        InitializeComponent();
        // Runs before _view is assigned; it only reads theme state and writes resources and the
        // Copy button.
        ApplyPalette();
        _view = new ListCollectionView(history.Items);
        // An entry passes when _kind is empty or equal to its kind, and its text contains the
        // search text ignoring case. An empty search matches every entry, so with _kind "" and
        // search "abc", the text "xABCy" is kept.
        _view.Filter = value => value is ClipboardHistoryEntry item && (_kind.Length == 0 || item.Kind == _kind) &&
            item.Text.Contains(Search.Text, StringComparison.OrdinalIgnoreCase);
        Items.ItemsSource = _view;
        Search.TextChanged += (_, _) =>
        {
            SearchHint.Visibility = Search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            Refresh();
        };
        // Every selection change goes through Select, which returns early if the same entry is
        // already previewed.
        Items.SelectionChanged += (_, _) => Select();
        Items.MouseDoubleClick += (_, _) => CopySelected();
        // Set before the Checked and Unchecked handlers are attached, so this initial sync does
        // not write back to the service.
        Pause.IsChecked = history.Paused;
        Pause.Checked += (_, _) => history.Paused = true;
        Pause.Unchecked += (_, _) => history.Paused = false;

        // 初始化保留策略下拉框：从 App.Settings.ClipboardRetentionPolicy 读取；缺项回退 7d。
        _updatingRetention = true;
        // Falls back to "7d" when the app, its settings or the policy is null.
        string currentPolicy = (Application.Current as App)?.Settings?.ClipboardRetentionPolicy ?? "7d";
        foreach (ComboBoxItem item in RetentionCombo.Items)
        {
            if (item.Tag as string == currentPolicy)
            {
                RetentionCombo.SelectedItem = item;
                break;
            }
        }
        // 若没找到匹配（脏数据）就回退到第 2 项，保证下拉框总是有可见选中状态。
        if (RetentionCombo.SelectedItem == null && RetentionCombo.Items.Count > 1)
        {
            RetentionCombo.SelectedIndex = 1;
        }
        _updatingRetention = false;
        Clear.Click += (_, _) => history.Clear();
        Copy.Click += (_, _) => CopySelected();
        // Removal raises the service's CollectionChanged, which updates counts and preview only
        // while subscribed.
        Delete.Click += (_, _) => { if (Items.SelectedItem is ClipboardHistoryEntry item) history.Remove(item); };

        // The Loaded and Unloaded pair lets the page be detached and shown again; Subscribe
        // ignores repeat calls.
        Loaded += (_, _) => Subscribe();
        Unloaded += (_, _) => Unsubscribe();
        var menu = new ContextMenu();
        var copy = new MenuItem { Header = "复制内容" };
        copy.Click += (_, _) => CopySelected();
        menu.Items.Add(copy);
        var delete = new MenuItem { Header = "删除记录" };
        delete.Click += (_, _) => { if (Items.SelectedItem is ClipboardHistoryEntry item) history.Remove(item); };
        menu.Items.Add(delete);
        Items.ContextMenu = menu;
        SizeChanged += (_, _) =>
        {
            // 窄宽度下收起右侧预览列，让列表占满可用宽度。
            bool narrow = ActualWidth < 620;
            // Layout is only rewritten when the width crosses 620, not on every resize.
            if (_narrow == narrow) return;
            _narrow = narrow;
            // Column 2 holds the preview and column 1 is the 16-pixel gap; both collapse to zero
            // when narrow.
            Columns.ColumnDefinitions[2].Width = narrow ? new GridLength(0) : new GridLength(1.1, GridUnitType.Star);
            Columns.ColumnDefinitions[1].Width = new GridLength(narrow ? 0 : 16);
            Detail.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        };
        // Ctrl+F 搜索、Ctrl+C 复制当前选中的历史 item。
        // PreviewKeyDown：在事件抵达子元素前就拦截 TextBox 自带的 Ctrl+F/Ctrl+C 默认处理，
        // 让快捷键真正发挥「桌面级」快捷语义（即便焦点在历史列表里，按 Ctrl+F 也能跳搜索框）。
        PreviewKeyDown += (_, e) =>
        {
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.F)
            {
                Search.Focus();
                e.Handled = true;
            }
            // Ctrl+C is only taken over while focus is inside the list, so Ctrl+C in the search
            // box still copies its text.
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.C
                && Items.IsKeyboardFocusWithin)
            {
                CopySelected();
                e.Handled = true;
            }
        };
        UpdateViewState();
    }

    private void Subscribe()
    {
        // A disposed view never resubscribes, even if it is loaded again.
        if (_subscribed || _disposed) return;
        _subscribed = true;
        _history.StatusChanged += RefreshStatus;
        _history.Items.CollectionChanged += CollectionChanged;
        ThemeService.ThemeChanged += ApplyPalette;
        // The theme may have changed while unloaded; ApplyPalette returns early if nothing
        // differs.
        ApplyPalette();
        DateTime today = DateTime.Today;
        if (_lastSubscribedDate != today)
        {
            _lastSubscribedDate = today;
            _view.Refresh();   // 跨日回到页面时刷新列表。
        }
        UpdateViewState();   // 页面可能在历史状态变化后才被加载到抽屉或独立窗口。
    }

    private void Unsubscribe()
    {
        if (!_subscribed) return;
        _subscribed = false;
        _history.StatusChanged -= RefreshStatus;
        _history.Items.CollectionChanged -= CollectionChanged;
        ThemeService.ThemeChanged -= ApplyPalette;
        // Drops the bitmap reference, and clearing _previewInitialized forces the next Select to
        // render again.
        if (PreviewImage is not null) PreviewImage.Source = null;
        _previewed = null;
        _previewInitialized = false;
    }

    private void ApplyPalette()
    {
        bool workbenchBlack = ThemeService.IsWorkbenchBlackText && !SystemParameters.HighContrast;
        var palette = (ThemeService.IsDark, ThemeService.PanelBackground, ThemeService.TextPrimary, ThemeService.TextSecondary,
            ThemeService.Accent, SystemParameters.HighContrast, workbenchBlack);
        // Tuple equality compares all seven fields, so any change in theme, colour or contrast
        // triggers a rebuild.
        if (_palette is var previous && previous is not null && previous.Value == palette) return;
        _palette = palette;
        bool dark = ThemeService.IsDark;
        // Interpolates each channel linearly and returns an opaque colour; for a.R 20, b.R 255 and
        // t 0.08 it gives 20 + 235 × 0.08 = 38.8, rounded to 39.
        Color Mix(Color a, Color b, double t) => Color.FromRgb((byte)Math.Round(a.R + (b.R - a.R) * t),
            (byte)Math.Round(a.G + (b.G - a.G) * t), (byte)Math.Round(a.B + (b.B - a.B) * t));
        Resources["Clip.Canvas"] = System.Windows.Media.Brushes.Transparent;
        var panel = ThemeService.PanelBackground;
        panel.A = 255;
        var surface = Mix(panel, dark ? Colors.White : Colors.Black, dark ? 0.08 : 0.025);
        // High contrast keeps surfaces fully opaque; otherwise they are translucent over the
        // panel.
        surface.A = SystemParameters.HighContrast ? (byte)255 : (byte)72;
        var line = Mix(panel, dark ? Colors.White : Color.FromRgb(90, 110, 135), dark ? 0.21 : 0.24);
        line.A = SystemParameters.HighContrast ? (byte)255 : (byte)60;
        var ink = ThemeService.TextPrimary;
        ink.A = 255;
        var muted = ThemeService.TextSecondary;
        muted.A = 255;
        if (workbenchBlack)
        {
            // 黑字主题：历史列表、搜索和详情面板改用半透明白底与黑色文字。
            surface = Color.FromArgb(56, 255, 255, 255);
            line = Color.FromArgb(42, 0, 0, 0);
            ink = Colors.Black;
            muted = Color.FromArgb(204, 15, 23, 42);
        }
        var surfaceBrush = new SolidColorBrush(surface);
        // Frozen brushes cannot be changed later, so each palette change stores new instances
        // under the same keys.
        surfaceBrush.Freeze();
        Resources["Clip.Surface"] = surfaceBrush;
        var lineBrush = new SolidColorBrush(line);
        lineBrush.Freeze();
        Resources["Clip.Line"] = lineBrush;
        var inkBrush = new SolidColorBrush(ink);
        inkBrush.Freeze();
        var mutedBrush = new SolidColorBrush(muted);
        mutedBrush.Freeze();
        Resources["Clip.Ink"] = inkBrush;
        Resources["Clip.Muted"] = mutedBrush;

        // 历史列表是功能工具区而非桌面主画布，复用 workbench 的强调色。
        Color accentBase = DesktopSurfacePalette.VibrantWorkbenchAccent(ThemeService.Accent);
        // Forced opaque so the soft variant below controls its own alpha.
        accentBase.A = 255;
        var accentBrush = new SolidColorBrush(accentBase);
        accentBrush.Freeze();
        Resources["Clip.Accent"] = accentBrush;
        // 黑字主题使用更低透明度的柔和强调色。
        var accentSoftBrush = new SolidColorBrush(Color.FromArgb(
            SystemParameters.HighContrast ? (byte)255 : workbenchBlack ? (byte)64 : (byte)72,
            accentBase.R, accentBase.G, accentBase.B));
        accentSoftBrush.Freeze();
        Resources["Clip.AccentSoft"] = accentSoftBrush;

        // 「复制」是最常用的操作按钮，每次调色都跟随主题强调色重新设置背景与前景。
        if (Copy is not null)
        {
            var primaryBrush = new SolidColorBrush(accentBase);
            primaryBrush.Freeze();
            Copy.Background = primaryBrush;
            // 主按钮文字走 DesktopSurfacePalette.OnAccentBrush，根据强调色取得可读的前景。
            Copy.Foreground = DesktopSurfacePalette.OnAccentBrush(accentBase);
        }
    }

    private void OnFilter(object sender, RoutedEventArgs e)
    {
        // The button's Tag string becomes the kind filter, and an empty tag shows all kinds.
        if (sender is RadioButton { Tag: string kind })
        {
            _kind = kind;
            // _view is null until the constructor assigns it after InitializeComponent, so an
            // early call only stores _kind.
            if (_view is not null) Refresh();
        }
    }

    private void CollectionChanged(object? _, NotifyCollectionChangedEventArgs e) => UpdateViewState();
    private void Refresh() { _view.Refresh(); UpdateViewState(); }
    private void UpdateViewState()
    {
        // Counts only the entries that pass the current filter.
        Count.Text = $"{_view.Count} 条";
        Empty.Visibility = _view.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Setting SelectedIndex raises SelectionChanged, which already runs Select, so the Select
        // call below then returns early.
        if (Items.SelectedItem == null && _view.Count > 0) Items.SelectedIndex = 0;
        RefreshStatus();
        Select();
    }

    private void Select()
    {
        // 列表事件和历史状态事件会连续触发；只有真正切换选中项时才解码图片。
        if (_previewInitialized && ReferenceEquals(Items.SelectedItem, _previewed)) return;
        _previewInitialized = true;
        _previewed = Items.SelectedItem as ClipboardHistoryEntry;
        Copy.IsEnabled = Delete.IsEnabled = _previewed is not null;
        DetailTitle.Text = _previewed is null ? "内容预览" : $"{_previewed.Kind}预览";
        // Size is shown in KB with at most one decimal, so 1536 bytes reads "1.5 KB" and 2048
        // bytes "2 KB".
        DetailMeta.Text = _previewed is null ? "选择一条记录，双击可快速复制" : $"{_previewed.CapturedAtDisplay} · {_previewed.Bytes/1024.0:0.#} KB";
        BitmapSource? sourceImage = _history.GetPreviewImage(_previewed);
        BitmapSource? displayImage = ClipboardImagePreviewConverter.ForDisplay(sourceImage);
        PreviewImage.Source = displayImage;
        bool noImagePreview = _previewed is not null && _previewed.Kind == "图片" && displayImage is null;
        // A different instance from the converter means a converted image is displayed, while
        // copying uses the stored original.
        if (sourceImage is not null && !ReferenceEquals(sourceImage, displayImage))
            DetailMeta.Text += " · 兼容RGB预览，复制保留原图";
        else if (noImagePreview)
            DetailMeta.Text += " · 无本地图片缓存（旧版本遗留记录或缓存已被清理）";
        // Image entries without a cached image cannot be copied; other entries keep the state set
        // above.
        if (_previewed is not null) Copy.IsEnabled = !noImagePreview;
        PreviewImage.Visibility = displayImage is null ? Visibility.Collapsed : Visibility.Visible;
        PreviewImageHost.Visibility = PreviewImage.Visibility;
        PreviewText.Visibility = displayImage is null ? Visibility.Visible : Visibility.Collapsed;
        var previewText = _previewed?.Text ?? "复制的内容将在这里显示。";
        if (noImagePreview) previewText += "\n\n该历史图片未保存在本地缓存中，无法预览或复制原图。";
        // Text over 20,000 characters is cut to its first 20,000 with a notice; a 25,000-character
        // entry shows 20,000 here, and copying uses the entry itself.
        PreviewText.Text = previewText.Length <= 20_000
            ? previewText
            : previewText[..20_000] + "\n\n预览已截断；复制按钮仍复制完整内容。";
    }

    private void CopySelected()
    {
        if (Items.SelectedItem is not ClipboardHistoryEntry item) return;
        // On failure the service's own status message explains why.
        Status.Text = _history.Copy(item) ? "已复制，可切换到目标应用粘贴。" : _history.Status;
    }

    /// <summary>释放历史面板页面的剪贴板订阅和预览位图。</summary>
    public void Dispose()
    {
        if (_disposed) return;
        // Set before Unsubscribe so a later Loaded event cannot subscribe again.
        _disposed = true;
        Unsubscribe();
    }

    private void RefreshStatus()
    {
        Status.Text = _history.Status;
        // Setting IsChecked raises Checked or Unchecked, which writes the same value back to the
        // service.
        Pause.IsChecked = _history.Paused;
    }

    // 保留策略下拉框变动：写入设置 + 触发历史修剪 + 刷新状态栏。
    // _updatingRetention 在初始化阶段抑制 SelectionChanged，避免写一次设置 + 触发一次修剪 + 一次存盘。
    private void OnRetentionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingRetention) return;
        if (RetentionCombo.SelectedItem is not ComboBoxItem item) return;
        if (item.Tag is not string policy) return;

        // 写设置 + 落盘
        if (Application.Current is App app && app.Settings != null)
        {
            app.Settings.ClipboardRetentionPolicy = policy;
            app.SaveSettings();
        }

        // 立即修剪 + 状态栏刷新
        _history.SetRetentionPolicy(policy);
        RefreshStatus();
    }
}
