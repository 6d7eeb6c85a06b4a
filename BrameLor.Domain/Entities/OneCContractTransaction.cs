namespace BrameLor.Domain.Entities;

/// <summary>
/// A 1C:Accounting document line of a contract, income or expense.
/// </summary>
public class OneCContractTransaction
{
    public Guid Id { get; set; }

    /// <summary>
    /// OneCDocumentId, AccountCode, Direction and OneCContractId are unique together, so there is
    /// one row per document, account, direction and contract.
    /// </summary>
    public string OneCDocumentId { get; set; } = string.Empty;

    public string AccountCode { get; set; } = string.Empty;

    public string Direction { get; set; } = string.Empty;

    public string OneCContractId { get; set; } = string.Empty;

    public string ContractName { get; set; } = string.Empty;

    public string Counterparty { get; set; } = string.Empty;

    public string DocumentNumber { get; set; } = string.Empty;

    public DateTime DocumentDate { get; set; }

    public decimal Amount { get; set; }

    public string Currency { get; set; } = string.Empty;

    public DateTime SyncedAt { get; set; }
}
