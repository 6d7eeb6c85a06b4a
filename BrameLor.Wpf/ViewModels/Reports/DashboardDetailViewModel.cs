/*
 * Shows one dashboard and its widgets for the id given at construction. InitializeAsync or the
 * refresh command fetches the dashboard; the Dashboard setter then copies its name and widget list
 * into the bindable properties. The add, delete and refresh commands act on this dashboard through
 * the same service. Each command sets IsLoading around its service call, logs the outcome, and
 * shows any exception's message in a dialog instead of rethrowing.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Services.Reports;
using BrameLor.Wpf.Services.Reports.Models;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.ViewModels.Reports;

public class DashboardDetailViewModel : ViewModelBase
{
    private readonly IDashboardsService _dashboardsService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IDialogService _dialogService;
    private readonly ILogger<DashboardDetailViewModel> _logger;
    /// <summary>
    /// Fixed for the life of the view model; every service call targets this id.
    /// </summary>
    private readonly Guid _dashboardId;
    private DashboardModel _dashboard;
    private ObservableCollection<WidgetModel> _widgets = new();
    /// <summary>
    /// This placeholder stays visible until a loaded dashboard sets the name, and it also stays if
    /// the dashboard is not found.
    /// </summary>
    private string _dashboardName = "Загрузка...";
    private WidgetModel _selectedWidget;

    public DashboardModel Dashboard
    {
        get => _dashboard;
        set
        {
            SetProperty(ref _dashboard, value);
            // A null dashboard leaves the previous name and widget list as they were.
            if (value != null)
            {
                DashboardName = value.Name;
                // The widgets are refilled into the existing collection rather than replaced, so
                // views bound to Widgets keep the same instance.
                LoadWidgets(value.Widgets);
            }
        }
    }

    public string DashboardName
    {
        get => _dashboardName;
        set => SetProperty(ref _dashboardName, value);
    }

    public ObservableCollection<WidgetModel> Widgets
    {
        get => _widgets;
        set => SetProperty(ref _widgets, value);
    }

    public WidgetModel SelectedWidget
    {
        get => _selectedWidget;
        set => SetProperty(ref _selectedWidget, value);
    }

    public ICommand AddWidgetCommand { get; }
    public ICommand DeleteWidgetCommand { get; }
    public ICommand RefreshWidgetCommand { get; }
    public ICommand RefreshDashboardCommand { get; }

    public DashboardDetailViewModel(Guid dashboardId, IDashboardsService dashboardsService, ICurrentUserService currentUserService, IDialogService dialogService, ILogger<DashboardDetailViewModel> logger)
    {
        _dashboardId = dashboardId;
        _dashboardsService = dashboardsService;
        _currentUserService = currentUserService;
        _dialogService = dialogService;
        _logger = logger;

        AddWidgetCommand = new AsyncRelayCommand(AddWidgetAsync);
        // Delete and refresh act on SelectedWidget at execution time and are only executable while
        // a widget is selected.
        DeleteWidgetCommand = new AsyncRelayCommand(async () => await DeleteWidgetAsync(SelectedWidget), () => SelectedWidget != null);
        RefreshWidgetCommand = new AsyncRelayCommand(async () => await RefreshWidgetDataAsync(SelectedWidget), () => SelectedWidget != null);
        RefreshDashboardCommand = new AsyncRelayCommand(LoadDashboardAsync);
    }

    public async Task InitializeAsync()
    {
        await LoadDashboardAsync();
    }

    private async Task LoadDashboardAsync()
    {
        // A refresh requested while another operation holds IsLoading is ignored.
        if (IsLoading) return;
        try
        {
            IsLoading = true;
            _logger.LogInformation("Загрузка дашборда {DashboardId}", _dashboardId);

            Dashboard = await _dashboardsService.GetDashboardByIdAsync(_dashboardId);

            if (Dashboard == null)
            {
                _logger.LogWarning("Дашборд {DashboardId} не найден", _dashboardId);
                await _dialogService.ShowConfirmationDialogAsync("Дашборд не найден или был удален", "Ошибка");
                // After the not-found dialog the method returns, but the finally block still
                // clears IsLoading.
                return;
            }

            _logger.LogInformation("Дашборд '{DashboardName}' загружен с {Count} виджетами", Dashboard.Name, Dashboard.Widgets.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при загрузке дашборда {DashboardId}", _dashboardId);
            await _dialogService.ShowConfirmationDialogAsync($"Ошибка загрузки дашборда: {ex.Message}", "Ошибка");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void LoadWidgets(System.Collections.Generic.List<WidgetModel> widgets)
    {
        // Widgets and the service's list are different objects, so clearing one before copying
        // does not empty the source.
        Widgets.Clear();
        foreach (var widget in widgets)
        {
            Widgets.Add(widget);
        }
    }

    private async Task AddWidgetAsync()
    {
        try
        {
            var widgetTypeInput = await _dialogService.ShowInputDialogAsync(
                "Выберите тип виджета:\n1. Chart (График)\n2. Table (Таблица)\n3. Metric (Метрика)",
                "Добавление виджета", "Chart");

            // Null or whitespace input ends the command before IsLoading is set.
            if (string.IsNullOrWhiteSpace(widgetTypeInput)) return;

            var widgetType = widgetTypeInput.Trim();
            // The menu digits 1, 2 and 3 map to type names, and any other trimmed text is passed
            // to the service unchanged as the type.
            if (widgetType == "1") widgetType = "Chart";
            else if (widgetType == "2") widgetType = "Table";
            else if (widgetType == "3") widgetType = "Metric";

            IsLoading = true;
            _logger.LogInformation("Добавление виджета типа '{Type}' на дашборд {DashboardId}", widgetType, _dashboardId);

            // The doubled braces are literal braces; for "Chart" this yields
            // {"type":"Chart","dataSource":"TimeLogEntries"}.
            var configJson = $"{{\"type\":\"{widgetType}\",\"dataSource\":\"TimeLogEntries\"}}";
            // The second number is the current widget count, so with three widgets the position is
            // "0,3,2,2".
            var gridPosition = $"0,{Widgets.Count},2,2";

            var newWidget = await _dashboardsService.AddWidgetAsync(_dashboardId, widgetType, configJson, gridPosition);

            if (newWidget != null)
            {
                // The new widget is added locally only when the service returns one; a null result
                // leaves the list unchanged.
                Widgets.Add(newWidget);
                _logger.LogInformation("Виджет успешно добавлен на дашборд {DashboardId}", _dashboardId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при добавлении виджета на дашборд {DashboardId}", _dashboardId);
            await _dialogService.ShowConfirmationDialogAsync($"Ошибка добавления виджета: {ex.Message}", "Ошибка");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task DeleteWidgetAsync(WidgetModel widget)
    {
        if (widget == null) return;
        try
        {
            // Declining the confirmation returns before any service call, and the finally block
            // still sets IsLoading to false.
            if (!await _dialogService.ShowConfirmationDialogAsync($"Вы действительно хотите удалить виджет '{widget.Type}'?", "Подтверждение удаления")) return;

            IsLoading = true;
            _logger.LogInformation("Удаление виджета {WidgetId} с дашборда {DashboardId}", widget.Id, _dashboardId);

            var success = await _dashboardsService.DeleteWidgetAsync(_dashboardId, widget.Id);

            if (success)
            {
                // The widget is removed locally only when the service reports success.
                Widgets.Remove(widget);
                _logger.LogInformation("Виджет {WidgetId} успешно удален", widget.Id);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при удалении виджета {WidgetId}", widget.Id);
            await _dialogService.ShowConfirmationDialogAsync($"Ошибка удаления виджета: {ex.Message}", "Ошибка");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task RefreshWidgetDataAsync(WidgetModel widget)
    {
        if (widget == null) return;
        try
        {
            IsLoading = true;
            _logger.LogInformation("Обновление данных виджета {WidgetId}", widget.Id);

            var widgetData = await _dashboardsService.GetWidgetDataAsync(_dashboardId, widget.Id);

            // Success is logged only when data came back and the widget is still in the
            // collection, for example after no concurrent delete.
            if (widgetData != null && Widgets.IndexOf(widget) >= 0)
            {
                _logger.LogInformation("Данные виджета {WidgetId} успешно обновлены", widget.Id);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при обновлении данных виджета {WidgetId}", widget.Id);
            await _dialogService.ShowConfirmationDialogAsync($"Ошибка обновления данных: {ex.Message}", "Ошибка");
        }
        finally
        {
            IsLoading = false;
        }
    }
}
