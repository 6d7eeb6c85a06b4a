using System.Windows.Controls;

namespace BrameLor.Wpf.Views.Projects.Files;

/// <summary>
/// Interaction logic for CreateFolderView.xaml
/// </summary>
public partial class CreateFolderView : UserControl
{
    public CreateFolderView()
    {
        // Code-behind only loads the XAML; no logic lives here.
        InitializeComponent();
    }
}
