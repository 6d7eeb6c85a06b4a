/*
 * Plan-versus-fact view of a project: one flat list of dated amounts, each tagged by a Kind string
 * and an optional label, with a nullable id.
 */
namespace BrameLor.Application.Finance.Common;

public sealed class PlanFactItemDto
{
    public Guid? Id { get; set; }
    public DateTime Date { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "RUB";
    public string Kind { get; set; } = string.Empty;
    public string? Label { get; set; }
}

public sealed class ProjectPlanFactDto
{
    public Guid ProjectId { get; set; }
    public string ProjectName { get; set; } = string.Empty;
    public IReadOnlyList<PlanFactItemDto> Items { get; set; } = Array.Empty<PlanFactItemDto>();
}
