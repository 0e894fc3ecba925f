using System.Windows;
using System.Windows.Controls;
using SydaFen.Services.Appearance;
using SydaFen.Services.SystemTweak;

namespace SydaFen.Views.Hub;

/// <summary>
/// Workbench page "系统优化": startup programs, context-menu handlers grouped by vendor, and the
/// privacy toggles. Every change goes through the services (registry snapshot first, elevated
/// helper where the key needs it).
/// </summary>
public sealed class SystemTweakPanel : UserControl
{
    private readonly StackPanel _startup = new();
    private readonly StackPanel _menus = new();
    private readonly StackPanel _privacy = new();
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    private bool _loaded;

    public SystemTweakPanel()
    {
        var root = new StackPanel { Margin = new Thickness(16) };
        foreach (var (title, body) in new[] { ("启动项", _startup), ("右键菜单", _menus), ("隐私与推荐", _privacy) })
        {
            var header = new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 6) };
            header.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Text");
            root.Children.Add(header);
            root.Children.Add(body);
        }
        root.Children.Add(_status);
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        ApplyTheme();
        Loaded += async (_, _) =>
        {
            if (_loaded) return;
            _loaded = true;
            await ReloadAsync();
        };
    }

    public void ApplyTheme()
    {
        if (!Dispatcher.CheckAccess()) { if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(ApplyTheme); return; }
        DesktopSurfacePalette.Apply(this);
    }

    private async Task ReloadAsync()
    {
        _status.Text = "正在读取启动项与右键菜单…";
        var (startup, groups, telemetry) = await Task.Run(() =>
            (StartupAppService.EnumerateAll(), ContextMenuGrouper.Group(ContextMenuManagerService.ScanAll(), ContextMenuGrouper.BuildDefaultDllInfoProvider()), TelemetryService.GetStatus()));

        _startup.Children.Clear();
        foreach (var entry in startup)
        {
            var box = Row($"{entry.Name}  · 影响 {entry.Impact}{(entry.Publisher is { } p ? " · " + p : "")}", entry.Enabled, entry.IsSystemComponent);
            box.Click += async (_, _) =>
            {
                bool ok = await StartupAppService.SetEnabledAsync(entry, box.IsChecked == true);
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
                box.Click += async (_, _) =>
                {
                    bool enable = box.IsChecked == true;
                    string enabledName = ContextMenuRules.ToEnabledKeyName(item.KeyName);
                    bool ok = await ContextMenuManagerService.ToggleItemAsync(item, enable);
                    if (ok && enable) ContextMenuGuard.Instance.UnregisterGuardedItem(item.RootKeyPath, enabledName);
                    else if (ok) ContextMenuGuard.Instance.RegisterGuardedItem(item.RootKeyPath, enabledName);
                    box.IsChecked = !item.IsDisabled;
                    _status.Text = ok ? $"已{(enable ? "启用" : "禁用")}右键菜单项 {item.DisplayName}" : $"右键菜单项 {item.DisplayName} 未变更（快照或授权失败）";
                };
                _menus.Children.Add(box);
            }
        }

        _privacy.Children.Clear();
        AddToggle("关闭诊断数据上传（需管理员授权）", telemetry.DisableDiagnosticsTelemetry, TelemetryService.SetDiagnosticsTelemetryAsync);
        AddToggle("关闭开始菜单网页搜索", telemetry.DisableWebSearchInStartMenu, d => Task.FromResult(TelemetryService.SetWebSearchInStartMenu(d)));
        AddToggle("关闭系统推荐与广告内容", telemetry.DisableContentDeliverySuggestions, d => Task.FromResult(TelemetryService.SetContentDeliverySuggestions(d)));
        AddToggle("关闭游戏录制 Game DVR", telemetry.DisableGameDvr, TelemetryService.SetGameDvrAsync);
        _status.Text = $"{startup.Count} 个启动项 · {groups.Sum(g => g.Items.Count)} 个右键菜单扩展";
    }

    private void AddToggle(string text, bool on, Func<bool, Task<bool>> set)
    {
        var box = Row(text, on, false);
        box.Click += async (_, _) =>
        {
            bool want = box.IsChecked == true;
            if (!await set(want)) { box.IsChecked = !want; _status.Text = text + "：未能更改"; }
        };
        _privacy.Children.Add(box);
    }

    private static CheckBox Row(string text, bool isChecked, bool locked)
    {
        var box = new CheckBox { Content = text, IsChecked = isChecked, IsEnabled = !locked, Margin = new Thickness(0, 3, 0, 3) };
        box.SetResourceReference(ForegroundProperty, "Desktop.Text");
        return box;
    }
}
