/*
 * Shared static brushes, fonts and lookup data for the top bar, plus two nested helper types. The
 * health tab, battery, Pomodoro, chip and tile colours are each built once per type and reused by
 * every window instance. IslandSurfaceSignature bundles the values that describe the island's
 * on-screen surface into one value type. QuickTile groups the visual parts of one quick-settings
 * tile so that they can be updated together.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Snip;
using SydaFen.Services.Win32;
using Drawing = System.Drawing;
using WinApp = System.Windows.Application;
using StopwatchSw = System.Diagnostics.Stopwatch;

namespace SydaFen.Views {
    public partial class TopBarWindow : Window {
        /// <summary>
        /// Each colour is passed as four byte components with the alpha first, so a first argument
        /// below 255, such as 96, gives a translucent brush.
        /// </summary>
        private static readonly SolidColorBrush AccentDotBrush = CreateFrozen(255, 52, 211, 153);
        private static readonly SolidColorBrush PomodoroDotBrush = CreateFrozen(255, 255, 107, 107);
        private static readonly SolidColorBrush ActiveDotBrush = CreateFrozen(255, 255, 255, 255);
        private static readonly SolidColorBrush InactiveDotBrush = CreateFrozen(96, 255, 255, 255);
        private static readonly SolidColorBrush ActiveChipBg = CreateFrozen(80, 56, 189, 248);
        private static readonly SolidColorBrush CoralBtnBg = CreateFrozen(200, 239, 68, 68);
        private static readonly SolidColorBrush SoftChipBg = CreateFrozen(36, 255, 255, 255);
        private static readonly SolidColorBrush PausedAmberBg = CreateFrozen(85, 245, 158, 11);
        private static readonly SolidColorBrush TodoRunningRowBg = CreateFrozen(56, 239, 68, 68);
        private static readonly SolidColorBrush TodoPausedRowBg = CreateFrozen(44, 245, 158, 11);
        private static readonly SolidColorBrush BatteryGreenBrush = CreateFrozen(255, 52, 211, 153);
        private static readonly SolidColorBrush BatteryAmberBrush = CreateFrozen(255, 251, 191, 36);
        private static readonly SolidColorBrush BatteryRedBrush = CreateFrozen(255, 239, 68, 68);
        private static readonly SolidColorBrush BatteryAcBrush = CreateFrozen(255, 56, 189, 248);
        private static readonly SolidColorBrush PageTitleDefaultBrush = CreateFrozen(255, 251, 113, 133);
        private static readonly SolidColorBrush PageTitleClipboardBrush = CreateFrozen(255, 56, 189, 248);
        private static readonly SolidColorBrush CompactPomoFocusBrush = CreateFrozen(255, 255, 120, 90);
        private static readonly SolidColorBrush CompactPomoBreakBrush = CreateFrozen(255, 110, 231, 183);

        /// <summary>
        /// The health brushes come in three hues, with tab backgrounds that reuse the blue and mint
        /// hues at alpha 76.
        /// </summary>
        private static readonly SolidColorBrush HealthPinkBrush = CreateFrozen(255, 244, 114, 182);   // Cozy light-blue/pink — breaks the green monotony
        private static readonly SolidColorBrush HealthBlueBrush = CreateFrozen(255, 56, 189, 248);    // sky-400
        private static readonly SolidColorBrush HealthMintBrush = CreateFrozen(255, 52, 211, 153);    // mint
        /// <summary>
        /// The off state of the bell uses a faint white background and a mostly opaque grey knob.
        /// </summary>
        private static readonly SolidColorBrush HealthBellOffBg = CreateFrozen(44, 255, 255, 255);
        private static readonly SolidColorBrush HealthBellOffKnob = CreateFrozen(190, 226, 232, 240);
        private static readonly SolidColorBrush HealthInactiveTabBg = CreateFrozen(0, 0, 0, 0);
        private static readonly SolidColorBrush HealthActiveWaterTabBg = CreateFrozen(76, 56, 189, 248);
        private static readonly SolidColorBrush HealthActiveStandTabBg = CreateFrozen(76, 52, 211, 153);

        /// <summary>
        /// Segoe MDL2 Assets is the Windows icon font, so text drawn with it is a symbol glyph
        /// rather than readable letters.
        /// </summary>
        private static readonly FontFamily MdlFont = new FontFamily("Segoe MDL2 Assets");
        /// <summary>
        /// The tile and chip brushes use a separate Frozen helper rather than CreateFrozen and take
        /// the same alpha-first component order.
        /// </summary>
        private static readonly SolidColorBrush TileIdle = Frozen(43, 140, 158, 190);
        private static readonly SolidColorBrush TileHover = Frozen(74, 140, 158, 190);
        private static readonly SolidColorBrush TileEdge = Frozen(51, 255, 255, 255);
        private static readonly SolidColorBrush ChipOff = Frozen(58, 124, 138, 166);
        private static readonly SolidColorBrush ChipOn = Frozen(255, 10, 132, 255);
        private static readonly SolidColorBrush ChipBusy = Frozen(255, 255, 159, 10);
        private static readonly SolidColorBrush ChipSaver = Frozen(255, 48, 209, 88);
        /// <summary>
        /// The weekday names start with Sunday, so (int)DayOfWeek, where Sunday is 0, can index
        /// this array directly.
        /// </summary>
        private static readonly string[] WeekNames = { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };

        /// <summary>
        /// As a readonly record struct it gets value equality over all ten fields, so two snapshots
        /// compare equal only when the state, screen geometry and every feature flag match.
        /// </summary>
        private readonly record struct IslandSurfaceSignature(
            DynamicIslandState State,
            double ScreenLeft,
            double ScreenTop,
            double ScreenWidth,
            bool HasBattery,
            bool HasWeather,
            bool HasPomo,
            bool MediaActive,
            bool ShowCompactLyric,
            bool ClipboardOpen);

        /// <summary>
        /// Mutable holder for one tile: the button that receives clicks, the chip border, the glyph
        /// text, the state caption and whether the tile is drawn as highlighted.
        /// </summary>
        private sealed class QuickTile {
            public Button Root;
            public Border Chip;
            public TextBlock Glyph;
            public TextBlock State;
            public bool Highlighted;
        }
    }
}
