using System.Windows.Controls;

namespace BrameLor.Wpf.Views.Tasks;

/// <summary>The statistics tab of "My tasks" (TaskOverviewViewModel): counters and charts.</summary>
public partial class TaskOverviewView : UserControl
{
    public TaskOverviewView()
    {
        InitializeComponent();
    }
}
