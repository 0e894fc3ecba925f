using System.Windows;
using System.Windows.Input;

namespace SydaFen.Views.Hub;

/// <summary>
/// Links a window opened from the workbench (launchpad, widget gallery, glass studio) back to it:
/// Alt+Left in the child asks it to close, and once the child is hidden or closed the workbench is
/// shown again. Escape stays with the child, which uses it for its own levels. Disposing the link
/// (a new child, the workbench shown or closed) drops it without showing the workbench.
/// </summary>
internal sealed class ChildWindowNavigation : IDisposable
{
    private readonly Window _hub;
    private readonly Window _child;
    private readonly Action _requestChildClose;
    private readonly Action _showParent;
    private bool _disposed;

    public ChildWindowNavigation(Window hub, Window child, Action requestChildClose, Action showParent)
    {
        _hub = hub;
        _child = child;
        _requestChildClose = requestChildClose;
        _showParent = showParent;
        _child.PreviewKeyDown += OnChildKeyDown;
        _child.IsVisibleChanged += OnChildVisibleChanged;
        _child.Closed += OnChildClosed;
        _hub.Closed += OnHubClosed;
    }

    private void OnChildKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.System && e.SystemKey == Key.Left
            && e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            e.Handled = true;
            _requestChildClose();
        }
    }

    private void OnChildVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!_child.IsVisible) Return();
    }

    private void OnChildClosed(object? sender, EventArgs e) => Return();

    private void OnHubClosed(object? sender, EventArgs e) => Dispose();

    /// <summary>Runs once: the link ends before the workbench is shown.</summary>
    private void Return()
    {
        if (_disposed) return;
        Dispose();
        _showParent();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _child.PreviewKeyDown -= OnChildKeyDown;
        _child.IsVisibleChanged -= OnChildVisibleChanged;
        _child.Closed -= OnChildClosed;
        _hub.Closed -= OnHubClosed;
    }
}
