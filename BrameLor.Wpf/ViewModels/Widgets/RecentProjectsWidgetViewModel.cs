/*
 * Loads recent projects from the dashboard service into a bindable collection and opens a
 * project's detail view when one is chosen. The constructor gives the base a fixed widget
 * description and starts the load without awaiting it. The load runs inside the constructor up to
 * its first await and finishes later. IsLoading and ShowNoDataMessage both use SetProperty, so
 * each change notifies the view.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using BrameLor.Application.Dashboard.Common;
using BrameLor.Application.Projects.Common;
using BrameLor.Wpf.Services;

namespace BrameLor.Wpf.ViewModels.Widgets;

/// <summary>
/// ViewModel для виджета "Недавние проекты".
/// </summary>
public class RecentProjectsWidgetViewModel : MainDashboardWidgetViewModelBase
{
    private readonly IMainDashboardService _dashboardService;
    private readonly INavigationService _navigationService;
    /// <summary>
    /// Starts true so the loading state shows from construction until the fetch completes.
    /// </summary>
    private bool _isLoading = true;
    private bool _showNoDataMessage = false;

    public ObservableCollection<ProjectDto> RecentProjects { get; }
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
    public ICommand OpenProjectCommand { get; }

    public RecentProjectsWidgetViewModel(
        IMainDashboardService dashboardService,
        INavigationService navigationService)
        : base(new MainDashboardWidgetModel(
            "widget-2",
            "RecentProjects",
            "Недавние проекты",
            0,
            1,
            1,
            2))
    {
        _dashboardService = dashboardService;
        _navigationService = navigationService;
        RecentProjects = new ObservableCollection<ProjectDto>();
        OpenProjectCommand = new RelayCommand<ProjectDto>(OpenProject);

        // The returned task is dropped, so the constructor returns as soon as the service call
        // first yields.
        LoadRecentProjectsAsync();
    }

    private async Task LoadRecentProjectsAsync()
    {
        IsLoading = true;
        // Reset before fetching so an earlier no-data message is hidden while loading.
        ShowNoDataMessage = false;
        System.Console.WriteLine("DEBUG: RecentProjectsWidgetViewModel.LoadRecentProjectsAsync - начало загрузки");
        var projects = await _dashboardService.GetRecentProjectsAsync(5);
        System.Console.WriteLine($"DEBUG: RecentProjectsWidgetViewModel.LoadRecentProjectsAsync - получено проектов: {projects?.Count() ?? 0}");
        if (projects != null)
        {
            // The collection is cleared only for a non-null result. A null result keeps the
            // current items and only shows the message.
            RecentProjects.Clear();
            var count = 0;
            foreach (var project in projects)
            {
                RecentProjects.Add(project);
                count++;
                System.Console.WriteLine($"DEBUG: RecentProjectsWidgetViewModel.LoadRecentProjectsAsync - добавлен проект: {project.Name}");
            }
            // The message shows for an empty sequence and also for null below. For example, three
            // projects give a count of 3 and ShowNoDataMessage false.
            ShowNoDataMessage = count == 0;
            System.Console.WriteLine($"DEBUG: RecentProjectsWidgetViewModel.LoadRecentProjectsAsync - итого добавлено: {count}, ShowNoDataMessage: {ShowNoDataMessage}");
        }
        else
        {
            System.Console.WriteLine("DEBUG: RecentProjectsWidgetViewModel.LoadRecentProjectsAsync - projects == null");
            ShowNoDataMessage = true;
        }
        IsLoading = false;
        System.Console.WriteLine("DEBUG: RecentProjectsWidgetViewModel.LoadRecentProjectsAsync - загрузка завершена");
    }

    private void OpenProject(ProjectDto project)
    {
        if (project == null)
            return;

        // Passes the name and description along with the Id, whereas the notification widget has
        // only an entity id to give.
        _navigationService.NavigateToProjectDetail(project.Id, project.Name, project.Description);
    }
}
