/*
 * Holds the state of a dialog that links 1С contracts to one project. It shows every contract from
 * the service as a checkbox row, pre-checked from the project's current links and filtered by the
 * search text. BeginOpen must run first to set the project id; LoadContractsAsync then refills the
 * backing collection that the Contracts view wraps. Each row reports toggles to OnCheckedChanged,
 * which links or unlinks the contract through the service right away and, if that fails, flips the
 * checkbox back.
 */
using BrameLor.Wpf.Services.Finance;
using BrameLor.Wpf.Services.Finance.Models;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;

namespace BrameLor.Wpf.ViewModels.Reports;

public sealed class LinkContractDialogViewModel : ViewModelBase
{
    private readonly IFinanceService _financeService;
    private readonly ILogger<LinkContractDialogViewModel> _logger;

    /// <summary>
    /// The Contracts view is built over this instance once in the constructor, so the collection is
    /// cleared and refilled rather than replaced.
    /// </summary>
    private readonly ObservableCollection<LinkContractItemModel> _allContracts = new();
    private Guid _projectId;

    private string _projectTitle = string.Empty;
    private string _searchText = string.Empty;
    private bool _isLoading;
    private string? _errorMessage;
    /// <summary>
    /// Set only while a failed change is being undone, so the resulting callback does not call the
    /// service a second time.
    /// </summary>
    private bool _isRevertingLink;

    public ICollectionView Contracts { get; }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // The filter is re-applied only when the text actually changes.
            if (SetProperty(ref _searchText, value))
            {
                Contracts.Refresh();
            }
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    public string ProjectTitle
    {
        get => _projectTitle;
        set => SetProperty(ref _projectTitle, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public void BeginOpen(Guid projectId)
    {
        _projectId = projectId;
        IsLoading = true;
        ErrorMessage = null;
        // Setting the text here also refreshes the view, so no stale filter carries over from the
        // previous opening.
        SearchText = string.Empty;
        _allContracts.Clear();
        ProjectTitle = "Привязка договоров 1С";
    }

    public async Task LoadContractsAsync()
    {
        // Without a prior BeginOpen the id is still empty and nothing is loaded.
        if (_projectId == Guid.Empty)
        {
            return;
        }

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            _allContracts.Clear();
            var all = await _financeService.GetOneCContractsAsync();
            var linked = await _financeService.GetLinkedContractsAsync(_projectId);
            // Ids are compared case-insensitively, so a linked "abc" marks the contract "ABC" as
            // checked.
            var linkedIds = linked.Select(c => c.ContractId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            ProjectTitle = $"Привязка договоров 1С — проект {_projectId}";
            foreach (var contract in all.OrderBy(x => x.ContractName))
            {
                // The initial linked state goes through the item's constructor rather than its
                // property, so filling the list does not fire the callback or call the service.
                _allContracts.Add(new LinkContractItemModel(
                    contract,
                    linkedIds.Contains(contract.ContractId),
                    OnCheckedChanged));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка загрузки договоров 1С для проекта {ProjectId}", _projectId);
            // The exception text is kept for display, while the title switches to the failure
            // message.
            ErrorMessage = ex.Message;
            ProjectTitle = "Не удалось загрузить договоры из 1С";
        }
        finally
        {
            IsLoading = false;
        }
    }

    public LinkContractDialogViewModel(
        IFinanceService financeService,
        ILogger<LinkContractDialogViewModel> logger)
    {
        _financeService = financeService;
        _logger = logger;
        // The filter is attached to the default view of this collection, so it affects every
        // binding that uses that default view.
        Contracts = CollectionViewSource.GetDefaultView(_allContracts);
        Contracts.Filter = ContractMatchesSearch;
    }

    private bool ContractMatchesSearch(object obj)
    {
        if (obj is not LinkContractItemModel item)
        {
            return false;
        }

        // The text is trimmed, so a search of only spaces shows every contract.
        var filter = _searchText.Trim();
        if (string.IsNullOrEmpty(filter))
        {
            return true;
        }

        // Matches either the displayed name with the counterparty or the contract id, ignoring
        // case; for example, "12" matches the id "K-0012".
        return item.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)
            || item.Contract.ContractId.Contains(filter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs as async void from the item's setter, which does not wait for it. The checkbox
    /// therefore shows the new state before the service call finishes, and every exception has to
    /// be caught here.
    /// </summary>
    private async void OnCheckedChanged(LinkContractItemModel item, bool isChecked)
    {
        // A change caused by the revert below is ignored, so the service is not called again.
        if (_isRevertingLink)
        {
            return;
        }

        try
        {
            if (isChecked)
            {
                await _financeService.LinkContractAsync(_projectId, item.Contract);
            }
            else
            {
                await _financeService.UnlinkContractAsync(_projectId, item.Contract.ContractId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка привязки договора {ContractId}", item.Contract.ContractId);
            // Restores the previous state; this goes back through IsLinked, and the callback it
            // raises is skipped.
            _isRevertingLink = true;
            try
            {
                item.IsLinked = !isChecked;
            }
            finally
            {
                _isRevertingLink = false;
            }
        }
    }
}
