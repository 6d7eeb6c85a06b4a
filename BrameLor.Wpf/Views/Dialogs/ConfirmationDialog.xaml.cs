using System.Windows;
using System.Windows.Controls;
using BrameLor.Wpf.ViewModels.Dialogs;

namespace BrameLor.Wpf.Views.Dialogs
{
    /// <summary>Code-behind for <c>ConfirmationDialog.xaml</c> — overlay body below the DialogHost header.</summary>
    public partial class ConfirmationDialog : UserControl
    {
        /// <summary>
        /// Only loads the XAML; the dialog has no code-behind logic.
        /// </summary>
        public ConfirmationDialog()
        {
            InitializeComponent();
        }
    }
}
