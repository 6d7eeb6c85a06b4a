using System.Windows.Controls;

namespace BrameLor.Wpf.Views.Projects.Files;

/// <summary>
/// Interaction logic for FilePermissionsView.xaml
/// </summary>
public partial class FilePermissionsView : UserControl
{
    public FilePermissionsView()
    {
        // Code-behind only loads the XAML; no logic lives here.
        InitializeComponent();
    }
}
