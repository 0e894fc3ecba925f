/*
 * Runs one full-screen screenshot session. It shows a captured image of the whole virtual desktop,
 * lets the user pick a region and annotate it, then reports the result through SnipFinished. A
 * region can be dragged, taken from the window under the cursor, taken from the monitor under the
 * cursor, or replayed from snip history. Begin loads the capture and resets session state, the
 * mouse and key handlers drive a DragMode state machine, and UpdateChrome and UpdateLassoChrome
 * redraw the overlay visuals from the selection and lasso fields. Three coordinate spaces are in
 * use: the selection in DIP relative to the overlay, annotations in physical pixels of the
 * capture, and window detection in absolute screen physical pixels; ScaleX/ScaleY and DipX/DipY
 * convert between them. Every exit path runs CloseOverlay, which drops the capture, so Begin must
 * be called again before the next session.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SydaFen.Services;
using SydaFen.Services.Snip;
using SydaFen.Services.Win32;
using Microsoft.Win32;
using Shapes = System.Windows.Shapes;
using Win32 = SydaFen.Services.Win32;

namespace SydaFen.Views.Snip
{
    public partial class SnipOverlayWindow : Window
    {
        /// <summary>
        /// Swatch colours, added to the options bar in this order. Only the colour part is read
        /// when the swatches are built; the name field is discarded by that loop.
        /// </summary>
        static readonly (string Name, Color C)[] Palette = new[]
        {
            ("红",  Color.FromRgb(0xFF,0x3B,0x30)),
            ("橙",  Color.FromRgb(0xFF,0x95,0x00)),
            ("黄",  Color.FromRgb(0xFF,0xCC,0x00)),
            ("绿",  Color.FromRgb(0x34,0xC7,0x59)),
            ("蓝",  Color.FromRgb(0x00,0x7A,0xFF)),
            ("紫",  Color.FromRgb(0xAF,0x52,0xDE)),
            ("黑",  Colors.Black),
            ("白",  Colors.White),
        };

        /// <summary>
        /// Preset line widths in physical pixels, one width dot each. The wheel can set widths
        /// between these values, and then no dot is highlighted.
        /// </summary>
        static readonly double[] WidthPresets = { 2, 4, 8 };
        /// <summary>
        /// Side length of the square of capture pixels shown in the magnifier. It is odd, so half =
        /// (15 - 1) / 2 = 7 pixels lie on each side of the cursor pixel.
        /// </summary>
        const int MagPixels = 15;
        /// <summary>
        /// Smallest selection width or height, in DIP, that counts as a real drag and not a click.
        /// ShapeBigEnough compares it against physical-pixel distances.
        /// </summary>
        const double MinSelDip = 3.0;

        /// <summary>
        /// Standard SetWindowPos flags: keep the current size, keep the current position, and show
        /// the window.
        /// </summary>
        const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_SHOWWINDOW = 0x0040;

        /// <summary>
        /// What the current left-button drag is doing. Mouse-down sets it, mouse-move dispatches on
        /// it, and mouse-up or right-click puts it back to None.
        /// </summary>
        enum DragMode { None, NewSelect, MoveSel, ResizeSel, DrawShape, DrawStroke, DrawMosaic, Erase, LassoSelect, MoveLasso, ResizeLasso }

        /// <summary>
        /// Raised once per session, after the overlay is hidden. A cancel carries a null image and
        /// a default crop rectangle.
        /// </summary>
        public event Action<SnipResult> SnipFinished;

        /// <summary>
        /// True from Begin until CloseOverlay. FinishWith and CancelSnip check it so that a second
        /// finish in the same session does nothing.
        /// </summary>
        public bool Snipping { get; private set; }

        // ===== 坐标体系 =====
        // DipToPhys = DIP → 截图内的物理像素坐标
        // DipToScreenPhys = DIP → 绝对屏幕物理像素（窗口检测使用）
        Win32.ScreenCaptureService.CaptureResult _shot;
        /// <summary>
        /// Fallback scale used before layout gives ActualWidth, and after CloseOverlay clears
        /// _shot. Begin replaces values of 0.1 or less with 1.
        /// </summary>
        double _scale = 1.0;   // 物理/DIP（过大屏拉伸系数，正常为 1）
        /// <summary>
        /// Reciprocal of _scale, used by DipX/DipY under the same fallback conditions.
        /// </summary>
        double _dip = 1.0;     // DIP/物理

        /// <summary>
        /// Top-level window rectangles enumerated once in Begin. Every hover and click hit test
        /// reads this same list for the whole session.
        /// </summary>
        List<WindowDetectService.WindowRectInfo> _windows = new();
        /// <summary>
        /// Toggled with Tab. When false, no window box is shown, and click or finish fallbacks skip
        /// straight to the monitor.
        /// </summary>
        bool _detectOn = true;
        /// <summary>
        /// Window under the pointer in absolute screen pixels. It is kept empty while a selection
        /// exists, because hover detection stops then.
        /// </summary>
        Rect _detectedPhys = Rect.Empty;   // 绝对屏幕物理像素（虚拟桌面下可为负）
        /// <summary>
        /// Latched at mouse-down, so that a press and release with almost no movement selects this
        /// window even though the drag cleared _detectedPhys.
        /// </summary>
        Rect _clickDetectPhys = Rect.Empty; // 本次点击/拖动起点命中的窗口（松手确定选区）

        // ===== 选区 =====
        Rect _selDip;          // 相对覆盖窗口左上角，单位 DIP
        /// <summary>
        /// When false, _selDip is Rect.Empty, so callers test this flag before reading the
        /// rectangle.
        /// </summary>
        bool _hasSelection;
        /// <summary>
        /// Current drag state; see DragMode.
        /// </summary>
        DragMode _drag = DragMode.None;
        /// <summary>
        /// Press point in DIP. Move and resize work from this and _selBeforeDrag, not from the
        /// previous move event, so rounding never builds up.
        /// </summary>
        Point _dragStartDip;
        /// <summary>
        /// Selection as it was at mouse-down, the base for MoveSel and ResizeSel.
        /// </summary>
        Rect _selBeforeDrag;
        /// <summary>
        /// Handle being dragged, numbered 0 to 7 clockwise from the top-left corner as HandleCenter
        /// lays them out.
        /// </summary>
        int _handleIndex = -1;

        // ===== 标注 =====
        AnnotationDocument _doc = new();
        /// <summary>
        /// None means the mouse edits the selection. Any other tool draws inside it.
        /// </summary>
        SnipTool _tool = SnipTool.None;
        /// <summary>
        /// Annotation being drawn, shown through InkView.SetDraft. It goes into the document only
        /// on release and only if it has content.
        /// </summary>
        SnipAnnotation _draft;
        /// <summary>
        /// Colour for new annotations and for the text editor. SyncSwatches highlights a swatch
        /// only on an exact match.
        /// </summary>
        Color _color = Color.FromRgb(0xE8, 0x46, 0x3A);
        /// <summary>
        /// Stroke width in physical pixels, kept between 1 and 32 by the wheel. It also sets text
        /// size and mosaic brush radius.
        /// </summary>
        double _widthPhys = 4.0;
        /// <summary>
        /// Applied to new Line annotations only when the draft is created.
        /// </summary>
        bool _lineDashed;
        /// <summary>
        /// Applied to new Arrow annotations only when the draft is created.
        /// </summary>
        bool _arrowCurved;
        /// <summary>
        /// Flips which side of the chord a curved arrow bends to. Space toggles it during the drag,
        /// and BeginDraw resets it.
        /// </summary>
        bool _curveFlip;
        /// <summary>
        /// Physical points sampled while dragging an arrow. The list starts with the press point
        /// and feeds ComputeCurvedControl.
        /// </summary>
        readonly List<Point> _curveDragPts = new();
        /// <summary>
        /// Cached pixelated copy of the current crop, shared by every mosaic stroke of the session.
        /// </summary>
        BitmapSource _pixelated;
        /// <summary>
        /// Crop that _pixelated was built for, the cache key checked in EnsurePixelated.
        /// </summary>
        Int32Rect _pixelatedCrop;

        // 绳索工具（贝塞尔选择 + 整组变换）
        readonly List<Point> _lassoPathPhys = new();
        /// <summary>
        /// Items picked by the lasso, in document order. Delete, nudge, zoom and drag transforms
        /// act on this list.
        /// </summary>
        readonly List<SnipAnnotation> _lassoSelected = new();
        /// <summary>
        /// The eight handles drawn on the lasso group frame, created in the constructor.
        /// </summary>
        readonly List<Shapes.Rectangle> _lassoHandles = new();
        /// <summary>
        /// Union of the selected items' bounds in physical pixels. UpdateLassoChrome recomputes it,
        /// and the frame hit tests read it.
        /// </summary>
        Rect _lassoGeomBoxPhys = Rect.Empty; // 图元几何包围盒（物理像素）
        /// <summary>
        /// Press point of a lasso move or resize, in physical pixels.
        /// </summary>
        Point _lassoDragStartPhys;
        /// <summary>
        /// Group bounds at the press. Every drag step maps from this box, so the transform never
        /// compounds.
        /// </summary>
        Rect _lassoBoxBeforeDragPhys = Rect.Empty;
        /// <summary>
        /// Lasso handle being dragged; -1 for a whole-group move.
        /// </summary>
        int _lassoHandleIndex = -1;
        /// <summary>
        /// State of each selected item at drag start. A right-click restores from it, and release
        /// turns it into a single undo record.
        /// </summary>
        List<(SnipAnnotation Item, SnipAnnotationState Snap)> _lassoSnapshots = new();

        // ===== 历史复闪回放 =====
        int _histIndex = -1;
        /// <summary>
        /// Selection saved when history preview starts, restored by ExitHistoryPreview.
        /// </summary>
        Rect _selBackup;
        /// <summary>
        /// Whether a selection existed when the preview started.
        /// </summary>
        bool _hadSelBackup;

        // ===== 工具栏控件 =====
        readonly Dictionary<SnipTool, Button> _toolBtns = new();
        /// <summary>
        /// Enabled only while the document can undo or redo; OnDocChanged updates them.
        /// </summary>
        Button _undoBtn, _redoBtn;
        /// <summary>
        /// Separator shown only while the line or arrow style buttons are shown.
        /// </summary>
        FrameworkElement _styleSep;
        /// <summary>
        /// Style buttons; each pair is visible only for its own tool, and the active choice is
        /// highlighted.
        /// </summary>
        Button _solidLineBtn, _dashedLineBtn, _straightArrowBtn, _curvedArrowBtn;
        /// <summary>
        /// Every swatch border, including the custom-colour one, which has no Tag and so is never
        /// highlighted.
        /// </summary>
        readonly List<Border> _swatches = new();
        /// <summary>
        /// Width preset borders; each Tag holds its preset width.
        /// </summary>
        readonly List<Border> _widthDots = new();
        /// <summary>
        /// The eight selection resize handles.
        /// </summary>
        readonly List<Shapes.Rectangle> _handles = new();
        /// <summary>
        /// Guards BuildToolbarOnce so the toolbar controls are created once per window.
        /// </summary>
        bool _toolbarBuilt;

        // 移动鼠标指针（WASD 微调 1px）
        [DllImport("user32.dll")]
        static extern bool SetCursorPos(int x, int y);

        // 放大镜
        bool _magHold;
        /// <summary>
        /// Last pointer position in Layer coordinates. Key actions such as colour copy, magnifier
        /// updates and re-detection use it, since they have no mouse event.
        /// </summary>
        Point _lastDip = new(0, 0);

        /// <summary>
        /// Hides the toast 1.4 s after the last Toast call.
        /// </summary>
        readonly DispatcherTimer _toastTimer;

        // =================================================================

        public SnipOverlayWindow()
        {
            // Handles are created before anything calls PlaceHandles, which always indexes exactly
            // eight of them.
            InitializeComponent();
            CreateResizeHandles(HandleLayer, _handles);
            CreateResizeHandles(LassoHandleLayer, _lassoHandles);
            // Builds the toolbar once. The window is reused across sessions, and Begin does not
            // rebuild it.
            BuildToolbarOnce();

            // The overlay can be resized by the system after Begin. OnOverlaySizeChanged
            // re-derives the scale and redraws.
            SizeChanged += (_, _) => OnOverlaySizeChanged();

            // One shot: each tick stops the timer and hides the toast. Toast restarts it, so a new
            // message gets the full 1.4 s.
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1400) };
            _toastTimer.Tick += (_, _) =>
            {
                _toastTimer.Stop();
                ToastHost.Visibility = Visibility.Collapsed;
            };
        }

        /// <summary>
        /// Adds eight hidden 7×7 handles to the host canvas and the target list. PlaceHandles
        /// centres them by offsetting 3.5, half their size.
        /// </summary>
        static void CreateResizeHandles(Canvas host, List<Shapes.Rectangle> target)
        {
            for (int i = 0; i < 8; i++)
            {
                var h = new Shapes.Rectangle
                {
                    Width = 7, Height = 7,
                    RadiusX = 1.5, RadiusY = 1.5,
                    Fill = Brushes.White,
                    Stroke = new SolidColorBrush(Color.FromRgb(0x2E, 0x7C, 0xF6)),
                    StrokeThickness = 1,
                    Visibility = Visibility.Collapsed,
                };
                host.Children.Add(h);
                target.Add(h);
            }
        }

        // =================================================================
        //  生命周期
        // =================================================================

        internal void Begin(Win32.ScreenCaptureService.CaptureResult shot)
        {
            // The capture is kept for the whole session. CloseOverlay nulls it, and most helpers
            // return early once it is null.
            _shot = shot;
            // Example: a 3840-pixel-wide capture with Scale 1.5 gives _scale 1.5, _dip 0.667, and
            // an overlay Width of 2560 DIP.
            _scale = shot.Scale > 0.1 ? shot.Scale : 1.0;
            _dip = 1.0 / _scale;

            // 关键：单位一致的 DIP 铺满整个虚拟桌面（不使用 SystemParameters）
            Left = shot.PhysLeft / _scale;
            Top = shot.PhysTop / _scale;
            Width = shot.PhysWidth / _scale;
            Height = shot.PhysHeight / _scale;

            ScreenImage.Source = shot.Bitmap;
            // The ink canvas matches the overlay. Annotations are stored in physical pixels, and
            // PhysToDip scales them for display.
            InkView.Width = Width;
            InkView.Height = Height;
            InkView.PhysToDip = _dip;

            // A fresh document each session. Changed is subscribed so the undo and redo buttons
            // follow it, and CloseOverlay unsubscribes.
            _doc = new AnnotationDocument();
            _doc.Changed += OnDocChanged;
            InkView.SetDocument(_doc);
            InkView.SetDraft(null);
            // No clip until a selection exists; UpdateChrome sets it to the selection rectangle.
            InkView.Clip = null;

            // Clears all drag, tool, selection, lasso and history state left from the previous
            // session, because CloseOverlay leaves the tool and selection fields as they were.
            _draft = null;
            _pixelated = null;
            _tool = SnipTool.None;
            _hasSelection = false;
            _selDip = Rect.Empty;
            _drag = DragMode.None;
            _histIndex = -1;
            _detectedPhys = Rect.Empty;
            _clickDetectPhys = Rect.Empty;
            _lassoPathPhys.Clear();
            _lassoSelected.Clear();
            _lassoSnapshots.Clear();
            _curveDragPts.Clear();
            _curveFlip = false;
            _magHold = false;
            HistoryImage.Visibility = Visibility.Collapsed;
            EditorHost.Visibility = Visibility.Collapsed;

            // Taken once per session; windows that move during the session keep their old
            // rectangles in this list.
            _windows = WindowDetectService.EnumerateWindows();
            SyncToolButtons();
            UpdateChrome();
            UpdateLassoChrome();

            // Snipping must be true before Show, since SizeChanged fired during showing is ignored
            // while it is false.
            Snipping = true;
            Show();
            Activate();
            Keyboard.Focus(this);

            // Detects the window under the current cursor right away, so a window box can show
            // before the first mouse move.
            if (_detectOn && Win32.NativeMethods.GetCursorPos(out var p))
                RefreshDetectAtScreenPhys(p.X, p.Y);

            App.Log("进入截图");
        }

        // 覆盖层置顶铺满并抢到前台焦点
        internal void ApplySessionFixes()
        {
            try
            {
                // The handle is zero until the window's native source exists, and then only the
                // WPF activation calls run.
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd != IntPtr.Zero)
                {
                    // With a capture, sets the position and size in physical pixels so the overlay
                    // covers the captured area exactly, whatever the DIP rounding. Without one, it
                    // only makes the overlay topmost.
                    if (_shot != null)
                        NativeMethodsShell.SetWindowPos(hwnd, NativeMethodsShell.HWND_TOPMOST, _shot.PhysLeft, _shot.PhysTop, _shot.PhysWidth, _shot.PhysHeight, SWP_SHOWWINDOW);
                    else
                        NativeMethodsShell.SetWindowPos(hwnd, NativeMethodsShell.HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_SHOWWINDOW);
                    NativeMethodsShell.ForceForeground(hwnd);
                }
                Activate();
                Focus();
                Keyboard.Focus(this);
                // Repeats hover detection only when no selection exists, because
                // RefreshDetectAtScreenPhys does nothing otherwise.
                if (!_hasSelection && _detectOn && Win32.NativeMethods.GetCursorPos(out var p))
                    RefreshDetectAtScreenPhys(p.X, p.Y);
            }
            catch (Exception ex)
            {
                // Any failure here is logged and swallowed, so the session goes on without the
                // foreground fixes.
                App.Log("截图覆盖层前台化失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Ends the session with the given action. An open text editor is committed first so typed
        /// text is rendered, and the lasso state is cleared so no group frame or drag snapshot
        /// outlives the session.
        /// </summary>
        public void FinishWith(SnipExitAction action)
        {
            if (!Snipping) return;
            if (IsEditorOpen) CommitEditor();
            ClearLassoSelection();

            if (action == SnipExitAction.Cancel) { CancelSnip(); return; }

            // ---- 历史复闪：直接输出原图 ----
            if (_histIndex >= 0)
            {
                // In history preview, outputs the stored image and region as they are; annotations
                // in the current document are not rendered.
                var record = App.CurrentApp.Snip.History[_histIndex];
                CloseOverlay();
                SnipFinished?.Invoke(new SnipResult(action, record.Image, record.RegionPhys));
                return;
            }

            // With no selection, or one under MinSelDip on either side, falls back to the detected
            // window, then to the monitor under the cursor, then to the whole capture.
            if (!_hasSelection || _selDip.Width < MinSelDip || _selDip.Height < MinSelDip)
            {
                if (_detectOn && !_detectedPhys.IsEmpty) SetSelectionFromPhysScreen(_detectedPhys);
                else SelectCurrentMonitor();
            }

            // The crop is in capture pixels. It is used both to render and as the reported region.
            var crop = SelCropInt();
            BitmapSource final;
            // A failed render ends the session as a cancel, so subscribers still receive exactly
            // one SnipFinished.
            try { final = SnipImageService.RenderFinal(_shot!.Bitmap, crop, _doc); }
            catch (Exception ex)
            {
                App.Log("截图合成失败: " + ex.Message);
                CancelSnip();
                return;
            }
            // The overlay is closed and hidden before subscribers are notified.
            CloseOverlay();
            SnipFinished?.Invoke(new SnipResult(action, final, crop));
        }

        /// <summary>
        /// Reports a cancel with no image. The Snipping check makes a repeat call a no-op.
        /// </summary>
        void CancelSnip()
        {
            if (!Snipping) return;
            var action = SnipExitAction.Cancel;
            CloseOverlay();
            SnipFinished?.Invoke(new SnipResult(action, null, default));
        }

        /// <summary>
        /// Resets shared state and releases the capture bitmap, history image, magnifier image and
        /// window list. The tool and selection fields are reset later by Begin, not here.
        /// </summary>
        void CloseOverlay()
        {
            Snipping = false;
            _drag = DragMode.None;
            // Releasing capture may fail when the mouse is not captured; any exception is ignored.
            try { ReleaseMouseCapture(); } catch { }
            Hide();
            ScreenImage.Source = null;
            MagImage.Source = null;
            HistoryImage.Source = null;
            EditorHost.Visibility = Visibility.Collapsed;
            // Unsubscribing stops the old document from updating the undo and redo buttons once
            // the next session has its own document.
            _doc.Changed -= OnDocChanged;
            InkView.SetDocument(null);
            InkView.SetDraft(null);
            _shot = null;
            _pixelated = null;
            _windows = new();
            _detectedPhys = Rect.Empty;
            _clickDetectPhys = Rect.Empty;
            _lassoPathPhys.Clear();
            _lassoSelected.Clear();
            _lassoSnapshots.Clear();
            _curveDragPts.Clear();
            UpdateLassoChrome();
            _histIndex = -1;
        }

        // =================================================================
        //  坐标
        // =================================================================

        double ViewWidth => ActualWidth > 0 ? ActualWidth : Width;
        /// <summary>
        /// Prefers the laid-out size, and uses the requested size before the first layout pass.
        /// </summary>
        double ViewHeight => ActualHeight > 0 ? ActualHeight : Height;

        /// <summary>
        /// Physical pixels per DIP, measured from the actual layout. For example, PhysWidth 3840
        /// over ActualWidth 2560 gives 1.5. _scale is used before layout and after close.
        /// </summary>
        double ScaleX => ActualWidth > 0 && _shot != null ? _shot.PhysWidth / ActualWidth : _scale;
        double ScaleY => ActualHeight > 0 && _shot != null ? _shot.PhysHeight / ActualHeight : _scale;
        /// <summary>
        /// DIP per physical pixel, the reciprocal of ScaleX under the same conditions.
        /// </summary>
        double DipX => ActualWidth > 0 && _shot != null ? ActualWidth / _shot.PhysWidth : _dip;
        double DipY => ActualHeight > 0 && _shot != null ? ActualHeight / _shot.PhysHeight : _dip;

        /// <summary>
        /// DIP to pixel coordinates inside the capture bitmap. Annotations and crops use this
        /// space.
        /// </summary>
        Point DipToPhys(Point dip) => new(dip.X * ScaleX, dip.Y * ScaleY);

        /// <summary>
        /// DIP to absolute screen pixels for window hit tests. For example, dip (100, 50) at scale
        /// 1.5 with PhysLeft -1920 and PhysTop 0 gives (-1770, 75).
        /// </summary>
        Point DipToScreenPhys(Point dip) => new(
            dip.X * ScaleX + _shot.PhysLeft,
            dip.Y * ScaleY + _shot.PhysTop);

        /// <summary>
        /// Keeps a point inside the overlay.
        /// </summary>
        Point ClampDipToWindow(Point p) => new(
            Math.Clamp(p.X, 0, ViewWidth),
            Math.Clamp(p.Y, 0, ViewHeight));

        /// <summary>
        /// Keeps drawing points inside the selection, or inside the overlay when there is none.
        /// </summary>
        Point ClampDipToSel(Point p)
        {
            if (!_hasSelection) return ClampDipToWindow(p);
            return new Point(
                Math.Clamp(p.X, _selDip.Left, _selDip.Right),
                Math.Clamp(p.Y, _selDip.Top, _selDip.Bottom));
        }

        /// <summary>
        /// Crop in capture pixels. Floor and ceiling push the edges outward, so partly covered
        /// pixels are included. For example, X 10.2 and Width 20.5 DIP at scale 1.5 give left 15
        /// and right ceil(46.05) = 47, width 32. The result is always at least 1×1 and inside the
        /// bitmap.
        /// </summary>
        Int32Rect SelCropInt()
        {
            double x0 = _selDip.X * ScaleX;
            double y0 = _selDip.Y * ScaleY;
            double x1 = x0 + _selDip.Width * ScaleX;
            double y1 = y0 + _selDip.Height * ScaleY;
            int left = Math.Clamp((int)Math.Floor(x0), 0, _shot.PhysWidth - 1);
            int top = Math.Clamp((int)Math.Floor(y0), 0, _shot.PhysHeight - 1);
            int right = Math.Clamp((int)Math.Ceiling(x1), left + 1, _shot.PhysWidth);
            int bottom = Math.Clamp((int)Math.Ceiling(y1), top + 1, _shot.PhysHeight);
            return new Int32Rect(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// Shrinks the rectangle to fit the overlay, then shifts it inside while keeping its size.
        /// For example, in a 1000-DIP-wide view, X 950 with Width 100 becomes X 900.
        /// </summary>
        Rect ClampSel(Rect r)
        {
            double maxW = ViewWidth, maxH = ViewHeight;
            double w = Math.Min(r.Width, maxW);
            double h = Math.Min(r.Height, maxH);
            double x = Math.Clamp(r.X, 0, Math.Max(0, maxW - w));
            double y = Math.Clamp(r.Y, 0, Math.Max(0, maxH - h));
            return new Rect(x, y, w, h);
        }

        /// <summary>
        /// Converts an absolute screen rectangle to overlay DIP and clips it to the overlay, so
        /// parts of a window outside the capture are dropped. A result under 1 DIP on either side
        /// clears the selection.
        /// </summary>
        void SetSelectionFromPhysScreen(Rect rPhysScreen)
        {
            var inter = Rect.Intersect(
                new Rect((rPhysScreen.X - _shot.PhysLeft) * DipX,
                         (rPhysScreen.Y - _shot.PhysTop) * DipY,
                         rPhysScreen.Width * DipX,
                         rPhysScreen.Height * DipY),
                new Rect(0, 0, ViewWidth, ViewHeight));
            if (inter.IsEmpty || inter.Width < 1 || inter.Height < 1)
            {
                _hasSelection = false;
                _selDip = Rect.Empty;
                return;
            }
            _selDip = inter;
            _hasSelection = true;
        }

        /// <summary>
        /// Selects the monitor under the cursor, or the whole capture when the cursor or monitor
        /// cannot be found. It does nothing after the session has closed.
        /// </summary>
        void SelectCurrentMonitor()
        {
            if (_shot == null) return;
            if (Win32.NativeMethods.GetCursorPos(out var p))
            {
                var r = WindowDetectService.GetMonitorRectAt(p.X, p.Y);
                if (!r.IsEmpty) { SetSelectionFromPhysScreen(r); UpdateChrome(); return; }
            }
            SelectAll();
        }

        /// <summary>
        /// Selecting everything also leaves history preview, so the full-capture selection replaces
        /// the previewed region.
        /// </summary>
        void SelectAll()
        {
            _selDip = new Rect(0, 0, ViewWidth, ViewHeight);
            _hasSelection = true;
            _histIndex = -1;
            HistoryImage.Visibility = Visibility.Collapsed;
            UpdateChrome();
        }

        /// <summary>
        /// Hover detection from absolute screen coordinates. It stops once a selection exists, so
        /// the window box never competes with a real selection.
        /// </summary>
        internal void RefreshDetectAtScreenPhys(double physX, double physY)
        {
            if (_shot == null || !_detectOn || _hasSelection) return;
            _detectedPhys = WindowDetectService.HitTest(_windows, physX, physY);
            UpdateDetectBox();
            UpdateSizeLabel();
        }

        /// <summary>
        /// Same as RefreshDetectAtScreenPhys, but starting from an overlay DIP point.
        /// </summary>
        void RefreshDetectAt(Point dip)
        {
            if (_shot == null || !_detectOn || _hasSelection) return;
            var p = DipToScreenPhys(dip);
            _detectedPhys = WindowDetectService.HitTest(_windows, p.X, p.Y);
            UpdateDetectBox();
            UpdateSizeLabel();
        }

        // 窗口被系统重新调整尺寸时同步坐标系（例如切换语言、DPI 变化等）
        void OnOverlaySizeChanged()
        {
            // ScaleX and DipX come from ActualWidth, so after a resize the ink view's scale and
            // every overlay element are recomputed from them.
            if (!Snipping || _shot == null) return;
            InkView.Width = ViewWidth;
            InkView.Height = ViewHeight;
            InkView.PhysToDip = DipX;
            if (!_hasSelection && _detectOn && !_detectedPhys.IsEmpty) { UpdateDetectBox(); UpdateSizeLabel(); }
            else if (_hasSelection) { UpdateChrome(); UpdateLassoChrome(); }
        }

        // =================================================================
        //  鼠标 —— 无论从哪个按钮落点都接收，坐标统一转到 Layer
        // =================================================================

        void OnMouseMove(object sender, MouseEventArgs e)
        {
            // All positions are taken relative to Layer, whichever element raised the event.
            var p = e.GetPosition(Layer);
            _lastDip = p;
            UpdateCursor(p);
            UpdateMagnifier();

            switch (_drag)
            {
                // The selection appears only once the drag reaches MinSelDip on either axis, so a
                // plain click does not make a zero-size selection. After that it follows the
                // pointer even if the drag shrinks back.
                case DragMode.NewSelect:
                {
                    var r = NormRect(_dragStartDip, p);
                    if (_hasSelection || r.Width >= MinSelDip || r.Height >= MinSelDip)
                    {
                        _selDip = r; _hasSelection = true;
                        _detectedPhys = Rect.Empty; // 拖选中不再显示"窗口被锁定"的蓝框
                        UpdateDetectBox();
                        UpdateChrome();
                    }
                    break;
                }
                // Offsets the pre-drag rectangle by the total pointer movement, then clamps it so
                // it keeps its size and stays in view.
                case DragMode.MoveSel:
                    _selDip = ClampSel(new Rect(
                        _selBeforeDrag.X + (p.X - _dragStartDip.X),
                        _selBeforeDrag.Y + (p.Y - _dragStartDip.Y),
                        _selBeforeDrag.Width, _selBeforeDrag.Height));
                    UpdateChrome();
                    break;

                case DragMode.ResizeSel:
                    ResizeByHandle(p);
                    UpdateChrome();
                    break;

                // The end point is clamped to the selection before conversion, so shapes cannot
                // leave the crop. Shift snaps it through Constrain.
                case DragMode.DrawShape when _draft is ShapeAnnotation s:
                {
                    var end = DipToPhys(ClampDipToSel(p));
                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                        end = Constrain(s.Start, end, s.Tool);
                    s.End = end;
                    if (s.Tool == SnipTool.Arrow && s.IsCurved)
                    {
                        // Adds a sample only after 3 physical pixels of movement, then recomputes
                        // the bend from all samples so far.
                        if (_curveDragPts.Count == 0 || (_curveDragPts[^1] - end).Length >= 3)
                            _curveDragPts.Add(end);
                        s.Control = ComputeCurvedControl(s.Start, end, _curveDragPts, _curveFlip);
                    }
                    InkView.Refresh();
                    break;
                }

                case DragMode.DrawStroke when _draft is StrokeAnnotation st:
                    st.AddPoint(DipToPhys(ClampDipToSel(p)));
                    InkView.Refresh();
                    break;

                case DragMode.DrawMosaic when _draft is MosaicAnnotation mo:
                    mo.AddPoint(DipToPhys(ClampDipToSel(p)));
                    InkView.Refresh();
                    break;

                // Erases within 8 physical pixels of the pointer. The point is not clamped to the
                // selection, and EraseAt is called on each move.
                case DragMode.Erase:
                    _doc.EraseAt(DipToPhys(p), 8);
                    break;

                // Adds a path point only after max(2, 3 × ScaleX) physical pixels of movement. For
                // example, ScaleX 1.5 gives 4.5, which keeps the path short on fast drags.
                case DragMode.LassoSelect:
                {
                    var pp = DipToPhys(ClampDipToSel(p));
                    if (_lassoPathPhys.Count == 0 || (_lassoPathPhys[^1] - pp).Length >= Math.Max(2, 3 * ScaleX))
                    {
                        _lassoPathPhys.Add(pp);
                        UpdateLassoChrome();
                    }
                    break;
                }

                case DragMode.MoveLasso:
                    ApplyLassoMove(DipToPhys(p));
                    break;

                case DragMode.ResizeLasso:
                    ApplyLassoResize(DipToPhys(p));
                    break;

                // Hover detection redraws the box and label only when the hit rectangle changes.
                case DragMode.None:
                    // 自动窗口识别（参考 Snipaste 体验）：哪个窗口被指针悬停，就把它整体拿出来
                    if (!_hasSelection && _detectOn)
                    {
                        var sp = DipToScreenPhys(p);
                        var hit = WindowDetectService.HitTest(_windows, sp.X, sp.Y);
                        if (hit != _detectedPhys)
                        {
                            _detectedPhys = hit;
                            UpdateDetectBox();
                            UpdateSizeLabel();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Priority: clicks on the toolbar or editor are ignored, an open editor is committed and
        /// the click consumed, history preview is left, then lasso actions, drawing, and selection
        /// editing are tried in that order.
        /// </summary>
        void OnMouseLeftDown(object sender, MouseButtonEventArgs e)
        {
            if (IsOnChrome(e.OriginalSource as DependencyObject)) return;
            if (IsEditorOpen) { CommitEditor(); return; }
            if (_histIndex >= 0) ExitHistoryPreview();

            var dip = e.GetPosition(Layer);
            Keyboard.Focus(this);

            // 绳索工具：优先作为变换手柄，其次作为整组拖动，最后开始贝塞尔圈选
            if (_tool == SnipTool.Lasso && _hasSelection)
            {
                // On a lasso group, a handle starts a resize first, and the inside of the frame
                // starts a move.
                int lh = HitLassoHandle(dip);
                if (lh >= 0)
                {
                    BeginLassoTransform(DragMode.ResizeLasso, dip, lh);
                    e.Handled = true;
                    return;
                }
                if (IsInsideLassoFrame(dip))
                {
                    BeginLassoTransform(DragMode.MoveLasso, dip, -1);
                    e.Handled = true;
                    return;
                }
                // A click inside the selection but outside the group frame starts a new lasso
                // path. A click outside the selection falls through to the checks below.
                if (_selDip.Contains(dip))
                {
                    ClearLassoSelection(); // 点选区空白处清掉旧选择，开始新的圈选
                    _lassoPathPhys.Add(DipToPhys(dip));
                    _drag = DragMode.LassoSelect;
                    UpdateLassoChrome();
                    CaptureMouse();
                    e.Handled = true;
                    return;
                }
            }

            // Drawing starts only inside the selection. The Text tool opens the editor instead of
            // creating a draft.
            if (_tool != SnipTool.None && _hasSelection && _selDip.Contains(dip))
            {
                if (_tool == SnipTool.Text) OpenEditor(dip);
                else BeginDraw(dip);
                e.Handled = true;
                return;
            }

            // The selection can be moved or resized only while the document is empty. With
            // annotations and no earlier match, the click does nothing.
            if (_doc.Items.Count == 0)
            {
                int h = HitHandle(dip);
                if (h >= 0)
                {
                    _drag = DragMode.ResizeSel; _handleIndex = h;
                    _selBeforeDrag = _selDip; _dragStartDip = dip; CaptureMouse(); e.Handled = true;
                    return;
                }
                if (_hasSelection && _selDip.Contains(dip))
                {
                    _drag = DragMode.MoveSel; _dragStartDip = dip; _selBeforeDrag = _selDip;
                    CaptureMouse(); e.Handled = true;
                    return;
                }
                // 先点窗口内：记下这次识别到的窗口，松手用它作为选区
                if (_detectOn && _detectedPhys.IsEmpty)
                {
                    // If no hover detection has run yet, for example with no mouse move since
                    // Begin, it hit-tests now so the click can still pick a window.
                    var sp = DipToScreenPhys(dip);
                    _detectedPhys = WindowDetectService.HitTest(_windows, sp.X, sp.Y);
                }
                _clickDetectPhys = _detectOn ? _detectedPhys : Rect.Empty;

                // Starting a new drag discards the old selection. The new one appears once the
                // drag passes MinSelDip.
                _drag = DragMode.NewSelect;
                _dragStartDip = dip;
                _hasSelection = false;
                _selDip = Rect.Empty;
                UpdateChrome();
                CaptureMouse();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Mouse capture is released first. Each case then finishes its drag and returns _drag to
        /// None, the lasso cases through their helpers.
        /// </summary>
        void OnMouseLeftUp(object sender, MouseButtonEventArgs e)
        {
            if (IsOnChrome(e.OriginalSource as DependencyObject)) return;
            try { ReleaseMouseCapture(); } catch { }

            switch (_drag)
            {
                case DragMode.NewSelect:
                    _drag = DragMode.None;
                    // A press with too little movement becomes the window latched at mouse-down,
                    // or no selection at all.
                    if (!_hasSelection || _selDip.Width < MinSelDip || _selDip.Height < MinSelDip)
                    {
                        if (_detectOn && !_clickDetectPhys.IsEmpty)
                            SetSelectionFromPhysScreen(_clickDetectPhys);
                        else
                        {
                            _hasSelection = false;
                            _selDip = Rect.Empty;
                        }
                    }
                    // Both window rectangles are cleared, so the blue box stays hidden now that
                    // the drag is over.
                    _clickDetectPhys = Rect.Empty;
                    _detectedPhys = Rect.Empty;
                    UpdateDetectBox();
                    UpdateChrome();
                    break;

                case DragMode.MoveSel:
                case DragMode.ResizeSel:
                    _drag = DragMode.None;
                    UpdateChrome();
                    break;

                case DragMode.DrawShape:
                    // Keeps the shape only if ShapeBigEnough; a click-sized shape is dropped
                    // without an undo entry.
                    if (_draft is ShapeAnnotation fin && ShapeBigEnough(fin)) _doc.Add(fin);
                    _draft = null; _curveDragPts.Clear();
                    InkView.SetDraft(null);
                    _drag = DragMode.None;
                    break;

                case DragMode.DrawStroke:
                case DragMode.DrawMosaic:
                    // Strokes and mosaics are added only if they gathered at least one point.
                    if (_draft != null && DraftHasContent(_draft)) _doc.Add(_draft);
                    _draft = null;
                    InkView.SetDraft(null);
                    _drag = DragMode.None;
                    break;

                // Pairs with BeginErase in BeginDraw, closing the erase.
                case DragMode.Erase:
                    _doc.EndErase();
                    _drag = DragMode.None;
                    break;

                case DragMode.LassoSelect:
                    FinishLassoSelection();
                    break;

                case DragMode.MoveLasso:
                case DragMode.ResizeLasso:
                    CommitLassoTransform();
                    break;

                default:
                    _drag = DragMode.None;
                    break;
            }
        }

        // 右键：放弃当前拖拽/删除 > 取消工具/全选 > 兼容 Snipaste：右键放弃截图
        void OnMouseRightDown(object sender, MouseButtonEventArgs e)
        {
            if (IsOnChrome(e.OriginalSource as DependencyObject)) return;
            if (IsEditorOpen) { CommitEditor(); return; }

            if (_histIndex >= 0) { ExitHistoryPreview(); UpdateChrome(); return; }

            // Cancels the current drag. Lasso transforms are rolled back from their snapshots, a
            // lasso path is dropped, drafts are discarded, and EndErase is always called so an
            // erase in progress is closed.
            if (_drag != DragMode.None)
            {
                if (_drag is DragMode.MoveLasso or DragMode.ResizeLasso) RestoreLassoSnapshots();
                else if (_drag == DragMode.LassoSelect) { _lassoPathPhys.Clear(); UpdateLassoChrome(); }
                _drag = DragMode.None;
                _draft = null;
                _curveDragPts.Clear();
                _doc.EndErase();
                InkView.SetDraft(null);
                try { ReleaseMouseCapture(); } catch { }
                return;
            }
            // Then, one step per click: clear the lasso group, drop the tool, cancel if
            // annotations exist, clear the selection, and finally cancel the session.
            if (_tool == SnipTool.Lasso && _lassoSelected.Count > 0) { ClearLassoSelection(); return; }
            if (_tool != SnipTool.None) { SetTool(SnipTool.None); return; }
            if (_doc.Items.Count > 0) { CancelSnip(); return; }
            // After clearing the selection, re-detects at the last pointer position so the window
            // box comes back without moving the mouse.
            if (_hasSelection) { _hasSelection = false; _selDip = Rect.Empty; RefreshDetectAt(_lastDip); UpdateChrome(); return; }
            CancelSnip();
        }

        /// <summary>
        /// A left double-click copies at once. With no selection it uses the detected window, and
        /// FinishWith falls back to the monitor if none was detected.
        /// </summary>
        void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (IsOnChrome(e.OriginalSource as DependencyObject)) return;
            if (e.ChangedButton == MouseButton.Left)
            {
                // 兼容 Snipaste：双击 = 截图并自动复制到剪贴板
                // 未拖选时使用识别到的锁定窗口；没有识别到时复制当前显示器
                if (!_hasSelection && _detectOn && !_detectedPhys.IsEmpty)
                    SetSelectionFromPhysScreen(_detectedPhys);
                FinishWith(SnipExitAction.Copy);
            }
        }

        // 滚轮：绳索工具下缩放选中整组图元；绘图工具下调整线宽
        void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // With a lasso group selected and no drag, each wheel notch scales the group by 1.1 or
            // 1/1.1 about its centre.
            if (_tool == SnipTool.Lasso && _lassoSelected.Count > 0 && _drag == DragMode.None)
            {
                ZoomLassoByWheel(e.Delta > 0 ? 1.1 : 1 / 1.1);
                e.Handled = true;
                return;
            }
            switch (_tool)
            {
                case SnipTool.Pen:
                case SnipTool.Marker:
                case SnipTool.Rect:
                case SnipTool.Ellipse:
                case SnipTool.Line:
                case SnipTool.Arrow:
                case SnipTool.Text:
                case SnipTool.Mosaic:
                    // Changes the width by 1 physical pixel per notch, between 1 and 32. For
                    // example, 8 becomes 9, and no preset dot is highlighted.
                    _widthPhys = Math.Clamp(_widthPhys + (e.Delta > 0 ? 1 : -1), 1, 32);
                    SyncWidthDots();
                    e.Handled = true;
                    break;
            }
        }

        // =================================================================
        //  键盘快捷键
        // =================================================================

        void OnKeyDown(object sender, KeyEventArgs e)
        {
            // While the text editor is open, keys belong to it and are handled in OnEditorKeyDown.
            if (IsEditorOpen) return;
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

            // ---------- 终止 / 输出 ----------
            if (e.Key == Key.Escape) { CancelSnip(); e.Handled = true; return; }
            // The order matters: Ctrl+C, Ctrl+S and Ctrl+A are tested before the bare C, S and A
            // handlers further down.
            if (e.Key == Key.Enter) { FinishWith(SnipExitAction.Copy); e.Handled = true; return; }
            if (ctrl && e.Key == Key.C) { FinishWith(SnipExitAction.Copy); e.Handled = true; return; }
            if (ctrl && e.Key == Key.S) { FinishWith(SnipExitAction.Save); e.Handled = true; return; }
            if ((ctrl && e.Key == Key.T) || e.Key == Key.F3) { FinishWith(SnipExitAction.Pin); e.Handled = true; return; }

            // ---------- 撤销 / 重做 ----------
            if (ctrl && e.Key == Key.Z) { if (_doc.Undo()) SyncLassoSelectionWithDoc(); e.Handled = true; return; }
            // After undo or redo, SyncLassoSelectionWithDoc drops lasso items that are no longer
            // in the document.
            if (ctrl && e.Key == Key.Y) { if (_doc.Redo()) SyncLassoSelectionWithDoc(); e.Handled = true; return; }

            // ---------- 绘图中途：Space 翻转弯箭头方向 ----------
            if (e.Key == Key.Space && _drag == DragMode.DrawShape &&
                _draft is ShapeAnnotation arrow && arrow.Tool == SnipTool.Arrow && arrow.IsCurved)
            {
                // Space flips the side of a curved arrow's bend mid-drag and recomputes the
                // control point from the same samples.
                _curveFlip = !_curveFlip;
                arrow.Control = ComputeCurvedControl(arrow.Start, arrow.End, _curveDragPts, _curveFlip);
                InkView.Refresh();
                e.Handled = true;
                return;
            }

            // ---------- 绳索选中图元：Backspace / Delete 删除整组 ----------
            if ((e.Key == Key.Back || e.Key == Key.Delete) && _tool == SnipTool.Lasso && _lassoSelected.Count > 0 && _drag == DragMode.None)
            {
                // Deletes the whole lasso group, then clears the selection so it holds no removed
                // items.
                _doc.Delete(_lassoSelected);
                ClearLassoSelection();
                e.Handled = true;
                return;
            }

            // ---------- 全选 / 切换窗口识别 ----------
            if (ctrl && e.Key == Key.A) { if (!_hasSelection) SelectCurrentMonitor(); else SelectAll(); e.Handled = true; return; }
            // Tab toggles window detection. Turning it off hides the box and label; turning it on
            // detects at once when there is no selection.
            if (e.Key == Key.Tab) { _detectOn = !_detectOn; if (!_detectOn) { _detectedPhys = Rect.Empty; UpdateDetectBox(); UpdateSizeLabel(); } else if (!_hasSelection) RefreshDetectAt(_lastDip); e.Handled = true; return; }

            // ---------- 历史截图复闪 ----------
            if (e.Key == Key.OemComma) { StepHistory(-1); e.Handled = true; return; }
            // Comma steps back through history and period steps forward; see StepHistory.
            if (e.Key == Key.OemPeriod) { StepHistory(+1); e.Handled = true; return; }

            // ---------- 上次区域 / 放大镜 ----------
            if (e.Key == Key.R && !ctrl) { RepeatLastRegion(); e.Handled = true; return; }
            // A bare C copies the colour under the pointer.
            if (e.Key == Key.C && !ctrl) { CopyColorAtCursor(); e.Handled = true; return; }
            // Shift switches between the hex and RGB formats used by the magnifier and colour
            // copy.
            if (e.Key == Key.LeftShift || e.Key == Key.RightShift) { _colorHex = !_colorHex; UpdateMagnifier(); e.Handled = true; return; }
            // Alt arrives as Key.System with the real key in SystemKey. Holding it keeps the
            // magnifier visible until OnKeyUp.
            if (e.Key == Key.System && (e.SystemKey == Key.LeftAlt || e.SystemKey == Key.RightAlt))
            { _magHold = true; UpdateMagnifier(); e.Handled = true; return; }

            // ---------- WASD = 移动鼠标 1px；方向键 = 移动选区（Ctrl 扩大、Shift 缩小）----------
            if (e.Key is Key.W or Key.A or Key.S or Key.D && !ctrl) { NudgeCursor(e.Key); e.Handled = true; return; }
            // Arrow keys act only when a selection exists. A lasso group is nudged first;
            // otherwise the selection changes.
            if (e.Key is Key.Left or Key.Up or Key.Right or Key.Down)
            {
                if (_hasSelection)
                {
                    if (_tool == SnipTool.Lasso && _lassoSelected.Count > 0 && _drag == DragMode.None) { NudgeLasso(e.Key, shift); e.Handled = true; return; }
                    NudgeSelection(e.Key, ctrl, shift);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Releasing Alt ends the forced magnifier.
        /// </summary>
        void OnKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.System && (e.SystemKey == Key.LeftAlt || e.SystemKey == Key.RightAlt))
            { _magHold = false; UpdateMagnifier(); }
        }

        /// <summary>
        /// Moves the real cursor by one screen pixel, read and set in physical coordinates.
        /// </summary>
        void NudgeCursor(Key key)
        {
            if (!Win32.NativeMethods.GetCursorPos(out var p)) return;
            int dx = key == Key.A ? -1 : key == Key.D ? 1 : 0;
            int dy = key == Key.W ? -1 : key == Key.S ? 1 : 0;
            SetCursorPos(p.X + dx, p.Y + dy);
        }

        /// <summary>
        /// Steps of DipX/DipY are one capture pixel in DIP; at scale 1.5, one step is 0.667 DIP.
        /// Ctrl grows the selection toward the arrow, Shift shrinks it from that side, and a bare
        /// arrow moves it.
        /// </summary>
        void NudgeSelection(Key key, bool ctrl, bool shift)
        {
            // The selection is frozen once annotations exist, because they are placed in capture
            // pixels at fixed positions.
            if (_doc.Items.Count > 0) return; // 已标注后禁止调整选区，避免错位
            double dx = DipX, dy = DipY;
            var r = _selDip;
            if (ctrl)
            {
                if (key == Key.Right) r.Width += dx; else if (key == Key.Left) { r.X -= dx; r.Width += dx; }
                if (key == Key.Down) r.Height += dy; else if (key == Key.Up) { r.Y -= dy; r.Height += dy; }
                // Growing is clamped to the overlay by ClampSel.
                _selDip = ClampSel(r);
            }
            else if (shift)
            {
                if (key == Key.Right) r.Width -= dx; else if (key == Key.Left) { r.X += dx; r.Width -= dx; }
                if (key == Key.Down) r.Height -= dy; else if (key == Key.Up) { r.Y += dy; r.Height -= dy; }
                // A shrink that would go below MinSelDip is ignored, so the selection keeps its
                // last valid size.
                if (r.Width >= MinSelDip && r.Height >= MinSelDip) _selDip = r;
            }
            else
            {
                double mx = key == Key.Right ? dx : key == Key.Left ? -dx : 0;
                double my = key == Key.Down ? dy : key == Key.Up ? -dy : 0;
                // Moving keeps the size and stops at the overlay edges.
                _selDip = ClampSel(new Rect(r.X + mx, r.Y + my, r.Width, r.Height));
            }
            UpdateChrome();
        }

        /// <summary>
        /// Creates the draft for the current tool at the press point in capture pixels. Colour,
        /// width and style are copied in now, so later toolbar changes do not affect this shape.
        /// </summary>
        void BeginDraw(Point dip)
        {
            var p = DipToPhys(dip);
            switch (_tool)
            {
                case SnipTool.Rect:
                case SnipTool.Ellipse:
                    _draft = new ShapeAnnotation(_tool, p, p) { Color = _color, Width = _widthPhys };
                    _drag = DragMode.DrawShape;
                    break;
                case SnipTool.Line:
                    _draft = new ShapeAnnotation(_tool, p, p) { Color = _color, Width = _widthPhys, IsDashed = _lineDashed };
                    _drag = DragMode.DrawShape;
                    break;
                // The sample list starts at the press point, and the flip resets for each new
                // arrow.
                case SnipTool.Arrow:
                    _curveFlip = false;
                    _curveDragPts.Clear();
                    _curveDragPts.Add(p);
                    _draft = new ShapeAnnotation(_tool, p, p) { Color = _color, Width = _widthPhys, IsCurved = _arrowCurved };
                    _drag = DragMode.DrawShape;
                    break;
                case SnipTool.Pen:
                case SnipTool.Marker:
                    _draft = new StrokeAnnotation(_tool) { Color = _color, Width = _widthPhys };
                    ((StrokeAnnotation)_draft).AddPoint(p);
                    _drag = DragMode.DrawStroke;
                    break;
                case SnipTool.Mosaic:
                    // Each mosaic stroke draws from the pixelated crop placed over the crop
                    // rectangle. Its brush radius is at least 10, for example width 4 gives 10 and
                    // width 8 gives 20.
                    var crop = SelCropInt();
                    _draft = new MosaicAnnotation
                    {
                        Pixelated = EnsurePixelated(),
                        DestPhys = new Rect(crop.X, crop.Y, crop.Width, crop.Height),
                        Radius = Math.Max(10, _widthPhys * 2.5),
                    };
                    ((MosaicAnnotation)_draft).AddPoint(p);
                    _drag = DragMode.DrawMosaic;
                    break;
                // The eraser has no draft. It opens an erase and erases at the press point at
                // once, so a simple click also erases.
                case SnipTool.Eraser:
                    _doc.BeginErase();
                    _doc.EraseAt(p, 8);
                    _drag = DragMode.Erase;
                    break;
            }
            // Eraser and Text leave _draft as it was, so this call shows whatever draft is
            // current.
            InkView.SetDraft(_draft);
            CaptureMouse();
        }

        BitmapSource EnsurePixelated()
        {
            // The pixelated copy is built for the current crop at first use, then cached.
            // It is rebuilt whenever the crop differs from the one it was built for.
            var crop = SelCropInt();
            // Changing the crop, for example through history or a new selection, forces a rebuild.
            if (_pixelated == null || _pixelatedCrop != crop)
            {
                _pixelated = SnipImageService.Pixelate(new CroppedBitmap(_shot.Bitmap, crop), 12);
                _pixelatedCrop = crop;
            }
            return _pixelated;
        }

        /// <summary>
        /// Tools other than None need a selection, and otherwise only a toast is shown. Leaving the
        /// lasso tool drops its group.
        /// </summary>
        void SetTool(SnipTool t)
        {
            if (t != SnipTool.None && !_hasSelection) { Toast("请先拖选截图区域"); return; }
            if (_tool == SnipTool.Lasso && t != SnipTool.Lasso) ClearLassoSelection();
            _tool = t;
            SyncToolButtons();
            // The toolbar is repositioned because the options bar's visibility, and so the
            // toolbar's size, depends on the tool.
            PositionToolbar();
            UpdateCursor(_lastDip);
            UpdateMagnifier();
        }

        /// <summary>
        /// Keeps the undo and redo buttons in step with the document; also called from
        /// SyncToolButtons.
        /// </summary>
        void OnDocChanged()
        {
            if (_undoBtn != null) _undoBtn.IsEnabled = _doc.CanUndo;
            if (_redoBtn != null) _redoBtn.IsEnabled = _doc.CanRedo;
        }

        // =================================================================
        //  文字编辑器
        // =================================================================

        bool IsEditorOpen => EditorHost.Visibility == Visibility.Visible;

        /// <summary>
        /// Font size is (width × 3 + 8) physical pixels in DIP, at least 12. For example, width 4
        /// at scale 1.5 gives 20 × 0.667 = 13.3. The editor box is kept within the selection,
        /// allowing 170×34 DIP when there is room.
        /// </summary>
        void OpenEditor(Point dip)
        {
            Editor.FontSize = Math.Max(12, (_widthPhys * 3 + 8) * DipY);
            Editor.Foreground = new SolidColorBrush(_color);
            Editor.Text = string.Empty;
            double ex = Math.Clamp(dip.X, _selDip.Left, Math.Max(_selDip.Left, _selDip.Right - 170));
            double ey = Math.Clamp(dip.Y, _selDip.Top, Math.Max(_selDip.Top, _selDip.Bottom - 34));
            Canvas.SetLeft(EditorHost, ex);
            Canvas.SetTop(EditorHost, ey);
            EditorHost.Visibility = Visibility.Visible;
            Editor.Focus();
        }

        /// <summary>
        /// Reads the editor's position and font size before hiding it, then stores them in capture
        /// pixels. Trailing line breaks are trimmed, and whitespace-only text adds nothing.
        /// </summary>
        void CommitEditor()
        {
            if (!IsEditorOpen) return;
            string text = Editor.Text.TrimEnd('\r', '\n');
            double left = Canvas.GetLeft(EditorHost);
            double top = Canvas.GetTop(EditorHost);
            double fontDip = Editor.FontSize;
            EditorHost.Visibility = Visibility.Collapsed;
            Keyboard.Focus(this);
            if (text.Trim().Length == 0) return;
            _doc.Add(new TextAnnotation
            {
                Text = text,
                Position = new Point(left * ScaleX, top * ScaleY),
                FontSize = fontDip * ScaleY,
                Color = _color,
                Width = _widthPhys,
            });
        }

        /// <summary>
        /// Esc empties and hides the editor without adding text; Ctrl+Enter commits it.
        /// </summary>
        void OnEditorKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Esc 放弃输入
                Editor.Text = string.Empty;
                EditorHost.Visibility = Visibility.Collapsed;
                Keyboard.Focus(this);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // Ctrl+Enter 把文字放到图中
                CommitEditor();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Losing focus commits the text, so clicking elsewhere keeps what was typed.
        /// </summary>
        void OnEditorLostFocus(object sender, RoutedEventArgs e)
        {
            if (IsEditorOpen) CommitEditor();
        }

        // =================================================================
        //  历史截图回放
        // =================================================================

        void StepHistory(int dir)
        {
            // The first step saves the selection. Comma then starts at the newest record (Count -
            // 1) and period at the oldest (0).
            var history = App.CurrentApp.Snip.History;
            if (history.Count == 0) { Toast("暂无历史截图"); return; }

            if (_histIndex < 0)
            {
                _selBackup = _selDip;
                _hadSelBackup = _hasSelection;
                _histIndex = dir < 0 ? history.Count - 1 : 0;
            }
            else
            {
                // Stepping past the newest leaves the preview. Stepping below 0 wraps, for example
                // with 3 records index 0 and dir -1 give (-1 + 3) % 3 = 2.
                int next = _histIndex + dir;
                if (next >= history.Count) { ExitHistoryPreview(); UpdateChrome(); return; }
                _histIndex = (next + history.Count) % history.Count;
            }
            ShowHistoryRecord(history[_histIndex], history.Count);
        }

        /// <summary>
        /// RegionPhys is treated as capture-relative pixels, in the same space as SelCropInt. The
        /// stored image is stretched over the matching selection.
        /// </summary>
        void ShowHistoryRecord(SnipManager.SnipRecord rec, int total)
        {
            var r = rec.RegionPhys;
            _selDip = new Rect(r.X * DipX, r.Y * DipY, r.Width * DipX, r.Height * DipY);
            _hasSelection = true;

            HistoryImage.Source = rec.Image;
            Canvas.SetLeft(HistoryImage, _selDip.X);
            Canvas.SetTop(HistoryImage, _selDip.Y);
            HistoryImage.Width = _selDip.Width;
            HistoryImage.Height = _selDip.Height;
            HistoryImage.Visibility = Visibility.Visible;

            UpdateChrome();
            // The size label is replaced with the record counter; UpdateSizeLabel leaves it alone
            // while _histIndex >= 0.
            SizeText.Text = $"历史 {(_histIndex + 1)}/{total}" + " · Enter 复制 · ,/. 切换";
            SizeLabel.Visibility = Visibility.Visible;
            PositionSizeLabel();
        }

        /// <summary>
        /// Restores the saved selection. Callers run UpdateChrome themselves when needed.
        /// </summary>
        void ExitHistoryPreview()
        {
            _histIndex = -1;
            HistoryImage.Visibility = Visibility.Collapsed;
            _selDip = _selBackup;
            _hasSelection = _hadSelBackup;
        }

        /// <summary>
        /// Reuses the newest history region, clamped into view. It does nothing once annotations
        /// exist, since the selection is frozen then.
        /// </summary>
        void RepeatLastRegion()
        {
            var history = App.CurrentApp.Snip.History;
            if (history.Count == 0 || _doc.Items.Count > 0) return;
            var r = history[^1].RegionPhys;
            _selDip = ClampSel(new Rect(r.X * DipX, r.Y * DipY, r.Width * DipX, r.Height * DipY));
            _hasSelection = true;
            UpdateChrome();
        }

        // =================================================================
        //  放大镜 / 颜色拾取
        // =================================================================

        bool _colorHex = true;

        /// <summary>
        /// Reads the capture pixel under the last pointer position and copies it as "#RRGGBB" or
        /// "R, G, B". Clipboard failures are ignored, and then no toast is shown.
        /// </summary>
        void CopyColorAtCursor()
        {
            if (_shot == null) return;
            int px = (int)Math.Floor(_lastDip.X * ScaleX);
            int py = (int)Math.Floor(_lastDip.Y * ScaleY);
            var c = Win32.ScreenCaptureService.GetPixel(_shot.Bitmap, px, py);
            string text = _colorHex
                ? $"#{c.R:X2}{c.G:X2}{c.B:X2}"
                : $"{c.R}, {c.G}, {c.B}";
            try { Clipboard.SetText(text); Toast($"已复制颜色 {text}（按 {HotkeyService.Format(App.CurrentApp.Settings.PinHotkeyModifiers, App.CurrentApp.Settings.PinHotkeyKey)} 贴出）"); }
            catch { }
        }

        /// <summary>
        /// The magnifier shows while Alt is held, while dragging or resizing the selection, or
        /// before any selection with no tool. It is hidden over the toolbar or while editing text.
        /// </summary>
        void UpdateMagnifier()
        {
            if (_shot == null) { Magnifier.Visibility = Visibility.Collapsed; return; }
            // 放大镜：Alt 按住 / 拖选或调整选区时 / 尚未选区时显示；其他时候隐藏
            bool show = !IsEditorOpen && !IsOverToolbar(_lastDip) &&
                (_magHold || _drag is DragMode.NewSelect or DragMode.ResizeSel || (!_hasSelection && _drag == DragMode.None && _tool == SnipTool.None));
            if (!show) { Magnifier.Visibility = Visibility.Collapsed; return; }
            Magnifier.Visibility = Visibility.Visible;

            // The sampled pixel is clamped into the bitmap even when the pointer is at the
            // overlay's far edge.
            int cx = Math.Clamp((int)Math.Floor(_lastDip.X * ScaleX), 0, _shot.PhysWidth - 1);
            int cy = Math.Clamp((int)Math.Floor(_lastDip.Y * ScaleY), 0, _shot.PhysHeight - 1);
            int half = (MagPixels - 1) / 2;
            // The 15-pixel window is shifted to stay inside the bitmap, so near an edge the cursor
            // pixel is not centred. For example, cx 3 gives left 0. With a capture under 15
            // pixels, the previous image is left as it was.
            if (_shot.PhysWidth >= MagPixels && _shot.PhysHeight >= MagPixels)
            {
                int left = Math.Clamp(cx - half, 0, _shot.PhysWidth - MagPixels);
                int top = Math.Clamp(cy - half, 0, _shot.PhysHeight - MagPixels);
                MagImage.Source = new CroppedBitmap(_shot.Bitmap, new Int32Rect(left, top, MagPixels, MagPixels));
            }

            var col = Win32.ScreenCaptureService.GetPixel(_shot.Bitmap, cx, cy);
            MagColorText.Text = _colorHex ? $"#{col.R:X2}{col.G:X2}{col.B:X2}" : $"rgb({col.R}, {col.G}, {col.B})";
            // Shown as absolute screen coordinates by adding the capture origin back.
            MagPosText.Text = $"({cx + _shot.PhysLeft}, {cy + _shot.PhysTop})";

            // Placed 18 DIP below-right of the pointer. It flips to the other side when its
            // 170×226 DIP panel would pass the overlay edge.
            double mx = _lastDip.X + 18, my = _lastDip.Y + 18;
            if (mx + 170 > ViewWidth - 4) mx = _lastDip.X - 18 - 170;
            if (my + 226 > ViewHeight - 4) my = _lastDip.Y - 18 - 226;
            Canvas.SetLeft(Magnifier, Math.Max(2, mx));
            Canvas.SetTop(Magnifier, Math.Max(2, my));
        }

        /// <summary>
        /// Tests the point against the toolbar's placed bounds; always false while the toolbar is
        /// hidden.
        /// </summary>
        bool IsOverToolbar(Point dip)
        {
            if (ToolbarHost.Visibility != Visibility.Visible) return false;
            double l = Canvas.GetLeft(ToolbarHost), t = Canvas.GetTop(ToolbarHost);
            return dip.X >= l && dip.X <= l + ToolbarHost.ActualWidth && dip.Y >= t && dip.Y <= t + ToolbarHost.ActualHeight;
        }

        // =================================================================
        //  遮罩 / 选区外观
        // =================================================================

        void UpdateChrome()
        {
            // Even-odd fill of the full overlay plus the selection leaves the selection as an
            // undimmed hole.
            GeometryGroup dim = new() { FillRule = FillRule.EvenOdd };
            dim.Children.Add(new RectangleGeometry(new Rect(0, 0, ViewWidth, ViewHeight)));
            if (_hasSelection) dim.Children.Add(new RectangleGeometry(_selDip));
            DimPath.Data = dim;

            bool has = _hasSelection;
            SelFrame.Visibility = SelFrameDark.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            if (has)
            {
                foreach (var f in new[] { SelFrame, SelFrameDark })
                {
                    Canvas.SetLeft(f, _selDip.X);
                    Canvas.SetTop(f, _selDip.Y);
                    f.Width = _selDip.Width;
                    f.Height = _selDip.Height;
                }
            }
            // Handles appear only while the selection can be resized: no annotations and no
            // history preview, the same rule HitHandle uses.
            PlaceHandles(_handles, _selDip, has && _doc.Items.Count == 0 && _histIndex < 0);
            UpdateSizeLabel();
            PositionToolbar();

            // Ink outside the selection is clipped from view as well as from the crop.
            InkView.Clip = _hasSelection ? new RectangleGeometry(_selDip) : null;
            UpdateMagnifier();
        }

        /// <summary>
        /// Centres each of the eight handles on its point of the rectangle, or hides them all when
        /// hidden or empty.
        /// </summary>
        static void PlaceHandles(List<Shapes.Rectangle> handles, Rect rect, bool show)
        {
            for (int i = 0; i < 8; i++)
            {
                var h = handles[i];
                if (!show || rect.IsEmpty) { h.Visibility = Visibility.Collapsed; continue; }
                var c = HandleCenter(rect, i);
                h.Visibility = Visibility.Visible;
                Canvas.SetLeft(h, c.X - 3.5);
                Canvas.SetTop(h, c.Y - 3.5);
            }
        }

        /// <summary>
        /// Handle numbering: 0 top-left, 1 top-centre, 2 top-right, 3 right-centre, 4 bottom-right,
        /// 5 bottom-centre, 6 bottom-left, 7 left-centre. ResizeByHandle, ComputeResizedLassoBox
        /// and HandleCursor all rely on it.
        /// </summary>
        static Point HandleCenter(Rect r, int i) => i switch
        {
            0 => new Point(r.Left, r.Top),
            1 => new Point(r.Left + r.Width / 2, r.Top),
            2 => new Point(r.Right, r.Top),
            3 => new Point(r.Right, r.Top + r.Height / 2),
            4 => new Point(r.Right, r.Bottom),
            5 => new Point(r.Left + r.Width / 2, r.Bottom),
            6 => new Point(r.Left, r.Bottom),
            7 => new Point(r.Left, r.Top + r.Height / 2),
            _ => default,
        };

        /// <summary>
        /// Square hit zone of ±radius DIP around each handle centre. The lowest index wins where
        /// zones overlap on small rectangles.
        /// </summary>
        static int HitHandleIn(Rect rect, Point dip, double radius = 6.0)
        {
            if (rect.IsEmpty) return -1;
            for (int i = 0; i < 8; i++)
            {
                var c = HandleCenter(rect, i);
                if (Math.Abs(dip.X - c.X) <= radius && Math.Abs(dip.Y - c.Y) <= radius) return i;
            }
            return -1;
        }

        int HitHandle(Point dip)
        {
            // The same enable rule as the visible handles in UpdateChrome.
            if (!_hasSelection || _doc.Items.Count > 0 || _histIndex >= 0) return -1;
            return HitHandleIn(_selDip, dip);
        }

        void ResizeByHandle(Point dip)
        {
            double dx = dip.X - _dragStartDip.X;
            double dy = dip.Y - _dragStartDip.Y;
            var r = _selBeforeDrag;
            double x0 = r.Left, y0 = r.Top, x1 = r.Right, y1 = r.Bottom;
            // Handles 0, 6 and 7 move the left edge; 2, 3 and 4 the right; 0, 1 and 2 the top; 4,
            // 5 and 6 the bottom.
            if (_handleIndex == 0 || _handleIndex == 6 || _handleIndex == 7) x0 += dx;
            if (_handleIndex == 2 || _handleIndex == 3 || _handleIndex == 4) x1 += dx;
            if (_handleIndex == 0 || _handleIndex == 1 || _handleIndex == 2) y0 += dy;
            if (_handleIndex == 4 || _handleIndex == 5 || _handleIndex == 6) y1 += dy;
            // Normalising lets an edge be dragged past the opposite one, flipping the rectangle. A
            // result under MinSelDip is ignored, keeping the last valid selection.
            var nr = NormRect(new Point(x0, y0), new Point(x1, y1));
            if (nr.Width >= MinSelDip && nr.Height >= MinSelDip) _selDip = ClampSel(nr);
        }

        void UpdateSizeLabel()
        {
            // During history preview the label shows the record counter and is left alone.
            if (_histIndex >= 0) return;
            if (_hasSelection)
            {
                // Reports the selection in capture pixels. For example, 200×100 DIP at scale 1.5
                // reads 300 × 150.
                SizeText.Text = $"{(int)Math.Round(_selDip.Width * ScaleX)} × {(int)Math.Round(_selDip.Height * ScaleY)}";
                SizeLabel.Visibility = Visibility.Visible;
                PositionSizeLabel();
            }
            else if (!_detectedPhys.IsEmpty)
            {
                SizeText.Text = $"窗口 {(int)_detectedPhys.Width} × {(int)_detectedPhys.Height}";
                SizeLabel.Visibility = Visibility.Visible;
                // The window label sits 28 DIP above the detected window, moved inside when that
                // would leave the top of the view.
                double x = Math.Clamp((_detectedPhys.X - _shot.PhysLeft) * DipX, 2, Math.Max(2, ViewWidth - 140));
                double y = (_detectedPhys.Y - _shot.PhysTop) * DipY - 28;
                if (y < 2) y += 32;
                Canvas.SetLeft(SizeLabel, x);
                Canvas.SetTop(SizeLabel, y);
            }
            else SizeLabel.Visibility = Visibility.Collapsed;
        }

        void PositionSizeLabel()
        {
            double y = _selDip.Top - 28;
            // Above the selection when there is room, otherwise just inside its top edge.
            if (y < 2) y = _selDip.Top + 4;
            double x = Math.Clamp(_selDip.Left, 2, Math.Max(2, ViewWidth - 120));
            Canvas.SetLeft(SizeLabel, x);
            Canvas.SetTop(SizeLabel, y);
        }

        /// <summary>
        /// The blue window box shows only when hovering with no selection, clipped to the overlay,
        /// and is hidden if under 1 DIP.
        /// </summary>
        void UpdateDetectBox()
        {
            if (_detectedPhys.IsEmpty || _hasSelection)
            {
                DetectBox.Visibility = Visibility.Collapsed;
                return;
            }
            var r = _detectedPhys;
            var rel = Rect.Intersect(
                new Rect((r.X - _shot.PhysLeft) * DipX, (r.Y - _shot.PhysTop) * DipY,
                         r.Width * DipX, r.Height * DipY),
                new Rect(0, 0, ViewWidth, ViewHeight));
            if (rel.IsEmpty || rel.Width < 1 || rel.Height < 1)
            {
                DetectBox.Visibility = Visibility.Collapsed;
                return;
            }
            DetectBox.Visibility = Visibility.Visible;
            Canvas.SetLeft(DetectBox, rel.X);
            Canvas.SetTop(DetectBox, rel.Y);
            DetectBox.Width = rel.Width;
            DetectBox.Height = rel.Height;
        }

        /// <summary>
        /// Measured before reading DesiredSize, since it may not be laid out yet. It goes 8 DIP
        /// below the selection, above it if that overflows, and inside the view if both overflow; x
        /// is clamped so it stays on screen.
        /// </summary>
        void PositionToolbar()
        {
            if (!_hasSelection || _histIndex >= 0) { ToolbarHost.Visibility = Visibility.Collapsed; return; }
            ToolbarHost.Visibility = Visibility.Visible;
            ToolbarHost.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var ts = ToolbarHost.DesiredSize;
            double x = _selDip.Left;
            double y = _selDip.Bottom + 8;
            if (y + ts.Height > ViewHeight - 4) y = _selDip.Top - ts.Height - 8;
            if (y < 4) y = Math.Min(_selDip.Bottom + 8, Math.Max(4, ViewHeight - ts.Height - 4));
            x = Math.Clamp(x, 4, Math.Max(4, ViewWidth - ts.Width - 4));
            Canvas.SetLeft(ToolbarHost, x);
            Canvas.SetTop(ToolbarHost, y);
        }

        /// <summary>
        /// Mirrors the priority of OnMouseLeftDown, so the cursor shows what a press at this point
        /// would do.
        /// </summary>
        void UpdateCursor(Point dip)
        {
            if (_drag == DragMode.MoveSel || _drag == DragMode.MoveLasso) { Cursor = Cursors.SizeAll; return; }
            if (_drag == DragMode.ResizeSel) { Cursor = HandleCursor(_handleIndex); return; }
            if (_drag == DragMode.ResizeLasso) { Cursor = HandleCursor(_lassoHandleIndex); return; }
            if (_drag != DragMode.None) { Cursor = Cursors.Cross; return; }
            if (_tool == SnipTool.Lasso && _hasSelection && _lassoSelected.Count > 0)
            {
                int lh = HitLassoHandle(dip);
                if (lh >= 0) { Cursor = HandleCursor(lh); return; }
                if (IsInsideLassoFrame(dip)) { Cursor = Cursors.SizeAll; return; }
            }
            if (_tool != SnipTool.None && _hasSelection && _selDip.Contains(dip))
            {
                Cursor = _tool == SnipTool.Text ? Cursors.IBeam : Cursors.Cross;
                return;
            }
            if (_doc.Items.Count == 0 && _hasSelection)
            {
                int h = HitHandle(dip);
                if (h >= 0) { Cursor = HandleCursor(h); return; }
                if (_selDip.Contains(dip)) { Cursor = Cursors.SizeAll; return; }
            }
            Cursor = Cursors.Cross;
        }

        /// <summary>
        /// Maps a handle index to a resize cursor. Indexes 3 and 7, and any other value, get the
        /// horizontal one.
        /// </summary>
        static Cursor HandleCursor(int i) => i switch
        {
            0 or 4 => Cursors.SizeNWSE,
            2 or 6 => Cursors.SizeNESW,
            1 or 5 => Cursors.SizeNS,
            _ => Cursors.SizeWE,
        };

        // =================================================================
        //  绳索工具（贝塞尔选择 + 整组变换）
        // =================================================================

        void BeginLassoTransform(DragMode mode, Point dip, int handleIndex)
        {
            // Records the starting box and a snapshot of every selected item. Move and resize
            // steps always transform from these, never from the last step.
            _drag = mode;
            _lassoHandleIndex = handleIndex;
            _lassoDragStartPhys = DipToPhys(dip);
            _lassoBoxBeforeDragPhys = ComputeGroupBounds(_lassoSelected);
            _lassoSnapshots = _lassoSelected.Select(a => (a, a.CaptureState())).ToList();
            CaptureMouse();
        }

        /// <summary>
        /// Translates every item from its snapshot by the total pointer offset, with a uniform
        /// scale of 0. NotifyModified redraws without adding undo history.
        /// </summary>
        void ApplyLassoMove(Point curPhys)
        {
            if (_lassoSnapshots.Count == 0 || _lassoBoxBeforeDragPhys.IsEmpty) return;
            var d = curPhys - _lassoDragStartPhys;
            var to = new Rect(_lassoBoxBeforeDragPhys.X + d.X, _lassoBoxBeforeDragPhys.Y + d.Y,
                              _lassoBoxBeforeDragPhys.Width, _lassoBoxBeforeDragPhys.Height);
            foreach (var (item, snap) in _lassoSnapshots) item.ApplyTransform(snap, _lassoBoxBeforeDragPhys, to, 0);
            _doc.NotifyModified();
            UpdateLassoChrome();
        }

        void ApplyLassoResize(Point curPhys)
        {
            if (_lassoSnapshots.Count == 0 || _lassoBoxBeforeDragPhys.IsEmpty) return;
            var d = curPhys - _lassoDragStartPhys;
            // allText is true when any selected item is text, and allSame when every one is. The
            // aspect ratio is locked for corner handles when any item is text or Shift is held,
            // and for every handle when all items are text.
            bool allText = _lassoSelected.Any(a => a is TextAnnotation);
            bool allSame = _lassoSelected.All(a => a is TextAnnotation);
            bool lockAspect = (_lassoHandleIndex is 0 or 2 or 4 or 6
                               && (allText || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))) || allSame;
            var to = ComputeResizedLassoBox(_lassoBoxBeforeDragPhys, _lassoHandleIndex, d, lockAspect, out double uniformScale);
            foreach (var (item, snap) in _lassoSnapshots) item.ApplyTransform(snap, _lassoBoxBeforeDragPhys, to, uniformScale);
            _doc.NotifyModified();
            UpdateLassoChrome();
        }

        /// <summary>
        /// Turns the before and after states of every dragged item into one undo step, so a whole
        /// drag undoes at once.
        /// </summary>
        void CommitLassoTransform()
        {
            _drag = DragMode.None;
            if (_lassoSnapshots.Count > 0)
            {
                var records = _lassoSnapshots.Select(s => new TransformRecord(s.Item, s.Snap, s.Item.CaptureState())).ToList();
                _doc.CommitTransform(records);
                _lassoSnapshots.Clear();
            }
            UpdateLassoChrome();
        }

        /// <summary>
        /// Puts the items back to their drag-start state without touching undo history.
        /// </summary>
        void RestoreLassoSnapshots()
        {
            if (_lassoSnapshots.Count == 0) return;
            foreach (var (item, snap) in _lassoSnapshots) item.RestoreState(snap);
            _lassoSnapshots.Clear();
            _doc.NotifyModified();
            UpdateLassoChrome();
        }

        /// <summary>
        /// A path with at least 3 points spanning 10 DIP-equivalents on either axis counts as a
        /// lasso; at ScaleX 1.5 that is 15 pixels. It selects every item the path hits, in document
        /// order. Anything smaller counts as a click and picks the topmost item within max(8, 8 ×
        /// ScaleX) pixels.
        /// </summary>
        void FinishLassoSelection()
        {
            _drag = DragMode.None;
            _lassoSelected.Clear();
            if (_lassoPathPhys.Count > 0)
            {
                var bounds = SnipAnnotation.PolygonBounds(_lassoPathPhys);
                bool isGesture = _lassoPathPhys.Count >= 3 && (bounds.Width >= 10 * ScaleX || bounds.Height >= 10 * ScaleY);
                if (isGesture)
                {
                    // 命中保持物体创建顺序，不随圈选路径方向变化
                    foreach (var it in _doc.Items)
                        if (it.HitsLasso(_lassoPathPhys)) _lassoSelected.Add(it);
                }
                else
                {
                    // 单击 = 选中最上层的标注物体
                    var p = _lassoPathPhys[0];
                    double r = Math.Max(8, 8 * ScaleX);
                    for (int i = _doc.Items.Count - 1; i >= 0; i--)
                        if (_doc.Items[i].HitTest(p, r)) { _lassoSelected.Add(_doc.Items[i]); break; }
                }
            }
            _lassoPathPhys.Clear();
            UpdateLassoChrome();
            UpdateCursor(_lastDip);
        }

        /// <summary>
        /// Drops the path, the group, the snapshots and the cached frame, then hides the lasso
        /// visuals.
        /// </summary>
        void ClearLassoSelection()
        {
            _lassoPathPhys.Clear();
            _lassoSelected.Clear();
            _lassoSnapshots.Clear();
            _lassoGeomBoxPhys = Rect.Empty;
            UpdateLassoChrome();
        }

        /// <summary>
        /// Keeps only selected items still in the document after undo or redo.
        /// </summary>
        void SyncLassoSelectionWithDoc()
        {
            _lassoSelected.RemoveAll(a => !_doc.Items.Contains(a));
            UpdateLassoChrome();
        }

        /// <summary>
        /// Scales the group about its centre. Sizes are kept at least 8 (or the current size if
        /// smaller) and at most twice the capture's longer side, 4000 before doubling when there is
        /// no capture. For example, 100×50 at factor 1.1 becomes 110×55. Each notch is its own undo
        /// step.
        /// </summary>
        void ZoomLassoByWheel(double factor)
        {
            var b = ComputeGroupBounds(_lassoSelected);
            if (b.IsEmpty) return;
            double minW = b.Width >= 8 ? 8 : b.Width, minH = b.Height >= 8 ? 8 : b.Height;
            double maxSize = Math.Max(_shot?.PhysWidth ?? 4000, _shot?.PhysHeight ?? 4000) * 2;
            double nw = b.Width > 0 ? Math.Clamp(b.Width * factor, minW, maxSize) : 0;
            double nh = b.Height > 0 ? Math.Clamp(b.Height * factor, minH, maxSize) : 0;
            // The uniform scale comes from the width when it is at least 2, else from the height,
            // else the raw factor. When clamping leaves it at 1, nothing is done.
            double scale = b.Width >= 2 ? nw / b.Width : b.Height >= 2 ? nh / b.Height : factor;
            if (Math.Abs(scale - 1) < 0.0001) return;
            double cx = b.X + b.Width / 2, cy = b.Y + b.Height / 2;
            var to = new Rect(cx - nw / 2, cy - nh / 2, nw, nh);
            var records = new List<TransformRecord>(_lassoSelected.Count);
            foreach (var item in _lassoSelected)
            {
                var snap = item.CaptureState();
                item.ApplyTransform(snap, b, to, scale);
                records.Add(new TransformRecord(item, snap, item.CaptureState()));
            }
            _doc.CommitTransform(records);
            UpdateLassoChrome();
        }

        /// <summary>
        /// Moves the group 1 capture pixel per arrow key, or 5 with Shift, as one undo step per key
        /// press.
        /// </summary>
        void NudgeLasso(Key key, bool shift)
        {
            double step = shift ? 5 : 1;
            double dx = key == Key.Left ? -step : key == Key.Right ? step : 0;
            double dy = key == Key.Up ? -step : key == Key.Down ? step : 0;
            var b = ComputeGroupBounds(_lassoSelected);
            if (b.IsEmpty) return;
            var to = new Rect(b.X + dx, b.Y + dy, b.Width, b.Height);
            var records = new List<TransformRecord>(_lassoSelected.Count);
            foreach (var item in _lassoSelected)
            {
                var snap = item.CaptureState();
                item.ApplyTransform(snap, b, to, 0);
                records.Add(new TransformRecord(item, snap, item.CaptureState()));
            }
            _doc.CommitTransform(records);
            UpdateLassoChrome();
        }

        void UpdateLassoChrome()
        {
            // 圈选中发虚线路径（用物理像素路径重建 DIP 几何）
            if (_drag == DragMode.LassoSelect && _lassoPathPhys.Count >= 2)
            {
                // Rebuilds the closed dashed lasso path in DIP from its capture-pixel points while
                // the lasso is being drawn.
                var sg = new StreamGeometry();
                using (var ctx = sg.Open())
                {
                    ctx.BeginFigure(new Point(_lassoPathPhys[0].X * DipX, _lassoPathPhys[0].Y * DipY), isFilled: true, isClosed: true);
                    for (int i = 1; i < _lassoPathPhys.Count; i++)
                        ctx.LineTo(new Point(_lassoPathPhys[i].X * DipX, _lassoPathPhys[i].Y * DipY), isStroked: true, isSmoothJoin: false);
                }
                sg.Freeze();
                LassoPath.Data = sg;
                LassoPath.Visibility = Visibility.Visible;
            }
            else
            {
                LassoPath.Visibility = Visibility.Collapsed;
                LassoPath.Data = null;
            }

            // 已选中图元：整组外扩虚线框 + 8 个缩放把手
            if (_tool == SnipTool.Lasso && _lassoSelected.Count > 0 && _drag != DragMode.LassoSelect)
            {
                // The group frame is shown only after the lasso is released. It is recomputed from
                // the current item bounds so it follows transforms and undo.
                _lassoGeomBoxPhys = ComputeGroupBounds(_lassoSelected);
                var frameDip = GetLassoVisualRectDip();
                LassoFrame.Visibility = LassoFrameDark.Visibility = Visibility.Visible;
                foreach (var f in new[] { LassoFrame, LassoFrameDark })
                {
                    Canvas.SetLeft(f, frameDip.X);
                    Canvas.SetTop(f, frameDip.Y);
                    f.Width = frameDip.Width;
                    f.Height = frameDip.Height;
                }
                PlaceHandles(_lassoHandles, frameDip, show: true);
            }
            else
            {
                LassoFrame.Visibility = LassoFrameDark.Visibility = Visibility.Collapsed;
                PlaceHandles(_lassoHandles, Rect.Empty, show: false);
            }
        }

        /// <summary>
        /// Converts the group bounds to DIP, pads 6 DIP on each side, and widens each side to at
        /// least 16 DIP about its centre. For example, a 2×2 pixel item at scale 1 becomes 14, then
        /// 16, DIP wide.
        /// </summary>
        Rect GetLassoVisualRectDip()
        {
            if (_lassoGeomBoxPhys.IsEmpty) return Rect.Empty;
            var r = new Rect(_lassoGeomBoxPhys.X * DipX, _lassoGeomBoxPhys.Y * DipY,
                             _lassoGeomBoxPhys.Width * DipX, _lassoGeomBoxPhys.Height * DipY);
            r.Inflate(6, 6);
            if (r.Width < 16) { double cx = r.X + r.Width / 2; r.X = cx - 8; r.Width = 16; }
            if (r.Height < 16) { double cy = r.Y + r.Height / 2; r.Y = cy - 8; r.Height = 16; }
            return r;
        }

        int HitLassoHandle(Point dip)
        {
            if (_tool != SnipTool.Lasso || _lassoSelected.Count == 0) return -1;
            // The lasso handles use a 7 DIP tolerance, slightly more than the selection's 6.
            return HitHandleIn(GetLassoVisualRectDip(), dip, 7.0);
        }

        bool IsInsideLassoFrame(Point dip)
        {
            if (_tool != SnipTool.Lasso || _lassoSelected.Count == 0) return false;
            return GetLassoVisualRectDip().Contains(dip);
        }

        /// <summary>
        /// Union of every non-empty item bound; empty when no item has bounds.
        /// </summary>
        static Rect ComputeGroupBounds(IReadOnlyList<SnipAnnotation> items)
        {
            Rect r = Rect.Empty;
            for (int i = 0; i < items.Count; i++)
            {
                var b = items[i].Bounds;
                if (b.IsEmpty) continue;
                if (r.IsEmpty) r = b;
                else r.Union(b);
            }
            return r;
        }

        // 计算新包围盒（handle 对侧为锚点）；uniformScale 仅同比例时返回
        static Rect ComputeResizedLassoBox(Rect src, int handleIndex, Vector deltaPhys, bool lockAspect, out double uniformScale)
        {
            // The minimum size is 8 pixels, or the current size when it is already smaller.
            double minW = src.Width >= 8 ? 8 : Math.Max(0, src.Width);
            double minH = src.Height >= 8 ? 8 : Math.Max(0, src.Height);
            double x0 = src.Left, y0 = src.Top, x1 = src.Right, y1 = src.Bottom;
            // Each moved edge stops the minimum size short of the opposite one, so the box never
            // flips.
            if (handleIndex == 0 || handleIndex == 6 || handleIndex == 7) x0 = Math.Min(x1 - minW, x0 + deltaPhys.X);
            if (handleIndex == 2 || handleIndex == 3 || handleIndex == 4) x1 = Math.Max(x0 + minW, x1 + deltaPhys.X);
            if (handleIndex == 0 || handleIndex == 1 || handleIndex == 2) y0 = Math.Min(y1 - minH, y0 + deltaPhys.Y);
            if (handleIndex == 4 || handleIndex == 5 || handleIndex == 6) y1 = Math.Max(y0 + minH, y1 + deltaPhys.Y);

            // Aspect lock: edge handles take their own axis's factor, and corner handles take
            // whichever factor differs more from 1. For example, 100×50 dragged at handle 4 by
            // (20, 5) gives sx 1.2 and sy 1.1, so s 1.2 and 120×60 anchored at the top-left.
            if (lockAspect && src.Width >= 4 && src.Height >= 4)
            {
                double sx = (x1 - x0) / src.Width, sy = (y1 - y0) / src.Height;
                double s = handleIndex switch
                {
                    1 or 5 => sy,
                    3 or 7 => sx,
                    _ => Math.Abs(sx - 1) >= Math.Abs(sy - 1) ? sx : sy,
                };
                // The factor keeps both sides at least 8 pixels.
                s = Math.Max(s, Math.Max(8 / src.Width, 8 / src.Height));
                double nw = src.Width * s, nh = src.Height * s;
                // The side opposite the handle is the anchor. For an edge handle, the other axis
                // stays centred on the source box.
                if (handleIndex == 0 || handleIndex == 6 || handleIndex == 7) { x0 = src.Right - nw; x1 = src.Right; }
                else if (handleIndex == 2 || handleIndex == 3 || handleIndex == 4) { x0 = src.Left; x1 = src.Left + nw; }
                else { x0 = src.Left + (src.Width - nw) / 2; x1 = x0 + nw; }
                if (handleIndex == 0 || handleIndex == 1 || handleIndex == 2) { y0 = src.Bottom - nh; y1 = src.Bottom; }
                else if (handleIndex == 4 || handleIndex == 5 || handleIndex == 6) { y0 = src.Top; y1 = src.Top + nh; }
                else { y0 = src.Top + (src.Height - nh) / 2; y1 = y0 + nh; }
                uniformScale = s;
                return new Rect(x0, y0, x1 - x0, y1 - y0);
            }

            // When freely resized, the scale is reported as uniform (the average) only if sx and
            // sy differ by 0.02 or less, and 0 otherwise.
            if (src.Width >= 4 && src.Height >= 4)
            {
                double sx = (x1 - x0) / src.Width, sy = (y1 - y0) / src.Height;
                uniformScale = Math.Abs(sx - sy) <= 0.02 ? (sx + sy) / 2 : 0;
            }
            else uniformScale = 0;
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }

        // 拖线控制点：选垂直于弦的最大位移作为弧高
        static Point ComputeCurvedControl(Point start, Point end, IReadOnlyList<Point> dragPts, bool flip)
        {
            // Builds the quadratic Bezier control point for a curved arrow from the drag samples.
            // It projects them onto the chord and keeps the middle 70%.
            var chord = end - start;
            var chordLen = chord.Length;
            // A near-zero chord has no direction, so the start point is returned.
            if (chordLen < 0.001) return start;
            var along = chord / chordLen;
            var perp = new Vector(-along.Y, along.X);
            double signed = 0, maxAbs = 0;
            for (int i = 0; i < dragPts.Count; i++)
            {
                var rel = dragPts[i] - start;
                double t = (rel.X * along.X + rel.Y * along.Y) / chordLen;
                if (t < 0.15 || t > 0.85) continue; // 只采样中间 70% 段
                // The signed perpendicular distance of the sample from the chord; the largest one
                // becomes the arc height.
                double dist = rel.X * perp.X + rel.Y * perp.Y;
                if (Math.Abs(dist) > maxAbs) { maxAbs = Math.Abs(dist); signed = dist; }
            }
            // Bends smaller than max(14, 8% of the chord) use the default curve. For example, a
            // 200-pixel chord needs 16.
            double minAmp = Math.Max(14, chordLen * 0.08);
            if (maxAbs < minAmp) return ShapeAnnotation.DefaultCurveControl(start, end, flip);
            // A quadratic Bezier passes halfway between the chord midpoint and the control point,
            // so doubling the sample's distance makes the curve reach it. For example, 30 gives h
            // 60, limited to ±0.9 of the chord.
            double h = Math.Clamp(signed * 2, -chordLen * 0.9, chordLen * 0.9);
            if (flip) h = -h;
            return new Point((start.X + end.X) / 2, (start.Y + end.Y) / 2) + perp * h;
        }

        // =================================================================
        //  点击落点判定
        // =================================================================

        bool IsOnChrome(DependencyObject src)
        {
            // Walks up the visual tree to the toolbar or editor host. GetParent throws for
            // non-visual elements such as text runs, and such a source counts as not on the
            // chrome.
            while (src != null)
            {
                if (ReferenceEquals(src, ToolbarHost) || ReferenceEquals(src, EditorHost)) return true;
                try { src = VisualTreeHelper.GetParent(src); }
                catch { return false; }
            }
            return false;
        }

        // =================================================================
        //  工具栏构建
        // =================================================================

        static Shapes.Path Icon(string data, bool fill = false) => new()
        {
            Data = Geometry.Parse(data),
            Stroke = Brushes.White,
            StrokeThickness = 1.4,
            Fill = fill ? Brushes.White : null,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Width = 16, Height = 16,
            Stretch = Stretch.Uniform,
        };

        /// <summary>
        /// Two paths drawn on a 20×20 canvas and scaled into a 16×16 icon by the Viewbox.
        /// </summary>
        static UIElement LassoIcon()
        {
            var vb = new Viewbox { Width = 16, Height = 16, Stretch = Stretch.Uniform };
            var canvas = new Canvas { Width = 20, Height = 20 };
            canvas.Children.Add(new Shapes.Path
            {
                Data = Geometry.Parse("M10,3 C14.5,3 17.5,5.4 17.5,8.5 C17.5,11.6 14.5,14 10,14 C5.5,14 2.5,11.6 2.5,8.5 C2.5,5.4 5.5,3 10,3 Z"),
                Stroke = Brushes.White, StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 2.2, 1.7 },
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            });
            canvas.Children.Add(new Shapes.Path
            {
                Data = Geometry.Parse("M8.5,14 C8,16 9.8,17.2 11.2,16 C12.4,15 13.8,17.5 16.5,17.8"),
                Stroke = Brushes.White, StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            });
            vb.Child = canvas;
            return vb;
        }

        /// <summary>
        /// The Toolbar holds tool buttons, undo/redo, pin/save and cancel/done. The OptionsBar
        /// holds swatches, width dots and the line and arrow style buttons, which SyncStyleOptions
        /// shows per tool.
        /// </summary>
        void BuildToolbarOnce()
        {
            if (_toolbarBuilt) return;
            _toolbarBuilt = true;

            AddToolBtn(SnipTool.Lasso, "绳索工具（圈选文字/箭头等标注移动缩放）", LassoIcon());
            AddToolBtn(SnipTool.Rect, "矩形", Icon("M4,5 H16 V15 H4 Z"));
            AddToolBtn(SnipTool.Ellipse, "椭圆", Icon("M10,4 C14.4,4 17,6.9 17,10 C17,13.1 14.4,16 10,16 C5.6,16 3,13.1 3,10 C3,6.9 5.6,4 10,4 Z"));
            AddToolBtn(SnipTool.Line, "直线（可选实线/虚线）", Icon("M4,16 L16,4"));
            AddToolBtn(SnipTool.Arrow, "箭头（可选直箭头/弯箭头）", Icon("M4,16 L15,5 M15,5 L10.5,5.5 M15,5 L14.5,9.5"));
            AddToolBtn(SnipTool.Pen, "画笔", Icon("M4,16 L5.5,11.5 L14,3 L17,6 L8.5,14.5 Z M12.5,4.5 L15.5,7.5"));
            AddToolBtn(SnipTool.Marker, "荧光笔", Icon("M3,17 L5,11 L14,2 L18,6 L9,15 L4,18 Z"));
            AddToolBtn(SnipTool.Text, "文字", new TextBlock { Text = "T", FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            AddToolBtn(SnipTool.Mosaic, "马赛克", Icon("M4,4 H9 V9 H4 Z M11,4 H16 V9 H11 Z M7.5,9 H12.5 V14 H7.5 Z M4,11 H9 V16 H4 Z M11,11 H16 V16 H11 Z", fill: true));
            AddToolBtn(SnipTool.Eraser, "橡皮擦", Icon("M13.5,3.5 L17.5,7.5 L9,17 L4,17 L4,14 Z M3,19 H17"));

            AddSep(Toolbar);

            // The button handlers do the same as Ctrl+Z and Ctrl+Y, including the lasso resync.
            _undoBtn = AddActionBtn("撤销 (Ctrl+Z)", Icon("M7,5 L3,9 L7,13 M3,9 H13 A4.5,4.5 0 0 1 13,18 H9"), (_, _) => { if (_doc.Undo()) SyncLassoSelectionWithDoc(); });
            _redoBtn = AddActionBtn("重做 (Ctrl+Y)", Icon("M13,5 L17,9 L13,13 M17,9 H7 A4.5,4.5 0 0 0 7,18 H11"), (_, _) => { if (_doc.Redo()) SyncLassoSelectionWithDoc(); });

            AddSep(Toolbar);

            AddActionBtn("贴到屏幕 (Ctrl+T)", Icon("M11.5,2.5 L17.5,8.5 M12.5,3.5 L10,7 L6,8 L12,14 L13,10 L16.5,7.5 M9,11 L3,17"), (_, _) => FinishWith(SnipExitAction.Pin));
            AddActionBtn("保存 (Ctrl+S)", Icon("M4,4 H14 L17,7 V17 H4 Z M7,4 V8 H13 V4 M7,17 V12 H14 V17"), (_, _) => FinishWith(SnipExitAction.Save));

            AddSep(Toolbar);

            AddActionBtn("取消 (Esc)", Icon("M5,5 L16,16 M16,5 L5,16"), (_, _) => CancelSnip());
            AddActionBtn("完成·复制 (Enter)", Icon("M4,11 L9,16 L17,5"), (_, _) => FinishWith(SnipExitAction.Copy));

            // Only the colours are used, in palette order, followed by the custom-colour swatch.
            foreach (var (_, c) in Palette) AddSwatch(c);
            AddCustomSwatch();

            AddSep(OptionsBar);
            foreach (var w in WidthPresets) AddWidthDot(w);

            // Kept so SyncStyleOptions can hide this separator when no style buttons are showing.
            _styleSep = AddSep(OptionsBar);

            _solidLineBtn = AddOptionBtn("实线段", Icon("M4,16 L16,4"), () => { _lineDashed = false; });
            _dashedLineBtn = AddOptionBtn("虚线段", Icon("M4,16 L6.8,13.2 M9,11 L11.5,8.5 M13.7,6.3 L16,4"), () => { _lineDashed = true; });

            _straightArrowBtn = AddOptionBtn("直箭头", Icon("M4,16 L15,5 M15,5 L10.5,5.5 M15,5 L14.5,9.5"), () => { _arrowCurved = false; });
            _curvedArrowBtn = AddOptionBtn("弯箭头（拖动微调弧度，Space 翻转方向）", Icon("M4,15 Q7,4 16,6 M16,6 L11.5,3.8 M16,6 L12.8,9.6"), () => { _arrowCurved = true; });

            SyncSwatches();
            SyncWidthDots();
        }

        /// <summary>
        /// Clicking the active tool's button switches back to None.
        /// </summary>
        void AddToolBtn(SnipTool tool, string tip, UIElement icon)
        {
            var btn = MakeBtn(tip, icon);
            btn.Click += (_, _) => SetTool(_tool == tool ? SnipTool.None : tool);
            _toolBtns[tool] = btn;
            Toolbar.Children.Add(btn);
        }

        Button AddActionBtn(string tip, UIElement icon, RoutedEventHandler onClick)
        {
            var btn = MakeBtn(tip, icon);
            btn.Click += onClick;
            Toolbar.Children.Add(btn);
            return btn;
        }

        /// <summary>
        /// Smaller option buttons that apply their choice, then refresh every style highlight and
        /// visibility.
        /// </summary>
        Button AddOptionBtn(string tip, UIElement icon, Action onSelect)
        {
            var btn = MakeBtn(tip, icon);
            btn.Width = 26; btn.Height = 26;
            btn.Click += (_, _) => { onSelect(); SyncStyleOptions(); };
            OptionsBar.Children.Add(btn);
            return btn;
        }

        /// <summary>
        /// Every toolbar button uses the "InkBtn" style found from the window's resources.
        /// </summary>
        Button MakeBtn(string tip, UIElement icon) => new()
        {
            Style = (Style)FindResource("InkBtn"),
            ToolTip = tip,
            Content = icon,
        };

        static Shapes.Rectangle AddSep(Panel host)
        {
            var sep = new Shapes.Rectangle
            {
                Width = 1, Height = 16,
                Fill = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 4, 0),
            };
            host.Children.Add(sep);
            return sep;
        }

        /// <summary>
        /// The Tag holds the colour so SyncSwatches can highlight the matching swatch. Marking the
        /// click handled keeps it from reaching the overlay's mouse handlers.
        /// </summary>
        void AddSwatch(Color color)
        {
            var dot = new Border
            {
                Width = 18, Height = 18,
                CornerRadius = new CornerRadius(5),
                Background = new SolidColorBrush(color),
                Margin = new Thickness(3, 0, 3, 0),
                BorderThickness = new Thickness(2),
                BorderBrush = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Tag = color,
                ToolTip = $"#{color.R:X2}{color.G:X2}{color.B:X2}",
            };
            dot.MouseLeftButtonDown += (_, e) => { _color = color; SyncSwatches(); e.Handled = true; };
            _swatches.Add(dot);
            OptionsBar.Children.Add(dot);
        }

        // "自定义颜色"按钮——+ 结尾的彩虹圆（调色盘）
        void AddCustomSwatch()
        {
            // Has no Tag, so it is never highlighted, even after a custom colour is chosen.
            var dot = new Border
            {
                Width = 18, Height = 18,
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(3, 0, 3, 0),
                BorderThickness = new Thickness(2),
                BorderBrush = Brushes.Transparent,
                Cursor = Cursors.Hand,
                ToolTip = "自定义颜色…",
                Background = new LinearGradientBrush(Colors.Red, Colors.Violet, 45),
            };
            dot.MouseLeftButtonDown += (_, e) => { PickCustomColor(); e.Handled = true; };
            _swatches.Add(dot);
            OptionsBar.Children.Add(dot);
        }

        // WinForms 颜色选择器（系统调色盘）
        void PickCustomColor()
        {
            // A modal system colour dialog that starts from the current colour; alpha is not
            // carried over.
            using var dlg = new System.Windows.Forms.ColorDialog
            {
                FullOpen = true,
                Color = System.Drawing.Color.FromArgb(_color.R, _color.G, _color.B),
            };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _color = Color.FromRgb(dlg.Color.R, dlg.Color.G, dlg.Color.B);
                SyncSwatches();
            }
        }

        void AddWidthDot(double w)
        {
            // Dot diameter grows with the preset: 5 DIP for 2, 8 for 4, 12 for 8.
            double d = w <= 2 ? 5 : w <= 4 ? 8 : 12;
            var dot = new Border
            {
                Width = 22, Height = 22,
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(2, 0, 2, 0),
                BorderThickness = new Thickness(1.5),
                BorderBrush = Brushes.Transparent,
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Tag = w,
                ToolTip = $"线宽 {w:0}px（滚轮微调）",
                Child = new Shapes.Ellipse { Width = d, Height = d, Fill = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            // Picking a preset sets the width exactly, which makes its dot highlight.
            dot.MouseLeftButtonDown += (_, e) => { _widthPhys = w; SyncWidthDots(); e.Handled = true; };
            _widthDots.Add(dot);
            OptionsBar.Children.Add(dot);
        }

        /// <summary>
        /// Outlines in white the swatch whose Tag colour equals the current colour.
        /// </summary>
        void SyncSwatches()
        {
            foreach (var dot in _swatches)
            {
                bool on = dot.Tag is Color c && c == _color;
                dot.BorderBrush = on ? Brushes.White : Brushes.Transparent;
            }
        }

        /// <summary>
        /// A dot is highlighted only when the width equals its own preset exactly. For example, 5
        /// (the nearest preset is 4) highlights none.
        /// </summary>
        void SyncWidthDots()
        {
            foreach (var dot in _widthDots)
            {
                bool on = dot.Tag is double w && Math.Abs(w - NearestPreset(_widthPhys)) < 0.01
                          && Math.Abs(w - _widthPhys) < 0.01;
                dot.BorderBrush = on ? Brushes.White : Brushes.Transparent;
            }
        }

        /// <summary>
        /// Nearest preset by absolute distance; ties keep the earlier preset, so 3 gives 2.
        /// </summary>
        static double NearestPreset(double w)
        {
            double best = WidthPresets[0];
            foreach (var p in WidthPresets)
                if (Math.Abs(p - w) < Math.Abs(best - w)) best = p;
            return best;
        }

        /// <summary>
        /// Line style buttons show only for the Line tool and arrow buttons only for Arrow. The
        /// active choice in each pair gets the highlight brush.
        /// </summary>
        void SyncStyleOptions()
        {
            var on = new SolidColorBrush(Color.FromRgb(0x2E, 0x7C, 0xF6));
            bool lineTool = _tool == SnipTool.Line;
            bool arrowTool = _tool == SnipTool.Arrow;
            if (_styleSep != null) _styleSep.Visibility = (lineTool || arrowTool) ? Visibility.Visible : Visibility.Collapsed;
            if (_solidLineBtn != null) { _solidLineBtn.Visibility = lineTool ? Visibility.Visible : Visibility.Collapsed; _solidLineBtn.Background = !_lineDashed ? on : Brushes.Transparent; }
            if (_dashedLineBtn != null) { _dashedLineBtn.Visibility = lineTool ? Visibility.Visible : Visibility.Collapsed; _dashedLineBtn.Background = _lineDashed ? on : Brushes.Transparent; }
            if (_straightArrowBtn != null) { _straightArrowBtn.Visibility = arrowTool ? Visibility.Visible : Visibility.Collapsed; _straightArrowBtn.Background = !_arrowCurved ? on : Brushes.Transparent; }
            if (_curvedArrowBtn != null) { _curvedArrowBtn.Visibility = arrowTool ? Visibility.Visible : Visibility.Collapsed; _curvedArrowBtn.Background = _arrowCurved ? on : Brushes.Transparent; }
        }

        void SyncToolButtons()
        {
            foreach (var kv in _toolBtns)
                kv.Value.Background = kv.Key == _tool
                    ? new SolidColorBrush(Color.FromRgb(0x2E, 0x7C, 0xF6))
                    : Brushes.Transparent;
            // The options bar shows for drawing and text tools, not for None, Lasso or Eraser.
            OptionsBar.Visibility = _tool is SnipTool.Pen or SnipTool.Marker or SnipTool.Rect or SnipTool.Ellipse or SnipTool.Line or SnipTool.Arrow or SnipTool.Text or SnipTool.Mosaic
                ? Visibility.Visible : Visibility.Collapsed;
            SyncStyleOptions();
            // Also refreshes the undo and redo buttons, which is how Begin sets them for a new
            // document.
            OnDocChanged();
        }

        /// <summary>
        /// Centres the message 80 DIP from the top and restarts the hide timer.
        /// </summary>
        void Toast(string text)
        {
            ToastText.Text = text;
            ToastHost.Visibility = Visibility.Visible;
            ToastHost.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(ToastHost, (ViewWidth - ToastHost.DesiredSize.Width) / 2);
            Canvas.SetTop(ToastHost, 80);
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        /// <summary>
        /// Rectangle spanning two points in any order.
        /// </summary>
        static Rect NormRect(Point a, Point b) => new(
            new Point(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)),
            new Point(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));

        /// <summary>
        /// Shift-constraining. Lines and arrows snap to the nearest 45° and keep their length, so
        /// (100, 30) becomes about (104.4, 0). Other shapes become squares whose side is the larger
        /// offset with signs kept, so (-40, 25) becomes (-40, 40).
        /// </summary>
        static Point Constrain(Point startPhys, Point endPhys, SnipTool tool)
        {
            switch (tool)
            {
                case SnipTool.Line:
                case SnipTool.Arrow:
                {
                    var d = endPhys - startPhys;
                    double ang = Math.Atan2(d.Y, d.X);
                    double step = Math.PI / 4;
                    double snapped = Math.Round(ang / step) * step;
                    double len = d.Length;
                    return new Point(startPhys.X + len * Math.Cos(snapped), startPhys.Y + len * Math.Sin(snapped));
                }
                default:
                {
                    var d = endPhys - startPhys;
                    double m = Math.Max(Math.Abs(d.X), Math.Abs(d.Y));
                    return new Point(
                        startPhys.X + (d.X < 0 ? -m : m),
                        startPhys.Y + (d.Y < 0 ? -m : m));
                }
            }
        }

        /// <summary>
        /// Lines and arrows need a length over MinSelDip, and other shapes need both sides over it,
        /// measured in capture pixels.
        /// </summary>
        static bool ShapeBigEnough(ShapeAnnotation s) => s.Tool is SnipTool.Line or SnipTool.Arrow
            ? (s.End - s.Start).Length > MinSelDip
            : Math.Abs(s.End.X - s.Start.X) > MinSelDip && Math.Abs(s.End.Y - s.Start.Y) > MinSelDip;

        /// <summary>
        /// Strokes and mosaics need at least one point, and other annotation types always count as
        /// having content.
        /// </summary>
        static bool DraftHasContent(SnipAnnotation a) => a switch
        {
            StrokeAnnotation s => s.Points.Count > 0,
            MosaicAnnotation m => m.Points.Count > 0,
            _ => true,
        };
    }
}
