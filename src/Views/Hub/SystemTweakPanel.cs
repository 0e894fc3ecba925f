/*
 * Builds a scrolling page with five headed sections and a shared status line, then fills the
 * sections on the first Loaded. ReloadAsync reads startup entries, grouped context-menu items,
 * privacy state, tray icons and popup apps in one background task. It then builds a row of
 * checkboxes or buttons for each item. Each handler calls the matching service and then either
 * shows the state the service reports or reverts the box on failure, writing a message to the
 * status line. The popup guard's Changed event is subscribed only while the control is loaded and
 * also updates that status line.
 */
using System.Windows;
using System.Windows.Controls;
using SydaFen.Services.Appearance;
using SydaFen.Services.SystemTweak;

namespace SydaFen.Views.Hub;

/// <summary>
/// Workbench page "系统优化": startup programs, context-menu handlers grouped by vendor, tray icons
/// (end an app, forbid its background residency), the popup guard, and the privacy toggles. Every
/// change goes through the services (registry snapshot first, elevated helper where the key needs it).
/// </summary>
public sealed class SystemTweakPanel : UserControl
{
    private readonly StackPanel _startup = new();
    private readonly StackPanel _menus = new();
    private readonly StackPanel _tray = new();
    private readonly StackPanel _popups = new();
    private readonly StackPanel _privacy = new();
    /// <summary>
    /// All sections share one status line, so the most recent message replaces the previous one.
    /// </summary>
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The scan runs on the first Loaded only; later loads keep the rows already built.
    /// </summary>
    private bool _loaded;

