using System.Windows.Controls;

namespace BrameLor.Wpf.Views.Projects.ProjectDetail.Tabs;

/// <summary>
/// Interaction logic for ProjectMembersView.xaml
/// </summary>
public partial class ProjectMembersView : UserControl
{
    public ProjectMembersView()
    {
        // Code-behind only loads the XAML; no logic lives here.
        InitializeComponent();
    }
}
