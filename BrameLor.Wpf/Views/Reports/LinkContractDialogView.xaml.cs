/*
 * Builds the dialog control from XAML and, when it is loaded, has its view model fetch the
 * contract list.
 */
using BrameLor.Wpf.ViewModels.Reports;
using System.Windows;
using System.Windows.Controls;

namespace BrameLor.Wpf.Views.Reports;

public partial class LinkContractDialogView : UserControl
{
    public LinkContractDialogView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Does nothing if DataContext is not a LinkContractDialogViewModel, so loading depends on the
    /// view model being set before Loaded fires.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is LinkContractDialogViewModel vm)
        {
            await vm.LoadContractsAsync();
        }
    }
}
