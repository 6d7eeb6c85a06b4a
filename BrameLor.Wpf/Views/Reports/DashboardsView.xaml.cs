/*
 * Code-behind with no logic beyond building the control from its XAML markup.
 */
using System.Windows.Controls;

namespace BrameLor.Wpf.Views.Reports;

/// <summary>Дашборды менеджмента.</summary>
public partial class DashboardsView : UserControl
{
    public DashboardsView()
    {
        InitializeComponent();
    }
}
