/*
 * Finance summary of one project: its identity and archive state, income and expense totals, and
 * the count of linked contracts.
 */
namespace BrameLor.Application.Finance.Common;

public sealed class FinanceProjectSummaryDto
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
