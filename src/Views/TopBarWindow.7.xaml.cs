/*
 * Connects the top bar window's markup to its code. The XAML loader calls Connect once for each
 * numbered element, passing the element's id and the object it just built. The switch stores that
 * object in the matching field, attaches event handlers, or does both. The fields cover a compact
 * island strip, a toast, an expanded panel with seven pages and pager dots, and two popups: a
 * control center and a theming center. Ids 1 to 243 only store references; handlers are attached
 * only from the control center popup (id 244) onward. Each id and cast must match the markup
 * exactly, so adding, removing or retyping a named element changes both together.
 */
using System.Windows;

namespace SydaFen.Views;

public partial class TopBarWindow : Window, System.Windows.Markup.IComponentConnector  {
    /// <summary>
    /// DebuggerNonUserCode makes the debugger step over this method by default.
    /// EditorBrowsable(Never) below keeps it out of editor completion lists, so neither stepping
    /// nor autocomplete lands here while working on the window's own logic.
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.30.0")]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
        // Each case does its work and returns at once, so one call touches at most one element.
        // Example: connectionId 7 arrives with a TextBlock, which ends up in ClockText. Connection
        // 254 arrives with a Button, which is stored in QuickWidgetsButton and gets
        // OnOpenWidgetGallery on Click. The ids run without gaps from 1 to 323; anything else
        // falls to default.
        switch (connectionId)
        {
        // Ids 1 and 2 are the bar's outer Border and inner Grid. Until its case runs, nothing here
        // has assigned a field. Code that runs during loading, before the loader reaches an id,
        // must not assume that id's field is set.
        case 1:
            this.Bar = ((System.Windows.Controls.Border)(target));
            return;
        case 2:
            this.BarHost = ((System.Windows.Controls.Grid)(target));
            return;
        // Ids 3 to 14 make up the compact island. There is an idle group (status halo and dot,
        // clock), a battery group (fill Border, bolt glyph, text) and a weather group (glyph,
        // temperature). Each part gets its own field, so code reaches any of them directly instead
        // of searching the visual tree.
        case 3:
            this.IslandCompactPanel = ((System.Windows.Controls.Grid)(target));
            return;
        case 4:
            this.IslandCompactIdlePanel = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 5:
            this.IslandStatusHalo = ((System.Windows.Shapes.Ellipse)(target));
            return;
        case 6:
            this.IslandStatusDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
        case 7:
            this.ClockText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 8:
            this.IslandCompactBattery = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 9:
            // IslandBatteryFill is typed Border, not a Shape. Code that drives it works with
            // FrameworkElement and Border members such as Width or Background, not Shape members
            // like Fill.
            this.IslandBatteryFill = ((System.Windows.Controls.Border)(target));
            return;
        case 10:
            this.IslandBatteryBolt = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 11:
            this.IslandBatteryText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 12:
            this.IslandCompactWeather = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 13:
            this.IslandWeatherGlyph = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 14:
            this.IslandWeatherTemp = ((System.Windows.Controls.TextBlock)(target));
            return;
        // Ids 15 to 23 are the first equalizer: a StackPanel and four Rectangle bars. Each bar's
        // id is directly followed by its ScaleTransform's id, for example 16 then 17 for bar 1 and
        // 22 then 23 for bar 4. Adding a bar therefore takes two new ids. Holding the transform in
        // its own field lets code change the scale without fetching and casting it from the
        // Rectangle.
        case 15:
            this.IslandEqualizer = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 16:
            this.EqBar1 = ((System.Windows.Shapes.Rectangle)(target));
            return;
        case 17:
            this.EqBarScale1 = ((System.Windows.Media.ScaleTransform)(target));
            return;
        case 18:
            this.EqBar2 = ((System.Windows.Shapes.Rectangle)(target));
            return;
        case 19:
            this.EqBarScale2 = ((System.Windows.Media.ScaleTransform)(target));
            return;
        case 20:
            this.EqBar3 = ((System.Windows.Shapes.Rectangle)(target));
            return;
        case 21:
            this.EqBarScale3 = ((System.Windows.Media.ScaleTransform)(target));
            return;
        case 22:
            this.EqBar4 = ((System.Windows.Shapes.Rectangle)(target));
            return;
        case 23:
            this.EqBarScale4 = ((System.Windows.Media.ScaleTransform)(target));
            return;
        // Ids 24 to 27 hold the compact pomodoro view: its panel, a tomato icon Grid, a break dot
        // Ellipse and the timer text. Ids 45 to 47 repeat the same icon, dot and text trio inside
        // IslandCompactLyricPomo. These are two separate sets of objects, so setting one set
        // leaves the other as it was.
        case 24:
            this.IslandCompactPomodoro = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 25:
            this.IslandCompactTomatoIcon = ((System.Windows.Controls.Grid)(target));
            return;
        case 26:
            this.IslandCompactBreakDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
        case 27:
            this.IslandCompactPomoText = ((System.Windows.Controls.TextBlock)(target));
            return;
        // Ids 28 to 32 form the compact lyric panel: a note glyph, a cover Image, the lyric text
        // and a TranslateTransform. Setting the transform's X or Y offsets whatever element it is
        // attached to. Its id 32 directly follows the lyric text's id 31.
        case 28:
            this.IslandCompactLyricPanel = ((System.Windows.Controls.Grid)(target));
            return;
        case 29:
            this.IslandCompactNoteGlyph = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 30:
            this.IslandCompactCoverImage = ((System.Windows.Controls.Image)(target));
            return;
        case 31:
            this.IslandCompactLyricText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 32:
            this.IslandCompactLyricShift = ((System.Windows.Media.TranslateTransform)(target));
            return;
        // Ids 33 to 43 are a second equalizer with five bars instead of four, paired the same way:
        // CompactEq5 is 42 and CompactEqScale5 is 43. The three equalizers have four bars (16 to
        // 23), five (here) and three (68 to 73). Code looping over bars cannot use one count for
        // all of them.
        case 33:
            this.IslandCompactEq = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 34:
            this.CompactEq1 = ((System.Windows.Shapes.Rectangle)(target));
            return;
        case 35:
            this.CompactEqScale1 = ((System.Windows.Media.ScaleTransform)(target));
            return;
        case 36:
            this.CompactEq2 = ((System.Windows.Shapes.Rectangle)(target));
            return;
        case 37:
            this.CompactEqScale2 = ((System.Windows.Media.ScaleTransform)(target));
            return;
        case 38:
            this.CompactEq3 = ((System.Windows.Shapes.Rectangle)(target));
            return;
        case 39:
            this.CompactEqScale3 = ((System.Windows.Media.ScaleTransform)(target));
            return;
        case 40:
            this.CompactEq4 = ((System.Windows.Shapes.Rectangle)(target));
            return;
        case 41:
            this.CompactEqScale4 = ((System.Windows.Media.ScaleTransform)(target));
            return;
        case 42:
            this.CompactEq5 = ((System.Windows.Shapes.Rectangle)(target));
            return;
        case 43:
            this.CompactEqScale5 = ((System.Windows.Media.ScaleTransform)(target));
            return;
        case 44:
            // IslandCompactLyricPomo is a Border, unlike the StackPanel used for the plain compact
            // pomodoro at id 24. Id 48 adds a meta TextBlock after its pomodoro trio.
            this.IslandCompactLyricPomo = ((System.Windows.Controls.Border)(target));
            return;
        case 45:
            this.IslandCompactLyricTomatoIcon = ((System.Windows.Controls.Grid)(target));
            return;
        case 46:
            this.IslandCompactLyricBreakDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
        case 47:
            this.IslandCompactLyricPomoText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 48:
            this.IslandCompactLyricMetaText = ((System.Windows.Controls.TextBlock)(target));
            return;
        // Ids 49 to 52 are the toast: a Grid with glyph, title and subtitle TextBlocks. Only the
        // references are kept here; showing, hiding and filling the toast is left to code that
        // uses them.
        case 49:
            this.IslandToastPanel = ((System.Windows.Controls.Grid)(target));
            return;
        case 50:
            this.IslandToastGlyph = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 51:
            this.IslandToastTitle = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 52:
            this.IslandToastSubtitle = ((System.Windows.Controls.TextBlock)(target));
            return;
        // Ids 53 to 58 start the expanded panel: the root Grid, a header Grid, a module pill
        // Border with its glyph, the page title and a page action Button. Like every button with
        // an id below 244, the action button gets no Click handler in this method; only its
        // reference is stored.
        case 53:
            this.IslandExpandedPanel = ((System.Windows.Controls.Grid)(target));
            return;
        case 54:
            this.IslandExpandedHeader = ((System.Windows.Controls.Grid)(target));
            return;
        case 55:
            this.IslandModulePill = ((System.Windows.Controls.Border)(target));
            return;
        case 56:
            this.IslandModuleGlyph = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 57:
            this.IslandPageTitle = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 58:
            this.IslandPageActionBtn = ((System.Windows.Controls.Button)(target));
            return;
        // Ids 59 to 61 are the health mode pill and its water and stand tab buttons. They fall
        // among the header ids, well before the health page itself at 145. Code that switches
        // health modes has controls in two places.
        case 59:
            this.IslandHealthModePill = ((System.Windows.Controls.Border)(target));
            return;
        case 60:
            this.IslandHealthWaterTabBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 61:
            this.IslandHealthStandTabBtn = ((System.Windows.Controls.Button)(target));
            return;
        // Ids 62 to 73 cover the header dot, the date, a header clock, the header battery and a
        // three-bar equalizer. IslandHeaderClock is a different TextBlock from ClockText at id 7.
        // Showing the same time in both takes two separate assignments.
        case 62:
            this.IslandHeaderDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
        case 63:
            this.DateText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 64:
            this.IslandHeaderClock = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 65:
            this.IslandHeaderBattery = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 66:
            this.IslandHeaderBatteryText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 67:
            this.IslandHeaderEq = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 68:
            this.HeadEq1 = ((System.Windows.Shapes.Rectangle)(target));
            return;
        case 69:
            this.HeadEqScale1 = ((System.Windows.Media.ScaleTransform)(target));
            return;
        case 70:
            this.HeadEq2 = ((System.Windows.Shapes.Rectangle)(target));
            return;
        case 71:
            this.HeadEqScale2 = ((System.Windows.Media.ScaleTransform)(target));
            return;
        case 72:
            this.HeadEq3 = ((System.Windows.Shapes.Rectangle)(target));
            return;
        case 73:
            this.HeadEqScale3 = ((System.Windows.Media.ScaleTransform)(target));
            return;
        // Ids 74 to 76 are the pin button, its glyph and the settings button. The glyph has its
        // own field, so code can swap the pin icon's text without replacing the button's content.
        case 74:
            this.IslandPinBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 75:
            this.IslandPinGlyph = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 76:
            this.IslandSettingsBtn = ((System.Windows.Controls.Button)(target));
            return;
        // Ids 77 and 78 are ColumnDefinitions, which have no visual of their own. Their useful
        // members are Width, MinWidth and MaxWidth, so holding them lets code resize the stage's
        // side columns directly. Ids 79 and 80 are the previous and next page buttons.
        case 77:
            this.IslandStageLeftCol = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
        case 78:
            this.IslandStageRightCol = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
        case 79:
            this.IslandPrevPageBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 80:
            this.IslandNextPageBtn = ((System.Windows.Controls.Button)(target));
            return;
        // Ids 81 and 82 are the page stage Grid and its TranslateTransform. Seven page roots
        // follow: PageMusic 83, PagePomodoro 121, PageTodo 135, PageHealth 145, PageShelf 192,
        // PageSystemMonitor 196 and PageClipboard 209. That count matches the seven pager dot
        // pairs at 230 to 243.
        case 81:
            this.IslandPageStage = ((System.Windows.Controls.Grid)(target));
            return;
        case 82:
            this.IslandPageStageShift = ((System.Windows.Media.TranslateTransform)(target));
            return;
        // Ids 83 to 85 are the music page root plus two separate Grids, an idle view and an active
        // view. Each has its own field, so code can act on either one alone.
        case 83:
            this.PageMusic = ((System.Windows.Controls.Grid)(target));
            return;
        case 84:
            this.IslandMusicIdleView = ((System.Windows.Controls.Grid)(target));
            return;
        case 85:
            this.IslandMusicActiveGrid = ((System.Windows.Controls.Grid)(target));
            return;
        // Ids 86 to 89 are the cover Border with its ScaleTransform, a fallback TextBlock and the
        // cover Image. The fallback and the image are distinct elements with distinct fields.
        case 86:
            this.IslandMediaCoverBorder = ((System.Windows.Controls.Border)(target));
            return;
        case 87:
            this.IslandMediaCoverScale = ((System.Windows.Media.ScaleTransform)(target));
            return;
        case 88:
            this.IslandMediaCoverFallback = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 89:
            this.IslandMediaCoverImage = ((System.Windows.Controls.Image)(target));
            return;
        case 90:
            this.IslandMediaTitle = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 91:
            this.IslandMediaArtist = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 92:
            // Ids 92 to 95 are a host Grid around the Slider plus the elapsed and remaining time
            // text. The Slider gets no ValueChanged handler here, unlike the theme sliders at 313
            // to 319. Any response to dragging it is not wired in this method.
            this.IslandMediaSliderHost = ((System.Windows.Controls.Grid)(target));
            return;
        case 93:
            this.IslandMediaSlider = ((System.Windows.Controls.Slider)(target));
            return;
        case 94:
            this.IslandMediaElapsed = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 95:
            this.IslandMediaRemain = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 96:
            // Ids 96 to 99 are the previous, current and next lyric lines. A TranslateTransform
            // (98) follows the current line's id, so only that line has a transform field of its
            // own.
            this.IslandLyricPrev = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 97:
            this.IslandLyricCurrent = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 98:
            this.IslandLyricCurrentShift = ((System.Windows.Media.TranslateTransform)(target));
            return;
        case 99:
            this.IslandLyricNext = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 100:
            // Ids 100 to 111 are the desktop lyrics, play mode, playlist, previous, play, next,
            // inline lyrics toggle and lyrics settings buttons. Interleaved with them are glyph
            // and label TextBlocks, so code can change a button's icon or text without touching
            // the Button.
            this.IslandDesktopLyricsBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 101:
            this.IslandPlayModeBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 102:
            this.IslandPlayModeGlyph = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 103:
            this.IslandPlaylistBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 104:
            this.IslandPlaylistBtnLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 105:
            this.IslandPrevBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 106:
            this.IslandPlayBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 107:
            this.IslandPlayGlyph = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 108:
            this.IslandNextBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 109:
            this.IslandInlineLyricsToggleBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 110:
            this.IslandInlineLyricsText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 111:
            this.IslandLyricsSettingsBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 112:
            // Ids 112 to 120 are the playlist panel: a divider, a viewport with a halo and a floor
            // beam, a strip StackPanel and an empty-list TextBlock. It has two
            // TranslateTransforms, IslandPlaylistPanelShift (113) and IslandPlaylistStripShift
            // (119). They are different objects, so moving one leaves the other unchanged.
            this.IslandMusicPlaylistPanel = ((System.Windows.Controls.Grid)(target));
            return;
        case 113:
            this.IslandPlaylistPanelShift = ((System.Windows.Media.TranslateTransform)(target));
            return;
        case 114:
            this.IslandPlaylistDividerRect = ((System.Windows.Shapes.Rectangle)(target));
            return;
        case 115:
            this.IslandPlaylistViewport = ((System.Windows.Controls.Grid)(target));
            return;
        case 116:
            this.IslandPlaylistCenterHalo = ((System.Windows.Shapes.Ellipse)(target));
            return;
        case 117:
            this.IslandPlaylistStageFloorBeam = ((System.Windows.Controls.Border)(target));
            return;
        case 118:
            this.IslandPlaylistStrip = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 119:
            this.IslandPlaylistStripShift = ((System.Windows.Media.TranslateTransform)(target));
            return;
        case 120:
            this.IslandPlaylistEmptyText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 121:
            // Ids 121 to 134 are the pomodoro page. IslandPomoRingArc is a Shapes.Path, whose
            // outline comes from its Data geometry; changing the arc means setting that geometry.
            // The reset, focus, toggle and break buttons each come with label or glyph TextBlocks
            // that have their own fields.
            this.PagePomodoro = ((System.Windows.Controls.Grid)(target));
            return;
        case 122:
            this.IslandPomoRingArc = ((System.Windows.Shapes.Path)(target));
            return;
        case 123:
            this.IslandPomoRingGlyph = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 124:
            this.IslandPomoModeTag = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 125:
            this.IslandPomoTimerText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 126:
            this.IslandPomoResetBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 127:
            this.IslandPomoSubtitle = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 128:
            this.IslandPomoFocusBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 129:
            this.IslandPomoFocusLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 130:
            this.IslandPomoToggleBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 131:
            this.IslandPomoPlayGlyph = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 132:
            this.IslandPomoToggleLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 133:
            this.IslandPomoBreakBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 134:
            this.IslandPomoBreakLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 135:
            this.PageTodo = ((System.Windows.Controls.Grid)(target));
            return;
        case 136:
            this.IslandTodoCountText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 137:
            this.IslandTodoProgressBar = ((System.Windows.Controls.Border)(target));
            return;
        case 138:
            this.IslandTodoAddBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 139:
            this.IslandTodoOpenHubBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 140:
            this.IslandTodoInputRow = ((System.Windows.Controls.Grid)(target));
            return;
        case 141:
            this.IslandTodoInput = ((System.Windows.Controls.TextBox)(target));
            return;
        case 142:
            this.IslandTodoSubmitBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 143:
            this.IslandTodoScroller = ((System.Windows.Controls.ScrollViewer)(target));
            return;
        case 144:
            this.IslandTodoListHost = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 145:
            // Ids 145 to 171 are the health page's main view. It holds value and unit text and a
            // bell control made of a Button, track and knob Borders and a glyph. It also has a
            // three-part status line (prefix, highlight, suffix), a progress track, the primary
            // and secondary buttons and a chart.
            this.PageHealth = ((System.Windows.Controls.Grid)(target));
            return;
        case 146:
            this.IslandHealthMainView = ((System.Windows.Controls.Grid)(target));
            return;
        case 147:
            this.IslandHealthPrimaryValue = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 148:
            this.IslandHealthPrimaryUnit = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 149:
            this.IslandHealthBellBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 150:
            this.IslandHealthBellTrack = ((System.Windows.Controls.Border)(target));
            return;
        case 151:
            this.IslandHealthBellKnob = ((System.Windows.Controls.Border)(target));
            return;
        case 152:
            this.IslandHealthBellGlyph = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 153:
            this.IslandHealthStatusPrefix = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 154:
            this.IslandHealthStatusHighlight = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 155:
            this.IslandHealthStatusSuffix = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 156:
            this.IslandHealthProgressTrack = ((System.Windows.Controls.Border)(target));
            return;
        case 157:
            // The progress bar is two ColumnDefinitions (157, 158) plus a fill Border. If both
            // columns are star-sized in one Grid, widths of 3* and 7* give the fill 30% of the
            // track. The same fill and rest column pair appears for RAM at ids 207 and 208.
            this.IslandHealthProgressFillCol = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
        case 158:
            this.IslandHealthProgressRestCol = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
        case 159:
            this.IslandHealthProgressFill = ((System.Windows.Controls.Border)(target));
            return;
        case 160:
            this.IslandHealthPrimaryBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 161:
            // IslandHealthPrimaryDroplet (a Path) and IslandHealthPrimaryStandGlyph (a TextBlock)
            // both fall between the primary button (160) and its text (163). That places both
            // icons within that button's content.
            this.IslandHealthPrimaryDroplet = ((System.Windows.Shapes.Path)(target));
            return;
        case 162:
            this.IslandHealthPrimaryStandGlyph = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 163:
            this.IslandHealthPrimaryBtnText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 164:
            this.IslandHealthConfigBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 165:
            this.IslandHealthSecondaryBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 166:
            this.IslandHealthSecondaryBtnText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 167:
            // The chart holds a bars Grid, three y-axis labels (top, middle, bottom) and an x-axis
            // UniformGrid. UniformGrid gives every child an equal cell, so labels added as
            // children are spaced evenly without column definitions.
            this.IslandHealthChartBarsGrid = ((System.Windows.Controls.Grid)(target));
            return;
        case 168:
            this.IslandHealthYTop = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 169:
            this.IslandHealthYMid = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 170:
            this.IslandHealthYBot = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 171:
            this.IslandHealthXAxisGrid = ((System.Windows.Controls.Primitives.UniformGrid)(target));
            return;
        case 172:
            // Ids 172 to 191 are the health settings view. It has four minus, value and plus
            // triples: goal 173 to 175, cup 176 to 178, water interval 179 to 181 and stand
            // interval 182 to 184. Four TextBoxes hold the water and stand titles and messages,
            // followed by preview, reset and done buttons. None of these buttons gets a handler in
            // this method.
            this.IslandHealthSettingsView = ((System.Windows.Controls.Grid)(target));
            return;
        case 173:
            this.IslandHealthGoalMinusBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 174:
            this.IslandHealthCfgGoalText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 175:
            this.IslandHealthGoalPlusBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 176:
            this.IslandHealthCupMinusBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 177:
            this.IslandHealthCfgCupText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 178:
            this.IslandHealthCupPlusBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 179:
            this.IslandHealthWaterIntMinusBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 180:
            this.IslandHealthCfgWaterIntText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 181:
            this.IslandHealthWaterIntPlusBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 182:
            this.IslandHealthStandIntMinusBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 183:
            this.IslandHealthCfgStandIntText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 184:
            this.IslandHealthStandIntPlusBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 185:
            this.IslandHealthWaterTitleBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 186:
            this.IslandHealthWaterMsgBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 187:
            this.IslandHealthStandTitleBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 188:
            this.IslandHealthStandMsgBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 189:
            this.IslandHealthCfgPreviewBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 190:
            this.IslandHealthCfgResetMsgBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 191:
            this.IslandHealthCfgDoneBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 192:
            // PageShelf is a Border, while every other page root is a Grid. Code that treats the
            // pages as a group needs a shared base type such as FrameworkElement. The WrapPanel
            // host at 195 lays children out left to right by default and starts a new row when
            // width runs out.
            this.PageShelf = ((System.Windows.Controls.Border)(target));
            return;
        case 193:
            this.IslandShelfEmptyHint = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 194:
            this.IslandShelfScroller = ((System.Windows.Controls.ScrollViewer)(target));
            return;
        case 195:
            this.IslandShelfHost = ((System.Windows.Controls.WrapPanel)(target));
            return;
        case 196:
            // Ids 196 to 208 are the system monitor. It has a CPU column, card, arc Path, usage
            // and temperature text, and a devices ScrollViewer over a UniformGrid host. RAM and
            // network text, the RAM percentage and the RAM fill and rest column pair complete it.
            this.PageSystemMonitor = ((System.Windows.Controls.Grid)(target));
            return;
        case 197:
            this.IslandSysCpuCol = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
        case 198:
            this.IslandSysCpuCard = ((System.Windows.Controls.Border)(target));
            return;
        case 199:
            this.IslandSysCpuArc = ((System.Windows.Shapes.Path)(target));
            return;
        case 200:
            this.IslandSysCpuText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 201:
            this.IslandSysCpuTempText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 202:
            this.IslandSysDevicesScroller = ((System.Windows.Controls.ScrollViewer)(target));
            return;
        case 203:
            this.IslandSysDevicesHost = ((System.Windows.Controls.Primitives.UniformGrid)(target));
            return;
        case 204:
            this.IslandSysRamText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 205:
            this.IslandSysNetText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 206:
            this.IslandSysRamPctText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 207:
            this.IslandSysRamFillCol = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
        case 208:
            this.IslandSysRamRestCol = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
        case 209:
            // Ids 209 to 228 are the clipboard page. It has a search TextBox with hint and clear
            // button, four filter RadioButtons, pause and clear buttons, a ListBox, an empty
            // state, preview meta, delete and copy buttons, and text and image previews. The
            // filter radios get no Checked handler here, unlike the backdrop radios at 322 and
            // 323.
            this.PageClipboard = ((System.Windows.Controls.Grid)(target));
            return;
        case 210:
            this.IslandClipSearch = ((System.Windows.Controls.TextBox)(target));
            return;
        case 211:
            this.IslandClipSearchHint = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 212:
            this.IslandClipSearchClearBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 213:
            this.IslandClipFilterAll = ((System.Windows.Controls.RadioButton)(target));
            return;
        case 214:
            this.IslandClipFilterText = ((System.Windows.Controls.RadioButton)(target));
            return;
        case 215:
            this.IslandClipFilterImg = ((System.Windows.Controls.RadioButton)(target));
            return;
        case 216:
            this.IslandClipFilterFile = ((System.Windows.Controls.RadioButton)(target));
            return;
        case 217:
            this.IslandClipPauseBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 218:
            this.IslandClipPauseGlyph = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 219:
            this.IslandClipClearBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 220:
            this.IslandClipList = ((System.Windows.Controls.ListBox)(target));
            return;
        case 221:
            this.IslandClipEmpty = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 222:
            this.IslandClipPreviewMeta = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 223:
            this.IslandClipDeleteBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 224:
            this.IslandClipCopyBtn = ((System.Windows.Controls.Button)(target));
            return;
        case 225:
            this.IslandClipCopyBtnText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 226:
            this.IslandClipPreviewText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 227:
            this.IslandClipPreviewImageWrap = ((System.Windows.Controls.Border)(target));
            return;
        case 228:
            this.IslandClipPreviewImage = ((System.Windows.Controls.Image)(target));
            return;
        case 229:
            // Ids 229 to 243 are the pager dot panel and seven Button and Border pairs. Each
            // DotBtnN is directly followed by its DotN: 230 and 231 for index 0, 242 and 243 for
            // index 6. None of the dot buttons gets a Click handler in this method.
            this.IslandPagerDots = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 230:
            this.DotBtn0 = ((System.Windows.Controls.Button)(target));
            return;
        case 231:
            this.Dot0 = ((System.Windows.Controls.Border)(target));
            return;
        case 232:
            this.DotBtn1 = ((System.Windows.Controls.Button)(target));
            return;
        case 233:
            this.Dot1 = ((System.Windows.Controls.Border)(target));
            return;
        case 234:
            this.DotBtn2 = ((System.Windows.Controls.Button)(target));
            return;
        case 235:
            this.Dot2 = ((System.Windows.Controls.Border)(target));
            return;
        case 236:
            this.DotBtn3 = ((System.Windows.Controls.Button)(target));
            return;
        case 237:
            this.Dot3 = ((System.Windows.Controls.Border)(target));
            return;
        case 238:
            this.DotBtn4 = ((System.Windows.Controls.Button)(target));
            return;
        case 239:
            this.Dot4 = ((System.Windows.Controls.Border)(target));
            return;
        case 240:
            this.DotBtn5 = ((System.Windows.Controls.Button)(target));
            return;
        case 241:
            this.Dot5 = ((System.Windows.Controls.Border)(target));
            return;
        case 242:
            this.DotBtn6 = ((System.Windows.Controls.Button)(target));
            return;
        case 243:
            this.Dot6 = ((System.Windows.Controls.Border)(target));
            return;
        // First case that attaches handlers. ThemingCenterPopup at 277 uses the same OnPopupOpened
        // and OnPopupClosed, so these handlers serve both popups and can tell them apart only by
        // sender. Opening and then closing the control center calls OnPopupOpened and then
        // OnPopupClosed, once each.
        case 244:
            this.ControlCenterPopup = ((System.Windows.Controls.Primitives.Popup)(target));
            this.ControlCenterPopup.Opened += new System.EventHandler(this.OnPopupOpened);
            this.ControlCenterPopup.Closed += new System.EventHandler(this.OnPopupClosed);
            return;
        case 245:
            // Ids 245 to 249 are the control center's shell Border, a TranslateTransform, the main
            // view Grid and a ScrollViewer around the host StackPanel. CcPowerView at 276 is a
            // second, separate ScrollViewer.
            this.ControlCenterShell = ((System.Windows.Controls.Border)(target));
            return;
        case 246:
            this.CcShift = ((System.Windows.Media.TranslateTransform)(target));
            return;
        case 247:
            this.CcMainView = ((System.Windows.Controls.Grid)(target));
            return;
        case 248:
            this.CcScroller = ((System.Windows.Controls.ScrollViewer)(target));
            return;
        case 249:
            this.CcHost = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 250:
            // CpuText, RamText and BattText are separate from the system monitor's
            // IslandSysCpuText and IslandSysRamText (200, 204). Each display is updated through
            // its own fields.
            this.CpuText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 251:
            this.RamText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 252:
            this.CcBattCluster = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 253:
            this.BattText = ((System.Windows.Controls.TextBlock)(target));
            return;
        // The four quick buttons each get their own Click handler. Because each is also stored,
        // code can still reach the same Button through its field, for example to change IsEnabled.
        case 254:
            this.QuickWidgetsButton = ((System.Windows.Controls.Button)(target));
            this.QuickWidgetsButton.Click += new System.Windows.RoutedEventHandler(this.OnOpenWidgetGallery);
            return;
        case 255:
            this.QuickSnipButton = ((System.Windows.Controls.Button)(target));
            this.QuickSnipButton.Click += new System.Windows.RoutedEventHandler(this.OnSnip);
            return;
        case 256:
            this.QuickWorkbenchButton = ((System.Windows.Controls.Button)(target));
            this.QuickWorkbenchButton.Click += new System.Windows.RoutedEventHandler(this.OnOpenToolbox);
            return;
        case 257:
            this.QuickSettingsButton = ((System.Windows.Controls.Button)(target));
            this.QuickSettingsButton.Click += new System.Windows.RoutedEventHandler(this.OnOpenSettings);
            return;
        case 258:
            this.QuickSettingsHost = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 259:
            // Each switch sends both Checked and Unchecked to one handler, so the handler runs on
            // every flip and must read IsChecked to learn the new state. Example: turning
            // TaskbarSwitch on calls OnTaskbarToggled with IsChecked true; turning it off calls it
            // again with IsChecked false. Setting IsChecked from code raises the same events, so
            // syncing a switch to a stored setting also runs its handler.
            this.TaskbarSwitch = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            this.TaskbarSwitch.Checked += new System.Windows.RoutedEventHandler(this.OnTaskbarToggled);
            this.TaskbarSwitch.Unchecked += new System.Windows.RoutedEventHandler(this.OnTaskbarToggled);
            return;
        case 260:
            this.DesktopIconsSwitch = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            this.DesktopIconsSwitch.Checked += new System.Windows.RoutedEventHandler(this.OnDesktopIconsToggled);
            this.DesktopIconsSwitch.Unchecked += new System.Windows.RoutedEventHandler(this.OnDesktopIconsToggled);
            return;
        case 261:
            this.FileZoneSwitch = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            this.FileZoneSwitch.Checked += new System.Windows.RoutedEventHandler(this.OnFileZoneToggled);
            this.FileZoneSwitch.Unchecked += new System.Windows.RoutedEventHandler(this.OnFileZoneToggled);
            return;
        // The three CapsuleSlider controls come from SydaFen.Views.ControlCenter and get no event
        // here. The target must be a CapsuleSlider or a type derived from it for the cast to
        // succeed.
        case 262:
            this.CcDockSizeSlider = ((SydaFen.Views.ControlCenter.CapsuleSlider)(target));
            return;
        case 263:
            this.CcLaunchpadSizeSlider = ((SydaFen.Views.ControlCenter.CapsuleSlider)(target));
            return;
        case 264:
            this.CcWidgetBlurSlider = ((SydaFen.Views.ControlCenter.CapsuleSlider)(target));
            return;
        case 265:
            this.CcAccentDots = ((System.Windows.Controls.StackPanel)(target));
            return;
        // Ids 266 to 271 are six accent buttons with no fields; each only gets OnAccentColorClick.
        // The handler has no field to compare against, so it must work out the chosen color from
        // its sender. The same handler also serves the six theming accent buttons at 291 to 301,
        // twelve buttons in all.
        case 266:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAccentColorClick);
            return;
        case 267:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAccentColorClick);
            return;
        case 268:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAccentColorClick);
            return;
        case 269:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAccentColorClick);
            return;
        case 270:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAccentColorClick);
            return;
        case 271:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAccentColorClick);
            return;
        // OnTogglePowerPanel runs once per click. The glyph (273) and label (274) are stored next
        // to the button, so code can change its icon and text when the panel state changes.
        case 272:
            this.CcPowerToggleBtn = ((System.Windows.Controls.Button)(target));
            this.CcPowerToggleBtn.Click += new System.Windows.RoutedEventHandler(this.OnTogglePowerPanel);
            return;
        case 273:
            this.CcPowerToggleGlyph = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 274:
            this.CcPowerToggleLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 275:
            this.CcExitBtn = ((System.Windows.Controls.Button)(target));
            this.CcExitBtn.Click += new System.Windows.RoutedEventHandler(this.OnExitApp);
            return;
        // CcExitBtn sends every click straight to OnExitApp, with no other step in this method.
        // CcPowerView is the power ScrollViewer, distinct from CcScroller at 248.
        case 276:
            this.CcPowerView = ((System.Windows.Controls.ScrollViewer)(target));
            return;
        // The theming popup shares OnPopupOpened and OnPopupClosed with the control center popup
        // at 244. Both handlers receive the popup that raised the event as sender.
        case 277:
            this.ThemingCenterPopup = ((System.Windows.Controls.Primitives.Popup)(target));
            this.ThemingCenterPopup.Opened += new System.EventHandler(this.OnPopupOpened);
            this.ThemingCenterPopup.Closed += new System.EventHandler(this.OnPopupClosed);
            return;
        case 278:
            this.ThemingCenterShell = ((System.Windows.Controls.Border)(target));
            return;
        case 279:
            this.ThemePopupScroll = ((System.Windows.Controls.ScrollViewer)(target));
            return;
        // The export and import buttons have no fields, only Click handlers. Code cannot disable
        // or restyle them through a reference from this method.
        case 280:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnExportThemeClick);
            return;
        case 281:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnImportThemeClick);
            return;
        // The four preset buttons share OnPresetCapsuleClick, and each Button is followed by its
        // pill Border (282 and 283 through 288 and 289). Because the buttons are stored, the
        // handler can compare sender with PresetClearWhiteBtn, PresetLensIceBtn, PresetLiquidBtn
        // and PresetPaletteBtn to find the one pressed.
        case 282:
            this.PresetClearWhiteBtn = ((System.Windows.Controls.Button)(target));
            this.PresetClearWhiteBtn.Click += new System.Windows.RoutedEventHandler(this.OnPresetCapsuleClick);
            return;
        case 283:
            this.PillBdClearWhite = ((System.Windows.Controls.Border)(target));
            return;
        case 284:
            this.PresetLensIceBtn = ((System.Windows.Controls.Button)(target));
            this.PresetLensIceBtn.Click += new System.Windows.RoutedEventHandler(this.OnPresetCapsuleClick);
            return;
        case 285:
            this.PillBdLensIce = ((System.Windows.Controls.Border)(target));
            return;
        case 286:
            this.PresetLiquidBtn = ((System.Windows.Controls.Button)(target));
            this.PresetLiquidBtn.Click += new System.Windows.RoutedEventHandler(this.OnPresetCapsuleClick);
            return;
        case 287:
            this.PillBdLiquid = ((System.Windows.Controls.Border)(target));
            return;
        case 288:
            this.PresetPaletteBtn = ((System.Windows.Controls.Button)(target));
            this.PresetPaletteBtn.Click += new System.Windows.RoutedEventHandler(this.OnPresetCapsuleClick);
            return;
        case 289:
            this.PillBdPalette = ((System.Windows.Controls.Border)(target));
            return;
        // Each theming accent button here is followed by a stored ring Border, for example 291
        // then AccentRingSky at 292, and 301 then AccentRingAmber at 302. The rings are reachable
        // through fields; the buttons only through sender.
        case 290:
            this.ThemingAccentDots = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 291:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAccentColorClick);
            return;
        case 292:
            this.AccentRingSky = ((System.Windows.Controls.Border)(target));
            return;
        case 293:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAccentColorClick);
            return;
        case 294:
            this.AccentRingCyan = ((System.Windows.Controls.Border)(target));
            return;
        case 295:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAccentColorClick);
            return;
        case 296:
            this.AccentRingEmerald = ((System.Windows.Controls.Border)(target));
            return;
        case 297:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAccentColorClick);
            return;
        case 298:
            this.AccentRingRose = ((System.Windows.Controls.Border)(target));
            return;
        case 299:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAccentColorClick);
            return;
        case 300:
            this.AccentRingViolet = ((System.Windows.Controls.Border)(target));
            return;
        case 301:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAccentColorClick);
            return;
        case 302:
            this.AccentRingAmber = ((System.Windows.Controls.Border)(target));
            return;
        // Ids 303 to 310 are eight palette buttons sharing OnPaletteColorClick, with no fields and
        // no rings. The handler gets the clicked button only as sender.
        case 303:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnPaletteColorClick);
            return;
        case 304:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnPaletteColorClick);
            return;
        case 305:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnPaletteColorClick);
            return;
        case 306:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnPaletteColorClick);
            return;
        case 307:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnPaletteColorClick);
            return;
        case 308:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnPaletteColorClick);
            return;
        case 309:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnPaletteColorClick);
            return;
        case 310:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnPaletteColorClick);
            return;
        case 311:
            this.MaterialStateHint = ((System.Windows.Controls.TextBlock)(target));
            return;
        // There are four value and slider pairs; each value TextBlock comes just before its
        // Slider. Each slider's ValueChanged goes to its own handler, which receives OldValue and
        // NewValue as doubles. Example: dragging ThemeBlurSlider from 10 to 12 calls
        // OnThemeBlurChanged with OldValue 10 and NewValue 12. ValueChanged also fires when code
        // sets Value. If it fires while loading, fields with higher ids may still be unset.
        case 312:
            this.ThemeBlurValue = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 313:
            this.ThemeBlurSlider = ((System.Windows.Controls.Slider)(target));
            this.ThemeBlurSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.OnThemeBlurChanged);
            return;
        case 314:
            this.WorkbenchBlurValue = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 315:
            this.WorkbenchBlurSlider = ((System.Windows.Controls.Slider)(target));
            this.WorkbenchBlurSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.OnWorkbenchBlurChanged);
            return;
        case 316:
            this.ThemeOpacityValue = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 317:
            this.ThemeOpacitySlider = ((System.Windows.Controls.Slider)(target));
            this.ThemeOpacitySlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.OnThemeOpacitySliderChanged);
            return;
        case 318:
            this.GlassShineValue = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 319:
            this.GlassShineSlider = ((System.Windows.Controls.Slider)(target));
            this.GlassShineSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.OnGlassShineSliderChanged);
            return;
        // This button has no field; OnOpenGlassStudioClick is its only hook.
        case 320:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenGlassStudioClick);
            return;
        // FollowSystemSwitch follows the same pattern as the control center switches. One handler
        // takes both Checked and Unchecked and has to read IsChecked to tell on from off.
        case 321:
            this.FollowSystemSwitch = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            this.FollowSystemSwitch.Checked += new System.Windows.RoutedEventHandler(this.OnFollowSystemChecked);
            this.FollowSystemSwitch.Unchecked += new System.Windows.RoutedEventHandler(this.OnFollowSystemChecked);
            return;
        // Both backdrop radios send only Checked to OnBackdropChanged. If the two share a group,
        // moving from Acrylic to MicaAlt raises Checked on MicaAlt and an unhandled Unchecked on
        // Acrylic, so the handler runs once per switch. Clicking a radio that is already checked
        // raises no Checked, so the handler does not run.
        case 322:
            this.BackdropAcrylicRadio = ((System.Windows.Controls.RadioButton)(target));
            this.BackdropAcrylicRadio.Checked += new System.Windows.RoutedEventHandler(this.OnBackdropChanged);
            return;
        case 323:
            this.BackdropMicaAltRadio = ((System.Windows.Controls.RadioButton)(target));
            this.BackdropMicaAltRadio.Checked += new System.Windows.RoutedEventHandler(this.OnBackdropChanged);
            return;
        // Any id outside 1 to 323, such as 0 or 324, lands here. It stores true in _contentLoaded
        // and touches no element. This is the only write to that field in this method.
        default:
            this._contentLoaded = true;
            return;
        }
    }
}
