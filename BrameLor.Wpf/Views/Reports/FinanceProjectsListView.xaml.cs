/*
 * Builds the control from XAML and, when it is loaded, asks the finance projects view model in
 * DataContext to load its data.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrameLor.Wpf.Views.Reports;

public partial class FinanceProjectsListView : UserControl
{
    public FinanceProjectsListView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Does nothing if DataContext holds any other type.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModels.Reports.FinanceProjectsListViewModel vm)
            await vm.LoadAsync();
    }
}
