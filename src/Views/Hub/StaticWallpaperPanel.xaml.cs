/*
 * Shows a gallery of static wallpapers with a large preview of one selected entry, a grid of
 * thumbnail cards built in code, fit-mode buttons, a lightbox, and import by file dialog or
 * drag-and-drop. Panel state is held in `_manifest` and `_systemSnapshot`, and both are reloaded
 * from the service after each change. The view is then redrawn in a fixed order: `RenderGallery`,
 * then `RenderPreviewHeader`, then `LoadPreviewImageAsync`. Image loads run asynchronously and
 * carry generation counters, so a load started earlier than the latest one is dropped instead of
 * overwriting it. Apply, import and save set `_busy`, which disables the cycling buttons and turns
 * away overlapping work until a `finally` block clears it, while `_disposed` is checked after
 * every await.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SydaFen.Services.Wallpaper;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Ellipse = System.Windows.Shapes.Ellipse;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace SydaFen.Views.Hub;

/// <summary>
/// macOS-style static wallpaper gallery: large preview, fit modes, gallery grid with thumbnails.
/// Reads/writes manifest via <see cref="SydaFen.Services.Wallpaper.StaticWallpaperService"/>.
/// </summary>
public partial class StaticWallpaperPanel : System.Windows.Controls.UserControl, IDisposable
{
    /// <summary>
    /// Thumbnail cache keyed by entry Id, case-insensitive like every Id comparison here.
    /// `RefreshState` prunes Ids that left the manifest, removal drops the removed Id, and
    /// `Dispose` empties the cache.
    /// </summary>
    private readonly Dictionary<string, BitmapSource> _thumbCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly SydaFen.Services.Wallpaper.StaticWallpaperService _service;
    /// <summary>
    /// Optional callback passed to the service on every apply. When it is null,
    /// `BuildStopDynamicCallback` is consulted fresh for each apply instead.
    /// </summary>
    private readonly Func<Task>? _stopDynamicOverride;
    private readonly Random _rng = new();
    /// <summary>
    /// Starts as an empty manifest in Fill mode with single-click apply off, so the properties and
    /// handlers that read it work before the first `RefreshState`.
    /// </summary>
    private StaticWallpaperManifest _manifest = new StaticWallpaperManifest(new List<StaticWallpaperEntry>(), null, WallpaperFitMode.Fill, false);
    private SystemWallpaperSnapshot? _systemSnapshot;
    private string? _selectedId;
    /// <summary>
    /// True when the large preview shows the current system wallpaper rather than a library entry.
    /// Only `EnsureValidSelection` sets it to true, and it does so only for an empty library whose
    /// system wallpaper file exists.
    /// </summary>
    private bool _previewingSystemSnapshot;
    /// <summary>
    /// Re-entrancy guard shared by apply, import, save-system and the cycling actions. While it is
    /// set, the prev, next, shuffle and apply buttons render disabled.
    /// </summary>
    private bool _busy;
    private bool _disposed;
    /// <summary>
    /// Set while code itself writes the switch and fit-button state, so `OnFitModeClick` and
    /// `OnSingleClickChanged` do not persist those writes back as user choices.
    /// </summary>
    private bool _initializing;
    private bool _showMockup = true;
    /// <summary>
    /// Bumped by each preview load. A load finishing with an older value than the current one
    /// discards its bitmap.
    /// </summary>
    private int _previewGeneration;
    /// <summary>
    /// Bumped by each gallery render. Thumbnail batches from an earlier render stop, because their
    /// Image controls have already been removed from the grid.
    /// </summary>
    private int _thumbGeneration;

    /// <summary>Raised after a wallpaper is applied successfully.</summary>
    internal event Action? WallpaperApplied;

    /// <summary>
    /// Parameterless constructor used when the panel is created from markup; it builds its own
    /// service instance.
    /// </summary>
    public StaticWallpaperPanel() : this(new SydaFen.Services.Wallpaper.StaticWallpaperService())
    {
    }

    internal StaticWallpaperPanel(
        SydaFen.Services.Wallpaper.StaticWallpaperService service,
        Func<Task>? stopDynamicOverride = null)
    {
        _service = service;
        _stopDynamicOverride = stopDynamicOverride;
        // Covers `InitializeComponent`, because controls declared with initial state can raise
        // Checked or Click handlers that would otherwise write preferences.
        _initializing = true;
        InitializeComponent();
        // Seed the stage height from a default width until the first layout pass reports the real one.
        PreviewStageFrame.Height = ComputeStageHeight(460d);
        _initializing = false;

        // `RefreshState` runs on every Loaded, so the panel re-reads the manifest and the system
        // wallpaper each time it is shown again.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        DragLeave += OnPanelDragLeave;
        SizeChanged += OnPanelSizeChanged;
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        RefreshState();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Make sure a dangling drag overlay never persists when the user navigates away mid-drag.
        DragOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Escape closes the lightbox only while it is open. Marking the key handled stops it from
    /// routing further, while Escape with the lightbox closed passes through untouched.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && LightboxOverlay.Visibility == Visibility.Visible)
        {
            LightboxOverlay.Visibility = Visibility.Collapsed;
            e.Handled = true;
        }
    }

    private void OnPanelSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Adapt the gallery column count to the available panel width.
        var width = ActualWidth > 0 ? ActualWidth : 960;
        // Column count follows the panel width: 1000 gives 4 columns, 800 gives 3, and 500 gives
        // 2. Before the first layout, `ActualWidth` is 0, so the 960 fallback yields 4.
        GalleryGrid.Columns = width >= 940 ? 4 : width >= 600 ? 3 : 2;
    }

    /// <summary>
    /// Reloads both snapshots, syncs the switch and fit buttons under `_initializing`, prunes stale
    /// thumbnails, fixes the selection, then redraws. Other code can call it to resync after
    /// changes made outside the panel.
    /// </summary>
    public void RefreshState()
    {
        if (_disposed)
        {
            return;
        }

        _manifest = _service.GetSnapshot();
        _systemSnapshot = _service.GetCurrentSystemSnapshot();
        _initializing = true;
        try
        {
            SingleClickSwitch.IsChecked = _manifest.SingleClickApply;
            UpdateFitModeButtons(_manifest.FitMode);
        }
        finally
        {
            _initializing = false;
        }

        // Keeps the cache from holding bitmaps for entries deleted elsewhere. `ToArray` copies the
        // stale keys first, because removing from a dictionary while enumerating its keys would
        // throw.
        var validIds = new HashSet<string>(_manifest.Items.Select(i => i.Id), StringComparer.OrdinalIgnoreCase);
        foreach (var key in _thumbCache.Keys.Where(k => !validIds.Contains(k)).ToArray())
        {
            _thumbCache.Remove(key);
        }

        EnsureValidSelection();
        RenderGallery();
        RenderPreviewHeader();
        // Fire-and-forget. Overlapping calls are sorted out by `_previewGeneration`, not by
        // awaiting here.
        _ = LoadPreviewImageAsync();
    }

    internal void ApplyTheme()
    {
        if (_disposed)
        {
            return;
        }

        RenderPreviewHeader();
    }

    /// <summary>
    /// Selection rules, in order. An empty library clears the selection and previews the system
    /// wallpaper if its file exists. A selected Id still in the manifest is kept. Otherwise the
    /// entry matching the desktop, then the stored active Id, then the first item is chosen.
    /// </summary>
    private void EnsureValidSelection()
    {
        if (_manifest.Items.Count == 0)
        {
            _selectedId = null;
            _previewingSystemSnapshot = _systemSnapshot?.Path is not null && File.Exists(_systemSnapshot.Path);
            return;
        }

        if (_selectedId is not null && _manifest.Items.Any(i => string.Equals(i.Id, _selectedId, StringComparison.OrdinalIgnoreCase)))
        {
            _previewingSystemSnapshot = false;
            return;
        }

        // Example: when the system wallpaper matches library Id "b" while the manifest says the
        // active Id is "a", "b" wins. If neither Id is found among the items, `Items[0]` is
        // selected, which is safe because the list is non-empty here.
        var activeMatch = _systemSnapshot?.MatchedLibraryId ?? _manifest.ActiveId;
        var active = activeMatch is null
            ? null
            : _manifest.Items.FirstOrDefault(i => string.Equals(i.Id, activeMatch, StringComparison.OrdinalIgnoreCase));
        _selectedId = (active ?? _manifest.Items[0]).Id;
        _previewingSystemSnapshot = false;
    }

    /// <summary>
    /// Null both when nothing is selected and when the selected Id has since vanished from the
    /// manifest.
    /// </summary>
    private StaticWallpaperEntry? SelectedEntry => _selectedId is null
        ? null
        : _manifest.Items.FirstOrDefault(i => string.Equals(i.Id, _selectedId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Prefers the library entry that matches the wallpaper actually on the desktop over the Id the
    /// manifest last recorded as applied.
    /// </summary>
    private string? ActiveLibraryId => _systemSnapshot?.MatchedLibraryId ?? _manifest.ActiveId;

    /// <summary>File path currently shown in the large preview (library file or current system snapshot).</summary>
    private string? PreviewFilePath => SelectedEntry?.FilePath
                                       ?? (_previewingSystemSnapshot ? _systemSnapshot?.Path : null);

    /// <summary>
    /// Renders one of three header states: a library entry, the system wallpaper while previewing
    /// it, or an empty placeholder. It also re-evaluates every button's enabled state from `_busy`,
    /// which is why each busy transition calls it.
    /// </summary>
    private void RenderPreviewHeader()
    {
        var entry = SelectedEntry;
        var hasSystemSnapshot = !string.IsNullOrWhiteSpace(_systemSnapshot?.Path) && File.Exists(_systemSnapshot!.Path!);
        // The save-to-library buttons appear only when the system wallpaper file exists and
        // matches no library entry, so an already-saved wallpaper cannot be offered twice.
        var showSaveSystem = hasSystemSnapshot && string.IsNullOrEmpty(_systemSnapshot!.MatchedLibraryId);
        SaveSystemBtn.Visibility = showSaveSystem ? Visibility.Visible : Visibility.Collapsed;
        EmptySaveSystemBtn.Visibility = showSaveSystem ? Visibility.Visible : Visibility.Collapsed;

        // Prev / next / shuffle only make sense once there is more than one image to cycle through.
        var canCycle = _manifest.Items.Count > 1;
        // Cycling needs at least two items; with a single item, prev, next and shuffle would only
        // reapply the same image.
        PrevWallpaperBtn.IsEnabled = canCycle && !_busy;
        NextWallpaperBtn.IsEnabled = canCycle && !_busy;
        ShuffleWallpaperBtn.IsEnabled = canCycle && !_busy;

        if (entry is not null)
        {
            var isActive = string.Equals(entry.Id, ActiveLibraryId, StringComparison.OrdinalIgnoreCase);
            PreviewTitleText.Text = entry.Name;
            var resolution = StaticWallpaperService.FormatResolutionTag(entry.Width, entry.Height);
            var size = StaticWallpaperService.FormatFileSize(entry.FileSizeBytes);
            // The format label comes from the file extension, for example "photo.jpeg" gives
            // "JPEG". The details line joins resolution, size and format with middle dots, and the
            // badge omits the size.
            var format = Path.GetExtension(entry.FilePath).TrimStart('.').ToUpperInvariant();
            PreviewDetailsText.Text = $"{resolution} · {size} · {format}";
            PreviewMetaBadgeText.Text = $"{resolution} · {format}";
            PreviewMetaBadge.Visibility = Visibility.Visible;
            PreviewActiveBadge.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;

            // The accent dot shows only when the stored hex parses; a missing or malformed value
            // hides it instead of throwing.
            if (!string.IsNullOrWhiteSpace(entry.AccentHex) && TryParseColor(entry.AccentHex, out var accent))
            {
                PreviewColorDot.Fill = new SolidColorBrush(accent);
                PreviewColorDot.Visibility = Visibility.Visible;
            }
            else
            {
                PreviewColorDot.Visibility = Visibility.Collapsed;
            }

            ApplyPreviewBtn.IsEnabled = !_busy;
            // The label differs for the active entry because applying it again only re-sends the
            // current fit mode for the same image.
            ApplyPreviewBtnText.Text = isActive ? "重新应用当前适配" : "设为桌面壁纸";
            LightboxBtn.IsEnabled = true;
            PreviewEmptyPlaceholder.Visibility = Visibility.Collapsed;
        }
        else if (_previewingSystemSnapshot && hasSystemSnapshot)
        {
            PreviewTitleText.Text = string.IsNullOrWhiteSpace(_systemSnapshot!.DisplayName)
                ? "当前系统桌面壁纸"
                : _systemSnapshot.DisplayName;
            PreviewDetailsText.Text = $"当前系统壁纸 · {StaticWallpaperService.FitModeLabel(_systemSnapshot.FitMode)}（可点击右侧收藏到壁纸库）";
            PreviewMetaBadgeText.Text = "系统壁纸";
            PreviewMetaBadge.Visibility = Visibility.Visible;
            PreviewActiveBadge.Visibility = Visibility.Visible;
            PreviewColorDot.Visibility = Visibility.Collapsed;
            ApplyPreviewBtn.IsEnabled = !_busy;
            ApplyPreviewBtnText.Text = "应用当前适配";
            LightboxBtn.IsEnabled = true;
            PreviewEmptyPlaceholder.Visibility = Visibility.Collapsed;
        }
        else
        {
            PreviewTitleText.Text = "暂未选择壁纸";
            PreviewDetailsText.Text = "上传或点击下方卡片即可预览与快速切换";
            PreviewMetaBadge.Visibility = Visibility.Collapsed;
            PreviewActiveBadge.Visibility = Visibility.Collapsed;
            PreviewColorDot.Visibility = Visibility.Collapsed;
            ApplyPreviewBtn.IsEnabled = false;
            ApplyPreviewBtnText.Text = "设为桌面壁纸";
            LightboxBtn.IsEnabled = false;
            // Only the empty state clears the preview image directly; the other states leave
            // replacing it to `LoadPreviewImageAsync`.
            PreviewImage.Source = null;
            PreviewEmptyPlaceholder.Visibility = Visibility.Visible;
        }

        // Called at the end of every header render so the preview stretch always matches the
        // manifest fit mode.
        UpdatePreviewStretch();
    }

    private void UpdatePreviewStretch()
    {
        // Maps the desktop fit mode onto the image stretch. Fill, Span and any other value fall to
        // the default, `UniformToFill`.
        PreviewImage.Stretch = _manifest.FitMode switch
        {
            WallpaperFitMode.Stretch => Stretch.Fill,
            WallpaperFitMode.Center => Stretch.None,
            WallpaperFitMode.Fit => Stretch.Uniform,
            _ => Stretch.UniformToFill
        };
    }

    /// <summary>
    /// Bumps the generation before awaiting, so any load still in flight becomes stale. It passes
    /// 1080 as the size argument, against 380 for thumbnails and 1440 or 1600 for the lightbox.
    /// </summary>
    private async Task LoadPreviewImageAsync()
    {
        var generation = ++_previewGeneration;
        var path = PreviewFilePath;
        // With no readable file, both the preview and the lightbox image are cleared, so neither
        // keeps showing the previous picture.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            PreviewImage.Source = null;
            LightboxImage.Source = null;
            return;
        }

        var bitmap = await StaticWallpaperService.LoadBitmapAsync(path, 1080);
        // Example: selecting A starts generation 5 and selecting B starts 6. When A's decode
        // finishes later, 5 differs from 6, so A's bitmap is dropped and B's stays.
        if (_disposed || generation != _previewGeneration)
        {
            return;
        }

        // Marshals the assignment to the UI thread and checks again, because the panel can be
        // disposed or a newer load can start between the decode and the dispatch.
        await Dispatcher.InvokeAsync(() =>
        {
            if (_disposed || generation != _previewGeneration)
            {
                return;
            }

            PreviewImage.Source = bitmap;
            // The lightbox image is replaced only while the lightbox is open; otherwise
            // `OnOpenLightboxClick` fills it when opened.
            if (LightboxOverlay.Visibility == Visibility.Visible)
            {
                LightboxImage.Source = bitmap;
            }
        });
    }

    /// <summary>
    /// Rebuilds every card on each call, because selection and active state are baked into each
    /// card's borders, badges and closures. Cached thumbnails are applied at once and the rest are
    /// loaded in one batch.
    /// </summary>
    private void RenderGallery()
    {
        var count = _manifest.Items.Count;
        LibraryCountText.Text = $"{count} 张";
        EmptyLibraryCard.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
        GalleryGrid.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Cleared before the empty check so an emptied library leaves no stale cards behind.
        GalleryGrid.Children.Clear();

        if (count == 0)
        {
            return;
        }

        // Captured before building cards so the batch started below can tell whether a later
        // render has replaced these Image controls.
        var thumbGen = ++_thumbGeneration;
        var activeId = ActiveLibraryId;
        var pending = new List<(StaticWallpaperEntry Entry, System.Windows.Controls.Image Image)>();

        foreach (var entry in _manifest.Items)
        {
            var isSelected = string.Equals(entry.Id, _selectedId, StringComparison.OrdinalIgnoreCase);
            var isActive = string.Equals(entry.Id, activeId, StringComparison.OrdinalIgnoreCase);
            var (card, thumbImage) = BuildWallpaperCard(entry, isSelected, isActive);
            GalleryGrid.Children.Add(card);

            if (_thumbCache.TryGetValue(entry.Id, out var cached))
            {
                thumbImage.Source = cached;
            }
            else
            {
                pending.Add((entry, thumbImage));
            }
        }

        if (pending.Count > 0)
        {
            _ = LoadThumbnailsBatchAsync(pending, thumbGen);
        }
    }

    /// <summary>
    /// Loads thumbnails with at most four decodes at once. Each load checks the generation before
    /// decoding, after decoding and on the UI thread. A null bitmap is neither cached nor shown, so
    /// that entry is tried again on the next render.
    /// </summary>
    private async Task LoadThumbnailsBatchAsync(List<(StaticWallpaperEntry Entry, System.Windows.Controls.Image Image)> targets, int thumbGen)
    {
        // Disposed only after `WhenAll` completes, by which point every task has released its
        // slot.
        using var gate = new SemaphoreSlim(4);
        var tasks = targets.Select(async pair =>
        {
            await gate.WaitAsync();
            try
            {
                if (_disposed || thumbGen != _thumbGeneration)
                {
                    return;
                }

                var bmp = await StaticWallpaperService.LoadBitmapAsync(pair.Entry.FilePath, 380);
                if (_disposed || thumbGen != _thumbGeneration || bmp is null)
                {
                    return;
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    if (_disposed || thumbGen != _thumbGeneration)
                    {
                        return;
                    }

                    _thumbCache[pair.Entry.Id] = bmp;
                    pair.Image.Source = bmp;
                });
            }
            finally
            {
                // Released in `finally` so the early returns for stale or disposed work still free
                // a slot for the queued loads.
                gate.Release();
            }
        });

        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Builds a card whose layered Grid stacks the thumbnail, a bottom gradient, an optional status
    /// pill, a remove button and a footer. The thumbnail Image is returned so the caller can set
    /// its source now from the cache or later from the batch load.
    /// </summary>
    private (System.Windows.Controls.Border Card, System.Windows.Controls.Image Thumb) BuildWallpaperCard(
        StaticWallpaperEntry entry, bool isSelected, bool isActive)
    {
        var card = new Border
        {
            Height = 152,
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(5),
            BorderThickness = new Thickness(isSelected || isActive ? 2 : 1),
            Background = new SolidColorBrush(WpfColor.FromRgb(20, 25, 35)),
            Cursor = Cursors.Hand
        };
        // A resource reference, not a fixed brush, so the border follows when the accent or border
        // resources change.
        card.SetResourceReference(Border.BorderBrushProperty, isSelected || isActive ? "Desktop.Accent" : "Desktop.Border");

        // ClipHost is a Grid: its children overlap so the status/remove badges sit on top of the image.
        var clipHost = new Grid();
        // The rounded clip is rebuilt on each resize to match the Grid's new size. Zero sizes are
        // skipped because the Grid is not laid out yet.
        clipHost.SizeChanged += (_, e) =>
        {
            if (e.NewSize.Width > 0 && e.NewSize.Height > 0)
            {
                clipHost.Clip = new RectangleGeometry(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 10, 10);
            }
        };

        var thumb = new System.Windows.Controls.Image
        {
            Stretch = Stretch.UniformToFill,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        RenderOptions.SetBitmapScalingMode(thumb, BitmapScalingMode.HighQuality);
        clipHost.Children.Add(thumb);

        // Bottom scrim for title legibility.
        var scrim = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Height = 64,
            IsHitTestVisible = false,
            Background = new LinearGradientBrush(
                WpfColor.FromArgb(0, 8, 12, 20),
                WpfColor.FromArgb(215, 8, 12, 20),
                new System.Windows.Point(0, 0),
                new System.Windows.Point(0, 1))
        };
        clipHost.Children.Add(scrim);

        // "Current" / "Selected" status pill pinned to the top-left corner.
        if (isActive || isSelected)
        {
            var statusBadge = new Border
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(8, 8, 0, 0),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 3, 8, 3),
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(isActive
                    ? WpfColor.FromArgb(185, 11, 18, 32)
                    : WpfColor.FromArgb(170, 14, 116, 144)),
                BorderBrush = new SolidColorBrush(isActive
                    ? WpfColor.FromArgb(120, 52, 211, 153)
                    : WpfColor.FromArgb(120, 56, 189, 248)),
                IsHitTestVisible = false
            };
            var statusPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            if (isActive)
            {
                statusPanel.Children.Add(new Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Fill = new SolidColorBrush(WpfColor.FromRgb(52, 211, 153)),
                    Margin = new Thickness(0, 0, 5, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            statusPanel.Children.Add(new TextBlock
            {
                Text = isActive ? "使用中" : "预览中",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            });
            statusBadge.Child = statusPanel;
            clipHost.Children.Add(statusBadge);
        }

        // Removal button in the top-right corner. It rests at 0.68 opacity and the card's hover
        // handlers raise it to full.
        var removeBtn = new Button
        {
            Width = 24,
            Height = 24,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 8, 8, 0),
            Opacity = 0.68,
            Cursor = Cursors.Hand,
            ToolTip = "从壁纸库移除",
            Style = (Style)FindResource("OverlayPillBtn"),
            Padding = new Thickness(0)
        };
        removeBtn.Content = new TextBlock
        {
            Text = "×",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White
        };
        // Marking the click handled stops it bubbling further. The card's tunnelling mouse-down
        // handler separately ignores presses that land inside this button.
        removeBtn.Click += (_, e) =>
        {
            e.Handled = true;
            RemoveEntryFromLibrary(entry);
        };
        clipHost.Children.Add(removeBtn);

        var footer = new Grid
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(10, 0, 8, 8)
        };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var labelPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        labelPanel.Children.Add(new TextBlock
        {
            Text = entry.Name,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        labelPanel.Children.Add(new TextBlock
        {
            Text = StaticWallpaperService.FormatResolutionTag(entry.Width, entry.Height),
            FontSize = 10,
            Foreground = new SolidColorBrush(WpfColor.FromArgb(200, 226, 232, 240)),
            Margin = new Thickness(0, 1, 0, 0)
        });
        footer.Children.Add(labelPanel);

        // Tag carries "active" for the applied entry, the same marker the fit-mode and mockup
        // buttons use.
        var quickApplyBtn = new Button
        {
            MinHeight = 24,
            Padding = new Thickness(9, 2, 9, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Style = (Style)FindResource("OverlayPillBtn"),
            Tag = isActive ? "active" : null,
            Content = new TextBlock
            {
                Text = isActive ? "已应用" : "应用",
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White
            }
        };
        // Selects before applying. Selecting re-renders the gallery and replaces this card, but
        // the captured entry is still what gets applied.
        quickApplyBtn.Click += async (_, e) =>
        {
            e.Handled = true;
            SelectEntry(entry);
            await ApplyEntryAsync(entry);
        };
        Grid.SetColumn(quickApplyBtn, 1);
        footer.Children.Add(quickApplyBtn);

        clipHost.Children.Add(footer);

        card.Child = clipHost;
        // Hover recolours the border only on plain cards, because selected and active cards
        // already use the accent brush and must keep it on leave.
        card.MouseEnter += (_, _) =>
        {
            removeBtn.Opacity = 1;
            if (!isSelected && !isActive)
            {
                card.SetResourceReference(Border.BorderBrushProperty, "Desktop.Accent");
            }
        };
        card.MouseLeave += (_, _) =>
        {
            removeBtn.Opacity = 0.68;
            if (!isSelected && !isActive)
            {
                card.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");
            }
        };
        // The tunnelling preview event reaches the card before the inner buttons handle their
        // Click, so presses inside them are filtered out here. Otherwise one press would both
        // select and remove an entry, or apply it twice.
        card.PreviewMouseLeftButtonDown += async (_, e) =>
        {
            // Skip when the click originates on the inner remove / quick-apply buttons.
            if (IsClickInside(e.OriginalSource as DependencyObject, removeBtn) ||
                IsClickInside(e.OriginalSource as DependencyObject, quickApplyBtn))
            {
                return;
            }

            SelectEntry(entry);
            // On a double-click the second press reports a ClickCount of 2 and applies. In
            // single-click mode the first press already applies.
            if (e.ClickCount >= 2 || _manifest.SingleClickApply)
            {
                await ApplyEntryAsync(entry);
            }
        };

        return (card, thumb);
    }

    /// <summary>
    /// Walks visual parents from the hit element up toward the given ancestor.
    /// `VisualTreeHelper.GetParent` throws for elements that are not visuals, such as text content,
    /// so that case ends the walk and counts as outside.
    /// </summary>
    private static bool IsClickInside(DependencyObject? source, DependencyObject ancestor)
    {
        var current = source;
        while (current is not null)
        {
            if (ReferenceEquals(current, ancestor))
            {
                return true;
            }

            try
            {
                current = VisualTreeHelper.GetParent(current);
            }
            catch
            {
                break;
            }
        }

        return false;
    }

    /// <summary>
    /// Re-renders the whole gallery, not just the preview, because the previously selected card
    /// must lose its highlight and status pill.
    /// </summary>
    private void SelectEntry(StaticWallpaperEntry entry)
    {
        _selectedId = entry.Id;
        _previewingSystemSnapshot = false;
        RenderGallery();
        RenderPreviewHeader();
        _ = LoadPreviewImageAsync();
    }

    /// <summary>
    /// When the service reports that nothing was removed, the panel is left unchanged. Otherwise a
    /// removed selection is cleared, so `EnsureValidSelection` picks a replacement from the
    /// refreshed manifest.
    /// </summary>
    private void RemoveEntryFromLibrary(StaticWallpaperEntry entry)
    {
        if (!_service.RemoveEntry(entry.Id))
        {
            return;
        }

        _thumbCache.Remove(entry.Id);
        if (string.Equals(_selectedId, entry.Id, StringComparison.OrdinalIgnoreCase))
        {
            _selectedId = null;
        }

        _manifest = _service.GetSnapshot();
        _systemSnapshot = _service.GetCurrentSystemSnapshot();
        EnsureValidSelection();
        RenderGallery();
        RenderPreviewHeader();
        _ = LoadPreviewImageAsync();
        StatusText.Text = $"已从壁纸库移除「{entry.Name}」。";
    }

    private async Task ApplyEntryAsync(StaticWallpaperEntry entry)
    {
        await ApplyPathAsync(entry.FilePath, entry.Id, entry.Name);
    }

    /// <summary>
    /// Applies any file with the current fit mode. A non-null entry Id ties it to a library entry,
    /// while system-wallpaper applies pass null. `_busy` is set and the header re-rendered first so
    /// the buttons disable during the await.
    /// </summary>
    private async Task ApplyPathAsync(string filePath, string? entryId, string displayName)
    {
        if (_disposed || _busy)
        {
            return;
        }

        _busy = true;
        RenderPreviewHeader();
        StatusText.Text = $"正在应用「{displayName}」…";

        try
        {
            // The injected callback takes precedence; otherwise the callback is built per apply
            // from the live dynamic-wallpaper state.
            var stopDynamic = _stopDynamicOverride ?? BuildStopDynamicCallback();
            var (success, raw) = await _service.ApplyWallpaperAsync(filePath, _manifest.FitMode, entryId, stopDynamic);
            // Returns right after a dispose during the await; the `finally` block still clears
            // `_busy` but skips all rendering.
            if (_disposed)
            {
                return;
            }

            // The service's message is shown as-is for both success and failure.
            StatusText.Text = raw;
            if (success)
            {
                // Only a successful apply reloads both snapshots, asks the other glass and
                // launcher surfaces to refresh, and raises `WallpaperApplied`.
                _manifest = _service.GetSnapshot();
                _systemSnapshot = _service.GetCurrentSystemSnapshot();
                App.CurrentApp?.RefreshGlassSurfaces();
                App.CurrentApp?.Launchpad?.RefreshWallpaperForSettings();
                SydaFen.Services.Appearance.ClearGlassService.Refresh();
                WallpaperApplied?.Invoke();
            }
        }
        catch (Exception ex)
        {
            App.Log($"(static wallpaper) apply failed: {ex.GetType().Name}");
            if (!_disposed)
            {
                StatusText.Text = "切换壁纸失败，请重试。";
            }
        }
        finally
        {
            _busy = false;
            if (!_disposed)
            {
                // The gallery is re-rendered in `finally` so the "in use" pill and quick-apply
                // label move to the newly active card, even after a failure.
                RenderGallery();
                RenderPreviewHeader();
            }
        }
    }

    /// <summary>
    /// Returns a stop callback only when the dynamic wallpaper runtime is Playing, Paused or
    /// Interacting. When it is in any other state, or there is no runtime, the callback is null.
    /// </summary>
    private static Func<Task>? BuildStopDynamicCallback()
    {
        var wallpaper = App.CurrentApp?.Wallpaper;
        if (wallpaper is null)
        {
            return null;
        }

        var state = wallpaper.Status.State;
        var hasDynamic = state is
            WallpaperRuntime.WallpaperState.Playing or
            WallpaperRuntime.WallpaperState.Paused or
            WallpaperRuntime.WallpaperState.Interacting;
        return hasDynamic
            ? () => wallpaper.ExecuteAsync(new WallpaperRuntime.WallpaperRequest("Stop"))
            : null;
    }

    /// <summary>
    /// Imports files through the service, then focuses the first entry it returned and reports
    /// counts. Unlike apply, the `finally` block re-renders only the header, because the gallery
    /// was already rebuilt inside the try.
    /// </summary>
    private async Task ImportAndPreviewAsync(IEnumerable<string> paths)
    {
        if (_disposed || _busy)
        {
            return;
        }

        _busy = true;
        RenderPreviewHeader();
        StatusText.Text = "正在导入图片并生成预览…";

        try
        {
            var result = await _service.ImportFilesAsync(paths);
            if (_disposed)
            {
                return;
            }

            _manifest = _service.GetSnapshot();
            _systemSnapshot = _service.GetCurrentSystemSnapshot();
            if (result.AddedOrExisting.Count > 0)
            {
                // `AddedOrExisting` also lists duplicates, so importing a file already in the
                // library moves the preview onto the existing entry.
                _selectedId = result.AddedOrExisting[0].Id;
                _previewingSystemSnapshot = false;
            }

            RenderGallery();
            RenderPreviewHeader();
            await LoadPreviewImageAsync();

            var total = _manifest.Items.Count;
            // Tuple is (added, duplicate, rejected). For example, (3, 1, 2) matches the first arm,
            // (2, 0, 0) the second and (0, 2, 0) the third. (0, 0, 3) and the other remaining
            // combinations fall to the format-and-size message.
            StatusText.Text = (result.NewlyAddedCount, result.DuplicateCount, result.RejectedCount) switch
            {
                ( > 0, > 0, _) => $"已添加 {result.NewlyAddedCount} 张新壁纸（跳过 {result.DuplicateCount} 张重复图片，库内共 {total} 张）。",
                ( > 0, 0, 0) => $"已添加 {result.NewlyAddedCount} 张新壁纸到壁纸库（共 {total} 张），点击卡片即可预览或设为桌面。",
                (0, > 0, 0) => $"所选图片已在壁纸库中（库内共 {total} 张），已为你定位预览。",
                _ => "未导入有效图片，请选择 JPG、PNG、WebP 或 BMP 格式（64 MB 以内）。"
            };
        }
        catch (Exception ex)
        {
            App.Log($"(static wallpaper) import failed: {ex.GetType().Name}");
            if (!_disposed)
            {
                StatusText.Text = "上传壁纸失败，请检查文件是否可读。";
            }
        }
        finally
        {
            _busy = false;
            if (!_disposed)
            {
                RenderPreviewHeader();
            }
        }
    }

    /// <summary>
    /// Marks exactly the one button matching the mode with "active" and clears the Tag on the other
    /// four.
    /// </summary>
    private void UpdateFitModeButtons(WallpaperFitMode activeMode)
    {
        FitFillBtn.Tag = activeMode == WallpaperFitMode.Fill ? "active" : null;
        FitContainBtn.Tag = activeMode == WallpaperFitMode.Fit ? "active" : null;
        FitStretchBtn.Tag = activeMode == WallpaperFitMode.Stretch ? "active" : null;
        FitCenterBtn.Tag = activeMode == WallpaperFitMode.Center ? "active" : null;
        FitSpanBtn.Tag = activeMode == WallpaperFitMode.Span ? "active" : null;
    }

    private async void OnFitModeClick(object sender, RoutedEventArgs e)
    {
        if (_initializing || sender is not Button btn)
        {
            return;
        }

        // Mode is chosen by the clicked button's name; the Fill button and any unlisted name both
        // give Fill.
        var mode = btn.Name switch
        {
            nameof(FitContainBtn) => WallpaperFitMode.Fit,
            nameof(FitStretchBtn) => WallpaperFitMode.Stretch,
            nameof(FitCenterBtn) => WallpaperFitMode.Center,
            nameof(FitSpanBtn) => WallpaperFitMode.Span,
            _ => WallpaperFitMode.Fill
        };

        // Persists the preference, reloads the manifest and updates the preview stretch. The
        // wallpaper is reapplied only when the selected entry is the active one, so a different
        // previewed entry just changes how the preview is drawn.
        _service.SetFitModePreference(mode);
        _manifest = _service.GetSnapshot();
        UpdateFitModeButtons(mode);
        UpdatePreviewStretch();

        var selected = SelectedEntry;
        if (selected is not null && string.Equals(selected.Id, ActiveLibraryId, StringComparison.OrdinalIgnoreCase))
        {
            await ApplyEntryAsync(selected);
        }
    }

    /// <summary>
    /// Persists the switch state and patches the local manifest copy with a `with` expression
    /// instead of reloading it from the service.
    /// </summary>
    private void OnSingleClickChanged(object sender, RoutedEventArgs e)
    {
        if (_initializing)
        {
            return;
        }

        var enabled = SingleClickSwitch.IsChecked == true;
        _service.SetSingleClickApply(enabled);
        _manifest = _manifest with { SingleClickApply = enabled };
        StatusText.Text = enabled
            ? "已开启「单击即切换」：单击图库任意壁纸立即应用到桌面。"
            : "已关闭「单击即切换」：单击先预览，双击或点击「应用」切换壁纸。";
    }

    private async void OnUploadClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var window = Window.GetWindow(this);
            // Holds whatever `SuppressAutoHide` returns until the dialog closes. When the window
            // is not a `UtilityHubWindow`, the value is null, and `using` accepts null without
            // error.
            using var suppress = (window as UtilityHubWindow)?.SuppressAutoHide(0);
            var dialog = new OpenFileDialog
            {
                Title = "上传静态壁纸（支持多选）",
                Filter = "图片壁纸|*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.jfif;*.tif;*.tiff",
                Multiselect = true,
                CheckFileExists = true
            };

            // The dialog is owned by the hosting window when there is one, and shown unowned
            // otherwise.
            var picked = window is not null ? dialog.ShowDialog(window) : dialog.ShowDialog();
            if (picked == true && dialog.FileNames.Length > 0)
            {
                await ImportAndPreviewAsync(dialog.FileNames);
            }
        }
        catch (Exception ex)
        {
            App.Log($"(static wallpaper) file dialog failed: {ex.GetType().Name}");
            StatusText.Text = "无法打开文件选择器，请重试。";
        }
    }

    /// <summary>
    /// Copies the current system wallpaper into the library and then selects the new entry. The
    /// `_busy` guard and `finally` mirror those in `ApplyPathAsync` and `ImportAndPreviewAsync`.
    /// </summary>
    private async void OnSaveCurrentSystemClick(object sender, RoutedEventArgs e)
    {
        if (_disposed || _busy)
        {
            return;
        }

        _busy = true;
        RenderPreviewHeader();
        try
        {
            var imported = await _service.ImportCurrentSystemWallpaperAsync();
            if (_disposed)
            {
                return;
            }

            // A null result means the service could not read the system wallpaper file; the panel
            // state is left as it was.
            if (imported is not null)
            {
                _manifest = _service.GetSnapshot();
                _systemSnapshot = _service.GetCurrentSystemSnapshot();
                _selectedId = imported.Id;
                _previewingSystemSnapshot = false;
                RenderGallery();
                RenderPreviewHeader();
                await LoadPreviewImageAsync();
                StatusText.Text = "已将当前桌面壁纸收藏到静态壁纸库。";
            }
            else
            {
                StatusText.Text = "未能读取当前系统壁纸文件。";
            }
        }
        finally
        {
            _busy = false;
            if (!_disposed)
            {
                RenderPreviewHeader();
            }
        }
    }

    /// <summary>
    /// Applies the selected library entry if there is one. Otherwise, while the system wallpaper is
    /// being previewed, it re-applies that file with the current fit mode and no entry Id.
    /// </summary>
    private async void OnApplyPreviewClick(object sender, RoutedEventArgs e)
    {
        var selected = SelectedEntry;
        if (selected is not null)
        {
            await ApplyEntryAsync(selected);
            return;
        }

        if (_previewingSystemSnapshot && !string.IsNullOrWhiteSpace(_systemSnapshot?.Path))
        {
            await ApplyPathAsync(_systemSnapshot!.Path!, null, _systemSnapshot.DisplayName);
        }
    }

    private async void OnPrevWallpaperClick(object sender, RoutedEventArgs e)
    {
        await StepAndApplyAsync(-1);
    }

    private async void OnNextWallpaperClick(object sender, RoutedEventArgs e)
    {
        await StepAndApplyAsync(1);
    }

    /// <summary>
    /// Steps through the manifest order with wrap-around. Example: with 5 items at index 0, a delta
    /// of -1 gives -1 % 5 = -1, then +5 gives index 4; index 4 with +1 gives 0. A selection not
    /// found in the list counts as index 0.
    /// </summary>
    private async Task StepAndApplyAsync(int delta)
    {
        if (_manifest.Items.Count < 2 || _busy)
        {
            return;
        }

        var currentIndex = _manifest.Items.FindIndex(i => string.Equals(i.Id, _selectedId, StringComparison.OrdinalIgnoreCase));
        if (currentIndex < 0)
        {
            currentIndex = 0;
        }

        var nextIndex = (currentIndex + delta) % _manifest.Items.Count;
        if (nextIndex < 0)
        {
            nextIndex += _manifest.Items.Count;
        }

        var next = _manifest.Items[nextIndex];
        SelectEntry(next);
        await ApplyEntryAsync(next);

        // If the lightbox is open, keep it in sync with the newly applied wallpaper.
        if (LightboxOverlay.Visibility == Visibility.Visible)
        {
            LightboxTitleText.Text = next.Name;
            LightboxMetaText.Text = StaticWallpaperService.FormatResolutionTag(next.Width, next.Height);
            // Refreshed after the apply, so an open lightbox shows the new wallpaper at the 1440
            // size argument.
            LightboxImage.Source = await StaticWallpaperService.LoadBitmapAsync(next.FilePath, 1440);
        }
    }

    /// <summary>
    /// Picks from Count - 1 slots and shifts past the current index, so shuffle never lands on the
    /// current wallpaper. Example: 4 items with current index 1, `Next(3)` gives 0 to 2, which map
    /// to 0, 2 and 3.
    /// </summary>
    private async void OnShuffleWallpaperClick(object sender, RoutedEventArgs e)
    {
        if (_manifest.Items.Count < 2 || _busy)
        {
            return;
        }

        var currentIndex = _manifest.Items.FindIndex(i => string.Equals(i.Id, _selectedId, StringComparison.OrdinalIgnoreCase));
        var pick = _rng.Next(_manifest.Items.Count - 1);
        if (pick >= currentIndex && currentIndex >= 0)
        {
            pick++;
        }

        var picked = _manifest.Items[pick];
        SelectEntry(picked);
        await ApplyEntryAsync(picked);
    }

    /// <summary>
    /// Toggles the desktop mockup overlay over the preview and mirrors the state in the button's
    /// Tag.
    /// </summary>
    private void OnToggleMockupClick(object sender, RoutedEventArgs e)
    {
        _showMockup = !_showMockup;
        DesktopMockupOverlay.Visibility = _showMockup ? Visibility.Visible : Visibility.Collapsed;
        MockupToggleBtn.Tag = _showMockup ? "active" : null;
    }

    /// <summary>
    /// Opens at once with the preview's existing bitmap and labels, then swaps in a larger decode.
    /// The swap is skipped if the lightbox was closed while decoding.
    /// </summary>
    private async void OnOpenLightboxClick(object sender, RoutedEventArgs e)
    {
        var path = PreviewFilePath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        LightboxTitleText.Text = PreviewTitleText.Text;
        LightboxMetaText.Text = PreviewDetailsText.Text;
        LightboxImage.Source = PreviewImage.Source;
        LightboxOverlay.Visibility = Visibility.Visible;

        // Upgrade to a sharper decode for the enlarged view.
        var sharp = await StaticWallpaperService.LoadBitmapAsync(path, 1600);
        if (!_disposed && sharp is not null && LightboxOverlay.Visibility == Visibility.Visible)
        {
            LightboxImage.Source = sharp;
        }
    }

    private void OnCloseLightboxClick(object sender, RoutedEventArgs e)
    {
        LightboxOverlay.Visibility = Visibility.Collapsed;
    }

    private void OnLightboxBackdropClick(object sender, MouseButtonEventArgs e)
    {
        // A click on the dimmed backdrop closes the lightbox.
        LightboxOverlay.Visibility = Visibility.Collapsed;
    }

    private void OnLightboxImageClick(object sender, MouseButtonEventArgs e)
    {
        // Marks the mouse event handled so a click on the image stops routing and does not reach
        // an ancestor handler such as the backdrop's.
        e.Handled = true;
    }

    /// <summary>Aspect ratio of the primary display (16:9 on most machines). Clamped so ultra-wide / odd
    /// resolutions do not produce an absurdly tall or short preview stage.</summary>
    internal static double ScreenPreviewAspectRatio()
    {
        // Example: 1920×1080 gives 1.78 unchanged, 3440×1440 gives 2.39 clamped to 2.25, and
        // 1280×1024 gives 1.25 raised to 1.33. A zero or non-finite ratio falls back to 16:9.
        var w = SystemParameters.PrimaryScreenWidth;
        var h = SystemParameters.PrimaryScreenHeight;
        if (w > 0 && h > 0 && double.IsFinite(w / h))
        {
            return Math.Clamp(w / h, 1.33, 2.25);
        }

        return 16.0 / 9.0;
    }

    /// <summary>Height (logical px) for a preview stage whose width is <paramref name="stageWidth"/>.</summary>
    internal static double ComputeStageHeight(double stageWidth) =>
        Math.Max(180, Math.Round(stageWidth / ScreenPreviewAspectRatio()));

    /// <summary>Keeps the preview stage exactly matching the screen proportion at any panel width.</summary>
    private void OnPreviewStageSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Ignores zero widths reported before layout, which would collapse the stage to its 180
        // minimum.
        if (e.NewSize.Width <= 0)
        {
            return;
        }

        var height = ComputeStageHeight(e.NewSize.Width);
        // Example: a width of 800 at 16:9 gives 450. The 0.5 tolerance avoids writing an equal
        // height back on every size change, and NaN means Height has never been set.
        if (double.IsNaN(PreviewStageFrame.Height) || Math.Abs(PreviewStageFrame.Height - height) > 0.5)
        {
            PreviewStageFrame.Height = height;
        }
    }

    /// <summary>Rounds the rectangular preview image inside its stage frame.</summary>
    private void OnClipHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Skips sizes not yet laid out; the 11 radius differs from the cards' 10.
        if (e.NewSize.Width <= 0 || e.NewSize.Height <= 0)
        {
            return;
        }

        if (sender is FrameworkElement host)
        {
            host.Clip = new RectangleGeometry(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 11, 11);
        }
    }

    // Drag over / drop handling is wired to the whole panel root (see XAML) so it keeps receiving
    // DragEnter/DragOver for the entire gesture.
    private void OnPanelDragOver(object sender, DragEventArgs e)
    {
        // Accepts the drag as a copy when at least one dropped path has a supported extension, and
        // shows the overlay only then. Marking the event handled keeps the chosen effect.
        if (e.Data.GetDataPresent(DataFormats.FileDrop)
            && e.Data.GetData(DataFormats.FileDrop) is string[] files
            && files.Any(StaticWallpaperService.IsSupportedImageExtension))
        {
            e.Effects = DragDropEffects.Copy;
            DragOverlay.Visibility = Visibility.Visible;
        }
        else
        {
            e.Effects = DragDropEffects.None;
            DragOverlay.Visibility = Visibility.Collapsed;
        }

        e.Handled = true;
    }

    private void OnPanelDragLeave(object sender, DragEventArgs e)
    {
        // Only dismiss when the cursor actually leaves the panel bounds (re-entries fire constantly).
        var position = e.GetPosition(this);
        // Dismisses the overlay only when the pointer is at or beyond the panel edges. Leaves
        // caused by crossing child elements inside the panel keep it visible.
        if (position.X <= 0 || position.Y <= 0 || position.X >= ActualWidth || position.Y >= ActualHeight)
        {
            DragOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private async void OnPanelDrop(object sender, DragEventArgs e)
    {
        // The overlay is hidden before any check so it never remains after a drop, even an invalid
        // one.
        DragOverlay.Visibility = Visibility.Collapsed;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
        {
            return;
        }

        e.Handled = true;
        // Passes every dropped path, supported or not, to the import, whose result counts the
        // rejected files.
        await ImportAndPreviewAsync(files);
    }

    /// <summary>
    /// `ColorConverter` throws on unparseable strings; any exception, or a non-colour result,
    /// yields false with a default colour.
    /// </summary>
    private static bool TryParseColor(string hex, out WpfColor color)
    {
        try
        {
            var converted = ColorConverter.ConvertFromString(hex);
            if (converted is WpfColor wc)
            {
                color = wc;
                return true;
            }
        }
        catch
        {
            // Ignore invalid color strings.
        }

        color = default;
        return false;
    }

    /// <summary>
    /// Marks the panel disposed, unhooks the constructor's event subscriptions and empties the
    /// cache. Pending async work notices `_disposed` at its next check and stops; a second call
    /// does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Loaded -= OnLoaded;
        Unloaded -= OnUnloaded;
        DragLeave -= OnPanelDragLeave;
        SizeChanged -= OnPanelSizeChanged;
        PreviewKeyDown -= OnPreviewKeyDown;
        _thumbCache.Clear();
    }
}
