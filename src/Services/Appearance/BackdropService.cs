/*
 * Applies DWM window backdrops and records, per window, what was requested and which path actually
 * took effect, so the outcome can be read back with GetStatus or DescribeBackdrop. ApplyGlass
 * stores the requested kind, optionally clears the background and subscribes to theme changes,
 * then runs Enable at once if the window has a handle, or defers it to SourceInitialized. Enable
 * gives up on layered windows and where ClearGlassService disallows native effects. Otherwise it
 * extends the frame, clears any accent, tries the system backdrop attribute, then a composition
 * acrylic accent, and finally resets the window with DisableDwmBackdrop. Each branch writes a Path
 * description, and the listed interop exceptions are swallowed rather than propagated.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using SydaFen.Services.Win32;

namespace SydaFen.Services.Appearance;

/// <summary>
/// 按窗口报告真实背景能力；不声明或模拟物理折射。
/// </summary>
public static class BackdropService
{
    /// <summary>
    /// On earlier OS builds TrySystemBackdrop returns false without calling DWM.
    /// </summary>
    private static readonly Version MinBackdropVersion = new(10, 0, 22621);
    /// <summary>
    /// Weak keys let a window's state be collected along with the window; GetValue creates the
    /// state on first access.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, State> States = new();

    public enum BackdropKind { Mica, Acrylic, MicaAlt }
    public sealed record BackdropStatus(BackdropKind Requested, bool Succeeded, string Path);

    /// <summary>
    /// Hooked is shared by ApplyGlass and DisableDwmBackdrop, so whichever registers a
    /// SourceInitialized handler first claims it.
    /// </summary>
    private sealed class State
    {
        public bool Success;
        public bool Hooked;
        public bool FollowsTheme;
        public BackdropKind Kind = BackdropKind.Acrylic;
        public string Path = "未请求";
    }

    public static BackdropStatus GetStatus(Window window)
    {
        // Asking about an unseen window creates a default state, so it reports Acrylic, not
        // succeeded.
        var state = States.GetValue(window, _ => new State());
        return new BackdropStatus(state.Kind, state.Success, state.Path);
    }

    /// <summary>
    /// transparentBackground clears the client background so the backdrop shows through;
    /// adaptsToColorScheme re-applies the frame theme when the app theme changes; force registers the
    /// start-up hook even when DisableDwmBackdrop already took the shared Hooked flag.
    /// </summary>
    public static void ApplyGlass(
        Window window,
        BackdropKind kind = BackdropKind.Acrylic,
        bool roundCorners = true,
        bool force = false,
        bool adaptsToColorScheme = false,
        bool transparentBackground = false)
    {
        var state = States.GetValue(window, _ => new State());
        state.Kind = kind;
        // Only non-layered windows get a transparent background here.
        if (transparentBackground && !window.AllowsTransparency)
            window.SetCurrentValue(Window.BackgroundProperty, Brushes.Transparent);
        // FollowsTheme limits this to one subscription per window. Closed removes it, so the
        // static event stops reaching closed windows. The roundCorners value from this first call
        // is the one reused on every theme change.
        if (adaptsToColorScheme && !state.FollowsTheme)
        {
            state.FollowsTheme = true;
            Action onTheme = () => ApplyWindowTheme(window, roundCorners);
            ThemeService.ThemeChanged += onTheme;
            window.Closed += (_, _) => ThemeService.ThemeChanged -= onTheme;
        }

        // With a handle, Enable runs immediately and Hooked is left untouched.
        if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
        {
            Enable(window, kind, roundCorners);
            return;
        }
        // Without force, a repeat call before the handle exists only updates Kind. The pending
        // handler reads Kind when it fires, so the latest requested kind wins, but the
        // roundCorners it captured earlier still apply.
        if (state.Hooked && !force) return;
        state.Hooked = true;
        window.SourceInitialized += (_, _) => Enable(window, States.GetValue(window, _ => new State()).Kind, roundCorners);
    }

    /// <summary>
    /// Always asks for rounded corners and never forces a hook.
    /// </summary>
    public static void UpdateBackdrop(Window window, BackdropKind kind)
        => ApplyGlass(window, kind, true);

    private static void Enable(Window window, BackdropKind kind, bool roundCorners)
    {
        var state = States.GetValue(window, _ => new State());
        state.Kind = kind;
        // Success is reset first so every early return reports failure.
        state.Success = false;

        // 分层窗口上 DWM 模糊会让整窗透明。
        if (window.AllowsTransparency)
        {
            DisableDwmBackdrop(window);
            state.Path = "分层窗口：仅壁纸近似或可读回退";
            return;
        }
        // Native effects are also skipped when ClearGlassService says they are not allowed.
        if (!ClearGlassService.NativeEffectsAllowed)
        {
            DisableDwmBackdrop(window);
            state.Path = "系统透明/远程/高对比/软件回退";
            return;
        }

        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // Without a handle, Path keeps its previous text.
            if (hwnd == IntPtr.Zero) return;

            // Either a nonzero HRESULT or composition being off ends the attempt.
            if (NativeMethods.DwmIsCompositionEnabled(out var enabled) != 0 || !enabled)
            {
                state.Path = "DWM 不可用";
                return;
            }
            // Makes WPF's render target clear to transparent so the DWM backdrop can show through.
            if (PresentationSource.FromVisual(window) is HwndSource src)
                src.CompositionTarget.BackgroundColor = Colors.Transparent;

            // Win11 SystemBackdrop 必须从系统默认透明状态扩展。
            var m = new NativeMethods.MARGINS(-1);
            NativeMethods.DwmExtendFrameIntoClientArea(hwnd, ref m);

            // 先清除自定义 Accent 以避免过期兼容层；仅在旧系统分支重新设置。
            SetAccent(hwnd, new NativeMethods.AccentPolicy { AccentState = 0 });

            state.Success = TrySystemBackdrop(hwnd, kind);
            state.Path = state.Success
                ? ("Win11 系统 " + kind)
                : "系统背景板失败";

            if (!state.Success)
            {
                // The tint passed to the accent depends on whether the theme is dark.
                state.Success = TryCompositionAcrylic(hwnd, ThemeService.IsDark ? 0x55000000u : 0x33FFFFFFu);
                state.Path = state.Success ? "Composition Acrylic 兼容路径" : "可读实色回退";
            }
            // After both attempts fail, DWM attributes are reset, but ApplyWindowTheme still sets
            // dark mode and corners.
            if (!state.Success) DisableDwmBackdrop(window);
            ApplyWindowTheme(window, roundCorners);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException or ExternalException)
        {
            state.Success = false;
            state.Path = "本机合成能力不可用";
        }
    }

    public static void DisableDwmBackdrop(Window window)
    {
        var state = States.GetValue(window, _ => new State());
        state.Success = false;
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
            {
                // A deferred disable is registered only once; if Hooked was already claimed, no
                // handler is added.
                if (!state.Hooked)
                {
                    state.Hooked = true;
                    window.SourceInitialized += (_, _) => DisableDwmBackdrop(window);
                }
                return;
            }

            int none = NativeMethods.DWMSBT_NONE;
            NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DWMWA_SYSTEMBACKDROP_TYPE, ref none, sizeof(int));

            // Despite the variable name, non-layered windows get rounded corners here; only
            // layered windows are not rounded.
            int noRoundAtStart = window.AllowsTransparency
                ? NativeMethods.DWMWCP_DONOTROUND
                : NativeMethods.DWMWCP_ROUND;
            NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DWMWA_WINDOW_CORNER_PREFERENCE, ref noRoundAtStart, sizeof(int));

            int noBorderColor = unchecked((int)0xFFFFFFFE);
            NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DWMWA_BORDER_COLOR, ref noBorderColor, sizeof(int));

            // Zero margins undo the full-window extension that Enable applies.
            var m = new NativeMethods.MARGINS(0);
            NativeMethods.DwmExtendFrameIntoClientArea(hwnd, ref m);
            SetAccent(hwnd, new NativeMethods.AccentPolicy { AccentState = 0 });
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException or ExternalException) { }
    }

    /// <summary>
    /// Resets a raw popup handle the same way as DisableDwmBackdrop, except that corners are never
    /// rounded. No per-window state is recorded, and InvalidOperationException is not caught here.
    /// </summary>
    public static void ClearPopupBackdrop(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return;
        try
        {
            SetAccent(hwnd, new NativeMethods.AccentPolicy { AccentState = 0 });
            int none = NativeMethods.DWMSBT_NONE;
            NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DWMWA_SYSTEMBACKDROP_TYPE, ref none, sizeof(int));
            int noRound = NativeMethods.DWMWCP_DONOTROUND;
            NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DWMWA_WINDOW_CORNER_PREFERENCE, ref noRound, sizeof(int));
            int noBorderColor = unchecked((int)0xFFFFFFFE);
            NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DWMWA_BORDER_COLOR, ref noBorderColor, sizeof(int));
            var m = new NativeMethods.MARGINS(0);
            NativeMethods.DwmExtendFrameIntoClientArea(hwnd, ref m);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or ExternalException) { }
    }

    public static bool TrySystemBackdrop(IntPtr hwnd, BackdropKind kind)
    {
        if (Environment.OSVersion.Version < MinBackdropVersion) return false;
        // Mica maps to the main-window type and MicaAlt to the tabbed type; Acrylic and any other
        // value map to the transient type. Success means the call returned HRESULT 0.
        int backdrop = kind switch
        {
            BackdropKind.Mica => NativeMethods.DWMSBT_MAINWINDOW,
            BackdropKind.MicaAlt => NativeMethods.DWMSBT_TABBEDWINDOW,
            _ => NativeMethods.DWMSBT_TRANSIENTWINDOW
        };
        return NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DWMWA_SYSTEMBACKDROP_TYPE, ref backdrop, sizeof(int)) == 0;
    }

    /// <summary>背景板失败时的兼容路径。</summary>
    public static bool TryCompositionAcrylic(IntPtr hwnd, uint argbTint)
    {
        try
        {
            return SetAccent(hwnd, new NativeMethods.AccentPolicy
            {
                AccentState = NativeMethods.ACCENT_ENABLE_ACRYLICBLURBEHIND,
                AccentFlags = 2,
                GradientColor = argbTint
            });
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or ExternalException) { return false; }
    }

    private static bool SetAccent(IntPtr hwnd, NativeMethods.AccentPolicy accent)
    {
        // The struct is copied into an unmanaged buffer, which the finally block frees even if the
        // call throws. A nonzero return counts as success.
        int size = Marshal.SizeOf(accent);
        var data = new NativeMethods.WindowCompositionAttributeData
        {
            Attribute = NativeMethods.WCA_ACCENT_POLICY,
            Data = Marshal.AllocHGlobal(size),
            SizeOfData = size
        };
        try
        {
            Marshal.StructureToPtr(accent, data.Data, false);
            return NativeMethods.SetWindowCompositionAttribute(hwnd, ref data) != 0;
        }
        finally { Marshal.FreeHGlobal(data.Data); }
    }

    public static void ApplyWindowTheme(Window window, bool roundCorners = true)
    {
        // Layered windows get a DWM reset instead of theme attributes.
        if (window.AllowsTransparency)
        {
            DisableDwmBackdrop(window);
            return;
        }
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero) return;
            // The dark-mode flag follows ThemeService.IsDark, and corners follow roundCorners.
            int dark = ThemeService.IsDark ? 1 : 0;
            NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
            int corner = roundCorners ? NativeMethods.DWMWCP_ROUND : NativeMethods.DWMWCP_DONOTROUND;
            NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DWMWA_WINDOW_CORNER_PREFERENCE, ref corner, sizeof(int));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException or ExternalException) { }
    }

    public static string DescribeBackdrop() => "按窗口选择：系统背景板 / 壁纸近似 / 可读回退（非物理折射）";
    /// <summary>
    /// The parameterless overload returns a fixed description; this one returns the path recorded
    /// for the given window.
    /// </summary>
    public static string DescribeBackdrop(Window window) => GetStatus(window).Path;
}
