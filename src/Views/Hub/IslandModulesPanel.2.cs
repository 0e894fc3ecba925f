/*
 * Builds a settings panel for choosing which dynamic-island pages are enabled and for editing the
 * water and sitting reminder notification texts. The working list of enabled pages lives in
 * _enabledPages. ReloadFromSettings fills it from override keys or app settings. AddModule,
 * RemoveModule and EnableAll change it, then CommitChanges persists it and RenderCards rebuilds
 * both card grids. The reminder editor's text boxes are created once in the constructor.
 * SyncHealthEditor refills them from the active HealthReminderService, and the save, reset and
 * preview handlers write through that same service and then re-sync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SydaFen.Services;
using MessageBox = System.Windows.MessageBox;

namespace SydaFen.Views.Hub;

/// <summary>
/// 灵动岛模块选择面板：添加或移除功能页面，并同步至顶部灵动岛。
/// </summary>
internal sealed class IslandModulesPanel : System.Windows.Controls.UserControl
{
    /// <summary>
    /// When set, CommitChanges hands the persisted keys to this callback alone and skips writing
    /// app settings, saving and refreshing the top bar.
    /// </summary>
    private readonly System.Action<System.Collections.Generic.List<string>>? _onChanged;
    /// <summary>
    /// Takes priority over the app-wide reminder service in ActiveHealth.
    /// </summary>
    private readonly HealthReminderService? _healthOverride;

    private readonly System.Windows.Controls.StackPanel _root;
    private readonly System.Windows.Controls.TextBlock _summaryText;
    private readonly System.Windows.Controls.TextBlock _activeHeading;
    private readonly System.Windows.Controls.TextBlock _availableHeading;
    private readonly System.Windows.Controls.Primitives.UniformGrid _activeGrid;
    private readonly System.Windows.Controls.Primitives.UniformGrid _availableGrid;
    /// <summary>
    /// Shown only when every catalog module is already enabled; RenderCards toggles it together
    /// with _availableGrid.
    /// </summary>
    private readonly System.Windows.Controls.Border _allEnabledHint;

    // 喝水 / 久坐提醒文案编辑器
    private System.Windows.Controls.TextBox? _waterTitleBox;
    /// <summary>
    /// These editor fields stay null until BuildHealthNotificationEditor assigns them, which is why
    /// SyncHealthEditor and SaveHealthTemplates check each one.
    /// </summary>
    private System.Windows.Controls.TextBox? _waterMsgBox;
    private System.Windows.Controls.TextBox? _standTitleBox;
    private System.Windows.Controls.TextBox? _standMsgBox;
    /// <summary>
    /// Status line under the reminder editor; the save, reset and preview handlers overwrite its
    /// text to report their outcome.
    /// </summary>
    private System.Windows.Controls.TextBlock? _healthSaveHint;

    /// <summary>
    /// Working copy of the enabled pages. AddModule and EnableAll replace this list with a new
    /// instance, while RemoveModule edits it in place.
    /// </summary>
    private System.Collections.Generic.List<DynamicIslandPage> _enabledPages =
        new System.Collections.Generic.List<DynamicIslandPage>();

    /// <summary>
    /// Parameterless form with no change callback and no reminder-service override, so commits go
    /// to app settings and ActiveHealth falls back to the app's service.
    /// </summary>
    public IslandModulesPanel()
        : this(null, null)
    {
    }

    internal IslandModulesPanel(System.Action<System.Collections.Generic.List<string>>? onChanged)
        : this(onChanged, null)
    {
    }

    /// <summary>
    /// Main constructor. It builds the whole visual tree, including the reminder editor, before
    /// ReloadFromSettings runs, so the first render and sync find every field already assigned.
    /// </summary>
    internal IslandModulesPanel(
        System.Action<System.Collections.Generic.List<string>>? onChanged,
        HealthReminderService? healthOverride)
    {
        _onChanged = onChanged;
        _healthOverride = healthOverride;
        Focusable = false;

        _root = new System.Windows.Controls.StackPanel
        {
            Margin = new System.Windows.Thickness(24, 20, 24, 24)
        };

        _summaryText = new System.Windows.Controls.TextBlock
        {
            FontSize = 12,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        _summaryText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Desktop.Muted");

        _activeHeading = new System.Windows.Controls.TextBlock
        {
            FontSize = 14,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new System.Windows.Thickness(2, 18, 2, 10)
        };
        _activeHeading.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Desktop.Text");

        _availableHeading = new System.Windows.Controls.TextBlock
        {
            FontSize = 14,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new System.Windows.Thickness(2, 20, 2, 10)
        };
        _availableHeading.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Desktop.Text");

        _activeGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        _availableGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };

        // Re-flows both module grids on resize. If ActualWidth is still 0 before layout, 900 is
        // used, which gives 2 columns. For example, a width of 1000 gives 3 columns, while 919 or
        // 900 gives 2.
        SizeChanged += (_, _) =>
        {
            var width = ActualWidth > 0 ? ActualWidth : 900;
            int cols = width >= 920 ? 3 : 2;
            _activeGrid.Columns = cols;
            _availableGrid.Columns = cols;
        };

        var summaryCard = new System.Windows.Controls.Border
        {
            CornerRadius = new System.Windows.CornerRadius(14),
            BorderThickness = new System.Windows.Thickness(1),
            Padding = new System.Windows.Thickness(18, 14, 18, 14)
        };
        summaryCard.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Desktop.AccentSoft");
        summaryCard.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Desktop.Border");

        var summaryGrid = new System.Windows.Controls.Grid();
        summaryGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        {
            Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
        });
        summaryGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        {
            Width = System.Windows.GridLength.Auto
        });

        var summaryStack = new System.Windows.Controls.StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        var summaryTitle = new System.Windows.Controls.TextBlock
        {
            Text = "自定义灵动岛功能页面",
            FontSize = 16,
            FontWeight = System.Windows.FontWeights.SemiBold
        };
        summaryTitle.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Desktop.Text");
        summaryStack.Children.Add(summaryTitle);
        _summaryText.Margin = new System.Windows.Thickness(0, 4, 0, 0);
        summaryStack.Children.Add(_summaryText);
        summaryGrid.Children.Add(summaryStack);

        var actionStack = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // Both summary buttons run EnableAll, which commits at once through CommitChanges.
        var btnEnableAll = MakeActionButton("全部启用", primary: true, EnableAll);
        var btnReset = MakeActionButton("恢复默认", primary: false, EnableAll);
        btnReset.Margin = new System.Windows.Thickness(8, 0, 0, 0);
        actionStack.Children.Add(btnEnableAll);
        actionStack.Children.Add(btnReset);
        // Column 1 of summaryGrid is Auto width, so the buttons keep their natural size and the
        // star column with the title takes the rest.
        System.Windows.Controls.Grid.SetColumn(actionStack, 1);
        summaryGrid.Children.Add(actionStack);

        summaryCard.Child = summaryGrid;

        var hint = new System.Windows.Controls.TextBlock
        {
            Text = "全部可用功能均已添加到灵动岛；点击上方卡片中的「移除」可随时精简。",
            FontSize = 12,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        hint.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Desktop.Muted");
        _allEnabledHint = new System.Windows.Controls.Border
        {
            CornerRadius = new System.Windows.CornerRadius(10),
            BorderThickness = new System.Windows.Thickness(1),
            Padding = new System.Windows.Thickness(16, 14, 16, 14),
            Child = hint
        };
        _allEnabledHint.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Desktop.Card");
        _allEnabledHint.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Desktop.Border");

        _root.Children.Add(summaryCard);
        _root.Children.Add(_activeHeading);
        _root.Children.Add(_activeGrid);
        _root.Children.Add(_availableHeading);
        _root.Children.Add(_availableGrid);
        _root.Children.Add(_allEnabledHint);
        // The editor is built here, after the module grids, so it sits below them in the scrolling
        // stack.
        _root.Children.Add(BuildHealthNotificationEditor());

        // Horizontal scrolling is disabled so the content is measured to the viewer's width, which
        // lets the UniformGrid cells and wrapped descriptions fit it instead of growing sideways.
        Content = new System.Windows.Controls.ScrollViewer
        {
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
            PanningMode = System.Windows.Controls.PanningMode.VerticalOnly,
            Content = _root
        };

        // Initial fill of the cards and reminder boxes. It does not commit, so opening the panel
        // never writes settings or calls _onChanged.
        ReloadFromSettings();
    }

    /// <summary>按持久化列表刷新卡片（供 Hub 重新打开时调用）。</summary>
    public void ReloadFromSettings(System.Collections.Generic.IEnumerable<string>? overrideKeys = null)
    {
        // Explicit keys win. If they are null, the saved setting is used, and if there is no app
        // either, null is passed on to ResolveEnabledPages to decide.
        var keys = overrideKeys ??
                   App.CurrentApp?.Settings.TopIslandEnabledPages;
        // Only re-renders and re-syncs; unlike CommitChanges, it neither persists nor notifies the
        // callback.
        _enabledPages = DynamicIslandPolicy.ResolveEnabledPages(keys).ToList();
        RenderCards();
        SyncHealthEditor();
    }

    /// <summary>
    /// Resolved on each access, so a service that becomes available later is picked up without
    /// rebuilding the panel.
    /// </summary>
    private HealthReminderService? ActiveHealth =>
        _healthOverride ?? App.CurrentApp?.HealthReminders;

    /// <summary>健康提醒与通知内容设置（喝水 / 久坐）。</summary>
    private System.Windows.UIElement BuildHealthNotificationEditor()
    {
        var wrapper = new System.Windows.Controls.StackPanel
        {
            Margin = new System.Windows.Thickness(0, 22, 0, 0)
        };

        var heading = new System.Windows.Controls.TextBlock
        {
            Text = "健康提醒与通知内容设置",
            FontSize = 14,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new System.Windows.Thickness(2, 0, 2, 10)
        };
        heading.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Desktop.Text");
        wrapper.Children.Add(heading);

        var card = new System.Windows.Controls.Border
        {
            CornerRadius = new System.Windows.CornerRadius(14),
            BorderThickness = new System.Windows.Thickness(1),
            Padding = new System.Windows.Thickness(16, 14, 16, 14)
        };
        card.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Desktop.Card");
        card.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Desktop.Border");

        var stack = new System.Windows.Controls.StackPanel();

        var hint = new System.Windows.Controls.TextBlock
        {
            Text = "自定义喝水提醒和久坐提醒到点时灵动岛弹出的标题与通知正文；支持变量 {water}（已饮用 L）、" +
                   "{goal}（目标 L）、{cup}（单杯 ml）、{minutes}（久坐分钟），也可直接填写纯文本。",
            FontSize = 11.5,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 0, 0, 12)
        };
        hint.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Desktop.Muted");
        stack.Children.Add(hint);

        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };

        (_waterTitleBox, _waterMsgBox) = BuildReminderGroupCard(
            grid,
            "喝水提醒通知内容",
            "WaterTitleBox",
            "WaterMsgBox");

        (_standTitleBox, _standMsgBox) = BuildReminderGroupCard(
            grid,
            "久坐提醒通知内容",
            "StandTitleBox",
            "StandMsgBox");

        stack.Children.Add(grid);

        // A plain Grid with no column definitions puts the hint and the right-aligned button stack
        // in the same cell, so they overlap and the buttons sit at the right.
        var actions = new System.Windows.Controls.Grid
        {
            Margin = new System.Windows.Thickness(0, 12, 0, 0)
        };

        _healthSaveHint = new System.Windows.Controls.TextBlock
        {
            Text = "修改后点击「保存通知内容」即时生效，也可点击试发在顶部灵动岛预览。",
            FontSize = 11.5,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        _healthSaveHint.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Desktop.Muted");
        actions.Children.Add(_healthSaveHint);

        var btnStack = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };

        var btnPreviewWater = MakeActionButton("试发喝水提醒", false,
            () => PreviewHealthReminder(standMode: false));
        var btnPreviewStand = MakeActionButton("试发久坐提醒", false,
            () => PreviewHealthReminder(standMode: true));
        btnPreviewStand.Margin = new System.Windows.Thickness(6, 0, 0, 0);
        var btnReset = MakeActionButton("恢复默认", false, ResetHealthTemplates);
        btnReset.Margin = new System.Windows.Thickness(6, 0, 0, 0);
        // Saving is the only editor button that commits edited text without also previewing; reset
        // discards the edits in favour of the service defaults.
        var btnSave = MakeActionButton("保存通知内容", true, SaveHealthTemplates);
        btnSave.Margin = new System.Windows.Thickness(8, 0, 0, 0);

        btnStack.Children.Add(btnPreviewWater);
        btnStack.Children.Add(btnPreviewStand);
        btnStack.Children.Add(btnReset);
        btnStack.Children.Add(btnSave);
        actions.Children.Add(btnStack);

        stack.Children.Add(actions);
        card.Child = stack;
        wrapper.Children.Add(card);

        // Runs while the fields have just been assigned. It fills the boxes from the current
        // service, or from the built-in fallback texts when no service is available.
        SyncHealthEditor();
        return wrapper;
    }

    /// <summary>
    /// Builds one bordered group with a heading, a title box and a message box, adds it to host,
    /// and returns both boxes so the caller can keep references to them.
    /// </summary>
    private (System.Windows.Controls.TextBox Title, System.Windows.Controls.TextBox Message)
        BuildReminderGroupCard(
            System.Windows.Controls.Primitives.UniformGrid host,
            string heading,
            string titleName,
            string msgName)
    {
        var group = new System.Windows.Controls.Border
        {
            CornerRadius = new System.Windows.CornerRadius(10),
            BorderThickness = new System.Windows.Thickness(1),
            Padding = new System.Windows.Thickness(12, 10, 12, 10),
            Margin = new System.Windows.Thickness(4)
        };
        group.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Glass.Inset");
        group.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Desktop.Border");

        var inner = new System.Windows.Controls.StackPanel();
        var headingText = new System.Windows.Controls.TextBlock
        {
            Text = heading,
            FontSize = 12.5,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new System.Windows.Thickness(0, 0, 0, 8)
        };
        headingText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Desktop.Text");
        inner.Children.Add(headingText);

        var titleLabel = new System.Windows.Controls.TextBlock
        {
            Text = "通知标题",
            FontSize = 11,
            Margin = new System.Windows.Thickness(0, 0, 0, 4)
        };
        titleLabel.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Desktop.Muted");
        inner.Children.Add(titleLabel);

        var titleBox = MakeEditorTextBox(titleName, 32);
        inner.Children.Add(titleBox);

        var msgLabel = new System.Windows.Controls.TextBlock
        {
            Text = "通知内容",
            FontSize = 11,
            Margin = new System.Windows.Thickness(0, 8, 0, 4)
        };
        msgLabel.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Desktop.Muted");
        inner.Children.Add(msgLabel);

        var messageBox = MakeEditorTextBox(msgName, 120);
        inner.Children.Add(messageBox);

        group.Child = inner;
        host.Children.Add(group);
        return (titleBox, messageBox);
    }

    /// <summary>
    /// The name is assigned directly as the element's Name. MaxLength in WPF limits only what the
    /// user types, not text set from code, so SyncHealthEditor can place longer stored text in the
    /// box.
    /// </summary>
    private static System.Windows.Controls.TextBox MakeEditorTextBox(string name, int maxLength)
    {
        var box = new System.Windows.Controls.TextBox
        {
            Name = name,
            MaxLength = maxLength,
            Height = 32,
            Padding = new System.Windows.Thickness(9, 4, 9, 4),
            FontSize = 12,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            BorderThickness = new System.Windows.Thickness(1)
        };
        box.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Desktop.Surface");
        box.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Desktop.Text");
        box.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "Desktop.Border");
        return box;
    }

    /// <summary>
    /// Overwrites every box from the service, discarding any unsaved edits. When the service or one
    /// of its values is null, the built-in default text for that box is shown instead.
    /// </summary>
    private void SyncHealthEditor()
    {
        var svc = ActiveHealth;
        if (_waterTitleBox != null)
            _waterTitleBox.Text = svc?.WaterReminderTitle ?? "喝水提醒";
        if (_waterMsgBox != null)
            _waterMsgBox.Text = svc?.WaterReminderMessage ??
                                "今日已饮用 {water} / {goal} L，来喝一杯水吧";
        if (_standTitleBox != null)
            _standTitleBox.Text = svc?.StandReminderTitle ?? "久坐提醒";
        if (_standMsgBox != null)
            _standMsgBox.Text = svc?.StandReminderMessage ??
                                "已连续就坐 {minutes} 分钟，起身活动伸展一下吧";
    }

    /// <summary>
    /// Without an active service this returns silently and leaves the hint unchanged. Otherwise it
    /// passes all four box texts, where a null box gives null, to UpdateConfig.
    /// </summary>
    private void SaveHealthTemplates()
    {
        var svc = ActiveHealth;
        if (svc == null)
            return;

        svc.UpdateConfig(
            waterTitle: _waterTitleBox?.Text,
            waterMessage: _waterMsgBox?.Text,
            standTitle: _standTitleBox?.Text,
            standMessage: _standMsgBox?.Text);

        // Re-syncs so the boxes show what the service now reports, not just what was typed.
        SyncHealthEditor();
        if (_healthSaveHint != null)
            _healthSaveHint.Text = "已保存健康通知文案，下次到达提醒时间将使用新内容。";
    }

    private void ResetHealthTemplates()
    {
        var svc = ActiveHealth;
        if (svc == null)
            return;

        // Defaults come from the service itself; the fallback strings in SyncHealthEditor are used
        // only when no service is available.
        svc.ResetNotificationTemplates();
        SyncHealthEditor();
        if (_healthSaveHint != null)
            _healthSaveHint.Text = "已恢复默认喝水与久坐提醒文案。";
    }

    /// <summary>
    /// Does nothing without a service. Otherwise it saves first, so the preview uses the text
    /// currently in the boxes. It triggers the service's own preview, and if a top bar exists it
    /// also formats the notification and shows it as an island toast with a duration value of 4200.
    /// </summary>
    private void PreviewHealthReminder(bool standMode)
    {
        var svc = ActiveHealth;
        if (svc == null)
            return;

        // 先写入当前编辑框内容再触发预览
        SaveHealthTemplates();
        // SaveHealthTemplates has already re-synced the boxes and set its own hint text; the hint
        // is replaced again below with the preview message.
        svc.TriggerPreviewNotification(standMode);

        var bar = App.CurrentApp?.TopBar;
        if (bar != null)
        {
            var (title, message, kind) = svc.FormatNotification(standMode);
            bar.ShowIslandToast(title, message, kind, 4200);
        }

        if (_healthSaveHint != null)
            _healthSaveHint.Text = standMode
                ? "已在顶部灵动岛试发久坐提醒。"
                : "已在顶部灵动岛试发喝水提醒。";
    }

    /// <summary>
    /// AsReadOnly wraps the current list instance. A snapshot taken earlier still shows in-place
    /// removals but not the new list that AddModule or EnableAll installs.
    /// </summary>
    internal System.Collections.Generic.IReadOnlyList<DynamicIslandPage> EnabledPagesSnapshot => _enabledPages.AsReadOnly();

    /// <summary>
    /// Returns false and commits nothing for a page that is already enabled. Otherwise the list is
    /// rebuilt in catalog order, so pages outside ModuleCatalog are dropped. For example, with
    /// catalog order A, B, C and enabled [C, A], adding B gives [A, B, C].
    /// </summary>
    internal bool AddModule(DynamicIslandPage page)
    {
        if (_enabledPages.Contains(page)) return false;
        _enabledPages.Add(page);
        // ToList runs the filter against the list that already holds the new page before
        // _enabledPages is replaced.
        var ordered = DynamicIslandPolicy.ModuleCatalog.Select(m => m.Page)
            .Where(_enabledPages.Contains).ToList();
        _enabledPages = ordered;
        CommitChanges();
        return true;
    }

    /// <summary>
    /// The one-module floor is checked before membership, so with a single enabled page every
    /// removal returns false and nothing is committed.
    /// </summary>
    internal bool RemoveModule(DynamicIslandPage page)
    {
        // 至少保留 1 个功能
        if (_enabledPages.Count <= 1) return false;
        if (!_enabledPages.Contains(page)) return false;
        _enabledPages.Remove(page);
        CommitChanges();
        return true;
    }

    /// <summary>
    /// Whatever ResolveEnabledPages returns for null becomes the new list; the saved setting is not
    /// consulted.
    /// </summary>
    public void EnableAll()
    {
        _enabledPages = DynamicIslandPolicy.ResolveEnabledPages(null).ToList();
        CommitChanges();
    }

    /// <summary>
    /// Converts the list to keys once and gives them either to the callback or to settings, save
    /// and top bar, in that order. The cards are re-rendered in both branches.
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
    /// Rebuilds every card from scratch on each call by clearing both grids. Catalog order sets the
    /// card order in both grids, whatever order _enabledPages is in.
    /// </summary>
    private void RenderCards()
    {
        int total = DynamicIslandPolicy.ModuleCatalog.Count;
        int enabled = _enabledPages.Count;
        // Clamped so an enabled list longer than the catalog cannot produce a negative count. For
        // example, total 8 and enabled 3 gives 5 available, and total 8 and enabled 8 gives 0,
        // which shows the all-enabled hint.
        int available = Math.Max(0, total - enabled);

        _summaryText.Text = $"已启用 {enabled} / {total} 项灵动岛功能，更改后立即同步至顶部灵动岛";
        _activeHeading.Text = $"已添加到灵动岛 ({enabled})";
        _availableHeading.Text = $"可添加的功能 ({available})";

        _activeGrid.Children.Clear();
        _availableGrid.Children.Clear();

        foreach (var mod in DynamicIslandPolicy.ModuleCatalog)
        {
            bool isActive = _enabledPages.Contains(mod.Page);
            if (isActive)
                _activeGrid.Children.Add(BuildModuleCard(mod, isActive: true, canRemove: enabled > 1));
            else
                _availableGrid.Children.Add(BuildModuleCard(mod, isActive: false, canRemove: false));
        }

        // The two visibilities are exact opposites, so the empty available grid and the hint are
        // never shown together.
        _availableGrid.Visibility = available > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        _allEnabledHint.Visibility = available == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// 功能卡片；已添加区提供「在岛上查看」与「移除」，
    /// 未添加区则统一使用「+ 添加到灵动岛」操作。
    /// </summary>
    private System.Windows.Controls.Border BuildModuleCard(
        IslandModuleDescriptor mod, bool isActive, bool canRemove)
    {
        var card = new System.Windows.Controls.Border
        {
            CornerRadius = new System.Windows.CornerRadius(12),
            BorderThickness = new System.Windows.Thickness(1),
            Padding = new System.Windows.Thickness(14, 12, 14, 12),
            Margin = new System.Windows.Thickness(4),
            Opacity = isActive ? 1.0 : 0.9
        };
        card.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Desktop.Card");
        card.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty,
            isActive ? "Desktop.Border" : "Desktop.Border");

        var layout = new System.Windows.Controls.Grid();
        layout.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
        {
            Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
        });
        layout.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
        {
            Height = System.Windows.GridLength.Auto
        });

        var content = new System.Windows.Controls.StackPanel();

        var titleRow = new System.Windows.Controls.Grid
        {
            Margin = new System.Windows.Thickness(0, 0, 0, 6)
        };
        titleRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        titleRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

        var icon = new System.Windows.Controls.TextBlock
        {
            Text = mod.Glyph,
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 16,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 8, 0)
        };
        icon.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
            isActive ? "Desktop.Accent" : "Desktop.Muted");
        titleRow.Children.Add(icon);

        var title = new System.Windows.Controls.TextBlock
        {
            Text = mod.Title,
            FontSize = 13.5,
            FontWeight = System.Windows.FontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        title.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Desktop.Text");
        System.Windows.Controls.Grid.SetColumn(title, 1);
        titleRow.Children.Add(title);

        var pill = new System.Windows.Controls.Border
        {
            CornerRadius = new System.Windows.CornerRadius(6),
            BorderThickness = new System.Windows.Thickness(1),
            Padding = new System.Windows.Thickness(7, 2, 7, 2),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        pill.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty,
            isActive ? "Desktop.AccentSoft" : "Glass.Inset");
        pill.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Desktop.Border");

        var pillText = new System.Windows.Controls.TextBlock
        {
            Text = isActive ? "已启用" : "未添加",
            FontSize = 10,
            FontWeight = System.Windows.FontWeights.Medium
        };
        pillText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
            isActive ? "Desktop.Text" : "Desktop.Muted");
        pill.Child = pillText;
        System.Windows.Controls.Grid.SetColumn(pill, 2);
        titleRow.Children.Add(pill);
        content.Children.Add(titleRow);

        var desc = new System.Windows.Controls.TextBlock
        {
            Text = mod.Description,
            FontSize = 11.5,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 0, 0, 10)
        };
        desc.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Desktop.Muted");
        content.Children.Add(desc);

        layout.Children.Add(content);

        var actions = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };

        // The active card's buttons call RemoveModule or drive the top bar; the inactive card's
        // add button calls AddModule. Either call re-renders all cards, replacing this one.
        if (isActive)
        {
            var btnEdit = MakeActionButton("在岛上查看", primary: false, () =>
            {
                // Selecting the page and then revealing the bar happens only when a top bar
                // exists; without one, the button does nothing.
                var bar = App.CurrentApp?.TopBar;
                if (bar != null)
                {
                    bar.SelectIslandPage(mod.Page);
                    bar.Reveal();
                }
            });
            var btnRemove = MakeActionButton("移除", primary: false, () => RemoveModule(mod.Page));
            btnRemove.Margin = new System.Windows.Thickness(6, 0, 0, 0);
            // The button is disabled rather than hidden, so the disabled opacity trigger in
            // MakeActionButton dims it and the tooltip gives the reason.
            btnRemove.IsEnabled = canRemove;
            if (!canRemove)
                btnRemove.ToolTip = "灵动岛至少需保留 1 个功能界面";

            actions.Children.Add(btnEdit);
            actions.Children.Add(btnRemove);
        }
        else
        {
            var btnAdd = MakeActionButton("＋ 添加到灵动岛", primary: true, () => AddModule(mod.Page));
            actions.Children.Add(btnAdd);
        }

        System.Windows.Controls.Grid.SetRow(actions, 1);
        layout.Children.Add(actions);

        card.Child = layout;
        return card;
    }

    /// <summary>
    /// Builds a button whose look comes from a custom template. Primary buttons use the action and
    /// on-accent resources with no border, and secondary buttons use the Glass resources with a
    /// 1-pixel border. The handler ignores the click arguments.
    /// </summary>
    private static System.Windows.Controls.Button MakeActionButton(string label, bool primary, System.Action onClick)
    {
        var btn = new System.Windows.Controls.Button
        {
            Content = label,
            Padding = new System.Windows.Thickness(11, 5, 11, 5),
            MinHeight = 28,
            FontSize = 11.5,
            FontWeight = primary ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Medium,
            BorderThickness = new System.Windows.Thickness(primary ? 0 : 1),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        btn.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty,
            primary ? "Desktop.Action" : "Glass.Inset");
        btn.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty,
            primary ? "Desktop.OnAccent" : "Desktop.Text");
        btn.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "Desktop.Border");

        // 显式构建按钮模板，背景、边框与内边距均绑定到按钮自身属性
        var template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button));
        // The name "Surface" lets the secondary hover setter target this Border by name.
        var surface = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border), "Surface");
        surface.SetValue(System.Windows.Controls.Border.CornerRadiusProperty,
            new System.Windows.CornerRadius(8));
        // Template bindings to the button's own properties carry its resource references into the
        // template, so theme changes still reach the drawn surface.
        surface.SetBinding(System.Windows.Controls.Border.BackgroundProperty,
            new System.Windows.Data.Binding("Background")
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
            });
        surface.SetBinding(System.Windows.Controls.Border.BorderBrushProperty,
            new System.Windows.Data.Binding("BorderBrush")
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
            });
        surface.SetBinding(System.Windows.Controls.Border.BorderThicknessProperty,
            new System.Windows.Data.Binding("BorderThickness")
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
            });
        surface.SetBinding(System.Windows.Controls.Border.PaddingProperty,
            new System.Windows.Data.Binding("Padding")
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
            });

        var presenter = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        presenter.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty,
            System.Windows.HorizontalAlignment.Center);
        presenter.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty,
            System.Windows.VerticalAlignment.Center);
        surface.AppendChild(presenter);
        template.VisualTree = surface;

        if (!primary)
        {
            // 次级按钮：悬停时切换为 Glass.Hover 背景，按下时降低不透明度
            var hoverTrigger = new System.Windows.Trigger
            {
                Property = System.Windows.UIElement.IsMouseOverProperty,
                Value = true
            };
            hoverTrigger.Setters.Add(new System.Windows.Setter(
                System.Windows.Controls.Border.BackgroundProperty,
                new System.Windows.DynamicResourceExtension("Glass.Hover"),
                "Surface"));
            template.Triggers.Add(hoverTrigger);

            var pressedTrigger = new System.Windows.Trigger
            {
                Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty,
                Value = true
            };
            // This setter has no target name, so it changes the button's own opacity rather than
            // the Surface border.
            pressedTrigger.Setters.Add(new System.Windows.Setter(
                System.Windows.UIElement.OpacityProperty, 0.78));
            template.Triggers.Add(pressedTrigger);
        }
        else
        {
            // Primary buttons show hover only by dimming to 0.9, leaving their action background
            // unchanged.
            var hoverTrigger = new System.Windows.Trigger
            {
                Property = System.Windows.UIElement.IsMouseOverProperty,
                Value = true
            };
            hoverTrigger.Setters.Add(new System.Windows.Setter(
                System.Windows.UIElement.OpacityProperty, 0.9));
            template.Triggers.Add(hoverTrigger);

            var pressedTrigger = new System.Windows.Trigger
            {
                Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty,
                Value = true
            };
            pressedTrigger.Setters.Add(new System.Windows.Setter(
                System.Windows.UIElement.OpacityProperty, 0.78));
            template.Triggers.Add(pressedTrigger);
        }

        // Added last, so when it applies its 0.45 opacity wins over the earlier hover and pressed
        // opacity setters in the same collection.
        var disabledTrigger = new System.Windows.Trigger
        {
            Property = System.Windows.UIElement.IsEnabledProperty,
            Value = false
        };
        disabledTrigger.Setters.Add(new System.Windows.Setter(
            System.Windows.UIElement.OpacityProperty, 0.45));
        template.Triggers.Add(disabledTrigger);

        btn.Template = template;
        // The Click event wraps onClick, so the actions passed in here, such as AddModule and
        // RemoveModule, discard their bool results.
        btn.Click += (_, _) => onClick();
        return btn;
    }
}
