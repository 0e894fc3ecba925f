/*
 * Optional widget capabilities: adding items to a given context menu, and reacting to a change of
 * size preset passed as an int.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SydaFen.Services;
using Application = System.Windows.Application;

namespace SydaFen.Views.Widgets
{
    public interface IWidgetMenuProvider
    {
        void AddMenuItems(ContextMenu menu);
    }

    public interface IWidgetSizeAware
    {
        void OnSizeChanged(int preset);
    }
}
