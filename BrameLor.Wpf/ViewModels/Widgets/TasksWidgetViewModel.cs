/*
 * Loads a short task list from the dashboard service into a bindable collection and opens a chosen
 * task in the tasks section. The constructor gives the base a fixed widget description and starts
 * LoadTasksAsync without awaiting it. IsLoading and ShowNoDataMessage both notify through
 * SetProperty. Opening a task depends on two parts working together: the navigation service and
 * the MainViewModel held by the main window.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BrameLor.Application.Dashboard.Common;
using BrameLor.Application.Projects.Common;
using BrameLor.Wpf.Services;

namespace BrameLor.Wpf.ViewModels.Widgets;

/// <summary>
/// ViewModel для виджета "Мои задачи".
/// </summary>
public class TasksWidgetViewModel : MainDashboardWidgetViewModelBase
{
    private readonly IMainDashboardService _dashboardService;
    private readonly INavigationService _navigationService;
    /// <summary>
    /// Starts true so the loading state shows before the first fetch completes.
    /// </summary>
    private bool _isLoading = true;
    private bool _showNoDataMessage = false;
    public ObservableCollection<TaskListItemDto> Tasks { get; }
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }
    public bool ShowNoDataMessage
    {
        get => _showNoDataMessage;
        set => SetProperty(ref _showNoDataMessage, value);
    }
    public ICommand OpenTaskCommand { get; }

    public TasksWidgetViewModel(
        IMainDashboardService dashboardService,
        INavigationService navigationService)
        : base(new MainDashboardWidgetModel(
            "widget-1",
            "TaskList",
            "Мои задачи",
            0,
            0,
            2,
            1))
    {
        _dashboardService = dashboardService;
        _navigationService = navigationService;
        Tasks = new ObservableCollection<TaskListItemDto>();
        // An async command, so the details request can be awaited after navigation.
        OpenTaskCommand = new AsyncRelayCommand<TaskListItemDto>(OpenTaskAsync);

        // The returned task is dropped, so the constructor continues once the service call first
        // yields, and the rest of the load runs afterward.
        LoadTasksAsync();
    }

    private async Task LoadTasksAsync()
    {
        IsLoading = true;
        // Cleared first so an earlier no-data message is hidden while the new fetch is pending.
        ShowNoDataMessage = false;

        System.Console.WriteLine("DEBUG: TasksWidgetViewModel.LoadTasksAsync - начало загрузки");
        var tasks = await _dashboardService.GetTaskListAsync(5);
        System.Console.WriteLine($"DEBUG: TasksWidgetViewModel.LoadTasksAsync - получено задач: {tasks?.Count() ?? 0}");
        if (tasks != null)
        {
            Tasks.Clear();
            var count = 0;
            foreach (var task in tasks)
            {
                Tasks.Add(task);
                count++;
                System.Console.WriteLine($"DEBUG: TasksWidgetViewModel.LoadTasksAsync - добавлена задача: {task.Title}");
            }
            // An empty result gives a count of 0 and shows the message, while two tasks give a
            // count of 2 and hide it. A null result below also shows the message but leaves the
            // existing items in place.
            ShowNoDataMessage = count == 0;
            System.Console.WriteLine($"DEBUG: TasksWidgetViewModel.LoadTasksAsync - итого добавлено: {count}, ShowNoDataMessage: {ShowNoDataMessage}");
        }
        else
        {
            System.Console.WriteLine("DEBUG: TasksWidgetViewModel.LoadTasksAsync - tasks == null");
            ShowNoDataMessage = true;
        }
        IsLoading = false;
        System.Console.WriteLine("DEBUG: TasksWidgetViewModel.LoadTasksAsync - загрузка завершена");
    }
    
    /// <summary>
    /// Открывает задачу
    /// </summary>
    private async Task OpenTaskAsync(TaskListItemDto task)
    {
        if (task == null)
            return;
        
        // Navigation happens first so the tasks view is active before its details are requested.
        _navigationService.NavigateTo<TasksViewModel>();
    
        // Получаем MainViewModel
        var mainWindow = System.Windows.Application.Current.MainWindow;
        // If the main window or its DataContext is not a MainViewModel, the tasks view is still
        // shown but no task details open.
        if (mainWindow?.DataContext is MainViewModel vm)
        {
            await vm.ShowTaskDetailAsync(task.Id);
        }
    }
}
