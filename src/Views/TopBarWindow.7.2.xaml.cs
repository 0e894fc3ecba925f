/*
 * Declares each named element of the top bar window as an internal field built with its
 * parameterless constructor, so every reference is non-null as soon as the window object exists,
 * and InitializeComponent then subscribes event handlers to some of them. Nothing here parents
 * these objects, sets the window's content, or attaches the transforms and column definitions to
 * an owner, so each stays a separate object until other code places it. Handlers go only to
 * controls declared from ControlCenterPopup onward. Several handlers serve more than one control
 * or event, so they must tell the source apart by sender or by current control state. Field
 * initializers run before any constructor body, which is why InitializeComponent can reach every
 * field.
 */
using System.Windows;

namespace SydaFen.Views;

public partial class TopBarWindow : Window
{
    /// <summary>
    /// Each field's object already exists before any layout pass, so code may read or set its
    /// properties at any time. The global:: prefix resolves each type from the root namespace, so a
    /// type or namespace named System or Windows under SydaFen cannot take its place.
    /// </summary>
    internal global::System.Windows.Controls.Border Bar = new();
    internal global::System.Windows.Controls.Grid BarHost = new();
    internal global::System.Windows.Controls.Grid IslandCompactPanel = new();
    internal global::System.Windows.Controls.StackPanel IslandCompactIdlePanel = new();
    internal global::System.Windows.Shapes.Ellipse IslandStatusHalo = new();
    internal global::System.Windows.Shapes.Ellipse IslandStatusDot = new();
    internal global::System.Windows.Controls.TextBlock ClockText = new();
    internal global::System.Windows.Controls.StackPanel IslandCompactBattery = new();
    internal global::System.Windows.Controls.Border IslandBatteryFill = new();
    internal global::System.Windows.Controls.TextBlock IslandBatteryBolt = new();
    internal global::System.Windows.Controls.TextBlock IslandBatteryText = new();
    internal global::System.Windows.Controls.StackPanel IslandCompactWeather = new();
    internal global::System.Windows.Controls.TextBlock IslandWeatherGlyph = new();
    internal global::System.Windows.Controls.TextBlock IslandWeatherTemp = new();
    internal global::System.Windows.Controls.StackPanel IslandEqualizer = new();
    internal global::System.Windows.Shapes.Rectangle EqBar1 = new();
    internal global::System.Windows.Shapes.Rectangle EqBar2 = new();
    internal global::System.Windows.Shapes.Rectangle EqBar3 = new();
    internal global::System.Windows.Shapes.Rectangle EqBar4 = new();
    internal global::System.Windows.Controls.StackPanel IslandCompactPomodoro = new();
    internal global::System.Windows.Controls.Grid IslandCompactTomatoIcon = new();
    internal global::System.Windows.Shapes.Ellipse IslandCompactBreakDot = new();
    internal global::System.Windows.Controls.TextBlock IslandCompactPomoText = new();
    internal global::System.Windows.Controls.Grid IslandCompactLyricPanel = new();
    internal global::System.Windows.Controls.TextBlock IslandCompactNoteGlyph = new();
    internal global::System.Windows.Controls.Image IslandCompactCoverImage = new();
    internal global::System.Windows.Controls.TextBlock IslandCompactLyricText = new();
    /// <summary>
    /// A new TranslateTransform starts at X = 0 and Y = 0. Nothing here sets it as an element's
    /// RenderTransform, so changing its offsets moves nothing until it is attached to an element.
    /// </summary>
    internal global::System.Windows.Media.TranslateTransform IslandCompactLyricShift = new();
    internal global::System.Windows.Controls.StackPanel IslandCompactEq = new();
    internal global::System.Windows.Shapes.Rectangle CompactEq1 = new();
    /// <summary>
    /// Rectangles and ScaleTransforms alternate in these ten fields, five of each. A new
    /// ScaleTransform starts at ScaleX = ScaleY = 1, which leaves sizes unchanged, and is centred
    /// at 0,0, so a later ScaleY of 0.5 on an attached bar shrinks it toward its top edge.
    /// </summary>
    internal global::System.Windows.Media.ScaleTransform CompactEqScale1 = new();
    internal global::System.Windows.Shapes.Rectangle CompactEq2 = new();
    internal global::System.Windows.Media.ScaleTransform CompactEqScale2 = new();
    internal global::System.Windows.Shapes.Rectangle CompactEq3 = new();
    internal global::System.Windows.Media.ScaleTransform CompactEqScale3 = new();
    internal global::System.Windows.Shapes.Rectangle CompactEq4 = new();
    internal global::System.Windows.Media.ScaleTransform CompactEqScale4 = new();
    internal global::System.Windows.Shapes.Rectangle CompactEq5 = new();
    internal global::System.Windows.Media.ScaleTransform CompactEqScale5 = new();
    internal global::System.Windows.Controls.Border IslandCompactLyricPomo = new();
    internal global::System.Windows.Controls.Grid IslandCompactLyricTomatoIcon = new();
    internal global::System.Windows.Shapes.Ellipse IslandCompactLyricBreakDot = new();
    internal global::System.Windows.Controls.TextBlock IslandCompactLyricPomoText = new();
    internal global::System.Windows.Controls.TextBlock IslandCompactLyricMetaText = new();
    internal global::System.Windows.Controls.Grid IslandToastPanel = new();
    internal global::System.Windows.Controls.TextBlock IslandToastGlyph = new();
    internal global::System.Windows.Controls.TextBlock IslandToastTitle = new();
    internal global::System.Windows.Controls.TextBlock IslandToastSubtitle = new();
    internal global::System.Windows.Controls.Grid IslandExpandedPanel = new();
    internal global::System.Windows.Controls.Grid IslandExpandedHeader = new();
    internal global::System.Windows.Controls.TextBlock IslandPageTitle = new();
    internal global::System.Windows.Controls.Button IslandPageActionBtn = new();
    internal global::System.Windows.Controls.Border IslandHealthModePill = new();
    internal global::System.Windows.Controls.Button IslandHealthWaterTabBtn = new();
    internal global::System.Windows.Controls.Button IslandHealthStandTabBtn = new();
    internal global::System.Windows.Shapes.Ellipse IslandHeaderDot = new();
    internal global::System.Windows.Controls.TextBlock DateText = new();
    internal global::System.Windows.Controls.TextBlock IslandHeaderClock = new();
    internal global::System.Windows.Controls.StackPanel IslandHeaderBattery = new();
    internal global::System.Windows.Controls.TextBlock IslandHeaderBatteryText = new();
    internal global::System.Windows.Controls.StackPanel IslandHeaderEq = new();
    internal global::System.Windows.Shapes.Rectangle HeadEq1 = new();
    internal global::System.Windows.Shapes.Rectangle HeadEq2 = new();
    internal global::System.Windows.Shapes.Rectangle HeadEq3 = new();
    internal global::System.Windows.Controls.Button IslandPinBtn = new();
    internal global::System.Windows.Controls.TextBlock IslandPinGlyph = new();
    internal global::System.Windows.Controls.Button IslandSettingsBtn = new();
    /// <summary>
    /// A ColumnDefinition made this way has a Width of one star (1*) and no owning Grid. Its Width
    /// can be read or changed freely, but it sizes nothing until it is added to a Grid's
    /// ColumnDefinitions, and WPF lets a definition belong to only one Grid at a time.
    /// </summary>
    internal global::System.Windows.Controls.ColumnDefinition IslandStageLeftCol = new();
    internal global::System.Windows.Controls.ColumnDefinition IslandStageRightCol = new();
    internal global::System.Windows.Controls.Button IslandPrevPageBtn = new();
    internal global::System.Windows.Controls.Button IslandNextPageBtn = new();
    internal global::System.Windows.Controls.Grid IslandPageStage = new();
    internal global::System.Windows.Media.TranslateTransform IslandPageStageShift = new();
    internal global::System.Windows.Controls.Grid PageMusic = new();
    internal global::System.Windows.Controls.Grid IslandMusicIdleView = new();
    internal global::System.Windows.Controls.Grid IslandMusicActiveGrid = new();
    internal global::System.Windows.Controls.Border IslandMediaCoverBorder = new();
    internal global::System.Windows.Media.ScaleTransform IslandMediaCoverScale = new();
    internal global::System.Windows.Controls.TextBlock IslandMediaCoverFallback = new();
    internal global::System.Windows.Controls.Image IslandMediaCoverImage = new();
    internal global::System.Windows.Controls.TextBlock IslandMediaTitle = new();
    internal global::System.Windows.Controls.TextBlock IslandMediaArtist = new();
    /// <summary>
    /// A default Slider has Minimum 0, Maximum 10 and Value 0, and WPF coerces Value into that
    /// range. Any position larger than 10, such as a track time in seconds, is clamped to 10 unless
    /// Maximum is raised first.
    /// </summary>
    internal global::System.Windows.Controls.Slider IslandMediaSlider = new();
    internal global::System.Windows.Controls.TextBlock IslandMediaElapsed = new();
    internal global::System.Windows.Controls.TextBlock IslandMediaRemain = new();
    internal global::System.Windows.Controls.TextBlock IslandLyricPrev = new();
    internal global::System.Windows.Controls.TextBlock IslandLyricCurrent = new();
    internal global::System.Windows.Media.TranslateTransform IslandLyricCurrentShift = new();
    internal global::System.Windows.Controls.TextBlock IslandLyricNext = new();
    internal global::System.Windows.Controls.Button IslandDesktopLyricsBtn = new();
    internal global::System.Windows.Controls.Button IslandPlayModeBtn = new();
    internal global::System.Windows.Controls.TextBlock IslandPlayModeGlyph = new();
    internal global::System.Windows.Controls.Button IslandPrevBtn = new();
    internal global::System.Windows.Controls.Button IslandPlayBtn = new();
    internal global::System.Windows.Controls.TextBlock IslandPlayGlyph = new();
    internal global::System.Windows.Controls.Button IslandNextBtn = new();
    internal global::System.Windows.Controls.Button IslandInlineLyricsToggleBtn = new();
    internal global::System.Windows.Controls.TextBlock IslandInlineLyricsText = new();
    internal global::System.Windows.Controls.Button IslandLyricsSettingsBtn = new();
    internal global::System.Windows.Controls.Grid PagePomodoro = new();
    /// <summary>
    /// A new Path has no Data, so it draws nothing until a Geometry is assigned.
    /// </summary>
    internal global::System.Windows.Shapes.Path IslandPomoRingArc = new();
    internal global::System.Windows.Controls.TextBlock IslandPomoTimerText = new();
    internal global::System.Windows.Controls.Button IslandPomoResetBtn = new();
    internal global::System.Windows.Controls.TextBlock IslandPomoSubtitle = new();
    internal global::System.Windows.Controls.Button IslandPomoFocusBtn = new();
    internal global::System.Windows.Controls.Button IslandPomoToggleBtn = new();
    internal global::System.Windows.Controls.TextBlock IslandPomoPlayGlyph = new();
    internal global::System.Windows.Controls.Button IslandPomoBreakBtn = new();
    internal global::System.Windows.Controls.Grid PageTodo = new();
    internal global::System.Windows.Controls.TextBlock IslandTodoCountText = new();
    internal global::System.Windows.Controls.Border IslandTodoProgressBar = new();
    internal global::System.Windows.Controls.Button IslandTodoAddBtn = new();
    internal global::System.Windows.Controls.Button IslandTodoOpenHubBtn = new();
    internal global::System.Windows.Controls.Grid IslandTodoInputRow = new();
    internal global::System.Windows.Controls.TextBox IslandTodoInput = new();
    internal global::System.Windows.Controls.Button IslandTodoSubmitBtn = new();
    internal global::System.Windows.Controls.ScrollViewer IslandTodoScroller = new();
    internal global::System.Windows.Controls.StackPanel IslandTodoListHost = new();
    internal global::System.Windows.Controls.Grid PageHealth = new();
    internal global::System.Windows.Controls.Grid IslandHealthMainView = new();
    internal global::System.Windows.Controls.TextBlock IslandHealthPrimaryValue = new();
    internal global::System.Windows.Controls.TextBlock IslandHealthPrimaryUnit = new();
    internal global::System.Windows.Controls.Button IslandHealthBellBtn = new();
    internal global::System.Windows.Controls.Border IslandHealthBellTrack = new();
    internal global::System.Windows.Controls.Border IslandHealthBellKnob = new();
    internal global::System.Windows.Controls.TextBlock IslandHealthBellGlyph = new();
    internal global::System.Windows.Controls.TextBlock IslandHealthStatusPrefix = new();
    internal global::System.Windows.Controls.TextBlock IslandHealthStatusHighlight = new();
    internal global::System.Windows.Controls.TextBlock IslandHealthStatusSuffix = new();
    internal global::System.Windows.Controls.Border IslandHealthProgressTrack = new();
    /// <summary>
    /// Like the stage columns, this fill and rest pair is unowned and starts at 1* each. Once both
    /// sit in one Grid, star widths split the free width in proportion: 3* and 7* across 200 pixels
    /// give 60 and 140.
    /// </summary>
    internal global::System.Windows.Controls.ColumnDefinition IslandHealthProgressFillCol = new();
    internal global::System.Windows.Controls.ColumnDefinition IslandHealthProgressRestCol = new();
    internal global::System.Windows.Controls.Border IslandHealthProgressFill = new();
    internal global::System.Windows.Controls.Button IslandHealthPrimaryBtn = new();
    internal global::System.Windows.Shapes.Path IslandHealthPrimaryDroplet = new();
    internal global::System.Windows.Controls.TextBlock IslandHealthPrimaryStandGlyph = new();
    internal global::System.Windows.Controls.TextBlock IslandHealthPrimaryBtnText = new();
    internal global::System.Windows.Controls.Button IslandHealthConfigBtn = new();
    internal global::System.Windows.Controls.Button IslandHealthSecondaryBtn = new();
    internal global::System.Windows.Controls.TextBlock IslandHealthSecondaryBtnText = new();
    internal global::System.Windows.Controls.Grid IslandHealthChartBarsGrid = new();
    internal global::System.Windows.Controls.TextBlock IslandHealthYTop = new();
    internal global::System.Windows.Controls.TextBlock IslandHealthYMid = new();
    internal global::System.Windows.Controls.TextBlock IslandHealthYBot = new();
    /// <summary>
    /// A UniformGrid whose Rows and Columns stay at 0 derives them from its child count: columns
    /// are the ceiling of the square root of the count, and rows are the ceiling of the count over
    /// columns. With 7 children that gives 3 columns and 3 rows.
    /// </summary>
    internal global::System.Windows.Controls.Primitives.UniformGrid IslandHealthXAxisGrid = new();
    internal global::System.Windows.Controls.Grid IslandHealthSettingsView = new();
    internal global::System.Windows.Controls.Button IslandHealthGoalMinusBtn = new();
    internal global::System.Windows.Controls.TextBlock IslandHealthCfgGoalText = new();
    internal global::System.Windows.Controls.Button IslandHealthGoalPlusBtn = new();
    internal global::System.Windows.Controls.Button IslandHealthCupMinusBtn = new();
    internal global::System.Windows.Controls.TextBlock IslandHealthCfgCupText = new();
    internal global::System.Windows.Controls.Button IslandHealthCupPlusBtn = new();
    internal global::System.Windows.Controls.Button IslandHealthWaterIntMinusBtn = new();
    internal global::System.Windows.Controls.TextBlock IslandHealthCfgWaterIntText = new();
    internal global::System.Windows.Controls.Button IslandHealthWaterIntPlusBtn = new();
    internal global::System.Windows.Controls.Button IslandHealthStandIntMinusBtn = new();
    internal global::System.Windows.Controls.TextBlock IslandHealthCfgStandIntText = new();
    internal global::System.Windows.Controls.Button IslandHealthStandIntPlusBtn = new();
    /// <summary>
    /// A new TextBox starts with empty Text and AcceptsReturn false, so pressing Enter does not
    /// insert a line break unless that setting is changed.
    /// </summary>
    internal global::System.Windows.Controls.TextBox IslandHealthWaterTitleBox = new();
    internal global::System.Windows.Controls.TextBox IslandHealthWaterMsgBox = new();
    internal global::System.Windows.Controls.TextBox IslandHealthStandTitleBox = new();
    internal global::System.Windows.Controls.TextBox IslandHealthStandMsgBox = new();
    internal global::System.Windows.Controls.Button IslandHealthCfgPreviewBtn = new();
    internal global::System.Windows.Controls.Button IslandHealthCfgResetMsgBtn = new();
    internal global::System.Windows.Controls.Button IslandHealthCfgDoneBtn = new();
    internal global::System.Windows.Controls.Border PageShelf = new();
    internal global::System.Windows.Controls.StackPanel IslandShelfEmptyHint = new();
    internal global::System.Windows.Controls.ScrollViewer IslandShelfScroller = new();
    internal global::System.Windows.Controls.WrapPanel IslandShelfHost = new();
    internal global::System.Windows.Controls.Grid PageSystemMonitor = new();
    internal global::System.Windows.Controls.TextBlock IslandSysCpuText = new();
    internal global::System.Windows.Controls.TextBlock IslandSysCpuTempText = new();
    /// <summary>
    /// A new Polyline has an empty Points collection and no Stroke, so it stays invisible until
    /// both are given.
    /// </summary>
    internal global::System.Windows.Shapes.Polyline IslandSysCpuSparkline = new();
    internal global::System.Windows.Controls.Primitives.UniformGrid IslandSysCoreBarsGrid = new();
    internal global::System.Windows.Controls.TextBlock IslandSysRamText = new();
    internal global::System.Windows.Controls.TextBlock IslandSysRamPctText = new();
    internal global::System.Windows.Controls.ColumnDefinition IslandSysRamFillCol = new();
    internal global::System.Windows.Controls.ColumnDefinition IslandSysRamRestCol = new();
    internal global::System.Windows.Controls.TextBlock IslandSysDeviceCountText = new();
    internal global::System.Windows.Controls.Primitives.UniformGrid IslandSysDevicesHost = new();
    internal global::System.Windows.Controls.Button IslandSysSortCpuBtn = new();
    internal global::System.Windows.Controls.TextBlock IslandSysSortCpuText = new();
    internal global::System.Windows.Controls.Button IslandSysSortMemBtn = new();
    internal global::System.Windows.Controls.TextBlock IslandSysSortMemText = new();
    internal global::System.Windows.Controls.StackPanel IslandSysProcessList = new();
    internal global::System.Windows.Controls.Grid PageClipboard = new();
    internal global::System.Windows.Controls.TextBox IslandClipSearch = new();
    internal global::System.Windows.Controls.TextBlock IslandClipSearchHint = new();
    internal global::System.Windows.Controls.Button IslandClipSearchClearBtn = new();
    /// <summary>
    /// These four radio buttons have no GroupName and no shared parent here. WPF makes radio
    /// buttons exclusive by GroupName or by the panel that holds them, so checking one unchecks the
    /// others only once one of those applies.
    /// </summary>
    internal global::System.Windows.Controls.RadioButton IslandClipFilterAll = new();
    internal global::System.Windows.Controls.RadioButton IslandClipFilterText = new();
    internal global::System.Windows.Controls.RadioButton IslandClipFilterImg = new();
    internal global::System.Windows.Controls.RadioButton IslandClipFilterFile = new();
    internal global::System.Windows.Controls.Button IslandClipPauseBtn = new();
    internal global::System.Windows.Controls.TextBlock IslandClipPauseGlyph = new();
    internal global::System.Windows.Controls.Button IslandClipClearBtn = new();
    internal global::System.Windows.Controls.ListBox IslandClipList = new();
    internal global::System.Windows.Controls.StackPanel IslandClipEmpty = new();
    internal global::System.Windows.Controls.TextBlock IslandClipPreviewMeta = new();
    internal global::System.Windows.Controls.Button IslandClipDeleteBtn = new();
    internal global::System.Windows.Controls.Button IslandClipCopyBtn = new();
    internal global::System.Windows.Controls.TextBlock IslandClipCopyBtnText = new();
    internal global::System.Windows.Controls.TextBox IslandClipPreviewText = new();
    internal global::System.Windows.Controls.Border IslandClipPreviewImageWrap = new();
    /// <summary>
    /// An Image with no Source renders nothing and takes no size of its own.
    /// </summary>
    internal global::System.Windows.Controls.Image IslandClipPreviewImage = new();
    internal global::System.Windows.Controls.StackPanel IslandPagerDots = new();
    internal global::System.Windows.Controls.Button DotBtn0 = new();
    internal global::System.Windows.Controls.Border Dot0 = new();
    internal global::System.Windows.Controls.Button DotBtn1 = new();
    internal global::System.Windows.Controls.Border Dot1 = new();
    internal global::System.Windows.Controls.Button DotBtn2 = new();
    internal global::System.Windows.Controls.Border Dot2 = new();
    internal global::System.Windows.Controls.Button DotBtn3 = new();
    internal global::System.Windows.Controls.Border Dot3 = new();
    internal global::System.Windows.Controls.Button DotBtn4 = new();
    internal global::System.Windows.Controls.Border Dot4 = new();
    internal global::System.Windows.Controls.Button DotBtn5 = new();
    internal global::System.Windows.Controls.Border Dot5 = new();
    internal global::System.Windows.Controls.Button DotBtn6 = new();
    internal global::System.Windows.Controls.Border Dot6 = new();
    /// <summary>
    /// A Popup starts with IsOpen false and no Child. Opened fires when it is shown and Closed when
    /// it is hidden, and InitializeComponent routes both events of this popup and of
    /// ThemingCenterPopup to the same two handlers, so those handlers must check sender to know
    /// which popup moved.
    /// </summary>
    internal global::System.Windows.Controls.Primitives.Popup ControlCenterPopup = new();
    internal global::System.Windows.Controls.Border ControlCenterShell = new();
    internal global::System.Windows.Media.TranslateTransform CcShift = new();
    internal global::System.Windows.Controls.ScrollViewer CcScroller = new();
    internal global::System.Windows.Controls.StackPanel CcHost = new();
    internal global::System.Windows.Controls.StackPanel QuickSettingsHost = new();
    /// <summary>
    /// IsExpanded starts false. Expanded and Collapsed both go to OnCcExpanderChanged, so that
    /// handler reads IsExpanded to learn the direction, and subscribing raises neither event.
    /// </summary>
    internal global::System.Windows.Controls.Expander CcSystemExpander = new();
    internal global::System.Windows.Controls.TextBlock CpuText = new();
    internal global::System.Windows.Controls.TextBlock RamText = new();
    internal global::System.Windows.Controls.TextBlock BattText = new();
    /// <summary>
    /// Checked and Unchecked both go to one handler, which must read IsChecked to learn the new
    /// state. IsChecked starts false and IsThreeState false. Assigning IsChecked in code raises the
    /// handler just as a click does, but assigning null raises Indeterminate, which nothing
    /// subscribes, so that change reaches no handler.
    /// </summary>
    internal global::System.Windows.Controls.Primitives.ToggleButton TaskbarSwitch = new();
    internal global::System.Windows.Controls.Primitives.ToggleButton DesktopIconsSwitch = new();
    internal global::System.Windows.Controls.TextBlock CcDockSizeValue = new();
    /// <summary>
    /// Subscribing to ValueChanged does not raise it, so the handler does not run for the starting
    /// Value of 0. Any later change, whether from dragging or from an assignment in code after
    /// InitializeComponent, runs it.
    /// </summary>
    internal global::System.Windows.Controls.Slider CcDockSizeSlider = new();
    internal global::System.Windows.Controls.TextBlock CcLaunchpadSizeValue = new();
    internal global::System.Windows.Controls.Slider CcLaunchpadSizeSlider = new();
    internal global::System.Windows.Controls.TextBlock CcWidgetTextValue = new();
    internal global::System.Windows.Controls.Slider CcWidgetTextSlider = new();
    /// <summary>
    /// Each of these six buttons gets its own Click handler. CcPowerToggleBtn goes to
    /// OnTogglePowerPanel and QuickSnipButton to OnSnip, so handler names do not always match
    /// button names.
    /// </summary>
    internal global::System.Windows.Controls.Button OpenWidgetGalleryBtn = new();
    internal global::System.Windows.Controls.Button ToggleFileZoneBtn = new();
    internal global::System.Windows.Controls.Button OpenSettingsBtn = new();
    internal global::System.Windows.Controls.Button QuickSnipButton = new();
    internal global::System.Windows.Controls.Button CcExitBtn = new();
    internal global::System.Windows.Controls.Button CcPowerToggleBtn = new();
    internal global::System.Windows.Controls.TextBlock CcPowerToggleGlyph = new();
    internal global::System.Windows.Controls.TextBlock CcPowerToggleLabel = new();
    /// <summary>
    /// Shares OnPopupOpened and OnPopupClosed with ControlCenterPopup, so both popups open and
    /// close through the same code paths.
    /// </summary>
    internal global::System.Windows.Controls.Primitives.Popup ThemingCenterPopup = new();
    internal global::System.Windows.Controls.Border ThemingCenterShell = new();
    internal global::System.Windows.Controls.ScrollViewer ThemePopupScroll = new();
    /// <summary>
    /// The ComboBox starts with no items and SelectedIndex -1, so SelectionChanged cannot fire
    /// until items exist and a selection is made. Clearing the selection later raises it again with
    /// an empty AddedItems.
    /// </summary>
    internal global::System.Windows.Controls.ComboBox TopMaterialCombo = new();
    internal global::System.Windows.Controls.Button ExportThemeBtn = new();
    internal global::System.Windows.Controls.Button ImportThemeBtn = new();
    /// <summary>
    /// The three preset buttons share OnPresetCapsuleClick, so that handler learns which preset was
    /// pressed only from sender.
    /// </summary>
    internal global::System.Windows.Controls.Button PresetLiquidBtn = new();
    internal global::System.Windows.Controls.Border PillBdLiquid = new();
    internal global::System.Windows.Controls.Button PresetHyaliteBtn = new();
    internal global::System.Windows.Controls.Border PillBdHyalite = new();
    internal global::System.Windows.Controls.Button PresetPaletteBtn = new();
    internal global::System.Windows.Controls.Border PillBdPalette = new();
    /// <summary>
    /// Exactly eight buttons, each created by the array initializer, so no slot is null.
    /// InitializeComponent gives all eight the same Click handler, so OnPaletteColorClick can tell
    /// them apart only through sender.
    /// </summary>
    internal global::System.Windows.Controls.Button[] PaletteColorBtns =
    {
        new(), new(), new(), new(), new(), new(), new(), new()
    };
    internal global::System.Windows.Controls.TextBlock MaterialStateHint = new();
    internal global::System.Windows.Controls.TextBlock ThemeBlurValue = new();
    /// <summary>
    /// ValueChanged carries OldValue and NewValue in its arguments. An assignment that leaves Value
    /// unchanged, including one coerced back to the same number by Minimum or Maximum, raises
    /// nothing.
    /// </summary>
    internal global::System.Windows.Controls.Slider ThemeBlurSlider = new();
    internal global::System.Windows.Controls.TextBlock WorkbenchBlurValue = new();
    internal global::System.Windows.Controls.Slider WorkbenchBlurSlider = new();
    internal global::System.Windows.Controls.TextBlock ThemeOpacityValue = new();
    internal global::System.Windows.Controls.Slider ThemeOpacitySlider = new();
    internal global::System.Windows.Controls.TextBlock GlassShineValue = new();
    internal global::System.Windows.Controls.Slider GlassShineSlider = new();
    internal global::System.Windows.Controls.Button OpenGlassStudioBtn = new();
    /// <summary>
    /// Checked and Unchecked both run OnFollowSystemChecked, so despite its name that handler also
    /// runs when the switch is turned off and must read IsChecked.
    /// </summary>
    internal global::System.Windows.Controls.Primitives.ToggleButton FollowSystemSwitch = new();
    /// <summary>
    /// Only Checked is subscribed for these radios, so OnBackdropChanged runs when one becomes
    /// checked and never when one is cleared. When a selection moves from one radio to the other,
    /// the handler runs once, for the newly checked radio.
    /// </summary>
    internal global::System.Windows.Controls.RadioButton BackdropAcrylicRadio = new();
    internal global::System.Windows.Controls.RadioButton BackdropMicaAltRadio = new();

