/*
 * Code-behind for a widget control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace BrameLor.Wpf.Views.Widgets;

public partial class RecentProjectsWidgetView : UserControl
{
    public RecentProjectsWidgetView()
    {
        InitializeComponent();
    }
}
