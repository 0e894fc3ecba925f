/*
 * Runs the sound section of the top bar's Control Center popup. It builds glass-style buttons and
 * per-app mixer rows, and keeps the device header, master volume, now-playing card and app mixer
 * in step with the shared audio-device, audio-session and lyrics services. Opening the popup
 * acquires the session service, subscribes once to the service events and runs a full sync.
 * Closing unsubscribes, stops the progress timer, releases the service and drops the cached rows.
 * Event handlers never touch controls directly: they post the matching Sync method to the window's
 * Dispatcher. Mixer rows are cached in _appRows by group key, so a refresh updates rows in place
 * instead of rebuilding them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Automation;
using System.Windows.Threading;
using System.Text.Json;
using SydaFen.Services;
using SydaFen.Services.Audio;
using SydaFen.Services.Win32;
using Microsoft.Win32;

namespace SydaFen.Views
{
    public partial class TopBarWindow : Window
    {
        /// <summary>
        /// Builds a Button template whose root Border takes its background and padding from the
        /// Button through template bindings. Hover and press swap that Border's background for
        /// translucent white at the given alpha. The pressed trigger is added after the hover
        /// trigger, so while both apply the later pressed brush wins. With the defaults, hover uses
        /// alpha 0x22 and press uses 0x36.
        /// </summary>
        private static ControlTemplate MakeGlassButtonTemplate(double cornerRadius, byte hoverAlpha = 0x22, byte pressedAlpha = 0x36)
        {
            // Visual tree: Border (Name="Bd", Background from TemplateBinding) → ContentPresenter.
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            // Both trigger setters below target the element by this name. The name here and the
            // TargetName in each Setter must stay identical, or the setters cannot resolve their
            // target.
            borderFactory.Name = "Bd";
            borderFactory.SetValue(Border.BackgroundProperty,
                new TemplateBindingExtension(Button.BackgroundProperty));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(cornerRadius));
            borderFactory.SetValue(Border.PaddingProperty,
                new TemplateBindingExtension(Button.PaddingProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty,
                new TemplateBindingExtension(Button.HorizontalContentAlignmentProperty));
            content.SetValue(ContentPresenter.VerticalAlignmentProperty,
                new TemplateBindingExtension(Button.VerticalContentAlignmentProperty));
            borderFactory.AppendChild(content);

            var t = new ControlTemplate(typeof(Button)) { VisualTree = borderFactory };
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty,
                Frozen(hoverAlpha, 0xFF, 0xFF, 0xFF), "Bd"));
            t.Triggers.Add(hover);
            var press = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            press.Setters.Add(new Setter(Border.BackgroundProperty,
                Frozen(pressedAlpha, 0xFF, 0xFF, 0xFF), "Bd"));
            t.Triggers.Add(press);
            return t;
        }

        // Frameless circular subtle button (icon-only, no macOS "bubble" chrome).
        private Button MakeCircleBtn(string glyph, string name, Action onClick)
        {
            // The glyph TextBlock becomes the button's Content. BuildAppRow casts Content back to
            // TextBlock to reach the mute glyph, so Content must stay a TextBlock.
            var txt = new TextBlock
            {
                Text                = glyph,
                FontFamily          = MdlFont,
                FontSize            = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
            };
            // A resource reference, rather than a fixed brush, lets the glyph colour follow later
            // changes to the Text.Primary resource.
            txt.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
            var b = new Button
            {
                Width               = 24,
                Height              = 24,
                Background          = System.Windows.Media.Brushes.Transparent,
                BorderThickness     = new Thickness(0),
                FocusVisualStyle    = null,
                Template            = MakeGlassButtonTemplate(12, 0x24, 0x38),
                Cursor              = Cursors.Hand,
                ToolTip             = name,
                Content             = txt,
            };
            AutomationProperties.SetName(b, name);
            // The click is marked handled before onClick runs. Any other Click listener on this
            // button must register with handledEventsToo, as the "more" button in BuildAppRow
            // does.
            b.Click += (_, e) => { e.Handled = true; onClick(); };
            return b;
        }

        // ── Sound card: lifecycle ───────────────────────────────────────────
        //
        // Called when the user opens the Control Center popup. We attach
        // session-list events, run the initial sync, and start a 1 Hz
        // progress-bar timer while the popup is visible. Detached in
        // OnSoundCardClosed to keep the audio engine light when hidden.

        private void OnSoundCardOpened()
        {
            // Each open takes one Acquire, and OnSoundCardClosed gives it back with one Release,
            // so open and close must stay paired.
            AudioSessionService.Shared.Acquire();
            // The flag keeps a second open without a close from subscribing every handler twice,
            // which would run each sync twice per event.
            if (!_soundEventsWired)
            {
                _soundEventsWired = true;
                AudioSessionService.Shared.SessionsChanged     += OnAudioSessionsChanged;
                AudioSessionService.Shared.GroupVolumeChanged  += OnAudioGroupVolumeChanged;
                AudioDeviceService.Shared.MasterChanged        += OnAudioMasterChanged;
                AudioDeviceService.Shared.DefaultChanged       += OnAudioDeviceEvent;
                AudioDeviceService.Shared.DevicesChanged       += OnAudioDevicesEvent;
                // The lyrics subscription depends on a Lyrics service existing at open time; the
                // close path checks it the same way before unsubscribing.
                if (App.CurrentApp?.Lyrics is { } lyr)
                    lyr.Changed += OnLyricsChangedForSoundCard;
            }
            App.CurrentApp?.Lyrics?.StartMetadataMonitor();
            SyncSoundCardAll();

            // The timer is created once and reused across opens. Background priority keeps its
            // ticks behind input and rendering work.
            _npTimer ??= new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromSeconds(1),
            };
            // Removing the handler before adding it leaves exactly one Tick handler however many
            // times the card is reopened.
            _npTimer.Tick -= OnNpTimerTick;
            _npTimer.Tick += OnNpTimerTick;
            // The timer starts only when media is playing. SyncNowPlaying, called just above, also
            // starts or stops it from the same state.
            if (App.CurrentApp?.Lyrics?.IsPlaying == true) _npTimer.Start();
        }

        private void OnSoundCardClosed()
        {
            // The timer is stopped first so no tick runs a now-playing sync after the card has
            // been hidden.
            _npTimer?.Stop();
            if (_soundEventsWired)
            {
                _soundEventsWired = false;
                AudioSessionService.Shared.SessionsChanged     -= OnAudioSessionsChanged;
                AudioSessionService.Shared.GroupVolumeChanged  -= OnAudioGroupVolumeChanged;
                AudioDeviceService.Shared.MasterChanged        -= OnAudioMasterChanged;
                AudioDeviceService.Shared.DefaultChanged       -= OnAudioDeviceEvent;
                AudioDeviceService.Shared.DevicesChanged       -= OnAudioDevicesEvent;
                if (App.CurrentApp?.Lyrics is { } lyr)
                    lyr.Changed -= OnLyricsChangedForSoundCard;
            }
            App.CurrentApp?.Lyrics?.StopMetadataMonitor();
            AudioSessionService.Shared.Release();
            // Free the per-row caches so re-opens start fresh.
            _ccAppMixerHost?.Children.Clear();
            _appRows.Clear();
        }

        // ── Sound card: timer + audio/media events → UI sync ────────────────

        private void OnNpTimerTick(object? _, EventArgs e) => SyncNowPlaying();
        /// <summary>
        /// Each service handler ignores its arguments and posts the narrowest sync needed. A
        /// session or group-volume change refreshes only the mixer, and a master change only the
        /// slider. A default-device change refreshes everything, and a device-list change only the
        /// header.
        /// </summary>
        private void OnAudioSessionsChanged()
            => Dispatcher.BeginInvoke(new Action(SyncAppMixer));
        private void OnAudioGroupVolumeChanged(string _)
            => Dispatcher.BeginInvoke(new Action(SyncAppMixer));
        private void OnAudioMasterChanged(float _, bool __)
            => Dispatcher.BeginInvoke(new Action(SyncSoundCardMaster));
        private void OnAudioDeviceEvent(string _)
            => Dispatcher.BeginInvoke(new Action(SyncSoundCardAll));
        private void OnAudioDevicesEvent()
            => Dispatcher.BeginInvoke(new Action(SyncDeviceHeader));
        private void OnLyricsChangedForSoundCard()
            => Dispatcher.BeginInvoke(new Action(SyncNowPlaying));

        // ── Sound card: refresh widgets from native state ───────────────────

        private void SyncSoundCardAll()
        {
            // Order matters little here: each Sync reads service state directly and returns early
            // if its widgets are not built yet.
            SyncDeviceHeader();
            SyncSoundCardMaster();
            SyncNowPlaying();
            SyncAppMixer();
        }

        private void SyncDeviceHeader()
        {
            // Returns quietly until the header widgets exist, so events arriving before the card
            // is built do nothing.
            if (_ccDeviceName == null || _ccDeviceSub == null || _ccDeviceGlyph == null) return;
            var devices = AudioDeviceService.Shared.GetRenderDevices();
            // Prefers the device flagged as default and falls back to the first device. The result
            // is null only when the list is empty, which shows the no-device texts.
            var def = devices.FirstOrDefault(d => d.IsDefault) ?? devices.FirstOrDefault();
            if (def == null)
            {
                _ccDeviceName.Text  = "未检测到音频设备";
                _ccDeviceSub.Text   = "请检查输出设备连接";
                _ccDeviceGlyph.Text = "\uE767"; // Volume glyph as fallback
                return;
            }
            _ccDeviceName.Text  = def.Name;
            _ccDeviceSub.Text   = AudioPolicy.FormatDeviceSubtitle(def.FormFactor, def.SampleRate);
            _ccDeviceGlyph.Text = AudioPolicy.DeviceGlyph(def.FormFactor);
        }

        private void SyncSoundCardMaster()
        {
            if (_ccMasterSlider == null || _ccMasterValue == null || _ccMasterMuteGlyph == null) return;
            // Suppress callback while the user is actively dragging — otherwise we'd snap back.
            if (_ccMasterSlider.IsDragging) return;
            // A negative master volume is treated as unavailable. For example, v = -1 disables the
            // slider, parks it at 0 and shows "--%", while v = 42 enables it and shows "42%".
            int v = AudioDeviceService.Shared.GetMaster();
            bool muted = AudioDeviceService.Shared.GetMute();
            _ccMasterSlider.IsEnabled = v >= 0;
            _ccMasterSlider.SetValueSilent(v >= 0 ? v : 0);
            _ccMasterValue.Text = v < 0 ? "--%" : $"{v}%";
            _ccMasterMuteGlyph.Text = muted
                ? "\uE74F" // SpeakerOff (volume-xmark)
                : "\uE767"; // SpeakerOn (volume-up)
        }

        private void SyncNowPlaying()
        {
            if (_ccNowPlaying == null) return;
            var s = App.CurrentApp?.Lyrics;
            // With no lyrics service or no active media session, the card is hidden and the timer
            // stopped, so nothing keeps ticking for absent media.
            if (s == null || !s.HasActiveSession)
            {
                _ccNowPlaying.Visibility = Visibility.Collapsed;
                _npTimer?.Stop();
                return;
            }
            _ccNowPlaying.Visibility = Visibility.Visible;
            if (_ccNpTitle != null)     _ccNpTitle.Text     = s.Title;
            if (_ccNpArtist != null)    _ccNpArtist.Text    = s.Artist;
            if (_ccNpCover != null)     _ccNpCover.Source   = s.CoverArt;
            if (_ccNpPlayGlyph != null) _ccNpPlayGlyph.Text = s.IsPlaying ? "\uE769"  /* Pause */ : "\uE768" /* Play */;

            // Leave the position alone while the user is dragging it.
            if (_ccNpProgress != null && !_ccNpProgress.IsDragging)
            {
                // Seeking is allowed only when the session can seek and reports a positive
                // duration.
                _ccNpProgress.IsEnabled = s.CanSeek && s.Duration.TotalSeconds > 0;
                // The position becomes a 0–100 percentage: 45 s into a 180 s track gives 45 / 180
                // × 100 = 25. A zero duration yields 0 instead of dividing by zero.
                double pos = s.Duration.TotalSeconds > 0
                    ? s.Position.TotalSeconds / s.Duration.TotalSeconds * 100.0
                    : 0.0;
                _ccNpProgress.SetValueSilent(pos);
            }

            // Timer only ticks once a second while playing — visible media only.
            if (s.IsPlaying && ControlCenterPopup.IsOpen) _npTimer?.Start();
            else _npTimer?.Stop();
        }

        private void SyncAppMixer()
        {
            if (_ccAppMixerHost == null) return;
            // The snapshot order decides which groups fall inside the first six shown when the
            // list is collapsed.
            var groups = AudioSessionService.Shared.Snapshot();

            // With 9 groups and show-all off, rows are kept for 6 groups and the button reads
            // "(9)". With show-all on, all 9 are kept.
            int visibleCount = _showAllApps ? groups.Count : Math.Min(6, groups.Count);
            var visibleKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (_ccShowAllBtn != null)
            {
                // The show-all button appears only when there are more than six groups, the same
                // cutoff used for visibleCount.
                _ccShowAllBtn.Visibility = groups.Count > 6 ? Visibility.Visible : Visibility.Collapsed;
                _ccShowAllBtn.Content    = _showAllApps ? "收起" : $"显示全部 ({groups.Count})";
            }

            // Update or create rows for visible sessions.
            for (int i = 0; i < visibleCount; i++)
            {
                var group = groups[i];
                visibleKeys.Add(group.Key);
                // Existing rows are updated in place. The slider is left alone while the user
                // drags it, so a refresh cannot pull it away from the pointer.
                if (_appRows.TryGetValue(group.Key, out var refs))
                {
                    // Refreshing refs.Group matters: the slider, mute and menu handlers read
                    // refs.Group when they fire, so they act on the latest key and mute state.
                    refs.Group = group;
                    refs.Name.Text = group.DisplayName;
                    if (!refs.Slider.IsDragging) refs.Slider.SetValueSilent(group.Volume);
                    refs.Percent.Text = $"{group.Volume}%";
                    refs.MuteGlyph.Text = group.Muted ? "\uE74F" : "\uE767";
                    refs.Root.Opacity   = group.Muted ? 0.55 : 1.0;
                }
                else
                {
                    // New rows are appended at the end of the host, so a row's on-screen position
                    // follows when it was created, not its index in the current snapshot.
                    var refs2 = BuildAppRow(group);
                    _appRows[group.Key] = refs2;
                    _ccAppMixerHost.Children.Add(refs2.Root);
                }
            }
            // Drop rows for sessions that ended (or for off-screen ones when collapsed).
            foreach (var key in _appRows.Keys.Where(k => !visibleKeys.Contains(k)).ToList())
            {
                _ccAppMixerHost.Children.Remove(_appRows[key].Root);
                _appRows.Remove(key);
            }
        }

        // ── Per-app row builder ─────────────────────────────────────────────

        private AppRowRefs BuildAppRow(AppAudioGroup group)
        {
            // Six fixed-height columns: icon, name, star-sized slider, percent, mute and more.
            // Children with no column set land in column 0, which is how the icon is placed.
            var grid = new Grid
            {
                Height = 32,
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) }); // icon
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(88) }); // name
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // slider
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) }); // percent
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) }); // mute
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) }); // more

            // Icon (cached)
            if (!group.IsSystemSounds && IconService.TryPeekCachedIcon(group.ExePath, out var img) && img != null)
            {
                var imgCtrl = new Image { Source = img, Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
                grid.Children.Add(imgCtrl);
            }
            else
            {
                var tb = new TextBlock
                {
                    Text = "\uE8FC", // Speakers
                    FontFamily = MdlFont,
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                tb.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
                grid.Children.Add(tb);
            }

            // Name
            var nameTb = new TextBlock
            {
                Text = group.DisplayName,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(4, 0, 4, 0),
            };
            nameTb.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
            Grid.SetColumn(nameTb, 1);
            grid.Children.Add(nameTb);

            // Slider
            var sliderCtrl = new ControlCenter.GlassHSlider
            {
                AutomationName = group.DisplayName,
                FillBrush      = Frozen(0xFF, 0x38, 0xBD, 0xF8),
            };
            sliderCtrl.SetValueSilent(group.Volume);
            Grid.SetColumn(sliderCtrl, 2);
            grid.Children.Add(sliderCtrl);
            var pct = new TextBlock
            {
                Text = $"{group.Volume}%",
                FontSize = 11,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 2, 0),
            };
            pct.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
            Grid.SetColumn(pct, 3);
            grid.Children.Add(pct);

            var refs = new AppRowRefs
            {
                Root      = grid,
                Name      = nameTb,
                Slider    = sliderCtrl,
                Percent   = pct,
                Group     = group,
            };

            // User changes are rounded and pushed to the session by refs.Group.Key read at event
            // time, not the captured group. For example, 37.6 becomes 38 and shows "38%".
            sliderCtrl.ValueChanged += v =>
            {
                int iv = (int)Math.Round(v);
                AudioSessionService.Shared.SetGroupVolume(refs.Group.Key, iv);
                pct.Text = $"{iv}%";
            };

            // The mute toggle reads the current state from refs.Group. It then stores an updated
            // copy through the record with-expression, so repeated clicks alternate before the
            // next SyncAppMixer refreshes the group.
            var muteBtn = MakeCircleBtn(
                group.Muted ? "\uE74F" : "\uE767",
                "静音",
                () =>
                {
                    bool newState = !refs.Group.Muted;
                    AudioSessionService.Shared.SetGroupMute(refs.Group.Key, newState);
                    refs.Group = refs.Group with { Muted = newState };
                    refs.MuteGlyph.Text = newState ? "\uE74F" : "\uE767";
                    refs.Root.Opacity   = newState ? 0.55 : 1.0;
                });
            // MuteGlyph is assigned only after the button exists. The mute lambda reads it only
            // when clicked, which is always after this line has run.
            refs.MuteGlyph = (TextBlock)muteBtn.Content!;
            Grid.SetColumn(muteBtn, 4);
            grid.Children.Add(muteBtn);

            // "More" — opens a context menu with output-device routing for this app.
            var moreBtn = MakeCircleBtn(
                "\uE712", // More (horizontal three dots)
                "输出设备",
                () => { });
            // The handler registers with handledEventsToo set to true because MakeCircleBtn's own
            // Click handler marks the event handled first. Without it, this handler would never
            // run.
            moreBtn.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
            {
                e.Handled = true;
                // Passing refs.Group rather than the build-time group makes the menu use the
                // latest PIDs and key.
                ShowAppRoutingMenu(moreBtn, refs.Group);
            }), true);
            Grid.SetColumn(moreBtn, 5);
            grid.Children.Add(moreBtn);

            grid.Opacity = group.Muted ? 0.55 : 1.0;
            return refs;
        }

        private void ShowAppRoutingMenu(Button anchor, AppAudioGroup group)
        {
            // When per-app routing is unavailable, clicking "more" does nothing.
            if (!AudioAppRouting.IsAvailable) return;
            var menu = new ContextMenu();
            var style = TryFindResource("Glass.Menu") as Style;
            if (style != null) menu.Style = style;

            // Resolve current device for this app from its first PID.
            string? currentDeviceId = group.Pids.Count > 0
                ? AudioAppRouting.GetAppDevice(group.Pids[0])
                : null;

            // Submenu: "输出到 ▸ ..." with available render devices.
            var submenu = new MenuItem { Header = "输出到" };
            // Top entry: follow system default → revert.
            var followItem = new MenuItem
            {
                Header      = "跟随系统默认",
                IsCheckable = true,
                IsChecked   = string.IsNullOrEmpty(currentDeviceId),
            };
            // Passing null as the device selects following the system default.
            followItem.Click += (_, _) => AudioAppRouting.SetAppDevice(group, null);
            submenu.Items.Add(followItem);

            foreach (var d in AudioDeviceService.Shared.GetRenderDevices())
            {
                var item = new MenuItem
                {
                    Header      = d.Name,
                    IsCheckable = true,
                    IsChecked   = string.Equals(d.Id, currentDeviceId, StringComparison.OrdinalIgnoreCase),
                };
                // Each item's click handler captures its own device id.
                string targetId = d.Id;
                item.Click += (_, _) => AudioAppRouting.SetAppDevice(group, targetId);
                submenu.Items.Add(item);
            }

            menu.Items.Add(submenu);
            menu.Items.Add(new Separator());
            var resetAll = new MenuItem { Header = "重置所有应用输出" };
            resetAll.Click += (_, _) => AudioAppRouting.ResetAll();
            menu.Items.Add(resetAll);

            // The menu opens against the "more" button that was clicked.
            menu.PlacementTarget = anchor;
            menu.IsOpen = true;
        }

        /// Toggle the device-picker submenu under the header. Cheap: we materialize the list on show.
        private void ToggleDeviceList()
        {
            if (_ccDeviceList == null) return;
            // The list's current visibility decides the direction, so each call flips between
            // shown and collapsed.
            bool willShow = _ccDeviceList.Visibility != Visibility.Visible;
            _ccDeviceList.Visibility = willShow ? Visibility.Visible : Visibility.Collapsed;
            if (willShow)
            {
                // The buttons are rebuilt on every show, so the list reflects the current devices
                // and default marker rather than a stale copy.
                _ccDeviceList.Children.Clear();
                foreach (var d in AudioDeviceService.Shared.GetRenderDevices())
                {
                    var btn = new Button
                    {
                        Content             = (d.IsDefault ? "✓ " : "    ") + d.Name,
                        Background          = d.IsDefault ? Frozen(0x18, 0xFF, 0xFF, 0xFF) : System.Windows.Media.Brushes.Transparent,
                        BorderThickness     = new Thickness(0),
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        Padding             = new Thickness(8, 6, 8, 6),
                        Margin              = new Thickness(0, 1, 0, 1),
                        FocusVisualStyle    = null,
                        Template            = MakeGlassButtonTemplate(8, 0x20, 0x34),
                        FontSize            = 12,
                        Cursor              = Cursors.Hand,
                    };
                    btn.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
                    string id = d.Id;
                    // Picking a device makes it the default, collapses the list and runs a full
                    // sync, since a new default affects the header, master volume and mixer.
                    btn.Click += (_, _) =>
                    {
                        AudioDeviceService.Shared.SetDefault(id);
                        _ccDeviceList.Visibility = Visibility.Collapsed;
                        SyncSoundCardAll();
                    };
                    _ccDeviceList.Children.Add(btn);
                }
            }
            // The layout is refreshed on both show and hide, because either one changes the
            // popup's height.
            RefreshControlCenterPopupLayout();
        }

        /// Toggle the sound-preferences disclosure.
        private void ToggleSoundPrefs()
        {
            if (_ccSoundPrefs == null) return;
            _ccSoundPrefs.Visibility = _ccSoundPrefs.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
            RefreshControlCenterPopupLayout();
        }

        /// <summary>
        /// After expanding the Sound card, the popup grows.
        /// Recompute size on the next render pass so nothing is clipped.
        /// </summary>
        private void RefreshControlCenterPopupLayout()
        {
            // The height is fitted right away. A Render-priority pass then runs after WPF has laid
            // out the new content, to update the child and the glass effect.
            FitControlCenterHeight();
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                // The popup may have closed before the queued work runs, and in that case it is
                // skipped.
                if (!ControlCenterPopup.IsOpen) return;
                if (ControlCenterPopup.Child is Border b)
                    b.UpdateLayout();
                UpdatePopupGlass();
            }));
        }

        /// <summary>
        /// Read-only view of the _revealed state.
        /// </summary>
        public bool IsRevealed => _revealed;

        /// <summary>
        /// The parameterless constructor chains to the one-argument constructor with null.
        /// </summary>
        public TopBarWindow() : this(null)
        {
        }
    }
}
