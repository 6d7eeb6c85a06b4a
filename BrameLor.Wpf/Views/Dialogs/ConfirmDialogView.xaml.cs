/*
 * Closes the DialogHost named RootDialog with true from the Yes button and false from the No
 * button, so the code awaiting that dialog receives a bool answer.
 */
using System.Windows;
using System.Windows.Controls;
using BrameLor.Wpf.ViewModels.Dialogs;
using MaterialDesignThemes.Wpf;
namespace BrameLor.Wpf.Views.Dialogs
{
    /// <summary>UserControl wrapper for generic confirmation dialog using DialogHost.</summary>
    public partial class ConfirmDialogView : UserControl
    {
        public ConfirmDialogView()
        {
            InitializeComponent();
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
            => DialogHost.Close("RootDialog", true);

        private void NoButton_Click(object sender, RoutedEventArgs e)
            => DialogHost.Close("RootDialog", false);
    }
}
