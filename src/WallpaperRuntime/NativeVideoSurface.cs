/*
 * Owns a hidden 1x1 native host window and the WPF render source placed inside it, so WPF content
 * can be drawn into a plain window handle. The expected order is construction, one SetContent
 * call, Show, then Dispose; Show returns false until content is set.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace SydaFen.WallpaperRuntime;

internal sealed class NativeVideoSurface : IDisposable
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(uint extended, string cls, string? title, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);
    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int command);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    internal nint Handle { get; private set; }
    internal HwndSource? RenderSource { get; private set; }
    internal int CreationError { get; }

    internal NativeVideoSurface()
    {
        Handle = CreateWindowEx(0x8000000 | 0x80 | 0x20, "Static", null, 0x82000000, 0, 0, 1, 1, 0, 0, 0, 0);
        // The error is read straight after the call so that it belongs to this creation, and it
        // stays 0 when a window was created.
        CreationError = Handle == 0 ? Marshal.GetLastWin32Error() : 0;
    }

    internal void SetContent(FrameworkElement content, int width, int height)
    {
        // A surface takes only one render source; a second call, or a surface whose window failed,
        // throws.
        if (Handle == 0 || RenderSource is not null) throw new InvalidOperationException("Surface not ready");
        RenderSource = new HwndSource(new HwndSourceParameters("MomiDesk wallpaper render")
        {
            ParentWindow = Handle,
            WindowStyle = 0x54000000,
            ExtendedWindowStyle = 0x8000000 | 0x0020,
            PositionX = 0, PositionY = 0,
            Width = width, Height = height,
            UsesPerPixelOpacity = false
        }) { SizeToContent = SizeToContent.Manual };
        // The black grid backs any area the content leaves uncovered, and IsHitTestVisible false
        // keeps the grid and its content out of hit testing.
        RenderSource.RootVisual = new Grid { Background = Brushes.Black, IsHitTestVisible = false, Children = { content } };
    }

    internal bool Show()
    {
        if (Handle == 0 || RenderSource is null) return false;
        ShowWindow(Handle, 4);
        return IsWindowVisible(Handle);
    }

    public void Dispose()
    {
        if (RenderSource is not null)
        {
            // Clearing the root visual first detaches the content from the source, and resetting
            // both members makes a repeated Dispose call a no-op.
            if (!RenderSource.IsDisposed) { RenderSource.RootVisual = null; RenderSource.Dispose(); }
            RenderSource = null;
        }
        if (Handle != 0) { DestroyWindow(Handle); Handle = 0; }
    }
}
