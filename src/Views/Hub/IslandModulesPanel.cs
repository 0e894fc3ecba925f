/*
 * Builds a WPF settings panel in code with three sections: the top-bar island modules split into
 * enabled and available cards, editable templates for the water and sitting health reminders, and
 * custom display names for Bluetooth devices. The module list lives in _enabledPages. Every add,
 * remove or enable-all goes through CommitChanges, which either hands the persisted keys to a
 * caller-supplied callback or writes them to the app settings and refreshes the top bar, then
 * re-renders the cards. The health editor reads and writes a HealthReminderService. The device
 * editor merges connected devices with saved alias rules and writes the merged dictionary back to
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using SydaFen.Services;

namespace SydaFen.Views.Hub;

/// <summary>枢纽 · 顶栏动态岛模块：按已启用 / 未启用分组管理。</summary>
internal sealed class IslandModulesPanel : UserControl
{
    /// <summary>
    /// When this callback is set, module changes are passed to it as persisted keys, and the panel
    /// does not write settings or refresh the top bar itself.
    /// </summary>
    private readonly Action<List<string>>? _onChanged;

    /// <summary>
    /// Outer vertical stack that holds the hero, both card groups and the two editors. Its child
    /// order is the on-screen order.
    /// </summary>
    private readonly StackPanel _root;
    private readonly TextBlock _summaryText;
    private readonly TextBlock _activeHeading;
    private readonly TextBlock _availableHeading;
    /// <summary>
    /// Both card grids start with two columns. OnPanelSizeChanged switches them between two and
    /// three columns as the panel width changes.
    /// </summary>
    private readonly UniformGrid _activeGrid;
    private readonly UniformGrid _availableGrid;
    /// <summary>
    /// Added to the layout but collapsed on every render.
    /// </summary>
    private readonly Border _allEnabledHint;
    /// <summary>
    /// Takes precedence over the app-wide reminder service wherever ActiveHealth is read, so the
    /// panel can be used with a service that is not the running app's.
    /// </summary>
    private readonly HealthReminderService? _healthOverride;
    /// <summary>
    /// The four template boxes are assigned while the health editor is built. They stay nullable
    /// because they are not set in the constructor body itself.
    /// </summary>
    private TextBox? _waterTitleBox;
    private TextBox? _waterMsgBox;
    private TextBox? _standTitleBox;
    private TextBox? _standMsgBox;
    private TextBlock? _healthSaveHint;

    private StackPanel? _deviceAliasList;
    private TextBox? _newDeviceNameBox;
    private TextBox? _newDeviceAliasBox;
    private TextBlock? _deviceAliasSaveHint;
    /// <summary>
    /// Holds one entry per row currently shown in the device list, pairing the trimmed device name
    /// with its alias box. SyncDeviceAliasEditor rebuilds it and SaveDeviceAliases reads it, so it
    /// always matches the rows on screen.
    /// </summary>
    private readonly List<(string DeviceName, TextBox AliasBox)> _deviceAliasInputs = new();

    /// <summary>
    /// Working set of enabled modules. RenderCards reads it and CommitChanges persists it. After
    /// AddModule it follows catalog order.
    /// </summary>
    private List<DynamicIslandPage> _enabledPages = new();

    /// <summary>
    /// Parameterless constructor: with no callback, changes go straight to the app settings.
    /// </summary>
    public IslandModulesPanel() : this(onChanged: null) { }

    internal IslandModulesPanel(Action<List<string>>? onChanged)
        : this(onChanged, null)
    {
    }

    /// <summary>
    /// Creates every element first and calls ReloadFromSettings last, because RenderCards writes
    /// into _summaryText, the headings and the grids, which must already exist.
    /// </summary>
    internal IslandModulesPanel(Action<List<string>>? onChanged, HealthReminderService? healthOverride)
    {
        _onChanged = onChanged;
        _healthOverride = healthOverride;
        // The panel itself takes no keyboard focus, so tabbing moves straight into its buttons and
        // text boxes.
        Focusable = false;

        _root = new StackPanel { Margin = new Thickness(24, 20, 24, 24) };

        _summaryText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _summaryText.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Muted");

        _activeHeading = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(2, 18, 2, 10),
        };
        _activeHeading.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Text");

        _availableHeading = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(2, 20, 2, 10),
        };
        _availableHeading.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Text");

        _activeGrid = new UniformGrid { Columns = 2 };
        _availableGrid = new UniformGrid { Columns = 2 };

        var hero = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18, 14, 18, 14),
        };
        hero.SetResourceReference(Border.BackgroundProperty, "Desktop.AccentSoft");
        hero.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");

        var heroGrid = new Grid();
        // The star column holds the title and summary. The auto column on the right holds the two
        // action buttons and sizes to them.
        heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var heroText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var heroTitle = new TextBlock
        {
            Text = "momi小岛",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
        };
        heroTitle.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Text");
        heroText.Children.Add(heroTitle);
        _summaryText.Margin = new Thickness(0, 4, 0, 0);
        heroText.Children.Add(_summaryText);
        heroGrid.Children.Add(heroText);

        var heroActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Both hero buttons run EnableAll, so each one replaces the enabled set with the policy's
        // result for a null key list and commits it.
        var enableAll = MakeActionButton("全部启用", primary: true, () => EnableAll());
        var restoreDefault = MakeActionButton("恢复默认", primary: false, () => EnableAll());
        restoreDefault.Margin = new Thickness(8, 0, 0, 0);
        heroActions.Children.Add(enableAll);
        heroActions.Children.Add(restoreDefault);
        Grid.SetColumn(heroActions, 1);
        heroGrid.Children.Add(heroActions);

        hero.Child = heroGrid;

        _allEnabledHint = new Border { Visibility = Visibility.Collapsed };
        _root.Children.Add(hero);
        _root.Children.Add(_activeHeading);
        _root.Children.Add(_activeGrid);
        _root.Children.Add(_availableHeading);
        _root.Children.Add(_availableGrid);
        _root.Children.Add(_allEnabledHint);
        // Each editor syncs itself once while it is built, and ReloadFromSettings below syncs both
        // again.
        _root.Children.Add(BuildHealthNotificationEditor());
        _root.Children.Add(BuildDeviceAliasEditor());

        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            PanningMode = PanningMode.VerticalOnly,
            Content = _root,
        };

        // Only width changes affect the layout here: the handler adjusts the column count of the
        // two card grids.
        SizeChanged += OnPanelSizeChanged;

        ReloadFromSettings();
    }

    /// <summary>
    /// Keys passed in take precedence over the saved setting. When both are missing, null reaches
    /// ResolveEnabledPages, the same input EnableAll uses. The method re-renders the cards and also
    /// re-reads both editors, so unsaved text in them is replaced.
    /// </summary>
    public void ReloadFromSettings(IEnumerable<string>? overrideKeys = null)
    {
        var keys = overrideKeys ?? App.CurrentApp?.Settings.TopIslandEnabledPages;
        // The policy turns the raw keys into pages. ToList gives the panel its own mutable list,
        // so later edits do not touch the enumerable the policy returned.
        _enabledPages = DynamicIslandPolicy.ResolveEnabledPages(keys).ToList();
        RenderCards();
        SyncHealthEditor();
        SyncDeviceAliasEditor();
    }

    /// <summary>
    /// Resolved on every use, not cached, so it follows the app's current service when no override
    /// was given. It is null when neither source exists, and the save, reset and preview actions
    /// then do nothing.
    /// </summary>
    private HealthReminderService? ActiveHealth => _healthOverride ?? App.CurrentApp?.HealthReminders;

    private UIElement BuildHealthNotificationEditor()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 22, 0, 0) };
        var heading = new TextBlock
        {
            Text = "健康提醒",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(2, 0, 2, 10),
        };
        heading.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Text");
        panel.Children.Add(heading);

        var card = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 14, 16, 14),
        };
        card.SetResourceReference(Border.BackgroundProperty, "Desktop.Card");
        card.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");

        var inner = new StackPanel();
        // Lists the placeholder tokens the templates may contain. The default message texts in
        // SyncHealthEditor use {water}, {goal} and {minutes}.
        var hint = new TextBlock
        {
            Text = "变量：{water}  {goal}  {cup}  {minutes}",
            FontSize = 11,
            Margin = new Thickness(4, 0, 0, 8),
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Muted");
        inner.Children.Add(hint);

        // Each call adds one bordered card to the two-column grid and returns its title and
        // message boxes, which are stored in the matching fields.
        var groups = new UniformGrid { Columns = 2 };
        (_waterTitleBox, _waterMsgBox) = BuildReminderGroupCard(groups, "喝水提醒", "WaterTitleBox", "WaterMsgBox");
        (_standTitleBox, _standMsgBox) = BuildReminderGroupCard(groups, "久坐提醒", "StandTitleBox", "StandMsgBox");
        inner.Children.Add(groups);

        var actionBar = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        _healthSaveHint = new TextBlock
        {
            Text = string.Empty,
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _healthSaveHint.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Muted");
        actionBar.Children.Add(_healthSaveHint);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // Both preview buttons save the current box contents before firing, so the preview shows
        // exactly what is typed.
        var tryWater = MakeActionButton("试发喝水", primary: false, () => PreviewHealthReminder(false));
        var tryStand = MakeActionButton("试发久坐", primary: false, () => PreviewHealthReminder(true));
        tryStand.Margin = new Thickness(6, 0, 0, 0);
        var resetBtn = MakeActionButton("恢复默认", primary: false, () => ResetHealthTemplates());
        resetBtn.Margin = new Thickness(6, 0, 0, 0);
        var saveBtn = MakeActionButton("保存", primary: true, () => SaveHealthTemplates());
        saveBtn.Margin = new Thickness(8, 0, 0, 0);
        actions.Children.Add(tryWater);
        actions.Children.Add(tryStand);
        actions.Children.Add(resetBtn);
        actions.Children.Add(saveBtn);
        actionBar.Children.Add(actions);
        inner.Children.Add(actionBar);

        card.Child = inner;
        panel.Children.Add(card);
        // Fills the boxes right away so they are not empty before the constructor's
        // ReloadFromSettings runs.
        SyncHealthEditor();
        return panel;
    }

    /// <summary>
    /// Adds a card to host as a side effect and returns the two boxes, so the caller keeps
    /// references without searching the visual tree.
    /// </summary>
    private (TextBox TitleBox, TextBox MsgBox) BuildReminderGroupCard(UniformGrid host, string heading, string titleName, string msgName)
    {
        var borderCard = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(4),
        };
        borderCard.SetResourceReference(Border.BackgroundProperty, "Glass.Inset");
        borderCard.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");

        var body = new StackPanel();
        var groupTitle = new TextBlock
        {
            Text = heading,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
        };
        groupTitle.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Text");
        body.Children.Add(groupTitle);

        var titleLabel = new TextBlock
        {
            Text = "标题",
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 4),
        };
        titleLabel.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Muted");
        body.Children.Add(titleLabel);
        // Titles are capped at 32 characters and messages at 120 by the TextBox MaxLength limit.
        var titleBox = MakeEditorTextBox(titleName, maxLength: 32);
        body.Children.Add(titleBox);

        var msgLabel = new TextBlock
        {
            Text = "内容",
            FontSize = 11,
            Margin = new Thickness(0, 8, 0, 4),
        };
        msgLabel.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Muted");
        body.Children.Add(msgLabel);
        var msgBox = MakeEditorTextBox(msgName, maxLength: 120);
        body.Children.Add(msgBox);

        borderCard.Child = body;
        host.Children.Add(borderCard);
        return (titleBox, msgBox);
    }

    /// <summary>
    /// Shared factory for every text input in the panel. It sets a fixed 32-pixel height and
    /// brushes from theme resources that are looked up dynamically, so a theme switch restyles the
    /// boxes.
    /// </summary>
    private static TextBox MakeEditorTextBox(string name, int maxLength)
    {
        var box = new TextBox
        {
            Name = name,
            MaxLength = maxLength,
            Height = 32,
            Padding = new Thickness(9, 4, 9, 4),
            FontSize = 12,
            VerticalContentAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1),
        };
        box.SetResourceReference(Control.BackgroundProperty, "Desktop.Surface");
        box.SetResourceReference(Control.ForegroundProperty, "Desktop.Text");
        box.SetResourceReference(Control.BorderBrushProperty, "Desktop.Border");
        return box;
    }

    /// <summary>
    /// Copies the service's four template strings into the boxes. A box falls back to a built-in
    /// default when the service is missing or returns null for that value.
    /// </summary>
    private void SyncHealthEditor()
    {
        var health = ActiveHealth;
        if (_waterTitleBox != null)
        {
            _waterTitleBox.Text = health?.WaterReminderTitle ?? "喝水提醒";
        }

        if (_waterMsgBox != null)
        {
            _waterMsgBox.Text = health?.WaterReminderMessage
                ?? "今日已饮用 {water} / {goal} L，来喝一杯水吧";
        }

        if (_standTitleBox != null)
        {
            _standTitleBox.Text = health?.StandReminderTitle ?? "久坐提醒";
        }

        if (_standMsgBox != null)
        {
            _standMsgBox.Text = health?.StandReminderMessage
                ?? "已连续就坐 {minutes} 分钟，起身活动伸展一下吧";
        }
    }

    /// <summary>
    /// Passes the raw box text to the service. A box that is null passes null. The boxes are then
    /// reloaded from the service, so they show whatever the service kept after its own handling.
    /// </summary>
    private void SaveHealthTemplates()
    {
        var health = ActiveHealth;
        if (health == null) return;

        health.UpdateConfig(
            waterReminderTitle: _waterTitleBox?.Text,
            waterReminderMessage: _waterMsgBox?.Text,
            standReminderTitle: _standTitleBox?.Text,
            standReminderMessage: _standMsgBox?.Text);
        SyncHealthEditor();
        // Shows feedback text under the editor. The next save, reset or preview replaces it.
        if (_healthSaveHint != null)
        {
            _healthSaveHint.Text = "已保存";
        }
    }

    /// <summary>
    /// The service restores its own templates and the boxes are reloaded from it. Unsaved edits in
    /// the boxes are discarded.
    /// </summary>
    private void ResetHealthTemplates()
    {
        var health = ActiveHealth;
        if (health == null) return;

        health.ResetNotificationTemplates();
        SyncHealthEditor();
        if (_healthSaveHint != null)
        {
            _healthSaveHint.Text = "已恢复默认";
        }
    }

    /// <summary>
    /// Order matters: the templates are saved first, then the service sends its preview, then the
    /// same text is formatted again for an island toast on the top bar shown for 4200 ms. With no
    /// top bar, only the service's preview is sent.
    /// </summary>
    private void PreviewHealthReminder(bool standMode)
    {
        var health = ActiveHealth;
        if (health == null) return;

        // This also sets the hint to the saved text, which the preview text below then replaces.
        SaveHealthTemplates();
        health.TriggerPreviewNotification(standMode);

        var bar = App.CurrentApp?.TopBar;
        if (bar != null)
        {
            var (title, body, icon) = health.FormatNotification(standMode);
            bar.ShowIslandToast(title, body, icon, 4200);
        }

        if (_healthSaveHint != null)
        {
            _healthSaveHint.Text = standMode ? "已试发久坐提醒" : "已试发喝水提醒";
        }
    }

    private UIElement BuildDeviceAliasEditor()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 22, 0, 0) };
        var heading = new TextBlock
        {
            Text = "蓝牙设备名称",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(2, 0, 2, 10),
        };
        heading.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Text");
        panel.Children.Add(heading);

        var card = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 14, 16, 14),
        };
        card.SetResourceReference(Border.BackgroundProperty, "Desktop.Card");
        card.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");

        var inner = new StackPanel();

        // 已连接设备列表
        _deviceAliasList = new StackPanel();
        inner.Children.Add(_deviceAliasList);

        // 手动添加设备区域
        var manualBorder = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 6, 0, 0),
        };
        manualBorder.SetResourceReference(Border.BackgroundProperty, "Glass.Inset");
        manualBorder.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");

        var manualGrid = new Grid();
        // Five columns: name box (1.2 star), 8-pixel gap, alias box (1 star), 8-pixel gap, and the
        // Add button sized to its content. The name box stays in column 0 by default.
        manualGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        manualGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        manualGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        manualGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        manualGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _newDeviceNameBox = MakeEditorTextBox("IslandNewDeviceNameBox", maxLength: 64);
        _newDeviceNameBox.ToolTip = "输入蓝牙原始设备名称（例如：YINPAG... 或 BT5.2 Mouse）";
        // Aliases are limited to 16 characters, the same limit used on each device row.
        _newDeviceAliasBox = MakeEditorTextBox("IslandNewDeviceAliasBox", maxLength: 16);
        _newDeviceAliasBox.ToolTip = "输入自定义显示名称（例如：耳机、鼠标）";

        Grid.SetColumn(_newDeviceAliasBox, 2);
        var addBtn = MakeActionButton("＋ 添加", primary: false, () => AddManualDeviceAlias());
        Grid.SetColumn(addBtn, 4);

        manualGrid.Children.Add(_newDeviceNameBox);
        manualGrid.Children.Add(_newDeviceAliasBox);
        manualGrid.Children.Add(addBtn);

        manualBorder.Child = manualGrid;
        inner.Children.Add(manualBorder);

        var actionBar = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        _deviceAliasSaveHint = new TextBlock
        {
            Text = string.Empty,
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _deviceAliasSaveHint.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Muted");
        actionBar.Children.Add(_deviceAliasSaveHint);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // Refresh rebuilds the list from current settings and the current device list. Alias text
        // that was typed but not saved is lost.
        var refreshBtn = MakeActionButton("刷新", primary: false, () =>
        {
            SyncDeviceAliasEditor();
            if (_deviceAliasSaveHint != null) _deviceAliasSaveHint.Text = "已刷新";
        });
        var saveBtn = MakeActionButton("保存", primary: true, () => SaveDeviceAliases());
        saveBtn.Margin = new Thickness(8, 0, 0, 0);
        actions.Children.Add(refreshBtn);
        actions.Children.Add(saveBtn);
        actionBar.Children.Add(actions);
        inner.Children.Add(actionBar);

        card.Child = inner;
        panel.Children.Add(card);
        // Fills the list during construction, before the constructor's ReloadFromSettings runs it
        // again.
        SyncDeviceAliasEditor();
        return panel;
    }

    /// <summary>
    /// Rebuilds the device rows from scratch. Connected devices come first and saved rules for
    /// absent devices after them. Duplicates are skipped by normalized name, so the first
    /// occurrence wins. Both lists are cleared together so that _deviceAliasInputs never refers to
    /// rows that are gone.
    /// </summary>
    private void SyncDeviceAliasEditor()
    {
        if (_deviceAliasList == null) return;
        _deviceAliasList.Children.Clear();
        _deviceAliasInputs.Clear();

        var app = App.CurrentApp;
        // A missing app or a null alias setting both become an empty dictionary, and a missing
        // device list becomes an empty array, so the loops below need no null checks.
        var saved = app?.Settings.IslandDeviceAliases
            ?? new Dictionary<string, string>();
        var devices = app?.SystemInfo?.BluetoothDevices
            ?? Array.Empty<BluetoothDeviceInfo>();

        var combined = new List<(string Name, string Subtitle, string Alias)>();
        // Compares normalized names without regard to case. For example, if a connected device and
        // a saved rule normalize to the same key, only the connected row is shown.
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1. Connected devices
        foreach (var dev in devices)
        {
            // Devices with blank names get no row.
            if (string.IsNullOrWhiteSpace(dev.Name)) continue;
            var name = dev.Name.Trim();
            var normName = DynamicIslandPolicy.NormalizeDeviceAliasKey(name);
            if (!seenNames.Add(normName)) continue;

            var icon = DynamicIslandPolicy.ResolveDeviceTypeLabel(name, dev.IconGlyph, null);
            // A negative battery percent means unknown, so the subtitle shows a fallback text
            // instead of a number. For example, 80 is shown as "80%".
            var battery = dev.BatteryPercent >= 0 ? $"{dev.BatteryPercent}%" : "电量未知";
            // The current alias is found by exact key first, then by normalized match, so a saved
            // rule written in different casing or spacing still fills the box.
            var currentAlias = TryGetAlias(saved, name);
            combined.Add((name, $"已连接 · {battery} · 自动识别：{icon}", currentAlias));
        }

        // 2. Saved devices not connected right now
        foreach (var kv in saved)
        {
            // Blank keys are skipped. A saved rule with a null value shows an empty alias box.
            if (string.IsNullOrWhiteSpace(kv.Key)) continue;
            var name = kv.Key.Trim();
            var normName = DynamicIslandPolicy.NormalizeDeviceAliasKey(name);
            if (!seenNames.Add(normName)) continue;

            var icon = DynamicIslandPolicy.ResolveDeviceTypeLabel(name, null, null);
            combined.Add((name, $"已保存规则 · 当前未连接 · 自动识别：{icon}", kv.Value?.Trim() ?? string.Empty));
        }

        // With no connected devices and no saved rules, one muted line replaces the list and
        // _deviceAliasInputs stays empty, so a save then keeps only the rules already saved.
        if (combined.Count == 0)
        {
            var empty = new TextBlock
            {
                Text = "暂无已连接蓝牙设备",
                FontSize = 11.5,
                Margin = new Thickness(2, 2, 2, 6),
            };
            empty.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Muted");
            _deviceAliasList.Children.Add(empty);
            return;
        }

        foreach (var item in combined)
        {
            var row = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 6),
            };
            row.SetResourceReference(Border.BackgroundProperty, "Glass.Inset");
            row.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");

            var grid = new Grid();
            // Same five-column pattern as the manual-add row: device text (1.4 star), gap, alias
            // box, gap, and the reset button.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var nameText = new TextBlock
            {
                Text = item.Name,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            nameText.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Text");
            var sub = new TextBlock
            {
                Text = item.Subtitle,
                FontSize = 11,
                Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            sub.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Muted");
            left.Children.Add(nameText);
            left.Children.Add(sub);
            grid.Children.Add(left);

            // The box name takes the row's index from the current size of the input list, giving
            // each row's box a distinct name.
            var aliasBox = MakeEditorTextBox($"DeviceAlias_{_deviceAliasInputs.Count}", maxLength: 16);
            aliasBox.Text = item.Alias;
            aliasBox.ToolTip = "留空则使用自动识别类型（按 Enter 保存）";
            // Enter saves every row at once, not only this one. The key is marked handled so it
            // goes no further.
            aliasBox.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    SaveDeviceAliases();
                    e.Handled = true;
                }
            };
            Grid.SetColumn(aliasBox, 2);
            grid.Children.Add(aliasBox);

            _deviceAliasInputs.Add((item.Name, aliasBox));

            // Clearing the box and saving drops this device's entry, because SaveDeviceAliases
            // skips empty aliases and does not restore a saved rule for a device that has a row.
            var resetBtn = MakeActionButton("恢复自动", primary: false, () =>
            {
                aliasBox.Text = string.Empty;
                SaveDeviceAliases();
            });
            Grid.SetColumn(resetBtn, 4);
            grid.Children.Add(resetBtn);

            row.Child = grid;
            _deviceAliasList.Children.Add(row);
        }
    }

    /// <summary>
    /// Both the raw device name and the alias are required after trimming. If either is missing,
    /// only a hint is shown and nothing is saved.
    /// </summary>
    private void AddManualDeviceAlias()
    {
        var name = _newDeviceNameBox?.Text?.Trim() ?? string.Empty;
        var alias = _newDeviceAliasBox?.Text?.Trim() ?? string.Empty;

        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(alias))
        {
            if (_deviceAliasSaveHint != null)
            {
                _deviceAliasSaveHint.Text = "请填写蓝牙原始名称和自定义显示名称。";
            }
            return;
        }

        string? saveError = null;
        var saved = true;

        var app = App.CurrentApp;
        if (app != null)
        {
            // The rebuilt dictionary ignores case. Saved entries with a blank key or blank value
            // are dropped, and the rest are trimmed.
            var next = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (app.Settings.IslandDeviceAliases != null)
            {
                foreach (var kv in app.Settings.IslandDeviceAliases)
                {
                    if (!string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
                    {
                        next[kv.Key.Trim()] = kv.Value.Trim();
                    }
                }
            }

            // We should also clear out any equivalent formatting variations (case/whitespace tolerance)
            // before adding the plain string.
            var normNew = DynamicIslandPolicy.NormalizeDeviceAliasKey(name);
            // Finds every existing key that normalizes to the same value as the new name. Removing
            // them leaves exactly one rule for that device, under the name as typed.
            var keysToRemove = next.Keys.Where(k => string.Equals(
                DynamicIslandPolicy.NormalizeDeviceAliasKey(k),
                normNew,
                StringComparison.OrdinalIgnoreCase)).ToList();

            foreach (var oldKey in keysToRemove)
            {
                next.Remove(oldKey);
            }

            next[name] = alias;

            // The new dictionary replaces the setting. The result of TrySave decides which hint is
            // shown. The top bar is then forced to refresh its devices so the new name appears.
            app.Settings.IslandDeviceAliases = next;
            app.SaveSettingsImmediate();
            saved = SydaFen.Services.SettingsService.TrySave(app.Settings, out saveError);
            app.TopBar?.RefreshSystemMonitorDevices(app.SystemInfo, force: true);
        }

        // The input boxes are cleared even when the save failed. The list is rebuilt so the new
        // rule appears as a row.
        if (_newDeviceNameBox != null) _newDeviceNameBox.Text = string.Empty;
        if (_newDeviceAliasBox != null) _newDeviceAliasBox.Text = string.Empty;

        SyncDeviceAliasEditor();
        if (_deviceAliasSaveHint != null)
        {
            _deviceAliasSaveHint.Text = saved
                ? $"已添加并保存到本地：「{name}」→「{alias}」。"
                : "保存失败：" + (saveError ?? "未知错误");
        }
    }

    /// <summary>
    /// Rebuilds the alias dictionary from the rows on screen and keeps saved rules for devices that
    /// have no row. A row with an empty alias adds nothing, and its old saved rule is not carried
    /// over, so clearing a box deletes that rule.
    /// </summary>
    private void SaveDeviceAliases()
    {
        var next = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var activeRowNormalizedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (deviceName, aliasBox) in _deviceAliasInputs)
        {
            var key = deviceName.Trim();
            // The normalized key of every row is recorded, empty alias or not. This set is what
            // lets a cleared row delete its saved rule below.
            activeRowNormalizedKeys.Add(DynamicIslandPolicy.NormalizeDeviceAliasKey(key));

            var alias = (aliasBox.Text ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(alias))
            {
                next[key] = alias;
            }
        }

        string? saveError = null;
        var saved = true;

        var app = App.CurrentApp;
        if (app != null)
        {
            // Preserve any custom manual aliases that are NOT in the current device list rows
            if (app.Settings.IslandDeviceAliases != null)
            {
                foreach (var kv in app.Settings.IslandDeviceAliases)
                {
                    if (!string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
                    {
                        var normKey = DynamicIslandPolicy.NormalizeDeviceAliasKey(kv.Key);
                        // Only rules whose normalized key matches no row are kept. For example, a
                        // rule for a device that has no row stays unchanged.
                        if (!activeRowNormalizedKeys.Contains(normKey))
                        {
                            // Check we don't have duplicate exact trimmed key already in next
                            if (!next.ContainsKey(kv.Key.Trim()))
                            {
                                next[kv.Key.Trim()] = kv.Value.Trim();
                            }
                        }
                    }
                }
            }

            // An empty result is stored as null rather than an empty dictionary.
            // SyncDeviceAliasEditor treats a null setting as having no rules.
            app.Settings.IslandDeviceAliases = next.Count > 0 ? next : null;
            app.SaveSettingsImmediate();
            saved = SydaFen.Services.SettingsService.TrySave(app.Settings, out saveError);
            app.TopBar?.RefreshSystemMonitorDevices(app.SystemInfo, force: true);
        }

        // The rows are rebuilt from the saved settings, so their text now shows what was actually
        // kept.
        SyncDeviceAliasEditor();
        if (_deviceAliasSaveHint != null)
        {
            _deviceAliasSaveHint.Text = saved
                ? "已保存设备显示名称到本地，momi小岛已同步更新。"
                : "保存失败：" + (saveError ?? "未知错误");
        }
    }

    /// <summary>
    /// Looks up the exact key first, using whatever comparer the saved dictionary has. If that
    /// fails, it scans for the first key whose normalized form matches, ignoring case. It returns
    /// an empty string when nothing matches or the stored value is null.
    /// </summary>
    private static string TryGetAlias(IReadOnlyDictionary<string, string> saved, string name)
    {
        if (saved.TryGetValue(name, out var exact))
        {
            return exact ?? string.Empty;
        }

        var normalized = DynamicIslandPolicy.NormalizeDeviceAliasKey(name);
        foreach (var kv in saved)
        {
            if (string.Equals(DynamicIslandPolicy.NormalizeDeviceAliasKey(kv.Key), normalized, StringComparison.OrdinalIgnoreCase))
            {
                return kv.Value ?? string.Empty;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// A read-only view over the current list. RemoveModule changes that same list in place, while
    /// AddModule and EnableAll replace it, so a view taken earlier may stop tracking.
    /// </summary>
    internal IReadOnlyList<DynamicIslandPage> EnabledPagesSnapshot => _enabledPages.AsReadOnly();

    /// <summary>
    /// Returns false for a page already enabled. Otherwise the page is added and the list is
    /// rebuilt in catalog order. For example, adding a page that comes first in the catalog puts it
    /// at the front, whatever order the others were in.
    /// </summary>
    internal bool AddModule(DynamicIslandPage page)
    {
        if (_enabledPages.Contains(page)) return false;
        _enabledPages.Add(page);

        // Any enabled page that is not in the catalog is dropped by this reordering.
        var ordered = DynamicIslandPolicy.ModuleCatalog
            .Select(m => m.Page)
            .Where(p => _enabledPages.Contains(p))
            .ToList();
        _enabledPages = ordered;

        CommitChanges();
        return true;
    }

    /// <summary>
    /// Refuses to remove the last remaining module or a page that is not enabled, and reports false
    /// so the caller knows nothing changed. This matches the disabled remove button that
    /// RenderCards shows when only one module is active.
    /// </summary>
    internal bool RemoveModule(DynamicIslandPage page)
    {
        if (_enabledPages.Count <= 1 || !_enabledPages.Contains(page))
            return false;

        _enabledPages.Remove(page);
        CommitChanges();
        return true;
    }

    /// <summary>
    /// Replaces the enabled set with what the policy gives for a null key list and commits it right
    /// away.
    /// </summary>
    public void EnableAll()
    {
        _enabledPages = DynamicIslandPolicy.ResolveEnabledPages(null).ToList();
        CommitChanges();
    }

    /// <summary>
    /// Converts the pages to persisted keys once, then sends them down one path: the callback if
    /// one was given, otherwise settings, save, and a top-bar refresh. The cards are re-rendered in
    /// both cases.
    /// </summary>
    private void CommitChanges()
    {
        var keys = DynamicIslandPolicy.ToPersistedKeys(_enabledPages);
        if (_onChanged != null)
        {
            _onChanged(keys);
        }
        else
        {
            var app = App.CurrentApp;
            if (app != null)
            {
                app.Settings.TopIslandEnabledPages = keys;
                app.SaveSettings();
                app.TopBar?.RefreshEnabledPages(keys);
            }
        }

        RenderCards();
    }

    /// <summary>
    /// Clears both grids and rebuilds every card from the catalog, placing each module by whether
    /// it is enabled, so card order always follows the catalog.
    /// </summary>
    private void RenderCards()
    {
        var total = DynamicIslandPolicy.ModuleCatalog.Count;
        var active = _enabledPages.Count;
        // Clamped at zero so the count cannot go negative if the enabled list holds more pages
        // than the catalog. For example, with 6 catalog modules and 2 enabled, the summary reads 2
        // of 6 and 4 are available.
        var available = Math.Max(0, total - active);

        _summaryText.Text = $"已启用 {active} / {total}";
        _activeHeading.Text = $"已启用 ({active})";
        _availableHeading.Text = $"未启用 ({available})";

        _activeGrid.Children.Clear();
        _availableGrid.Children.Clear();

        foreach (var mod in DynamicIslandPolicy.ModuleCatalog)
        {
            var isOn = _enabledPages.Contains(mod.Page);
            if (isOn)
            {
                // Remove is allowed only while more than one module is active, so the last card's
                // remove button is disabled.
                _activeGrid.Children.Add(BuildModuleCard(mod, isActive: true, canRemove: active > 1));
            }
            else
            {
                _availableGrid.Children.Add(BuildModuleCard(mod, isActive: false, canRemove: false));
            }
        }

        // When every module is enabled, the available heading and grid are hidden together.
        _availableHeading.Visibility = available > 0 ? Visibility.Visible : Visibility.Collapsed;
        _availableGrid.Visibility = available > 0 ? Visibility.Visible : Visibility.Collapsed;
        _allEnabledHint.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Active cards get full opacity, an accent icon, and Preview and Remove buttons. Inactive
    /// cards are slightly faded and get a single Add button. The module description is shown as the
    /// card's tooltip.
    /// </summary>
    private Border BuildModuleCard(IslandModuleDescriptor mod, bool isActive, bool canRemove)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(4),
            Opacity = isActive ? 1 : 0.85,
            ToolTip = mod.Description,
        };
        card.SetResourceReference(Border.BackgroundProperty, "Desktop.Card");
        card.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");

        var grid = new Grid();
        // The star row takes the spare height above the button row, so the buttons stay at the
        // bottom of the card.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var header = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The glyph string is drawn with the Segoe MDL2 Assets icon font.
        var iconText = new TextBlock
        {
            Text = mod.Glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        iconText.SetResourceReference(TextBlock.ForegroundProperty, isActive ? "Desktop.Accent" : "Desktop.Muted");
        header.Children.Add(iconText);

        var titleText = new TextBlock
        {
            Text = mod.Title,
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        titleText.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Text");
        Grid.SetColumn(titleText, 1);
        header.Children.Add(titleText);

        grid.Children.Add(header);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };

        if (isActive)
        {
            // Preview selects this module's page on the top bar and then reveals the bar. Without
            // a top bar the click does nothing.
            var previewBtn = MakeActionButton("预览", primary: false, () =>
            {
                var bar = App.CurrentApp?.TopBar;
                if (bar != null)
                {
                    bar.SelectIslandPage(mod.Page);
                    bar.Reveal();
                }
            });

            var removeBtn = MakeActionButton("移除", primary: false, () => RemoveModule(mod.Page));
            removeBtn.Margin = new Thickness(6, 0, 0, 0);
            removeBtn.IsEnabled = canRemove;
            // The tooltip is set only on a disabled button, to explain why it is off.
            if (!canRemove) removeBtn.ToolTip = "至少保留 1 个模块";

            actions.Children.Add(previewBtn);
            actions.Children.Add(removeBtn);
        }
        else
        {
            var addBtn = MakeActionButton("添加", primary: true, () => AddModule(mod.Page));
            actions.Children.Add(addBtn);
        }

        Grid.SetRow(actions, 1);
        grid.Children.Add(actions);

        card.Child = grid;
        return card;
    }

    /// <summary>
    /// Builds a flat button with a custom control template. Primary buttons use the action color
    /// with no border. Others use the inset glass color with a one-pixel border. All colors are
    /// dynamic resources, so they follow theme changes.
    /// </summary>
    private static Button MakeActionButton(string label, bool primary, Action onClick)
    {
        var button = new Button
        {
            Content = label,
            Padding = new Thickness(11, 5, 11, 5),
            MinHeight = 28,
            FontSize = 11.5,
            FontWeight = primary ? FontWeights.SemiBold : FontWeights.Medium,
            BorderThickness = new Thickness(primary ? 0 : 1),
            Cursor = Cursors.Hand,
        };
        button.SetResourceReference(Control.BackgroundProperty,
            primary ? "Desktop.Action" : "Glass.Inset");
        button.SetResourceReference(Control.ForegroundProperty,
            primary ? "Desktop.OnAccent" : "Desktop.Text");
        button.SetResourceReference(Control.BorderBrushProperty, "Desktop.Border");

        var template = new ControlTemplate(typeof(Button));
        // The root Border is named Surface so the hover trigger below can target it with
        // TargetName. Its brushes, border thickness and padding are bound to the button, so values
        // set on the button show through the template.
        var surface = new FrameworkElementFactory(typeof(Border), "Surface");
        surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        surface.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        surface.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
        surface.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = RelativeSource.TemplatedParent });
        surface.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        surface.AppendChild(content);
        template.VisualTree = surface;

        if (!primary)
        {
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // For non-primary buttons, hover changes the Surface background to the Glass.Hover
            // resource and press dims the button to 0.78 opacity.
            hover.Setters.Add(new Setter(Border.BackgroundProperty, null, "Surface")
            {
                Value = new DynamicResourceExtension("Glass.Hover"),
            });
            template.Triggers.Add(hover);

            var press = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            press.Setters.Add(new Setter(UIElement.OpacityProperty, 0.78));
            template.Triggers.Add(press);
        }
        else
        {
            // For primary buttons, hover only lowers opacity to 0.9, keeping the action color, and
            // press lowers it to 0.78.
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.9));
            template.Triggers.Add(hover);
            var press = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            press.Setters.Add(new Setter(UIElement.OpacityProperty, 0.78));
            template.Triggers.Add(press);
        }

        // This trigger is added last, so when it and an earlier trigger both set Opacity, its 0.45
        // is the one that applies.
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
        template.Triggers.Add(disabled);

        button.Template = template;
        // The click handler ignores its arguments and runs the supplied action.
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Before the first layout pass ActualWidth is 0, so 900 is used instead and gives two columns.
    /// From 920 pixels wide the grids use three columns.
    /// </summary>
    private void OnPanelSizeChanged(object sender, SizeChangedEventArgs e)
    {
        var w = this.ActualWidth > 0 ? this.ActualWidth : 900;
        int columns = w >= 920 ? 3 : 2;
        _activeGrid.Columns = columns;
        _availableGrid.Columns = columns;
    }
}
