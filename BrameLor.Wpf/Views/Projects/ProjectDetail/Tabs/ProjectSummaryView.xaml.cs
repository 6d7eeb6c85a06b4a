using System.Windows.Controls;

namespace BrameLor.Wpf.Views.Projects.ProjectDetail.Tabs;

/// <summary>
/// Interaction logic for ProjectSummaryView.xaml
/// </summary>
public partial class ProjectSummaryView : UserControl
{
    public ProjectSummaryView()
    {
        // Code-behind only loads the XAML; no logic lives here.
        InitializeComponent();
    }
}
