/*
 * Chooses the template for each dock entry. Non-DockItem data and ordinary items get AppTemplate,
 * ephemeral items get RunningTemplate, and special items are matched by SpecialKey.
 */
using SydaFen.Models;
using System.Windows;
using System.Windows.Controls;

namespace SydaFen.Views
{
    public class DockItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate AppTemplate { get; set; }
        public DataTemplate RunningTemplate { get; set; }
        public DataTemplate SeparatorTemplate { get; set; }
        public DataTemplate WorkbenchTemplate { get; set; }
        public DataTemplate LaunchpadTemplate { get; set; }
        public DataTemplate TrashTemplate { get; set; }
        public DataTemplate AddTemplate { get; set; }
        public DataTemplate ControlCenterTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is DockItem dockItem)
            {
                // This check runs first, so an ephemeral item gets RunningTemplate even if it is
                // also special.
                if (dockItem.IsEphemeral)
                    return RunningTemplate;

                if (!dockItem.IsSpecial)
                    return AppTemplate;

                // Keys must match exactly, including case, and any unrecognised key falls back to
                // AppTemplate.
                return dockItem.SpecialKey switch
                {
                    "workbench" => WorkbenchTemplate,
                    "launchpad" => LaunchpadTemplate,
                    "trash" => TrashTemplate,
                    "separator" => SeparatorTemplate,
                    "add" => AddTemplate,
                    "controlcenter" => ControlCenterTemplate,
                    _ => AppTemplate
                };
            }

            return AppTemplate;
        }
    }
}
