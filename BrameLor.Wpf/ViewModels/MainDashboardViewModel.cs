/*
 * Builds the home dashboard from a layout fetched from IMainDashboardService. Each widget entry
 * becomes a widget view model chosen by its Type string and is placed in the bound Widgets
 * collection. Loading starts from the constructor without being awaited, so the view model exists
 * with an empty collection until the layout arrives. Widget view models are built by hand, with
 * their services resolved from the IServiceProvider and the shared navigation service passed in.
 */
using BrameLor.Wpf.Services;
using BrameLor.Wpf.ViewModels.Widgets;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;

namespace BrameLor.Wpf.ViewModels;

public class MainDashboardViewModel : ViewModelBase
{
    private readonly IMainDashboardService _dashboardService;
    private readonly IServiceProvider _serviceProvider;
    private readonly INavigationService _navigationService;
    
    public ObservableCollection<MainDashboardWidgetViewModelBase> Widgets { get; } = new();
    
    public MainDashboardViewModel(
        IMainDashboardService dashboardService, 
        IServiceProvider serviceProvider,
        INavigationService navigationService)
    {
        _dashboardService = dashboardService;
        _serviceProvider = serviceProvider;
        _navigationService = navigationService;

        // The task is discarded, so the constructor returns at the first await inside
        // LoadLayoutAsync, and widgets appear later as they are added.
        _ = LoadLayoutAsync();
    }
    
    private async Task LoadLayoutAsync()
    {
        var layout = await _dashboardService.GetLayoutAsync();
        // A null layout or null widget list leaves the current collection untouched. Otherwise it
        // is cleared first, so a reload replaces the widgets rather than appending to them.
        if (layout?.Widgets != null)
        {
            Widgets.Clear();
            foreach (var widgetModel in layout.Widgets)
            {
                var widgetViewModel = CreateWidgetViewModel(widgetModel);
                if (widgetViewModel != null)
                {
                    Widgets.Add(widgetViewModel);
                }
            }
        }
    }
    
    /// <summary>
    /// Matches Type exactly and case-sensitively. For example, "TaskList" gives a
    /// TasksWidgetViewModel, while "tasklist" or any unlisted type falls through to
    /// MainDashboardUnknownWidgetViewModel, which receives the raw model.
    /// </summary>
    private MainDashboardWidgetViewModelBase? CreateWidgetViewModel(MainDashboardWidgetModel widgetModel)
    {
        return widgetModel.Type switch
        {
            "RecentProjects" => new RecentProjectsWidgetViewModel(
                _serviceProvider.GetRequiredService<IMainDashboardService>(),
                _navigationService),
            "TaskList" => new TasksWidgetViewModel(
                _serviceProvider.GetRequiredService<IMainDashboardService>(),
                _navigationService),
            "NotificationsHistory" => new NotificationsHistoryWidgetViewModel(
                _serviceProvider.GetRequiredService<BrameLor.Wpf.Services.Communication.INotificationService>(),
                _navigationService),
            "ActivityStream" => new ActivityStreamWidgetViewModel(
                _serviceProvider.GetRequiredService<IMainDashboardService>(),
                _navigationService,
                _serviceProvider.GetRequiredService<BrameLor.Wpf.Services.IProjectSnapshotCache>()),
            _ => new MainDashboardUnknownWidgetViewModel(widgetModel)
        };
    }
}
