using System.Windows.Controls;

namespace BrameLor.Wpf.Views.Projects.Files;

/// <summary>
/// Interaction logic for ConvertHeicToJpgView.xaml
/// </summary>
public partial class ConvertHeicToJpgView : UserControl
{
    public ConvertHeicToJpgView()
    {
        // Code-behind only loads the XAML; no logic lives here.
        InitializeComponent();
    }
}
