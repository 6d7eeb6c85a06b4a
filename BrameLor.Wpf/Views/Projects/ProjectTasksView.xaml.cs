using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrameLor.Wpf.ViewModels;

namespace BrameLor.Wpf.Views.Projects;

public partial class ProjectTasksView : UserControl
{
    public ProjectTasksView()
    {
        InitializeComponent();
    }

    /// <summary>Клик по плитке задачи → открытие детали. Допуск только короткого клика (см. <see cref="ProjectTasksViewModel.TryConsumeSuppressTaskOpen"/> — после долгого зажатия клик подавляется).</summary>
    private void TaskItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Не открываем задачу, если долгое зажатие уже подавило клик.
        if (DataContext is ProjectTasksViewModel vmSup && vmSup.TryConsumeSuppressTaskOpen())
        {
            // Marking the event handled keeps the release from bubbling further once the
            // long-press has swallowed this click.
            e.Handled = true;
            return;
        }

        // Only a Border whose DataContext is a TaskDisplayModel counts as a tile; any other sender
        // is ignored.
        if (sender is not Border { DataContext: TaskDisplayModel model })
            return;

        if (DataContext is ProjectTasksViewModel vm)
            vm.OpenTaskDetailCommand.Execute(model);
    }
}
