/*
 * Picks a data template for dashboard widget items by matching the item's view model type against
 * five settable template properties. Each template is assigned from outside, typically in XAML.
 */
using System.Windows;
using System.Windows.Controls;
using BrameLor.Wpf.ViewModels;
using BrameLor.Wpf.ViewModels.Widgets;

namespace BrameLor.Wpf.Views;

public class WidgetTemplateSelector : DataTemplateSelector
{
    public DataTemplate? RecentProjectsTemplate { get; set; }
    public DataTemplate? TasksTemplate { get; set; }
    public DataTemplate? NotificationsHistoryTemplate { get; set; }
    public DataTemplate? ActivityStreamTemplate { get; set; }
    public DataTemplate? UnknownWidgetTemplate { get; set; }

    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        // Items that are not ViewModelBase instances, null included, fall back to the default
        // selection.
        if (item is not ViewModelBase vm)
        {
            return base.SelectTemplate(item, container);
        }

        // Patterns are tested in order. A matched type whose template property was left unset
        // yields null, and unlisted view models fall back to the base selector.
        return vm switch
        {
            RecentProjectsWidgetViewModel => RecentProjectsTemplate,
            TasksWidgetViewModel => TasksTemplate,
            NotificationsHistoryWidgetViewModel => NotificationsHistoryTemplate,
            ActivityStreamWidgetViewModel => ActivityStreamTemplate,
            MainDashboardUnknownWidgetViewModel => UnknownWidgetTemplate,
            _ => base.SelectTemplate(item, container)
        };
    }
}
