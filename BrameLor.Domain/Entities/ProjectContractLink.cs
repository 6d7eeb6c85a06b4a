namespace BrameLor.Domain.Entities;

/// <summary>
/// A 1C contract linked to a project.
/// </summary>
public class ProjectContractLink
{
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public string OneCContractId { get; set; } = string.Empty;

    public string? ContractName { get; set; }

    public string? Counterparty { get; set; }

    public DateTime LinkedAt { get; set; }

    public long LinkedByUserId { get; set; }
}
