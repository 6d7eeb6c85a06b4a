/*
 * Code-behind that only builds the control from its XAML markup.
 */
using System.Windows.Controls;

namespace BrameLor.Wpf.Views.Reports;

public partial class PlannedPaymentsDialogView : UserControl
{
    public PlannedPaymentsDialogView()
    {
        InitializeComponent();
    }
}
