/*
 * Hides and shows the desktop icons and keeps the desktop icon size and view mode restorable.
 * Visibility is changed by writing HideIcons under the current user's Explorer Advanced key and by
 * sending a toggle command to the SHELLDLL_DefView window, found under Progman or a WorkerW. The
 * list view's visibility decides whether that command is sent. Hide records the original view mode
 * and icon size, read through the shell's IFolderView2 on an STA thread or from the desktop Bags
 * key. Show, RestoreOnExit and RestoreIconSizeIfChanged write that state back the same two ways,
 * guided by static flags shared by every method.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace SydaFen.Services.Win32;

/// <summary>
/// 桌面图标显示/隐藏服务
/// 通过 Win32 API 控制桌面图标可见性，并记录原始图标视图状态用于还原。
/// </summary>
internal static class DesktopIconsService
{
    /// <summary>
    /// Window class names compared exactly against GetClassName output: the DefView host receives
    /// the toggle command, and the SysListView32 beneath it is checked for visibility.
    /// </summary>
    private const string DefViewClass = "SHELLDLL_DefView";
    private const string ListViewClass = "SysListView32";

    /// <summary>
    /// Original view state, recorded once: CaptureOriginalIconViewState and
    /// SeedOriginalIconViewState leave it alone after it is set, so later size changes can't
    /// overwrite it. Null means nothing valid has been recorded.
    /// </summary>
    private static DesktopIconViewState? _originalIconViewState;
    /// <summary>
    /// Registry fallback used when the live shell view can't be reached; IconSize and Mode are read
    /// from and written to this key under HKCU.
    /// </summary>
    private const string DesktopBagsKeyPath = @"Software\Microsoft\Windows\Shell\Bags\1\Desktop";
    /// <summary>
    /// Substituted whenever a view mode is missing or not positive.
    /// </summary>
    private const int DefaultIconViewMode = 1; // 大图标
    /// <summary>
    /// Set by Hide and RehideIfHidden and cleared by Show and ResetForTesting; together with
    /// HiddenByUs it drives NeedsExitRestore.
    /// </summary>
    private static bool _needsExitRestore;

    /// <summary>桌面图标是否由本程序隐藏（退出时用于还原）</summary>
    public static bool HiddenByUs { get; private set; }

    /// <summary>当前状态是否需要在退出时还原</summary>
    public static bool NeedsExitRestore => HiddenByUs || _needsExitRestore;

    /// <summary>期望的隐藏状态（用于 explorer 重启后重新应用）</summary>
    public static bool DesiredHidden { get; private set; }

    /// <summary>当前记录的桌面图标原始视图状态。</summary>
    public static DesktopIconViewState? CapturedOriginalIconViewState => _originalIconViewState;

    /// <summary>
    /// Returns null when the icon size is outside 16–256 inclusive; otherwise it returns a state
    /// whose view mode becomes DefaultIconViewMode when not positive. Example: (0, 48) gives (1,
    /// 48), and (4, 300) gives null. Captured, seeded and restored states all pass through here, so
    /// an out-of-range size is never recorded or applied.
    /// </summary>
    internal static DesktopIconViewState? NormalizeIconViewState(int viewMode, int iconSize)
    {
        if (iconSize < 16 || iconSize > 256)
        {
            return null;
        }

        return new DesktopIconViewState(viewMode > 0 ? viewMode : DefaultIconViewMode, iconSize);
    }

    /// <summary>
    /// Fills the record only when a value is given and nothing has been recorded yet, so a state
    /// captured in this session wins. An out-of-range size leaves the record null.
    /// </summary>
    internal static void SeedOriginalIconViewState(DesktopIconViewState? state)
    {
        if (!state.HasValue || _originalIconViewState.HasValue)
        {
            return;
        }

        _originalIconViewState = NormalizeIconViewState(state.Value.ViewMode, state.Value.IconSize);
    }

    /// <summary>
    /// Clears all static state, the recorded original included, so each test starts as if nothing
    /// had been hidden.
    /// </summary>
    internal static void ResetForTesting()
    {
        _originalIconViewState = null;
        _needsExitRestore = false;
        HiddenByUs = false;
        DesiredHidden = false;
    }

    /// <summary>
    /// 在首次显示/隐藏操作时记录当前桌面图标视图状态。
    /// 应在 DesiredHidden 设置前调用，确保读到的是原始尺寸。
    /// </summary>
    public static void CaptureOriginalIconViewState()
    {
        // 已记录则跳过——避免后续操作覆盖为被改过后的值
        if (_originalIconViewState != null) return;

        // A failed read leaves the field null, so a later call tries again.
        if (TryGetDesktopIconViewState(out var state))
        {
            _originalIconViewState = NormalizeIconViewState(state.ViewMode, state.IconSize);
        }
    }

    // ==================== 查找桌面窗口 ====================

    /// <summary>
    /// 查找桌面图标所在的窗口句柄 (SHELLDLL_DefView)。
    /// 方法1: Progman 中直接查找 → 方法2: WorkerW 中搜索。
    /// </summary>
    public static IntPtr FindDesktopIconsHost()
    {
        // 方法1：Progman 直接子窗口
        IntPtr progman = NativeMethods.FindWindow("Progman", null);
        if (progman != IntPtr.Zero)
        {
            IntPtr defView = FindChildOfClass(progman, DefViewClass);
            if (defView != IntPtr.Zero)
                return defView;
        }

        // 方法2：遍历所有顶层窗口，查找包含 SHELLDLL_DefView 的 WorkerW
        IntPtr found = IntPtr.Zero;
        // Enumeration stops at the first top-level WorkerW that contains a DefView. If none does,
        // found stays IntPtr.Zero, which every caller treats as the desktop not being available.
        NativeMethods.EnumWindows((hWnd, _) =>
        {
            var sb = new StringBuilder(64);
            // Class names are read into a 64-character buffer; a return of 0 means the call
            // failed, and the window is skipped.
            if (NativeMethods.GetClassName(hWnd, sb, 64) > 0 && sb.ToString() == "WorkerW")
            {
                IntPtr defView = FindChildOfClass(hWnd, DefViewClass);
                if (defView != IntPtr.Zero)
                {
                    found = defView;
                    return false; // stop enumeration
                }
            }
            return true;
        }, IntPtr.Zero);

        return found;
    }

    /// <summary>
    /// EnumChildWindows also visits the children of children, so this returns the first window of
    /// the class anywhere under parent, in enumeration order, or IntPtr.Zero. Returning false from
    /// the callback ends the walk.
    /// </summary>
    private static IntPtr FindChildOfClass(IntPtr parent, string className)
    {
        IntPtr found = IntPtr.Zero;
        NativeMethods.EnumChildWindows(parent, (child, _) =>
        {
            var sb = new StringBuilder(64);
            if (NativeMethods.GetClassName(child, sb, 64) > 0 && sb.ToString() == className)
            {
                found = child;
                return false;
            }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    // ==================== 状态查询 ====================

    /// <summary>
    /// 桌面图标当前是否可见。
    /// 先查注册表 HideIcons（实际源头），再查 SHELLDLL_DefView 窗口（双保险）。
    /// </summary>
    public static bool IsVisible()
    {
        // 优先查注册表 —— HideIcons 是"桌面图标隐藏"设置的实际源头。
        // 窗口可见性和 HideIcons 可能部分脱钩：
        // 用户可以通过 explorer 自己的"查看图标"命令显示图标，而 HideIcons 仍为 1。
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced");
            // Only an integer value counts. A missing key, a missing value or another value type
            // falls through to the window check, and a registry exception leads to the same
            // fallback.
            if (key?.GetValue("HideIcons") is int hideIcons)
                return hideIcons == 0;
        }
        catch { }

        // 注册表没有值时，退回查询窗口可见性作为兜底
        IntPtr host = FindDesktopIconsHost();
        // With no host, and likewise with no list view below, the icons are reported as visible.
        if (host == IntPtr.Zero) return true;

        IntPtr listView = FindChildOfClass(host, ListViewClass);
        if (listView != IntPtr.Zero)
            return NativeMethods.IsWindowVisible(listView);

        return true; // 默认返回可见
    }

    // ==================== 显示 / 隐藏 ====================

    /// <summary>隐藏桌面图标（执行系统命令和注册表操作）</summary>
    public static void Hide()
    {
        // Capture runs before anything is changed, so the recorded size is the one from before
        // hiding. It does nothing once a capture has succeeded.
        CaptureOriginalIconViewState();
        // DesiredHidden is set even if the host lookup below fails, so RehideIfHidden can still
        // apply the hide once Explorer's window exists.
        DesiredHidden = true;

        IntPtr host = FindDesktopIconsHost();
        if (host == IntPtr.Zero)
        {
            App.Log("桌面图标隐藏失败：未找到 SHELLDLL_DefView");
            return;
        }

        // 1. 注册表设置 HideIcons = 1（不广播 WM_SETTINGCHANGE，避免 explorer 重启风暴）
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", true);
            // A missing key or a failed write skips the registry step without stopping the window
            // toggle.
            key?.SetValue("HideIcons", 1, RegistryValueKind.DWord);
        }
        catch { }

        // 2. ListView 可见（或未找到）时发送切换命令，已隐藏时不再重复发送
        IntPtr listView = FindChildOfClass(host, ListViewClass);
        // The command toggles, so sending it while the list view is already hidden would show the
        // icons again. A missing list view is treated as visible.
        if (listView == IntPtr.Zero || NativeMethods.IsWindowVisible(listView))
        {
            NativeMethods.SendMessage(host, 0x0111, 0x7402, IntPtr.Zero);
        }

        // Both flags are set whether the toggle was sent or the icons were already hidden, so an
        // exit restore will show them.
        HiddenByUs = true;
        _needsExitRestore = true;
    }

    /// <summary>显示桌面图标（执行系统命令和注册表操作）</summary>
    /// <param name="overrideIconViewState">持久化的原始图标状态；优先于内存中记录的状态使用。</param>
    public static void Show(DesktopIconViewState? overrideIconViewState = null)
    {
        // Flags are cleared first, so the desired state becomes visible even when no desktop host
        // is found, and RehideIfHidden then does nothing.
        DesiredHidden = false;
        HiddenByUs = false;

        // 1. 注册表清除 HideIcons（不广播 WM_SETTINGCHANGE，避免 explorer 重启风暴）
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", true);
            key?.SetValue("HideIcons", 0, RegistryValueKind.DWord);
        }
        catch { }

        // 2. 通过 DefView/ListView 触发实际显示。这条路径可以同步 IsWindowVisible，
        //    避免 HideIcons 和窗口状态短暂脱钩后被误判为“桌面图标仍隐藏”。
        IntPtr host = FindDesktopIconsHost();
        if (host != IntPtr.Zero)
        {
            IntPtr listView = FindChildOfClass(host, ListViewClass);
            // Mirrors Hide: the toggle goes out only when the list view is hidden or missing, so
            // icons that are already visible are not hidden by it.
            if (listView == IntPtr.Zero || !NativeMethods.IsWindowVisible(listView))
            {
                NativeMethods.SendMessage(host, 0x0111, 0x7402, IntPtr.Zero);
            }
        }

        // 3. 若此前记录了原始视图状态，还原可能被隐藏过程改动的图标尺寸
        // 优先使用传入的 overrideIconViewState，否则使用内存中记录的原始状态
        var stateToRestore = overrideIconViewState ?? (_originalIconViewState is not { } s ? (DesktopIconViewState?)null : s);
        if (stateToRestore != null)
        {
            var normalizedState = NormalizeIconViewState(stateToRestore.Value.ViewMode, stateToRestore.Value.IconSize);
            // The live shell view is tried first, then the registry; the log line appears only
            // when one of them reports success.
            if (normalizedState != null && TrySetDesktopIconViewState(normalizedState.Value))
            {
                App.Log($"(desktop-icons) 已恢复桌面图标大小: viewMode={normalizedState.Value.ViewMode}, iconSize={normalizedState.Value.IconSize}");
            }
        }

        // Cleared whether or not the size restore succeeded, so a later RestoreOnExit calls Show
        // only if a persisted state is passed or Hide has run again.
        _needsExitRestore = false;
    }

    /// <summary>退出时还原：有持久化状态或图标由本程序隐藏时显示图标，否则仅还原已变化的图标尺寸。</summary>
    public static void RestoreOnExit(DesktopIconViewState? persistedState = null)
    {
        // Seeding only fills an empty record, so a state captured in this session stays in memory;
        // Show below still prefers persistedState itself.
        if (persistedState.HasValue)
        {
            SeedOriginalIconViewState(persistedState);
        }

        // Example: with icons hidden here and no persisted state, this calls Show(null), which
        // restores the in-memory original. With neither the flag nor a persisted state, only the
        // size is checked.
        if (NeedsExitRestore || persistedState.HasValue)
        {
            Show(persistedState);
            return;
        }

        RestoreIconSizeIfChanged();
    }

    /// <summary>
    /// 无论当前桌面图标是否可见，只要有原始视图状态记录且尺寸已变化就还原。
    /// </summary>
    public static void RestoreIconSizeIfChanged()
    {
        // Without a recorded original there is nothing to compare with.
        if (_originalIconViewState is not { } original) return;

        // The original is rewritten when the current state can't be read or normalized, or when
        // its size or mode differs. Example: original (1, 48) and current (1, 32) leads to writing
        // (1, 48).
        if (TryGetDesktopIconViewState(out var current)
            && NormalizeIconViewState(current.ViewMode, current.IconSize) is { } normalizedCurrent
            && normalizedCurrent.IconSize == original.IconSize
            && normalizedCurrent.ViewMode == original.ViewMode)
            return; // 尺寸和视图模式都未变化

        if (TrySetDesktopIconViewState(original))
        {
            App.Log($"(desktop-icons) 退出时检测到桌面图标尺寸变化，已还原: viewMode={original.ViewMode}, iconSize={original.IconSize}");
        }
    }

    /// <summary>统一应用入口</summary>
    public static void Apply(bool hide)
    {
        // Show gets no override here, so only the in-memory original is restored.
        if (hide) Hide();
        else Show();
    }

    // ==================== Explorer 重启恢复 ====================

    /// <summary>explorer 重启后，如果用户期望隐藏，在新窗口中重新应用</summary>
    public static void RehideIfHidden()
    {
        // Runs only while a hide is still wanted. Show clears DesiredHidden, so after a Show this
        // never hides again.
        if (!DesiredHidden) return;
        IntPtr listView = FindDesktopIconsHost();
        if (listView == IntPtr.Zero) return;
        // 重启后新的 SHELLDLL_DefView 窗口还是可见的
        if (IsVisible())
        {
            // The toggle is sent only when IsVisible reports visible. Through its registry check,
            // that means HideIcons is 0, or, with no value, the list view is visible. The message
            // goes to the DefView host returned above, as in Hide and Show.
            NativeMethods.SendMessage(listView, 0x0111, 0x7402, IntPtr.Zero);
            HiddenByUs = true;
            _needsExitRestore = true;
            App.Log("explorer 重启：桌面图标已重新隐藏");
        }
    }

    /// <summary>
    /// The live shell view is read first. Only if that fails is the desktop Bags key read, with
    /// Mode defaulting to DefaultIconViewMode when absent. The out value is default whenever false
    /// is returned.
    /// </summary>
    private static bool TryGetDesktopIconViewState(out DesktopIconViewState state)
    {
        if (DesktopFolderViewInterop.TryGetViewState(out state))
        {
            return true;
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(DesktopBagsKeyPath);
            if (key?.GetValue("IconSize") is int iconSize)
            {
                var viewMode = key.GetValue("Mode") is int mode ? mode : DefaultIconViewMode;
                if (NormalizeIconViewState(viewMode, iconSize) is { } normalized)
                {
                    state = normalized;
                    return true;
                }
            }
        }
        catch { }

        state = default;
        return false;
    }

    /// <summary>
    /// Applies the state through the live shell view; if that fails, it writes IconSize and Mode
    /// into the Bags key, creating the key if needed. A registry write that completes counts as
    /// applied.
    /// </summary>
    private static bool TrySetDesktopIconViewState(DesktopIconViewState state)
    {
        var applied = DesktopFolderViewInterop.TrySetViewState(state);

        if (!applied)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(DesktopBagsKeyPath, true);
                key?.SetValue("IconSize", state.IconSize, RegistryValueKind.DWord);
                key?.SetValue("Mode", state.ViewMode, RegistryValueKind.DWord);
                applied = key != null;
            }
            catch { }
        }

        return applied;
    }

    /// <summary>
    /// Reaches the desktop's shell view through COM. ShellWindows finds the desktop window, its
    /// service provider yields the top-level IShellBrowser, and the active shell view is cast to
    /// IFolderView2 to read or set view mode and icon size. Every call runs through RunInSta.
    /// </summary>
    private static class DesktopFolderViewInterop
    {
        /// <summary>
        /// Arguments for FindWindowSW's class and options parameters.
        /// </summary>
        private const int SwcDesktop = 8;
        private const int SwfoNeedDispatch = 0x00000001;
        private const int CsidlDesktop = 0;

        /// <summary>
        /// IidIShellBrowser equals the Guid on the IShellBrowser declaration below; the other two
        /// are passed to Activator and QueryService.
        /// </summary>
        private static readonly Guid ClsidShellWindows = new("9BA05972-F6A8-11CF-A442-00A0C90A8F39");
        private static readonly Guid SidSTopLevelBrowser = new("4C96BE40-915C-11CF-99D3-00AA004AE837");
        private static readonly Guid IidIShellBrowser = new("000214E2-0000-0000-C000-000000000046");

        public static bool TryGetViewState(out DesktopIconViewState state)
        {
            DesktopIconViewState resultState = default;
            // resultState is captured by the lambda because an out parameter can't be. If the STA
            // thread times out, state stays default and false is returned.
            var ok = RunInSta(() =>
            {
                if (!TryGetDesktopFolderView(out var folderView) || folderView == null)
                {
                    return false;
                }

                try
                {
                    if (folderView.GetViewModeAndIconSize(out var viewMode, out var iconSize) < 0)
                    {
                        return false;
                    }

                    var normalized = NormalizeIconViewState(viewMode, iconSize);
                    if (normalized == null)
                    {
                        return false;
                    }

                    resultState = normalized.Value;
                    return true;
                }
                finally
                {
                    // The folder view belongs to this method and is released whether or not the
                    // call succeeded.
                    ReleaseCom(folderView);
                }
            });

            state = resultState;
            return ok;
        }

        public static bool TrySetViewState(DesktopIconViewState state)
        {
            return RunInSta(() =>
            {
                if (!TryGetDesktopFolderView(out var folderView) || folderView == null)
                {
                    return false;
                }

                try
                {
                    // PreserveSig makes the HRESULT the return value, and any non-negative code
                    // counts as success.
                    return folderView.SetViewModeAndIconSize(state.ViewMode, state.IconSize) >= 0;
                }
                finally
                {
                    ReleaseCom(folderView);
                }
            });
        }

        /// <summary>
        /// Runs the action inline when the caller is already STA, otherwise on a new background STA
        /// thread. Exceptions from the action become false. The wait is capped at 1500 ms; after a
        /// timeout false is returned, and the background thread finishes on its own without keeping
        /// the process alive.
        /// </summary>
        private static bool RunInSta(Func<bool> action)
        {
            var isSta = Thread.CurrentThread.GetApartmentState() == ApartmentState.STA;
            if (isSta)
            {
                try { return action(); } catch { return false; }
            }

            var result = false;
            var thread = new Thread(() =>
            {
                try { result = action(); }
                catch { result = false; }
            })
            {
                IsBackground = true,
                Name = "MomiDesk.DesktopIconSta",
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!thread.Join(1500))
            {
                return false;
            }
            return result;
        }

        /// <summary>
        /// On success the caller owns folderView and must release it. Every intermediate object is
        /// released in finally, in reverse order of acquisition.
        /// </summary>
        private static bool TryGetDesktopFolderView(out IFolderView2? folderView)
        {
            folderView = null;
            object? shellWindowsObject = null;
            object? dispatchObject = null;
            object? shellBrowserObject = null;
            object? shellViewObject = null;
            try
            {
                var shellWindowsType = Type.GetTypeFromCLSID(ClsidShellWindows);
                if (shellWindowsType == null) return false;
                // A null type, or an object that doesn't implement the declared interface, ends
                // the lookup with false rather than an exception.
                shellWindowsObject = Activator.CreateInstance(shellWindowsType);
                if (shellWindowsObject is not IShellWindows shellWindows) return false;

                // Both are passed by ref as FindWindowSW requires; Type.Missing is marshalled as
                // an omitted argument.
                object vtLoc = 0;
                object vtRoot = Type.Missing;
                dispatchObject = shellWindows.FindWindowSW(
                    ref vtLoc, ref vtRoot, SwcDesktop, out _, SwfoNeedDispatch);

                // IServiceProvider here is the COM interface declared below, not
                // System.IServiceProvider, because the nested declaration hides the outer name.
                if (dispatchObject is not IServiceProvider serviceProvider) return false;

                var serviceGuid = SidSTopLevelBrowser;
                var browserGuid = IidIShellBrowser;
                if (serviceProvider.QueryService(ref serviceGuid, ref browserGuid, out shellBrowserObject) < 0
                    || shellBrowserObject is not IShellBrowser shellBrowser)
                {
                    return false;
                }

                if (shellBrowser.QueryActiveShellView(out shellViewObject) < 0
                    || shellViewObject is not IFolderView2 fv)
                {
                    return false;
                }

                folderView = fv;
                // Clearing the local keeps finally from releasing the object just handed to the
                // caller.
                shellViewObject = null;
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                ReleaseCom(shellViewObject);
                ReleaseCom(shellBrowserObject);
                ReleaseCom(dispatchObject);
                ReleaseCom(shellWindowsObject);
            }
        }

        /// <summary>
        /// FinalReleaseComObject drops every reference held by the runtime wrapper, so the object
        /// must not be used afterwards. Null and plain managed objects are ignored, and release
        /// failures are swallowed.
        /// </summary>
        private static void ReleaseCom(object? obj)
        {
            if (obj != null && Marshal.IsComObject(obj))
            {
                try { Marshal.FinalReleaseComObject(obj); } catch { }
            }
        }

        /// <summary>
        /// Members are declared in the interface's slot order because COM interop calls by
        /// position; only FindWindowSW is called.
        /// </summary>
        [ComImport]
        [Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85")]
        [InterfaceType(ComInterfaceType.InterfaceIsDual)]
        private interface IShellWindows
        {
            int GetCount();

            [return: MarshalAs(UnmanagedType.IDispatch)]
            object Item([In] object index);

            [return: MarshalAs(UnmanagedType.IUnknown)]
            object _NewEnum();

            void Register([In][MarshalAs(UnmanagedType.IDispatch)] object pid, [In] int hwnd, [In] int swClass, out int plCookie);
            void RegisterPending([In] int lThreadId, [In] ref object pvarloc, [In] ref object pvarlocRoot, [In] int swClass, out int plCookie);
            void Revoke([In] int lCookie);
            void OnNavigate([In] int lCookie, [In] ref object pvarLoc);
            void OnActivated([In] int lCookie, [In] bool fActive);

            [return: MarshalAs(UnmanagedType.IDispatch)]
            object FindWindowSW(
                [In] ref object pvarLoc,
                [In] ref object pvarLocRoot,
                [In] int swClass,
                out int pHWND,
                [In] int swfwOptions);

            void OnCreated([In] int lCookie, [In][MarshalAs(UnmanagedType.IUnknown)] object punk);
            void ProcessAttachDetach([In] bool fAttach);
        }

        [ComImport]
        [Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IServiceProvider
        {
            /// <summary>
            /// PreserveSig returns the HRESULT instead of throwing, so the caller checks it for a
            /// negative value.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int QueryService(
                ref Guid guidService,
                ref Guid riid,
                [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);
        }

        [ComImport]
        [Guid("000214E2-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellBrowser
        {
            /// <summary>
            /// Slot order must stay as declared because calls go by position; only
            /// QueryActiveShellView is called, and the earlier members only hold their slots.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)] int GetWindow(out IntPtr phwnd);
            [MethodImpl(MethodImplOptions.PreserveSig)] int ContextSensitiveHelp([MarshalAs(UnmanagedType.Bool)] bool fEnterMode);
            [MethodImpl(MethodImplOptions.PreserveSig)] int InsertMenusSB(IntPtr hmenuShared, IntPtr lpMenuWidths);
            [MethodImpl(MethodImplOptions.PreserveSig)] int SetMenuSB(IntPtr hmenuShared, IntPtr holemenuRes, IntPtr hwndActiveObject);
            [MethodImpl(MethodImplOptions.PreserveSig)] int RemoveMenusSB(IntPtr hmenuShared);
            [MethodImpl(MethodImplOptions.PreserveSig)] int SetStatusTextSB([MarshalAs(UnmanagedType.LPWStr)] string pszStatusText);
            [MethodImpl(MethodImplOptions.PreserveSig)] int EnableModelessSB([MarshalAs(UnmanagedType.Bool)] bool fEnable);
            [MethodImpl(MethodImplOptions.PreserveSig)] int TranslateAcceleratorSB(IntPtr pmsg, ushort wID);
            [MethodImpl(MethodImplOptions.PreserveSig)] int BrowseObject(IntPtr pidl, uint wFlags);
            [MethodImpl(MethodImplOptions.PreserveSig)] int GetViewStateStream(uint grfMode, out IntPtr ppStrm);
            [MethodImpl(MethodImplOptions.PreserveSig)] int GetControlWindow(uint id, out IntPtr lphwnd);
            [MethodImpl(MethodImplOptions.PreserveSig)] int SendControlMsg(uint id, uint uMsg, IntPtr wParam, IntPtr lParam, out IntPtr pret);
            [MethodImpl(MethodImplOptions.PreserveSig)] int QueryActiveShellView([MarshalAs(UnmanagedType.IUnknown)] out object ppshv);
        }

        // IFolderView2 declared in full vtable order (IFolderView methods first);
        // only the view mode / icon size methods at the end are used.
        [ComImport]
        [Guid("1AF3A467-214F-4298-908E-06B03E0B39F9")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFolderView2
        {
            [MethodImpl(MethodImplOptions.PreserveSig)] int GetCurrentViewMode(out uint pViewMode);
            [MethodImpl(MethodImplOptions.PreserveSig)] int SetCurrentViewMode(uint ViewMode);
            [MethodImpl(MethodImplOptions.PreserveSig)] int GetFolder(ref Guid riid, out IntPtr ppv);
            [MethodImpl(MethodImplOptions.PreserveSig)] int Item(int iItemIndex, out IntPtr ppidl);
            [MethodImpl(MethodImplOptions.PreserveSig)] int ItemCount(uint uFlags, out int pcItems);
            [MethodImpl(MethodImplOptions.PreserveSig)] int Items(uint uFlags, ref Guid riid, out IntPtr ppv);
            [MethodImpl(MethodImplOptions.PreserveSig)] int GetSelectionMarkedItem(out int piItem);
            [MethodImpl(MethodImplOptions.PreserveSig)] int GetFocusedItem(out int piItem);
            [MethodImpl(MethodImplOptions.PreserveSig)] int GetItemPosition(IntPtr pidl, out IntPtr ppt);
            [MethodImpl(MethodImplOptions.PreserveSig)] int GetSpacing(out IntPtr ppt);
            [MethodImpl(MethodImplOptions.PreserveSig)] int GetDefaultSpacing(out IntPtr ppt);
            [MethodImpl(MethodImplOptions.PreserveSig)] int GetAutoArrange();
            [MethodImpl(MethodImplOptions.PreserveSig)] int SelectItem(int iItem, uint dwFlags);
            [MethodImpl(MethodImplOptions.PreserveSig)] int SelectAndPositionItems(uint cidl, IntPtr apidl, IntPtr apt, uint dwFlags);
            [MethodImpl(MethodImplOptions.PreserveSig)] int SetGroupBy(IntPtr key, [MarshalAs(UnmanagedType.Bool)] bool fAscending);
            [MethodImpl(MethodImplOptions.PreserveSig)] int GetGroupBy(out IntPtr pkey, [MarshalAs(UnmanagedType.Bool)] out bool pfAscending);
            [MethodImpl(MethodImplOptions.PreserveSig)] int SetViewProperty(IntPtr pidl, IntPtr propkey, IntPtr propvar);
            [MethodImpl(MethodImplOptions.PreserveSig)] int GetViewProperty(IntPtr pidl, IntPtr propkey, out IntPtr ppropvar);
            [MethodImpl(MethodImplOptions.PreserveSig)] int SetTileViewProperties(IntPtr pidl, [MarshalAs(UnmanagedType.LPWStr)] string pszPropList);
            [MethodImpl(MethodImplOptions.PreserveSig)] int SetExtendedTileViewProperties(IntPtr pidl, [MarshalAs(UnmanagedType.LPWStr)] string pszPropList);
            [MethodImpl(MethodImplOptions.PreserveSig)] int SetText(int iType, [MarshalAs(UnmanagedType.LPWStr)] string pwszText);
            [MethodImpl(MethodImplOptions.PreserveSig)] int SetCurrentFolderFlags(uint dwMask, uint dwFlags);
            [MethodImpl(MethodImplOptions.PreserveSig)] int GetCurrentFolderFlags(out uint pdwFlags);
            [MethodImpl(MethodImplOptions.PreserveSig)] int GetSortColumnCount(out int pcColumns);
            [MethodImpl(MethodImplOptions.PreserveSig)] int SetSortColumns(IntPtr rgSortColumns, int cColumns);
            [MethodImpl(MethodImplOptions.PreserveSig)] int GetSortColumns(IntPtr rgSortColumns, int cColumns);
            [MethodImpl(MethodImplOptions.PreserveSig)] int GetItem(int iItem, ref Guid riid, out IntPtr ppv);
            [MethodImpl(MethodImplOptions.PreserveSig)] int GetVisibleItem(int iStart, [MarshalAs(UnmanagedType.Bool)] bool fPrevious, out int piItem);
            [MethodImpl(MethodImplOptions.PreserveSig)] int GetSelectedItem(int iStart, out int piItem);
            [MethodImpl(MethodImplOptions.PreserveSig)] int GetSelection([MarshalAs(UnmanagedType.Bool)] bool fNoneMapping, out IntPtr ppsia);
            [MethodImpl(MethodImplOptions.PreserveSig)] int GetSelectionState(IntPtr pidl, out uint pdwFlags);
            [MethodImpl(MethodImplOptions.PreserveSig)] int InvokeVerbOnSelection([MarshalAs(UnmanagedType.LPStr)] string pszVerb);
            /// <summary>
            /// Only these two members are called. Values read here pass through
            /// NormalizeIconViewState, and values written have already been normalized by the
            /// callers.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)] int SetViewModeAndIconSize(int uViewMode, int iImageSize);
            [MethodImpl(MethodImplOptions.PreserveSig)] int GetViewModeAndIconSize(out int puViewMode, out int piImageSize);
        }
    }
}
