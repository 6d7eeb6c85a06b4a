/*
 * Code-behind for a user control that only loads its XAML-defined layout.
 */
using System.Windows.Controls;
using BrameLor.Wpf.ViewModels;

namespace BrameLor.Wpf.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
