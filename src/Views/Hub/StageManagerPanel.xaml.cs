/*
 * Shows the stage manager settings from the app's settings object and writes each change back to
 * it. LoadState fills the switches, slider, button groups and exclusion list while _loading is
 * set, so handlers that fire during that fill return before touching the settings. Every handler
 * follows the same order: check _loading and App.CurrentApp, update the settings, call
 * SaveSettings, then call ApplyStageManagerSettings. Button groups have no checked state of their
 * own; the selected button is the one whose Tag is "active". The exclusion list is rebuilt from
 * the set after each add or remove.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SydaFen.Models;
using Microsoft.Win32;

namespace SydaFen.Views.Hub
{
    public partial class StageManagerPanel : UserControl
    {
        /// <summary>
        /// True only while LoadState is assigning control values; handlers return early when it is
        /// set.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Index of the demo title now shown. It starts at 0, so the first demo click shows the
        /// second title.
        /// </summary>
        private int _demoIndex;

        public StageManagerPanel()
        {
            InitializeComponent();
            // Runs on every Loaded event, so the controls are refilled from settings each time the
            // panel is loaded.
            Loaded += (_, _) => LoadState();
        }

        public void LoadState()
        {
            _loading = true;
            try
            {
                // Without a running app, a fresh AppSettings supplies default values, so the panel
                // can still be filled.
                var settings = App.CurrentApp?.Settings ?? new AppSettings();
                StageEnabledSwitch.IsChecked = settings.StageManagerEnabled;
                DragMergeSwitch.IsChecked = settings.StageManagerDragMergeEnabled;
                AutoHideSwitch.IsChecked = settings.StageManagerAutoHide;
                DesktopClickHideSwitch.IsChecked = settings.StageManagerClickDesktopToHide;
                ShowAppIconsSwitch.IsChecked = settings.StageManagerShowAppIcons;
                ShowCloseBtnSwitch.IsChecked = settings.StageManagerShowCloseButton;
                // Values outside 4 to 32 are pulled into range for the slider, for example 2
                // becomes 4 and 50 becomes 32, but the stored setting is left as it is.
                SensitivitySlider.Value = Math.Clamp(settings.StageManagerAutoHideSensitivity, 4, 32);
                SensitivityValue.Text = $"{(int)SensitivitySlider.Value} px";

                // Only "right", in any letter case, selects the right side. Any other value,
                // including null, marks the left button.
                bool right = string.Equals(settings.StageManagerSide, "right", StringComparison.OrdinalIgnoreCase);
                SideLeftBtn.Tag = right ? null : "active";
                SideRightBtn.Tag = right ? "active" : null;

                // Only "hover" selects auto mode. Any other value marks the always button.
                bool auto = string.Equals(settings.StageManagerDisplayMode, "hover", StringComparison.OrdinalIgnoreCase);
                ModeAlwaysBtn.Tag = auto ? null : "active";
                ModeAutoBtn.Tag = auto ? "active" : null;

                UpdateMaxVisibleButtons(settings.StageManagerMaxVisibleWindowsPerMonitor);

                RefreshBlacklist(settings.StageManagerBlacklist);
            }
            finally
            {
                _loading = false;
            }
        }

        public void ApplyTheme() => LoadState();

        /// <summary>
        /// Clears and rebuilds the whole list on every call. Entries are sorted case-insensitively,
        /// and each row shows an initial badge, the process name and a remove button.
        /// </summary>
        private void RefreshBlacklist(HashSet<string> blacklist)
        {
            BlacklistHost.Children.Clear();
            // An empty set gets a single muted placeholder line instead of rows.
            if (blacklist.Count == 0)
            {
                var empty = new TextBlock
                {
                    Text = "暂无排除应用",
                    FontSize = 12.5,
                    Margin = new Thickness(4, 8, 4, 8)
                };
                empty.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Muted");
                BlacklistHost.Children.Add(empty);
                return;
            }

            // The sort affects display only; the set itself is not reordered.
            foreach (var proc in blacklist.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                var row = new Grid { Margin = new Thickness(4, 4, 4, 4) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var leftPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var iconHost = new Border
                {
                    Width = 26,
                    Height = 26,
                    CornerRadius = new CornerRadius(7),
                    Margin = new Thickness(0, 0, 10, 0)
                };
                iconHost.SetResourceReference(Border.BackgroundProperty, "Glass.Inset");
                var initial = new TextBlock
                {
                    Text = proc.Length > 0 ? proc.Substring(0, 1).ToUpperInvariant() : "A",
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                initial.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Text");
                iconHost.Child = initial;
                leftPanel.Children.Add(iconHost);

                var name = new TextBlock { Text = proc, FontSize = 13, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center };
                name.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Text");
                leftPanel.Children.Add(name);

                row.Children.Add(leftPanel);

                var remove = new Button
                {
                    Width = 24,
                    Height = 24,
                    Content = "×",
                    FontSize = 14,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand,
                    Tag = proc
                };
                remove.SetResourceReference(Control.ForegroundProperty, "Desktop.Muted");
                // The closure captures proc from this iteration, so each button removes its own
                // entry, then saves, applies and rebuilds the list.
                remove.Click += (_, _) =>
                {
                    if (App.CurrentApp == null) return;
                    App.CurrentApp.Settings.StageManagerBlacklist.Remove(proc);
                    App.CurrentApp.SaveSettings();
                    App.CurrentApp.ApplyStageManagerSettings();
                    RefreshBlacklist(App.CurrentApp.Settings.StageManagerBlacklist);
                };
                Grid.SetColumn(remove, 1);
                row.Children.Add(remove);
                BlacklistHost.Children.Add(row);
            }
        }

        /// <summary>
        /// A shared handler for the six switches. Whichever switch changed, it copies all six
        /// states into the settings. A null IsChecked counts as false.
        /// </summary>
        private void OnStageSettingChanged(object sender, RoutedEventArgs e)
        {
            if (_loading || App.CurrentApp == null) return;
            var s = App.CurrentApp.Settings;
            s.StageManagerEnabled = StageEnabledSwitch.IsChecked == true;
            s.StageManagerDragMergeEnabled = DragMergeSwitch.IsChecked == true;
            s.StageManagerAutoHide = AutoHideSwitch.IsChecked == true;
            s.StageManagerClickDesktopToHide = DesktopClickHideSwitch.IsChecked == true;
            s.StageManagerShowAppIcons = ShowAppIconsSwitch.IsChecked == true;
            s.StageManagerShowCloseButton = ShowCloseBtnSwitch.IsChecked == true;
            App.CurrentApp.SaveSettings();
            App.CurrentApp.ApplyStageManagerSettings();
        }

        private void OnSideClick(object sender, RoutedEventArgs e)
        {
            if (_loading || App.CurrentApp == null) return;
            // Any sender other than the right button counts as left.
            bool right = sender == SideRightBtn;
            App.CurrentApp.Settings.StageManagerSide = right ? "right" : "left";
            SideLeftBtn.Tag = right ? null : "active";
            SideRightBtn.Tag = right ? "active" : null;
            App.CurrentApp.SaveSettings();
            App.CurrentApp.ApplyStageManagerSettings();
        }

        private void OnAutoHideModeClick(object sender, RoutedEventArgs e)
        {
            if (_loading || App.CurrentApp == null) return;
            bool auto = sender == ModeAutoBtn;
            App.CurrentApp.Settings.StageManagerDisplayMode = auto ? "hover" : "always";
            ModeAlwaysBtn.Tag = auto ? null : "active";
            ModeAutoBtn.Tag = auto ? "active" : null;
            App.CurrentApp.SaveSettings();
            App.CurrentApp.ApplyStageManagerSettings();
        }

        /// <summary>
        /// Clamps to 0 to 4 and tags only the matching button. A value of 0 marks the unlimited
        /// button, so 7 marks button 4 and -1 marks unlimited.
        /// </summary>
        private void UpdateMaxVisibleButtons(int maxWindows)
        {
            int clamped = Math.Clamp(maxWindows, 0, 4);
            MaxWin1Btn.Tag = clamped == 1 ? "active" : null;
            MaxWin2Btn.Tag = clamped == 2 ? "active" : null;
            MaxWin3Btn.Tag = clamped == 3 ? "active" : null;
            MaxWin4Btn.Tag = clamped == 4 ? "active" : null;
            MaxWinUnlimitedBtn.Tag = clamped == 0 ? "active" : null;
        }

        private void OnMaxVisibleWindowsClick(object sender, RoutedEventArgs e)
        {
            if (_loading || App.CurrentApp == null) return;
            // Any sender that is not one of the four numbered buttons maps to 0, the unlimited
            // value.
            int max = sender == MaxWin1Btn ? 1 : sender == MaxWin2Btn ? 2 : sender == MaxWin3Btn ? 3 : sender == MaxWin4Btn ? 4 : 0;
            App.CurrentApp.Settings.StageManagerMaxVisibleWindowsPerMonitor = max;
            UpdateMaxVisibleButtons(max);
            App.CurrentApp.SaveSettings();
            App.CurrentApp.ApplyStageManagerSettings();
        }

        private void OnSensitivityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The label is updated before the _loading check, so it tracks the slider during
            // LoadState as well. The null check covers calls made before the text block exists.
            if (SensitivityValue != null) SensitivityValue.Text = $"{(int)e.NewValue} px";
            if (_loading || App.CurrentApp == null) return;
            // Stores the rounded value, so a slider value of 12.6 is saved as 13.
            App.CurrentApp.Settings.StageManagerAutoHideSensitivity = (int)Math.Round(e.NewValue);
            App.CurrentApp.SaveSettings();
            App.CurrentApp.ApplyStageManagerSettings();
        }

        /// <summary>
        /// Unlike the other handlers, this one does not check _loading. It works only while an app
        /// instance exists.
        /// </summary>
        private void OnAddBlacklistClick(object sender, RoutedEventArgs e)
        {
            if (App.CurrentApp == null) return;
            var dialog = new OpenFileDialog
            {
                Title = "选择不参与台前调度的应用 (.exe)",
                Filter = "应用程序 (*.exe)|*.exe"
            };
            if (dialog.ShowDialog() == true)
            {
                // Keeps only the file name without its extension, so "notepad.exe" is stored as
                // "notepad".
                var procName = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName);
                if (string.IsNullOrWhiteSpace(procName)) return;
                // HashSet.Add does not add an entry the set already holds under its comparer, so
                // choosing the same program twice leaves one entry.
                App.CurrentApp.Settings.StageManagerBlacklist.Add(procName);
                App.CurrentApp.SaveSettings();
                App.CurrentApp.ApplyStageManagerSettings();
                RefreshBlacklist(App.CurrentApp.Settings.StageManagerBlacklist);
            }
        }

        private void OnDemoSwitchClick(object sender, RoutedEventArgs e)
        {
            string[] titles = { "备忘录", "日历与日程", "终端控制台" };
            // Steps through the titles in a cycle, 0 → 1 → 2 → 0.
            _demoIndex = (_demoIndex + 1) % titles.Length;
            DemoActiveTitle.Text = titles[_demoIndex];
            // Slides the title in from 26 px to the left to its rest position over 260 ms, easing
            // out. Starting a new animation on the same property replaces any one still running.
            var anim = new DoubleAnimation(-26, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            DemoActiveSlide.BeginAnimation(TranslateTransform.XProperty, anim);
        }
    }
}