    public SystemTweakPanel()
    {
        var root = new StackPanel { Margin = new Thickness(16) };
        // The order of these pairs sets the order of the sections on the page.
        foreach (var (title, body) in new[] { ("启动项", _startup), ("右键菜单", _menus), ("托盘图标", _tray), ("弹窗拦截", _popups), ("隐私与推荐", _privacy) })
        {
            var header = new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 6) };
            header.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Text");
            root.Children.Add(header);
            root.Children.Add(body);
        }
        root.Children.Add(_status);
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        ApplyTheme();
        // The popup guard raises Changed from its polling thread when it records or blocks a popup.
        Unloaded += (_, _) => App.CurrentApp.PopupGuard.Changed -= OnPopupGuardChanged;
        // Loaded can fire again after an Unloaded, so it re-subscribes each time.
        Loaded += async (_, _) =>
        {
            // Removing before adding keeps the handler attached only once, even if Loaded fires
            // twice without an Unloaded in between.
            App.CurrentApp.PopupGuard.Changed -= OnPopupGuardChanged;
            App.CurrentApp.PopupGuard.Changed += OnPopupGuardChanged;
            if (_loaded) return;
            _loaded = true;
            await ReloadAsync();
        };
    }

    public void ApplyTheme()
    {
        // Calls from other threads are queued to the UI thread; once shutdown has started, they
        // are dropped.
        if (!Dispatcher.CheckAccess()) { if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(ApplyTheme); return; }
        DesktopSurfacePalette.Apply(this);
    }

    private async Task ReloadAsync()
    {
        _status.Text = "正在读取启动项、右键菜单、托盘图标与弹窗…";
        var popupGuard = App.CurrentApp.PopupGuard;
        // All reads happen off the UI thread. The await resumes on the UI thread, so the code
        // after it can build controls.
        var (startup, groups, telemetry, tray, popupApps) = await Task.Run(() =>
            (StartupAppService.EnumerateAll(), ContextMenuGrouper.Group(ContextMenuManagerService.ScanAll(), ContextMenuGrouper.BuildDefaultDllInfoProvider()), TelemetryService.GetStatus(),
             TrayIconService.Enumerate().Icons, popupGuard.EnumerateApps()));

        _startup.Children.Clear();
        foreach (var entry in startup)
        {
            // The label shows the name and impact, plus the publisher when there is one. System
            // components are shown but locked.
            var box = Row($"{entry.Name}  · 影响 {entry.Impact}{(entry.Publisher is { } p ? " · " + p : "")}", entry.Enabled, entry.IsSystemComponent);
            box.Click += async (_, _) =>
            {
                bool ok = await StartupAppService.SetEnabledAsync(entry, box.IsChecked == true);
                // The box is set from entry.Enabled after the call, not from the click, so a
                // partial failure shows the real state.
                box.IsChecked = entry.Enabled;
                _status.Text = ok ? $"已{(entry.Enabled ? "启用" : "禁用")} {entry.Name}" : $"{entry.Name} 未能全部切换，已按实际状态显示";
            };
            _startup.Children.Add(box);
        }

        _menus.Children.Clear();
        foreach (var group in groups)
        {
            var header = new TextBlock { Text = $"{group.GroupName} · 风险 {group.Risk}", Margin = new Thickness(0, 6, 0, 2), FontWeight = FontWeights.SemiBold };
            header.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Text");
            _menus.Children.Add(header);
            foreach (var item in group.Items)
            {
                // Red-rated groups (security software, encryption) stay read-only.
                var box = Row(item.DisplayName, !item.IsDisabled, group.Risk == ContextMenuRisk.Red);
                // The toggle result also updates ContextMenuGuard. Enabling unregisters the item
                // and disabling registers it, both under the enabled key name, and only when the
                // toggle succeeded.
                box.Click += async (_, _) =>
                {
                    bool enable = box.IsChecked == true;
                    // The enabled key name is computed before the toggle, from the key name the
                    // item had at the time of the click.
                    string enabledName = ContextMenuRules.ToEnabledKeyName(item.KeyName);
                    bool ok = await ContextMenuManagerService.ToggleItemAsync(item, enable);
                    if (ok && enable) ContextMenuGuard.Instance.UnregisterGuardedItem(item.RootKeyPath, enabledName);
                    else if (ok) ContextMenuGuard.Instance.RegisterGuardedItem(item.RootKeyPath, enabledName);
                    // Afterwards the box shows the item's disabled state as it is after the call.
                    box.IsChecked = !item.IsDisabled;
                    _status.Text = ok ? $"已{(enable ? "启用" : "禁用")}右键菜单项 {item.DisplayName}" : $"右键菜单项 {item.DisplayName} 未变更（快照或授权失败）";
                };
                _menus.Children.Add(box);
            }
        }

        _tray.Children.Clear();
        var residency = App.CurrentApp.TrayResidency;
        foreach (var icon in tray)
        {
            // The process name is used when the icon has no display name.
            string name = string.IsNullOrEmpty(icon.DisplayName) ? icon.ProcessName : icon.DisplayName;
            // Denial is keyed by executable path, so an icon without a path gets a locked box.
            var deny = Row("禁止后台驻留", residency.IsDenied(icon.ExePath), string.IsNullOrEmpty(icon.ExePath));
            deny.Click += (_, _) =>
            {
                bool want = deny.IsChecked == true;
                // On failure the box is reverted and the error is shown; on success the residency
                // service's own status text is shown.
                if (!residency.SetDenied(icon.ExePath, want, out var error)) { deny.IsChecked = !want; _status.Text = error; }
                else _status.Text = residency.LastStatus;
            };
            var end = new Button { Content = "退出", Padding = new Thickness(10, 2, 10, 2) };
            // The row is built before the exit handler is attached, because the handler removes
            // this row once the app has ended.
            var row = AppRow(string.IsNullOrEmpty(icon.Tooltip) ? name : $"{name} · {icon.Tooltip}", deny, end);
            end.Click += async (_, _) =>
            {
                // The button stays disabled while ending the app so it cannot be clicked twice. It
                // is enabled again only if the attempt fails.
                end.IsEnabled = false;
                bool ok = await TrayIconService.KillAppAsync(icon);
                if (ok) _tray.Children.Remove(row); else end.IsEnabled = true;
                _status.Text = ok ? $"已退出 {name}" : $"{name} 未能退出（系统、受保护程序或本程序不可结束）";
            };
            _tray.Children.Add(row);
        }

        _popups.Children.Clear();
        // The global guard switch is never locked.
        var guard = Row("实时拦截已禁止应用的桌面悬浮弹窗", popupGuard.GuardEnabled, false);
        guard.Click += (_, _) =>
        {
            bool want = guard.IsChecked == true;
            // Only failure writes to the status line here; the box is flipped back to its previous
            // state.
            if (!popupGuard.SetGuardEnabled(want, out var error)) { guard.IsChecked = !want; _status.Text = error; }
        };
        _popups.Children.Add(guard);
        foreach (var popupApp in popupApps)
        {
            var block = Row("拦截悬浮弹窗", popupApp.PopupBlocked, !popupApp.CanManagePopup);
            block.Click += (_, _) =>
            {
                bool want = block.IsChecked == true;
                if (!popupGuard.SetPopupBlocked(popupApp.ExePath, want, out var error)) { block.IsChecked = !want; _status.Text = error; }
            };
            // NotificationEnabled is compared with true, so a value that is not true shows as
            // unchecked.
            var banner = Row("通知横幅", popupApp.NotificationEnabled == true, !popupApp.CanManageNotification);
            banner.Click += (_, _) =>
            {
                bool want = banner.IsChecked == true;
                if (!popupGuard.SetNotificationEnabled(popupApp, want, out var error)) { banner.IsChecked = !want; _status.Text = error; }
            };
            // Counts are appended only when the app has recent popups.
            string counts = popupApp.RecentPopupCount > 0 ? $" · 弹窗 {popupApp.RecentPopupCount} 次，已拦截 {popupApp.BlockedCount} 次" : "";
            _popups.Children.Add(AppRow(popupApp.DisplayName + counts, block, banner));
        }

        _privacy.Children.Clear();
        // Setters that are synchronous are wrapped in Task.FromResult so all four toggles share
        // one asynchronous handler shape.
        AddToggle("关闭诊断数据上传（需管理员授权）", telemetry.DisableDiagnosticsTelemetry, TelemetryService.SetDiagnosticsTelemetryAsync);
        AddToggle("关闭开始菜单网页搜索", telemetry.DisableWebSearchInStartMenu, d => Task.FromResult(TelemetryService.SetWebSearchInStartMenu(d)));
        AddToggle("关闭系统推荐与广告内容", telemetry.DisableContentDeliverySuggestions, d => Task.FromResult(TelemetryService.SetContentDeliverySuggestions(d)));
        AddToggle("关闭游戏录制 Game DVR", telemetry.DisableGameDvr, TelemetryService.SetGameDvrAsync);
        // This summary replaces the progress text set at the start of the reload.
        _status.Text = $"{startup.Count} 个启动项 · {groups.Sum(g => g.Items.Count)} 个右键菜单扩展 · {tray.Count} 个托盘图标 · 今日已拦截 {popupGuard.TodayBlockedCount} 个弹窗";
    }

    private void OnPopupGuardChanged()
    {
        if (Dispatcher.HasShutdownStarted) return;
        // Changed arrives from the guard's polling thread, so the text update is queued to the UI
        // thread and skipped during shutdown.
        Dispatcher.BeginInvoke(() => _status.Text = $"{App.CurrentApp.PopupGuard.LastStatus} · 今日已拦截 {App.CurrentApp.PopupGuard.TodayBlockedCount} 个弹窗");
    }

    private void AddToggle(string text, bool on, Func<bool, Task<bool>> set)
    {
        var box = Row(text, on, false);
        box.Click += async (_, _) =>
        {
            bool want = box.IsChecked == true;
            // On failure the box is reverted and the status line names the toggle that could not
            // be changed.
            if (!await set(want)) { box.IsChecked = !want; _status.Text = text + "：未能更改"; }
        };
        _privacy.Children.Add(box);
    }

    private static StackPanel AppRow(string text, params FrameworkElement[] controls)
    {
        // The fixed label width lines up the controls across rows; longer text is cut with an
        // ellipsis.
        var label = new TextBlock { Text = text, Width = 320, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        label.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Text");
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(label);
        foreach (var control in controls)
        {
            control.Margin = new Thickness(8, 3, 0, 3);
            row.Children.Add(control);
        }
        return row;
    }

    private static CheckBox Row(string text, bool isChecked, bool locked)
    {
        // A locked row is shown but cannot be clicked.
        var box = new CheckBox { Content = text, IsChecked = isChecked, IsEnabled = !locked, Margin = new Thickness(0, 3, 0, 3) };
        box.SetResourceReference(ForegroundProperty, "Desktop.Text");
        return box;
    }
}
