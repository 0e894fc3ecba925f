/*
 * Builds the desktop-note editor window and the clock and battery views for this widget.
 * OpenStickyNoteEditor keeps the chosen color and font size in locals that the ring and chip click
 * handlers update, and both the save button and the window's SaveRequested event write them, with
 * the trimmed title and content, through Change. Clock creates the digit and date TextBlocks and
 * stores them in fields that UpdateClocks rewrites from the current time. Battery lists the main
 * power source first, then each Bluetooth device, and picks a layout from Small and the number of
 * entries, drawing each ring with BuildBatteryRing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using UserControl = System.Windows.Controls.UserControl;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Views.Widgets.Editor;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace SydaFen.Views.Widgets;

public sealed partial class SonomaWidget : UserControl, IDisposable, IWidgetSizeAware, IWidgetMenuProvider
{
    // ================================================================
    // 便签编辑器 — 颜色 / 字号 / 预览
    // ================================================================

    private void OpenStickyNoteEditor()
    {
        // _editor holds the open editor window, so a second request only brings that window
        // forward; the Closed handler below clears the field, so the next request builds a new
        // window.
        if (_editor is not null) { _editor.Activate(); return; }

        // A stored NoteColor is matched against these strings exactly, case included; a value not
        // in the list starts the editor on the first entry, so one ring is always highlighted.
        string[] palette = { "#FFF59D", "#FFCC80", "#A5D6A7", "#90CAF9", "#CE93D8", "#EF9A9A" };
        double[] fontSizes = { 12d, 14d, 16d };

        // 状态
        string selected = palette.Contains(_document.NoteColor) ? _document.NoteColor : palette[0];
        // This starts at the stored size when it is one of fontSizes, else at 14. It must match one
        // entry in fontSizes, or no chip starts highlighted.
        double selectedSize = fontSizes.Where(f => Math.Abs(f - _document.NoteFontSize) < 0.1).DefaultIfEmpty(14d).First(); // 默认中等

        // 预览
        var inkDark = new SolidColorBrush(ColorOf("#1F1F1F"));
        // The title preview uses a fixed 13pt font. Only the content preview follows the font-size
        // chips.
        var previewTitle = new TextBlock { FontSize = 13, FontWeight = FontWeights.Bold, Foreground = inkDark, TextWrapping = TextWrapping.Wrap };
        // Starting the content preview at selectedSize makes it match the chip that is highlighted
        // when the editor opens.
        var previewContent = new TextBlock { FontSize = selectedSize, Foreground = inkDark, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        Border preview = new()
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            MinHeight = 88,
            Background = ClearGlassService.Background(BrushOf(selected), "OpenStickyNoteEditor:Background:BrushOf(selected)"),
            Child = new StackPanel { Children = { previewTitle, previewContent } }
        };

        // The inputs start with the stored title and content, so reopening the editor continues
        // from the last save.
        var titleInput = new EditorInput("便签标题（可留空）", _document.NoteTitle);
        var contentInput = new EditorInput("在这里写第一条便签…", _document.NoteContent, multiline: true);
        // The title preview collapses when the title is empty, so an untitled note shows no blank
        // title line.
        titleInput.Box.TextChanged += (_, _) => { previewTitle.Text = titleInput.Text; previewTitle.Visibility = string.IsNullOrEmpty(titleInput.Text) ? Visibility.Collapsed : Visibility.Visible; };
        contentInput.Box.TextChanged += (_, _) => previewContent.Text = contentInput.Text;
        // The TextChanged handlers are attached after the inputs are built, so they missed the
        // initial text; these two lines copy it into the preview once.
        previewTitle.Text = titleInput.Text;
        previewContent.Text = contentInput.Text;

        // ---- 颜色色环 ----
        var ringList = new List<Border>();
        // Holds the six color rings in one vertical column to the left of the preview.
        StackPanel swatches = new() { Orientation = Orientation.Vertical, Margin = new Thickness(0, 2, 12, 0) };
        foreach (string hex in palette)
        {
            // Each ring's click handler captures its own hex value through this local.
            var ref_ = hex; 
            // The 2px outer border is the selection ring, and the 3px padding leaves a gap around
            // the inner color circle. Only the ring whose hex equals selected starts with the
            // accent border.
            Border ring = new()
            {
                Width = 24, Height = 24,
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(2),
                BorderBrush = ref_ == selected ? (Brush)Application.Current.FindResource("Accent.Brush") : Brushes.Transparent,
                Padding = new Thickness(3),
                Margin = new Thickness(0, 0, 0, 8),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "便签颜色",
                Child = new Border
                {
                    CornerRadius = new CornerRadius(9),
                    Background = ClearGlassService.Background(BrushOf(hex), "OpenStickyNoteEditor:Background:BrushOf(hex)")
                }
            };
            // Clicking writes the captured selected local that both save paths read. ringList is
            // filled during this loop, but clicks only happen after all six rings are in it, so
            // clearing every border and then accenting this one leaves exactly one ring marked.
            ring.MouseLeftButtonUp += (_, _) =>
            {
                // 1. 设选中态
                selected = ref_;
                foreach (var r in ringList)
                    r.BorderBrush = Brushes.Transparent;
                ring.BorderBrush = (Brush)Application.Current.FindResource("Accent.Brush");

                // 2. 预览颜色
                preview.Background = ClearGlassService.Background(BrushOf(ref_), "OpenStickyNoteEditor:Background:BrushOf(ref_)");
            };
            // Adding the ring to ringList lets any ring's click handler reset every other ring.
            ringList.Add(ring);
            swatches.Children.Add(ring);
        }

        // ---- 字号选择 ----
        StackPanel sizeRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var sizeLabel = new TextBlock { Text = "字号", FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        sizeLabel.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        sizeRow.Children.Add(sizeLabel);
        // Pairs each chip with its size so that a click can reset every chip before highlighting
        // the clicked one.
        var sizeChips = new List<(Button Btn, double Size)>();
        foreach (double sz in fontSizes)
        {
            var s = sz;
            // The chip is declared before it is assigned so the click lambda can refer to it. The
            // lambda runs only on a click, after SecondaryButton has returned and chip holds the
            // button.
            Button chip = null!;
            chip = WidgetEditorControls.SecondaryButton(s.ToString("0"), () =>
            {
                // Sets the captured size that the save paths store, and resizes both the input box
                // and the preview so they show the new size.
                selectedSize = s;
                contentInput.Box.FontSize = s;
                previewContent.FontSize = s;
                // The preview grows 4px for each point above 12: 12 gives 88, 14 gives 96, 16
                // gives 104.
                preview.MinHeight = 88 + (s - 12) * 4;
                // 更新字号 chip 选中态
                foreach (var c in sizeChips)
                {
                    // These values are looked up once. Assigning them directly replaces the
                    // resource reference set below for the initially highlighted chip.
                    c.Btn.Background = (Brush)Application.Current.FindResource("Surface.Secondary.Brush");
                    c.Btn.Foreground = (Brush)Application.Current.FindResource("Text.Secondary");
                }
                chip.Background = (Brush)Application.Current.FindResource("Accent.Brush");
                chip.Foreground = Brushes.White;
            }, $"字号 {s:0}");
            chip.Padding = new Thickness(10, 2, 10, 2);
            chip.MinHeight = 26;
            chip.Margin = new Thickness(0, 0, 5, 0);
            sizeChips.Add((chip, s));
            sizeRow.Children.Add(chip);
            // The same 0.1 tolerance used to choose selectedSize marks the chip that starts
            // highlighted.
            if (Math.Abs(s - selectedSize) < 0.1)
            {
                chip.SetResourceReference(Control.BackgroundProperty, "Accent.Brush");
                chip.Foreground = Brushes.White;
            }
        }

        // ---- 右列布局：预览 + 标题 + 正文 + 字号 ----
        StackPanel contentStack = new();
        contentStack.Children.Add(preview);
        // Spaces the title input away from the preview above it and the content input below it.
        titleInput.Margin = new Thickness(0, 10, 0, 8);
        contentStack.Children.Add(titleInput);
        contentStack.Children.Add(contentInput);
        contentStack.Children.Add(sizeRow);

        // ---- 外层容器：左边色环 + 右边内容 ----
        Grid viewGrid = new() { Margin = new Thickness(0, 4, 0, 0) };
        // The Auto column fits the ring column, and the star column gives the remaining width to
        // the preview and inputs.
        viewGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        viewGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Put(viewGrid, swatches, 0, 0);
        Put(viewGrid, contentStack, 0, 1);

        Grid bottom = new();
        // Saving from this button keeps the window open, so the user can keep editing after each
        // save.
        bottom.Children.Add(WidgetEditorControls.PrimaryButton("保存便签内容", () =>
        {
            // All four note fields are written in one Change call. Whitespace-only title and
            // content are stored as empty strings.
            Change(document =>
            {
                // Trimming turns whitespace-only input into an empty string.
                document.NoteContent = contentInput.Text.Trim();
                document.NoteTitle = titleInput.Text.Trim();
                // selected and selectedSize are the captured locals, so the saved values are
                // whichever ring and chip were clicked last, or their starting values.
                document.NoteColor = selected;
                document.NoteFontSize = selectedSize;
            });
        }));

        // The subtitle mentions Ctrl+Enter. The SaveRequested handler below repeats the button's
        // four assignments, so the two save paths must be changed together.
        var window = new WidgetEditorWindow(
            "桌面便签", "颜色即时预览 · 字号三档 · Ctrl+Enter 保存",
            ColorOf("#BF5AF2"), viewGrid, bottom);
        _editor = window;
        // Releases the single-window guard checked at the top of this method.
        window.Closed += (_, _) => _editor = null;
        window.SaveRequested += () =>
        {
            Change(document =>
            {
                document.NoteContent = contentInput.Text.Trim();
                document.NoteTitle = titleInput.Text.Trim();
                document.NoteColor = selected;
                document.NoteFontSize = selectedSize;
            });
        };
        // ApplyWindowEffect runs on Loaded, after the window has been shown, rather than before
        // Show.
        window.Loaded += (_, _) => ApplyWindowEffect(window);
        // Show opens the editor without blocking, and Activate then brings it to the front.
        window.Show();
        window.Activate();
    }

    /// <summary>
    /// Wraps one digit TextBlock in a fixed-size rounded card with a translucent dark fill. The 4px
    /// margin on each side gives 8px between neighbouring cards.
    /// </summary>
    private static Border MakeDigitCard(TextBlock text, double w, double h, double corner = 13)
    {
        Border card = new()
        {
            Width = w,
            Height = h,
            CornerRadius = new CornerRadius(corner),
            Background = ClearGlassService.Background(new SolidColorBrush(Color.FromArgb(0x45, 0x1A, 0x26, 0x36)), "MakeDigitCard:Background:new SolidColorBrush(Color.FromArgb(0x45, 0x1A, 0x26, 0x36))"),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Child = text
        };
        // The margin is set after construction and applies to every card the same way.
        card.Margin = new Thickness(4, 0, 4, 0);
        return card;
    }

    /// <summary>
    /// Creates a bold white digit centered in its card. WPF uses the first installed family in the
    /// comma-separated FontFamily list.
    /// </summary>
    private static TextBlock MakeDigitText(string initValue, double fontSize)
    {
        return new TextBlock
        {
            Text = initValue,
            FontSize = fontSize,
            FontWeight = FontWeights.Bold,
            FontFamily = new FontFamily("Segoe UI Variable Display, Bahnschrift, DIN Alternate, Impact, Segoe UI, sans-serif"),
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };

    }

    /// <summary>
    /// Lays out the clock in two rows: a star row holding the three centered digit cards and an
    /// Auto row for the date line. Margins and sizes shrink when Small is set.
    /// </summary>
    private UIElement Clock()
    {
        DateTime now = DateTime.Now;
        Grid root = new()
        {
            Margin = new Thickness(Small ? 8 : 16, Small ? 10 : 16, Small ? 8 : 16, Small ? 8 : 12)
        };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The three size tiers are: Small gives 42x54 cards with 26pt digits, Large gives 96x94
        // with 52pt, and any other size gives 88x84 with 46pt.
        double digitW = Small ? 42 : (Large ? 96 : 88);
        double digitH = Small ? 54 : (Large ? 94 : 84);
        double digitFont = Small ? 26 : (Large ? 52 : 46);

        // Each call to Clock replaces these fields, so UpdateClocks always writes to the most
        // recently built view.
        _clockHourText = MakeDigitText(now.ToString("HH"), digitFont);
        _clockMinuteText = MakeDigitText(now.ToString("mm"), digitFont);
        _clockSecondText = MakeDigitText(now.ToString("ss"), digitFont);

        StackPanel padGroup = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        padGroup.Children.Add(MakeDigitCard(_clockHourText, digitW, digitH, 13));
        padGroup.Children.Add(MakeDigitCard(_clockMinuteText, digitW, digitH, 13));
        padGroup.Children.Add(MakeDigitCard(_clockSecondText, digitW, digitH, 13));

        Grid.SetRow(padGroup, 0);
        root.Children.Add(padGroup);

        // The date line text comes from ChineseCalendarHelper, the same call UpdateClocks uses, so
        // both show the same format.
        _clockDateText = new TextBlock
        {
            Text = ChineseCalendarHelper.GetFullClockDateLine(now),
            FontSize = Small ? 11 : 14,
            FontWeight = FontWeights.Normal,
            Foreground = _secondary,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, Small ? 6 : 10, 0, 2)
        };
        Grid.SetRow(_clockDateText, 1);
        root.Children.Add(_clockDateText);

        // Runs the shared refresh path once, right after all four fields have been assigned.
        UpdateClocks();

        return root;
    }

    /// <summary>
    /// Each field is checked for null, so this method can run before Clock has ever built the view.
    /// </summary>
    private void UpdateClocks()
    {
        DateTime now = DateTime.Now;
        if (_clockHourText != null) _clockHourText.Text = now.ToString("HH");
        if (_clockMinuteText != null) _clockMinuteText.Text = now.ToString("mm");
        if (_clockSecondText != null) _clockSecondText.Text = now.ToString("ss");
        if (_clockDateText != null) _clockDateText.Text = ChineseCalendarHelper.GetFullClockDateLine(now);
    }


    /// <summary>
    /// Draws a ring on a canvas of the given diameter. The ring is 5.5px thick above 50px and 4.5px
    /// otherwise, with its circle inset by that thickness. For example, diameter 76 gives outerR 38
    /// and innerR 32.5, so the track ellipse is 65x65 placed at (5.5, 5.5).
    /// </summary>
    private static UIElement BuildBatteryRing(double diameter, int percent, string iconGlyph, bool charging, Brush fillBrush, Brush trackBrush)
    {
        double outerR = diameter / 2.0;
        double thickness = diameter > 50 ? 5.5 : 4.5;
        double innerR = outerR - thickness;

        Canvas canvas = new()
        {
            Width = diameter,
            Height = diameter
        };

        // Charging green overrides everything. Otherwise 0 to 20 percent turns red. A negative
        // percent, such as the -1 used when there is no battery, keeps the caller's fill.
        Brush actualFill = fillBrush;
        if (charging)
        {
            actualFill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x30, 0xD1, 0x58)); // 苹果绿充电色
        }
        else if (percent <= 20 && percent >= 0)
        {
            actualFill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x45, 0x3A)); // 低电量警告红
        }


        // The full track circle is always drawn first, so the arc and icon render on top of it.
        Ellipse lightBg = new()
        {
            Width = innerR * 2,
            Height = innerR * 2,
            Stroke = trackBrush,
            StrokeThickness = thickness
        };
        Canvas.SetLeft(lightBg, outerR - innerR);
        Canvas.SetTop(lightBg, outerR - innerR);
        canvas.Children.Add(lightBg);

        // Clamping turns -1 into 0, which draws no arc and leaves only the track.
        int pct = Math.Clamp(percent, 0, 100);
        // At 99 percent and above a full ellipse is drawn instead of an arc, because an arc over
        // the whole circle would end at its own start point.
        if (pct >= 99)
        {
            Ellipse fullRing = new()
            {
                Width = innerR * 2,
                Height = innerR * 2,
                Stroke = actualFill,
                StrokeThickness = thickness
            };
            Canvas.SetLeft(fullRing, outerR - innerR);
            Canvas.SetTop(fullRing, outerR - innerR);
            canvas.Children.Add(fullRing);
        }
        else if (pct > 0)
        {
            // The angle runs clockwise from 12 o'clock. For example, 25 percent gives π/2, which
            // puts the end point at (outerR + innerR, outerR), the 3 o'clock position. Above 50
            // percent the arc is flagged as the large arc.
            double angle = pct / 100.0 * Math.PI * 2.0;
            StreamGeometry arcPath = new();
            using (StreamGeometryContext ctx = arcPath.Open())
            {
                // The figure starts at the top of the ring's circle and is neither filled nor
                // closed, so only the stroke is drawn.
                ctx.BeginFigure(new Point(outerR, outerR - innerR), false, false);
                ctx.ArcTo(
                    new Point(outerR + innerR * Math.Sin(angle), outerR - innerR * Math.Cos(angle)),
                    new Size(innerR, innerR),
                    0,
                    pct > 50,
                    SweepDirection.Clockwise,
                    true,
                    false);
            }
            // Freezing makes the finished geometry read-only.
            arcPath.Freeze();

            // Round caps soften both ends of a partial arc.
            canvas.Children.Add(new System.Windows.Shapes.Path
            {
                Data = arcPath,
                Stroke = actualFill,
                StrokeThickness = thickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            });
        }

        // This panel is the same size as the canvas and sits at its origin, so the glyph is
        // centered inside the ring.
        StackPanel iconAnchor = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Width = diameter,
            Height = diameter
        };

        TextBlock icon = new()
        {
            Text = iconGlyph,
            FontSize = diameter > 50 ? 17 : 14,
            Foreground = actualFill,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Width = diameter
        };
        iconAnchor.Children.Add(icon);

        canvas.Children.Add(iconAnchor);

        // Only charging entries get the small bolt near the top-right corner, and it uses the same
        // green as the ring.
        if (charging)
        {
            TextBlock bolt = new()
            {
                Text = "⚡",
                FontSize = 10,
                Foreground = actualFill,
                FontWeight = FontWeights.Bold
            };
            Canvas.SetRight(bolt, 4);
            Canvas.SetTop(bolt, 2);
            canvas.Children.Add(bolt);
        }
        return canvas;
    }

    /// <summary>
    /// Collects the main power source and each reported Bluetooth device into one list, with the
    /// main entry always first, then chooses a layout from Small and the list size.
    /// </summary>
    private UIElement Battery()
    {
        SystemInfoService info = App.CurrentApp.SystemInfo;
        bool hasSystemBat = info.HasBattery;
        // -1 marks a machine with no battery. It draws an empty ring, and the labels below show AC
        // power text in place of a percentage.
        int systemPct = hasSystemBat ? info.BatteryPercent : -1;
        bool isCharging = info.IsCharging;
        bool isAc = info.OnAcPower;

        // U+FE0F is the Unicode emoji-presentation selector, which asks for the desktop glyph to
        // be drawn in emoji style.
        string mainIcon = hasSystemBat ? "💻" : "🖥\uFE0F";

        var devices = info.BluetoothDevices;
        Brush pureWhiteFill = _white;
        Brush translucentTrack = new SolidColorBrush(Color.FromArgb(0x35, 0xFF, 0xFF, 0xFF));

        List<(string Name, int Pct, string Icon, bool Charging)> registry = new();
        string mainDeviceName = hasSystemBat ? "电脑本机" : "交流供电";
        // The main entry counts as charging whenever AC power is connected, so its ring turns
        // green on AC even when the battery is not charging.
        registry.Add((mainDeviceName, systemPct, mainIcon, isCharging || isAc));

        foreach (var dev in devices)
        {
            // Device entries are never marked charging, so their color follows only the
            // percentage.
            registry.Add((dev.Name, dev.BatteryPercent, dev.IconGlyph, false));
        }

        // When Small is set: one entry gets a large ring with text beneath it, two entries sit
        // side by side, and three or more fill a 2x2 grid that shows only the first four.
        if (Small)
        {
            if (registry.Count == 1)
            {
                StackPanel singlePanel = new()
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };
                Viewbox sVb = new Viewbox
                {
                    Child = BuildBatteryRing(76, systemPct, mainIcon, isCharging || isAc, pureWhiteFill, translucentTrack),
                    Stretch = Stretch.Uniform,
                    Width = 76,
                    Height = 76,
                    Margin = new Thickness(0, 0, 0, 8)
                };
                singlePanel.Children.Add(sVb);

                string lbl = hasSystemBat ? $"{systemPct}%" : "交流供电";
                singlePanel.Children.Add(Center(lbl, 15, _white));
                // Charging takes precedence over AC, which takes precedence over battery, the same
                // order BatteryState uses.
                string sub = hasSystemBat ? (isCharging ? "⚡ 正在充电" : (isAc ? "已连接电源" : "使用电池")) : "交流供电 · 台式机";
                singlePanel.Children.Add(Center(sub, 11, _secondary));
                return singlePanel;
            }
            else if (registry.Count == 2)
            {
                UniformGrid wrap = new()
                {
                    Columns = 2,
                    Rows = 1,
                    Margin = new Thickness(8)
                };
                foreach (var (name, pct, icon, charging) in registry)
                {
                    StackPanel p = new()
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    Viewbox v = new Viewbox
                    {
                        Child = BuildBatteryRing(56, pct, icon, charging, pureWhiteFill, translucentTrack),
                        Stretch = Stretch.Uniform,
                        Width = 56,
                        Height = 56,
                        Margin = new Thickness(0, 0, 0, 6)
                    };
                    p.Children.Add(v);
                    // Names are cut to 5 characters in this layout, 4 in the 2x2 grid and 6 in the
                    // wide layout.
                    p.Children.Add(Center(Truncate(name, 5), 11.5, _white));
                    // The main entry without a battery shows the AC label. Every other entry gets
                    // its text from ConnectedBatteryPolicy.Label.
                    p.Children.Add(Center(name == mainDeviceName && !hasSystemBat ? "交流供电" : ConnectedBatteryPolicy.Label(pct), 11, _secondary));
                    wrap.Children.Add(p);
                }
                return wrap;
            }
            else
            {
                UniformGrid wrap = new()
                {
                    Columns = 2,
                    Rows = 2,
                    Margin = new Thickness(10)
                };
                // Any entries after the fourth are not shown.
                foreach (var (name, pct, icon, charging) in registry.Take(4))
                {
                    StackPanel p = new()
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    Viewbox v = new Viewbox
                    {
                        Child = BuildBatteryRing(48, pct, icon, charging, pureWhiteFill, translucentTrack),
                        Stretch = Stretch.Uniform,
                        Width = 48,
                        Height = 48,
                        Margin = new Thickness(0, 0, 0, 2)
                    };
                    p.Children.Add(v);
                    p.Children.Add(Center(Truncate(name, 4), 9.5, _white));
                    p.Children.Add(Center(name == mainDeviceName && !hasSystemBat ? "交流供电" : ConnectedBatteryPolicy.Label(pct), 9, _secondary));
                    wrap.Children.Add(p);
                }
                return wrap;
            }
        }

        // With only the main entry, the wide layout puts the ring in a fixed 110px column and the
        // power details in the remaining width.
        if (registry.Count == 1)
        {
            Grid singleGrid = new()
            {
                Margin = new Thickness(20, 14, 20, 14)
            };
            singleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            singleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel lPanel = new()
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Viewbox lVb = new Viewbox
            {
                Child = BuildBatteryRing(76, systemPct, mainIcon, isCharging || isAc, pureWhiteFill, translucentTrack),
                Stretch = Stretch.Uniform,
                Width = 76,
                Height = 76,
                Margin = new Thickness(0, 0, 0, 6)
            };
            lPanel.Children.Add(lVb);
            lPanel.Children.Add(Center(hasSystemBat ? $"{systemPct}%" : "交流供电", 14, _white));
            Grid.SetColumn(lPanel, 0);
            singleGrid.Children.Add(lPanel);

            StackPanel rPanel = new()
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 0, 0)
            };
            rPanel.Children.Add(Text("电源与电池", 14, _white, true));
            rPanel.Children.Add(Text(hasSystemBat ? ("供电类型：" + (isAc ? "交流适配器" : "内置电池")) : "供电类型：交流电源（台式机）", 11.5, _secondary));
            rPanel.Children.Add(Text(hasSystemBat ? ("当前状态：" + (isCharging ? "正在充电 ⚡" : (isAc ? "已充满/外接供电" : "放电中"))) : "当前状态：持续稳定供电", 11.5, _secondary));
            // This text is fixed because this branch is reached only when no Bluetooth device was
            // listed.
            rPanel.Children.Add(Text("蓝牙外设：未连接或未报告电量", 10.5, _secondary));
            Grid.SetColumn(rPanel, 1);
            singleGrid.Children.Add(rPanel);

            return singleGrid;
        }
        else
        {
            // Uses one column per entry, up to four. For example, 3 entries give 3 columns and 6
            // entries give 4 columns, with the last two left out.
            int colCount = Math.Min(registry.Count, 4);
            UniformGrid magicGrid = new()
            {
                Columns = colCount,
                Rows = 1,
                Margin = new Thickness(12, 16, 12, 12)
            };
            foreach (var (name, pct, icon, charging) in registry.Take(4))
            {
                StackPanel p = new()
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Viewbox v = new Viewbox
                {
                    Child = BuildBatteryRing(60, pct, icon, charging, pureWhiteFill, translucentTrack),
                    Stretch = Stretch.Uniform,
                    Width = 60,
                    Height = 60,
                    Margin = new Thickness(0, 0, 0, 8)
                };
                p.Children.Add(v);
                p.Children.Add(Center(Truncate(name, 6), 12, _white));
                p.Children.Add(Center(name == mainDeviceName && !hasSystemBat ? "交流供电" : ConnectedBatteryPolicy.Label(pct), 11, _secondary));
                magicGrid.Children.Add(p);
            }
            return magicGrid;
        }
    }

    /// <summary>
    /// Null or empty input is returned unchanged. Longer strings keep their first maxChars
    /// characters plus an ellipsis, so ("Keyboard", 4) returns "Keyb…".
    /// </summary>
    private static string Truncate(string s, int maxChars)
    {
        if (string.IsNullOrEmpty(s)) return s;
        if (s.Length > maxChars) return s.Substring(0, maxChars) + "…";
        return s;
    }


    /// <summary>计算月份首日需要从周一开始前补几天？周一为首日返回0，周日为首日返回6。</summary>
    public static int MondayOffset(DateTime month) =>
        ((int)new DateTime(month.Year, month.Month, 1).DayOfWeek + 6) % 7;

    /// <summary>电池状态描述（提取为纯函数便于测试）。</summary>
    public static string BatteryState(bool present, bool charging, bool ac)
    {
        // A missing battery takes precedence over both other flags.
        if (!present) return "未检测到电池";
        // Charging is checked before AC: (true, true, true) returns the charging text, and (true,
        // false, true) returns the connected-power text.
        return charging ? "正在充电" : ac ? "已连接电源" : "使用电池";
    }

}
