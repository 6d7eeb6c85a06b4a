/*
 * Code-behind that only builds the control from its XAML markup.
 */
using System.Windows.Controls;

namespace BrameLor.Wpf.Views.Projects;

public partial class ProjectActivityView : UserControl
{
    public ProjectActivityView()
    {
        InitializeComponent();
    }
}
