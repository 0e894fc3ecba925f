/*
 * Gives WPF text inputs a working IME and keyboard focus inside windows that normally do not take
 * activation. RegisterGlobalHandlers hooks class-wide mouse-down and focus events on text and
 * password boxes. On press or focus, an editable input gets IME enabled, a language fix, and its
 * window pulled to the foreground with the no-activate style cleared; on focus loss, a deferred
 * check restores that style. SetNoActivateShell marks windows in a weak table, and
 * EnsureLanguageMetadata and RegisterGlobalHandlers each act only on their first call.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;

namespace SydaFen.Services.Win32;

/// <summary>
/// 编辑框的 IME/焦点辅助。
/// <list type="bullet">
/// <item>全局 FrameworkElement.LanguageProperty 覆写</item>
/// <item>非激活浮窗在编辑前取消 NOACTIVATE 并取得前台焦点</item>
/// </list>
/// </summary>
internal static class ImeActivationHelper
{
    /// <summary>
    /// Marks windows as no-activate shells without keeping them alive; once a window is collected,
    /// its entry drops out of the table.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, NoActivateFlag> NoActivateShells = new();
    /// <summary>
    /// 0/1 flags flipped with Interlocked.CompareExchange, so language setup and handler
    /// registration each run once per process even when called from several threads.
    /// </summary>
    private static int _langConfigured;
    private static int _handlersRegistered;

    /// <summary>
    /// A mutable holder, because ConditionalWeakTable values must be reference types and
    /// SetNoActivateShell updates the flag in place.
    /// </summary>
    private sealed class NoActivateFlag
    {
        public bool IsNoActivateShell;
    }

    /// <summary>
    /// Uses the current culture's IETF tag unless it is blank or 'iv', the invariant culture's tag;
    /// e.g. en-US gives 'en-US', while InvariantCulture gives 'zh-CN'.
    /// </summary>
    internal static string ResolveInputLanguageTag()
    {
        var tag = System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag;
        if (!string.IsNullOrWhiteSpace(tag) && !tag.Equals("iv", StringComparison.OrdinalIgnoreCase))
        {
            return tag;
        }

        return "zh-CN";
    }

    internal static void EnsureLanguageMetadata()
    {
        if (Interlocked.CompareExchange(ref _langConfigured, 1, 0) != 0)
        {
            return;
        }

        try
        {
            // Overriding the default on FrameworkElement itself gives this tag to every element
            // that does not set its own Language.
            var language = XmlLanguage.GetLanguage(ResolveInputLanguageTag());
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(language));
        }
        catch (ArgumentException)
        {
            // 覆写失败时保持默认语言，不阻塞启动。
        }
    }

    internal static void SetNoActivateShell(Window? window, bool enabled)
    {
        if (window == null)
        {
            return;
        }

        // GetOrCreateValue adds a flag on first use; passing false keeps the entry but clears the
        // flag.
        NoActivateShells.GetOrCreateValue(window).IsNoActivateShell = enabled;
    }

    internal static bool IsNoActivateShell(Window? window) =>
        window != null && NoActivateShells.TryGetValue(window, out var flag) && flag.IsNoActivateShell;

    internal static void RegisterGlobalHandlers()
    {
        if (Interlocked.CompareExchange(ref _handlersRegistered, 1, 0) != 0)
        {
            return;
        }

        // handledEventsToo makes these class handlers run for every instance even after a control
        // has already handled the event; PasswordBox gets mouse-down and lost-focus handlers but
        // no got-focus handler.
        EventManager.RegisterClassHandler(
            typeof(TextBoxBase),
            UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler(OnInputMouseDown),
            handledEventsToo: true);

        EventManager.RegisterClassHandler(
            typeof(PasswordBox),
            UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler(OnInputMouseDown),
            handledEventsToo: true);

        EventManager.RegisterClassHandler(
            typeof(TextBoxBase),
            Keyboard.GotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(OnInputGotKeyboardFocus),
            handledEventsToo: true);

        EventManager.RegisterClassHandler(
            typeof(TextBoxBase),
            Keyboard.LostKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(OnInputLostKeyboardFocus),
            handledEventsToo: true);

        EventManager.RegisterClassHandler(
            typeof(PasswordBox),
            Keyboard.LostKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(OnInputLostKeyboardFocus),
            handledEventsToo: true);
    }

    /// <summary>
    /// Read-only text boxes get no foreground change; for a PasswordBox, EnsureElementImeLanguage
    /// does nothing because it acts only on TextBoxBase, but the window is still brought forward.
    /// </summary>
    private static void OnInputMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not UIElement element)
        {
            return;
        }

        var readOnly = sender is TextBoxBase { IsReadOnly: true };
        EnsureElementImeLanguage(element, readOnly);
        if (!readOnly)
        {
            EnsureWindowForegroundForInput(element);
        }
    }

    private static void OnInputGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBoxBase tb)
        {
            return;
        }

        EnsureElementImeLanguage(tb, tb.IsReadOnly);
        if (!tb.IsReadOnly)
        {
            EnsureWindowForegroundForInput(tb);
        }
    }

    private static void OnInputLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not DependencyObject dependency)
        {
            return;
        }

        var window = Window.GetWindow(dependency);
        if (!IsNoActivateShell(window) || window == null)
        {
            return;
        }

        // Deferred at Background priority so the focus change has settled first; the no-activate
        // style comes back when the window is hidden, focus has left it, or the focused element is
        // not a text or password box.
        window.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (!window.IsVisible
                || Keyboard.FocusedElement is not (TextBoxBase or PasswordBox)
                || !window.IsKeyboardFocusWithin)
            {
                WindowChromeService.RestoreNoActivate(window);
            }
        });
    }

    /// <summary>
    /// Only editable TextBoxBase instances are changed: IME is switched on, and when the resolved
    /// tag starts with 'zh' a null or English Language is replaced, e.g. culture zh-TW turns an
    /// en-US box into zh-TW but leaves a ja-JP box alone.
    /// </summary>
    internal static void EnsureElementImeLanguage(UIElement? element, bool isReadOnly)
    {
        if (element is not TextBoxBase tb || isReadOnly)
        {
            return;
        }

        InputMethod.SetIsInputMethodEnabled(tb, true);
        var tag = ResolveInputLanguageTag();
        if (tag.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            if (tb.Language == null || tb.Language.IetfLanguageTag.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            {
                tb.Language = XmlLanguage.GetLanguage(tag);
            }
        }
    }

    /// <summary>
    /// Needs a visible window with a created HWND; the no-activate style is cleared before the
    /// foreground calls, and the window is forced forward only when the running Application is App
    /// and this window is not already in the foreground.
    /// </summary>
    internal static void EnsureWindowForegroundForInput(UIElement input)
    {
        var window = Window.GetWindow(input);
        if (window == null || !window.IsVisible)
        {
            return;
        }

        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        if (IsNoActivateShell(window))
        {
            WindowChromeService.ClearNoActivate(window);
        }

        if (System.Windows.Application.Current is App && NativeMethods.GetForegroundWindow() != hwnd)
        {
            NativeMethodsShell.ForceForeground(hwnd);
            try
            {
                window.Activate();
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    /// <summary>
    /// Unlike the event handlers, this brings the window forward even for read-only boxes, then
    /// sets both logical focus and keyboard focus.
    /// </summary>
    internal static void FocusInput(UIElement input)
    {
        if (input == null)
        {
            return;
        }

        var readOnly = input is TextBoxBase { IsReadOnly: true };
        EnsureElementImeLanguage(input, readOnly);
        EnsureWindowForegroundForInput(input);
        input.Focus();
        Keyboard.Focus(input);
    }
}
