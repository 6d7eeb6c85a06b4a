/*
 * Code-behind that runs the projects load command when the view is loaded.
 */
using System.Windows;
using System.Windows.Controls;
using BrameLor.Wpf.ViewModels;

namespace BrameLor.Wpf.Views;

public partial class ProjectsView : UserControl
{
    public ProjectsView()
    {
        InitializeComponent();
        Loaded += ProjectsView_Loaded;
    }

    private void ProjectsView_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again each time the control re-enters the visual tree, so projects
        // reload each time; other data contexts do nothing.
        if (DataContext is ProjectsViewModel vm)
        {
            vm.LoadProjectsCommand.Execute(null);
        }
    }
}
