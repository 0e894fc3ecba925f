/*
 * Runs screen snip sessions and routes each result to the clipboard, a file, a pinned window, OCR
 * or a long-capture window. Entry goes through the optional PrepareEntry and then BeginSnip, which
 * captures the whole virtual screen and hands it to a reused overlay window. When the overlay
 * raises SnipFinished, the saved window state and dismissal lease are released first, and only
 * then is the output handled. The fields _isSnipping, _entryPrepared, _dismissalLease,
 * _windowState and the two popup flags are shared by these paths. FinishWindowRestore is the
 * single place that clears them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using SydaFen.Services.Win32;
using SydaFen.Views.Snip;

namespace SydaFen.Services.Snip;

/// <summary>How a snip session ended, its image (none on Cancel) and its region in physical pixels.</summary>
public sealed record SnipResult(SnipExitAction Action, BitmapSource? Image, Int32Rect RegionPhys);

public sealed class SnipManager
{
    /// <summary>
    /// AddHistory drops the oldest entry once the count exceeds this, so History holds at most 10
    /// records.
    /// </summary>
    private const int HistoryCap = 10;
    /// <summary>
    /// Milliseconds slept between the two DwmFlush calls, and also used alone as the fallback
    /// delay.
    /// </summary>
    private const int ComposeSettleMs = 70;
    private const int SwShowNoActivate = 4;

    private readonly List<SnipRecord> _history = new();
    /// <summary>
    /// Open pin windows are kept here and removed by each window's Closed handler.
    /// </summary>
    private readonly List<PinImageWindow> _pins = new();
    private SnipOverlayWindow? _overlay;
    /// <summary>
    /// While this is non-null, BeginSnip refuses to start a new session.
    /// </summary>
    private LongCaptureWindow? _longCapture;

    public IReadOnlyList<SnipRecord> History => _history;
    private bool _isSnipping;
    /// <summary>
    /// Lease returned by SnipDismissalGuard.Enter. It is disposed by FinishWindowRestore
    /// (deferred), by the PrepareEntry timeout, or by BeginSnip when it finds a stale suppression.
    /// </summary>
    private IDisposable? _dismissalLease;
    private SnipWindowState? _windowState;
    private System.Windows.Threading.DispatcherTimer? _entryTimer;
    /// <summary>
    /// True from PrepareEntry until BeginSnip or the 5-second timeout. It tells BeginSnip the
    /// window state is already captured.
    /// </summary>
    private bool _entryPrepared;

    /// <summary>
    /// 覆盖层是否正在截图。
    /// 读取时除会话标志外，还会检查抑制状态与覆盖层自身的截图状态，
    /// 防止残留半透明层拦截后续所有截图触发。
    /// </summary>
    public bool IsSnipping
    {
        get
        {
            // 若正在抑制 UI，视为忙碌，直接拦截所有进入尝试
            if (_isSnipping || SnipDismissalGuard.IsSuppressed) return true;
            // The overlay's own flag counts as busy even after _isSnipping has been cleared.
            return _overlay != null && _overlay.Snipping;
        }
    }

    public void BeginSnip()
    {
        // 自检：如果覆盖层已经不可见但会话标志残留，强制修正
        if (_overlay != null && _overlay.Snipping && !_overlay.IsVisible) {
            App.Log("检测到残留的隐藏截图覆盖层，自动恢复状态");
            try { _overlay.Hide(); } catch { /* ignore */ }
            _isSnipping = false;
        }

        // An open long-capture window also blocks re-entry.
        if (_isSnipping || (_overlay?.Snipping == true) ||
            _longCapture != null) { App.Log("截图已在进行中，跳过重复触发"); return; }

        // 未经 PrepareEntry 却仍处于抑制状态时，释放残留的租约
        if (!_entryPrepared && SnipDismissalGuard.IsSuppressed) {
            _dismissalLease?.Dispose();
            _dismissalLease = null; // 取消僵尸租约，让新会话使用自己的
        }

        _isSnipping = true;
        _entryTimer?.Stop();
        _entryTimer = null;
        // 窗口状态已由 PrepareEntry 捕获（按键时）；否则（快捷键路径）在此处捕获
        if (!_entryPrepared) {
            CaptureWindowState();
        }
        _entryPrepared = false;

        var hidden = HideOwnWindows();
        ScreenCaptureService.CaptureResult virt;
        try {
            WaitForCompose();
            virt = ScreenCaptureService.CaptureVirtualScreen(false);
        }
        catch (Exception ex) {
            // On capture failure the window state and lease are still released, otherwise
            // suppression would keep IsSnipping true.
            RestoreWindows(hidden);
            FinishWindowRestore();
            App.Log("截图采集失败: " + ex.Message);
            return;
        }
        try {
            // The overlay is created once and reused. Its Closed handler resets _overlay to null
            // so the next session builds a new one.
            _overlay ??= CreateOverlay();
            _overlay.Begin(virt);
            RestoreWindows(hidden);
            _overlay.ApplySessionFixes();
        }
        catch (Exception ex) {
            // 覆盖层初始化就失败了——必须清除标志，
            // 否则下一次 IsSnipping 永久卡住并拦截所有截图触发。
            try { _overlay?.Hide(); } catch { /* ignore */ }
            RestoreWindows(hidden);
            FinishWindowRestore();
            App.Log("截图覆盖层启动失败：" + ex.Message);
        }
    }

    /// <summary>
    /// 隐藏窗口与采集屏幕之间的等待。
    /// DWM 合成帧会抓取下一渲染帧，因此我们刷新合成器，
    /// 再短暂休眠一小段额外延迟，确保将窗口动画从画面中清除。
    /// </summary>
    private static void WaitForCompose()
    {
        try {
            // DwmFlush 阻塞直到 DWM 提交下一帧——将动画清除在最后的隐藏之后。
            // 然后短暂休眠，确保位块传输看到最终帧。
            NativeMethodsShell.DwmFlush();
            System.Threading.Thread.Sleep(ComposeSettleMs);
            NativeMethodsShell.DwmFlush();
        }
        catch {
            // DWM 可能不可用——回退到简单休眠
            try { System.Threading.Thread.Sleep(ComposeSettleMs); } catch { /* ignore */ }
        }
    }

    /// <summary>
    /// 贴图当前/最后一次截图：结束覆盖层并将图片钉到屏幕上。
    /// 通过 SnipFinished 统一的片段输出。
    /// </summary>
    public void PinCurrentSnip()
    {
        // Does nothing without an overlay. Otherwise the pin goes through OnSnipFinished like any
        // other exit.
        _overlay?.FinishWith(SnipExitAction.Pin);
    }

    public void PinBitmap(BitmapSource img)
    {
        PinImageWindow pin = new();
        pin.Closed += (_, _) => _pins.Remove(pin);
        _pins.Add(pin);
        pin.SetImage(img);
        pin.Show();
    }

    /// <summary>
    /// 从剪贴板贴图: 图片 / 文件(仅图片文件) / 纯文本(数值转颜色色块, 否则渲染为文字图)。
    /// </summary>
    public void PinFromClipboard()
    {
        try {
            // Tried in order: bitmap, then the first drop-list file that loads as an image, then
            // text. Trimmed empty text pins nothing.
            if (Clipboard.ContainsImage()) {
                BitmapSource? img = Clipboard.GetImage();
                if (img != null) {
                    PinBitmap(img);
                    return;
                }
            }
            if (Clipboard.ContainsFileDropList()) {
                foreach (string? f in Clipboard.GetFileDropList()) {
                    if (TryLoadImageFile(f, out BitmapSource? img2)) {
                        PinBitmap(img2!);
                        return;
                    }
                }
            }
            if (Clipboard.ContainsText()) {
                string text = Clipboard.GetText().Trim();
                if (text.Length == 0) return;
                // Text that parses as a colour becomes a colour card, and any other text is
                // rendered as an image of the text.
                if (SnipImageService.TryParseColor(text, out System.Windows.Media.Color col))
                    PinBitmap(SnipImageService.RenderColorCard(col));
                else
                    PinBitmap(SnipImageService.RenderTextToImage(text));
            }
        }
        catch (Exception ex) { App.Log("贴图失败: " + ex.Message); }
    }

    private static bool TryLoadImageFile(string? path, out BitmapSource? img)
    {
        img = null;
        try {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // The extension is lower-cased first, so "A.PNG" gives ".png" and is accepted.
            if (ext is not (".png" or ".jpg" or ".bmp" or ".gif" or ".ico" or ".jpeg" or ".webp")) return false;
            using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // OnLoad decodes the pixels now, so the image stays valid after the using disposes the
            // stream. Freeze then makes the frame read-only.
            BitmapFrame frame = BitmapFrame.Create(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            frame.Freeze();
            img = frame;
            return true;
        }
        catch { return false; }
    }

    private SnipOverlayWindow CreateOverlay()
    {
        SnipOverlayWindow o = new();
        o.SnipFinished += OnSnipFinished;
        // If the overlay closes mid-session, the state is still released so _isSnipping and the
        // lease do not stay set.
        o.Closed += (_, _) => { if (_overlay == o) _overlay = null; if (_isSnipping) FinishWindowRestore(); };
        return o;
    }

    private void OnSnipFinished(SnipResult r)
    {
        // Runs for every exit, Cancel included, before any output is produced.
        FinishWindowRestore();

        if (r.Action == SnipExitAction.LongCapture) {
            StartLongCapture(r.RegionPhys);
            return;
        }
        if (r.Action == SnipExitAction.Cancel || r.Image == null) return;
        HandleSnipOutput(r.Action, r.Image!, r.RegionPhys);
    }

    private void StartLongCapture(Int32Rect regionScreenPhys)
    {
        // Minimum region is 16×32 physical pixels. For example, a 100×20 selection is logged and
        // dropped.
        if (regionScreenPhys.Width < 16 || regionScreenPhys.Height < 32) {
            App.Log("长截图选区过小，已取消");
            return;
        }
        var win = new LongCaptureWindow(regionScreenPhys);
        _longCapture = win;
        win.Completed += (action, img, rect) => {
            // Clears the field only if it still refers to this window, so a newer long-capture
            // window stays tracked.
            if (ReferenceEquals(_longCapture, win)) _longCapture = null;
            if (action != SnipExitAction.Cancel && img != null)
                HandleSnipOutput(action, img, rect);
        };
        win.Show();
    }

    private void HandleSnipOutput(SnipExitAction action, BitmapSource image, Int32Rect regionPhys)
    {
        SnipResult r = new(action, image, regionPhys);
        try {
            switch (action) {
            case SnipExitAction.Copy:
                SnipImageService.CopyToClipboard(image);
                AddHistory(r);
                App.Log($"截图已复制到剪贴板（{regionPhys.Width}×{regionPhys.Height}）");
                App.CurrentApp?.NotifyIsland("\uE73E", "截图已复制", $"{regionPhys.Width}×{regionPhys.Height}", 2600);
                break;
            case SnipExitAction.Save:
                try {
                    // If saving throws, the catch below copies to the clipboard instead, and the
                    // record is still added to history.
                    string path = SnipImageService.SaveAuto(image, App.CurrentApp.Settings);
                    AddHistory(r);
                    App.Log("截图已保存: " + path);
                    App.CurrentApp?.NotifyIsland("\uE74E", "截图已保存", System.IO.Path.GetFileName(path), 2600);
                }
                catch (Exception ex) {
                    App.Log("截图保存失败，已回退为复制到剪贴板: " + ex.Message);
                    SnipImageService.CopyToClipboard(image);
                    AddHistory(r);
                }
                break;
            case SnipExitAction.Pin:
                PinBitmap(image);
                AddHistory(r);
                break;
            case SnipExitAction.Ocr:
                OcrResultWindow.ShowForImage(image);
                AddHistory(r);
                break;
            }
        }
        catch (Exception ex) {
            // If an action throws before AddHistory, nothing is recorded for that snip.
            App.Log("截图输出失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 按键进入：提前捕获窗口状态并进入抑制；
    /// 若 5 秒内截图未真正开始，则释放租约并丢弃已捕获的状态。
    /// </summary>
    internal void PrepareEntry()
    {
        // A second key press while prepared, snipping or suppressed is ignored, so state is
        // captured only once per entry.
        if (_isSnipping || _entryPrepared || SnipDismissalGuard.IsSuppressed) return;
        _entryPrepared = true;
        CaptureWindowState();
        // 超时保险: 如果进入从未实现, 释放租约/恢复
        _entryTimer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(5) };
        // Acts only if BeginSnip never consumed the entry. BeginSnip clears _entryPrepared and
        // stops this timer.
        _entryTimer.Tick += (_, _) => { _entryTimer?.Stop(); _entryTimer = null; if (_entryPrepared) { _entryPrepared = false; _wasControlCenterOpen = false; _wasThemingCenterOpen = false; _windowState?.Dispose(); _windowState = null; _dismissalLease?.Dispose(); _dismissalLease = null; } };
        _entryTimer.Start();
    }

    private void CaptureWindowState()
    {
        // Entering the guard makes IsSnipping report busy until the lease is disposed.
        _dismissalLease = SnipDismissalGuard.Enter();
        // The snapshot leaves out the overlay and both hot-zone windows, so restoring state does
        // not touch them.
        _windowState = new SnipWindowState(
            System.Windows.Application.Current?.Windows.Cast<Window>()
                .Where(w => w is not SnipOverlayWindow
                            && w is not SydaFen.Views.TopHotZoneWindow
                            && w is not SydaFen.Views.BottomHotZoneWindow)
            ?? Enumerable.Empty<Window>());

        // 记录控制中心与主题中心弹窗的打开状态，以便截图结束后恢复。
        if (System.Windows.Application.Current is App { TopBar: not null } app)
        {
            // Read here so FinishWindowRestore can reopen these popups after the snip.
            _wasControlCenterOpen = app.TopBar.ControlCenterPopup.IsOpen;
            _wasThemingCenterOpen = app.TopBar.ThemingCenterPopup.IsOpen;
   }
}

    private bool _wasControlCenterOpen;
    private bool _wasThemingCenterOpen;

    private void FinishWindowRestore()
    {
        // Fields are copied to locals and cleared right away, so a session started before the
        // deferred callback runs gets fresh fields. The callback then works only on the locals.
        _isSnipping = false;
        var lease = _dismissalLease;
        _dismissalLease = null;
        var state = _windowState;
        _windowState = null;
        var restoreCc = _wasControlCenterOpen;
        _wasControlCenterOpen = false;
        var restoreTc = _wasThemingCenterOpen;
        _wasThemingCenterOpen = false;

        // 以 ContextIdle 优先级执行，使其他待处理的延迟操作先运行而抑制仍有效。
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no usable dispatcher, state and lease are disposed at once and no restore is
        // attempted.
        if (dispatcher == null || dispatcher.HasShutdownStarted)
        {
            state?.Dispose();
            lease?.Dispose();
            return;
        }

        // Restores windows, reopens popups, waits 250 ms, then disposes the lease in finally
        // whether or not restore threw.
        dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(async () => {
            try {
                state?.Restore();
                // 按进入前的状态重新打开弹窗
                if (System.Windows.Application.Current is App app && app.TopBar is not null)
                {
                    // A popup is reopened only if it was open at capture and is closed now.
                    if (restoreCc && !app.TopBar.ControlCenterPopup.IsOpen)
       app.TopBar.ControlCenterPopup.IsOpen = true;
          if (restoreTc && !app.TopBar.ThemingCenterPopup.IsOpen)
app.TopBar.ThemingCenterPopup.IsOpen = true;
                }
             // 延迟 250 毫秒后再释放抑制，
            // 以覆盖仍在途中的延迟 Leave 恢复。
          await System.Threading.Tasks.Task.Delay(250);
            }
  catch (InvalidOperationException) { /* 关闭期间窗口被处置 — 到达时忽略 */ }
           finally { lease?.Dispose(); }
        }));
    }

    private void AddHistory(SnipResult r)
    {
        _history.Add(new SnipRecord(r.RegionPhys, r.Image!, DateTime.Now));
        // The 11th add removes index 0, the oldest record.
        if (_history.Count > HistoryCap)
            _history.RemoveAt(0);
    }

    /// <summary>
    /// 截图前需要临时隐藏的自有窗口句柄列表；当前不隐藏任何窗口。
    /// </summary>
    private static List<nint> HideOwnWindows()
    {
        // Returns an empty list, so RestoreWindows has nothing to show.
        return new();
    }

    /// <summary>
    /// 恢复在 <see cref="HideOwnWindows"/> 中隐藏的窗口。
    /// 使用 SW_SHOWNOACTIVATE 恢复以便它们不会重新聚焦。
    /// </summary>
    private static void RestoreWindows(List<nint> hidden)
    {
        // Each handle is restored independently, so one failure does not stop the rest.
        foreach (nint h in hidden) {
            try { NativeMethodsShell.ShowWindow(h, SwShowNoActivate); }
            catch { /* 忽略 */ }
        }
    }

    /// <summary>
    /// History entry with its region in physical pixels, its image and the local time it was added.
    /// </summary>
    public sealed record SnipRecord(Int32Rect RegionPhys, BitmapSource Image, DateTime Time);
}
