/*
 * Shows a full-screen gallery of the widget catalog, with one card per entry holding a live
 * preview, an optional small/medium/large size row and an add/remove toggle. ShowGallery sizes the
 * window to the primary screen, reapplies the palette and rebuilds every card through BuildCards,
 * which calls Preview for each entry. HideGallery hides the window and disposes the preview
 * controls collected in _previews. Theme, appearance and wallpaper events are marshalled onto the
 * UI thread to repaint the glass background, while the widget manager's Changed event only
 * relabels the existing toggle buttons. Escape, a backdrop click or losing activation hides the
 * gallery, unless a snip is in progress or dismissal is suppressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Snip;
using SydaFen.Models;
using SydaFen.Views.Schedule;
using SydaFen.Views.Widgets;

namespace SydaFen.Views;

public partial class WidgetGalleryWindow : Window
{
    /// <summary>
    /// Disposable preview controls created by Preview for "shixu" and the generic case.
    /// ClearPreviews disposes them all and empties the list.
    /// </summary>
    private readonly List<IDisposable> _previews = new();
    /// <summary>
    /// Maps each catalog type to its add/remove button, so RefreshCardStates can relabel buttons in
    /// place without rebuilding cards. BuildCards resets it.
    /// </summary>
    private readonly Dictionary<string, Button> _states = new();
    /// <summary>
    /// Every built card paired with its catalog entry, in catalog order. Search filtering matches
    /// against the entry's Title and Desc and shows or hides the paired card.
    /// </summary>
    private readonly List<(WidgetCatalogEntry Entry, Border Card)> _cards = new();
    /// <summary>
    /// Size preset chosen per widget type. It is never cleared, so a rebuild after a theme change
    /// or a reopen reuses the last choice. Types absent here fall back to DefaultPreset.
    /// </summary>
    private readonly Dictionary<string, int> _selectedPresets = new();

    public WidgetGalleryWindow()
    {
        InitializeComponent();
        DesktopSurfacePalette.Apply(this);
        ThemeService.ThemeChanged += ThemeChanged;
        AppearanceService.Changed += PaletteChanged;
        ClearGlassService.Changed += OnWallpaperFrameReady;
        ClearGlassService.SurfacePolicyChanged += OnWallpaperFrameReady;
        // Turns off the system backdrop once the native handle exists, leaving the background to
        // the brush set by ApplyBackground.
        SourceInitialized += (_, _) => BackdropService.DisableDwmBackdrop(this);
        Loaded += (_, _) => ApplyBackground();
        SizeChanged += (_, _) =>
        {
            // Deferred to Render priority so ApplyBackground runs after layout has produced the
            // new ActualWidth and ActualHeight it checks.
            if (IsVisible) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
                new Action(ApplyBackground));
        };
        IsVisibleChanged += (_, _) =>
        {
            // Detaches on every visibility change before reattaching, so the handler is attached
            // at most once and only while the window is visible.
            WallpaperGlassService.Updated -= OnWallpaperFrameReady;
            if (IsVisible) WallpaperGlassService.Updated += OnWallpaperFrameReady;
        };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                HideGallery();
                e.Handled = true;
            }
        };
        Deactivated += (_, _) =>
        {
            // While the snip guard suppresses dismissal, losing focus is ignored entirely.
            if (SnipDismissalGuard.IsSuppressed) return;

            // Captures the guard version at deactivation time. The deferred check passes it to
            // CanDismiss, so a guard change before ContextIdle can cancel the hide.
            var generation = SnipDismissalGuard.Version;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
                new Action(() =>
                {
                    // Rechecked at ContextIdle: if focus came back, the window is already hidden,
                    // or a snip has started, the gallery stays as it is.
                    if (IsVisible && !IsActive &&
                        SnipDismissalGuard.CanDismiss(generation) &&
                        !App.CurrentApp.Snip.IsSnipping)
                        HideGallery();
                }));
        };
        // 添加/移除组件后原地刷新按钮状态（避免重建卡片导致布局抖动和内容消失）
        App.CurrentApp.Widgets.Changed += RefreshCardStates;
        App.CurrentApp.Widgets.EditModeChanged += EditChanged;
        // Detaches every app-level and static subscription made above so these events stop calling
        // into the closed window, then disposes the previews.
        Closed += (_, _) =>
        {
            App.CurrentApp.Widgets.Changed -= RefreshCardStates;
            App.CurrentApp.Widgets.EditModeChanged -= EditChanged;
            ThemeService.ThemeChanged -= ThemeChanged;
            AppearanceService.Changed -= PaletteChanged;
            ClearGlassService.Changed -= OnWallpaperFrameReady;
            ClearGlassService.SurfacePolicyChanged -= OnWallpaperFrameReady;
            WallpaperGlassService.Updated -= OnWallpaperFrameReady;
            ClearPreviews();
        };
    }

    /// <summary>
    /// Called before each rebuild, on every hide and on close. The list is emptied after disposal
    /// so no control is disposed twice by this method.
    /// </summary>
    private void ClearPreviews()
    {
        foreach (var p in _previews) p.Dispose();
        _previews.Clear();
    }

    // ── 实时预览：玻璃底色 + 语义墨色 ──
    private FrameworkElement Preview(WidgetCatalogEntry entry, int preset)
    {
        // Brushes are taken from the palette once per call, so a preview keeps its build-time
        // colors until it is rebuilt, which is why ThemeChanged rebuilds the cards.
        var readablePalette = ReadableSurfacePalette.Current();
        var glassFill = ReadableSurfacePalette.Brush(readablePalette.Surface);
        var previewPrimary = ReadableSurfacePalette.Brush(readablePalette.Primary);
        var previewSecondary = ReadableSurfacePalette.Brush(readablePalette.Secondary);
        // Lyrics gets a static text panel with no Viewbox; the preset is not used.
        if (entry.Type == "lyrics")
        {
            var line = new TextBlock
            {
                Text = "♫ 音乐与歌词\n播放 / 暂停 · 同步歌词\n添加后右键设置",
                FontSize = 16,
                TextAlignment = System.Windows.TextAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = previewPrimary
            };
            return new Border
            {
                Child = line,
                Background = glassFill, CornerRadius = new System.Windows.CornerRadius(12),
                Padding = new System.Windows.Thickness(16)
            };
        }

        // Pomodoro gets a fixed 160×160 mock-up that ignores the preset. The Viewbox below scales
        // it into the host, for example by about 0.89 when 142 pixels of height are available.
        if (entry.Type == "pomodoro")
        {
            // 缩略图：番茄专注计时器（图标 + 时间 + 标签）
            var pomoGrid = new Grid { Width = 160, Height = 160 };
            var pomoContent = new StackPanel
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            pomoContent.Children.Add(new TextBlock
            {
                Text = "🍅", FontSize = 28, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 0, 4)
            });
            pomoContent.Children.Add(new TextBlock
            {
                Text = "25:00", FontSize = 24, FontWeight = System.Windows.FontWeights.Bold,
                Foreground = previewPrimary, HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });
            pomoContent.Children.Add(new TextBlock
            {
                Text = "番茄专注 · 25 分钟", FontSize = 11,
                Foreground = previewSecondary, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 4, 0, 0)
            });

            // The badge text color comes from InkOnSurface, given the red accent and the current
            // surface color, instead of the raw red.
            var pomoLabelBg = new Border
            {
                CornerRadius = new System.Windows.CornerRadius(10),
                Background = new SolidColorBrush(Color.FromArgb(35, 255, 69, 58)),
                Padding = new System.Windows.Thickness(10, 3, 10, 3),
                Margin = new System.Windows.Thickness(0, 8, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "保持高效", FontSize = 10.5, FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = ReadableSurfacePalette.Brush(ReadableSurfacePalette.InkOnSurface(
                        Color.FromRgb(255, 69, 58), readablePalette.Surface))
                }
            };
            pomoContent.Children.Add(pomoLabelBg);
            pomoGrid.Children.Add(pomoContent);

            var pomoContainer = new Border
            {
                CornerRadius = new System.Windows.CornerRadius(22),
                Background = glassFill,
                Child = pomoGrid,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black, Opacity = .25, BlurRadius = 14, ShadowDepth = 4
                }
            };
            // Opts the container out of StableGlassInk, as every Viewbox-wrapped preview in this
            // method does.
            StableGlassInk.SetEnabled(pomoContainer, false);

            // Uniform stretch fits the fixed-size mock-up into the preview host without
            // distortion. Hit testing is off, so clicks never reach the preview content.
            return new Viewbox
            {
                Child = pomoContainer,
                Stretch = Stretch.Uniform,
                IsHitTestVisible = false
            };
        }

        if (entry.Type == "sysmon")
        {
            // The 16-pixel margin adds to the measured size, giving a 372×192 block that the
            // Viewbox scales by the tighter of its width and height ratios.
            var monGrid = new Grid { Width = 340, Height = 160, Margin = new System.Windows.Thickness(16) };
            monGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            monGrid.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

            var monHeader = new DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 12) };
            monHeader.Children.Add(new TextBlock
            {
                Text = "📊 系统监视", FontSize = 14, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = previewPrimary
            });
            var monStatus = new TextBlock
            {
                Text = "实时监控", FontSize = 11,
                Foreground = previewSecondary, HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            DockPanel.SetDock(monStatus, Dock.Right);
            monHeader.Children.Add(monStatus);
            monGrid.Children.Add(monHeader);

            var gaugesGrid = new System.Windows.Controls.Primitives.UniformGrid
            {
                Columns = 2, Rows = 1
            };
            System.Windows.Controls.Grid.SetRow(gaugesGrid, 1);
            // Gauge values and bar fills are fixed sample numbers, not live readings.
            gaugesGrid.Children.Add(CreateMiniGauge("CPU", "24%", previewPrimary, previewSecondary,
                Color.FromRgb(10, 132, 255)));
            gaugesGrid.Children.Add(CreateMiniGauge("内存", "58%", previewPrimary, previewSecondary,
                Color.FromRgb(48, 209, 88)));
            monGrid.Children.Add(gaugesGrid);

            var monContainer = new Border
            {
                CornerRadius = new System.Windows.CornerRadius(22),
                Background = glassFill,
                Child = monGrid,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black, Opacity = .25, BlurRadius = 14, ShadowDepth = 4
                }
            };
            StableGlassInk.SetEnabled(monContainer, false);

            return new Viewbox
            {
                Child = monContainer,
                Stretch = Stretch.Uniform,
                IsHitTestVisible = false
            };
        }

        // The schedule preview is a real ScheduleWidget sized by SizeFor for the chosen preset. It
        // is the Border's direct child, which matches the Viewbox→Border→control path the size
        // buttons walk to dispose it.
        if (entry.Type == "shixu")
        {
            var size = WidgetWindow.SizeFor("shixu", preset);
            var previewWidget = new ScheduleWidget(new WidgetInstance
                { Type = "shixu", SizePreset = preset }, preview: true)
                { Width = size.Item1, Height = size.Item2 };
            _previews.Add(previewWidget);
            var shixuContainer = new Border
            {
                Background = glassFill,
                CornerRadius = new System.Windows.CornerRadius(22),
                Child = previewWidget
            };
            StableGlassInk.SetEnabled(shixuContainer, false);
            return new Viewbox
            {
                Child = shixuContainer,
                Stretch = Stretch.Uniform,
                IsHitTestVisible = false
            };
        }

        // 其余组件：用真实小组件控件做实时预览（沿用已保存的同类组件数据）
        var inst = new WidgetInstance { Type = entry.Type, SizePreset = preset };
        // Borrows the payload of the first saved widget of the same type, so the preview shows the
        // user's data. The result is null when none is saved, because of the null-conditional
        // access.
        inst.Payload = App.CurrentApp.Settings.Widgets
            .FirstOrDefault(w => w.Type == entry.Type)?.Payload;
        // Presets is indexed by preset, so the value must be a valid index: 0–2 from the size
        // buttons, otherwise a saved choice or DefaultPreset.
        var size2 = WidgetWindow.Presets[preset];
        var card = new SonomaWidget(inst, preview: true)
        {
            Width = size2.Item1,
            Height = size2.Item2
        };
        var container = new Border
        {
            CornerRadius = new System.Windows.CornerRadius(22),
            Background = glassFill,
            Child = card,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black, Opacity = .22, BlurRadius = 12, ShadowDepth = 3
            }
        };
        StableGlassInk.SetEnabled(container, false);
        // Sets the frame's background again from the palette surface current at this moment.
        ApplyPreviewPalette(card, container);
        _previews.Add(card);
        return new Viewbox
        {
            Child = container,
            Stretch = Stretch.Uniform,
            IsHitTestVisible = false
        };
    }

    /// <summary>
    /// Builds one gauge: the label sits on the left and the value is docked right above a thin bar.
    /// The fill width is a fixed 65 pixels, whatever the value text says.
    /// </summary>
    private static FrameworkElement CreateMiniGauge(string label, string val,
        Brush textPrimary, Brush textSecondary, Color barColor)
    {
        var panel = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(6, 0, 6, 0) };
        var top = new DockPanel();
        top.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = textSecondary });
        var valText = new TextBlock
        {
            Text = val, FontSize = 13, FontWeight = System.Windows.FontWeights.Bold,
            Foreground = textPrimary, HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        DockPanel.SetDock(valText, Dock.Right);
        top.Children.Add(valText);
        panel.Children.Add(top);

        var track = new Border
        {
            Height = 6, CornerRadius = new System.Windows.CornerRadius(3),
            Background = new SolidColorBrush(Color.FromArgb(40, 128, 128, 128)),
            Margin = new System.Windows.Thickness(0, 6, 0, 0),
            Child = new Border
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Width = 65,
                CornerRadius = new System.Windows.CornerRadius(3),
                Background = new SolidColorBrush(barColor)
            }
        };
        panel.Children.Add(track);

        return panel;
    }

    /// <summary>
    /// Only the frame's background is set, from the surface color of the current palette.
    /// </summary>
    private static void ApplyPreviewPalette(SonomaWidget card, Border frame)
    {
        frame.Background = ReadableSurfacePalette.Brush(ReadableSurfacePalette.Current().Surface);
    }

    /// <summary>
    /// When raised from another thread, the method re-posts itself to the dispatcher and returns.
    /// On the UI thread it reapplies the desktop palette, and the background only while visible.
    /// </summary>
    private void PaletteChanged()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(PaletteChanged);
            return;
        }

        DesktopSurfacePalette.Apply(this);
        if (IsVisible) ApplyBackground();
    }

    /// <summary>
    /// Uses the same self-marshalling pattern as PaletteChanged. Nothing is painted while the
    /// window is hidden.
    /// </summary>
    private void OnWallpaperFrameReady()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(OnWallpaperFrameReady);
            return;
        }

        if (IsVisible) ApplyBackground();
    }

    private void ApplyBackground()
    {
        // Skips the work until Root has a nonzero laid-out size, which is why ShowGallery calls
        // UpdateLayout first and SizeChanged defers to Render priority.
        if (!IsVisible || Root.ActualWidth <= 0 || Root.ActualHeight <= 0) return;
        Root.Background = ClearGlassService.PanelBrush(Root);
        GlassReadability.Apply(Root);
    }

    /// <summary>
    /// Marshals itself like PaletteChanged. A hidden gallery skips the rebuild because ShowGallery
    /// rebuilds anyway.
    /// </summary>
    private void ThemeChanged()
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(ThemeChanged); return; }
        PaletteChanged();
        // 主题切换会影响每张卡片的壳体底色，可见时需完整重建。
        if (IsVisible)
        {
            BuildCards();
            ApplyBackground();
        }
    }

    // ── 小组件库：库 + 实时预览 ──
    private void BuildCards()
    {
        // Old previews are disposed and all three collections emptied before repopulating, so
        // _states and _cards only reference the cards built now.
        ClearPreviews();
        Cards.Items.Clear();
        _states.Clear();
        _cards.Clear();
        foreach (var entry in WidgetManager.Catalog)
        {
            // With no prior choice this is DefaultPreset. After the user clicks 大 (index 2), later
            // rebuilds start at 2.
            var currentPreset = _selectedPresets.GetValueOrDefault(entry.Type, entry.DefaultPreset);

            var panel = new StackPanel();
            // 实时预览（预览区用户可选小/中/大，立即重建）
            var previewHost = new Border
            {
                Height = 162,
                Margin = new System.Windows.Thickness(12, 12, 12, 8),
                CornerRadius = new System.Windows.CornerRadius(14),
                Padding = new System.Windows.Thickness(10)
            };
            previewHost.Child = Preview(entry, currentPreset);
            previewHost.SetResourceReference(Border.BackgroundProperty, "Desktop.AccentSoft");
            panel.Children.Add(previewHost);

            // 尺寸（系统监视、番茄专注计时器与歌词只有固定大小，不需要选择）
            var sizeRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Height = 36
            };
            var sizeButtons = new List<Button>();
            // Fixed-size types still add the row with its fixed 36-pixel height, so the title
            // starts at the same offset on every card.
            if (entry.Type != "sysmon" && entry.Type != "pomodoro" && entry.Type != "lyrics")
                for (var i = 0; i < 3; i++)
                {
                    // Copies the loop counter because a C# for-loop variable is shared across
                    // iterations, while each lambda needs its own index.
                    var preset = i;
                    // A click rebuilds only this card's preview, records the choice, and recolors
                    // the buttons so that only the selected one uses the accent.
                    var button = ScheduleUi.Button(new[] { "小", "中", "大" }[i], () =>
                    {
                        // 切换前释放旧预览：Viewbox→Border→预览控件
                        if (previewHost.Child is Viewbox oldVb &&
                            oldVb.Child is Border oldBorder &&
                            oldBorder.Child is IDisposable oldDisposable)
                        {
                            oldDisposable.Dispose();
                            _previews.Remove(oldDisposable);
                        }
                        currentPreset = preset;
                        // Stored so the next BuildCards starts this card at the same size.
                        _selectedPresets[entry.Type] = preset;
                        previewHost.Child = Preview(entry, preset);
                        // sizeButtons is complete before any click can occur, because all three
                        // buttons are added within this loop.
                        for (var j = 0; j < sizeButtons.Count; j++)
                            sizeButtons[j].SetResourceReference(Control.BackgroundProperty,
                                j == preset ? "Desktop.AccentSoft" : "Desktop.Card");
                    });
                    button.MinWidth = 48;
                    button.Padding = new System.Windows.Thickness(10, 4, 10, 4);
                    button.SetResourceReference(Control.BackgroundProperty,
                        i == currentPreset ? "Desktop.AccentSoft" : "Desktop.Card");
                    sizeButtons.Add(button);
                    sizeRow.Children.Add(button);
                }
            panel.Children.Add(sizeRow);

            var title = new TextBlock
            {
                Text = entry.Title,
                FontSize = 16,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Margin = new System.Windows.Thickness(14, 8, 14, 4)
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Text");
            panel.Children.Add(title);
            var desc = new TextBlock
            {
                Text = entry.Desc,
                FontSize = 12,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                LineHeight = 18,
                MinHeight = 38,
                Margin = new System.Windows.Thickness(14, 0, 14, 12)
            };
            desc.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Muted");
            panel.Children.Add(desc);

            // Created with an empty label. RefreshCardStates fills it at the end of BuildCards and
            // after every Toggle raises Changed.
            Button buttonRef = null;
            buttonRef = ScheduleUi.Button("", () =>
            {
                App.CurrentApp.Widgets.Toggle(entry.Type);
                // Changed 事件会触发 RefreshCardStates 刷新按钮状态
            });
            buttonRef.Margin = new System.Windows.Thickness(12, 0, 12, 14);
            buttonRef.MinHeight = 36;
            _states[entry.Type] = buttonRef;
            panel.Children.Add(buttonRef);

            var card = new Border
            {
                Width = 264, Margin = new System.Windows.Thickness(10),
                CornerRadius = new System.Windows.CornerRadius(18),
                BorderThickness = new System.Windows.Thickness(1),
                Child = panel
            };
            card.SetResourceReference(Border.BackgroundProperty, "Desktop.Card");
            card.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");
            // Hovering swaps the border to the accent resource, and leaving restores the normal
            // border resource.
            card.MouseEnter += (_, _) => card.SetResourceReference(Border.BorderBrushProperty, "Desktop.Accent");
            card.MouseLeave += (_, _) => card.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");
            _cards.Add((entry, card));
            Cards.Items.Add(card);
        }
        // Once every card exists, the method fills the button labels, syncs the edit-mode button,
        // and reruns the current search so an existing query still hides non-matching cards.
        RefreshCardStates();
        UpdateEditModeButton();
        OnSearchTextChanged(SearchInput, new TextChangedEventArgs(TextBoxBase.TextChangedEvent, UndoAction.None));
    }

    /// <summary>
    /// 原地刷新每张卡片上的按钮可用状态（Content/色调/AutomationName）。
    /// </summary>
    private void RefreshCardStates()
    {
        // Changed may arrive off the UI thread, so the method re-posts itself to the dispatcher.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(RefreshCardStates);
            return;
        }

        // Only updates the existing buttons; the previews are not recreated, so layout stays put.
        foreach (var (type, button) in _states)
        {
            var enabled = App.CurrentApp.Widgets.IsEnabled(type);
            button.Content = enabled ? "✓ 已添加 · 点击移除" : "＋ 添加小组件";
            button.SetResourceReference(Control.BackgroundProperty,
                enabled ? "Desktop.AccentSoft" : "Desktop.Action");
            button.SetResourceReference(Control.ForegroundProperty,
                enabled ? "Desktop.Text" : "Desktop.OnAccent");
            // The automation name mirrors the visible label, so assistive tools announce the added
            // or removed state.
            AutomationProperties.SetName(button, button.Content?.ToString());
        }
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // The hint depends on the raw text, but the query is trimmed. For example, "  " hides the
        // hint yet leaves every card visible.
        SearchHint.Visibility = string.IsNullOrEmpty(SearchInput.Text)
            ? Visibility.Visible : Visibility.Collapsed;

        var query = SearchInput.Text.Trim();
        foreach (var (entry, card) in _cards)
        {
            // Case-insensitive substring match on title or description. An empty query matches
            // every card.
            bool match = string.IsNullOrEmpty(query) ||
                         entry.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                         entry.Desc.Contains(query, StringComparison.OrdinalIgnoreCase);
            card.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The flag argument is ignored; UpdateEditModeButton reads IsEditMode itself.
    /// </summary>
    private void EditChanged(bool _)
    {
        UpdateEditModeButton();
    }

    private void UpdateEditModeButton()
    {
        // The label and the icon code point are both chosen by the same IsEditMode flag.
        BtnText.Text = App.CurrentApp.Widgets.IsEditMode ? "完成编辑" : "进入桌面编辑模式";
        BtnIcon.Text = App.CurrentApp.Widgets.IsEditMode ? "\uE73E" : "\uE70F";
    }

    private void OnToggleEditMode(object sender, RoutedEventArgs e)
    {
        App.CurrentApp.Widgets.ToggleEditMode();
        // Refreshes right away rather than waiting for EditModeChanged. A later update from that
        // event writes the same text.
        UpdateEditModeButton();
    }

    private void OnResetPositions(object sender, RoutedEventArgs e)
    {
        // Hides after the reset so the rearranged widgets on the desktop are visible.
        App.CurrentApp.Widgets.ResetPositions();
        HideGallery();
    }

    private void OnRootMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // 点击背景遮罩（非卡片）关闭库
        if (ReferenceEquals(e.OriginalSource, Root) || ReferenceEquals(e.OriginalSource, BackdropGrid))
        {
            HideGallery();
        }
    }

    public void ShowGallery()
    {
        // Covers the primary screen from its origin, using SystemParameters sizes in
        // device-independent units.
        Left = 0;
        Top = 0;
        Width = SystemParameters.PrimaryScreenWidth;
        Height = SystemParameters.PrimaryScreenHeight;
        // The palette is applied before BuildCards so the new previews read the current colors.
        PaletteChanged();
        BuildCards();

        // 清除可能残留的动画时钟，避免 Opacity 被锁定
        Root.BeginAnimation(UIElement.OpacityProperty, null);
        Root.Opacity = 1;
        ContentScale.ScaleX = ContentScale.ScaleY = 1;
        Show();
        // Forces a layout pass so Root has an ActualWidth and ActualHeight before the size check
        // in ApplyBackground.
        UpdateLayout();
        ApplyBackground();
        Activate();
    }

    public void HideGallery()
    {
        // This single guard covers every hide path: Escape, backdrop clicks, reset and
        // deactivation. A null app counts as not snipping.
        if (SnipDismissalGuard.IsSuppressed || (App.CurrentApp?.Snip.IsSnipping ?? false)) return;
        if (IsVisible) Hide();
        // Previews are disposed on every hide, but the cards remain in Cards until the next
        // ShowGallery rebuilds them.
        ClearPreviews();
    }
}
