/*
 * Returns the 1C contracts linked to a project, read from the ProjectContractLinks table rather
 * than from 1C. The handler requires a signed-in user who holds the project-view permission on
 * that project. It then maps each link row into OneCContractDto.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Finance.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Finance.Queries.GetProjectLinkedContracts;

public sealed class GetProjectLinkedContractsQuery : IRequest<IReadOnlyList<OneCContractDto>>
{
    public Guid ProjectId { get; init; }
}

public sealed class GetProjectLinkedContractsQueryHandler(
    IApplicationDbContext context,
    IProjectAuthorizationService projectAuthorization,
    ICurrentUserService currentUserService)
    : IRequestHandler<GetProjectLinkedContractsQuery, IReadOnlyList<OneCContractDto>>
{
    public async Task<IReadOnlyList<OneCContractDto>> Handle(
        GetProjectLinkedContractsQuery request,
        CancellationToken cancellationToken)
    {
        // A request with no current user id throws UnauthorizedAccessException before any
        // permission or database check.
        var userId = currentUserService.UserId ?? throw new UnauthorizedAccessException();

        // A user without the permission on this project gets ForbiddenAccessException.
        if (!await projectAuthorization.HasPermissionAsync(
                userId,
                request.ProjectId,
                "Просмотр проектов",
                cancellationToken))
            throw new ForbiddenAccessException();

        // Read without tracking since rows are only projected; null names and counterparties
        // become empty strings, and a project with no links yields an empty list.
        return await context.ProjectContractLinks
            .AsNoTracking()
            .Where(l => l.ProjectId == request.ProjectId)
            .Select(l => new OneCContractDto
            {
                ContractId = l.OneCContractId,
                ContractName = l.ContractName ?? string.Empty,
                Counterparty = l.Counterparty ?? string.Empty
            })
            .ToListAsync(cancellationToken);
    }
}
