/*
 * Holds the plain models that FinanceService fills from the API DTOs and sends back on writes;
 * they carry only data and defaults. Strings start empty rather than null. Currency on plan-fact
 * items and planned payments defaults to RUB, so a payment created without setting it is posted
 * with that currency.
 */
namespace BrameLor.Wpf.Services.Finance.Models;

public sealed class FinanceProjectSummaryModel
{
    public Guid ProjectId { get; set; }
    public string ProjectName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsArchived { get; set; }
    public DateTime CreatedAt { get; set; }
    public decimal TotalIncome { get; set; }
    public decimal TotalExpense { get; set; }
    public int LinkedContractsCount { get; set; }
}

public sealed class OneCContractModel
{
    public string ContractId { get; set; } = string.Empty;
    public string ContractName { get; set; } = string.Empty;
    public string Counterparty { get; set; } = string.Empty;
}

public sealed class PlanFactItemModel
{
    public string Kind { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a plan-fact item can come without an id.
    /// </summary>
    public Guid? Id { get; set; }
    public DateTime Date { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "RUB";
    public string? Label { get; set; }
}

public sealed class ProjectPlanFactModel
{
    public Guid ProjectId { get; set; }
    public string ProjectName { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so code reading Items never meets null on a fresh model.
    /// </summary>
    public List<PlanFactItemModel> Items { get; set; } = new();
}

public sealed class ProjectPlannedPaymentModel
{
    /// <summary>
    /// Stays the zero Guid on a new payment until the create reply supplies one; update puts this
    /// value in the request path.
    /// </summary>
    public Guid Id { get; set; }
    public Guid ProjectId { get; set; }
    public DateTime PlannedDate { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "RUB";
    public string? Note { get; set; }
}
