/*
 * Links a project to a contract identified by OneCContractId, once the current user holds the
 * project-editing permission and the project exists. The user id comes from ICurrentUserService,
 * the permission from IProjectAuthorizationService, and reads and writes go through
 * IApplicationDbContext. Sending the same project and contract pair again changes nothing.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Finance.Commands.LinkContractToProject;

public sealed class LinkContractToProjectCommandHandler : IRequestHandler<LinkContractToProjectCommand, Unit>
{
    private readonly IApplicationDbContext _context;
    private readonly IProjectAuthorizationService _projectAuthorization;
    private readonly ICurrentUserService _currentUserService;

    public LinkContractToProjectCommandHandler(
        IApplicationDbContext context,
        IProjectAuthorizationService projectAuthorization,
        ICurrentUserService currentUserService)
    {
        _context = context;
        _projectAuthorization = projectAuthorization;
        _currentUserService = currentUserService;
    }

    public async Task<Unit> Handle(LinkContractToProjectCommand request, CancellationToken cancellationToken)
    {
        // The permission check runs before the project lookup, so a caller without rights gets
        // ForbiddenAccessException even for a project id that does not exist.
        var userId = _currentUserService.UserId ?? throw new UnauthorizedAccessException();
        if (!await _projectAuthorization.HasPermissionAsync(userId, request.ProjectId, "Редактирование проектов", cancellationToken))
            throw new ForbiddenAccessException();

        if (!await _context.Projects.AnyAsync(p => p.Id == request.ProjectId, cancellationToken))
            throw new NotFoundException(nameof(Project), request.ProjectId);

        var exists = await _context.ProjectContractLinks.AnyAsync(
            l => l.ProjectId == request.ProjectId && l.OneCContractId == request.OneCContractId,
            cancellationToken);
        // An existing link for the same pair is left untouched: its ContractName and Counterparty
        // are not refreshed, nothing is saved, and Unit is still returned.
        if (!exists)
        {
            _context.ProjectContractLinks.Add(new ProjectContractLink
            {
                Id = Guid.NewGuid(),
                ProjectId = request.ProjectId,
                OneCContractId = request.OneCContractId,
                ContractName = request.ContractName,
                Counterparty = request.Counterparty,
                LinkedAt = DateTime.UtcNow,
                LinkedByUserId = userId
            });
            await _context.SaveChangesAsync(cancellationToken);
        }

        return Unit.Value;
    }
}
