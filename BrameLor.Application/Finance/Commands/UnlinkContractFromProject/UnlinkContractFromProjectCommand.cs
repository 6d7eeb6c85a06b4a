/*
 * Removes the link between a project and a contract keyed by OneCContractId. It runs the same user
 * and permission checks as the planned-payment commands. A link that is absent returns success
 * without saving.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Finance.Commands.UnlinkContractFromProject;

public sealed class UnlinkContractFromProjectCommand : IRequest<Unit>
{
    public Guid ProjectId { get; init; }
    public string OneCContractId { get; init; } = string.Empty;
}

public sealed class UnlinkContractFromProjectCommandHandler(
    IApplicationDbContext context,
    IProjectAuthorizationService projectAuthorization,
    ICurrentUserService currentUserService)
    : IRequestHandler<UnlinkContractFromProjectCommand, Unit>
{
    public async Task<Unit> Handle(UnlinkContractFromProjectCommand request, CancellationToken cancellationToken)
    {
        var userId = currentUserService.UserId ?? throw new UnauthorizedAccessException();

        // The permission is checked for request.ProjectId, the same value the link query filters
        // on, so only links of the authorized project can be removed.
        if (!await projectAuthorization.HasPermissionAsync(
                userId,
                request.ProjectId,
                "Редактирование проектов",
                cancellationToken))
            throw new ForbiddenAccessException();

        // FirstOrDefaultAsync picks a single row; if several links share this project and contract
        // id, only one is removed per call.
        var link = await context.ProjectContractLinks
            .FirstOrDefaultAsync(
                l => l.ProjectId == request.ProjectId && l.OneCContractId == request.OneCContractId,
                cancellationToken);

        // A missing link ends the call without SaveChangesAsync.
        if (link is null)
            return Unit.Value;

        context.ProjectContractLinks.Remove(link);
        await context.SaveChangesAsync(cancellationToken);
        return Unit.Value;
    }
}
