/*
 * Makes WPF text inputs usable with an IME when the host window is shown with the no-activate
 * style. Global class handlers fire on mouse down and on keyboard focus changes. For writable
 * inputs they set the input language, clear the no-activate style and force the window to the
 * foreground. When focus leaves an input, the style is restored later on the dispatcher. A weak
 * table marks which windows use the no-activate style, and two Interlocked flags make setup run
 * only once.
 */
using System;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;

namespace SydaFen.Services.Win32;

/// <summary>
/// IME / 文本输入辅助。WS_EX_NOACTIVATE 的窗口在点击输入框时把系统前台让给本应用。
/// </summary>
internal static class ImeActivationHelper
{
    private sealed class NoActivateFlag
    {
        public bool IsNoActivateShell;
    }

    /// <summary>
    /// Keyed weakly by window, so marking a window does not keep it alive after it closes.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, NoActivateFlag> NoActivateShells = new();
    private static int _langConfigured;
    private static int _handlersRegistered;

    /// <summary>解析系统输入语言。</summary>
    internal static string ResolveInputLanguageTag()
    {
        // The invariant culture reports "iv", which is treated like a missing tag.
        var tag = CultureInfo.CurrentCulture.IetfLanguageTag;
        if (!string.IsNullOrWhiteSpace(tag)
            && !tag.Equals("iv", StringComparison.OrdinalIgnoreCase))
        {
            return tag;
        }

        return "zh-CN";
    }

    /// <summary>
    /// 以系统输入语言覆盖 FrameworkElement.Language 的默认元数据（只执行一次）。
    /// </summary>
    internal static void EnsureLanguageMetadata()
    {
        // Only the first caller proceeds; later calls return even if that first attempt threw and
        // was ignored.
        if (Interlocked.CompareExchange(ref _langConfigured, 1, 0) != 0)
        {
            return;
        }

        try
        {
            var xmlLang = XmlLanguage.GetLanguage(ResolveInputLanguageTag());
            // Metadata overrides must happen before elements read the Language default, so this
            // belongs early in startup.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(xmlLang));
        }
        catch (ArgumentException)
        {
        }
    }

    internal static void SetNoActivateShell(Window? window, bool enabled)
    {
        if (window is null)
        {
            return;
        }

        NoActivateShells.GetOrCreateValue(window).IsNoActivateShell = enabled;
    }

    internal static bool IsNoActivateShell(Window? window) =>
        window is not null
        && NoActivateShells.TryGetValue(window, out var flag)
        && flag.IsNoActivateShell;

    internal static void RegisterGlobalHandlers()
    {
        if (Interlocked.CompareExchange(ref _handlersRegistered, 1, 0) != 0)
        {
            return;
        }

        // handledEventsToo lets the handler run even when the text control has already marked the
        // mouse event handled.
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

        // PasswordBox gets no got-focus handler; it is covered only by the mouse-down and
        // lost-focus handlers.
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

    private static void OnInputMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not UIElement input)
        {
            return;
        }

        // 只读文本框不设 Language；只有可写框才强制 IME language 并抢前台。
        var isReadOnly = sender is TextBoxBase tbMouse && tbMouse.IsReadOnly;
        EnsureElementImeLanguage(input, isReadOnly);
        if (!isReadOnly)
        {
            EnsureWindowForegroundForInput(input);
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

        var win = Window.GetWindow(dependency);
        if (!IsNoActivateShell(win) || win is null)
        {
            return;
        }

        // Deferred to Background priority so that focus has settled before checking whether
        // another input in the same window now holds it.
        win.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // The no-activate style comes back if the window is hidden, if no text or password box
            // has focus, or if focus has left the window.
            if (!win.IsVisible
                || Keyboard.FocusedElement is not TextBoxBase and not PasswordBox
                || !win.IsKeyboardFocusWithin)
            {
                WindowChromeService.RestoreNoActivate(win);
            }
        });
    }

    internal static void EnsureElementImeLanguage(UIElement element, bool isReadOnly)
    {
        if (element is not TextBoxBase tb || isReadOnly)
        {
            return;
        }

        InputMethod.SetIsInputMethodEnabled(tb, true);
        var tag = ResolveInputLanguageTag();
        // Only Chinese input tags replace a missing or English element language; other languages
        // leave the element unchanged.
        if (tag.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
            && (tb.Language is null
                || tb.Language.IetfLanguageTag.StartsWith("en", StringComparison.OrdinalIgnoreCase)))
        {
            tb.Language = XmlLanguage.GetLanguage(tag);
        }
    }

    internal static void EnsureWindowForegroundForInput(UIElement input)
    {
        var win = Window.GetWindow(input);
        if (win is null || !win.IsVisible)
        {
            return;
        }

        var hwnd = new WindowInteropHelper(win).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        // NoActivate 窗可能“获焦但不进前台”；IME 只跟前台窗口。
        if (IsNoActivateShell(win))
        {
            WindowChromeService.ClearNoActivate(win);
        }

        // Foreground is forced only inside this application and only when another window is in
        // front.
        if (Application.Current is App && NativeMethods.GetForegroundWindow() != hwnd)
        {
            NativeMethodsShell.ForceForeground(hwnd);
            try
            {
                win.Activate();
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    internal static void FocusInput(UIElement? input)
    {
        if (input is null)
        {
            return;
        }

        var isReadOnly = input is TextBoxBase tbFocus && tbFocus.IsReadOnly;
        EnsureElementImeLanguage(input, isReadOnly);
        EnsureWindowForegroundForInput(input);
        // Both calls are made so that logical and keyboard focus land on the input after the
        // window has been activated.
        input.Focus();
        Keyboard.Focus(input);
    }
}
