/*
 * Opens a task's detail when the left mouse button is released on a task item. The clicked
 * Border's card model supplies the task, and the list view model's command opens it.
 */
using BrameLor.Wpf.ViewModels.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrameLor.Wpf.Views.Tasks.Tabs;

public partial class TaskListView : UserControl
{
    public TaskListView()
    {
        InitializeComponent();
    }

    private void TaskItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Each guard returns silently if the sender, its card or the view model is not of the
        // expected type.
        if (sender is not Border b) return;
        if (b.DataContext is not TaskBoardCardModel card) return;
        if (DataContext is not TaskListViewModel vm) return;

        vm.OpenTaskDetailCommand.Execute(card.Task);
    }
}
