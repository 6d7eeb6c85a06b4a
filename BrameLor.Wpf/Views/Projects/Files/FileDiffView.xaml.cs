/*
 * Window code-behind whose only action is closing the window when its close button is clicked.
 */
using System.Windows;

namespace BrameLor.Wpf.Views.Projects.Files;

public partial class FileDiffView : Window
{
    public FileDiffView()
    {
        InitializeComponent();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
