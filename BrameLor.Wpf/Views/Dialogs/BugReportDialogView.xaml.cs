using System.Windows;
using System.Windows.Controls;
using BrameLor.Wpf.ViewModels.Dialogs;

namespace BrameLor.Wpf.Views.Dialogs
{
    /// <summary>Code-behind for <c>BugReportDialogView.xaml</c> — overlay body below the DialogHost header.</summary>
    public partial class BugReportDialogView : UserControl
    {
        /// <summary>
        /// Holds no handlers; everything else is declared in the XAML.
        /// </summary>
        public BugReportDialogView()
        {
            InitializeComponent();
        }
    }
}
