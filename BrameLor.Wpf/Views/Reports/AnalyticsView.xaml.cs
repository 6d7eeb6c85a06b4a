/*
 * Code-behind with no logic beyond building the control from its XAML markup.
 */
using System.Windows.Controls;
using BrameLor.Wpf.ViewModels.Reports;

namespace BrameLor.Wpf.Views.Reports;

public partial class AnalyticsView : UserControl
{
    public AnalyticsView()
    {
        InitializeComponent();
    }
}
