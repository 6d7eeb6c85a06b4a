/*
 * Single-line input dialog that closes the RootDialog DialogHost with the trimmed text on OK or
 * Enter, and with null on Cancel or Escape.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrameLor.Wpf.ViewModels.Dialogs;
using MaterialDesignThemes.Wpf;
namespace BrameLor.Wpf.Views.Dialogs
{
    /// <summary>UserControl wrapper for the InputDialogViewModel modal dialog.</summary>
    public partial class InputDialogView : UserControl
    {
        public InputDialogView()
        {
            InitializeComponent();

            // Set initial focus and select existing text on load
            Loaded += (s, e) =>
            {
                // Select-all means typing replaces any preset text instead of appending to it.
                InputTextBox.Focus();
                InputTextBox.SelectAll();
            };
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace-only box yields an empty string, not null, so the caller can
            // tell OK with no text from Cancel.
            var result = InputTextBox.Text?.Trim();
            DialogHost.Close("RootDialog", result);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogHost.Close("RootDialog", null);
        }

        private void InputTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                OkButton_Click(sender, e);
                // Marking the key handled stops Enter and Escape from routing to other handlers
                // once the dialog has closed.
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CancelButton_Click(sender, e);
                e.Handled = true;
            }
        }
    }
}
