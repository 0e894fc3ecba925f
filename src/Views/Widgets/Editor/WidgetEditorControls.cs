/*
 * Static builders for editor-window controls: a filled primary button, an outlined secondary
 * button, a small section header and a pill-shaped badge. Both button builders make their own
 * ControlTemplate from a Border named Bd that wraps a centred ContentPresenter. Hover and press
 * feedback therefore comes from template triggers that swap Bd's background, not from the default
 * Button chrome. Each builder returns a new element on every call. The button click handlers mark
 * the event handled, then run the caller's action.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using SydaFen.Services.Appearance;

namespace SydaFen.Views.Widgets.Editor;

/// <summary>
/// 编辑窗共用原子控件：按钮、分组标题、计数胶囊。本类不依赖任何具体窗口，可继续下沉复用。
/// </summary>
public static class WidgetEditorControls
{
    /// <summary>
    /// 主操作胶囊按钮：强调色底 + 白字（规格 §3.1 主按钮）。
    /// </summary>
    public static Button PrimaryButton(string label, Action action)
    {
        // 手搭 ControlTemplate：鼠标悬停 / 按下变化由自有模板的 IsMouseOver/IsPressed
        // Trigger 驱动，不依赖任何资源状态（R2a）。
        var body = new FrameworkElementFactory(typeof(Border));
        // The name lets the hover and press setters target this Border through TargetName "Bd".
        body.Name = "Bd";
        // TemplateBinding passes the button's Background and Padding into the Border, so the
        // values set on the button below are what the idle state shows.
        body.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        body.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        body.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        body.AppendChild(presenter);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = body };
        // Trigger setters override the template-bound background while they are active. The press
        // trigger is added after hover, so it wins when both are true during a press.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty,
            new SolidColorBrush(Color.FromRgb(0x25, 0x93, 0xFF)), "Bd"));
        template.Triggers.Add(hover);
        var press = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        press.Setters.Add(new Setter(Border.BackgroundProperty,
            new SolidColorBrush(Color.FromRgb(0x00, 0x6E, 0xE0)), "Bd"));
        template.Triggers.Add(press);

        // MinWidth 64 and MinHeight 34 keep short labels at a usable size. Right alignment stops
        // the button from stretching across a wide parent.
        var button = new Button
        {
            Content = label,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(14, 0, 14, 0),
            MinHeight = 34,
            MinWidth = 64,
            Cursor = System.Windows.Input.Cursors.Hand,
            BorderThickness = new Thickness(0),
            FocusVisualStyle = null,
            Template = template,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            // 主按钮强调色底 + 白字（规格 §3.1 主按钮） —— 固定值，不读模板。
            Background = new SolidColorBrush(Color.FromRgb(0x0A, 0x84, 0xFF)),
            Foreground = Brushes.White,
        };
        // The click is marked handled so ancestor handlers do not also react to it, and then the
        // caller's action runs.
        button.Click += (_, e) => { e.Handled = true; action(); };
        return button;
    }

    /// <summary>
    /// 副操作描边按钮（规格 §3.1 副按钮）。
    /// </summary>
    public static Button SecondaryButton(string label, Action action, string? tooltip = null)
    {
        // 手搭 ControlTemplate：悬停 / 按下由自有模板的 IsMouseOver/IsPressed Trigger
        // 提亮背景，不依赖资源（R2a）；文字色走 Text.Primary。
        var body = new FrameworkElementFactory(typeof(Border));
        // Same template shape as the primary button, but Bd also binds BorderBrush and
        // BorderThickness so the button's one-pixel outline shows, and the corner radius is
        // smaller at 8.
        body.Name = "Bd";
        body.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        body.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        body.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        body.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        body.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        body.AppendChild(presenter);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = body };
        // Hover and press change only Bd's fill; the outline and the text colour stay as set on
        // the button.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty,
            new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF)), "Bd"));
        template.Triggers.Add(hover);
        var press = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        press.Setters.Add(new Setter(Border.BackgroundProperty,
            new SolidColorBrush(Color.FromArgb(0x42, 0xFF, 0xFF, 0xFF)), "Bd"));
        template.Triggers.Add(press);

        var button = new Button
        {
            Content = label,
            FontSize = 12,
            Padding = new Thickness(10, 4, 10, 4),
            MinHeight = 28,
            Cursor = System.Windows.Input.Cursors.Hand,
            BorderThickness = new Thickness(1),
            FocusVisualStyle = null,
            Template = template,
            // 副按钮：白色半透明底 + 白色半透明描边，固定值，不读资源（R2a）。
            Background = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
            ToolTip = tooltip,
        };
        // Foreground follows the Text.Primary resource, so the label changes with the theme while
        // the fill and outline stay fixed.
        button.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
        button.Click += (_, e) => { e.Handled = true; action(); };
        return button;
    }

    /// <summary>
    /// 分组小标题 + 可选计数（规格 §3.1 分组头）。
    /// </summary>
    public static TextBlock GroupHeader(string label, int? count = null)
    {
        // A present count is added after a middle dot with the 项 suffix. For example, label
        // "Tasks" with count 3 becomes "Tasks · 3 项", and a count of 0 still shows "· 0 项". A null
        // count shows the label alone.
        var text = new TextBlock
        {
            Text = count is { } c ? $"{label} · {c} 项" : label,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(2, 0, 0, 6),
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        return text;
    }

    /// <summary>
    /// 计数胶囊徽章（规格 §3.1）。
    /// </summary>
    public static Border Badge(string text)
    {
        var host = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(9, 2, 9, 2),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The background is a resource reference, so it follows theme changes like the list rows
        // that also use Card.Background.
        host.SetResourceReference(Border.BackgroundProperty, "Card.Background");
        host.Child = new TextBlock
        {
            Text = text,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
        };
        // Set on the Border rather than the TextBlock. TextBlock.ForegroundProperty inherits, so
        // the child text takes the Accent.Brush colour because it sets none of its own.
        host.SetResourceReference(TextBlock.ForegroundProperty, "Accent.Brush");
        return host;
    }
}
