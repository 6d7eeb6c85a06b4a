/*
 * Hosts the four task tabs and the shared filter panel and keeps their data in step. The
 * constructor subscribes to filter changes and starts loading the overview statistics. It then,
 * without awaiting, builds the filters from a preview of tasks plus the project list, and after
 * that loads the list, Gantt and board tabs. Each filter change reloads those three tabs, and a
 * successful create-task dialog reloads them along with the statistics. Dispose removes the filter
 * subscription and detaches the three tabs from task update notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BrameLor.Application.Tasks.Common;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.ViewModels.Tasks;
using MaterialDesignThemes.Wpf;

namespace BrameLor.Wpf.ViewModels;

/// <summary>
/// ViewModel for Tasks container view with tabs (Overview, List, Gantt, Board)
/// </summary>
public class TasksViewModel : ViewModelBase, IDisposable
{
    private readonly Func<AddTaskViewModel> _addTaskViewModelFactory;
    private readonly IProjectService _projectService;
    private bool _disposed;

    /// <summary>
    /// Starts on the second tab. As an auto-property, setting it raises no change notification.
    /// </summary>
    public int SelectedTabIndex { get; set; } = 1;

    //// Представления задач вынесены в отдельные VM по смыслу вкладок.
    public TaskOverviewViewModel OverviewViewModel { get; }
    public TaskListViewModel ListViewModel { get; }
    public TaskGanttViewModel GanttViewModel { get; }
    public TaskBoardViewModel BoardViewModel { get; }

    //// Глобальные фильтры
    public TasksFiltersViewModel FiltersViewModel { get; }

    //// Команда открытия диалога создания задачи
    public ICommand OpenAddTaskDialogCommand { get; }

    public TasksViewModel(
        TaskOverviewViewModel overviewViewModel,
        TaskListViewModel listViewModel,
        TaskGanttViewModel ganttViewModel,
        TaskBoardViewModel boardViewModel,
        TasksFiltersViewModel filtersViewModel,
        IProjectService projectService,
        Func<AddTaskViewModel> addTaskViewModelFactory)
    {
        OverviewViewModel = overviewViewModel;
        ListViewModel = listViewModel;
        GanttViewModel = ganttViewModel;
        BoardViewModel = boardViewModel;
        FiltersViewModel = filtersViewModel;
        _projectService = projectService;
        _addTaskViewModelFactory = addTaskViewModelFactory;

        OpenAddTaskDialogCommand = new AsyncRelayCommand(ExecuteOpenAddTaskDialogAsync);

        //// Подписка на изменения фильтров
        FiltersViewModel.FiltersChanged += OnFiltersChanged;

        //// Загружаем статистику обзора
        OverviewViewModel.LoadStatisticsCommand.Execute(null);

        //// Инициализируем фильтры и загружаем данные
        _ = InitializeFiltersAndLoadTabsAsync();
    }

    public void Dispose()
    {
        // The flag makes a second Dispose a no-op, so the unsubscribe and the three detaches run
        // only once.
        if (_disposed)
            return;

        _disposed = true;

        FiltersViewModel.FiltersChanged -= OnFiltersChanged;
        ListViewModel.DetachFromTaskUpdateNotifier();
        BoardViewModel.DetachFromTaskUpdateNotifier();
        GanttViewModel.DetachFromTaskUpdateNotifier();
    }

    /// <summary>
    /// The three tabs reload one after another in list, Gantt, board order. The overview statistics
    /// are not reloaded on a filter change.
    /// </summary>
    private async void OnFiltersChanged()
    {
        await ListViewModel.LoadTasksAsync();
        await GanttViewModel.LoadAsync();
        await BoardViewModel.LoadBoardAsync();
    }

    private async Task InitializeFiltersAndLoadTabsAsync()
    {
        // Получаем задачи для инициализации фильтров
        var tasks = await ListViewModel.PeekTasksForFilterInitAsync();

        // Получаем проекты
        var projects = await _projectService.GetProjectsAsync();
        // Projects are reduced to id and name pairs for the filter panel.
        var projectItems = projects.Select(p => new ProjectFilterItem(p.Id, p.Name)).ToList();

        // Инициализируем фильтры
        await FiltersViewModel.InitializeAsync(tasks, projectItems);

        // Загружаем данные после инициализации фильтров
        await ListViewModel.LoadTasksAsync();
        await GanttViewModel.LoadAsync();
        await BoardViewModel.LoadBoardAsync();
    }

    private async Task ExecuteOpenAddTaskDialogAsync()
    {
        var addTaskViewModel = _addTaskViewModelFactory();
        // The same host identifier is passed to the dialog model and to DialogHost.Show.
        await addTaskViewModel.InitializeAsync("TasksDialogHost");

        var result = await DialogHost.Show(addTaskViewModel, "TasksDialogHost");
        // Only the boolean true counts as success. Null, false or any other result leaves every
        // tab as it is.
        if (result is bool isSuccess && isSuccess)
        {
            await ListViewModel.LoadTasksAsync();
            OverviewViewModel.LoadStatisticsCommand.Execute(null);
            await GanttViewModel.LoadAsync();
            await BoardViewModel.LoadBoardAsync();
        }
    }
}
