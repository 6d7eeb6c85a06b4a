using System.Windows.Controls;

namespace BrameLor.Wpf.Views.Reports;

/// <summary>One management dashboard and its widgets (DashboardDetailViewModel), shown in the root dialog.</summary>
public partial class DashboardDetailView : UserControl
{
    public DashboardDetailView()
    {
        InitializeComponent();
    }
}
