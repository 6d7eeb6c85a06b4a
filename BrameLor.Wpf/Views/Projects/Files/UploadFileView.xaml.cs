using System.Windows.Controls;

namespace BrameLor.Wpf.Views.Projects.Files;

/// <summary>
/// Interaction logic for UploadFileView.xaml
/// </summary>
public partial class UploadFileView : UserControl
{
    public UploadFileView()
    {
        // Code-behind only loads the XAML; no logic lives here.
        InitializeComponent();
    }
}
