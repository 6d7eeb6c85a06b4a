/*
 * A command to link a contract to a project, sent through MediatR and returning no value.
 */
using MediatR;

namespace BrameLor.Application.Finance.Commands.LinkContractToProject;

public sealed class LinkContractToProjectCommand : IRequest<Unit>
{
    public Guid ProjectId { get; init; }
    public string OneCContractId { get; init; } = string.Empty;
    public string? ContractName { get; init; }
    public string? Counterparty { get; init; }
}
