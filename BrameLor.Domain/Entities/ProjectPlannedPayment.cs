namespace BrameLor.Domain.Entities;

/// <summary>
/// A payment planned for a project.
/// </summary>
public class ProjectPlannedPayment
{
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public DateTime PlannedDate { get; set; }

    public decimal Amount { get; set; }

    /// <summary>
    /// Each payment carries its own Currency, so amounts in different currencies cannot be added up
    /// directly.
    /// </summary>
    public string Currency { get; set; } = string.Empty;

    public string? Note { get; set; }

    public long CreatedByUserId { get; set; }

    public DateTime CreatedAt { get; set; }
}
