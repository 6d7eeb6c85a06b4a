/*
 * Code-behind for a task user control that only loads its XAML layout.
 */
using System.Windows.Controls;
using BrameLor.Wpf.ViewModels.Tasks;

namespace BrameLor.Wpf.Views.Tasks;

public partial class AddTaskView : UserControl
{
    public AddTaskView()
    {
        InitializeComponent();
    }
}
