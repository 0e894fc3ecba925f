/*
 * Shows the clipboard history held by ClipboardHistoryService through a filtered
 * ListCollectionView. A search box and kind radio buttons narrow the list, and a detail pane
 * previews the selected entry. Buttons, a context menu and shortcuts copy or delete entries.
 * Service and theme events are hooked only while the control is loaded (Subscribe/Unsubscribe),
 * and Unsubscribe also drops the preview image. After any filter or collection change,
 * UpdateViewState recomputes the count, the empty hint, the default selection, the status and the
 * preview, while ApplyPalette rebuilds the frozen Clip.* brushes only when the theme snapshot
 * differs.
 */
using SydaFen.Services;
using SydaFen.Services.Accessibility;
using SydaFen.Services.Appearance;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace SydaFen.Views;

public partial class ClipboardHistoryView : UserControl, IDisposable
{
    private readonly ClipboardHistoryService _history;
    private readonly ListCollectionView _view;
    private bool _subscribed;
    private bool _disposed;
    /// <summary>
    /// Last theme snapshot seen by ApplyPalette; null until the first call, so that call always
    /// builds the brushes.
    /// </summary>
    private (bool Dark, Color Bg, Color Ink, Color Muted, Color Accent, bool HighContrast)? _palette;
    /// <summary>
    /// Null until the first SizeChanged, so the first resize always applies a layout; later resizes
    /// act only when the narrow/wide state flips.
    /// </summary>
    private bool? _narrow;
    /// <summary>
    /// Together with _previewInitialized this lets Select skip rebuilding for the same entry; the
    /// flag is needed because a null selection would otherwise equal the initial null and skip the
    /// first build.
    /// </summary>
    private ClipboardHistoryEntry? _previewed;
    private bool _previewInitialized;
    /// <summary>
    /// Set while the constructor selects the saved policy, so OnRetentionChanged does not save
    /// settings or reapply the policy during load.
    /// </summary>
    private bool _updatingRetention;

