/*
 * A planned payment of a project with its date, amount, currency and note, plus the creating
 * user's numeric id and time.
 */
namespace BrameLor.Application.Finance.Common;

public sealed class ProjectPlannedPaymentDto
{
    public Guid Id { get; set; }
    public Guid ProjectId { get; set; }
    public DateTime PlannedDate { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "RUB";
    public string? Note { get; set; }
    public long CreatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; }
}
