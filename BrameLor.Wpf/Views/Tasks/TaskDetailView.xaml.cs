using System.Windows.Controls;

namespace BrameLor.Wpf.Views.Tasks;

/// <summary>A task's detail (TaskDetailViewModel), shown over the current page or as a page of its own.</summary>
public partial class TaskDetailView : UserControl
{
    public TaskDetailView()
    {
        InitializeComponent();
    }
}