    public ClipboardHistoryView(ClipboardHistoryService history)
    {
        _history = history;
        InitializeComponent();
        ApplyPalette();
        _view = new ListCollectionView(history.Items);
        // An empty _kind disables kind filtering, and an empty search matches everything because
        // Contains("") is true; the lambda reads _kind and Search.Text on each Refresh.
        _view.Filter = value => value is ClipboardHistoryEntry entry
            && (_kind.Length == 0 || entry.Kind == _kind)
            && entry.Text.Contains(Search.Text, StringComparison.OrdinalIgnoreCase);
        Items.ItemsSource = _view;
        Search.TextChanged += (_, _) => { SearchHint.Visibility = Search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; Refresh(); };
        Items.SelectionChanged += (_, _) => Select();
        Items.MouseDoubleClick += (_, _) => CopySelected();
        // Assigned before the Checked/Unchecked handlers are attached, so the initial state is not
        // written back to the service.
        Pause.IsChecked = history.Paused;
        Pause.Checked += (_, _) => history.Paused = true;
        Pause.Unchecked += (_, _) => history.Paused = false;
        Clear.Click += (_, _) => history.Clear();
        Copy.Click += (_, _) => CopySelected();
        Delete.Click += (_, _) => { if (Items.SelectedItem is ClipboardHistoryEntry entry) history.Remove(entry); };
        _updatingRetention = true;
        // Falls back to "7d" when there is no App instance or no settings.
        string policy = (Application.Current as App)?.Settings?.ClipboardRetentionPolicy ?? "7d";
        foreach (ComboBoxItem item in RetentionCombo.Items)
        {
            if (item.Tag is string tag && tag == policy)
            {
                RetentionCombo.SelectedItem = item;
                break;
            }
        }
        // If no item's Tag matches the policy, the second item is selected, and only when the
        // combo has more than one item.
        if (RetentionCombo.SelectedItem is null && RetentionCombo.Items.Count > 1)
        {
            RetentionCombo.SelectedIndex = 1; // 7 天
        }
        _updatingRetention = false;
        Loaded += (_, _) => Subscribe();
        Unloaded += (_, _) => Unsubscribe();

        var menu = new ContextMenu();
        var copy = new MenuItem { Header = "复制内容" };
        copy.Click += (_, _) => CopySelected();
        menu.Items.Add(copy);
        var remove = new MenuItem { Header = "删除记录" };
        remove.Click += (_, _) => { if (Items.SelectedItem is ClipboardHistoryEntry entry) history.Remove(entry); };
        menu.Items.Add(remove);
        Items.ContextMenu = menu;
        SizeChanged += (_, _) =>
        {
            // For example, a width of 600 collapses the detail column and the 16-pixel gap column
            // and hides Detail; at 620 or more they are restored.
            bool narrow = ActualWidth < 620;
            if (_narrow == narrow)
            {
                return;
            }
            _narrow = narrow;
            Columns.ColumnDefinitions[2].Width = narrow ? new GridLength(0) : new GridLength(1.1, GridUnitType.Star);
            Columns.ColumnDefinitions[1].Width = new GridLength(narrow ? 0 : 16);
            Detail.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        };
        PreviewKeyDown += (_, e) =>
        {
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.F)
            {
                Search.Focus();
                e.Handled = true;
            }
            // Ctrl+C is taken over only while the list has keyboard focus, so copying text inside
            // the search box keeps its normal behaviour.
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.C && Items.IsKeyboardFocusWithin)
            {
                CopySelected();
                e.Handled = true;
            }
        };
        // Fills the count and preview before the control is loaded.
        UpdateViewState();
    }

    private void Subscribe()
    {
        // Prevents a repeated Loaded from hooking the handlers twice, and keeps a disposed view
        // from resubscribing.
        if (_subscribed || _disposed)
        {
            return;
        }
        _subscribed = true;
        _history.StatusChanged += RefreshStatus;
        _history.Items.CollectionChanged += CollectionChanged;
        ThemeService.ThemeChanged += ApplyPalette;
        // The theme may have changed while unsubscribed; the snapshot comparison makes this a
        // no-op when nothing changed.
        ApplyPalette();
        var today = DateTime.Today;
        // Regenerates the list at most once per calendar day, namely on the first load after the
        // date has moved.
        if (_lastSubscribedDate != today)
        {
            _lastSubscribedDate = today;
            _view.Refresh();
        }
        UpdateViewState();
    }

    private void Unsubscribe()
    {
        if (!_subscribed)
        {
            return;
        }
        _subscribed = false;
        _history.StatusChanged -= RefreshStatus;
        _history.Items.CollectionChanged -= CollectionChanged;
        ThemeService.ThemeChanged -= ApplyPalette;
        if (PreviewImage is not null)
        {
            // 释放窗口对权威图片的共享引用，避免长驻进程持有大图。
            PreviewImage.Source = null;
        }
        // Clearing these makes the next Select after reloading rebuild the preview, even for the
        // same entry.
        _previewed = null;
        _previewInitialized = false;
    }

    private void ApplyPalette()
    {
        // Linear blend per channel with alpha 255; for example, a channel of 0 mixed toward 255 at
        // t=0.08 gives 20.4, which rounds to 20.
        static Color Mix(Color a, Color target, double t) => Color.FromRgb(
            (byte)Math.Round(a.R + (target.R - a.R) * t),
            (byte)Math.Round(a.G + (target.G - a.G) * t),
            (byte)Math.Round(a.B + (target.B - a.B) * t));

        var palette = (ThemeService.IsDark, ThemeService.PanelBackground, ThemeService.TextPrimary, ThemeService.TextSecondary, ThemeService.Accent, SystemParameters.HighContrast);
        if (_palette == palette)
        {
            return;
        }
        _palette = palette;
        bool dark = ThemeService.IsDark;
        Resources["Clip.Canvas"] = Brushes.Transparent;
        var panel = ThemeService.PanelBackground;
        // Forces the panel colour to be opaque so the blends start from a solid colour; each
        // derived colour then gets its own alpha.
        panel.A = 255;
        var surface = Mix(panel, dark ? Colors.White : Colors.Black, dark ? 0.08 : 0.025);
        // High contrast forces full opacity; otherwise the surface is translucent at 72/255.
        surface.A = SystemParameters.HighContrast ? (byte)255 : (byte)72;
        var surfaceBrush = new SolidColorBrush(surface);
        surfaceBrush.Freeze();
        Resources["Clip.Surface"] = surfaceBrush;
        var line = Mix(panel, dark ? Colors.White : Color.FromRgb(90, 110, 135), dark ? 0.21 : 0.24);
        line.A = SystemParameters.HighContrast ? (byte)255 : (byte)60;
        var lineBrush = new SolidColorBrush(line);
        lineBrush.Freeze();
        Resources["Clip.Line"] = lineBrush;
        var ink = ThemeService.TextPrimary;
        ink.A = 255;
        var muted = ThemeService.TextSecondary;
        muted.A = 255;
        var inkBrush = new SolidColorBrush(ink);
        inkBrush.Freeze();
        var mutedBrush = new SolidColorBrush(muted);
        mutedBrush.Freeze();
        Resources["Clip.Ink"] = inkBrush;
        Resources["Clip.Muted"] = mutedBrush;
        var accent = ThemeService.Accent;
        accent.A = 255;
        var accentBrush = new SolidColorBrush(accent);
        accentBrush.Freeze();
        Resources["Clip.Accent"] = accentBrush;

        // Mix ignores the surface's alpha and uses only its RGB, so the alpha is set again
        // explicitly.
        var accentSoft = Mix(surface, accent, dark ? 0.22 : 0.10);
        accentSoft.A = SystemParameters.HighContrast ? (byte)255 : (byte)72;
        var accentSoftBrush = new SolidColorBrush(accentSoft);
        accentSoftBrush.Freeze();
        Resources["Clip.AccentSoft"] = accentSoftBrush;
        // 约束继续叠加在主题元素样式之后，保证主按钮始终是主题 Accent 实底。
        if (Copy is not null)
        {
            // Assigned directly, which overrides any style value, so the primary button keeps the
            // accent fill after every theme change.
            Copy.Background = ClearGlassService.Background(new SolidColorBrush(accent), "ApplyPalette:Copy.Background");
            Copy.Foreground = Brushes.White;
        }
    }

    /// <summary>
    /// Starts at today, so the first Subscribe on the same day does not refresh the view.
    /// </summary>
    private DateTime _lastSubscribedDate = DateTime.Today;
    private void OnFilter(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton button && button.Tag is string kind)
        {
            _kind = kind;
            // XAML 初始化期间 Checked 会先于 ListBox 的数据源赋值触发；此时数据源和 Refresh 路径还未就绪。
            if (_view is not null)
            {
                Refresh();
            }
        }
    }

    /// <summary>
    /// The ListCollectionView tracks the source collection itself; only the derived UI state needs
    /// updating here.
    /// </summary>
    private void CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => UpdateViewState();
    private void Refresh()
    {
        _view.Refresh();
        UpdateViewState();
    }

    private string _kind = "";

    private void UpdateViewState()
    {
        // Counts only the entries that pass the current filter.
        Count.Text = $"{_view.Count} 条";
        Empty.Visibility = _view.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Setting SelectedIndex raises SelectionChanged, which calls Select; the explicit Select
        // below then returns early because the entry is the same.
        if (Items.SelectedItem is null && _view.Count > 0)
        {
            Items.SelectedIndex = 0;
        }
        RefreshStatus();
        Select();
    }

    private void Select()
    {
        var entry = Items.SelectedItem as ClipboardHistoryEntry;
        if (_previewInitialized && ReferenceEquals(entry, _previewed))
        {
            return; // 重复回调不会重建预览，也不会强迫字体重排
        }
        _previewInitialized = true;
        _previewed = entry;
        Copy.IsEnabled = Delete.IsEnabled = entry is not null;
        DetailTitle.Text = entry is null ? "内容预览" : $"{entry.Kind}预览";
        DetailMeta.Text = entry is null
            ? "选择一条记录，双击可快速复制"
            : $"{entry.CapturedAtDisplay} · {entry.Bytes / 1024.0:0.#} KB";
        var raw = _history.GetPreviewImage(entry);
        var image = ClipboardImagePreviewConverter.ForDisplay(raw);
        PreviewImage.Source = image;
        // An image entry without a displayable image falls back to the text preview, and copying
        // is disabled below.
        bool needsImageCache = entry is not null && entry.Kind == "图片" && image is null;
        // A different reference means the converter built an opaque copy; copying still uses the
        // service's original image.
        if (raw is not null && !ReferenceEquals(raw, image))
        {
            DetailMeta.Text += " · 兼容RGB预览，复制保留原图";
        }
        else if (needsImageCache)
        {
            DetailMeta.Text += " · 无本地图片缓存（旧版本遗留记录或缓存已被清理）";
        }
        if (entry is not null)
        {
            Copy.IsEnabled = !needsImageCache;
        }
        PreviewImage.Visibility = PreviewImageHost.Visibility = image is null ? Visibility.Collapsed : Visibility.Visible;
        PreviewText.Visibility = image is null ? Visibility.Visible : Visibility.Collapsed;
        var text = entry?.Text ?? "复制的内容将在这里显示。";
        if (needsImageCache)
        {
            text += "\n\n该历史图片未保存在本地缓存中，无法预览或复制原图。";
        }
        // The 20000-character cap applies only to the displayed text.
        PreviewText.Text = text.Length > 20000 ? text[..20000] + "\n\n预览已截断；复制按钮仍复制完整内容。" : text;
    }

    private void CopySelected()
    {
        if (Items.SelectedItem is not ClipboardHistoryEntry entry)
        {
            return;
        }
        // On failure the service's own status message is shown instead.
        Status.Text = _history.Copy(entry) ? "已复制，可切换到目标应用粘贴。" : _history.Status;
    }

    private void RefreshStatus()
    {
        Status.Text = _history.Status;
        // Keeps the pause toggle in step with the service when its state changes elsewhere.
        Pause.IsChecked = _history.Paused;
    }

    private void OnRetentionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingRetention)
        {
            return;
        }
        if (RetentionCombo.SelectedItem is ComboBoxItem item && item.Tag is string value)
        {
            // Settings are saved only when App settings exist; the service policy is applied
            // either way.
            if (Application.Current is App app && app.Settings is not null)
            {
                app.Settings.ClipboardRetentionPolicy = value;
                app.SaveSettings();
            }
            _history.SetRetentionPolicy(value);
            RefreshStatus();
        }
    }

    public void Dispose()
    {
        // Dispose is idempotent, and the _disposed flag also blocks any later Subscribe.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Unsubscribe();
    }
}
