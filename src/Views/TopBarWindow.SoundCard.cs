/*
 * Builds the control-center sound card entirely in code. The card has a header with the
 * output-device row and a mixer button, a device list that starts hidden, a master volume row, a
 * now-playing row, and a mixer drawer that starts collapsed and holds the per-app mixer host,
 * footer buttons and sound preferences. The created controls are stored in fields so other members
 * of the partial class can update them after the build. Volume and mute go straight to
 * AudioDeviceService.Shared, while preference changes are written into App.CurrentApp.Settings and
 * then pushed out through ApplyAudioSettingsChanged.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using SydaFen.Views.ControlCenter;

namespace SydaFen.Views
{
    public partial class TopBarWindow : Window
    {
        /// <summary>
        /// Builds the whole card tree and also stores the root in _ccSoundCard. It calls
        /// BuildNowPlayingRow and BuildSoundPrefs along the way. Until this has run, the control
        /// fields stay unassigned, which is why ToggleMixerDrawer checks _ccMixerDrawer for null.
        /// </summary>
        private Border BuildSoundCard()
        {
            var card = new Border
            {
                Name = "CcSoundCard",
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 10, 0, 0)
            };
            // SetResourceReference keeps a dynamic link to the named resource, so the card
            // restyles itself when the resource dictionary changes. Assigning a brush directly
            // would lock in the current one.
            card.SetResourceReference(Border.BackgroundProperty, "Card.Background");
            card.SetResourceReference(Border.BorderBrushProperty, "Glass.CardBorder");

            var cardStack = new StackPanel();

            var headerGrid = new Grid();
            // The star column gives the device row all remaining width, then comes an 8px gap and
            // an auto-sized mixer button. Because of this, a long device name gets trimmed with an
            // ellipsis instead of pushing the button off the card.
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var deviceInfo = new Grid();
            deviceInfo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            deviceInfo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var deviceBadge = new Border
            {
                Width = 32, Height = 32, CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center
            };
            deviceBadge.SetResourceReference(Border.BackgroundProperty, "Accent.Soft");
            // The glyph is kept in a field rather than a local so code outside this method can
            // change it after the card is built.
            _ccDeviceGlyph = new TextBlock
            {
                Text = "\uE767", // speaker
                FontFamily = MdlFont, FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            SydaFen.Services.Appearance.StableGlassInk.SetSemanticRole(_ccDeviceGlyph);
            _ccDeviceGlyph.SetResourceReference(TextBlock.ForegroundProperty, "Accent.Brush");
            deviceBadge.Child = _ccDeviceGlyph;
            deviceInfo.Children.Add(deviceBadge);

            var nameSub = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            _ccDeviceName = new TextBlock
            {
                Text = "默认音频设备",
                FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            _ccDeviceName.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
            _ccDeviceSub = new TextBlock
            {
                Text = "正在检测…",
                FontSize = 10.5,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            _ccDeviceSub.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
            nameSub.Children.Add(_ccDeviceName);
            nameSub.Children.Add(_ccDeviceSub);
            Grid.SetColumn(nameSub, 1);
            deviceInfo.Children.Add(nameSub);

            // The left margin of -4 cancels the 4px left padding, so the device text lines up with
            // the other rows. The -2 top and bottom margins cancel the 2px vertical padding, so
            // the hover area grows without making the header taller. Stretch alignment lets the
            // star column of deviceInfo take the full width, which is what makes the name trimming
            // work.
            _ccDeviceRow = new Button
            {
                Name = "CcDeviceRow",
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 2, 4, 2),
                Margin = new Thickness(-4, -2, 0, -2),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                FocusVisualStyle = null,
                Template = MakeGlassButtonTemplate(10, 26, 44),
                Cursor = Cursors.Hand,
                ToolTip = "点击切换输出设备",
                Content = deviceInfo
            };
            // Clicking only toggles the device list, which starts collapsed below the header.
            _ccDeviceRow.Click += (_, _) => ToggleDeviceList();
            headerGrid.Children.Add(_ccDeviceRow);

            var mixerLabel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            var mixerText = new TextBlock
            {
                Text = "混音器",
                FontSize = 11,
                FontWeight = FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center
            };
            mixerText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
            _ccMixerChevron = new TextBlock
            {
                Text = "\uE70D", // ChevronDown
                FontFamily = MdlFont,
                FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 1, 0, 0)
            };
            _ccMixerChevron.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
            mixerLabel.Children.Add(mixerText);
            mixerLabel.Children.Add(_ccMixerChevron);

            _ccToggleMixerBtn = new Button
            {
                Name = "CcToggleMixerBtn",
                Background = Frozen(26, 255, 255, 255),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 4, 8, 4),
                VerticalAlignment = VerticalAlignment.Center,
                FocusVisualStyle = null,
                Template = MakeGlassButtonTemplate(8, 38, 56),
                Cursor = Cursors.Hand,
                Content = mixerLabel
            };
            // The button content is a StackPanel rather than a string, so an explicit automation
            // name is needed to give assistive tools a plain label.
            AutomationProperties.SetName(_ccToggleMixerBtn, "混音器");
            _ccToggleMixerBtn.Click += (_, _) => ToggleMixerDrawer();
            Grid.SetColumn(_ccToggleMixerBtn, 2);
            headerGrid.Children.Add(_ccToggleMixerBtn);

            cardStack.Children.Add(headerGrid);

            // The list sits directly under the header, so expanding it pushes the master row and
            // everything below it down.
            _ccDeviceList = new StackPanel
            {
                Name = "CcDeviceList",
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 8, 0, 2)
            };
            cardStack.Children.Add(_ccDeviceList);

            // The columns are: auto-sized mute button, 8px gap, star-sized slider, 8px gap, and a
            // fixed 36px value label. The fixed label width keeps the slider's length steady as
            // the text changes, for example from "5%" to "100%".
            var masterGrid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            masterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            masterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            masterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            masterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            masterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });

            _ccMasterMuteGlyph = new TextBlock
            {
                Text = "\uE767",
                FontFamily = MdlFont, FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            _ccMasterMuteGlyph.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
            _ccMasterMuteBtn = MakeCircleBtn("\uE767", "主音量静音", () =>
            {
                // The current mute state is read from the service rather than from the UI, so the
                // toggle stays correct even if mute was changed elsewhere. SyncSoundCardMaster is
                // then called to refresh the row.
                bool muted = SydaFen.Services.Audio.AudioDeviceService.Shared.GetMute();
                SydaFen.Services.Audio.AudioDeviceService.Shared.SetMute(!muted);
                SyncSoundCardMaster();
            });
            // Replaces the content that MakeCircleBtn created with the glyph held in
            // _ccMasterMuteGlyph, so the field refers to the TextBlock actually shown.
            _ccMasterMuteBtn.Content = _ccMasterMuteGlyph;
            masterGrid.Children.Add(_ccMasterMuteBtn);

            _ccMasterSlider = new GlassHSlider
            {
                Name = "CcMasterSlider",
                AutomationName = "主音量"
            };
            // The slider value is rounded and passed, together with the device limit, through
            // AudioPolicy.ClampToLimit. The limit falls back to 100 when there is no app or
            // controller. For example, v = 72.6 rounds to 73, and whatever ClampToLimit returns is
            // what gets applied and shown in the label.
            _ccMasterSlider.ValueChanged += v =>
            {
                int lim = App.CurrentApp?.AudioController?.GetCurrentDeviceLimit() ?? 100;
                int pct = SydaFen.Services.Audio.AudioPolicy.ClampToLimit((int)Math.Round(v), lim);
                SydaFen.Services.Audio.AudioDeviceService.Shared.SetMaster(pct);
                // Raising the volume above 0 clears mute. At 0 the mute state is left unchanged.
                if (pct > 0 && SydaFen.Services.Audio.AudioDeviceService.Shared.GetMute())
                {
                    SydaFen.Services.Audio.AudioDeviceService.Shared.SetMute(false);
                }
                // The label field is assigned only after this handler is attached, so the guard
                // covers a change raised before that point.
                if (_ccMasterValue != null)
                {
                    _ccMasterValue.Text = $"{pct}%";
                }
            };
            Grid.SetColumn(_ccMasterSlider, 2);
            masterGrid.Children.Add(_ccMasterSlider);

            // "--%" stays as the placeholder until something writes a real value.
            _ccMasterValue = new TextBlock
            {
                Name = "CcMasterValue",
                Text = "--%",
                FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            _ccMasterValue.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
            Grid.SetColumn(_ccMasterValue, 4);
            masterGrid.Children.Add(_ccMasterValue);
            cardStack.Children.Add(masterGrid);

            _ccNowPlaying = BuildNowPlayingRow();
            // This overrides the 0,2,0,6 margin that BuildNowPlayingRow set, giving the row the
            // same 10px top spacing as the master row.
            _ccNowPlaying.Margin = new Thickness(0, 10, 0, 0);
            cardStack.Children.Add(_ccNowPlaying);

            // Children are added in order: a divider, the app mixer host, the footer row, then the
            // preferences panel. The drawer stays collapsed until ToggleMixerDrawer opens it.
            _ccMixerDrawer = new StackPanel
            {
                Name = "CcMixerDrawer",
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 10, 0, 0)
            };
            var divider = new Border { Height = 1, Margin = new Thickness(0, 0, 0, 8) };
            divider.SetResourceReference(Border.BackgroundProperty, "Separator.Brush");
            _ccMixerDrawer.Children.Add(divider);

            // The host is left empty here. Its rows come from code outside this method.
            _ccAppMixerHost = new StackPanel { Name = "CcAppMixerHost" };
            _ccMixerDrawer.Children.Add(_ccAppMixerHost);

            // The footer grid has no column definitions, so both buttons share its single cell,
            // one aligned left and the other right.
            var footerRow = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            // The button starts collapsed and only appears once other code makes it visible.
            _ccShowAllBtn = new Button
            {
                Content = "显示全部",
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Left, FontSize = 11,
                Padding = new Thickness(6, 4, 6, 4), FocusVisualStyle = null,
                Template = MakeGlassButtonTemplate(8, 28, 46), Cursor = Cursors.Hand,
                Visibility = Visibility.Collapsed
            };
            _ccShowAllBtn.SetResourceReference(Control.ForegroundProperty, "Text.Secondary");
            _ccShowAllBtn.Click += (_, _) =>
            {
                // Flips the show-all flag and rebuilds the mixer list through SyncAppMixer.
                _showAllApps = !_showAllApps;
                SyncAppMixer();
            };
            footerRow.Children.Add(_ccShowAllBtn);

            var prefsToggle = new Button
            {
                Content = "声音偏好",
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Right, FontSize = 11,
                Padding = new Thickness(6, 4, 6, 4), FocusVisualStyle = null,
                Template = MakeGlassButtonTemplate(8, 28, 46), Cursor = Cursors.Hand
            };
            prefsToggle.SetResourceReference(Control.ForegroundProperty, "Text.Secondary");
            prefsToggle.Click += (_, _) => ToggleSoundPrefs();
            footerRow.Children.Add(prefsToggle);
            _ccMixerDrawer.Children.Add(footerRow);

            // The preferences panel sits inside the drawer, so closing the drawer hides it too.
            // Its own visibility is toggled separately by the prefs button.
            _ccSoundPrefs = BuildSoundPrefs();
            _ccMixerDrawer.Children.Add(_ccSoundPrefs);

            cardStack.Children.Add(_ccMixerDrawer);

            card.Child = cardStack;
            _ccSoundCard = card;
            return card;
        }

        /// <summary>
        /// Any state other than Visible, including Hidden, counts as closed, so the first call
        /// opens the drawer. The chevron glyph switches between its two codes to match. The popup
        /// layout is then refreshed because the card's height has changed.
        /// </summary>
        private void ToggleMixerDrawer()
        {
            if (_ccMixerDrawer == null)
            {
                return;
            }
            bool open = _ccMixerDrawer.Visibility != Visibility.Visible;
            _ccMixerDrawer.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            if (_ccMixerChevron != null)
            {
                _ccMixerChevron.Text = open ? "\uE70E" : "\uE70D";
            }
            RefreshControlCenterPopupLayout();
        }

        /// <summary>
        /// Builds the now-playing row, which starts collapsed. The cover, title, artist, play glyph
        /// and progress slider are exposed through fields for other code to fill in.
        /// </summary>
        private Border BuildNowPlayingRow()
        {
            var container = new Border
            {
                Name = "CcNowPlaying",
                Visibility = Visibility.Collapsed,
                Background = Frozen(24, 255, 255, 255),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8),
                Margin = new Thickness(0, 2, 0, 6)
            };
            var stack = new StackPanel();

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var coverFrame = new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(8), ClipToBounds = true,
                Background = Frozen(40, 255, 255, 255)
            };
            // UniformToFill scales the cover to fill the 40x40 frame and crops any overflow
            // instead of letterboxing.
            _ccNpCover = new Image { Stretch = Stretch.UniformToFill };
            coverFrame.Child = _ccNpCover;
            grid.Children.Add(coverFrame);

            var textStack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 6, 0)
            };
            _ccNpTitle = new TextBlock
            {
                FontSize = 12, FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            _ccNpTitle.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
            _ccNpArtist = new TextBlock
            {
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            _ccNpArtist.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
            textStack.Children.Add(_ccNpTitle);
            textStack.Children.Add(_ccNpArtist);
            Grid.SetColumn(textStack, 1);
            grid.Children.Add(textStack);

            var transport = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The null-conditional chain makes the click a no-op when there is no app or no Lyrics
            // object. The returned task is not awaited.
            transport.Children.Add(MakeCircleBtn("\uE892", "上一首", () => App.CurrentApp?.Lyrics?.ControlAsync("prev")));
            var playBtn = MakeCircleBtn("\uE768", "播放/暂停", () =>
            {
                var lyrics = App.CurrentApp?.Lyrics;
                if (lyrics != null)
                {
                    // The command is chosen from IsPlaying at the moment of the click: "pause"
                    // while playing, "play" otherwise.
                    _ = lyrics.ControlAsync(lyrics.IsPlaying ? "pause" : "play");
                }
            });
            // This cast depends on MakeCircleBtn setting a TextBlock as the button's Content.
            // Keeping a handle to it lets the play glyph be swapped later.
            _ccNpPlayGlyph = (TextBlock)playBtn.Content;
            transport.Children.Add(playBtn);
            transport.Children.Add(MakeCircleBtn("\uE893", "下一首", () => App.CurrentApp?.Lyrics?.ControlAsync("next")));
            Grid.SetColumn(transport, 2);
            grid.Children.Add(transport);

            stack.Children.Add(grid);

            _ccNpProgress = new GlassHSlider
            {
                Height = 14,
                Margin = new Thickness(0, 4, 0, 0),
                AutomationName = "播放进度"
            };
            // Seeking runs on DragCompleted rather than on every value change, so a drag produces
            // a single seek on release. The value is treated as a percentage of the duration: v =
            // 25 with a 240-second track seeks to 60 seconds. The checks skip seeking when the
            // source cannot seek or reports no duration.
            _ccNpProgress.DragCompleted += v =>
            {
                var lyrics = App.CurrentApp?.Lyrics;
                if (lyrics != null && lyrics.CanSeek && lyrics.Duration.TotalSeconds > 0)
                {
                    _ = lyrics.SeekAsync(TimeSpan.FromSeconds(v / 100.0 * lyrics.Duration.TotalSeconds));
                }
            };
            stack.Children.Add(_ccNpProgress);

            container.Child = stack;
            return container;
        }

        /// <summary>
        /// Initial toggle states are read once, from the live settings or from a fresh AppSettings
        /// when there is no app. Each handler writes to the live settings and returns early if
        /// there are none.
        /// </summary>
        private StackPanel BuildSoundPrefs()
        {
            var panel = new StackPanel
            {
                Name = "CcSoundPrefs",
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 8, 0, 0)
            };

            var s = App.CurrentApp?.Settings ?? new Models.AppSettings();

            panel.Children.Add(MakePrefToggle("键盘音量键接管", s.AudioVolumeKeyTakeover, v =>
            {
                var settings = App.CurrentApp?.Settings;
                if (settings == null)
                {
                    return;
                }
                settings.AudioVolumeKeyTakeover = v;
                ApplyAudioSettingsChanged();
            }));

            // The hint is created before the hotkey toggle so the toggle's handler can capture it,
            // but it is added after the toggle so it appears below it.
            var hotkeyHint = new TextBlock
            {
                Text = "Ctrl+Alt+↑/↓/M 主音量 · +Shift 当前应用 · Ctrl+Alt+D 切设备",
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 0, 2, 6)
            };
            hotkeyHint.SetResourceReference(Control.ForegroundProperty, "Text.Secondary");
            panel.Children.Add(MakePrefToggle("音量快捷键", s.AudioHotkeysEnabled, v =>
            {
                var settings = App.CurrentApp?.Settings;
                if (settings == null)
                {
                    return;
                }
                settings.AudioHotkeysEnabled = v;
                ApplyAudioSettingsChanged();
                // The hint is replaced only when HotkeyStatus is non-empty. A null or empty status
                // leaves the previous text in place.
                string note = App.CurrentApp?.HotkeyStatus ?? "";
                if (note.Length > 0)
                {
                    hotkeyHint.Text = note;
                }
            }));
            panel.Children.Add(hotkeyHint);

            panel.Children.Add(MakePrefToggle("切换设备时淡入", s.AudioFadeInEnabled, v =>
            {
                var settings = App.CurrentApp?.Settings;
                if (settings == null)
                {
                    return;
                }
                settings.AudioFadeInEnabled = v;
                ApplyAudioSettingsChanged();
            }));

            var limitLabel = new TextBlock
            {
                Text = "当前设备最大音量: 100%",
                FontSize = 11,
                Margin = new Thickness(0, 4, 0, 2)
            };
            limitLabel.SetResourceReference(Control.ForegroundProperty, "Text.Secondary");

            // The device limit can range from 30 to 100 percent.
            var limitSlider = new GlassHSlider
            {
                Minimum = 30,
                Maximum = 100,
                AutomationName = "当前设备最大音量"
            };
            // The initial value is set before the ValueChanged handler is attached, and the label
            // is then filled from the slider's resulting value.
            limitSlider.SetValueSilent(App.CurrentApp?.AudioController?.GetCurrentDeviceLimit() ?? 100);
            limitLabel.Text = $"当前设备最大音量: {(int)limitSlider.Value}%";
            // The limit is stored per device, keyed by the current default render id. For example,
            // v = 64.4 stores 64 under that id. With no id or no settings, only the label updates
            // and nothing is saved.
            limitSlider.ValueChanged += v =>
            {
                int pct = (int)Math.Round(v);
                limitLabel.Text = $"当前设备最大音量: {pct}%";
                string id = SydaFen.Services.Audio.AudioDeviceService.Shared.GetDefaultRenderId();
                var settings = App.CurrentApp?.Settings;
                if (settings != null && !string.IsNullOrEmpty(id))
                {
                    settings.AudioDeviceMaxVolume[id] = pct;
                    ApplyAudioSettingsChanged();
                }
            };
            panel.Children.Add(limitLabel);
            panel.Children.Add(limitSlider);

            return panel;
        }

        /// <summary>
        /// Builds a label-and-checkbox row. IsChecked is set before Checked and Unchecked are
        /// subscribed, so creating the row never calls onChanged.
        /// </summary>
        private static Grid MakePrefToggle(string label, bool initial, Action<bool> onChanged)
        {
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new TextBlock
            {
                Text = label,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            text.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
            row.Children.Add(text);
            var check = new CheckBox
            {
                IsChecked = initial,
                VerticalAlignment = VerticalAlignment.Center
            };
            check.Checked += (_, _) => onChanged(true);
            check.Unchecked += (_, _) => onChanged(false);
            Grid.SetColumn(check, 1);
            row.Children.Add(check);
            return row;
        }

        /// <summary>
        /// Saves the settings, reloads hotkeys, then passes the settings to the audio controller,
        /// in that order. It runs on every preference change, including each ValueChanged step of
        /// the limit slider, so a drag saves repeatedly. It does nothing when there is no app.
        /// </summary>
        private static void ApplyAudioSettingsChanged()
        {
            var app = App.CurrentApp;
            if (app == null)
            {
                return;
            }
            app.SaveSettings();
            app.ReloadHotkeys();
            app.AudioController?.ApplySettings(app.Settings);
        }
    }
}
