/*
 * Resets a popup panel's vertical shift and keeps its adorners aligned. OnShiftReset unhooks the
 * Changed handler it was created with, but only while that handler is still the one registered for
 * this shift in _popupShiftHandlers. It then stops any running Y animation, sets Y to 0 and
 * refreshes the adorner layer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using WpfPath = System.IO.Path;

namespace SydaFen.Views;

public partial class TopBarWindow : Window, System.Windows.Markup.IComponentConnector
{
    private sealed partial class PopupPanelScope
    {
        internal void RefreshAdorners()
        {
            global::System.Windows.Documents.AdornerLayer layer = global::System.Windows.Documents.AdornerLayer.GetAdornerLayer(panel);
            global::System.Windows.Documents.Adorner[] adorners = layer?.GetAdorners(panel);
            // When the panel has no adorner layer, the null-conditional leaves adorners null, so
            // Update runs only when a layer exists and holds at least one adorner for this panel.
            if (adorners != null && adorners.Length != 0)
            {
                layer.Update(panel);
            }
        }

        internal void OnRefreshAdorners(object sender, EventArgs e)
        {
            RefreshAdorners();
        }
    }

    private sealed class PopupShiftReset
    {
        public EventHandler onShiftChanged;

        public PopupPanelScope scope;

        internal void OnShiftReset(object sender, EventArgs e)
        {
            // If another handler has since been registered for the same shift, the reference check
            // fails and both the dictionary entry and that handler's subscription are left in
            // place.
            if (scope.dxe._popupShiftHandlers.TryGetValue(scope.shift, out var value) && ReferenceEquals(value, onShiftChanged))
            {
                scope.dxe._popupShiftHandlers.Remove(scope.shift);
                scope.shift.Changed -= onShiftChanged;
            }
            // Passing null removes the animation clock on Y; otherwise a running animation would
            // keep overriding the local value set on the next line.
            scope.shift.BeginAnimation(TranslateTransform.YProperty, null);
            scope.shift.Y = 0.0;
            scope.RefreshAdorners();
        }
    }
}
