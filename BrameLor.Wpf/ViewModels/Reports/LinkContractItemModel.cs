/*
 * Represents one row in the contract-linking list: a 1С contract plus a linked flag. It reports
 * each real change of that flag to the callback given at construction, while the starting value is
 * stored directly and never triggers the callback.
 */
using BrameLor.Wpf.Services.Finance.Models;

namespace BrameLor.Wpf.ViewModels.Reports;

public sealed class LinkContractItemModel : ViewModelBase
{
    private readonly Action<LinkContractItemModel, bool> _onChanged;
    private bool _isLinked;

    public OneCContractModel Contract { get; }

    public bool IsLinked
    {
        get => _isLinked;
        set
        {
            if (SetProperty(ref _isLinked, value))
            {
                _onChanged(this, value);
            }
        }
    }

    /// <summary>
    /// Combines the contract name with the counterparty, and the dialog's search matches against
    /// this text.
    /// </summary>
    public string DisplayName => $"{Contract.ContractName} ({Contract.Counterparty})";

    public LinkContractItemModel(
        OneCContractModel contract,
        bool isLinked,
        Action<LinkContractItemModel, bool> onChanged)
    {
        Contract = contract;
        _isLinked = isLinked;
        _onChanged = onChanged;
    }
}
