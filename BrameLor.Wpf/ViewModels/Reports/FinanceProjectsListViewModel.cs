/*
 * Loads per-project finance summaries into a bindable list and refreshes it again after the
 * contract-linking dialog closes. LoadAsync clears the list, fetches the summaries, computes one
 * shared maximum, and adds items sorted by project name, with IsLoading guarding against
 * overlapping loads. OpenLinkDialogAsync builds a fresh dialog view model from the factory, primes
 * it with the project id, shows it on the "RootDialog" host, and reloads once the dialog returns.
 */
using BrameLor.Wpf.Services.Finance;
using BrameLor.Wpf.Services.Finance.Models;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace BrameLor.Wpf.ViewModels.Reports;

public sealed class FinanceProjectsListViewModel : ViewModelBase
{
    private readonly IFinanceService _financeService;
    private readonly Func<LinkContractDialogViewModel> _linkDialogFactory;
    private readonly ILogger<FinanceProjectsListViewModel> _logger;

    private bool _isLoading;

    public ICommand RefreshCommand { get; }
    public ICommand OpenLinkContractDialogCommand { get; }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public ObservableCollection<FinanceProjectListItemModel> ProjectListItems { get; } = new();

    public FinanceProjectsListViewModel(
        IFinanceService financeService,
        Func<LinkContractDialogViewModel> linkDialogFactory,
        ILogger<FinanceProjectsListViewModel> logger)
    {
        _financeService = financeService;
        _linkDialogFactory = linkDialogFactory;
        _logger = logger;

        RefreshCommand = new AsyncRelayCommand(LoadAsync);
        OpenLinkContractDialogCommand = new AsyncRelayCommand<Guid>(OpenLinkDialogAsync);
    }

    public async Task LoadAsync()
    {
        // A refresh requested while another is running returns at once; it does not wait for the
        // running load to finish.
        if (IsLoading)
        {
            return;
        }

        IsLoading = true;
        try
        {
            // The list is cleared before the fetch, so if the service call fails the list stays
            // empty and the error is only logged.
            ProjectListItems.Clear();
            var summaries = await _financeService.GetProjectsSummaryAsync();
            // One maximum is shared by every item: the largest income or expense across all
            // projects. For example, with projects at income 500/expense 800 and 300/200, maxFact
            // is 800. On an empty result no items are added, so the fallback of 1 is never handed
            // to an item.
            var maxFact = summaries.Count == 0 ? 1m : summaries.Max(s => Math.Max(s.TotalIncome, s.TotalExpense));
            foreach (var item in summaries.OrderBy(x => x.ProjectName))
            {
                ProjectListItems.Add(new FinanceProjectListItemModel(item, maxFact));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка загрузки финансовой сводки проектов");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task OpenLinkDialogAsync(Guid projectId)
    {
        var vm = _linkDialogFactory();
        // BeginOpen only stores the project id and resets the dialog's state; it does not load
        // contracts itself.
        vm.BeginOpen(projectId);
        await DialogHost.Show(vm, "RootDialog");
        // Reloads after the dialog closes, so links changed inside the dialog show in the
        // summaries.
        await LoadAsync();
    }
}
