/*
 * Picks a dock item's template. Ephemeral items get RunningTemplate before any special check,
 * special items are matched by SpecialKey, and everything else, including unknown keys and
 * non-DockItem objects, falls back to AppTemplate.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using SydaFen.Models;

namespace SydaFen.Views;

public class DockItemTemplateSelector : DataTemplateSelector
{
    public DataTemplate? AppTemplate { get; set; }
    public DataTemplate? RunningTemplate { get; set; }
    public DataTemplate? SeparatorTemplate { get; set; }
    public DataTemplate? WorkbenchTemplate { get; set; }
    public DataTemplate? LaunchpadTemplate { get; set; }
    public DataTemplate? TrashTemplate { get; set; }
    public DataTemplate? AddTemplate { get; set; }
    public DataTemplate? ControlCenterTemplate { get; set; }

    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        if (item is DockItem di)
        {
            if (di.IsEphemeral) return RunningTemplate;
            if (di.IsSpecial)
            {
                // Keys are matched exactly and case-sensitively. If the chosen template property
                // was never set, the result is null.
                return di.SpecialKey switch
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
        }
        return AppTemplate;
    }
}
