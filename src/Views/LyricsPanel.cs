/*
 * Builds the lyrics settings panel in code: a now-playing block with transport buttons bound to
 * the optional DesktopLyricsService, controls for the desktop overlay, and the online lyrics
 * source fields. Service updates arrive through its Changed event, are moved onto the UI thread by
 * OnServiceChanged and drawn by ShowNowPlaying, so Dispose must run to unsubscribe. Overlay
 * visibility, style and size go through App, while lock and opacity go to the open
 * LyricsOverlayWindow when there is one. ApplyTheme re-reads the shown and locked state so the two
 * checkboxes follow changes made elsewhere.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SydaFen.Services.Lyrics;

namespace SydaFen.Views;

/// <summary>
/// The body of the lyrics settings window: the playing source with its transport, the desktop
/// overlay (shown, style, size, opacity, lock) and the lyrics source. Every change edits
/// <see cref="DesktopLyricsSettings.Current"/> and saves it; overlay changes go through App.
/// </summary>
public sealed class LyricsPanel : StackPanel, IDisposable
{
    /// <summary>
    /// Null when there is no lyrics service; the transport row is then disabled and the header
    /// always shows the no-session text.
    /// </summary>
    private readonly DesktopLyricsService? _service;
    private readonly TextBlock _nowPlaying;
    private readonly TextBlock _source;
    private readonly CheckBox _overlayShown;
    private readonly CheckBox _locked;
    /// <summary>
    /// Set once by Dispose; it stops late Changed callbacks and ApplyTheme calls from touching the
    /// controls.
    /// </summary>
    private bool _disposed;

    public LyricsPanel(DesktopLyricsService? service)
    {
        _service = service;
        Margin = new Thickness(20, 14, 20, 20);
        var settings = DesktopLyricsSettings.Current;

        // 媒体源
        Children.Add(Heading("媒体源"));
        _nowPlaying = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        _source = Muted(string.Empty);
        Children.Add(_nowPlaying);
        Children.Add(_source);
        var transport = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        // The returned tasks are discarded, so each button only starts the command.
        transport.Children.Add(Action("上一首", () => _ = _service?.ControlAsync("previous")));
        // The command is chosen from IsPlaying at click time, so the button follows the service's
        // last reported state rather than keeping its own.
        transport.Children.Add(Action("播放 / 暂停", () => _ = _service?.ControlAsync(_service.IsPlaying ? "pause" : "play")));
        transport.Children.Add(Action("下一首", () => _ = _service?.ControlAsync("next")));
        transport.Children.Add(Action("重试匹配歌词", () => _ = _service?.Retry()));
        transport.IsEnabled = _service != null;
        Children.Add(transport);

        // 桌面悬浮歌词
        Children.Add(Heading("桌面悬浮歌词"));
        // The initial state prefers App's live overlay visibility and falls back to the saved
        // Enabled flag when App.CurrentApp is null.
        _overlayShown = Toggle("显示桌面悬浮歌词", App.CurrentApp?.LyricsVisible ?? settings.Enabled,
            on => App.CurrentApp?.SetLyricsOverlay(on));
        Children.Add(_overlayShown);
        _locked = Toggle("锁定位置（仍可右键设置）", settings.Locked, on =>
        {
            // With an overlay open, locking is handed to its SetLocked; only when none is open is
            // the flag written and saved here.
            var overlay = Overlay();
            if (overlay != null)
            {
                overlay.SetLocked(on);
                return;
            }
            DesktopLyricsSettings.Current.Locked = on;
            DesktopLyricsSettings.Save();
        });
        Children.Add(_locked);

        Children.Add(Muted("风格"));
        var style = new ComboBox { Margin = new Thickness(0, 4, 0, 8), MinWidth = 240, HorizontalAlignment = HorizontalAlignment.Left };
        style.Items.Add("风格一：极简胶囊悬浮条");
        style.Items.Add("风格二：复古黑胶多行唱机");
        // A saved preset outside 0..1 is clamped to an existing item, e.g. a stored 5 selects
        // index 1.
        style.SelectedIndex = Math.Clamp(settings.StylePreset, 0, 1);
        // Attached after SelectedIndex is set, so building the panel does not call SetLyricsStyle.
        style.SelectionChanged += (_, _) => App.CurrentApp?.SetLyricsStyle(style.SelectedIndex);
        Children.Add(style);

        Children.Add(Muted("大小"));
        // The saved scale is normalised by LyricsVisualPolicy before use; snapping to 0.1 ticks
        // limits the values to 0.8, 0.9, 1.0, 1.1 and 1.2, and the handler is attached afterwards
        // so construction sends nothing.
        var scale = new Slider { Minimum = 0.8, Maximum = 1.2, Value = LyricsVisualPolicy.Scale(settings.Scale), TickFrequency = 0.1, IsSnapToTickEnabled = true, Margin = new Thickness(0, 4, 0, 8) };
        scale.ValueChanged += (_, e) => App.CurrentApp?.SetLyricsScale(e.NewValue);
        Children.Add(scale);

        Children.Add(Muted("背景不透明度"));
        var opacity = new Slider { Minimum = 0.2, Maximum = 1, Value = LyricsVisualPolicy.BackgroundOpacity(settings.Opacity), Margin = new Thickness(0, 4, 0, 8) };
        // Each ValueChanged tick saves the setting, then applies the value to the overlay if one
        // is open.
        opacity.ValueChanged += (_, e) =>
        {
            DesktopLyricsSettings.Current.Opacity = e.NewValue;
            DesktopLyricsSettings.Save();
            Overlay()?.ApplyOpacity(e.NewValue);
        };
        Children.Add(opacity);

        // 歌词来源
        Children.Add(Heading("歌词来源"));
        Children.Add(Toggle("联网获取歌词", settings.OnlineEnabled, on =>
        {
            DesktopLyricsSettings.Current.OnlineEnabled = on;
            DesktopLyricsSettings.Save();
        }));
        Children.Add(Muted("歌词服务地址"));
        var address = new TextBox { Text = settings.OnlineBaseAddress ?? string.Empty, Margin = new Thickness(0, 4, 0, 0), Padding = new Thickness(6, 3, 6, 3) };
        // The address is committed only when the box loses focus, not while typing.
        address.LostFocus += (_, _) =>
        {
            var text = address.Text.Trim();
            // Trimmed text equal to the saved address returns early, so focusing in and out does
            // not save.
            if (text == (DesktopLyricsSettings.Current.OnlineBaseAddress ?? string.Empty)) return;
            // Text that is not an absolute URI is reverted to the saved address; an empty box also
            // fails here, so it cannot clear a saved address.
            if (!Uri.TryCreate(text, UriKind.Absolute, out _))
            {
                address.Text = DesktopLyricsSettings.Current.OnlineBaseAddress ?? string.Empty;
                return;
            }
            // A trailing slash is ensured, so an address ending in "api" is stored ending in
            // "api/".
            DesktopLyricsSettings.Current.OnlineBaseAddress = text.EndsWith('/') ? text : text + "/";
            DesktopLyricsSettings.Save();
        };
        Children.Add(address);

        // Subscribed once every control exists; Dispose removes this same handler.
        if (_service != null) _service.Changed += OnServiceChanged;
        ShowNowPlaying();
        ApplyTheme();
    }

    public void ApplyTheme()
    {
        if (_disposed) return;
        // A resource reference rather than a fixed brush, so the text colour follows theme
        // resource changes.
        SetResourceReference(TextElement.ForegroundProperty, "Desktop.Text");
        _overlayShown.IsChecked = App.CurrentApp?.LyricsVisible ?? DesktopLyricsSettings.Current.Enabled;
        _locked.IsChecked = DesktopLyricsSettings.Current.Locked;
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_disposed) return;
        _disposed = true;
        if (_service != null) _service.Changed -= OnServiceChanged;
    }

    private void OnServiceChanged()
    {
        if (_disposed) return;
        // Changed may be raised off the UI thread; the method re-posts itself to the dispatcher,
        // where the _disposed check runs again.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(OnServiceChanged);
            return;
        }
        ShowNowPlaying();
    }

    private void ShowNowPlaying()
    {
        if (_service == null || !_service.HasActiveSession)
        {
            _nowPlaying.Text = "尚未检测到播放会话";
            _source.Text = "打开音乐播放器开始播放";
            return;
        }
        // The artist is appended only when non-blank, e.g. title "A" and artist "B" give "A — B".
        _nowPlaying.Text = string.IsNullOrWhiteSpace(_service.Artist) ? _service.Title : _service.Title + " — " + _service.Artist;
        // State label, then the source name with NetEase sources mapped to a fixed label, then a
        // note added only when seeking is unsupported.
        _source.Text = (_service.IsPlaying ? "正在播放 · " : "已暂停 · ")
            + (DesktopLyricsService.IsNetEaseSource(_service.Source) ? "网易云音乐" : _service.Source)
            + (_service.CanSeek ? string.Empty : " · 不支持进度跳转");
    }

    /// <summary>
    /// First open LyricsOverlayWindow, or null when none is open or Application.Current is null.
    /// </summary>
    private static LyricsOverlayWindow? Overlay()
        => Application.Current?.Windows.OfType<LyricsOverlayWindow>().FirstOrDefault();

    private static TextBlock Heading(string text) => new()
    {
        Text = text,
        FontSize = 13,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 14, 0, 6)
    };

    private static TextBlock Muted(string text)
    {
        var block = new TextBlock { Text = text, FontSize = 11.5, Margin = new Thickness(0, 2, 0, 0) };
        block.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Muted");
        return block;
    }

    private static CheckBox Toggle(string text, bool value, Action<bool> changed)
    {
        var box = new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(0, 4, 0, 4) };
        box.SetResourceReference(Control.ForegroundProperty, "Desktop.Text");
        // Callbacks run on Click only, so setting IsChecked from code, as ApplyTheme does, never
        // triggers them.
        box.Click += (_, _) => changed(box.IsChecked == true);
        return box;
    }

    private static Button Action(string text, Action click)
    {
        var button = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
        button.Click += (_, _) => click();
        return button;
    }
}
