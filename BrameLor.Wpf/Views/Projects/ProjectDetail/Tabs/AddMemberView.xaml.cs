using System.Windows.Controls;

namespace BrameLor.Wpf.Views.Projects.ProjectDetail.Tabs;

/// <summary>
/// Interaction logic for AddMemberView.xaml
/// </summary>
public partial class AddMemberView : UserControl
{
    public AddMemberView()
    {
        // Code-behind only loads the XAML; no logic lives here.
        InitializeComponent();
    }
}
