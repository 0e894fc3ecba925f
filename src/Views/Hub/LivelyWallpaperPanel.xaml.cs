/*
 * Shows a video wallpaper control surface. It sends Status, Load, Pause, Resume, Stop, Mute and
 * Diagnose requests to a WallpaperService and renders each reply as status text, colour badges,
 * per-screen chips and button states. A gallery of recent videos is built in code from a history
 * store. Video files enter through the file dialog or drag and drop, and a card click selects and
 * can apply a video. PerformAsync is the single path for requests, and `_busy` lets only one run
 * at a time, dropping any that arrive meanwhile. `_lifetime` exists only between Loaded and
 * Unloaded, and the generation counters let late async results be dropped instead of overwriting
 * newer state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SydaFen.Services.Wallpaper;
using SydaFen.WallpaperRuntime;
using Forms = System.Windows.Forms;

namespace SydaFen.Views.Hub;

public partial class LivelyWallpaperPanel : UserControl, IDisposable
{
    /// <summary>
    /// The shared service passed in, or one created here when none was given; `_ownsService`
    /// records the latter so Dispose only disposes a service this panel created.
    /// </summary>
    private readonly WallpaperService _service;
    private readonly bool _ownsService;
    private readonly WallpaperHistoryStore _historyStore;
    /// <summary>
    /// Polls status every two seconds while loaded, but the tick only sends a request when the
    /// panel is visible and the service reports Playing or Paused.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Gallery posters keyed by video path, ignoring case; RenderRecentVideos prunes keys that are
    /// no longer in the history, so the cache never outgrows the library.
    /// </summary>
    private readonly Dictionary<string, BitmapSource> _galleryPosterCache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Non-null only between OnLoaded and OnUnloaded; every request path returns early when it is
    /// null, so nothing is sent while the panel is detached.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    /// <summary>
    /// Placeholder reply with empty strings and Stopped state, so ApplyTheme, Describe and
    /// RenderRecentVideos can read `_lastReply` before any real reply arrives.
    /// </summary>
    private WallpaperReply _lastReply = new(WallpaperState.Stopped, string.Empty, "", "", 0, "", null, null, 0);
    /// <summary>
    /// `_busy` makes requests exclusive: a click during a running request is ignored rather than
    /// queued. `_preferencesApplied` makes the saved path, display and mute values load into the
    /// controls only once, after the first completed request.
    /// </summary>
    private bool _disposed, _busy, _preferencesApplied;
    /// <summary>
    /// Set while code writes MuteCheck.IsChecked so OnMuteCheckedChanged does not turn that write
    /// into a Mute request.
    /// </summary>
    private bool _suppressMuteEvent;
    /// <summary>
    /// Incremented on each load and unload; async work captures it and discards its result if it
    /// changed while awaiting.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Only the poster request carrying the latest value may set the main preview image.
    /// </summary>
    private int _posterGeneration;
    /// <summary>
    /// Incremented per gallery render; poster batches from an older render stop writing to cards
    /// that have since been discarded.
    /// </summary>
    private int _galleryGeneration;
    /// <summary>
    /// Path whose poster is shown or loading; LoadVideoPosterAsync skips a repeat load of the same
    /// path.
    /// </summary>
    private string? _lastPosterPath;

    /// <summary>
    /// Raised with each reply that PerformAsync accepts, after the panel's own visuals are updated.
    /// </summary>
    internal event Action<WallpaperReply>? PlaybackStateChanged;

    /// <summary>
    /// Uses the application's wallpaper service when App.CurrentApp is available; a null service
    /// makes the main constructor create and own one.
    /// </summary>
    public LivelyWallpaperPanel()
        : this(App.CurrentApp?.Wallpaper, new WallpaperHistoryStore())
    {
    }

    internal LivelyWallpaperPanel(WallpaperService? service)
        : this(service, new WallpaperHistoryStore())
    {
    }

    /// <summary>
    /// Hooks layout, drag and timer handlers here; OnLoaded does the per-attach setup and the first
    /// status request.
    /// </summary>
    internal LivelyWallpaperPanel(WallpaperService? service, WallpaperHistoryStore historyStore)
    {
        if (service is null) { _service = new WallpaperService(); _ownsService = true; }
        else _service = service;
        _historyStore = historyStore;
        InitializeComponent();
        // Starting height for a 460-wide stage, used until OnVideoStageSizeChanged computes it
        // from the real width.
        VideoStageFrame.Height = StaticWallpaperPanel.ComputeStageHeight(460);
        // Shows the placeholder text only while the path box is empty or whitespace.
        VideoPath.TextChanged += (_, _) => VideoPathPlaceholder.Visibility =
            string.IsNullOrWhiteSpace(VideoPath.Text) ? Visibility.Visible : Visibility.Collapsed;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        SizeChanged += OnPanelSizeChanged;
        DragLeave += OnPanelDragLeave;
        _statusTimer.Tick += (_, _) =>
        {
            if (IsVisible && _service.Status.State is WallpaperState.Playing or WallpaperState.Paused)
                RefreshState();
        };
    }

    private void OnPanelSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // ActualWidth is 0 before the first layout, so 960 stands in. For example, a width of 700
        // gives 2 capability columns and 3 gallery columns, and a width of 1000 gives 4 and 4.
        double w = ActualWidth > 0 ? ActualWidth : 960;
        CapabilitiesGrid.Columns = w >= 760 ? 4 : 2;
        DynamicGalleryGrid.Columns = w >= 940 ? 4 : (w >= 600 ? 3 : 2);
    }

    private void OnPanelDragLeave(object sender, DragEventArgs e)
    {
        // DragLeave also fires when the pointer moves between child elements; the overlay is
        // hidden only when the point lies on or outside the panel's own bounds.
        var pt = e.GetPosition(this);
        if (pt.X <= 0 || pt.Y <= 0 || pt.X >= ActualWidth || pt.Y >= ActualHeight)
            DragOverlay.Visibility = Visibility.Collapsed;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Skips a second Loaded without an Unloaded in between, and any Loaded after Dispose.
        if (_disposed || _lifetime is not null) return;
        // The fresh token source and generation bump mean results of requests started in an
        // earlier lifetime are ignored.
        _lifetime = new CancellationTokenSource(); _generation++;
        // The "*" entry stands for all displays and is listed first; ApplyCurrentVideoAsync
        // expands it into every current screen name. Each real screen shows its device name,
        // resolution and a marker when primary.
        DisplayPicker.ItemsSource = new[] { new DisplayOption("*", "所有显示器 · 主屏与副屏同时播放") }
            .Concat(Forms.Screen.AllScreens.Select(s => new DisplayOption(s.DeviceName,
                $"{s.DeviceName} · {s.Bounds.Width}×{s.Bounds.Height}{(s.Primary ? " · 主屏" : "")}"))).ToArray();
        // Falls back to the primary screen when no display preference is saved.
        DisplayPicker.SelectedValue = _service.Preferences.Display ?? Forms.Screen.PrimaryScreen?.DeviceName;
        // A request from the previous lifetime may still be running, so the controls stay disabled
        // until its finally block runs.
        ControlsPanel.IsEnabled = !_busy;
        UpdateSelectedVideoVisuals(VideoPath.Text);
        RenderRecentVideos();
        _statusTimer.Start();
        // The first status reply is also what triggers the one-time load of saved preferences in
        // PerformAsync.
        RefreshState();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Bumping the generation and cancelling the token make every in-flight request discard its
        // result; clearing `_lifetime` blocks new requests until the next Loaded.
        _statusTimer.Stop(); _generation++; _lifetime?.Cancel(); _lifetime?.Dispose(); _lifetime = null;
        ControlsPanel.IsEnabled = false;
        DragOverlay.Visibility = Visibility.Collapsed;
    }

    public void RefreshState()
    {
        // Fire-and-forget and without the busy message; it is dropped silently if another request
        // is running.
        if (_lifetime is not null)
            _ = PerformAsync(new WallpaperRequest("Status", null, null, true), showBusy: false);
    }

    internal void ApplyTheme()
    {
        if (_disposed) return;
        UpdateStatusVisuals(_lastReply);
    }

    /// <summary>
    /// Shared pipeline for every service request. It guards against overlap, captures the
    /// generation and token, awaits the service, and applies the reply only if the panel is still
    /// in the same lifetime. It records successful loads in history and always re-enables the
    /// controls afterwards.
    /// </summary>
    private async Task PerformAsync(WallpaperRequest request, bool showBusy = true)
    {
        if (_disposed || _busy || _lifetime is null) return;
        // Generation and token are captured before the await so the checks after it compare
        // against the state at send time.
        _busy = true; int generation = _generation; var token = _lifetime.Token;
        if (showBusy)
        {
            ControlsPanel.IsEnabled = false; OperationMessage.Text = "正在校验桌面和视频，请稍候（最多约 14 秒）…";
        }
        try
        {
            var result = await _service.ExecuteAsync(request);
            // Drops the reply if the panel was disposed, unloaded or reloaded during the await.
            if (_disposed || token.IsCancellationRequested || generation != _generation) return;
            if (!_preferencesApplied)
            {
                _preferencesApplied = true;
                // The flag is reset in finally so a throwing setter cannot leave mute events
                // suppressed for good.
                _suppressMuteEvent = true;
                try
                {
                    // This overwrites whatever is in the path box with the saved preference, but
                    // only on the first accepted reply.
                    VideoPath.Text = _service.Preferences.Path ?? "";
                    DisplayPicker.SelectedValue = _service.Preferences.Display ?? Forms.Screen.PrimaryScreen?.DeviceName;
                    MuteCheck.IsChecked = _service.Preferences.Muted;
                }
                finally { _suppressMuteEvent = false; }
                UpdateSelectedVideoVisuals(VideoPath.Text);
                RenderRecentVideos();
            }
            // A video enters the history only after a Load whose reply is Playing or Paused with a
            // non-blank path; failed loads, and any load that does not come back Playing or
            // Paused, are not recorded.
            if (request.Operation == "Load" && result.State is WallpaperState.Playing or WallpaperState.Paused
                && !string.IsNullOrWhiteSpace(request.Path))
            {
                _historyStore.Record(request.Path);
            }
            _lastReply = result;
            OperationMessage.Text = Describe(result);
            UpdateStatusVisuals(result);
            // Re-rendered after every reply so the gallery's playing tag follows the new state.
            RenderRecentVideos();
            PlaybackStateChanged?.Invoke(result);
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // Only the exception type name is logged; the message shown does not depend on the
            // error.
            App.Log("(wallpaper panel) " + error.GetType().Name);
            if (!_disposed && generation == _generation) OperationMessage.Text = "操作失败，其他桌面功能不受影响。";
        }
        finally
        {
            // The busy flag is cleared even on failure or early return; otherwise every later
            // request would be ignored.
            _busy = false;
            if (!_disposed && _lifetime is not null)
            {
                ControlsPanel.IsEnabled = true;
                UpdateActionStates(_lastReply);
                // If the panel was reloaded while this request ran, its result was discarded, so a
                // status request is issued for the new lifetime.
                if (generation != _generation) RefreshState();
            }
        }
    }

    /// <summary>
    /// Builds the user message from three parts: the core text, one line per screen when there is
    /// more than one screen, and an error detail line with stage and Win32 code when Error is
    /// non-empty. For example, with two screens where one reply has Error "DecodeFailed", that
    /// screen's line becomes "display：State / DecodeFailed / stage".
    /// </summary>
    internal static string Describe(WallpaperReply result)
    {
        string core = DescribeCore(result);
        return core + (result.Screens is { Length: > 1 }
            ? "\n" + string.Join("\n", result.Screens.Select(s => $"{s.Display}：{s.Result.State}"
                + (s.Result.Error.Length == 0 ? "" : " / " + s.Result.Error + " / " + s.Result.Stage)))
            : "")
            + (result.Error.Length == 0 ? ""
                : $"\n错误：{result.Error}；阶段：{result.Stage}；Win32：{result.NativeError}。可点击“复制桌面诊断”。");
    }

    /// <summary>
    /// Known error codes are matched first and any other non-empty error gets a generic message.
    /// With an empty error the text depends on State, and for Paused also on Reason ("Fullscreen",
    /// "Session", otherwise a manual pause).
    /// </summary>
    private static string DescribeCore(WallpaperReply result) => result.Error switch
    {
        "InvalidDisplays" => "请选择一个显示器或所有显示器（最多 8 屏）；不接受重复或无效屏幕列表。",
        "InvalidFile" => "请选择存在的本地 MP4、WMV 或 AVI 文件；不支持网络路径。",
        "DesktopUnavailable" => "未识别到可用的桌面背景层，已停止。这不是视频格式错误；请复制桌面诊断以确认 Shell 层级。",
        "AttachFailed" => "已识别桌面层级，但窗口挂载校验失败，已释放本次播放器；具体失败阶段见下方。",
        "DesktopLost" => "播放过程中桌面宿主发生变化，已停止；可重新应用。",
        "DisplayLost" => "目标显示器或其分辨率已变化，已停止。请重新选择显示器并应用。",
        "PlaybackStalled" or "DecodeFailed" or "NoVideo" or "NoProgress" => "没有取得有效视频进度，已释放播放器。请尝试 H.264 MP4，并检查 Windows 媒体组件。",
        "Suspended" => "系统进入休眠，已停止并释放资源；恢复后请重新应用。",
        "Cancelled" => "操作已取消。",
        "Timeout" => "后台操作超时，已关闭本次壁纸子进程。",
        { Length: > 0 } => "壁纸后台已退出或操作失败，未自动重试。可重新应用；Dock 继续运行。",
        _ => result.State == WallpaperState.Playing ? "已校验桌面挂载与视频进度；实际桌面效果请目视确认。"
            : result.State == WallpaperState.Paused
                ? result.Reason switch
                {
                    "Fullscreen" => "全屏应用覆盖目标屏幕，自动暂停。",
                    "Session" => "会话锁定，自动暂停。",
                    _ => "已手动暂停。"
                }
            : result.State == WallpaperState.Opening ? "正在打开视频…"
            : "已停止；没有壁纸解码进程。"
    };

    private void UpdateStatusVisuals(WallpaperReply result)
    {
        // Any error text or a Failed state overrides the state colour, so a Playing reply that
        // carries an error still shows the error badge.
        var (color, badge) = result.Error.Length > 0 || result.State == WallpaperState.Failed
            ? (Color.FromRgb(248, 113, 113), "播放异常")
            : result.State switch
            {
                WallpaperState.Playing => (Color.FromRgb(52, 211, 153), "正在播放"),
                WallpaperState.Paused  => (Color.FromRgb(251, 191, 36), "已暂停"),
                WallpaperState.Opening => (Color.FromRgb(56, 189, 248), "正在加载"),
                _                      => (Color.FromRgb(148, 163, 184), "已停止")
            };
        // One brush is shared by the dot and the accent bar so both always match.
        var brush = new SolidColorBrush(color);
        StatusDot.Fill = brush;
        StatusAccentBar.Background = brush;
        StatusBadgeText.Text = badge;
        // The audio badge follows the checkbox, not the reply.
        AudioBadgeText.Text = MuteCheck.IsChecked == true ? "静音" : "有声";
        UpdateActionStates(result);
        RenderScreenBadges(result);
    }

    private void UpdateActionStates(WallpaperReply result)
    {
        // Opening counts as active, so Stop is enabled while a video is still loading but Pause
        // and Resume are not.
        bool active = result.State is WallpaperState.Playing or WallpaperState.Paused or WallpaperState.Opening;
        PauseButton.IsEnabled  = !_busy && result.State == WallpaperState.Playing;
        ResumeButton.IsEnabled = !_busy && result.State == WallpaperState.Paused;
        StopButton.IsEnabled   = !_busy && active;
    }

    private void RenderScreenBadges(WallpaperReply result)
    {
        // Chips are rebuilt from scratch on every reply.
        ScreensStatusHost.Children.Clear();
        // The section is hidden when the reply has no screen list or the overall state is Stopped,
        // even if screens are listed.
        if (result.Screens is not { Length: > 0 } || result.State == WallpaperState.Stopped)
        {
            ScreensStatusSection.Visibility = Visibility.Collapsed;
            return;
        }
        ScreensStatusSection.Visibility = Visibility.Visible;
        foreach (var screen in result.Screens)
        {
            // Strips the Windows device prefix, e.g. "\\.\DISPLAY2" becomes "DISPLAY2"; a blank
            // name gets the default-screen label.
            string shortName = string.IsNullOrWhiteSpace(screen.Display)
                ? "默认屏幕"
                : screen.Display.Replace(@"\\.\", "", StringComparison.Ordinal);
            var clr = screen.Result.State switch
            {
                WallpaperState.Playing => Color.FromRgb(52, 211, 153),
                WallpaperState.Paused  => Color.FromRgb(251, 191, 36),
                WallpaperState.Failed  => Color.FromRgb(248, 113, 113),
                _                      => Color.FromRgb(148, 163, 184)
            };
            var chip = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(9, 4, 9, 4),
                Margin = new Thickness(0, 0, 6, 6)
            };
            // Resource references rather than fixed brushes let theme switches restyle existing
            // chips.
            chip.SetResourceReference(Border.BackgroundProperty, "Glass.Inset");
            chip.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");
            var chipContent = new StackPanel { Orientation = Orientation.Horizontal };
            chipContent.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = new SolidColorBrush(clr),
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            var chipText = new TextBlock
            {
                Text = $"{shortName} · {screen.Result.State}",
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            chipText.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Text");
            chipContent.Children.Add(chipText);
            chip.Child = chipContent;
            ScreensStatusHost.Children.Add(chip);
        }
    }

    /// <summary>
    /// Updates the file name, extension badge, target label and preview poster for the path in the
    /// box.
    /// </summary>
    private void UpdateSelectedVideoVisuals(string path)
    {
        // A blank path resets the preview and clears `_lastPosterPath`, so choosing the same file
        // again reloads its poster.
        if (string.IsNullOrWhiteSpace(path))
        {
            VideoFileNameText.Text = "尚未选择视频文件";
            FormatBadge.Visibility = Visibility.Collapsed;
            VideoPosterImage.Source = null;
            VideoPosterPlaceholder.Visibility = Visibility.Visible;
            _lastPosterPath = null;
            UpdateTargetDisplayLabel();
            return;
        }

        var fileName = System.IO.Path.GetFileName(path);
        // For "clip.mp4" this yields "MP4"; a path without an extension hides the badge.
        var ext = System.IO.Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
        // GetFileName is empty for a path ending in a separator, so the full path is shown
        // instead.
        VideoFileNameText.Text = string.IsNullOrWhiteSpace(fileName) ? path : fileName;
        if (!string.IsNullOrEmpty(ext))
        {
            FormatBadgeText.Text = ext;
            FormatBadge.Visibility = Visibility.Visible;
        }
        else
        {
            FormatBadge.Visibility = Visibility.Collapsed;
        }

        UpdateTargetDisplayLabel();
        // Not awaited; stale completions are filtered by `_posterGeneration`.
        _ = LoadVideoPosterAsync(path);
    }

    private void UpdateTargetDisplayLabel()
    {
        // Without a selected display option, a fixed description is shown instead of a target.
        if (DisplayPicker.SelectedItem is DisplayOption opt)
        {
            TargetDisplayBadgeText.Text = "目标：" + opt.Label;
        }
        else
        {
            TargetDisplayBadgeText.Text = "独立后台进程 · 不改写原静态壁纸";
        }
    }

    private async Task LoadVideoPosterAsync(string path)
    {
        // Same path (ignoring case) with a poster already shown: only the placeholder is hidden
        // and no new request is made.
        if (string.Equals(_lastPosterPath, path, StringComparison.OrdinalIgnoreCase)
            && VideoPosterImage.Source is not null)
        {
            VideoPosterPlaceholder.Visibility = Visibility.Collapsed;
            return;
        }

        // Each call takes a new generation, so when requests overlap only the most recent one may
        // set the image.
        int gen = ++_posterGeneration;
        _lastPosterPath = path;

        var poster = await ShellThumbnailHelper.GetVideoPosterAsync(path, 520);
        if (_disposed || gen != _posterGeneration) return;

        // The image is set on the dispatcher, and the generation is checked again there because
        // another load may have started meanwhile.
        await Dispatcher.InvokeAsync(() =>
        {
            if (_disposed || gen != _posterGeneration) return;
            VideoPosterImage.Source = poster;
            VideoPosterPlaceholder.Visibility = poster is null ? Visibility.Visible : Visibility.Collapsed;
            if (poster is null)
            {
                // When no poster could be made, the placeholder shows the file name instead.
                VideoPosterPlaceholderTitle.Text = System.IO.Path.GetFileName(path);
            }
        });
    }

    /// <summary>
    /// Rebuilds the whole gallery from the history store. It marks the playing and selected cards,
    /// reuses cached posters and starts one batch load for the rest.
    /// </summary>
    private void RenderRecentVideos()
    {
        var recentItems = _historyStore.GetRecent();
        int count = recentItems.Count;
        DynamicLibraryCountText.Text = $"{count} 个";
        EmptyDynamicLibraryCard.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DynamicGalleryGrid.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;

        DynamicGalleryGrid.Children.Clear();
        RecentVideosHost.Children.Clear();
        // The recent-videos section is always collapsed here; the gallery grid shows the library.
        RecentVideosSection.Visibility = Visibility.Collapsed;

        // Cache entries for paths no longer in history are evicted, including after a removal.
        var validPaths = new HashSet<string>(recentItems.Select(i => i.Path), StringComparer.OrdinalIgnoreCase);
        var stalePosters = _galleryPosterCache.Keys.Where(k => !validPaths.Contains(k)).ToArray();
        foreach (var staleKey in stalePosters)
            _galleryPosterCache.Remove(staleKey);

        if (count == 0) return;

        // A new generation makes poster batches from the previous render stop updating their
        // discarded cards.
        int gen = ++_galleryGeneration;

        // The playing card is found from the service's saved path, not the path box, and only
        // while the last reply is Playing, Paused or Opening.
        string? displayedPath = _lastReply.State is WallpaperState.Playing or WallpaperState.Paused or WallpaperState.Opening
            && !string.IsNullOrWhiteSpace(_service.Preferences.Path)
            ? Path.GetFullPath(_service.Preferences.Path) : null;
        // TryGetFullPath turns typed text that is not a valid path into null instead of throwing,
        // so nothing is marked selected.
        string? selectedPath = !string.IsNullOrWhiteSpace(VideoPath.Text)
            ? TryGetFullPath(VideoPath.Text) : null;

        // Cards whose poster is not cached are collected so they can load in one throttled batch.
        var pendingPosters = new List<(DynamicWallpaperRecentItem Item, Image Image, UIElement Placeholder)>();

        foreach (var item in recentItems)
        {
            bool isSelected = selectedPath is not null && string.Equals(item.Path, selectedPath, StringComparison.OrdinalIgnoreCase);
            bool isActive = displayedPath is not null && string.Equals(item.Path, displayedPath, StringComparison.OrdinalIgnoreCase);

            var (card, image, placeholder) = BuildDynamicWallpaperCard(item, isSelected, isActive);
            DynamicGalleryGrid.Children.Add(card);

            if (_galleryPosterCache.TryGetValue(item.Path, out var cached))
            {
                image.Source = cached;
                placeholder.Visibility = Visibility.Collapsed;
            }
            else
            {
                pendingPosters.Add((item, image, placeholder));
            }
        }

        if (pendingPosters.Count > 0)
            _ = LoadGalleryPostersBatchAsync(pendingPosters, gen);
    }

    /// <summary>
    /// Starts a task for every card, but the semaphore lets at most three thumbnail fetches run at
    /// once. Each task checks the generation before and after fetching and again on the dispatcher,
    /// so a newer render stops the remaining work.
    /// </summary>
    private async Task LoadGalleryPostersBatchAsync(
        List<(DynamicWallpaperRecentItem Item, Image Image, UIElement Placeholder)> targets, int gen)
    {
        using var gate = new SemaphoreSlim(3);
        await Task.WhenAll(targets.Select(async pair =>
        {
            await gate.WaitAsync();
            try
            {
                // Tasks still queued at the gate give up as soon as a newer render or Dispose has
                // happened.
                if (_disposed || gen != _galleryGeneration) return;
                var bmp = await ShellThumbnailHelper.GetVideoPosterAsync(pair.Item.Path, 380);
                // A null thumbnail is not cached, so the next render tries that path again.
                if (_disposed || gen != _galleryGeneration || bmp is null) return;
                await Dispatcher.InvokeAsync(() =>
                {
                    if (_disposed || gen != _galleryGeneration) return;
                    // The cache is written on the dispatcher, the same thread on which
                    // RenderRecentVideos reads and prunes it.
                    _galleryPosterCache[pair.Item.Path] = bmp;
                    pair.Image.Source = bmp;
                    pair.Placeholder.Visibility = Visibility.Collapsed;
                });
            }
            finally { gate.Release(); }
        }));
    }

    /// <summary>
    /// Builds one gallery card in layers: gradient placeholder, poster image, bottom shade,
    /// optional tag, remove button and info row. It returns the image and the glyph element that
    /// the poster loader fills and hides.
    /// </summary>
    private (Border Card, Image PosterImage, UIElement Placeholder) BuildDynamicWallpaperCard(
        DynamicWallpaperRecentItem item, bool isSelected, bool isActive)
    {
        var card = new Border
        {
            Height = 148,
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(5),
            BorderThickness = new Thickness(isSelected || isActive ? 2 : 1),
            Background = new SolidColorBrush(Color.FromRgb(17, 22, 34)),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = item.Path
        };
        card.SetResourceReference(
            Border.BorderBrushProperty,
            isSelected || isActive ? "Desktop.Accent" : "Desktop.Border");

        var clipHost = new Grid();
        // The rounded clip is recomputed on each size change because the card width follows the
        // grid columns; the radius of 10 sits inside the card's 12.
        clipHost.SizeChanged += (_, e) =>
        {
            if (e.NewSize.Width > 0 && e.NewSize.Height > 0)
                clipHost.Clip = new System.Windows.Media.RectangleGeometry(
                    new System.Windows.Rect(0, 0, e.NewSize.Width, e.NewSize.Height),
                    10, 10);
        };

        // The gradient placeholder is added before the image, so a loaded poster covers it.
        var placeholder = new Grid();
        placeholder.Background = new LinearGradientBrush(
            Color.FromRgb(22, 33, 54), Color.FromRgb(15, 23, 42),
            new Point(0, 0), new Point(1, 1));
        var playText = new TextBlock
        {
            Text = "\uE714",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 26,
            Foreground = new SolidColorBrush(Color.FromArgb(140, 148, 163, 184)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 18)
        };
        placeholder.Children.Add(playText);
        clipHost.Children.Add(placeholder);

        var posterImage = new Image
        {
            Stretch = Stretch.UniformToFill,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Low-quality scaling keeps many thumbnails cheap to draw.
        RenderOptions.SetBitmapScalingMode(posterImage, BitmapScalingMode.LowQuality);
        clipHost.Children.Add(posterImage);

        // Not hit-testable, so clicks pass through to the card beneath.
        var gradeOverlay = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Height = 64,
            IsHitTestVisible = false,
            Background = new LinearGradientBrush(
                Color.FromArgb(0, 8, 12, 20), Color.FromArgb(220, 8, 12, 20),
                new Point(0, 0), new Point(0, 1))
        };
        clipHost.Children.Add(gradeOverlay);

        // When a card is both playing and selected, the playing colours and text win.
        if (isActive || isSelected)
        {
            var tagBorder = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(8, 8, 0, 0),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 3, 8, 3),
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(
                    isActive ? Color.FromArgb(185, 11, 18, 32) : Color.FromArgb(170, 14, 116, 144)),
                BorderBrush = new SolidColorBrush(
                    isActive ? Color.FromArgb(120, 52, 211, 153) : Color.FromArgb(120, 56, 189, 248)),
                IsHitTestVisible = false
            };
            var tagContent = new StackPanel { Orientation = Orientation.Horizontal };
            if (isActive)
            {
                tagContent.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 6, Height = 6,
                    Fill = new SolidColorBrush(Color.FromRgb(52, 211, 153)),
                    Margin = new Thickness(0, 0, 5, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            tagContent.Children.Add(new TextBlock
            {
                Text = isActive ? "播放中" : "预览中",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            });
            tagBorder.Child = tagContent;
            clipHost.Children.Add(tagBorder);
        }

        var removeBtn = new Button
        {
            Width = 24, Height = 24,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 8, 8, 0),
            Opacity = 0.68,
            ToolTip = "从动态壁纸库移除",
            Style = (Style)FindResource("OverlayPillBtn"),
            Padding = new Thickness(0),
            Content = new TextBlock
            {
                Text = "\u00D7",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White
            },
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // Deletes the entry from the history and from the poster cache, then re-renders, which
        // replaces this card.
        removeBtn.Click += (_, e) =>
        {
            e.Handled = true;
            _historyStore.Remove(item.Path);
            _galleryPosterCache.Remove(item.Path);
            RenderRecentVideos();
        };
        clipHost.Children.Add(removeBtn);

        var infoGrid = new Grid
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(10, 0, 8, 8)
        };
        infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var ext = Path.GetExtension(item.Path).TrimStart('.').ToUpperInvariant();
        var infoText = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        infoText.Children.Add(new TextBlock
        {
            Text = item.Name,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        infoText.Children.Add(new TextBlock
        {
            Text = string.IsNullOrEmpty(ext) ? "动态视频" : $"{ext} 动态视频",
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromArgb(200, 226, 232, 240)),
            Margin = new Thickness(0, 1, 0, 0)
        });
        infoGrid.Children.Add(infoText);

        // The playing card's button shows the playing text and carries Tag "active"; others show
        // the apply text.
        var quickApplyBtn = new Button
        {
            MinHeight = 24,
            Padding = new Thickness(9, 2, 9, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Style = (Style)FindResource("OverlayPillBtn"),
            Tag = isActive ? "active" : null,
            Content = new TextBlock
            {
                Text = isActive ? "播放中" : "应用",
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White
            }
        };
        // Selects the card's video, re-renders so the selection marker moves, and then loads it
        // with the current display and mute settings.
        quickApplyBtn.Click += async (_, e) =>
        {
            e.Handled = true;
            VideoPath.Text = item.Path;
            UpdateSelectedVideoVisuals(item.Path);
            RenderRecentVideos();
            await ApplyCurrentVideoAsync();
        };
        Grid.SetColumn(quickApplyBtn, 1);
        infoGrid.Children.Add(quickApplyBtn);
        clipHost.Children.Add(infoGrid);

        card.Child = clipHost;

        // Hover raises the remove button's opacity, and on unmarked cards swaps the border to
        // accent; leaving restores both.
        card.MouseEnter += (_, _) =>
        {
            removeBtn.Opacity = 1.0;
            if (!isSelected && !isActive)
                card.SetResourceReference(Border.BorderBrushProperty, "Desktop.Accent");
        };
        card.MouseLeave += (_, _) =>
        {
            removeBtn.Opacity = 0.68;
            if (!isSelected && !isActive)
                card.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");
        };
        // The preview event reaches the card before the buttons' Click, so clicks inside either
        // button are skipped here to avoid also selecting the card. A single click selects, and a
        // click with ClickCount of 2 or more also applies.
        card.PreviewMouseLeftButtonDown += async (_, e) =>
        {
            if (IsClickInside(e.OriginalSource as DependencyObject, removeBtn)
                || IsClickInside(e.OriginalSource as DependencyObject, quickApplyBtn))
                return;

            VideoPath.Text = item.Path;
            UpdateSelectedVideoVisuals(item.Path);
            RenderRecentVideos();
            if (e.ClickCount >= 2)
                await ApplyCurrentVideoAsync();
        };

        // The glyph, not the gradient grid, is returned as the placeholder, so a loaded poster
        // hides only the glyph while the image covers the gradient.
        return (card, posterImage, playText);
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element. GetParent throws for elements that are
    /// not visuals, which ends the walk with a false result.
    /// </summary>
    private static bool IsClickInside(DependencyObject? source, DependencyObject ancestor)
    {
        var current = source;
        while (current is not null)
        {
            if (ReferenceEquals(current, ancestor)) return true;
            try { current = VisualTreeHelper.GetParent(current); }
            catch { break; }
        }
        return false;
    }

    private static string? TryGetFullPath(string path)
    {
        try { return Path.GetFullPath(path); }
        catch { return null; }
    }

    /// <summary>
    /// Runs Diagnose under the same busy and generation guards as PerformAsync. The status is read
    /// before the request so the clipboard keeps the earlier playback error rather than the
    /// diagnose reply's.
    /// </summary>
    private async void OnCopyDesktopDiagnostic(object sender, RoutedEventArgs e)
    {
        if (_disposed || _busy || _lifetime is null) return;
        _busy = true; ControlsPanel.IsEnabled = false; int generation = _generation;
        var previous = _service.Status;
        try
        {
            var result = await _service.ExecuteAsync(new WallpaperRequest("Diagnose", null, null, true));
            if (_disposed || generation != _generation) return;
            // Without diagnostic data nothing is copied and the reply's description is shown
            // instead.
            if (result.Diagnostic.Length == 0) { OperationMessage.Text = Describe(result); return; }
            // The JSON holds the previous error, stage, native error and diagnostic, plus the new
            // desktop diagnostic. The fields taken from `previous` keep their property names as
            // keys.
            System.Windows.Clipboard.SetText(System.Text.Json.JsonSerializer.Serialize(new
            {
                wallpaperError = previous.Error,
                previous.Stage,
                previous.NativeError,
                previous.Diagnostic,
                desktopDiagnostic = result.Diagnostic
            }));
            OperationMessage.Text = "已复制桌面诊断：包含系统版本、桌面层级和错误阶段，不含视频路径、窗口标题或屏幕内容。";
        }
        catch (Exception error)
        {
            App.Log("(wallpaper diagnostic) " + error.GetType().Name);
            if (!_disposed && generation == _generation) OperationMessage.Text = "诊断复制失败，请重试。";
        }
        finally
        {
            _busy = false;
            if (!_disposed && _lifetime is not null)
            {
                ControlsPanel.IsEnabled = true;
                UpdateActionStates(_lastReply);
            }
        }
    }

    private void OnChooseVideo(object sender, RoutedEventArgs e)
    {
        try
        {
            var owner = Window.GetWindow(this);
            // Suppresses the hub window's auto-hide while the dialog is open; a null result when
            // the owner is another window type is allowed by `using`.
            using var _ = (owner as UtilityHubWindow)?.SuppressAutoHide();
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "添加动态壁纸视频（支持多选）",
                Filter = "视频|*.mp4;*.wmv;*.avi",
                Multiselect = true,
                CheckFileExists = true
            };
            // With no owner window the dialog is shown without a parent.
            bool selected = owner is not null ? dialog.ShowDialog(owner) == true : dialog.ShowDialog() == true;
            if (selected && dialog.FileNames.Length > 0)
            {
                ImportVideoFiles(dialog.FileNames);
            }
        }
        catch (Exception) { OperationMessage.Text = "无法打开文件选择器，请重试。"; }
    }

    /// <summary>
    /// Adds the paths through the history store, which reports what was new or already present. It
    /// selects the first accepted video, re-renders, and reports counts. For example, 3 files with
    /// 2 new and 1 duplicate take the first branch.
    /// </summary>
    internal void ImportVideoFiles(IEnumerable<string> paths)
    {
        var result = _historyStore.AddVideos(paths);
        if (result.AddedOrExisting.Count > 0)
        {
            string firstValidPath = result.AddedOrExisting[0].Path;
            VideoPath.Text = firstValidPath;
            UpdateSelectedVideoVisuals(firstValidPath);
        }
        RenderRecentVideos();

        int total = _historyStore.GetRecent().Count;
        OperationMessage.Text = result.NewlyAddedCount switch
        {
            > 0 when result.DuplicateCount > 0 => $"已添加 {result.NewlyAddedCount} 个新视频（跳过 {result.DuplicateCount} 个重复视频，库内共 {total} 个）。",
            > 0 => $"已添加 {result.NewlyAddedCount} 个动态壁纸到壁纸库（共 {total} 个），点击卡片即可预览或应用。",
            0 when result.DuplicateCount > 0 => $"所选视频已在动态壁纸库中（库内共 {total} 个），已为你定位预览。",
            _ => "未导入有效视频，请选择本地 MP4、WMV 或 AVI 文件。"
        };
    }

    private void OnDisplayPickerChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateTargetDisplayLabel();
    }

    /// <summary>
    /// Ignored while preferences are being applied, after Dispose or while unloaded. Only Playing
    /// or Paused sends a Mute request; otherwise the checkbox value goes out with the next Load.
    /// </summary>
    private async void OnMuteCheckedChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressMuteEvent || _disposed || _lifetime is null)
            return;

        AudioBadgeText.Text = MuteCheck.IsChecked == true ? "静音" : "有声";
        if (_service.Status.State is WallpaperState.Playing or WallpaperState.Paused)
            await PerformAsync(new WallpaperRequest("Mute", null, null, MuteCheck.IsChecked == true), showBusy: false);
    }

    /// <summary>
    /// For "*" the request keeps "*" as its display and adds every current screen's device name; a
    /// single display sends a null list.
    /// </summary>
    private async Task ApplyCurrentVideoAsync()
    {
        string? display = DisplayPicker.SelectedValue as string;
        string[]? displays = display == "*" ? Forms.Screen.AllScreens.Select(s => s.DeviceName).ToArray() : null;
        await PerformAsync(
            new WallpaperRequest("Load", VideoPath.Text, display, MuteCheck.IsChecked == true, displays),
            showBusy: true);
    }

    private async void OnApply(object sender, RoutedEventArgs e) { await ApplyCurrentVideoAsync(); }
    private async void OnPause(object sender, RoutedEventArgs e)
    { await PerformAsync(new WallpaperRequest("Pause", null, null, true)); }
    private async void OnResume(object sender, RoutedEventArgs e)
    { await PerformAsync(new WallpaperRequest("Resume", null, null, true)); }
    private async void OnStop(object sender, RoutedEventArgs e)
    { await PerformAsync(new WallpaperRequest("Stop", null, null, true)); }
    private void OnRefresh(object sender, RoutedEventArgs e) { RefreshState(); }

    /// <summary>
    /// Height changes under 0.5 pixels are ignored so small rounding differences do not keep
    /// resetting the height.
    /// </summary>
    private void OnVideoStageSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.NewSize.Width <= 0) return;
        double computed = StaticWallpaperPanel.ComputeStageHeight(e.NewSize.Width);
        if (double.IsNaN(VideoStageFrame.Height) || Math.Abs(VideoStageFrame.Height - computed) > 0.5)
            VideoStageFrame.Height = computed;
    }

    /// <summary>
    /// Keeps a rounded clip of radius 11 matched to the stage element's current size.
    /// </summary>
    private void OnStageClipSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.NewSize.Width > 0 && e.NewSize.Height > 0 &&
            sender is FrameworkElement fe)
        {
            fe.Clip = new System.Windows.Media.RectangleGeometry(
                new System.Windows.Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 11, 11);
        }
    }

    /// <summary>
    /// Shows the overlay and allows a copy when at least one dropped path passes IsLocalVideo;
    /// otherwise no drop is offered.
    /// </summary>
    private void OnPanelDragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop)
            && e.Data.GetData(DataFormats.FileDrop) is string[] paths
            && paths.Any(WallpaperProtocol.IsLocalVideo))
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

    /// <summary>
    /// Only the paths that pass IsLocalVideo are imported, and the drop is marked handled only when
    /// at least one remains.
    /// </summary>
    private void OnPanelDrop(object sender, DragEventArgs e)
    {
        DragOverlay.Visibility = Visibility.Collapsed;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] allPaths) return;
        var validPaths = allPaths.Where(WallpaperProtocol.IsLocalVideo).ToArray();
        if (validPaths.Length == 0) return;
        e.Handled = true;
        ImportVideoFiles(validPaths);
    }

    /// <summary>
    /// Setting `_disposed` first makes every pending async continuation stop. It then reuses
    /// OnUnloaded for teardown, clears the cache, detaches its own handlers and disposes the
    /// service only when this panel created it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true; OnUnloaded(this, new RoutedEventArgs());
        _galleryPosterCache.Clear();
        Loaded -= OnLoaded; Unloaded -= OnUnloaded; SizeChanged -= OnPanelSizeChanged; DragLeave -= OnPanelDragLeave;
        if (_ownsService) _service.Dispose();
    }

    /// <summary>
    /// Device holds the value for the display picker ("*" or a screen's device name); Label is the
    /// text shown in the list and in the target badge.
    /// </summary>
    private sealed record DisplayOption(string Device, string Label);
}
