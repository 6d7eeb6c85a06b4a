/*
 * Lists the current user's dashboards and lets the user create, delete and open them. Each method
 * goes through the dashboards service and then updates the bound collection in place. After every
 * change to that collection, HasNoDashboards is recomputed so the empty state stays in step.
 * Opening a dashboard builds a new detail view model from the injected factory, waits for it to
 * load, and then shows it in the "RootDialog" dialog host. Failures are logged and shown to the
 * user rather than rethrown.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Services.Reports;
using BrameLor.Wpf.Services.Reports.Models;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.ViewModels.Reports;

public class DashboardsViewModel : ViewModelBase
{
    private readonly IDashboardsService _dashboardsService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IDialogService _dialogService;
    private readonly INavigationService _navigationService;
    /// <summary>
    /// Given a dashboard id, this returns a new detail view model bound to that dashboard.
    /// </summary>
    private readonly Func<Guid, DashboardDetailViewModel> _dashboardDetailViewModelFactory;
    private readonly ILogger<DashboardsViewModel> _logger;

    private ObservableCollection<DashboardModel> _dashboards = new();
    private DashboardModel _selectedDashboard;
    /// <summary>
    /// The flag starts as true, so the empty state shows before the first load completes.
    /// </summary>
    private bool _hasNoDashboards = true;

    public ObservableCollection<DashboardModel> Dashboards
    {
        get => _dashboards;
        // Replacing the whole collection recomputes the flag here; in-place edits elsewhere set it
        // explicitly.
        set { SetProperty(ref _dashboards, value); HasNoDashboards = !_dashboards.Any(); }
    }

    public DashboardModel SelectedDashboard
    {
        get => _selectedDashboard;
        set => SetProperty(ref _selectedDashboard, value);
    }

    public bool HasNoDashboards
    {
        get => _hasNoDashboards;
        set => SetProperty(ref _hasNoDashboards, value);
    }

    public ICommand CreateDashboardCommand { get; }
    public ICommand DeleteDashboardCommand { get; }
    public ICommand OpenDashboardCommand { get; }
    public ICommand RefreshCommand { get; }

    public DashboardsViewModel(IDashboardsService dashboardsService, ICurrentUserService currentUserService, IDialogService dialogService, INavigationService navigationService, Func<Guid, DashboardDetailViewModel> dashboardDetailViewModelFactory, ILogger<DashboardsViewModel> logger)
    {
        _dashboardsService = dashboardsService;
        _currentUserService = currentUserService;
        _dialogService = dialogService;
        _navigationService = navigationService;
        _dashboardDetailViewModelFactory = dashboardDetailViewModelFactory;
        _logger = logger;

        CreateDashboardCommand = new AsyncRelayCommand(CreateDashboardAsync);
        DeleteDashboardCommand = new AsyncRelayCommand(async () => await DeleteDashboardAsync(SelectedDashboard), () => SelectedDashboard != null);
        // The parameter comes from the binding; anything that is not a DashboardModel becomes null
        // through `as` and is ignored by OpenDashboard.
        OpenDashboardCommand = new RelayCommand(param => OpenDashboard(param as DashboardModel));
        RefreshCommand = new AsyncRelayCommand(LoadDashboardsAsync);
    }

    public async Task InitializeAsync()
    {
        await LoadDashboardsAsync();
    }

    private async Task LoadDashboardsAsync()
    {
        // A load that is already running causes this call to return immediately.
        if (IsLoading) return;
        var userId = _currentUserService.UserId;
        // Without a user id the method returns before IsLoading is set, and the current list is
        // left untouched.
        if (!userId.HasValue)
        {
            _logger.LogWarning("Невозможно загрузить дашборды: пользователь не авторизован");
            return;
        }
        try
        {
            IsLoading = true;
            _logger.LogInformation("Загрузка дашбордов для пользователя {UserId}", userId);

            var userDashboards = await _dashboardsService.GetUserDashboardsAsync(userId.Value);
            // The same collection instance is cleared and refilled, so the Dashboards setter does
            // not run and the flag below has to be set by hand.
            Dashboards.Clear();
            foreach (var dashboard in userDashboards)
            {
                Dashboards.Add(dashboard);
            }
            // For example, an empty result from the service sets this to true and shows the empty
            // state.
            HasNoDashboards = !Dashboards.Any();

            _logger.LogInformation("Загружено {Count} дашбордов", Dashboards.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при загрузке дашбордов");
            await _dialogService.ShowConfirmationDialogAsync($"Ошибка загрузки дашбордов: {ex.Message}", "Ошибка");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task CreateDashboardAsync()
    {
        var userId = _currentUserService.UserId;
        if (!userId.HasValue) return;
        try
        {
            var dashboardName = await _dialogService.ShowInputDialogAsync("Введите название нового дашборда:", "Создание дашборда", "Мой дашборд");
            // A null or whitespace name ends the command and nothing is created.
            if (string.IsNullOrWhiteSpace(dashboardName)) return;

            IsLoading = true;
            _logger.LogInformation("Создание дашборда '{DashboardName}' для пользователя {UserId}", dashboardName, userId);

            var newDashboard = await _dashboardsService.CreateDashboardAsync(dashboardName, userId.Value);

            if (newDashboard != null)
            {
                Dashboards.Add(newDashboard);
                // The collection now holds at least the new dashboard, so the flag can be set to
                // false directly.
                HasNoDashboards = false;
                _logger.LogInformation("Дашборд '{DashboardName}' успешно создан", dashboardName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при создании дашборда");
            await _dialogService.ShowConfirmationDialogAsync($"Ошибка создания дашборда: {ex.Message}", "Ошибка");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task DeleteDashboardAsync(DashboardModel dashboard)
    {
        if (dashboard == null) return;
        try
        {
            // Declining the confirmation returns before the service call, and the finally block
            // still clears IsLoading.
            if (!await _dialogService.ShowConfirmationDialogAsync($"Вы действительно хотите удалить дашборд '{dashboard.Name}'?", "Подтверждение удаления")) return;

            IsLoading = true;
            _logger.LogInformation("Удаление дашборда {DashboardId}", dashboard.Id);

            var success = await _dashboardsService.DeleteDashboardAsync(dashboard.Id);

            if (success)
            {
                // The dashboard is removed locally only when the service reports success; removing
                // the last one turns the empty state back on.
                Dashboards.Remove(dashboard);
                HasNoDashboards = !Dashboards.Any();
                _logger.LogInformation("Дашборд {DashboardId} успешно удален", dashboard.Id);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при удалении дашборда {DashboardId}", dashboard.Id);
            await _dialogService.ShowConfirmationDialogAsync($"Ошибка удаления дашборда: {ex.Message}", "Ошибка");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The method is async void because the RelayCommand action returns nothing; the try/catch
    /// keeps load and dialog failures from escaping it.
    /// </summary>
    private async void OpenDashboard(DashboardModel dashboard)
    {
        if (dashboard == null) return;
        try
        {
            _logger.LogInformation("Открытие дашборда '{DashboardName}' (ID: {DashboardId})", dashboard.Name, dashboard.Id);

            // A fresh detail view model is built per open, and it loads its own data before the
            // dashboard is shown in the root dialog.
            var detailViewModel = _dashboardDetailViewModelFactory(dashboard.Id);
            await detailViewModel.InitializeAsync();

            // The detail view model is the dialog content, and the await completes only when that
            // dialog closes, so the log line below runs after closing.
            await MaterialDesignThemes.Wpf.DialogHost.Show(detailViewModel, "RootDialog");
            _logger.LogInformation("Дашборд {DashboardId} успешно инициализирован", dashboard.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при открытии дашборда {DashboardId}", dashboard.Id);
            // This failure path uses ShowErrorAsync, unlike the confirmation dialogs used by the
            // other methods.
            await _dialogService.ShowErrorAsync("Ошибка", $"Ошибка открытия дашборда: {ex.Message}");
        }
    }
}