    /// <summary>
    /// Only subscribes handlers; it builds no element and loads no markup. Each += adds another
    /// subscription, so a second call would make every handler run twice per event, which means it
    /// must be called only once per window.
    /// </summary>
    public void InitializeComponent()
    {
        ControlCenterPopup.Opened += OnPopupOpened;
        ControlCenterPopup.Closed += OnPopupClosed;

        CcSystemExpander.Expanded += OnCcExpanderChanged;
        CcSystemExpander.Collapsed += OnCcExpanderChanged;

        TaskbarSwitch.Checked += OnTaskbarToggled;
        TaskbarSwitch.Unchecked += OnTaskbarToggled;

        DesktopIconsSwitch.Checked += OnDesktopIconsToggled;
        DesktopIconsSwitch.Unchecked += OnDesktopIconsToggled;

        CcDockSizeSlider.ValueChanged += OnCcDockSizeChanged;
        CcLaunchpadSizeSlider.ValueChanged += OnCcLaunchpadSizeChanged;
        CcWidgetTextSlider.ValueChanged += OnCcWidgetTextChanged;

        OpenWidgetGalleryBtn.Click += OnOpenWidgetGallery;
        ToggleFileZoneBtn.Click += OnToggleFileZone;
        OpenSettingsBtn.Click += OnOpenSettings;
        QuickSnipButton.Click += OnSnip;
        CcExitBtn.Click += OnExitApp;
        CcPowerToggleBtn.Click += OnTogglePowerPanel;

        ThemingCenterPopup.Opened += OnPopupOpened;
        ThemingCenterPopup.Closed += OnPopupClosed;

        TopMaterialCombo.SelectionChanged += OnTopMaterialChanged;

        ExportThemeBtn.Click += OnExportThemeClick;
        ImportThemeBtn.Click += OnImportThemeClick;

        PresetLiquidBtn.Click += OnPresetCapsuleClick;
        PresetHyaliteBtn.Click += OnPresetCapsuleClick;
        PresetPaletteBtn.Click += OnPresetCapsuleClick;

        foreach (var paletteColorBtn in PaletteColorBtns)
        {
            paletteColorBtn.Click += OnPaletteColorClick;
        }

        ThemeBlurSlider.ValueChanged += OnThemeBlurChanged;
        WorkbenchBlurSlider.ValueChanged += OnWorkbenchBlurChanged;
        ThemeOpacitySlider.ValueChanged += OnThemeOpacitySliderChanged;
        GlassShineSlider.ValueChanged += OnGlassShineSliderChanged;

        OpenGlassStudioBtn.Click += OnOpenGlassStudioClick;

        FollowSystemSwitch.Checked += OnFollowSystemChecked;
        FollowSystemSwitch.Unchecked += OnFollowSystemChecked;

        BackdropAcrylicRadio.Checked += OnBackdropChanged;
        BackdropMicaAltRadio.Checked += OnBackdropChanged;
    }
}
