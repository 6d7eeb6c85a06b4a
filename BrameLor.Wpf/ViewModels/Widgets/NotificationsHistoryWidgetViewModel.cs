/*
 * Shows a notification list that loads itself once at construction and turns a clicked
 * notification into navigation. The constructor gives the base a fixed widget description, wires
 * the open command and starts LoadAsync without awaiting it, so the view first sees IsLoading true
 * and an empty collection. A "Task" notification opens through the main window's MainViewModel,
 * and a "Project" notification opens through the navigation service.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BrameLor.Application.Dashboard.Common;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Services.Communication;

namespace BrameLor.Wpf.ViewModels.Widgets;

/// <summary>
/// ViewModel для виджета истории уведомлений.
/// </summary>
public class NotificationsHistoryWidgetViewModel : MainDashboardWidgetViewModelBase
{
    private readonly INotificationService _notificationService;
    private readonly INavigationService _navigationService;
    /// <summary>
    /// Starts true so the loading state shows before the fetch finishes.
    /// </summary>
    private bool _isLoading = true;

    public ObservableCollection<NotificationDto> Notifications { get; } = new();
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }
    public bool ShowNoDataMessage { get; private set; }
    public ICommand OpenNotificationCommand { get; }

    public NotificationsHistoryWidgetViewModel(
        INotificationService notificationService,
        INavigationService navigationService)
        : base(new MainDashboardWidgetModel(
            "widget-5",
            "NotificationsHistory",
            "История уведомлений",
            0,
            2,
            1,
            1
        ))
    {
        _notificationService = notificationService;
        _navigationService = navigationService;
        OpenNotificationCommand = new AsyncRelayCommand<NotificationDto>(OpenNotificationAsync);
        // The task is discarded, so an exception from the service stays in that task and does not
        // reach the constructor's caller; the finally block still resets IsLoading.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            var all = await _notificationService.GetNotificationsAsync(false, 20, 0);
            Notifications.Clear();
            // Sorting by CreatedAt descending puts the newest notification first, whatever order
            // the service returns.
            foreach (var n in all.OrderByDescending(x => x.CreatedAt))
                Notifications.Add(n);
            ShowNoDataMessage = Notifications.Count == 0;
            // This property has a plain private setter, not SetProperty, so its change must be
            // raised by hand for bindings to update.
            OnPropertyChanged(nameof(ShowNoDataMessage));
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task OpenNotificationAsync(NotificationDto notification)
            {
                if (notification == null)
                    return;
    
                // Определяем тип сущности
                if (notification.EntityType == "Task")
                {
                    // Для задач - переходим на вкладку задач и показываем детали
                    if (notification.EntityId.HasValue)
                    {
                        var mainWindow = System.Windows.Application.Current.MainWindow;
                        // Details open only when the main window's DataContext is a MainViewModel.
                        // Otherwise control falls through to the Project check, which cannot
                        // match, so nothing happens. Matching is exact and case-sensitive, and any
                        // other EntityType or a null EntityId is ignored.
                        if (mainWindow?.DataContext is MainViewModel vm)
                        {
                            await vm.NavigateToTasksAndShowTaskAsync(notification.EntityId.Value);
                            return;
                        }
                    }
                }
                if (notification.EntityType == "Project")
                {
                    // Для проектов - переходим на вкладку проектов и показываем детали
                    if (notification.EntityId.HasValue)
                    {
                        _navigationService.NavigateToProjectDetail(notification.EntityId.Value);
                    }
                }
            }
}
