/*
 * Runs the analytics page: it decides from the user's roles whether the page is visible, and it
 * owns the child view models for the report lists, finance projects and plan-fact timeline. When
 * the page is visible, the constructor starts loading the report lists. Switching to tab 1 or tab
 * 2 later loads the finance or plan-fact data, but only when the license store reports the Finance
 * module. Each user tab switch first pushes the current navigation state. RestoreTabIndex bypasses
 * that push so that restoring a tab adds no history entry. License changes re-raise every property
 * that depends on the module.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Licensing;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Services.Licensing;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.ViewModels.Reports;

public class AnalyticsViewModel : ViewModelBase
{
    private readonly ICurrentUserService _currentUserService;
    private readonly INavigationService _navigationService;
    private readonly ILogger<AnalyticsViewModel> _logger;
    private readonly ILicenseStatusStore _licenseStore;

    private bool _isAnalyticsVisible;
    private int _selectedTabIndex;
    /// <summary>
    /// While true, assigning SelectedTabIndex skips PushCurrentState; RestoreTabIndex sets it
    /// around its assignment and SuppressHistoryPush exposes it to other internal code.
    /// </summary>
    private bool _suppressHistoryPush;

    public FinanceProjectsListViewModel FinanceProjectsList { get; }
    public PlanFactTimelineViewModel PlanFactTimeline { get; }
    public ReportTemplatesViewModel ReportTemplates { get; }
    public ReportHistoryViewModel ReportHistory { get; }
    public ScheduledReportsViewModel ScheduledReports { get; }
    public DashboardsViewModel Dashboards { get; }
    internal bool SuppressHistoryPush
    {
        get => _suppressHistoryPush;
        set => _suppressHistoryPush = value;
    }

    public bool IsAnalyticsVisible
    {
        get => _isAnalyticsVisible;
        set => SetProperty(ref _isAnalyticsVisible, value);
    }

    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set
        {
            // Assigning the same index returns here, so it neither records a history entry nor
            // reloads tab data.
            if (value == _selectedTabIndex)
            {
                return;
            }

            if (!_suppressHistoryPush)
            {
                // This call runs before the field changes, so anything it captures from this view
                // model still holds the tab being left.
                _navigationService.PushCurrentState();
            }

            if (SetProperty(ref _selectedTabIndex, value))
            {
                // TabTitle and the three flags are computed from the index and have no setters, so
                // their change notifications are raised by hand here.
                OnPropertyChanged(nameof(TabTitle));
                OnPropertyChanged(nameof(IsPlanFactTabSelected));
                OnPropertyChanged(nameof(IsPlanFactActionsVisible));
                OnPropertyChanged(nameof(IsFinanceLicenseStubVisible));
                // The setter cannot await, so the load is started and its task discarded.
                _ = OnTabChangedAsync(value);
            }
        }
    }

    /// <summary>
    /// Any index other than 1 or 2, including 0 and out-of-range values, gets the reports title.
    /// </summary>
    public string TabTitle => SelectedTabIndex switch
    {
        1 => "Финансы",
        2 => "План-факт",
        _ => "Отчеты"
    };

    public bool IsPlanFactTabSelected => SelectedTabIndex == 2;
    /// <summary>
    /// For example, index 2 without the Finance module gives false here while
    /// IsFinanceLicenseStubVisible gives true.
    /// </summary>
    public bool IsPlanFactActionsVisible => IsPlanFactTabSelected && HasFinanceModule;
    public bool HasFinanceModule => _licenseStore.HasModule(LicenseModule.Finance);

    /// <summary>Заглушка вкладки «Финансы» / «План-факт» при <see cref="HasFinanceModule"/> == false.</summary>
    public bool IsFinanceLicenseStubVisible =>
        (SelectedTabIndex == 1 || SelectedTabIndex == 2) && !HasFinanceModule;

    public AnalyticsViewModel(
        ICurrentUserService currentUserService,
        INavigationService navigationService,
        FinanceProjectsListViewModel financeProjectsList,
        PlanFactTimelineViewModel planFactTimeline,
        ILicenseStatusStore licenseStore,
        ILogger<AnalyticsViewModel> logger,
        ReportTemplatesViewModel reportTemplates,
        ReportHistoryViewModel reportHistory,
        ScheduledReportsViewModel scheduledReports,
        DashboardsViewModel dashboards)
    {
        _currentUserService = currentUserService;
        _navigationService = navigationService;
        _logger = logger;
        _licenseStore = licenseStore;
        FinanceProjectsList = financeProjectsList;
        PlanFactTimeline = planFactTimeline;
        ReportTemplates = reportTemplates;
        ReportHistory = reportHistory;
        ScheduledReports = scheduledReports;
        Dashboards = dashboards;
        // HasModule is read on every get, so raising these notifications is enough for bindings to
        // pick up a license change.
        _licenseStore.Changed += (_, _) =>
        {
            OnPropertyChanged(nameof(HasFinanceModule));
            OnPropertyChanged(nameof(IsFinanceLicenseStubVisible));
            OnPropertyChanged(nameof(IsPlanFactActionsVisible));
        };
        // This must run before the check below, because it is what sets IsAnalyticsVisible.
        CheckUserAccess();
        // The reports tab (0) is the one shown first: its lists load with the page.
        if (IsAnalyticsVisible)
            _ = LoadReportsAsync();
    }

    /// <summary>
    /// The four children are initialized one after another in this order, and a throw from one
    /// stops the ones after it.
    /// </summary>
    private async Task LoadReportsAsync()
    {
        await ReportTemplates.InitializeAsync();
        await ReportHistory.InitializeAsync();
        await ScheduledReports.InitializeAsync();
        await Dashboards.InitializeAsync();
    }

    /// <summary>Без записи в историю навигации вкладок.</summary>
    internal void RestoreTabIndex(int tabIndex)
    {
        // The finally block resets the flag even if the setter or a PropertyChanged handler
        // throws, so later user switches still push history.
        _suppressHistoryPush = true;
        try
        {
            SelectedTabIndex = tabIndex;
        }
        finally
        {
            _suppressHistoryPush = false;
        }
    }

    private async Task OnTabChangedAsync(int tabIndex)
    {
        // Without the Finance module nothing loads and the license stub is shown for tabs 1 and 2
        // instead.
        if (!HasFinanceModule)
        {
            return;
        }

        if (tabIndex == 1)
        {
            await FinanceProjectsList.LoadAsync();
        }
        else if (tabIndex == 2)
        {
            await PlanFactTimeline.LoadAsync();
        }
    }

    private void CheckUserAccess()
    {
        // A null role list is treated as empty, which denies access and logs the "no roles" text.
        var roles = _currentUserService.UserRoles ?? new List<string>();
        var userId = _currentUserService.UserId;
        // Access is granted when any one of six role names is present, each in a Russian or an
        // English spelling.
        IsAnalyticsVisible = roles.Contains("Админ") || roles.Contains("Admin") || 
                            roles.Contains("Директор") || roles.Contains("Director") || 
                            roles.Contains("Manager") || roles.Contains("Менеджер");
        if (IsAnalyticsVisible)
        {
            _logger.LogInformation(
                "Пользователь {UserId} ({Roles}) получил доступ к модулю Аналитики",
                userId,
                string.Join(", ", roles));
        }
        else
        {
            _logger.LogWarning(
                "ОТКАЗ В ДОСТУПЕ: Пользователь {UserId} с ролями [{Roles}] не имеет прав для Аналитики",
                userId,
                roles.Any() ? string.Join(", ", roles) : "НЕТ РОЛЕЙ");
        }
    }
}
